// Stand-in for Netcode's NetworkBehaviour: the network state of its NetworkObject as Netcode 2 caches
// it at spawn, despawn and ownership change; its NetworkVariables bound at spawn; the spawn callbacks.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        [NonSerialized] private NetworkObject _networkObject;
        [NonSerialized] private readonly List<NetworkVariableBase> _variables = new();

        public NetworkObject NetworkObject
        {
            get
            {
                if (_networkObject == null && gameObject != null) _networkObject = GetComponentInParent<NetworkObject>(true);
                return _networkObject;
            }
        }

        public bool HasNetworkObject => NetworkObject != null;

        public NetworkManager NetworkManager
        {
            get
            {
                var no = NetworkObject;
                return no != null && no.NetworkManager != null ? no.NetworkManager : NetworkManager.Singleton;
            }
        }

        [field: NonSerialized] public bool IsSpawned { get; private set; }
        [field: NonSerialized] public bool IsOwner { get; private set; }
        [field: NonSerialized] public bool IsServer { get; private set; }
        [field: NonSerialized] public bool IsClient { get; private set; }
        [field: NonSerialized] public bool IsHost { get; private set; }
        [field: NonSerialized] public bool HasAuthority { get; private set; }
        [field: NonSerialized] public bool IsLocalPlayer { get; private set; }
        [field: NonSerialized] public bool IsOwnedByServer { get; private set; }
        [field: NonSerialized] public ulong OwnerClientId { get; private set; }
        [field: NonSerialized] public ulong NetworkObjectId { get; private set; }

        public virtual void OnNetworkSpawn() { }
        public virtual void OnNetworkDespawn() { }
        public virtual void OnGainedOwnership() { }
        public virtual void OnLostOwnership() { }

        public virtual void OnDestroy()
        {
            foreach (var v in _variables) v.Dispose();
        }

        internal void UpdateNetworkProperties()
        {
            var no = NetworkObject;
            var nm = no != null ? NetworkManager : null;
            bool listening = nm != null && nm.IsListening;
            NetworkObjectId = no != null ? no.NetworkObjectId : 0;
            OwnerClientId = no != null ? no.OwnerClientId : 0;
            IsOwner = no != null && no.IsOwner;
            IsOwnedByServer = no != null && no.IsOwnedByServer;
            IsLocalPlayer = no != null && no.IsLocalPlayer;
            HasAuthority = no != null && no.HasAuthority;
            IsHost = listening && nm.IsHost;
            IsClient = listening && nm.IsClient;
            IsServer = listening && nm.IsServer;
        }

        internal void InternalOnNetworkSpawn()
        {
            IsSpawned = true;
            InitializeVariables();
            UpdateNetworkProperties();
        }

        internal void InternalOnNetworkDespawn()
        {
            IsSpawned = false;
            UpdateNetworkProperties();
            Unity.Netcode.NetworkObject.Guard(OnNetworkDespawn);
        }

        /// <summary>Binds every NetworkVariable field of this behaviour (its own and its base classes') to it.</summary>
        private void InitializeVariables()
        {
            _variables.Clear();
            for (var t = GetType(); t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!typeof(NetworkVariableBase).IsAssignableFrom(f.FieldType)) continue;
                    if (f.GetValue(this) is not NetworkVariableBase v)
                    {
                        // This stub logs a null NetworkVariable field and skips it, while Netcode
                        // throws an exception.
                        Debug.LogError($"{t.FullName}.{f.Name} cannot be null. All {nameof(NetworkVariableBase)} instances must be initialized.");
                        continue;
                    }
                    v.Initialize(this, f.Name);
                    _variables.Add(v);
                }
            }
        }
    }
}
