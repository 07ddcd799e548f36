/*
 * Tests the locust's hunt logic as small objects stepped by hand. HuntBrain keeps timers across
 * Tick calls to notice, chase, switch and lose targets, and HuntSight gives the view cone.
 * HuntPosture, HuntStepTimer, HuntSpeech and HuntGait cover crouching, footsteps, speech timing
 * and animation choice. HuntHeadroom finds low overhead space. HuntSnapshot is checked for its
 * initial values, its field-by-field equality and a full round trip through a Netcode buffer.
 */
using SydeRio;
using Xunit;

namespace ObnoTec.Tests.SydeRio
{
    /// <summary>The hunt's rules: noticing and losing players, sight, posture, gait, footsteps, speech and its network state.</summary>
    public class HuntRulesTests
    {
        [Fact]
        public void APlayerSeenForTheNoticeTimeIsChasedAndLostAfterTheLoseTime()
        {
            // The brain keeps its sighting and loss timers between calls, so the ticks below build
            // on each other.
            var brain = new HuntBrain();
            // Each sighting pairs a player slot with a distance, and the fourth Tick argument says
            // how many entries to read.
            var seen = new[] { new HuntSighting(2, 9f), new HuntSighting(1, 5f) };
            Assert.Equal(LocustState.Roam, brain.Tick(LocustState.Roam, false, seen, 2, true, 0.1f, 6f));
            Assert.Equal(LocustState.Roam, brain.Tick(LocustState.Roam, false, seen, 2, true, 0.1f, 6f));
            // After the third 0.1 s tick the player is chased, though two ticks were not enough.
            // The target is slot 1, which is closer at 5 than slot 2 at 9.
            Assert.Equal(LocustState.Chase, brain.Tick(LocustState.Roam, false, seen, 2, true, 0.1f, 6f));
            Assert.Equal(1, brain.TargetSlot);
            // Reading no sightings for 5 s keeps the chase, because the loss time passed as the
            // last argument is 6.
            Assert.Equal(LocustState.Chase, brain.Tick(LocustState.Chase, false, seen, 0, true, 5f, 6f));
            // One more second brings the total to 6 s, so the target is lost: the state returns to
            // Roam and the target becomes -1.
            Assert.Equal(LocustState.Roam, brain.Tick(LocustState.Chase, false, seen, 0, true, 1f, 6f));
            Assert.Equal(-1, brain.TargetSlot);
        }

        [Fact]
        public void AChaseSwitchesOnlyToAClearlyCloserPlayer()
        {
            var brain = new HuntBrain();
            var first = new[] { new HuntSighting(0, 6f) };
            brain.Tick(LocustState.Roam, false, first, 1, true, 0.1f, 6f);
            brain.Tick(LocustState.Roam, false, first, 1, true, 0.2f, 6f);
            // Ticks of 0.1 s and 0.2 s of sighting are enough to target slot 0.
            Assert.Equal(0, brain.TargetSlot);
            // Slot 3 is 1.4 closer than the target, which is not enough to switch.
            brain.Tick(LocustState.Chase, false, new[] { new HuntSighting(0, 6f), new HuntSighting(3, 4.6f) }, 2, true, 0.1f, 6f);
            Assert.Equal(0, brain.TargetSlot);
            brain.Tick(LocustState.Chase, false, new[] { new HuntSighting(0, 6f), new HuntSighting(3, 4.4f) }, 2, true, 0.1f, 6f);
            // Slot 3 is 1.6 closer than the target, so the chase switches to it.
            Assert.Equal(3, brain.TargetSlot);
        }

        [Fact]
        public void TheHeadSeesAheadInItsConeAndAllAroundUpClose()
        {
            // A point 10 ahead is seen, and the out value reports that distance of 10.
            Assert.True(HuntSight.InView(0f, 2f, 0f, 0f, 1f, 0f, 2f, 10f, 4f, out float ahead));
            Assert.Equal(10f, ahead, 3);
            Assert.False(HuntSight.InView(0f, 2f, 0f, 0f, 1f, 0f, 2f, -10f, 4f, out _));
            // The same point 10 behind is not seen, but 3 behind is, because close range counts
            // all around the head.
            Assert.True(HuntSight.InView(0f, 2f, 0f, 0f, 1f, 0f, 2f, -3f, 4f, out _));
            Assert.False(HuntSight.InView(0f, 2f, 0f, 0f, 1f, 0f, 2f, HuntSight.MaxRange + 1f, 4f, out _));
        }

