namespace SydeRio.Broadcast;

/// <summary>
/// Pure transforms of a <see cref="PickLedger"/>: whether a pick may be assigned, how a
/// vanilla assignment, a vent spawn and an interception change the ledger, and when the
/// vent sync is suppressed or the interception applies.
/// </summary>
internal static class PickAccounting
{
    /// <summary>
    /// Strictly below the maximum: a maxCount of zero or less never allows an assignment.
    /// </summary>
    internal static bool CanAssign(in PickLedger ledger, int maxCount)
        => ledger.NumberSpawned < maxCount;

    /// <summary>Books a vanilla assignment: power, diversity, count and vent state.</summary>
    internal static PickLedger VanillaAssign(PickLedger ledger,
        float powerLevel, int diversityPowerLevel, bool catchingUp)
    {
        ledger.Power += powerLevel;
        ledger.PowerNoDeaths += powerLevel;
        ledger.VentOccupied = true;
        // An assignment made while catching up leaves the vent unsynced.
        ledger.VentSynced = !catchingUp;
        // Diversity counts only this enemy's first spawn. This must run before
        // HasSpawnedAtLeastOne is set below.
        if (!ledger.HasSpawnedAtLeastOne) ledger.Diversity += diversityPowerLevel;
        ledger.NumberSpawned++;
        ledger.HasSpawnedAtLeastOne = true;

        return ledger;
    }

    /// <summary>A vanilla vent spawn frees the vent and changes nothing else.</summary>
    internal static PickLedger VanillaVentSpawn(PickLedger ledger)
    {
        ledger.VentOccupied = false;
        return ledger;
    }

    /// <summary>An intercepted spawn frees the vent and clears its sync.</summary>
    internal static PickLedger Intercept(PickLedger ledger)
    {
        // Unlike VanillaVentSpawn, this also clears VentSynced.
        ledger.VentOccupied = false;
        ledger.VentSynced = false;
        return ledger;
    }

    /// <summary>
    /// Whether the vent sync is suppressed: only on the server, and only for the Locust.
    /// </summary>
    internal static bool ShouldSuppressVentSync(bool isServer, bool enemyIsLocust)
        => isServer && enemyIsLocust;

    /// <summary>
    /// Whether a finished vent animation is intercepted: the vent was free before, is
    /// occupied after, and the assigned enemy is the Locust.
    /// </summary>
    internal static bool ShouldIntercept(bool ventOccupiedBefore, bool ventOccupiedAfter,
        bool assignedIsLocust)
        => !ventOccupiedBefore && ventOccupiedAfter && assignedIsLocust;
}
