/*
 * Builds box-mesh plate armour onto a rig that uses the `mixamorig_` bone names, and hides the
 * rig's own meshes. `Attach` first checks that every required bone exists; if any is missing it
 * changes nothing. Otherwise it hides every mesh under the model and hands off to `Builder`.
 * `Builder` finds the character's facing from the left foot and creates the shared materials.
 * `Build` then works out each piece in skeleton rest space from bone positions. `Place` turns that
 * into a transform local to the anchor bone and parents the piece to a `BoneAttachment3D`, which
 * `MountFor` creates once per bone and caches.
 */
using Godot;
using SC = System.Collections.Generic;

namespace Sword;

/// <summary>
/// Medieval full-plate armour grafted onto a Mixamo character model.
/// Every part is parented to a BoneAttachment3D bound to the rig bone it
/// armours, so it deforms with the character. All geometry is plain
/// BoxMesh: no runtime mesh generation, and — unlike a merged mesh —
/// one dropped part cannot take the rest of the armour with it.
/// Materials are shared per finish; the metal finishes carry a 12px
/// pixel-noise albedo texture.
/// </summary>
public static partial class KnightModel
{
    /// <summary>
    /// Bone names are formed by joining these prefixes; for example `L + "Arm"` gives
    /// `"mixamorig_LeftArm"`.
    /// </summary>
    const string Rig = "mixamorig_";
    const string L = Rig + "Left";
    const string R = Rig + "Right";

    /// <summary>
    /// This list covers every bone that `Build` and the `Builder` constructor read through `P` or
    /// use as an anchor. Checking it up front means `FindBone` never returns -1 inside the builder.
    /// </summary>
    static readonly string[] RequiredBones =
    {
        "mixamorig_Hips", "mixamorig_Spine", "mixamorig_Spine1", "mixamorig_Spine2",
        "mixamorig_Neck", "mixamorig_Head", "mixamorig_HeadTop_End",
        "mixamorig_LeftArm", "mixamorig_LeftForeArm", "mixamorig_LeftHand",
        "mixamorig_LeftUpLeg", "mixamorig_LeftLeg", "mixamorig_LeftFoot",
        "mixamorig_LeftToeBase",
        "mixamorig_RightArm", "mixamorig_RightForeArm", "mixamorig_RightHand",
        "mixamorig_RightUpLeg", "mixamorig_RightLeg", "mixamorig_RightFoot",
        "mixamorig_RightToeBase"
    };

    /// <summary>
    /// Precondition: the skeleton must contain every name in `RequiredBones`. The model's visible
    /// meshes are only touched after that check passes.
    /// </summary>
    public static void Attach(Node3D model, Skeleton3D skeleton, Character.Gender gender)
    {
        foreach (string bone in RequiredBones)
        {
            if (skeleton.FindBone(bone) < 0)
            {
                GD.PushWarning($"KnightModel: bone '{bone}' not found — keeping the rig's own mesh.");
                // The early return leaves the model exactly as it was, so the character keeps its
                // original look.
                return;
            }
        }

        // Hide the rig's own mesh: the combatant's identity is now the armour.
        foreach (MeshInstance3D mi in new SC.List<MeshInstance3D>(FindMeshes(model)))
            mi.Visible = false;

        bool female = gender == Character.Gender.Female;
        var builder = new Builder(skeleton, female);
        builder.Build();
        GD.Print($"KnightModel: built {builder.PartCount} armour parts "
            + $"({(female ? "female" : "male")} knight) on '{skeleton.Name}'.");
    }

    /// <summary>Marks a node so the optional skin tint never repaints it.</summary>
    public const string SkinExemptMeta = "skin_exempt";

    /// <summary>
    /// Walks the tree depth-first, yielding a node before its descendants. Results are produced
    /// lazily, which is why the caller copies them into a list before changing anything.
    /// </summary>
    static SC.IEnumerable<MeshInstance3D> FindMeshes(Node node)
    {
        if (node is MeshInstance3D mi)
            yield return mi;
        foreach (Node child in node.GetChildren())
            foreach (MeshInstance3D found in FindMeshes(child))
                yield return found;
    }

