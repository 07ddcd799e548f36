/*
 * Converts players and enemies into AnklagerActor handles and resolves those handles back to live
 * game objects. Players are keyed by client id and resolved through VictimRpc.FromSlot; enemies
 * are keyed by network object id and found through the spawn manager. IsPresent, Name and
 * TryGetPoints all resolve through Player or Enemy, so an actor that no longer resolves gives
 * false, null or zeroed points.
 */
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using ObnoTec.Shared;

namespace AlsaTix;

internal static class AnklagerActors
{
    internal static AnklagerActor From(PlayerControllerB? player)
    {
        return player == null ? AnklagerActor.None : AnklagerActor.Player((int)player.playerClientId);
    }

    internal static AnklagerActor From(EnemyAI? enemy)
    {
        // Unspawned enemies and AnklagerAI instances both map to None.
        return enemy == null || !enemy.IsSpawned || enemy is AnklagerAI
            ? AnklagerActor.None : AnklagerActor.Enemy(enemy.NetworkObjectId);
    }

    internal static PlayerControllerB? Player(AnklagerActor actor)
    {
        // An id above int.MaxValue would not survive the int cast, so it resolves to null instead.
        if (!actor.IsPlayer || actor.Id > int.MaxValue) return null;
        return VictimRpc.FromSlot((int)actor.Id);
    }

    internal static EnemyAI? Enemy(AnklagerActor actor)
    {
        NetworkManager? network = NetworkManager.Singleton;
        NetworkObject networkObject;
        if (!actor.IsEnemy || network == null || network.SpawnManager is null ||
            !network.SpawnManager.SpawnedObjects.TryGetValue(actor.Id, out networkObject) ||
            networkObject == null)
            return null;
        EnemyAI enemy = networkObject.GetComponent<EnemyAI>();
        // Falls back to child objects when EnemyAI is not on the network object's root.
        return enemy != null ? enemy : networkObject.GetComponentInChildren<EnemyAI>();
    }

    internal static readonly IAnklagerActorProbe Probe = new PresenceProbe();

    private sealed class PresenceProbe : IAnklagerActorProbe
    {
        public bool IsPresent(AnklagerActor actor)
        {
            return AnklagerActors.IsPresent(actor);
        }
    }

    internal static bool IsPresent(AnklagerActor actor)
    {
        if (actor.IsPlayer)
        {
            PlayerControllerB? player = Player(actor);
            return player != null && player.isPlayerControlled && !player.isPlayerDead;
        }
        // Non-player actors go through Enemy, which returns null unless IsEnemy, so they count as
        // absent.
        EnemyAI? enemy = Enemy(actor);
        return enemy != null && !enemy.isEnemyDead;
    }

    internal static string? Name(AnklagerActor actor)
    {
        if (actor.IsPlayer)
        {
            PlayerControllerB? player = Player(actor);
            return player == null ? null : player.playerUsername;
        }
        EnemyAI? enemy = Enemy(actor);
        return enemy != null && enemy.enemyType != null ? enemy.enemyType.enemyName : null;
    }

    private const float EyeHeightShare = 0.85f;

    internal static bool TryGetPoints(
        AnklagerActor actor,
        out Vector3 eyes, out Vector3 centre, out Vector3 feet)
    {
        // All outputs are zeroed first, so a false return leaves them at the origin.
        feet = eyes = centre = Vector3.zero;
        if (actor.IsPlayer)
        {
            PlayerControllerB? player = Player(actor);
            if (player == null) return false;
            feet = player.transform.position;
            eyes = player.gameplayCamera != null
                ? player.gameplayCamera.transform.position
                : feet + 1.6f * Vector3.up;
        }
        else
        {
            EnemyAI? enemy = Enemy(actor);
            if (enemy == null) return false;
            feet = enemy.transform.position;
            // Without an agent the height defaults to 1; an agent height of 2 puts the fallback
            // eyes 1.7 above the feet.
            float height = enemy.agent != null ? enemy.agent.height : 1f;
            eyes = enemy.eye != null
                ? enemy.eye.position
                : feet + EyeHeightShare * height * Vector3.up;
        }
        // With feet at y 0 and eyes at y 1.7, the centre sits at y 0.85.
        centre = 0.5f * (eyes + feet);
        return true;
    }
}
