using System;

namespace AlsaTix;

internal static class AnklagerPresentationGlow
{
    // After a level load `Time.deltaTime` can be the whole gap since the
    // last frame. Cap what one frame may claim.
    internal const float MaxFrameSeconds = 0.1f;
    /// <summary>
    /// At 2.5 per second a frame capped at 0.1 s moves the fade by at most 0.25.
    /// </summary>
    internal const float FadeRate = 2.5f; // the light's own 0.4 s
    internal const float FadeShownFrom = 0.5f;
    internal const float GlowSmoothing = 8f;
    internal const float MaxRenderGlow = 1.25f;
    internal const float LumensPerBrightness = 200f;
    internal const float SourceBindHeightMetres = 1.813f;

    // Every distance the standing light is shaped by is one written for the
    // two-metre creature it was copied from, so a body scale standing in
    // scales all of them with it.
    internal static float BodyScale(float bindHeightMetres)
        => bindHeightMetres > 0f ? bindHeightMetres / SourceBindHeightMetres : 1f;

    internal static float FrameSeconds(float dt)
        => Math.Clamp(dt, 0f, MaxFrameSeconds);

    internal static float FadeStep(float current, float target, float dt)
        => AnklagerPresentationGuilt.Approach(current, target, dt * FadeRate);

    /// <summary>
    /// The body counts as shown from half fade up, on the way in and on the way out alike.
    /// </summary>
    internal static bool BodyShown(float fade)
        => fade >= FadeShownFrom;

    // While the attack charges the body's glow rises with it.
    internal static float Target(float glow, bool attacking, float chargeProgress)
        => attacking ? Math.Max(glow, 0.35f + 0.65f * chargeProgress) : glow;

    /// <summary>
    /// Frame-rate independent ease: with rate 8, a 0.1 s frame closes about 55% of the gap (1 −
    /// e^−0.8).
    /// </summary>
    internal static float Smooth(float current, float target, float dt)
        => current + (target - current) * (1f - (float)Math.Exp(-GlowSmoothing * dt));

    /// <summary>
    /// A slow breath always plays; enraged or judging adds a beating flicker, attacking a fast
    /// tremor. Together they peak at 0.27, so Render scales the glow by 0.73 to 1.27.
    /// </summary>
    internal static float Pulse(float time, bool enragedOrJudging, bool attacking)
    {
        var value = 0.07f * (float)Math.Sin(time * 1.7f);
        if (enragedOrJudging)
            value += 0.12f * (float)Math.Sin(time * 11f) * (float)Math.Sin(time * 3.1f);
        if (attacking)
            value += 0.08f * (float)Math.Sin(time * 23f);
        return value;
    }

    /// <summary>
    /// Capped at 1.25 before the fade is applied, so a fade of 0 hides it whatever the glow.
    /// </summary>
    internal static float Render(float smoothed, float pulse, float fade)
        => Math.Clamp(smoothed * (1f + pulse), 0f, MaxRenderGlow) * fade;

    internal static float EmissionScale(float glow, float lightIntensity)
        => (0.04f + 1.7f * glow) * lightIntensity;

    internal static readonly float[] EmissionTint = new[] { 1f, 0.93f, 0.8f };
    internal static readonly float[] HeadLightColour = new[] { 1f, 0.93333334f, 0.83137256f };

    internal static bool HeadLightOn(float glow, float lightIntensity, bool lightsEnabled)
        => lightsEnabled && lightIntensity > 0f && glow > 0.04f;

    internal static float HeadLightBrightness(float glow, float lightIntensity)
        => (0.4f + 4.5f * glow) * lightIntensity;

    /// <summary>
    /// The light setting counts for at most 1.5 here. At glow 1 and lightIntensity 1 the range is
    /// 880 units, about 16.8 m before body scale.
    /// </summary>
    internal static float HeadLightRange(float glow, float lightIntensity, float body)
        => AnklagerUnits.Metres((120f + 760f * glow) * Math.Min(lightIntensity, 1.5f)) * body;

    internal static readonly float[] HaloColour = new[] { 1f, 0.9254902f, 0.8039216f };

    internal static bool HaloOn(float glow)
        => glow > 0.02f;

    /// <summary>
    /// The light setting is held between 0.3 and 1.5 here, so a zero setting still sizes the halo.
    /// </summary>
    internal static float HaloSide(float glow, float lightIntensity, float body)
        => AnklagerUnits.Metres(1.6f * (24f + 90f * glow) * Math.Max(Math.Min(lightIntensity, 1.5f), 0.3f)) * body;

    /// <summary>
    /// At glow 1 and lightIntensity 1 the alpha is 110/255, about 0.43; it reaches 1 only when
    /// 110·glow·lightIntensity reaches 255.
    /// </summary>
    internal static float HaloAlpha(float glow, float lightIntensity)
        => Math.Clamp(110f * glow * Math.Min(lightIntensity, 1.5f), 0f, 255f) / 255f;

    internal static readonly float[] CoreColour = new[] { 1f, 0.98039216f, 0.9411765f };

    internal static bool CoreOn(float chargeProgress)
        => chargeProgress > 0f;

    /// <summary>
    /// Grows with the square of the charge, from 10 units at the start to 70 (about 1.33 m) at full
    /// charge.
    /// </summary>
    internal static float CoreSide(float chargeProgress, float body)
        => AnklagerUnits.Metres(10f + 60f * chargeProgress * chargeProgress) * body;

    internal static float CoreForward(float body)
        => AnklagerUnits.Metres(10f) * body;

    internal static float CoreAlpha(float chargeProgress)
        => AnklagerPresentationGuilt.Clamp01(chargeProgress);

    // Unity lights speak in lumens, while the source's brightness is a
    // unitless multiplier, so it is scaled by 200.
    internal static float Lumens(float brightness)
        => brightness * LumensPerBrightness;
}
