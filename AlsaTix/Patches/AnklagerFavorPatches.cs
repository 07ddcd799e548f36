using System;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using ObnoTec.Shared;

namespace AlsaTix.Patches;

// The favour service's host-side hooks: a player's disconnect and a critical
// injury the host learns of from another client.

[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnPlayerDC))]
internal static class FavorDisconnectPatches
{
    /// <summary>
    /// Host only. The player's object number identifies the actor whose favour is forgotten.
    /// </summary>
    [HarmonyPostfix] private static void OnPlayerDCPostfix(int playerObjectNumber)
    {
        NetworkManager manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsServer) return;
        // A fault is logged here instead of thrown into the game's disconnect handling.
        try
        {
            AnklagerSeams.FavorService.HostForget(AnklagerActor.Player(playerObjectNumber));
        }
        catch (Exception e)
        {
            AnklagerAI.Fault("FavorDisconnect", e);
        }
    }
}

[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.MakeCriticallyInjuredClientRpc))]
internal static class FavorHealthPatches
{
    /// <summary>
    /// The client RPC also runs on the host. Here the host marks a remote player's health as
    /// unknown instead of reading it.
    /// </summary>
    [HarmonyPostfix] private static void MakeCriticallyInjuredClientRpcPostfix(PlayerControllerB __instance)
    {
        NetworkManager manager = NetworkManager.Singleton;
        // the local player's own injury is not handled here.
        if (manager == null || !manager.IsServer || VictimRpc.IsVictimLocal(__instance)) return;
        try
        {
            AnklagerSeams.FavorService.HostHealthUnknown(__instance);
        }
        catch (Exception e)
        {
            AnklagerAI.Fault("FavorCritical", e);
        }
    }
}
