/*
 * Tests of TvPlacementRules, which decides where a Locust TV may stand, each calling a static rule
 * with literal inputs and sharing no state. They pin the values of the three-step relaxing ladder
 * and the fixed order in which Judge reports the first refusal. They also check which refusals a
 * looser step may readmit, when a search is retried, waits or gives up at the deadline, and how
 * objective rooms are recognised.
 */
using SydeRio.Broadcast;
using Xunit;

namespace ObnoTec.Tests.SydeRio
{
    /// <summary>Where a Locust TV may stand (TvPlacementRules): the relaxing ladder, the verdict order, retries and the deadline.</summary>
    public class PlacementRulesTests
    {
        [Fact]
        public void TheLadderRelaxesTowardTheFloorsInThreeSteps()
        {
            // Inputs 40, 12 and 2 are expected to give entrance distances 40, 32 and 24, a
            // last-step player distance of 8 and rings of 1.25 and then 1.
            TvLadderStep[] ladder = TvPlacementRules.Ladder(40f, 12f, 2f);
            Assert.Equal(3, ladder.Length);
            Assert.Equal(40f, ladder[0].MinEntranceDistance);
            Assert.Equal(32f, ladder[1].MinEntranceDistance);
            Assert.Equal(24f, ladder[2].MinEntranceDistance);
            Assert.Equal(8f, ladder[2].MinPlayerDistance);
            Assert.Equal(1.25f, ladder[1].Ring);
            Assert.Equal(1f, ladder[2].Ring);
            // The entrance distance never drops below its 24 m floor.
            Assert.Equal(24f, TvPlacementRules.Ladder(5f, 12f, 2f)[0].MinEntranceDistance);
        }

        [Fact]
        public void StructuralFaultsAreReportedBeforePlayerFaults()
        {
            var step = new TvLadderStep(24f, 8f, 1f);
            // Passing the same headroom as measured and required marks the boundary as enough,
            // which the Accepted case shows; need - 0.1 then falls just short.
            float need = TvPlacementRules.RequiredHeadroom(3.495f);
            // Each later case breaks one more rule while keeping the earlier ones, so the expected
            // verdict shows the check order: objective room, doorway view, ceiling, seen by a
            // player, entrance distance, then player distance. Here 30 ≥ 24 and 20 ≥ 8 pass the
            // step's limits.
            Assert.Equal(TvSpotVerdict.Accepted, TvPlacementRules.Judge(false, true, true, need, need, false, 30f, 20f, step));
            Assert.Equal(TvSpotVerdict.ObjectiveRoom, TvPlacementRules.Judge(true, false, false, 0f, need, true, 0f, 0f, step));
            Assert.Equal(TvSpotVerdict.DoorwayView, TvPlacementRules.Judge(false, false, true, need, need, true, 30f, 1f, step));
            Assert.Equal(TvSpotVerdict.CeilingTooLow, TvPlacementRules.Judge(false, true, true, need - 0.1f, need, true, 30f, 1f, step));
            Assert.Equal(TvSpotVerdict.SeenByPlayer, TvPlacementRules.Judge(false, true, true, need, need, true, 30f, 20f, step));
            Assert.Equal(TvSpotVerdict.TooNearEntrance, TvPlacementRules.Judge(false, true, true, need, need, false, 23f, 20f, step));
            Assert.Equal(TvSpotVerdict.PlayerTooClose, TvPlacementRules.Judge(false, true, true, need, need, false, 30f, 7f, step));
        }

        [Fact]
        public void ALaterStepReadmitsOnlyTilesRefusedByTheRuleItLoosens()
        {
            var from = new TvLadderStep(40f, 12f, 2f);
            var to = new TvLadderStep(32f, 12f, 2f);
            // Going from 40 to 32 loosens only the entrance distance, so only TooNearEntrance is
            // readmitted; player distance stays at 12 and the ceiling is not a ladder rule.
            Assert.True(TvPlacementRules.Relaxes(TvSpotVerdict.TooNearEntrance, from, to));
            Assert.False(TvPlacementRules.Relaxes(TvSpotVerdict.PlayerTooClose, from, to));
            Assert.False(TvPlacementRules.Relaxes(TvSpotVerdict.CeilingTooLow, from, to));
        }

        [Fact]
        public void OnlyPlayerCausedRefusalsAreRetriedAndNinetySecondsEndTheSearch()
        {
            Assert.True(TvPlacementRules.ShouldRetry(3, 1));
            Assert.False(TvPlacementRules.ShouldRetry(3, 0));
            Assert.False(TvPlacementRules.ShouldRetry(3, 1, 1));
            // The search starts once the elapsed 12 s reaches the 12 s delay, so the bound counts
            // as reached; 10 s still waits.
            Assert.Equal(TvTickStep.Wait, TvPlacementRules.TickStep(0d, 10d, false, 12d));
            Assert.Equal(TvTickStep.Search, TvPlacementRules.TickStep(0d, 12d, false, 12d));
            Assert.Equal(TvTickStep.GiveUp, TvPlacementRules.TickStep(0d, 90d, true, 0d));
            Assert.Equal(TvPlacementStatus.Pending, TvPlacementRules.Outcome(TvSpotVerdict.SeenByPlayer, 0d, 10d));
            // Reaching 90 s gives GaveUp even for an Accepted verdict, so the deadline outranks
            // acceptance.
            Assert.Equal(TvPlacementStatus.GaveUp, TvPlacementRules.Outcome(TvSpotVerdict.Accepted, 0d, 90d));
        }

        [Fact]
        public void ObjectiveRoomsAreKnownByNameOrComponent()
        {
            // A name with the "(Clone)" suffix still matches, while a component is matched only by
            // the WesleyObjectiveType string and not by another type's name.
            Assert.True(TvPlacementRules.IsObjectiveTileName("BigObjectiveRoom(Clone)"));
            Assert.False(TvPlacementRules.IsObjectiveTileName("Hallway"));
            Assert.True(TvPlacementRules.IsObjectiveComponent(TvPlacementRules.WesleyObjectiveType));
            Assert.False(TvPlacementRules.IsObjectiveComponent("Other.ObjectivePrefab"));
        }
    }
}
