using System;
using Unity.Netcode;
using SydeRio.Broadcast;
using SydeRio.Emergence;

namespace SydeRio.ShipDoor;

// Times the Locust needs before it may emerge by the ship door. Zero switches an opportunity off.
internal readonly struct ShipDoorSettings
{
    /// <summary>
    /// Upper bound for the optional clocks; larger values, infinity included, clamp to it.
    /// </summary>
    internal const float MaxSeconds = 3600f;

    internal const float DefaultAllTvsOffShipProbeSeconds = 25f;
    internal const float DefaultShipFlashingEmergeSeconds = 18f;
    internal const float DefaultShipOffClearSeconds = 5f;
    internal const float DefaultShipProbeCooldownSeconds = 45f;
    internal const float MinFlashingEmergeSeconds = 3f;
    internal const float MaxFlashingEmergeSeconds = 300f;
    internal const float MinOffClearSeconds = 1f;
    internal const float MaxOffClearSeconds = 60f;
    internal const float MaxProbeCooldownSeconds = 600f;
    /// <summary>
    /// Crew aboard speeds charging: the default 18 s fill takes 18 / 1.25 = 14.4 s.
    /// </summary>
    internal const float InShipChargeMultiplier = 1.25f;
    /// <summary>
    /// With the monitor off, a full charge drains in 4 s.
    /// </summary>
    internal const float FlashOffDecayPerSecond = 0.25f;

    internal bool Enabled { get; }
    internal float NobodyNearTvSeconds { get; }
    internal float NobodyInsideSeconds { get; }
    internal float AllTvsOffShipProbeSeconds { get; }
    internal float ShipFlashingEmergeSeconds { get; }
    internal float ShipOffClearSeconds { get; }
    internal float ShipProbeCooldownSeconds { get; }

    /// <summary>
    /// Private, so every value passes through Create's sanitising.
    /// </summary>
    ShipDoorSettings(bool enabled, float nobodyNearTvSeconds, float nobodyInsideSeconds,
        float allTvsOffShipProbeSeconds, float shipFlashingEmergeSeconds,
        float shipOffClearSeconds, float shipProbeCooldownSeconds)
    {
        Enabled = enabled;
        NobodyNearTvSeconds = nobodyNearTvSeconds;
        NobodyInsideSeconds = nobodyInsideSeconds;
        AllTvsOffShipProbeSeconds = allTvsOffShipProbeSeconds;
        ShipFlashingEmergeSeconds = shipFlashingEmergeSeconds;
        ShipOffClearSeconds = shipOffClearSeconds;
        ShipProbeCooldownSeconds = shipProbeCooldownSeconds;
    }

    internal static ShipDoorSettings Create(bool enabled, float nobodyNearTvSeconds, float nobodyInsideSeconds,
        float allTvsOffShipProbeSeconds = DefaultAllTvsOffShipProbeSeconds,
        float shipFlashingEmergeSeconds = DefaultShipFlashingEmergeSeconds,
        float shipOffClearSeconds = DefaultShipOffClearSeconds,
        float shipProbeCooldownSeconds = DefaultShipProbeCooldownSeconds) =>
        new(enabled,
            SanitiseOptional(nobodyNearTvSeconds, MaxSeconds),
            SanitiseOptional(nobodyInsideSeconds, MaxSeconds),
            SanitiseOptional(allTvsOffShipProbeSeconds, MaxSeconds),
            SanitisePositive(shipFlashingEmergeSeconds, DefaultShipFlashingEmergeSeconds,
                MinFlashingEmergeSeconds, MaxFlashingEmergeSeconds),
            SanitisePositive(shipOffClearSeconds, DefaultShipOffClearSeconds, MinOffClearSeconds, MaxOffClearSeconds),
            SanitiseOptional(shipProbeCooldownSeconds, MaxProbeCooldownSeconds));

    /// <summary>
    /// NaN or negative means off (0); positive infinity clamps to max. For example, -5 gives 0 and
    /// 5000 gives 3600.
    /// </summary>
    static float SanitiseOptional(float seconds, float max)
    {
        if (float.IsNaN(seconds) || seconds < 0f) return 0f;
        return Math.Min(seconds, max);
    }

    /// <summary>
    /// These two cannot be switched off: zero or negative clamps up to min, and only NaN or
    /// infinity takes the fallback. For example, 0 flashing seconds becomes 3 and 1000 becomes 300.
    /// </summary>
    static float SanitisePositive(float seconds, float fallback, float min, float max)
    {
        if (float.IsNaN(seconds) || float.IsInfinity(seconds)) return fallback;
        return Math.Max(min, Math.Min(seconds, max));
    }
}

