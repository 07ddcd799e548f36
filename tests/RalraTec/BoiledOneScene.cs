/*
 * Builds a controlled world with one victim for each Boiled One test, and undoes it in Dispose.
 * The constructor works in a set order. It revives players, deactivates the other listed enemies,
 * and despawns any leftover Boiled One. It then steps once so those changes take effect, places
 * the players, saves and overrides the config, and spawns. If the spawn fails, the constructor
 * throws, so a test never runs without its Boiled One.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using ObnoTec.Example;
using RalraTec;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ObnoTec.Tests.RalraTec
{
    /// <summary>
    /// A fresh Boiled One in the shared host's world with one chosen victim: the other enemies are paused, the
    /// players revived, every player but the victim stands in the ship, and a new Boiled One is spawned through
    /// RoundManager.SpawnEnemyGameObject with the plug-in's own EnemyType. Dispose puts the config and the other
    /// enemies back.
    /// </summary>
    internal sealed class BoiledOneScene : IDisposable
    {
        /// <summary>Inside the hallway, the room with the lockable door, facing the large hall.</summary>
        internal static readonly Vector3 Hallway = new Vector3(0f, ExampleHost.InteriorDepth, 10f);
        /// <summary>
        /// The position of player start 3. Non-victims are lined up from it, one metre apart along
        /// x per slot.
        /// </summary>
        internal static readonly Vector3 Ship = ExampleHost.PlayerStarts[3].Position;
        /// <summary>
        /// The spawn point, away from the hallway where the victim stands by default.
        /// </summary>
        internal static readonly Vector3 BackRoom = new Vector3(0f, ExampleHost.InteriorDepth, 60f);

        /// <summary>
        /// Holds only the enemies this scene deactivated, so Dispose wakes these and no others.
        /// </summary>
        private readonly List<GameObject> _paused = new List<GameObject>();
        /// <summary>
        /// Config values are read before the override so that Dispose can put them back.
        /// DoorsEnabled is saved as well, so any change a test makes to it is undone.
        /// </summary>
        private readonly float _interval;
        private readonly bool _doors;

        internal BoiledOneScene(HostFixture host, int victimSlot = 0, float stageInterval = 10f, Vector3? victimAt = null)
        {
            Host = host;
            host.ReviveAndReturnPlayers();

            // Iterates a snapshot array of the manager's spawned list.
            foreach (EnemyAI enemy in host.Manager.SpawnedEnemies.ToArray())
            {
                // Skips null entries, Boiled Ones and objects that are already inactive. This way
                // Dispose never reactivates an enemy that was off before the scene began.
                if (enemy != null && !(enemy is BoiledOneAI) && enemy.gameObject.activeSelf)
                {
                    enemy.gameObject.SetActive(false);
                    _paused.Add(enemy.gameObject);
                }
            }
            foreach (BoiledOneAI old in Object.FindObjectsByType<BoiledOneAI>(FindObjectsSortMode.None))
            {
                if (old.IsSpawned)
                {
                    // Despawns any Boiled One left from an earlier test, so that the new spawn is
                    // the only active one.
                    old.NetworkObject.Despawn(true);
                }
            }
            host.Step();

            PlayerControllerB[] players = host.Players;
            for (int slot = 0; slot < players.Length; slot++)
            {
                PlayerControllerB player = players[slot];
                bool victim = slot == victimSlot;
                // The victim goes to victimAt if it is given, and to the hallway otherwise. Others
                // go to the ship, offset by their slot number along x.
                player.transform.position = victim ? victimAt ?? Hallway : Ship + new Vector3(slot, 0f, 0f);
                player.transform.rotation = Quaternion.identity;
                player.gameplayCamera.transform.localRotation = Quaternion.identity;
                // The victim is flagged as inside the factory, and every other player as in the
                // ship and the elevator.
                player.isInHangarShipRoom = !victim;
                player.isInElevator = !victim;
                player.isInsideFactory = victim;
            }
            Victim = players[victimSlot];

            _interval = Plugin.ModConfig.StageIntervalSeconds.Value;
            _doors = Plugin.ModConfig.DoorsEnabled.Value;
            Plugin.ModConfig.StageIntervalSeconds.Value = stageInterval;

            // Spawns at BackRoom with yaw 0, passing -1 as the index and the plug-in's own
            // EnemyType.
            NetworkObjectReference spawned = host.Manager.SpawnEnemyGameObject(BackRoom, 0f, -1, Plugin.BoiledOneEnemyType);
            // If the reference does not resolve to a spawned object, Ai is null and the
            // constructor throws.
            Ai = spawned.TryGet(out NetworkObject networkObject) ? networkObject.GetComponent<BoiledOneAI>() : null;
            if (Ai == null)
            {
                throw new InvalidOperationException("The Boiled One did not spawn.");
            }
        }

        internal HostFixture Host { get; }

        internal BoiledOneAI Ai { get; }

        internal PlayerControllerB Victim { get; }

        internal float Distance => Vector3.Distance(Ai.transform.position, Victim.transform.position);

        internal bool RunUntil(Func<bool> condition, float maxSeconds) => Host.RunUntil(condition, maxSeconds);

        /// <summary>Turns the victim's view to look at the Boiled One's eye.</summary>
        internal void LookAtBody()
        {
            Transform camera = Victim.gameplayCamera.transform;
            // The direction from the camera to the eye. LookRotation with world up turns the
            // camera to face it directly.
            Vector3 toward = Ai.eye.position - camera.position;
            camera.rotation = Quaternion.LookRotation(toward, Vector3.up);
        }

        public void Dispose()
        {
            Plugin.ModConfig.StageIntervalSeconds.Value = _interval;
            Plugin.ModConfig.DoorsEnabled.Value = _doors;
            // Despawns only if the Boiled One is still spawned, since a test may already have
            // removed it.
            if (Ai != null && Ai.IsSpawned)
            {
                Ai.NetworkObject.Despawn(true);
            }
            Host.ReviveAndReturnPlayers();
            foreach (GameObject paused in _paused)
            {
                if (paused != null)
                {
                    paused.SetActive(true);
                }
            }
            Host.Step();
        }
    }
}
