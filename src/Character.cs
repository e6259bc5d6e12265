using Godot;

namespace Sword;

/// <summary>
/// A fighter's look (its "Appearance" node): instances the rigged model for the chosen gender,
/// armours it with <see cref="KnightModel"/>, gives it a sword and paints both for the chosen skin.
/// Without a model scene the fighter keeps its placeholder capsule.
/// </summary>
public partial class Character : Node3D
{
    public enum Gender { Male, Female }

    [Export] public PackedScene MaleModel { get; set; }
    [Export] public PackedScene FemaleModel { get; set; }
    [Export] public float ModelYawDegrees { get; set; }

    public Gender SelectedGender { get; set; }
    public string SkinId { get; set; } = "skin_default";
    public AnimationPlayer AnimationPlayer { get; private set; }
    public bool HasModel { get; private set; }

    public override void _Ready()
    {
        // The single-player arena's Player wears the look picked in Settings; online, NetArena
        // hands each peer's look over before the add.
        if (GetParent() is PlayerController && GetParent().GetParent() is Arena && GameSettings.Instance != null)
        {
            SelectedGender = GameSettings.Instance.SelectedGender;
            SkinId = GameSettings.Instance.EffectiveSkinId;
        }
        PackedScene scene = SelectedGender == Gender.Female ? FemaleModel : MaleModel;
        if (scene == null)
            return;
        var model = scene.Instantiate<Node3D>();
        model.RotationDegrees = new Vector3(0f, ModelYawDegrees, 0f);
        AddChild(model);
        HasModel = true;
        AnimationPlayer = Find<AnimationPlayer>(model);
        Skeleton3D skeleton = Find<Skeleton3D>(model);
        if (skeleton == null)
            return;

        KnightModel.Attach(model, skeleton, SelectedGender);
        SkinDef skin = SkinCatalog.All[0];
        foreach (SkinDef s in SkinCatalog.All)
            if (s.Id == SkinId)
                skin = s;
        if (!skin.IsDefault)
            Paint(skeleton, skin.BodyFor(SelectedGender));
        SwordBuilder.Build(skeleton, skin.Sword);
    }

    /// <summary>Repaints every armour part that is not skin-exempt.</summary>
    static void Paint(Node node, BodyStyle body)
    {
        if (node is MeshInstance3D part && !part.HasMeta(KnightModel.SkinExemptMeta))
            part.MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = body.Tint,
                Metallic = body.Metallic,
                Roughness = body.Roughness
            };
        foreach (Node child in node.GetChildren())
            Paint(child, body);
    }

    static T Find<T>(Node node) where T : Node
    {
        if (node is T found)
            return found;
        foreach (Node child in node.GetChildren())
            if (Find<T>(child) is T inChild)
                return inChild;
        return null;
    }
}
