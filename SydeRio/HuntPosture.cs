namespace SydeRio;

/// <summary>
/// Crouch/stand decision with hysteresis. It is fed every probe interval with the elapsed time since
/// the last feed: low space ahead crouches after <see cref="CrouchEnterSeconds"/> of low readings,
/// clear space stands after <see cref="StandExitSeconds"/> of clear readings. The longer stand
/// delay keeps the body from bobbing under a doorway.
/// </summary>
internal sealed class HuntPosture
{
    /// <summary>Low space must be seen this long before crouching (0: at the first low reading).</summary>
    internal const float CrouchEnterSeconds = 0f;
    /// <summary>Clear space must be seen this long before standing up again.</summary>
    internal const float StandExitSeconds = 0.4f;

    private float _pending;

    /// <summary>True while the body is crouched; starts standing.</summary>
    internal bool Crouched { get; private set; }

    /// <summary>Feeds one reading; returns true only when <see cref="Crouched"/> changed.</summary>
    internal bool Update(bool lowSpaceAhead, float elapsedSeconds)
    {
        if (lowSpaceAhead == Crouched)
        {
            // The reading agrees with the posture: any pending change is forgotten.
            _pending = 0f;
            return false;
        }

        if (elapsedSeconds > 0f)
        {
            _pending += elapsedSeconds;
        }

        float needed = lowSpaceAhead ? CrouchEnterSeconds : StandExitSeconds;
        if (_pending < needed)
        {
            return false;
        }

        Crouched = lowSpaceAhead;
        _pending = 0f;
        return true;
    }

    /// <summary>Back to standing, nothing pending.</summary>
    internal void Reset()
    {
        Crouched = false;
        _pending = 0f;
    }
}
