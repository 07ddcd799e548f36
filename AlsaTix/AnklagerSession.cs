/*
 * Byte-backed ship-watch notes and exit reasons, defaulting to None and Completed.
 */
namespace AlsaTix;

using Unity.Netcode;

internal enum AnklagerShipWatchNote : byte
{
    None,
    Start,
    Settled,
}

internal enum AnklagerExit : byte
{
    Completed,
    Interrupted,
    SubjectLost,
    Faulted,
    Shutdown,
}
