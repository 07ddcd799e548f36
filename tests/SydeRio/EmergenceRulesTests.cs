/*
 * Tests the locust's climb out of a TV, all as pure functions of flags and clip time.
 * EmergenceRules gives the reason a climb is refused and classifies the stand point.
 * EmergenceRules also decides whether the hunt begins when the climb ends. EmergenceTimeline maps
 * clip time to the revealed body groups, the descent fraction, the footsteps passed, the finish
 * time and the client clock checks.
 */
using SydeRio.Emergence;
using Xunit;

namespace ObnoTec.Tests.SydeRio
{
    /// <summary>The climb out of a TV (EmergenceRules, EmergenceTimeline).</summary>
    public class EmergenceRulesTests
    {
        [Fact]
        public void AnEmergenceStartsOnlyOnceForASpawnedLivingLocustNotYetHunting()
        {
            // Null means the climb may start; every refusal is a short reason string.
            Assert.Null(EmergenceRules.BeginRefusal(EmergenceStage.None, true, false, false));
            Assert.Equal("not spawned", EmergenceRules.BeginRefusal(EmergenceStage.None, false, false, false));
            Assert.Equal("dead", EmergenceRules.BeginRefusal(EmergenceStage.None, true, true, false));
            // The reason for a climb already under way names the current stage.
            Assert.Equal("already Climbing", EmergenceRules.BeginRefusal(EmergenceStage.Climbing, true, false, false));
            Assert.Equal("already hunting", EmergenceRules.BeginRefusal(EmergenceStage.None, true, false, true));
        }

        [Fact]
        public void TheStandPointDecidesWhetherTheHuntStartsAtTheEnd()
        {
            // An offset of 0.2 still counts as on the stand point, while 0.3 is snapped.
            Assert.Equal(StandResult.OnStandPoint, EmergenceRules.Stand(true, 0.2f));
            Assert.Equal(StandResult.Snapped, EmergenceRules.Stand(true, 0.3f));
            Assert.Equal(StandResult.NoNavMesh, EmergenceRules.Stand(false, 0f));
            // The hunt starts after a snapped stand when the second flag is true. With no navmesh,
            // or with the flag false, it does not start.
            Assert.True(EmergenceRules.HuntsAtEnd(StandResult.Snapped, true));
            Assert.False(EmergenceRules.HuntsAtEnd(StandResult.NoNavMesh, true));
            Assert.False(EmergenceRules.HuntsAtEnd(StandResult.OnStandPoint, false));
        }

        [Fact]
        public void TheClimbRevealsTheBodyGroupByGroupAndDescendsSmoothly()
        {
            // Bone names map to reveal groups, and any name not listed falls into RestGroup.
            Assert.Equal(1, EmergenceTimeline.GroupOf("Head"));
            Assert.Equal(3, EmergenceTimeline.GroupOf("Needle.R"));
            Assert.Equal(EmergenceTimeline.RestGroup, EmergenceTimeline.GroupOf("Tail"));
            // At 0.5 s the first three groups are shown, as bits 0b111.
            Assert.Equal(0b111, EmergenceTimeline.ShownGroups(0.5f));
            Assert.Equal(EmergenceTimeline.AllGroups, EmergenceTimeline.ShownGroups(EmergenceTimeline.ClipSeconds));
            // The descent fraction is 0 at 1 s, 0.5 halfway between the start and end constants,
            // and 1 at 3 s.
            Assert.Equal(0f, EmergenceTimeline.DescentFraction(1f));
            Assert.Equal(0.5f, EmergenceTimeline.DescentFraction((EmergenceTimeline.DescentStartSeconds + EmergenceTimeline.DescentEndSeconds) / 2f), 4);
            Assert.Equal(1f, EmergenceTimeline.DescentFraction(3f));
            // 1.5 s into the clip, two footsteps have passed.
            Assert.Equal(2, EmergenceTimeline.StepsPassed(1.5f));
            Assert.True(EmergenceTimeline.Finished(4.05f));
        }

        [Fact]
        public void TheStandPointIsInFrontOfTheTvAfterTheDrop()
        {
            // With a 90° angle the stand point comes out at x 1.1. The y value follows the -1
            // argument and the z value follows the 2 argument.
            EmergenceTimeline.PointAtStand(0f, 0f, 0f, 0f, -1f, 2f, 90f, 0f, 0f, 0f, out float x, out float y, out float z);
            Assert.Equal(1.1f, x, 3);
            Assert.Equal(-1f, y, 3);
            Assert.Equal(2f, z, 3);
        }

        [Fact]
        public void AClientClockThatFallsBehindIsResynced()
        {
            // A client clock 0.3 s behind the given time triggers a resync, but 0.2 s behind does
            // not.
            Assert.True(EmergenceTimeline.Behind(1f, 1.3d));
            Assert.False(EmergenceTimeline.Behind(1f, 1.2d));
            // A client that joins mid-climb has its clock set to the clip's end, whatever the join
            // time.
            Assert.Equal(EmergenceTimeline.ClipSeconds, EmergenceTimeline.ClockAtJoin(10d));
        }
    }
}
