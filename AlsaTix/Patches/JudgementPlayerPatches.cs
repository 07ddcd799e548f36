using System;
using GameNetcodeStuff;
using HarmonyLib;

namespace AlsaTix.Patches;

// The player-side half of the judgement hold: the per-frame hold tick, and the
// jump blocked while frozen - each its own fault fence.

[HarmonyPatch(typeof(PlayerControllerB))]
internal static class JudgementPlayerPatches
{
    /// <summary>
    /// Runs for every player on every frame. A failing tick is logged and the game's Update goes
    /// on.
    /// </summary>
    [HarmonyPatch("Update")]
    [HarmonyPostfix]
    private static void UpdatePostfix(PlayerControllerB __instance)
    {
        try { AnklagerJudgementPlayerHold.Tick(__instance); }
        catch (Exception e) { AnklagerAI.Fault("JudgementHoldTick", e); }
    }

    /// <summary>
    /// Returning false skips the game's jump while the player is frozen; otherwise the jump runs as
    /// normal.
    /// </summary>
    [HarmonyPatch("Jump_performed")]
    [HarmonyPrefix]
    private static bool JumpPerformedPrefix(PlayerControllerB __instance)
        => !AnklagerJudgementPlayerHold.IsFrozen(__instance);
}
