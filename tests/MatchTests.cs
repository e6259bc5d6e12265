using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Xunit;

namespace Sword.Tests;

public class MatchTests
{
    public MatchTests() => Game.CloseNetwork();

    /// <summary>Starts a game process the way a user does, typing the commands, and returns what it printed.</summary>
    public static Task<string> Play(string args, string commands, string dataDir = null, string steamDir = null)
    {
        // Walks up from the test output folder to the folder holding project.godot, so the child
        // runs with the project as its working directory.
        string root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "project.godot"))) root = Path.GetDirectoryName(root);
        // Runs the assembly that holds Standin under dotnet, passing the game's flags.
        var psi = new ProcessStartInfo("dotnet", $"\"{typeof(Standin).Assembly.Location}\" {args}")
        {
            WorkingDirectory = root, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // Each process gets its own data folder unless one is passed in, so settings and caches
        // are not shared.
        psi.Environment["XDG_DATA_HOME"] = dataDir ?? Path.Combine(Path.GetTempPath(), "sword-tests-" + Guid.NewGuid().ToString("N"));
        if (steamDir != null) psi.Environment["STEAM_STANDIN_DIR"] = steamDir;
        var p = Process.Start(psi);
        // Both output streams are read before any input is written, so a full pipe cannot stall
        // the child.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEndAsync();
        // Each ';' becomes a new command line, and "quit" ends the process once the commands are
        // done.
        p.StandardInput.Write(commands.Replace(';', '\n') + "\nquit\n");
        p.StandardInput.Close();
        return Task.Run(async () =>
        {
            // After 60 s, the whole process tree is killed; the result is stdout followed by
            // stderr.
            if (!p.WaitForExit(60_000)) p.Kill(true);
            return await output + await err;
        });
    }

    [Fact]
    public async Task HostAndClientPlayOneMatchAndAHitIsRelayedToItsOwner()
    {
        // The host dumps its screen at 10 s, reads its own fighter's health, and dumps again after
        // the client has quit.
        var host = Play("--host", "wait 10;screen;get /root/NetArena/Players/1 Health;wait 5;screen");
        await Task.Delay(2500);
        // The client spawns at Z = -2.5, walks 0.55 s toward the host, and lands one swing.
        string client = await Play("--join 127.0.0.1",
            "wait 2;screen;key W down;wait 0.55;key W up;wait 0.3;mouse left down;wait 0.3;mouse left up;wait 1.5;get /root/NetArena/Players/1 Health;wait 3");
        string hostOut = await host;
        string[] screens = hostOut.Split("--- screen ---");
        // screens[0] is the output from before the first dump, so the host's first dump is
        // screens[1].
        Assert.Contains("CharacterBody3D 1 (0, 0, 2.5)", screens[1]);
        // The host sees the client's fighter where the client walked it.
        Assert.Contains(screens[1].Split('\n'), l => l.StartsWith("CharacterBody3D") && !l.StartsWith("CharacterBody3D 1 ") && l.EndsWith("0.708)"));
        // The host fighter took one 34-point hit, and both processes report 66.
        Assert.Contains("/root/NetArena/Players/1 Health = 66", hostOut);
        string[] clientFighters = client.Split('\n').Where(l => l.StartsWith("CharacterBody3D")).ToArray();
        Assert.Contains("CharacterBody3D 1 (0, 0, 2.5)", clientFighters);
        Assert.Contains(clientFighters, l => l.EndsWith("(0, 0, -2.5)") && !l.StartsWith("CharacterBody3D 1 "));
        Assert.Contains("/root/NetArena/Players/1 Health = 66", client);
        // The client left: the host removed its fighter.
        Assert.Single(screens.Last().Split('\n'), l => l.StartsWith("CharacterBody3D"));
    }

    [Fact]
    public async Task LeavingOrFailingToJoinEndsAtTheMainMenu()
    {
        // The host quits to the menu at 6 s, so the client's second dump, at 5.5 s, finds the
        // client back at the main menu too.
        var host = Play("--host", "wait 6;key Escape;click Return to Main Menu;wait 1");
        await Task.Delay(2500);
        string client = await Play("--join 127.0.0.1", "wait 1.5;screen;wait 4;screen");
        await host;
        string[] screens = client.Split("--- screen ---");
        Assert.Contains("CharacterBody3D 1 ", screens[1]);
        Assert.Contains("Button \"Singleplayer\"", screens[2]);

        // With no host running, the join fails and the client ends at the main menu.
        client = await Play("--join 127.0.0.1", "wait 1;screen");
        Assert.Contains("Connection failed.", client);
        Assert.Contains("Button \"Singleplayer\"", client);
    }
}

