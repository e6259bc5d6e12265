/*
 * Drives the game through the Game test harness, which starts fresh or restarts, runs text
 * commands such as "click", "key", "mouse", "slide" and "select", and exposes the rendered screen
 * as text, the scene tree and printed output. The tests check the startup nodes and main menu, the
 * swap between the button panel and the settings panel, and rebinding and volume changes that are
 * written to settings.cfg and return after Restart. They also cover malformed saved bindings and
 * whether the selected skin takes effect depending on the entitlement source.
 */
using System.IO;
using System.Linq;
using Godot;
using Xunit;

namespace Sword.Tests;

public class MenuTests
{
    [Fact]
    public void StartAddsTheAutoloadsInOrderAndShowsTheMainMenu()
    {
        var g = Game.Fresh();
        var names = g.Tree.Root.GetChildren().Select(n => n.Name.ToString()).ToArray();
        // The root's children must match this exact order, with MainMenu added after the four
        // other nodes.
        Assert.Equal(new[] { "GameSettings", "NetworkManager", "SteamLobbies", "EntitlementSync", "MainMenu" }, names);
        Assert.Contains("[Entitlements] backend source active", g.Out.ToString());
        string screen = g.Screen();
        foreach (string b in new[] { "Singleplayer", "Multiplayer", "Settings", "Quit" })
            Assert.Contains($"Button \"{b}\"", screen);
    }

    [Fact]
    public void SettingsSwapsWithTheButtonsAndQuitEndsWithZero()
    {
        var g = Game.Fresh().Do("click Settings");
        Assert.Contains("Label \"Master Volume\"", g.Screen());
        Assert.DoesNotContain("Button \"Singleplayer\"", g.Screen());
        g.Do("click Back");
        Assert.Contains("Button \"Singleplayer\"", g.Screen());
        Assert.DoesNotContain("Master Volume", g.Screen());
        g.Do("click Quit");
        Assert.Equal(0, g.Tree.ExitCode);
    }

    [Fact]
    public void RebindingVolumeAndLookAreSavedAndBackAfterARestart()
    {
        // W's binding becomes K and the Mouse Right binding becomes the middle button; Space then
        // gets Escape, and jump still reads Space below, so Escape leaves that binding unchanged.
        var g = Game.Fresh().Do("click Settings", "click W", "key K", "click Mouse Right", "mouse middle",
            "click Space", "key Escape", "slide 0", "select Female");
        Assert.Contains("Button \"K\"", g.Screen());
        var forward = InputMap.ActionGetEvents("move_forward");
        Assert.Equal(Key.K, Assert.IsType<InputEventKey>(Assert.Single(forward)).Keycode);
        Assert.Equal(Key.Space, ((InputEventKey)InputMap.ActionGetEvents("jump")[0]).Keycode);
        // A volume of 0 mutes bus 0; sliding back to 0.5 after the restart unmutes it.
        Assert.True(AudioServer.IsBusMute(0));
        string cfg = File.ReadAllText(Game.UserFile("settings.cfg"));
        // Bindings are stored as kind and number: K is Godot key code 75, Space is 32, and the
        // middle mouse button is index 3.
        Assert.Contains("move_forward=\"key:75\"", cfg);
        Assert.Contains("block=\"mouse:3\"", cfg);
        Assert.Contains("jump=\"key:32\"", cfg);

        // Every value checked below must match what was set before the restart.
        var again = Game.Restart().Do("click Settings");
        Assert.Contains("Button \"K\"", again.Screen());
        Assert.Contains("Button \"Mouse Middle\"", again.Screen());
        Assert.Contains("HSlider 0", again.Screen());
        Assert.Contains("OptionButton \"Female\"", again.Screen());
        Assert.Equal(Character.Gender.Female, GameSettings.Instance.SelectedGender);
        Assert.True(AudioServer.IsBusMute(0));
        again.Do("slide 0.5");
        Assert.False(AudioServer.IsBusMute(0));
    }

    [Fact]
    public void SavedBindingsFallBackToTheDefaultsWhenUnreadable()
    {
        Game.Fresh();
        // Empty, "joy:3" and a bare "key" give the defaults W, S and A, and "mouse:2" is kept as
        // the right button. "key:x" does not give a default: jump reads Key.None.
        File.WriteAllText(Game.UserFile("settings.cfg"),
            "[keys]\n\nmove_forward=\"\"\nmove_back=\"joy:3\"\nmove_left=\"key\"\nmove_right=\"mouse:2\"\njump=\"key:x\"\n");
        Game.Restart();
        // Reads the first event bound to the action as a key event.
        Key KeyOf(string action) => ((InputEventKey)InputMap.ActionGetEvents(action)[0]).Keycode;
        Assert.Equal(Key.W, KeyOf("move_forward"));
        Assert.Equal(Key.S, KeyOf("move_back"));
        Assert.Equal(Key.A, KeyOf("move_left"));
        Assert.Equal(MouseButton.Right, ((InputEventMouseButton)InputMap.ActionGetEvents("move_right")[0]).ButtonIndex);
        Assert.Equal(Key.None, KeyOf("jump"));
    }

    [Fact]
    public void EffectiveSkinFallsBackToDefaultUnlessOwned()
    {
        Game.Fresh();
        File.WriteAllText(Game.UserFile("settings.cfg"), "[character]\n\nskin=\"skin_knight_gold\"\n");
        Game.Restart();
        Assert.Equal("skin_knight_gold", GameSettings.Instance.SelectedSkinId);
        // The saved id is kept as the selection, but without a source that owns it the effective
        // skin is skin_default.
        Assert.Equal("skin_default", GameSettings.Instance.EffectiveSkinId);
        EntitlementService.UseSource(new DebugEntitlements());
        // No restart is needed after switching the source to DebugEntitlements for the owned skin
        // to take effect.
        Assert.Equal("skin_knight_gold", GameSettings.Instance.EffectiveSkinId);
        // An unknown id is not stored; the selection resets to skin_default.
        GameSettings.Instance.SetSkin("skin_nonexistent");
        Assert.Equal("skin_default", GameSettings.Instance.SelectedSkinId);
    }
}
