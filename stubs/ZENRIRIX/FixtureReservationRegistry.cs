// Stand-in for the core mod's fixture reservation registry (ZENRIRIXCompany replacement): placed fixtures' boxes, refusing overlaps.
using System.Collections.Generic;
using UnityEngine;

namespace ZENRIRIXCompany.Facility.Interior.Placement
{
    public readonly struct FixtureReservationHandle
    {
        internal FixtureReservationHandle(int id)
        {
            Id = id;
        }

        public int Id { get; }

        /// <summary>The reservation is still held.</summary>
        public bool IsValid => Id != 0 && FixtureReservationRegistry.IsHeld(this);
    }

    public readonly struct FixtureReservationConflict
    {
        internal FixtureReservationConflict(string existingLabel, FixtureReservationHandle existingHandle, Vector3 existingPosition)
        {
            ExistingLabel = existingLabel;
            ExistingHandle = existingHandle;
            ExistingPosition = existingPosition;
        }

        /// <summary>The label of the reservation in the way.</summary>
        public string ExistingLabel { get; }
        public FixtureReservationHandle ExistingHandle { get; }
        public Vector3 ExistingPosition { get; }
    }

    /// <summary>One held reservation: a box standing on <see cref="Position"/> (its base centre), turned by <see cref="Rotation"/>.</summary>
    public sealed class FixtureReservation
    {
        internal FixtureReservation(int id, string label, FixtureFootprint footprint, Vector3 position, Quaternion rotation)
        {
            Id = id;
            Label = label;
            Footprint = footprint;
            Position = position;
            Rotation = rotation;
        }

        public int Id { get; }
        public string Label { get; }
        public FixtureFootprint Footprint { get; }
        public Vector3 Position { get; }
        public Quaternion Rotation { get; }
        public Vector3 Centre => Position + Rotation * new Vector3(0f, Footprint.Height * 0.5f, 0f);
        public Vector3 HalfExtents => Footprint.Size * 0.5f;
    }

    public static class FixtureReservationRegistry
    {
        private static readonly List<FixtureReservation> s_reservations = new List<FixtureReservation>();
        private static int s_nextId = 1;

        /// <summary>
        /// Reserves the box of <paramref name="footprint"/> standing on <paramref name="position"/>;
        /// refused (with the first reservation in the way) when it overlaps a held one. Boxes that
        /// only touch do not overlap.
        /// </summary>
        public static bool TryReserve(string label, FixtureFootprint footprint, Vector3 position, Quaternion rotation,
            out FixtureReservationHandle handle, out FixtureReservationConflict conflict)
        {
            var candidate = new FixtureReservation(0, label, footprint, position, rotation);
            foreach (FixtureReservation held in s_reservations)
            {
                if (Overlaps(candidate, held))
                {
                    handle = default;
                    conflict = new FixtureReservationConflict(held.Label, new FixtureReservationHandle(held.Id), held.Position);
                    return false;
                }
            }
            var reservation = new FixtureReservation(s_nextId++, label, footprint, position, rotation);
            s_reservations.Add(reservation);
            handle = new FixtureReservationHandle(reservation.Id);
            conflict = default;
            return true;
        }

        public static void Release(FixtureReservationHandle handle)
        {
            s_reservations.RemoveAll(r => r.Id == handle.Id);
        }

        public static bool IsHeld(FixtureReservationHandle handle)
        {
            return handle.Id != 0 && s_reservations.Exists(r => r.Id == handle.Id);
        }

        /// <summary>Every held reservation.</summary>
        public static IReadOnlyList<FixtureReservation> Reservations => s_reservations.ToArray();

        public static int Count => s_reservations.Count;

        /// <summary>Forgets every reservation (for hosts that start over in one process).</summary>
        public static void Clear()
        {
            s_reservations.Clear();
        }

        /// <summary>Separating-axis test of two oriented boxes; a gap or mere contact is no overlap.</summary>
        private static bool Overlaps(FixtureReservation a, FixtureReservation b)
        {
            Vector3[] axesA = { a.Rotation * Vector3.right, a.Rotation * Vector3.up, a.Rotation * Vector3.forward };
            Vector3[] axesB = { b.Rotation * Vector3.right, b.Rotation * Vector3.up, b.Rotation * Vector3.forward };
            Vector3 ea = a.HalfExtents;
            Vector3 eb = b.HalfExtents;
            Vector3 between = b.Centre - a.Centre;

            var tests = new List<Vector3>(15);
            tests.AddRange(axesA);
            tests.AddRange(axesB);
            foreach (Vector3 u in axesA)
            {
                foreach (Vector3 v in axesB)
                {
                    Vector3 cross = Vector3.Cross(u, v);
                    if (cross.sqrMagnitude > 1e-8f)
                    {
                        tests.Add(cross.normalized);
                    }
                }
            }

            foreach (Vector3 axis in tests)
            {
                float ra = ea.x * Mathf.Abs(Vector3.Dot(axesA[0], axis)) + ea.y * Mathf.Abs(Vector3.Dot(axesA[1], axis)) + ea.z * Mathf.Abs(Vector3.Dot(axesA[2], axis));
                float rb = eb.x * Mathf.Abs(Vector3.Dot(axesB[0], axis)) + eb.y * Mathf.Abs(Vector3.Dot(axesB[1], axis)) + eb.z * Mathf.Abs(Vector3.Dot(axesB[2], axis));
                if (Mathf.Abs(Vector3.Dot(between, axis)) >= ra + rb - 1e-4f)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
