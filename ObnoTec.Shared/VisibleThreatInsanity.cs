namespace ObnoTec.Shared;

using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

// One uniform local retune for every visible ZENRIRIX threat: +0.5/s of insanity while the
// local player has line of sight to it within width 80 / range 20.
internal static class VisibleThreatInsanity
{
    private const float InsanityPerSecond = 0.5f;
    private const float SightWidth = 80f;
    private const int SightRange = 20;

    internal static void Tick(EnemyAI enemy, Vector3 sightPoint, float deltaTime)
    {
        // Zero, negative, NaN and infinite frame times are rejected, so one bad frame cannot make
        // insanity jump.
        if (enemy == null || !enemy.IsSpawned || !enemy.isActiveAndEnabled || enemy.isEnemyDead || !(deltaTime > 0f) || deltaTime == float.PositiveInfinity)
        {
            return;
        }
        // Only while a round is running on the moon.
        StartOfRound round = StartOfRound.Instance;
        TimeOfDay time = TimeOfDay.Instance;
        if (round == null || time == null || !round.shipHasLanded || round.inShipPhase || round.shipIsLeaving ||
            round.newGameIsLoading || round.allPlayersDead || !time.currentDayTimeStarted)
        {
            return;
        }
        // Only for the local, controlled, living player on the same side of the entrance
        // as the enemy, whose insanity is not yet full.
        GameNetworkManager gnm = GameNetworkManager.Instance;
        PlayerControllerB player = gnm != null ? gnm.localPlayerController : null;
        // On the server only the host's own player object counts. Differing isInsideFactory and
        // isOutside values put player and enemy on the same side.
        if (player == null || !player.IsOwner || !player.isPlayerControlled || player.isPlayerDead ||
            (player.IsServer && !player.isHostPlayerObject) ||
            player.playerEye == null || player.isInsideFactory == enemy.isOutside || !(player.insanityLevel < player.maxInsanityLevel))
        {
            return;
        }
        if (!player.HasLineOfSightToPosition(sightPoint, SightWidth, SightRange, -1f, -1))
        {
            return;
        }
        // Example: a 0.02 s frame adds 0.01. The clamp keeps the level from passing the maximum.
        player.insanityLevel = Mathf.Min(player.maxInsanityLevel, player.insanityLevel + InsanityPerSecond * deltaTime);
    }
}
