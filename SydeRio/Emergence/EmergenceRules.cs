/*
 * Pure rules and timing math for an emergence sequence, kept free of scene objects so networked
 * code can call them with plain values. EmergenceRules decides whether a start is refused, which
 * stages present or are cut short, and whether the end pose allows hunting. EmergenceSnapshot is
 * the replicated state. EmergenceTimeline turns a clip clock into revealed bone groups, step
 * counts, a late-join clock and an eased descent fraction. It also turns a position, drop and yaw
 * into stand-point coordinates.
 */
using System;
using Unity.Netcode;
using UnityEngine;

namespace SydeRio.Emergence
{
    internal static class EmergenceRules
    {
        internal const float StandSearchMeters = 1.5f;
        internal const float StandToleranceMeters = 0.25f;

        /// <summary>
        /// Returns the first reason that blocks a start, or null when starting is allowed. The
        /// checks run in a fixed order, so an entity that is both unspawned and dead reports "not
        /// spawned". Any stage other than the enum's default value counts as already under way.
        /// </summary>
        internal static string BeginRefusal(
            EmergenceStage stage,
            bool spawned,
            bool dead,
            bool hunting)
        {
            if (!spawned) return "not spawned";
            if (dead) return "dead";
            if (stage != default(EmergenceStage)) return "already " + stage;
            if (hunting) return "already hunting";
            return null;
        }

        internal static bool Presents(EmergenceStage stage)
        {
            return stage == EmergenceStage.Climbing;
        }

        internal static bool CutShort(EmergenceStage stage)
        {
            return stage != EmergenceStage.Out;
        }

        internal static bool HoldsSound(bool isServer)
        {
            return !isServer;
        }

        /// <summary>
        /// Classifies a nav-mesh sample. A failed sample, or a NaN or infinite distance, gives
        /// NoNavMesh. Otherwise distances up to StandToleranceMeters count as on the point: 0.25
        /// gives OnStandPoint and 0.3 gives Snapped.
        /// </summary>
        internal static StandResult Stand(bool sampled, float distanceFromStandPoint)
        {
            if (!sampled
                || float.IsNaN(distanceFromStandPoint)
                || float.IsInfinity(distanceFromStandPoint))
                return StandResult.NoNavMesh;
            return distanceFromStandPoint <= StandToleranceMeters
                ? StandResult.OnStandPoint
                : StandResult.Snapped;
        }

        /// <summary>
        /// Hunting at the end needs both a usable stand point (on it or snapped) and an agent
        /// already on the nav mesh.
        /// </summary>
        internal static bool HuntsAtEnd(
            StandResult stand,
            bool agentOnNavMesh)
        {
            return stand != StandResult.NoNavMesh && agentOnNavMesh;
        }
    }

    // The whole host -> client replication payload: the stage as a byte
    // plus the server's own clock and pose.
    internal struct EmergenceSnapshot : INetworkSerializable, IEquatable<EmergenceSnapshot>
    {
        /// <summary>
        /// Kept as a byte for the wire; CurrentStage casts it back to the enum.
        /// </summary>
        internal byte Stage;
        internal double Start;
        internal Vector3 Position;
        internal float Yaw;
        internal Vector3 Drop;

        internal EmergenceStage CurrentStage => (EmergenceStage)Stage;

        /// <summary>
        /// Reading and writing walk the fields in this same order, so reordering or inserting a
        /// field changes the wire format at both ends.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer)
            where T : IReaderWriter
        {
            serializer.SerializeValue(ref Stage);
            serializer.SerializeValue(ref Start);
            serializer.SerializeValue(ref Position);
            serializer.SerializeValue(ref Yaw);
            serializer.SerializeValue(ref Drop);
        }

        /// <summary>
        /// Compares field by field. double.Equals and float.Equals treat NaN as equal to NaN, so a
        /// NaN field does not make a snapshot unequal to its own copy.
        /// </summary>
        public bool Equals(EmergenceSnapshot other)
        {
            return Stage == other.Stage
                && Start.Equals(other.Start)
                && Position.Equals(other.Position)
                && Yaw.Equals(other.Yaw)
                && Drop.Equals(other.Drop);
        }
    }

