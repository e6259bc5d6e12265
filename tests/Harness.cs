using System;
using System.IO;
using System.Linq;
using Godot;
using Sword;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Sword.Tests;

/// <summary>Boots the game in this process through the start's own code and steps its frames.</summary>
public sealed class Game
{
    public readonly SceneTree Tree;
    public readonly StringWriter Out = new();
    public static string UserDir;

    // Every start here fetches entitlements; this points the backend at a closed port on this machine.
    static Game() => Environment.SetEnvironmentVariable("SWORD_BACKEND_URL", "http://127.0.0.1:9");

    Game(string[] args)
    {
        CloseNetwork();
        Console.SetOut(Out);
        Console.SetError(Out);
        Tree = Standin.Boot(args);
    }

    /// <summary>Ends the previous game's session, so its port is free again.</summary>
    public static void CloseNetwork()
    {
        if (SceneTree.Current != null) SceneTree.Current.Multiplayer.MultiplayerPeer = null;
    }

    /// <summary>A first start with an empty user:// folder.</summary>
    public static Game Fresh(params string[] args)
    {
        string data = Path.Combine(Path.GetTempPath(), "sword-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        UserDir = Path.Combine(data, "godot", "app_userdata", "Sword");
        return new Game(args);
    }

    /// <summary>Starts again on the same user:// folder, as after a restart.</summary>
    public static Game Restart(params string[] args) => new(args);

    public static string UserFile(string name) => Path.Combine(UserDir, name);

    public Game Do(params string[] commands)
    {
        foreach (string c in commands)
        {
            int wait = Standin.Command(Tree, c);
            Frames(wait + 1);
        }
        return this;
    }

    public Game Frames(int n)
    {
        for (int i = 0; i < n; i++) Tree.Step();
        return this;
    }

    public Game Seconds(double s) => Frames((int)Math.Ceiling(s * 60));

    public string Screen() => Standin.Screen(Tree);
    public T Node<T>(string path) where T : class => Tree.Root.GetNodeOrNull<T>(path);
    public T Scene<T>(string path) where T : class => Tree.CurrentScene.GetNodeOrNull<T>(path);
}
