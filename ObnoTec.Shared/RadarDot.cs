using System;
using BepInEx.Logging;
using UnityEngine;

namespace ObnoTec.Shared
{
    /// <summary>
    /// The dot that shows a creature on the ship's radar map: a child named MapDot on the game's
    /// MapRadar layer, which only the map camera renders.
    /// </summary>
    internal static class RadarDot
    {
        internal const string DotName = "MapDot";
        internal const string LayerName = "MapRadar";

        /// <summary>
        /// The highest a dot sits above the creature's root, so the map camera's slice around
        /// the floor still holds the dot of a tall creature.
        /// </summary>
        internal const float MaxHeightAboveRoot = 1f;

        /// <summary>
        /// Gives the prefab a MapDot child on the radar layer when it has none; an authored dot
        /// is kept as it is.
        /// </summary>
        internal static Transform AddTo(GameObject prefab, ManualLogSource log)
        {
            if (prefab == null)
            {
                return null;
            }

            Transform dot = PrefabPrep.FindChildRecursive(prefab.transform, DotName);
            if (dot != null)
            {
                return dot;
            }

            dot = new GameObject(DotName).transform;
            dot.SetParent(prefab.transform, false);
            dot.localPosition = new Vector3(0f, MaxHeightAboveRoot, 0f);
            PrefabPrep.TrySetLayer(dot.gameObject, LayerName, log);
            log?.LogDebug($"{prefab.name}: added a radar dot.");
            return dot;
        }

        /// <summary>
        /// Lowers every authored MapDot under the prefab to at most MaxHeightAboveRoot above the
        /// root, keeping its horizontal place.
        /// </summary>
        internal static void LowerAuthored(GameObject prefab)
        {
            if (prefab == null)
            {
                return;
            }

            Transform root = prefab.transform;
            foreach (Transform part in prefab.GetComponentsInChildren<Transform>(true))
            {
                if (part == root || !string.Equals(part.name, DotName, StringComparison.Ordinal))
                {
                    continue;
                }

                Vector3 local = root.InverseTransformPoint(part.position);
                if (local.y > MaxHeightAboveRoot)
                {
                    local.y = MaxHeightAboveRoot;
                    part.position = root.TransformPoint(local);
                }
            }
        }
    }
}
