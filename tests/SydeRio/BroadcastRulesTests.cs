/*
 * Tests BroadcastRules, the pure rules that move a BroadcastState through Begin, Advance,
 * SwitchOff and Break, plus the per-TV Screen and ShowsPrompt checks. Each rule returns a state,
 * and one test feeds the same input to several Advance calls and expects independent results. The
 * watched argument of Advance is a bitmask of TV indices, so 1 marks TV 0 and 1 << 2 marks TV 2.
 */
using SydeRio.Broadcast;
using Xunit;

namespace ObnoTec.Tests.SydeRio
{
    /// <summary>The broadcast's charge, watching, switch-off, wake and break rules (BroadcastRules).</summary>
    public class BroadcastRulesTests
    {
        /// <summary>
        /// Every test shares these settings, so the charge numbers below all follow from them.
        /// </summary>
        private static BroadcastSettings Settings() => BroadcastSettings.Create(3, 100f, 2f, 35f, 65f, 0.01f);

        [Fact]
        public void BeginTurnsTheFirstTvOnAndSchedulesAWake()
        {
            // Three TVs start at time 10 with a wake interval of 40, so the first wake is due at
            // 10 + 40 = 50.
            BroadcastState s = BroadcastRules.Begin(3, 10d, 40d, Settings());
            Assert.Equal(BroadcastPhase.On, s.Phase);
            Assert.Equal(TvPhase.On, s.GetSlot(0).Phase);
            Assert.Equal(TvPhase.Off, s.GetSlot(1).Phase);
            Assert.Equal(TvPhase.Off, s.GetSlot(2).Phase);
            Assert.Equal(50d, s.NextReactivationAt);
        }

        [Fact]
        public void ChargeGrowsFasterWithMoreTvsOnAndWhenWatched()
        {
            BroadcastSettings cfg = Settings();
            BroadcastState s = BroadcastRules.Begin(2, 0d, 1000d, cfg);
            // With one TV on and none watched, one second of Advance raises the charge from 0 to
            // 0.1.
            BroadcastState alone = BroadcastRules.Advance(s, 1d, 10f, 0, cfg, 0, 40d);
            Assert.Equal(0.1f, alone.Charge, 4);
            // When TV 0 is watched the same second gives 0.2, twice the unwatched rate.
            BroadcastState watched = BroadcastRules.Advance(s, 1d, 10f, 1, cfg, 0, 40d);
            Assert.Equal(0.2f, watched.Charge, 4);
            s.SetSlot(1, new TvSlotState { Phase = TvPhase.On, PhaseStart = 0d });
            // With both TVs on and none watched the charge is 0.15, between the two single-TV
            // rates above.
            BroadcastState both = BroadcastRules.Advance(s, 1d, 10f, 0, cfg, 0, 40d);
            Assert.Equal(0.15f, both.Charge, 4);
        }

        [Fact]
        public void FullChargeMakesTheBroadcastReadyOnTheWatchedTv()
        {
            BroadcastSettings cfg = Settings();
            BroadcastState s = BroadcastRules.Begin(3, 0d, 1000d, cfg);
            s.SetSlot(2, new TvSlotState { Phase = TvPhase.On, PhaseStart = 0d });
            s.Charge = 0.99f;
            // The watched TV 2 pushes the charge from 0.99 past full. The charge is clamped to 1,
            // the phase turns Ready, and the emerge TV is the watched one.
            BroadcastState ready = BroadcastRules.Advance(s, 5d, 1f, 1 << 2, cfg, 0, 40d);
            Assert.Equal(BroadcastPhase.Ready, ready.Phase);
            Assert.Equal(1f, ready.Charge);
            Assert.Equal(2, ready.EmergeTvIndex);
        }

        [Fact]
        public void SwitchingOffTheLastTvTurnsTheBroadcastOffAndChargeDecays()
        {
            BroadcastSettings cfg = Settings();
            BroadcastState s = BroadcastRules.Begin(1, 0d, 40d, cfg);
            s.Charge = 0.5f;
            // Switching off the only TV at time 10 ends the broadcast, counts one switch-off and
            // schedules a wake at 10 + 40 = 50.
            BroadcastState off = BroadcastRules.SwitchOff(s, 0, 10d, 40d, cfg);
            Assert.Equal(BroadcastPhase.Off, off.Phase);
            Assert.Equal(TvPhase.Off, off.GetSlot(0).Phase);
            Assert.Equal(1, off.SwitchOffs);
            Assert.Equal(50d, off.NextReactivationAt);
            // While the broadcast is off, the charge falls from 0.5 to 0.4 over this step.
            BroadcastState decayed = BroadcastRules.Advance(off, 20d, 10f, 0, cfg, 0, 40d);
            Assert.Equal(0.4f, decayed.Charge, 4);
            // A TV already off cannot be switched off again.
            Assert.False(BroadcastRules.CanSwitchOff(off, 0));
        }

        [Fact]
        public void AWakeRevivesAnOffTvOtherThanTheLastSwitchedOff()
        {
            BroadcastSettings cfg = Settings();
            BroadcastState s = BroadcastRules.Begin(3, 0d, 30d, cfg);
            // TV 0 is switched off at time 5, so with an interval of 30 the wake is due at 35.
            s = BroadcastRules.SwitchOff(s, 0, 5d, 30d, cfg);
            Assert.Equal(BroadcastPhase.Off, s.Phase);
            // At time 35 the wake turns on exactly one TV, and it is not TV 0, the one last
            // switched off.
            BroadcastState woken = BroadcastRules.Advance(s, 35d, 0.02f, 0, cfg, 0, 30d);
            Assert.Equal(BroadcastPhase.On, woken.Phase);
            Assert.Equal(TvPhase.Off, woken.GetSlot(0).Phase);
            Assert.Equal(1, woken.CountInPhase(TvPhase.On));
            Assert.NotEqual(0, woken.LastWokenTv);
        }

        [Fact]
        public void BreakLeavesTheEmergeTvBrokenAndTheOthersGone()
        {
            BroadcastState s = BroadcastRules.Begin(3, 0d, 30d, Settings());
            // Break at TV 1 leaves only that TV in the Broken phase and marks every other TV Gone.
            BroadcastState broken = BroadcastRules.Break(s, 1, 9d);
            Assert.Equal(BroadcastPhase.Broken, broken.Phase);
            Assert.Equal(TvPhase.Gone, broken.GetSlot(0).Phase);
            Assert.Equal(TvPhase.Broken, broken.GetSlot(1).Phase);
            Assert.Equal(TvPhase.Gone, broken.GetSlot(2).Phase);
        }

        [Fact]
        public void ATvShowsStaticThenThePictureAndOffersTheSwitchOnlyWhileOn()
        {
            // A TV turned on at time 10 still shows static at 13.9 and shows the picture from 14,
            // so the picture comes 4 s after the TV turns on.
            Assert.Equal(ScreenState.Static, BroadcastRules.Screen(TvPhase.On, 10d, 13.9d));
            Assert.Equal(ScreenState.Picture, BroadcastRules.Screen(TvPhase.On, 10d, 14d));
            Assert.Equal(ScreenState.Dark, BroadcastRules.Screen(TvPhase.Off, 10d, 14d));
            // The switch prompt shows only for a TV that is on, and only while the second argument
            // is false.
            Assert.True(BroadcastRules.ShowsPrompt(TvPhase.On, false));
            Assert.False(BroadcastRules.ShowsPrompt(TvPhase.On, true));
        }
    }
}
