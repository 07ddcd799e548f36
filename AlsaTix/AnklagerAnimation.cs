/*
 * Byte-backed enums naming the Anklager's animation clips and asset-use states.
 */
namespace AlsaTix;

internal enum AnklagerClip : byte
{
    Locomotion,
    Idle,
    Observe,
    Stare,
    Float,
    FloatFast,
    Charge,
    ChargeHold,
    Release,
    Recover,
}

internal enum AnklagerAssetUse : byte
{
    Unchecked,
    Ready,
    Off,
}
