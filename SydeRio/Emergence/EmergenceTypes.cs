/*
 * Two byte-backed enums: climb progress and the outcome of finding a stand point.
 */
namespace SydeRio.Emergence;

internal enum EmergenceStage : byte
{
    None,
    Climbing,
    Out,
}

internal enum StandResult : byte
{
    OnStandPoint,
    Snapped,
    NoNavMesh,
}
