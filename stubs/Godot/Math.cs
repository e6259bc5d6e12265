// Stand-in for the Godot engine's math types (Godot 4 conventions: Y up, -Z forward,
// Euler angles in YXZ order). Only the members the game calls.
using System;

namespace Godot;

public static class Mathf
{
    public const float Pi = MathF.PI;
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static double Clamp(double v, double min, double max) => v < min ? min : v > max ? max : v;
    public static float Max(float a, float b) => MathF.Max(a, b);
    public static int Max(int a, int b) => Math.Max(a, b);
    public static float Min(float a, float b) => MathF.Min(a, b);
    public static int Min(int a, int b) => Math.Min(a, b);
    public static float Abs(float v) => MathF.Abs(v);
    public static float Exp(float v) => MathF.Exp(v);
    public static float DegToRad(float deg) => deg * Pi / 180f;
    public static float RadToDeg(float rad) => rad * 180f / Pi;
    public static float LinearToDb(float linear) => MathF.Log(linear) * 8.6858896380650365530225783783321f;
    public static float LerpAngle(float from, float to, float t)
    {
        float diff = (to - from) % (2f * Pi);
        float distance = (2f * diff) % (2f * Pi) - diff;
        return from + distance * t;
    }
}

public struct Vector2
{
    public float X, Y;
    public Vector2(float x, float y) { X = x; Y = y; }
    public static Vector2 Zero => new(0, 0);
    public float Length() => MathF.Sqrt(X * X + Y * Y);
    public float LengthSquared() => X * X + Y * Y;
    public Vector2 Normalized() { float l = Length(); return l == 0 ? this : new(X / l, Y / l); }
    public Vector2 LimitLength(float length = 1f) { float l = Length(); return l > length && l > 0 ? this * (length / l) : this; }
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator *(Vector2 a, float s) => new(a.X * s, a.Y * s);
    public static bool operator ==(Vector2 a, Vector2 b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
    public override bool Equals(object o) => o is Vector2 v && v == this;
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public override string ToString() => $"({X}, {Y})";
}

public struct Vector2I
{
    public int X, Y;
    public Vector2I(int x, int y) { X = x; Y = y; }
    public override string ToString() => $"({X}, {Y})";
}

public struct Rect2I
{
    public Vector2I Position, Size;
    public Rect2I(int x, int y, int width, int height) { Position = new(x, y); Size = new(width, height); }
}

public struct Vector3
{
    public float X, Y, Z;
    public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
    public static Vector3 Zero => new(0, 0, 0);
    public static Vector3 One => new(1, 1, 1);
    public static Vector3 Up => new(0, 1, 0);
    public static Vector3 Back => new(0, 0, 1);
    public float Length() => MathF.Sqrt(LengthSquared());
    public float LengthSquared() => X * X + Y * Y + Z * Z;
    public Vector3 Normalized() { float l = Length(); return l == 0 ? this : this / l; }
    public Vector3 LimitLength(float length = 1f) { float l = Length(); return l > length && l > 0 ? this * (length / l) : this; }
    public float Dot(Vector3 b) => X * b.X + Y * b.Y + Z * b.Z;
    public Vector3 Cross(Vector3 b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
    public float DistanceTo(Vector3 b) => (b - this).Length();
    public float DistanceSquaredTo(Vector3 b) => (b - this).LengthSquared();
    public Vector3 Lerp(Vector3 to, float t) => this + (to - this) * t;
    public float AngleTo(Vector3 to) => MathF.Atan2(Cross(to).Length(), Dot(to));
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3 operator -(Vector3 a) => new(-a.X, -a.Y, -a.Z);
    public static Vector3 operator *(Vector3 a, float s) => new(a.X * s, a.Y * s, a.Z * s);
    public static Vector3 operator *(float s, Vector3 a) => a * s;
    public static Vector3 operator /(Vector3 a, float s) => new(a.X / s, a.Y / s, a.Z / s);
    public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public override bool Equals(object o) => o is Vector3 v && v == this;
    public override int GetHashCode() => HashCode.Combine(X, Y, Z);
    public override string ToString() => $"({X:0.###}, {Y:0.###}, {Z:0.###})";
}

/// <summary>A 3x3 matrix kept as its three column vectors.</summary>
public struct Basis
{
    public Vector3 X, Y, Z;
    public Basis(Vector3 column0, Vector3 column1, Vector3 column2) { X = column0; Y = column1; Z = column2; }
    public static Basis Identity => new(new(1, 0, 0), new(0, 1, 0), new(0, 0, 1));

