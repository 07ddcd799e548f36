namespace AlsaTix;

// The attacker a judge is currently witnessing, set for the span of a hurt or kill and restored
// afterwards.
internal static class AnklagerWitnessScope
{
    /// <summary>
    /// This is one static value shared by every judge.
    /// </summary>
    internal static AnklagerActor Current { get; private set; }

    // Sets the current attacker and returns the prior one, for Exit to restore.
    internal static AnklagerActor Enter(AnklagerActor attacker)
    {
        AnklagerActor previous = Current;
        Current = attacker;
        return previous;
    }

    internal static void Exit(AnklagerActor previous) => Current = previous;
}

// The decisions of the judge's guilty-hit detection, free of any game data.
internal static class AnklagerWitnessCapture
{
    // Capture is only worth doing while any judge is alive.
    internal static bool Open(int liveAnklagers) => liveAnklagers > 0;

    // The scoped attacker wins; otherwise the one the animation remembers.
    internal static AnklagerActor Attacker(AnklagerActor scope, AnklagerActor animation) =>
        !scope.IsNone ? scope : animation;

    // A hurt that leaves the victim alive; a killing blow does not count.
    internal static bool IsInjury(bool wasDead, bool isDead, int healthBefore, int healthAfter) =>
        !wasDead && !isDead && healthAfter < healthBefore;

    // An injury with a named attacker.
    internal static bool IsReportedInjury(
        bool wasDead, bool isDead, int healthBefore, int healthAfter, AnklagerActor attacker) =>
        IsInjury(wasDead, isDead, healthBefore, healthAfter) && !attacker.IsNone;

    /// <summary>
    /// A death counts only on the step from alive to dead.
    /// </summary>
    internal static bool IsReportedDeath(bool wasDead, bool isDead) => !wasDead && isDead;
}
