/*
 * Works out how strongly guilt is felt, from the guilt stage, the distance to the nearest source,
 * the known stage, any spike and any judgement. The result is quantized to bytes for the wire, and
 * ShouldSend decides when a state is worth sending. Step functions ease these values toward their
 * targets over time. The rest turns intensity, judgement, flash, beat and pulse into settings for
 * the heartbeat, whispers, tension sound and screen effects. AnklagerGuiltState carries one
 * reading through these steps and is never changed in place.
 */
using System;

namespace AlsaTix;

internal static class AnklagerPresentationGuilt
{
    /// <summary>
    /// Besides the send pacing, this constant is the 0.25 factor in several screen and sound
    /// formulas, so changing it changes them too.
    /// </summary>
    internal const float SendInterval = 0.25f;
    /// <summary>
    /// ShouldSend repeats a state that is unchanged but not quiet once this much time has passed
    /// since the last send.
    /// </summary>
    internal const float KeepAliveSeconds = 0.5f;
    internal const float SilenceSeconds = 1.5f;

    /// <summary>
    /// Only Judging and Attacking count.
    /// </summary>
    internal static bool CarriesJudgement(AnklagerState state)
        => state is AnklagerState.Judging or AnklagerState.Attacking;

    internal static float StageBaseOf(AnklagerStage stage)
    {
        var index = (int)stage;
        // A stage outside the table gives 0 and does not throw.
        return index is >= 0 and < 5 ? StageBase[index] : 0f;
    }

    /// <summary>
    /// One base intensity per stage, from Peaceful at index 0 up to index 4.
    /// </summary>
    private static readonly float[] StageBase = { 0f, 0.16f, 0.4f, 0.66f, 0.88f };

    internal const float PresenceFloor = 0.15f;
    /// <summary>
    /// 1200 units is 22.86 m, and the falloff below is 62.865 m.
    /// </summary>
    internal static readonly float FullPresenceMetres = AnklagerUnits.Metres(1200f);
    internal static readonly float PresenceFalloffMetres = AnklagerUnits.Metres(3300f);

    internal static float Presence(float nearestMetres)
    {
        if (nearestMetres < FullPresenceMetres)
            return 1f;
        // Beyond full presence the value falls linearly to the floor at 85.725 m and stays there;
        // halfway along, at 54.2925 m, it is 1 − 0.5 × 0.85 = 0.575.
        return Math.Max(PresenceFloor, 1f - (nearestMetres - FullPresenceMetres) / PresenceFalloffMetres * (1f - PresenceFloor));
    }

    internal static float HostIntensity(AnklagerStage stage, AnklagerStage known, float nearestMetres,
        float spike, bool judged, float judgement, float scale)
    {
        // Distance scales the stage base by 0.45 to 1.0. For example, stage base 0.4 up close
        // gives 0.4, a known stage of 3 adds 0.18 to make 0.58, and judgement 0.2 raises it to 0.8
        // before scale.
        var value = StageBaseOf(stage) * (0.45f + 0.55f * Presence(nearestMetres));
        if (known != AnklagerStage.Peaceful)
            value += 0.06f * (int)known;
        // A spike or a judgement can only raise the value, never lower it.
        value = Math.Max(value, spike);
        if (judged)
            value = Math.Max(value, 0.75f + 0.25f * judgement);
        // The scale is applied before clamping, so a large scale still caps at 1.
        return Clamp01(value * scale);
    }

    /// <summary>
    /// Rates are per second; intensity rises almost twice as fast as it falls.
    /// </summary>
    internal const float RiseRate = 0.8f;
    internal const float FallRate = 0.45f;
    internal const float JudgementRate = 2.5f;

    // The wire speaks in bytes; quantize both sides at ingestion so doubles do
    // not drive sends or effects, and decoders keep the same [0,1] contract.
    internal static float SpikeAfter(float activeSpike, bool active, float amount)
        => Math.Max(active ? activeSpike : 0f, amount);

    /// <summary>
    /// Rounds half up onto 0–255, so 0.5 becomes 128.
    /// </summary>
    internal static byte ToByte(float value)
        => (byte)Math.Clamp((int)Math.Floor(Clamp01(value) * 255f + 0.5f), 0, 255);