// The rules of the ship door, without Unity:
// which of the tape's conditions the clocks presently satisfy, and where a visit has stood.
internal static class ShipDoorRules
{
    // Landed and still on the surface. In flight, mid-land and after take-off, it does not apply.
    internal static bool Landed(bool shipHasLanded, bool shipIsLeaving, bool inShipPhase) =>
        shipHasLanded && !shipIsLeaving && !inShipPhase;

    // The phases on which the tape evaluates the ship door conditions.
    internal static bool Evaluates(BroadcastPhase phase) => phase is BroadcastPhase.On or BroadcastPhase.Off;

    // A door visit that is still standing: red lights, the picture on the screens, or the crawl out.
    internal static bool HoldsShipDoor(ShipDoorStage stage) =>
        stage is ShipDoorStage.Flashing or ShipDoorStage.Sequence or ShipDoorStage.Emerging;

    // Advances the clocks; returns the first condition now satisfied, in the conditions' priority.
    internal static ShipDoorRule Tick(ref ShipDoorClock clock, in ShipDoorInputs input, in ShipDoorSettings settings)
    {
        // Other phases freeze the clocks but keep their start stamps, so time spent there still
        // counts once evaluation resumes.
        if (!Evaluates(input.Phase)) return ShipDoorRule.None;

        // The near-TV clock counts from the first evaluated tick, not from time zero.
        if (!clock.Started)
        {
            clock.Started = true;
            clock.NearTvSince = input.Now;
        }

        // Being near restarts the count every tick.
        if (input.Near) clock.NearTvSince = input.Now;

        // Inside is judged where each one stands
        if (input.Living > 0 && input.LivingInside == 0)
        {
            // The stamp is set only on the transition, so an unbroken stretch accumulates.
            if (!clock.NobodyInsideRunning)
            {
                clock.NobodyInsideRunning = true;
                clock.NobodyInsideSince = input.Now;
            }
        }
        else
        {
            clock.NobodyInsideRunning = false;
        }

        // Every screen off, and someone actually on the ship
        if (input.Phase == BroadcastPhase.Off && input.LivingInShip > 0)
        {
            if (!clock.AllTvsOffRunning)
            {
                clock.AllTvsOffRunning = true;
                clock.AllTvsOffSince = input.Now;
            }
        }
        else
        {
            clock.AllTvsOffRunning = false;
        }

        // The clocks advance above even while these gates block, so a condition held long enough
        // fires on the first tick the gates open.
        if (!settings.Enabled || !input.Available || !input.Landed || input.Living <= 0) return ShipDoorRule.None;
        if (input.Now < clock.ProbeCooldownUntil || input.MonitorOff) return ShipDoorRule.None;

        // Checked in priority order; a setting of 0 switches its rule off.
        if (settings.NobodyNearTvSeconds > 0f && input.Now - clock.NearTvSince >= settings.NobodyNearTvSeconds)
            return ShipDoorRule.NobodyNearTv;
        if (settings.NobodyInsideSeconds > 0f && clock.NobodyInsideRunning
            && input.Now - clock.NobodyInsideSince >= settings.NobodyInsideSeconds)
            return ShipDoorRule.NobodyInside;
        if (settings.AllTvsOffShipProbeSeconds > 0f && clock.AllTvsOffRunning
            && input.Now - clock.AllTvsOffSince >= settings.AllTvsOffShipProbeSeconds)
            return ShipDoorRule.AllTvsOff;

        return ShipDoorRule.None;
    }

