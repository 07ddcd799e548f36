/*
 * Tests the locust's attack logic with plain values and no scene. HuntAttackRules.CanInitiate
 * gates a new attack, and HuntAttackCatalog and HuntAttackStateMachine choose the attack and step
 * it to a kill, whiff or abort. HuntImpalePhysics covers blade contact, the fling and drop
 * velocities, and thrown-corpse impacts. The machine tests keep the order the machine expects:
 * Reset, then Begin, then Step calls with an elapsed time and the current time. TryRegisterContact
 * only counts while the hit window is open. The geometry places the locust at the origin facing
 * +Z.
 */
using SydeRio;
using Xunit;

namespace ObnoTec.Tests.SydeRio
{
    /// <summary>The attack rules: reach, the pick, the timeline from windup to kill or whiff, the blade hit and the body's fling, drop and impacts.</summary>
    public class AttackRulesTests
    {
        [Fact]
        public void AnAttackStartsOnlyWithinReachFromRoamOrChase()
        {
            // One body built with 1f is shared by every CanInitiate call in this test.
            var body = new HuntBody(1f);
            Assert.True(HuntAttackRules.CanInitiate(LocustState.Chase, false, false, 5f, 0f, false, true, true, 2.2f, 1.9f, body));
            // Two arguments change from the accepted call: 2.2f becomes 2.3f and 1.9f becomes 0f,
            // and the attack is then refused.
            Assert.False(HuntAttackRules.CanInitiate(LocustState.Chase, false, false, 5f, 0f, false, true, true, 2.3f, 0f, body));
            // The sixth argument set to true refuses the attack even at a distance of 1.
            Assert.False(HuntAttackRules.CanInitiate(LocustState.Chase, false, false, 5f, 0f, true, true, true, 1f, 1.7f, body));
            // In the Idle state no attack starts, whatever the other values are.
            Assert.False(HuntAttackRules.CanInitiate(LocustState.Idle, false, false, 5f, 0f, false, true, true, 1f, 0f, body));
            // The fifth argument (6f) is above the fourth (5f), and that alone refuses the attack.
            Assert.False(HuntAttackRules.CanInitiate(LocustState.Chase, false, false, 5f, 6f, false, true, true, 1f, 0f, body));
        }

        [Fact]
        public void CrouchedItStabsAndStandingItNeverRepeatsAnAttack()
        {
            // When crouched, the result is CrouchStab whatever the roll returns.
            Assert.Equal(HuntAttackKind.CrouchStab, HuntAttackCatalog.Select(true, HuntAttackKind.None, _ => 0));
            Assert.Equal(HuntAttackKind.ImpaleSlam, HuntAttackCatalog.Select(false, HuntAttackKind.None, _ => 1));
            // The roll is 1 in both calls, yet the result moves from ImpaleSlam to ImpaleSweep
            // once ImpaleSlam is given as the previous kind. The previous kind is therefore taken
            // out before the roll picks.
            Assert.Equal(HuntAttackKind.ImpaleSweep, HuntAttackCatalog.Select(false, HuntAttackKind.ImpaleSlam, _ => 1));
            var machine = new HuntAttackStateMachine();
            machine.Reset();
            // The machine remembers the kind it began, even through ForceAbort, so the next Begin
            // with the same roll gives a different kind.
            HuntAttackKind first = machine.Begin(false, 0, _ => 0).Kind;
            machine.ForceAbort(0f);
            Assert.NotEqual(first, machine.Begin(false, 0, _ => 0).Kind);
        }

