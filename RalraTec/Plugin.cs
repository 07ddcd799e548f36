/*
 * Plugin entry point: on load it sets up netcode RPCs, reads config, loads the asset bundle and
 * prefab, validates and wires the prefab, builds an EnemyType, registers both with DawnLib, and
 * installs Harmony patches. Each step in Awake depends on the one before; a missing bundle, prefab
 * or prefab part stops it early, leaving the enemy unregistered and no patches installed, and any
 * exception is logged instead of propagated.
 */
using BepInEx;
using BepInEx.Logging;
using Dawn;
using HarmonyLib;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;
using RalraTec.Patches;
using ObnoTec.Shared;
using static ObnoTec.Shared.PrefabPrep;

namespace RalraTec
{
    [BepInPlugin("zenririx.lethalcompany.boiledone", "ZENRIRIX Boiled One", "1.0.0")]
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string BundleFilename = "ralratec.bundle";
        internal const string PrefabName = "BoiledOne";
        /// <summary>
        /// Must match the asset path inside the bundle exactly for LoadAsset to find it.
        /// </summary>
        internal const string PrefabPath = "Assets/ZENRIRIX/BoiledOne/Prefabs/BoiledOne.prefab";
        internal const string EnemyName = "The Boiled One";
        /// <summary>
        /// Namespace and key together form the registry key, which the load message prints as
        /// namespace:key.
        /// </summary>
        internal const string DawnNamespace = "zenririx_monsters";
        internal const string DawnEnemyKey = "boiled_one";
        internal const string TerminalKeyword = "boiled";

        /// <summary>
        /// Set during Awake and shared across the plugin; left null if Awake stopped before
        /// reaching them.
        /// </summary>
        internal static ManualLogSource Log;
        internal static BoiledOneConfig ModConfig;
        internal static AssetBundle ModAssets;
        internal static GameObject BoiledOnePrefab;
        internal static EnemyType BoiledOneEnemyType;
        internal static BoiledOneSpawnWeights SpawnWeights;

        private void Awake()
        {
            Log = Logger;
            try
            {
                PluginBoot.InitializeNetcodeRpcs(typeof(Plugin).Assembly, Log);

                ModConfig = new BoiledOneConfig(Config);
                ModAssets = PluginBoot.LoadBundle(typeof(Plugin).Assembly, BundleFilename, Log);
                if (ModAssets == null)
                {
                    return;
                }

                BoiledOnePrefab = ModAssets.LoadAsset<GameObject>(PrefabPath);
                if (BoiledOnePrefab == null)
                {
                    Log.LogError("Boiled One bundle did not contain the required prefab: " + PrefabPath + ".");
                    return;
                }

                BoiledOneAI ai = PreparePrefab(BoiledOnePrefab);
                if (ai == null)
                {
                    return;
                }

                // The EnemyType points at the prefab and the AI points at the EnemyType, so both
                // links exist before DawnLib registration.
                BoiledOneEnemyType = CreateEnemyType(BoiledOnePrefab);
                ai.enemyType = BoiledOneEnemyType;

                RegisterWithDawn();

                Harmony harmony = new Harmony("zenririx.lethalcompany.boiledone");
                BoiledOneRoundResets.Register();
                // Patch install errors go to the log through the callback instead of aborting
                // Awake.
                RoundResetPatches.Install(harmony, m => Log.LogError(m));
                harmony.PatchAll(typeof(Plugin).Assembly);

                // Registration still happens when disabled; the weight delegate in
                // RegisterWithDawn then yields 0.
                if (!ModConfig.Enabled.Value)
                {
                    Log.LogInfo("ZENRIRIX Boiled One: registered network prefab; spawning disabled by config.");
                }

                Log.LogInfo("ZENRIRIX Boiled One v1.0.0 loaded. Registered as '" + DawnNamespace + ":" + DawnEnemyKey + "'.");
            }
            catch (Exception exception)
            {
                Log.LogError($"[ZENRIRIX Boiled One] Initialization failed: {exception}");
            }
        }

