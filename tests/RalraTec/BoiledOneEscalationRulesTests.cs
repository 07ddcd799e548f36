/*
 * Drives the escalation model step by step against a haunt whose phase, target and ship flag the
 * tests set directly, and checks when each beat's events arrive. Run advances the model in 0.05 s
 * steps and logs every step that has events. It stops once the haunt enters Killing, adding an
 * empty entry so the kill shows at its own time. Other tests call the model's static rules
 * directly.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using RalraTec;
using UnityEngine;
using Xunit;

namespace ObnoTec.Tests.RalraTec
{
    /// <summary>The four-beat escalation arc (BoiledOneExhaustionModel) and its pacing rules.</summary>
    public class BoiledOneEscalationRulesTests
    {
        /// <summary>
        /// Every property except IsLocalTarget, which is always true, can be set. This lets a test
        /// move the target into the ship, swap it or change the phase between steps.
        /// </summary>
        internal sealed class FakeHaunt : IBoiledOneHaunt
        {
            public BoiledOnePhase Phase { get; set; } = BoiledOnePhase.Haunting;
            public PlayerControllerB Target { get; set; }
            public bool TargetInShip { get; set; }
            public bool IsLocalTarget => true;
            public bool IsPresent { get; set; } = true;
            public BoiledOneKillTrigger KillTrigger { get; set; }
            public bool AcceptKill { get; set; } = true;
            public int KillAttempts { get; private set; }

            /// <summary>
            /// Every call is counted, refused or not. Only an accepted kill moves the phase to
            /// Killing, which is what ends Run's loop.
            /// </summary>
            public bool TryBeginKill(BoiledOneKillTrigger trigger)
            {
                KillAttempts++;
                if (!AcceptKill)
                {
                    return false;
                }
                Phase = BoiledOnePhase.Killing;
                KillTrigger = trigger;
                return true;
            }

            public void EndKill()
            {
            }
        }

        /// <summary>
        /// With every effect on and pace 1, the first three beats land at 20, 45 and 70 s, 25 s
        /// apart.
        /// </summary>
        private static readonly BoiledOneExhaustionSettings Defaults = new BoiledOneExhaustionSettings
        {
            KillEnabled = true,
            HornAndDim = true,
            Whisper = true,
            ScareFlash = true,
            PreferLockableRoom = true,
            StageIntervalSeconds = 25f,
            ScareFlashRoomWaitSeconds = 20f
        };

        private static FakeHaunt NewHaunt()
        {
            return new FakeHaunt { Target = new GameObject("victim").AddComponent<PlayerControllerB>() };
        }

        /// <summary>Runs the model in 0.05 s steps and records when each non-empty event set came.</summary>
        private static List<(float Time, BoiledOneExhaustionEvents Events)> Run(
            BoiledOneExhaustionModel model, FakeHaunt haunt, in BoiledOneExhaustionSettings settings,
            float seconds, float pace, bool inRoom)
        {
            var log = new List<(float, BoiledOneExhaustionEvents)>();
            // Steps are truncated, so 120 s gives about 2400 steps; each logged time is the end of
            // its step.
            int steps = (int)(seconds / 0.05f);
            for (int i = 1; i <= steps; i++)
            {
                var events = model.Advance(0.05f, haunt, in settings, pace, inRoom);
                if (events != BoiledOneExhaustionEvents.None)
                {
                    log.Add((i * 0.05f, events));
                }
                // This check comes after the events are logged, so the step that began the kill
                // keeps its events and also gets a second, empty entry at the same time.
                if (haunt.Phase == BoiledOnePhase.Killing)
                {
                    log.Add((i * 0.05f, BoiledOneExhaustionEvents.None));
                    break;
                }
            }
            return log;
        }

        [Fact]
        public void InALockableRoomTheArcRunsOmenSightingNightmareExecutionThenTheKill()
        {
            var haunt = NewHaunt();
            var log = Run(new BoiledOneExhaustionModel(), haunt, Defaults, 120f, 1f, true);

            // Four beats plus the kill entry.
            Assert.Equal(5, log.Count);
            Assert.Equal(20f, log[0].Time, 0.2f);
            Assert.Equal(BoiledOneExhaustionEvents.HornAndDim, log[0].Events);
            Assert.Equal(45f, log[1].Time, 0.2f);
            Assert.Equal(BoiledOneExhaustionEvents.SightingManifest | BoiledOneExhaustionEvents.HornAndDim
                | BoiledOneExhaustionEvents.Whisper, log[1].Events);
            Assert.Equal(70f, log[2].Time, 0.2f);
            Assert.Equal(BoiledOneExhaustionEvents.ScareFlash | BoiledOneExhaustionEvents.HornAndDim
                | BoiledOneExhaustionEvents.Whisper, log[2].Events);
            // The execution beat comes 22.5 s after the nightmare, not a full 25 s interval.
            Assert.Equal(92.5f, log[3].Time, 0.3f);
            Assert.Equal(BoiledOneExhaustionEvents.ReckoningFlash | BoiledOneExhaustionEvents.ReckoningManifest
                | BoiledOneExhaustionEvents.HornAndDim, log[3].Events);
            // The kill is tried 0.65 s (raw) after the execution beat began.
            Assert.Equal(93.15f, log[4].Time, 0.3f);
            Assert.Equal(1, haunt.KillAttempts);
            Assert.Equal(BoiledOneKillTrigger.Exhaustion, haunt.KillTrigger);
        }

        [Fact]
        public void InTheOpenTheNightmareWaitsTwentySecondsForARoom()
        {
            // Outside a lockable room the nightmare comes at 90 s instead of 70, and the execution
            // keeps its 22.5 s gap.
            var log = Run(new BoiledOneExhaustionModel(), NewHaunt(), Defaults, 120f, 1f, false);

            Assert.Equal(90f, log[2].Time, 0.2f);
            Assert.True((log[2].Events & BoiledOneExhaustionEvents.ScareFlash) != 0);
            Assert.Equal(112.5f, log[3].Time, 0.3f);
        }

        [Fact]
        public void ANearbyTeammateHalvesThePaceOfTheDwellStages()
        {
            // At pace 0.5 the first two beats take twice as long: 40 s and 90 s instead of 20 and
            // 45.
            var log = Run(new BoiledOneExhaustionModel(), NewHaunt(), Defaults, 120f, 0.5f, true);

            Assert.Equal(40f, log[0].Time, 0.2f);
            Assert.Equal(90f, log[1].Time, 0.2f);
            // The last argument is passed as a square: 16.9² (285.61) counts and 17² (289) does
            // not. True in the first or third argument rules the player out whatever the distance.
            Assert.True(BoiledOneExhaustionRules.CountsAsTeammate(false, true, false, 16.9f * 16.9f));
            Assert.False(BoiledOneExhaustionRules.CountsAsTeammate(false, true, false, 17f * 17f));
            Assert.False(BoiledOneExhaustionRules.CountsAsTeammate(true, true, false, 1f));
            Assert.False(BoiledOneExhaustionRules.CountsAsTeammate(false, true, true, 1f));
        }

        [Fact]
        public void WithTheKillOffTheNightmareLoopsBackAndTheVoiceLinesStopAtTwo()
        {
            var settings = Defaults;
            settings.KillEnabled = false;
            var haunt = NewHaunt();
            var log = Run(new BoiledOneExhaustionModel(), haunt, settings, 200f, 1f, true);

            // No kill is attempted anywhere in the 200 s run.
            Assert.Equal(0, haunt.KillAttempts);
            // Omen, sighting, nightmare, then back to a sighting at the loop instead of the execution beat.
            Assert.Equal(BoiledOneExhaustionEvents.SightingManifest | BoiledOneExhaustionEvents.HornAndDim, log[3].Events);
            // Over the whole log, only two entries carry a whisper and none carries a reckoning
            // flag.
            int whispers = 0;
            foreach (var entry in log)
            {
                if ((entry.Events & BoiledOneExhaustionEvents.Whisper) != 0)
                {
                    whispers++;
                }
                Assert.True((entry.Events & (BoiledOneExhaustionEvents.ReckoningFlash | BoiledOneExhaustionEvents.ReckoningManifest)) == 0);
            }
            Assert.Equal(2, whispers);
        }

        [Fact]
        public void TheShipStepsTheExecutionBackAndANewTargetStartsOver()
        {
            var model = new BoiledOneExhaustionModel();
            var haunt = NewHaunt();
            // Refusing the kill keeps the haunt out of Killing, so Run covers all 93 s and the
            // model waits at ExecutionPending.
            haunt.AcceptKill = false;
            Run(model, haunt, Defaults, 93f, 1f, true);
            Assert.Equal(BoiledOneEscalationStage.ExecutionPending, model.Stage);

            // A single step with the target in the ship moves the stage back to NightmareRoom; a
            // new target object then restarts the arc at Buildup.
            haunt.TargetInShip = true;
            model.Advance(0.05f, haunt, Defaults, 1f, true);
            Assert.Equal(BoiledOneEscalationStage.NightmareRoom, model.Stage);

            haunt.TargetInShip = false;
            haunt.Target = new GameObject("other").AddComponent<PlayerControllerB>();
            model.Advance(0.05f, haunt, Defaults, 1f, true);
            Assert.Equal(BoiledOneEscalationStage.Buildup, model.Stage);

            Run(model, haunt, Defaults, 21f, 1f, true);
            // After 21 s of the new arc, a step in the Resting phase leaves the stage at Buildup.
            haunt.Phase = BoiledOnePhase.Resting;
            model.Advance(0.05f, haunt, Defaults, 1f, true);
            Assert.Equal(BoiledOneEscalationStage.Buildup, model.Stage);
        }

        [Fact]
        public void TheStrongestEffectSetsTheFearFloor()
        {
            // No flags give 0, horn with whisper gives 0.6, and a scare flash with a reckoning
            // flash gives 0.9.
            Assert.Equal(0f, BoiledOneExhaustionRules.FearLevel(BoiledOneExhaustionEvents.None));
            Assert.Equal(0.6f, BoiledOneExhaustionRules.FearLevel(BoiledOneExhaustionEvents.HornAndDim | BoiledOneExhaustionEvents.Whisper));
            Assert.Equal(0.9f, BoiledOneExhaustionRules.FearLevel(BoiledOneExhaustionEvents.ScareFlash | BoiledOneExhaustionEvents.ReckoningFlash));
        }
    }
}