    internal static ShipFlashOutcome TickFlashing(
        ref ShipFlashState flash,
        ref ShipDoorClock clock,
        in ShipFlashInputs input,
        in ShipDoorSettings settings)
    {
        // Cancelling clears the flash state but leaves the clocks as they were.
        if (!input.Landed || input.Dead || input.Living <= 0)
        {
            flash = default;
            return ShipFlashOutcome.Cancelled;
        }

        // Negative, NaN or infinite deltas count as no time passing.
        float delta = input.DeltaSeconds > 0f && !float.IsNaN(input.DeltaSeconds) && !float.IsInfinity(input.DeltaSeconds)
            ? input.DeltaSeconds
            : 0f;
        flash.MonitorOff = input.MonitorOff;

        if (input.MonitorOff)
        {
            flash.Charge = Math.Max(0f, flash.Charge - ShipDoorSettings.FlashOffDecayPerSecond * delta);
            flash.MonitorOffSeconds += delta;
            // The off time must be unbroken, since any tick with the monitor on zeroes it.
            // Clearing restarts the near-TV clock, stops the others and sets a cooldown. For
            // example, at now 100 with a 45 s cooldown, Tick returns None until 145.
            if (flash.MonitorOffSeconds >= settings.ShipOffClearSeconds)
            {
                clock.Started = true;
                clock.NearTvSince = input.Now;
                clock.NobodyInsideRunning = false;
                clock.AllTvsOffRunning = false;
                clock.ProbeCooldownUntil = input.Now + settings.ShipProbeCooldownSeconds;
                flash = default;
                return ShipFlashOutcome.ClearedByPowerOff;
            }

            return ShipFlashOutcome.Continue;
        }

        flash.MonitorOffSeconds = 0f;
        float multiplier = input.LivingInShip > 0 ? ShipDoorSettings.InShipChargeMultiplier : 1f;
        // Charge per tick is delta over the fill time: 0.02 s of 18 s adds about 0.0011, or 0.0014
        // with crew aboard. Create keeps the fill time at 3 s or more.
        flash.Charge = Math.Min(1f, flash.Charge + (delta / settings.ShipFlashingEmergeSeconds) * multiplier);
        if (flash.Charge >= 1f)
        {
            flash.Charge = 1f;
            return ShipFlashOutcome.CommitSequence;
        }

        return ShipFlashOutcome.Continue;
    }

    /// <summary>
    /// A clock that is not running reports 0.
    /// </summary>
    internal static double HeldSeconds(in ShipDoorClock clock, ShipDoorRule rule, double now) => rule switch
    {
        ShipDoorRule.NobodyNearTv => clock.Started ? now - clock.NearTvSince : 0d,
        ShipDoorRule.NobodyInside => clock.NobodyInsideRunning ? now - clock.NobodyInsideSince : 0d,
        ShipDoorRule.AllTvsOff => clock.AllTvsOffRunning ? now - clock.AllTvsOffSince : 0d,
        _ => 0d
    };

    // Why a way out may not be made: no ship screen, a screen that is not the monitor wall (a Cozy ship), or no navigable mesh.
    internal static string? WayOutRefusal(bool screenFound, bool screenMatches, bool navMeshNear)
    {
        // Checks run in this order, and only the first failure is named.
        if (!screenFound) return "no ship map screen";
        if (!screenMatches) return "the map screen is not the vanilla monitor wall";
        if (!navMeshNear) return "no NavMesh within reach of the standing spot";
        return null;
    }

    // Whether to stand the Locust down at the entrance instead of inside the doorway.
    internal static bool Outside(ShipDoorStage stage, EmergenceStage emergence) =>
        stage is ShipDoorStage.Sequence or ShipDoorStage.Emerging or ShipDoorStage.Done
        && emergence != EmergenceStage.None;
}

// The ship door state, copied to everyone.
internal struct ShipDoorSnapshot : INetworkSerializable, IEquatable<ShipDoorSnapshot>
{
    /// <summary>
    /// Held as a byte for the wire and read through CurrentStage.
    /// </summary>
    internal byte Stage;
    internal double Start;
    internal float FlashCharge;
    internal bool MonitorOff;

    internal ShipDoorStage CurrentStage => (ShipDoorStage)Stage;

    /// <summary>
    /// Field order is the wire format, so reader and writer must match.
    /// </summary>
    public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
    {
        serializer.SerializeValue(ref Stage);
        serializer.SerializeValue(ref Start);
        serializer.SerializeValue(ref FlashCharge);
        serializer.SerializeValue(ref MonitorOff);
    }

    /// <summary>
    /// Exact comparison; float and double Equals treat NaN as equal to NaN.
    /// </summary>
    public bool Equals(ShipDoorSnapshot other) =>
        Stage == other.Stage && Start.Equals(other.Start) && FlashCharge.Equals(other.FlashCharge)
        && MonitorOff == other.MonitorOff;
}