        [Fact]
        public void PostureCrouchesAtOnceUnderLowSpaceAndStandsOnlyAfterClearSpaceHolds()
        {
            var posture = new HuntPosture();
            Assert.False(posture.Crouched);
            // Low space crouches at once, and Update returns true because the posture changed.
            Assert.True(posture.Update(true, 0.1f));
            Assert.True(posture.Crouched);
            Assert.False(posture.Update(false, 0.1f));
            // Low space returning before the clear time completes restarts that wait.
            Assert.False(posture.Update(true, 0.1f));
            Assert.False(posture.Update(false, 0.2f));
            // The posture stands only after 0.4 s of unbroken clear space, and 0.2 s was not
            // enough.
            Assert.True(posture.Update(false, 0.2f));
            Assert.False(posture.Crouched);
            posture.Update(true, 0.1f);
            // Reset returns the posture to standing straight away.
            posture.Reset();
            Assert.False(posture.Crouched);
        }

        [Fact]
        public void FootstepsFallOnTheClipsStepTimesAndRestartWithANewClip()
        {
            var steps = new HuntStepTimer();
            // Run steps at frames 2 and 22 of a 40-frame loop.
            Assert.Equal(1, steps.Advance(HuntClip.Run, 0.05f, 1f));
            // The next 0.3 s holds no step, and the 0.05 s after it reaches the step at frame 22.
            Assert.Equal(0, steps.Advance(HuntClip.Run, 0.3f, 1f));
            Assert.Equal(1, steps.Advance(HuntClip.Run, 0.05f, 1f));
            // Past the loop end: frame 2 of the next loop.
            Assert.Equal(1, steps.Advance(HuntClip.Run, 0.35f, 1f));
            // Double playback covers twice the clip time.
            Assert.Equal(2, steps.Advance(HuntClip.Run, 0.3333f, 2f));
            // Idle yields no steps, and changing clip restarts the step timing.
            Assert.Equal(0, steps.Advance(HuntClip.Idle, 5f, 1f));
            Assert.Equal(0, steps.Advance(HuntClip.Walk, 0.6f, 1f));
            // The walk's first step comes after 0.6 s and before 0.7 s.
            Assert.Equal(1, steps.Advance(HuntClip.Walk, 0.1f, 1f));
        }

        [Fact]
        public void SpeechComesAtARandomGapAndWaitsWhileTheLocustCannotSpeak()
        {
            // The fixed seed makes the random gaps repeat on every run.
            var speech = new HuntSpeech(new System.Random(7));
            speech.Schedule(100d, 40f, 20f);
            // Scheduling at 100 with a maximum of 40 and a minimum of 20 puts the next line
            // between 120 and 140.
            Assert.InRange(speech.NextAt, 120d, 140d);
            Assert.Equal(0, speech.Tick(119d, true, 20f, 40f));
            // The line is due, but the locust cannot speak, so nothing plays and the line stays
            // due.
            Assert.Equal(0, speech.Tick(141d, false, 20f, 40f));
            // The line number is between 1 and 7, and the next line is scheduled 20 to 40 s after
            // time 141.
            int line = speech.Tick(141d, true, 20f, 40f);
            Assert.InRange(line, 1, 7);
            Assert.InRange(speech.NextAt, 161d, 181d);
            Assert.Equal(0, speech.Tick(142d, true, 20f, 40f));
        }

