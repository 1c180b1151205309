/*
 * Runs one stage room. When a client's own champion enters the trigger, that client gets this
 * room's tilemap, camera, minimap and battle music. On the host, entering champions are counted
 * until enough are present to spawn the room's monsters and enable control. Spawned monsters are
 * tracked until their deaths empty the list, while an entry stage clears at its first check;
 * either way the room clears once. Clearing revives players, spawns an item box and restores
 * dungeon music. It then opens a portal, or, on a boss stage, ends the game or switches to PvP
 * depending on player count.
 */
using System.Collections;
using System.Collections.Generic;
using Obriren.Entity.Champions;
using Obriren.Network.RPC;
using Obriren.UI;
using Unity.Cinemachine;
using Unity.Netcode;
using Unity.Services.Multiplayer;
using UnityEngine;
using UnityEngine.Tilemaps;
namespace Obriren.Network
{
    /// <summary>
    /// Pairs a spawn location with a prefab. SpawnMonster fetches the prefab's NetworkObject and
    /// IMonster components without checking for them.
    /// </summary>
    [System.Serializable]
    public class MonsterSpawnPoint
    {
        public Transform SpawnTransform;
        public GameObject MonsterPrefab;
    }
    public class StageManager : MonoBehaviour
    {
        [SerializeField] GameObject _background;
        [SerializeField] Portal _portalPrefab;
        [SerializeField] Transform _portalSpawnPoint;
        [SerializeField] Transform _portalTargetPoint;
        [SerializeField] Tilemap _groundTilemap;
        [SerializeField] CinemachineCamera _cinemachineCamera;
        [SerializeField] CinemachineCamera _minimapCinemachineCamera;
        [SerializeField] bool _isBossStage;
        [SerializeField] bool _isEnterStage;
        [SerializeField] GameObject _itemBox;
        [SerializeField] string _battleBGM;
        [SerializeField] string _dungeonBGM;

        // 인스펙터에서 여러 몬스터 스폰 지점을 설정할 수 있는 리스트로 변경
        [SerializeField] private List<MonsterSpawnPoint> _monsterSpawnPoints = new List<MonsterSpawnPoint>();

        // 스폰된 모든 몬스터를 추적하기 위한 리스트
        private List<GameObject> _spawnedMonsters = new List<GameObject>();
        /// <summary>
        /// Champions that have entered this room, kept on the host to decide when everyone is
        /// present.
        /// </summary>
        private List<BaseChampion> _baseChampions = new List<BaseChampion>();
        private NetworkManager _networkManager;
        /// <summary>
        /// Makes the local camera and music switch run once per client; this is separate from the
        /// host-side champion list.
        /// </summary>
        private bool _onlyOnce = false;
        private bool _isSpawned = false;
        private bool _isCleared = false;
        private void Start()
        {
            // NetworkManager의 싱글톤 인스턴스를 가져옴
            _networkManager = NetworkManager.Singleton;
        }

        /// <summary>
        /// Host-only, and runs at most once. Every spawn point is instantiated and network-spawned
        /// with destroyWithScene false, so Netcode does not destroy the monsters along with the
        /// scene.
        /// </summary>
        public void SpawnMonster()
        {
            //한 번만 스폰하도록 제한
            if (_isSpawned)
                return;

            if (!_networkManager.IsHost)
                return;

            // 설정된 모든 몬스터 스폰 지점에 몬스터를 스폰
            foreach (var spawnPoint in _monsterSpawnPoints)
            {
                GameObject monsterInstance = Instantiate(spawnPoint.MonsterPrefab, spawnPoint.SpawnTransform.position, Quaternion.identity);
                NetworkObject monsterNetworkObject = monsterInstance.GetComponent<NetworkObject>();

                // NetworkObject 컴포넌트가 있는지 확인하여 스폰
                // 기본적으로 호스트가 스폰하며, 클라이언트와 동기화됨.
                // GameObject.Spawn() (또는 NetworkObject.Spawn())은 항상 서버(또는 호스트)에서만 호출해야 합니다.
                // 클라이언트에서 Spawn()을 호출하면 오류가 발생하며, 필요 시 서버에게 스폰을 요청해야 합니다.
                monsterNetworkObject.Spawn(destroyWithScene: false);
                // The lambda captures this monster's own instance, so each death removes the
                // matching entry.
                monsterInstance.GetComponent<Entity.Monster.IMonster>().OnDeath += () => OnDespawnMonster(monsterInstance);

                _spawnedMonsters.Add(monsterInstance); // 스폰된 몬스터를 리스트에 추가
            }
            _isSpawned = true;
            // Checked right after spawning, so a room with no spawn points, or an entry stage,
            // clears immediately.
            CheckAllMonsterDespawn();
        }
        // 디스폰된 몬스터를 리스트에서 제거하는 메서드
        void OnDespawnMonster(GameObject monster)
        {
            // A stage that has already cleared stays cleared, because _isCleared blocks a second
            // ClearMap.
            _spawnedMonsters.Remove(monster);
            CheckAllMonsterDespawn();

        }
        void CheckAllMonsterDespawn()
        {
            // An entry stage clears at its first check, whatever monsters remain; a stage clears
            // only once.
            if (!_isCleared && (_spawnedMonsters.Count == 0 || _isEnterStage))
            {
                _isCleared = true;
                ClearMap();
            }
        }

