/*
 * Names five round moments, which RoundResetPatches hands to RoundReset.Raise.
 */
namespace ObnoTec.Shared;

internal enum RoundPoint
{
    SessionStarting,
    SessionStarted,
    PlayersReviving,
    PlayersRevived,
    SessionEnding,
}
