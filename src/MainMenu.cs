/*
 * Main menu that shows the cursor, wires four buttons and swaps the button panel for the settings
 * panel and back, so only one shows at a time; play and multiplayer replace the whole scene.
 */
using Godot;

namespace Sword;

public partial class MainMenu : Control
{
	[Export] public string PlayScene { get; set; } = "res://scenes/Main.tscn";

	private Control _buttons;
	private SettingsMenu _settings;

	public override void _Ready()
	{
		// Mouse mode is global, so this shows the cursor whatever mode an earlier scene left.
		Input.MouseMode = Input.MouseModeEnum.Visible;
		_buttons = GetNode<Control>("Buttons");
		_settings = GetNode<SettingsMenu>("Settings");
		_settings.Visible = false;
		// Settings starts hidden and signals Closed to bring the buttons back.
		_settings.Closed += OnSettingsClosed;

		GetNode<Button>("Buttons/SingleplayerButton").Pressed += OnPlay;
		GetNode<Button>("Buttons/MultiplayerButton").Pressed += OnMultiplayer;
		GetNode<Button>("Buttons/SettingsButton").Pressed += OnSettings;
		GetNode<Button>("Buttons/QuitButton").Pressed += () => GetTree().Quit();
	}

	private void OnPlay()
	{
		GetTree().ChangeSceneToFile(PlayScene);
	}

	private void OnMultiplayer()
	{
		GetTree().ChangeSceneToFile("res://scenes/ServerBrowser.tscn");
	}

	private void OnSettings()
	{
		_buttons.Visible = false;
		_settings.Visible = true;
	}

	private void OnSettingsClosed()
	{
		_settings.Visible = false;
		_buttons.Visible = true;
	}
}
