using Godot;

namespace Sword;

/// <summary>
/// Core combat model shared by the player and the AI. An overhead sword
/// strike: WindingUp (the draw, held as long as the input is held) then
/// Attacking, which runs the wind-up, a brief strike window and a recover.
/// Guarding is directional: a swing is blocked only if the defender holds
/// block in the struck direction and roughly faces the attacker. A blocked
/// swing drops the defender's guard until block is released. A Kick stuns
/// whoever it reaches, blocking or not, but locks the kicker out of acting
/// for its whole duration. Death is terminal. Fighters can orient toward
/// their opponent every frame.
/// </summary>
public partial class Fighter : CharacterBody3D
{
    [Signal] public delegate void DefeatedEventHandler(Fighter fighter);
    [Signal] public delegate void HealthChangedEventHandler(float health, float maxHealth);

    public enum CombatState
    {
        Idle,
        WindingUp,
        Attacking,
        Blocking,
        Kicking,
        Stunned,
        Dead,
    }

    public enum Direction
    {
        Up,
        Down,
    }

    // ---- Tunables ----
    [Export] public float RunSpeed { get; set; } = 5.5f;
    [Export] public float Gravity { get; set; } = 24f;
    [Export] public float JumpVelocity { get; set; } = 8.5f;
    [Export] public float MaxHealth { get; set; } = 100f;
    [Export] public float AttackDamage { get; set; } = 34f;
    [Export] public float AttackRange { get; set; } = 2f;
    [Export] public float KickRange { get; set; } = 1.6f;

    // Swing timeline: the strike always starts at WindupSeconds and ends at
    // WindupSeconds + ActiveSeconds; the recover follows for RecoverSeconds.
    // Strike and recover are played back at their own rates.
    [Export] public float WindupSeconds { get; set; } = 0.7f;     // anticipation
    [Export] public float ActiveSeconds { get; set; } = 0.15f;    // strike window
    [Export] public float RecoverSeconds { get; set; } = 0.32f;   // recovery after the strike

    // Rate-multipliers for that playback.
    [Export] public float StrikeSpeedScale { get; set; } = 0.25f;  // strike phase playback rate
    [Export] public float RecoverSpeedScale { get; set; } = 3f;    // recover phase playback rate

    [Export] public float KickSelfLockSeconds { get; set; } = 0.55f; // whole kick is unusable by kicker
    [Export] public float KickStunSeconds { get; set; } = 0.65f;  // stun dealt by a kick

    [Export] public float HitStunSeconds { get; set; } = 0.22f;   // victim of a clean sword hit
    [Export] public float BlockConeDegrees { get; set; } = 60f;   // total facing cone that counts as guarded

    // Network sync: send a full state snapshot at most this often (also on any
    // state change), and smooth received snapshots at this rate so remote
    // fighters glide rather than pop.
    [Export] public float NetSendRate { get; set; } = 20f;
    [Export] public float NetSmoothing { get; set; } = 18f;

    // ---- Sound effects ----
    // Assigned as stream resources via the scene; played positionally by a small
    // pool of AudioStreamPlayer3D children.
    [Export] public AudioStream AttackSound { get; set; }
    [Export] public AudioStream BlockSound { get; set; }
    [Export] public AudioStream HitSound { get; set; }
    [Export] public AudioStream KickSound { get; set; }
    [Export] public AudioStream JumpSound { get; set; }

    // ---- State ----
    public CombatState State { get; protected set; } = CombatState.Idle;
    public Direction CurrentDirection { get; protected set; } = Direction.Down;
    public float Health { get; private set; }
    public Fighter Opponent { get; set; }
    public Direction AttackDirection { get; private set; }
    public Direction BlockDirection { get; private set; }
    // Strike window runs from WindupSeconds for ActiveSeconds (see exports).
    public bool IsAttackActive =>
        State == CombatState.Attacking && _phaseTimer >= WindupSeconds && _phaseTimer < WindupSeconds + ActiveSeconds;
    /// <summary>
    /// The kick reaches for its whole lock (KickSelfLockSeconds); it connects once per kick.
    /// </summary>
    public bool IsKickActive => State == CombatState.Kicking;
    public float AttackStateDuration => WindupSeconds + ActiveSeconds + RecoverSeconds; // nominal, 1x playback
    public float AttackPhaseSeconds => _phaseTimer;                                     // strike-playback phase head
    /// <summary>
    /// Covers the whole lock, not only the reach, because the kicker cannot act for all of it.
    /// </summary>
    public float KickStateDuration => KickSelfLockSeconds;                              // whole kick, not just the wind-up
    public bool IsMovingPlanar => new Vector2(Velocity.X, Velocity.Z).LengthSquared() > 0.09f;
    protected bool IsNetworked => NetworkManager.Instance != null && NetworkManager.Instance.SessionActive;
    /// <summary>
    /// In an active session a fighter this peer does not own only mirrors snapshots and never runs
    /// its own model.
    /// </summary>
    private bool IsPuppet => IsNetworked && !IsMultiplayerAuthority();
    protected Vector2 MoveInput;

