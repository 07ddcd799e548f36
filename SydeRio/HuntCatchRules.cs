namespace SydeRio;

// Grab rules: when a catch may begin and when its victim has left.
internal static class HuntCatchRules
{
    internal const float ReleaseSeconds = 0.3f;
    internal const float RecatchGraceSeconds = 2f;

    /// <summary>
    /// Follows the Jumpscare clip length, currently 1.7 s.
    /// </summary>
    internal static float JumpscareSeconds => HuntGait.ClipLength(HuntClip.Jumpscare);

    // A catch begins from Roam or Chase against a live, targetable victim not just released,
    // within the catch reach and the standing height.
    internal static bool CanBegin(LocustState state, bool stunned, bool catchInProgress, bool victimAlive, bool victimJustReleased, bool victimTargetable, float horizontalDistance, float verticalDistance, in HuntBody body)
    {
        // Unlike attack initiation, negative distances are not rejected here, and the vertical
        // limit is the full stand height.
        return (state == LocustState.Roam || state == LocustState.Chase) && !stunned && !catchInProgress && victimAlive && !victimJustReleased && victimTargetable &&
               horizontalDistance <= body.CatchReach &&
               verticalDistance <= body.StandHeight;
    }

    internal static bool VictimLeft(bool isPlayerControlled, bool isPlayerDead)
    {
        // A dead victim does not count as having left, only one no longer player-controlled while
        // alive.
        return !isPlayerControlled && !isPlayerDead;
    }
}
