/*
 * On the host only, spawns one networked monster per configured spawn point at start and keeps the
 * live ones in a list. Each monster's death removes its entry, and when the list becomes empty a
 * networked portal is spawned, given its target position and made interactable. With no spawn
 * points configured, the portal appears at once.
 */
using System.Collections.Generic;
using Obriren.Entity;
using Obriren.Entity.Monster;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Serialization;

namespace Obriren.Network
{
    /// <summary>
    /// 몬스터를 소환하는 스포너
    /// </summary>
    public class MonsterSpawner : MonoBehaviour
    {
        [SerializeField] private List<MonsterSpawnPoint> _monsterSpawnPoints = new List<MonsterSpawnPoint>();
        [SerializeField] private Portal _portalPrefab;
        [SerializeField] private Transform _portalSpawnPoint;
        [SerializeField] private Transform _portalTargetPoint;
        
        private List<GameObject> _spawnedMonsters = new List<GameObject>();
        private NetworkManager _networkManager;
        
        private void Start()
        {
            _networkManager = NetworkManager.Singleton;
            SpawnMonster();
        }
        
        /// <summary>
        /// 몬스터 소환
        /// </summary>
        public void SpawnMonster()
        {
            // Only the host spawns and tracks monsters, so only the host ever spawns the portal.
            if (!_networkManager.IsHost) return;

            foreach (var spawnPoint in _monsterSpawnPoints)
            {
                GameObject monsterInstance = Instantiate(spawnPoint.MonsterPrefab, spawnPoint.SpawnTransform.position, Quaternion.identity);
                monsterInstance.GetComponent<NetworkObject>().Spawn();
                // The lambda captures this instance, so each death removes its own entry from the
                // list.
                monsterInstance.GetComponent<IMonster>().OnDeath += () => OnDespawnMonster(monsterInstance);

                _spawnedMonsters.Add(monsterInstance);
            }
            
            // The check after the loop covers an empty spawn list, which opens the portal straight
            // away.
            CheckAllMonsterDespawn();
        }

        private void OnDespawnMonster(GameObject monster)
        {
            _spawnedMonsters.Remove(monster);
            
            CheckAllMonsterDespawn();
        }

        private void CheckAllMonsterDespawn()
        {
            if(_spawnedMonsters.Count == 0)
                ClearMap();
        }

        private void ClearMap()
        {
            // Without a portal spawn point, clearing the monsters spawns nothing.
            if(_portalSpawnPoint != null)
            {
                Portal portal = Instantiate(_portalPrefab, _portalSpawnPoint.position, Quaternion.identity);
                portal.GetComponent<NetworkObject>().Spawn();
                portal.SetTargetPos(_portalTargetPoint.position);
                portal.SetCanInteract(true);
            }
        }
    }
}
