using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;

namespace SydeRio.Broadcast;

/// <summary>
/// EntranceTeleport.Update's activity test reads isEnemyDead. The read is replaced
/// by a call that also treats a Locust with BroadcastUnplaced as inactive, so an
/// unplaced Locust does not show as near activity.
/// </summary>
[HarmonyPatch]
internal static class EntranceActivityPatch
{
    [HarmonyPatch(typeof(EntranceTeleport), "Update")]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> UpdateTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var isEnemyDead = AccessTools.Field(typeof(EnemyAI), nameof(EnemyAI.isEnemyDead));
        var code = new List<CodeInstruction>(instructions);
        // Only the first isEnemyDead read is replaced.
        int hit = code.FindIndex(instruction => instruction.LoadsField(isEnemyDead));
        if (hit < 0)
        {
            // Another transpiler may already have rewritten Update; losing one
            // client-only hardening branch must not break the whole door.
            Plugin.Log.LogWarning(
                "EntranceTeleport.Update has no isEnemyDead read (another mod rewrote it?); "
                + "an unplaced Locust may show as near activity.");
            return code;
        }
        // The field load pops an EnemyAI and pushes a bool, and a static call taking an EnemyAI
        // and returning a bool has the same stack effect. Reusing the instruction object keeps its
        // labels intact.
        code[hit].opcode = OpCodes.Call;
        code[hit].operand = AccessTools.Method(typeof(EntranceActivityPatch), nameof(IsInactive));
        return code;
    }

    private static bool IsInactive(EnemyAI enemy) =>
        enemy.isEnemyDead || enemy is LocustAI locust && locust.BroadcastUnplaced;
}
