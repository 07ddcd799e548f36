// Stand-in for Unity.Netcode.NetworkObject (Netcode for GameObjects): spawn/despawn on the one host, ids, ownership.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed class NetworkObject : MonoBehaviour
    {
        /// <summary>The prefab hash (internal, as in Netcode; mods set it through reflection on this name).</summary>
        [SerializeField]
        internal uint GlobalObjectIdHash;

        // Runtime state; a clone made by Instantiate is not spawned because IsSpawned checks the spawn table.
        [NonSerialized]
        private bool m_Spawned;
        [NonSerialized]
        private NetworkManager m_SpawnedBy;

        public ulong NetworkObjectId { get; internal set; }
        public ulong OwnerClientId { get; internal set; }
        public bool DestroyWithScene { get; set; }

        /// <summary>True for an object placed in the scene (kept, only despawned, at shutdown); null or false for one spawned from a prefab.</summary>
        public bool? IsSceneObject { get; internal set; }
        public bool IsPlayerObject { get; internal set; }

        public uint PrefabIdHash => GlobalObjectIdHash;

        public NetworkManager NetworkManager => m_SpawnedBy != null ? m_SpawnedBy : NetworkManager.Singleton;

        public bool IsSpawned
        {
            get
            {
                if (!m_Spawned || m_SpawnedBy == null || !m_SpawnedBy.IsListening)
                {
                    return false;
                }
                return m_SpawnedBy.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out NetworkObject registered)
                    && ReferenceEquals(registered, this);
            }
        }

        public bool IsOwner
        {
            get
            {
                NetworkManager manager = NetworkManager;
                return manager != null && OwnerClientId == manager.LocalClientId;
            }
        }

        public bool IsOwnedByServer => OwnerClientId == NetworkManager.ServerClientId;
        public bool IsLocalPlayer
        {
            get
            {
                NetworkManager manager = NetworkManager;
                return IsPlayerObject && manager != null && OwnerClientId == manager.LocalClientId;
            }
        }

        /// <summary>The NetworkBehaviours under this object whose nearest NetworkObject is this one, in hierarchy order.</summary>
        public List<NetworkBehaviour> ChildNetworkBehaviours
        {
            // Built fresh from the current hierarchy on every read, so behaviours added or moved
            // under this object later are picked up; the real property builds its list once and
            // keeps it.
            get
            {
                var result = new List<NetworkBehaviour>();
                foreach (NetworkBehaviour behaviour in GetComponentsInChildren<NetworkBehaviour>(true))
                {
                    if (behaviour != null && ReferenceEquals(behaviour.NetworkObject, this))
                    {
                        result.Add(behaviour);
                    }
                }
                return result;
            }
        }

        public void Spawn(bool destroyWithScene = false)
        {
            SpawnInternal(NetworkManager.ServerClientId, destroyWithScene, playerObject: false);
        }

        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false)
        {
            SpawnInternal(clientId, destroyWithScene, playerObject: false);
        }

        private void SpawnInternal(ulong ownerClientId, bool destroyWithScene, bool playerObject)
        {
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening)
            {
                throw new InvalidOperationException("NetworkManager is not listening, start a server or host before spawning objects");
            }
            if (!manager.IsServer)
            {
                throw new NotServerException("Only server can spawn NetworkObjects");
            }
            if (IsSpawned)
            {
                throw new SpawnStateException("Object is already spawned");
            }

            m_SpawnedBy = manager;
            NetworkObjectId = manager.SpawnManager.NextObjectId();
            OwnerClientId = ownerClientId;
            DestroyWithScene = destroyWithScene;
            IsPlayerObject = playerObject;
            manager.SpawnManager.SpawnedObjects[NetworkObjectId] = this;
            manager.SpawnManager.SpawnedObjectsList.Add(this);
            m_Spawned = true;
            foreach (NetworkBehaviour behaviour in ChildNetworkBehaviours)
            {
                if (behaviour.gameObject.activeInHierarchy)
                {
                    behaviour.InternalOnNetworkSpawn();
                }
                else
                {
                    Debug.LogWarning($"{behaviour.gameObject.name} is disabled! Netcode for GameObjects does not support spawning disabled NetworkBehaviours! The {behaviour.GetType().Name} component was skipped during spawn!");
                }
            }
        }

        public void Despawn(bool destroy = true)
        {
            NetworkManager manager = NetworkManager;
            if (!IsSpawned)
            {
                throw new SpawnStateException("Object is not spawned");
            }
            if (manager == null || !manager.IsServer)
            {
                throw new NotServerException("Only server can despawn objects");
            }
            DespawnInternal();
            if (destroy && this != null)
            {
                Destroy(gameObject);
            }
        }

        private void DespawnInternal()
        {
            foreach (NetworkBehaviour behaviour in ChildNetworkBehaviours)
            {
                if (behaviour != null)
                {
                    behaviour.InternalOnNetworkDespawn();
                }
            }
            NetworkManager manager = m_SpawnedBy;
            if (manager != null)
            {
                if (manager.SpawnManager.SpawnedObjects.TryGetValue(NetworkObjectId, out NetworkObject registered)
                    && ReferenceEquals(registered, this))
                {
                    manager.SpawnManager.SpawnedObjects.Remove(NetworkObjectId);
                }
                manager.SpawnManager.SpawnedObjectsList.Remove(this);
            }
            m_Spawned = false;
        }

        public void ChangeOwnership(ulong newOwnerClientId)
        {
            NetworkManager manager = NetworkManager;
            if (manager == null || !manager.IsServer)
            {
                throw new NotServerException("Only the server can change ownership");
            }
            if (!IsSpawned)
            {
                throw new SpawnStateException("Object is not spawned");
            }
            if (OwnerClientId == newOwnerClientId)
            {
                return;
            }
            ulong previous = OwnerClientId;
            List<NetworkBehaviour> behaviours = ChildNetworkBehaviours;
            if (previous == manager.LocalClientId)
            {
                foreach (NetworkBehaviour behaviour in behaviours)
                {
                    behaviour.OnLostOwnership();
                }
            }
            OwnerClientId = newOwnerClientId;
            if (newOwnerClientId == manager.LocalClientId)
            {
                foreach (NetworkBehaviour behaviour in behaviours)
                {
                    behaviour.OnGainedOwnership();
                }
            }
            foreach (NetworkBehaviour behaviour in behaviours)
            {
                behaviour.InvokeOwnershipChanged(previous, newOwnerClientId);
            }
        }

        private void OnDestroy()
        {
            // Destroying a spawned object on the server despawns it first, as Netcode does.
            if (IsSpawned)
            {
                DespawnInternal();
            }
        }
    }
}
