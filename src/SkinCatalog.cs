/*
 * Lists every skin as an id, a display name, two body styles and a sword style, and answers
 * whether an id exists; the row order is the order Character searches.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Sword;

/// <summary>
/// The skins that exist, as editable data rows. <c>skin_default</c> is free and first.
/// </summary>
public static class SkinCatalog
{
    /// <summary>
    /// Keep skin_default at index 0, because Character starts from All[0] and keeps it when no id
    /// matches. Each id should appear once, since that loop keeps the last match.
    /// </summary>
    public static readonly IReadOnlyList<SkinDef> All = new SkinDef[]
    {
        new("skin_default", "Default Knight",
            new BodyStyle(new Color(0.58f, 0.60f, 0.65f), 0.85f, 0.40f),
            new BodyStyle(new Color(0.58f, 0.60f, 0.65f), 0.85f, 0.40f),
            new SwordStyle(new Color(0.80f, 0.82f, 0.86f), new Color(0.45f, 0.45f, 0.48f),
                new Color(0.24f, 0.15f, 0.08f))),
        new("skin_crimson_duelist", "Crimson Duelist",
            new BodyStyle(new Color(0.55f, 0.10f, 0.12f), 0.60f, 0.45f),
            new BodyStyle(new Color(0.62f, 0.12f, 0.16f), 0.60f, 0.40f),
            new SwordStyle(new Color(0.85f, 0.84f, 0.86f), new Color(0.50f, 0.08f, 0.10f),
                new Color(0.12f, 0.05f, 0.05f))),
        new("skin_knight_gold", "Gold Knight",
            new BodyStyle(new Color(0.78f, 0.62f, 0.28f), 0.90f, 0.30f),
            new BodyStyle(new Color(0.82f, 0.66f, 0.30f), 0.90f, 0.30f),
            new SwordStyle(new Color(0.90f, 0.86f, 0.70f), new Color(0.78f, 0.62f, 0.28f),
                new Color(0.30f, 0.10f, 0.08f))),
        new("skin_midnight_steel", "Midnight Steel",
            new BodyStyle(new Color(0.12f, 0.14f, 0.22f), 0.80f, 0.35f),
            new BodyStyle(new Color(0.14f, 0.16f, 0.26f), 0.80f, 0.35f),
            new SwordStyle(new Color(0.55f, 0.60f, 0.75f), new Color(0.10f, 0.11f, 0.16f),
                new Color(0.06f, 0.06f, 0.08f), 0.95f, 0.20f)),
    };

    /// <summary>
    /// This is an exact, case-sensitive match on Id, so "Skin_Default" or an unknown id gives
    /// false.
    /// </summary>
    public static bool Has(string id) => All.Any(s => s.Id == id);
}
