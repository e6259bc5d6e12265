/*
 * Builds a full-screen lobby list and a hidden create-match overlay in code, then subscribes to
 * the SteamLobbies singleton's list and lobby-entered events before the first refresh. Refresh
 * either asks SteamLobbies for lobbies, whose answer arrives later through OnLobbies, or fills
 * placeholder rows at once when Steam is not available. Both paths replace _servers and call
 * Populate, which rebuilds the tree so each row's metadata holds its index into _servers. OnJoin
 * uses that index to find the chosen entry. Hosting or joining reaches NetworkManager only when
 * SteamLobbies raises LobbyEntered.
 */
using System;
using System.Collections.Generic;
using Godot;

namespace Sword;

/// <summary>
/// The Steam server browser: lists public lobbies and creates / joins matches. It builds its UI in code
/// and degrades gracefully when the GodotSteam GDExtension is missing (see game/STEAM_SETUP.md): it shows
/// placeholder servers and tells you what's needed.
/// </summary>
public partial class ServerBrowser : Control
{
	[Export] public string MainMenuScene { get; set; } = "res://scenes/MainMenu.tscn";

	/// <summary>
	/// Backing list for the tree rows. Rows store positions in this list, so every change to it is
	/// followed by Populate.
	/// </summary>
	private readonly List<ServerInfo> _servers = new();
	private Tree _tree;
	private Label _status;
	private Control _createDialog;
	private LineEdit _nameEdit;
	private OptionButton _mapPick;

	public override void _Ready()
	{
		Input.MouseMode = Input.MouseModeEnum.Visible;   // a real cursor for menu clicking
		SetAnchorsPreset(LayoutPreset.FullRect);
		BuildUi();
		// Handlers are attached before the first Refresh so a lobby list delivered in answer to it
		// reaches OnLobbies.
		SteamLobbies.Instance.LobbyListReceived += OnLobbies;
		SteamLobbies.Instance.LobbyEntered += OnLobbyEntered;
		Refresh();
	}

	public override void _ExitTree()
	{
		// Detaches the handlers so the singleton stops calling into a node that has left the tree.
		// The null check covers the singleton being gone first.
		if (SteamLobbies.Instance is not null)
		{
			SteamLobbies.Instance.LobbyListReceived -= OnLobbies;
			SteamLobbies.Instance.LobbyEntered -= OnLobbyEntered;
		}
	}

	private void BuildUi()
	{
		var margin = new MarginContainer();
		margin.SetAnchorsPreset(LayoutPreset.FullRect);
		foreach (string m in new[] { "margin_left", "margin_right", "margin_top", "margin_bottom" })
			margin.AddThemeConstantOverride(m, 28);
		AddChild(margin);

		var col = new VBoxContainer();
		col.AddThemeConstantOverride("separation", 12);
		margin.AddChild(col);

		var title = new Label { Text = "Multiplayer" };
		title.AddThemeFontSizeOverride("font_size", 40);
		col.AddChild(title);

		_tree = new Tree
		{
			Columns = 3,
			ColumnTitlesVisible = true,
			HideRoot = true,
			SizeFlagsVertical = SizeFlags.ExpandFill,
			SizeFlagsHorizontal = SizeFlags.ExpandFill,
		};
		_tree.SetColumnTitle(0, "Server");
		_tree.SetColumnTitle(1, "Players");
		_tree.SetColumnTitle(2, "Map");
		_tree.SetColumnExpand(0, true);
		_tree.SetColumnExpand(1, false);
		_tree.SetColumnExpand(2, false);
		_tree.SetColumnCustomMinimumWidth(1, 110);
		_tree.SetColumnCustomMinimumWidth(2, 160);
		// Activating a row, by double-click or Enter, joins it just like the Join button.
		_tree.ItemActivated += OnJoin;
		col.AddChild(_tree);

		_status = new Label { Modulate = new Color(0.75f, 0.78f, 0.85f) };
		col.AddChild(_status);

		var btns = new HBoxContainer();
		btns.AddThemeConstantOverride("separation", 10);
		col.AddChild(btns);
		AddButton(btns, "Refresh", Refresh);
		// This only shows the overlay; the match is created from its Host button.
		AddButton(btns, "Create Server", () => _createDialog.Visible = true);
		AddButton(btns, "Join", OnJoin);
		// The expanding empty control pushes Back to the right edge of the row.
		btns.AddChild(new Control { SizeFlagsHorizontal = SizeFlags.ExpandFill });   // spacer
		AddButton(btns, "Back", () => GetTree().ChangeSceneToFile(MainMenuScene));

		BuildCreateDialog();
	}

