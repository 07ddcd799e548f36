// Stand-in for Unity.Netcode.NetworkManager (Netcode for GameObjects): one machine running as host (server + client 0).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        private static NetworkManager s_Singleton;

        private readonly List<ulong> m_ConnectedClientIds = new List<ulong>();
        private readonly Dictionary<ulong, NetworkClient> m_ConnectedClients = new Dictionary<ulong, NetworkClient>();
        private NetworkSpawnManager m_SpawnManager;
        private NetworkConfig m_NetworkConfig;
        private bool m_IsServer;
        private bool m_IsClient;
        private bool m_IsListening;
        private bool m_ShutdownInProgress;
        private double m_StartTime;

        public static NetworkManager Singleton => s_Singleton;

        public bool IsServer => m_IsListening && m_IsServer;
        public bool IsClient => m_IsListening && m_IsClient;
        public bool IsHost => IsServer && IsClient;
        public bool IsListening => m_IsListening;
        public bool ShutdownInProgress => m_ShutdownInProgress;
        public ulong LocalClientId { get; internal set; }

        /// <summary>Server time; follows UnityEngine.Time on this one machine.</summary>
        public NetworkTime ServerTime => new NetworkTime(NetworkTime.DefaultTickRate, Time.timeAsDouble);

        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients => m_ConnectedClients;

        public NetworkSpawnManager SpawnManager => m_SpawnManager ??= new NetworkSpawnManager(this);
        public NetworkConfig NetworkConfig
        {
            get => m_NetworkConfig ??= new NetworkConfig();
            set => m_NetworkConfig = value;
        }

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action OnServerStarted;

        private void Awake()
        {
            SetSingleton();
        }

        private void OnEnable()
        {
            SetSingleton();
        }

        private void OnDestroy()
        {
            if (m_IsListening)
            {
                Shutdown();
            }
            if (s_Singleton == this)
            {
                s_Singleton = null;
            }
        }

        public void SetSingleton()
        {
            s_Singleton = this;
        }

        public void AddNetworkPrefab(GameObject prefab)
        {
            if (prefab == null)
            {
                throw new ArgumentNullException(nameof(prefab));
            }
            NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
        }

        /// <summary>Starts this machine as host: server and client 0 at once.</summary>
        public bool StartHost()
        {
            // Starts at once with no transport, raising OnServerStarted and then
            // OnClientConnectedCallback for client 0 before it returns; the real StartHost needs a
            // transport set in NetworkConfig and fails without one.
            if (m_IsListening)
            {
                Debug.LogWarning("[Netcode] Cannot start host while an instance is already running");
                return false;
            }
            SetSingleton();
            m_IsServer = true;
            m_IsClient = true;
            m_IsListening = true;
            m_ShutdownInProgress = false;
            m_StartTime = Time.timeAsDouble;
            LocalClientId = ServerClientId;
            AddClient(ServerClientId);
            OnServerStarted?.Invoke();
            OnClientConnectedCallback?.Invoke(ServerClientId);
            return true;
        }

        /// <summary>Stops the session: despawns every spawned object (destroying the dynamically spawned ones) and stops listening.</summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            // Shuts down fully inside this call and ignores discardMessageQueue. All objects are
            // despawned, then OnClientDisconnectCallback fires for each connected id, then the
            // flags clear, so ShutdownInProgress is true only during the call. The real Shutdown
            // only marks the manager and finishes the work on a later update.
            if (!m_IsListening)
            {
                return;
            }
            m_ShutdownInProgress = true;
            SpawnManager.DespawnAll(destroy: true);
            foreach (ulong id in new List<ulong>(m_ConnectedClientIds))
            {
                OnClientDisconnectCallback?.Invoke(id);
            }
            m_ConnectedClientIds.Clear();
            m_ConnectedClients.Clear();
            m_IsListening = false;
            m_IsServer = false;
            m_IsClient = false;
            m_ShutdownInProgress = false;
        }

        private void AddClient(ulong clientId)
        {
            if (m_ConnectedClients.ContainsKey(clientId))
            {
                return;
            }
            var client = new NetworkClient();
            m_ConnectedClientIds.Add(clientId);
            m_ConnectedClients.Add(clientId, client);
        }
    }

    /// <summary>A connected client (only client 0, the host, exists here).</summary>
    public class NetworkClient
    {
    }

    /// <summary>Network settings; only the prefab list is kept.</summary>
    public class NetworkConfig
    {
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
        public uint TickRate = NetworkTime.DefaultTickRate;
    }

    public class NetworkPrefabs
    {
        private readonly List<NetworkPrefab> m_Prefabs = new List<NetworkPrefab>();

        public IReadOnlyList<NetworkPrefab> Prefabs => m_Prefabs;

        public bool Add(NetworkPrefab networkPrefab)
        {
            if (networkPrefab == null || networkPrefab.Prefab == null || Contains(networkPrefab.Prefab))
            {
                return false;
            }
            m_Prefabs.Add(networkPrefab);
            return true;
        }

        public void Remove(GameObject prefab)
        {
            m_Prefabs.RemoveAll(p => p.Prefab == prefab);
        }

        public bool Contains(GameObject prefab)
        {
            for (int i = 0; i < m_Prefabs.Count; i++)
            {
                if (m_Prefabs[i].Prefab == prefab)
                {
                    return true;
                }
            }
            return false;
        }
    }

    public class NetworkPrefab
    {
        public GameObject Prefab;
    }
}
