/*
 * Runs the game's entitlement fetch against the in-process Backend stub on a free loopback port.
 * The game is started with --backend-url and a ticket flag, or with the SWORD_DEV_TICKET variable.
 * WaitFor steps frames until the fetch's log line appears. The owned list is cached in the user
 * folder, so Game.Restart, which keeps that folder, shows what survives when a later fetch fails,
 * has no ticket, or revokes a skin.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using EntitlementBackend;
using Godot;
using Xunit;

namespace Sword.Tests;

public class EntitlementTests
{
    /// <summary>
    /// The stub reads the id from the first 8 ticket bytes, big-endian, so these 16 hex digits
    /// parse exactly to TicketId.
    /// </summary>
    const string Ticket = "0110000100000001";
    const ulong TicketId = 0x0110000100000001;

    static int FreePort()
    {
        // Binding port 0 lets the OS pick an unused port, which is read back and released for the
        // stub.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    static Game WaitFor(Game g, string text)
    {
        // Allows up to 1000 frames with a 5 ms sleep each, at least 5 s, for the fetch that runs
        // alongside the frames; the assert afterwards shows the output if the line never came.
        for (int i = 0; i < 1000 && !g.Out.ToString().Contains(text); i++) { g.Frames(1); Thread.Sleep(5); }
        Assert.Contains(text, g.Out.ToString());
        return g;
    }

    static (Backend, string) Backend()
    {
        int port = FreePort();
        return (new Backend(port), $"http://127.0.0.1:{port}");
    }

    [Fact]
    public void AFetchReplacesTheCachedListAndTellsTheSettings()
    {
        var (backend, url) = Backend();
        using var _ = backend;
        // Only this grant gives the ticket's id a skin; skin_default appears in the result without
        // one.
        backend.Grant(TicketId, "skin_knight_gold");
        int changed = 0;
        Action count = () => changed++;
        EntitlementService.Changed += count;
        try
        {
            // The handler counts only during this boot and is removed in finally, so later tests
            // don't raise the count.
            WaitFor(Game.Fresh("--backend-url", url, "--dev-ticket", Ticket), $"fetch OK — steamId {TicketId}, owned: skin_default, skin_knight_gold");
        }
        finally { EntitlementService.Changed -= count; }
        Assert.Equal(2, changed); // the cache installed at the start, then the fetch
        Assert.Contains("skin_knight_gold", File.ReadAllText(Game.UserFile("entitlements_cache.cfg")));
    }

    [Fact]
    public void TheTicketComesFromSteamElseTheFlagOrTheEnvironment()
    {
        var (backend, url) = Backend();
        using var _ = backend;
        var steam = WaitFor(Game.Fresh("--steam", "--backend-url", url, "--dev-ticket", Ticket), "fetch OK");
        Assert.Contains($"steamId {((GodotSteam.Steam)Engine.GetSingleton("Steam")).Id},", steam.Out.ToString());
        // --dev-ticket with no value of its own (the next token is a flag) makes the game use its
        // built-in ticket, whose id the test expects to be 0xdeadbeefdeadbeef.
        WaitFor(Game.Fresh("--dev-ticket", "--backend-url", url), $"fetch OK — steamId {0xdeadbeefdeadbeef},");
        // With no flag, the ticket is read from the environment variable, which is cleared in
        // finally.
        Environment.SetEnvironmentVariable("SWORD_DEV_TICKET", Ticket);
        try { WaitFor(Game.Fresh("--backend-url", url), $"fetch OK — steamId {TicketId},"); }
        finally { Environment.SetEnvironmentVariable("SWORD_DEV_TICKET", null); }
    }

    [Fact]
    public void FailedFetchesKeepTheCachedList()
    {
        var (backend, url) = Backend();
        using var _ = backend;
        backend.Grant(TicketId, "skin_crimson_duelist");
        WaitFor(Game.Fresh("--backend-url", url, "--dev-ticket", Ticket), "fetch OK");

        // Nothing listens on port 9, so the fetch fails in transport and the cached grant stays.
        WaitFor(Game.Restart("--backend-url", "http://127.0.0.1:9", "--dev-ticket", Ticket), "fetch failed (transport CantConnect)");
        Assert.True(EntitlementService.Owns("skin_crimson_duelist"));
        // "not-hex" fails the stub's hex parse, so the stub answers 401.
        WaitFor(Game.Restart("--backend-url", url, "--dev-ticket", "not-hex"), "backend answered 401");
        Assert.True(EntitlementService.Owns("skin_crimson_duelist"));
        // A one-shot server that sends a cut-off JSON body, making the fetch fail to parse.
        using (var garbage = new HttpListener())
        {
            int port = FreePort();
            garbage.Prefixes.Add($"http://127.0.0.1:{port}/");
            garbage.Start();
            new Thread(() =>
            {
                var c = garbage.GetContext();
                c.Response.OutputStream.Write(Encoding.UTF8.GetBytes("{\"steamId\": "));
                c.Response.Close();
            }).Start();
            WaitFor(Game.Restart("--backend-url", $"http://127.0.0.1:{port}", "--dev-ticket", Ticket), "unparseable JSON");
        }
        Assert.True(EntitlementService.Owns("skin_crimson_duelist"));
        // With no ticket at all, no fetch is made and the cache stays in use.
        Assert.Contains("no dev ticket — keeping cached/default", Game.Restart().Out.ToString());
        Assert.True(EntitlementService.Owns("skin_crimson_duelist"));

        // With the cache file gone, a restart owns only skin_default.
        File.Delete(Game.UserFile("entitlements_cache.cfg"));
        Game.Restart();
        Assert.Equal(new[] { "skin_default" }, EntitlementService.Source.OwnedSkinIds);
    }

    [Fact]
    public void ASkinNoLongerOwnedFallsBackToDefault()
    {
        var (backend, url) = Backend();
        using (backend)
        {
            backend.Grant(TicketId, "skin_midnight_steel");
            // The skin is picked while it is still owned.
            WaitFor(Game.Fresh("--backend-url", url, "--dev-ticket", Ticket), "fetch OK").Do("click Settings", "select Midnight Steel");
            Assert.Equal("skin_midnight_steel", GameSettings.Instance.EffectiveSkinId);
        }
        // A new stub with no grants returns an empty list for the same ticket.
        var (unpaid, unpaidUrl) = Backend();
        using var _ = unpaid;
        // The menu is built at the start from the cached list; the fetch then takes the skin away.
        var g = Game.Restart("--backend-url", unpaidUrl, "--dev-ticket", Ticket).Do("click Settings");
        WaitFor(g, "fetch OK");
        // The stored choice stays, but the effective skin, and the menu with it, falls back to the
        // default.
        Assert.Equal("skin_midnight_steel", GameSettings.Instance.SelectedSkinId);
        Assert.Equal("skin_default", GameSettings.Instance.EffectiveSkinId);
        Assert.Contains("OptionButton \"Default Knight\" [Default Knight]", g.Screen());
    }
}