// When the plain TV overlay arrives during a ship-door visit, and how long it holds.
// The durations are not synchronized numbers: each client reads its own screen against the host's stage.
internal static class ShipDoorTimeline
{
    /// <summary>
    /// Static runs from 0 to 3 s and the picture from 3 to 7 s, so the crawl-out is due at 7 = 3 +
    /// 4.
    /// </summary>
    internal const float StaticSeconds = 3f;
    internal const float PictureSeconds = 4f;
    internal const float CrawlOutSeconds = 7f;
    internal const float FlashCycleSeconds = 1.6f;
    internal const float HighChargeThreshold = 0.5f;

    internal static MonitorStage Stage(
        ShipDoorStage stage,
        bool landed,
        double elapsed,
        float flashCharge,
        bool monitorOff,
        EmergenceStage emergence)
    {
        if (!landed) return MonitorStage.None;

        if (stage == ShipDoorStage.Flashing)
        {
            // Once emergence begins, the flash is no longer drawn.
            if (emergence != EmergenceStage.None) return MonitorStage.None;
            if (monitorOff) return MonitorStage.FlashIdle;
            return FlashStage(elapsed, flashCharge);
        }

        if (stage != ShipDoorStage.Sequence && stage != ShipDoorStage.Emerging) return MonitorStage.None;
        if (emergence == EmergenceStage.Out) return MonitorStage.None;
        // Emerging, or a climb already under way, shows the crawl-out regardless of elapsed time.
        if (stage == ShipDoorStage.Emerging || emergence == EmergenceStage.Climbing) return MonitorStage.CrawlOut;
        // For example, elapsed 2.5 shows Static and 3.0 shows Picture.
        return elapsed >= StaticSeconds ? MonitorStage.Picture : MonitorStage.Static;
    }

    // The cut between static and face is timed; a high charge flashes twice per cycle.
    internal static MonitorStage FlashStage(double elapsed, float flashCharge)
    {
        // Negative, NaN or infinite elapsed counts as 0.
        double safeElapsed = elapsed > 0 && !double.IsNaN(elapsed) && !double.IsInfinity(elapsed) ? elapsed : 0;
        // Position within the 1.6 s cycle: elapsed 3.5 gives 3.5 − 2 × 1.6 = 0.3.
        double position = safeElapsed - Math.Floor(safeElapsed / FlashCycleSeconds) * FlashCycleSeconds;
        // A NaN charge takes the low-charge pattern.
        if (!float.IsNaN(flashCharge) && flashCharge >= HighChargeThreshold)
        {
            // Two bursts per cycle: static from 0 to 0.12, face to 0.32, static to 0.42, then
            // static from 0.80 to 0.90 and face to 1.04. The rest of the cycle is idle.
            if (position < 0.120) return MonitorStage.FlashStatic;
            if (position < 0.320) return MonitorStage.FlashFace;
            if (position < 0.420) return MonitorStage.FlashStatic;
            if (position is >= 0.80 and < 0.90) return MonitorStage.FlashStatic;
            if (position is >= 0.90 and < 1.04) return MonitorStage.FlashFace;
            return MonitorStage.FlashIdle;
        }

        // One burst: static from 0 to 0.14, face to 0.28, static to 0.36, then idle to 1.6.
        if (position < 0.140) return MonitorStage.FlashStatic;
        if (position < 0.280) return MonitorStage.FlashFace;
        if (position < 0.360) return MonitorStage.FlashStatic;
        return MonitorStage.FlashIdle;
    }

    // The delayed crawl-out snapshot has the same outcome as immediate host emergence.
    internal static bool CrawlOutDue(double elapsed) => elapsed >= CrawlOutSeconds;

    // Whether the stage replaces the TV's picture. Off and the flash's rest phase leave it alone.
    internal static bool RequiresTakeover(MonitorStage stage) =>
        stage is MonitorStage.Static or MonitorStage.Picture or MonitorStage.CrawlOut;

    // Whether the overlay is shown at this stage.
    internal static bool ShowsOverlay(MonitorStage stage) => stage != MonitorStage.None && stage != MonitorStage.FlashIdle;

    // Whether the loud hiss plays. A flash's rest phase is silent, as is the fall back to the TV.
    internal static bool Hiss(MonitorStage stage) => stage == MonitorStage.Static;

    internal static bool FlashHiss(MonitorStage stage) =>
        stage is MonitorStage.FlashStatic or MonitorStage.FlashFace;

    // Whether the picture breathes.
    internal static bool Breathes(MonitorStage stage) => stage == MonitorStage.Picture;

