using System;

namespace SydeRio.Broadcast;

/// <summary>
/// Deterministic, Unity-free rules for the facility-wide multi-TV broadcast.
/// The state machine lives in BroadcastState; per-TV phase/PhaseStart live in
/// TvSlotState. Broadcast-level Charge remains the aggregate ready gate even when
/// several TVs are ON.
/// </summary>
internal static class BroadcastRules
{
    /// <summary>A CRT powering on shows static for this long before the picture.</summary>
    internal const float StaticSeconds = 4f;
    internal const int StaticFrameCount = 12;
    internal const float StaticFrameRate = 12f;
    /// <summary>Speech broadcasts once every 15 seconds to every TV.</summary>
    internal const float SpeechIntervalSeconds = 15f;
    /// <summary>Each additional TV in a cycle starts this much later in the clip.</summary>
    internal const float SpeechTvStaggerSeconds = 5f;

    /// <summary>
    /// Fresh round / full TV restore: slot 0 ON, every other slot OFF, charge 0,
    /// and zero accepted TV suppressions. With more than one TV the first wake is
    /// scheduled from the caller's delay.
    /// </summary>
    internal static BroadcastState Begin(
        int tvCount, double now, double nextReactivationDelay, BroadcastSettings cfg)
    {
        // Same clamp as BroadcastSettings.Create, because the caller may pass a raw count.
        int tvs = tvCount < 1 ? 1 : tvCount > BroadcastSettings.MaxTvSlots ? BroadcastSettings.MaxTvSlots : tvCount;
        // With a single TV there is nothing to wake, so NextReactivationAt stays +Infinity.
        var s = new BroadcastState
        {
            Phase = BroadcastPhase.On,
            PhaseStart = now,
            Charge = 0f,
            TvCount = tvs,
            SwitchOffs = 0,
            LastWokenTv = 0,
            LastSwitchedOffTv = -1,
            EmergeTvIndex = -1,
            NextReactivationAt = tvs > 1 ? now + SanitiseDelay(nextReactivationDelay, cfg) : double.PositiveInfinity
        };
        s.SetSlot(0, new TvSlotState { Phase = TvPhase.On, PhaseStart = now });
        for (int i = 1; i < tvs; i++)
            s.SetSlot(i, new TvSlotState { Phase = TvPhase.Off, PhaseStart = now });
        return s;
    }

    /// <summary>
    /// Advances charge, reactivation, and aggregate phase transition.
    /// Running while ON and OFF is deliberate: an all-off facility decays charge
    /// and still wakes TVs.
    /// </summary>
    internal static BroadcastState Advance(
        BroadcastState s, double now, float deltaSeconds, int watchedMask,
        BroadcastSettings cfg, int wakeRoll, double nextReactivationDelay)
    {
        // Ready, Broken and Gone are terminal here, and the state comes back unchanged.
        if (s.Phase != BroadcastPhase.On && s.Phase != BroadcastPhase.Off)
            return s;
        if (s.TvCount <= 0) return s;

        // A negative, NaN or infinite delta counts as zero, so a bad frame cannot drain charge or
        // jump straight to Ready.
        float dt = deltaSeconds > 0f && !float.IsNaN(deltaSeconds) && !float.IsInfinity(deltaSeconds)
            ? deltaSeconds
            : 0f;

        // Counts are taken before the wake below, so a TV woken this tick only starts adding
        // charge from the next tick.
        int onCount = s.CountInPhase(TvPhase.On);
        int offCount = s.CountInPhase(TvPhase.Off);

        if (onCount > 0)
        {
            bool watched = AnyOnTvWatched(s, watchedMask);
            float rateMul = ChargeRateMultiplier(onCount, watched, cfg);
            // Example: EmergeSeconds 120, two ON TVs (rate 1.5), one of them watched with
            // multiplier 2, gives rate 3 and a full charge in 40 s. A dt of 0.5 adds 0.0125.
            s.Charge = Math.Min(1f, s.Charge + (dt / cfg.EmergeSeconds) * rateMul);

            // Reaching 1 ends the tick with no wake. The timer is cleared because Advance no
            // longer runs once Ready.
            if (s.Charge >= 1f)
            {
                s.Charge = 1f;
                s.Phase = BroadcastPhase.Ready;
                s.PhaseStart = now;
                s.EmergeTvIndex = PickEmergeTv(s, watchedMask);
                s.NextReactivationAt = double.PositiveInfinity;
                return s;
            }
        }
        else if (cfg.OffChargeDecayPerSecond > 0f && dt > 0f)
        {
            s.Charge = Math.Max(0f, s.Charge - cfg.OffChargeDecayPerSecond * dt);
        }

        // A timer of +Infinity never fires, even when TVs are OFF.
        if (offCount > 0 && now >= s.NextReactivationAt)
        {
            int revived = PickTvToWake(s, wakeRoll);
            if (revived >= 0)
            {
                s.SetSlot(revived, new TvSlotState { Phase = TvPhase.On, PhaseStart = now });
                s.LastWokenTv = revived;
                if (s.Phase == BroadcastPhase.Off)
                {
                    s.Phase = BroadcastPhase.On;
                    s.PhaseStart = now;
                }
                // offCount is the count from before this wake, so offCount - 1 is the number still
                // OFF. When none remain the timer is cleared, and SwitchOff starts a new one.
                s.NextReactivationAt = offCount - 1 > 0
                    ? now + SanitiseDelay(nextReactivationDelay, cfg)
                    : double.PositiveInfinity;
            }
        }

        return s;
    }

