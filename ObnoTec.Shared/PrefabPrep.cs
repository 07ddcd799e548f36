using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using Unity.Netcode;
using UnityEngine;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Small steps shared by every plug-in's prefab preparation: finding parts, the network hash,
    /// components, audio sources, tags and layers.
    /// </summary>
    internal static class PrefabPrep
    {
        /// <summary>
        /// The game's layer numbers, used when LayerMask.NameToLayer does not know a name.
        /// </summary>
        private static readonly Dictionary<string, int> GameLayers = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["Default"] = 0,
            ["TransparentFX"] = 1,
            ["Ignore Raycast"] = 2,
            ["Player"] = 3,
            ["Water"] = 4,
            ["UI"] = 5,
            ["Props"] = 6,
            ["HelmetVisor"] = 7,
            ["Room"] = 8,
            ["InteractableObject"] = 9,
            ["Foliage"] = 10,
            ["Colliders"] = 11,
            ["PhysicsObject"] = 12,
            ["Triggers"] = 13,
            ["MapRadar"] = 14,
            ["NavigationSurface"] = 15,
            ["Anomaly"] = 17,
            ["LineOfSight"] = 18,
            ["Enemies"] = 19,
            ["PlayerRagdoll"] = 20,
            ["MapHazards"] = 21,
            ["ScanNode"] = 22,
            ["EnemiesNotRendered"] = 23,
            ["MiscLevelGeometry"] = 24,
            ["Terrain"] = 25,
            ["PlaceableShipObjects"] = 26,
            ["PlacementBlocker"] = 27,
            ["Railing"] = 28,
            ["DecalStickableSurface"] = 29,
            ["Vehicle"] = 30,
        };

        /// <summary>
        /// Depth-first search below root for a transform with exactly this name: each child, then
        /// its descendants, before the next child. The root itself counts only with includeRoot.
        /// A null root gives null.
        /// </summary>
        internal static Transform FindChildRecursive(Transform root, string name, bool includeRoot = false)
        {
            if (root == null || name == null)
            {
                return null;
            }

            if (includeRoot && string.Equals(root.name, name, StringComparison.Ordinal))
            {
                return root;
            }

            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = FindChildRecursive(root.GetChild(i), name, includeRoot: true);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Gives the prefab's NetworkObject a GlobalObjectIdHash derived only from key, so every
        /// machine that passes the same key agrees on it. A prefab without a NetworkObject gets
        /// one.
        /// </summary>
        internal static void AssignNetworkHash(GameObject prefab, string key, ManualLogSource log)
        {
            if (prefab == null)
            {
                log?.LogError($"No prefab to give the network hash of '{key}'.");
                return;
            }

            NetworkObject networkObject = prefab.GetComponent<NetworkObject>();
            if (networkObject == null)
            {
                log?.LogWarning($"{prefab.name} has no NetworkObject; one is added.");
                networkObject = prefab.AddComponent<NetworkObject>();
            }

            uint hash = NetworkHashOf(key);
            // The member is internal in Netcode, so it is written by name.
            const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            FieldInfo field = typeof(NetworkObject).GetField("GlobalObjectIdHash", Flags);
            PropertyInfo property = field == null ? typeof(NetworkObject).GetProperty("GlobalObjectIdHash", Flags) : null;
            if (field != null)
            {
                field.SetValue(networkObject, hash);
            }
            else if (property != null && property.CanWrite)
            {
                property.SetValue(networkObject, hash);
            }
            else
            {
                log?.LogError($"NetworkObject has no GlobalObjectIdHash to set for {prefab.name}.");
                return;
            }

            log?.LogDebug($"{prefab.name} network hash {hash} from '{key}'.");
        }

        /// <summary>
        /// 32-bit FNV-1a of the key's UTF-8 bytes. Zero, which Netcode reads as "no hash", is
        /// never returned.
        /// </summary>
        internal static uint NetworkHashOf(string key)
        {
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(key ?? string.Empty))
            {
                hash ^= b;
                hash *= 16777619;
            }

            return hash == 0 ? 1u : hash;
        }

        internal static T GetOrAddComponent<T>(GameObject gameObject) where T : Component
        {
            T component = gameObject.GetComponent<T>();
            return component != null ? component : gameObject.AddComponent<T>();
        }

        /// <summary>
        /// The AudioSource on the direct child childName of parent. A missing child is made at
        /// localPosition; an existing one keeps its authored position.
        /// </summary>
        internal static AudioSource GetOrCreateAudioSource(Transform parent, string childName, Vector3 localPosition)
        {
            if (parent == null)
            {
                return null;
            }

            Transform child = parent.Find(childName);
            if (child == null)
            {
                child = new GameObject(childName).transform;
                child.SetParent(parent, false);
                child.localPosition = localPosition;
            }

            return GetOrAddComponent<AudioSource>(child.gameObject);
        }

        /// <summary>
        /// Sets the tag; a tag the game does not define is reported and leaves the object as it
        /// was.
        /// </summary>
        internal static bool TrySetTag(GameObject gameObject, string tag, ManualLogSource log)
        {
            if (gameObject == null)
            {
                return false;
            }

            try
            {
                gameObject.tag = tag;
                return true;
            }
            catch (Exception exception)
            {
                log?.LogWarning($"Could not tag {gameObject.name} '{tag}': {exception.Message}");
                return false;
            }
        }

        /// <summary>
        /// Puts the object on the named layer, by the game's number when Unity does not know the
        /// name. False when neither knows it; the object keeps its layer then.
        /// </summary>
        internal static bool TrySetLayer(GameObject gameObject, string layerName, ManualLogSource log)
        {
            if (gameObject == null)
            {
                return false;
            }

            int layer = LayerMask.NameToLayer(layerName);
            if (layer < 0)
            {
                layer = ResolveLayerFallback(layerName);
            }

            if (layer < 0)
            {
                log?.LogWarning($"Layer '{layerName}' is unknown; {gameObject.name} stays on layer {gameObject.layer}.");
                return false;
            }

            gameObject.layer = layer;
            return true;
        }

        /// <summary>
        /// The game's number for a layer name, or -1 for a name the game does not have.
        /// </summary>
        internal static int ResolveLayerFallback(string layerName)
        {
            return layerName != null && GameLayers.TryGetValue(layerName, out int layer) ? layer : -1;
        }
    }
}
