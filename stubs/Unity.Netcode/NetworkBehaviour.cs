// Stand-in for Unity.Netcode.NetworkBehaviour (Netcode for GameObjects): a MonoBehaviour that knows its NetworkObject and the host's roles.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized]
        private NetworkObject m_NetworkObject;

        /// <summary>The nearest NetworkObject on this object or a parent (inactive ones included).</summary>
        public NetworkObject NetworkObject
        {
            get
            {
                if (m_NetworkObject != null && m_NetworkObject.transform != null && IsSelfOrAncestor(m_NetworkObject.transform))
                {
                    return m_NetworkObject;
                }
                m_NetworkObject = null;
                for (Transform t = transform; t != null; t = t.parent)
                {
                    NetworkObject found = t.GetComponent<NetworkObject>();
                    if (found != null)
                    {
                        m_NetworkObject = found;
                        break;
                    }
                }
                return m_NetworkObject;
            }
        }

        private bool IsSelfOrAncestor(Transform candidate)
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                if (t == candidate)
                {
                    return true;
                }
            }
            return false;
        }

        public NetworkManager NetworkManager
        {
            get
            {
                NetworkObject networkObject = NetworkObject;
                return networkObject != null ? networkObject.NetworkManager : NetworkManager.Singleton;
            }
        }

        private bool IsRunning
        {
            get
            {
                NetworkManager manager = NetworkManager;
                return manager != null && manager.IsListening;
            }
        }

        public bool IsServer => IsRunning && NetworkManager.IsServer;
        public bool IsClient => IsRunning && NetworkManager.IsClient;
        public bool IsHost => IsRunning && NetworkManager.IsHost;
        public bool IsLocalPlayer => NetworkObject != null && NetworkObject.IsLocalPlayer;
        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;
        public bool IsOwnedByServer => NetworkObject != null && NetworkObject.IsOwnedByServer;
        public bool IsSpawned => NetworkObject != null && NetworkObject.IsSpawned;
        public ulong NetworkObjectId => NetworkObject != null ? NetworkObject.NetworkObjectId : 0UL;
        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : NetworkManager.ServerClientId;

        /// <summary>Index of this behaviour among its NetworkObject's behaviours.</summary>
        public ushort NetworkBehaviourId
        {
            get
            {
                NetworkObject networkObject = NetworkObject;
                if (networkObject == null)
                {
                    return 0;
                }
                int index = networkObject.ChildNetworkBehaviours.IndexOf(this);
                return index < 0 ? (ushort)0 : (ushort)index;
            }
        }

        /// <summary>
        /// Runs OnNetworkPostSpawn straight after this behaviour's own OnNetworkSpawn, so with
        /// several behaviours on one object the calls interleave; the real Netcode calls
        /// OnNetworkPostSpawn only after every behaviour of the object has had OnNetworkSpawn.
        /// </summary>
        internal void InternalOnNetworkSpawn()
        {
            OnNetworkSpawn();
            OnNetworkPostSpawn();
        }

        internal void InternalOnNetworkDespawn()
        {
            OnNetworkDespawn();
        }

        public virtual void OnNetworkSpawn() { }

        public virtual void OnNetworkPostSpawn() { }

        public virtual void OnNetworkDespawn() { }

        public virtual void OnGainedOwnership() { }

        public virtual void OnLostOwnership() { }

        protected virtual void OnOwnershipChanged(ulong previous, ulong current) { }

        internal void InvokeOwnershipChanged(ulong previous, ulong current) => OnOwnershipChanged(previous, current);

        /// <summary>
        /// Empty in this stub, so a base.OnDestroy() call from an override does no cleanup; the
        /// real method also disposes the behaviour's network variables.
        /// </summary>
        public virtual void OnDestroy() { }
    }
}
