// Stand-in for the Godot engine's core: objects, Variant, Callable, signals, names, collections,
// and the engine-wide singletons (GD, OS, Engine, ClassDB, ProjectSettings, ConfigFile, Json).
// Only the members the game calls; each does its real work on this machine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

namespace Godot
{
    public enum Error
    {
        Ok, Failed, Unavailable, Unconfigured, Unauthorized, ParameterRangeError, OutOfMemory,
        FileNotFound, FileBadDrive, FileBadPath, FileNoPermission, FileAlreadyInUse, FileCantOpen,
        FileCantWrite, FileCantRead, FileUnrecognized, FileCorrupt, FileMissingDependencies, FileEof,
        CantOpen, CantCreate, QueryFailed, AlreadyInUse, Locked, Timeout, CantConnect, CantResolve,
        ConnectionError, CantAcquireResource, CantFork, InvalidData, InvalidParameter, AlreadyExists,
        DoesNotExist,
    }

    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ExportAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Delegate)]
    public sealed class SignalAttribute : Attribute { }

    public sealed class StringName
    {
        private readonly string _value;
        public StringName(string value) { _value = value ?? ""; }
        public static implicit operator StringName(string s) => new(s);
        public static implicit operator string(StringName s) => s?._value;
        public static bool operator ==(StringName a, StringName b) => a?._value == b?._value;
        public static bool operator !=(StringName a, StringName b) => !(a == b);
        public override bool Equals(object o) => o is StringName s && s._value == _value;
        public override int GetHashCode() => _value.GetHashCode();
        public override string ToString() => _value;
    }

    public sealed class NodePath
    {
        private readonly string _path;
        public NodePath(string path) { _path = path ?? ""; }
        public static implicit operator NodePath(string s) => new(s);
        public override string ToString() => _path;
    }

    public struct Variant : IEquatable<Variant>
    {
        public enum Type
        {
            Nil = 0, Bool = 1, Int = 2, Float = 3, String = 4, Vector2 = 5, Vector3 = 9, StringName = 21,
            Object = 24, Callable = 25, Dictionary = 27, Array = 28, PackedByteArray = 29, PackedStringArray = 34,
        }

        internal readonly object Obj;
        private Variant(object o) { Obj = o; }

        /// <summary>Wraps any value the way Godot stores it: integers as long, reals as double.</summary>
        public static Variant From(object o) => o switch
        {
            Variant v => v,
            null => default,
            Enum e => new Variant(Convert.ToInt64(e)),
            int or short or byte or uint => new Variant(Convert.ToInt64(o)),
            ulong u => new Variant(unchecked((long)u)),
            float f => new Variant((double)f),
            _ => new Variant(o),
        };

        public Type VariantType => Obj switch
        {
            null => Type.Nil, bool => Type.Bool, long => Type.Int, double => Type.Float, string => Type.String,
            Vector2 => Type.Vector2, Vector3 => Type.Vector3, StringName => Type.StringName,
            GodotObject => Type.Object, Callable => Type.Callable,
            Collections.Dictionary => Type.Dictionary, Collections.Array => Type.Array,
            byte[] => Type.PackedByteArray, string[] => Type.PackedStringArray, _ => Type.Object,
        };

        public bool AsBool() => Obj is bool b ? b : Convert.ToBoolean(Obj ?? false);
        public int AsInt32() => (int)AsInt64();
        public long AsInt64() => Obj switch { long l => l, double d => (long)d, bool b => b ? 1 : 0, string s => long.TryParse(s, out var r) ? r : 0, _ => 0 };
        public ulong AsUInt64() => unchecked((ulong)AsInt64());
        public float AsSingle() => (float)AsDouble();
        public double AsDouble() => Obj switch { double d => d, long l => l, bool b => b ? 1 : 0, _ => 0 };
        public string AsString() => Obj switch
        {
            null => "<null>", string s => s, double d => d.ToString(CultureInfo.InvariantCulture),
            bool b => b ? "true" : "false", _ => Obj.ToString(),
        };
        public GodotObject AsGodotObject() => Obj as GodotObject;
        public Collections.Dictionary AsGodotDictionary() => Obj as Collections.Dictionary ?? new();
        public Collections.Array AsGodotArray() => Obj as Collections.Array ?? new();

        /// <summary>The value as a parameter of type <paramref name="t"/>, for calls by name.</summary>
        internal object ToType(System.Type t)
        {
            if (t == typeof(Variant)) return this;
            if (Obj == null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (t.IsInstanceOfType(Obj)) return Obj;
            if (t.IsEnum) return Enum.ToObject(t, AsInt64());
            if (t == typeof(ulong)) return AsUInt64();
            if (t == typeof(string)) return AsString();
            if (t == typeof(StringName)) return new StringName(AsString());
            if (t == typeof(string[]) && Obj is Collections.Array a) return a.Select(v => v.AsString()).ToArray();
            return Convert.ChangeType(Obj, t, CultureInfo.InvariantCulture);
        }

        public static implicit operator Variant(bool v) => new(v);
        public static implicit operator Variant(int v) => new((long)v);
        public static implicit operator Variant(long v) => new(v);
        public static implicit operator Variant(ulong v) => new(unchecked((long)v));
        public static implicit operator Variant(float v) => new((double)v);
        public static implicit operator Variant(double v) => new(v);
        public static implicit operator Variant(string v) => new(v);
        public static implicit operator Variant(StringName v) => new(v);
        public static implicit operator Variant(GodotObject v) => new(v);
        public static implicit operator Variant(Vector2 v) => new(v);
        public static implicit operator Variant(Vector3 v) => new(v);
        public static implicit operator Variant(Callable v) => new(v);
        public static implicit operator Variant(Collections.Array v) => new(v);
        public static implicit operator Variant(Collections.Dictionary v) => new(v);
        public static implicit operator Variant(byte[] v) => new(v);
        public static implicit operator Variant(string[] v) => new(v);
        public static explicit operator bool(Variant v) => v.AsBool();
        public static explicit operator int(Variant v) => v.AsInt32();
        public static explicit operator long(Variant v) => v.AsInt64();
        public static explicit operator float(Variant v) => v.AsSingle();
        public static explicit operator double(Variant v) => v.AsDouble();
        public static explicit operator string(Variant v) => v.AsString();
        public static explicit operator string[](Variant v) => (string[])v.ToType(typeof(string[]));

        public bool Equals(Variant other) => Equals(Obj, other.Obj);
        public override bool Equals(object o) => o is Variant v && Equals(v);
        public override int GetHashCode() => Obj?.GetHashCode() ?? 0;
        public override string ToString() => AsString();
    }

    public readonly struct Callable
    {
        internal readonly Delegate Delegate;
        private Callable(Delegate d) { Delegate = d; }
        public static Callable From(Action action) => new(action);
        public static Callable From<T0>(Action<T0> action) => new(action);
        public static Callable From<T0, T1>(Action<T0, T1> action) => new(action);
        public static Callable From<T0, T1, T2>(Action<T0, T1, T2> action) => new(action);
        public static Callable From<T0, T1, T2, T3>(Action<T0, T1, T2, T3> action) => new(action);

        public Variant Call(params Variant[] args)
        {
            Delegate d = Delegate;
            return Variant.From(GodotObject.Invoke(d.Method.GetParameters(), a => d.DynamicInvoke(a), args));
        }
    }

    public partial class GodotObject
    {
        [Flags] public enum ConnectFlags { Deferred = 1, Persist = 2, OneShot = 4, ReferenceCounted = 8 }

        public class SignalName { }
        public class MethodName { }

        internal bool Freed;
        private readonly Dictionary<string, Variant> _meta = new();
        private readonly List<(string Signal, Callable Target, uint Flags)> _connections = new();

        public static bool IsInstanceValid(GodotObject o) => o != null && !o.Freed;
        public void SetMeta(StringName name, Variant value) => _meta[name] = value;
        public bool HasMeta(StringName name) => _meta.ContainsKey(name);

        /// <summary>
        /// This always returns Ok and adds the pair again on a repeat call, so a doubled connection
        /// runs twice; Godot refuses an existing connection, or a signal the object lacks, with an
        /// error.
        /// </summary>
        public Error Connect(StringName signal, Callable callable, uint flags = 0)
        {
            _connections.Add((signal, callable, flags));
            return Error.Ok;
        }

        /// <summary>Raises the C# event of that name, then every callable connected to it.</summary>
        public Error EmitSignal(StringName signal, params Variant[] args)
        {
            for (System.Type t = GetType(); t != null; t = t.BaseType)
            {
                var field = t.GetField(signal, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
                if (field?.GetValue(this) is Delegate d)
                {
                    foreach (Delegate one in d.GetInvocationList())
                        Invoke(one.Method.GetParameters(), a => one.DynamicInvoke(a), args);
                    break;
                }
            }
            // Connected callables run at once even with the Deferred flag, which Godot would queue
            // until idle time; only OneShot is honoured, by removing the connection before its
            // call.
            foreach (var c in _connections.Where(c => c.Signal == signal).ToList())
            {
                if ((c.Flags & (uint)ConnectFlags.OneShot) != 0) _connections.Remove(c);
                c.Target.Call(args);
            }
            return Error.Ok;
        }

        public SignalAwaiter ToSignal(GodotObject source, StringName signal) => new(source, signal);

        /// <summary>Calls a method by its name (Godot's snake_case names are matched to PascalCase).</summary>
        public Variant Call(StringName method, params Variant[] args)
        {
            string name = method;
            // A name without an exact method is retried in PascalCase, so run_callbacks finds
            // RunCallbacks, whereas Godot matches only the registered name. The overload with the
            // fewest parameters that still takes every argument wins, and missing ones get their
            // defaults or null.
            MethodInfo m = FindMethod(GetType(), name, args.Length)
                ?? FindMethod(GetType(), string.Concat(name.Split('_').Select(p => p.Length > 0 ? char.ToUpper(p[0]) + p[1..] : p)), args.Length);
            if (m == null)
            {
                GD.PushError($"Invalid call. Nonexistent function '{name}' in base '{GetType().Name}'.");
                return default;
            }
            return Variant.From(Invoke(m.GetParameters(), a => m.Invoke(this, a), args));
        }

        internal static MethodInfo FindMethod(System.Type t, string name, int argc) =>
            t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
             .Where(m => m.Name == name && m.GetParameters().Length >= argc)
             .OrderBy(m => m.GetParameters().Length).FirstOrDefault();

        internal static object Invoke(ParameterInfo[] ps, Func<object[], object> call, Variant[] args)
        {
            var converted = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                if (ps[i].ParameterType == typeof(Variant[])) { converted[i] = args.Skip(i).ToArray(); break; }
                converted[i] = i < args.Length ? args[i].ToType(ps[i].ParameterType)
                    : ps[i].HasDefaultValue ? ps[i].DefaultValue : null;
            }
            try { return call(converted); }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }

    public class SignalAwaiter : INotifyCompletion
    {
        private readonly GodotObject _source;
        private readonly StringName _signal;
        private Variant[] _result = System.Array.Empty<Variant>();
        internal SignalAwaiter(GodotObject source, StringName signal) { _source = source; _signal = signal; }
        public SignalAwaiter GetAwaiter() => this;
        public bool IsCompleted => false;
        /// <summary>
        /// This is always the empty array, unlike Godot, whose awaiter yields the emitted signal's
        /// arguments.
        /// </summary>
        public Variant[] GetResult() => _result;
        public void OnCompleted(Action continuation) =>
            _source.Connect(_signal, Callable.From(continuation), (uint)GodotObject.ConnectFlags.OneShot);
    }

    public partial class RefCounted : GodotObject { }

    public partial class Resource : RefCounted
    {
        /// <summary>
        /// This is a shallow copy whatever the subresources flag says; Godot with true also
        /// duplicates the resources held inside.
        /// </summary>
        public virtual Resource Duplicate(bool subresources = false) => (Resource)MemberwiseClone();
    }

    public static class GD
    {
        private static readonly Dictionary<string, Resource> Cache = new();

        public static void Print(params object[] what) => Console.WriteLine(string.Concat(what));
        public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
        public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);

        /// <summary>A registered scene stand-in, or a file under res:// (sounds).</summary>
        public static T Load<T>(string path) where T : class
        {
            // Only paths registered in PackedScene.Builders or existing .wav files load; any other
            // resource path gives null and an error where Godot would load the file.
            if (!Cache.TryGetValue(path, out Resource res))
            {
                if (PackedScene.Builders.ContainsKey(path)) res = new PackedScene(path);
                else if (path.EndsWith(".wav") && System.IO.File.Exists(ProjectSettings.GlobalizePath(path)))
                    res = new AudioStreamWav(ProjectSettings.GlobalizePath(path));
                if (res == null)
                {
                    PushError($"Resource file not found: {path} (expected type: {typeof(T).Name})");
                    return null;
                }
                Cache[path] = res;
            }
            return res as T;
        }
    }

    public static class StringExtensions
    {
        /// <summary>The leading integer of the text (sign and digits), 0 when there is none.</summary>
        public static int ToInt(this string instance)
        {
            // Parsing stops at the first non-digit: "12xy3" gives 12 here and 123 in Godot, which
            // drops non-number characters, and "xy3" gives 0 here and 3 in Godot. A value beyond
            // int range gives 0 here.
            var m = System.Text.RegularExpressions.Regex.Match(instance.Trim(), @"^[+-]?\d+");
            return m.Success && int.TryParse(m.Value, out int v) ? v : 0;
        }
    }

    public static class OS
    {
        internal static string[] UserArgs = System.Array.Empty<string>();
        public static string[] GetCmdlineUserArgs() => UserArgs;
        /// <summary>The stand-in runs like an exported release build.</summary>
        public static bool IsDebugBuild() => false;
        public static string GetEnvironment(string variable) => System.Environment.GetEnvironmentVariable(variable) ?? "";
        public static string GetKeycodeString(Key code) => code switch
        {
            >= Key.Key0 and <= Key.Key9 => ((char)code).ToString(),
            _ => code.ToString(),
        };
    }

    public static class Engine
    {
        internal static readonly Dictionary<string, GodotObject> Singletons = new();
        public static void RegisterSingleton(StringName name, GodotObject instance) => Singletons[name] = instance;
        public static bool HasSingleton(StringName name) => Singletons.ContainsKey(name);
        public static GodotObject GetSingleton(StringName name) => Singletons.TryGetValue(name, out var o) ? o : null;
    }

    public static class ClassDB
    {
        internal static readonly Dictionary<string, Func<GodotObject>> Extensions = new();
        /// <summary>
        /// Only classes registered in Extensions exist here, so a built-in name such as Node gives
        /// false, unlike Godot; anything registered counts as instantiable.
        /// </summary>
        public static bool ClassExists(StringName @class) => Extensions.ContainsKey(@class);
        public static bool CanInstantiate(StringName @class) => Extensions.ContainsKey(@class);
        public static Variant Instantiate(StringName @class) =>
            Extensions.TryGetValue(@class, out var make) ? make() : default(Variant);
    }

    public static class ProjectSettings
    {
        internal static string ProjectRoot = System.IO.Directory.GetCurrentDirectory();
        internal static string AppName = "Sword";

        public static string GlobalizePath(string path)
        {
            if (path.StartsWith("res://")) return System.IO.Path.Combine(ProjectRoot, path[6..]);
            if (!path.StartsWith("user://")) return path;
            string data = System.Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (string.IsNullOrEmpty(data))
                data = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".local", "share");
            return System.IO.Path.Combine(data, "godot", "app_userdata", AppName, path[7..]);
        }
    }

    /// <summary>Godot's ConfigFile text format: [section] then key=value in Godot's value syntax.</summary>
    public partial class ConfigFile : RefCounted
    {
        private readonly Dictionary<string, Dictionary<string, Variant>> _sections = new();

        public void SetValue(string section, string key, Variant value)
        {
            if (!_sections.TryGetValue(section, out var s)) _sections[section] = s = new();
            s[key] = value;
        }

        public Variant GetValue(string section, string key, Variant @default = default) =>
            _sections.TryGetValue(section, out var s) && s.TryGetValue(key, out var v) ? v : @default;

        public Error Save(string path)
        {
            var sb = new StringBuilder();
            foreach (var (name, keys) in _sections)
            {
                sb.Append('[').Append(name).Append("]\n\n");
                foreach (var (key, value) in keys) sb.Append(key).Append('=').Append(Encode(value)).Append('\n');
                sb.Append('\n');
            }
            try
            {
                string file = ProjectSettings.GlobalizePath(path);
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file));
                System.IO.File.WriteAllText(file, sb.ToString());
                return Error.Ok;
            }
            catch (Exception) { return Error.FileCantWrite; }
        }

        public Error Load(string path)
        {
            string file = ProjectSettings.GlobalizePath(path);
            if (!System.IO.File.Exists(file)) return Error.FileNotFound;
            _sections.Clear();
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(file))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(';')) continue;
                if (line.StartsWith('[') && line.EndsWith(']')) { section = line[1..^1]; continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) SetValue(section, line[..eq].Trim(), Decode(line[(eq + 1)..].Trim()));
            }
            return Error.Ok;
        }

        private static string Quote(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        /// <summary>
        /// Types without a case, such as vectors or dictionaries, are written as quoted strings and
        /// so read back as strings, unlike Godot, which writes them in its constructor syntax.
        /// </summary>
        private static string Encode(Variant v) => v.Obj switch
        {
            bool b => b ? "true" : "false",
            long l => l.ToString(CultureInfo.InvariantCulture),
            double d => d == Math.Floor(d) && Math.Abs(d) < 1e15 ? d.ToString("0.0", CultureInfo.InvariantCulture) : d.ToString("R", CultureInfo.InvariantCulture),
            string s => Quote(s),
            string[] a => "PackedStringArray(" + string.Join(", ", a.Select(Quote)) + ")",
            _ => Quote(v.AsString()),
        };

        internal static Variant Decode(string text)
        {
            if (text == "true" || text == "false") return text == "true";
            if (text.StartsWith('"')) return Unquote(text, 0, out _);
            if (text.StartsWith("PackedStringArray("))
            {
                var items = new List<string>();
                for (int i = text.IndexOf('"'); i >= 0; i = text.IndexOf('"', i))
                    items.Add(Unquote(text, i, out i));
                return items.ToArray();
            }
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l)) return l;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) return d;
            // Only bools, quoted strings, PackedStringArray and numbers are parsed; other text,
            // such as Vector2(1, 2), comes back as its raw string, where Godot builds the value.
            return text;
        }

        private static string Unquote(string text, int start, out int end)
        {
            var sb = new StringBuilder();
            int i = start + 1;
            for (; i < text.Length && text[i] != '"'; i++)
                sb.Append(text[i] == '\\' && i + 1 < text.Length ? text[++i] : text[i]);
            end = i + 1;
            return sb.ToString();
        }
    }

    public partial class Json : RefCounted
    {
        /// <summary>The parsed value, or null (with an error printed) when the text is not JSON.</summary>
        public static Variant ParseString(string jsonString)
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(jsonString);
                return Convert(doc.RootElement);
            }
            catch (System.Text.Json.JsonException e)
            {
                GD.PushError("Parse JSON failed: " + e.Message);
                return default;
            }
        }

        private static Variant Convert(System.Text.Json.JsonElement e)
        {
            switch (e.ValueKind)
            {
                case System.Text.Json.JsonValueKind.Object:
                    var d = new Collections.Dictionary();
                    foreach (var p in e.EnumerateObject()) d[p.Name] = Convert(p.Value);
                    return d;
                case System.Text.Json.JsonValueKind.Array:
                    var a = new Collections.Array();
                    foreach (var item in e.EnumerateArray()) a.Add(Convert(item));
                    return a;
                case System.Text.Json.JsonValueKind.String: return e.GetString();
                case System.Text.Json.JsonValueKind.Number: return e.GetDouble();
                case System.Text.Json.JsonValueKind.True: return true;
                case System.Text.Json.JsonValueKind.False: return false;
                default: return default;
            }
        }
    }
}

namespace Godot.Collections
{
    public class Array : IEnumerable<Variant>
    {
        private readonly List<Variant> _items = new();
        public int Count => _items.Count;
        public void Add(Variant item) => _items.Add(item);
        public Variant this[int index] { get => _items[index]; set => _items[index] = value; }
        public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => "[" + string.Join(", ", _items) + "]";
    }

    public class Array<T> : IEnumerable<T>
    {
        private readonly List<T> _items;
        public Array(IEnumerable<T> items) { _items = new List<T>(items); }
        public int Count => _items.Count;
        public T this[int index] => _items[index];
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Dictionary : IEnumerable<KeyValuePair<Variant, Variant>>
    {
        private readonly Dictionary<Variant, Variant> _items = new();
        public int Count => _items.Count;
        public Variant this[Variant key] { get => _items[key]; set => _items[key] = value; }
        public void Add(Variant key, Variant value) => _items.Add(key, value);
        public bool ContainsKey(Variant key) => _items.ContainsKey(key);
        public bool TryGetValue(Variant key, out Variant value) => _items.TryGetValue(key, out value);
        public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => "{ " + string.Join(", ", _items.Select(p => $"\"{p.Key}\": {p.Value}")) + " }";
    }
}
