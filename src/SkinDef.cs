namespace Sword;

/// <summary>
/// A cosmetic preset ("skin") the player can pick to change how their body is
/// drawn and which sword asset they carry. Holds no gameplay state for now.
/// 
/// Skins are the editable data rows in <see cref="SkinCatalog"/>.
/// </summary>
public sealed record SkinDef(
    string Id,
    string DisplayName,
    BodyStyle MaleBody,
    BodyStyle FemaleBody,
    SwordStyle Sword
)
{
    /// <summary>
    /// True for the baseline skin (the one that resets appearance).
    /// </summary>
    public bool IsDefault => Id == "skin_default";

    /// <summary>Body layout for the given gender.</summary>
    public BodyStyle BodyFor(Character.Gender gender) =>
        gender == Character.Gender.Male ? MaleBody : FemaleBody;
}
