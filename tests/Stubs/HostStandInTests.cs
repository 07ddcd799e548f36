// Tests of the stand-in's BepInEx config file, Netcode variables and serialization, Dawn weights and the core mod's reservations.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using Dawn;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using ZENRIRIXCompany.Facility.Interior.Placement;

namespace ObnoTec.Tests.Stubs
{
    public class HostStandInTests
    {
        private static string TempConfig() =>
            Path.Combine(Path.GetTempPath(), "obnotec-standin-" + Guid.NewGuid().ToString("N"), "test.cfg");

        [Fact]
        public void ConfigFile_BindReadsFileValue_ClampsAndKeepsOrphans()
        {
            string path = TempConfig();
            try
            {
                var first = new ConfigFile(path, false);
                Assert.False(File.Exists(path));
                ConfigEntry<float> weight = first.Bind("Spawning", "Weight", 1f,
                    new ConfigDescription("Weight.", new AcceptableValueRange<float>(0f, 5f)));
                weight.Value = 9f;
                Assert.Equal(5f, weight.Value);
                first.Bind("Old", "Retired", "x\ny", "Gone soon.");
                string text = File.ReadAllText(path);
                Assert.Contains("[Spawning]", text);
                Assert.Contains("## Weight.", text);
                Assert.Contains("Weight = 5", text);

                var second = new ConfigFile(path, false);
                Assert.Equal(5f, second.Bind("Spawning", "Weight", 1f).Value);
                second.Save();
                // Never bound in the second file, the old entry survives as an orphan.
                Assert.Contains("Retired = x\\ny", File.ReadAllText(path));

                ConfigEntry<string> retired = second.Bind(new ConfigDefinition("Old", "Retired"), "default");
                Assert.Equal("x\ny", retired.Value);
                Assert.True(second.Remove(new ConfigDefinition("Old", "Retired")));
                second.Save();
                Assert.DoesNotContain("Retired", File.ReadAllText(path));
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(path)!, true);
            }
        }

        [Fact]
        public void ConfigFile_SaveOnConfigSetOff_WritesOnlyOnSave()
        {
            string path = TempConfig();
            try
            {
                var config = new ConfigFile(path, false) { SaveOnConfigSet = false };
                config.Bind("General", "Enabled", true, "On or off.");
                Assert.False(File.Exists(path));
                config.Save();
                Assert.Contains("Enabled = true", File.ReadAllText(path));
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(path)!, true);
            }
        }

        private struct Sample : INetworkSerializable, IEquatable<Sample>
        {
            public byte A;
            public sbyte B;
            public ushort C;
            public double D;
            public Vector3 E;
            public bool F;
            public ulong G;

            public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
            {
                serializer.SerializeValue(ref A);
                serializer.SerializeValue(ref B);
                serializer.SerializeValue(ref C);
                serializer.SerializeValue(ref D);
                serializer.SerializeValue(ref E);
                serializer.SerializeValue(ref F);
                serializer.SerializeValue(ref G);
            }

            public bool Equals(Sample o) =>
                A == o.A && B == o.B && C == o.C && D.Equals(o.D) && E.Equals(o.E) && F == o.F && G == o.G;
        }

        [Fact]
        public void Serialization_WriteThenRead_GivesTheSameValue()
        {
            var value = new Sample { A = 200, B = -1, C = 65000, D = 12.5, E = new Vector3(1f, -2f, 3.5f), F = true, G = ulong.MaxValue };
            var writer = new FastBufferWriter(64, Allocator.Temp);
            writer.WriteNetworkSerializable(value);
            var reader = new FastBufferReader(writer, Allocator.Temp);
            reader.ReadNetworkSerializable(out Sample back);
            Assert.Equal(value, back);
        }

        [Fact]
        public void NetworkVariable_FiresOnlyOnChange_NetworkListReportsEvents()
        {
            var variable = new NetworkVariable<int>(3, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
            var seen = new List<(int, int)>();
            variable.OnValueChanged += (previous, current) => seen.Add((previous, current));
            variable.Value = 3;
            variable.Value = 4;
            Assert.Equal(new[] { (3, 4) }, seen);

            var list = new NetworkList<int>(null, NetworkVariableReadPermission.Everyone);
            var events = new List<NetworkListEvent<int>.EventType>();
            list.OnListChanged += change => events.Add(change.Type);
            list.Add(1);
            list.Add(2);
            list.RemoveAt(0);
            Assert.Equal(new[] { NetworkListEvent<int>.EventType.Add, NetworkListEvent<int>.EventType.Add, NetworkListEvent<int>.EventType.RemoveAt }, events);
            Assert.Equal(2, list[0]);
        }

        private sealed class ContextWeight : IWeighted, IContextualWeighted<SpawnWeightContext>
        {
            public int GetWeight() => 1;

            public int GetWeight(SpawnWeightContext context) => context.Moon != null && context.Moon.HasTag(Tags.Paid) ? 9 : 2;
        }

        [Fact]
        public void Dawn_LocationWeight_AsksContextualProviderWithTheContext()
        {
            var builder = new EnemyLocationBuilder();
            builder.SetWeights(table => table.SetGlobalWeight(new ContextWeight()));
            DawnEnemyLocationInfo inside = builder.Build();
            var paid = new DawnMoonInfo(MoonKeys.Titan, null, new[] { Tags.Paid });
            var free = new DawnMoonInfo(MoonKeys.Experimentation, null);
            Assert.Equal(9, inside.GetWeight(new SpawnWeightContext(paid, null)));
            Assert.Equal(2, inside.GetWeight(new SpawnWeightContext(free, null)));
            Assert.True(MoonKeys.Titan.Equals(NamespacedKey<DawnMoonInfo>.From(MoonKeys.Namespace, "titan")));
        }

        [Fact]
        public void FixtureReservations_RefuseOverlapAndFreeOnRelease()
        {
            // Far away from any room of the host's dungeon, so no other test's fixtures are in the way.
            var origin = new Vector3(5000f, 5000f, 5000f);
            FixtureFootprint box = FixtureFootprint.FreeStanding(2f, 2f, 2f);
            Assert.True(FixtureReservationRegistry.TryReserve("A", box, origin, Quaternion.identity, out FixtureReservationHandle a, out _));
            try
            {
                Assert.False(FixtureReservationRegistry.TryReserve("B", box, origin + new Vector3(1f, 0f, 0f),
                    Quaternion.Euler(0f, 45f, 0f), out _, out FixtureReservationConflict conflict));
                Assert.Equal("A", conflict.ExistingLabel);
                Assert.True(FixtureReservationRegistry.TryReserve("C", box, origin + new Vector3(2f, 0f, 0f),
                    Quaternion.identity, out FixtureReservationHandle c, out _));
                FixtureReservationRegistry.Release(c);
                Assert.False(c.IsValid);
            }
            finally
            {
                FixtureReservationRegistry.Release(a);
            }
            Assert.False(a.IsValid);
        }
    }
}
