// Stand-in for Godot's 3D nodes, plain physics, skeletons, animation and audio. Nothing is drawn
// and no sound is heard; transforms, overlaps, bones, clips and playback state are real.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public partial class Node3D : Node
    {
        private Transform3D _transform = Transform3D.Identity;
        public Transform3D Transform { get => _transform; set => _transform = value; }
        public Vector3 Position { get => _transform.Origin; set => _transform.Origin = value; }
        public Basis Basis { get => _transform.Basis; set => _transform.Basis = value; }
        public Vector3 Rotation { get => _transform.Basis.GetEuler(); set => _transform.Basis = Basis.FromEuler(value); }
        public Vector3 RotationDegrees
        {
            get { var r = Rotation; return new(Mathf.RadToDeg(r.X), Mathf.RadToDeg(r.Y), Mathf.RadToDeg(r.Z)); }
            set => Rotation = new(Mathf.DegToRad(value.X), Mathf.DegToRad(value.Y), Mathf.DegToRad(value.Z));
        }
        public bool Visible { get; set; } = true;

        public Transform3D GlobalTransform
        {
            get => GetParent() is Node3D p ? p.GlobalTransform * _transform : _transform;
            set => _transform = GetParent() is Node3D p ? p.GlobalTransform.AffineInverse() * value : value;
        }

        public Vector3 GlobalPosition
        {
            get => GlobalTransform.Origin;
            set { var g = GlobalTransform; g.Origin = value; GlobalTransform = g; }
        }

        public bool IsVisibleInTree() => Visible && (GetParent() is not Node3D p || p.IsVisibleInTree());

        /// <summary>Turns -Z toward the target.</summary>
        public void LookAt(Vector3 target, Vector3? up = null, bool useModelFront = false)
        {
            var g = GlobalTransform;
            g.Basis = Basis.LookingAt(target - g.Origin, up ?? Vector3.Up);
            GlobalTransform = g;
        }

        public void RotateY(float angle) => _transform.Basis = Basis.FromEuler(new Vector3(0, angle, 0)) * _transform.Basis;
    }

    public partial class Marker3D : Node3D { }
    public partial class VisualInstance3D : Node3D { }
    public partial class GeometryInstance3D : VisualInstance3D
    {
        public Material MaterialOverride { get; set; }
    }

    public partial class MeshInstance3D : GeometryInstance3D
    {
        public Mesh Mesh { get; set; }
        public Aabb GetAabb() => Mesh?.GetAabb() ?? new Aabb();
    }

    public partial class Mesh : Resource
    {
        public virtual Aabb GetAabb() => new();
    }

    public partial class BoxMesh : Mesh
    {
        public Vector3 Size { get; set; } = Vector3.One;
        public override Aabb GetAabb() => new(Size * -0.5f, Size);
    }

    public partial class CapsuleMesh : Mesh
    {
        public float Radius { get; set; } = 0.5f;
        public float Height { get; set; } = 2f;
        public override Aabb GetAabb() => new(new Vector3(-Radius, -Height / 2, -Radius), new Vector3(2 * Radius, Height, 2 * Radius));
    }

    public partial class Material : Resource { }
    public partial class BaseMaterial3D : Material
    {
        public enum TextureFilterEnum { Nearest, Linear, NearestWithMipmaps, LinearWithMipmaps }
        public Color AlbedoColor { get; set; } = new(1, 1, 1);
        public float Metallic { get; set; }
        public float Roughness { get; set; } = 1f;
        public Texture2D AlbedoTexture { get; set; }
        public TextureFilterEnum TextureFilter { get; set; } = TextureFilterEnum.Linear;
    }
    public partial class StandardMaterial3D : BaseMaterial3D { }

    public partial class Camera3D : Node3D
    {
        public float Fov { get; set; } = 75f;
        public bool Current { get; set; }
    }

    // ---- physics, plain ----

    public partial class CollisionObject3D : Node3D { }
    public partial class PhysicsBody3D : CollisionObject3D { }

    /// <summary>Moves by Velocity over a flat floor at y = 0.</summary>
    public partial class CharacterBody3D : PhysicsBody3D
    {
        private bool _onFloor;
        public Vector3 Velocity { get; set; }
        public bool IsOnFloor() => _onFloor;

        public bool MoveAndSlide()
        {
            Vector3 p = GlobalPosition + Velocity * (float)SceneTree.FrameSeconds;
            _onFloor = p.Y <= 0f;
            if (_onFloor)
            {
                p.Y = 0f;
                if (Velocity.Y < 0f) Velocity = new Vector3(Velocity.X, 0f, Velocity.Z);
            }
            GlobalPosition = p;
            return _onFloor;
        }
    }

    public partial class Shape3D : Resource { }
    public partial class SphereShape3D : Shape3D
    {
        public float Radius { get; set; } = 0.5f;
    }
    public partial class CollisionShape3D : Node3D
    {
        public Shape3D Shape { get; set; }
    }

    /// <summary>Overlaps are between the spheres of the areas' CollisionShape3D children.</summary>
    public partial class Area3D : CollisionObject3D
    {
        internal static readonly List<Area3D> InTree = new();
        public bool Monitoring { get; set; } = true;
        public bool Monitorable { get; set; } = true;

        internal override void EngineEnterTree() => InTree.Add(this);
        internal override void EngineExitTree() => InTree.Remove(this);

        private IEnumerable<(Vector3 Center, float Radius)> Spheres() =>
            GetChildren().OfType<CollisionShape3D>().Where(c => c.Shape is SphereShape3D)
                .Select(c => (c.GlobalPosition, ((SphereShape3D)c.Shape).Radius));

        /// <summary>
        /// Overlaps are computed at call time from positions and radii, with no collision layers or
        /// masks. Godot reports what the last physics step found.
        /// </summary>
        public Godot.Collections.Array<Area3D> GetOverlappingAreas()
        {
            if (!Monitoring) return new(Array.Empty<Area3D>());
            var mine = Spheres().ToList();
            return new(InTree.Where(a => a != this && a.Monitorable && a.Spheres().Any(o =>
                mine.Any(m => m.Center.DistanceTo(o.Center) <= m.Radius + o.Radius))).ToList());
        }
    }

    // ---- skeleton and animation ----

    public partial class Skeleton3D : Node3D
    {
        private readonly List<(string Name, int Parent, Transform3D BoneRest)> _bones = new();

        internal int AddBone(string name, int parent, Transform3D rest)
        {
            _bones.Add((name, parent, rest));
            return _bones.Count - 1;
        }

        public int FindBone(string name) => _bones.FindIndex(b => b.Name == name);

        public Transform3D GetBoneGlobalRest(int boneIdx)
        {
            var (_, parent, rest) = _bones[boneIdx];
            return parent < 0 ? rest : GetBoneGlobalRest(parent) * rest;
        }
    }

    /// <summary>Follows its bone; with no animation tracks the bone stays at its rest pose.</summary>
    public partial class BoneAttachment3D : Node3D
    {
        public string BoneName { get; set; } = "";

        internal override void EngineEnterTree()
        {
            if (GetParent() is Skeleton3D sk && sk.FindBone(BoneName) is int i and >= 0)
                Transform = sk.GetBoneGlobalRest(i);
        }
    }

    public partial class Animation : Resource
    {
        public enum LoopModeEnum { None, Linear, Pingpong }
        public float Length { get; set; } = 1f;
        public LoopModeEnum LoopMode { get; set; }
    }

    public partial class AnimationMixer : Node
    {
        internal readonly Dictionary<string, Animation> Clips = new();
        public bool HasAnimation(StringName name) => Clips.ContainsKey(name);
        public Animation GetAnimation(StringName name) => Clips.TryGetValue(name, out var a) ? a : null;
    }

    /// <summary>Named clips with a length; keeps the current clip, position and speed.</summary>
    public partial class AnimationPlayer : AnimationMixer
    {
        private bool _playing;
        private float _speed = 1f;
        public string CurrentAnimation { get; private set; } = "";
        public double CurrentAnimationPosition { get; private set; }
        public bool IsPlaying() => _playing;

        public void Play(StringName name = null, double customBlend = -1, float customSpeed = 1f, bool fromEnd = false)
        {
            if (name == null || !Clips.TryGetValue(name, out var clip))
            {
                GD.PushError($"Animation not found: \"{name}\".");
                return;
            }
            if (CurrentAnimation != name) CurrentAnimationPosition = fromEnd ? clip.Length : 0;
            CurrentAnimation = name;
            _speed = customSpeed;
            _playing = true;
        }

        public void Pause() => _playing = false;

        public void Seek(double seconds, bool update = false, bool updateOnly = false) =>
            CurrentAnimationPosition = seconds;

        /// <summary>
        /// Pingpong wraps like Linear instead of running back, and a negative speed never wraps
        /// below zero, unlike Godot.
        /// </summary>
        internal override void EngineProcess(double delta)
        {
            if (!_playing || !Clips.TryGetValue(CurrentAnimation, out var clip)) return;
            double pos = CurrentAnimationPosition + delta * _speed;
            if (pos >= clip.Length)
            {
                if (clip.LoopMode == Animation.LoopModeEnum.None) { pos = clip.Length; _playing = false; }
                else pos %= Math.Max(clip.Length, 1e-6f);
            }
            CurrentAnimationPosition = pos;
        }
    }

    // ---- audio ----

    public partial class AudioStream : Resource
    {
        public virtual double GetLength() => 0;
    }

    public partial class AudioStreamWav : AudioStream
    {
        private readonly double _length;
        internal AudioStreamWav(string file)
        {
            byte[] data = System.IO.File.ReadAllBytes(file);
            // The length assumes a 44-byte header with the byte rate at offset 28. Godot takes it
            // from the parsed sample data, so extra header chunks make this value longer.
            int byteRate = data.Length >= 32 ? BitConverter.ToInt32(data, 28) : 0;
            _length = byteRate > 0 ? (data.Length - 44) / (double)byteRate : 0;
        }
        public override double GetLength() => _length;
    }

    public partial class AudioStreamPlayer3D : Node3D
    {
        private double _elapsed;
        public AudioStream Stream { get; set; }
        public float UnitSize { get; set; } = 10f;
        public float MaxDistance { get; set; }
        public bool Playing { get; private set; }

        public void Play(float fromPosition = 0f)
        {
            _elapsed = fromPosition;
            Playing = Stream != null;
        }

        internal override void EngineProcess(double delta)
        {
            if (Playing && (_elapsed += delta) >= Stream.GetLength()) Playing = false;
        }
    }

    public static class AudioServer
    {
        private static readonly Dictionary<int, (bool Mute, float Db)> Buses = new();
        /// <summary>
        /// Any bus index is accepted and stored; Godot reports an error for an index outside its
        /// bus layout.
        /// </summary>
        public static void SetBusMute(int busIdx, bool enable) => Buses[busIdx] = (enable, GetBusVolumeDb(busIdx));
        public static void SetBusVolumeDb(int busIdx, float volumeDb) => Buses[busIdx] = (IsBusMute(busIdx), volumeDb);
        public static bool IsBusMute(int busIdx) => Buses.TryGetValue(busIdx, out var b) && b.Mute;
        public static float GetBusVolumeDb(int busIdx) => Buses.TryGetValue(busIdx, out var b) ? b.Db : 0f;
    }
}
