// Stand-in for Netcode for GameObjects' NetworkManager: one process, this machine the host (client
// 0): start host/server/client, shutdown, connected clients and their callbacks, config, network time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode.StandIn;
using UnityEngine;
using UnityEngine.StandIn;

namespace Unity.Netcode
{
    public enum NetworkTopologyTypes { ClientServer, DistributedAuthority }

    [Serializable]
    public class NetworkPrefab
    {
        public NetworkPrefabOverride Override;
        public GameObject Prefab;
        public GameObject SourcePrefabToOverride;
        public GameObject OverridingTargetPrefab;
    }

    public enum NetworkPrefabOverride { None, Prefab, Hash }

    [Serializable]
    public class NetworkPrefabs
    {
        [SerializeField] private List<NetworkPrefab> m_Prefabs = new();
        public IReadOnlyList<NetworkPrefab> Prefabs => m_Prefabs;

        public bool Add(NetworkPrefab networkPrefab)
        {
            if (networkPrefab == null || m_Prefabs.Contains(networkPrefab)) return false;
            m_Prefabs.Add(networkPrefab);
            return true;
        }

        public void Remove(GameObject prefab) => m_Prefabs.RemoveAll(p => p.Prefab == prefab);
        public bool Contains(GameObject prefab) => m_Prefabs.Any(p => p.Prefab == prefab);
    }

