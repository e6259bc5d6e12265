using System.Collections.Generic;

namespace Sword;

/// <summary>
/// The offline fallback: owns only the always-free <c>skin_default</c>.
///
/// It must stay restrictive, because the moment a real source fails
/// (offline, backend down) callers must land here rather than on
/// "everything unlocked": silently granting a paid catalogue on a network
/// error would hand out entitlements the server refused.
/// </summary>
public sealed class DefaultEntitlements : IEntitlementSource
{
    /// <summary>
    /// A fresh one-element array per instance; there is no setter, so the owned list here never
    /// changes after construction.
    /// </summary>
    public IReadOnlyCollection<string> OwnedSkinIds { get; } = new[] { "skin_default" };
}