        private static void RegisterWithDawn()
        {
            // The lambdas read the config each time they are invoked, so the enable flag,
            // multiplier and moon overrides are not fixed at load.
            SpawnWeights = new BoiledOneSpawnWeights(
                () => ModConfig.Enabled.Value ? ModConfig.SpawnWeightMultiplier.Value : 0f,
                () => ModConfig.MoonWeightOverrides.Value,
                message => Log.LogWarning(message));

            // The prefab is registered as a network prefab even when spawning is disabled.
            DawnLib.RegisterNetworkPrefab(BoiledOnePrefab);
            DawnLib.DefineEnemy(
                NamespacedKey<DawnEnemyInfo>.From(DawnNamespace, DawnEnemyKey),
                BoiledOneEnemyType,
                builder => builder
                    .DefineInside(location => location
                        .SetWeights(table => table.SetGlobalWeight(SpawnWeights)))
                    .CreateBestiaryNode(
                        "The Boiled One\n\n" +
                        "Danger level: high\n\n" +
                        "A tall, scalded figure that fixes on one worker and is never seen by anyone else on the " +
                        "crew. It does not walk; it is simply standing somewhere new each time its chosen worker " +
                        "looks away. Workers it follows report whispering, sudden exhaustion and images at the edge " +
                        "of their vision. Do not let it close the distance.\n\n")
                    .CreateNameKeyword(TerminalKeyword)
                    .AddTags(new[] { Tags.Hostile, Tags.Biped }));
        }

        /// <summary>
        /// Checks the prefab's required hierarchy, then hides it and wires components. Returns null
        /// after logging the first problem found; nothing on the prefab is changed until all checks
        /// pass.
        /// </summary>
        private static BoiledOneAI PreparePrefab(GameObject prefab)
        {
            Transform visualRoot = prefab.transform.Find("VisualRoot");
            Animator animator = visualRoot != null ? visualRoot.GetComponentInChildren<Animator>(true) : null;
            Transform head = visualRoot != null ? FindChildRecursive(visualRoot, "Head") : null;
            Transform scanNode = prefab.transform.Find("ScanNode");
            Transform collisionRoot = prefab.transform.Find("Collision");
            EnemyAICollisionDetect vanillaTrigger = collisionRoot != null
                ? collisionRoot.GetComponent<EnemyAICollisionDetect>()
                : null;
            BoxCollider sensor = collisionRoot != null ? collisionRoot.GetComponent<BoxCollider>() : null;
            // First non-trigger collider anywhere in the hierarchy, inactive ones included;
            // finding any fails validation.
            Collider problemCollider = prefab.GetComponentsInChildren<Collider>(true).FirstOrDefault(collider => !collider.isTrigger);

            // The nested conditionals report only the first missing part, checked in this order
            // down to the trigger box.
            string missing = visualRoot == null
                ? "VisualRoot"
                : animator == null
                    ? "Animator under VisualRoot"
                    : head == null
                        ? "Head bone under VisualRoot"
                        : FindChildRecursive(visualRoot, "camera") == null
                            ? "camera bone under VisualRoot"
                            : FindChildRecursive(visualRoot, "facelight") == null
                                ? "facelight bone under VisualRoot"
                                : scanNode == null || scanNode.GetComponent<ScanNodeProperties>() == null
                                    ? "ScanNode child with ScanNodeProperties"
                                    : vanillaTrigger == null
                                        ? "Collision child with EnemyAICollisionDetect"
                                        : sensor == null || !sensor.isTrigger
                                            ? "trigger BoxCollider on Collision"
                                            : null;

            // Missing parts take priority; the MapDot and solid-collider rules are only checked on
            // a complete prefab.
            string invariantFailure = missing != null
                ? "required part missing: " + missing
                : FindChildRecursive(prefab.transform, "MapDot") != null
                    ? "a MapDot child is not allowed: a radar dot shows it to the whole crew"
                    : problemCollider != null
                        ? "non-trigger collider on " + problemCollider.name + " is not allowed: it is not solid and never blocks a player"
                        : null;
            if (invariantFailure != null)
            {
                Log.LogError("[ZENRIRIX Boiled One] ralratec.bundle: " + invariantFailure + ".");
                return null;
            }

            // Every renderer, inactive ones included, starts disabled.
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = false;
            }
            // scanNode cannot be null here because validation required it.
            Collider scanCollider = scanNode.GetComponent<Collider>();
            if (scanCollider != null)
            {
                scanCollider.enabled = false;
            }