        [Fact]
        public void GaitWalksRunsAndCrouchesAndPlaysAtTheMatchingSpeed()
        {
            Assert.Equal(HuntClip.Walk, HuntGait.Choose(LocustState.Roam, false, true, false));
            Assert.Equal(HuntClip.Run, HuntGait.Choose(LocustState.Chase, false, true, false));
            Assert.Equal(HuntClip.CrouchWalk, HuntGait.Choose(LocustState.Chase, true, true, false));
            // The last flag set to true gives Idle even in a chase.
            Assert.Equal(HuntClip.Idle, HuntGait.Choose(LocustState.Chase, false, true, true));
            var body = new HuntBody(1f);
            // Running at 3.905 plays the clip at half speed for a body built with 1f.
            Assert.Equal(0.5f, HuntGait.PlaybackSpeed(HuntClip.Run, 3.905f, body), 3);
            // Starting to move needs 0.4 here. An already moving body keeps moving at 0.2 and
            // stops at 0.1.
            Assert.True(HuntGait.UpdateMoving(false, 0.4f, body));
            Assert.True(HuntGait.UpdateMoving(true, 0.2f, body));
            Assert.False(HuntGait.UpdateMoving(true, 0.1f, body));
        }

        [Fact]
        public void TheHuntStateStartsIdleWithNoVictimAndEveryFieldCountsAsAChange()
        {
            HuntSnapshot initial = HuntSnapshot.Initial;
            // The initial snapshot differs from default because State is Idle, VictimSlot is
            // NoVictim and ImpaledSlot is -1.
            Assert.Equal((byte)LocustState.Idle, initial.State);
            Assert.Equal(HuntSnapshot.NoVictim, initial.VictimSlot);
            Assert.Equal(-1, initial.ImpaledSlot);
            Assert.False(initial.Equals(default(HuntSnapshot)));
            // Each delegate changes one field through an array element, which edits the struct in
            // place. A struct passed by value would only change a copy.
            var changes = new System.Action<HuntSnapshot[]>[]
            {
                s => s[0].State++, s => s[0].Crouched = true, s => s[0].Moving = true, s => s[0].VictimSlot++,
                s => s[0].AttackKind++, s => s[0].CatchSeq++, s => s[0].ImpaledSlot++, s => s[0].ImpaleState++,
                s => s[0].ImpaleSeq++, s => s[0].SpeechLine++, s => s[0].SpeechSeq++, s => s[0].MoveSpeedCm++,
            };
            foreach (var change in changes)
            {
                // A fresh one-element array per delegate keeps each change on its own.
                var copy = new[] { initial };
                change(copy);
                // Any single changed field must break equality, so no field is left out of Equals.
                Assert.False(copy[0].Equals(initial));
            }
        }

        [Fact]
        public void TheHuntStateCrossesTheWireWhole()
        {
            var sent = new HuntSnapshot
            {
                State = 4, Crouched = true, Moving = true, VictimSlot = 2, AttackKind = 3, CatchSeq = 250,
                ImpaledSlot = 1, ImpaleState = HuntSnapshot.ImpaleStateReleased, ImpaleSeq = 9, SpeechLine = 7, SpeechSeq = 200, MoveSpeedCm = 1035,
            };
            // 64 bytes is the buffer size given here, and Temp allocation is meant for short-lived
            // use.
            var writer = new Unity.Netcode.FastBufferWriter(64, Unity.Collections.Allocator.Temp);
            writer.WriteNetworkSerializable(sent);
            // The reader is built from the writer, so it reads exactly the bytes just written.
            var reader = new Unity.Netcode.FastBufferReader(writer, Unity.Collections.Allocator.Temp);
            reader.ReadNetworkSerializable(out HuntSnapshot received);
            Assert.True(received.Equals(sent));
            // 1035 does not fit in a byte, so the speed field keeps a wider range across the wire.
            Assert.Equal(1035, received.MoveSpeedCm);
            Assert.Equal(2, received.VictimSlot);
        }

        [Fact]
        public void HeadroomBelowTheStandingClearanceCrouches()
        {
            var body = new HuntBody(1f);
            // With the arrays 2.5 and 3.0 and one entry to read, span 0 is reported as too low to
            // stand.
            Assert.Equal(0, HuntHeadroom.FirstLowSpan(body, 0f, new[] { 2.5f }, new[] { 3.0f }, 1));
            // With 1.0 and 1.4, or 3.0 and 4.0, no span is reported and the result is -1.
            Assert.Equal(-1, HuntHeadroom.FirstLowSpan(body, 0f, new[] { 1.0f }, new[] { 1.4f }, 1));
            Assert.Equal(-1, HuntHeadroom.FirstLowSpan(body, 0f, new[] { 3.0f }, new[] { 4.0f }, 1));
        }
    }
}
