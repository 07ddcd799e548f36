// Stand-in for the game's EnemyType (Assembly-CSharp): an enemy's definition asset (prefab, power, spawn rules, sounds).
using UnityEngine;

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public float PowerLevel = 1f;
    public int DiversityPowerLevel = 1;
    public int MaxCount = 1;
    public int numberSpawned;
    public int spawnInGroupsOf = 1;
    public bool canDie = true;
    public bool canBeStunned = true;
    public bool canBeDestroyed = true;
    public bool destroyOnDeath;
    public float stunTimeMultiplier = 1f;
    public float stunGameDifficultyMultiplier;
    public float doorSpeedMultiplier = 1f;
    public bool isOutsideEnemy;
    public bool isDaytimeEnemy;
    public bool spawningDisabled;
    public float pushPlayerDistance = 1f;
    public float pushPlayerForce = 1f;
    public float normalizedTimeInDayToLeave = 1f;
    public AnimationCurve probabilityCurve;
    public AnimationCurve numberSpawnedFalloff;
    public bool useNumberSpawnedFalloff;
    public EnemySize EnemySize;
    public NavSizeLimit SizeLimit;
    public bool disableAnimatorWhenFar;
    public AudioClip stunSFX;
    public AudioClip hitBodySFX;
    public AudioClip hitEnemyVoiceSFX;
    public AudioClip deathSFX;
}
