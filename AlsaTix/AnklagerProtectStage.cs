/*
 * Protect phases plus bit-flag events; Rebuke together with Finished combines to 12.
 */
namespace AlsaTix;

using System;
using UnityEngine;

internal enum AnklagerProtectPhase : byte
{
    Face,
    Pursue,
    Stare,
    Finished,
}

[Flags]
internal enum AnklagerProtectEvents : byte
{
    None = 0,
    WantsTeleport = 1,
    PursueBegins = 2,
    Rebuke = 4,
    Finished = 8,
}
