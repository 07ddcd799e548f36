using System;

namespace AlsaTix;

internal static class AnklagerWatcherGait
{
    // Idle below 15 units per second, a fast float above 160.
    internal static AnklagerClip Clip(float speed, out float rate)
    {
        // 3.048 and 0.28575 m/s are 160 and 15 units. Fast rate is speed over 250 units per
        // second, held to 0.7 to 1.6.
        if (speed > 3.048f)
        {
            rate = Clamp(speed / 4.7625003f, 0.7f, 1.6f);
            return AnklagerClip.FloatFast;
        }
        if (speed > 0.28575f)
        {
            // Normal rate is speed over 80 units per second, held to 0.6 to 1.5.
            rate = Clamp(speed / 1.524f, 0.6f, 1.5f);
            return AnklagerClip.Float;
        }
        rate = 1f;
        return AnklagerClip.Idle;
    }

    // A distance over the time it took, eased with a 0.15 s time constant;
    // jumps faster than 30 m/s are left out as teleports.
    internal static float Measure(float previous, float distance, float dt)
    {
        // A zero or negative step keeps the last reading rather than dividing by it.
        if (dt <= 0f)
            return previous;
        var instantaneous = distance / dt;
        if (instantaneous > 30f)
            return previous;
        // At 60 frames a second about 10.5% of the gap closes per frame.
        var rate = 1f - (float)Math.Exp(-dt / 0.15f);
        return previous + (instantaneous - previous) * rate;
    }

    private static float Clamp(float value, float min, float max)
        => value < min ? min : value > max ? max : value;
}
