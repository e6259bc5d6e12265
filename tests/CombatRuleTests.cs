/*
 * Checks the fighter combat rules on two bare fighters, A and B, added to the Main scene with the
 * bot turned off. A stands at X = 10 and B 1.5 units away along -Z; each is the other's opponent.
 * xUnit builds a new instance for each test, so every test starts from a fresh game. Swing turns A
 * to a direction, attacks and then runs 1.5 s, so the swing is over before the next assert. A
 * landed hit takes 34 health, as the steps 100 → 66 → 32 show.
 */
using Godot;
using Xunit;

namespace Sword.Tests;

/// <summary>The combat model's rules, between two plain fighters built like the game's.</summary>
public class CombatRuleTests
{
    readonly Game _g;
    readonly Fighter _a, _b;

    public CombatRuleTests()
    {
        // --no-bot keeps the scene's own bot out, so only A and B take part in the fights.
        _g = Game.Fresh("res://scenes/Main.tscn", "--no-bot");
        _a = Scenes.Fighter(new Fighter(), "A");
        _b = Scenes.Fighter(new Fighter(), "B");
        _a.Position = new Vector3(10, 0, 0);
        _b.Position = new Vector3(10, 0, -1.5f);
        _g.Tree.CurrentScene.AddChild(_a);
        _g.Tree.CurrentScene.AddChild(_b);
        _a.Opponent = _b;
        _b.Opponent = _a;
        // One step makes both fighters process once before any test issues a request.
        _g.Frames(1);
    }

    void Swing(Fighter.Direction d)
    {
        _a.SetCombatDirection(d);
        _a.RequestAttack();
        // 1.5 s covers a whole swing: about 0.7 s of wind-up, 0.6 s active and about 0.1 s of
        // recovery, as the timing test below measures.
        _g.Seconds(1.5);
    }

    [Fact]
    public void ABlockHoldsOnlyTheStruckDirectionWhileFacingTheAttacker()
    {
        _b.SetCombatDirection(Fighter.Direction.Up);
        _b.RequestBlock(true);
        // B guards Up but the blow comes Down, so it lands: 100 → 66.
        Swing(Fighter.Direction.Down);
        Assert.Equal(66f, _b.Health);

        _b.RequestBlock(false);
        _g.Seconds(0.5);
        // The guard is released and taken again before the matching Up swing; this time the block
        // holds and health stays at 66.
        _b.RequestBlock(true);
        Swing(Fighter.Direction.Up);
        Assert.Equal(66f, _b.Health);

        _b.RequestBlock(false);
        // With no opponent, B does not turn to face A, so the 90-degree turn stays put, and even a
        // direction that matches fails to block: 66 → 32.
        _b.Opponent = null;
        _b.RotationDegrees = new Vector3(0, 90, 0); // guarding sideways, the attacker outside the cone
        _b.RequestBlock(true);
        Swing(Fighter.Direction.Up);
        Assert.Equal(32f, _b.Health);
    }

    [Fact]
    public void ABrokenGuardStaysDownUntilBlockIsReleased()
    {
        _b.RequestBlock(true);
        Swing(Fighter.Direction.Down);
        // The blocked blow deals no damage but breaks the guard: B drops to Idle and its block
        // sound plays.
        Assert.Equal(100f, _b.Health);
        Assert.Equal(Fighter.CombatState.Idle, _b.State);
        Assert.Contains(_b.GetChildren(), n => n is AudioStreamPlayer3D p && p.Stream == _b.BlockSound);
        // A broken guard ignores further block requests until the block is released and pressed
        // again.
        _b.RequestBlock(true);
        Assert.Equal(Fighter.CombatState.Idle, _b.State);
        _b.RequestBlock(false);
        _b.RequestBlock(true);
        Assert.Equal(Fighter.CombatState.Blocking, _b.State);
    }

    [Fact]
    public void AKickStunsThroughABlockAndLocksTheKicker()
    {
        _b.RequestBlock(true);
        _a.RequestKick();
        // The attack is requested while the kick is underway, and A stays Kicking.
        _a.RequestAttack();
        Assert.Equal(Fighter.CombatState.Kicking, _a.State);
        // Within two frames, the kick stuns B through its block without touching its health.
        _g.Frames(2);
        Assert.Equal(Fighter.CombatState.Stunned, _b.State);
        Assert.Equal(100f, _b.Health);
        // A stays locked in the kick for between 0.5 and 0.55 s; B's stun outlasts it by up to
        // another 0.1 s.
        _g.Seconds(0.5);
        Assert.Equal(Fighter.CombatState.Kicking, _a.State);
        _g.Seconds(0.05);
        Assert.Equal(Fighter.CombatState.Idle, _a.State);
        Assert.Equal(Fighter.CombatState.Stunned, _b.State);
        _g.Seconds(0.1);
        Assert.Equal(Fighter.CombatState.Idle, _b.State);
    }

    [Fact]
    public void DeathIsTerminalUntilTheReset()
    {
        int defeats = 0;
        _b.Defeated += _ => defeats++;
        // 150 damage clamps health at 0; the stun, damage, block and attack that follow leave B
        // Dead, and Defeated fires only once.
        _b.TakeDamage(150);
        _b.ApplyStun(1);
        _b.TakeDamage(10);
        _b.RequestBlock(true);
        _b.RequestAttack();
        _g.Seconds(0.5);
        Assert.Equal(Fighter.CombatState.Dead, _b.State);
        Assert.Equal(0f, _b.Health);
        Assert.Equal(1, defeats);
        // ResetFor brings back full health and Idle.
        _b.ResetFor(new Vector3(10, 0, -1.5f));
        Assert.Equal(Fighter.CombatState.Idle, _b.State);
        Assert.Equal(100f, _b.Health);
    }

    [Fact]
    public void TheSwingWindsUpStrikesSlowAndRecoversFast()
    {
        _a.Opponent = null;
        _a.RequestAttack();
        int frame = 0, activeFrom = -1, activeTo = -1;
        // Counts 60 Hz frames until the swing ends (at most 200). activeFrom is the first active
        // frame and activeTo the first frame after it; for example, 42, 78 and 84 pass as 0.70 s,
        // 0.60 s and 0.10 s.
        while (_a.State == Fighter.CombatState.Attacking && frame < 200)
        {
            _g.Frames(1);
            frame++;
            if (_a.IsAttackActive && activeFrom < 0) activeFrom = frame;
            if (!_a.IsAttackActive && activeFrom >= 0 && activeTo < 0) activeTo = frame;
        }
        Assert.InRange(activeFrom / 60.0, 0.68, 0.72);   // wind-up at 1x
        Assert.InRange((activeTo - activeFrom) / 60.0, 0.57, 0.63);   // 0.15 s at 0.25x
        Assert.InRange((frame - activeTo) / 60.0, 0.08, 0.13);   // 0.32 s at 3x

        // A held attack stays in WindingUp, however long it is held, and turns active on the first
        // frame after its release.
        _a.RequestAttackHold();
        _g.Seconds(2);
        Assert.Equal(Fighter.CombatState.WindingUp, _a.State);
        Assert.False(_a.IsAttackActive);
        _a.RequestAttackRelease();
        _g.Frames(1);
        Assert.True(_a.IsAttackActive);
    }
}
