// Stand-in for Netcode's NetworkObject and NetworkSpawnManager: spawn (ids, owner, player object),
// OnNetworkSpawn/Despawn on the object's NetworkBehaviours, despawn and destroy, in-scene objects.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;

namespace Unity.Netcode
{
    [DisallowMultipleComponent]
    public sealed class NetworkObject : MonoBehaviour
    {
        [NonSerialized] private NetworkManager _manager;

        static NetworkObject()
        {
            Engine.SceneBuilt += (_, handle) => NetworkSpawnManager.MarkSceneObjects(handle);
        }

        [field: NonSerialized] public ulong NetworkObjectId { get; internal set; }
        [field: NonSerialized] public ulong OwnerClientId { get; internal set; }
        [field: NonSerialized] public bool IsSpawned { get; internal set; }
        [field: NonSerialized] public bool IsPlayerObject { get; internal set; }
        /// <summary>True for objects placed in a scene, false for ones spawned at run time, null until known.</summary>
        [field: NonSerialized] public bool? IsSceneObject { get; internal set; }
        [field: NonSerialized] public bool DestroyWithScene { get; set; }
        public bool DontDestroyWithOwner { get; set; }

        public NetworkManager NetworkManager => _manager != null ? _manager : NetworkManager.Singleton;
        public bool IsOwner => NetworkManager != null && OwnerClientId == NetworkManager.LocalClientId;
        public bool IsOwnedByServer => OwnerClientId == NetworkManager.ServerClientId;
        public bool IsLocalPlayer => NetworkManager != null && IsPlayerObject && OwnerClientId == NetworkManager.LocalClientId;
        public bool HasAuthority => NetworkManager != null && (NetworkManager.DistributedAuthorityMode ? IsOwner : NetworkManager.IsServer);

        public void Spawn(bool destroyWithScene = false)
        {
            var nm = NetworkManager;
            SpawnInternal(destroyWithScene, nm != null && nm.DistributedAuthorityMode ? nm.LocalClientId : NetworkManager.ServerClientId, false);
        }

        public void SpawnWithOwnership(ulong clientId, bool destroyWithScene = false) => SpawnInternal(destroyWithScene, clientId, false);
        public void SpawnAsPlayerObject(ulong clientId, bool destroyWithScene = false) => SpawnInternal(destroyWithScene, clientId, true);

        private void SpawnInternal(bool destroyWithScene, ulong ownerClientId, bool playerObject)
        {
            var nm = NetworkManager;
            if (nm == null || !nm.IsListening) throw new NotListeningException($"{nameof(NetworkManager)} is not listening, start a server or host before spawning objects");
            if (!nm.IsServer && !nm.DistributedAuthorityMode) throw new NotServerException($"Only server can spawn {nameof(NetworkObject)}s");
            if (gameObject._isPrefabAsset) throw new SpawnStateException($"[{name}] is a prefab asset: instantiate it before spawning.");
            if (IsSpawned) throw new SpawnStateException($"[{name}] Object-{NetworkObjectId} is already spawned!");
            nm.SpawnManager.SpawnObject(this, destroyWithScene, ownerClientId, playerObject);
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned)
            {
                Debug.LogError("Object is not spawned!");
                return;
            }
            var nm = NetworkManager;
            if (!nm.IsServer && !HasAuthority) throw new NotServerException($"Only server can despawn {nameof(NetworkObject)}s");
            nm.SpawnManager.DespawnObject(this, destroy);
        }

        public void ChangeOwnership(ulong newOwnerClientId)
        {
            var nm = NetworkManager;
            if (!IsSpawned) throw new SpawnStateException("Object is not spawned");
            if (!nm.IsServer && !HasAuthority) throw new NotServerException("Only the server can change ownership");
            ulong previous = OwnerClientId;
            if (previous == newOwnerClientId) return;
            OwnerClientId = newOwnerClientId;
            // Only this process changes here: the owner id is set and the callbacks run on the
            // local behaviours, while Netcode's ChangeOwnership also sends the ownership change to
            // the connected clients.
            foreach (var b in Behaviours())
            {
                b.UpdateNetworkProperties();
                if (previous == nm.LocalClientId) Guard(b.OnLostOwnership);
                if (newOwnerClientId == nm.LocalClientId) Guard(b.OnGainedOwnership);
            }
        }

        public void RemoveOwnership() => ChangeOwnership(NetworkManager.ServerClientId);

        /// <summary>The NetworkBehaviours that belong to this object (on it and its children, up to a nested NetworkObject).</summary>
        internal List<NetworkBehaviour> Behaviours() =>
            GetComponentsInChildren<NetworkBehaviour>(true).Where(b => b.NetworkObject == this).ToList();

        internal void InvokeSpawn(NetworkManager nm)
        {
            _manager = nm;
            var behaviours = Behaviours();
            foreach (var b in behaviours) b.InternalOnNetworkSpawn();
            foreach (var b in behaviours)
            {
                if (b.gameObject.activeInHierarchy) Guard(b.OnNetworkSpawn);
                else Debug.LogWarning($"{b.GetType().Name} on {b.name} is disabled: OnNetworkSpawn is not called.");
            }
        }

