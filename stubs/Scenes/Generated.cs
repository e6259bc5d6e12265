// Stand-in for what Godot's C# source generator adds to the game's classes: the events and
// SignalName entries of [Signal] delegates, and the MethodName entries of methods called by name.
using Godot;

namespace Sword
{
    public partial class Fighter
    {
        public new class SignalName : Node.SignalName
        {
            public static readonly StringName Defeated = "Defeated";
            public static readonly StringName HealthChanged = "HealthChanged";
        }
        public event DefeatedEventHandler Defeated;
        public event HealthChangedEventHandler HealthChanged;
    }

    public partial class SettingsMenu
    {
        public new class SignalName : Node.SignalName
        {
            public static readonly StringName Closed = "Closed";
        }
        public event ClosedEventHandler Closed;
    }

    public partial class NetArena
    {
        public new class MethodName : Node.MethodName
        {
            public static readonly StringName SpawnPlayer = "SpawnPlayer";
            public static readonly StringName ClientReady = "ClientReady";
            public static readonly StringName ReportDefeat = "ReportDefeat";
            public static readonly StringName ResetRound = "ResetRound";
        }
    }

    public partial class NetworkManager
    {
        public new class MethodName : Node.MethodName
        {
            public static readonly StringName HostMatch = "HostMatch";
            public static readonly StringName JoinMatch = "JoinMatch";
            public static readonly StringName RequestMatchInfo = "RequestMatchInfo";
            public static readonly StringName ReceiveMatchInfo = "ReceiveMatchInfo";
            public static readonly StringName SyncFighter = "SyncFighter";
            public static readonly StringName ReceiveHitRelay = "ReceiveHitRelay";
            public static readonly StringName ReceiveKickRelay = "ReceiveKickRelay";
        }
    }
}

namespace Godot
{
    public partial class Node
    {
        /// <summary>
        /// Godot's Node.SignalName lists the node's own signals, such as Ready and TreeExited. This
        /// one adds no names of its own.
        /// </summary>
        public new class SignalName : GodotObject.SignalName { }
    }
}
