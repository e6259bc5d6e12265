// Stand-in for Godot's high-level multiplayer and HTTP. One MultiplayerApi per tree;
// ENetMultiplayerPeer stands in over TCP: length-prefixed frames, the server relays what a client
// sends to all, and Rpc/RpcId call methods by name on the node at the same path on the other side,
// honouring [Rpc] (Authority, AnyPeer, CallLocal). HttpRequest does a real GET.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Godot
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RpcAttribute : Attribute
    {
        public RpcAttribute(MultiplayerApi.RpcMode mode = MultiplayerApi.RpcMode.Authority) { Mode = mode; }
        public MultiplayerApi.RpcMode Mode { get; }
        public bool CallLocal { get; init; }
        /// <summary>
        /// Stored but never read: every RPC goes over the same TCP stream, so unreliable modes
        /// still arrive, all in order.
        /// </summary>
        public MultiplayerPeer.TransferModeEnum TransferMode { get; init; } = MultiplayerPeer.TransferModeEnum.Reliable;
    }

    public partial class MultiplayerApi : RefCounted
    {
        public enum RpcMode { Disabled, AnyPeer, Authority }

        private MultiplayerPeer _peer;
        private int _remoteSender;
        public event Action ConnectedToServer;
        public event Action ConnectionFailed;
        public event Action ServerDisconnected;
        public event Action<long> PeerConnected;
        public event Action<long> PeerDisconnected;

        public MultiplayerPeer MultiplayerPeer
        {
            get => _peer;
            set { if (_peer != value) _peer?.Close(); _peer = value; }
        }

        /// <summary>With no peer the game is offline and its own server, as under Godot's offline peer.</summary>
        public bool IsServer() => _peer == null || _peer.IsServerPeer;
        public int GetUniqueId() => _peer?.UniqueId ?? 1;
        public int GetRemoteSenderId() => _remoteSender;

        internal void Poll() => _peer?.Poll(this);
        internal void OnConnected() => ConnectedToServer?.Invoke();
        internal void OnConnectionFailed() => ConnectionFailed?.Invoke();
        internal void OnServerDisconnected() => ServerDisconnected?.Invoke();
        internal void OnPeerConnected(long id) => PeerConnected?.Invoke(id);
        internal void OnPeerDisconnected(long id) => PeerDisconnected?.Invoke(id);

        internal Error SendRpc(Node node, long target, StringName method, Variant[] args)
        {
            MethodInfo m = GodotObject.FindMethod(node.GetType(), method, args.Length);
            var rpc = m?.GetCustomAttribute<RpcAttribute>();
            if (rpc == null)
            {
                GD.PushError($"RPC '{method}' on yet unconfigured or missing method of node '{node.GetPath()}'.");
                return Error.Unconfigured;
            }
            int me = GetUniqueId();
            if (rpc.CallLocal && (target == 0 || target == me)) Deliver(node, m, me, args);
            if (target == me || _peer == null || !_peer.Connected) return Error.Ok;
            // A negative target reaches no one here, as sending and relaying match only 0 or an
            // exact id; Godot sends to every peer except that id.
            _peer.Send(target, me, node.GetPath().ToString(), method, args);
            return Error.Ok;
        }

        /// <summary>An RPC that arrived from a peer, for this side.</summary>
        internal void Receive(int sender, string path, string method, Variant[] args)
        {
            Node node = SceneTree.Current.Root.GetNodeOrNull(path);
            MethodInfo m = node == null ? null : GodotObject.FindMethod(node.GetType(), method, args.Length);
            var rpc = m?.GetCustomAttribute<RpcAttribute>();
            if (rpc == null)
            {
                GD.PushError($"RPC '{method}' for missing node or method at '{path}'.");
                return;
            }
            if (rpc.Mode == RpcMode.Authority && sender != node.GetMultiplayerAuthority())
            {
                GD.PushError($"RPC '{method}' is not allowed on node {path} from: {sender}. Mode is Authority, authority is {node.GetMultiplayerAuthority()}.");
                return;
            }
            if (rpc.Mode != RpcMode.Disabled) Deliver(node, m, sender, args);
        }

        private void Deliver(Node node, MethodInfo m, int sender, Variant[] args)
        {
            int previous = _remoteSender;
            _remoteSender = sender;
            try { GodotObject.Invoke(m.GetParameters(), a => m.Invoke(node, a), args); }
            finally { _remoteSender = previous; }
        }
    }

    /// <summary>The TCP transport behind the stand-in's peers. Peer 1 is the server.</summary>
    public partial class MultiplayerPeer : RefCounted
    {
        public enum TransferModeEnum { Unreliable, UnreliableOrdered, Reliable }

        private enum Msg : byte { Welcome, PeerUp, PeerDown, Rpc }

        private sealed class Link
        {
            public TcpClient Socket;
            public BinaryWriter Writer;
            public int Id;
        }

        private readonly ConcurrentQueue<(Link Link, byte[] Frame)> _inbox = new();
        private readonly Dictionary<int, Link> _clients = new();
        private TcpListener _listener;
        private Link _server;
        private bool _connectFailed;
        private bool _closed;

        internal bool IsServerPeer { get; private set; }
        internal int UniqueId { get; private set; }
        internal bool Connected => IsServerPeer || (_server != null && UniqueId != 0);

        /// <summary>Listens on the port (0 picks a free one) and returns the port, or -1.</summary>
        internal int Listen(int port)
        {
            try
            {
                _listener = new TcpListener(IPAddress.Any, port);
                _listener.Start();
            }
            catch (SocketException) { return -1; }
            IsServerPeer = true;
            UniqueId = 1;
            new Thread(AcceptLoop) { IsBackground = true }.Start();
            return ((IPEndPoint)_listener.LocalEndpoint).Port;
        }

        internal void Dial(string address, int port)
        {
            Task.Run(() =>
            {
                try
                {
                    var socket = new TcpClient();
                    socket.Connect(address, port);
                    var link = new Link { Socket = socket, Writer = new BinaryWriter(socket.GetStream()) };
                    _server = link;
                    ReadLoop(link);
                }
                catch (Exception) { _connectFailed = true; }
            });
        }

        private void AcceptLoop()
        {
            try
            {
                while (!_closed)
                {
                    var socket = _listener.AcceptTcpClient();
                    var link = new Link { Socket = socket, Writer = new BinaryWriter(socket.GetStream()) };
                    _inbox.Enqueue((link, Array.Empty<byte>()));
                    new Thread(() => ReadLoop(link)) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { }
        }

        private void ReadLoop(Link link)
        {
            try
            {
                var reader = new BinaryReader(link.Socket.GetStream());
                while (true) _inbox.Enqueue((link, reader.ReadBytes(reader.ReadInt32())));
            }
            catch (Exception) { }
            _inbox.Enqueue((link, null)); // closed
        }

        internal void Poll(MultiplayerApi api)
        {
            if (_closed) return;
            if (_connectFailed)
            {
                _connectFailed = false;
                _closed = true;
                api.OnConnectionFailed();
                return;
            }
            while (!_closed && _inbox.TryDequeue(out var item))
            {
                var (link, frame) = item;
                if (frame == null) { Dropped(api, link); continue; }
                if (frame.Length == 0) { Accepted(api, link); continue; }
                var r = new BinaryReader(new MemoryStream(frame));
                switch ((Msg)r.ReadByte())
                {
                    case Msg.Welcome:
                        // A client's id is 0 until this welcome frame arrives, so GetUniqueId
                        // returns 0 before then; Godot's ENet client picks its own id when it is
                        // created.
                        UniqueId = r.ReadInt32();
                        api.OnConnected();
                        api.OnPeerConnected(1);
                        break;
                    case Msg.PeerUp: api.OnPeerConnected(r.ReadInt32()); break;
                    case Msg.PeerDown: api.OnPeerDisconnected(r.ReadInt32()); break;
                    case Msg.Rpc:
                        int sender = r.ReadInt32(), target = r.ReadInt32();
                        string path = r.ReadString(), method = r.ReadString();
                        var args = new Variant[r.ReadInt32()];
                        for (int i = 0; i < args.Length; i++) args[i] = ReadVariant(r);
                        if (IsServerPeer)
                        {
                            sender = link.Id; // a client can't speak for another
                            foreach (var c in _clients.Values.Where(c => c != link && (target == 0 || target == c.Id)).ToList())
                                Write(c, RpcFrame(sender, target, path, method, args));
                            if (target != 0 && target != 1) break;
                        }
                        api.Receive(sender, path, method, args);
                        break;
                }
            }
        }

        private void Accepted(MultiplayerApi api, Link link)
        {
            int id;
            do id = Random.Shared.Next(2, int.MaxValue); while (_clients.ContainsKey(id));
            link.Id = id;
            Write(link, Frame(Msg.Welcome, w => w.Write(id)));
            foreach (var c in _clients.Values.ToList())
            {
                Write(c, Frame(Msg.PeerUp, w => w.Write(id)));
                Write(link, Frame(Msg.PeerUp, w => w.Write(c.Id)));
            }
            _clients[id] = link;
            api.OnPeerConnected(id);
        }

        private void Dropped(MultiplayerApi api, Link link)
        {
            if (!IsServerPeer)
            {
                bool wasConnected = UniqueId != 0;
                Close();
                if (wasConnected) api.OnServerDisconnected();
                else api.OnConnectionFailed();
                return;
            }
            if (!_clients.Remove(link.Id)) return;
            foreach (var c in _clients.Values.ToList()) Write(c, Frame(Msg.PeerDown, w => w.Write(link.Id)));
            api.OnPeerDisconnected(link.Id);
        }

        internal void Send(long target, int sender, string path, string method, Variant[] args)
        {
            byte[] frame = RpcFrame(sender, (int)target, path, method, args);
            if (!IsServerPeer) { Write(_server, frame); return; }
            foreach (var c in _clients.Values.Where(c => target == 0 || target == c.Id).ToList()) Write(c, frame);
        }

        public virtual void Close()
        {
            _closed = true;
            try { _listener?.Stop(); } catch (Exception) { }
            _server?.Socket.Close();
            foreach (var c in _clients.Values) c.Socket.Close();
            _clients.Clear();
        }

        private static void Write(Link link, byte[] frame)
        {
            try
            {
                lock (link) { link.Writer.Write(frame.Length); link.Writer.Write(frame); link.Writer.Flush(); }
            }
            catch (Exception) { link.Socket.Close(); }
        }

        private static byte[] Frame(Msg kind, Action<BinaryWriter> body)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write((byte)kind);
            body(w);
            return ms.ToArray();
        }

        private static byte[] RpcFrame(int sender, int target, string path, string method, Variant[] args) => Frame(Msg.Rpc, w =>
        {
            w.Write(sender); w.Write(target); w.Write(path); w.Write(method); w.Write(args.Length);
            foreach (var a in args) WriteVariant(w, a);
        });

        private static void WriteVariant(BinaryWriter w, Variant v)
        {
            w.Write((byte)v.VariantType);
            switch (v.Obj)
            {
                case bool b: w.Write(b); break;
                case long l: w.Write(l); break;
                case double d: w.Write(d); break;
                case string s: w.Write(s); break;
                case StringName s: w.Write(s.ToString()); break;
                case Vector3 p: w.Write(p.X); w.Write(p.Y); w.Write(p.Z); break;
                case Vector2 p: w.Write(p.X); w.Write(p.Y); break;
                case null: break;
                // Only bool, int, float, string, StringName, Vector2, Vector3 and nil arguments
                // can be sent; anything else throws, where Godot serialises arrays, dictionaries
                // and the other Variant types.
                default: throw new NotSupportedException("RPC argument " + v.VariantType);
            }
        }

        private static Variant ReadVariant(BinaryReader r) => (Variant.Type)r.ReadByte() switch
        {
            Variant.Type.Bool => r.ReadBoolean(),
            Variant.Type.Int => r.ReadInt64(),
            Variant.Type.Float => r.ReadDouble(),
            Variant.Type.String => r.ReadString(),
            Variant.Type.StringName => new StringName(r.ReadString()),
            Variant.Type.Vector3 => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
            Variant.Type.Vector2 => new Vector2(r.ReadSingle(), r.ReadSingle()),
            _ => default,
        };
    }

    public partial class ENetMultiplayerPeer : MultiplayerPeer
    {
        /// <summary>
        /// maxClients and the channel and bandwidth arguments are ignored, so any number of clients
        /// may join.
        /// </summary>
        public Error CreateServer(int port, int maxClients = 32, int maxChannels = 0, int inBandwidth = 0, int outBandwidth = 0) =>
            Listen(port) < 0 ? Error.CantCreate : Error.Ok;

        public Error CreateClient(string address, int port, int channelCount = 0, int inBandwidth = 0, int outBandwidth = 0, int localPort = 0)
        {
            Dial(address, port);
            return Error.Ok;
        }
    }

    public partial class HttpClient : RefCounted
    {
        public enum Method { Get, Head, Post, Put, Delete, Options, Trace, Connect, Patch }
    }

    public partial class HttpRequest : Node
    {
        public enum Result
        {
            Success, ChunkedBodySizeMismatch, CantConnect, CantResolve, ConnectionError, TlsHandshakeError,
            NoResponse, BodySizeLimitExceeded, BodyDecompressFailed, RequestFailed, DownloadFileCantOpen,
            DownloadFileWriteError, RedirectLimitReached, Timeout,
        }

        public delegate void RequestCompletedEventHandler(long result, long responseCode, string[] headers, byte[] body);
        public event RequestCompletedEventHandler RequestCompleted;
        public double Timeout { get; set; }

        /// <summary>
        /// requestData is never sent, and a second call while one is running starts another
        /// request, where Godot sends it as the body and returns a busy error.
        /// </summary>
        public Error Request(string url, string[] customHeaders = null, HttpClient.Method method = HttpClient.Method.Get, string requestData = "")
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
                return Error.InvalidParameter;
            var tree = GetTree();
            Task.Run(async () =>
            {
                (Result, long, string[], byte[]) done;
                try
                {
                    using var client = new System.Net.Http.HttpClient();
                    // With Timeout at 0, .NET's HttpClient still applies its default limit of 100
                    // seconds, where Godot waits without limit.
                    if (Timeout > 0) client.Timeout = TimeSpan.FromSeconds(Timeout);
                    var message = new System.Net.Http.HttpRequestMessage(new System.Net.Http.HttpMethod(method.ToString().ToUpperInvariant()), uri);
                    foreach (string h in customHeaders ?? Array.Empty<string>())
                    {
                        int colon = h.IndexOf(':');
                        // Headers without a name before a colon are dropped, and .NET refuses
                        // content headers such as Content-Type on request headers, so they are not
                        // sent.
                        if (colon > 0) message.Headers.TryAddWithoutValidation(h[..colon].Trim(), h[(colon + 1)..].Trim());
                    }
                    using var response = await client.SendAsync(message);
                    byte[] body = await response.Content.ReadAsByteArrayAsync();
                    // Only response headers are listed; .NET keeps content headers such as
                    // Content-Type and Content-Length on the content, so they are missing here,
                    // unlike Godot's list.
                    done = (Result.Success, (long)response.StatusCode,
                        response.Headers.Select(p => p.Key + ": " + string.Join(",", p.Value)).ToArray(), body);
                }
                catch (TaskCanceledException) { done = (Result.Timeout, 0, Array.Empty<string>(), Array.Empty<byte>()); }
                catch (Exception) { done = (Result.CantConnect, 0, Array.Empty<string>(), Array.Empty<byte>()); }
                tree.Post(() => RequestCompleted?.Invoke((long)done.Item1, done.Item2, done.Item3, done.Item4));
            });
            return Error.Ok;
        }
    }
}
