namespace SydeRio;

/// <summary>
/// Speech scheduler for the hunt, on its own random source: the next line plays a uniform
/// min..max seconds after the last one (a max below the min is swapped with it), and only when
/// the Locust can speak then (not stunned, not in Catch); a due line waits until it can.
/// </summary>
internal sealed class HuntSpeech
{
    /// <summary>Number of speech lines (locust_speech1..7).</summary>
    internal const int LineCount = 7;

    private readonly System.Random _random;
    private double _nextAt = double.PositiveInfinity;

    internal HuntSpeech(System.Random random)
    {
        _random = random ?? new System.Random();
    }

    /// <summary>Time of the next line; infinity until scheduled.</summary>
    internal double NextAt => _nextAt;

    /// <summary>Schedules the next line min..max seconds from now.</summary>
    internal void Schedule(double now, float minSeconds, float maxSeconds)
    {
        if (maxSeconds < minSeconds)
        {
            (minSeconds, maxSeconds) = (maxSeconds, minSeconds);
        }

        if (minSeconds < 0f)
        {
            minSeconds = 0f;
        }

        if (maxSeconds < minSeconds)
        {
            maxSeconds = minSeconds;
        }

        _nextAt = now + minSeconds + _random.NextDouble() * (maxSeconds - minSeconds);
    }

    /// <summary>0 unless a line is due and the Locust can speak; then a line 1..7, and the next one is scheduled.</summary>
    internal int Tick(double now, bool canSpeak, float minSeconds, float maxSeconds)
    {
        if (double.IsPositiveInfinity(_nextAt))
        {
            // Never scheduled: the first tick schedules instead of speaking at once.
            Schedule(now, minSeconds, maxSeconds);
            return 0;
        }

        if (!canSpeak || now < _nextAt)
        {
            return 0;
        }

        int line = _random.Next(1, LineCount + 1);
        Schedule(now, minSeconds, maxSeconds);
        return line;
    }
}
