// The Anklager's pure rules (brain, witness ledger, judgement, favour, watcher), tested directly.
using System.Collections.Generic;
using AlsaTix;
using Xunit;

namespace ObnoTec.Tests.AlsaTix
{
    /// <summary>
    /// No collection and no fixture: these tests build the rule types directly and never touch the
    /// host.
    /// </summary>
    public sealed class AnklagerRuleTests
    {
        private static readonly AnklagerActor Offender = AnklagerActor.Player(1);
        private static readonly AnklagerActor Victim = AnklagerActor.Player(0);

        // ---- brain ----------------------------------------------------------------------

        private sealed class Endless : IAnklagerBehaviour
        {
            public void Enter(in AnklagerDecision decision, AnklagerState previous) { }
            /// <summary>
            /// Running on every tick means a behaviour never ends by itself, so states change only
            /// through the brain's own choices.
            /// </summary>
            public AnklagerStep Tick(float dt) => AnklagerStep.Running;
            public void Exit(AnklagerExit reason) { }
            /// <summary>
            /// Always interruptible, so each new decision takes over on the next tick.
            /// </summary>
            public bool CanBeInterrupted(in AnklagerDecision by) => true;
        }

        private sealed class Everyone : IAnklagerActorProbe
        {
            /// <summary>
            /// Every actor except None counts as present.
            /// </summary>
            public bool IsPresent(AnklagerActor actor) => !actor.IsNone;
        }

        private static AnklagerBrain Brain()
        {
            // Ten slots, all filled with Endless.
            var behaviours = new IAnklagerBehaviour[10];
            for (int i = 0; i < behaviours.Length; i++) behaviours[i] = new Endless();
            return new AnklagerBrain(behaviours, new Everyone());
        }

        [Fact]
        public void Brain_ChoosesTheStateOfTheTargetsStage()
        {
            AnklagerBrain brain = Brain();
            var inputs = new AnklagerBrainInputs { Target = Offender, TargetStage = AnklagerStage.Angry, SomeoneNearby = true };
            // An Angry target with someone nearby gives Stalking.
            brain.Tick(in inputs, 0.02f);
            Assert.Equal(AnklagerState.Stalking, brain.State);
            // Final judgement waits, enraged, for a ready blast.
            inputs.TargetStage = AnklagerStage.FinalJudgement;
            brain.Tick(in inputs, 0.02f);
            Assert.Equal(AnklagerState.Enraged, brain.State);
            // BlastReady is what moves Enraged on to Judging.
            inputs.BlastReady = true;
            brain.Tick(in inputs, 0.02f);
            Assert.Equal(AnklagerState.Judging, brain.State);
            // A target gone leaves the root: someone nearby is observed.
            inputs.Target = AnklagerActor.None;
            // With no target but someone still nearby, the brain falls back to Observing.
            brain.Tick(in inputs, 0.02f);
            Assert.Equal(AnklagerState.Observing, brain.State);
        }

        [Fact]
        public void Brain_DeedsOutrankTheStageAndProvocationCallsJudgement()
        {
            AnklagerBrain brain = Brain();
            var inputs = new AnklagerBrainInputs { Target = Offender, TargetStage = AnklagerStage.Angry };
            brain.Tick(in inputs, 0.02f);
            // A queued judgement takes over from the Angry stage on the next tick.
            brain.QueueJudgement(Offender);
            brain.Tick(in inputs, 0.02f);
            Assert.Equal(AnklagerState.Judging, brain.State);
            // A grave witness reaction queued later still wins over Judging, and the offender
            // becomes the brain's subject.
            brain.QueueWitness(new AnklagerReaction(Offender, Victim, grave: true));
            brain.Tick(in inputs, 0.02f);
            Assert.Equal(AnklagerState.Witnessing, brain.State);
            Assert.Equal(Offender, brain.Subject);
        }

        // ---- witness ledger -------------------------------------------------------------