    // Internal model state.
    private float _phaseTimer;
    private bool _hasHitThisSwing;
    private bool _guardConsumed;
    private float _stateTimer;        // stun / kick lock countdown
    private bool _jumpRequested;       // queued from UpdateIntent, consumed at the end of the physics step
    private float _netSendAccum;
    private int _lastSentState = -1;
    private Vector3 _netTargetPos;     // latest received snapshot (guest side)
    private float _netTargetYaw;
    private bool _netInitialized;

    private Area3D _weaponHitbox;
    private Area3D _kickHitbox;

    // Small pool of directional players so a clang and a grunt can overlap.
    private AudioStreamPlayer3D[] _sfxPlayers = System.Array.Empty<AudioStreamPlayer3D>();
    private int _sfxNext;

    public override void _Ready()
    {
        // Networked lobby fighters are named by peer id: that id owns them.
        if (IsNetworked && long.TryParse(Name.ToString(), out long authId))
            SetMultiplayerAuthority((int)authId);
        Health = MaxHealth;
        _weaponHitbox = GetNodeOrNull<Area3D>("WeaponHitbox");
        _kickHitbox = GetNodeOrNull<Area3D>("KickHitbox");
        SetHitboxActive(_weaponHitbox, false);
        SetHitboxActive(_kickHitbox, false);
        SetupAudio();
    }

    /// <summary>
    /// Fall back to the bundled swoosh/clash/grunt/kick/jump WAVs (in res://audio/) for any sound not assigned in
    /// the scene via the exports, then build a small pool of positional 3D
    /// audio players and parent them onto this fighter.
    /// </summary>
    private void SetupAudio()
    {
        AttackSound ??= GD.Load<AudioStream>("res://audio/attack_swing.wav");
        BlockSound  ??= GD.Load<AudioStream>("res://audio/block.wav");
        HitSound    ??= GD.Load<AudioStream>("res://audio/hit.wav");
        KickSound   ??= GD.Load<AudioStream>("res://audio/kick.wav");
        JumpSound   ??= GD.Load<AudioStream>("res://audio/jump.wav");

        _sfxPlayers = new AudioStreamPlayer3D[4];
        for (int i = 0; i < _sfxPlayers.Length; i++)
        {
            var p = new AudioStreamPlayer3D { UnitSize = 6f, MaxDistance = 50f };
            AddChild(p);
            _sfxPlayers[i] = p;
        }
    }

    /// <summary>Positional one-shot from the pool. Round-robins so consecutive
    /// sounds can play on top of each other instead of cutting. Silent no-op
    /// if the pool is uninitialized or the stream is null.</summary>
    public void PlaySound(AudioStream stream)
    {
        if (stream == null || _sfxPlayers.Length == 0) return;
        var p = _sfxPlayers[_sfxNext];
        // With four players the fifth overlapping sound cuts off the oldest one.
        _sfxNext = (_sfxNext + 1) % _sfxPlayers.Length;
        p.Stream = stream;
        p.Play();
    }

