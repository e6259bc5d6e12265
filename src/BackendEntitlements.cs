/*
 * Keeps the set of owned skin ids, which always contains skin_default. FromCache seeds the set
 * from a ConfigFile in user storage. Update replaces the set with the given skus plus the default,
 * sets Fetched, and saves the whole set back, so the next FromCache starts from the latest update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Sword;

/// Entitlements from the backend, cached locally so a server outage doesn't
/// wipe owned skins. The cached set persists until Update replaces it.
public sealed class BackendEntitlements : IEntitlementSource
{
    private const string CachePath = "user://entitlements_cache.cfg";
    private readonly HashSet<string> _owned = new() { "skin_default" };

    public IReadOnlyCollection<string> OwnedSkinIds => _owned;
    public bool Fetched { get; private set; }

    public static BackendEntitlements FromCache()
    {
        var e = new BackendEntitlements();
        var cfg = new ConfigFile();
        // A missing or unloadable cache leaves only the default skin.
        if (cfg.Load(CachePath) == Error.Ok)
            foreach (var sku in (string[])cfg.GetValue("entitlements", "skus", System.Array.Empty<string>()))
                e._owned.Add(sku);
        return e;
    }

    public void Update(IEnumerable<string> skus)
    {
        _owned.Clear(); _owned.Add("skin_default");
        foreach (var s in skus) _owned.Add(s);
        Fetched = true;
        var cfg = new ConfigFile();
        cfg.SetValue("entitlements", "skus", _owned.ToArray());
        cfg.Save(CachePath);
    }
}
