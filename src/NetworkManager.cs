using Godot;

namespace Sword;

// Autoload owning the multiplayer session: hosting or joining over ENet or a Steam lobby
// peer, serving the match's map to joining clients, and relaying fighter state, hits and
// kicks between peers. A run started with `-- --host` or `-- --join <ip>` opens a match
// right away.
public partial class NetworkManager : Node
{
    public const int Port = 27015;

    private const string NetArenaScene = "res://scenes/NetArena.tscn";
    private const string MainMenuScene = "res://scenes/MainMenu.tscn";

	public static NetworkManager Instance { get; private set; }
	// True while a host or client session is active.
	public bool SessionActive { get; private set; }
	// The current online match's NetArena.
	public NetArena Arena { get; set; }
    /// <summary>
    /// "Plains" stays in use until a host sets the map or a client receives it.
    /// </summary>
    public string CurrentMap { get; private set; } = "Plains";

    public override void _Ready()
    {
		Instance = this;
        Multiplayer.ConnectedToServer += OnConnectedToServer;
        Multiplayer.ConnectionFailed += OnConnectionFailed;
        Multiplayer.ServerDisconnected += LeaveToMenu;

        // A run started directly with `-- --host` / `-- --join <ip>` opens the match right away.
        string[] args = OS.GetCmdlineUserArgs();
        int joinIdx = System.Array.IndexOf(args, "--join");
        // --host wins when both flags are given, and --join is ignored unless an address follows
        // it. Both calls are deferred so the scene change happens after this autoload finishes
        // _Ready.
        if (System.Array.IndexOf(args, "--host") >= 0)
            CallDeferred(MethodName.HostMatch, "Plains");
        else if (joinIdx >= 0 && joinIdx + 1 < args.Length)
            CallDeferred(MethodName.JoinMatch, args[joinIdx + 1]);
    }

    public void HostMatch(string map)
    {
        CurrentMap = map;
        ENetMultiplayerPeer peer = new ENetMultiplayerPeer();
        Error err = peer.CreateServer(Port);
        if (err != Error.Ok)
        {
            GD.PushError($"Failed to host on port {Port}: {err}");
            return;
        }
        // The peer is set before the scene change so that the arena loads into an active session.
        Multiplayer.MultiplayerPeer = peer;
		SessionActive = true;
        GetTree().ChangeSceneToFile(NetArenaScene);
    }

    public void JoinMatch(string address)
    {
        ENetMultiplayerPeer peer = new ENetMultiplayerPeer();
        Error err = peer.CreateClient(address, Port);
        if (err != Error.Ok)
        {
            GD.PushError($"Failed to connect to {address}:{Port}: {err}");
            return;
        }
        // A client stays on its current scene here. The arena loads only after ConnectedToServer,
        // RequestMatchInfo and ReceiveMatchInfo have run. If the connection fails, LeaveToMenu
        // runs instead.
        Multiplayer.MultiplayerPeer = peer;
		SessionActive = true;
	}

	// Steam lobby entry point: host or join over a SteamMultiplayerPeer instead of direct
	// ENet. When no Steam peer is available, the host falls back to plain ENet (HostMatch)
	// and a client gives up.
	public void StartFromLobby(ulong lobbyId, bool isHost, string map)
	{
		MultiplayerPeer peer = CreateSteamPeer(lobbyId, isHost);
		if (peer == null)
		{
			if (isHost)
			{
				GD.PushWarning("Steam relay peer unavailable — hosting over ENet (local/dev fallback).");
				HostMatch(map);
				return;
			}
			GD.PushError($"Can't join Steam lobby {lobbyId}: Steam relay peer unavailable.");
			return;
		}
		Multiplayer.MultiplayerPeer = peer;
		SessionActive = true;
		if (isHost)
		{
			// Only the host's map counts. A Steam client ignores its map argument and learns the
			// map from the host, like an ENet client.
			CurrentMap = map;
			GetTree().ChangeSceneToFile(NetArenaScene);
		}
	}

