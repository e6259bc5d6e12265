using Godot;

namespace Sword;

/// <summary>
/// Persistent player settings (user://settings.cfg) and a live input rebind
/// layer. Rebinding replaces an action's events with the chosen key or
/// mouse button.
/// </summary>
public partial class GameSettings : Node
{
    public static GameSettings Instance { get; private set; }

    const string ConfigPath = "user://settings.cfg";

    /// <summary>The player-rebindable actions and their display names.</summary>
    public static readonly (string Action, string Label)[] Bindable =
    {
        ("move_forward", "Move Forward"),
        ("move_back", "Move Back"),
        ("move_left", "Move Left"),
        ("move_right", "Move Right"),
        ("jump", "Jump"),
        ("kick", "Kick"),
        ("attack", "Attack"),
        ("block", "Block")
    };

    public float MasterVolume { get; private set; } = 1f;
    public Character.Gender SelectedGender { get; private set; }

    /// <summary>The skin id the player picked (settings.cfg). Whether it
    /// is EFFECTIVELY applied is a separate question answered by
    /// EffectiveSkinId (ownership-validated at the moment of use), because
    /// save data is tamperable and shop ownership can change at runtime.</summary>
    public string SelectedSkinId { get; private set; } = "skin_default";

    /// <summary>The skin id to actually apply. Validated at the time of USE
    /// against the current owned set: an unowned or unknown id falls back
    /// to the default skin.</summary>
    public string EffectiveSkinId =>
        SkinCatalog.Has(SelectedSkinId) && EntitlementService.Owns(SelectedSkinId)
            ? SelectedSkinId
            : "skin_default";

    public override void _Ready()
    {
        Instance = this;
        // Load runs before ApplyVolume so the saved volume, not the default of 1, reaches the bus
        // on startup.
        Load();
        ApplyVolume();
    }

    // ── Audio ──────────────────────────────────────────────────────────────

    public void SetVolume(float linear)
    {
        // Values outside 0..1 are clamped; 1 maps to 0 dB, so the master bus is never boosted.
        MasterVolume = Mathf.Clamp(linear, 0f, 1f);
        ApplyVolume();
    }

    void ApplyVolume()
    {
        // Near zero the linear-to-dB conversion drops toward negative infinity, so the bus is
        // muted outright and pinned at -80 dB instead.
        bool mute = MasterVolume <= 0.0001f;
        AudioServer.SetBusMute(0, mute);
        AudioServer.SetBusVolumeDb(0, mute ? -80f : Mathf.LinearToDb(MasterVolume));
    }

    // ── Character / skin ───────────────────────────────────────────────────

    public void SetGender(Character.Gender gender)
    {
        SelectedGender = gender;
    }

    public void SetSkin(string skinId)
    {
        // An unknown id is stored as the default right away; ownership is still not checked here,
        // only in EffectiveSkinId.
        SelectedSkinId = SkinCatalog.Has(skinId) ? skinId : "skin_default";
    }

    // ── Rebinding ──────────────────────────────────────────────────────────

    /// <summary>Replaces the action's events with a single key/mouse event.</summary>
    public void Rebind(string action, InputEvent ev)
    {
        if (!InputMap.HasAction(action))
            return;
        // Erasing first leaves exactly one event, so any gamepad or second key bound to the action
        // is dropped too.
        InputMap.ActionEraseEvents(action);
        InputMap.ActionAddEvent(action, ev);
    }

    /// <summary>The first key/mouse event bound to an action, or null.</summary>
    public InputEvent PrimaryEvent(string action)
    {
        if (!InputMap.HasAction(action))
            return null;
        // Only key and mouse-button events count; other event types are skipped, and the first
        // match in InputMap order wins.
        foreach (var ev in InputMap.ActionGetEvents(action))
            if (ev is InputEventKey or InputEventMouseButton)
                return ev;
        return null;
    }

    public string BindingLabel(string action)
    {
        return PrimaryEvent(action) switch
        {
            InputEventKey k => OS.GetKeycodeString(k.Keycode),
            InputEventMouseButton m => MouseName(m.ButtonIndex),
            _ => "—"
        };
    }

    static string MouseName(MouseButton b) => b switch
    {
        MouseButton.Left => "Mouse Left",
        MouseButton.Right => "Mouse Right",
        MouseButton.Middle => "Mouse Middle",
        _ => $"Mouse {(int)b}"
    };

    // ── Persistence ────────────────────────────────────────────────────────

    public void Save()
    {
        var cfg = new ConfigFile();
        cfg.SetValue("audio", "master", MasterVolume);
        cfg.SetValue("character", "gender", (int)SelectedGender);
        cfg.SetValue("character", "skin", SelectedSkinId);

        foreach (var (action, _) in Bindable)
        {
            // Stored as "kind:number", e.g. "mouse:2" for the right button; Deserialize reads the
            // same format back.
            string raw = PrimaryEvent(action) switch
            {
                InputEventKey k => $"key:{(int)k.Keycode}",
                InputEventMouseButton m => $"mouse:{(int)m.ButtonIndex}",
                _ => ""
            };
            // Actions with no key or mouse binding get no entry, so on load they keep their
            // project defaults.
            if (raw.Length > 0)
                cfg.SetValue("keys", action, raw);
        }
        cfg.Save(ConfigPath);
    }

    void Load()
    {
        var cfg = new ConfigFile();
        if (cfg.Load(ConfigPath) != Error.Ok)
            return; // first run — defaults stand
        MasterVolume = (float)cfg.GetValue("audio", "master", 1f);
        // Only values 0 and 1 are accepted; any other stored number is clamped onto one of them.
        SelectedGender = (Character.Gender)Mathf.Clamp((int)cfg.GetValue("character", "gender", 0),
            0, 1);
        // Take the id verbatim; EffectiveSkinId validates its use against
        // the CURRENT owned set and falls back to the default skin.
        SelectedSkinId = cfg.GetValue("character", "skin", "skin_default").AsString();
        GD.Print($"[Skins] loaded saved skin '{SelectedSkinId}' "
            + $"(ownership validated at use, not at load)");

        foreach (var (action, _) in Bindable)
        {
            // A missing entry yields "", which Deserialize turns into null, leaving the default
            // binding in place.
            var ev = Deserialize(cfg.GetValue("keys", action, "").AsString());
            if (ev != null)
                Rebind(action, ev);
        }
    }

    static InputEvent Deserialize(string raw)
    {
        // Needs a "kind:number" pair; text without a colon or with an unknown kind yields null,
        // and a non-numeric number becomes 0.
        var parts = raw.Split(':');
        if (parts.Length < 2)
            return null;
        return parts[0] switch
        {
            "key" => new InputEventKey { Keycode = (Key)parts[1].ToInt() },
            "mouse" => new InputEventMouseButton { ButtonIndex = (MouseButton)parts[1].ToInt() },
            _ => null
        };
    }
}
