// Stand-in for Unity.Netcode.NetworkSpawnManager (Netcode for GameObjects): the table of spawned network objects.
using System.Collections.Generic;

namespace Unity.Netcode
{
    public class NetworkSpawnManager
    {
        private ulong m_NextObjectId = 1;

        internal NetworkSpawnManager(NetworkManager manager)
        {
            NetworkManager = manager;
        }

        public NetworkManager NetworkManager { get; }

        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();
        public readonly HashSet<NetworkObject> SpawnedObjectsList = new HashSet<NetworkObject>();

        internal ulong NextObjectId() => m_NextObjectId++;

        internal void DespawnAll(bool destroy)
        {
            foreach (NetworkObject networkObject in new List<NetworkObject>(SpawnedObjectsList))
            {
                if (networkObject != null && networkObject.IsSpawned)
                {
                    // Objects placed in the scene stay; objects spawned from prefabs go, as at a Netcode shutdown.
                    networkObject.Despawn(destroy && networkObject.IsSceneObject != true);
                }
            }
            SpawnedObjects.Clear();
            SpawnedObjectsList.Clear();
        }
    }
}
