using System;

namespace RalraTec
{
    /// <summary>
    /// Pure timing and strength curves behind BoiledOneScreen's volumes, overlay layers, light and
    /// audio. Times are seconds since the effect started; distances are metres from the local
    /// player to the Boiled One. Every effect here is timed from the constants below, which follow
    /// the haunt's own numbers: the 0.5 s dim, the 2 s floor of the Stage 3 dwell, the 0.65 s
    /// execution beat, the 0.1 s the host waits before it unplaces a vanishing body, the 5 s
    /// whisper slow, the 12 m sighting range and the 1.7145 m kill reach.
    /// </summary>
    internal static class BoiledOneScreenCurves
    {
        // Colour loss: full inside the nearest sighting distance, gone a little past the 12 m
        // sighting range.
        internal const float ColourLossFullMetres = 3f;
        internal const float ColourLossEndMetres = 14f;

        // Proximity danger starts at 6 m and is full at the proximity kill reach.
        internal const float ProximityStartMetres = 6f;
        internal const float ProximityFullMetres = BoiledOneKillTimeline.ProximityMetres;
        internal const float ProximityFearFloor = 0.35f;
        internal const float ProximityFearTop = 0.8f;

        // The dim: BoiledOneScreen stops it at 0.5 s.
        internal const float DimSeconds = 0.5f;
        internal const float DimRiseSeconds = 0.06f;
        internal const float DimPeakAlpha = 0.55f;

        // The nightmare flash runs for the 2 s floor of the Stage 3 dwell.
        internal const float NightmareSeconds = 2f;
        internal const float NightmareRiseSeconds = 0.12f;
        internal const float NightmareFadeSeconds = 0.45f;
        internal const float NightmareStrobeHertz = 9f;
        /// <summary>Share of each strobe period that is black; the face shows in the rest.</summary>
        internal const float NightmareStrobeBlackShare = 0.4f;
        internal const float StrobeBlackAlpha = 0.9f;
        internal const float NightmareFaceAlpha = 0.85f;
        internal const float NightmareLightDimFactor = 0.35f;
        /// <summary>BoiledOneScreen picks a face offset in 0..19.</summary>
        internal const int FaceFrameCount = 20;

        // The reckoning flash telegraphs the execution beat and is gone when the kill is tried.
        internal const float ReckoningSeconds = BoiledOneExhaustionModel.ExecutionBeatSeconds;
        internal const float ReckoningHoldSeconds = 0.12f;
        internal const float ReckoningPeakAlpha = 0.88f;

        // The vanish blink: the body is hidden under the dark before the host unplaces it at 0.1 s.
        internal const float VanishSeconds = 0.45f;
        internal const float VanishHideSeconds = 0.05f;
        internal const float VanishRiseSeconds = 0.04f;
        internal const float VanishHoldUntilSeconds = 0.3f;
        internal const float VanishBackdropPeakAlpha = 0.92f;
        internal const float VanishGlitchStartSeconds = 0.02f;
        internal const float VanishGlitchEndSeconds = 0.38f;
        internal const float VanishGlitchFramesPerSecond = 30f;
        /// <summary>Slots VanishGlitchFrameSlot can return: 0 .. VanishGlitchSlotCount - 1.</summary>
        internal const int VanishGlitchSlotCount = 11;
        internal const float VanishAudioStartLevel = 0.42f;
        internal const float VanishAudioPeakLevel = 0.6f;

        // The whisper smear lasts as long as the whisper slow.
        internal const float SmearSeconds = 5f;
        internal const float SmearRiseSeconds = 0.35f;
        internal const float SmearHoldUntilSeconds = 3.5f;

        internal static float ColourLossStrength(float distance)
        {
            return Falloff(distance, ColourLossFullMetres, ColourLossEndMetres);
        }

        internal static float ProximityDangerStrength(float distance)
        {
            return Falloff(distance, ProximityFullMetres, ProximityStartMetres);
        }