    public override void _PhysicsProcess(double delta)
    {
        float dt = (float)delta;

        // A remote-owned fighter never self-simulates from input/state.
        if (IsPuppet)
        {
            InterpolatePuppet(dt);
            return;
        }

        if (State != CombatState.Dead)
        {
            AdvanceTimers(dt);
            // Cleared before UpdateIntent so a subclass that sets nothing leaves the fighter
            // standing rather than repeating last frame's input.
            MoveInput = Vector2.Zero;   // fresh each frame; subclasses overwrite it
            UpdateIntent(delta);
            // Facing is applied after intent and before hit resolution, so the block cone test
            // uses this frame's orientation.
            if (AutoFaceOpponent) FaceOpponent(dt);
            ResolveHitboxes();
        }
        else
        {
            SetHitboxActive(_weaponHitbox, false);
            SetHitboxActive(_kickHitbox, false);
        }

        ApplyMovement(dt);

        // Host broadcasts this fighter's state (its own or its AI's) to guests.
        if (IsNetworked) BroadcastNetState(dt);
    }

    // ---- Networking ----
    private void BroadcastNetState(float dt)
    {
        _netSendAccum += dt;
        bool stateChanged = (int)State != _lastSentState;
        // A state change sends immediately even mid-interval, so short states like a blocked hit
        // are not skipped between 20 Hz ticks.
        if (_netSendAccum < 1f / NetSendRate && !stateChanged) return;

        _netSendAccum = 0f;
        // Only the combat state is tracked for change; direction, phase and health ride along on
        // the next timed or state-triggered send.
        _lastSentState = (int)State;
        NetworkManager.Instance.BroadcastFighter(GetMultiplayerAuthority(), GlobalPosition, Rotation.Y,
            (int)State, (int)CurrentDirection, (int)BlockDirection, (int)AttackDirection, _phaseTimer, Health);
    }

    /// <summary>Guest-side: blend toward the latest snapshot rather than snapping.</summary>
    private void InterpolatePuppet(float dt)
    {
        if (dt <= 0f) return;
        // Frame-rate independent smoothing: with NetSmoothing 18 and dt 1/60 about 26% of the
        // remaining gap closes per frame.
        float t = 1f - Mathf.Exp(-NetSmoothing * dt);
        Vector3 prev = GlobalPosition;
        GlobalPosition = prev.Lerp(_netTargetPos, t);
        // Velocity is derived from the blend so IsMovingPlanar and anything reading Velocity still
        // see remote fighters move.
        Velocity = (GlobalPosition - prev) / dt;
        Rotation = new Vector3(0f, Mathf.LerpAngle(Rotation.Y, _netTargetYaw, t), 0f);
    }

    /// <summary>Guest-side: a freshly received authoritative snapshot.</summary>
    public void ApplyNetState(Vector3 pos, float yaw, int state, int curDir, int blockDir, int atkDir, float phase, float health)
    {
        _netTargetPos = pos; _netTargetYaw = yaw;
        // The first snapshot, or the one after NetSnapNext, snaps outright so a spawn or reset
        // does not glide in from the old position.
        if (!_netInitialized) { GlobalPosition = pos; Rotation = new Vector3(0f, yaw, 0f); _netInitialized = true; }
        State = (CombatState)state;
        CurrentDirection = (Direction)curDir;
        BlockDirection = (Direction)blockDir;
        AttackDirection = (Direction)atkDir;
        _phaseTimer = phase;
        Health = health;
    }

    /// <summary>Guest-side: skip the next catch-up blend and snap to the next snapshot (called on a round reset).</summary>
    public void NetSnapNext() => _netInitialized = false;

    // ---- Hooks for subclasses ----
    /// <summary>Subclasses set <see cref="MoveInput"/> and call the request
    /// methods to express decisions for this frame. Runs with the model's
    /// internals stable: timers are advanced before, hitboxes and movement
    /// resolved after.</summary>
    protected virtual void UpdateIntent(double delta) { }

    /// <summary>Whether to orient toward Opponent each frame.</summary>
    protected virtual bool AutoFaceOpponent => true;

    /// <summary>Whether MoveInput is facing-relative (true) or a world-space direction (false).</summary>
    protected virtual bool MoveRelativeToFacing => true;

    /// <summary>
    /// WindingUp is excluded, so a held draw cannot be swapped for a fresh attack or kick, only for
    /// a block.
    /// </summary>
    protected bool CanAct => State == CombatState.Idle || State == CombatState.Blocking;
    /// <summary>
    /// Movement continues through a swing but stops while kicking, stunned or dead.
    /// </summary>
    protected bool CanMove => State == CombatState.Idle || State == CombatState.Blocking || State == CombatState.WindingUp || State == CombatState.Attacking;

