/*
 * Drives the host's haunt logic with explicit times passed to Tick and a seeded Random, so each
 * phase change can be pinned to a moment. Players builds a row of living players, and the tests
 * turn their other flags on one at a time. Calls follow the order seen in play: Tick picks targets
 * and times them out, NoteManifested and NoteVictimLooked place the body, and TryBeginKill starts
 * a kill.
 */
using System;
using RalraTec;
using Xunit;

namespace ObnoTec.Tests.RalraTec
{
    /// <summary>The host's haunt state machine (BoiledOneHauntLogic), driven with its own clock.</summary>
    public class BoiledOneHauntRulesTests
    {
        private static readonly BoiledOneHauntSettings Defaults = new BoiledOneHauntSettings
        {
            KillEnabled = true,
            CountdownEnabled = true,
            CountdownSeconds = 100f,
            RestSeconds = 50f,
            ApparitionDwellSeconds = 3.5f
        };

        /// <summary>
        /// Only Alive is set on each entry; the other flags keep their defaults.
        /// </summary>
        private static BoiledOneHauntPlayer[] Players(int count)
        {
            var players = new BoiledOneHauntPlayer[count];
            for (int i = 0; i < count; i++)
            {
                players[i].Alive = true;
            }
            return players;
        }

        [Fact]
        public void PicksTwoSecondsAfterSpawnThenRestsWhenTheCountdownRunsOut()
        {
            // The logic starts at 0.0; at 1.9 nobody is picked, and at 2.0 slot 0 is.
            var logic = new BoiledOneHauntLogic(0.0);
            var players = Players(1);
            var random = new Random(1);

            logic.Tick(1.9, players, 1, Defaults, random);
            Assert.Equal(BoiledOnePhase.Dormant, logic.State.Phase);

            logic.Tick(2.0, players, 1, Defaults, random);
            Assert.Equal(BoiledOnePhase.Haunting, logic.State.Phase);
            Assert.Equal(0, logic.State.TargetSlot);
            // The countdown ends 100 s after the pick: 2.0 + 100 = 102.0.
            Assert.Equal(102.0, logic.State.CountdownEndTime, 3);

            // Reaching the end exactly starts the rest and drops the target; the rest ends at 102
            // + 50 = 152.
            logic.Tick(102.0, players, 1, Defaults, random);
            Assert.Equal(BoiledOnePhase.Resting, logic.State.Phase);
            Assert.Equal(-1, logic.State.TargetSlot);
            Assert.Equal(152.0, logic.State.RestEndTime, 3);

            logic.Tick(152.0, players, 1, Defaults, random);
            Assert.Equal(BoiledOnePhase.Haunting, logic.State.Phase);
        }

        [Fact]
        public void NeverPicksAPlayerInTheShipOrHauntedByAnother()
        {
            var logic = new BoiledOneHauntLogic(0.0);
            var players = Players(3);
            players[0].InShip = true;
            players[1].HauntedByOther = true;
            // Slot 0 is in the ship and slot 1 is haunted by another, so across 20 seeds only slot
            // 2 is ever picked.
            for (int seed = 0; seed < 20; seed++)
            {
                var fresh = new BoiledOneHauntLogic(0.0);
                fresh.Tick(2.0, players, 3, Defaults, new Random(seed));
                Assert.Equal(2, fresh.State.TargetSlot);
            }

            // With slot 2 dead too, nobody qualifies, and the logic stays Dormant with no target.
            players[2].Alive = false;
            logic.Tick(2.0, players, 3, Defaults, new Random(3));
            Assert.Equal(BoiledOnePhase.Dormant, logic.State.Phase);
            Assert.Equal(-1, logic.State.TargetSlot);
        }

        [Fact]
        public void ShipTimeDoesNotCountAgainstTheCountdown()
        {
            var logic = new BoiledOneHauntLogic(0.0);
            var players = Players(1);
            var random = new Random(1);
            logic.Tick(2.0, players, 1, Defaults, random);

            // The ship is seen at 50.0 with 102 − 50 = 52 s left, and that count holds at 52 while
            // the target stays there.
            players[0].InShip = true;
            logic.Tick(50.0, players, 1, Defaults, random);
            Assert.True(logic.State.TargetInShip);
            Assert.Equal(52f, logic.State.CountdownSecondsLeft(80.0), 3);

            // Leaving at 80.0 sets the end to 80 + 52 = 132, so at 131 the haunt is still running.
            players[0].InShip = false;
            logic.Tick(80.0, players, 1, Defaults, random);
            Assert.False(logic.State.TargetInShip);
            Assert.Equal(132.0, logic.State.CountdownEndTime, 3);
            logic.Tick(131.0, players, 1, Defaults, random);
            Assert.Equal(BoiledOnePhase.Haunting, logic.State.Phase);
        }