        private sealed class World : IAnklagerWitnessWorld<object>
        {
            /// <summary>
            /// Seeing drives both Sees and SeesNear, so one flag switches the whole world's sight.
            /// </summary>
            public bool Seeing = true;
            /// <summary>
            /// Injury 6 and murder 35 points; thresholds 5, 30, 75 and 140; decay of 4 a minute; a
            /// provocation limit of 6.
            /// </summary>
            public AnklagerWitnessSettings Settings { get; set; } = new AnklagerWitnessSettings
            {
                ScoreInjury = 6f, ScoreSeriousInjury = 22f, ScoreMurder = 35f,
                ThresholdSuspicious = 5f, ThresholdAngry = 30f, ThresholdFurious = 75f, ThresholdJudgement = 140f,
                DecayPerMinute = 4f, MurderMemorySeconds = 600f, ForgiveOnDeath = true, MonsterMultiplier = 2.5f,
                ProtectCrew = true, JudgeMonsters = true, WitnessDistance = 41.91f, SupernaturalRadius = 34.29f,
                JudgementOnProvoke = true, ProvokeHitPoints = 6f,
            };
            public bool StruckRecently(AnklagerActor actor) => false;
            public bool IsPresent(AnklagerActor actor) => !actor.IsNone;
            public bool IsGone(AnklagerActor actor) => false;
            public bool Sees(object watcher, AnklagerActor offender, AnklagerActor victim, AnklagerWitnessPoint scene) => Seeing;
            /// <summary>
            /// Every scene is 100 units from the watcher.
            /// </summary>
            public float DistanceTo(object watcher, AnklagerWitnessPoint scene) => 100f;
            public bool SeesNear(object watcher, AnklagerActor offender, AnklagerWitnessPoint scene, float radius) => Seeing;
            public float ProtectMultiplier(AnklagerActor victim) => 1f;
            public bool CanBeJudged(AnklagerActor actor) => true;
        }

        private static AnklagerWitnessLedger<object> Ledger(World world, object watcher)
        {
            // Scores are kept per watcher, so this single watcher is the one whose score the tests
            // read.
            var ledger = new AnklagerWitnessLedger<object>(world);
            ledger.AddWatcher(watcher);
            return ledger;
        }

        [Fact]
        public void Ledger_SeenInjuriesAndAMurderClimbTheStages()
        {
            var watcher = new object();
            var ledger = Ledger(new World(), watcher);
            var scene = new AnklagerWitnessPoint(0f, 0f, 0f);
            // The report at time 1 leaves the score at 0 until the tick at 2 applies the 6 points
            // of an injury.
            ledger.Report(Offender, Victim, false, 20, false, 100f, scene, 1d, out _);
            Assert.Equal(0f, ledger.Score(watcher, Offender));
            ledger.Tick(2d);
            Assert.Equal(6f, ledger.Score(watcher, Offender));
            Assert.Equal(AnklagerStage.Suspicious, ledger.Stage(watcher, Offender));
            // A repeat within 45 s counts 1.25 times: 6 + 35 x 1.25 = 49.75.
            ledger.Report(Offender, AnklagerActor.Player(2), false, 100, true, 100f, scene, 3d, out _);
            Assert.Equal(49.75f, ledger.Score(watcher, Offender), 3);
            // 49.75 is past Angry at 30 but short of Furious at 75.
            Assert.Equal(AnklagerStage.Angry, ledger.GlobalStage(Offender));
            Assert.True(ledger.IsKnownGuilty(watcher, Offender));
        }

        [Fact]
        public void Ledger_UnseenCrimeIsOnlyHeardAndSelfDefenceIsNoCrime()
        {
            var world = new World { Seeing = false };
            var watcher = new object();
            var ledger = Ledger(world, watcher);
            var scene = new AnklagerWitnessPoint(0f, 0f, 0f);
            // With sight off, the murder is only heard: the watcher's score stays 0, but the
            // global stage rises to Angry.
            ledger.Report(Offender, Victim, false, 100, true, 100f, scene, 1d, out _);
            Assert.Equal(0f, ledger.Score(watcher, Offender));
            Assert.Equal(AnklagerStage.Angry, ledger.GlobalStage(Offender));

            world.Seeing = true;
            var third = AnklagerActor.Player(3);
            // Player 3 strikes the offender at time 2. The offender strikes back at time 3.
            ledger.Report(third, Offender, false, 10, false, 100f, scene, 2d, out _);
            // Offender 1 strikes back at 3 within 20 s: self-defence.
            Assert.Equal(AnklagerHarmVerdict.SelfDefence, ledger.Report(Offender, third, false, 10, false, 100f, scene, 3d, out _));
        }

