using Godot;

namespace Sword;

/// <summary>
/// CPU opponent with a reaction latency and a chance to pick the wrong block.
/// Subclasses Fighter, overriding UpdateIntent.
/// </summary>
public partial class BotController : Fighter
{
    /// <summary>Seconds before the bot reacts to an incoming attack.</summary>
    [Export] public float ReactionSeconds { get; set; } = 0.22f;
    /// <summary>Probability of blocking the correct row (else a wrong guess).</summary>
    [Export] public float BlockAccuracy { get; set; } = 0.7f;
    /// <summary>Probability-per-second of attacking when in range and idle.</summary>
    [Export] public float Aggression { get; set; } = 1.6f;
    /// <summary>Distance the bot holds from the player, so it spaces between
    /// exchanges instead of crowding in.</summary>
    [Export] public float PreferredRange { get; set; } = 2.0f;

    private readonly RandomNumberGenerator _rng = new();
    /// <summary>
    /// Negative means no reaction is pending; HandleDefence arms it once per threat.
    /// </summary>
    private float _reactionTimer = -1f;
    private Direction _plannedBlock;
    private float _strafeDir = 1f;
    private float _strafeRetargetTimer;
    private float _attackCooldown;

    public override void _Ready()
    {
        base._Ready();
        _rng.Randomize();
        _strafeDir = _rng.RandfRange(-1f, 1f) >= 0f ? 1f : -1f;
    }

    protected override void UpdateIntent(double delta)
    {
        if (Opponent == null) return;

        float dt = (float)delta;
        _attackCooldown = Mathf.Max(0f, _attackCooldown - dt);
        _strafeRetargetTimer -= dt;

        float distance = PlanarDistanceTo(Opponent);
        bool playerThreatens = Opponent.State == CombatState.Attacking
                               && distance <= AttackRange + 0.6f;

        // Defence takes priority: while threatened, no movement or attack is planned this frame.
        if (HandleDefence(playerThreatens, dt)) return;

        // Close to preferred spacing when idle, strafing with the occasional
        // reversal. Too-close backs off while turning in.
        if (distance > AttackRange - 0.1f)
            MoveInput = new Vector2(0.35f * _strafeDir, -1f);
        else if (distance < PreferredRange - 0.4f)
            MoveInput = new Vector2(0.3f * _strafeDir, 0.6f);
        else
            MoveInput = new Vector2(_strafeDir, 0f);
        // The timer starts at zero, so the first frame already reverses the random start;
        // afterwards reversals come every 0.8 to 1.8 seconds.
        if (_strafeRetargetTimer <= 0f)
        {
            _strafeDir = -_strafeDir;
            _strafeRetargetTimer = _rng.RandfRange(0.8f, 1.8f);
        }

        if (distance <= AttackRange && _attackCooldown <= 0f && State == CombatState.Idle)
        {
            // Punish a blocking opponent with a kick now and then (cheap).
            if (Opponent.State == CombatState.Blocking && _rng.Randf() < 0.35f
                && distance <= KickRange)
            {
                RequestKick();
                _attackCooldown = _rng.RandfRange(0.6f, 1.0f);
                return;
            }
            // Aggression is a rate: at 1.6 and 60 frames per second, each frame has about a 2.7%
            // chance.
            if (_rng.Randf() < Aggression * dt)
            {
                SetCombatDirection(RandomDirection());
                RequestAttack();
                _attackCooldown = _rng.RandfRange(0.5f, 0.9f);
            }
        }
    }

    /// <summary>Returns true while in the defensive branch.</summary>
    private bool HandleDefence(bool threatened, float dt)
    {
        if (threatened)
        {
            if (_reactionTimer < 0f)
            {
                _reactionTimer = ReactionSeconds;
                // The accuracy roll happens once per threat; with 0.7, seven blocks in ten match
                // the attack's row.
                bool rightSide = _rng.Randf() < BlockAccuracy;
                _plannedBlock = rightSide ? Opponent.AttackDirection : Flip(Opponent.AttackDirection);
            }
            _reactionTimer -= dt;
            if (_reactionTimer <= 0f)
            {
                SetCombatDirection(_plannedBlock); // same-side block
                RequestBlock(true);
                MoveInput = Vector2.Zero;
                return true;
            }
            // During the reaction delay the bot stands still without blocking.
            MoveInput = Vector2.Zero;
            return true;
        }

        // Threat over: disarm the timer and release any block.
        _reactionTimer = -1f;
        if (State == CombatState.Blocking) RequestBlock(false);
        return false;
    }

    private Direction RandomDirection()
        => _rng.Randf() < 0.5f ? Direction.Up : Direction.Down;

    private static Direction Flip(Direction d) => d == Direction.Up ? Direction.Down : Direction.Up;

    /// <summary>Horizontal centre distance, ignoring body heights.</summary>
    private float PlanarDistanceTo(Node3D other)
    {
        var d = other.GlobalPosition - GlobalPosition;
        d.Y = 0f;
        return d.Length();
    }
}
