using Unity.Netcode;
using UnityEngine;

namespace SydeRio.Broadcast;

/// <summary>
/// Per-TV wire shape. A `double` phase clock keeps the server time at full
/// precision; position and yaw stay float.
/// </summary>
internal struct TvSlotSnapshot : INetworkSerializable, System.IEquatable<TvSlotSnapshot>
{
    internal byte Phase;
    internal double PhaseStart;

    internal Vector3 Position;     // audio 3D anchor
    internal float Yaw;            // degrees, y only

    internal TvPhase CurrentPhase => (TvPhase)Phase;
    internal TvPose Pose => new(Position, Yaw);

    /// <summary>
    /// The field order is the wire format, and reader and writer run this same sequence. Reordering
    /// it desynchronises peers.
    /// </summary>
    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    {
        serializer.SerializeValue(ref Phase);
        serializer.SerializeValue(ref PhaseStart);
        serializer.SerializeValue(ref Position);
        serializer.SerializeValue(ref Yaw);
    }

    public bool Equals(TvSlotSnapshot other) =>
        Phase == other.Phase
        && PhaseStart.Equals(other.PhaseStart)
        && Position.Equals(other.Position)
        && Yaw.Equals(other.Yaw);
}

/// <summary>
/// Facility-wide multi-TV broadcast state. The header carries the aggregate
/// fields, followed by only the slots below TvCount.
/// TvCount is clamped to 1..MaxTvSlots on both write and read so a corrupted
/// peer can't blow up the receiver; slots beyond TvCount are zeroed on read.
/// </summary>
internal struct BroadcastSnapshot : INetworkSerializable, System.IEquatable<BroadcastSnapshot>
{
    /// <summary>
    /// A byte cannot hold -1, so 255 marks "none". Real indices are 0..5.
    /// </summary>
    internal const byte NoTvIndex = 255;

    internal byte TvCount;            // 1..MaxTvSlots once written
    internal byte Phase;              // aggregate BroadcastPhase
    internal byte EmergeTvIndex;      // 255 = none
    internal float Charge;            // aggregate ready gate [0,1]
    internal bool Manifested;

    internal TvSlotSnapshot Slot0;
    internal TvSlotSnapshot Slot1;
    internal TvSlotSnapshot Slot2;
    internal TvSlotSnapshot Slot3;
    internal TvSlotSnapshot Slot4;
    internal TvSlotSnapshot Slot5;

    internal BroadcastPhase CurrentPhase => (BroadcastPhase)Phase;

    internal TvSlotSnapshot GetSlot(int index) => index switch
    {
        0 => Slot0,
        1 => Slot1,
        2 => Slot2,
        3 => Slot3,
        4 => Slot4,
        5 => Slot5,
        _ => default,
    };

    internal void SetSlot(int index, TvSlotSnapshot slot)
    {
        switch (index)
        {
            case 0: Slot0 = slot; break;
            case 1: Slot1 = slot; break;
            case 2: Slot2 = slot; break;
            case 3: Slot3 = slot; break;
            case 4: Slot4 = slot; break;
            case 5: Slot5 = slot; break;
        }
    }

    /// <summary>
    /// Placement time: build a snapshot holding the fixed poses and placement-time
    /// phases. Later slot changes use With() so poses never move.
    /// </summary>
    internal BroadcastSnapshot WithPoses(System.Collections.Generic.IReadOnlyList<TvPose> poses, in BroadcastState state)
    {
        // Starting from default zeroes every slot past the new count. Equals compares all six
        // slots, so stale data there would make snapshots differ.
        var snapshot = default(BroadcastSnapshot);
        // Manifested is not part of BroadcastState, so it is carried over from this snapshot.
        snapshot.Manifested = Manifested;

        // The pose count, not state.TvCount, sets the slot count. Null poses give 0, and more than
        // six are truncated.
        int count = poses != null ? System.Math.Min(poses.Count, BroadcastSettings.MaxTvSlots) : 0;
        snapshot.TvCount = (byte)count;
        for (int i = 0; i < count; i++)
        {
            var pose = poses[i];
            var tvSlot = state.GetSlot(i);
            snapshot.SetSlot(i, new TvSlotSnapshot
            {
                Phase = (byte)tvSlot.Phase,
                PhaseStart = tvSlot.PhaseStart,
                Position = pose.Position,
                Yaw = pose.Yaw
            });
        }

        snapshot.Phase = (byte)state.Phase;
        // An emerge index outside 0..count-1, including -1, is stored as NoTvIndex.
        snapshot.EmergeTvIndex = state.EmergeTvIndex >= 0 && state.EmergeTvIndex < count
            ? (byte)state.EmergeTvIndex
            : NoTvIndex;
        snapshot.Charge = state.Charge;
        return snapshot;
    }

