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
            AnklagerScene.Stand(scene.Offender, new Vector3(0f, AnklagerScene.Hall.y, 60f));
            AnklagerScene.Stand(scene.Victim, scene.Anklager.transform.position + new Vector3(0f, 0f, -3f));
            for (int i = 0; i < 15; i++)
            {
                scene.Fixture.Run(1f);
                var a = scene.Anklager;
                Console.WriteLine($"state {scene.State} look {a.Snapshot.LookAt} pos {a.transform.position} victim {scene.Victim.transform.position} dest {a.destination} agentdest {a.agent.destination} speed {a.agent.speed} stopped {a.agent.isStopped} clip {a.Snapshot.Clip}");
            }
        }
    }
}
