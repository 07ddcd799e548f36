/*
 * Six byte-backed phases, running from unplaced to gone.
 */
namespace SydeRio.Broadcast;

internal enum BroadcastPhase : byte
{
    Unplaced,
    On,
    Off,
    Ready,
    Broken,
    Gone,
}
