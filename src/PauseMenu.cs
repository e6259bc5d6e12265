/*
 * Builds a full-screen pause overlay in code and toggles it with the ui_cancel action. Pausing
 * shows the overlay and frees the cursor, and freezes the scene tree only when NetworkManager
 * reports no active session. Resuming hides it, unfreezes the tree and recaptures the cursor.
 * Leaving goes through NetworkManager.LeaveToMenu during a session, or loads MainMenuScene
 * directly otherwise.
 */
using Godot;

namespace Sword;

public partial class PauseMenu : Control
{
    [Export]
    public string MainMenuScene { get; set; } = "res://scenes/MainMenu.tscn";

    public override void _Ready()
    {
        // Always processing lets this node keep receiving ui_cancel while the tree it pauses is
        // frozen, so the menu can still be closed by key.
        ProcessMode = ProcessModeEnum.Always;
        SetAnchorsPreset(LayoutPreset.FullRect);
        // Starts hidden, and Visible doubles as the paused flag that _UnhandledInput checks.
        Visible = false;
        BuildUi();
    }

    private void BuildUi()
    {
        // The translucent backdrop ignores the mouse so it does not swallow clicks, and the panel
        // added after it draws on top.
        var dim = new ColorRect { Color = new Color(0f, 0f, 0f, 0.6f), MouseFilter = MouseFilterEnum.Ignore };
        dim.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(dim);

        var panel = new PanelContainer();
        panel.SetAnchorsPreset(LayoutPreset.Center);
        // Growing both ways from the center anchor keeps the panel centred as its contents size
        // it.
        panel.GrowHorizontal = GrowDirection.Both;
        panel.GrowVertical = GrowDirection.Both;
        AddChild(panel);

        var margin = new MarginContainer();
        foreach (var side in new[] { "margin_left", "margin_right", "margin_top", "margin_bottom" })
        {
            margin.AddThemeConstantOverride(side, 28);
        }
        panel.AddChild(margin);

        var vbox = new VBoxContainer();
        vbox.AddThemeConstantOverride("separation", 14);
        margin.AddChild(vbox);

        var title = new Label { Text = "Paused", HorizontalAlignment = HorizontalAlignment.Center };
        title.AddThemeFontSizeOverride("font_size", 34);
        vbox.AddChild(title);

        var resume = new Button { Text = "Resume", CustomMinimumSize = new Vector2(240, 48) };
        resume.Pressed += Resume;
        vbox.AddChild(resume);

        var quit = new Button { Text = "Return to Main Menu", CustomMinimumSize = new Vector2(240, 48) };
        quit.Pressed += GoToMenu;
        vbox.AddChild(quit);
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (@event.IsActionPressed("ui_cancel"))
        {
            if (Visible)
            {
                Resume();
            }
            else
            {
                Pause();
            }

            // Marks the press as consumed so other nodes' unhandled-input handlers do not react to
            // it too.
            GetViewport().SetInputAsHandled();
        }
    }

    private bool Networked =>
        NetworkManager.Instance != null && NetworkManager.Instance.SessionActive;

    private void Pause()
    {
        Visible = true;
        // In a session the tree keeps running, so the overlay covers the world while play
        // continues.
        if (!Networked)
        {
            GetTree().Paused = true;
        }

        Input.MouseMode = Input.MouseModeEnum.Visible;
    }

    private void Resume()
    {
        Visible = false;
        // Clearing the flag unconditionally is harmless when Pause left the tree running.
        GetTree().Paused = false;
        Input.MouseMode = Input.MouseModeEnum.Captured;
    }

    private void GoToMenu()
    {
        // SceneTree.Paused outlives a scene change, so it is cleared first or the next scene would
        // start frozen.
        GetTree().Paused = false;
        if (Networked && NetworkManager.Instance != null)
        {
            NetworkManager.Instance.LeaveToMenu();
        }
        else
        {
            GetTree().ChangeSceneToFile(MainMenuScene);
        }
    }
}
