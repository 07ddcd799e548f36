/*
 * Works out where a rig's head and eyes should point and moves them there smoothly. Gains, saccade
 * sizes, delays and jitter come from tables or switches keyed by the eye mode. Wanted turns a
 * point in the eyes' frame into yaw and pitch in degrees, and Step eases the current angles
 * towards those values each frame. AnklagerPresentationAssets records, once, whether an asset and
 * its property can be used.
 */
using System;

namespace AlsaTix;

internal static class AnklagerPresentationAim
{
    internal const float HeadMaxYaw = 32f;
    internal const float HeadMaxPitch = 18f;
    internal const float EyeMaxYaw = 24f;
    internal const float EyeMaxPitch = 9f;
    internal const float BehindYaw = 120f;

    private static readonly float[] HeadGains = [1.4f, 0.8f, 4f, 7f, 3f];
    private static readonly float[] EyeGains = [16f, 5f, 20f, 26f, 30f];

    internal static float HeadGain(AnklagerEyeMode mode) => HeadGains[Index(mode)];
    internal static float EyeGain(AnklagerEyeMode mode) => EyeGains[Index(mode)];

    private static readonly float[] SaccadeUnits = [55f, 22f, 5f, 9f, 0f];

    internal static float Saccade(AnklagerEyeMode mode) => AnklagerUnits.Metres(SaccadeUnits[Index(mode)]);

    /// <summary>
    /// For random01 in 0..1, Calm waits 0.6 to 2.4 seconds and every other mode waits 0.35 to 1.3.
    /// </summary>
    internal static float SaccadeDelay(AnklagerEyeMode mode, float random01) =>
        mode == AnklagerEyeMode.Calm ? 0.6f + random01 * 1.8f : 0.35f + random01 * 0.95f;

    internal static float Jitter(AnklagerEyeMode mode) => mode switch
    {
        AnklagerEyeMode.Furious => AnklagerUnits.Metres(3.5f),
        AnklagerEyeMode.Charging => AnklagerUnits.Metres(1.2f),
        _ => 0f,
    };

    /// <summary>
    /// Relies on mode order: Stare and every mode after it.
    /// </summary>
    internal static bool FollowsAccused(AnklagerEyeMode mode) => mode >= AnklagerEyeMode.Stare;

    /// The point the eyes drift at, in the eyes' own frame; a point behind the rig is not
    /// looked at.
    internal static void Wanted(float forward, float side, float up, out float yaw, out float pitch)
    {
        // The point (1, 1, 0) gives yaw 45 and pitch 0. A yaw past 120 either way counts as
        // behind.
        yaw = (float)(Math.Atan2(side, forward) * (180.0 / Math.PI));
        pitch = (float)(Math.Atan2(up, Math.Sqrt(forward * forward + side * side)) * (180.0 / Math.PI));

        if (Math.Abs(yaw) > BehindYaw)
        {
            yaw = 0f;
            pitch = 0f;
        }
    }

    internal static void Step(ref float yaw, ref float pitch, float wantYaw, float wantPitch, float maxYaw, float maxPitch, float gain, float dt)
    {
        // The fraction 1 − e^(−gain·dt) makes the easing independent of frame rate: gain 4 over
        // 0.25 seconds covers about 63% of the gap. Only the target is clamped to the limits.
        float amount = 1f - (float)Math.Exp(-gain * dt);
        yaw += (Math.Clamp(wantYaw, -maxYaw, maxYaw) - yaw) * amount;
        pitch += (Math.Clamp(wantPitch, -maxPitch, maxPitch) - pitch) * amount;
    }

    /// <summary>
    /// Modes past the end of the tables fall back to the first entry.
    /// </summary>
    private static int Index(AnklagerEyeMode mode) => (int)mode < HeadGains.Length ? (int)mode : 0;

    internal static readonly float CalmGlance = AnklagerUnits.Metres(160f);

    internal static readonly float LookAhead = AnklagerUnits.Metres(300f);

    internal const float CalmGlanceChance = 0.3f;
}

internal static class AnklagerPresentationAssets
{
    internal const string GlowColourProperty = "_UnlitColor";
    internal const string EmissionProperty = "_EmissiveColor";

    /// Returns whether the asset is ready; the first call decides it once.
    internal static bool Resolve(ref AnklagerAssetUse use, bool present, bool hasProperty, out bool logNow)
    {
        // logNow is set only on the deciding call, and only when the asset exists but lacks the
        // property. Later calls ignore present and hasProperty.
        logNow = false;
        if (use == AnklagerAssetUse.Unchecked)
        {
            use = present && hasProperty ? AnklagerAssetUse.Ready : AnklagerAssetUse.Off;
            logNow = present && !hasProperty;
        }

        return use == AnklagerAssetUse.Ready;
    }
}
