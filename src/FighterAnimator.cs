using Godot;

namespace Sword;

/// <summary>
/// Picks the fighter's combat animation from its Fighter state and plays it on the animated mesh's
/// AnimationPlayer. Attach as a child of Fighter and point FighterPath/CharacterPath/PlaceholderPath
/// at the relevant nodes.
///
/// The defaults assume the animator sits directly under Fighter, with the Character node at
/// "../Appearance" and a placeholder capsule at "../Mesh".
/// </summary>
public partial class FighterAnimator : Node
{
    // Canonical clip names.
    public const string Idle        = "idle";
    public const string Run         = "run";
    public const string AttackUp    = "attack_up";
    public const string AttackDown  = "attack_down";
    public const string BlockUp     = "block_up";
    public const string BlockDown   = "block_down";
    public const string Kick        = "kick";
    public const string Stun        = "stun";
    public const string Death       = "death";

    [Export] public NodePath FighterPath { get; set; } = "..";
    [Export] public NodePath CharacterPath { get; set; } = "../Appearance";
    /// <summary>The visual-fallback capsule to hide once the real animated mesh is live.</summary>
    [Export] public NodePath PlaceholderPath { get; set; } = "../Mesh";
    [Export] public float BlendSeconds { get; set; } = 0.15f;

    Fighter _fighter;
    Character _appearance;
    AnimationPlayer _anim;          // the animated mesh's own AnimationPlayer
    Node3D _placeholder;
    /// <summary>
    /// Empty so the first wanted clip always counts as a change.
    /// </summary>
    string _current = "";
    bool _placeholderHidden;

    public override void _Ready()
    {
        _fighter = GetNode<Fighter>(FighterPath);
        _appearance = GetNodeOrNull<Character>(CharacterPath);
        _placeholder = GetNodeOrNull<Node3D>(PlaceholderPath);
    }

    public override void _Process(double delta)
    {
        // The animated mesh may not be attached yet, so bind the AnimationPlayer lazily.
        _anim ??= _appearance?.AnimationPlayer;
        if (_anim == null)
            return;

        // This runs once, on the first frame the AnimationPlayer is bound, so the capsule stays
        // visible until the real mesh can animate.
        if (!_placeholderHidden && _placeholder != null)
        {
            _placeholder.Visible = false; // the real guy is in; drop the stand-in capsule
            _placeholderHidden = true;
        }

        var want = ClipFor(_fighter);
        // A missing clip leaves the previous clip playing and _current unchanged.
        if (!_anim.HasAnimation(want))
            return; // clip missing from the mesh's animations

        if (_fighter.State is Fighter.CombatState.WindingUp or Fighter.CombatState.Attacking)
        {
            // Start the clip paused, then scrub it in lockstep with the attack's progress
            // through its full state duration.
            if (_current != want)
            {
                // Playing and pausing straight away sets the current clip without letting it
                // advance on its own; Seek below then drives every frame.
                _anim.Play(want, -1f, 1f, fromEnd: false);
                _anim.Pause();
                _current = want;
            }
            var len = _anim.GetAnimation(want).Length;
            var fullSec = _fighter.AttackStateDuration;
            // Seek position is the attack's elapsed fraction times clip length, e.g. 0.2 s into a
            // 0.4 s window on a 1.2 s clip seeks to 0.6 s; a zero duration pins it at the start.
            var seekSec = fullSec > 0f ? _fighter.AttackPhaseSeconds / fullSec * len : 0f;
            _anim.Seek(Mathf.Clamp(seekSec, 0f, len), update: true);
        }
        else
        {
            // Attack clips are scrubbed instead of played, so leaving an attack for a state that
            // maps to the same clip would keep it paused here.
            if (want == _current)
                return; // Play() restarts even the same clip, so only fire on change
            var speed = SpeedFor(want);
            _anim.Play(want, BlendSeconds, speed);
            _current = want;
        }
    }

    /// <summary>
    /// Stretch (&lt;1) or compress (>1) a clip's playback speed so it spans the state's full
    /// window — keeps the visual animated through the whole attack or kick duration.
    /// </summary>
    float SpeedFor(string clip)
    {
        var holdSec = clip switch
        {
            AttackUp or AttackDown => _fighter.AttackStateDuration,
            Kick => _fighter.KickStateDuration,
            _ => 0f,
        };
        // Clips other than attacks and kicks, or states with no positive duration, play at their
        // own speed.
        if (holdSec <= 0f) return 1f;
        var clipLen = _anim.GetAnimation(clip).Length;
        // Speed is clip length over the hold window, e.g. a 0.6 s kick clip over a 1.2 s kick runs
        // at 0.5; a zero-length clip falls back to normal speed.
        return clipLen > 0f ? clipLen / holdSec : 1f;
    }

    static string ClipFor(Fighter f)
    {
        return f.State switch
        {
            Fighter.CombatState.Dead => Death,
            Fighter.CombatState.Stunned => Stun,
            Fighter.CombatState.Kicking => Kick,
            Fighter.CombatState.WindingUp or Fighter.CombatState.Attacking =>
                f.AttackDirection == Fighter.Direction.Up ? AttackUp : AttackDown,
            Fighter.CombatState.Blocking =>
                f.BlockDirection == Fighter.Direction.Up ? BlockUp : BlockDown,
            _ => f.IsMovingPlanar ? Run : Idle,
        };
    }
}
