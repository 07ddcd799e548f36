using System;
using Unity.Netcode;

namespace SydeRio;

/// <summary>
/// The hunt's network state, written by the server and mirrored by every client: behaviour state,
/// posture, gait speed, the current attack and its impale, and the latest speech line. Fields are
/// mutable so the server edits a copy and publishes it only when <see cref="Equals(HuntSnapshot)"/>
/// says it changed. Write and read order in NetworkSerialize must stay identical on both sides.
/// </summary>
internal struct HuntSnapshot : INetworkSerializable, IEquatable<HuntSnapshot>
{
    /// <summary>No victim or impaled slot.</summary>
    internal const short NoVictim = -1;
    /// <summary>No attack kind (HuntAttackKind.None).</summary>
    internal const byte AttackNone = (byte)HuntAttackKind.None;
    // Impale states, valued as HuntImpaleState: Released is the fling, GentleDrop the drop.
    internal const byte ImpaleStateNone = (byte)HuntImpaleState.None;
    internal const byte ImpaleStatePinned = (byte)HuntImpaleState.Pinned;
    internal const byte ImpaleStateReleased = (byte)HuntImpaleState.Flung;
    internal const byte ImpaleStateGentleDrop = (byte)HuntImpaleState.Dropped;

    internal byte State;
    internal bool Crouched;
    internal bool Moving;
    internal short VictimSlot;
    internal byte AttackKind;
    /// <summary>Raised on every new attack; wraps at 255.</summary>
    internal byte CatchSeq;
    internal short ImpaledSlot;
    internal byte ImpaleState;
    /// <summary>Raised on every new impale; wraps at 255.</summary>
    internal byte ImpaleSeq;
    /// <summary>Speech line 1..7 of the latest <see cref="SpeechSeq"/>; 0 means none.</summary>
    internal byte SpeechLine;
    internal byte SpeechSeq;
    /// <summary>Target speed in centimetres per second.</summary>
    internal ushort MoveSpeedCm;

    /// <summary>Idle, standing still, no victim, no impale, no speech.</summary>
    internal static HuntSnapshot Initial => new HuntSnapshot
    {
        State = (byte)LocustState.Idle,
        VictimSlot = NoVictim,
        AttackKind = AttackNone,
        ImpaledSlot = NoVictim,
        ImpaleState = ImpaleStateNone,
    };

    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    {
        serializer.SerializeValue(ref State);
        serializer.SerializeValue(ref Crouched);
        serializer.SerializeValue(ref Moving);
        serializer.SerializeValue(ref VictimSlot);
        serializer.SerializeValue(ref AttackKind);
        serializer.SerializeValue(ref CatchSeq);
        serializer.SerializeValue(ref ImpaledSlot);
        serializer.SerializeValue(ref ImpaleState);
        serializer.SerializeValue(ref ImpaleSeq);
        serializer.SerializeValue(ref SpeechLine);
        serializer.SerializeValue(ref SpeechSeq);
        serializer.SerializeValue(ref MoveSpeedCm);
    }

    public bool Equals(HuntSnapshot other)
    {
        return State == other.State
            && Crouched == other.Crouched
            && Moving == other.Moving
            && VictimSlot == other.VictimSlot
            && AttackKind == other.AttackKind
            && CatchSeq == other.CatchSeq
            && ImpaledSlot == other.ImpaledSlot
            && ImpaleState == other.ImpaleState
            && ImpaleSeq == other.ImpaleSeq
            && SpeechLine == other.SpeechLine
            && SpeechSeq == other.SpeechSeq
            && MoveSpeedCm == other.MoveSpeedCm;
    }

    public override bool Equals(object obj) => obj is HuntSnapshot other && Equals(other);

    public override int GetHashCode()
    {
        HashCode hash = new HashCode();
        hash.Add(State); hash.Add(Crouched); hash.Add(Moving); hash.Add(VictimSlot);
        hash.Add(AttackKind); hash.Add(CatchSeq); hash.Add(ImpaledSlot); hash.Add(ImpaleState);
        hash.Add(ImpaleSeq); hash.Add(SpeechLine); hash.Add(SpeechSeq); hash.Add(MoveSpeedCm);
        return hash.ToHashCode();
    }
}
