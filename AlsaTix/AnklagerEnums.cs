using System;

namespace AlsaTix
{
    /// <summary>
    /// What the shell is doing. One behaviour per value, indexed by the byte, in the install order
    /// of AnklagerAI; Dormant is 0 (the default decision), and the quiet states Dormant, Observing
    /// and Suspicious come before every other.
    /// </summary>
    internal enum AnklagerState : byte
    {
        Dormant,
        Observing,
        Suspicious,
        Stalking,
        Enraged,
        Witnessing,
        Protecting,
        Judging,
        Attacking,
        Recovering,
    }

    /// <summary>
    /// How guilty an actor is, from no guilt to final judgement; ordered, 0..4.
    /// </summary>
    internal enum AnklagerStage : byte
    {
        Peaceful,
        Suspicious,
        Angry,
        Furious,
        FinalJudgement,
    }

    /// <summary>
    /// The creature's sounds, indexed by byte in the order of AnklagerAssetNames' sound table.
    /// </summary>
    internal enum AnklagerSound : byte
    {
        Blast,
        Bless,
        Charge,
        Death,
        DroneAngry,
        DroneCalm,
        DroneFurious,
        DroneSuspicious,
        FlashRing,
        GuiltTension,
        Heartbeat,
        JudgementToll,
        Notice,
        Rebuke,
        Recover,
        TeleportIn,
        TeleportOut,
        Whisper1,
        Whisper2,
        Whisper3,
        Witness,
    }

    /// <summary>
    /// Where a teleport should land relative to its target.
    /// </summary>
    internal enum AnklagerTeleportMode
    {
        Concealed,
        Behind,
        Protect,
        Judgement,
    }

    /// <summary>
    /// Where a watcher step moves to.
    /// </summary>
    internal enum AnklagerWatcherGoal
    {
        Hold,
        Point,
        Subject,
        FollowSpot,
        LastKnown,
        Lead,
    }

    /// <summary>
    /// How fast a watcher step moves.
    /// </summary>
    internal enum AnklagerWatcherPace
    {
        Peaceful,
        Stalking,
        Enraged,
    }

    /// <summary>
    /// Where a watcher step faces.
    /// </summary>
    internal enum AnklagerWatcherFacing
    {
        Ahead,
        Subject,
        SubjectWhileMoving,
        LookAround,
    }

    /// <summary>
    /// The one-off act a watcher step asks for; None (0) is a plain step.
    /// </summary>
    internal enum AnklagerWatcherAct
    {
        None,
        Wander,
        Rebuke,
        Teleport,
    }

    /// <summary>
    /// Phases of the witnessing sequence, Turn first.
    /// </summary>
    internal enum AnklagerWitnessPhase
    {
        Turn,
        Stare,
        Approach,
        Finished,
    }

    /// <summary>
    /// What a witnessing sequence step began.
    /// </summary>
    [Flags]
    internal enum AnklagerWitnessEvents
    {
        None = 0,
        StareBegins = 1,
        ApproachBegins = 2,
        Finished = 4,
    }

    /// <summary>
    /// How a watcher came to know of a crime.
    /// </summary>
    internal enum AnklagerWitnessSense
    {
        None,
        Seen,
        Sensed,
        Heard,
    }
}