    /// <summary>
    /// State change at the SAME fixed poses: refresh header + per-slot phases / times
    /// but keep Position/Yaw from the existing slots.
    /// </summary>
    internal BroadcastSnapshot With(in BroadcastState state)
    {
        // This works on a copy of this snapshot, so Position, Yaw and Manifested are kept and the
        // original is left unchanged.
        var snapshot = this;
        // The count comes from the placement-time TvCount, so state slots past it are ignored.
        int count = System.Math.Min((int)snapshot.TvCount, BroadcastSettings.MaxTvSlots);
        snapshot.Phase = (byte)state.Phase;
        snapshot.EmergeTvIndex = state.EmergeTvIndex >= 0 && state.EmergeTvIndex < count
            ? (byte)state.EmergeTvIndex
            : NoTvIndex;
        snapshot.Charge = state.Charge;
        for (int i = 0; i < count; i++)
        {
            var slot = snapshot.GetSlot(i);
            var tvSlot = state.GetSlot(i);
            slot.Phase = (byte)tvSlot.Phase;
            slot.PhaseStart = tvSlot.PhaseStart;
            snapshot.SetSlot(i, slot);
        }
        return snapshot;
    }

    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    {
        // The writer clamps a local copy and leaves the TvCount field as it is.
        byte tvCount = TvCount > BroadcastSettings.MaxTvSlots ? (byte)BroadcastSettings.MaxTvSlots : TvCount;
        serializer.SerializeValue(ref tvCount);
        if (serializer.IsReader)
        {
            // The reader clamps the received byte, e.g. 200 becomes 6, before it decides how many
            // slots to read.
            TvCount = tvCount > BroadcastSettings.MaxTvSlots ? (byte)BroadcastSettings.MaxTvSlots : tvCount;
            // The local copy is kept equal to the clamped field so the slot reads below use the
            // same count.
            tvCount = TvCount;
        }

        serializer.SerializeValue(ref Phase);
        serializer.SerializeValue(ref EmergeTvIndex);
        serializer.SerializeValue(ref Charge);
        serializer.SerializeValue(ref Manifested);

        // Only slots below the count go on the wire. The reader zeroes the rest so slots from an
        // earlier value do not survive and break Equals.
        if (tvCount > 0) Slot0.NetworkSerialize(serializer); else if (serializer.IsReader) Slot0 = default;
        if (tvCount > 1) Slot1.NetworkSerialize(serializer); else if (serializer.IsReader) Slot1 = default;
        if (tvCount > 2) Slot2.NetworkSerialize(serializer); else if (serializer.IsReader) Slot2 = default;
        if (tvCount > 3) Slot3.NetworkSerialize(serializer); else if (serializer.IsReader) Slot3 = default;
        if (tvCount > 4) Slot4.NetworkSerialize(serializer); else if (serializer.IsReader) Slot4 = default;
        if (tvCount > 5) Slot5.NetworkSerialize(serializer); else if (serializer.IsReader) Slot5 = default;
    }

    /// <summary>
    /// All six slots are compared, which relies on unused slots being zero.
    /// </summary>
    public bool Equals(BroadcastSnapshot other) =>
        TvCount == other.TvCount
        && Phase == other.Phase
        && EmergeTvIndex == other.EmergeTvIndex
        && Charge.Equals(other.Charge)
        && Manifested == other.Manifested
        && Slot0.Equals(other.Slot0)
        && Slot1.Equals(other.Slot1)
        && Slot2.Equals(other.Slot2)
        && Slot3.Equals(other.Slot3)
        && Slot4.Equals(other.Slot4)
        && Slot5.Equals(other.Slot5);
}
