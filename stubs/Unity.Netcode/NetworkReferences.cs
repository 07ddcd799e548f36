// Stand-in for Unity.Netcode.NetworkObjectReference / NetworkBehaviourReference (Netcode for GameObjects): ids resolved through the spawn table.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public struct NetworkObjectReference : INetworkSerializable, IEquatable<NetworkObjectReference>
    {
        private ulong m_NetworkObjectId;

        public ulong NetworkObjectId
        {
            get => m_NetworkObjectId;
            internal set => m_NetworkObjectId = value;
        }

        public NetworkObjectReference(NetworkObject networkObject)
        {
            if (networkObject == null)
            {
                throw new ArgumentNullException(nameof(networkObject));
            }
            if (!networkObject.IsSpawned)
            {
                throw new ArgumentException("NetworkObjectReference can only be created from spawned NetworkObjects.");
            }
            m_NetworkObjectId = networkObject.NetworkObjectId;
        }

        /// <summary>
        /// A GameObject with no NetworkObject component throws ArgumentNullException (parameter
        /// networkObject) in this stub, unlike Netcode, which throws ArgumentException for the
        /// missing component.
        /// </summary>
        public NetworkObjectReference(GameObject gameObject)
            : this(gameObject != null ? gameObject.GetComponent<NetworkObject>() : throw new ArgumentNullException(nameof(gameObject)))
        {
        }

        public bool TryGet(out NetworkObject networkObject, NetworkManager networkManager = null)
        {
            networkObject = Resolve(this, networkManager);
            return networkObject != null;
        }

        internal static NetworkObject Resolve(NetworkObjectReference reference, NetworkManager networkManager = null)
        {
            networkManager ??= NetworkManager.Singleton;
            if (networkManager == null || !networkManager.IsListening)
            {
                return null;
            }
            return networkManager.SpawnManager.SpawnedObjects.TryGetValue(reference.m_NetworkObjectId, out NetworkObject networkObject) && networkObject != null
                ? networkObject
                : null;
        }

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref m_NetworkObjectId);
        }

        public bool Equals(NetworkObjectReference other) => m_NetworkObjectId == other.m_NetworkObjectId;

        public override bool Equals(object obj) => obj is NetworkObjectReference other && Equals(other);

        public override int GetHashCode() => m_NetworkObjectId.GetHashCode();

        public static implicit operator NetworkObject(NetworkObjectReference networkObjectRef) => Resolve(networkObjectRef);

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) => new NetworkObjectReference(networkObject);

        public static implicit operator GameObject(NetworkObjectReference networkObjectRef)
        {
            NetworkObject networkObject = Resolve(networkObjectRef);
            return networkObject != null ? networkObject.gameObject : null;
        }

        public static implicit operator NetworkObjectReference(GameObject gameObject) => new NetworkObjectReference(gameObject);
    }

    public struct NetworkBehaviourReference : INetworkSerializable, IEquatable<NetworkBehaviourReference>
    {
        private NetworkObjectReference m_NetworkObjectReference;
        private ushort m_NetworkBehaviourId;

        public NetworkBehaviourReference(NetworkBehaviour networkBehaviour)
        {
            if (networkBehaviour == null)
            {
                throw new ArgumentNullException(nameof(networkBehaviour));
            }
            if (networkBehaviour.NetworkObject == null)
            {
                throw new ArgumentException($"Cannot create {nameof(NetworkBehaviourReference)} from {nameof(NetworkBehaviour)} without a {nameof(NetworkObject)}.");
            }
            m_NetworkObjectReference = new NetworkObjectReference(networkBehaviour.NetworkObject);
            m_NetworkBehaviourId = networkBehaviour.NetworkBehaviourId;
        }

        public bool TryGet(out NetworkBehaviour networkBehaviour, NetworkManager networkManager = null)
        {
            networkBehaviour = GetInternal(this, networkManager);
            return networkBehaviour != null;
        }

        public bool TryGet<T>(out T networkBehaviour, NetworkManager networkManager = null) where T : NetworkBehaviour
        {
            networkBehaviour = GetInternal(this, networkManager) as T;
            return networkBehaviour != null;
        }

        private static NetworkBehaviour GetInternal(NetworkBehaviourReference reference, NetworkManager networkManager = null)
        {
            NetworkObject networkObject = NetworkObjectReference.Resolve(reference.m_NetworkObjectReference, networkManager);
            if (networkObject == null)
            {
                return null;
            }
            var behaviours = networkObject.ChildNetworkBehaviours;
            NetworkBehaviour found = reference.m_NetworkBehaviourId < behaviours.Count ? behaviours[reference.m_NetworkBehaviourId] : null;
            return found != null ? found : null;
        }

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            m_NetworkObjectReference.NetworkSerialize(serializer);
            serializer.SerializeValue(ref m_NetworkBehaviourId);
        }

        public bool Equals(NetworkBehaviourReference other)
        {
            return m_NetworkObjectReference.Equals(other.m_NetworkObjectReference) && m_NetworkBehaviourId == other.m_NetworkBehaviourId;
        }

        public override bool Equals(object obj) => obj is NetworkBehaviourReference other && Equals(other);

        public override int GetHashCode() => HashCode.Combine(m_NetworkObjectReference.NetworkObjectId, m_NetworkBehaviourId);

        public static implicit operator NetworkBehaviour(NetworkBehaviourReference networkBehaviourRef) => GetInternal(networkBehaviourRef);

        public static implicit operator NetworkBehaviourReference(NetworkBehaviour networkBehaviour) => new NetworkBehaviourReference(networkBehaviour);
    }
}
