using System.Collections.Generic;
using System.Linq;

namespace Sword;

/// <summary>
/// Dev helper: owns every catalogue skin.
/// </summary>
public sealed class DebugEntitlements : IEntitlementSource
{
    /// <summary>
    /// Built once per instance from the catalogue as it stands at construction, so later catalogue
    /// changes are not reflected.
    /// </summary>
    public IReadOnlyCollection<string> OwnedSkinIds { get; } =
        SkinCatalog.All.Select(s => s.Id).ToArray();
}