    /// <summary>Builds the armour parts: one BoneAttachment3D per armoured
    /// bone, created on demand.</summary>
    sealed partial class Builder
    {
        readonly Skeleton3D _sk;
        readonly bool _female;
        /// <summary>
        /// Horizontal unit vector from the left foot to the left toe, taken as the direction the
        /// character faces.
        /// </summary>
        readonly Vector3 _fwd;
        /// <summary>
        /// Basis with X = Up × forward, Y = up and Z = forward. Boxes placed with it stand level
        /// and face the character's front, whatever rotation the rig has.
        /// </summary>
        readonly Basis _upright;
        readonly Material _plate, _mail, _leather, _slit, _crest, _wing, _hair;

        public int PartCount { get; private set; }
        /// <summary>
        /// One attachment per anchor bone; several parts on the same bone share it.
        /// </summary>
        readonly SC.Dictionary<string, BoneAttachment3D> _mounts = new();

        public Builder(Skeleton3D sk, bool female)
        {
            _sk = sk;
            _female = female;
            // Flattening Y keeps the facing horizontal. If the horizontal foot-to-toe distance is
            // under 0.01 (squared length 1e-4), the code falls back to +Z.
            Vector3 flat = P(L + "ToeBase") - P(L + "Foot");
            flat.Y = 0;
            _fwd = flat.LengthSquared() > 1e-4f ? flat.Normalized() : new Vector3(0, 0, 1);
            _upright = new Basis(Vector3.Up.Cross(_fwd), Vector3.Up, _fwd);

            // One noise texture is shared by the plate, mail and wing metals.
            Texture2D pixels = MakePixelTexture();
            _plate = Metal(new Color(0.58f, 0.60f, 0.65f), 0.85f, 0.40f, pixels);
            _mail = Metal(new Color(0.32f, 0.33f, 0.37f), 0.70f, 0.60f, pixels);
            _leather = Matte(new Color(0.24f, 0.15f, 0.08f), 0.90f);
            _slit = Matte(new Color(0.04f, 0.04f, 0.05f), 0.60f);
            _crest = Matte(new Color(0.55f, 0.13f, 0.13f), 0.75f);
            _wing = Metal(new Color(0.78f, 0.62f, 0.28f), 0.85f, 0.35f, pixels);
            _hair = Matte(new Color(0.33f, 0.17f, 0.07f), 0.95f);
        }