            AssignNetworkHash(prefab, "zenririx.lethalcompany.boiledone.BoiledOne", Log);
            ScanNodeRepair.SetMaxRange(prefab, ScanRange.Indoor);

            BoiledOneAI ai = GetOrAddComponent<BoiledOneAI>(prefab);
            GetOrAddComponent<BoiledOneDoors>(prefab);
            GetOrAddComponent<BoiledOneScreen>(prefab);
            GetOrAddComponent<BoiledOneExhaustion>(prefab);
            GetOrAddComponent<BoiledOneKill>(prefab);
            ai.updatePositionThreshold = 0.3f;
            ai.creatureAnimator = animator;
            ai.eye = head;

            // Agent height: the top of the sensor box, in prefab space.
            float height = prefab.transform.InverseTransformPoint(
                sensor.transform.TransformPoint(sensor.center + 0.5f * sensor.size.y * Vector3.up)).y;
            NavMeshAgent agent = GetOrAddComponent<NavMeshAgent>(prefab);
            agent.radius = 0.5f;
            agent.height = height;
            agent.baseOffset = 0f;
            // The agent gets no walking or turning speed and no avoidance.
            agent.speed = 0f;
            agent.angularSpeed = 0f;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.NoObstacleAvoidance;
            ai.agent = agent;

            // The effects source sits at half the agent height on the root; the voice source sits
            // on the head bone.
            ai.creatureSFX = GetOrCreateAudioSource(prefab.transform, "CreatureSFX", new Vector3(0f, 0.5f * height, 0f));
            ai.creatureVoice = GetOrCreateAudioSource(head, "CreatureVoice", Vector3.zero);

            // The collision trigger forwards to this AI instance.
            vanillaTrigger.mainScript = ai;
            return ai;
        }

        /// <summary>
        /// Builds a new EnemyType from the current config on each call; MaxCount is clamped to at
        /// least 1.
        /// </summary>
        private static EnemyType CreateEnemyType(GameObject prefab)
        {
            EnemyType enemyType = ScriptableObject.CreateInstance<EnemyType>();
            enemyType.enemyName = EnemyName;
            enemyType.enemyPrefab = prefab;
            enemyType.PowerLevel = ModConfig.PowerLevel.Value;
            enemyType.DiversityPowerLevel = 1;
            enemyType.MaxCount = Mathf.Max(1, ModConfig.MaxCount.Value);
            enemyType.spawnInGroupsOf = 1;
            // Not killable in any way.
            enemyType.canDie = false;
            enemyType.canBeStunned = false;
            enemyType.canBeDestroyed = false;
            enemyType.stunTimeMultiplier = 1f;
            enemyType.stunGameDifficultyMultiplier = 1f;
            enemyType.destroyOnDeath = false;
            enemyType.doorSpeedMultiplier = 1.15f;
            enemyType.isOutsideEnemy = false;
            enemyType.isDaytimeEnemy = false;
            // No pushback around the victim.
            enemyType.pushPlayerDistance = 0f;
            enemyType.pushPlayerForce = 0f;
            enemyType.normalizedTimeInDayToLeave = 1f;
            // Constant 1 over the whole curve; the spawn falloff below runs linearly from 1 down
            // to 0.25.
            enemyType.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
            enemyType.numberSpawnedFalloff = AnimationCurve.Linear(0f, 1f, 1f, 0.25f);
            enemyType.useNumberSpawnedFalloff = true;
            enemyType.EnemySize = EnemySize.Medium;
            enemyType.disableAnimatorWhenFar = false;
            enemyType.SizeLimit = NavSizeLimit.NoLimit;
            return enemyType;
        }
    }
}
