/*
 * Tests of ShipDoorRules, the rules that open the ship door as a way out for the Locust. Each test
 * keeps one ShipDoorClock or ShipFlashState and passes it by ref, so times stored by an earlier
 * Tick decide what a later Tick returns. Inputs builds a landed, available snapshot with four
 * living crew and the broadcast On, varying only time, nearness and who is inside or aboard. The
 * tests cover the three probe timers, the gates that keep the door shut, the flashing charge and
 * its cooldown, and when the Locust counts as outside.
 */
using SydeRio.Broadcast;
using SydeRio.Emergence;
using SydeRio.ShipDoor;
using Xunit;

namespace ObnoTec.Tests.SydeRio
{
    /// <summary>The ship-door way out (ShipDoorRules): the three probe clocks, their gates, the monitor flashing and the crawl-out stage.</summary>
    public class ShipDoorRulesTests
    {
        /// <summary>
        /// The tests line up with these values: 90 s for nobody near a TV, 60 s for nobody inside,
        /// 25 s with every TV off, an 18 s flash charge without crew aboard and a 45 s cooldown.
        /// </summary>
        private static ShipDoorSettings Settings() => ShipDoorSettings.Create(true, 90f, 60f, 25f, 18f, 5f, 45f);

        private static ShipDoorInputs Inputs(double now, bool near = false, int inside = 1, BroadcastPhase phase = BroadcastPhase.On, int inShip = 0) =>
            new ShipDoorInputs { Phase = phase, Landed = true, Available = true, Near = near, Living = 4, LivingInside = inside, LivingInShip = inShip, Now = now };

        [Fact]
        public void NobodyNearATvForTheSetTimeOpensTheShipDoor()
        {
            ShipDoorSettings cfg = Settings();
            var clock = new ShipDoorClock();
            Assert.Equal(ShipDoorRule.None, ShipDoorRules.Tick(ref clock, Inputs(0d), cfg));
            // Being near at 50 s restarts the wait, so the rule fires at 50 + 90 = 140 s, not at
            // 90 s, and 139 s still gives None.
            Assert.Equal(ShipDoorRule.None, ShipDoorRules.Tick(ref clock, Inputs(50d, near: true), cfg));
            Assert.Equal(ShipDoorRule.None, ShipDoorRules.Tick(ref clock, Inputs(139d), cfg));
            Assert.Equal(ShipDoorRule.NobodyNearTv, ShipDoorRules.Tick(ref clock, Inputs(140d), cfg));
        }

        [Fact]
        public void EveryoneOutsideOrEveryTvOffWithCrewAboardOpensItSooner()
        {
            ShipDoorSettings cfg = Settings();
            var clock = new ShipDoorClock();
            // This first tick starts the clock; 60 s later NobodyInside fires even though someone
            // is near, well before the 90 s rule could.
            ShipDoorRules.Tick(ref clock, Inputs(0d, near: true, inside: 0), cfg);
            Assert.Equal(ShipDoorRule.NobodyInside, ShipDoorRules.Tick(ref clock, Inputs(60d, near: true, inside: 0), cfg));
            var offClock = new ShipDoorClock();
            ShipDoorRules.Tick(ref offClock, Inputs(0d, near: true, phase: BroadcastPhase.Off, inShip: 1), cfg);
            Assert.Equal(ShipDoorRule.AllTvsOff, ShipDoorRules.Tick(ref offClock, Inputs(25d, near: true, phase: BroadcastPhase.Off, inShip: 1), cfg));
        }

        [Fact]
        public void TheDoorStaysShutWhileTheMonitorIsOffOrTheSettingIsOff()
        {
            var clock = new ShipDoorClock();
            ShipDoorInputs input = Inputs(0d);
            ShipDoorRules.Tick(ref clock, input, Settings());
            input = Inputs(200d);
            // MonitorOff is set on the copy after it is built; at 200 s, long past every timer,
            // the door still stays shut.
            input.MonitorOff = true;
            Assert.Equal(ShipDoorRule.None, ShipDoorRules.Tick(ref clock, input, Settings()));
            Assert.Equal(ShipDoorRule.None, ShipDoorRules.Tick(ref clock, Inputs(200d), ShipDoorSettings.Create(false, 90f, 60f)));
        }

        [Fact]
        public void FlashingChargesToTheTakeoverFasterWithCrewAboard()
        {
            ShipDoorSettings cfg = Settings();
            var flash = new ShipFlashState();
            var clock = new ShipDoorClock();
            var input = new ShipFlashInputs { Landed = true, Living = 2, LivingInShip = 0, DeltaSeconds = 9f, Now = 9d };
            // With nobody aboard, 9 s of 18 gives half charge; then 8 s with one aboard commits,
            // although 0.5 + 8/18 ≈ 0.94 would not reach full at the slower rate.
            Assert.Equal(ShipFlashOutcome.Continue, ShipDoorRules.TickFlashing(ref flash, ref clock, input, cfg));
            Assert.Equal(0.5f, flash.Charge, 4);
            input.LivingInShip = 1;
            input.DeltaSeconds = 8f;
            Assert.Equal(ShipFlashOutcome.CommitSequence, ShipDoorRules.TickFlashing(ref flash, ref clock, input, cfg));
        }

        [Fact]
        public void KeepingTheMonitorOffClearsTheFlashingAndStartsTheCooldown()
        {
            ShipDoorSettings cfg = Settings();
            var flash = new ShipFlashState { Charge = 0.8f };
            var clock = new ShipDoorClock();
            var input = new ShipFlashInputs { Landed = true, Living = 2, MonitorOff = true, DeltaSeconds = 2f, Now = 100d };
            // With the monitor off the charge drains from 0.8 to 0.3 in 2 s; 3 s more clears it
            // and sets the cooldown to 100 + 45 = 145, since Now stays at 100.
            Assert.Equal(ShipFlashOutcome.Continue, ShipDoorRules.TickFlashing(ref flash, ref clock, input, cfg));
            Assert.Equal(0.3f, flash.Charge, 4);
            input.DeltaSeconds = 3f;
            Assert.Equal(ShipFlashOutcome.ClearedByPowerOff, ShipDoorRules.TickFlashing(ref flash, ref clock, input, cfg));
            Assert.Equal(145d, clock.ProbeCooldownUntil);
            input.Dead = true;
            Assert.Equal(ShipFlashOutcome.Cancelled, ShipDoorRules.TickFlashing(ref flash, ref clock, input, cfg));
        }

        [Fact]
        public void TheLocustCountsAsOutsideFromTheSequenceUntilDone()
        {
            // During Flashing and Sequence the Locust counts as inside whatever the emergence
            // stage; from Emerging on it counts as outside.
            Assert.False(ShipDoorRules.Outside(ShipDoorStage.Flashing, EmergenceStage.Climbing));
            Assert.False(ShipDoorRules.Outside(ShipDoorStage.Sequence, EmergenceStage.None));
            Assert.True(ShipDoorRules.Outside(ShipDoorStage.Emerging, EmergenceStage.Climbing));
            Assert.True(ShipDoorRules.Outside(ShipDoorStage.Done, EmergenceStage.Out));
            // WayOutRefusal returns a reason text, or null when all three conditions hold.
            Assert.Equal("no ship map screen", ShipDoorRules.WayOutRefusal(false, false, true));
            Assert.Null(ShipDoorRules.WayOutRefusal(true, true, true));
        }
    }
}
