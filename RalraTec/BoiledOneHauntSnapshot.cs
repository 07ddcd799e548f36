/*
 * Serializes one server broadcast through Unity Netcode's BufferSerializer; the same method writes
 * and reads, so fields go in a fixed order that both sides share.
 */
using System;
using Unity.Netcode;
using UnityEngine;

namespace RalraTec
{
    /// <summary>
    /// One server broadcast: the authoritative state and the body transform in one struct, so a watcher
    /// can never combine this placement's state with another placement's position.
    /// </summary>
    internal struct BoiledOneHauntSnapshot : INetworkSerializable, IEquatable<BoiledOneHauntSnapshot>
    {
        public BoiledOneHauntState State;
        public Vector3 Position;
        public float Yaw;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            // Enums and the slot are narrowed to one byte each on the wire; TargetSlot must fit in
            // -128 to 127, and -1 survives as an sbyte.
            byte phase = (byte)State.Phase;
            sbyte targetSlot = (sbyte)State.TargetSlot;
            byte killTrigger = (byte)State.KillTrigger;
            serializer.SerializeValue(ref phase);
            serializer.SerializeValue(ref targetSlot);
            serializer.SerializeValue(ref State.TargetInShip);
            serializer.SerializeValue(ref State.Placed);
            serializer.SerializeValue(ref State.InstantPlacement);
            serializer.SerializeValue(ref State.Placement);
            serializer.SerializeValue(ref killTrigger);
            serializer.SerializeValue(ref State.CountdownSeconds);
            serializer.SerializeValue(ref State.CountdownEndTime);
            serializer.SerializeValue(ref State.FrozenTime);
            serializer.SerializeValue(ref State.RestEndTime);
            serializer.SerializeValue(ref Position);
            serializer.SerializeValue(ref Yaw);
            // When reading, the locals now hold received bytes and are widened back into the
            // state.
            if (serializer.IsReader)
            {
                State.Phase = (BoiledOnePhase)phase;
                State.TargetSlot = targetSlot;
                State.KillTrigger = (BoiledOneKillTrigger)killTrigger;
            }
        }

        public bool Equals(BoiledOneHauntSnapshot other)
        {
            // Exact comparison of the float position and yaw, so any movement makes two snapshots
            // unequal.
            return State.Equals(other.State) && Position.Equals(other.Position) && Yaw.Equals(other.Yaw);
        }

        public override bool Equals(object obj) => obj is BoiledOneHauntSnapshot other && Equals(other);

        /// <summary>
        /// Hashes the same three fields that Equals compares.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(State, Position, Yaw);
    }
}
