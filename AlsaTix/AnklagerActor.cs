/*
 * Identifies one actor an anklager judges as a pair of kind and id that compares by value. Players
 * are built from a non-negative slot index and enemies from a network object id. FromWire rebuilds
 * either from a kind byte and an id, and maps any other byte to None.
 */
using System;
using GameNetcodeStuff;

namespace AlsaTix;

/// <summary>One thing an anklager judges. The index is a player's; a netcode id is an enemy's.</summary>
internal readonly struct AnklagerActor : IEquatable<AnklagerActor>
{
    internal static readonly AnklagerActor None;

    internal readonly AnklagerActorKind Kind;
    internal readonly ulong Id;

    internal AnklagerActor(AnklagerActorKind kind, ulong id)
    {
        Kind = kind;
        // The id is forced to zero for None, so every None equals the static None whatever id was
        // passed.
        Id = kind == AnklagerActorKind.None ? 0UL : id;
    }

    internal bool IsNone => Kind == AnklagerActorKind.None;
    internal bool IsPlayer => Kind == AnklagerActorKind.Player;
    internal bool IsEnemy => Kind == AnklagerActorKind.Enemy;

    /// <summary>
    /// A negative slot such as -1 gives None instead of wrapping to a huge unsigned id.
    /// </summary>
    internal static AnklagerActor Player(int slot) => slot < 0 ? None : new AnklagerActor(AnklagerActorKind.Player, (ulong)slot);

    internal static AnklagerActor Enemy(ulong networkObjectId) => new(AnklagerActorKind.Enemy, networkObjectId);

    internal static AnklagerActor FromWire(byte kind, ulong id) => kind switch
    {
        (byte)AnklagerActorKind.Player => new AnklagerActor(AnklagerActorKind.Player, id),
        (byte)AnklagerActorKind.Enemy => new AnklagerActor(AnklagerActorKind.Enemy, id),
        _ => None,
    };

    public bool Equals(AnklagerActor other) => Kind == other.Kind && Id == other.Id;
    public override bool Equals(object obj) => obj is AnklagerActor other && Equals(other);
    public override int GetHashCode() => (int)Kind * 397 ^ Id.GetHashCode();
    public static bool operator ==(AnklagerActor left, AnklagerActor right) => left.Equals(right);
    public static bool operator !=(AnklagerActor left, AnklagerActor right) => !left.Equals(right);
    public override string ToString() => Kind == AnklagerActorKind.None
        ? "nobody"
        : (Kind == AnklagerActorKind.Player ? "player " : "enemy ") + Id;
}
