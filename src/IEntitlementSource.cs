using System.Collections.Generic;

namespace Sword;

/// <summary>
/// Read-only view of which skins the local player currently owns.
/// </summary>
public interface IEntitlementSource
{
    /// <summary>
    /// Variant ids the player currently owns.
    /// </summary>
    IReadOnlyCollection<string> OwnedSkinIds { get; }
}
