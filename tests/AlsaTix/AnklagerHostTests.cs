// The Anklager's jobs through the plug-in as the example host loads it, driven by the game's own calls.
using System.IO;
using System.Linq;
using AlsaTix;
using BepInEx.Bootstrap;
using Dawn;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace ObnoTec.Tests.AlsaTix
{
    /// <summary>
    /// xUnit never runs tests of one collection in parallel with each other, so every test here
    /// takes its turn on the single HostFixture and the host and plug-in it loaded.
    /// </summary>
    [Collection("Host")]
    public sealed class AnklagerHostTests : System.IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so each test gets its own
        /// AnklagerScene built on the shared fixture.
        /// </summary>
        private readonly AnklagerScene _scene;

        public AnklagerHostTests(HostFixture fixture)
        {
            _scene = new AnklagerScene(fixture);
        }

        /// <summary>
        /// xUnit calls this after every test and hands the end of the test to the scene's own
        /// Dispose.
        /// </summary>
        public void Dispose() => _scene.Dispose();

        /// <summary>
        /// Checks what loading the plug-in left behind: a prefab whose AI carries the plug-in's
        /// enemy type, a "Collision" child that points back at that same AI, an enemy type that
        /// cannot die, and an entry in the host's inside spawn list under the Dawn key.
        /// </summary>
        [Fact]
        public void Boot_PreparesThePrefabAndRegistersWithDawn()
        {
            Assert.True(Chainloader.PluginInfos.ContainsKey("zenririx.lethalcompany.anklager"));
            GameObject prefab = Plugin.AnklagerPrefab;
            var ai = prefab.GetComponent<AnklagerAI>();
            Assert.NotNull(ai);
            Assert.Same(Plugin.AnklagerEnemyType, ai.enemyType);
            Assert.Same(ai, prefab.transform.Find("Collision").GetComponent<EnemyAICollisionDetect>().mainScript);
            // The last argument compares to three decimal places, so the nav agent's height must
            // round to 2.000.
            Assert.Equal(2f, prefab.GetComponent<UnityEngine.AI.NavMeshAgent>().height, 3);
            Assert.False(Plugin.AnklagerEnemyType.canDie);
            Assert.Contains(_scene.Fixture.Host.InsideWeights, w => w.Key == "zenririx_monsters:anklager" && w.Type == Plugin.AnklagerEnemyType);
        }

        [Fact]
        public void Config_IsWrittenWithEveryEntryAndPresetsOverrideTheEntries()
        {
            string text = File.ReadAllText(Plugin.ModConfig.Preset.ConfigFile.ConfigFilePath);
            // Setting lines are those holding " = " and not starting with "#", which leaves out
            // comment lines. The written file must hold exactly 63 of them.
            Assert.Equal(63, text.Split('\n').Count(line => line.Contains(" = ") && !line.StartsWith("#")));
            Assert.Contains("[Guilt]", text);
            Assert.Contains("ThresholdJudgement = 140", text);
            Assert.Equal(140f, Plugin.ModConfig.ThresholdJudgement.Value);
            // Each Setting sits in a using block, so its change applies only inside that block.
            // Under Nightmare, Value reads 55 instead of the 140 written to the file, and
            // SupernaturalDetection is on.
            using (AnklagerScene.Setting(Plugin.ModConfig.Preset, AnklagerPreset.Nightmare))
            {
                Assert.Equal(55f, Plugin.ModConfig.ThresholdJudgement.Value);
                Assert.True(Plugin.ModConfig.SupernaturalDetection.Value);
            }
            // The using scopes nest with the preset set first. A value of 99 written to the entry
            // itself shows through Value only while the preset is Custom.
            using (AnklagerScene.Setting(Plugin.ModConfig.Preset, AnklagerPreset.Custom))
            using (AnklagerScene.Setting(Plugin.ModConfig.ThresholdJudgement.Entry, 99f))
            {
                Assert.Equal(99f, Plugin.ModConfig.ThresholdJudgement.Value);
            }
        }

        [Fact]
        public void SpawnWeights_FollowTheMoonTheInteriorAndTheConfig()
        {
            // The weight registered in the host's inside list is 1. The real figure comes from
            // GetWeight on a moon and interior context.
            Assert.Equal(1, _scene.Fixture.Host.InsideWeights.Single(w => w.Type == Plugin.AnklagerEnemyType).Weight);
            var titan = new DawnMoonInfo(MoonKeys.Titan, _scene.Fixture.Host.Moon, new[] { Tags.Paid });
            var mansion = new DawnDungeonInfo(DungeonKeys.MansionFlow, new[] { Tags.Gothic });
            // Titan tagged Paid with the mansion interior tagged Gothic gives 14.
            Assert.Equal(14, Plugin.SpawnWeights.GetWeight(new SpawnWeightContext(titan, mansion)));
            using (AnklagerScene.Setting(Plugin.ModConfig.MoonWeightOverrides, "Titan:40"))
            {
                // The moon override "Titan:40" raises the same context from 14 to 50.
                Assert.Equal(50, Plugin.SpawnWeights.GetWeight(new SpawnWeightContext(titan, mansion)));
            }
            using (AnklagerScene.Setting(Plugin.ModConfig.Enabled, false))
            {
                // With Enabled off, the weight is 0 whatever the moon and interior.
                Assert.Equal(0, Plugin.SpawnWeights.GetWeight(new SpawnWeightContext(titan, mansion)));
            }
        }

        [Fact]
        public void Shell_CannotBeKilledAndKeepsServerOwnership()
        {
            AnklagerAI anklager = _scene.Fresh().Anklager;
            Assert.Contains(anklager, AnklagerAI.Live);
            // Both a kill on the owner client and an explosion hit are sent. After half a second
            // the enemy is neither dead nor despawned.
            anklager.KillEnemyOnOwnerClient(false);
            anklager.HitFromExplosion(1f);
            _scene.Fixture.Run(0.5f);
            Assert.False(anklager.isEnemyDead);
            Assert.True(anklager.IsSpawned);
            // Ownership goes to client 2, and one step later it is back with the server.
            anklager.NetworkObject.ChangeOwnership(2);
            _scene.Fixture.Step();
            Assert.Equal(NetworkManager.ServerClientId, anklager.OwnerClientId);
        }

        [Fact]
        public void Brain_WritesItsDecisionIntoTheNetworkedSnapshot()
        {
            AnklagerScene scene = _scene.Fresh();
            Assert.Equal(AnklagerState.Observing, scene.State);
            // StrikeUntil has the offender hit the victim until the given stage is reached.
            // Describe supplies the failure message, as it does throughout.
            Assert.True(scene.StrikeUntil(AnklagerStage.Angry), scene.Describe());
            Assert.True(scene.RunUntil(() => scene.State == AnklagerState.Stalking, 10f), scene.Describe());
            // The snapshot must mirror the brain's own state, accuse the offender and carry the
            // Angry stage.
            AnklagerSnapshot snapshot = scene.Anklager.Snapshot;
            Assert.Equal(scene.Anklager.Brain.State, snapshot.State);
            Assert.Equal(scene.OffenderActor, snapshot.Accused);
            Assert.Equal(AnklagerStage.Angry, snapshot.Stage);
        }

        [Fact]
        public void Watching_SeesTheCrewAndTurnsItsEyeOnTheGuilty()
        {
            AnklagerScene scene = _scene.Fresh();
            AnklagerAI anklager = scene.Anklager;
            // Both checks run on the fresh scene before any time passes, so the starting layout
            // already has the crew near and the victim in view.
            Assert.True(AnklagerSeams.Watcher.SomeoneNearby(anklager));
            Assert.True(AnklagerSeams.Watcher.CanSee(anklager, scene.VictimActor), scene.Describe());
            // Within 10 s its gaze settles on a player. Once the offender is Suspicious, the
            // watcher's target must switch to the offender within 2 s.
            Assert.True(scene.RunUntil(() => anklager.Snapshot.LookAt.IsPlayer, 10f), scene.Describe());
            scene.StrikeUntil(AnklagerStage.Suspicious);
            Assert.True(scene.RunUntil(() => AnklagerSeams.Watcher.Target(anklager) == scene.OffenderActor, 2f), scene.Describe());
        }

        [Fact]
        public void Dormant_WhenNoOneIsNearItRestsOrWanders()
        {
            AnklagerScene scene = _scene.Fresh();
            // With ObserveCreatures off, no creature counts as someone nearby.
            using (AnklagerScene.Setting(Plugin.ModConfig.ObserveCreatures, false))
            {
                foreach (PlayerControllerB player in scene.Fixture.Players)
                {
                    // Every player is moved 120 units along z and marked as outside the factory.
                    AnklagerScene.Stand(player, new Vector3(0f, 0f, 120f));
                    player.isInsideFactory = false;
                }
                Assert.True(scene.RunUntil(() => scene.State == AnklagerState.Dormant, 10f), scene.Describe());
                Vector3 start = scene.Anklager.transform.position;
                // Within 60 s it moves more than 1 unit from where it went dormant, and the state
                // is still Dormant afterwards, so that movement happens while dormant.
                Assert.True(scene.RunUntil(() => Vector3.Distance(start, scene.Anklager.transform.position) > 1f, 60f), scene.Describe());
                Assert.Equal(AnklagerState.Dormant, scene.State);
            }
        }

        [Fact]
        public void Observing_BacksAwayFromSomeoneTooClose()
        {
            AnklagerScene scene = _scene.Fresh();
            // Both players are put 3 units back in z, 1 unit to either side. The test passes once
            // the victim is more than 7.5 units away, while it is still Observing.
            AnklagerScene.Stand(scene.Offender, scene.Anklager.transform.position + new Vector3(-1f, 0f, -3f));
            AnklagerScene.Stand(scene.Victim, scene.Anklager.transform.position + new Vector3(1f, 0f, -3f));
            Assert.True(scene.RunUntil(() => Vector3.Distance(scene.Victim.transform.position, scene.Anklager.transform.position) > 7.5f, 15f), scene.Describe());
            Assert.Equal(AnklagerState.Observing, scene.State);
        }

        [Fact]
        public void Suspicious_GoesToLookAtACrimeItOnlyHeard()
        {
            AnklagerScene scene = _scene.Fresh();
            AnklagerAI anklager = scene.Anklager;
            // The hallway, behind the hall's wall: out of its sight but within hearing.
            var hall = new Vector3(8f, AnklagerScene.Hall.y, 30f);
            // Warped into the hallway and turned to face +x, away from where the players are
            // placed.
            anklager.agent.Warp(hall);
            anklager.transform.rotation = Quaternion.LookRotation(Vector3.right);
            AnklagerScene.Stand(scene.Victim, new Vector3(2f, hall.y, 12f));
            AnklagerScene.Stand(scene.Offender, new Vector3(-2f, hall.y, 14f));
            scene.Fixture.Step();
            // The offender must be out of sight before the strike, so the crime can only be heard.
            Assert.False(AnklagerSeams.Watcher.CanSee(anklager, scene.OffenderActor));
            scene.Strike(40);
            Assert.True(scene.RunUntil(() => scene.State == AnklagerState.Suspicious, 3f), scene.Describe());
            // Only a seen crime adds to this watcher's score, so a heard one leaves it at 0. The
            // rule test with Seeing off shows the same thing.
            Assert.Equal(0f, scene.OffenderScore);
            // It counts as going to look once it is more than 3 units from the hallway point.
            Assert.True(scene.RunUntil(() => Vector3.Distance(anklager.transform.position, hall) > 3f, 15f), scene.Describe());
        }

        [Fact]
        public void Stalking_FollowsTheAngryOffender()
        {
            AnklagerScene scene = _scene.Fresh();
            Assert.True(scene.StrikeUntil(AnklagerStage.Angry), scene.Describe());
            Assert.True(scene.RunUntil(() => scene.State == AnklagerState.Stalking, 10f), scene.Describe());
            AnklagerScene.Stand(scene.Offender, new Vector3(8f, AnklagerScene.Hall.y, 28f));
            AnklagerScene.Stand(scene.Victim, new Vector3(-8f, AnklagerScene.Hall.y, 44f));
            // The gap to the offender must shrink by more than 2 units within 20 s, while the
            // state stays Stalking.
            float before = Vector3.Distance(scene.Anklager.transform.position, scene.Offender.transform.position);
            Assert.True(scene.RunUntil(() => Vector3.Distance(scene.Anklager.transform.position, scene.Offender.transform.position) < before - 2f, 20f), scene.Describe());
            Assert.Equal(AnklagerState.Stalking, scene.State);
        }

        [Fact]
        public void Enraged_AFuriousOffenderInReachIsBlastedAtOnce()
        {
            AnklagerScene scene = _scene.Fresh();
            Assert.True(scene.StrikeUntil(AnklagerStage.Furious), scene.Describe());
            Assert.True(scene.RunUntil(() => scene.State == AnklagerState.Attacking, 10f), scene.Describe());
            // Once it is attacking, the judgement seam must soon record the offender as struck.
            Assert.True(scene.RunUntil(() => AnklagerSeams.Judgement.StruckRecently(scene.OffenderActor), 10f), scene.Describe());
        }

        [Fact]
        public void Teleport_ItAppearsNearAnOffenderWhoFled()
        {
            AnklagerScene scene = _scene.Fresh();
            Assert.True(scene.StrikeUntil(AnklagerStage.Furious), scene.Describe());
            AnklagerScene.Stand(scene.Offender, new Vector3(22f, AnklagerScene.Hall.y, 64f));
            AnklagerScene.Stand(scene.Victim, new Vector3(-3f, AnklagerScene.Hall.y, 8f));
            Vector3 from = scene.Anklager.transform.position;
            bool jumped = false;
            // The result of RunUntil is ignored, and the Assert below checks the flag. A jump is
            // recorded only when a single step moves it more than 8 units while IsTeleporting is
            // true. The |= keeps the flag set once found.
            scene.RunUntil(() =>
            {
                jumped |= Vector3.Distance(from, scene.Anklager.transform.position) > 8f
                    && AnklagerSeams.Watcher.IsTeleporting(scene.Anklager);
                // Resetting from each step makes the distance measure one step's move, not the
                // total travelled.
                from = scene.Anklager.transform.position;
                return jumped;
            }, 40f);
            Assert.True(jumped);
        }

        [Fact]
        public void Movement_NeverGoesIntoTheShip()
        {
            AnklagerAI anklager = _scene.Fresh().Anklager;
            Bounds ship = _scene.Fixture.Round.shipBounds.bounds;
            Vector3 goal = AnklagerSeams.Watcher.OutsideShip(anklager, ship.center);
            // The goal is tested at the ship's centre height, so only its x and z matter.
            Assert.False(ship.Contains(new Vector3(goal.x, ship.center.y, goal.z)));
            Vector3 open = new Vector3(40f, 0f, 40f);
            // A point at 40, 0, 40 comes back unchanged.
            Assert.Equal(open, AnklagerSeams.Watcher.OutsideShip(anklager, open));
        }

        [Fact]
        public void WitnessCapture_NamesTheHandBehindTheBlow()
        {
            AnklagerScene scene = _scene.Fresh();
            // The victim takes 15 gravity damage. This is charged to no one: the victim stays
            // Peaceful and the offender's score stays 0.
            scene.Victim.DamagePlayer(15, true, true, CauseOfDeath.Gravity, 0, true, Vector3.zero);
            scene.Fixture.Run(1f);
            Assert.Equal(AnklagerStage.Peaceful, AnklagerSeams.Ledger.GlobalStage(scene.VictimActor));
            Assert.Equal(0f, scene.OffenderScore);
            scene.Strike(15);
            scene.Fixture.Run(1f);
            // A 15-point strike by the offender adds 6 points, to 0 decimal places, and lifts the
            // offender to Suspicious.
            Assert.Equal(6f, scene.OffenderScore, 0);
            Assert.Equal(AnklagerStage.Suspicious, AnklagerSeams.Ledger.GlobalStage(scene.OffenderActor));
        }

        [Fact]
        public void Ledger_AMurderMakesTheKillerAngryAndForgivesTheDead()
        {
            AnklagerScene scene = _scene.Fresh();
            // A 20-damage strike, then a 100-damage strike one second later, which kills the
            // victim.
            scene.Strike(20);
            scene.Fixture.Run(1f);
            scene.Strike(100);
            scene.Fixture.Run(0.5f);
            Assert.True(scene.Victim.isPlayerDead, scene.Describe());
            Assert.Equal(AnklagerStage.Angry, AnklagerSeams.Ledger.GlobalStage(scene.OffenderActor));
            Assert.True(AnklagerSeams.Ledger.IsKnownGuilty(scene.Anklager, scene.OffenderActor), scene.Describe());
            float score = scene.OffenderScore;
            // After 30 s the score must be lower than just after the murder, so guilt decays over
            // time.
            scene.Fixture.Run(30f);
            Assert.True(scene.OffenderScore < score, scene.Describe());
        }
    }
}