        /// <summary>0 with no danger; otherwise a floor from 0.35 rising to 0.8 at full strength.</summary>
        internal static float ProximityFearLevel(float strength)
        {
            if (strength <= 0f)
            {
                return 0f;
            }
            return ProximityFearFloor + (ProximityFearTop - ProximityFearFloor) * Clamp01(strength);
        }

        internal static float NightmareVolumeWeight(float t)
        {
            return Envelope(t, NightmareSeconds, NightmareRiseSeconds, NightmareFadeSeconds);
        }

        /// <summary>The red light follows the volume and dips on the black strobe frames.</summary>
        internal static float NightmareLightFactor(float t)
        {
            float envelope = NightmareVolumeWeight(t);
            if (envelope <= 0f)
            {
                return 0f;
            }
            return StrobeBlack(t) ? envelope * NightmareLightDimFactor : envelope;
        }

        /// <summary>
        /// Blends a hue curve saturation from the flat 0.5 the curve is built with (hueT 0) to the
        /// target value (hueT 1).
        /// </summary>
        internal static float BlendHueSat(float sat, float hueT)
        {
            return 0.5f + (sat - 0.5f) * Clamp01(hueT);
        }

        internal static float DimAlpha(float t)
        {
            if (t < 0f || t >= DimSeconds)
            {
                return 0f;
            }
            if (t < DimRiseSeconds)
            {
                return DimPeakAlpha * t / DimRiseSeconds;
            }
            return DimPeakAlpha * (DimSeconds - t) / (DimSeconds - DimRiseSeconds);
        }

        /// <summary>A red edge that grows with the danger and flickers at 7 Hz.</summary>
        internal static float ProximityEdgeFlickerAlpha(float strength, float time)
        {
            if (strength <= 0f)
            {
                return 0f;
            }
            float s = Clamp01(strength);
            float flicker = 0.8f + 0.2f * (float)Math.Sin(time * 2.0 * Math.PI * 7.0);
            return (0.18f + 0.42f * s) * flicker;
        }

        /// <summary>
        /// The ghost silhouette shows only in short windows, more often the closer the Boiled One is.
        /// </summary>
        internal static float ProximityGhostFlickerAlpha(float strength, float time)
        {
            if (strength <= 0.25f)
            {
                return 0f;
            }
            float s = Clamp01(strength);
            float phase = Fraction(time * 3.1f);
            return phase < 0.1f + 0.25f * s ? 0.2f + 0.45f * s : 0f;
        }

        internal static bool NightmareActive(float t)
        {
            return t >= 0f && t < NightmareSeconds;
        }

        internal static float NightmareStrobeBlackAlpha(float t)
        {
            return NightmareActive(t) && StrobeBlack(t) ? StrobeBlackAlpha : 0f;
        }

        internal static float NightmareFaceFlickerAlpha(float t)
        {
            return NightmareActive(t) && !StrobeBlack(t) ? NightmareFaceAlpha * NightmareVolumeWeight(t) : 0f;
        }

        /// <summary>
        /// -1 on black strobe frames and outside the flash; otherwise an index below FaceFrameCount
        /// that steps once a strobe period, starting at the offset.
        /// </summary>
        internal static int NightmareFaceFrameIndex(float t, int offset)
        {
            if (!NightmareActive(t) || StrobeBlack(t))
            {
                return -1;
            }
            int period = (int)(t * NightmareStrobeHertz);
            int index = (period + offset) % FaceFrameCount;
            return index < 0 ? index + FaceFrameCount : index;
        }

        /// <summary>Starts at its peak, holds briefly and fades to 0 at the end of the execution beat.</summary>
        internal static float ReckoningFlashAlpha(float t)
        {
            if (t < 0f || t >= ReckoningSeconds)
            {
                return 0f;
            }
            if (t <= ReckoningHoldSeconds)
            {
                return ReckoningPeakAlpha;
            }
            return ReckoningPeakAlpha * (ReckoningSeconds - t) / (ReckoningSeconds - ReckoningHoldSeconds);
        }

