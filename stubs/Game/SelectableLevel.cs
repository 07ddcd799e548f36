// Stand-in for the game's SelectableLevel and SpawnableEnemyWithRarity (Assembly-CSharp): a moon and its enemy spawn lists.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public string sceneName;
    public int levelID;
    public string riskLevel;
    public int maxEnemyPowerCount = 4;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
}

[Serializable]
public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;

    public SpawnableEnemyWithRarity()
    {
    }

    public SpawnableEnemyWithRarity(EnemyType enemyType, int rarity)
    {
        this.enemyType = enemyType;
        this.rarity = rarity;
    }
}
