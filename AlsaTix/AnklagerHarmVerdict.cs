/*
 * Byte-backed harm verdicts; Crime is zero, so a default verdict reads as Crime.
 */
namespace AlsaTix;

using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

internal enum AnklagerHarmVerdict : byte
{
    Crime,
    SenderNotOwner,
    NoWatcher,
    UnknownVictim,
    VictimGone,
    NoAttacker,
    SelfHarm,
    Judged,
    NotProtected,
    SelfDefence,
    StoppedAttacker,
    VictimGuilty,
    NotJudged,
    AttackerDead,
}
