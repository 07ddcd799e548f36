/*
 * Bit-flag recovery events; both set together give the value 3.
 */
namespace AlsaTix;

using System;

[Flags]
internal enum AnklagerRecoveryEvents : byte
{
    None = 0,
    ReleaseEnds = 1,
    Finished = 2,
}
