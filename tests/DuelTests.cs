/*
 * Plays the singleplayer duel through the harness: the Main scene, with a Player and a Bot, driven
 * by key, mouse-button and mouse-motion commands. The tests cover walking, turning, picking a
 * swing direction, hitting the bot, the health bar, and the round reset after a death. They also
 * cover the bot's approach, attacks and blocks, the Escape pause menu, the knight models,
 * animation and camera cycle, the look picked in Settings, skins, and combat sounds. The
 * NodeSearch extension lets the model and skin checks find mesh parts at any depth.
 */
using System;
using System.Linq;
using Godot;
using Xunit;

namespace Sword.Tests;

public class DuelTests
{
    static (Game, PlayerController, BotController) Arena(params string[] args)
    {
        // Puts the Main scene path first, so the game boots straight into the duel; any extra
        // flags follow it.
        var g = Game.Fresh(new[] { "res://scenes/Main.tscn" }.Concat(args).ToArray());
        return (g, g.Scene<PlayerController>("Player"), g.Scene<BotController>("Bot"));
    }

    static float Distance(Node3D a, Node3D b) => a.GlobalPosition.DistanceTo(b.GlobalPosition);

    [Fact]
    public void PlayerMovesTurnsStrikesTheBotAndTheRoundResets()
    {
        var (g, player, bot) = Arena();
        bot.ProcessMode = Node.ProcessModeEnum.Disabled; // holds the bot still
        // The frozen bot stands just ahead of the origin, within reach of the player's swing later
        // on.
        bot.Position = new Vector3(0, 0, 0.2f);
        // The player spawns at Z = 2.5 and walks toward -Z; 0.1 s of W covers 0.5 to 0.7 units
        // with no sideways drift.
        g.Do("key W down").Seconds(0.1).Do("key W up");
        Assert.InRange(player.Position.Z, 1.8f, 2.0f);
        Assert.Equal(0f, player.Position.X, 3);

        // 40 pixels of horizontal motion turn the player by -0.1 radians, that is -0.0025 per
        // pixel; the -40 that follows turns it back.
        g.Do("motion 40 0");
        Assert.Equal(-0.1f, player.Rotation.Y, 3);
        // Upward motion picks the Up direction, and a 5-pixel move back down leaves it selected.
        g.Do("motion -40 0", "motion 0 -10");
        Assert.Equal(Fighter.Direction.Up, player.CurrentDirection);
        g.Do("motion 0 5");
        Assert.Equal(Fighter.Direction.Up, player.CurrentDirection);

        // A 0.3 s press and release, followed by 1.2 s, lands one hit: the bot goes 100 → 66 and
        // is stunned.
        g.Do("mouse left down").Seconds(0.3).Do("mouse left up").Seconds(1.2);
        Assert.Equal(66f, bot.Health);
        Assert.Equal(Fighter.CombatState.Stunned, bot.State);

        // The HUD bar takes the player's new health within one frame.
        player.TakeDamage(34);
        g.Frames(1);
        Assert.Equal(66.0, g.Scene<ProgressBar>("HUD/HealthBar").Value);

        // A killing blow leaves the bot Dead at 2.4 s; by 2.6 s both fighters are back at full
        // health on their spawn points, at Z = -2.5 and Z = 2.5.
        bot.TakeDamage(100);
        g.Seconds(2.4);
        Assert.Equal(Fighter.CombatState.Dead, bot.State);
        g.Seconds(0.2);
        Assert.Equal(100f, bot.Health);
        Assert.Equal(100f, player.Health);
        Assert.Equal(new Vector3(0, 0, -2.5f), bot.Position);
        Assert.Equal(new Vector3(0, 0, 2.5f), player.Position);
    }