	private static void AddButton(Container parent, string text, Action onPressed)
	{
		var b = new Button { Text = text, CustomMinimumSize = new Vector2(140, 44) };
		b.Pressed += () => onPressed();
		parent.AddChild(b);
	}

	private void BuildCreateDialog()
	{
		// A full-rect overlay whose dimming rect covers the browser behind it while the dialog is
		// visible.
		_createDialog = new Control { Visible = false };
		_createDialog.SetAnchorsPreset(LayoutPreset.FullRect);
		AddChild(_createDialog);
		var dim = new ColorRect { Color = new Color(0, 0, 0, 0.55f) };
		dim.SetAnchorsPreset(LayoutPreset.FullRect);
		_createDialog.AddChild(dim);
		var panel = new PanelContainer();
		// Centre anchors with growth in both directions keep the panel centred as it sizes to its
		// contents.
		panel.SetAnchorsPreset(LayoutPreset.Center);
		panel.GrowHorizontal = Control.GrowDirection.Both;
		panel.GrowVertical = Control.GrowDirection.Both;
		_createDialog.AddChild(panel);

		var margin = new MarginContainer();
		foreach (string m in new[] { "margin_left", "margin_right", "margin_top", "margin_bottom" })
			margin.AddThemeConstantOverride(m, 24);
		panel.AddChild(margin);
		var col = new VBoxContainer();
		col.AddThemeConstantOverride("separation", 10);
		margin.AddChild(col);

		var title = new Label { Text = "Create Server", HorizontalAlignment = HorizontalAlignment.Center };
		title.AddThemeFontSizeOverride("font_size", 26);
		col.AddChild(title);

		var nameRow = new HBoxContainer();
		nameRow.AddChild(new Label { Text = "Name", CustomMinimumSize = new Vector2(90, 0) });
		_nameEdit = new LineEdit { Text = "My Server", CustomMinimumSize = new Vector2(240, 0) };
		nameRow.AddChild(_nameEdit);
		col.AddChild(nameRow);

		var mapRow = new HBoxContainer();
		mapRow.AddChild(new Label { Text = "Map", CustomMinimumSize = new Vector2(90, 0) });
		_mapPick = new OptionButton { CustomMinimumSize = new Vector2(240, 0) };
		// Item order matters: OnHost reads index 1 as "Castle" and any other index as "Plains".
		_mapPick.AddItem("Plains");
		_mapPick.AddItem("Castle");
		mapRow.AddChild(_mapPick);
		col.AddChild(mapRow);

		col.AddChild(new HSeparator());
		var actions = new HBoxContainer();
		actions.AddThemeConstantOverride("separation", 10);
		AddButton(actions, "Host", OnHost);
		AddButton(actions, "Cancel", () => _createDialog.Visible = false);
		col.AddChild(actions);
	}

	private void Refresh()
	{
		// On the Steam path this returns at once, and _servers keeps its old rows until OnLobbies
		// replaces them.
		if (SteamLobbies.Instance.Available)
		{
			_status.Text = "Searching Steam lobbies…";
			SteamLobbies.Instance.RequestLobbies();
		}
		else
		{
			_servers.Clear();
			_servers.AddRange(PlaceholderServers());
			Populate();
			_status.Text = "Steam not available — install GodotSteam (see game/STEAM_SETUP.md). Showing placeholder list.";
		}
	}

