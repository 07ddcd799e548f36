/*
 * Bundles a target, its stage, blast readiness and nearby presence as plain fields, plus the drive
 * enum.
 */
namespace AlsaTix;

using GameNetcodeStuff;
using UnityEngine;

internal struct AnklagerBrainInputs
{
    internal AnklagerActor Target;
    internal AnklagerStage TargetStage;
    internal bool BlastReady;
    internal bool SomeoneNearby;
}

internal enum AnklagerDrive : byte
{
    Stage,
    Judgement,
    Protect,
    Witness,
}
