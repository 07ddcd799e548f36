using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace SydeRio.Broadcast;

/// <summary>
/// Server-side interception of Locust vent picks. When AssignRandomEnemyToVent
/// assigns Locust to a vent, the vent is closed again and the enemy is spawned
/// directly at the vent's floor node with the spawning-pick flag set. The vent
/// spawn-time sync for Locust is suppressed as decided by PickAccounting.
/// </summary>
[HarmonyPatch]
internal static class LocustPickInterception
{
    /// <summary>
    /// Set only while the postfix spawns the intercepted pick; reading it
    /// through TakeSpawningPick clears it.
    /// </summary>
    private static bool s_spawningPick;

    /// <summary>
    /// Read-and-clear means the flag answers true for one consumer at most.
    /// </summary>
    internal static bool TakeSpawningPick()
    {
        bool was = s_spawningPick;
        s_spawningPick = false;
        return was;
    }

    [HarmonyPatch(typeof(RoundManager), "AssignRandomEnemyToVent")]
    [HarmonyPrefix]
    private static void AssignRandomEnemyToVentPrefix(
        RoundManager __instance, EnemyVent vent, out (bool, float, float, int, int) __state)
    {
        EnemyType locust = Plugin.LocustEnemyType;
        // The prefix captures whether the vent was already occupied, the power and diversity
        // counters, and Locust's spawn count. The postfix uses the first to decide and logs the
        // rest as before-values.
        __state = (
            vent != null && vent.occupied,
            __instance.currentEnemyPower,
            __instance.currentEnemyPowerNoDeaths,
            __instance.currentInsideEnemyDiversityLevel,
            locust != null ? locust.numberSpawned : 0);
    }

    [HarmonyPatch(typeof(RoundManager), "AssignRandomEnemyToVent")]
    [HarmonyPostfix]
    private static void AssignRandomEnemyToVentPostfix(
        RoundManager __instance, EnemyVent vent, (bool, float, float, int, int) __state)
    {
        EnemyType locust = Plugin.LocustEnemyType;
        // Interception happens only on the server, with a vent and a Locust type present, and only
        // when PickAccounting accepts the before/after occupancy and a Locust assignment.
        if (!__instance.IsServer || vent == null || locust == null
            || !PickAccounting.ShouldIntercept(__state.Item1, vent.occupied, vent.enemyType == locust))
            return;

        // Close the vent the stock pick just opened and spawn the enemy directly,
        // logging the accounting before and after.
        vent.occupied = false;
        // The flag is raised only around the spawn call. The finally clears it even if the spawn
        // throws, so a later spawn is never taken for this pick.
        s_spawningPick = true;
        try
        {
            // The spawn uses the enemy index the stock pick assigned and the yaw of the vent's
            // floor node.
            __instance.SpawnEnemyGameObject(
                vent.floorNode.position, vent.floorNode.eulerAngles.y,
                vent.enemyTypeIndex, null);
        }
        finally
        {
            s_spawningPick = false;
        }
        Plugin.Log.LogInfo(
            $"Locust pick intercepted at vent {vent.name}: power {__state.Item2}->{__instance.currentEnemyPower}, "
            + $"powerNoDeaths {__state.Item3}->{__instance.currentEnemyPowerNoDeaths}, "
            + $"diversity {__state.Item4}->{__instance.currentInsideEnemyDiversityLevel}, "
            + $"numberSpawned {__state.Item5}->{locust.numberSpawned}; no vent opened");
    }

    /// <summary>
    /// Skips the vent spawn-time sync for Locust when PickAccounting says so.
    /// </summary>
    [HarmonyPatch(typeof(EnemyVent), nameof(EnemyVent.SyncVentSpawnTimeClientRpc))]
    [HarmonyPrefix]
    private static bool SyncVentSpawnTimeClientRpcPrefix(EnemyVent __instance, int enemyIndex) =>
        !PickAccounting.ShouldSuppressVentSync(__instance.IsServer, IsLocust(enemyIndex));

    /// <summary>
    /// Returns false when there is no round manager, level or Locust type, or when the index is out
    /// of range. The sync then runs normally.
    /// </summary>
    private static bool IsLocust(int enemyIndex)
    {
        SelectableLevel level = RoundManager.Instance != null
            ? RoundManager.Instance.currentLevel
            : null;
        return level != null
            && Plugin.LocustEnemyType != null
            && enemyIndex >= 0
            && enemyIndex < level.Enemies.Count
            && level.Enemies[enemyIndex].enemyType == Plugin.LocustEnemyType;
    }
}