	private void OnLobbies(List<ServerInfo> servers)
	{
		_servers.Clear();
		_servers.AddRange(servers);
		Populate();
		// For example, three lobbies give "3 lobby(ies) found."
		_status.Text = _servers.Count > 0 ? $"{_servers.Count} lobby(ies) found." : "No lobbies found.";
	}

	private void OnLobbyEntered(ulong lobbyId, bool isHost)
	{
		// The map is read from the lobby rather than from _mapPick, so the same lookup serves both
		// the host and a joining player.
		string map = SteamLobbies.Instance.LobbyMap(lobbyId);
		_status.Text = isHost ? "Starting match…" : "Joining match…";
		NetworkManager.Instance.StartFromLobby(lobbyId, isHost, map);
	}

	private static IEnumerable<ServerInfo> PlaceholderServers() => new[]
	{
		new ServerInfo { Name = "Duelist's Den", Players = 1, MaxPlayers = 2, Map = "Plains" },
		new ServerInfo { Name = "Castle Siege",  Players = 2, MaxPlayers = 8, Map = "Castle" },
	};

	private void Populate()
	{
		_tree.Clear();
		// A hidden root is created first, and every server row becomes a direct child of it.
		TreeItem root = _tree.CreateItem();
		for (int i = 0; i < _servers.Count; i++)
		{
			ServerInfo s = _servers[i];
			TreeItem item = _tree.CreateItem(root);
			item.SetText(0, s.Name);
			item.SetText(1, $"{s.Players}/{s.MaxPlayers}");
			item.SetText(2, s.Map);
			// Stores the list index, so the second row gets 1 and OnJoin then reads _servers[1].
			item.SetMetadata(0, i);
		}
	}

	private void OnHost()
	{
		// An empty name falls back to "My Server"; the lobby is requested with room for 8 players.
		string name = _nameEdit.Text.Length > 0 ? _nameEdit.Text : "My Server";
		string map = _mapPick.Selected == 1 ? "Castle" : "Plains";
		_createDialog.Visible = false;
		if (SteamLobbies.Instance.Available)
		{
			SteamLobbies.Instance.CreateLobby(name, map, 8);
			_status.Text = "Creating Steam lobby…";
		}
		else
		{
			// No Steam — show a placeholder entry (you can't actually host until GodotSteam is installed).
			_servers.Add(new ServerInfo { Name = name, Players = 1, MaxPlayers = 8, Map = map });
			// Rebuilding keeps the new row's index metadata in step with its position in _servers.
			Populate();
			_status.Text = "Steam not available — created a placeholder entry only (install GodotSteam to host for real).";
		}
	}

	private void OnJoin()
	{
		TreeItem sel = _tree.GetSelected();
		if (sel is null) { _status.Text = "Select a server to join."; return; }
		ServerInfo server = _servers[sel.GetMetadata(0).AsInt32()];
		// A LobbyId of 0 marks a row with no Steam lobby behind it, so such rows go to the message
		// below.
		if (SteamLobbies.Instance.Available && server.LobbyId != 0)
		{
			SteamLobbies.Instance.JoinLobby(server.LobbyId);
			_status.Text = "Joining '" + server.Name + "'…";
		}
		else
		{
			_status.Text = "Steam not available — install GodotSteam to join lobbies.";
		}
	}
}

/// <summary>One row in the server browser — name, current/max players, and the Steam lobby it came from.</summary>
public sealed class ServerInfo
{
	public string Name = "";
	public int Players, MaxPlayers;
	public string Map = "";
	/// <summary>
	/// Zero for placeholder rows; OnJoin relies on this to skip them.
	/// </summary>
	public ulong LobbyId;
}
