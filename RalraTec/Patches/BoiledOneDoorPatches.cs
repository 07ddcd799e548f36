/*
 * Harmony prefixes that stop door-lock trigger and haunt logic, and client-only animation bool
 * writes, whenever BoiledOneDoorHold reports the door held or the write blocked.
 */
using HarmonyLib;
using RalraTec;

namespace RalraTec.Patches
{
    [HarmonyPatch]
    internal static class BoiledOneDoorPatches
    {
        [HarmonyPatch(typeof(DoorLock), "OnTriggerStay")]
        [HarmonyPrefix]
        private static bool OnTriggerStayPrefix(DoorLock __instance) =>
            !BoiledOneDoorHold.IsHeld(__instance);

        [HarmonyPatch(typeof(DoorLock), "TryDoorHaunt")]
        [HarmonyPrefix]
        private static bool TryDoorHauntPrefix(DoorLock __instance) =>
            !BoiledOneDoorHold.IsHeld(__instance);

        /// <summary>
        /// A false return makes Harmony skip the original method, so the trigger keeps its current
        /// bool while the write is blocked.
        /// </summary>
        [HarmonyPatch(typeof(AnimatedObjectTrigger), "SetBoolOnClientOnly")]
        [HarmonyPrefix]
        private static bool SetBoolOnClientOnlyPrefix(AnimatedObjectTrigger __instance, bool setTo) =>
            !BoiledOneDoorHold.BlocksTriggerWrite(__instance, setTo);
    }
}
