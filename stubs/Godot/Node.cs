// Stand-in for Godot's node tree and main loop: Node, SceneTree (frames, pause, timers, deferred
// calls and frees, scene changes), viewports, packed scenes, and input (events, InputMap, Input).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public partial class Node : GodotObject
    {
        public enum ProcessModeEnum { Inherit, Pausable, WhenPaused, Always, Disabled }
        public enum InternalMode { Disabled, Front, Back }

        public new class MethodName : GodotObject.MethodName
        {
            public static readonly StringName AddChild = "add_child";
        }

        private StringName _name = "";
        private Node _parent;
        private readonly List<Node> _children = new();
        private bool _readied;
        private int _authority = 1;

        public StringName Name { get => _name; set => _name = value; }
        public ProcessModeEnum ProcessMode { get; set; }

        public virtual void _EnterTree() { }
        public virtual void _ExitTree() { }
        public virtual void _Ready() { }
        public virtual void _Process(double delta) { }
        public virtual void _PhysicsProcess(double delta) { }
        public virtual void _Input(InputEvent @event) { }
        public virtual void _UnhandledInput(InputEvent @event) { }

        /// <summary>Stand-in hooks for engine classes, run before the script callbacks.</summary>
        internal virtual void EngineEnterTree() { }
        internal virtual void EngineExitTree() { }
        internal virtual void EngineProcess(double delta) { }

        internal SceneTree Tree { get; set; }
        public SceneTree GetTree() => Tree ?? SceneTree.Current;
        public bool IsInsideTree() => Tree != null;
        public Node GetParent() => _parent;
        /// <summary>
        /// includeInternal is ignored, and AddChild never marks a child as internal, so every child
        /// is listed; Godot leaves internal children out unless asked.
        /// </summary>
        public Godot.Collections.Array<Node> GetChildren(bool includeInternal = false) => new(_children);
        public int GetChildCount(bool includeInternal = false) => _children.Count;
        public MultiplayerApi Multiplayer => GetTree().Multiplayer;

        public Viewport GetViewport()
        {
            for (Node n = this; n != null; n = n._parent)
                if (n is Viewport v) return v;
            return GetTree().Root;
        }

        /// <summary>
        /// A node that already has a parent is not checked for: it is added here while still listed
        /// under its old parent, whereas Godot refuses the call with an error.
        /// </summary>
        public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
        {
            if (string.IsNullOrEmpty(node._name)) node._name = "@" + node.GetType().Name + "@" + (_children.Count + 1);
            string baseName = node._name;
            for (int i = 2; _children.Any(c => c._name == node._name); i++) node._name = baseName + i;
            node._parent = this;
            _children.Add(node);
            if (Tree != null)
            {
                node.PropagateEnter(Tree);
                node.PropagateReady();
            }
        }

        public void RemoveChild(Node node)
        {
            // A node that is not a child of this one is ignored without a message; Godot reports
            // an error.
            if (!_children.Remove(node)) return;
            if (Tree != null) node.PropagateExit();
            node._parent = null;
        }

        private void PropagateEnter(SceneTree tree)
        {
            Tree = tree;
            EngineEnterTree();
            _EnterTree();
            foreach (Node child in _children.ToList()) child.PropagateEnter(tree);
        }

        private void PropagateReady()
        {
            foreach (Node child in _children.ToList()) child.PropagateReady();
            if (_readied || Tree == null) return;
            _readied = true;
            _Ready();
        }

        private void PropagateExit()
        {
            foreach (Node child in _children.ToList()) child.PropagateExit();
            _ExitTree();
            EngineExitTree();
            Tree = null;
        }

        internal void MarkFreed()
        {
            Freed = true;
            foreach (Node child in _children) child.MarkFreed();
        }

        public void QueueFree() => GetTree().QueueDelete(this);

        public NodePath GetPath() => _parent == null ? "/" + _name : _parent.GetPath() + "/" + _name;

        /// <summary>
        /// Only plain names, "." and ".." are resolved. A "%" unique name or a ":" property subpath
        /// is looked up as a literal child name, unlike Godot.
        /// </summary>
        public Node GetNodeOrNull(NodePath path)
        {
            string p = path.ToString();
            Node n = this;
            if (p.StartsWith('/'))
            {
                n = GetTree().Root;
                p = p.Substring(1);
                if (p == "root") return n;
                if (!p.StartsWith("root/")) return null;
                p = p.Substring(5);
            }
            foreach (string part in p.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                n = part == ".." ? n._parent : part == "." ? n : n._children.FirstOrDefault(c => c._name == part);
                if (n == null) return null;
            }
            return n;
        }

        public T GetNodeOrNull<T>(NodePath path) where T : class => GetNodeOrNull(path) as T;

        public Node GetNode(NodePath path)
        {
            Node n = GetNodeOrNull(path);
            if (n == null) GD.PushError($"Node not found: \"{path}\" (relative to \"{GetPath()}\").");
            return n;
        }

        public T GetNode<T>(NodePath path) where T : class => (T)(object)GetNode(path);

        public Variant CallDeferred(StringName method, params Variant[] args)
        {
            GetTree().Defer(() => Call(method, args));
            return default;
        }

        // ---- multiplayer ----
        public void SetMultiplayerAuthority(int id, bool recursive = true)
        {
            _authority = id;
            if (recursive) foreach (Node c in _children) c.SetMultiplayerAuthority(id, true);
        }
        public int GetMultiplayerAuthority() => _authority;
        public bool IsMultiplayerAuthority() => _authority == Multiplayer.GetUniqueId();
        public Error Rpc(StringName method, params Variant[] args) => Multiplayer.SendRpc(this, 0, method, args);
        public Error RpcId(long peerId, StringName method, params Variant[] args) => Multiplayer.SendRpc(this, peerId, method, args);

        /// <summary>Pre-order list of this node and all below it.</summary>
        internal IEnumerable<Node> Walk()
        {
            yield return this;
            foreach (Node c in _children.ToList())
                foreach (Node d in c.Walk())
                    yield return d;
        }

        internal bool CanProcess(bool paused)
        {
            Node n = this;
            while (n != null && n.ProcessMode == ProcessModeEnum.Inherit) n = n._parent;
            var mode = n?.ProcessMode ?? ProcessModeEnum.Pausable;
            return mode switch
            {
                ProcessModeEnum.Always => true,
                ProcessModeEnum.Disabled => false,
                ProcessModeEnum.WhenPaused => paused,
                _ => !paused,
            };
        }
    }

    public partial class MainLoop : GodotObject { }

    public partial class SceneTreeTimer : RefCounted
    {
        public event Action Timeout;
        internal double TimeLeft;
        internal bool ProcessAlways;
        internal void Fire() => Timeout?.Invoke();
    }

    public partial class SceneTree : MainLoop
    {
        /// <summary>The one tree of this process (the stand-in runs one game a process).</summary>
        internal static SceneTree Current;
        /// <summary>
        /// Every frame moves physics, process, timers and animation on by exactly this step. In
        /// Godot, the process delta follows the measured frame time.
        /// </summary>
        public const double FrameSeconds = 1.0 / 60.0;

        private readonly List<Action> _deferred = new();
        private readonly List<Node> _deleteQueue = new();
        private readonly List<SceneTreeTimer> _timers = new();
        private readonly Queue<InputEvent> _inputQueue = new();
        private PackedScene _pendingScene;
        internal bool InputHandled;

        public Window Root { get; }
        public Node CurrentScene { get; set; }
        public bool Paused { get; set; }
        internal MultiplayerApi Multiplayer { get; } = new();
        internal ulong FrameCount { get; private set; }
        internal int? ExitCode { get; private set; }

        public SceneTree()
        {
            Current = this;
            Area3D.InTree.Clear();
            Root = new Window { Name = "root", Size = new Vector2I(1152, 648) };
            Root.EnterAsRoot(this);
        }

        public Error ChangeSceneToFile(string path)
        {
            var scene = GD.Load<PackedScene>(path);
            if (scene == null) return Error.CantOpen;
            _pendingScene = scene;
            return Error.Ok;
        }

        public void Quit(int exitCode = 0) => ExitCode ??= exitCode;

        /// <summary>
        /// processInPhysics and ignoreTimeScale are ignored. Each timer loses one fixed frame step
        /// per Step, counted after physics and before process.
        /// </summary>
        public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
        {
            var t = new SceneTreeTimer { TimeLeft = timeSec, ProcessAlways = processAlways };
            _timers.Add(t);
            return t;
        }

        private readonly System.Collections.Concurrent.ConcurrentQueue<Action> _posted = new();
        internal void Defer(Action a) => _deferred.Add(a);
        /// <summary>From another thread: runs on the main loop, next frame.</summary>
        internal void Post(Action a) => _posted.Enqueue(a);
        internal void QueueDelete(Node n) { if (!_deleteQueue.Contains(n)) _deleteQueue.Add(n); }
        internal void PushInput(InputEvent e) => _inputQueue.Enqueue(e);

        /// <summary>One frame: input, physics, timers, process, network poll, deferred work, post-draw.</summary>
        public void Step()
        {
            FrameCount++;
            while (_inputQueue.Count > 0) DispatchInput(_inputQueue.Dequeue());
            foreach (Node n in Root.Walk().ToList())
                if (n.IsInsideTree() && n.CanProcess(Paused)) n._PhysicsProcess(FrameSeconds);
            foreach (var t in _timers.ToList())
            {
                if (Paused && !t.ProcessAlways) continue;
                t.TimeLeft -= FrameSeconds;
                if (t.TimeLeft <= 0) { _timers.Remove(t); t.Fire(); }
            }
            foreach (Node n in Root.Walk().ToList())
            {
                if (!n.IsInsideTree() || !n.CanProcess(Paused)) continue;
                n.EngineProcess(FrameSeconds);
                n._Process(FrameSeconds);
            }
            Multiplayer.Poll();
            while (_posted.TryDequeue(out var posted)) posted();
            FlushDeferred();
            RenderingServer.EmitFramePostDraw();
            FlushDeferred();
        }

        internal void FlushDeferred()
        {
            while (_deferred.Count > 0)
            {
                var calls = _deferred.ToList();
                _deferred.Clear();
                foreach (var c in calls) c();
            }
            foreach (Node n in _deleteQueue.ToList())
            {
                n.GetParent()?.RemoveChild(n);
                n.MarkFreed();
            }
            _deleteQueue.Clear();
            if (_pendingScene != null)
            {
                var scene = _pendingScene;
                _pendingScene = null;
                if (CurrentScene != null)
                {
                    Root.RemoveChild(CurrentScene);
                    CurrentScene.MarkFreed();
                }
                CurrentScene = scene.Instantiate();
                Root.AddChild(CurrentScene);
                FlushDeferred();
            }
        }

        /// <summary>
        /// Only _Input and then _UnhandledInput run, in reverse pre-order. Godot's GUI, shortcut
        /// and unhandled-key stages are not run here.
        /// </summary>
        private void DispatchInput(InputEvent e)
        {
            Input.Apply(e, FrameCount);
            InputHandled = false;
            var order = Root.Walk().Reverse().Where(n => n.CanProcess(Paused)).ToList();
            foreach (Node n in order) { if (InputHandled) return; if (n.IsInsideTree()) n._Input(e); }
            foreach (Node n in order) { if (InputHandled) return; if (n.IsInsideTree()) n._UnhandledInput(e); }
        }
    }

    public partial class Viewport : Node
    {
        public enum Msaa { Disabled, Msaa2X, Msaa4X, Msaa8X }
        public Vector2I Size { get; set; } = new(1152, 648);
        public Msaa Msaa3D { get; set; }
        public void SetInputAsHandled() => GetTree().InputHandled = true;
        /// <summary>The renderer is a stand-in: the texture is a blank image of the viewport's size.</summary>
        public ViewportTexture GetTexture() => new(this);
    }

    public partial class Window : Viewport
    {
        internal void EnterAsRoot(SceneTree tree) => Tree = tree;
    }

    public partial class SubViewport : Viewport
    {
        public enum UpdateMode { Disabled, Once, WhenVisible, WhenParentVisible, Always }
        public bool OwnWorld3D { get; set; }
        public UpdateMode RenderTargetUpdateMode { get; set; }
    }

    public partial class PackedScene : Resource
    {
        /// <summary>The scene stand-ins, by res:// path (filled in by stubs/Scenes).</summary>
        internal static readonly Dictionary<string, Func<Node>> Builders = new();
        private readonly string _path;
        internal PackedScene(string path) { _path = path; }
        public Node Instantiate() => Builders[_path]();
        public T Instantiate<T>() where T : class => (T)(object)Instantiate();
    }

    // ---- input ----

    public enum Key : long
    {
        None = 0, Space = 32, Key0 = 48, Key1, Key2, Key3, Key4, Key5, Key6, Key7, Key8, Key9,
        A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Escape = 4194305, Tab, Backtab, Backspace, Enter, KpEnter, Insert, Delete, Pause, Print, Sysreq,
        Clear, Home, End, Left, Up, Right, Down, Pageup, Pagedown, Shift, Ctrl, Meta, Alt, Capslock,
        Numlock, Scrolllock, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public enum MouseButton : long { None, Left, Right, Middle, WheelUp, WheelDown, WheelLeft, WheelRight, Xbutton1, Xbutton2 }

    public partial class InputEvent : Resource
    {
        public bool Pressed { get; set; }

        /// <summary>
        /// exactMatch is ignored, and modifier keys are not compared.
        /// </summary>
        public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) =>
            Pressed && (allowEcho || !(this is InputEventKey { Echo: true })) && InputMap.EventIsAction(this, action);
    }

    public partial class InputEventKey : InputEvent
    {
        public Key Keycode { get; set; }
        public bool Echo { get; set; }
    }

    public partial class InputEventMouseButton : InputEvent
    {
        public MouseButton ButtonIndex { get; set; }
    }

    public partial class InputEventMouseMotion : InputEvent
    {
        public Vector2 Relative { get; set; }
    }

    public static class InputMap
    {
        private static readonly Dictionary<string, List<InputEvent>> Actions = new();

        /// <summary>
        /// deadzone is ignored. Adding an action that already exists empties its events, whereas
        /// Godot rejects a duplicate action with an error.
        /// </summary>
        public static void AddAction(StringName action, float deadzone = 0.5f) => Actions[action] = new();
        public static bool HasAction(StringName action) => Actions.ContainsKey(action);
        /// <summary>
        /// In these three methods an unknown action throws KeyNotFoundException, where Godot pushes
        /// an error instead.
        /// </summary>
        public static void ActionEraseEvents(StringName action) => Actions[action].Clear();
        public static void ActionAddEvent(StringName action, InputEvent @event) => Actions[action].Add(@event);
        public static Godot.Collections.Array<InputEvent> ActionGetEvents(StringName action) => new(Actions[action]);

        internal static IEnumerable<string> ActionsFor(InputEvent e) => Actions.Where(a => a.Value.Any(b => Matches(b, e))).Select(a => a.Key);
        internal static bool EventIsAction(InputEvent e, string action) => Actions.TryGetValue(action, out var evs) && evs.Any(b => Matches(b, e));

        /// <summary>
        /// Keys match on Keycode alone and buttons on ButtonIndex alone. Modifiers and physical
        /// keycodes are not compared, and joypad or motion bindings never match, unlike Godot.
        /// </summary>
        private static bool Matches(InputEvent binding, InputEvent e) => (binding, e) switch
        {
            (InputEventKey b, InputEventKey k) => b.Keycode == k.Keycode,
            (InputEventMouseButton b, InputEventMouseButton m) => b.ButtonIndex == m.ButtonIndex,
            _ => false,
        };
    }

    public static class Input
    {
        public enum MouseModeEnum { Visible, Hidden, Captured, Confined, ConfinedHidden }
        public static MouseModeEnum MouseMode { get; set; }

        private sealed class ActionState { public bool Pressed; public ulong PressedFrame, ReleasedFrame; }
        private static readonly Dictionary<string, ActionState> States = new();
        private static ulong _frame;

        internal static void Apply(InputEvent e, ulong frame)
        {
            _frame = frame;
            if (e is not (InputEventKey or InputEventMouseButton)) return;
            foreach (string action in InputMap.ActionsFor(e))
            {
                if (!States.TryGetValue(action, out var s)) States[action] = s = new ActionState();
                if (e.Pressed && !s.Pressed) s.PressedFrame = frame;
                if (!e.Pressed && s.Pressed) s.ReleasedFrame = frame;
                s.Pressed = e.Pressed;
            }
        }

        private static ActionState State(string action) => States.TryGetValue(action, out var s) ? s : new ActionState();
        internal static ulong Frame => SceneTree.Current?.FrameCount ?? _frame;
        public static bool IsActionPressed(StringName action, bool exactMatch = false) => State(action).Pressed;
        public static bool IsActionJustPressed(StringName action, bool exactMatch = false) => State(action) is { Pressed: true } s && s.PressedFrame == Frame;
        public static bool IsActionJustReleased(StringName action, bool exactMatch = false) => State(action) is { Pressed: false } s && s.ReleasedFrame == Frame;
        public static float GetActionStrength(StringName action, bool exactMatch = false) => State(action).Pressed ? 1f : 0f;

        public static Vector2 GetVector(StringName negativeX, StringName positiveX, StringName negativeY, StringName positiveY, float deadzone = -1f) =>
            new Vector2(GetActionStrength(positiveX) - GetActionStrength(negativeX),
                        GetActionStrength(positiveY) - GetActionStrength(negativeY)).LimitLength(1f);

        internal static void Reset() => States.Clear();
    }
}
