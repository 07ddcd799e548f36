/*
 * Gives each sound a loudness level from a table indexed by the sound's integer value. Levels
 * above 50 make a world sound, heard over 50 units for each level point above 50. A separate set
 * of helpers chooses the drone for a mood, sets how loud each drone should be, and crossfades
 * between volumes over two seconds. The arrival sting has fixed volume and pitch.
 */
using System;

namespace AlsaTix;

internal static class AnklagerPresentationSounds
{
    // Each sound's level in the source's units.
    private static readonly int[] Levels =
    {
        115,
        72,
        110,
        95,
        75,
        75,
        85,
        75,
        0,
        0,
        0,
        120,
        85, 90, 80, 85, 85, 84, 84, 84,
        95,
    };

    /// <summary>
    /// A sound past the end of the table gets level 0, which is not a world sound.
    /// </summary>
    internal static int Level(AnklagerSound sound)
        => (int)sound < Levels.Length ? Levels[(int)sound] : 0;

    internal const float FullVolumeMetres = 1f;

    internal static bool IsWorldSound(AnklagerSound sound) => Level(sound) > 50;

    /// <summary>
    /// Level 115 gives 65 × 50 = 3250 units, 61.9125 m; level 50 or less gives 0.
    /// </summary>
    internal static float RangeForLevel(int level)
        => AnklagerUnits.Metres(50f * Math.Max(0, level - 50));

    internal static float Range(AnklagerSound sound) => RangeForLevel(Level(sound));

    // ----- The drone --------------------------------------------------------

    internal static AnklagerSound Drone(AnklagerMood mood) => mood switch
    {
        AnklagerMood.Suspicious => AnklagerSound.DroneSuspicious,
        AnklagerMood.Angry => AnklagerSound.DroneAngry,
        AnklagerMood.Furious => AnklagerSound.DroneFurious,
        _ => AnklagerSound.DroneCalm,
    };

    internal const float InactiveDroneVolume = 0.01f;

    internal const float CalmDroneVolume = 0.42f;
    internal const float DroneVolume = 0.7f;
    internal const float CrossfadeSeconds = 2f;

    /// <summary>
    /// The drone for the current mood plays at 0.42 when calm and 0.7 otherwise, while every other
    /// drone is held at 0.01 rather than stopped.
    /// </summary>
    internal static float DroneTarget(AnklagerMood drone, AnklagerMood current)
        => drone != current
            ? InactiveDroneVolume
            : drone == AnklagerMood.Calm ? CalmDroneVolume : DroneVolume;

    internal static float Crossfade(float from, float to, float elapsed)
    {
        var t = elapsed / CrossfadeSeconds;
        // Linear over two seconds; half a second into a fade from 0.01 to 0.7 gives 0.01 + 0.69 ×
        // 0.25 = 0.1825, and from two seconds on it is exactly the target.
        return t >= 1f ? to : from + (to - from) * AnklagerPresentationGuilt.Clamp01(t);
    }

    // ----- The arrival sting --------------------------------------------------

    internal const float ArrivalVolume = 0.8f;
    internal const float ArrivalPitch = 0.9f;
}