        public void Build()
        {
            Vector3 hips = P(Rig + "Hips"), torso = P(Rig + "Spine1"),
                    neck = P(Rig + "Neck"), head = P(Rig + "Head"),
                    top = P(Rig + "HeadTop_End");
            // The distance between the two upper-arm bones sets the widths across the torso. For
            // example, a value of 0.4 gives a male chest 0.5 wide and a female chest 0.44 wide.
            float shoulders = P(L + "Arm").DistanceTo(P(R + "Arm"));

            // ── Head & neck ───────────────────────────────────────────────
            BuildHead(head, top);
            // An overlap of 1.35 makes the gorget 35% longer than the neck-to-head distance, so it
            // reaches into the pieces on either side.
            Segment(Rig + "Neck", "Gorget", neck, head, 0.16f, _mail, 1.35f);

            // ── Torso: chest, belly, faulds or skirt, belt or sash ─────────
            Box(Rig + "Spine2", "Chest", (torso + neck) * 0.5f,
                new Vector3(shoulders * (_female ? 1.10f : 1.25f),
                            torso.DistanceTo(neck) * 1.3f,
                            _female ? 0.26f : 0.285f), _plate);
            // The belly box is raised by 0.02 above the midpoint between hips and spine.
            Box(Rig + "Spine", "Belly", (hips + torso) * 0.5f + Vector3.Up * 0.02f,
                new Vector3(shoulders * (_female ? 0.92f : 1f),
                            hips.DistanceTo(torso) * 1.2f,
                            _female ? 0.22f : 0.24f), _mail);
            if (_female)
            {
                Box(Rig + "Hips", "SkirtFauld", hips - Vector3.Up * 0.06f,
                    new Vector3(shoulders * 1.02f, 0.22f, 0.26f), _plate);
                Box(Rig + "Hips", "SkirtHem", hips - Vector3.Up * 0.19f,
                    new Vector3(shoulders * 1.16f, 0.16f, 0.30f), _plate);
                // Marked skin-exempt so the red sash keeps its colour under a skin tint.
                Box(Rig + "Hips", "Sash", hips + Vector3.Up * 0.07f,
                    new Vector3(shoulders * 1.08f + 0.02f, 0.07f, 0.29f), _crest, skinExempt: true);
            }
            else
            {
                Box(Rig + "Hips", "Faulds", hips - Vector3.Up * 0.05f,
                    new Vector3(shoulders * 1.08f, 0.20f, 0.27f), _plate);
                // Marked skin-exempt for the same reason as the sash, so the leather belt is never
                // repainted.
                Box(Rig + "Hips", "Belt", hips + Vector3.Up * 0.07f,
                    new Vector3(shoulders * 1.08f + 0.02f, 0.06f, 0.29f), _leather, skinExempt: true);
            }

            // ── Limbs ─────────────────────────────────────────────────────
            float armT = _female ? 0.10f : 0.11f, foreT = _female ? 0.095f : 0.105f,
                  handT = _female ? 0.085f : 0.09f, thighT = _female ? 0.145f : 0.16f,
                  shinT = _female ? 0.12f : 0.135f, footT = _female ? 0.105f : 0.115f,
                  toeT = _female ? 0.085f : 0.095f;
            Vector3 pauldron = _female ? new Vector3(0.17f, 0.13f, 0.19f)
                                       : new Vector3(0.19f, 0.15f, 0.21f);
            // The same pieces are built for each side. Mirroring comes from each side's own bone
            // positions, not from a flip.
            foreach (string side in new[] { L, R })
            {
                Vector3 arm = P(side + "Arm"), fore = P(side + "ForeArm"),
                        hand = P(side + "Hand"), thigh = P(side + "UpLeg"),
                        shin = P(side + "Leg"), foot = P(side + "Foot"),
                        toe = P(side + "ToeBase");

                Box(side + "Arm", "Pauldron", arm + Vector3.Up * 0.05f, pauldron, _plate);
                Segment(side + "Arm", "UpperArm", arm, fore, armT, _mail);
                Segment(side + "ForeArm", "Vambrace", fore, hand, foreT, _plate);
                // Taking the forearm direction lets the gauntlet run from 0.02 behind the hand
                // bone to 0.10 past it. With an overlap of 1 it is exactly that 0.12 long.
                Vector3 along = (hand - fore).Normalized();
                Segment(side + "Hand", "Gauntlet", hand - along * 0.02f,
                        hand + along * 0.10f, handT, _mail, 1f);

                Segment(side + "UpLeg", "Cuisse", thigh, shin, thighT, _plate);
                Segment(side + "Leg", "Greave", shin, foot, shinT, _plate);
                // The sabaton reaches 0.05 forward past the toe bone. Its depth is toe-sized,
                // while its width matches the foot.
                Segment(side + "Foot", "Sabaton", foot, toe + _fwd * 0.05f,
                        footT, _plate, 1.25f, thicknessZ: toeT);
            }
        }

        // ── Geometry helpers ──────────────────────────────────────────────

        /// <summary>Bone-global rest position of a bone.</summary>
        Vector3 P(string bone) => _sk.GetBoneGlobalRest(_sk.FindBone(bone)).Origin;

        /// <summary>An upright armour piece (BoxMesh) parented to a
        /// (created-on-demand) BoneAttachment3D on <paramref name="anchorBone"/>,
        /// optionally marked skin-exempt.</summary>
        void Box(string anchorBone, string name, Vector3 center, Vector3 size,
                 Material mat, bool skinExempt = false)
        {
            // Unlike `Segment`, a `Box` ignores the bone's direction and always uses the upright,
            // forward-facing basis.
            Place(anchorBone, name, new Transform3D(_upright, center), size, mat, skinExempt);
        }

