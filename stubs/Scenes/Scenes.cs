// Stand-ins for the game's .tscn scenes and its imported rig, which are not written: each res://
// path that src/ loads builds the nodes the scripts look up, with transforms that make it playable.
using System;
using Godot;

namespace Sword
{
    public static class Scenes
    {
        public const string Rig = "res://models/animations/Sword And Shield Idle.fbx";

        public static void Register()
        {
            PackedScene.Builders["res://scenes/MainMenu.tscn"] = MainMenuScene;
            PackedScene.Builders["res://scenes/Main.tscn"] = MainScene;
            PackedScene.Builders["res://scenes/NetArena.tscn"] = NetArenaScene;
            PackedScene.Builders["res://scenes/NetPlayer.tscn"] = () => Fighter(new PlayerController(), "NetPlayer");
            PackedScene.Builders["res://scenes/ServerBrowser.tscn"] = () => new ServerBrowser { Name = "ServerBrowser" };
            PackedScene.Builders["res://scenes/worlds/PlainsWorld.tscn"] = () => World("PlainsWorld");
            PackedScene.Builders["res://scenes/worlds/CastleWorld.tscn"] = () => World("CastleWorld");
            PackedScene.Builders["res://scenes/PromoCapture.tscn"] = () => new PromoCapture { Name = "PromoCapture" };
            PackedScene.Builders[Rig] = RigScene;
        }

        static T With<T>(T parent, params Node[] children) where T : Node
        {
            foreach (Node c in children) parent.AddChild(c);
            return parent;
        }

        static Node MainMenuScene() => With(new MainMenu { Name = "MainMenu" },
            With(new VBoxContainer { Name = "Buttons" },
                new Button { Name = "SingleplayerButton", Text = "Singleplayer" },
                new Button { Name = "MultiplayerButton", Text = "Multiplayer" },
                new Button { Name = "SettingsButton", Text = "Settings" },
                new Button { Name = "QuitButton", Text = "Quit" }),
            new SettingsMenu { Name = "Settings" });

        static Node Hud() => With(new Control { Name = "HUD" }, new ProgressBar { Name = "HealthBar", ShowPercentage = false });

        static Node MainScene() => With(new Arena { Name = "Main" },
            World("PlainsWorld"),
            Place(Fighter(new PlayerController(), "Player"), new Vector3(0, 0, 2.5f), 0f),
            Place(Fighter(new BotController(), "Bot"), new Vector3(0, 0, -2.5f), 180f),
            Hud(),
            new PauseMenu { Name = "PauseMenu" });

        static Node NetArenaScene() => With(new NetArena { Name = "NetArena" },
            new Node3D { Name = "World" }, new Node3D { Name = "Players" }, Hud(), new PauseMenu { Name = "PauseMenu" });

        static Node World(string name) => With(new Node3D { Name = name },
            Place(new Marker3D { Name = "Spawn0" }, new Vector3(0, 0, 2.5f), 0f),
            Place(new Marker3D { Name = "Spawn1" }, new Vector3(0, 0, -2.5f), 180f));

        static T Place<T>(T node, Vector3 position, float yawDegrees) where T : Node3D
        {
            node.Position = position;
            node.RotationDegrees = new Vector3(0, yawDegrees, 0);
            return node;
        }

        static Area3D Sphere(string name, float forward, float radius, bool monitorable) =>
            With(new Area3D { Name = name, Position = new Vector3(0, 1f, -forward), Monitorable = monitorable },
                new CollisionShape3D { Name = "Shape", Shape = new SphereShape3D { Radius = radius } });

        const float HurtRadius = 0.4f;

        /// <summary>A fighter: the capsule, its Appearance, hitboxes reaching AttackRange and
        /// KickRange in front, the hurtbox, the animator, and for a player the camera.</summary>
        internal static Fighter Fighter(Fighter f, string name)
        {
            f.Name = name;
            With(f,
                new MeshInstance3D { Name = "Mesh", Mesh = new CapsuleMesh { Radius = 0.35f, Height = 1.8f }, Position = new Vector3(0, 0.9f, 0) },
                new Character { Name = "Appearance", MaleModel = GD.Load<PackedScene>(Rig), FemaleModel = GD.Load<PackedScene>(Rig), ModelYawDegrees = 180f },
                Sphere("WeaponHitbox", f.AttackRange / 2, f.AttackRange / 2 - HurtRadius, false),
                Sphere("KickHitbox", f.KickRange / 2, f.KickRange / 2 - HurtRadius, false),
                Sphere("Hurtbox", 0, HurtRadius, true),
                new FighterAnimator { Name = "FighterAnimator" });
            if (f is PlayerController)
                With(f, With(new Node3D { Name = "CameraPivot", Position = new Vector3(0, 1.5f, 0) }, new Camera3D { Name = "Camera3D" }));
            return f;
        }

        /// <summary>The imported rig: a blank placeholder with the 21 mixamorig bones in a standing
        /// rest pose about 1.8 m tall (facing +Z), and the nine clips as lengths without tracks.</summary>
        static Node RigScene()
        {
            var sk = new Skeleton3D { Name = "Skeleton3D" };
            var at = new System.Collections.Generic.Dictionary<string, (int Index, Vector3 Pos)>();
            void Bone(string name, string parent, float x, float y, float z)
            {
                var pos = new Vector3(x, y, z);
                var (pi, pp) = parent == null ? (-1, Vector3.Zero) : at[parent];
                at[name] = (sk.AddBone("mixamorig_" + name, pi, new Transform3D(Basis.Identity, pos - pp)), pos);
            }
            Bone("Hips", null, 0, 1.0f, 0);
            Bone("Spine", "Hips", 0, 1.1f, 0);
            Bone("Spine1", "Spine", 0, 1.22f, 0);
            Bone("Spine2", "Spine1", 0, 1.34f, 0);
            Bone("Neck", "Spine2", 0, 1.5f, 0);
            Bone("Head", "Neck", 0, 1.6f, 0);
            Bone("HeadTop_End", "Head", 0, 1.8f, 0);
            foreach (var (side, s) in new[] { ("Left", 1f), ("Right", -1f) })
            {
                Bone(side + "Arm", "Spine2", 0.18f * s, 1.45f, 0);
                Bone(side + "ForeArm", side + "Arm", 0.45f * s, 1.45f, 0);
                Bone(side + "Hand", side + "ForeArm", 0.7f * s, 1.45f, 0);
                Bone(side + "UpLeg", "Hips", 0.1f * s, 0.95f, 0);
                Bone(side + "Leg", side + "UpLeg", 0.1f * s, 0.52f, 0);
                Bone(side + "Foot", side + "Leg", 0.1f * s, 0.08f, 0);
                Bone(side + "ToeBase", side + "Foot", 0.1f * s, 0.02f, 0.12f);
            }
            var anim = new AnimationPlayer { Name = "AnimationPlayer" };
            foreach (var (clip, length, loop) in new[] { ("idle", 2f, true), ("run", 0.8f, true), ("attack_up", 1.2f, false),
                ("attack_down", 1.2f, false), ("block_up", 0.6f, false), ("block_down", 0.6f, false), ("kick", 0.9f, false),
                ("stun", 0.7f, false), ("death", 1.5f, false) })
                anim.Clips[clip] = new Animation { Length = length, LoopMode = loop ? Animation.LoopModeEnum.Linear : Animation.LoopModeEnum.None };
            return With(new Node3D { Name = "Sword And Shield Idle" }, sk, anim);
        }
    }
}