        [Fact]
        public void Ledger_ProvocationReachesJudgementAndDecayForgets()
        {
            var watcher = new object();
            var ledger = Ledger(new World(), watcher);
            // 5 points of provocation fall short of the limit of 6; one more point reaches it and
            // marks the offender guilty.
            Assert.False(ledger.Provoke(watcher, Offender, 5f));
            Assert.True(ledger.Provoke(watcher, Offender, 1f));
            Assert.True(ledger.IsKnownGuilty(watcher, Offender));

            var scene = new AnklagerWitnessPoint(0f, 0f, 0f);
            var other = AnklagerActor.Player(2);
            // The report at 1 and the tick at 2 give 6 points. The tick at 62, a minute later,
            // takes away 4.
            ledger.Report(other, Victim, false, 20, false, 100f, scene, 1d, out _);
            ledger.Tick(2d);
            ledger.Tick(62d);
            // 6 points less 4 a minute.
            Assert.Equal(2f, ledger.Score(watcher, other), 2);
        }

        // ---- judgement ------------------------------------------------------------------

        [Fact]
        public void Judgement_ReactionFollowsTheCrime()
        {
            // Only the first flag differs between these two murder cases: set, it gives
            // GraveWitness; clear, it gives None. Injuries give Protect when serious and
            // LightNotice otherwise.
            Assert.Equal(AnklagerReactionChoice.GraveWitness, AnklagerJudgementRules.ChooseReaction(
                AnklagerCrimeKind.Murder, true, false, false, false, false, false, AnklagerStage.Peaceful, true));
            Assert.Equal(AnklagerReactionChoice.None, AnklagerJudgementRules.ChooseReaction(
                AnklagerCrimeKind.Murder, false, false, false, false, false, true, AnklagerStage.Peaceful, true));
            Assert.Equal(AnklagerReactionChoice.Protect, AnklagerJudgementRules.ChooseReaction(
                AnklagerCrimeKind.SeriousInjury, true, false, false, false, false, true, AnklagerStage.Peaceful, true));
            Assert.Equal(AnklagerReactionChoice.LightNotice, AnklagerJudgementRules.ChooseReaction(
                AnklagerCrimeKind.Injury, true, false, false, false, false, true, AnklagerStage.Peaceful, true));
        }

        [Fact]
        public void Judgement_BlastHitsOnlyTheExposedGuiltyInRangeAndFallsOff()
        {
            // The first two cases differ only in the second flag. A set first flag with a last
            // value of 0 misses, and a distance of 40 is beyond the range of 30.48.
            Assert.True(AnklagerJudgementRules.IsHit(false, true, 10f, 30.48f, 1f));
            Assert.False(AnklagerJudgementRules.IsHit(false, false, 10f, 30.48f, 1f));
            Assert.False(AnklagerJudgementRules.IsHit(true, true, 10f, 30.48f, 0f));
            Assert.False(AnklagerJudgementRules.IsHit(true, true, 40f, 30.48f, 1f));
            // With everything else equal, 80 base damage falls off from a distance of 1 to 25 but
            // stays above 0.
            float near = AnklagerJudgementRules.Damage(80f, 2f, 1f, 30.48f, 1f);
            float far = AnklagerJudgementRules.Damage(80f, 2f, 25f, 30.48f, 1f);
            Assert.True(near > far && far > 0f);
            // Exposure(1) is one third.
            Assert.Equal(1f / 3f, AnklagerJudgementRules.Exposure(1), 4);
            Assert.True(AnklagerJudgementRules.MovementFactor(false, 1f, 1f) < 1f);
            // With the third value at 0.1, movement is left at 1.
            Assert.Equal(1f, AnklagerJudgementRules.MovementFactor(false, 1f, 0.1f));
        }

        // ---- favour ---------------------------------------------------------------------

