// Stand-in for the game's EnemyVent (Assembly-CSharp): an interior vent that holds the next enemy until its spawn time.
using System.Runtime.CompilerServices;
using Unity.Netcode;
using UnityEngine;

public class EnemyVent : NetworkBehaviour
{
    public bool occupied;
    public EnemyType enemyType;
    public int enemyTypeIndex;
    public float spawnTime;
    public Transform floorNode;
    public bool ventIsOpen;

    [ClientRpc]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncVentSpawnTimeClientRpc(int time, int enemyIndex)
    {
        RoundManager round = RoundManager.Instance;
        SelectableLevel level = round != null ? round.currentLevel : null;
        if (level != null && enemyIndex >= 0 && enemyIndex < level.Enemies.Count)
        {
            enemyType = level.Enemies[enemyIndex].enemyType;
        }
        enemyTypeIndex = enemyIndex;
        spawnTime = time;
        occupied = true;
        if (round != null)
        {
            round.enemySpawnTimes.Add(time);
        }
    }

    // When the day clock reaches the spawn time, the server lets the enemy out of the vent.
    private void Update()
    {
        if (!occupied || !IsServer)
        {
            return;
        }
        TimeOfDay time = TimeOfDay.Instance;
        RoundManager round = RoundManager.Instance;
        if (time == null || round == null || time.currentDayTime < spawnTime)
        {
            return;
        }
        round.SpawnEnemyFromVent(this);
    }

    public void OpenVentClientRpc()
    {
        ventIsOpen = true;
        occupied = false;
    }
}
