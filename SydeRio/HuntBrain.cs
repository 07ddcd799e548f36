namespace SydeRio;

// One visible target, as seen this frame. Slot is the game's playerClientId. Pure
// data, so the brain below runs headless against synthesized sightings.
internal struct HuntSighting
{
    internal int Slot;
    internal float Distance;

    internal HuntSighting(int slot, float distance)
    {
        Slot = slot;
        Distance = distance;
    }
}

// Hunt brain: Roam -> Chase after a short notice delay; Chase retargets to the closest
// visible target and gives up after loseSeconds without a sighting.
internal sealed class HuntBrain
{
    // The gap a challenger needs before the pick changes; without it retargeting flickers.
    internal const float RetargetBuffer = 1.5f;
    /// <summary>
    /// Continuous sighting time needed in Roam before the chase starts.
    /// </summary>
    internal const float AcquireSeconds = 0.2f;

    internal int TargetSlot { get; private set; } = -1;
    internal float SecondsUnseen { get; private set; }
    internal float SecondsNoticing { get; private set; }

    private bool _noticing;

    internal void Reset()
    {
        TargetSlot = -1;
        SecondsUnseen = 0f;
        SecondsNoticing = 0f;
        _noticing = false;
    }

    // deltaTime is the same tick the counters count by. visible holds one entry per
    // visible target. Stunned freezes every counter and keeps the target.
    internal LocustState Tick(LocustState state, bool stunned, HuntSighting[] visible, int visibleCount, bool targetTargetable, float deltaTime, float loseSeconds)
    {
        // Stun is checked first, so it also freezes the Roam-to-Chase switch.
        if (stunned)
        {
            return state;
        }

        if (state == LocustState.Roam)
        {
            return TickRoam(visible, visibleCount, deltaTime);
        }

        if (state == LocustState.Chase)
        {
            return TickChase(visible, visibleCount, targetTargetable, deltaTime, loseSeconds);
        }

        return state;
    }

    private LocustState TickRoam(HuntSighting[] visible, int visibleCount, float deltaTime)
    {
        int closest = Closest(visible, visibleCount);
        if (closest < 0)
        {
            SecondsNoticing = 0f;
            _noticing = false;
            return LocustState.Roam;
        }

        if (!_noticing)
        {
            // The first sighting frame only starts the timer and adds nothing. Any frame with no
            // one visible resets it.
            _noticing = true;
            SecondsNoticing = 0f;
        }
        else
        {
            SecondsNoticing += deltaTime;
        }

        if (SecondsNoticing < AcquireSeconds)
        {
            return LocustState.Roam;
        }

        // Takes whoever is closest at acquisition, not whoever was first noticed.
        TargetSlot = visible[closest].Slot;
        SecondsUnseen = 0f;
        SecondsNoticing = 0f;
        _noticing = false;
        return LocustState.Chase;
    }

    private LocustState TickChase(HuntSighting[] visible, int visibleCount, bool targetTargetable, float deltaTime, float loseSeconds)
    {
        if (TargetSlot < 0)
        {
            // Reset also clears the notice timer, so Roam starts noticing from zero.
            Reset();
            return LocustState.Roam;
        }

        if (!targetTargetable)
        {
            Reset();
            return LocustState.Roam;
        }

        int closest = Closest(visible, visibleCount);
        if (closest >= 0)
        {
            // Any visible target clears the unseen timer, not only the current target.
            SecondsUnseen = 0f;
            int current = IndexOf(visible, visibleCount, TargetSlot);
            // The current target stays unless it is out of sight or a challenger is more than 1.5
            // closer. A target at 6 yields to a challenger at 4.4 but not to one at 4.6.
            if (current < 0 || (visible[closest].Slot != TargetSlot && visible[closest].Distance < visible[current].Distance - RetargetBuffer))
            {
                TargetSlot = visible[closest].Slot;
            }

            return LocustState.Chase;
        }

        SecondsUnseen += deltaTime;
        if (SecondsUnseen < loseSeconds)
        {
            return LocustState.Chase;
        }

        Reset();
        return LocustState.Roam;
    }

    private static int Closest(HuntSighting[] visible, int visibleCount)
    {
        // Ties keep the earliest entry. An empty or zero count returns -1.
        int best = -1;
        for (int i = 0; i < visibleCount; i++)
        {
            if (best < 0 || visible[i].Distance < visible[best].Distance)
            {
                best = i;
            }
        }

        return best;
    }

    private static int IndexOf(HuntSighting[] visible, int visibleCount, int slot)
    {
        for (int i = 0; i < visibleCount; i++)
        {
            if (visible[i].Slot == slot)
            {
                return i;
            }
        }

        return -1;
    }
}
