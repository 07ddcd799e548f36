namespace ObnoTec.Shared;

using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;

// Enemy AI is a server behaviour: when the NetworkObject's ownership moves to a client,
// ownership is restored to the server and clients are told the host owns the enemy.
// Restoration is server-side only and runs once per foreign owner.
internal sealed class ServerOwnershipGuard
{
    /// <summary>
    /// ulong.MaxValue means no foreign owner has been reported. It resets once the server owns the
    /// enemy again, so a later move to the same client is reported again.
    /// </summary>
    private ulong _reportedForeignOwner = ulong.MaxValue;

    internal void Ensure(EnemyAI enemy, ManualLogSource log)
    {
        if (!enemy.IsServer || !enemy.IsSpawned)
        {
            return;
        }
        ulong owner = enemy.OwnerClientId;
        if (owner == NetworkManager.ServerClientId)
        {
            _reportedForeignOwner = ulong.MaxValue;
            return;
        }
        // Report and restore once per foreign owner.
        if (_reportedForeignOwner == owner)
        {
            return;
        }
        _reportedForeignOwner = owner;
        log?.LogWarning($"[{enemy.GetType().Name}] NetworkObject owner moved to client {owner}; restoring server ownership.");
        enemy.NetworkObject.ChangeOwnership(NetworkManager.ServerClientId);
        StartOfRound round = StartOfRound.Instance;
        // If the host is missing from ClientPlayerList, only NetworkObject ownership is restored
        // and the enemy's owner slot stays unchanged.
        if (round != null && round.ClientPlayerList.TryGetValue(NetworkManager.ServerClientId, out int hostSlot))
        {
            enemy.currentOwnershipOnThisClient = hostSlot;
            enemy.ChangeEnemyOwnerClientRpc(hostSlot);
        }
    }
}
