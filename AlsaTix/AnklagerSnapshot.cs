/*
 * Byte-backed enums for deeds, enemy fates, actor kinds, favor tiers and crime kinds; each
 * defaults to its first member, such as None, Spared or Neutral.
 */
namespace AlsaTix;

using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

internal enum AnklagerDeed : byte
{
    None,
    StoppedWrongdoer,
    SavedSomeone,
    SlewMonster,
}

internal enum AnklagerEnemyFate : byte
{
    Spared,
    Damaged,
    Killed,
    Removed,
}

internal enum AnklagerActorKind : byte
{
    None,
    Player,
    Enemy,
}

internal enum AnklagerFavorTier : byte
{
    Neutral,
    Liked,
    Cherished,
}

internal enum AnklagerCrimeKind : byte
{
    Injury,
    SeriousInjury,
    Murder,
}
