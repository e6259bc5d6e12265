// Stand-in for the GodotSteam GDExtension. Steam is a sign-in and matchmaking service, not rebuilt
// here: with --steam the start registers the "Steam" engine singleton and the SteamMultiplayerPeer
// class, under the GodotSteam names the game calls. Lobbies, and the port each lobby owner's peer
// listens on, are files in one folder shared by the game processes on this machine
// ($STEAM_STANDIN_DIR, else the system's temp folder), so two game windows see each other.
// Each process has its own Steam id.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Godot;

namespace GodotSteam
{
    public static class SteamStandin
    {
        public static void Register()
        {
            Engine.RegisterSingleton("Steam", new Steam());
            ClassDB.Extensions["SteamMultiplayerPeer"] = () => new SteamMultiplayerPeer();
        }

        internal static string Dir
        {
            get
            {
                string dir = System.Environment.GetEnvironmentVariable("STEAM_STANDIN_DIR");
                dir = Path.Combine(string.IsNullOrEmpty(dir) ? Path.GetTempPath() : dir, "steam-standin");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }

    public partial class Steam : GodotObject
    {
        const long ResultOk = 1, EnterSuccess = 1, EnterDoesntExist = 2, EnterFull = 4;

        sealed class Lobby
        {
            public ulong Owner { get; set; }
            public int Max { get; set; }
            public List<ulong> Members { get; set; } = new();
            public Dictionary<string, string> Data { get; set; } = new();
        }

        internal readonly ulong Id = 76561197960265728UL + (ulong)Random.Shared.Next(1, int.MaxValue);
        readonly List<(string Signal, Variant[] Args)> _pending = new();
        readonly List<ulong> _owned = new();

        public Steam()
        {
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                foreach (ulong lobby in _owned) File.Delete(LobbyFile(lobby));
                File.Delete(SteamMultiplayerPeer.PortFile(Id));
            };
        }

        static string LobbyFile(ulong lobby) => Path.Combine(SteamStandin.Dir, $"lobby-{lobby}.json");
        static Lobby Read(ulong lobby) =>
            File.Exists(LobbyFile(lobby)) ? JsonSerializer.Deserialize<Lobby>(File.ReadAllText(LobbyFile(lobby))) : null;
        static void Write(ulong lobby, Lobby l) => File.WriteAllText(LobbyFile(lobby), JsonSerializer.Serialize(l));
        void Later(string signal, params Variant[] args) => _pending.Add((signal, args));

        public Godot.Collections.Dictionary steamInitEx(bool retrieveStats = false, long appId = 0) =>
            new() { ["status"] = 0, ["verbal"] = "Steamworks active." };

        public void run_callbacks()
        {
            var due = _pending.ToList();
            _pending.Clear();
            foreach (var (signal, args) in due) EmitSignal(signal, args);
        }

        public ulong getSteamID() => Id;

        public void requestLobbyList()
        {
            var ids = new Godot.Collections.Array();
            foreach (string f in Directory.GetFiles(SteamStandin.Dir, "lobby-*.json").OrderBy(f => f))
                ids.Add(ulong.Parse(Path.GetFileNameWithoutExtension(f).Substring(6)));
            Later("lobby_match_list", ids);
        }

        public void createLobby(long lobbyType, long maxMembers)
        {
            ulong lobby = 109775240000000000UL + (ulong)Random.Shared.Next(1, int.MaxValue);
            Write(lobby, new Lobby { Owner = Id, Max = (int)maxMembers, Members = { Id } });
            _owned.Add(lobby);
            Later("lobby_created", ResultOk, lobby);
            Later("lobby_joined", lobby, 0, false, EnterSuccess);
        }

        public bool setLobbyData(ulong lobby, string key, string value)
        {
            var l = Read(lobby);
            if (l == null || l.Owner != Id) return false;
            l.Data[key] = value;
            Write(lobby, l);
            return true;
        }

        public string getLobbyData(ulong lobby, string key) =>
            Read(lobby)?.Data.GetValueOrDefault(key) ?? "";

        public void joinLobby(ulong lobby)
        {
            var l = Read(lobby);
            long response = l == null ? EnterDoesntExist : l.Members.Count >= l.Max ? EnterFull : EnterSuccess;
            if (response == EnterSuccess && !l.Members.Contains(Id))
            {
                l.Members.Add(Id);
                Write(lobby, l);
            }
            Later("lobby_joined", lobby, 0, false, response);
        }

        public long getNumLobbyMembers(ulong lobby) => Read(lobby)?.Members.Count ?? 0;
        public long getLobbyMemberLimit(ulong lobby) => Read(lobby)?.Max ?? 0;
        public ulong getLobbyOwner(ulong lobby) => Read(lobby)?.Owner ?? 0;

        /// <summary>A web-API ticket whose first 8 bytes are this Steam id, big-endian.</summary>
        public long getAuthTicketForWebApi(string identity)
        {
            var buffer = new Godot.Collections.Array();
            byte[] id = BitConverter.GetBytes(Id);
            if (BitConverter.IsLittleEndian) Array.Reverse(id);
            foreach (byte b in id.Concat(Guid.NewGuid().ToByteArray().Take(8))) buffer.Add((int)b);
            long handle = Random.Shared.Next(1, int.MaxValue);
            Later("get_ticket_for_web_api", handle, ResultOk, buffer.Count, buffer);
            return handle;
        }
    }

    /// <summary>The Steam networking peer, over the engine stand-in's TCP peer: the host records the
    /// port it listens on under its Steam id; a client finds the owner's port there.</summary>
    public partial class SteamMultiplayerPeer : MultiplayerPeer
    {
        internal static string PortFile(ulong steamId) => Path.Combine(SteamStandin.Dir, $"peer-{steamId}.port");

        public Error create_host(long virtualPort)
        {
            var steam = (Steam)Engine.GetSingleton("Steam");
            int port = Listen(0);
            if (port < 0) return Error.CantCreate;
            File.WriteAllText(PortFile(steam.Id), port.ToString());
            return Error.Ok;
        }

        public Error create_client(ulong steamId, long virtualPort)
        {
            if (!File.Exists(PortFile(steamId))) return Error.CantConnect;
            Dial("localhost", int.Parse(File.ReadAllText(PortFile(steamId))));
            return Error.Ok;
        }
    }
}
