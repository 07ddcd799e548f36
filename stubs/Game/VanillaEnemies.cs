// Stand-in for the game's own enemies that the plug-ins name (Assembly-CSharp): only the members they read or patch.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class HoarderBugAI : EnemyAI
{
    public static List<GameObject> grabbableObjectsInMap = new List<GameObject>();
}

public class DressGirlAI : EnemyAI
{
    public PlayerControllerB hauntingPlayer;
}

public class CadaverGrowthAI : EnemyAI
{
}

public class ButlerBeesEnemyAI : EnemyAI
{
}

// The attack methods below are patched by name; each kills or hurts the player plainly, on the player's owner.
internal static class VanillaAttack
{
    internal static PlayerControllerB Player(int playerId)
    {
        PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
        return players != null && playerId >= 0 && playerId < players.Length ? players[playerId] : null;
    }
}

public class JesterAI : EnemyAI
{
    [ClientRpc]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillPlayerClientRpc(int playerId)
    {
        PlayerControllerB player = VanillaAttack.Player(playerId);
        if (player != null && player.IsOwner)
        {
            player.KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling);
        }
    }
}

public class NutcrackerEnemyAI : EnemyAI
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LegKickPlayer(int playerId)
    {
        PlayerControllerB player = VanillaAttack.Player(playerId);
        if (player != null && player.IsOwner)
        {
            player.KillPlayer(transform.forward * 23f, true, CauseOfDeath.Kicking);
        }
    }
}

public class CaveDwellerAI : EnemyAI
{
    [ClientRpc]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillPlayerAnimationClientRpc(int playerObjectId)
    {
        PlayerControllerB player = VanillaAttack.Player(playerObjectId);
        if (player != null && player.IsOwner)
        {
            player.KillPlayer(Vector3.zero, true, CauseOfDeath.Mauling);
        }
    }
}

public class CentipedeAI : EnemyAI
{
    public PlayerControllerB clingingToPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DamagePlayerOnIntervals()
    {
        if (clingingToPlayer != null && clingingToPlayer.IsOwner)
        {
            clingingToPlayer.DamagePlayer(10, true, true, CauseOfDeath.Suffocation);
        }
    }
}

public class GiantKiwiAI : EnemyAI
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AnimationEventB()
    {
    }
}

public class RadMechAI : EnemyAI
{
    /// <summary>
    /// Empty in this stub, so calling it sets off nothing and hurts no one; in the game
    /// RadMechAI.SetExplosion makes an explosion at the given position.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetExplosion(Vector3 explosionPosition, Vector3 forwardRotation)
    {
    }
}

public class RedLocustBees : EnemyAI
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeeKillPlayerOnLocalClient(int playerId)
    {
        PlayerControllerB player = VanillaAttack.Player(playerId);
        if (player != null && player.IsOwner)
        {
            player.KillPlayer(Vector3.zero, true, CauseOfDeath.Electrocution);
        }
    }
}

public class VehicleController : NetworkBehaviour
{
}