        [Fact]
        public void Favor_PointsRaiseTheTierAndCrimesTakeThemAway()
        {
            var favor = new AnklagerFavorLedger
            {
                Settings = new AnklagerFavorSettings { Enabled = true, Threshold = 30f, Deed = 12f, PassivePerMinute = 2f, ProtectMultiplier = 1.75f },
            };
            // Adding exactly the threshold of 30 raises the tier to Liked and reports the rise.
            // Liked gives the 1.75 protect multiplier.
            Assert.True(favor.Add(Victim, 30f).Rose);
            Assert.Equal(AnklagerFavorTier.Liked, favor.Tier(Victim));
            Assert.Equal(1.75f, favor.ProtectMultiplier(Victim));
            favor.Add(Victim, 100f);
            Assert.Equal(AnklagerFavorTier.Cherished, favor.Tier(Victim));
            // 130 points have been added in all, yet Points reads 90, so points are held to a
            // ceiling.
            Assert.Equal(90f, favor.Points(Victim));
            // A murder wipes the points to 0, drops the tier to Neutral and the multiplier back to
            // 1.
            favor.Crime(Victim, AnklagerCrimeKind.Murder, 10d);
            Assert.Equal(AnklagerFavorTier.Neutral, favor.Tier(Victim));
            Assert.Equal(0f, favor.Points(Victim));
            Assert.Equal(1f, favor.ProtectMultiplier(Victim));
        }

        [Fact]
        public void Favor_HealsOnlyWhatIsMissing()
        {
            // The heal is the smaller of the amount and what is missing from 100: 50 gives 20, 95
            // gives 5, 100 gives 0.
            Assert.Equal(20, AnklagerFavorLedger.HealedAmount(50, 20));
            Assert.Equal(5, AnklagerFavorLedger.HealedAmount(95, 20));
            Assert.Equal(0, AnklagerFavorLedger.HealedAmount(100, 20));
        }

        // ---- watcher --------------------------------------------------------------------

        [Fact]
        public void Watcher_TargetsTheGuiltiestJudgedActorAndKeepsFocus()
        {
            var choice = new AnklagerWatcherTargetChoice();
            var candidates = new[]
            {
                new AnklagerWatcherCandidate { Actor = AnklagerActor.Player(0), Score = 3f, Stage = AnklagerStage.Peaceful, Judged = true },
                new AnklagerWatcherCandidate { Actor = Offender, Score = 20f, Stage = AnklagerStage.Suspicious, Judged = true },
                new AnklagerWatcherCandidate { Actor = AnklagerActor.Player(2), Score = 90f, Stage = AnklagerStage.Furious, Judged = false },
            };
            // Player 2 has the top score but is not judged, so it is passed over. The offender's
            // 20 beats player 0's 3.
            choice.Update(1f, candidates, candidates.Length);
            Assert.Equal(Offender, choice.Target);
            candidates[2].Judged = true;
            candidates[2].Score = 30f;
            // Now judged, player 2's 30 against the offender's 20 does not pull focus away. At 40
            // it does.
            choice.Update(10f, candidates, candidates.Length);
            Assert.Equal(Offender, choice.Target);
            candidates[2].Score = 40f;
            choice.Update(11f, candidates, candidates.Length);
            Assert.Equal(AnklagerActor.Player(2), choice.Target);
        }

        [Fact]
        public void Watcher_SeesInItsConeAndTeleportsAfterItsCooldown()
        {
            // Only the third value changes in the first four cases: 20 is seen, -20 is not, -5 is,
            // and 60 is past the range of 50.
            Assert.True(AnklagerWatcherSight.InView(0f, 0f, 20f, 0f, 1f, 50f));
            Assert.False(AnklagerWatcherSight.InView(0f, 0f, -20f, 0f, 1f, 50f));
            Assert.True(AnklagerWatcherSight.InView(0f, 0f, -5f, 0f, 1f, 50f));
            Assert.False(AnklagerWatcherSight.InView(0f, 0f, 60f, 0f, 1f, 50f));
            Assert.False(AnklagerWatcherSight.InView(20f, 0f, -3f, 0f, 1f, 50f));
            // The point at 20 and -3 is out of view unless wide is set.
            Assert.True(AnklagerWatcherSight.InView(20f, 0f, -3f, 0f, 1f, 50f, wide: true));
            // At FinalJudgement with 20, the cooldown is 9.
            Assert.Equal(9f, AnklagerWatcherTeleport.Cooldown(AnklagerStage.FinalJudgement, 20f));
            Assert.False(AnklagerWatcherTeleport.Ready(45f, 40f, 30f, 20f, false));
            // These two cases differ only in the last flag, which alone decides readiness.
            Assert.True(AnklagerWatcherTeleport.Ready(41f, 20f, 50f, 20f, true));
            Assert.False(AnklagerWatcherTeleport.Ready(41f, 20f, 50f, 20f, false));
        }
    }
}
