/*
 * Byte-backed mood and perception enums whose defaults are Calm and None.
 */
namespace AlsaTix;

using GameNetcodeStuff;
using UnityEngine;

internal enum AnklagerMood : byte
{
    Calm,
    Suspicious,
    Angry,
    Furious,
}

internal enum AnklagerPerception : byte
{
    None,
    Seen,
    HeardAndConfirmed,
    Sensed,
}