    public void SetCombatDirection(Direction dir)
    {
        // Direction is frozen once a swing or kick is committed, though a held draw may still
        // change CurrentDirection without changing its stored AttackDirection.
        if (State == CombatState.Attacking || State == CombatState.Kicking) return;
        CurrentDirection = dir;
    }

    public void RequestBlock(bool held)
    {
        if (!held)
        {
            _guardConsumed = false;
            if (State == CombatState.Blocking) State = CombatState.Idle;
            return;
        }

        // Set by OnBlockedHit and cleared only by a release, so after a guard break the block
        // input has no effect until it is let go.
        if (_guardConsumed) return;     // rapid re-taps shouldn't bank an instant second block

        // The guard direction is planted on entry and held until release.
        bool interruptible = State == CombatState.Idle
            || State == CombatState.Blocking
            || State == CombatState.WindingUp;
        if (interruptible)
        {
            // Re-asserting a held block keeps the planted direction; only entering Blocking from
            // Idle or WindingUp samples CurrentDirection, which also abandons the draw.
            if (State != CombatState.Blocking) BlockDirection = CurrentDirection;
            State = CombatState.Blocking;
        }
    }

    public void RequestAttack()
    {
        if (!CanAct) return;
        State = CombatState.Attacking;
        AttackDirection = CurrentDirection;
        _phaseTimer = 0f;
        _hasHitThisSwing = false;
        PlaySound(AttackSound);
    }

    /// <summary>
    /// Begin holding the overhead draw (the human's attack input). The wind-up
    /// builds while held, capped at WindupSeconds. Call
    /// <see cref="RequestAttackRelease"/> to release it into the forward
    /// strike. The attacker's aim is frozen at hold time.
    /// </summary>
    public void RequestAttackHold()
    {
        if (!CanAct) return;
        State = CombatState.WindingUp;
        AttackDirection = CurrentDirection;
        _phaseTimer = 0f;
        _hasHitThisSwing = false;
    }

    /// <summary>
    /// Release a held overhead swing - the sword comes forward with the
    /// remaining build-up time as the strike, then Recovers. No-op if not
    /// currently in the hold.
    /// </summary>
    public void RequestAttackRelease()
    {
        if (State != CombatState.WindingUp) return;
        // Because a released hold enters Attacking with the head below WindupSeconds, the rest of
        // the wind-up plays at 1x before the strike opens; a full hold releases straight into the
        // strike.
        State = CombatState.Attacking;   // timers carry over: the remaining build-up is the strike
        PlaySound(AttackSound);          // the strike begins now, on release
    }

    /// <summary>Request a hop; only takes effect while grounded.</summary>
    public void RequestJump() => _jumpRequested = true;

    /// <summary>
    /// A leg strike: locks the kicker out of acting for KickSelfLockSeconds,
    /// and stuns whoever it connects with, whether blocking or not. No-op if
    /// the kicker can't act right now.
    /// </summary>
    public void RequestKick()
    {
        if (!CanAct) return;
        State = CombatState.Kicking;
        _phaseTimer = 0f;
        _hasHitThisSwing = false;
        _stateTimer = KickSelfLockSeconds;
        PlaySound(KickSound);
    }

    public void ApplyStun(float seconds)
    {
        // A dead fighter cannot be pulled out of Dead by a stun, keeping death terminal.
        if (State == CombatState.Dead) return;
        State = CombatState.Stunned;
        _stateTimer = seconds;
    }

    public void TakeDamage(float amount)
    {
        if (State == CombatState.Dead) return;
        // Health clamps at zero and HealthChanged fires even on the killing blow, before Defeated.
        Health = Mathf.Max(0f, Health - amount);
        EmitSignal(SignalName.HealthChanged, Health, MaxHealth);
        if (Health <= 0f)
        {
            State = CombatState.Dead;
            // Velocity is cleared on death; ApplyMovement afterwards keeps horizontal speed at
            // zero but still applies gravity.
            Velocity = Vector3.Zero;
            EmitSignal(SignalName.Defeated, this);
        }
    }

