// What the Anklager's host tests share: the spawned shell, the crew standing in front of it, and a player's blows.
using System;
using System.Linq;
using AlsaTix;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace ObnoTec.Tests.AlsaTix
{
    internal sealed class AnklagerScene : IDisposable
    {
        /// <summary>
        /// By default player 1 (a client's) strikes player 0 (the host's own), so the victim's machine is this one.
        /// With a local offender the host's own player strikes player 2, whose seat the host owns.
        /// </summary>
        internal int OffenderSlot = 1;
        internal int VictimSlot = 0;

        internal static readonly Vector3 Hall = new Vector3(0f, ExampleHostDepth, 36f);
        private const float ExampleHostDepth = ObnoTec.Example.ExampleHost.InteriorDepth;

        private readonly HostFixture _fixture;

        internal AnklagerScene(HostFixture fixture)
        {
            _fixture = fixture;
        }

        internal HostFixture Fixture => _fixture;
        internal AnklagerAI Anklager => _anklager;
        internal PlayerControllerB Offender => _fixture.Players[OffenderSlot];
        internal PlayerControllerB Victim => _fixture.Players[VictimSlot];
        internal AnklagerActor OffenderActor => AnklagerActor.Player(OffenderSlot);
        internal AnklagerActor VictimActor => AnklagerActor.Player(VictimSlot);

        /// <summary>The host's own player becomes the offender; player 2's seat is the host's until disposed.</summary>
        internal IDisposable LocalOffender()
        {
            NetworkObject seat = _fixture.Players[2].NetworkObject;
            ulong owner = seat.OwnerClientId;
            seat.ChangeOwnership(NetworkManager.ServerClientId);
            OffenderSlot = 0;
            VictimSlot = 2;
            return new Restore(() =>
            {
                seat.ChangeOwnership(owner);
                OffenderSlot = 1;
                VictimSlot = 0;
            });
        }

        /// <summary>
        /// A new round (players revived, guilt and favour cleared), the Anklager back in the large hall
        /// and the offender and victim a few metres in front of it.
        /// </summary>
        internal AnklagerScene Fresh()
        {
            _fixture.ReviveAndReturnPlayers();
            // The other parts' creatures would hunt the crew in the middle of the Anklager's tests: they wait.
            foreach (EnemyAI other in _fixture.Manager.SpawnedEnemies.ToArray())
            {
                if (other != null && !(other is AnklagerAI) && other.enabled)
                {
                    other.enabled = false;
                    _paused.Add(other);
                }
            }
            // A new shell for every test, as the game spawns one: no brain, memory or cooldown carries over.
            foreach (AnklagerAI old in AnklagerAI.Live.ToArray())
            {
                if (old != null && old.IsSpawned)
                {
                    old.NetworkObject.Despawn(true);
                }
            }
            _fixture.Step();
            NetworkObjectReference spawned = _fixture.Manager.SpawnEnemyGameObject(Hall, 180f, -1, Plugin.AnklagerEnemyType);
            _anklager = spawned.TryGet(out NetworkObject networkObject) ? networkObject.GetComponent<AnklagerAI>() : null;
            Stand(Victim, Hall + new Vector3(2.5f, 0f, -5f));
            Stand(Offender, Hall + new Vector3(-2.5f, 0f, -5f));
            // Past the survey and the blast's spawn cooldown.
            _fixture.Run(6f);
            Stand(Victim, Hall + new Vector3(2.5f, 0f, -5f));
            Stand(Offender, Hall + new Vector3(-2.5f, 0f, -5f));
            _fixture.Step();
            return this;
        }

        private AnklagerAI _anklager;
        private readonly System.Collections.Generic.List<EnemyAI> _paused = new System.Collections.Generic.List<EnemyAI>();

        /// <summary>The other creatures carry on.</summary>
        public void Dispose()
        {
            foreach (EnemyAI other in _paused)
            {
                if (other != null)
                {
                    other.enabled = true;
                }
            }
            _paused.Clear();
        }

        internal static void Stand(PlayerControllerB player, Vector3 at)
        {
            player.transform.position = at;
            player.isInsideFactory = true;
            player.isInHangarShipRoom = false;
            player.isInElevator = false;
        }

        /// <summary>The offender's shovel blow as the victim's machine receives it.</summary>
        internal void Strike(int damage)
        {
            PlayerControllerB victim = Victim;
            victim.DamagePlayerFromOtherClientClientRpc(damage, Vector3.forward, OffenderSlot, Math.Max(0, victim.health - damage));
        }

        internal float OffenderScore => AnklagerSeams.Ledger.Score(Anklager, OffenderActor);
        internal AnklagerStage OffenderStage => AnklagerSeams.Ledger.Stage(Anklager, OffenderActor);
        internal AnklagerState State => Anklager.Snapshot.State;

        internal bool RunUntil(Func<bool> condition, float seconds) => _fixture.RunUntil(condition, seconds);

        /// <summary>Where things stand, for a failing assertion's message.</summary>
        internal string Describe()
        {
            AnklagerAI a = Anklager;
            string players = string.Join("; ", _fixture.Players.Select(p =>
                $"{p.playerClientId}: {(p.isPlayerDead ? "dead (" + p.causeOfDeath + ")" : p.health + "hp")} at {p.transform.position} owner {p.OwnerClientId}"));
            return a == null ? "no Anklager; " + players
                : $"Anklager {a.Snapshot.State} at {a.transform.position}, accused {a.Snapshot.Accused}, offender {OffenderScore} ({OffenderStage}), "
                    + $"live {AnklagerAI.Live.Count}, spawned {a.IsSpawned}, t={Time.time:0.0}; {players}; enemies "
                    + string.Join(", ", _fixture.Manager.SpawnedEnemies.Where(e => e != null).Select(e => e.GetType().Name + " at " + e.transform.position));
        }

        /// <summary>Blows until the offender's guilt, as the Anklager knows it, reaches the stage.</summary>
        internal bool StrikeUntil(AnklagerStage stage, int damage = 10)
        {
            for (int blow = 0; blow < 12 && OffenderStage < stage; blow++)
            {
                if (Victim.isPlayerDead || Victim.health <= damage)
                {
                    Victim.health = 100;
                }
                Strike(damage);
                _fixture.Run(0.7f);
            }
            return OffenderStage >= stage;
        }

        /// <summary>A player's weapon hitting the Anklager, through the game's hit call.</summary>
        internal void HitAnklager(PlayerControllerB player, int force = 1)
        {
            Anklager.HitEnemyOnLocalClient(force, Vector3.forward, player, true, -1);
        }

        /// <summary>Sets a config entry for the length of a using block.</summary>
        internal static IDisposable Setting<T>(BepInEx.Configuration.ConfigEntry<T> entry, T value)
        {
            T before = entry.Value;
            entry.Value = value;
            return new Restore(() => entry.Value = before);
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action _undo;
            internal Restore(Action undo) => _undo = undo;
            public void Dispose() => _undo();
        }
    }
}
