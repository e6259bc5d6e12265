/*
 * Runs a networked fight arena in which peer 1 acts as server and decides slots, spawns and round
 * resets. _Ready loads the map named by NetworkManager and registers the arena. The server then
 * records and spawns itself, while a client sends ClientReady with its look. The server answers by
 * replaying its roster to the newcomer and broadcasting the newcomer's spawn. When the local
 * fighter is defeated, the server arms one countdown and then calls ResetRound on every peer.
 * _roster is kept only on the server; _slotFor is filled on every peer by SpawnPlayer.
 */
using Godot;
using System;
using System.Collections.Generic;

namespace Sword
{
    // Networked fight arena. The world (Plains or Castle) is picked by whoever hosts; each peer then
    // loads that same world, picks its own look (gender + skin), and learns everyone else's look.
    // Spawning, and the round reset, go through the server so both peers agree.
    public partial class NetArena : Node3D
    {
        const string NetPlayerScene = "res://scenes/NetPlayer.tscn";

        [Export] public NodePath WorldHolderPath { get; set; } = "World";
        [Export] public NodePath PlayersPath { get; set; } = "Players";
        [Export] public NodePath HealthBarPath { get; set; } = "HUD/HealthBar";
        [Export] public float RoundResetSeconds { get; set; } = 2.5f;

        Node3D _world, _players;
        ProgressBar _healthBar;
        /// <summary>
        /// Empty until LoadWorld fills it with exactly two markers, so slot lookups must run after
        /// the world is loaded.
        /// </summary>
        Marker3D[] _spawns = Array.Empty<Marker3D>();
        Fighter _localFighter;
        /// <summary>
        /// Advanced only on the server: the host takes slot 0, the first client slot 1, and any
        /// later joiner a higher slot that is clamped onto the last spawn.
        /// </summary>
        int _nextSlot;
        bool _resetting;
        /// <summary>
        /// Server-side record of every spawned peer's slot and look, replayed to each late joiner.
        /// </summary>
        readonly Dictionary<long, (int Slot, int Gender, string Skin)> _roster = new();
        /// <summary>
        /// Peer id to slot, used by ResetRound to send each fighter back to its own spawn.
        /// </summary>
        readonly Dictionary<long, int> _slotFor = new();

        public override void _Ready()
        {
            _world = GetNode<Node3D>(WorldHolderPath);
            _players = GetNode<Node3D>(PlayersPath);
            _healthBar = GetNodeOrNull<ProgressBar>(HealthBarPath);

            LoadWorld(NetworkManager.Instance.CurrentMap);

            NetworkManager.Instance.Arena = this;
            Multiplayer.PeerDisconnected += OnPeerLeft;

            if (Multiplayer.IsServer())
            {
                // The host's peer id is 1 and it takes slot 0 because _nextSlot starts at 0,
                // matching the literal 0 sent in the broadcast.
                _roster[1] = (_nextSlot++, LocalGender(), LocalSkinId());
                Rpc(MethodName.SpawnPlayer, 1L, 0, LocalGender(), LocalSkinId());
            }
            else
            {
                // Peer id 1 is the server, which assigns this client a slot.
                RpcId(1, MethodName.ClientReady, LocalGender(), LocalSkinId());
            }
        }

        public override void _ExitTree()
        {
            Multiplayer.PeerDisconnected -= OnPeerLeft;
            if (NetworkManager.Instance != null && NetworkManager.Instance.Arena == this)
                NetworkManager.Instance.Arena = null;
        }

        /// <summary>
        /// Works because SpawnPlayer names each fighter after its peer id.
        /// </summary>
        public Fighter FighterFor(long peerId) => _players.GetNodeOrNull<Fighter>(peerId.ToString());

        public override void _Process(double delta)
        {
            if (_healthBar != null && _localFighter != null && GodotObject.IsInstanceValid(_localFighter))
                _healthBar.Value = _localFighter.Health;
        }

        void LoadWorld(string map)
        {
            // Any map name other than "Castle", null included, loads the Plains world.
            PackedScene worldScene = GD.Load<PackedScene>(map == "Castle"
                ? "res://scenes/worlds/CastleWorld.tscn" : "res://scenes/worlds/PlainsWorld.tscn");
            Node3D world = worldScene.Instantiate<Node3D>();
            _world.AddChild(world);
            // Both world scenes must contain Spawn0 and Spawn1, or GetNode fails here.
            _spawns = new[] { world.GetNode<Marker3D>("Spawn0"), world.GetNode<Marker3D>("Spawn1") };
        }

        static int LocalGender() => GameSettings.Instance == null ? 0 : (int)GameSettings.Instance.SelectedGender;
        static string LocalSkinId() => GameSettings.Instance?.EffectiveSkinId ?? "skin_default";