    /// <summary>
    /// Intensity and judgement become multiples of 1/255, the same values a receiver decodes from
    /// the bytes.
    /// </summary>
    internal static AnklagerGuiltState Quantized(in AnklagerGuiltState state)
        => new(ToByte(state.Intensity) / 255f, state.Stage, state.KnownStage, ToByte(state.Judgement) / 255f, state.Paralysed);

    /// <summary>
    /// Quiet means both values round to byte 0, below about 0.002, and nobody is paralysed.
    /// </summary>
    internal static bool IsQuiet(in AnklagerGuiltState state)
        => ToByte(state.Intensity) == 0 && ToByte(state.Judgement) == 0 && !state.Paralysed;

    /// <summary>
    /// Comparing the byte forms keeps changes smaller than one byte step from causing a send.
    /// </summary>
    internal static bool SameOnWire(in AnklagerGuiltState a, in AnklagerGuiltState b)
        => ToByte(a.Intensity) == ToByte(b.Intensity)
        && a.Stage == b.Stage
        && a.KnownStage == b.KnownStage
        && ToByte(a.Judgement) == ToByte(b.Judgement)
        && a.Paralysed == b.Paralysed;

    internal static bool ShouldSend(in AnklagerGuiltState next, in AnklagerGuiltState sent, float secondsSinceSent, bool spikeActive)
    {
        // Staying quiet never sends, even with an active spike or after the keep-alive time.
        if (IsQuiet(next) && IsQuiet(sent))
            return false;
        // Any other state goes out when it differs on the wire, while a spike is active, or after
        // 0.5 s.
        return (!SameOnWire(next, sent)
            || spikeActive
            || secondsSinceSent >= KeepAliveSeconds);
    }

    // Lua's step functions; note the deliberate asymmetry of the eased
    // intensity, which rises faster than it falls.
    internal static float Approach(float current, float target, float step)
        => current < target
            ? Math.Min(current + step, target)
            : Math.Max(current - step, target);

    /// <summary>
    /// With dt 0.1, rising from 0 to 1 reaches 0.08, while falling from 1 to 0 reaches 0.955.
    /// </summary>
    internal static float SmoothIntensity(float current, float target, float dt)
        => Approach(current, target, dt * (target > current ? RiseRate : FallRate));

    /// <summary>
    /// Judgement moves 2.5 per second, so a full swing takes 0.4 s.
    /// </summary>
    internal static float SmoothJudgement(float current, float target, float dt)
        => Approach(current, target, dt * JudgementRate);

    internal const float FlashFallRate = 0.75f;
    /// <summary>
    /// A full flash fades in about 1.33 s, a full beat in about 0.33 s.
    /// </summary>
    internal const float BeatFallRate = 3f;
    // Below this an effect counts as idle.
    internal const float ScreenFloor = 0.004f;

    internal static float FlashDecay(float flash, float dt) => Math.Max(0f, flash - dt * FlashFallRate);
    internal static float BeatDecay(float beat, float dt) => Math.Max(0f, beat - dt * BeatFallRate);

    /// <summary>
    /// Zero unless both living and running.
    /// </summary>
    internal static float LocalIntensity(bool living, bool running, float eased)
        => living && running ? Clamp01(eased) : 0f;

    /// <summary>
    /// A new flash never dims one already showing.
    /// </summary>
    internal static float FlashAfter(float flash, float strength) => Clamp01(Math.Max(flash, strength));

    internal const float RingThreshold = 0.2f;

    /// <summary>
    /// Rings only above strength 0.2.
    /// </summary>
    internal static bool RingPlays(bool ring, float strength) => ring && strength > RingThreshold;

    internal static float RingVolume(float strength, float personalScale) => Clamp01(strength * personalScale);

    internal const float HeartbeatThreshold = 0.12f;
    internal const float HeartbeatPostponeSeconds = 0.5f;

    internal static bool HeartbeatOn(float intensity, bool enabled) => enabled && intensity > HeartbeatThreshold;

    /// <summary>
    /// At intensity 0 this is 60 beats a minute, a 1 s interval; at 1 it is 150, 0.4 s.
    /// </summary>
    internal static float HeartbeatInterval(float intensity) => 60f / (60f + 90f * intensity);
    /// <summary>
    /// Pitch steps by 0.01 from 1.00 to 1.10; intensity 0.45 gives LuaRound(4.5) = 5, so 1.05.
    /// </summary>
    internal static float HeartbeatPitch(float intensity) => (100f + LuaRound(10f * intensity)) / 100f;
    /// <summary>
    /// 0.25 + 0.75·intensity: about 0.34 at the 0.12 threshold, full at 1.
    /// </summary>
    internal static float HeartbeatVolume(float intensity) => Clamp01(SendInterval + FlashFallRate * intensity);

