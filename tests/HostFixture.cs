// The tests' shared host: the example host's setup run once per test run (world, plug-ins loaded, round started, enemies spawned).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using ObnoTec.Example;
using UnityEngine;
using Xunit;

namespace ObnoTec.Tests
{
    /// <summary>
    /// One <see cref="ExampleHost"/> for the whole test run, set up the way the example program does it
    /// (fresh config files in BepInEx/config under the test output folder). Tests in the "Host" collection share it
    /// and run one after another; each runs the loop forward from wherever the previous one left the world.
    /// </summary>
    public sealed class HostFixture : IDisposable
    {
        private static readonly object Gate = new object();

        public HostFixture()
        {
            Host = ExampleHost.StartAll(new ExampleHostOptions
            {
                ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config"),
                FreshConfig = true,
                Log = Console.Out,
            });
        }

        public ExampleHost Host { get; }

        public PlayerControllerB[] Players => Host.Players;

        public PlayerControllerB LocalPlayer => Host.LocalPlayer;

        public StartOfRound Round => Host.Round;

        public RoundManager Manager => Host.Manager;

        /// <summary>The enemies the host spawned (those still alive in the scene).</summary>
        public IReadOnlyList<EnemyAI> Enemies => Host.SpawnedEnemies.Where(e => e != null).ToList();

        /// <summary>The first spawned enemy of this AI type, or null.</summary>
        public T Enemy<T>() where T : EnemyAI => Host.SpawnedEnemies.OfType<T>().FirstOrDefault(e => e != null);

        /// <summary>Every live enemy of this type in the scene (also ones spawned later, e.g. from vents).</summary>
        public IReadOnlyList<T> AllEnemies<T>() where T : EnemyAI => Manager.SpawnedEnemies.OfType<T>().Where(e => e != null).ToList();

        /// <summary>Runs the player loop for this many game seconds (fixed frame time, 0.02 s by default).</summary>
        public void Run(float seconds)
        {
            lock (Gate)
            {
                Host.Run(seconds);
            }
        }

        /// <summary>Runs one loop frame.</summary>
        public void Step()
        {
            lock (Gate)
            {
                StandInLoop.Step();
            }
        }

        /// <summary>Runs the loop frame by frame until the condition holds or the game time runs out; true when it held.</summary>
        public bool RunUntil(Func<bool> condition, float maxSeconds)
        {
            lock (Gate)
            {
                float frame = StandInLoop.FrameTime;
                for (float t = 0f; t < maxSeconds; t += frame)
                {
                    if (condition())
                    {
                        return true;
                    }
                    StandInLoop.Step();
                }
                return condition();
            }
        }

        /// <summary>Brings every player back as the game does between rounds (StartOfRound.ReviveDeadPlayers) and puts them where the host first stood them.</summary>
        public void ReviveAndReturnPlayers()
        {
            Round.ReviveDeadPlayers();
            Host.PlacePlayersAtStart();
        }

        public void Dispose()
        {
            Host.EndSession();
        }
    }

    [CollectionDefinition("Host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture>
    {
    }
}