    /// <summary>Whether an attack arriving along <paramref name="incoming"/> is blocked: this fighter is guarding that direction AND roughly facing the attacker.</summary>
    public bool CanBlock(Direction incoming, Fighter attacker)
    {
        if (State != CombatState.Blocking)
            return false;
        if (BlockDirection != incoming)
            return false;

        // Facing is a flat yaw / XZ angle: the attacker must lie within a
        // cone of BlockConeDegrees centered on this fighter's forward.
        Vector3 toAttacker = attacker.GlobalPosition - GlobalPosition;
        toAttacker.Y = 0f;
        // An attacker standing on top of the defender has no usable direction, so a matching guard
        // counts as facing.
        if (toAttacker.LengthSquared() < 0.0001f)
            return true;

        // Godot nodes face along negative Z, which is also the axis LookAt points.
        Vector3 toward = -GlobalTransform.Basis.Z;
        toward.Y = 0f;
        float angle = Mathf.RadToDeg(toward.Normalized().AngleTo(toAttacker.Normalized()));
        // The cone is total width, so with the default 60 degrees the attacker must be within 30
        // degrees of forward on either side.
        return angle <= BlockConeDegrees * 0.5f;
    }

    public void OnBlockedHit()
    {
        if (State == CombatState.Blocking)
        {
            State = CombatState.Idle;
            _guardConsumed = true;
            PlaySound(BlockSound);
        }
    }

    public void ResetFor(Vector3 position)
    {
        GlobalPosition = position;
        Velocity = Vector3.Zero;
        Health = MaxHealth;
        // Reset bypasses the Dead guard, the only path back out of death.
        State = CombatState.Idle;
        _phaseTimer = 0f;
        _stateTimer = 0f;
        _hasHitThisSwing = false;
        _guardConsumed = false;
        EmitSignal(SignalName.HealthChanged, Health, MaxHealth);
    }

    // ---- Model ----
    private void AdvanceTimers(float dt)
    {
        switch (State)
        {
            case CombatState.WindingUp:
                // The draw caps here rather than auto-releasing, so a fighter can hold WindingUp
                // indefinitely until RequestAttackRelease or a block interrupts it.
                _phaseTimer = Mathf.Min(_phaseTimer + dt, WindupSeconds);
                break;
            case CombatState.Attacking:
            {
                // Piecewise timeline, both boundaries absolute-time anchors
                // (wind-up always ends exactly at WindupSeconds, strike exactly
                // at WindupSeconds + ActiveSeconds) - only the playback rate
                // between them differs.
                float strikeEnd = WindupSeconds + ActiveSeconds;
                float speed = _phaseTimer < WindupSeconds ? 1f
                    : _phaseTimer < strikeEnd ? StrikeSpeedScale
                    : RecoverSpeedScale;
                // Recover speed is picked from the phase value before this step, so one frame can
                // overshoot a boundary; e.g. at 0.69 with dt 0.02 the head lands at 0.71, already
                // inside the strike window.
                _phaseTimer += dt * speed;
                // Held at 1x wind-up, then 0.25x through the 0.15 strike and 3x through the 0.32
                // recover, the swing takes about 0.6 s of draw, 0.6 s of strike and 0.11 s of
                // recover in real time with the defaults.
                if (_phaseTimer >= strikeEnd + RecoverSeconds) State = CombatState.Idle;
                break;
            }
            case CombatState.Kicking:
                // The kick holds the kicker locked out of acting until
                // KickSelfLockSeconds elapses.
                _phaseTimer += dt;
                _stateTimer -= dt;
                if (_stateTimer <= 0f) State = CombatState.Idle;
                break;
            case CombatState.Stunned:
                _stateTimer -= dt;
                if (_stateTimer <= 0f) State = CombatState.Idle;
                break;
        }
    }

    /// <summary>Arms the weapon and kick hitboxes during their active windows and resolves the first enemy fighter found overlapping one, once per swing.</summary>
    private void ResolveHitboxes()
    {
        bool weaponActive = IsAttackActive;
        bool kickActive = IsKickActive;
        SetHitboxActive(_weaponHitbox, weaponActive);
        SetHitboxActive(_kickHitbox, kickActive);

        // One connection per swing or kick; the flag is reset only when a new attack, hold or kick
        // starts.
        if (_hasHitThisSwing) return;

        // A weapon hit takes priority; the kick box is checked only if the sword found nothing
        // this frame.
        if (weaponActive && TryGetStruckFighter(_weaponHitbox, out Fighter weaponTarget))
        {
            _hasHitThisSwing = true;
            ApplySwordHit(weaponTarget);
        }
        else if (kickActive && TryGetStruckFighter(_kickHitbox, out Fighter kickTarget))
        {
            _hasHitThisSwing = true;
            // When networked, the hit is only relayed; blocking, damage and stun are settled on
            // the target's side through ResolveIncomingKick or ResolveIncomingHit.
            if (IsNetworked)
                NetworkManager.Instance.RelayKick(kickTarget.GetMultiplayerAuthority());
            else
                kickTarget.ApplyStun(KickStunSeconds);
        }
    }