    internal static class EmergenceTimeline
    {
        internal const float FramesPerSecond = 60f;
        internal const float ClipSeconds = 4.05f;

        /// <summary>
        /// Nine groups: the eight listed in GroupBones plus RestGroup, which takes every bone they
        /// do not name.
        /// </summary>
        internal const int GroupCount = 9;

        internal const int RestGroup = 8;
        /// <summary>
        /// 0x1FF has the low nine bits set, one bit per group, which is the mask with every group
        /// shown.
        /// </summary>
        internal const int AllGroups = 0x1FF;

        /// <summary>
        /// Linear search over the listed groups. The first group naming the bone wins, and any
        /// unknown name falls into RestGroup (8).
        /// </summary>
        internal static int GroupOf(string boneName)
        {
            for (int group = 0; group < GroupBones.Length; group++)
                foreach (string name in GroupBones[group])
                    if (name == boneName) return group;
            return RestGroup;
        }

        internal static string GroupBoneNames(int group)
        {
            return string.Join(", ", GroupBones[group]);
        }

        internal static float RevealSeconds(int group)
        {
            return RevealFrames[group] / FramesPerSecond;
        }

        /// <summary>
        /// Builds a bit mask with bit n set once group n's reveal time has passed. At 0.5 s (30
        /// frames), groups 0, 1 and 2 (frames 16, 1 and 24) are shown, giving 7.
        /// </summary>
        internal static int ShownGroups(float clipSeconds)
        {
            int shown = 0;
            for (int group = 0; group < GroupCount; group++)
                if (RevealSeconds(group) <= clipSeconds) shown |= 1 << group;
            return shown;
        }

        internal static bool IsShown(int shownGroups, int group)
        {
            return (shownGroups & (1 << group)) != 0;
        }

        static readonly string[][] GroupBones =
        {
            new[] { "MiddleTorso", "UpperTorso" },
            new[] { "NeckHead", "NeckTail", "Head", "Mouth" },
            new[] { "UpperArm.L", "LowerArm.L", "Needle.L" },
            new[] { "UpperArm.R", "LowerArm.R", "Needle.R" },
            new[] { "LowerTorso", "Waist" },
            new[] { "UpperLeg.L", "UpperLeg.R" },
            new[] { "LowerLeg.R" },
            new[] { "LowerLeg.L" }
        };

        const float StandModelX = 0f;
        const float StandModelZ = 0.8594f;

        /// <summary>
        /// Reveal frame per group, indexed like GroupBones with RestGroup last, and read at 60
        /// frames per second.
        /// </summary>
        static readonly int[] RevealFrames =
        {
            16, 1, 24, 32, 62, 98, 122, 146, 243
        };
        static readonly int[] StepFrames = { 58, 82, 152, 178 };

        #region Timeline

        internal const float ResyncSeconds = 0.25f;

        internal const int DescentStartFrame = 62;
        internal const int DescentEndFrame = 152;

        internal const float DescentStartSeconds =
            DescentStartFrame / FramesPerSecond;
        internal const float DescentEndSeconds =
            DescentEndFrame / FramesPerSecond;

        /// <summary>
        /// Counts the step times at or before the clock. At 1.0 s only frame 58 has passed, so it
        /// returns 1.
        /// </summary>
        internal static int StepsPassed(float clipSeconds)
        {
            int passed = 0;
            for (int index = 0; index < StepCount; index++)
                if (StepSeconds(index) <= clipSeconds) passed++;
            return passed;
        }

        internal static float StepSeconds(int index)
        {
            return StepFrames[index] / FramesPerSecond;
        }

        /// <summary>
        /// Clamps the server's elapsed time into the clip. Zero, negative or NaN give 0, and
        /// anything from ClipSeconds up gives 4.05, so a late joiner never starts past the end.
        /// </summary>
        internal static float ClockAtJoin(double elapsedServerSeconds)
        {
            if (!(elapsedServerSeconds > 0d)) return 0f;
            return elapsedServerSeconds >= ClipSeconds
                ? ClipSeconds
                : (float)elapsedServerSeconds;
        }

