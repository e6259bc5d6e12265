using Godot;

namespace Sword;

/// <summary>
/// Equality compares every field by value, floats exactly.
/// </summary>
public sealed record BodyStyle(
    Color Tint,
    float Metallic = 0f,
    float Roughness = 0.9f);
    
public sealed record SwordStyle(
    Color Blade,
    Color Guard,
    Color Grip,
    float BladeMetallic = 0.9f,
    float BladeRoughness = 0.25f);

/// <summary>
/// Builds a skin's sword from BoxMesh parts (grip, guard, blade) on a
/// BoneAttachment3D bound to the right hand, in the manner of
/// <see cref="KnightModel"/>: authored in skeleton rest space, pointing the
/// way the toes point, and skin-exempt so the body tint leaves it alone.
/// </summary>
public static class SwordBuilder
{
    const string Hand = "mixamorig_RightHand";

    public static Node3D Build(Skeleton3D sk, SwordStyle style)
    {
        int hand = sk.FindBone(Hand);
        if (hand < 0)
            return null;
        Transform3D handRest = sk.GetBoneGlobalRest(hand);
        Vector3 fwd = sk.GetBoneGlobalRest(sk.FindBone("mixamorig_LeftToeBase")).Origin
                      - sk.GetBoneGlobalRest(sk.FindBone("mixamorig_LeftFoot")).Origin;
        fwd.Y = 0;
        fwd = fwd.LengthSquared() > 1e-4f ? fwd.Normalized() : new Vector3(0, 0, 1);
        Vector3 right = Vector3.Up.Cross(fwd);
        // Local Y runs along the blade, so each size's Y is a length.
        var basis = new Basis(right, fwd, right.Cross(fwd));

        var mount = new BoneAttachment3D { Name = "SwordMount", BoneName = Hand };
        sk.AddChild(mount);
        var metal = new StandardMaterial3D
        {
            AlbedoColor = style.Blade, Metallic = style.BladeMetallic, Roughness = style.BladeRoughness
        };
        var guard = new StandardMaterial3D { AlbedoColor = style.Guard, Metallic = 0.8f, Roughness = 0.4f };
        var grip = new StandardMaterial3D { AlbedoColor = style.Grip, Roughness = 0.9f };
        Part(mount, handRest, basis, "Grip", handRest.Origin, new Vector3(0.035f, 0.18f, 0.035f), grip);
        Part(mount, handRest, basis, "Guard", handRest.Origin + fwd * 0.10f, new Vector3(0.24f, 0.03f, 0.045f), guard);
        Part(mount, handRest, basis, "Blade", handRest.Origin + fwd * 0.54f, new Vector3(0.055f, 0.85f, 0.012f), metal);
        return mount;
    }

    static void Part(Node3D mount, Transform3D boneRest, Basis basis, string name, Vector3 center,
                     Vector3 size, Material mat)
    {
        var part = new MeshInstance3D
        {
            Name = name, Mesh = new BoxMesh { Size = size }, MaterialOverride = mat,
            Transform = boneRest.AffineInverse() * new Transform3D(basis, center)
        };
        part.SetMeta(KnightModel.SkinExemptMeta, true);
        mount.AddChild(part);
    }
}
