/*
 * Plain data types for the ship-door sequence: stages, monitor stages, rules, flash outcomes, a
 * clock, and per-tick input snapshots. Each input struct carries player counts and the current
 * time as a double Now. The clock pairs each rule's Running flag with a Since timestamp and also
 * holds a probe cooldown deadline.
 */
using SydeRio.Broadcast;

namespace SydeRio.ShipDoor;

internal enum MonitorStage : byte
{
    None,
    FlashIdle,
    FlashStatic,
    FlashFace,
    Static,
    Picture,
    CrawlOut,
}

/// <summary>
/// Each timed rule keeps a bool beside its timestamp, so whether a timer is running never depends
/// on the timestamp's value.
/// </summary>
internal struct ShipDoorClock
{
    public bool Started;
    public double NearTvSince;
    public bool NobodyInsideRunning;
    public double NobodyInsideSince;
    public bool AllTvsOffRunning;
    public double AllTvsOffSince;
    public double ProbeCooldownUntil;
}

internal struct ShipDoorInputs
{
    public BroadcastPhase Phase;
    public bool Landed;
    public bool Available;
    public bool Near;
    public bool MonitorOff;
    public int Living;
    public int LivingInside;
    public int LivingInShip;
    public double Now;
}

internal enum ShipDoorRule : byte
{
    None,
    NobodyNearTv,
    NobodyInside,
    AllTvsOff,
}

internal enum ShipDoorStage : byte
{
    Idle,
    Flashing,
    Sequence,
    Emerging,
    Done,
    Aborted,
}

/// <summary>
/// Besides the absolute time Now, this carries DeltaSeconds for the step, which the flash Charge
/// and MonitorOffSeconds figures can accumulate over.
/// </summary>
internal struct ShipFlashInputs
{
    public bool Landed;
    public bool Dead;
    public bool MonitorOff;
    public int Living;
    public int LivingInShip;
    public float DeltaSeconds;
    public double Now;
}

internal enum ShipFlashOutcome : byte
{
    Continue,
    ClearedByPowerOff,
    Cancelled,
    CommitSequence,
}

internal struct ShipFlashState
{
    public float Charge;
    public float MonitorOffSeconds;
    public bool MonitorOff;
}
