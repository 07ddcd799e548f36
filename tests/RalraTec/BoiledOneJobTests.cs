/*
 * Runs the Boiled One plug-in end to end in the shared host world. The first checks cover what
 * exists once loading is done: the chainloader entry, the EnemyType and its inside weight, the
 * Harmony prefix on the door, the saved config file and the prepared prefab. The later tests each
 * build a BoiledOneScene, move simulated time forward with Step, Run or RunUntil, and then assert
 * on phase, placement, door hold, victim hold, audio and screen effects. Every test shares one
 * world and one plug-in instance, so each config change is undone in a finally block or by the
 * scene's Dispose.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using ObnoTec.Shared;
using RalraTec;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using Object = UnityEngine.Object;

namespace ObnoTec.Tests.RalraTec
{
    /// <summary>
    /// One test a job of the Boiled One, through the plug-in as the example host loaded
    /// it. The haunt tests use a fresh Boiled One with a 10 s stage interval: pick 2 s after spawn, omen at +10 s,
    /// sighting at +20 s, nightmare at +30 s (the victim stands in the hallway, a room with a lockable door),
    /// execution at +39 s and the kill attempt 0.65 s later (about +39.65 s).
    /// </summary>
    [Collection("Host")]
    public class BoiledOneJobTests
    {
        /// <summary>
        /// Fixture for the Host collection, given to the constructor by xUnit. It holds the running
        /// world, its players and the time-stepping helpers that every test drives.
        /// </summary>
        private readonly HostFixture _host;

        public BoiledOneJobTests(HostFixture host)
        {
            _host = host;
        }

        [Fact]
        public void LoadsRegistersWithDawnAndPatchesTheDoors()
        {
            // Checks that the plug-in is in the chainloader's set of loaded plug-ins before any of
            // its static members are read.
            Assert.True(Chainloader.PluginInfos.ContainsKey("zenririx.lethalcompany.boiledone"));
            EnemyType type = Plugin.BoiledOneEnemyType;
            Assert.Equal("The Boiled One", type.enemyName);
            Assert.Same(Plugin.BoiledOnePrefab, type.enemyPrefab);
            Assert.False(type.canDie);
            // The spawn registration must appear in the host's inside-weight list under the
            // namespaced key, and it must point at the same EnemyType instance that the plug-in
            // exposes.
            Assert.Contains(_host.Host.InsideWeights, w => w.Key == "zenririx_monsters:boiled_one" && w.Type == type);
            // Reads Harmony's patch record for DoorLock.TryDoorHaunt. A prefix owned by the
            // plug-in's Harmony id shows that the door patch was applied at load.
            Patches patches = Harmony.GetPatchInfo(AccessTools.Method(typeof(DoorLock), "TryDoorHaunt"));
            Assert.Contains(patches.Prefixes, p => p.owner == "zenririx.lethalcompany.boiledone");
        }

        [Fact]
        public void WritesItsConfigFileWithItsSections()
        {
            // The file lives in BepInEx's config folder and is named after the plug-in id. It must
            // already be on disk once the host has finished loading.
            string text = File.ReadAllText(Path.Combine(Paths.ConfigPath, "zenririx.lethalcompany.boiledone.cfg"));
            foreach (string section in new[] { "General", "Spawning", "Combat", "Abilities", "Presentation" })
            {
                Assert.Contains("[" + section + "]", text);
            }
            Assert.Contains("StageIntervalSeconds = ", text);
            Assert.Contains("HornAndDimEnabled = ", text);
            // These negative checks fail if an ExhaustionEnabled key or a Movement section is ever
            // written to the file.
            Assert.DoesNotContain("ExhaustionEnabled", text);
            Assert.DoesNotContain("[Movement]", text);
        }

        [Fact]
        public void WeighsItsSpawnByMoonOverrideAndEnabledFlag()
        {
            // The local function queries the host again on every call, so each assertion sees the
            // weight computed from the config values as they stand at that moment.
            int Weight() => _host.Host.QueryInsideWeights().Single(w => w.Key == "zenririx_monsters:boiled_one").Weight;
            try
            {
                // With no override and the plug-in enabled, the weight is 1.
                Assert.Equal(1, Weight());
                // The override uses the form Moon:weight. The host's moon matches
                // "Experimentation", so the weight becomes 8.
                Plugin.ModConfig.MoonWeightOverrides.Value = "Experimentation:8";
                Assert.Equal(8, Weight());
                // Disabling the plug-in takes precedence over the moon override: the weight drops
                // to 0 while the override is still set.
                Plugin.ModConfig.Enabled.Value = false;
                Assert.Equal(0, Weight());
            }
            finally
            {
                Plugin.ModConfig.MoonWeightOverrides.Value = string.Empty;
                Plugin.ModConfig.Enabled.Value = true;
                // Queries again after restoring, so the host's weights are computed from the
                // default values before any later test runs.
                _host.Host.QueryInsideWeights();
            }
        }

        [Fact]
        public void PreparesThePrefab()
        {
            GameObject prefab = Plugin.BoiledOnePrefab;
            BoiledOneAI ai = prefab.GetComponent<BoiledOneAI>();
            Assert.NotNull(prefab.GetComponent<BoiledOneDoors>());
            Assert.NotNull(prefab.GetComponent<BoiledOneScreen>());
            Assert.NotNull(prefab.GetComponent<BoiledOneExhaustion>());
            Assert.NotNull(prefab.GetComponent<BoiledOneKill>());
            // The eye is the Head transform under VisualRoot. The voice source is parented to it,
            // so the body's sound comes from the head.
            Assert.Same(prefab.transform.Find("VisualRoot/Head"), ai.eye);
            Assert.Equal(2.3f, ai.agent.height, 3);
            // The collision child's detector must point back at this AI, so that contacts reach
            // the Boiled One's own script.
            Assert.Same(ai, prefab.transform.Find("Collision").GetComponent<EnemyAICollisionDetect>().mainScript);
            Assert.Same(ai.eye, ai.creatureVoice.transform.parent);
            // Passing true includes inactive children. Every renderer in the prefab starts
            // disabled, so the body stays hidden until the AI shows it.
            Assert.All(prefab.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
            Assert.False(prefab.transform.Find("ScanNode").GetComponent<Collider>().enabled);
            // The scan node's collider starts off, and its scan range is 15.
            Assert.Equal(15, prefab.GetComponentInChildren<ScanNodeProperties>(true).maxRange);
        }

        [Fact]
        public void CannotBeHurtStunnedKilledOrTakenFromTheServer()
        {
            // The using declaration disposes the scene when the method ends, even if an assertion
            // throws. That despawns this Boiled One and restores the config and the paused
            // enemies.
            using var scene = new BoiledOneScene(_host);
            _host.Step();
            // One step after spawning, the collision collider is already disabled.
            Assert.False(scene.Ai.transform.Find("Collision").GetComponent<Collider>().enabled);

            // Tries each way of harming it, then tries to hand ownership to client 1. The
            // half-second run gives any delayed reaction time to show.
            scene.Ai.HitEnemy(10);
            scene.Ai.SetEnemyStunned(true, 5f);
            scene.Ai.KillEnemy(true);
            scene.Ai.NetworkObject.ChangeOwnership(1);
            _host.Run(0.5f);

            Assert.False(scene.Ai.isEnemyDead);
            Assert.True(scene.Ai.IsSpawned);
            Assert.True(scene.Ai.stunNormalizedTimer <= 0f);
            // Ownership stays with the server even after the explicit ChangeOwnership call.
            Assert.Equal(NetworkManager.ServerClientId, scene.Ai.NetworkObject.OwnerClientId);
        }

        [Fact]
        public void PicksTheOnlyEligiblePlayerTwoSecondsAfterSpawning()
        {
            // Slot 2 becomes the victim in the hallway, and every other player is placed in the
            // ship.
            using var scene = new BoiledOneScene(_host, victimSlot: 2);
            // At 1.8 s the 2 s pick has not happened yet, so the Boiled One is still Dormant and
            // has no target.
            _host.Run(1.8f);
            Assert.Equal(BoiledOnePhase.Dormant, scene.Ai.Phase);
            Assert.Null(scene.Ai.Target);

            // A window of 0.5 s more (up to 2.3 s) covers the pick at 2.0 s.
            Assert.True(scene.RunUntil(() => scene.Ai.Phase == BoiledOnePhase.Haunting, 0.5f));
            Assert.Same(scene.Victim, scene.Ai.Target);
            // The slot 2 victim is not the local target. The tests with the default slot 0 victim
            // are the ones that exercise the local-only effects.
            Assert.False(scene.Ai.IsLocalTarget);
        }

        [Fact]
        public void EscalatesThroughTheArcToAnExhaustionKill()
        {
            using var scene = new BoiledOneScene(_host, victimSlot: 2);
            // Timing starts just after the spawn. The 39–40.5 s window brackets the expected kill
            // attempt at about 39.65 s and allows for frame stepping.
            float start = Time.time;
            Assert.True(scene.RunUntil(() => scene.Ai.Phase == BoiledOnePhase.Killing, 45f));

            Assert.Equal(BoiledOneKillTrigger.Exhaustion, scene.Ai.KillTrigger);
            Assert.InRange(Time.time - start, 39f, 40.5f);
        }

        [Fact]
        public void PlacesTheSightingAheadAndTheNightmareInTheVictimsRoom()
        {
            using var scene = new BoiledOneScene(_host, victimSlot: 2);
            // The first presence within 25 s is the sighting.
            Assert.True(scene.RunUntil(() => scene.Ai.IsPresent, 25f));
            // The sighting stands 8.5 m away and shares the victim's x, so it is straight ahead
            // along +z for a victim at identity rotation.
            Assert.Equal(8.5f, scene.Distance, 1);
            Assert.Equal(scene.Victim.transform.position.x, scene.Ai.transform.position.x, 1);

            // After the sighting ends, the next presence within 15 s is the nightmare.
            Assert.True(scene.RunUntil(() => !scene.Ai.IsPresent, 5f));
            Assert.True(scene.RunUntil(() => scene.Ai.IsPresent, 15f));
            int room = BoiledOneRoomMap.TileOf(scene.Victim.transform.position);
            Assert.Equal("HallwayTile", BoiledOneRoomMap.TileName(room));
            // The nightmare must stand inside the victim's own tile, the hallway, at a distance
            // between 2.3 and 11.43 m.
            Assert.True(BoiledOneRoomMap.IsPointInTile(room, scene.Ai.transform.position));
            Assert.InRange(scene.Distance, 2.3f, 11.43f);
        }

        [Fact]
        public void ALookCutsTheDwellShortAndTheBodyBlinksAway()
        {
            using var scene = new BoiledOneScene(_host);
            Assert.True(scene.RunUntil(() => scene.Ai.IsPresent, 25f));
            scene.LookAtBody();
            _host.Run(2.0f);

            // The dwell is 3.5 s; only the look brings the vanish forward to 1.8 s.
            Assert.False(scene.Ai.IsPresent);
            // After the early vanish, the screen component must report that the vanish for the
            // current placement hides the mesh.
            Assert.True(scene.Ai.GetComponent<BoiledOneScreen>().VanishHidesMeshFor(scene.Ai.CurrentPlacement));
        }

        [Fact]
        public void TurnsToFaceTheVictim()
        {
            using var scene = new BoiledOneScene(_host, victimSlot: 2);
            Assert.True(scene.RunUntil(() => scene.Ai.IsPresent, 25f));
            // Moves the victim 2.5 m sideways along x, so the body has to turn to keep facing
            // them.
            scene.Victim.transform.position += new Vector3(2.5f, 0f, 0f);
            _host.Run(0.5f);

            Vector3 toward = scene.Victim.transform.position - scene.Ai.transform.position;
            // Atan2(x, z) gives a Unity yaw where 0° is +z. For example, a target straight along
            // +x gives 90°.
            float desired = Mathf.Atan2(toward.x, toward.z) * Mathf.Rad2Deg;
            // DeltaAngle wraps the difference, so 359° against 1° counts as 2°. Half a second
            // after the move, the yaw must be within 1°.
            Assert.InRange(Mathf.Abs(Mathf.DeltaAngle(scene.Ai.transform.eulerAngles.y, desired)), 0f, 1f);
        }

        [Fact]
        public void ShowsTheBodyAndItsScanNodeOnlyWhilePresentForTheTarget()
        {
            using var scene = new BoiledOneScene(_host);
            // Passing true finds the body mesh even while its object is inactive.
            Renderer body = scene.Ai.GetComponentInChildren<SkinnedMeshRenderer>(true);
            Collider scan = scene.Ai.transform.Find("ScanNode").GetComponent<Collider>();
            Assert.True(scene.RunUntil(() => scene.Ai.Phase == BoiledOnePhase.Haunting, 3f));
            // Once a target is picked, the body is still hidden.
            Assert.False(body.enabled);

            Assert.True(scene.RunUntil(() => scene.Ai.IsPresent, 25f));
            // Steps once after presence begins, so that the visibility update has run before the
            // checks.
            _host.Step();
            Assert.True(body.enabled);
            Assert.True(scan.enabled);
            // The victim here is the local player in slot 0, and the creature voice is unmuted for
            // them.
            Assert.False(scene.Ai.creatureVoice.mute);

            Assert.True(scene.RunUntil(() => !scene.Ai.IsPresent, 5f));
            _host.Step();
            Assert.False(body.enabled);
            Assert.False(scan.enabled);
        }

        [Fact]
        public void LocksTheVictimsRoomDoorForTheHoldAndThenLetsGo()
        {
            // At the default 25 s interval the execution comes 22.5 s after the nightmare, after the 12 s hold.
            using var scene = new BoiledOneScene(_host, stageInterval: 25f);
            // The host world's single lockable door, which belongs to the hallway.
            DoorLock door = _host.Host.Door;
            AnimatedObjectTrigger animatedTrigger = door.GetComponent<AnimatedObjectTrigger>();
            // 80 s leaves room for three 25 s stages before the hold begins.
            Assert.True(scene.RunUntil(() => BoiledOneDoorHold.IsHeld(door), 80f));
            float heldAt = Time.time;

            Assert.False(door.doorTrigger.interactable);
            // A client-side attempt to open the held door is refused: boolValue stays false.
            animatedTrigger.SetBoolOnClientOnly(true);
            Assert.False(animatedTrigger.boolValue);

            Assert.True(scene.RunUntil(() => !BoiledOneDoorHold.IsHeld(door), 13f));
            // The hold releases itself about 12 s after it began, within ±0.5 s.
            Assert.InRange(Time.time - heldAt, 11.5f, 12.5f);
            Assert.True(door.doorTrigger.interactable);
        }

        [Fact]
        public void MapsTheDungeonsRoomsAndTheirLockableDoors()
        {
            // Clearing first makes this test build the map from the current dungeon, instead of
            // keeping one that a scenario test left behind.
            BoiledOneRoomMap.Clear();
            BoiledOneRoomMap.EnsureBuilt(_host.Manager);

            // There is one map entry for each tile the host created.
            Assert.Equal(_host.Host.Tiles.Count, BoiledOneRoomMap.TileCount);
            Assert.True(BoiledOneRoomMap.TryGetQualifyingRoom(BoiledOneScene.Hallway, out int hallway));
            Assert.Equal("HallwayTile", BoiledOneRoomMap.TileName(hallway));
            // The start room does not qualify, so TryGetQualifyingRoom returns false. It still
            // outputs the start tile's index, which the next line checks.
            Assert.False(BoiledOneRoomMap.TryGetQualifyingRoom(ExampleStart(), out int start));
            Assert.Equal("StartRoomTile", BoiledOneRoomMap.TileName(start));
        }

        [Fact]
        public void WalkingIntoTheBodyStartsAProximityKillThatTheHostEndsAfterFiveSeconds()
        {
            using var scene = new BoiledOneScene(_host, victimSlot: 2);
            Assert.True(scene.RunUntil(() => scene.Ai.IsPresent, 25f));
            // 0.6 s into the sighting, the Boiled One is still Haunting, with no kill begun.
            _host.Run(0.6f);
            Assert.Equal(BoiledOnePhase.Haunting, scene.Ai.Phase);

            Vector3 body = scene.Ai.transform.position;
            // Places the victim 1.5 m from the body along z, close enough to trigger the proximity
            // kill within 0.1 s.
            scene.Victim.transform.position = body - new Vector3(0f, 0f, 1.5f);
            Assert.True(scene.RunUntil(() => scene.Ai.Phase == BoiledOnePhase.Killing, 0.1f));
            Assert.Equal(BoiledOneKillTrigger.Proximity, scene.Ai.KillTrigger);

            // The kill is still running at 4.8 s and has ended by 5.2 s, so the host ends it at
            // about 5 s.
            _host.Run(4.8f);
            Assert.Equal(BoiledOnePhase.Killing, scene.Ai.Phase);
            _host.Run(0.4f);
            Assert.NotEqual(BoiledOnePhase.Killing, scene.Ai.Phase);
        }

        [Fact]
        public void TheLocalVictimIsHeldThenKilledAndGivenBackTheirInput()
        {
            using var scene = new BoiledOneScene(_host);
            Assert.True(scene.RunUntil(() => scene.Ai.IsPresent, 25f));
            scene.Victim.transform.position = scene.Ai.transform.position - new Vector3(0f, 0f, 1.5f);
            Assert.True(scene.RunUntil(() => scene.Ai.Phase == BoiledOnePhase.Killing, 0.6f));
            // One second into the kill, the local victim is held: movement input is disabled and
            // they are still alive.
            _host.Run(1f);

            Assert.True(BoiledOneVictimHold.HoldsLocalPlayer(scene.Victim));
            Assert.True(scene.Victim.disableMoveInput);
            Assert.False(scene.Victim.isPlayerDead);

            // Death follows within 4 s. Half a second later, the hold and the input lock are both
            // gone.
            Assert.True(scene.RunUntil(() => scene.Victim.isPlayerDead, 4f));
            _host.Run(0.5f);
            Assert.False(BoiledOneVictimHold.HoldsLocalPlayer(scene.Victim));
            Assert.False(scene.Victim.disableMoveInput);
            // The victim-effects source is found by its object name. Its last one-shot must be the
            // clip named "dead".
            AudioSource cues = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None)
                .Single(s => s.gameObject.name == "BoiledOneVictimEffects");
            Assert.Equal("dead", cues.lastOneShotClip.name);
        }

        [Fact]
        public void TheWhisperSlowsTheVictimAndThePresenceDrainsTheColour()
        {
            using var scene = new BoiledOneScene(_host);
            // The victim's speed before any haunting, kept as the baseline.
            float speed = scene.Victim.movementSpeed;
            Assert.True(scene.RunUntil(() => scene.Ai.IsPresent, 25f));
            _host.Step();

            // While the body is present, the victim's speed is the baseline multiplied by
            // SpeedFactor, to 3 decimal places.
            Assert.Equal(speed * BoiledOneScreenSlow.SpeedFactor, scene.Victim.movementSpeed, 3);
            // The colour-loss Volume is found by its object name, and it has a non-zero weight
            // while the body is present.
            Volume colourLoss = Object.FindObjectsByType<Volume>(FindObjectsSortMode.None)
                .Single(v => v.gameObject.name == "BoiledOneColourLoss");
            Assert.True(colourLoss.weight > 0f);

            _host.Run(5.2f);
            // 5.2 s later the slow has ended and the original speed is back.
            Assert.Equal(speed, scene.Victim.movementSpeed, 3);
        }

        [Fact]
        public void TheHornSoundsForTheVictimAtTheOmenAndOnlyTheVictimHearsTheBody()
        {
            using var scene = new BoiledOneScene(_host);
            Assert.True(scene.RunUntil(() => scene.Ai.Phase == BoiledOnePhase.Haunting, 3f));
            _host.Step();
            Assert.False(scene.Ai.creatureVoice.mute);

            // The omen comes 8 s after the pick, and the 12 s window allows a margin. The first
            // one-shot on the screen audio source must be the horn.
            Assert.True(scene.RunUntil(() => Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None)
                .Any(s => s.gameObject.name == "BoiledOneScreenAudio" && s.lastOneShotClip != null), 12f));
            AudioSource horn = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None)
                .First(s => s.gameObject.name == "BoiledOneScreenAudio" && s.lastOneShotClip != null);
            Assert.Equal("horn", horn.lastOneShotClip.name);
        }

        [Fact]
        public void TheRoundResetReleasesTheVictimAndForgetsTheRoomMap()
        {
            using var scene = new BoiledOneScene(_host);
            Assert.True(scene.RunUntil(() => scene.Ai.IsPresent, 25f));
            scene.Victim.transform.position = scene.Ai.transform.position - new Vector3(0f, 0f, 1.5f);
            // Walking the victim into the body starts the kill, and the local hold begins within 1
            // s.
            Assert.True(scene.RunUntil(() => BoiledOneVictimHold.HoldsLocalPlayer(scene.Victim), 1f));
            Assert.True(BoiledOneRoomMap.HasDungeon);

            // ReviveDeadPlayers acts as the round reset here. Afterwards the hold, the input lock
            // and the cached dungeon map are all cleared.
            _host.Round.ReviveDeadPlayers();

            Assert.False(BoiledOneVictimHold.HoldsLocalPlayer(scene.Victim));
            Assert.False(scene.Victim.disableMoveInput);
            Assert.False(BoiledOneRoomMap.HasDungeon);
        }

        // A point in the start room beside the main entrance (where slot 0 stood before the example host moved it to the hallway).
        private static Vector3 ExampleStart() => new Vector3(-4f, ObnoTec.Example.ExampleHost.InteriorDepth, -4f);
    }
}
