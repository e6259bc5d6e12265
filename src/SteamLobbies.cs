using System;
using System.Collections.Generic;
using Godot;

namespace Sword;

/// <summary>
/// Autoload: the Steam lobby layer over the GodotSteam GDExtension (the "Steam" engine singleton).
/// Lists public lobbies, creates one (tagged with its name and map) and joins one; entering a lobby
/// raises LobbyEntered, as host when this Steam user owns it. Without GodotSteam, Available stays
/// false and callers fall back.
/// </summary>
public partial class SteamLobbies : Node
{
	const int LobbyTypePublic = 2;
	const int Ok = 1; // k_EResultOK and k_EChatRoomEnterResponseSuccess

	public static SteamLobbies Instance { get; private set; }
	public bool Available { get; private set; }

	public event Action<List<ServerInfo>> LobbyListReceived;
	public event Action<ulong, bool> LobbyEntered;

	GodotObject _steam;
	ulong _steamId;
	string _pendingName = "", _pendingMap = "";

	public override void _Ready()
	{
		Instance = this;
		if (!Engine.HasSingleton("Steam"))
		{
			GD.Print("[Steam] GodotSteam not installed — lobbies unavailable");
			return;
		}
		_steam = Engine.GetSingleton("Steam");
		var init = _steam.Call("steamInitEx").AsGodotDictionary();
		if (init["status"].AsInt32() != 0)
		{
			GD.Print($"[Steam] init failed: {init}");
			return;
		}
		Available = true;
		_steamId = _steam.Call("getSteamID").AsUInt64();
		_steam.Connect("lobby_match_list", Callable.From<Godot.Collections.Array>(OnLobbyMatchList));
		_steam.Connect("lobby_created", Callable.From<long, ulong>(OnLobbyCreated));
		_steam.Connect("lobby_joined", Callable.From<ulong, long, bool, long>(OnLobbyJoined));
		GD.Print($"[Steam] ready as {_steamId}");
	}

	public override void _Process(double delta)
	{
		if (Available) _steam.Call("run_callbacks");
	}

	public void RequestLobbies() => _steam.Call("requestLobbyList");

	public void CreateLobby(string name, string map, int maxPlayers)
	{
		_pendingName = name;
		_pendingMap = map;
		_steam.Call("createLobby", LobbyTypePublic, maxPlayers);
	}

	public void JoinLobby(ulong lobbyId) => _steam.Call("joinLobby", lobbyId);

	public string LobbyMap(ulong lobbyId) => _steam.Call("getLobbyData", lobbyId, "map").AsString();

	public ulong LobbyOwner(ulong lobbyId) => _steam.Call("getLobbyOwner", lobbyId).AsUInt64();

	void OnLobbyMatchList(Godot.Collections.Array lobbies)
	{
		var list = new List<ServerInfo>();
		foreach (Variant lobby in lobbies)
		{
			ulong id = lobby.AsUInt64();
			list.Add(new ServerInfo
			{
				Name = _steam.Call("getLobbyData", id, "name").AsString(),
				Players = _steam.Call("getNumLobbyMembers", id).AsInt32(),
				MaxPlayers = _steam.Call("getLobbyMemberLimit", id).AsInt32(),
				Map = LobbyMap(id),
				LobbyId = id,
			});
		}
		LobbyListReceived?.Invoke(list);
	}

	// The data is set before the lobby_joined that follows, so LobbyMap already answers there.
	void OnLobbyCreated(long connect, ulong lobbyId)
	{
		if (connect != Ok)
		{
			GD.PushError($"[Steam] lobby creation failed ({connect})");
			return;
		}
		_steam.Call("setLobbyData", lobbyId, "name", _pendingName);
		_steam.Call("setLobbyData", lobbyId, "map", _pendingMap);
	}

	void OnLobbyJoined(ulong lobbyId, long permissions, bool locked, long response)
	{
		if (response != Ok)
		{
			GD.PushError($"[Steam] could not enter lobby {lobbyId} ({response})");
			return;
		}
		LobbyEntered?.Invoke(lobbyId, LobbyOwner(lobbyId) == _steamId);
	}
}