/// <summary>The match's rules, on a host in this process, with a client's calls arriving as packets would.</summary>
public class MatchRuleTests
{
    /// <summary>
    /// Each test boots its own host; two frames let NetArena build the host's fighter.
    /// </summary>
    readonly Game _g = Game.Fresh("--host").Frames(2);
    const int Client = 5;

    NetArena Arena => (NetArena)_g.Tree.CurrentScene;
    /// <summary>
    /// Delivers an RPC to the host as if it had arrived from peer sender.
    /// </summary>
    void From(int sender, string path, string method, params Variant[] args) =>
        _g.Tree.Multiplayer.Receive(sender, path, method, args);

    [Fact]
    public void OnlyAFightersOwnerUpdatesOrSettlesItAndOnlyTheHostNamesTheMap()
    {
        // ClientReady with 1 and a skin id gives the client its fighter; the gender test below
        // shows that 1 means Female.
        From(Client, "/root/NetArena", "ClientReady", 1, "skin_default");
        var theirs = Arena.FighterFor(Client);
        // Peer 7 does not own fighter 5, so its update is ignored; the owner's identical update
        // sets health to 10.
        From(7, "/root/NetworkManager", "SyncFighter", (long)Client, new Vector3(3, 0, 3), 0f, 0, 0, 0, 0, 0f, 10f);
        _g.Frames(1);
        Assert.Equal(100f, theirs.Health);
        From(Client, "/root/NetworkManager", "SyncFighter", (long)Client, new Vector3(3, 0, 3), 0f, 0, 0, 0, 0, 0f, 10f);
        _g.Frames(1);
        Assert.Equal(10f, theirs.Health);

        // A hit relay is applied only when its sender is the peer in the second argument; here the
        // client names the host as hitter, and its own fighter keeps its health.
        From(Client, "/root/NetworkManager", "ReceiveHitRelay", (long)Client, 1L, 0);
        From(Client, "/root/NetworkManager", "ReceiveKickRelay", (long)Client);
        Assert.Equal(10f, theirs.Health);
        // The damaged fighter is the first argument: from 7 nothing happens, while from the
        // client, the named hitter, the host's fighter drops to 66.
        From(7, "/root/NetworkManager", "ReceiveHitRelay", 1L, (long)Client, 0);
        Assert.Equal(100f, Arena.FighterFor(1).Health);
        From(Client, "/root/NetworkManager", "ReceiveHitRelay", 1L, (long)Client, 0);
        Assert.Equal(66f, Arena.FighterFor(1).Health);

        // Only the host names the map, so the map stays Plains.
        From(Client, "/root/NetworkManager", "ReceiveMatchInfo", "Castle");
        Assert.Equal("Plains", NetworkManager.Instance.CurrentMap);
    }

    [Fact]
    public void JoinersTakeTheNextSpawnSlotOnce()
    {
        From(Client, "/root/NetArena", "ClientReady", 0, "skin_default");
        From(Client, "/root/NetArena", "ClientReady", 0, "skin_default");
        From(6, "/root/NetArena", "ClientReady", 1, "skin_knight_gold");
        // The repeated ClientReady adds no second fighter, leaving the host, peer 5 and peer 6.
        Assert.Equal(3, _g.Scene<Node>("Players").GetChildCount());
        Assert.Equal(new Vector3(0, 0, 2.5f), Arena.FighterFor(1).GlobalPosition);
        Assert.Equal(new Vector3(0, 0, -2.5f), Arena.FighterFor(Client).GlobalPosition);
        // Both joiners take the -2.5 slot opposite the host.
        Assert.Equal(new Vector3(0, 0, -2.5f), Arena.FighterFor(6).GlobalPosition);
        var look = Arena.FighterFor(6).GetNode<Character>("Appearance");
        Assert.Equal((Character.Gender.Female, "skin_knight_gold"), (look.SelectedGender, look.SkinId));
    }

    [Fact]
    public void TwoDefeatsGiveOneReset()
    {
        // The host's fighter dies, the client reports its own defeat a second later, and 1.6 s
        // after that a single reset restores full health.
        var mine = Arena.FighterFor(1);
        mine.TakeDamage(100);
        _g.Seconds(1);
        From(Client, "/root/NetArena", "ReportDefeat");
        _g.Seconds(1.6);
        Assert.Equal(100f, mine.Health);
        mine.TakeDamage(10);
        // Later damage stays in place, so the two defeats gave only one reset.
        _g.Seconds(1.5);
        Assert.Equal(90f, mine.Health);
    }
}