    private void ApplySwordHit(Fighter target)
    {
        if (IsNetworked)
        {
            NetworkManager.Instance.RelayHit(target.GetMultiplayerAuthority(), GetMultiplayerAuthority(), (int)AttackDirection);
            return;
        }
        if (target.CanBlock(AttackDirection, this)) target.OnBlockedHit();
        else
        {
            target.TakeDamage(AttackDamage);
            target.ApplyStun(HitStunSeconds);
            target.PlaySound(target.HitSound);
        }
    }

    /// <summary>Host-side: apply a sword hit to this (locally-owned) fighter, reporting whether it connected or was blocked.</summary>
    public void ResolveIncomingHit(Direction incoming, Fighter attacker)
    {
        // A null attacker skips the facing test and always takes the hit.
        if (attacker != null && CanBlock(incoming, attacker)) { OnBlockedHit(); return; }
        TakeDamage(AttackDamage);
        ApplyStun(HitStunSeconds);
        PlaySound(HitSound);
    }

    /// <summary>Host-side: apply a kick hit (lands regardless of blocking) to this (locally-owned) fighter.</summary>
    public void ResolveIncomingKick()
    {
        ApplyStun(KickStunSeconds);
    }

    private bool TryGetStruckFighter(Area3D hitbox, out Fighter struck)
    {
        struck = null;
        if (hitbox == null) return false;
        foreach (Area3D area in hitbox.GetOverlappingAreas())
        {
            // Overlapping areas are matched through their parent, so a hurtbox must be a direct
            // child of the Fighter; the first live match in overlap order wins.
            if (area.GetParent() is Fighter f && f != this && f.State != CombatState.Dead)
            {
                struck = f;
                return true;
            }
        }
        return false;
    }

    private static void SetHitboxActive(Area3D hitbox, bool active)
    {
        // Writing Monitoring only on change avoids re-toggling the area every physics frame.
        if (hitbox != null && hitbox.Monitoring != active)
            hitbox.Monitoring = active;
    }

    private void FaceOpponent(float dt)
    {
        if (Opponent == null) return;
        // Flat yaw-only, on the XZ plane: the target is levelled to this
        // fighter's height so the body never pitches.
        Vector3 to = Opponent.GlobalPosition;
        to.Y = GlobalPosition.Y;
        // When both are at the same spot LookAt would have no direction, so facing is left as it
        // is.
        if (GlobalPosition.DistanceSquaredTo(to) > 0.0001f)
            LookAt(to, Vector3.Up);
    }

    private void ApplyMovement(float dt)
    {
        Vector3 v = Velocity;

        if (CanMove && State != CombatState.Dead)
        {
            Vector3 local = new Vector3(MoveInput.X, 0f, MoveInput.Y);
            Vector3 move = MoveRelativeToFacing ? GlobalTransform.Basis * local : local;
            move.Y = 0f;
            // LimitLength keeps diagonal input from exceeding RunSpeed, e.g. (1,1) becomes length
            // 1.
            move = move.LimitLength();
            v.X = move.X * RunSpeed;
            v.Z = move.Z * RunSpeed;
        }
        else
        {
            v.X = 0f;
            v.Z = 0f;
        }

        // Downward speed is cleared only on the floor so it does not build up while grounded.
        if (!IsOnFloor())
            v.Y -= Gravity * dt;
        else if (v.Y < 0f)
            v.Y = 0f;

        // A jump during a stun or kick is dropped, not held for later.
        if (_jumpRequested && IsOnFloor() && CanMove)
        {
            v.Y = JumpVelocity;
            PlaySound(JumpSound);
        }
        // Cleared every step so a request never carries into a later frame.
        _jumpRequested = false;

        Velocity = v;
        MoveAndSlide();
    }
}