        [Fact]
        public void APinnedVictimIsFlungAtTheReleaseAndTheAttackEndsInAKill()
        {
            var machine = new HuntAttackStateMachine();
            machine.Reset();
            HuntAttackSpec spec = machine.Begin(false, 2, _ => 0);
            // Here Begin with 2 as its second argument gives ImpaleThrow.
            Assert.Equal(HuntAttackKind.ImpaleThrow, spec.Kind);
            // A contact before any Step is refused, because the hit window is not yet open.
            Assert.False(machine.TryRegisterContact(2));
            // After 0.3 s of stepping the window is open, but no event is raised yet.
            Assert.Equal(HuntAttackEvent.None, machine.Step(0.3f, 1f, false, false, false));
            Assert.True(machine.IsHitWindowOpen);
            // The first accepted contact closes the window and moves the machine to ImpaledLift.
            Assert.True(machine.TryRegisterContact(2));
            Assert.False(machine.IsHitWindowOpen);
            Assert.Equal(HuntAttackPhase.ImpaledLift, machine.Phase);
            // A further 1.6 s in the lift raises ReleaseFling, the moment the victim is thrown.
            Assert.Equal(HuntAttackEvent.ReleaseFling, machine.Step(1.6f, 2f, false, false, false));
            Assert.Equal(HuntAttackEvent.FinishKill, machine.Step(1f, 3f, false, false, false));
            Assert.False(machine.Active);
            // The cooldown is counted from the current time given to the finishing Step: 3 +
            // KillCooldownSeconds.
            Assert.Equal(3f + HuntAttackRules.KillCooldownSeconds, machine.NextAllowedAttackTime);
        }

        [Fact]
        public void AMissWhiffsAndAStunWhileLiftingDropsTheBody()
        {
            var machine = new HuntAttackStateMachine();
            machine.Reset();
            machine.Begin(false, 0, _ => 0);
            // Half a second with no contact is enough to enter FollowThroughWhiff, and that change
            // raises no event of its own.
            Assert.Equal(HuntAttackEvent.None, machine.Step(0.5f, 1f, false, false, false));
            Assert.Equal(HuntAttackPhase.FollowThroughWhiff, machine.Phase);
            Assert.Equal(HuntAttackEvent.FinishWhiff, machine.Step(2f, 3f, false, false, false));
            // Reset between the scenarios so that each Begin starts from a clean machine.
            machine.Reset();
            machine.Begin(false, 0, _ => 0);
            machine.Step(0.3f, 1f, false, false, false);
            machine.TryRegisterContact(0);
            // With a body held after contact, the third flag set to true ends the attack with
            // AbortDrop.
            Assert.Equal(HuntAttackEvent.AbortDrop, machine.Step(0.1f, 1.1f, true, false, false));
            machine.Begin(false, 0, _ => 0);
            // With no contact, the fourth flag set to true ends the attack with AbortClean.
            Assert.Equal(HuntAttackEvent.AbortClean, machine.Step(0.1f, 2f, false, true, false));
        }

        [Fact]
        public void TheBladeHitsAPlayerItTouchesInFrontButNotOneBehindOrOutOfReach()
        {
            // The blade runs from z 1 to z 2 at height 1.2 with radius 0.24; the player capsule
            // runs from y 0.35 to 1.6 with radius 0.32.
            var locust = new HuntVec3(0f, 0f, 0f);
            var forward = new HuntVec3(0f, 0f, 1f);
            var bladeBase = new HuntVec3(0f, 1.2f, 1.0f);
            var bladeTip = new HuntVec3(0f, 1.2f, 2.0f);
            Assert.True(HuntImpalePhysics.TestBladeHit(locust, forward, bladeBase, bladeTip, 0.24f,
                new HuntVec3(0.3f, 0.35f, 1.8f), new HuntVec3(0.3f, 1.6f, 1.8f), 0.32f, out HuntVec3 hit, out float distance));
            // The capsule axis sits at x 0.3 and the blade axis at x 0. The gap of 0.3 is under
            // 0.24 + 0.32 = 0.56, so the blade hits, and the hit point stays on the blade at x 0.
            Assert.Equal(0.3f, distance, 3);
            Assert.Equal(0f, hit.X, 3);
            // At x 0.7 the gap is above 0.56, so there is no hit.
            Assert.False(HuntImpalePhysics.TestBladeHit(locust, forward, bladeBase, bladeTip, 0.24f,
                new HuntVec3(0.7f, 0.35f, 1.8f), new HuntVec3(0.7f, 1.6f, 1.8f), 0.32f, out _, out _));
            var backBase = new HuntVec3(0f, 1.2f, -1.0f);
            var backTip = new HuntVec3(0f, 1.2f, -2.0f);
            // The blade and the player touch here, but both lie behind the locust's forward
            // direction, so no hit is reported.
            Assert.False(HuntImpalePhysics.TestBladeHit(locust, forward, backBase, backTip, 0.24f,
                new HuntVec3(0f, 0.35f, -1.8f), new HuntVec3(0f, 1.6f, -1.8f), 0.32f, out _, out _));
        }

