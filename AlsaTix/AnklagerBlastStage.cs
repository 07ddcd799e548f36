/*
 * Declares blast phases, combinable blast events and the two blast kinds.
 */
namespace AlsaTix;

using System;
using GameNetcodeStuff;
using UnityEngine;

internal enum AnklagerBlastPhase : byte
{
    Charge,
    Hold,
    Release,
    Finished,
}

/// <summary>
/// Each event is its own bit, so Fire together with Finished reads 12.
/// </summary>
[Flags]
internal enum AnklagerBlastEvents : byte
{
    None = 0,
    HoldBegins = 1,
    ReleaseBegins = 2,
    Fire = 4,
    Finished = 8,
}

internal enum AnklagerBlastKind : byte
{
    Quick,
    Judgement,
}
