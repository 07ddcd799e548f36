/*
 * Byte-backed enums cover a TV's phase, placement progress, screen stage, spot-check verdict and
 * per-tick step. A slot struct pairs a phase with the time it began, stored as a double.
 */
namespace SydeRio.Broadcast;

internal enum TvPhase : byte
{
    None,
    On,
    Off,
    Broken,
    Gone,
}

internal enum TvPlacementStatus : byte
{
    Pending,
    Placed,
    GaveUp,
}

internal enum TvScreenStage : byte
{
    Static,
    EmptyRoom,
    BackToWall,
    HittingGlass,
}

internal struct TvSlotState
{
    public TvPhase Phase;
    public double PhaseStart;
}

internal enum TvSpotVerdict : byte
{
    Accepted,
    ObjectiveRoom,
    DoorwayView,
    Cluttered,
    CeilingTooLow,
    SeenByPlayer,
    TooNearEntrance,
    PlayerTooClose,
}

internal enum TvTickStep : byte
{
    Wait,
    Search,
    GiveUp,
}
