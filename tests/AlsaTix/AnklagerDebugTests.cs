using System;
using AlsaTix;
using UnityEngine;
using Xunit;

namespace ObnoTec.Tests.AlsaTix
{
    [Collection("Host")]
    public sealed class AnklagerDebugTests
    {
        private readonly AnklagerScene _scene;
        public AnklagerDebugTests(HostFixture fixture) { _scene = new AnklagerScene(fixture); }

        [Fact]
        public void Debug1()
        {
            AnklagerScene scene = _scene.Fresh();
            using (scene.LocalOffender())
            {
                scene.Fresh();
                Console.WriteLine("strike " + scene.StrikeUntil(AnklagerStage.FinalJudgement, 15));
                scene.RunUntil(() => scene.Offender.isPlayerDead, 60f);
                Console.WriteLine("dead " + scene.Offender.isPlayerDead);
            }
            Plugin.ModConfig.DebugLogs.Value = true;
            Console.WriteLine("---- fresh");
            scene.Fresh();
            for (int i = 0; i < 8; i++)
            {
                if (i < 5) scene.Strike(10);
                scene.Fixture.Run(0.7f);
                var a = scene.Anklager;
                Console.WriteLine($"state {scene.State} score {scene.OffenderScore} look {a.Snapshot.LookAt} target {AnklagerSeams.Watcher.Target(a)} pos {a.transform.position} victim {scene.Victim.transform.position} hp {scene.Victim.health} dead {scene.Victim.isPlayerDead} off {scene.Offender.transform.position} ");
            }
            Plugin.ModConfig.DebugLogs.Value = false;
        }
    }
}
