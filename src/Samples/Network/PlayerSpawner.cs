/*
 * Spawns a player object for each connecting client and despawns it when that client leaves,
 * keeping each spawned object in a list so the disconnect handler can find it by owner. In
 * client-server mode only the server spawns, and it does so for every client. In
 * distributed-authority mode each peer spawns only its own player, after a two-second wait. The
 * component also exposes the monster prefab list and a visualizer set for other code to read.
 */
using System.Collections.Generic;
using System.Linq;
using Obriren.Entity;
using Obriren.Utility;
using Unity.Netcode;
using UnityEngine;

namespace Obriren.Samples.Network
{
    [RequireComponent(typeof(NetworkManager))]
    public class PlayerSpawner : BaseAttackRangeVisualizerSetHolder
    {
        [SerializeField]
        private GameObject _playerPrefab;

        [SerializeField]
        private List<GameObject> _monsterPrefabs;

        public List<GameObject> MonsterPrefabs => _monsterPrefabs;

        /// <summary>
        /// Holds every player this peer spawned, so the disconnect handler can look one up by
        /// OwnerClientId.
        /// </summary>
        private readonly List<NetworkObject> _spawnedPlayers = new();

        [SerializeField]
        private AttackRangeVisualizerSet _attackRangeVisualizerSet;
        public override AttackRangeVisualizerSet AttackRangeVisualizerSet => _attackRangeVisualizerSet;

        private NetworkManager _networkManager;

        [SerializeField]
        private Transform _spawnPosition;

        private void Awake()
        {
            _playerPrefab.AssertNotNull("PlayerPrefab is null");
            _networkManager = GetComponent<NetworkManager>().AssertNotNull();
        }

        private void OnDestroy()
        {
            // Only drops the references and does not despawn any network objects.
            _spawnedPlayers.Clear();
        }

        private void Start()
        {
            _networkManager.OnClientConnectedCallback += async clientId =>
            {
                if (!_networkManager.DistributedAuthorityMode)
                {
                    // Non-server peers also receive this callback, but only the server may spawn
                    // in client-server mode.
                    if (!_networkManager.IsServer)
                    {
                        return;
                    }

                    _spawnedPlayers.Add(Spawn(clientId));
                    Debug.LogFormat("Player prefab spawned for Client Id {0}", clientId);
                }
                else
                {
                    // Every peer sees each connection, so only the connecting client acts on its
                    // own id.
                    if (clientId == _networkManager.LocalClientId)
                    {
                        Debug.LogFormat("Client {0} connected and the player prefab spawned in 2 seconds...", clientId);
                        await Awaitable.WaitForSecondsAsync(2.0f);

                        _spawnedPlayers.Add(Spawn(clientId));
                        Debug.LogFormat("Player prefab spawned for Client Id {0}", clientId);
                    }
                }
            };
            // Just for testing purposes when a client disconnects it despawns their player
            _networkManager.OnClientDisconnectCallback += clientId =>
            {
                // This is null when this peer never spawned a player for the client, so nothing is
                // despawned.
                var playerInstance = _spawnedPlayers.FirstOrDefault(p => p.OwnerClientId == clientId);
                if (playerInstance == null)
                {
                    return;
                }

                if (clientId == _networkManager.LocalClientId)
                {
                    // The local client's own entry is removed without calling Despawn.
                    _spawnedPlayers.Remove(playerInstance);
                }
                else
                {
                    // Only the server, or the session owner in a shared-authority session, despawns
                    // a departed remote client's player; other peers leave the list entry in place.
                    if (_networkManager.IsServer || _networkManager.LocalClient.IsSessionOwner)
                    {
                        playerInstance.Despawn();
                        _spawnedPlayers.Remove(playerInstance);
                    }
                }
            };
        }

        public NetworkObject Spawn(ulong clientId)
        {
            // Instantiates whatever prefab the NetworkManager has registered as the override for
            // the player prefab.
            var networkPrefab = _networkManager.GetNetworkPrefabOverride(_playerPrefab);
            var player = Object.Instantiate(networkPrefab);
            // Without a spawn point, the prefab's own position is kept.
            if (_spawnPosition != null)
            {
                player.transform.position = _spawnPosition.position;
            }
            var networkObject = player.GetComponent<NetworkObject>();
            // Passing true means the player is destroyed when its scene unloads.
            networkObject.SpawnAsPlayerObject(clientId, true);
            return networkObject;
        }
    }
}
