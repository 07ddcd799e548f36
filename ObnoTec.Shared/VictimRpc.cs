namespace ObnoTec.Shared;

using GameNetcodeStuff;
using Unity.Netcode;

// One shared convention for server-driven effects on a player: the RPC is sent only to
// the target through ClientRpcParams.Send.TargetClientIds. Players are addressed by their
// StartOfRound slot in allPlayerScripts, which is identical on every machine.
internal static class VictimRpc
{
    // One array reused for every send.
    private static readonly ulong[] SingleTarget = new ulong[1];

    /// <summary>
    /// This addresses the player's own client id. TargetOwner below addresses whoever owns the
    /// NetworkObject instead.
    /// </summary>
    internal static ClientRpcParams TargetOnly(PlayerControllerB victim)
    {
        SingleTarget[0] = victim.actualClientId;
        return new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = SingleTarget } };
    }

    internal static bool IsLocalVictim(ulong actualClientId)
    {
        // The local controller may not be assigned yet, and "not assigned" is never "victim".
        PlayerControllerB local = GameNetworkManager.Instance?.localPlayerController;
        return local != null && local.actualClientId == actualClientId;
    }

    internal static PlayerControllerB FromSlot(int playerSlot)
    {
        PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
        // Returns null when there is no round, or when the slot is negative or past the end.
        return players != null && playerSlot >= 0 && playerSlot < players.Length ? players[playerSlot] : null;
    }

    // Only an active or dead player with the exact id is attributable.
    internal static PlayerControllerB FromActualClientId(ulong actualClientId)
    {
        PlayerControllerB[] players = StartOfRound.Instance?.allPlayerScripts;
        if (players == null)
        {
            return null;
        }
        for (int slot = 0; slot < players.Length; slot++)
        {
            PlayerControllerB player = players[slot];
            // Slots that are neither controlled nor dead are skipped, so an unused slot holding
            // the same id is never returned.
            if (player != null && player.actualClientId == actualClientId && (player.isPlayerControlled || player.isPlayerDead))
            {
                return player;
            }
        }
        return null;
    }

    // A host dummy is a controlled player owned by the host that is not the host's own
    // local controller.
    internal static bool IsHostDummy(PlayerControllerB player)
    {
        if (player == null)
        {
            return false;
        }
        NetworkManager netcode = NetworkManager.Singleton;
        // Only the server can have host dummies, and only among controlled players it owns.
        if (netcode == null || !netcode.IsServer || !player.IsOwner || !player.isPlayerControlled)
        {
            return false;
        }
        GameNetworkManager gnm = GameNetworkManager.Instance;
        return gnm != null && gnm.localPlayerController != null && player != gnm.localPlayerController;
    }

    // True when the receiving client's own controller is the victim, and on the host when
    // the victim is a host dummy.
    internal static bool IsVictimLocal(PlayerControllerB player)
    {
        GameNetworkManager gnm = GameNetworkManager.Instance;
        return player != null && (player == gnm?.localPlayerController || IsHostDummy(player));
    }

    // Delivery to the victim's NetworkObject owner.
    internal static ClientRpcParams TargetOwner(PlayerControllerB victim)
    {
        SingleTarget[0] = victim.OwnerClientId;
        return new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = SingleTarget } };
    }

    // The local victim for this slot, otherwise null. A slot outside the int range is
    // invalid peer data, not player zero: reject it before the cast.
    internal static PlayerControllerB LocalVictimFromSlot(ulong playerSlot)
    {
        if (playerSlot > int.MaxValue)
        {
            return null;
        }
        PlayerControllerB victim = FromSlot((int)playerSlot);
        return IsVictimLocal(victim) ? victim : null;
    }

    /// <summary>
    /// True only when the sender owns the player's NetworkObject. A null player never matches.
    /// </summary>
    internal static bool SenderOwnsSlot(ulong senderClientId, PlayerControllerB player) =>
        player != null && player.OwnerClientId == senderClientId;
}
