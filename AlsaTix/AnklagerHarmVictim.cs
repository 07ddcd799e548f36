/*
 * Judge phases plus bit-flag events, so WantsTeleport together with WantsCrossing combines to 17.
 */
namespace AlsaTix;

using System;

internal enum AnklagerJudgePhase : byte
{
    Hunt,
    Prelude,
    Finished,
    GaveUp,
}

[Flags]
internal enum AnklagerJudgeEvents : byte
{
    None = 0,
    WantsTeleport = 1,
    PreludeBegins = 2,
    Finished = 4,
    GaveUp = 8,
    WantsCrossing = 16,
}