    internal const float WhisperThreshold = 0.45f;
    internal const int WhisperPitchMin = 80;
    internal const int WhisperPitchMax = 96;

    internal static bool WhisperOn(float intensity, bool enabled) => enabled && intensity > WhisperThreshold;
    /// <summary>
    /// At intensity 1 this is 0.45, so the 0.6 cap is reached only above 1.5.
    /// </summary>
    internal static float WhisperVolume(float intensity) => Math.Clamp(0.15f + 0.3f * intensity, 0f, 0.6f);
    /// <summary>
    /// 9 to 20 s scaled by 1.4 − intensity: about 8.6 to 19 s at the 0.45 threshold, 3.6 to 8 s at
    /// full intensity.
    /// </summary>
    internal static float WhisperDelay(float random01, float intensity) => (9f + 11f * random01) * (1.4f - intensity);

    internal const float TensionThreshold = 0.3f;
    internal const float TensionStopBelow = 0.05f;
    /// <summary>
    /// Also used as the 0.01 factor in ColourAddRed and Refraction.
    /// </summary>
    internal const float TensionStartVolume = 0.01f;
    internal const float TensionRiseSeconds = 0.3f;
    internal const float TensionFallSeconds = 0.5f;

    internal static bool TensionOn(float intensity) => intensity > TensionThreshold;
    /// <summary>
    /// Intensity 0.8 and judgement 0.5 give 0.45 + 0.2 = 0.65.
    /// </summary>
    internal static float TensionTarget(float intensity, float judgement) => Clamp01((intensity - TensionThreshold) * 0.9f + judgement * 0.4f);
    /// <summary>
    /// Each call covers dt / fadeSeconds of the remaining gap, so dt 0.1 over a 0.5 s fade moves
    /// 20% of the way; a dt of at least fadeSeconds lands on the target.
    /// </summary>
    internal static float FadeStep(float current, float target, float fadeSeconds, float dt)
        => current + (target - current) * Math.Min(1f, dt / fadeSeconds);

    // Zero at or below the heartbeat threshold.
    internal static float FearLevel(float intensity) => intensity > HeartbeatThreshold ? Clamp01(intensity) : 0f;

    /// <summary>
    /// Idle only when all three are below 0.004.
    /// </summary>
    internal static bool ScreenIdle(float intensity, float judgement, float flash)
        => intensity < ScreenFloor && judgement < ScreenFloor && flash < ScreenFloor;

    internal static float ColourAddRed(float pulse) => TensionStartVolume * pulse;
    internal static float ColourAddBlue(float intensity) => 0.012f * intensity;

    /// <summary>
    /// Intensity and pulse darken the picture while judgement, squared, and flash brighten it;
    /// intensity 1 and judgement 1 give −0.1 + 0.55 = 0.45.
    /// </summary>
    internal static float Brightness(float intensity, float pulse, float judgement, float flash)
        => -0.1f * intensity - 0.04f * pulse + 0.55f * judgement * judgement + 0.85f * flash;
    internal static float Contrast(float intensity, float judgement) => 1f + 0.18f * intensity + SendInterval * judgement;
    /// <summary>
    /// Floored at 0 so a strong flash cannot produce negative saturation.
    /// </summary>
    internal static float Saturation(float intensity, float judgement, float flash)
        => Math.Max(0f, 1f - 0.62f * intensity - 0.7f * judgement - 0.9f * flash);

    /// <summary>
    /// Needs distortion enabled, plus either intensity above 0.25 or any judgement.
    /// </summary>
    internal static bool WarpOn(float intensity, float judgement, bool distortion) => distortion && (intensity > SendInterval || judgement > 0f);
    internal static float Refraction(float intensity, float judgement, float pulse)
        => ScreenFloor + 0.025f * Math.Max(intensity - SendInterval, 0f) + 0.035f * judgement + TensionStartVolume * pulse;

    internal static bool MotionBlurOn(float intensity, bool distortion) => distortion && intensity > 0.6f;
    /// <summary>
    /// The amount is 0 at 0.6 and 0.48 at intensity 1; it reaches the 0.5 cap just above that.
    /// </summary>
    internal static float MotionBlurAmount(float intensity) => Math.Clamp((intensity - 0.6f) * 1.2f, 0f, 0.5f);