        internal void InvokeDespawn()
        {
            foreach (var b in Behaviours()) b.InternalOnNetworkDespawn();
        }

        internal static void Guard(Action action)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        private void OnDestroy()
        {
            if (IsSpawned && _manager != null && _manager.IsListening) _manager.SpawnManager.DespawnObject(this, false);
        }
    }

    public class NetworkSpawnManager
    {
        private readonly NetworkManager _manager;
        private ulong _lastId;

        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new();
        public readonly HashSet<NetworkObject> SpawnedObjectsList = new();

        internal NetworkSpawnManager(NetworkManager manager) { _manager = manager; }

        public NetworkObject GetPlayerNetworkObject(ulong clientId) =>
            SpawnedObjectsList.FirstOrDefault(o => o.IsPlayerObject && o.OwnerClientId == clientId);

        public NetworkObject GetLocalPlayerObject() => GetPlayerNetworkObject(_manager.LocalClientId);

        internal void SpawnObject(NetworkObject obj, bool destroyWithScene, ulong ownerClientId, bool playerObject)
        {
            obj.NetworkObjectId = ++_lastId;
            obj.OwnerClientId = ownerClientId;
            obj.IsSceneObject ??= false;
            obj.DestroyWithScene = destroyWithScene || obj.IsSceneObject == true;
            obj.IsSpawned = true;
            SpawnedObjects[obj.NetworkObjectId] = obj;
            SpawnedObjectsList.Add(obj);
            if (playerObject)
            {
                obj.IsPlayerObject = true;
                if (_manager.IsServer && _manager.ConnectedClients.TryGetValue(ownerClientId, out var client))
                {
                    if (client.PlayerObject != null && client.PlayerObject != obj) client.PlayerObject.IsPlayerObject = false;
                    client.PlayerObject = obj;
                }
                if (ownerClientId == _manager.LocalClientId) _manager.LocalClient.PlayerObject = obj;
            }
            obj.InvokeSpawn(_manager);
            // NetworkObjects nested in the spawned hierarchy are spawned with it.
            foreach (var nested in obj.GetComponentsInChildren<NetworkObject>(true))
            {
                if (nested != obj && !nested.IsSpawned) SpawnObject(nested, destroyWithScene, ownerClientId, false);
            }
        }

        internal void DespawnObject(NetworkObject obj, bool destroy)
        {
            if (!obj.IsSpawned) return;
            foreach (var nested in obj.GetComponentsInChildren<NetworkObject>(true).Reverse())
            {
                if (nested != obj && nested.IsSpawned) DespawnObject(nested, false);
            }
            obj.InvokeDespawn();
            obj.IsSpawned = false;
            SpawnedObjects.Remove(obj.NetworkObjectId);
            SpawnedObjectsList.Remove(obj);
            if (obj.IsPlayerObject)
            {
                foreach (var client in _manager.IsServer ? _manager.ConnectedClients.Values : new[] { _manager.LocalClient })
                {
                    if (client.PlayerObject == obj) client.PlayerObject = null;
                }
                if (_manager.LocalClient.PlayerObject == obj) _manager.LocalClient.PlayerObject = null;
            }
            if (destroy && obj && obj.gameObject) UnityEngine.Object.Destroy(obj.gameObject);
        }

        /// <summary>The server's sweep at start and after a network scene load: spawns the in-scene objects not spawned yet.</summary>
        internal void SpawnSceneObjects()
        {
            if (!_manager.IsServer) return;
            foreach (var obj in Engine.FindObjects<NetworkObject>(true).ToList())
            {
                if (obj.IsSceneObject == true && !obj.IsSpawned && obj.NetworkManager == _manager && obj.gameObject.activeInHierarchy
                    && obj.GetComponentsInParent<NetworkObject>(true).All(p => p == obj || p.IsSceneObject != true))
                {
                    SpawnObject(obj, true, NetworkManager.ServerClientId, false);
                }
            }
        }

        /// <summary>Shutdown: despawns everything; what was spawned at run time is destroyed, in-scene objects stay.</summary>
        internal void DespawnAll()
        {
            foreach (var obj in SpawnedObjectsList.OrderByDescending(o => o.NetworkObjectId).ToList())
            {
                if (obj.IsSpawned) DespawnObject(obj, obj.IsSceneObject != true);
            }
        }

        /// <summary>A network scene change: spawned objects that go with the scene are despawned, the others kept (DontDestroyOnLoad).</summary>
        internal void PrepareSceneChange()
        {
            foreach (var obj in SpawnedObjectsList.ToList())
            {
                if (!obj.IsSpawned) continue;
                if (obj.DestroyWithScene) DespawnObject(obj, false);
                else if (obj.transform.parent == null) UnityEngine.Object.DontDestroyOnLoad(obj.gameObject);
            }
        }

        /// <summary>NetworkObjects built with a scene are in-scene placed objects.</summary>
        internal static void MarkSceneObjects(int sceneHandle)
        {
            foreach (var obj in Engine.FindObjects<NetworkObject>(true))
            {
                if (obj.IsSceneObject == null && !obj.IsSpawned && obj.gameObject.scene.handle == sceneHandle) obj.IsSceneObject = true;
            }
        }
    }
}
