// The start of the stand-in build: reads project.godot, adds the autoloads, runs the given or the
// main scene, and runs frames in real time at 60 per second until the game quits. Standard input
// is the keyboard, mouse and screen: one command a line (see the README), applied on the next frame.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Godot;

namespace Sword
{
    public static class Standin
    {
        /// <summary>Boots the game as Godot would: project settings, input map, autoloads, then the scene.</summary>
        public static SceneTree Boot(string[] args)
        {
            string scene = null;
            var user = new List<string>();
            bool steam = false;
            foreach (string a in args)
            {
                if (scene == null && user.Count == 0 && a.StartsWith("res://")) scene = a;
                else if (a == "--steam") steam = true;
                else user.Add(a);
            }
            OS.UserArgs = user.ToArray();

            string dir = Directory.GetCurrentDirectory();
            while (!File.Exists(Path.Combine(dir, "project.godot")))
                dir = Path.GetDirectoryName(dir) ?? throw new FileNotFoundException("project.godot not found");
            ProjectSettings.ProjectRoot = dir;
            string[] lines = File.ReadAllLines(Path.Combine(dir, "project.godot"));
            var settings = ReadSettings(lines);
            ProjectSettings.AppName = settings["application/config/name"].Trim('"');
            Directory.CreateDirectory(ProjectSettings.GlobalizePath("user://"));

            Scenes.Register();
            Input.Reset();
            ReadInputMap(lines);
            Engine.Singletons.Clear();
            ClassDB.Extensions.Clear();
            if (steam) GodotSteam.SteamStandin.Register();

            var tree = new SceneTree();
            foreach (var (name, path) in settings.Where(s => s.Key.StartsWith("autoload/")))
            {
                string cls = Path.GetFileNameWithoutExtension(path.Trim('"'));
                var node = (Node)Activator.CreateInstance(Assembly.GetExecutingAssembly().GetType("Sword." + cls, true));
                node.Name = name.Substring("autoload/".Length);
                tree.Root.AddChild(node);
            }
            tree.ChangeSceneToFile(scene ?? settings["application/run/main_scene"].Trim('"'));
            tree.FlushDeferred();
            return tree;
        }

        /// <summary>
        /// Each setting keeps the raw text after '=', quotes included, which is why callers trim
        /// '"'. Godot's ProjectSettings parses values into typed Variants.
        /// </summary>
        static Dictionary<string, string> ReadSettings(string[] lines)
        {
            var result = new Dictionary<string, string>();
            string section = "";
            foreach (string line in lines)
            {
                if (line.StartsWith('[')) section = line.Trim('[', ']');
                else if (Regex.Match(line, @"^([\w/]+)=(.*)$") is { Success: true } m && section != "input")
                    result[section + "/" + m.Groups[1].Value] = m.Groups[2].Value;
            }
            return result;
        }

        /// <summary>The [input] actions, plus ui_cancel on Escape.</summary>
        static void ReadInputMap(string[] lines)
        {
            // Godot defines all its built-in ui_ actions by default and also binds ui_cancel to a
            // joypad button. Here ui_cancel is the only built-in action, and Escape is its only
            // event.
            InputMap.AddAction("ui_cancel");
            InputMap.ActionAddEvent("ui_cancel", new InputEventKey { Keycode = Key.Escape });
            bool inInput = false;
            string action = null;
            foreach (string line in lines)
            {
                if (line.StartsWith('[')) inInput = line == "[input]";
                if (!inInput) continue;
                if (Regex.Match(line, @"^(\w+)=\{") is { Success: true } start) InputMap.AddAction(action = start.Groups[1].Value);
                if (action == null) continue;
                foreach (string o in line.Split("Object(").Skip(1))
                {
                    string number(string prop) => Regex.Match(o, "\"" + prop + "\":(\\d+)").Groups[1].Value;
                    // Only keycode and button_index are read. A key saved with keycode 0 and a
                    // physical_keycode becomes Key.None here, where Godot would match it by
                    // physical key, and other event types such as joypad input are dropped.
                    if (o.StartsWith("InputEventKey,"))
                        InputMap.ActionAddEvent(action, new InputEventKey { Keycode = (Key)long.Parse(number("keycode")) });
                    else if (o.StartsWith("InputEventMouseButton,"))
                        InputMap.ActionAddEvent(action, new InputEventMouseButton { ButtonIndex = (MouseButton)long.Parse(number("button_index")) });
                }
            }
        }

