/*
 * Holds the validated tuning values for the broadcast rules. Create is the only way to build an
 * instance: it clamps each raw input to a usable range or falls back to a default, and then passes
 * the results to the private constructor.
 */
using System;

namespace SydeRio.Broadcast;

internal sealed class BroadcastSettings
{
    internal const int MaxTvSlots = 6;
    internal const int DefaultFacilityTvCount = 3;
    internal const float DefaultEmergeSeconds = 120f;
    internal const float DefaultReactivationMinSeconds = 35f;
    internal const float DefaultReactivationMaxSeconds = 65f;
    internal const float DefaultOffChargeDecayPerSecond = 0.004f;
    internal const float DefaultTvAudioMaxDistance = 36f;
    internal const float MultiTvChargeStep = 0.5f;

    internal int FacilityTvCount { get; }
    internal float EmergeSeconds { get; }
    internal float WatchedMultiplier { get; }
    internal float ReactivationMinSeconds { get; }
    internal float ReactivationMaxSeconds { get; }
    internal float OffChargeDecayPerSecond { get; }

    private BroadcastSettings(
        int facilityTvCount,
        float emergeSeconds,
        float watchedMultiplier,
        float reactivationMinSeconds,
        float reactivationMaxSeconds,
        float offChargeDecayPerSecond)
    {
        FacilityTvCount = facilityTvCount;
        EmergeSeconds = emergeSeconds;
        WatchedMultiplier = watchedMultiplier;
        ReactivationMinSeconds = reactivationMinSeconds;
        ReactivationMaxSeconds = reactivationMaxSeconds;
        OffChargeDecayPerSecond = offChargeDecayPerSecond;
    }

    internal static BroadcastSettings Create(
        int facilityTvCount,
        float emergeSeconds,
        float watchedMultiplier,
        float reactivationMinSeconds,
        float reactivationMaxSeconds,
        float offChargeDecayPerSecond)
    {
        // Clamps to 1..MaxTvSlots, so 0 becomes 1 and 9 becomes 6.
        int tvCount = facilityTvCount < 1 ? 1 : facilityTvCount > MaxTvSlots ? MaxTvSlots : facilityTvCount;

        // A non-finite value takes the default, and a finite value below 1 is raised to 1, so the
        // rules' dt / EmergeSeconds never divides by zero.
        float emerge = IsFinite(emergeSeconds) ? Math.Max(1f, emergeSeconds) : DefaultEmergeSeconds;
        float watched = IsFinite(watchedMultiplier) ? Math.Max(1f, watchedMultiplier) : 1f;

        float min = IsFinite(reactivationMinSeconds)
            ? Math.Max(1f, reactivationMinSeconds)
            : DefaultReactivationMinSeconds;
        float max = IsFinite(reactivationMaxSeconds)
            ? Math.Max(1f, reactivationMaxSeconds)
            : DefaultReactivationMaxSeconds;
        // Inverted bounds are swapped rather than rejected, so min 70 and max 40 become 40..70.
        if (min > max)
        {
            float swap = min;
            min = max;
            max = swap;
        }

        // A NaN, infinite, zero or negative decay disables decay with 0, and values above 1 per
        // second are capped, so 2 becomes 1.
        float decay = IsFinite(offChargeDecayPerSecond) && offChargeDecayPerSecond > 0f
            ? Math.Min(1f, offChargeDecayPerSecond)
            : 0f;

        return new BroadcastSettings(tvCount, emerge, watched, min, max, decay);
    }

    /// <summary>
    /// Rejects NaN and both infinities.
    /// </summary>
    private static bool IsFinite(float value) =>
        !float.IsNaN(value) && !float.IsInfinity(value);
}
