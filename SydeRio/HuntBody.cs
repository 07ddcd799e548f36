namespace SydeRio;

// Source capsule and locomotion numbers, relative to the model's own floor and scaled by
// the body scale.
internal readonly struct HuntBody
{
    internal const float SourceStandHeight = 2.772f;
    internal const float SourceCrouchHeight = 1.5953126f;
    internal const float SourceBodyRadius = 0.4f;
    internal const float SourceCollisionHalfWidth = 0.5f;
    internal const float SourceHeadroomMargin = 0.1f;
    // Roam walk, chase run, crouch-walk, and start/stop thresholds.
    internal const float SourceWalkSpeed = 2.1f;
    internal const float SourceRunSpeed = 7.81f;
    internal const float SourceCrouchWalkSpeed = 1.52f;
    internal const float SourceMoveStartSpeed = 0.35f;
    internal const float SourceMoveStopSpeed = 0.12f;
    // Grab range beyond the collision half-width.
    internal const float CatchReachPastBody = 2.4f;
    // Lookahead time for the headroom probe.
    internal const float CrouchLeadSeconds = 0.35f;

    internal HuntBody(float scale)
    {
        // A zero, negative or NaN scale falls back to 1, because NaN > 0 is false.
        Scale = scale > 0f ? scale : 1f;
    }

    internal float Scale { get; }

    internal float StandHeight => SourceStandHeight * Scale;
    internal float CrouchHeight => SourceCrouchHeight * Scale;
    internal float BodyRadius => SourceBodyRadius * Scale;
    // Stand height plus headroom margin.
    internal float StandClearance => 2.872f * Scale;
    /// <summary>
    /// Only the half-width scales, while the 2.4 stays fixed: at scale 2 the reach is 0.5 × 2 + 2.4
    /// = 3.4.
    /// </summary>
    internal float CatchReach => SourceCollisionHalfWidth * Scale + CatchReachPastBody;
    /// <summary>
    /// The start threshold sits above the stop threshold. That gap is the hysteresis in
    /// HuntGait.UpdateMoving.
    /// </summary>
    internal float MoveStartSpeed => SourceMoveStartSpeed * Scale;
    internal float MoveStopSpeed => SourceMoveStopSpeed * Scale;

    internal float NativeSpeed(HuntClip clip)
    {
        switch (clip)
        {
            case HuntClip.Walk:
                return SourceWalkSpeed * Scale;
            case HuntClip.Run:
                return SourceRunSpeed * Scale;
            case HuntClip.CrouchWalk:
                return SourceCrouchWalkSpeed * Scale;
            default:
                return 0f;   // idle, attacks: the authored speed, never remapped
        }
    }

    // Probe lookahead: body radius plus .35 s of current speed (never negative).
    internal float ProbeLookahead(float speed)
    {
        // At scale 1 and speed 4: 0.4 + 4 × 0.35 = 1.8.
        return BodyRadius + System.Math.Max(0f, speed) * CrouchLeadSeconds;
    }
}
