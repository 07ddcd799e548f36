namespace SydeRio;

/// <summary>
/// Pure checks for starting an attack and reading its timeline. They hold no state.
/// </summary>
internal static class HuntAttackRules
{
    // Longest time an attack may wait for its aim victim's body.
    internal const float MaxPendingBodyWaitSeconds = 1.5f;
    // Initiation reach: body radius + 1.85; vertical limit min(2.00, stand height) standing
    // or min(1.65, crouch height) crouched.
    internal const float InitiateReachPastBody = 1.85f;
    /// <summary>
    /// At scale 1 the standing vertical reach is min(2.0, 2.772) = 2.0. Crouched it is min(1.65,
    /// 1.595) ≈ 1.595, so the crouch height is the binding limit. Horizontal reach is 0.4 + 1.85 =
    /// 2.25.
    /// </summary>
    internal const float StandingInitiateVerticalMax = 2.0f;
    internal const float CrouchedInitiateVerticalMax = 1.65f;
    // Cooldowns after each attack outcome.
    internal const float WhiffCooldownSeconds = 0.65f;
    internal const float KillCooldownSeconds = 0.85f;
    internal const float AbortCooldownSeconds = 0.75f;

    internal static float InitiateHorizontalReach(in HuntBody body)
    {
        return body.BodyRadius + InitiateReachPastBody;
    }

    internal static float InitiateVerticalReach(bool crouched, in HuntBody body)
    {
        float max = crouched ? CrouchedInitiateVerticalMax : StandingInitiateVerticalMax;
        return System.Math.Min(max, crouched ? body.CrouchHeight : body.StandHeight);
    }

    // An attack starts only from Roam or Chase, unstunned, with no attack active and the
    // cooldown over, against a live targetable victim inside the horizontal and vertical reach.
    internal static bool CanInitiate(LocustState state, bool stunned, bool attackActive, float now, float nextAllowedAttackTime, bool crouched, bool targetAlive, bool targetTargetable, float horizontalDistance, float verticalDistance, in HuntBody body)
    {
        // Negative distances are rejected, so callers pass absolute distances.
        return (state == LocustState.Roam || state == LocustState.Chase) && !stunned && !attackActive && now >= nextAllowedAttackTime &&
               targetAlive && targetTargetable && horizontalDistance >= 0f && verticalDistance >= 0f &&
               horizontalDistance <= InitiateHorizontalReach(in body) && verticalDistance <= InitiateVerticalReach(crouched, in body);
    }

    // Facing tracks the target only before the active hit window starts; from then on the
    // facing is frozen.
    internal static bool IsTrackingFacing(in HuntAttackSpec spec, float elapsed)
    {
        // A negative elapsed counts as neither tracking nor in the window.
        return elapsed >= 0f && elapsed < spec.ActiveHitStartSeconds;
    }

    internal static bool IsActiveHitWindow(in HuntAttackSpec spec, float elapsed)
    {
        // Both ends are inclusive, so a contact exactly at ActiveHitEndSeconds still lands.
        return elapsed >= spec.ActiveHitStartSeconds && elapsed <= spec.ActiveHitEndSeconds;
    }
}
