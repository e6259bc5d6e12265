using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Xunit;

namespace Sword.Tests;

public class BrowserTests
{
    /// <summary>
    /// Takes the last Label line in the screen dump that does not mention "Multiplayer" as the
    /// browser's status message; Last throws if there is no such line.
    /// </summary>
    static string Status(Game g) => g.Screen().Split('\n').Last(l => l.StartsWith("Label") && !l.Contains("Multiplayer"));

    [Fact]
    public void WithoutSteamTheListIsPlaceholdersThatCannotBeJoined()
    {
        var g = Game.Fresh().Do("click Multiplayer");
        Assert.Contains("Row \"Duelist's Den | 1/2 | Plains\"", g.Screen());
        Assert.Contains("Row \"Castle Siege | 2/8 | Castle\"", g.Screen());
        Assert.StartsWith("Label \"Steam not available", Status(g));
        // Hosting with an empty typed name yields "My Server" on Plains, as the next assert shows;
        // the second round names the server Knights and picks Castle, and both rows show 8 slots
        // with one taken.
        g.Do("click Create Server", "type ", "click Host", "click Create Server", "type Knights", "select Castle", "click Host");
        Assert.Contains("Row \"My Server | 1/8 | Plains\"", g.Screen());
        Assert.Contains("Row \"Knights | 1/8 | Castle\"", g.Screen());
        // With no row selected, Join only asks for a selection.
        g.Do("click Join");
        Assert.Equal("Label \"Select a server to join.\"", Status(g));
        g.Do("select Knights", "click Join");
        Assert.Equal("Label \"Steam not available — install GodotSteam to join lobbies.\"", Status(g));
        // Activating a selected row leads to the same refusal as the Join button.
        g.Do("select Castle Siege", "activate");
        Assert.Equal("Label \"Steam not available — install GodotSteam to join lobbies.\"", Status(g));
        g.Do("click Back");
        Assert.IsType<MainMenu>(g.Tree.CurrentScene);
    }

    [Fact]
    public async Task TwoSteamWindowsMeetInALobbyAndPlayOnItsMap()
    {
        string steamDir = Path.Combine(Path.GetTempPath(), "sword-steam-" + Guid.NewGuid().ToString("N"));
        var host = MatchTests.Play("--steam", "click Multiplayer;click Create Server;type Knights;select Castle;click Host;wait 6;get /root/NetworkManager CurrentMap;screen", steamDir: steamDir);
        // Gives the host process time to start and publish its lobby before the client refreshes.
        await Task.Delay(2500);
        string client = await MatchTests.Play("--steam", "click Multiplayer;click Refresh;wait 0.2;screen;select Knights;click Join;wait 2;screen;get /root/NetworkManager CurrentMap", steamDir: steamDir);
        string hostOut = await host;
        Assert.Contains("/root/NetworkManager CurrentMap = Castle", hostOut);
        Assert.Contains("Row \"Knights | 1/8 | Castle\"", client);
        Assert.Contains("/root/NetworkManager CurrentMap = Castle", client);
        // The part after the last dump is the client's view after joining; two fighter lines mean
        // both players are in the arena.
        string arena = client.Split("--- screen ---").Last();
        Assert.Equal(2, arena.Split('\n').Count(l => l.StartsWith("CharacterBody3D")));
    }

    /// <summary>Another Steam user's lobbies, made through the Steam stand-in from this process.</summary>
    static ulong OthersLobby(string name, string map)
    {
        var other = new GodotSteam.Steam();
        var before = Directory.GetFiles(GodotSteam.SteamStandin.Dir);
        other.createLobby(2, 8);
        // The lobby id is the new file's name without its extension and without its first six
        // characters.
        ulong id = ulong.Parse(Path.GetFileNameWithoutExtension(Directory.GetFiles(GodotSteam.SteamStandin.Dir).Except(before).Single()).Substring(6));
        other.setLobbyData(id, "name", name);
        other.setLobbyData(id, "map", map);
        return id;
    }

    [Fact]
    public void ARowJoinsItsOwnLobbyAndAnUnreachableOwnerIsReported()
    {
        Environment.SetEnvironmentVariable("STEAM_STANDIN_DIR", Path.Combine(Path.GetTempPath(), "sword-steam-" + Guid.NewGuid().ToString("N")));
        OthersLobby("First", "Plains");
        ulong second = OthersLobby("Second", "Castle");
        // Second is selected, so a passing test shows the row joins its own lobby rather than the
        // first one listed.
        var g = Game.Fresh("--steam").Do("click Multiplayer", "click Refresh", "select Second", "click Join", "wait 0.1");
        // The other user has no relay peer in this process, so the join fails with the lobby's id,
        // and the browser stays the current scene.
        Assert.Contains($"Can't join Steam lobby {second}: Steam relay peer unavailable.", g.Out.ToString());
        Assert.IsType<ServerBrowser>(g.Tree.CurrentScene);
    }

    [Fact]
    public void AHostWithoutASteamPeerFallsBackToHostingByAddress()
    {
        Environment.SetEnvironmentVariable("STEAM_STANDIN_DIR", Path.Combine(Path.GetTempPath(), "sword-steam-" + Guid.NewGuid().ToString("N")));
        var g = Game.Fresh("--steam");
        // Removing the peer class from the registry after boot leaves no Steam peer to host with,
        // so hosting falls back to ENet and still loads the chosen Castle map.
        ClassDB.Extensions.Remove("SteamMultiplayerPeer");
        g.Do("click Multiplayer", "click Create Server", "type Knights", "select Castle", "click Host", "wait 0.1");
        Assert.Contains("hosting over ENet", g.Out.ToString());
        Assert.IsType<NetArena>(g.Tree.CurrentScene);
        Assert.NotNull(g.Scene<Node>("World/CastleWorld"));
    }
}