    /// <summary>Charge rate for N ON TVs: 1.0 for one TV, +0.5 per extra ON, watched multiplier applied once.</summary>
    internal static float ChargeRateMultiplier(int onCount, bool watchedOn, BroadcastSettings cfg)
    {
        if (onCount <= 0) return 0f;
        // Example: 3 ON gives 1 + 0.5 * 2 = 2.0. With a watched multiplier of 1.5 that becomes
        // 3.0.
        float multi = 1f + BroadcastSettings.MultiTvChargeStep * (onCount - 1);
        return watchedOn ? multi * cfg.WatchedMultiplier : multi;
    }

    internal static bool AnyOnTvWatched(in BroadcastState s, int watchedMask)
    {
        for (int i = 0; i < s.TvCount; i++)
        {
            // Bit i of watchedMask marks TV i as watched. Bits at or above TvCount are ignored.
            if (s.GetSlot(i).Phase == TvPhase.On && (watchedMask & (1 << i)) != 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Pick the OFF TV to revive. LastSwitchedOffTv is excluded while at least one
    /// other alternative exists; if that is the only OFF left it may be revived.
    /// </summary>
    internal static int PickTvToWake(in BroadcastState s, int roll)
    {
        int alternatives = 0;
        for (int i = 0; i < s.TvCount; i++)
        {
            if (s.GetSlot(i).Phase == TvPhase.Off && i != s.LastSwitchedOffTv)
                alternatives++;
        }

        if (alternatives > 0)
        {
            // The double modulo maps negative rolls into 0..alternatives-1. For example, roll -7
            // with 3 alternatives gives (-1 + 3) % 3 = 2.
            int pick = ((roll % alternatives) + alternatives) % alternatives;
            for (int i = 0; i < s.TvCount; i++)
            {
                if (s.GetSlot(i).Phase != TvPhase.Off || i == s.LastSwitchedOffTv) continue;
                // pick counts down over the eligible slots in index order, and the pick-th
                // eligible slot is returned.
                if (pick-- == 0) return i;
            }
        }

        // Reached only when the most recently switched-off TV is the sole OFF TV.
        if (s.LastSwitchedOffTv >= 0 && s.LastSwitchedOffTv < s.TvCount
            && s.GetSlot(s.LastSwitchedOffTv).Phase == TvPhase.Off)
        {
            return s.LastSwitchedOffTv;
        }

        return -1;
    }

    /// <summary>
    /// Which TV should the locust visibly rise from? Preference:
    /// last woken/reactivated TV that is ON, watched; else any ON watched; else
    /// last woken/reactivated TV that is ON; else first ON; else a deterministic fallback.
    /// </summary>
    internal static int PickEmergeTv(in BroadcastState s, int watchedMask)
    {
        if (s.LastWokenTv >= 0 && s.LastWokenTv < s.TvCount
            && s.GetSlot(s.LastWokenTv).Phase == TvPhase.On
            && (watchedMask & (1 << s.LastWokenTv)) != 0)
        {
            return s.LastWokenTv;
        }

        for (int i = 0; i < s.TvCount; i++)
        {
            if (s.GetSlot(i).Phase == TvPhase.On && (watchedMask & (1 << i)) != 0)
                return i;
        }

        if (s.LastWokenTv >= 0 && s.LastWokenTv < s.TvCount
            && s.GetSlot(s.LastWokenTv).Phase == TvPhase.On)
        {
            return s.LastWokenTv;
        }

        for (int i = 0; i < s.TvCount; i++)
        {
            if (s.GetSlot(i).Phase == TvPhase.On) return i;
        }

        // Reached only when no slot is ON.
        return PickFallbackTv(s);
    }

    /// <summary>
    /// Deterministic fallback for a no-ON emergence: prefer LastWokenTv if in
    /// range; otherwise 0; -1 when there are no TVs.
    /// </summary>
    internal static int PickFallbackTv(in BroadcastState s)
    {
        if (s.TvCount <= 0) return -1;
        if (s.LastWokenTv >= 0 && s.LastWokenTv < s.TvCount) return s.LastWokenTv;
        return 0;
    }

    /// <summary>Host-side break: the emerge TV becomes Broken, every other slot Gone.</summary>
    internal static BroadcastState Break(BroadcastState s, int emergeTvIndex, double now)
    {
        // An out-of-range index, including -1, falls back to PickFallbackTv.
        int emerge = emergeTvIndex >= 0 && emergeTvIndex < s.TvCount
            ? emergeTvIndex
            : PickFallbackTv(s);

        s.Phase = BroadcastPhase.Broken;
        s.PhaseStart = now;
        s.EmergeTvIndex = emerge;
        s.NextReactivationAt = double.PositiveInfinity;

        // Slots at or above TvCount are left untouched.
        for (int i = 0; i < s.TvCount; i++)
        {
            var slotPhase = i == emerge ? TvPhase.Broken : TvPhase.Gone;
            s.SetSlot(i, new TvSlotState { Phase = slotPhase, PhaseStart = now });
        }

        return s;
    }

    /// <summary>Host-side departure: every slot becomes Gone.</summary>
    internal static BroadcastState Depart(BroadcastState s, double now)
    {
        s.Phase = BroadcastPhase.Gone;
        s.PhaseStart = now;
        s.EmergeTvIndex = -1;
        s.NextReactivationAt = double.PositiveInfinity;

        for (int i = 0; i < s.TvCount; i++)
            s.SetSlot(i, new TvSlotState { Phase = TvPhase.Gone, PhaseStart = now });

        return s;
    }

    /// <summary>
    /// Eligible only in BroadcastPhase ON or OFF, the index named a slot below TvCount,
    /// and that slot is currently ON.
    /// </summary>
    internal static bool CanSwitchOff(in BroadcastState s, int tvIndex)
    {
        if (s.Phase != BroadcastPhase.On && s.Phase != BroadcastPhase.Off) return false;
        if (tvIndex < 0 || tvIndex >= s.TvCount) return false;
        return s.GetSlot(tvIndex).Phase == TvPhase.On;
    }

    /// <summary>
    /// Accepted viewer-driven suppression. Other TVs remain ON, so aggregate charge
    /// continues. If every TV is now OFF, the broadcast becomes Off and needs a first
    /// reactivation timer.
    /// </summary>
    internal static BroadcastState SwitchOff(
        BroadcastState s, int tvIndex, double now, double nextReactivationDelay, BroadcastSettings cfg)
    {
        // Ineligible requests return the state unchanged and are not counted in SwitchOffs.
        if (!CanSwitchOff(s, tvIndex))
            return s;

        s.SetSlot(tvIndex, new TvSlotState { Phase = TvPhase.Off, PhaseStart = now });
        s.SwitchOffs++;
        s.LastSwitchedOffTv = tvIndex;

        // The last ON TV going dark turns the aggregate Off and replaces any pending timer with a
        // fresh one.
        if (s.CountInPhase(TvPhase.On) == 0)
        {
            s.Phase = BroadcastPhase.Off;
            s.PhaseStart = now;
            s.NextReactivationAt = now + SanitiseDelay(nextReactivationDelay, cfg);
        }
        else if (double.IsInfinity(s.NextReactivationAt)
                 || double.IsNaN(s.NextReactivationAt)
                 || s.NextReactivationAt <= now)
        {
            // A pending future wake is kept. A new timer starts only when none is pending or the
            // old one is stale, so repeated switch-offs do not keep pushing the wake back.
            s.NextReactivationAt = now + SanitiseDelay(nextReactivationDelay, cfg);
        }

        return s;
    }

    /// <summary>A TV shows a prompt only while ON and not manifested.</summary>
    internal static bool ShowsPrompt(TvPhase tvPhase, bool manifested) =>
        tvPhase == TvPhase.On && !manifested;

    internal static ScreenState Screen(TvPhase phase, double phaseStart, double now)
    {
        switch (phase)
        {
            case TvPhase.On:
                // A clock behind PhaseStart counts as 0 elapsed, so the screen shows static.
                double elapsed = Math.Max(0d, now - phaseStart);
                // Example: 3.9 s after switching on gives Static, and 4.0 s gives Picture.
                return elapsed < StaticSeconds ? ScreenState.Static : ScreenState.Picture;
            case TvPhase.Broken:
                return ScreenState.Broken;
            default:
                return ScreenState.Dark;
        }
    }

    /// <summary>Per-TV dirty check (no snapshot allocation per frame).</summary>
    internal static bool AnyTvChanged(in BroadcastState a, in BroadcastState b)
    {
        // Charge, SwitchOffs and the wake fields are not compared, so a change in charge alone
        // does not mark the state dirty.
        if (a.Phase != b.Phase || a.TvCount != b.TvCount || a.EmergeTvIndex != b.EmergeTvIndex)
            return true;
        for (int i = 0; i < b.TvCount; i++)
        {
            var sa = a.GetSlot(i);
            var sb = b.GetSlot(i);
            // Equals is used instead of != so that two NaN times compare as equal.
            if (sa.Phase != sb.Phase || !sa.PhaseStart.Equals(sb.PhaseStart))
                return true;
        }
        return false;
    }

    /// <summary>The current static frame (0..StaticFrameCount-1). Free with the clock.</summary>
    internal static int StaticFrame(double phaseStart, double now)
    {
        double elapsed = now - phaseStart;
        // The negated test also catches NaN, which returns frame 0.
        if (!(elapsed > 0d)) return 0;
        // Example: elapsed 2.5 s gives floor(30) = 30, and 30 % 12 = 6.
        return (int)((long)Math.Floor(elapsed * StaticFrameRate) % StaticFrameCount);
    }

    internal static double AudioPosition(double now, float clipLength)
    {
        // The negated test rejects zero, negative and NaN clip lengths.
        if (!(clipLength > 0f)) return 0d;
        // % keeps the sign of now, so a negative result is shifted into [0, clipLength). For
        // example, now -1 with a 10 s clip gives 9.
        double position = now % clipLength;
        return position >= 0d ? position : position + clipLength;
    }

    /// <summary>
    /// Discrete 15-second speech slot and its offset within it.
    /// </summary>
    internal static long SpeechSlot(double now) =>
        (long)Math.Floor(now / SpeechIntervalSeconds);

    internal static int SpeechClip(long slot, int clipCount)
    {
        if (clipCount <= 0) return -1;
        // The double modulo keeps negative slots in range, e.g. slot -1 with 3 clips gives clip 2.
        return (int)(((slot % clipCount) + clipCount) % clipCount);
    }

    /// <summary>
    /// The offset lies in [0, 15), e.g. now 37 is slot 2 with offset 7.
    /// </summary>
    internal static double SpeechOffset(double now) =>
        now - SpeechSlot(now) * SpeechIntervalSeconds;

    /// <summary>
    /// All TVs in a speech cycle start from one broadcast clock, but later TVs are
    /// deliberately 5, 10, then 15 seconds into that same slot/clip.
    /// </summary>
    internal static double SpeechTimeForTv(double now, int tvIndex) =>
        now + (tvIndex > 0 ? tvIndex * SpeechTvStaggerSeconds : 0d);

    /// <summary>
    /// Each later TV plays the next clip, e.g. slot 4, 3 clips, TV 2 gives clip 0. A negative index
    /// is treated as 0.
    /// </summary>
    internal static int SpeechClipForTv(long slot, int tvIndex, int clipCount) =>
        SpeechClip(slot + (tvIndex > 0 ? tvIndex : 0), clipCount);

    /// <summary>
    /// Non-positive or non-finite delays become ReactivationMinSeconds. Positive delays pass
    /// through without being clamped to the min/max range.
    /// </summary>
    private static double SanitiseDelay(double delay, BroadcastSettings cfg)
    {
        if (double.IsNaN(delay) || double.IsInfinity(delay) || delay <= 0d)
            return cfg.ReactivationMinSeconds;
        return delay;
    }
}