    [Fact]
    public void TheBotClosesInAttacksAndBlocks()
    {
        var (g, player, bot) = Arena();
        g.Seconds(1);
        Assert.True(Distance(player, bot) < 3f);
        bool attacked = false;
        // Gives the bot up to 600 frames, 10 s at 60 Hz, to start a swing.
        for (int i = 0; i < 600 && !attacked; i++) { g.Frames(1); attacked = bot.State == Fighter.CombatState.Attacking; }
        Assert.True(attacked);

        // With aggression at zero and 1.5 s to settle, the bot must answer the player's swing with
        // a block within 40 frames.
        bot.Aggression = 0f;
        g.Seconds(1.5);
        g.Do("mouse left down", "mouse left up");
        bool blocked = false;
        for (int i = 0; i < 40 && !blocked; i++) { g.Frames(1); blocked = bot.State == Fighter.CombatState.Blocking; }
        Assert.True(blocked);
    }

    [Fact]
    public void NoBotLeavesThePlayerAlone()
    {
        var (g, player, _) = Arena("--no-bot");
        g.Frames(1);
        // --no-bot leaves out the Bot node but keeps the player.
        Assert.Null(g.Scene<Node>("Bot"));
        Assert.NotNull(g.Scene<PlayerController>("Player"));
    }

    [Fact]
    public void EscapePausesAndResumesAndTheMenuReturnsToTheMainMenu()
    {
        var (g, _, bot) = Arena();
        g.Seconds(0.2).Do("key Escape");
        Assert.True(g.Tree.Paused);
        Assert.Contains("Button \"Resume\"", g.Screen());
        var frozen = bot.Position;
        // While the tree is paused, the bot's position holds still for 0.5 s.
        g.Seconds(0.5);
        Assert.Equal(frozen, bot.Position);
        g.Do("key Escape");
        Assert.False(g.Tree.Paused);
        Assert.DoesNotContain("Button \"Resume\"", g.Screen());
        // Resume unpauses and recaptures the mouse; Return to Main Menu also unpauses before it
        // swaps the scene.
        g.Do("key Escape", "click Resume");
        Assert.False(g.Tree.Paused);
        Assert.Equal(Input.MouseModeEnum.Captured, Input.MouseMode);
        g.Do("key Escape", "click Return to Main Menu");
        Assert.False(g.Tree.Paused);
        Assert.IsType<MainMenu>(g.Tree.CurrentScene);
    }

    [Fact]
    public void KnightsAreArmouredAnimatedAndTheViewCycles()
    {
        var (g, player, _) = Arena();
        g.Frames(2);
        // Both knights, player and bot, print the build line once each.
        Assert.Equal(2, g.Out.ToString().Split('\n').Count(l => l.StartsWith("KnightModel: built 22 armour parts (male knight)")));
        var looks = player.GetNode<Character>("Appearance");
        Assert.True(looks.HasModel);
        // Once the model is loaded, the placeholder mesh is hidden.
        Assert.False(player.GetNode<Node3D>("Mesh").Visible);
        Assert.Equal("idle", looks.AnimationPlayer.CurrentAnimation);
        var parts = looks.FindChildren<MeshInstance3D>().Select(m => m.Name.ToString()).ToList();
        Assert.Contains("Helmet", parts);
        Assert.Contains("VisorSlit", parts);
        Assert.Contains("Blade", parts);

        g.Do("motion 0 -10", "mouse left down").Seconds(0.35);
        Assert.Equal("attack_up", looks.AnimationPlayer.CurrentAnimation);
        // Holding the attack pauses the clip in its wind-up: 0.35 × 1.2 / 1.407 ≈ 0.30 s into the
        // clip.
        Assert.False(looks.AnimationPlayer.IsPlaying());
        Assert.InRange(looks.AnimationPlayer.CurrentAnimationPosition, 0.25, 0.4); // 0.35 of 1.407 s over a 1.2 s clip

        var camera = player.GetNode<Camera3D>("CameraPivot/Camera3D");
        Assert.Equal(3.5f, camera.Position.Z);
        // F5 cycles the camera: behind at 3.5, first person at -0.35 with the model hidden, in
        // front at -3.5, then back to behind.
        g.Do("key F5");
        Assert.Equal(-0.35f, camera.Position.Z);
        Assert.False(looks.Visible);
        g.Do("key F5");
        Assert.Equal(-3.5f, camera.Position.Z);
        Assert.True(looks.Visible);
        g.Do("key F5");
        Assert.Equal(3.5f, camera.Position.Z);
    }

