namespace ObnoTec.Shared;

using System;
using BepInEx.Logging;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

// Every ZENRIRIX monster scans identically: one ScanNodeProperties on a "ScanNode" object
// on the game's "ScanNode" layer, with a trigger collider. Duplicate nodes are retired so
// only one node answers a scan. Keep this shared so every entity gets the identical repair.
internal static class ScanNodeRepair
{
    /// <summary>
    /// The object name and the layer name are the same string, so renaming one renames both.
    /// </summary>
    private const string NodeName = "ScanNode";
    private const string LayerName = NodeName;
    private const string TagName = "DoNotSet";

    // The resolved layer numbers are logged once, so a field bug report starts from
    // "the node is on layer N" instead of a guess.
    private static bool _loggedLayer;

    // Keep the authored node, normalise the whole path to be active, and write the
    // header text and ranges.
    internal static void Ensure(GameObject root, ScanNodeSpec spec, ManualLogSource log)
    {
        // Authored header text and ranges are always overwritten, and any authored sub text is
        // cleared.
        ScanNodeProperties node = EnsureUnlabelled(root, spec, log, out _);
        node.headerText = spec.HeaderText;
        node.subText = string.Empty;
        node.maxRange = spec.MaxRange;
        node.minRange = spec.MinRange;
    }

    // Make (or find) the one node under the root and sanitise only
    // layer/tag/position/rotation/scale/collider/rigidbody, returning it without header
    // text or ranges. Callers that label nodes themselves use this directly.
    internal static ScanNodeProperties EnsureUnlabelled(GameObject root, ScanNodeSpec spec, ManualLogSource log, out bool created)
    {
        // When there are several nodes, a labelled one (creatureScanID 0 or above) wins. Between
        // equally labelled nodes, one on an object named ScanNode wins. Otherwise the first one
        // found stays.
        ScanNodeProperties node = null;
        ScanNodeProperties[] existing = root.GetComponentsInChildren<ScanNodeProperties>(true);
        for (int i = 0; i < existing.Length; i++)
        {
            ScanNodeProperties candidate = existing[i];
            bool candidateLabelled = candidate.creatureScanID >= 0;
            bool nodeLabelled = node != null && node.creatureScanID >= 0;
            bool candidateNamed = string.Equals(candidate.gameObject.name, NodeName, StringComparison.Ordinal);
            bool nodeNamed = node != null && string.Equals(node.gameObject.name, NodeName, StringComparison.Ordinal);
            if (node == null || (candidateLabelled && !nodeLabelled) || (candidateLabelled == nodeLabelled && candidateNamed && !nodeNamed))
            {
                node = candidate;
            }
        }
        if (existing.Length > 1)
        {
            log?.LogWarning($"[{spec.LogTag}] Found {existing.Length} scan nodes; retiring every duplicate.");
        }
        // Duplicates are retired before the kept node is touched, so afterwards only one node can
        // answer a scan.
        for (int i = 0; i < existing.Length; i++)
        {
            if (existing[i] != node)
            {
                Retire(existing[i], node, root);
            }
        }

        // If no component exists anywhere, a bare child named ScanNode is reused before a new
        // object is made.
        Transform transform = node != null ? node.transform : root.transform.Find(NodeName);
        if (transform == null)
        {
            transform = new GameObject(NodeName).transform;
            transform.SetParent(root.transform, false);
            // A newly made object always gets the spec position, even when RepositionExisting is
            // off.
            transform.localPosition = spec.LocalPosition;
        }
        if (spec.RepositionExisting)
        {
            transform.localPosition = spec.LocalPosition;
        }
        if (spec.ResetRotationAndScale)
        {
            transform.localRotation = Quaternion.identity;
            transform.localScale = Vector3.one;
        }
        transform.gameObject.name = NodeName;
        PrefabPrep.TrySetTag(transform.gameObject, TagName, null);
        PrefabPrep.TrySetLayer(transform.gameObject, LayerName, null);
        // Any inactive parent between the node and the root, or an inactive root, would hide the
        // node. The walk stops at the root, so objects above it keep their state.
        for (Transform current = transform; current != null; current = current.parent)
        {
            current.gameObject.SetActive(true);
            if (current == root.transform)
            {
                break;
            }
        }
        if (!_loggedLayer)
        {
            _loggedLayer = true;
            log?.LogInfo($"[{spec.LogTag}] Scan node layer resolved to {transform.gameObject.layer} " +
                $"(NameToLayer(\"{LayerName}\")={LayerMask.NameToLayer(LayerName)}, " +
                $"fallback {PrefabPrep.ResolveLayerFallback(LayerName)}); " +
                $"active={transform.gameObject.activeInHierarchy}.");
        }
        BoxCollider collider = PrefabPrep.GetOrAddComponent<BoxCollider>(transform.gameObject);
        collider.enabled = true;
        collider.isTrigger = true;
        collider.center = Vector3.zero;
        collider.size = spec.ColliderSize;
        if (spec.KinematicBody)
        {
            Rigidbody body = PrefabPrep.GetOrAddComponent<Rigidbody>(transform.gameObject);
            body.isKinematic = true;
            body.useGravity = false;
            body.detectCollisions = true;
        }

        // This is true whenever no component existed, including when a bare ScanNode child was
        // reused.
        created = node == null;
        if (created)
        {
            node = transform.gameObject.AddComponent<ScanNodeProperties>();
        }
        node.requiresLineOfSight = true;
        node.nodeType = 1;
        return node;
    }

    // Only the max range moves; every node under the root gets it.
    internal static void SetMaxRange(GameObject root, int maxRange)
    {
        ScanNodeProperties[] nodes = root.GetComponentsInChildren<ScanNodeProperties>(true);
        for (int i = 0; i < nodes.Length; i++)
        {
            nodes[i].maxRange = maxRange;
        }
    }

    // Never leave a duplicate able to answer a scan. A duplicate on the root or on the
    // preferred node's object or one of its ancestors loses only its component; any other duplicate object is
    // deactivated, its colliders disabled, and destroyed.
    private static void Retire(ScanNodeProperties extra, ScanNodeProperties preferred, GameObject root)
    {
        if (extra == null)
        {
            return;
        }
        // Destroying any of these objects would remove the root or the kept node, so only the
        // component goes.
        if (extra.gameObject == root || preferred != null && preferred.transform.IsChildOf(extra.transform))
        {
            Remove(extra, root);
            return;
        }
        GameObject carcass = extra.gameObject;
        // Destroy only takes effect later in the frame. The object is deactivated and its
        // colliders disabled first, so it cannot answer a scan in the meantime.
        carcass.SetActive(false);
        Collider[] carcassColliders = carcass.GetComponents<Collider>();
        for (int j = 0; j < carcassColliders.Length; j++)
        {
            carcassColliders[j].enabled = false;
        }
        Remove(carcass, root);
    }

    private static void Remove(UnityEngine.Object target, GameObject root)
    {
        // A root outside a valid scene is treated as a prefab asset, and removing from it needs
        // DestroyImmediate with asset destruction allowed.
        if (root.scene.IsValid())
        {
            UnityEngine.Object.Destroy(target);
            return;
        }
        UnityEngine.Object.DestroyImmediate(target, true);
    }
}
