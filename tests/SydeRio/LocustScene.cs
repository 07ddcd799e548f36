// What the Locust's host tests share: a fresh Locust spawned in the example host's dungeon, its replicated state, and its log.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using GameNetcodeStuff;
using SydeRio;
using SydeRio.Broadcast;
using SydeRio.Emergence;
using SydeRio.ShipDoor;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ObnoTec.Tests.SydeRio
{
    internal sealed class LocustScene : IDisposable
    {
        /// <summary>The side room, where the host spawns its own Locust.</summary>
        internal static readonly Vector3 SpawnPoint = new Vector3(22f, ObnoTec.Example.ExampleHost.InteriorDepth, 36f);

        private readonly HostFixture _fixture;
        private readonly LogCapture _log = new LogCapture();
        private readonly float _emergeSeconds;
        private readonly float _nobodyNearTvSeconds;

        private LocustScene(HostFixture fixture, float emergeSeconds, float nobodyNearTvSeconds)
        {
            _fixture = fixture;
            _emergeSeconds = Plugin.ModConfig.EmergeSeconds.Value;
            _nobodyNearTvSeconds = Plugin.ModConfig.NobodyNearTvSeconds.Value;
            Plugin.ModConfig.EmergeSeconds.Value = emergeSeconds;
            Plugin.ModConfig.NobodyNearTvSeconds.Value = nobodyNearTvSeconds;
        }

        /// <summary>
        /// Every Locust gone, the players revived and back where the host stood them (slot 0 in the
        /// hallway, 1, 2 and 3 in the ship), and one new Locust spawned in the side room. Settings the Locust
        /// reads at its spawn are set first.
        /// </summary>
        internal static LocustScene Fresh(HostFixture fixture, float emergeSeconds = 10f, float nobodyNearTvSeconds = 0f, bool waitForTvs = true)
        {
            RemoveAll(fixture);
            fixture.ReviveAndReturnPlayers();
            var scene = new LocustScene(fixture, emergeSeconds, nobodyNearTvSeconds);
            scene.Spawn(SpawnPoint);
            if (waitForTvs && !scene.RunUntil(() => scene.Broadcast.TvCount > 0, 5f))
            {
                throw new InvalidOperationException("the Locust placed no TV:\n" + scene.LogText);
            }
            return scene;
        }

        /// <summary>A scene with no Locust of its own, for its log and its clean-up.</summary>
        internal static LocustScene ForLog(HostFixture fixture) =>
            new LocustScene(fixture, Plugin.ModConfig.EmergeSeconds.Value, Plugin.ModConfig.NobodyNearTvSeconds.Value);

        internal static void RemoveAll(HostFixture fixture)
        {
            foreach (LocustAI locust in Object.FindObjectsByType<LocustAI>(FindObjectsSortMode.None))
            {
                if (locust != null && locust.IsSpawned) locust.NetworkObject.Despawn(true);
            }
            fixture.Step();
        }

        internal HostFixture Fixture => _fixture;
        internal LocustAI Locust { get; private set; }
        internal PlayerControllerB Host => _fixture.Players[0];
        internal PlayerControllerB Client => _fixture.Players[1];

        internal LocustAI Spawn(Vector3 at)
        {
            int index = _fixture.Host.Moon.Enemies.FindIndex(e => e.enemyType == Plugin.LocustEnemyType);
            _fixture.Manager.SpawnEnemyGameObject(at, 0f, index, Plugin.LocustEnemyType);
            Locust = Object.FindObjectsByType<LocustAI>(FindObjectsSortMode.None).Last(l => l != null && l.IsSpawned);
            return Locust;
        }

        internal BroadcastSnapshot Broadcast => Variable<BroadcastSnapshot>("_broadcast").Value;
        internal EmergenceSnapshot Emergence => Variable<EmergenceSnapshot>("_emergence").Value;
        internal ShipDoorSnapshot ShipDoor => Variable<ShipDoorSnapshot>("_shipDoor").Value;
        internal HuntSnapshot Hunt => Variable<HuntSnapshot>("_huntSnapshot").Value;
        internal LocustState State => (LocustState)Locust.currentBehaviourStateIndex;
        internal HuntAttackStateMachine Attack => Private<HuntAttackStateMachine>("_huntAttack");

        /// <summary>The TV objects in the world, by their index (1-based in their names).</summary>
        internal GameObject Tv(int index) => GameObject.Find($"LocustTV (broadcast #{index + 1})");

        internal InteractTrigger TvTrigger(int index) => Tv(index).GetComponent<InteractTrigger>();

        internal NetworkVariable<T> Variable<T>(string field) =>
            (NetworkVariable<T>)Field(field).GetValue(Locust);

        internal T Private<T>(string field) => (T)Field(field).GetValue(Locust);

        private static FieldInfo Field(string name) =>
            typeof(LocustAI).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new MissingFieldException(nameof(LocustAI), name);

        internal bool RunUntil(Func<bool> condition, float seconds) => _fixture.RunUntil(condition, seconds);

        internal void Run(float seconds) => _fixture.Run(seconds);

        /// <summary>Runs until the Locust has climbed out and hunts.</summary>
        internal void RunUntilHunting(float seconds = 40f)
        {
            if (!RunUntil(() => LocustStates.IsHunt(State), seconds))
            {
                throw new InvalidOperationException("the Locust did not start hunting:\n" + LogText);
            }
        }

        /// <summary>Stands the player inside the facility at a point, facing another point.</summary>
        internal static void Stand(PlayerControllerB player, Vector3 at, Vector3 lookAt)
        {
            player.transform.position = at;
            Vector3 flat = lookAt - at;
            flat.y = 0f;
            player.transform.rotation = flat.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(flat) : Quaternion.identity;
            player.isInsideFactory = true;
            player.isInHangarShipRoom = false;
            player.isInElevator = false;
        }

        /// <summary>Puts the player in the ship, out of the Locust's reach.</summary>
        internal static void SendToShip(PlayerControllerB player)
        {
            player.transform.position = new Vector3(-3f, 0f, 0f);
            player.isInsideFactory = false;
            player.isInHangarShipRoom = true;
            player.isInElevator = true;
        }

        /// <summary>Slot 1 to the ship and the host this far in front of the Locust, facing it.</summary>
        internal void HostInFront(float metres)
        {
            SendToShip(Client);
            Transform body = Locust.transform;
            Vector3 forward = body.forward;
            forward.y = 0f;
            forward.Normalize();
            Stand(Host, body.position + forward * metres, body.position);
        }

        internal IReadOnlyList<string> Log => _log.Lines;

        internal string LogText => string.Join("\n", _log.Lines);

        internal bool Logged(string part) => _log.Lines.Any(l => l.Contains(part));

        public void Dispose()
        {
            _log.Dispose();
            Plugin.ModConfig.EmergeSeconds.Value = _emergeSeconds;
            Plugin.ModConfig.NobodyNearTvSeconds.Value = _nobodyNearTvSeconds;
            RemoveAll(_fixture);
            _fixture.ReviveAndReturnPlayers();
        }

        /// <summary>Collects what the Locust's plug-in logs while a test runs.</summary>
        private sealed class LogCapture : ILogListener
        {
            private readonly List<string> _lines = new List<string>();

            internal LogCapture()
            {
                BepInEx.Logging.Logger.Listeners.Add(this);
            }

            internal IReadOnlyList<string> Lines
            {
                get
                {
                    lock (_lines)
                    {
                        return _lines.ToList();
                    }
                }
            }

            public void LogEvent(object sender, LogEventArgs eventArgs)
            {
                if (eventArgs.Source == null || eventArgs.Source.SourceName != "ZENRIRIX Locust") return;
                lock (_lines)
                {
                    _lines.Add(eventArgs.Data?.ToString() ?? string.Empty);
                }
            }

            public void Dispose()
            {
                BepInEx.Logging.Logger.Listeners.Remove(this);
            }
        }
    }
}
