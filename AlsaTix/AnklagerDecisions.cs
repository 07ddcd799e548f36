/*
 * Byte-backed eye-mode and reaction enums whose default values are Calm and None.
 */
namespace AlsaTix;

using UnityEngine;

internal enum AnklagerEyeMode : byte
{
    Calm,
    Suspicious,
    Stare,
    Furious,
    Charging,
}

internal enum AnklagerReactionChoice : byte
{
    None,
    GraveWitness,
    Protect,
    LightNotice,
}