    // A line fits if it is not empty and ends within the picture.
    internal static bool LineFits(float seconds) => seconds > 0f && seconds < PictureSeconds;

    // The line that the picture plays at that start, drawn from the same seeded slot as
    // the outside TV: the ship screen is one apparition, so both lanes hear the same voice.
    // Clips longer than the picture are not offered at this placement at all.
    internal static int PictureLine(double start, float[] lineSeconds)
    {
        // Only lines shorter than the 4 s picture count; returns -1 when none fit.
        int candidates = 0;
        for (int i = 0; i < lineSeconds.Length; i++)
            if (LineFits(lineSeconds[i])) candidates++;
        if (candidates == 0) return -1;

        // The drawn number counts down over fitting lines only, so it indexes among the
        // candidates, not the whole array.
        int drawn = BroadcastRules.SpeechClip(BroadcastRules.SpeechSlot(start), candidates);
        for (int i = 0; ; i++)
        {
            if (LineFits(lineSeconds[i]) && drawn-- == 0) return i;
        }
    }

    // Whether the line is still being spoken at this offset into the picture, and how far in it is.
    internal static bool LineAt(double elapsed, float seconds, out double offset)
    {
        // The offset counts from the end of the static and is 0 before that; for example, elapsed
        // 5 gives 2.
        offset = Math.Max(0, elapsed - StaticSeconds);
        return offset < seconds;
    }

    // Whether the map screen shows the picture.
    internal static bool MapShowsPicture(MonitorStage stage) =>
        stage is MonitorStage.Picture or MonitorStage.FlashFace;

    /// <summary>
    /// Below 0.5 gives 0, 0.5 up to 0.85 gives 1, and 0.85 and up gives 2; for example, 0.6 gives
    /// 1.
    /// </summary>
    internal static byte FlashChargeBucket(float flashCharge)
    {
        float charge = TvScreenFlipbook.SanitizeCharge(flashCharge);
        if (charge >= 0.85f) return 2;
        return charge >= HighChargeThreshold ? (byte)1 : (byte)0;
    }

    internal static TvFlipbookSample MapFlipbook(MonitorStage stage, float flashCharge, double elapsedSeconds)
    {
        double elapsed = TvScreenFlipbook.SanitizeElapsed(elapsedSeconds);
        switch (stage)
        {
            case MonitorStage.FlashStatic:
            case MonitorStage.Static:
                return TvScreenFlipbook.SampleLoop(TvScreenStage.Static, elapsed);
            case MonitorStage.FlashFace:
            {
                float charge = TvScreenFlipbook.SanitizeCharge(flashCharge);
                // Same thresholds as FlashChargeBucket.
                if (charge < HighChargeThreshold)
                    return TvScreenFlipbook.SampleLoop(TvScreenStage.BackToWall, elapsed);
                return charge < 0.85f
                    ? TvScreenFlipbook.SampleSubRange(TvScreenStage.HittingGlass, TvScreenFlipbook.EarlyBreakFrameStart, TvScreenFlipbook.EarlyBreakFrameCount, TvScreenFlipbook.HittingGlassFps, elapsed)
                    : TvScreenFlipbook.SampleSubRange(TvScreenStage.HittingGlass, TvScreenFlipbook.IntenseBreakFrameStart, TvScreenFlipbook.IntenseBreakFrameCount, TvScreenFlipbook.HittingGlassFps, elapsed);
            }
            case MonitorStage.Picture:
            {
                // Progress through the picture: elapsed 5 gives (5 − 3) / 4 = 0.5.
                double progress = TvScreenFlipbook.SanitizeElapsed(elapsed - StaticSeconds) / PictureSeconds;
                return TvScreenFlipbook.SampleProgress(TvScreenStage.HittingGlass, progress);
            }
            case MonitorStage.CrawlOut:
                // The crawl-out reuses the high-charge face range.
                return TvScreenFlipbook.SampleSubRange(TvScreenStage.HittingGlass, TvScreenFlipbook.IntenseBreakFrameStart, TvScreenFlipbook.IntenseBreakFrameCount, TvScreenFlipbook.HittingGlassFps, elapsed);
            default:
                return TvScreenFlipbook.SampleFrame(TvScreenStage.Static, 0);
        }
    }

    internal static TvFlipbookSample SideFlipbook(double elapsedSeconds) =>
        TvScreenFlipbook.SampleLoop(TvScreenStage.Static, elapsedSeconds);
}
