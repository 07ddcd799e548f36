using System;

namespace AlsaTix;

internal struct AnklagerWatcherMemory
{
    internal const float Never = -100000f;

    internal static AnklagerWatcherMemory Unseen { get; }
        = new AnklagerWatcherMemory { LastSeen = Never, LastTeleport = Never };

    internal bool Seeing;

    internal float LastSeen;

    internal int BlindTeleports;

    internal float LastTeleport;

    internal bool Perceive(bool seeing, float now)
    {
        Seeing = seeing;
        // Any sighting clears the blind-teleport count, so the wait starts over.
        if (seeing)
        {
            LastSeen = now;
            BlindTeleports = 0;
        }
        return seeing;
    }

    internal void Teleported(float now)
    {
        BlindTeleports++;
        LastTeleport = now;
    }

    // The judge may reappear only while the accused is out of the ship, and only once it has
    // stayed hidden past the growing wait.
    internal bool RecoveryMayTeleport(bool accusedInShip, float now)
        => !accusedInShip && BlindWaitOver(BlindTeleports, now - LastTeleport, 4f);

    /// <summary>
    /// With no blind teleport yet there is no wait. After that the wait doubles with each blind
    /// teleport, and the shift is capped at 16 so it cannot overflow. With 4 s and 2 blind
    /// teleports, more than 16 s must pass.
    /// </summary>
    internal static bool BlindWaitOver(int blindTeleports, float sinceTeleport, float lostSeconds)
        => blindTeleports <= 0 || sinceTeleport > lostSeconds * (1 << Math.Min(blindTeleports, 16));
}