    [Serializable]
    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public GameObject PlayerPrefab;
        public NetworkPrefabs Prefabs = new();
        public uint TickRate = 30;
        public int ClientConnectionBufferTimeout = 10;
        public bool EnableSceneManagement = true;
        public NetworkTopologyTypes NetworkTopology;
    }

    /// <summary>A client as the server knows it.</summary>
    public class NetworkClient
    {
        internal NetworkManager Manager;
        public ulong ClientId { get; internal set; }
        public NetworkObject PlayerObject { get; internal set; }
        public bool IsSessionOwner { get; internal set; }
        public bool IsConnected { get; internal set; }

        public List<NetworkObject> OwnedObjects => Manager == null
            ? new List<NetworkObject>()
            : Manager.SpawnManager.SpawnedObjectsList.Where(o => o.OwnerClientId == ClientId).ToList();
    }

    public struct NetworkTime
    {
        private readonly double _time;
        public uint TickRate { get; }

        public NetworkTime(uint tickRate, double timeSec)
        {
            TickRate = tickRate;
            _time = timeSec;
        }

        public double Time => _time;
        public float TimeAsFloat => (float)_time;
        public int Tick => TickRate == 0 ? 0 : (int)Math.Floor(_time * TickRate);
        public float FixedDeltaTime => TickRate == 0 ? 0f : 1f / TickRate;
        public double FixedTime => Tick * (double)FixedDeltaTime;
    }

    public class NotServerException : Exception { public NotServerException(string message) : base(message) { } }
    public class NotListeningException : Exception { public NotListeningException(string message) : base(message) { } }
    public class SpawnStateException : Exception { public SpawnStateException(string message) : base(message) { } }

    [DisallowMultipleComponent]
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new();

        [NonSerialized] private readonly Dictionary<ulong, NetworkClient> _clients = new();
        [NonSerialized] private NetworkSpawnManager _spawnManager;
        [NonSerialized] private ulong _nextClientId = 1;
        [NonSerialized] private double _startTime;
        [NonSerialized] private Coroutine _connecting;

        static NetworkManager()
        {
            Engine.Resetting += () => Singleton = null;
        }

        [field: NonSerialized] public bool IsServer { get; private set; }
        [field: NonSerialized] public bool IsClient { get; private set; }
        public bool IsHost => IsServer && IsClient;
        [field: NonSerialized] public bool IsListening { get; private set; }
        [field: NonSerialized] public bool IsConnectedClient { get; private set; }
        [field: NonSerialized] public bool ShutdownInProgress { get; private set; }
        public bool DistributedAuthorityMode => NetworkConfig != null && NetworkConfig.NetworkTopology == NetworkTopologyTypes.DistributedAuthority;
        [field: NonSerialized] public ulong LocalClientId { get; private set; }
        [field: NonSerialized] public NetworkClient LocalClient { get; private set; } = new();

        public IReadOnlyDictionary<ulong, NetworkClient> ConnectedClients =>
            IsServer ? _clients : throw new NotServerException($"{nameof(ConnectedClients)} should only be accessed on server.");
        public IReadOnlyList<NetworkClient> ConnectedClientsList =>
            IsServer ? _clients.Values.ToList() : throw new NotServerException($"{nameof(ConnectedClientsList)} should only be accessed on server.");
        public IReadOnlyList<ulong> ConnectedClientsIds => _clients.Keys.ToList();

        [field: NonSerialized] public NetworkSceneManager SceneManager { get; private set; }
        public NetworkSpawnManager SpawnManager => _spawnManager ??= new NetworkSpawnManager(this);

        public NetworkTime ServerTime => IsListening ? new NetworkTime(NetworkConfig.TickRate, Time.timeAsDouble - _startTime) : default;
        /// <summary>
        /// LocalTime is the same value as ServerTime here. In Netcode, a client's local time runs
        /// ahead of server time by its latency buffer.
        /// </summary>
        public NetworkTime LocalTime => ServerTime;

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action OnServerStarted;
        public event Action<bool> OnServerStopped;
        public event Action OnClientStarted;
        public event Action<bool> OnClientStopped;
        public event Action OnTransportFailure;
        public event Action<ulong> OnSessionOwnerPromoted;

        private void Awake()
        {
            if (Singleton == null) Singleton = this;
        }

        private void OnEnable()
        {
            if (Singleton == null) Singleton = this;
            if (transform.parent != null) Debug.LogError($"{nameof(NetworkManager)} cannot be a child of another GameObject.");
            else DontDestroyOnLoad(gameObject);
        }

        private void OnDestroy()
        {
            if (IsListening) ShutdownNow();
            if (Singleton == this) Singleton = null;
        }

        public GameObject GetNetworkPrefabOverride(GameObject gameObject)
        {
            var entry = NetworkConfig?.Prefabs?.Prefabs.FirstOrDefault(p => p.Prefab == gameObject || p.SourcePrefabToOverride == gameObject);
            return entry != null && entry.Override != NetworkPrefabOverride.None && entry.OverridingTargetPrefab != null ? entry.OverridingTargetPrefab : gameObject;
        }

        #region start

        public bool StartHost() => Start(server: true, client: true);
        public bool StartServer() => Start(server: true, client: false);

        public bool StartClient()
        {
            if (!Start(server: false, client: true)) return false;
            _connecting = StartCoroutine(ConnectToRemoteHost());
            return true;
        }

        private bool Start(bool server, bool client)
        {
            if (IsListening || ShutdownInProgress)
            {
                Debug.LogWarning(ShutdownInProgress ? "Cannot start while a shutdown is in progress." : "Cannot start while an instance is already running.");
                return false;
            }
            if (NetworkConfig.NetworkTransport == null) NetworkConfig.NetworkTransport = GetComponent<NetworkTransport>();
            if (NetworkConfig.NetworkTransport == null)
            {
                Debug.LogError("No transport has been selected!");
                return false;
            }
            _spawnManager = new NetworkSpawnManager(this);
            _clients.Clear();
            _nextClientId = 1;
            _startTime = Time.timeAsDouble;
            IsServer = server;
            IsClient = client;
            IsListening = true;
            IsConnectedClient = false;
            LocalClientId = server ? ServerClientId : 0;
            LocalClient = new NetworkClient { Manager = this, ClientId = LocalClientId };
            if (NetworkConfig.EnableSceneManagement) SceneManager = new NetworkSceneManager(this);
            if (!server)
            {
                OnClientStarted?.Invoke();
                return true;
            }

            if (client) ConnectClient(LocalClient);
            SpawnManager.SpawnSceneObjects();
            OnServerStarted?.Invoke();
            if (client) OnClientStarted?.Invoke();
            return true;
        }

        /// <summary>A client accepted by this server: its player object spawned, then the connect callback.</summary>
        private void ConnectClient(NetworkClient client)
        {
            client.Manager = this;
            client.IsConnected = true;
            _clients[client.ClientId] = client;
            if (client.ClientId == LocalClientId)
            {
                IsConnectedClient = true;
                client.IsSessionOwner = DistributedAuthorityMode;
            }
            var playerPrefab = NetworkConfig.PlayerPrefab;
            if (playerPrefab != null)
            {
                var player = Instantiate(GetNetworkPrefabOverride(playerPrefab));
                var networkObject = player.GetComponent<NetworkObject>();
                if (networkObject == null) Debug.LogError($"The player prefab {playerPrefab.name} has no {nameof(NetworkObject)}.");
                else networkObject.SpawnAsPlayerObject(client.ClientId);
            }
            OnClientConnectedCallback?.Invoke(client.ClientId);
            if (client.IsSessionOwner) OnSessionOwnerPromoted?.Invoke(client.ClientId);
        }

        /// <summary>A client of a host in another process: connects if the stand-in has one, else gives up after the transport's attempts.</summary>
        private IEnumerator ConnectToRemoteHost()
        {
            yield return null;
            if (NetcodeHost.RemoteHostAvailable)
            {
                LocalClientId = NetcodeHost.RemoteClientId;
                LocalClient = new NetworkClient { Manager = this, ClientId = LocalClientId, IsConnected = true };
                _clients[LocalClientId] = LocalClient;
                IsConnectedClient = true;
                _connecting = null;
                OnClientConnectedCallback?.Invoke(LocalClientId);
                yield break;
            }
            var utp = NetworkConfig.NetworkTransport as Transports.UTP.UnityTransport;
            float seconds = utp != null ? utp.MaxConnectAttempts * utp.ConnectTimeoutMS / 1000f : NetworkConfig.ClientConnectionBufferTimeout;
            yield return new WaitForSeconds(seconds);
            _connecting = null;
            Debug.LogWarning("Failed to connect to server.");
            OnClientDisconnectCallback?.Invoke(LocalClientId);
            ShutdownNow();
        }

        /// <summary>Server side: a remote client joins (the stand-in's NetcodeHost calls this).</summary>
        internal ulong ConnectRemoteClient()
        {
            if (!IsServer || !IsListening) throw new NotServerException("Only a listening server accepts clients.");
            var client = new NetworkClient { ClientId = _nextClientId++ };
            ConnectClient(client);
            return client.ClientId;
        }

        /// <summary>Client side: the remote host went away.</summary>
        internal void RemoteHostLost()
        {
            if (!IsListening || IsServer) return;
            OnClientDisconnectCallback?.Invoke(LocalClientId);
            ShutdownNow();
        }

        internal void FailTransport()
        {
            if (!IsListening) return;
            OnTransportFailure?.Invoke();
            ShutdownNow();
        }

        /// <summary>Disconnects a remote client: the callback, then its objects despawned (kept and handed to the server when DontDestroyWithOwner).</summary>
        public void DisconnectClient(ulong clientId)
        {
            if (!IsServer) throw new NotServerException("Only server can disconnect remote clients. Please use `Shutdown()` instead.");
            if (clientId == ServerClientId || !_clients.TryGetValue(clientId, out var client)) return;
            OnClientDisconnectCallback?.Invoke(clientId);
            foreach (var owned in client.OwnedObjects)
            {
                if (!owned.IsSpawned) continue;
                if (owned.DontDestroyWithOwner && !owned.IsPlayerObject) owned.ChangeOwnership(ServerClientId);
                else SpawnManager.DespawnObject(owned, true);
            }
            client.IsConnected = false;
            _clients.Remove(clientId);
        }

        #endregion

        #region shutdown

        /// <summary>Stops the network: inside a frame at its end, as Netcode does, else at once.</summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!IsListening || ShutdownInProgress) return;
            ShutdownInProgress = true;
            if (Engine.InFrame) Engine.EndOfFrame += ShutdownAtEndOfFrame;
            else ShutdownNow();
        }

        private void ShutdownAtEndOfFrame()
        {
            Engine.EndOfFrame -= ShutdownAtEndOfFrame;
            ShutdownNow();
        }

        /// <summary>Runs a pending shutdown now (a session started in the same frame needs it done).</summary>
        internal void CompletePendingShutdown()
        {
            if (ShutdownInProgress) ShutdownAtEndOfFrame();
        }

        private void ShutdownNow()
        {
            Engine.EndOfFrame -= ShutdownAtEndOfFrame;
            if (!IsListening)
            {
                ShutdownInProgress = false;
                return;
            }
            ShutdownInProgress = true;
            if (_connecting != null && this) StopCoroutine(_connecting);
            _connecting = null;
            bool wasServer = IsServer, wasClient = IsClient, wasHost = IsHost;
            if (IsServer)
            {
                foreach (var id in _clients.Keys.Where(id => id != LocalClientId).ToList()) OnClientDisconnectCallback?.Invoke(id);
            }
            SpawnManager.DespawnAll();
            if (wasClient && IsConnectedClient) OnClientDisconnectCallback?.Invoke(LocalClientId);
            foreach (var c in _clients.Values) c.IsConnected = false;
            _clients.Clear();
            SceneManager?.Dispose();
            SceneManager = null;
            IsServer = IsClient = IsListening = IsConnectedClient = false;
            LocalClient = new NetworkClient();
            LocalClientId = 0;
            ShutdownInProgress = false;
            if (wasServer) OnServerStopped?.Invoke(wasClient);
            if (wasClient) OnClientStopped?.Invoke(wasHost);
        }

        #endregion
    }
}