        /// <summary>
        /// Runs on the host only, since it is reached solely from host-side spawning and monster
        /// deaths.
        /// </summary>
        void ClearMap()
        {
            Debug.Log("스테이지 클리어");
            RpcHandler.Instance.ReviveAllPlayerRpc();
            
            // 아이템 상자 스폰
            if (_itemBox != null && _portalSpawnPoint != null)
            {
                // The item box sits three units to the left of the portal point.
                GameObject itemBoxInstance = Instantiate(_itemBox, _portalSpawnPoint.position - Vector3.right * 3, Quaternion.identity);
                NetworkObject itemBoxNetworkObject = itemBoxInstance.GetComponent<NetworkObject>();
                itemBoxNetworkObject.Spawn(destroyWithScene: false);
            }
            // Music changes for everyone only when the host is playing this room's battle track
            // and a dungeon track is set.
            if(RpcHandler.Instance != null && AudioManager.Instance.CurrentBgmPath == _battleBGM && !string.IsNullOrEmpty(_dungeonBGM))
            {
                RpcHandler.Instance.PlayBGMRpc(_dungeonBGM);
            }

            if (_isBossStage)
            {
                if (SessionConnector.Instance != null)
                {
                    // A single player finishes the game; with two or more players the boss room
                    // becomes a PvP area instead.
                    int playerCount = SessionConnector.Instance.GetCurrentSession().Players.Count;
                    if (playerCount == 1)
                    {
                        RpcHandler.Instance.SendEndGameMessageRpc("보스를 처치했습니다! 게임 클리어!");
                        CharacterManager.Instance?.PrepareForSceneTransition();
                    }
                    else
                    {
                        CharacterManager.Instance.IsPvpMode = true;
                    }
                }
            }
            else
            {
                // 포탈 스폰
                if (_portalSpawnPoint != null)
                {
                    Portal portal = Instantiate(_portalPrefab, _portalSpawnPoint.position, Quaternion.identity);
                    portal.GetComponent<NetworkObject>().Spawn(destroyWithScene: false);
                    portal.SetTargetPos(_portalTargetPoint.position);
                    portal.SetCanInteract(true);
                }
            }
        }

        /// <summary>
        /// The owner branch runs on the client that controls the champion, and the host branch runs
        /// on the host for every champion, so the host's own champion goes through both.
        /// </summary>
        private void OnTriggerEnter(Collider other)
        {
            if (other.TryGetComponent<BaseChampion>(out var champion))
            {
                if (champion.IsOwner)
                {
                    if (_onlyOnce)
                        return;

                    _onlyOnce = true;

                    // tilemap 전달
                    champion.GroundTilemap = _groundTilemap;

                    // 씬 카메라 전환 (로컬 플레이어인 경우에만)
                    if (CameraManager.Instance != null)
                    {
                        CameraManager.Instance.SwitchCamera(_cinemachineCamera, champion.transform);
                    }

                    if (_minimapCinemachineCamera != null)
                    {
                        _minimapCinemachineCamera.Follow = champion.transform;
                    }

                    if (_background != null)
                    {
                        // 배경 카메라보다 앞에있도록 배치
                        _background.transform.position += Vector3.right * 30;
                    }

                    // 배틀 BGM 재생
                    if (AudioManager.Instance != null && !string.IsNullOrEmpty(_battleBGM))
                    {
                        AudioManager.Instance.PlayBGM(_battleBGM);
                    }

                    if (_isEnterStage)
                    {
                        StartCoroutine(WaitOpenMouth());
                    }
                }

                if (_networkManager.IsHost) // 호스트(서버)에서만 이 로직이 실행
                {

                    if (!_baseChampions.Contains(champion))
                    {
                        _baseChampions.Add(champion);

                        // Players needed equals session players minus stunned players. For
                        // example, 3 players with 1 stunned spawn the monsters once 2 champions
                        // have entered. Later arrivals pass this check again: SpawnMonster ignores
                        // the repeat, but control is re-enabled for every listed champion.
                        if (_baseChampions.Count >= SessionConnector.Instance.GetCurrentSession().Players.Count - CharacterManager.Instance.StunPlayerCount)
                        {
                            SpawnMonster();

                            foreach (var c in _baseChampions)
                            {
                                c.SetCanControlRpc(true);
                            }
                        }

                    }
                }
            }
        }

        IEnumerator WaitOpenMouth()
        {
            // Polls once per frame until no popup is open, so the dungeon-entry popup is never
            // shown over another popup.
            while (UiManager.Instance.PeekPopupUI<UiPopup>() != null)
            {
                yield return null; // 다른 팝업들이 닫힐 때까지 대기
            }

            UiManager.Instance.ShowPopupUI<UiEnterDungeonPopup>();
        }
    }
}
