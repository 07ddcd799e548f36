// The Anklager's reactions, judgement, presentation and favour through the plug-in as the example host loads it.
using System.Collections.Generic;
using System.Linq;
using AlsaTix;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ObnoTec.Tests.AlsaTix
{
    /// <summary>
    /// Same "Host" collection as the other host tests, so these never run alongside them on the
    /// shared fixture.
    /// </summary>
    [Collection("Host")]
    public sealed class AnklagerJudgementHostTests : System.IDisposable
    {
        private readonly AnklagerScene _scene;

        public AnklagerJudgementHostTests(HostFixture fixture)
        {
            _scene = new AnklagerScene(fixture);
        }

        public void Dispose() => _scene.Dispose();

        /// <summary>
        /// The host's HUD: tests read its ChatMessages, shakeCount and playerScreenTexture.
        /// </summary>
        private HUDManager Hud => _scene.Fixture.Host.Hud;

        [Fact]
        public void Reaction_AnInjuryIsAnsweredByProtectingAndAMurderByWitnessing()
        {
            AnklagerScene scene = _scene.Fresh();
            // A 20-damage strike leads to Protecting, with the offender accused.
            scene.Strike(20);
            Assert.True(scene.RunUntil(() => scene.State == AnklagerState.Protecting, 3f), scene.Describe());
            Assert.Equal(scene.OffenderActor, scene.Anklager.Snapshot.Accused);
            // A second Fresh on the same scene object sets up again for the murder half. A
            // 100-damage strike leads to Witnessing and then a Stare eye mode.
            scene.Fresh();
            scene.Strike(100);
            Assert.True(scene.RunUntil(() => scene.State == AnklagerState.Witnessing, 3f), scene.Describe());
            Assert.True(scene.RunUntil(() => scene.Anklager.Snapshot.EyeMode == AnklagerEyeMode.Stare, 3f), scene.Describe());
        }

        [Fact]
        public void Judgement_TheJudgedIsChargedAndBurnedDown()
        {
            AnklagerScene scene = _scene.Fresh();
            PlayerControllerB striker = scene.Fixture.LocalPlayer;
            // Six hits from the local player. The provocation test below shows the sixth hit is
            // the one that marks the striker guilty.
            for (int hit = 0; hit < 6; hit++)
            {
                scene.HitAnklager(striker);
            }
            // States are gathered on every step because Judging and Attacking may each pass
            // between checks. Both must be seen before the striker dies by burning.
            var seen = new HashSet<AnklagerState>();
            Assert.True(scene.RunUntil(() =>
            {
                seen.Add(scene.State);
                return striker.isPlayerDead;
            }, 40f));
            Assert.Contains(AnklagerState.Judging, seen);
            Assert.Contains(AnklagerState.Attacking, seen);
            Assert.Equal(CauseOfDeath.Burning, striker.causeOfDeath);
            Assert.True(scene.RunUntil(() => scene.State == AnklagerState.Recovering, 3f), scene.Describe());
        }

        [Fact]
        public void Provocation_StrikingItSixTimesCallsJudgementDownOnTheStriker()
        {
            AnklagerScene scene = _scene.Fresh();
            PlayerControllerB striker = scene.Fixture.LocalPlayer;
            var actor = AnklagerActor.Player(0);
            // Five hits and a step are not enough. The sixth hit marks player 0 guilty at once,
            // with no step needed, and Judging follows within 1 s.
            for (int hit = 0; hit < 5; hit++)
            {
                scene.HitAnklager(striker);
            }
            scene.Fixture.Step();
            Assert.False(AnklagerSeams.Ledger.IsKnownGuilty(scene.Anklager, actor));
            scene.HitAnklager(striker);
            Assert.True(AnklagerSeams.Ledger.IsKnownGuilty(scene.Anklager, actor), scene.Describe());
            Assert.True(scene.RunUntil(() => scene.State == AnklagerState.Judging, 1f), scene.Describe());
            Assert.Equal(actor, scene.Anklager.Snapshot.Accused);
            // Judgement is called down on the striker while the Anklager itself stays alive.
            Assert.False(scene.Anklager.isEnemyDead);
        }

        [Fact]
        public void Rebuke_TheOffenderCloseByIsWarnedAndHeld()
        {
            AnklagerScene scene = _scene.Fresh();
            using (scene.LocalOffender())
            {
                // Inside LocalOffender's scope the scene is set up again. As in the hold and burst
                // tests, 8 s pass before a rebuke is expected.
                scene.Fresh();
                scene.Fixture.Run(8f);
                Assert.True(scene.StrikeUntil(AnklagerStage.Angry), scene.Describe());
                AnklagerScene.Stand(scene.Victim, AnklagerScene.Hall + new Vector3(-8f, 0f, 10f));
                // The victim is moved away, and the Angry offender must end up frozen with move
                // input disabled.
                Assert.True(scene.RunUntil(() => AnklagerJudgementPlayerHold.IsFrozen(scene.Offender), 20f), scene.Describe());
                Assert.True(scene.Offender.disableMoveInput, scene.Describe());
            }
        }

        [Fact]
        public void Hold_FreezesThenSlowsThenGivesTheSpeedBack()
        {
            AnklagerScene scene = _scene.Fresh();
            PlayerControllerB player = scene.Fixture.LocalPlayer;
            // Speed is stored first, so the hold can be checked against it.
            float speed = player.movementSpeed;
            scene.Fixture.Run(8f);
            // The rebuke is called directly on player 0, the local player, without any crime.
            Assert.True(AnklagerSeams.Judgement.TryRebuke(scene.Anklager, AnklagerActor.Player(0)), scene.Describe());
            Assert.True(AnklagerJudgementPlayerHold.IsFrozen(player));
            // After 1 s the freeze is over and input is back, but speed is still lower. It must
            // return to exactly the stored value within 6 s, since the comparison is exact float
            // equality.
            scene.Fixture.Run(1f);
            Assert.False(AnklagerJudgementPlayerHold.IsFrozen(player));
            Assert.False(player.disableMoveInput);
            Assert.True(player.movementSpeed < speed);
            Assert.True(scene.RunUntil(() => player.movementSpeed == speed, 6f), scene.Describe());
        }

        [Fact]
        public void GuiltPresentation_TheOffendersOwnScreenDarkens()
        {
            AnklagerScene scene = _scene.Fresh();
            using (scene.LocalOffender())
            {
                scene.Fresh();
                Assert.True(scene.StrikeUntil(AnklagerStage.Angry), scene.Describe());
                // The local intensity must pass 0.2 within 5 s, and a Volume named
                // AnklagerGuiltVolume must have a weight above 0.
                Assert.True(scene.RunUntil(() => AnklagerEffectsRunner.LocalIntensity > 0.2f, 5f), scene.Describe());
                Assert.Contains(Object.FindObjectsByType<UnityEngine.Rendering.Volume>(FindObjectsSortMode.None),
                    v => v.name == "AnklagerGuiltVolume" && v.weight > 0f);
            }
        }

        [Fact]
        public void Chat_ItAnnouncesItselfAndItsWrath()
        {
            AnklagerScene scene = _scene.Fresh();
            // The fresh spawn alone posts the awakening line.
            Assert.Contains(Hud.ChatMessages, line => line.StartsWith("The Anklager awakens and watches"));
            Assert.True(scene.StrikeUntil(AnklagerStage.Furious), scene.Describe());
            // Reaching Furious posts the wrath line naming the offender as the fixture labels it.
            Assert.Contains("The Anklager turns its wrath on Player #1.", Hud.ChatMessages);
        }

        [Fact]
        public void WarpImage_DistortsTheGuiltyPlayersView()
        {
            AnklagerScene scene = _scene.Fresh();
            using (scene.LocalOffender())
            {
                scene.Fresh();
                Assert.True(scene.StrikeUntil(AnklagerStage.Furious), scene.Describe());
                // An active AnklagerWarpImage must be drawing the HUD's player screen texture
                // within 5 s.
                Assert.True(scene.RunUntil(() => Object.FindObjectsByType<AnklagerWarpImage>(FindObjectsSortMode.None)
                    .Any(w => w.isActiveAndEnabled && w.texture == Hud.playerScreenTexture.texture), 5f));
            }
        }

        [Fact]
        public void CreatureView_TheBodyPlaysTheSnapshotsClip()
        {
            AnklagerScene scene = _scene.Fresh();
            Animator animator = scene.Anklager.GetComponentInChildren<Animator>(true);
            scene.Strike(100);
            Assert.True(scene.RunUntil(() => scene.Anklager.Snapshot.Clip == AnklagerClip.Stare, 3f), scene.Describe());
            // One extra step after the snapshot switches to Stare lets the animator enter the
            // "stare" state before it is read.
            scene.Fixture.Step();
            Assert.True(animator.GetCurrentAnimatorStateInfo(0).IsName("stare"));
            Assert.True(scene.Anklager.transform.Find("VisualRoot/Body").GetComponent<Renderer>().enabled, scene.Describe());
        }

        [Fact]
        public void Bursts_ARebukeLightsUpAroundItsHead()
        {
            AnklagerScene scene = _scene.Fresh();
            scene.Fixture.Run(8f);
            Assert.True(AnklagerSeams.Judgement.TryRebuke(scene.Anklager, AnklagerActor.Player(0)), scene.Describe());
            // One step after the rebuke, a light named AnklagerBurstLight must be enabled.
            scene.Fixture.Step();
            Assert.Contains(Object.FindObjectsByType<Light>(FindObjectsSortMode.None),
                light => light.name == "AnklagerBurstLight" && light.enabled);
        }

        [Fact]
        public void Flash_ABlastNearbyWhitesOutAWitnessesScreenAndShakesIt()
        {
            AnklagerScene scene = _scene.Fresh();
            // The shake count is stored first, so any shake caused by the blast shows up as an
            // increase.
            int shakes = Hud.shakeCount;
            Assert.True(scene.StrikeUntil(AnklagerStage.Furious), scene.Describe());
            // A "White" image with alpha above 0.05 marks the flash. The victim, a witness, must
            // survive it.
            Assert.True(scene.RunUntil(() => Object.FindObjectsByType<UnityEngine.UI.Image>(FindObjectsSortMode.None)
                .Any(image => image.name == "White" && image.enabled && image.color.a > 0.05f), 10f), scene.Describe());
            Assert.False(scene.Victim.isPlayerDead);
            Assert.True(Hud.shakeCount > shakes);
        }

        [Fact]
        public void Audio_DronesFollowItsMoodAndOneShotsPlay()
        {
            AnklagerScene scene = _scene.Fresh();
            // The drones live under an AnklagerAudio child of the creature voice's transform.
            Transform audio = scene.Anklager.creatureVoice.transform.Find("AnklagerAudio");
            Assert.NotNull(audio);
            AudioSource calm = audio.Find("drone_calm").GetComponent<AudioSource>();
            Assert.True(calm.isPlaying && calm.loop);
            Assert.True(scene.StrikeUntil(AnklagerStage.Furious), scene.Describe());
            AudioSource furious = audio.Find("drone_furious").GetComponent<AudioSource>();
            // Once the offender is Furious, the furious drone must grow louder than the calm one
            // within 5 s.
            Assert.True(scene.RunUntil(() => furious.volume > calm.volume, 5f), scene.Describe());
        }

        [Fact]
        public void Favor_AGuiltlessPlayerInItsSightIsLiked()
        {
            AnklagerScene scene = _scene.Fresh();
            // The Custom preset makes the entry's threshold of 10 count. A passive rate of 60 a
            // minute is one point a second, so Liked fits well inside 25 s.
            using (AnklagerScene.Setting(Plugin.ModConfig.Preset, AnklagerPreset.Custom))
            using (AnklagerScene.Setting(Plugin.ModConfig.FavorThreshold.Entry, 10f))
            using (AnklagerScene.Setting(Plugin.ModConfig.FavorPassivePerMinute, 60f))
            {
                Assert.Equal(AnklagerFavorTier.Neutral, AnklagerSeams.Favor.Tier(scene.VictimActor));
                Assert.True(scene.RunUntil(() => AnklagerSeams.Favor.Tier(scene.VictimActor) == AnklagerFavorTier.Liked, 25f), scene.Describe());
                Assert.Contains("The Anklager likes Host. It will watch over them.", Hud.ChatMessages);
                // A 10-point strike leaves the offender at Neutral while the victim is liked.
                scene.Strike(10);
                scene.Fixture.Run(1f);
                Assert.Equal(AnklagerFavorTier.Neutral, AnklagerSeams.Favor.Tier(scene.OffenderActor));
            }
        }

        [Fact]
        public void Heal_ALikedPlayerIsMendedAndBlessed()
        {
            AnklagerScene scene = _scene.Fresh();
            using (AnklagerScene.Setting(Plugin.ModConfig.Preset, AnklagerPreset.Custom))
            using (AnklagerScene.Setting(Plugin.ModConfig.FavorThreshold.Entry, 10f))
            using (AnklagerScene.Setting(Plugin.ModConfig.FavorPassivePerMinute, 60f))
            {
                // Once the victim is liked, 50 damage is dealt. If the victim starts at 100, one
                // heal of HealedAmount(50, 20) = 20 brings them to 70.
                Assert.True(scene.RunUntil(() => AnklagerSeams.Favor.Tier(scene.VictimActor) != AnklagerFavorTier.Neutral, 25f), scene.Describe());
                scene.Victim.DamagePlayer(50, true, true, CauseOfDeath.Gravity, 0, true, Vector3.zero);
                Assert.True(scene.RunUntil(() => scene.Victim.health == 70, 60f), scene.Describe());
                Assert.Contains("The Anklager mends the wounds of Host.", Hud.ChatMessages);
                Assert.NotNull(scene.Anklager.transform.Find("FavorBless"));
            }
        }

        [Fact]
        public void RoundReset_ANewRoundClearsGuiltAndHolds()
        {
            AnklagerScene scene = _scene.Fresh();
            Assert.True(scene.StrikeUntil(AnklagerStage.Angry), scene.Describe());
            scene.Fixture.Run(8f);
            Assert.True(AnklagerSeams.Judgement.TryRebuke(scene.Anklager, AnklagerActor.Player(0)), scene.Describe());
            // Reviving and returning the players starts a new round. Stage, score and the freeze
            // from the rebuke must all be cleared.
            scene.Fixture.ReviveAndReturnPlayers();
            Assert.Equal(AnklagerStage.Peaceful, AnklagerSeams.Ledger.GlobalStage(scene.OffenderActor));
            Assert.Equal(0f, scene.OffenderScore);
            Assert.False(AnklagerJudgementPlayerHold.IsFrozen(scene.Fixture.LocalPlayer));
        }
    }
}