        /// <summary>A box spanning two bone-global rest points, its length
        /// scaled by <paramref name="overlap"/>; a positive
        /// <paramref name="thicknessZ"/> sets a separate depth.</summary>
        void Segment(string anchorBone, string name, Vector3 from, Vector3 to,
                     float thickness, Material mat, float overlap = 1.12f,
                     float thicknessZ = -1f)
        {
            // The span is measured in skeleton rest space between two bone positions.
            Vector3 axis = to - from;
            float len = axis.Length();
            // Spans shorter than 1 mm are skipped and not counted, since they have no usable axis.
            if (len < 1e-3f)
                return;
            axis /= len;
            // When the axis is almost vertical, crossing it with Up would give nearly zero, so
            // Back is used as the helper vector instead.
            Vector3 aux = Mathf.Abs(axis.Y) < 0.99f ? Vector3.Up : Vector3.Back;
            Vector3 xr = aux.Cross(axis).Normalized();
            // Y runs along the limb, X is perpendicular to it, and Z = X × axis completes the
            // frame; the box's length lies on Y.
            var basis = new Basis(xr, axis, xr.Cross(axis));
            // The box is centred halfway along the span. Its length is stretched by `overlap`: for
            // example, 0.3 × 1.12 gives 0.336.
            Place(anchorBone, name,
                  new Transform3D(basis, (from + to) * 0.5f),
                  new Vector3(thickness, len * overlap, thicknessZ > 0f ? thicknessZ : thickness),
                  mat, false);
        }

        void Place(string anchorBone, string name, Transform3D rest, Vector3 size,
                   Material mat, bool skinExempt)
        {
            // The inverse of the anchor bone's global rest turns a skeleton-space rest transform
            // into the bone's local space. The part then sits in its rest-pose spot under an
            // attachment that follows that bone.
            Transform3D localToBone = _sk.GetBoneGlobalRest(_sk.FindBone(anchorBone)).AffineInverse();
            var part = new MeshInstance3D { Name = name, Mesh = new BoxMesh { Size = size },
                                             MaterialOverride = mat,
                                             Transform = localToBone * rest };
            if (skinExempt)
                part.SetMeta(SkinExemptMeta, true);
            MountFor(anchorBone).AddChild(part);
            // Counts only parts actually placed, for the log line in `Attach`.
            PartCount++;
        }

        BoneAttachment3D MountFor(string bone)
        {
            if (_mounts.TryGetValue(bone, out BoneAttachment3D mount))
                return mount;
            // The mount name drops the rig prefix, so `"mixamorig_LeftArm"` becomes
            // `"LeftArmMount"`. It is added as a child of the skeleton.
            mount = new BoneAttachment3D { Name = bone.Replace(Rig, "") + "Mount", BoneName = bone };
            _sk.AddChild(mount);
            _mounts[bone] = mount;
            return mount;
        }

        // ── Materials & textures ──────────────────────────────────────────

        /// <summary>12px grey noise tile, seeded so it looks the same on
        /// every run.</summary>
        static ImageTexture MakePixelTexture()
        {
            // Each pixel is a grey between 0.82 and 1.0 that multiplies the albedo colour. The
            // fixed seed 1287 produces the same pattern each time.
            var image = Image.CreateEmpty(12, 12, false, Image.Format.Rgb8);
            var rng = new System.Random(1287);
            for (int y = 0; y < 12; y++)
                for (int x = 0; x < 12; x++)
                {
                    float n = 0.82f + (float)rng.NextDouble() * 0.18f;
                    image.SetPixel(x, y, new Color(n, n, n));
                }
            return ImageTexture.CreateFromImage(image);
        }

        /// <summary>
        /// Nearest filtering keeps the 12px texels hard-edged rather than blurred.
        /// </summary>
        static StandardMaterial3D Metal(Color color, float metallic, float roughness, Texture2D pixels)
        {
            return new StandardMaterial3D
            {
                AlbedoColor = color,
                Metallic = metallic,
                Roughness = roughness,
                AlbedoTexture = pixels,
                TextureFilter = BaseMaterial3D.TextureFilterEnum.Nearest
            };
        }

        /// <summary>
        /// Matte finishes get no texture and leave metallic at the material default.
        /// </summary>
        static StandardMaterial3D Matte(Color color, float roughness) =>
            new() { AlbedoColor = color, Roughness = roughness };
    }
}
