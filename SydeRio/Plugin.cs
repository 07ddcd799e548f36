/*
 * Registers a custom indoor enemy when the plugin loads. Awake loads the asset bundle, checks and
 * wires the enemy prefab, builds its EnemyType, registers it with DawnLib, then loads the TV
 * broadcast assets. The static fields hold what each step produces for later steps to read, so the
 * order matters: ModConfig and ModAssets must be set before CreateEnemyType, RegisterWithDawn and
 * LoadBroadcast dereference them. A missing bundle, prefab or required prefab part ends loading
 * early, and any exception is caught and logged rather than escaping Awake.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using Dawn;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;
using ObnoTec.Shared;
using SydeRio.Broadcast;

namespace SydeRio;

[BepInPlugin("zenririx.lethalcompany.locust", "ZENRIRIX Locust", "1.0.0")]
[BepInDependency("com.github.teamxiaolan.dawnlib")]
[BepInDependency("com.zenririx.core", "1.0.14")]
public sealed class Plugin : BaseUnityPlugin
{
    internal const string BundleFilename = "syderio.bundle";
    internal const string PrefabName = "Locust";
    internal const string PrefabPath = "Assets/ZENRIRIX/Locust/Prefabs/Locust.prefab";
    internal const string EnemyName = "The Locust";
    /// <summary>
    /// DawnNamespace and DawnEnemyKey together form the registration key, logged at load as
    /// "zenririx_monsters:locust".
    /// </summary>
    internal const string DawnNamespace = "zenririx_monsters";
    internal const string DawnEnemyKey = "locust";
    internal const string TerminalKeyword = "the locust";

    /// <summary>
    /// All of these stay null until Awake assigns them, and stay null for whatever step Awake never
    /// reached.
    /// </summary>
    internal static ManualLogSource? Log;
    internal static LocustConfig? ModConfig;
    internal static AssetBundle? ModAssets;
    internal static GameObject? LocustPrefab;
    internal static EnemyType? LocustEnemyType;
    internal static LocustSpawnWeights? SpawnWeights;

    // TV broadcast: the flipbook prefab and its embedded clips.
    internal const string TvPrefabPath = "Assets/ZENRIRIX/Locust/Prefabs/LocustTV.prefab";
    const string TvAudioFolder = "Assets/ZENRIRIX/Locust/Audio/";
    const int TvSpeechCount = 7;
    internal static GameObject? LocustTvPrefab;
    internal static AudioClip? TvIdleLoop;
    internal static AudioClip[]? TvSpeech;

    // All the showing happens after the main load and can fail without breaking the monster.
    static void LoadBroadcast()
    {
        LocustTvPrefab = LoadBroadcastAsset<GameObject>(TvPrefabPath);
        // A prefab that LocustTvView.Prepare rejects is dropped to null, so the rest of the code
        // sees no TV prefab at all.
        if (LocustTvPrefab != null && !LocustTvView.Prepare(LocustTvPrefab)) LocustTvPrefab = null;
        TvIdleLoop = LoadBroadcastAsset<AudioClip>(TvAudioFolder + "locust_idleloop.wav");
        // The array always has TvSpeechCount entries, but any entry may be null when its clip is
        // missing from the bundle.
        TvSpeech = new AudioClip[TvSpeechCount];
        for (int i = 0; i < TvSpeech.Length; i++)
            TvSpeech[i] = LoadBroadcastAsset<AudioClip>(TvAudioFolder + "locust_speech" + (i + 1) + ".wav");
        // PatchAll runs only when Awake gets this far, so a missing bundle or prefab leaves these
        // patches unapplied.
        new Harmony("zenririx.lethalcompany.locust").PatchAll(typeof(Plugin).Assembly);
    }

    static T? LoadBroadcastAsset<T>(string path) where T : UnityEngine.Object
    {
        // ModAssets is non-null here only because LoadBroadcast is called after the bundle has
        // loaded.
        T? asset = ModAssets!.LoadAsset<T>(path);
        // A missing asset only logs a warning; the caller receives null and must cope with it.
        if (asset == null)
            Log!.LogWarning("Locust bundle has no " + path + "; the TV goes without it.");
        return asset;
    }

    void Awake()
    {
        Log = Logger;

        try
        {
            // Netcode RPC setup comes first, before any prefab or config work.
            PluginBoot.InitializeNetcodeRpcs(typeof(Plugin).Assembly, Log);

            ModConfig = new LocustConfig(Config);
            RoundReset.Register(RoundPoint.SessionStarted, "input lock", PlayerInputLock.ClearAll);
            // The round-reset patches go on their own Harmony instance, so they are applied even
            // when the bundle later fails to load.
            RoundResetPatches.Install(new Harmony("zenririx.lethalcompany.locust"), Log.LogError);
            ModAssets = PluginBoot.LoadBundle(typeof(Plugin).Assembly, BundleFilename, Log);
            if (ModAssets == null) return;

            LocustPrefab = ModAssets.LoadAsset<GameObject>(PrefabPath);
            if (LocustPrefab == null)
            {
                Log.LogError($"Locust bundle did not contain the required prefab: {PrefabPath}.");
                return;
            }

            // PreparePrefab has already logged which part is missing when it returns null.
            LocustAI? locustAi = PreparePrefab(LocustPrefab);
            if (locustAi == null) return;
            HuntAudio.Load(ModAssets);

            LocustEnemyType = CreateEnemyType(LocustPrefab, locustAi);
            // The prefab's AI component is pointed back at the EnemyType just built from that same
            // prefab.
            locustAi.enemyType = LocustEnemyType;
            RegisterWithDawn();
            LoadBroadcast();
            // With spawning disabled the enemy is still registered; the spawn weight supplier
            // returns 0 instead.
            if (!ModConfig.Enabled.Value)
                Log.LogInfo("ZENRIRIX Locust: registered network prefab; spawning disabled by config.");
            Log.LogInfo($"ZENRIRIX Locust v1.0.0 loaded. Registered as '{DawnNamespace}:{DawnEnemyKey}'.");
        }
        catch (Exception exception)
        {
            Log!.LogError($"[ZENRIRIX Locust] Initialization failed: {exception}");
        }
    }

    static void RegisterWithDawn()
    {
        // These lambdas read the config each time they are called, not once at load. For example,
        // with a multiplier of 1.5 and Enabled off, the weight is 0.
        SpawnWeights = new LocustSpawnWeights(
            () => ModConfig!.Enabled.Value ? ModConfig.SpawnWeightMultiplier.Value : 0f,
            () => ModConfig!.MoonWeightOverrides.Value,
            message => Log!.LogWarning(message));
        DawnLib.RegisterNetworkPrefab(LocustPrefab!);
        // The enemy is defined as an inside spawn weighted by SpawnWeights, with a bestiary entry,
        // a terminal keyword and three tags.
        DawnLib.DefineEnemy(
            NamespacedKey<DawnEnemyInfo>.From(DawnNamespace, DawnEnemyKey),
            LocustEnemyType!,
            builder => builder
                .DefineInside(location => location.SetWeights(table => table.SetGlobalWeight(SpawnWeights!)))
                .CreateBestiaryNode(
                    "The Locust\n\n" +
                    "Danger level: high\n\n" +
                    "A tall black figure has been seen on television sets left running inside the facility, speaking in a child's voice to anyone " +
                    "who stops to watch. Staff who watched for too long report that the screen did not hold it. Keep the sets turned off, and " +
                    "watch the ship monitors.\n\n")
                .CreateNameKeyword(TerminalKeyword)
                .AddTags(new NamespacedKey[] { Tags.Hostile, Tags.Biped, Tags.Large }));
    }

    static LocustAI? PreparePrefab(GameObject prefab)
    {
        Transform? visualRoot = prefab.transform.Find("VisualRoot");
        Animator? animator = visualRoot != null ? visualRoot.GetComponentInChildren<Animator>(true) : null;
        CapsuleCollider? capsule = prefab.GetComponent<CapsuleCollider>();
        Transform? collisionNode = prefab.transform.Find("Collision");
        EnemyAICollisionDetect? bodySensor = collisionNode != null ? collisionNode.GetComponent<EnemyAICollisionDetect>() : null;
        Transform? head = visualRoot == null ? null : PrefabPrep.FindChildRecursive(visualRoot, "Head");
        // Only the first missing part is reported, checked in the order shown. If VisualRoot is
        // absent, Animator and Head are null too, but only "VisualRoot" is logged.
        string? missing = visualRoot == null ? "VisualRoot" :
            animator == null ? "Animator under VisualRoot" :
            capsule == null ? "CapsuleCollider on the root" :
            bodySensor == null ? "Collision child with EnemyAICollisionDetect" :
            head == null ? "Head bone under VisualRoot" : null;
        if (missing is not null)
        {
            Log!.LogError($"[ZENRIRIX Locust] {BundleFilename}: required part missing: {missing}.");
            return null;
        }

        // The network hash is derived from this fixed string on the prefab.
        PrefabPrep.AssignNetworkHash(prefab, "zenririx.lethalcompany.locust.Locust", Log);

        ScanNodeRepair.SetMaxRange(prefab, ScanRange.Indoor);

        // Inactive children are included, so every scan node on the prefab shows the enemy name.
        foreach (ScanNodeProperties scanNode in prefab.GetComponentsInChildren<ScanNodeProperties>(true))
        {
            scanNode.headerText = EnemyName;
        }

        RadarDot.LowerAuthored(prefab);

        LocustAI locustAi = PrefabPrep.GetOrAddComponent<LocustAI>(prefab);
        locustAi.updatePositionThreshold = 0.3f;
        locustAi.creatureAnimator = animator;
        NavMeshAgent agent = PrefabPrep.GetOrAddComponent<NavMeshAgent>(prefab);
        agent.radius = LocustDimensions.BodyRadius;
        // The capsule is non-null here because the missing-part check returns earlier otherwise.
        // The agent takes its height from it, and its speed starts at zero.
        agent.height = capsule!.height;
        agent.baseOffset = 0f;
        agent.speed = 0f;
        agent.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        locustAi.agent = agent;
        locustAi.creatureSFX = PrefabPrep.GetOrCreateAudioSource(prefab.transform, "CreatureSFX", capsule.center);
        // The voice source sits on the Head bone, while the SFX source sits at the capsule centre
        // on the root.
        locustAi.creatureVoice = PrefabPrep.GetOrCreateAudioSource(head!, "CreatureVoice", Vector3.zero);
        Transform? camera = PrefabPrep.FindChildRecursive(visualRoot!, "camera");
        // The eye prefers a child named "camera" and falls back to the Head bone.
        locustAi.eye = camera != null ? camera : head;
        bodySensor!.mainScript = locustAi;
        EnsureBehaviourStates(locustAi);
        return locustAi;
    }

    static void EnsureBehaviourStates(LocustAI ai)
    {
        // One behaviour state is built per LocustState name, in declaration order. Only the state
        // whose index equals (int)LocustState.Crouched sets the "Crouched" bool true; if Crouched
        // were 1 of three states, the values would be false, true, false.
        string[] names = Enum.GetNames(typeof(LocustState));
        ai.enemyBehaviourStates = new EnemyBehaviourState[names.Length];
        for (int index = 0; index < names.Length; index++)
        {
            ai.enemyBehaviourStates[index] = new EnemyBehaviourState
            {
                name = names[index],
                IsAnimTrigger = false,
                parameterString = "Crouched",
                boolValue = index == (int)LocustState.Crouched
            };
        }

        // The AI starts in state 0, with the previous and current states matching.
        ai.currentBehaviourStateIndex = 0;
        ai.previousBehaviourStateIndex = 0;
        ai.currentBehaviourState = ai.enemyBehaviourStates[0];
    }

    static EnemyType CreateEnemyType(GameObject prefab, LocustAI ai)
    {
        EnemyType enemyType = ScriptableObject.CreateInstance<EnemyType>();
        enemyType.enemyName = EnemyName;
        enemyType.enemyPrefab = prefab;
        enemyType.PowerLevel = ModConfig!.PowerLevel.Value;
        enemyType.DiversityPowerLevel = 1;
        // A configured count of 0 or less becomes 1.
        enemyType.MaxCount = Mathf.Max(1, ModConfig.MaxCount.Value);
        enemyType.EnemySize = EnemySize.Medium;
        enemyType.spawnInGroupsOf = 1;
        // The enemy cannot die or be destroyed, but it can be stunned.
        enemyType.canDie = false;
        enemyType.canBeStunned = true;
        enemyType.canBeDestroyed = false;
        enemyType.stunTimeMultiplier = 1f;
        enemyType.stunGameDifficultyMultiplier = 1f;
        enemyType.destroyOnDeath = false;
        enemyType.doorSpeedMultiplier = 1.15f;
        enemyType.isOutsideEnemy = false;
        enemyType.isDaytimeEnemy = false;
        enemyType.normalizedTimeInDayToLeave = 1f;
        // Spawn probability stays at 1 across the whole day, and each further spawn is weighted
        // down linearly from 1 to 0.25.
        enemyType.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
        enemyType.numberSpawnedFalloff = AnimationCurve.Linear(0f, 1f, 1f, 0.25f);
        enemyType.useNumberSpawnedFalloff = true;
        enemyType.disableAnimatorWhenFar = false;
        enemyType.SizeLimit = NavSizeLimit.NoLimit;
        // CreatureSfx is applied after every other field is set.
        CreatureSfx.Apply(enemyType, ai);
        return enemyType;
    }
}