        [Fact]
        public void ALookShortensTheDwellAndTheVanishBlinkComesBeforeTheBodyIsRemoved()
        {
            var logic = new BoiledOneHauntLogic(0.0);
            var players = Players(1);
            var random = new Random(1);
            logic.Tick(2.0, players, 1, Defaults, random);

            // A 3.5 s dwell starts at 10.0; a look at 11.0 brings the end forward to 12.8.
            logic.NoteManifested(10.0, 3.5, instantPlacement: true, allowLookAcceleration: true);
            Assert.True(logic.State.IsPresent);
            Assert.True(logic.WantsLookCheck);
            logic.NoteVictimLooked(11.0);
            Assert.Equal(12.8, logic.ManifestEndTime, 3);

            // The vanish blink is reported only once 12.8 has passed, and the body is still placed
            // at 12.85. It is gone by 12.95, so removal follows the blink.
            logic.Tick(12.79, players, 1, Defaults, random);
            Assert.False(logic.ConsumeVanishBlinkDue());
            logic.Tick(12.81, players, 1, Defaults, random);
            Assert.True(logic.ConsumeVanishBlinkDue());
            logic.Tick(12.85, players, 1, Defaults, random);
            Assert.True(logic.State.Placed);
            logic.Tick(12.95, players, 1, Defaults, random);
            Assert.False(logic.State.Placed);
            Assert.False(logic.State.IsPresent);
        }

        [Fact]
        public void AKillNeedsAPresentBodyAndEndsWithAShortImmunity()
        {
            var logic = new BoiledOneHauntLogic(0.0);
            var players = Players(1);
            var random = new Random(1);
            logic.Tick(2.0, players, 1, Defaults, random);

            // Before any manifestation the kill is refused, and with KillEnabled off it is refused
            // even with a body present.
            Assert.False(logic.TryBeginKill(5.0, players, 1, Defaults, BoiledOneKillTrigger.Proximity));
            logic.NoteManifested(5.0, 3.5);
            var noKill = Defaults;
            noKill.KillEnabled = false;
            Assert.False(logic.TryBeginKill(5.0, players, 1, noKill, BoiledOneKillTrigger.Proximity));
            Assert.True(logic.TryBeginKill(5.0, players, 1, Defaults, BoiledOneKillTrigger.Proximity));
            Assert.Equal(BoiledOnePhase.Killing, logic.State.Phase);
            Assert.Equal(BoiledOneKillTrigger.Proximity, logic.State.KillTrigger);

            // Without EndKill the kill ends by itself after 8 s; the only player is then immune for 2 s.
            logic.Tick(12.9, players, 1, Defaults, random);
            Assert.Equal(BoiledOnePhase.Killing, logic.State.Phase);
            // Counted from the kill's start at 5.0: still Killing at 12.9, target dropped at 13.0,
            // and slot 0 taken again at 15.0.
            logic.Tick(13.0, players, 1, Defaults, random);
            Assert.Equal(-1, logic.State.TargetSlot);
            logic.Tick(14.9, players, 1, Defaults, random);
            Assert.Equal(-1, logic.State.TargetSlot);
            logic.Tick(15.0, players, 1, Defaults, random);
            Assert.Equal(0, logic.State.TargetSlot);
            Assert.Equal(BoiledOnePhase.Haunting, logic.State.Phase);
        }

        [Fact]
        public void ADeadTargetIsReplacedAtOnce()
        {
            var logic = new BoiledOneHauntLogic(0.0);
            var players = Players(2);
            // Slot 1 is dead at the first pick, so slot 0 is taken.
            players[1].Alive = false;
            var random = new Random(1);
            logic.Tick(2.0, players, 2, Defaults, random);
            Assert.Equal(0, logic.State.TargetSlot);

            // When the target dies and slot 1 lives, the next Tick switches at once and starts a
            // full countdown: 3.0 + 100 = 103.
            players[0].Alive = false;
            players[1].Alive = true;
            logic.Tick(3.0, players, 2, Defaults, random);
            Assert.Equal(1, logic.State.TargetSlot);
            Assert.Equal(103.0, logic.State.CountdownEndTime, 3);
        }
    }
}