	// Returns null when no SteamMultiplayerPeer class is bound in this build, when the
	// lobby owner is unknown, or when creating the host/client fails.
	private static MultiplayerPeer CreateSteamPeer(ulong lobbyId, bool isHost)
	{
		// The Steam peer class is looked up by name, so a build without it falls back instead of
		// failing.
		if (!ClassDB.ClassExists("SteamMultiplayerPeer") || !ClassDB.CanInstantiate("SteamMultiplayerPeer"))
			return null;
		try
		{
			MultiplayerPeer steamPeer = ClassDB.Instantiate("SteamMultiplayerPeer").AsGodotObject() as MultiplayerPeer;
			if (steamPeer == null)
				return null;
			Variant result;
			if (isHost)
			{
				result = steamPeer.Call("create_host", 0);
			}
			else
			{
				// An owner id of 0 means no lobby owner was found, either because SteamLobbies has
				// no instance or because the lobby is unknown. A client then has no host to
				// connect to.
				ulong ownerId = SteamLobbies.Instance?.LobbyOwner(lobbyId) ?? 0;
				if (ownerId == 0) return null;
				result = steamPeer.Call("create_client", ownerId, 0);
			}
			// This assumes create_host and create_client return an Error code as an int.
			Error err = (Error)result.AsInt32();
			if (err != Error.Ok)
			{
				GD.PushError($"SteamMultiplayerPeer.create_{(isHost ? "host" : "client")} failed: {err}");
				return null;
			}
			return steamPeer;
		}
		catch (System.Exception e)
		{
			GD.PushError("SteamMultiplayerPeer creation threw: " + e.Message);
			return null;
		}
	}

	private void OnConnectedToServer()
    {
        // Ask the host which map the match is on; its reply loads the arena.
        RpcId(1, MethodName.RequestMatchInfo);
    }

    // A client asks the host for the current map; only the server answers.
    [Rpc(MultiplayerApi.RpcMode.AnyPeer)]
    private void RequestMatchInfo()
    {
        if (Multiplayer.IsServer())
            RpcId(Multiplayer.GetRemoteSenderId(), MethodName.ReceiveMatchInfo, CurrentMap);
    }

    // Only the host (the manager's authority) may answer.
    [Rpc(MultiplayerApi.RpcMode.Authority)]
    private void ReceiveMatchInfo(string map)
    {
        CurrentMap = map;
        GetTree().ChangeSceneToFile(NetArenaScene);
    }

    private void OnConnectionFailed()
    {
        GD.PushError("Connection failed.");
        LeaveToMenu();
    }

    public void BroadcastFighter(long peerId, Vector3 pos, float yaw, int state, int curDir, int blockDir, int atkDir, float phase, float health)
    {
        // SyncFighter has CallLocal off, so the sender's own fighter is never overwritten by its
        // own broadcast.
        Rpc(MethodName.SyncFighter, peerId, pos, yaw, state, curDir, blockDir, atkDir, phase, health);
    }

    /// <summary>
    /// Each call carries the full state, so when an unreliable packet is lost, the next one
    /// replaces it.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable, CallLocal = false)]
    private void SyncFighter(long peerId, Vector3 pos, float yaw, int state, int curDir, int blockDir, int atkDir, float phase, float health)
    {
        // Only the peer with authority over a fighter may update its state.
        if (Arena?.FighterFor(peerId) is Fighter fighter
            && fighter.GetMultiplayerAuthority() == Multiplayer.GetRemoteSenderId())
        {
            fighter.ApplyNetState(pos, yaw, state, curDir, blockDir, atkDir, phase, health);
        }
    }

    // A client's swing landed locally — relay it to the victim's owning peer so that
    // peer resolves it (parry/hit animation, damage) in its own logic.
    public void RelayHit(long victimPeer, long attackerPeer, int dir)
    {
        // The victim id is sent along because the receiver resolves the hit only if it holds
        // authority over that fighter.
        RpcId(victimPeer, MethodName.ReceiveHitRelay, victimPeer, attackerPeer, dir);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false)]
    private void ReceiveHitRelay(long victimPeer, long attackerPeer, int dir)
    {
        if (Arena?.FighterFor(victimPeer) is Fighter fighter && fighter.IsMultiplayerAuthority()
            && Multiplayer.GetRemoteSenderId() == attackerPeer)
        {
            // Only the peer with authority over the victim resolves its incoming hit, and only
            // when the attacker's own peer sent it.
            fighter.ResolveIncomingHit((Fighter.Direction)dir, Arena.FighterFor(attackerPeer));
        }
    }

    // A kick landed locally — relay it to the victim's owning peer.
    public void RelayKick(long victimPeer)
    {
        RpcId(victimPeer, MethodName.ReceiveKickRelay, victimPeer);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false)]
    private void ReceiveKickRelay(long victimPeer)
    {
        if (Arena?.FighterFor(victimPeer) is Fighter fighter && fighter.IsMultiplayerAuthority())
            fighter.ResolveIncomingKick();
    }

    /// <summary>
    /// This also runs on ServerDisconnected and ConnectionFailed. No peer may be set at that point,
    /// which is why the null check is needed.
    /// </summary>
    public void LeaveToMenu()
    {
        SessionActive = false;
        if (Multiplayer.MultiplayerPeer is not null)
        {
            // The peer is closed before it is cleared, so that remote peers see the disconnect.
            Multiplayer.MultiplayerPeer.Close();
            Multiplayer.MultiplayerPeer = null;
        }
        GetTree().ChangeSceneToFile(MainMenuScene);
    }
}