        [Fact]
        public void TheFlingKeepsTheAuthoredSpeedAndTheDropIsGentle()
        {
            // The direction has length 2, yet the speed comes out as 15, so the direction is
            // normalised before scaling.
            HuntVec3 plain = HuntImpalePhysics.ComputeReleaseVelocity(new HuntVec3(0f, 0f, 2f), 15f, HuntVec3.Zero, false, false);
            Assert.Equal(15f, plain.Z, 3);
            // With the extra vector set to (8,0,0) and the flag true, the throw bends toward +X
            // and still keeps a magnitude of 15.
            HuntVec3 bent = HuntImpalePhysics.ComputeReleaseVelocity(new HuntVec3(0f, 0f, 1f), 15f, new HuntVec3(8f, 0f, 0f), true, false);
            Assert.Equal(15f, bent.Magnitude, 3);
            Assert.True(bent.X > 0f);
            // A fast drop from (20,5,0) is turned downward, and its horizontal speed is capped at
            // GentleDropMaxHorizontalMps.
            HuntVec3 drop = HuntImpalePhysics.ComputeGentleDropVelocity(new HuntVec3(20f, 5f, 0f), true);
            Assert.True(drop.Y < 0f);
            Assert.Equal(HuntImpalePhysics.GentleDropMaxHorizontalMps, drop.X, 3);
        }

        [Fact]
        public void AThrownCorpseSplattersOnHardImpactsAsksOnceForAGibAndIsDroppedWhenSettled()
        {
            // The state is passed by ref, and each call below updates it in place.
            var state = new HuntThrownCorpseState();
            // True means the corpse is still in flight.
            Assert.True(HuntImpalePhysics.AdvanceThrownCorpse(ref state, 0.02f, 10f, true, false));
            // A fall at 10 m/s against an upward surface normal splatters and also asks for a gib.
            HuntCorpseImpactDecision hard = HuntImpalePhysics.EvaluateCorpseImpact(ref state, new HuntVec3(0f, -10f, 0f), new HuntVec3(0f, 1f, 0f), true, false);
            Assert.True(hard.ShouldSplatter);
            Assert.True(hard.ShouldRequestGib);
            // An impact straight after the first one does not splatter again.
            Assert.False(HuntImpalePhysics.EvaluateCorpseImpact(ref state, new HuntVec3(0f, -10f, 0f), new HuntVec3(0f, 1f, 0f), true, false).ShouldSplatter);
            HuntImpalePhysics.AdvanceThrownCorpse(ref state, 0.3f, 10f, true, false);
            // After 0.3 s in flight the corpse splatters again, but it asks for a gib only once
            // per corpse.
            HuntCorpseImpactDecision again = HuntImpalePhysics.EvaluateCorpseImpact(ref state, new HuntVec3(0f, -10f, 0f), new HuntVec3(0f, 1f, 0f), true, false);
            Assert.True(again.ShouldSplatter);
            Assert.False(again.ShouldRequestGib);
            // At 0.1 m/s the first 0.3 s step still reports flight. The second reports it settled,
            // and the corpse is then dropped.
            Assert.True(HuntImpalePhysics.AdvanceThrownCorpse(ref state, 0.3f, 0.1f, true, false));
            Assert.False(HuntImpalePhysics.AdvanceThrownCorpse(ref state, 0.3f, 0.1f, true, false));
            // Once the last flag is true, the result is false even at 10 m/s.
            Assert.False(HuntImpalePhysics.AdvanceThrownCorpse(ref state, 0.02f, 10f, true, true));
        }
    }
}
