namespace AlsaTix;

/// <summary>
/// What the Anklager shows when it heals somebody it has taken to itself: a
/// warm beam lighting on them and narrowing as it fades, an affirmation
/// sprite, a held glance at them, and a soft sound. One thing for both
/// shapes, like <see cref="AnklagerChatLines"/>.
/// </summary>
internal static class AnklagerFavorBless
{
    /// How long the light stays.
    internal const float DurationSeconds = 1.4f;

    internal const float SoundVolume = 0.7f;

    /// The sound heal tiers keep, turned down under the sprite's own cue: the
    /// repeats carry the tier, and two shrieks back to back spoil the moment.
    internal const float TierSoundVolume = 0.35f;
    internal const float TierSoundPitch = 1.12f;

    internal const float Glow = 0.3f;

    /// How long it holds on them after the light has gone.
    internal const float GlanceSeconds = 2.5f;

    internal const float BeamRed = 1f;
    internal const float BeamGreen = 240f / 255f;
    internal const float BeamBlue = 200f / 255f;

    internal const float SpriteRed = 220f / 255f;
    internal const float SpriteGreen = 1f;
    internal const float SpriteBlue = 200f / 255f;

    private const float PeakAlpha = 200f / 255f;

    /// How far through it is, 0..1.
    internal static float Progress(float age)
    {
        // Not clamped: past DurationSeconds it goes above 1.
        return age / DurationSeconds;
    }

    internal static float BeamWidth(float progress)
    {
        // Narrows from 13 at progress 0 to 3 at progress 1, before unit conversion.
        return AnklagerUnits.Metres(10f * (1f - progress) + 3f);
    }

    /// Starts small and swells.
    internal static float SpriteSize(float progress)
    {
        // Grows from 30 at progress 0 to 90 at progress 1, before unit conversion.
        return AnklagerUnits.Metres(60f * (0.5f + progress));
    }

    /// Over and back, so it is gone exactly when the light is.
    internal static float Alpha(float progress)
    {
        // Zero at 0 and 1 and peak at 0.5. Past 1 the sine turns negative, so the result only
        // means something inside 0..1.
        return PeakAlpha * (float)System.Math.Sin(System.Math.PI * progress);
    }
}
