/*
 * Holds per-kind tables for short-lived bursts, indexed by the burst kind's integer value, and
 * turns a burst's age into the sizes, brightness and alpha of its light and sprite. Progress p
 * runs from 0 at spawn to 1 at the kind's lifetime and drives each curve, so callers compute it
 * once per frame and pass it to the others. Blast bursts also shake the screen, with strength
 * falling linearly with distance and then mapped onto a small set of fixed shake levels.
 */
using System;

namespace AlsaTix;

internal static class AnklagerPresentationBursts
{
    // Each kind's lifetime, in seconds.
    private static readonly float[] Seconds = { 0.5f, 0.6f, 1f, 0.45f, 1.6f };
    /// <summary>
    /// Sizes are in source units and pass through AnklagerUnits.Metres, so 300 units become 5.715 m
    /// before scale.
    /// </summary>
    private static readonly float[] SizeUnits = { 300f, 380f, 1400f, 500f, 900f };
    private static readonly float[] Brightness = { 3f, 4f, 9f, 5f, 7f };

    internal static readonly float[] LightColour = { 1f, 242f / 255f, 220f / 255f };
    internal static readonly float[] SpriteColour = { 1f, 245f / 255f, 225f / 255f };

    /// <summary>
    /// The lookups below index the tables with no bounds check, so check this first; it covers the
    /// five table entries.
    /// </summary>
    internal static bool IsKnown(AnklagerBurst kind) => (int)kind < Seconds.Length;
    internal static bool Shows(AnklagerBurst kind, float scale) => IsKnown(kind) && scale > 0f;
    internal static float Duration(AnklagerBurst kind) => Seconds[(int)kind];

    // Later hooks decide from this whether the burst has ended.
    internal static float Progress(AnklagerBurst kind, float age) => age / Duration(kind);

    internal static float LightBrightness(AnklagerBurst kind, float scale, float p, float lightIntensity)
    {
        var vanish = 1f - p;
        // The light fades with the square of the remaining life, and the light setting is floored
        // so a zero setting still leaves a glow: kind 2 at scale 1, p 0.5 and setting 0 gives 9 ×
        // 0.25 × 0.2 = 0.45.
        return Brightness[(int)kind] * scale * vanish * vanish * Math.Max(lightIntensity, LightSettingFloor);
    }

    /// <summary>
    /// The radius grows from 0.6 to 1.0 of the size over the lifetime; kind 0 at p 0 is 180 units,
    /// 3.429 m.
    /// </summary>
    internal static float LightRadius(AnklagerBurst kind, float scale, float p)
        => AnklagerUnits.Metres(SizeUnits[(int)kind] * scale * (0.6f + 0.4f * p));

    internal static bool FollowsBody(AnklagerBurst kind) => kind != AnklagerBurst.Death;

    internal static float SpriteSide(AnklagerBurst kind, float scale, float p, float body)
    {
        // Blast sprites use 0.35 of the size and others 0.25, and the side grows from half of that
        // at spawn to 1.5 times at the end.
        var side = AnklagerUnits.Metres(SizeUnits[(int)kind] * scale * (kind == AnklagerBurst.Blast ? 0.35f : 0.25f) * (0.5f + p));
        return FollowsBody(kind) ? side * body : side;
    }

    /// <summary>
    /// Returning 0 from p 1 on keeps Pow away from a negative base; at p 0.75 the alpha is 0.25^1.5
    /// = 0.125.
    /// </summary>
    internal static float SpriteAlpha(float p) => p >= 1f ? 0f : (float)Math.Pow(1f - p, 1.5);

    // ----- Screen shake -----------------------------------------------------

    internal static float ShakeAmplitude(AnklagerBurst kind, float scale, float distance, float range)
    {
        // The range check also keeps the division below from dividing by zero.
        if (kind != AnklagerBurst.Blast || range <= 0f || distance >= range)
            return 0f;
        // A judgement-scale blast at half range gives 14 × 0.5 = 7, which VanillaShake maps to
        // level 1.
        return (scale >= JudgementShakeFrom ? JudgementShakeAmplitude : QuickShakeAmplitude) * (1f - distance / range);
    }

    // Vanilla has a few fixed shake strengths; the amplitude maps to the
    // nearest one, and readings that quiet do not shake at all.
    internal static int VanillaShake(float amplitude)
        => amplitude >= 10f ? 3 : amplitude >= 5f ? 1 : amplitude >= 1f ? 0 : -1;

    internal const float JudgementShakeFrom = 1.3f;
    internal const float QuickShakeAmplitude = 8f;
    internal const float JudgementShakeAmplitude = 14f;

    // ----- Spawn scale, source settings -------------------------------------

    internal const float ArrivalScale = 0.8f;
    /// <summary>
    /// LightBrightness never uses a light setting below this.
    /// </summary>
    internal const float LightSettingFloor = 0.2f;

}