    public static Basis FromEuler(Vector3 e)
    {
        float cx = MathF.Cos(e.X), sx = MathF.Sin(e.X), cy = MathF.Cos(e.Y), sy = MathF.Sin(e.Y),
              cz = MathF.Cos(e.Z), sz = MathF.Sin(e.Z);
        var rx = new Basis(new(1, 0, 0), new(0, cx, sx), new(0, -sx, cx));
        var ry = new Basis(new(cy, 0, -sy), new(0, 1, 0), new(sy, 0, cy));
        var rz = new Basis(new(cz, sz, 0), new(-sz, cz, 0), new(0, 0, 1));
        return ry * rx * rz;
    }

    /// <summary>Euler angles (YXZ) of the rotation, scale ignored.</summary>
    public Vector3 GetEuler()
    {
        Vector3 x = X.Normalized(), y = Y.Normalized(), z = Z.Normalized();
        float m12 = z.Y; // row 1, column 2
        if (m12 < 0.99999f && m12 > -0.99999f)
            return new(MathF.Asin(-m12), MathF.Atan2(z.X, z.Z), MathF.Atan2(x.Y, y.Y));
        return m12 < 0 ? new(Mathf.Pi / 2, MathF.Atan2(y.X, x.X), 0) : new(-Mathf.Pi / 2, -MathF.Atan2(y.X, x.X), 0);
    }

    /// <summary>
    /// A zero target, or one parallel to up, quietly gives a basis with zero columns here, since
    /// Normalized leaves a zero vector as it is, where Godot reports an error.
    /// </summary>
    public static Basis LookingAt(Vector3 target, Vector3 up)
    {
        Vector3 z = -target.Normalized();
        Vector3 x = up.Cross(z).Normalized();
        return new(x, z.Cross(x).Normalized(), z);
    }

    /// <summary>
    /// No check on the determinant: a singular basis divides by zero and gives infinite or NaN
    /// entries, where Godot reports an error.
    /// </summary>
    public Basis Inverse()
    {
        float det = X.Dot(Y.Cross(Z));
        Vector3 r0 = Y.Cross(Z) / det, r1 = Z.Cross(X) / det, r2 = X.Cross(Y) / det;
        return new(new(r0.X, r1.X, r2.X), new(r0.Y, r1.Y, r2.Y), new(r0.Z, r1.Z, r2.Z));
    }

    public static Vector3 operator *(Basis b, Vector3 v) => b.X * v.X + b.Y * v.Y + b.Z * v.Z;
    public static Basis operator *(Basis a, Basis b) => new(a * b.X, a * b.Y, a * b.Z);
}

public struct Transform3D
{
    public Basis Basis;
    public Vector3 Origin;
    public Transform3D(Basis basis, Vector3 origin) { Basis = basis; Origin = origin; }
    public static Transform3D Identity => new(Basis.Identity, Vector3.Zero);
    public Transform3D AffineInverse() { var inv = Basis.Inverse(); return new(inv, -(inv * Origin)); }
    public static Transform3D operator *(Transform3D a, Transform3D b) => new(a.Basis * b.Basis, a * b.Origin);
    public static Vector3 operator *(Transform3D t, Vector3 v) => t.Basis * v + t.Origin;
    public static Aabb operator *(Transform3D t, Aabb box)
    {
        Vector3 min = new(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
        for (int i = 0; i < 8; i++)
        {
            var c = t * (box.Position + new Vector3((i & 1) * box.Size.X, (i >> 1 & 1) * box.Size.Y, (i >> 2 & 1) * box.Size.Z));
            min = new(MathF.Min(min.X, c.X), MathF.Min(min.Y, c.Y), MathF.Min(min.Z, c.Z));
            max = new(MathF.Max(max.X, c.X), MathF.Max(max.Y, c.Y), MathF.Max(max.Z, c.Z));
        }
        return new Aabb(min, max - min);
    }
}

public struct Aabb
{
    public Vector3 Position, Size;
    public Aabb(Vector3 position, Vector3 size) { Position = position; Size = size; }
}

public struct Color
{
    public float R, G, B, A;
    public Color(float r, float g, float b, float a = 1f) { R = r; G = g; B = b; A = a; }
    public override string ToString() => $"({R:0.###}, {G:0.###}, {B:0.###}, {A:0.###})";
}

public partial class RandomNumberGenerator : RefCounted
{
    private Random _random = new(0);
    public void Randomize() => _random = new Random();
    public float Randf() => (float)_random.NextDouble();
    public float RandfRange(float from, float to) => from + Randf() * (to - from);
}
