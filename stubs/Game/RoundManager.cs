// Stand-in for the game's RoundManager (Assembly-CSharp): the current moon's dungeon, enemy spawning and enemy power accounting.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DunGen;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public StartOfRound playersManager;
    public TimeOfDay timeScript;
    public SelectableLevel currentLevel;
    public RuntimeDungeon dungeonGenerator;
    public bool dungeonFinishedGeneratingForAllPlayers;
    public bool dungeonCompletedGenerating;
    public Collider startRoomSpecialBounds;
    public MineshaftElevatorController currentMineshaftElevator;

    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public List<int> enemySpawnTimes = new List<int>();
    public EnemyVent[] allEnemyVents = new EnemyVent[0];
    public GameObject[] insideAINodes = new GameObject[0];
    public GameObject[] outsideAINodes = new GameObject[0];
    public int numberOfEnemiesInScene;

    public float currentEnemyPower;
    public float currentEnemyPowerNoDeaths;
    public float currentMaxInsidePower = 4f;
    public int currentInsideEnemyDiversityLevel;
    public int currentHour;
    public int hourTimeBetweenEnemySpawnBatches = 2;
    public bool firstTimeSpawningEnemies;

    public NavMeshHit navHit;
    public bool GotNavMeshPositionResult;
    /// <summary>
    /// Seeded with 0, so the picks repeat from run to run, while the game seeds this from the
    /// round's map seed.
    /// </summary>
    public System.Random EnemySpawnRandom = new System.Random(0);

    private void Awake()
    {
        Instance = this;
    }

    public Vector3 GetNavMeshPosition(Vector3 pos, NavMeshHit navMeshHit = default(NavMeshHit), float sampleRadius = 5f, int areaMask = NavMesh.AllAreas)
    {
        if (NavMesh.SamplePosition(pos, out navMeshHit, sampleRadius, areaMask))
        {
            GotNavMeshPositionResult = true;
            navHit = navMeshHit;
            return navMeshHit.position;
        }
        GotNavMeshPositionResult = false;
        return pos;
    }

    // Instantiates the enemy's prefab at the point, spawns it on the network and counts it among the spawned enemies.
    // With no type given, enemyNumber indexes the moon's inside enemy list.
    public NetworkObjectReference SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, int enemyNumber, EnemyType enemyType = null)
    {
        if (enemyType == null)
        {
            if (currentLevel == null || enemyNumber < 0 || enemyNumber >= currentLevel.Enemies.Count)
            {
                Debug.LogError($"SpawnEnemyGameObject: no inside enemy at index {enemyNumber} on this moon.");
                return default(NetworkObjectReference);
            }
            enemyType = currentLevel.Enemies[enemyNumber].enemyType;
        }
        if (enemyType == null || enemyType.enemyPrefab == null)
        {
            Debug.LogError("SpawnEnemyGameObject: the enemy type has no prefab.");
            return default(NetworkObjectReference);
        }
        GameObject instance = Object.Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(new Vector3(0f, yRot, 0f)));
        instance.SetActive(true);
        NetworkObject networkObject = instance.GetComponentInChildren<NetworkObject>();
        EnemyAI enemy = instance.GetComponent<EnemyAI>();
        if (enemy != null)
        {
            enemy.enemyType = enemyType;
        }
        if (networkObject != null)
        {
            networkObject.Spawn(true);
        }
        if (enemy != null && !SpawnedEnemies.Contains(enemy))
        {
            SpawnedEnemies.Add(enemy);
        }
        return networkObject != null ? new NetworkObjectReference(networkObject) : default(NetworkObjectReference);
    }

    // A vent whose time has come lets its enemy out.
    public void SpawnEnemyFromVent(EnemyVent vent)
    {
        if (vent == null || !vent.occupied)
        {
            return;
        }
        Vector3 position = vent.floorNode != null ? vent.floorNode.position : vent.transform.position;
        float yaw = vent.floorNode != null ? vent.floorNode.eulerAngles.y : vent.transform.eulerAngles.y;
        int index = vent.enemyTypeIndex;
        vent.OpenVentClientRpc();
        // The vent stays occupied after its enemy comes out, while the game marks it free again at
        // this point.
        SpawnEnemyGameObject(position, yaw, index, null);
    }

    // Each batch gives every free vent a chance at an enemy, as the game does at each spawn hour.
    public void AdvanceHourAndSpawnNewBatchOfEnemies()
    {
        // Here every free vent gets a pick until the power cap is reached, while the game draws
        // how many enemies to place from the moon's spawn-chance curve for the time of day.
        currentHour += hourTimeBetweenEnemySpawnBatches;
        float now = timeScript != null ? timeScript.currentDayTime : 0f;
        float hourLength = timeScript != null ? timeScript.lengthOfHours : 100f;
        foreach (EnemyVent vent in allEnemyVents)
        {
            if (vent == null || vent.occupied || currentEnemyPower >= currentMaxInsidePower)
            {
                continue;
            }
            float spawnTime = now + (float)EnemySpawnRandom.NextDouble() * hourLength * hourTimeBetweenEnemySpawnBatches;
            AssignRandomEnemyToVent(vent, spawnTime);
        }
        firstTimeSpawningEnemies = false;
    }

    public bool EnemyCannotBeSpawned(int enemyIndex)
    {
        EnemyType type = currentLevel.Enemies[enemyIndex].enemyType;
        return type == null || type.spawningDisabled
            || type.PowerLevel > currentMaxInsidePower - currentEnemyPower
            || type.numberSpawned >= type.MaxCount;
    }

    // The weighted pick of the game: rarity scaled by the type's curves at this time of day, power and count limits.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool AssignRandomEnemyToVent(EnemyVent vent, float spawnTime)
    {
        if (currentLevel == null || vent == null)
        {
            return false;
        }
        float normalizedTime = timeScript != null ? timeScript.normalizedTimeOfDay : 0f;
        int[] weights = new int[currentLevel.Enemies.Count];
        int total = 0;
        for (int i = 0; i < currentLevel.Enemies.Count; i++)
        {
            SpawnableEnemyWithRarity entry = currentLevel.Enemies[i];
            if (firstTimeSpawningEnemies && entry.enemyType != null)
            {
                entry.enemyType.numberSpawned = 0;
            }
            if (EnemyCannotBeSpawned(i))
            {
                continue;
            }
            EnemyType type = entry.enemyType;
            float chance = type.probabilityCurve != null ? type.probabilityCurve.Evaluate(normalizedTime) : 1f;
            if (type.useNumberSpawnedFalloff && type.numberSpawnedFalloff != null)
            {
                chance *= type.numberSpawnedFalloff.Evaluate(type.numberSpawned / 10f);
            }
            weights[i] = Mathf.Max(0, (int)(entry.rarity * chance));
            total += weights[i];
        }
        if (total <= 0)
        {
            return false;
        }
        int roll = EnemySpawnRandom.Next(total);
        int picked = 0;
        for (int i = 0; i < weights.Length; i++)
        {
            if (roll < weights[i])
            {
                picked = i;
                break;
            }
            roll -= weights[i];
        }
        EnemyType pickedType = currentLevel.Enemies[picked].enemyType;
        currentEnemyPower += pickedType.PowerLevel;
        currentEnemyPowerNoDeaths += pickedType.PowerLevel;
        currentInsideEnemyDiversityLevel += pickedType.DiversityPowerLevel;
        vent.enemyType = pickedType;
        vent.enemyTypeIndex = picked;
        vent.occupied = true;
        vent.spawnTime = spawnTime;
        vent.SyncVentSpawnTimeClientRpc((int)spawnTime, picked);
        pickedType.numberSpawned++;
        return true;
    }

    public override void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
        base.OnDestroy();
    }
}