        // --- roster + spawn (server-driven) ----------------------------------------------------------

        [Rpc(MultiplayerApi.RpcMode.AnyPeer)]
        void ClientReady(int gender, string skinId)
        {
            // AnyPeer lets any peer call this RPC, so non-servers drop the call.
            if (!Multiplayer.IsServer()) return;
            long id = Multiplayer.GetRemoteSenderId();
            // A repeated ClientReady from the same peer is ignored, so it cannot take a second
            // slot.
            if (_roster.ContainsKey(id)) return;

            // Only the newcomer gets these calls, so it builds fighters for peers already present
            // before its own spawn is broadcast.
            foreach (var (pid, r) in _roster)
                RpcId(id, MethodName.SpawnPlayer, pid, r.Slot, r.Gender, r.Skin);

            int slot = _nextSlot++;
            _roster[id] = (slot, gender, skinId);
            // SpawnPlayer is CallLocal, so this broadcast also spawns the fighter on the server
            // itself.
            Rpc(MethodName.SpawnPlayer, id, slot, gender, skinId);
        }

        [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = true)]
        void SpawnPlayer(long peerId, int slot, int gender, string skinId)
        {
            Fighter f = GD.Load<PackedScene>(NetPlayerScene).Instantiate<Fighter>();
            // The peer id as name is parsed back in ResetRound and looked up in FighterFor and
            // OnPeerLeft.
            f.Name = peerId.ToString();
            if (f.GetNodeOrNull<Character>("Appearance") is Character ch)
            {
                // Out-of-range values are pinned to a valid gender, so 5 becomes 1 and -2 becomes
                // 0.
                ch.SelectedGender = (Character.Gender)Mathf.Clamp(gender, 0, 1);
                ch.SkinId = skinId; // per-peer look, applied before this replicated add
            }
            _players.AddChild(f, true);
            _slotFor[peerId] = slot;
            // With two spawns, slot 3 clamps to index 1 (Spawn1).
            Marker3D sp = _spawns[Mathf.Clamp(slot, 0, _spawns.Length - 1)];
            f.GlobalTransform = sp.GlobalTransform;
            // Only the owning peer wires up the defeat handler and the health bar for its own
            // fighter.
            if (peerId == Multiplayer.GetUniqueId())
            {
                _localFighter = f;
                f.Defeated += OnLocalFighterDefeated;
                if (_healthBar != null)
                {
                    _healthBar.MaxValue = f.MaxHealth;
                    _healthBar.Value = f.Health;
                }
            }
        }

        // --- defeat + reset --------------------------------------------------------------------------

        void OnLocalFighterDefeated(Fighter loser)
        {
            // A client cannot arm the reset itself, so it asks the server to do so.
            if (Multiplayer.IsServer()) StartResetCountdown();
            else RpcId(1, MethodName.ReportDefeat);
        }

        [Rpc(MultiplayerApi.RpcMode.AnyPeer)]
        void ReportDefeat()
        {
            if (Multiplayer.IsServer()) StartResetCountdown();
        }

        void StartResetCountdown()
        {
            if (_resetting) return;
            _resetting = true;
            // Only the server arms the timer; _resetting drops defeats reported during the
            // countdown, so two beaten fighters give one reset. An arena left before it fires is
            // not reset.
            GetTree().CreateTimer(RoundResetSeconds).Timeout += () => { if (IsInstanceValid(this)) Rpc(MethodName.ResetRound); };
        }

        [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = true)]
        void ResetRound()
        {
            foreach (Node child in _players.GetChildren())
            {
                // Children that are not fighters, or whose names are not numeric peer ids, are
                // skipped.
                if (child is not Fighter f || !long.TryParse(f.Name.ToString(), out long pid)) continue;
                // A fighter with no recorded slot returns to slot 0.
                int slot = _slotFor.TryGetValue(pid, out int sl) ? sl : 0;
                Vector3 pos = _spawns[Mathf.Clamp(slot, 0, _spawns.Length - 1)].GlobalPosition;
                // Only the peer that has authority over a fighter moves it; the other peers just
                // call NetSnapNext on their copy.
                if (f.IsMultiplayerAuthority())
                    f.ResetFor(pos);
                else
                    f.NetSnapNext();
            }
            // Cleared on every peer; on the server this allows the next defeat to start a new
            // countdown.
            _resetting = false;
        }

        void OnPeerLeft(long id)
        {
            // _nextSlot is not rolled back here, so a later joiner still gets a fresh, higher
            // slot.
            _players.GetNodeOrNull(id.ToString())?.QueueFree();
            _roster.Remove(id);
            _slotFor.Remove(id);
        }
    }
}
