// The Locust's jobs through the plug-in as the example host loads it: one test a job.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using Dawn;
using GameNetcodeStuff;
using SydeRio;
using SydeRio.Broadcast;
using SydeRio.Emergence;
using SydeRio.ShipDoor;
using UnityEngine;
using UnityEngine.AI;
using Xunit;
using ZENRIRIXCompany.Facility.Interior.Placement;
using Object = UnityEngine.Object;

namespace ObnoTec.Tests.SydeRio
{
    /// <summary>
    /// Tests in the "Host" collection share one HostFixture, and xUnit runs them one after another.
    /// This matters because each test changes global plug-in settings and the shared world, then
    /// puts them back.
    /// </summary>
    [Collection("Host")]
    public class LocustJobTests
    {
        /// <summary>
        /// The shared host world, with its round manager, players, dungeon tiles and spawn context.
        /// Each test restores what it changes, either in a finally block or through
        /// LocustScene.Dispose.
        /// </summary>
        private readonly HostFixture _fixture;

        /// <summary>
        /// xUnit builds a new instance for each test and passes in the collection's single fixture,
        /// so no test state lives on this class.
        /// </summary>
        public LocustJobTests(HostFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void ThePluginLoadsPreparesThePrefabAndRegistersTheLocustWithDawn()
        {
            // The plug-in must be known to BepInEx's chainloader under its GUID before any of the
            // registrations below can exist.
            Assert.True(Chainloader.PluginInfos.ContainsKey("zenririx.lethalcompany.locust"));
            // Looks the Locust up in Dawn by its namespaced key, "zenririx_monsters" plus
            // "locust", and takes the registered info out.
            Assert.True(DawnLib.TryGetEnemy(NamespacedKey<DawnEnemyInfo>.From("zenririx_monsters", "locust"), out DawnEnemyInfo info));
            // Assert.Same needs the exact EnemyType object the plug-in keeps, not an equal copy.
            // Spawns through Dawn and through Plugin then share one type.
            Assert.Same(Plugin.LocustEnemyType, info.EnemyType);
            Assert.Equal("The Locust", Plugin.LocustEnemyType.enemyName);
            // The prefab must be listed among Dawn's network prefabs, or spawning it could not be
            // replicated.
            Assert.Contains(Plugin.LocustPrefab, DawnLib.NetworkPrefabs);
            LocustAI ai = Plugin.LocustPrefab.GetComponent<LocustAI>();
            Assert.NotNull(ai);
            Assert.Same(Plugin.LocustEnemyType, ai.enemyType);
            Assert.NotNull(ai.agent);
            // The state names must equal the LocustState enum names in the same order.
            // LocustScene.State casts currentBehaviourStateIndex straight to LocustState, so a
            // reordered list would mislabel every state.
            Assert.Equal(Enum.GetNames(typeof(LocustState)), ai.enemyBehaviourStates.Select(s => s.name).ToArray());
            // The child collision detector must point back at this same AI, so hits on the body
            // reach the Locust's script.
            Assert.Same(ai, Plugin.LocustPrefab.GetComponentInChildren<EnemyAICollisionDetect>().mainScript);
            Assert.NotNull(Plugin.LocustTvPrefab);
            // Checks that each speech clip loaded. An empty Speech list would still pass this
            // check.
            Assert.All(HuntAudio.Speech, clip => Assert.NotNull(clip));
        }

        [Fact]
        public void TheConfigFileHoldsEveryEntryUnderItsSection()
        {
            // Reads, as raw text, the config file on disk that the EmergeSeconds entry belongs to.
            string text = File.ReadAllText(Plugin.ModConfig.EmergeSeconds.ConfigFile.ConfigFilePath);
            foreach (string section in new[] { "[General]", "[Spawning]", "[Broadcast]", "[Hunt]", "[ShipDoor]" })
            {
                Assert.Contains(section, text);
            }
            // Counts setting lines: they start with a letter and contain " = ". Comment lines
            // start with '#' and headers with '[', so neither counts. For example,
            // "FacilityTvCount = 3" counts and "[Hunt]" does not. A trailing '\r' from Windows
            // line endings does not change the result.
            int entries = text.Split('\n').Count(line => line.Length > 0 && char.IsLetter(line[0]) && line.Contains(" = "));
            // The file must hold exactly 28 entries, so adding or removing a setting means
            // updating this number.
            Assert.Equal(28, entries);
            Assert.Contains("FacilityTvCount = 3", text);
            // The name must appear nowhere in the file, comments included.
            Assert.DoesNotContain("SwitchOffSeconds", text);
        }

        [Fact]
        public void TheSpawnWeightFollowsTheMoonTheInteriorAndTheSettings()
        {
            // With the plug-in's current settings and the host's moon and interior, the weight is
            // 4.
            Assert.Equal(4, Plugin.SpawnWeights.GetWeight(_fixture.Host.SpawnContext));
            float multiplier = Plugin.ModConfig.SpawnWeightMultiplier.Value;
            try
            {
                // Traced: 4 × 2.5 = 10, so the weight scales with the multiplier.
                Plugin.ModConfig.SpawnWeightMultiplier.Value = 2.5f;
                Assert.Equal(10, Plugin.SpawnWeights.GetWeight(_fixture.Host.SpawnContext));
                // Disabling the plug-in must drop the weight to 0, whatever the multiplier.
                Plugin.ModConfig.Enabled.Value = false;
                Assert.Equal(0, Plugin.SpawnWeights.GetWeight(_fixture.Host.SpawnContext));
            }
            finally
            {
                // Enabled is restored to true rather than to a saved value, so this test expects
                // the plug-in to start enabled.
                Plugin.ModConfig.Enabled.Value = true;
                Plugin.ModConfig.SpawnWeightMultiplier.Value = multiplier;
            }
        }

        [Fact]
        public void AVentPickOfTheLocustSpawnsItAtOnceAndLeavesTheVentClosed()
        {
            // Clears any Locust left in the world, so the later Single finds only the one this
            // pick spawns.
            LocustScene.RemoveAll(_fixture);
            RoundManager manager = _fixture.Manager;
            EnemyVent vent = _fixture.Host.Vent;
            // Every other enemy type on the level, collected so its spawning can be barred and
            // later allowed again.
            var others = manager.currentLevel.Enemies.Where(e => e.enemyType != Plugin.LocustEnemyType).ToList();
            float power = manager.currentEnemyPower;
            // A ForLog scene spawns nothing. It only captures the plug-in's log, and on Dispose it
            // removes every Locust and revives and returns the players.
            using (var scene = LocustSceneLog())
            {
                try
                {
                    // With other types barred, no enemy power used and no Locust counted yet, the
                    // pick below is expected to land on the Locust.
                    others.ForEach(e => e.enemyType.spawningDisabled = true);
                    manager.currentEnemyPower = 0f;
                    Plugin.LocustEnemyType.numberSpawned = 0;
                    vent.occupied = false;
                    // The vent assignment is non-public on RoundManager, so it is called through
                    // reflection with the vent and 10f as its two arguments.
                    MethodInfo assign = typeof(RoundManager).GetMethod("AssignRandomEnemyToVent", BindingFlags.Instance | BindingFlags.NonPublic);
                    assign.Invoke(manager, new object[] { vent, 10f });
                    // The vent stays unoccupied because the Locust spawns at once instead of
                    // waiting inside the vent.
                    Assert.False(vent.occupied);
                    // Single throws if zero or two spawned Locusts exist, which the earlier
                    // RemoveAll makes a meaningful check.
                    LocustAI locust = Object.FindObjectsByType<LocustAI>(FindObjectsSortMode.None).Single(l => l.IsSpawned);
                    // The Locust must stand within 0.1 m of the vent's floor node.
                    Assert.True(Vector3.Distance(vent.floorNode.position, locust.transform.position) < 0.1f);
                    Assert.True(scene.Logged("Locust pick intercepted at vent"));
                    // The pick prefers no tile for its TVs.
                    _fixture.Run(0.1f);
                    // The captured log is passed as the failure message, so a failed check shows
                    // what the Locust reported.
                    Assert.True(scene.Logged(": no preferred tile"), scene.LogText);
                }
                finally
                {
                    // Restored in finally so later tests in the shared host can spawn the other
                    // enemies again.
                    others.ForEach(e => e.enemyType.spawningDisabled = false);
                    manager.currentEnemyPower = power;
                }
            }
        }

        [Fact]
        public void TheLocustPlacesItsTvsInSeparateRoomsAwayFromTheEntranceAndPlayers()
        {
            using LocustScene scene = LocustScene.Fresh(_fixture);
            // Reads the Locust's private "_broadcast" network variable through reflection.
            BroadcastSnapshot broadcast = scene.Broadcast;
            // Three TVs, matching the FacilityTvCount = 3 that the config test expects.
            Assert.Equal(3, broadcast.TvCount);
            Assert.True(scene.Logged("Locust TVs placed"));
            // Each TV's position is raised one metre so it falls inside a tile's bounds rather
            // than on its floor, then matched to exactly one tile. Single throws if the point lies
            // in no tile or in two.
            var tiles = Enumerable.Range(0, 3).Select(i => _fixture.Host.Tiles.Single(t => t.Bounds.Contains(broadcast.GetSlot(i).Position + Vector3.up))).ToList();
            Assert.Equal(3, tiles.Distinct().Count());
            // None of the TVs lies in the host's first tile.
            Assert.DoesNotContain(_fixture.Host.Tiles[0], tiles);
            foreach (PlayerControllerB player in _fixture.Players)
            {
                // Every player must be at least 8 m from every TV.
                Assert.All(Enumerable.Range(0, 3), i => Assert.True(Vector3.Distance(player.transform.position, broadcast.GetSlot(i).Position) >= 8f));
            }
            // Each TV holds one placement reservation labelled "LocustTV". The despawn test checks
            // that these are freed.
            Assert.Equal(3, FixtureReservationRegistry.Reservations.Count(r => r.Label == "LocustTV"));
            // The Locust itself stands at slot 0's TV.
            Assert.True(Vector3.Distance(scene.Locust.transform.position, broadcast.GetSlot(0).Position) < 0.01f);
            // Only slot 0 starts on; slot 1 starts off, and slot 2 is not checked here.
            Assert.Equal(TvPhase.On, broadcast.GetSlot(0).CurrentPhase);
            Assert.Equal(TvPhase.Off, broadcast.GetSlot(1).CurrentPhase);
        }

        [Fact]
        public void TheBroadcastChargesFasterWhileAPlayerWatchesAnOnTv()
        {
            using LocustScene scene = LocustScene.Fresh(_fixture, emergeSeconds: 100f);
            float start = scene.Broadcast.Charge;
            scene.Run(4f);
            float unwatched = scene.Broadcast.Charge - start;
            // Four unwatched seconds with emergeSeconds 100 must add between 0.03 and 0.05. This
            // is consistent with 4 / 100 = 0.04.
            Assert.InRange(unwatched, 0.03f, 0.05f);
            TvSlotSnapshot on = scene.Broadcast.GetSlot(0);
            // A point on the screen, given in the TV's own frame (0.14 m across, 2.05 m up, 0.38 m
            // forward) and turned by the TV's yaw into world space.
            Vector3 screen = on.Position + Quaternion.Euler(0f, on.Yaw, 0f) * new Vector3(0.14f, 2.05f, 0.38f);
            // Stands the host 4 m along the TV's facing direction, turned toward the TV.
            LocustScene.Stand(scene.Host, on.Position + Quaternion.Euler(0f, on.Yaw, 0f) * new Vector3(0f, 0f, 4f), on.Position);
            // Aims the camera itself at the screen, because the player's body rotation from Stand
            // is flat.
            scene.Host.gameplayCamera.transform.LookAt(screen);
            float before = scene.Broadcast.Charge;
            scene.Run(4f);
            float watched = scene.Broadcast.Charge - before;
            // For example, an unwatched gain of 0.04 needs a watched gain above 0.1.
            Assert.True(watched > unwatched * 2.5f, $"watched {watched}, unwatched {unwatched}");
        }

        [Fact]
        public void APlayerSwitchesATvOffThroughItsInteractTrigger()
        {
            using LocustScene scene = LocustScene.Fresh(_fixture, emergeSeconds: 100f);
            // Lets the TVs settle for half a second before their trigger is read.
            scene.Run(0.5f);
            TvSlotSnapshot on = scene.Broadcast.GetSlot(0);
            // Finds the TV object by its name, "LocustTV (broadcast #1)" for index 0.
            InteractTrigger trigger = scene.TvTrigger(0);
            Assert.True(trigger.interactable);
            Assert.StartsWith("Switch off : [", trigger.hoverTip);
            // Out of reach the server refuses.
            LocustScene.Stand(scene.Host, on.Position + Quaternion.Euler(0f, on.Yaw, 0f) * new Vector3(0f, 0f, 9f), on.Position);
            // Interacting from 9 m away must be refused. After 1.1 s the TV is still on.
            trigger.Interact(scene.Host.transform);
            scene.Run(1.1f);
            Assert.Equal(TvPhase.On, scene.Broadcast.GetSlot(0).CurrentPhase);
            // At 2 m in front of the TV the same interaction is accepted.
            LocustScene.Stand(scene.Host, on.Position + Quaternion.Euler(0f, on.Yaw, 0f) * new Vector3(0f, 0f, 2f), on.Position);
            trigger.Interact(scene.Host.transform);
            scene.Run(0.1f);
            Assert.Equal(TvPhase.Off, scene.Broadcast.GetSlot(0).CurrentPhase);
            // Switching the on TV off turns the whole broadcast off, not just that slot.
            Assert.Equal((byte)BroadcastPhase.Off, scene.Broadcast.Phase);
            Assert.False(trigger.interactable);
            // The log names the player and the TV by its 1-based number.
            Assert.True(scene.Logged("by Host (TV #1)"));
        }

        [Fact]
        public void WithNobodySwitchingTheTvsOffTheLocustClimbsOutOfOneAndHunts()
        {
            using LocustScene scene = LocustScene.Fresh(_fixture, emergeSeconds: 10f);
            // With emergeSeconds 10, climbing must start within 15 s.
            Assert.True(scene.RunUntil(() => scene.Emergence.CurrentStage == EmergenceStage.Climbing, 15f), scene.LogText);
            BroadcastSnapshot broadcast = scene.Broadcast;
            Assert.Equal((byte)BroadcastPhase.Broken, broadcast.Phase);
            // The TV the Locust climbs from. Every other TV must be gone.
            int emerged = broadcast.EmergeTvIndex;
            Assert.Equal(TvPhase.Broken, broadcast.GetSlot(emerged).CurrentPhase);
            Assert.All(Enumerable.Range(0, broadcast.TvCount).Where(i => i != emerged), i => Assert.Equal(TvPhase.Gone, broadcast.GetSlot(i).CurrentPhase));
            // While climbing, the AI stays in Idle; hunting starts only after the clip.
            Assert.Equal(LocustState.Idle, scene.State);
            // Allows the emergence clip's full length plus half a second.
            scene.RunUntilHunting(EmergenceTimeline.ClipSeconds + 0.5f);
            Assert.Equal(EmergenceStage.Out, scene.Emergence.CurrentStage);
            Assert.True(scene.Logged("Locust emergence: hunt begins"));
            TvSlotSnapshot tv = broadcast.GetSlot(emerged);
            // The point 1.1 m in front of the emerged TV. The Locust must end within 0.6 m of it.
            Vector3 stand = tv.Position + Quaternion.Euler(0f, tv.Yaw, 0f) * new Vector3(0f, 0f, 1.1f);
            Assert.True(Vector3.Distance(stand, scene.Locust.transform.position) < 0.6f);
        }

        [Fact]
        public void TheBodyStaysHiddenAndIntangibleUntilItHasClimbedOut()
        {
            using LocustScene scene = LocustScene.Fresh(_fixture, emergeSeconds: 10f);
            Renderer[] renderers = scene.Locust.GetComponentsInChildren<Renderer>(true);
            Assert.NotEmpty(renderers);
            // GetComponentsInChildren(true) includes inactive renderers, so every one of them must
            // be forced off.
            Assert.All(renderers, r => Assert.True(r.forceRenderingOff));
            Assert.False(scene.Locust.GetComponent<CapsuleCollider>().enabled);
            // Fresh waited for TVs, so this Locust already has a place.
            Assert.True(scene.Locust.BroadcastUnplaced == false);
            scene.RunUntilHunting();
            Assert.All(renderers, r => Assert.False(r.forceRenderingOff));
            Assert.True(scene.Locust.GetComponent<CapsuleCollider>().enabled);
            Assert.True(scene.Broadcast.Manifested);
        }

        /// <summary>
        /// Shows that a Locust is counted as entrance activity only once it has a broadcast place.
        /// </summary>
        [Fact]
        public void AnUnplacedLocustShowsNoActivityAtTheEntranceDoor()
        {
            LocustScene.RemoveAll(_fixture);
            RoundManager manager = _fixture.Manager;
            // Saved so the manager's real enemy list can be put back in finally.
            var enemies = manager.SpawnedEnemies;
            EntranceTeleport door = _fixture.Host.MainEntranceOutside;
            // A ForLog scene, so the Locust spawned below is still removed on Dispose and
            // scene.Variable can reach it.
            using (LocustScene scene = LocustScene.ForLog(_fixture))
            {
                try
                {
                    // Its Update never runs, so it stays unplaced beside the entrance's inside door.
                    LocustAI locust = scene.Spawn(_fixture.Host.MainEntranceInside.entrancePoint.position);
                    // Disabling the component stops Unity from calling its Update, so the Locust
                    // never places its TVs.
                    locust.enabled = false;
                    Assert.True(locust.BroadcastUnplaced);
                    // The door's check then sees only this Locust.
                    manager.SpawnedEnemies = new System.Collections.Generic.List<EnemyAI> { locust };
                    // Cleared first so only a check made during the run can set it.
                    door.enemyNearLastCheck = false;
                    scene.Run(2.5f);
                    Assert.False(door.enemyNearLastCheck);
                    // Once it has a place it counts as activity like any enemy.
                    scene.Variable<BroadcastSnapshot>("_broadcast").Value = new BroadcastSnapshot { Phase = (byte)BroadcastPhase.On };
                    // Writing a broadcast phase of On straight into the network variable gives the
                    // Locust a place without running its Update.
                    Assert.False(locust.BroadcastUnplaced);
                    scene.Run(1.5f);
                    Assert.True(door.enemyNearLastCheck);
                }
                finally
                {
                    // Restores the manager's original enemy list.
                    manager.SpawnedEnemies = enemies;
                }
            }
        }

        /// <summary>
        /// emergeSeconds 1800 keeps the Locust from climbing out of a TV during the test.
        /// nobodyNearTvSeconds 2 starts the ship route after two seconds with no one near a TV.
        /// </summary>
        [Fact]
        public void IgnoredTvsLetTheLocustFlashTheShipMonitorsAndCrawlOutAtTheShip()
        {
            using LocustScene scene = LocustScene.Fresh(_fixture, emergeSeconds: 1800f, nobodyNearTvSeconds: 2f);
            Assert.True(scene.RunUntil(() => scene.ShipDoor.CurrentStage == ShipDoorStage.Flashing, 5f), scene.LogText);
            Assert.True(scene.Logged("Locust ship door: NobodyNearTv for"));
            Assert.True(scene.RunUntil(() => scene.ShipDoor.CurrentStage == ShipDoorStage.Sequence, 20f), scene.LogText);
            // Once the sequence starts, the broadcast is gone.
            Assert.Equal((byte)BroadcastPhase.Gone, scene.Broadcast.Phase);
            // The takeover sequence holds the monitor wall.
            scene.Run(0.1f);
            // While the sequence runs, it takes over the ship's monitors and holds the
            // "monitor.wall" arbiter.
            Assert.True(ZENRIRIXCore.Modules.ShipSystems.ShipSystemsServices.IsExternalMonitorTakeoverActive);
            Assert.NotNull(ZENRIRIXCore.Modules.Monitor.MonitorArbiter.GetActive("monitor.wall"));
            Assert.True(scene.RunUntil(() => scene.ShipDoor.CurrentStage == ShipDoorStage.Done, 15f), scene.LogText);
            // When the sequence is done, the monitor takeover is released.
            Assert.False(ZENRIRIXCore.Modules.ShipSystems.ShipSystemsServices.IsExternalMonitorTakeoverActive);
            Assert.True(scene.Logged("Locust ship door: crawl-out at"));
            Assert.True(scene.Locust.isOutside);
            Assert.True(LocustStates.IsHunt(scene.State));
            Assert.True(scene.Locust.transform.position.y > -80f);
        }

        [Fact]
        public void AHuntingLocustNoticesAPlayerInFrontAndChasesThem()
        {
            using LocustScene scene = LocustScene.Fresh(_fixture, emergeSeconds: 10f);
            scene.RunUntilHunting();
            // Hunting begins in Roam.
            Assert.Equal(LocustState.Roam, scene.State);
            // Sends the client to the ship, then stands the host 7 m along the Locust's flattened
            // forward direction, facing it.
            scene.HostInFront(7f);
            Assert.True(scene.RunUntil(() => scene.State == LocustState.Chase, 2f), scene.LogText);
            Assert.Same(scene.Host, scene.Locust.targetPlayer);
            // The log names the transition and the target's slot.
            Assert.True(scene.Logged("[Locust] state Roam -> Chase (target 0)"));
            // Compares the agent's speed with ChaseSpeed to three decimal places.
            Assert.Equal(Plugin.ModConfig.ChaseSpeed.Value, scene.Locust.agent.speed, 3);
            // Out of sight for longer than LoseTargetSeconds, the chase ends.
            LocustScene.SendToShip(scene.Host);
            // Sending the host to the ship breaks sight, so Roam must return within
            // LoseTargetSeconds plus 2 s.
            Assert.True(scene.RunUntil(() => scene.State == LocustState.Roam, Plugin.ModConfig.LoseTargetSeconds.Value + 2f), scene.LogText);
        }

        [Fact]
        public void AnAttackImpalesAndKillsThePlayerInReach()
        {
            using LocustScene scene = LocustScene.Fresh(_fixture, emergeSeconds: 10f);
            scene.RunUntilHunting();
            // At 1.8 m the host is within attack reach.
            scene.HostInFront(1.8f);
            Assert.True(scene.RunUntil(() => scene.Host.isPlayerDead, 4f), scene.LogText);
            Assert.Equal(CauseOfDeath.Stabbing, scene.Host.causeOfDeath);
            Assert.True(scene.Logged("impaled slot 0"));
            Assert.True(scene.Logged("[Locust] impale killed slot 0"));
            Assert.Equal(LocustState.Catch, scene.State);
            // Slot 0 is the host, the player who was impaled.
            Assert.Equal(0, scene.Hunt.ImpaledSlot);
        }

        [Fact]
        public void TheKilledPlayersBodyIsPinnedOnTheNeedleThenFlung()
        {
            using LocustScene scene = LocustScene.Fresh(_fixture, emergeSeconds: 10f);
            scene.RunUntilHunting();
            scene.HostInFront(1.8f);
            // Waits until the body exists and is attached, not just until the player dies.
            Assert.True(scene.RunUntil(() => scene.Host.isPlayerDead && scene.Host.deadBody != null && scene.Host.deadBody.attachedTo != null, 5f), scene.LogText);
            DeadBodyInfo body = scene.Host.deadBody;
            // The body hangs on an object whose name starts with "ImpaleSocket".
            Assert.StartsWith("ImpaleSocket", body.attachedTo.name);
            Assert.True(scene.RunUntil(() => scene.Logged("flung slot 0"), 4f), scene.LogText);
            // One more short run so the fling has detached the body.
            scene.Run(0.1f);
            Assert.Null(body.attachedTo);
            // At least one body part must be moving faster than 5 m/s.
            Assert.Contains(body.bodyParts, part => part != null && part.velocity.magnitude > 5f);
            Assert.True(scene.RunUntil(() => scene.Logged("[Locust] attack finished (kill)"), 3f), scene.LogText);
        }

        [Fact]
        public void EveryMachineAnimatesTheGaitAndVoicesTheHunt()
        {
            using LocustScene scene = LocustScene.Fresh(_fixture, emergeSeconds: 10f);
            scene.RunUntilHunting();
            Animator animator = scene.Locust.creatureAnimator;
            // Checks the state on animator layer 0.
            Assert.True(scene.RunUntil(() => animator.GetCurrentAnimatorStateInfo(0).IsName("Walk"), 3f), scene.LogText);
            Assert.Same(HuntAudio.IdleLoop, scene.Locust.creatureVoice.clip);
            Assert.True(scene.Locust.creatureVoice.isPlaying);
            scene.HostInFront(7f);
            Assert.True(scene.RunUntil(() => animator.GetCurrentAnimatorStateInfo(0).IsName("Run"), 3f), scene.LogText);
            // MoveSpeedCm carries the chase speed in centimetres as a ushort. For example, a
            // ChaseSpeed of 6.5 gives 650.
            Assert.True(scene.Hunt.MoveSpeedCm == (ushort)Mathf.RoundToInt(Plugin.ModConfig.ChaseSpeed.Value * 100f));
            // Facing the chasing Locust frightens the player past Roam's half cap.
            Assert.True(scene.RunUntil(() => StartOfRound.Instance.fearLevel > 0.5f, 2f), scene.LogText);
        }

        [Fact]
        public void OwnershipMovedToAClientGoesBackToTheServer()
        {
            using LocustScene scene = LocustScene.Fresh(_fixture);
            // Hands the Locust to client 2. One fixture step later, the server (client 0) must own
            // it again.
            scene.Locust.NetworkObject.ChangeOwnership(2);
            Assert.Equal(2ul, scene.Locust.OwnerClientId);
            _fixture.Step();
            Assert.Equal(0ul, scene.Locust.OwnerClientId);
        }

        [Fact]
        public void AStunHoldsTheLocustAndAbortsItsAttack()
        {
            using LocustScene scene = LocustScene.Fresh(_fixture, emergeSeconds: 10f);
            scene.RunUntilHunting();
            scene.HostInFront(1.8f);
            // The stun is applied only once an attack is running.
            Assert.True(scene.RunUntil(() => scene.Attack.Active, 2f), scene.LogText);
            scene.Locust.SetEnemyStunned(true, 2f);
            scene.Run(0.1f);
            Assert.False(scene.Attack.Active);
            Assert.False(scene.Host.isPlayerDead);
            Assert.True(scene.Logged("[Locust] attack aborted (stunned)"));
            Assert.True(scene.Locust.agent.isStopped);
            // Given the current state, the crouch and movement flags and true, HuntGait.Choose
            // must pick the Idle clip.
            Assert.Equal(HuntClip.Idle, HuntGait.Choose(scene.State, scene.Hunt.Crouched, scene.Hunt.Moving, true));
        }

        [Fact]
        public void RevivingThePlayersCancelsTheLocustsAttack()
        {
            using LocustScene scene = LocustScene.Fresh(_fixture, emergeSeconds: 10f);
            scene.RunUntilHunting();
            scene.HostInFront(1.8f);
            Assert.True(scene.RunUntil(() => scene.Attack.Active, 2f), scene.LogText);
            // The abort takes effect during the revive itself, before any time runs.
            _fixture.Round.ReviveDeadPlayers();
            Assert.False(scene.Attack.Active);
            Assert.True(scene.Logged("[Locust] attack aborted (round reset)"));
            scene.Run(0.1f);
            // One short run later, the Locust is back in Roam.
            Assert.Equal(LocustState.Roam, scene.State);
        }

        [Fact]
        public void DespawningTheLocustRemovesItsTvsAndFreesTheirPlaces()
        {
            using LocustScene scene = LocustScene.Fresh(_fixture);
            // A short run so the TV objects exist before the despawn.
            scene.Run(0.2f);
            Assert.NotNull(scene.Tv(0));
            TvSlotSnapshot slot = scene.Broadcast.GetSlot(0);
            // Despawn(true) also destroys the Locust's object. One step later its TVs and
            // reservations must be gone.
            scene.Locust.NetworkObject.Despawn(true);
            _fixture.Step();
            Assert.Null(scene.Tv(0));
            Assert.True(scene.Logged("Locust TV #1 removed"));
            Assert.Equal(0, FixtureReservationRegistry.Reservations.Count(r => r.Label == "LocustTV"));
            // The despawned Locust must no longer be found among the scene's LocustAI objects.
            Assert.DoesNotContain(scene.Locust, Object.FindObjectsByType<LocustAI>(FindObjectsSortMode.None));
        }

        [Fact]
        public void WithoutBloodFxTheBridgeStaysSilent()
        {
            // The blood effects plug-in is not loaded in this host, so every bridge call must
            // return false.
            Assert.False(Chainloader.PluginInfos.ContainsKey("com.zenririx.bloodfx"));
            Assert.False(LocustBloodFxBridge.PlayImpactSplatter(1, Vector3.zero, Vector3.up, Vector3.down, 1f));
            Assert.False(LocustBloodFxBridge.IsBodyGibbed(0));
            Assert.False(LocustBloodFxBridge.RequestCorpseImpactGib(0, "Creature.ThrowImpact", Vector3.zero, Vector3.up, Vector3.down));
        }

        /// <summary>
        /// Lets the vent test build its log-only scene inside a using block.
        /// </summary>
        private LocustScene LocustSceneLog() => LocustScene.ForLog(_fixture);
    }
}
