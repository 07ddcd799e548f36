/*
 * Byte-backed enum naming five one-off Anklager burst kinds.
 */
namespace AlsaTix;


internal enum AnklagerBurst : byte
{
    TeleportOut,
    TeleportIn,
    Blast,
    Rebuke,
    Death,
}