    [Fact]
    public void ThePlayersKnightWearsTheLookPickedInSettingsAndTheBotTheDefault()
    {
        // The Settings choice reaches only the player's knight; the bot keeps Male, and each
        // prints one build line.
        var g = Game.Fresh().Do("click Settings", "select Female", "click Back", "click Singleplayer");
        var lines = g.Out.ToString().Split('\n');
        Assert.Single(lines, l => l.Contains("armour parts (female knight)"));
        Assert.Single(lines, l => l.Contains("armour parts (male knight)"));
        Assert.Equal(Character.Gender.Female, g.Scene<Character>("Player/Appearance").SelectedGender);
        Assert.Equal(Character.Gender.Male, g.Scene<Character>("Bot/Appearance").SelectedGender);
    }

    [Fact]
    public void SkinsPaintTheArmourAndSwordButNotExemptParts()
    {
        var (g, _, bot) = Arena("--no-bot");
        Character Knight(string skin)
        {
            // Each helper knight uses the female rig and the skin under test, and is added to the
            // scene so its parts get built.
            var c = new Character { SkinId = skin, SelectedGender = Character.Gender.Female, FemaleModel = GD.Load<PackedScene>(Scenes.Rig) };
            g.Tree.CurrentScene.AddChild(c);
            return c;
        }
        Color Albedo(Character c, string part) =>
            ((StandardMaterial3D)c.FindChildren<MeshInstance3D>().First(m => m.Name == part).MaterialOverride).AlbedoColor;
        // Helmet and Blade take the skin's body tint and sword colour, while VisorSlit keeps its
        // own; an unknown skin id paints like skin_default.
        var gold = SkinCatalog.All.First(s => s.Id == "skin_knight_gold");
        var goldKnight = Knight("skin_knight_gold");
        Assert.Equal(gold.FemaleBody.Tint, Albedo(goldKnight, "Helmet"));
        Assert.Equal(gold.Sword.Blade, Albedo(goldKnight, "Blade"));
        Assert.NotEqual(gold.FemaleBody.Tint, Albedo(goldKnight, "VisorSlit"));
        Assert.Contains("Ponytail", goldKnight.FindChildren<MeshInstance3D>().Select(m => m.Name.ToString()));
        Assert.Equal(Albedo(Knight("skin_default"), "Helmet"), Albedo(Knight("no_such_skin"), "Helmet"));
    }

    [Fact]
    public void CombatPlaysItsSoundsOnTheFightersPlayers()
    {
        var (g, player, bot) = Arena();
        bot.ProcessMode = Node.ProcessModeEnum.Disabled;
        bot.Position = new Vector3(0, 0, 1.2f);
        // Looks for any 3D audio player on the fighter that is playing the given stream right now.
        bool Plays(Fighter f, AudioStream s) => f.GetChildren().OfType<AudioStreamPlayer3D>().Any(p => p.Stream == s && p.Playing);
        g.Frames(1).Do("key Space");
        Assert.True(Plays(player, player.JumpSound));
        g.Seconds(1).Do("mouse left down", "mouse left up");
        Assert.True(Plays(player, player.AttackSound));
        g.Seconds(1.2);
        // The bot stands 1.2 units ahead, so 1.2 s after the swing its hit sound is playing.
        Assert.True(Plays(bot, bot.HitSound));
        g.Seconds(1).Do("key F");
        Assert.True(Plays(player, player.KickSound));
    }
}

static class NodeSearch
{
    /// <summary>
    /// Depth-first: each child comes before its own descendants, and n itself is never included.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<T> FindChildren<T>(this Node n) where T : Node =>
        n.GetChildren().SelectMany(c => (c is T t ? new[] { t } : Array.Empty<T>()).Concat(c.FindChildren<T>()));
}