        /// <summary>
        /// True when the local clock trails the server by more than ResyncSeconds. A clock of 1.0
        /// against an elapsed 1.3 is 0.3 behind, so it returns true.
        /// </summary>
        internal static bool Behind(float clock, double elapsedServerSeconds)
        {
            return ClockAtJoin(elapsedServerSeconds) - clock > ResyncSeconds;
        }

        internal static bool Finished(float clock)
        {
            return clock >= ClipSeconds;
        }

        /// <summary>
        /// A sound is joined only while the clock is inside its length, so a late joiner skips
        /// sounds that would already have ended.
        /// </summary>
        internal static bool SoundJoins(float clock, float soundSeconds)
        {
            return clock >= 0f && clock < soundSeconds;
        }

        /// <summary>
        /// Maps the clock to 0..1 across the clip. 2.025 s gives 0.5, and NaN or a negative clock
        /// gives 0.
        /// </summary>
        internal static float NormalizedTime(float clock)
        {
            if (!(clock > 0f)) return 0f;
            return clock < ClipSeconds ? clock / ClipSeconds : 1f;
        }

        /// <summary>
        /// Smoothstep between frames 62 and 152, which is about 1.033 s to 2.533 s, a 1.5 s span.
        /// At 1.783 s u is 0.5 and so is the result; outside the span it clamps to 0 or 1.
        /// </summary>
        internal static float DescentFraction(float clipSeconds)
        {
            if (!(clipSeconds > DescentStartSeconds)) return 0f;
            if (clipSeconds >= DescentEndSeconds) return 1f;
            float span = DescentEndSeconds - DescentStartSeconds;
            float u = (clipSeconds - DescentStartSeconds) / span;
            return u * u * (3f - (2f * u));
        }

        internal const int StepCount = 4;
        #endregion

        /// <summary>
        /// Moves the position a fixed distance along the yaw-turned local forward axis; with yaw 0
        /// only z grows.
        /// </summary>
        internal static void StandPoint(
            float x,
            float z,
            float yawDegrees,
            out float standX,
            out float standZ)
        {
            AddTurned(x, z, 0d, 1.1000319719314575,
                yawDegrees, out standX, out standZ);
        }

        internal static void StandPointAfterDrop(
            float x,
            float z,
            float dropX,
            float dropZ,
            float yawDegrees,
            out float standX,
            out float standZ)
        {
            StandPoint(
                x + dropX,
                z + dropZ,
                yawDegrees,
                out standX,
                out standZ);
        }

        /// <summary>
        /// Takes the stand point after the drop and adds a local offset turned by the same yaw.
        /// Height is not rotated: it is simply y plus dropY plus offsetY.
        /// </summary>
        internal static void PointAtStand(
            float x,
            float y,
            float z,
            float dropX,
            float dropY,
            float dropZ,
            float yawDegrees,
            float offsetX,
            float offsetY,
            float offsetZ,
            out float pointX,
            out float pointY,
            out float pointZ)
        {
            float standX, standZ;
            StandPointAfterDrop(
                x,
                z,
                dropX,
                dropZ,
                yawDegrees,
                out standX,
                out standZ);
            AddTurned(standX, standZ, offsetX, offsetZ,
                yawDegrees, out pointX, out pointZ);
            pointY = y + dropY + offsetY;
        }

        /// <summary>
        /// Rotates a local (x, z) offset about the vertical axis by the yaw and adds it. With yaw
        /// 90, offset (0, 1) adds (1, 0) and offset (1, 0) adds (0, -1). The math runs in double
        /// and is cast back to float only at the end.
        /// </summary>
        static void AddTurned(
            float x,
            float z,
            double offsetX,
            double offsetZ,
            float yawDegrees,
            out float resultX,
            out float resultZ)
        {
            double radians = yawDegrees * (Math.PI / 180d);
            double sin = Math.Sin(radians);
            double cos = Math.Cos(radians);
            resultX = (float)(x + offsetX * cos + offsetZ * sin);
            resultZ = (float)(z - offsetX * sin + offsetZ * cos);
        }
    }
}