        internal static bool VanishShouldHideMesh(float t)
        {
            return t >= VanishHideSeconds;
        }

        internal static bool VanishBlinkActive(float t)
        {
            return t >= 0f && t < VanishSeconds;
        }

        internal static float VanishBackdropAlpha(float t)
        {
            if (!VanishBlinkActive(t))
            {
                return 0f;
            }
            if (t < VanishRiseSeconds)
            {
                return VanishBackdropPeakAlpha * t / VanishRiseSeconds;
            }
            if (t < VanishHoldUntilSeconds)
            {
                return VanishBackdropPeakAlpha;
            }
            return VanishBackdropPeakAlpha * (VanishSeconds - t) / (VanishSeconds - VanishHoldUntilSeconds);
        }

        /// <summary>One glitch frame every 1/30 s inside the glitch window, -1 outside it.</summary>
        internal static int VanishGlitchFrameSlot(float t)
        {
            if (t < VanishGlitchStartSeconds || t >= VanishGlitchEndSeconds || !VanishBlinkActive(t))
            {
                return -1;
            }
            int slot = (int)((t - VanishGlitchStartSeconds) * VanishGlitchFramesPerSecond);
            return Math.Min(VanishGlitchSlotCount - 1, Math.Max(0, slot));
        }

        internal static float VanishGlitchAlpha(float t)
        {
            int slot = VanishGlitchFrameSlot(t);
            if (slot < 0)
            {
                return 0f;
            }
            return slot % 2 == 0 ? 0.9f : 0.65f;
        }

        /// <summary>
        /// The sped-up scream's volume: audible from the first frame, peaks with the dark and is
        /// silent when the blink ends.
        /// </summary>
        internal static float VanishAudioEnvelope(float t)
        {
            if (!VanishBlinkActive(t))
            {
                return 0f;
            }
            if (t < VanishHideSeconds)
            {
                return VanishAudioStartLevel + (VanishAudioPeakLevel - VanishAudioStartLevel) * t / VanishHideSeconds;
            }
            if (t < VanishHoldUntilSeconds)
            {
                return VanishAudioPeakLevel;
            }
            return VanishAudioPeakLevel * (VanishSeconds - t) / (VanishSeconds - VanishHoldUntilSeconds);
        }

        /// <summary>0 at the start, rising to 1, then fading to 0 when the whisper slow ends.</summary>
        internal static float SmearAmount(float t)
        {
            if (t <= 0f || t >= SmearSeconds)
            {
                return 0f;
            }
            if (t < SmearRiseSeconds)
            {
                return t / SmearRiseSeconds;
            }
            if (t < SmearHoldUntilSeconds)
            {
                return 1f;
            }
            return (SmearSeconds - t) / (SmearSeconds - SmearHoldUntilSeconds);
        }

        private static bool StrobeBlack(float t)
        {
            return Fraction(t * NightmareStrobeHertz) < NightmareStrobeBlackShare;
        }

        /// <summary>Rise, hold and fade inside [0, length); 0 outside.</summary>
        private static float Envelope(float t, float length, float rise, float fade)
        {
            if (t < 0f || t >= length)
            {
                return 0f;
            }
            if (t < rise)
            {
                return t / rise;
            }
            float fadeStart = length - fade;
            return t <= fadeStart ? 1f : (length - t) / fade;
        }

        /// <summary>1 at or inside the near distance, 0 at or beyond the far one, smooth between.</summary>
        private static float Falloff(float distance, float near, float far)
        {
            if (distance <= near)
            {
                return 1f;
            }
            if (distance >= far)
            {
                return 0f;
            }
            float x = (far - distance) / (far - near);
            return x * x * (3f - 2f * x);
        }

        private static float Fraction(float value)
        {
            return value - (float)Math.Floor(value);
        }

        private static float Clamp01(float value)
        {
            return value < 0f ? 0f : value > 1f ? 1f : value;
        }
    }
}