    internal const float BloomDarken = 0.65f;

    internal static bool BloomOn(float flash, float judgement) => flash > 0.02f || judgement > 0.5f;
    /// <summary>
    /// Flash 1 with judgement 1 gives 1.9, under the cap of 2.
    /// </summary>
    internal static float BloomMultiply(float flash, float judgement) => Math.Min(1.4f * flash + 0.5f * judgement, 2f);

    internal const float VignetteOverscan = 0.05f;

    /// <summary>
    /// Intensity 1, beat 1, judgement 0 and no paralysis give 0.5 + 0.25 = 0.75.
    /// </summary>
    internal static float VignetteAlpha(float intensity, float beat, float judgement, bool paralysed)
        => Clamp01(0.5f * intensity + SendInterval * beat * intensity + 0.35f * judgement + (paralysed ? SendInterval : 0f));
    internal static float WhiteAlpha(float flash, float judgement) => Clamp01(flash * 0.9f + judgement * judgement * judgement * 0.45f);

    internal const float WhiteFloor = 0.003f;
    internal static readonly float[] WhiteColour = { 1f, 0.9882353f, 0.9607843f };

    // ----- Volume profile (colour grading and bloom) ------------------------

    internal static float PostExposure(float brightness)
        => Math.Clamp((float)Math.Log(Math.Max(0.125f, 1f + 4f * brightness), 2d), -3f, 3f);

    /// <summary>
    /// Contrast 1.43 becomes 43.
    /// </summary>
    internal static float ContrastPercent(float contrast) => Math.Clamp((contrast - 1f) * 100f, -100f, 100f);
    /// <summary>
    /// Capped at 0 so this can only desaturate.
    /// </summary>
    internal static float SaturationPercent(float saturation) => Math.Clamp((saturation - 1f) * 100f, -100f, 0f);
    /// <summary>
    /// A bloom multiply of 2 maps to full intensity.
    /// </summary>
    internal static float BloomIntensity(float multiply) => Clamp01(multiply * 0.5f);

    // ----- Distortion effects ------------------------------------------------

    internal static float MotionBlurIntensity(float amount) => Clamp01(amount * 2f);

    internal const float LiftScale = 0.15f;
    internal const float LumaRed = 0.2126729f;
    internal const float LumaBlue = 0.072175f;

    // Lift works in sRGB while Unity grades in linear, so the additions are
    // encoded here.
    internal static void Lift(float addRed, float addBlue,
        out float x, out float y, out float z, out float w)
    {
        // The additions are divided by LiftScale before encoding, and green stays zero because
        // nothing adds to it.
        x = LinearToSrgb(addRed / LiftScale);
        y = 0f;
        z = LinearToSrgb(addBlue / LiftScale);
        // The luma uses the Rec. 709 red and blue weights.
        w = LumaRed * addRed + LumaBlue * addBlue;
    }

    /// <summary>
    /// The standard sRGB transfer, linear below 0.0031308 and a 1/2.4 power above.
    /// </summary>
    internal static float LinearToSrgb(float value)
        => value <= 0.0031308f ? 12.92f * value : 1.055f * (float)Math.Pow(value, 1d / 2.4d) - 0.055f;

    // Lua rounds halves up and rounds negatives toward +infinity.
    internal static float LuaRound(float value) => (float)Math.Floor(value + 0.5f);

    // NaN passes through unchanged.
    internal static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
}

/// <summary>
/// One guilt reading as sent and compared; Quantized builds a new one rather than changing this
/// one.
/// </summary>
internal readonly struct AnklagerGuiltState
{
    /// <summary>
    /// Intensity and Judgement are meant to lie in [0, 1], and ToByte clamps them when they do not.
    /// </summary>
    internal readonly float Intensity;
    internal readonly AnklagerStage Stage;
    internal readonly AnklagerStage KnownStage;
    internal readonly float Judgement;
    internal readonly bool Paralysed;

    internal AnklagerGuiltState(float intensity, AnklagerStage stage, AnklagerStage knownStage, float judgement, bool paralysed)
    {
        Intensity = intensity;
        Stage = stage;
        KnownStage = knownStage;
        Judgement = judgement;
        Paralysed = paralysed;
    }
}