        /// <summary>Applies one typed command; returns the frames to wait before the next one.</summary>
        public static int Command(SceneTree tree, string line)
        {
            string[] w = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return 0;
            string rest = w.Length > 1 ? w[1] : "";
            string[] parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (w[0])
            {
                case "key":
                    Key key = parts[0].Length == 1 && char.IsDigit(parts[0][0]) ? Key.Key0 + (parts[0][0] - '0') : Enum.Parse<Key>(parts[0], true);
                    Press(tree, parts, pressed => new InputEventKey { Keycode = key, Pressed = pressed });
                    break;
                case "mouse":
                    var button = Enum.Parse<MouseButton>(parts[0], true);
                    Press(tree, parts, pressed => new InputEventMouseButton { ButtonIndex = button, Pressed = pressed });
                    break;
                case "motion":
                    tree.PushInput(new InputEventMouseMotion { Relative = new Vector2(float.Parse(parts[0]), float.Parse(parts[1])) });
                    break;
                case "click":
                    var b = Visible<Button>(tree).FirstOrDefault(x => x is not OptionButton && x.Text == rest && !x.Disabled);
                    if (b == null) Console.WriteLine($"[input] no button '{rest}'"); else b.Press();
                    break;
                case "select":
                    if (!Visible<OptionButton>(tree).Any(o => o.Pick(rest)) && !Visible<Tree>(tree).Any(t => t.Pick(rest)))
                        Console.WriteLine($"[input] nothing to select called '{rest}'");
                    break;
                case "activate":
                    foreach (var t in Visible<Tree>(tree)) t.Activate();
                    break;
                case "type":
                    foreach (var e in Visible<LineEdit>(tree).Take(1)) e.Text = rest;
                    break;
                case "slide":
                    foreach (var s in Visible<HSlider>(tree).Take(1)) s.Value = double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture);
                    break;
                case "wait":
                    return (int)Math.Round(double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture) / SceneTree.FrameSeconds);
                case "screen":
                    Console.WriteLine(Screen(tree));
                    break;
                case "get":
                    string path = parts[0];
                    Node node = path.StartsWith('/') ? tree.Root.GetNodeOrNull(path) : tree.CurrentScene?.GetNodeOrNull(path);
                    object value = node?.GetType().GetProperty(parts[1])?.GetValue(node);
                    Console.WriteLine($"{path} {parts[1]} = {(value is Variant v ? v.AsString() : value)}");
                    break;
                case "quit":
                    tree.Quit();
                    break;
                default:
                    Console.WriteLine($"[input] unknown command '{w[0]}'");
                    break;
            }
            return 0;
        }

        /// <summary>A down and/or up event; with neither word, down now and up a frame later.</summary>
        static void Press(SceneTree tree, string[] parts, Func<bool, InputEvent> make)
        {
            string state = parts.Length > 1 ? parts[1] : "";
            if (state != "up") tree.PushInput(make(true));
            if (state == "up") tree.PushInput(make(false));
            else if (state == "") tree.Defer(() => tree.PushInput(make(false)));
        }

        static IEnumerable<T> Visible<T>(SceneTree tree) where T : Control =>
            tree.Root.Walk().OfType<T>().Where(c => c.IsVisibleInTree());

        /// <summary>What a screen would show: the visible controls and the fighters.</summary>
        public static string Screen(SceneTree tree)
        {
            var sb = new System.Text.StringBuilder("--- screen ---\n");
            foreach (Node n in tree.Root.Walk())
            {
                switch (n)
                {
                    case CanvasItem c when !c.IsVisibleInTree(): break;
                    case OptionButton o:
                        sb.Append($"OptionButton \"{o.Text}\" [{string.Join(", ", Enumerable.Range(0, o.ItemCount).Select(o.GetItemText))}]\n"); break;
                    case Button bt: sb.Append($"Button \"{bt.Text}\"{(bt.Disabled ? " (disabled)" : "")}\n"); break;
                    case Label l: sb.Append($"Label \"{l.Text}\"\n"); break;
                    case LineEdit e: sb.Append($"LineEdit \"{e.Text}\"\n"); break;
                    case ProgressBar p: sb.Append($"ProgressBar {p.Value}/{p.MaxValue}\n"); break;
                    case HSlider s: sb.Append($"HSlider {s.Value}\n"); break;
                    case Tree t:
                        foreach (var row in t.Rows())
                            sb.Append($"Row \"{string.Join(" | ", Enumerable.Range(0, t.Columns).Select(row.GetText))}\"{(row == t.GetSelected() ? " (selected)" : "")}\n");
                        break;
                    case CharacterBody3D body: sb.Append($"CharacterBody3D {body.Name} {body.GlobalPosition}\n"); break;
                }
            }
            return sb.Append("--- end ---").ToString();
        }

        static int Main(string[] args)
        {
            var tree = Boot(args);
            var commands = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) commands.Add(line);
            }) { IsBackground = true }.Start();

            var clock = Stopwatch.StartNew();
            long frame = 0;
            int waitFrames = 0;
            while (tree.ExitCode == null)
            {
                if (waitFrames > 0) waitFrames--;
                else if (commands.TryTake(out string line)) waitFrames = Command(tree, line);
                tree.Step();
                frame++;
                double ahead = frame * SceneTree.FrameSeconds - clock.Elapsed.TotalSeconds;
                if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
            }
            tree.Multiplayer.MultiplayerPeer?.Close();
            return tree.ExitCode.Value;
        }
    }
}
