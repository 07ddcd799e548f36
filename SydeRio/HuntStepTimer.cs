namespace SydeRio;

/// <summary>
/// Footstep scheduler for the locomotion clips. It keeps a clip-local clock that restarts on a clip
/// change, advances by delta time × playback speed, wraps at the clip length, and counts the
/// footstep times of <see cref="HuntGait.StepTimes"/> crossed on the way.
/// </summary>
internal sealed class HuntStepTimer
{
    private HuntClip _clip = HuntClip.None;
    private float _clock;

    /// <summary>Clip-local time in seconds, 0 up to the clip length.</summary>
    internal float Clock => _clock;

    /// <summary>Advances the clock; returns how many footstep times were crossed (0 for clips without steps).</summary>
    internal int Advance(HuntClip clip, float deltaTime, float playbackSpeed)
    {
        if (clip != _clip)
        {
            // A new clip starts at its beginning; a step at time 0 is not counted until the clock
            // crosses it again.
            _clip = clip;
            _clock = 0f;
        }

        float length = HuntGait.ClipLength(clip);
        float[] steps = HuntGait.StepTimes(clip);
        float advance = deltaTime * playbackSpeed;
        // NaN, negative or zero advances and clips without a length leave the clock where it is.
        if (!(advance > 0f) || !(length > 0f))
        {
            return 0;
        }

        // A step counts when start < t <= end; after a wrap the loop start itself counts too.
        float end = _clock + advance;
        int crossed = CountIn(steps, _clock, System.Math.Min(end, length), false);
        if (end >= length)
        {
            end -= length;
            // Whole extra loops (a very long frame) cross every step once each.
            int loops = (int)(end / length);
            crossed += loops * steps.Length;
            end -= loops * length;
            crossed += CountIn(steps, 0f, end, true);
        }

        _clock = end;
        return crossed;
    }

    private static int CountIn(float[] steps, float start, float end, bool includeStart)
    {
        int count = 0;
        for (int i = 0; i < steps.Length; i++)
        {
            float t = steps[i];
            if ((t > start || (includeStart && t >= start)) && t <= end)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>Forgets the clip and its clock.</summary>
    internal void Reset()
    {
        _clip = HuntClip.None;
        _clock = 0f;
    }
}
