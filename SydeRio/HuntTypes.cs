/*
 * Holds the hunt's attack events, kinds and phases, animation clips and impale states. A struct
 * tracks a thrown corpse's timers, splatter count and flags.
 */
namespace SydeRio;

internal enum HuntAttackEvent : byte
{
    None,
    ReleaseFling,
    FinishWhiff,
    FinishKill,
    AbortDrop,
    AbortClean,
}

internal enum HuntAttackKind : byte
{
    None,
    ImpaleThrow,
    ImpaleSlam,
    ImpaleSweep,
    CrouchStab,
}

internal enum HuntAttackPhase : byte
{
    Idle,
    Windup,
    ActiveSwing,
    FollowThroughWhiff,
    ImpaledLift,
    PostRelease,
}

/// <summary>
/// Unlike the other enums here, this one keeps the default int backing.
/// </summary>
internal enum HuntClip
{
    None,
    Idle,
    Walk,
    Run,
    CrouchIdle,
    CrouchWalk,
    Jumpscare,
    ImpaleThrow,
    ImpaleSlam,
    ImpaleSweep,
    CrouchStab,
}

internal enum HuntImpaleState : byte
{
    None,
    Pinned,
    Flung,
    Dropped,
}

/// <summary>
/// Tracks elapsed, settled and cooldown time in seconds, together with a splatter count and
/// one-shot flags.
/// </summary>
internal struct HuntThrownCorpseState
{
    internal float ElapsedSeconds;
    internal float SettledSeconds;
    internal float CooldownRemaining;
    internal int SplatterCount;
    internal bool GibAttempted;
    internal bool Disarmed;
}
