/*
 * Boots the Anklager enemy. Awake sets up RPCs and config, loads the asset bundle, checks and
 * wires the root prefab, builds an EnemyType for it, then installs seams, registers with Dawn and
 * applies Harmony patches. Any failed step stops the boot; an exception is caught and logged. The
 * static fields carry the logger, config, prefab, enemy type and spawn weights to later code.
 * RegisterWithDawn reads AnklagerPrefab and AnklagerEnemyType, so both must be set before it runs.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using Dawn;
using Dawn.Utils;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.AI;

namespace AlsaTix
{
    /// <summary>
    /// The same GUID string is used again as the Harmony id and as the start of the network hash
    /// name in PreparePrefab.
    /// </summary>
    [BepInPlugin("zenririx.lethalcompany.anklager", "ZENRIRIX Anklager", "1.0.0")]
    [BepInDependency("com.github.teamxiaolan.dawnlib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal const string NetworkHashKey = "Anklager";
        internal const string EnemyName = "Anklager";
        /// <summary>
        /// Together with DawnEnemyKey this forms the Dawn key "zenririx_monsters:anklager", which
        /// the load message also prints.
        /// </summary>
        internal const string DawnNamespace = "zenririx_monsters";
        internal const string DawnEnemyKey = "anklager";
        internal const string TerminalKeyword = "anklager";

        /// <summary>
        /// Null until Awake runs, which is why ErrorOnce writes through a null check.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Must be set before RegisterWithDawn, because the spawn weight lambdas read it every time
        /// Dawn calls them.
        /// </summary>
        internal static AnklagerConfig ModConfig;
        internal static GameObject AnklagerPrefab;
        internal static EnemyType AnklagerEnemyType;
        internal static AnklagerSpawnWeights SpawnWeights;

        /// <summary>
        /// Only Add is ever called on this set, so each key logs at most once for the life of the
        /// process.
        /// </summary>
        private static readonly HashSet<string> LoggedOnce =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Order matters. RPCs are set up first, and the enemy type goes on the instance before
        /// CreatureSfx and Dawn registration. Seams and Dawn registration come before Harmony
        /// patches are applied. Each early return leaves the Anklager unregistered.
        /// </summary>
        private void Awake()
        {
            // Set outside the try so that the catch block can always log.
            Log = Logger;
            try
            {
                ObnoTec.Shared.PluginBoot.InitializeNetcodeRpcs(typeof(Plugin).Assembly, Log);
                ModConfig = new AnklagerConfig(Config);
                // A false result ends the boot with nothing registered, and this method writes no
                // message of its own for it.
                if (!AnklagerAssets.LoadBundle()) return;

                AnklagerPrefab = AnklagerAssets.RootPrefab();
                if (AnklagerPrefab == null) return;

                // PreparePrefab has already logged the missing part when it returns null.
                AnklagerAI instance = PreparePrefab(AnklagerPrefab);
                if (instance == null) return;

                AnklagerEnemyType = CreateEnemyType(AnklagerPrefab);
                instance.enemyType = AnklagerEnemyType;
                ObnoTec.Shared.CreatureSfx.Apply(AnklagerEnemyType, instance);

                AnklagerSeams.Install();
                RegisterWithDawn();
                Harmony harmony = new Harmony("zenririx.lethalcompany.anklager");
                Patches.AnklagerRoundResets.Register();
                ObnoTec.Shared.RoundResetPatches.Install(harmony, message => Log.LogError(message));
                // Scans the whole plug-in assembly for Harmony patch classes, after the seams and
                // round-reset patches are in place.
                harmony.PatchAll(typeof(Plugin).Assembly);
                // Disabled still registers the network prefab. The spawn weight callback then
                // yields 0.
                if (!ModConfig.Enabled.Value)
                    Log.LogInfo("ZENRIRIX Anklager: registered network prefab; spawning disabled by config.");
                Log.LogInfo("ZENRIRIX Anklager v1.0.0 loaded. Registered as '" +
                    DawnNamespace + ":" + DawnEnemyKey + "'.");
            }
            catch (Exception exception)
            {
                // Steps that finished before the throw stay in effect. For example, a throw in
                // DefineEnemy comes after the network prefab is already registered.
                Log.LogError("[ZENRIRIX Anklager] Initialization failed: " + exception);
            }
        }

        /// <summary>
        /// Logs only the first message per key, compared by ordinal. Before Log is set, nothing is
        /// written.
        /// </summary>
        internal static void ErrorOnce(string key, string message)
        {
            if (LoggedOnce.Add(key)) Log?.LogError(message);
        }

        /// <summary>
        /// Needs AnklagerPrefab and AnklagerEnemyType to be set already.
        /// </summary>
        private static void RegisterWithDawn()
        {
            // The lambdas read the config each time Dawn calls them, not once here.
            SpawnWeights = new AnklagerSpawnWeights(
                () => ModConfig.Enabled.Value ? ModConfig.SpawnWeightMultiplier.Value : 0f,
                () => ModConfig.MoonWeightOverrides.Value,
                message => Log.LogWarning(message));

            // This runs even when spawning is disabled, so the prefab's network identity stays
            // registered.
            DawnLib.RegisterNetworkPrefab(AnklagerPrefab);
            // Only an inside weight table is defined, which matches isOutsideEnemy being false.
            // The global weight comes from SpawnWeights, which reads the config on each call.
            DawnLib.DefineEnemy(
                NamespacedKey<DawnEnemyInfo>.From(DawnNamespace, DawnEnemyKey),
                AnklagerEnemyType,
                builder => builder
                    .DefineInside(location => location
                        .SetWeights(table => table.SetGlobalWeight(SpawnWeights)))
                    .CreateBestiaryNode(
                        "Anklager\n\nDanger level: depends on you\n\n" +
                        "A tall robed figure with a star for a head and a single eye. " +
                        "It harms no worker who has done no wrong. It watches the crew " +
                        "and the creatures around it and remembers who hurt whom. Those " +
                        "who harm the innocent in its sight are stared at, followed and " +
                        "warned, then burned down by the light of its head. Walls and " +
                        "closed doors shield from that light; other workers do not. " +
                        "It cannot be killed, and striking it is answered in kind.\n\n")
                    .CreateNameKeyword(TerminalKeyword)
                    .AddTags(new NamespacedKey[] { Tags.Neutral, Tags.Biped,
                        ObnoTec.Shared.AnomalyTags.AlarmImmune }));
        }

        /// <summary>
        /// Every required part is checked before anything is changed, so a bad bundle leaves the
        /// prefab untouched and returns null. Only the first missing part is named.
        /// </summary>
        private static AnklagerAI PreparePrefab(GameObject prefab)
        {
            // Transform.Find with a plain name searches only direct children of the prefab root.
            Transform root = prefab.transform.Find("VisualRoot");
            // Passing true also finds an Animator on inactive objects under VisualRoot.
            Animator animator = root != null ? root.GetComponentInChildren<Animator>(true) : null;
            Transform eye = ObnoTec.Shared.PrefabPrep.FindChildRecursive(root, "eyes", false);
            Transform scan = prefab.transform.Find("ScanNode");
            Transform hitbox = prefab.transform.Find("Collision");
            EnemyAICollisionDetect detect = hitbox != null ? hitbox.GetComponent<EnemyAICollisionDetect>() : null;
            BoxCollider box = hitbox != null ? hitbox.GetComponent<BoxCollider>() : null;

            // The chain is checked in order, so only the first failing check is reported.
            // Star_Head, Star_Eye and head_glow are checked for presence only and are not stored.
            string missing = root == null ? "VisualRoot child"
                : animator == null ? "Animator under VisualRoot"
                : ObnoTec.Shared.PrefabPrep.FindChildRecursive(root, "Star_Head", false) == null ? "Star_Head bone"
                : ObnoTec.Shared.PrefabPrep.FindChildRecursive(root, "Star_Eye", false) == null ? "Star_Eye bone"
                : eye == null ? "eyes attachment"
                : ObnoTec.Shared.PrefabPrep.FindChildRecursive(root, "head_glow", false) == null ? "head_glow attachment"
                : scan == null || scan.GetComponent<ScanNodeProperties>() == null ? "ScanNode child with ScanNodeProperties"
                : detect == null ? "Collision child with EnemyAICollisionDetect"
                : box == null || !box.isTrigger ? "trigger BoxCollider on Collision"
                : null;
            if (missing != null)
            {
                Log.LogError("[ZENRIRIX Anklager] alsatix.bundle" +
                    ": required part missing: " + missing + ". The Anklager is not registered.");
                return null;
            }

            // Every machine passes the same constant name here.
            ObnoTec.Shared.PrefabPrep.AssignNetworkHash(prefab, "zenririx.lethalcompany.anklager.Anklager", Log);
            ObnoTec.Shared.ScanNodeRepair.SetMaxRange(prefab, ObnoTec.Shared.ScanRange.Indoor);
            ObnoTec.Shared.RadarDot.AddTo(prefab, Log);

            AnklagerAI instance = ObnoTec.Shared.PrefabPrep.GetOrAddComponent<AnklagerAI>(prefab);
            // This is the distance the enemy must move before its position is synced again.
            instance.updatePositionThreshold = 0.3f;
            instance.creatureAnimator = animator;
            instance.eye = eye;

            // The top of the collision box in prefab space, used as the agent height. A center y
            // of 1 and a size y of 2 on an unscaled box give 2.
            float height = prefab.transform.InverseTransformPoint(
                box.transform.TransformPoint(box.center + 0.5f * box.size.y * Vector3.up)).y;
            NavMeshAgent agent = ObnoTec.Shared.PrefabPrep.GetOrAddComponent<NavMeshAgent>(prefab);
            agent.radius = 0.5f;
            agent.height = height;
            agent.baseOffset = 0f;
            // The prefab starts with speed 0, so the agent does not move until code elsewhere sets
            // a speed.
            agent.speed = 0f;
            agent.obstacleAvoidanceType = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
            instance.agent = agent;

            // Both audio sources sit at half the agent height.
            Vector3 localOffset = new Vector3(0f, 0.5f * height, 0f);
            instance.creatureSFX = ObnoTec.Shared.PrefabPrep.GetOrCreateAudioSource(prefab.transform, "CreatureSFX", localOffset);
            instance.creatureVoice = ObnoTec.Shared.PrefabPrep.GetOrCreateAudioSource(prefab.transform, "CreatureVoice", localOffset);

            // Routes hits on the Collision trigger to this AI instance.
            detect.mainScript = instance;
            ObnoTec.Shared.PrefabPrep.TrySetTag(hitbox.gameObject, "Enemy", Log);
            return instance;
        }

        private static EnemyType CreateEnemyType(GameObject prefab)
        {
            // Created at runtime rather than loaded from the bundle, so every field below comes
            // from this method.
            EnemyType type = ScriptableObject.CreateInstance<EnemyType>();
            type.enemyName = "Anklager";
            type.enemyPrefab = prefab;
            // Power level and MaxCount are read once at boot. Unlike the spawn weights, later
            // config edits do not change them.
            type.PowerLevel = ModConfig.PowerLevel.Value;
            type.DiversityPowerLevel = 1;
            // At least one may spawn even if the config says 0 or less.
            type.MaxCount = Mathf.Max(1, ModConfig.MaxCount.Value);
            type.spawnInGroupsOf = 1;

            // These four flags match the bestiary text, which says the Anklager cannot be killed.
            type.canDie = false;
            type.canBeStunned = false;
            type.canBeDestroyed = false;
            type.destroyOnDeath = false;
            type.stunTimeMultiplier = 1f;
            type.stunGameDifficultyMultiplier = 1f;
            type.doorSpeedMultiplier = 1.15f;
            type.isOutsideEnemy = false;
            type.isDaytimeEnemy = false;
            // Zero distance and force mean the Anklager never pushes players aside.
            type.pushPlayerDistance = 0f;
            type.pushPlayerForce = 0f;
            // A value of 1 keeps it until the very end of the day.
            type.normalizedTimeInDayToLeave = 1f;
            // The spawn probability is a flat 1 all day. Falloff runs linearly from 1 down to 0.25
            // as more spawn.
            type.probabilityCurve = AnimationCurve.Constant(0f, 1f, 1f);
            // Linear from (0, 1) to (1, 0.25). At an input of 0.5 the factor is 1 − 0.75 × 0.5 =
            // 0.625.
            type.numberSpawnedFalloff = AnimationCurve.Linear(0f, 1f, 1f, 0.25f);
            type.useNumberSpawnedFalloff = true;
            type.EnemySize = EnemySize.Medium;
            type.disableAnimatorWhenFar = false;
            type.SizeLimit = NavSizeLimit.NoLimit;
            return type;
        }
    }
}
