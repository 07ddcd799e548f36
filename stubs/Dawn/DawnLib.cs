// Stand-in for Dawn's DawnLib entry point (Dawn modding library replacement): registers network prefabs and enemies, and answers the host's queries.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace Dawn
{
    public static class DawnLib
    {
        public const string PLUGIN_GUID = "com.github.teamxiaolan.dawnlib";

        private static readonly List<GameObject> s_NetworkPrefabs = new List<GameObject>();
        private static readonly List<DawnEnemyInfo> s_Enemies = new List<DawnEnemyInfo>();
        private static readonly object s_Lock = new object();

        /// <summary>Makes a prefab network-spawnable (added to the running NetworkManager at once, and to any later one through <see cref="AddPrefabsTo"/>).</summary>
        public static void RegisterNetworkPrefab(GameObject prefab)
        {
            if (prefab == null)
            {
                throw new ArgumentNullException(nameof(prefab));
            }
            if (prefab.GetComponent<NetworkObject>() == null)
            {
                throw new ArgumentException($"{prefab.name} has no NetworkObject and cannot be a network prefab.", nameof(prefab));
            }
            lock (s_Lock)
            {
                if (!s_NetworkPrefabs.Contains(prefab))
                {
                    s_NetworkPrefabs.Add(prefab);
                }
            }
            NetworkManager manager = NetworkManager.Singleton;
            if (manager != null && !manager.NetworkConfig.Prefabs.Contains(prefab))
            {
                manager.AddNetworkPrefab(prefab);
            }
        }

        /// <summary>Defines an enemy: the builder sets where it spawns and with what weight, its bestiary text, keyword and tags.</summary>
        public static DawnEnemyInfo DefineEnemy(NamespacedKey<DawnEnemyInfo> key, EnemyType enemy, Action<EnemyInfoBuilder> callback)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
            if (enemy == null)
            {
                throw new ArgumentNullException(nameof(enemy));
            }
            var builder = new EnemyInfoBuilder(key, enemy);
            callback?.Invoke(builder);
            DawnEnemyInfo info = builder.Build();
            lock (s_Lock)
            {
                int existingIndex = s_Enemies.FindIndex(e => e.TypedKey.Equals(key));
                if (existingIndex >= 0)
                {
                    DawnLibPlugin.Log?.LogWarning($"Enemy {key} was defined again; the new definition replaces the old one.");
                    s_Enemies[existingIndex] = info;
                }
                else
                {
                    s_Enemies.Add(info);
                }
            }
            return info;
        }

        // ---- Host queries ----

        /// <summary>Every enemy defined so far, in definition order.</summary>
        public static IReadOnlyList<DawnEnemyInfo> RegisteredEnemies
        {
            get
            {
                lock (s_Lock)
                {
                    return s_Enemies.ToArray();
                }
            }
        }

        /// <summary>Every network prefab registered so far.</summary>
        public static IReadOnlyList<GameObject> NetworkPrefabs
        {
            get
            {
                lock (s_Lock)
                {
                    return s_NetworkPrefabs.ToArray();
                }
            }
        }

        public static bool TryGetEnemy(NamespacedKey<DawnEnemyInfo> key, out DawnEnemyInfo info)
        {
            lock (s_Lock)
            {
                info = s_Enemies.FirstOrDefault(e => e.TypedKey.Equals(key));
                return info != null;
            }
        }

        /// <summary>The inside weight of every enemy defined inside, for this moon and dungeon.</summary>
        public static IReadOnlyList<KeyValuePair<DawnEnemyInfo, int>> GetInsideWeights(SpawnWeightContext context)
        {
            return RegisteredEnemies
                .Where(e => e.Inside != null)
                .Select(e => new KeyValuePair<DawnEnemyInfo, int>(e, e.GetInsideWeight(context)))
                .ToArray();
        }

        /// <summary>Adds every registered network prefab to a NetworkManager (for one started after the plug-ins loaded).</summary>
        public static void AddPrefabsTo(NetworkManager manager)
        {
            if (manager == null)
            {
                return;
            }
            foreach (GameObject prefab in NetworkPrefabs)
            {
                if (prefab != null && !manager.NetworkConfig.Prefabs.Contains(prefab))
                {
                    manager.AddNetworkPrefab(prefab);
                }
            }
        }
    }
}
