/*
 * Spawns and tracks each player's champion for the game scene named "SampleScene", and ends the
 * match when players are stunned. Awake sets up a single instance, hooks session, scene and unload
 * events, and on the server spawns the RPC handler; Start then sends the local client's spawn
 * request through that handler. On the server, SpawnCharacterForPlayer instantiates the champion
 * chosen in the session player's properties, and once as many champions exist as session players,
 * all of them are network-spawned together. Stun and revive callbacks keep a list of stunned
 * client ids that CheckGameOver compares with the session's player count, and unloading the scene
 * clears this shared state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DG.Tweening;
using Obriren.Entity;
using Obriren.Entity.Champions;
using Obriren.Entity.Items;
using Obriren.Network.RPC;
using Obriren.UI;
using Unity.Netcode;
using Unity.Services.Multiplayer;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Obriren.Network
{
    public class CharacterManager : BaseAttackRangeVisualizerSetHolder
    {
        [SerializeField]
        private List<GameObject> _characterPrefabs;
        [SerializeField]
        private AttackRangeVisualizerSet _attackRangeVisualizerSet;
        [SerializeField]
        private List<Transform> _characterSpawnPoints;
        [SerializeField]
        private GameObject _rpcHandler;
        
        /// <summary>
        /// Maps each owning client id to its champion's NetworkObject; an entry is added once per
        /// client, and the objects stay unspawned on the network until CheckAllPlayersSpawned runs.
        /// </summary>
        private Dictionary<ulong, NetworkObject> _idChampionPairs = new();
        private NetworkManager _networkManager;
        /// <summary>
        /// Number of champions instantiated this round, compared with the session's player count.
        /// </summary>
        private int _loadPlayerCount = 0;
        /// <summary>
        /// Set once all champions are network-spawned, so later calls to CheckAllPlayersSpawned do
        /// nothing until the game scene unloads.
        /// </summary>
        private bool _allPlayersSpawned = false;
        private ISession _session;
        /// <summary>
        /// Client ids of stunned champions; OnPlayerStunned adds each id at most once, so Count
        /// equals the number of distinct stunned players.
        /// </summary>
        private List<ulong> _stunnedPlayer = new();
        
        public override AttackRangeVisualizerSet AttackRangeVisualizerSet => _attackRangeVisualizerSet;
        
        private bool _isInGameScene = false;
        private string _previousSceneName = "";
        public static CharacterManager Instance { get; private set;} 
        
        public bool IsPvpMode { get; set; } = false;

        public int StunPlayerCount => _stunnedPlayer.Count;
        
        private void Awake()
        {
            // 싱글톤 설정
            if (Instance == null)
            {
                Instance = this;
            }
            else
            {
                // A second instance removes its own GameObject and returns before subscribing to
                // anything, so events are wired only on the surviving instance.
                Destroy(gameObject);
                return;
            }
            
            // Cached here and used by the server checks in the later methods.
            _networkManager = NetworkManager.Singleton;
            if (SessionConnector.Instance != null)
            {
                SessionConnector.Instance.OnSessionLeft += OnLeftSession;
                SessionConnector.Instance.OnLeftPlayer += OnLeftPlayer; 
                SessionConnector.Instance.OnCustomPropertyChanged += OnLeftPlayer; 
            }
            if (_networkManager != null && _networkManager.SceneManager != null)
            {
                // Netcode raises OnLoadComplete once for each client that finishes loading a
                // scene, so HandleSceneLoaded receives each client's id in turn.
                _networkManager.SceneManager.OnLoadComplete += HandleSceneLoaded;
                SceneManager.sceneUnloaded += OnSceneUnloaded;
            }
                        
            AudioManager.Instance.PlayBGM("event:/BGM/Dungeon");
            
            UiManager.Instance.Init();
            
            // Only the server instantiates and network-spawns the RPC handler prefab; clients
            // receive it through that network spawn.
            if (_networkManager.IsServer)
            {
                var rpcHandlerGo = Instantiate(_rpcHandler);
                rpcHandlerGo.GetComponent<NetworkObject>().Spawn();
            }
        }

        private void Start()
        {
            // Read in Start, so the session must already exist here; SpawnCharacterForPlayer and
            // the game-over checks depend on it.
            _session = SessionConnector.Instance.GetCurrentSession();

            UiManager.Instance.ShowSceneUI<UiInGameScene>().Init();
            UiManager.Instance.ShowPopupUI<UiOpenMouthPopup>();
            
            // Sends the local client's id so that its champion is created on the server.
            RpcHandler.Instance.SpawnPlayerRpc(_networkManager.LocalClientId);

        }

        private void OnDisable()
        {
            if (SessionConnector.Instance != null)
            {
                SessionConnector.Instance.OnSessionLeft -= OnLeftSession;
                SessionConnector.Instance.OnLeftPlayer -= OnLeftPlayer; 
                SessionConnector.Instance.OnCustomPropertyChanged -= OnLeftPlayer;
            }
            if (_networkManager != null && _networkManager.SceneManager != null)
            {
                _networkManager.SceneManager.OnLoadComplete -= HandleSceneLoaded;
            }
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
        }
        
        private void OnSceneUnloaded(Scene scene)
        {
            // The reset only runs for the game scene, so unloading any other scene keeps spawn and
            // stun state intact.
            if (scene.name == "SampleScene")
            {
                Debug.Log("[CharacterManager] Leaving SampleScene - Cleaning up ItemLoader");
        
                // Clean up when leaving the game scene
                var spawner = NetworkItemEntitySpawnerExtended.Instance;
                if (spawner != null)
                {
                    spawner.CleanupItemLoader();
                }
                // 초기화
                _loadPlayerCount = 0;
                // Clearing the counters, champion map and stun list lets the next load of the game
                // scene count players and stuns from zero, and PvP mode must be set again.
                _allPlayersSpawned = false;
                _idChampionPairs.Clear();
                _stunnedPlayer.Clear();
                IsPvpMode = false;
            }
        }

        
        /// <summary>
        /// Runs as async void from the load event, so the event returns at the first await while
        /// the rest continues later.
        /// </summary>
        private async void HandleSceneLoaded(ulong clientId, string sceneName, LoadSceneMode loadSceneMode)
        {
            if (sceneName != "SampleScene")
            {
                Debug.Log("Not the game scene, skipping character spawn.");
                return;
            }
            
            Debug.Log($"clientId : {clientId}");
            
            // ✅ 각 클라이언트의 첫 씬 로드에서만 아이템 로더 초기화 확인
            if (clientId == _networkManager.LocalClientId)
            {
                Debug.Log("[CharacterManager] Local client - Ensuring ItemLoader is ready");
        
                var spawner = NetworkItemEntitySpawnerExtended.Instance;
                // Only the local client's own load event reaches here, so each machine checks its
                // own item loader once per load of the game scene; the loader is recreated only
                // when missing, and awaited only if recreation produced one.
                if (spawner != null && spawner.ItemLoader == null)
                {
                    Debug.Log("[CharacterManager] ItemLoader missing - requesting recreation");
                    spawner.RecreateItemLoader();
                    
                    // 아이템 로더 초기화 대기
                    if (spawner.ItemLoader != null)
                    {
                        await spawner.ItemLoader.AwaitInitialization();
                    }
                }
            }

            // Only the host's own load event passes, so the two items are spawned once per load
            // rather than once per joining client, half a second after any item loader wait above.
            if (clientId == _networkManager.LocalClientId && _networkManager.IsServer)
            {
                await Awaitable.WaitForSecondsAsync(0.5f);
                // 잠시 대기 후 아이템 스폰
                var itemSpawner = NetworkItemEntitySpawnerExtended.Instance;
                if (itemSpawner != null)
                {
                    // 예: 씬 로드 시 2개의 아이템 스폰
                    itemSpawner.SpawnItemById("1", new Vector3(115f, -49.8f, 14f)); // 체력 포션
                    itemSpawner.SpawnItemById("1", new Vector3(115f, -49.8f, 11f)); // 체력 포션
            
                    Debug.Log("[CharacterManager] 스테이지 진입 아이템 2개 스폰 완료");
                }
            }
        }
        
        /// <summary>
        /// Server-only; finds the session player whose "ClientId" property parses to ownerClientId,
        /// reads its "SelectedCharacter" index, and logs and returns when either is missing or the
        /// index falls outside _characterPrefabs. Example: with three prefabs, "2" picks the third
        /// and "3" is rejected.
        /// </summary>
        public void SpawnCharacterForPlayer(ulong ownerClientId)
        {
            if (!_networkManager.IsServer) return;
            
            // Find the player entry based on stored custom property "ClientId"
            IReadOnlyPlayer player = _session.Players.FirstOrDefault(p => 
                p.Properties.TryGetValue("ClientId", out var prop) &&
                ulong.TryParse(prop.Value, out ulong id) && id == ownerClientId);

            if (player == null)
            {
                Debug.LogWarning($"No player found for clientId {ownerClientId}");
                return;
            }

            // Retrieve the selected character index from the player's properties.
            if (!player.Properties.TryGetValue("SelectedCharacter", out var selectedCharProp))
            {
                Debug.LogWarning($"Player {player.Id} has no SelectedCharacter property!");
                return;
            }
            
            if (!int.TryParse(selectedCharProp.Value, out int selectedCharacterIndex)
                || selectedCharacterIndex < 0 || selectedCharacterIndex >= _characterPrefabs.Count)
            {
                Debug.LogWarning($"Invalid character index for Player {player.Id}");
                return;
            }
            // Checked after validation, so a repeated request for the same client neither
            // instantiates a second champion nor makes Dictionary.Add throw.
            if (_idChampionPairs.ContainsKey(ownerClientId))
            {
                return; // 이미 소환된 클라이언트는 중복 생성하지 않음
            }
            
            // Select the character from our list.
            GameObject characterPrefab = _characterPrefabs[selectedCharacterIndex];
            Vector3 spawnPos = GetSpawnPosition(ownerClientId);
            GameObject spawnObject = Instantiate(characterPrefab, spawnPos, Quaternion.identity);
            var baseChampion = spawnObject.GetComponent<BaseChampion>();
            if (baseChampion != null)
            {
                // The lambdas capture ownerClientId, so each champion reports stun and revive
                // under its owner's id.
                baseChampion.OnStunAction += () =>
                {
                    OnPlayerStunned(ownerClientId);
                    Debug.Log("플레이어 스턴");
                };
                baseChampion.OnRevive += () =>
                {
                    OnPlayerRevived(ownerClientId);  
                };
            }
            else
            {
                Debug.LogWarning("Spawned character does not have a BaseChampion component!");
            }
            // The object is only instantiated here; the network spawn with ownership waits for
            // CheckAllPlayersSpawned.
            var networkObject = spawnObject.GetComponent<NetworkObject>();
            _idChampionPairs.Add(ownerClientId, networkObject);
            _loadPlayerCount++;
            CheckAllPlayersSpawned();
        }
        
        /// <summary>
        /// Spreads players over the configured points by client id modulo the point count, e.g.
        /// client 5 with four points uses index 1; with no points every champion starts at the
        /// origin.
        /// </summary>
        private Vector3 GetSpawnPosition(ulong clientId)
        {
            if (_characterSpawnPoints.Count > 0)
            {
                return _characterSpawnPoints[(int)clientId % _characterSpawnPoints.Count].position;
            }

            return Vector3.zero;
        }

        /// <summary>
        /// Spawns every stored champion as the player object of its client id, but only once the
        /// instantiated count reaches the session's player count; with three session players, the
        /// first two calls wait and the third spawns all three.
        /// </summary>
        private void CheckAllPlayersSpawned()
        {
            if(_session == null || _allPlayersSpawned) return;
            if (_loadPlayerCount >= _session.Players.Count)
            {
                _allPlayersSpawned = true;
                foreach (var pair in _idChampionPairs)
                {
                    pair.Value.SpawnAsPlayerObject(pair.Key);
                }
                Debug.Log("All players have spawned.");
            }
        }
        
        // Call this on the host/client when the host wants to revive everyone:
        public void ReviveAllPlayer()
        {
            foreach (var pair in _idChampionPairs)
            {
                var champion = pair.Value.GetComponent<BaseChampion>();
                if (champion != null)
                {
                    // A champion with madness 100 or more is skipped; the others are still revived.
                    if (champion.MadnessPoint.Value >= 100)
                    {
                        continue;
                    }
                    champion.ReviveRpc();
                }
            }
        }
        
        /// <summary>
        /// A repeated stun of an already stunned client is ignored, so the game-over check runs
        /// only for a newly stunned player.
        /// </summary>
        private void OnPlayerStunned(ulong clientId)
        {
            if (!_stunnedPlayer.Contains(clientId))
            {
                _stunnedPlayer.Add(clientId);
                CheckGameOver();
            }
        }
        
        /// <summary>
        /// Removing the id lets a later stun of the same client count again.
        /// </summary>
        private void OnPlayerRevived(ulong clientId)
        {
            if (_stunnedPlayer.Contains(clientId))
            {
                _stunnedPlayer.Remove(clientId);
            }
        }

        // 게임 오버 검사: 모든 플레이어가 Stun 상태이면 게임 오버 처리
        private void CheckGameOver()
        {
            // In co-op the match ends when every session player is stunned; in PvP it ends when
            // all but one are, e.g. with four players the third stun ends it and the one champion
            // id not in the stun list is named winner.
            if(!IsPvpMode)
            {
                if (_networkManager.IsServer && _stunnedPlayer.Count == _session.Players.Count)
                {
                    // 각 클라이언트에게 게임오버 메시지 전달
                    RpcHandler.Instance.SendEndGameMessageRpc("모든 플레이어가 사망했습니다 게임오버!");
                    PrepareForSceneTransition();
                }
            }
            else
            {
                if(_networkManager.IsServer && _stunnedPlayer.Count + 1 == _session.Players.Count)
                {
                    var winnerId = _idChampionPairs.Keys.First(id => !_stunnedPlayer.Contains(id));
                    RpcHandler.Instance.SendEndGameMessageRpc($"플레이어 {SessionConnector.Instance.GetNicknameByClientId(winnerId)} 가 승리했습니다!");
                    PrepareForSceneTransition();
                    
                }
            }
        }
        
        /// <summary>
        /// When the local side leaves the session, it cleans up the item loader and loads the
        /// "Start" scene directly.
        /// </summary>
        private void OnLeftSession()
        {
            PrepareForSceneTransition();
            SceneManager.LoadScene("Start");
        }
        
        // ─── 신규: 다른 플레이어 강제 퇴장 시 세션에서 탈퇴 후 메인 메뉴로 돌아가기 ───
        private void OnLeftPlayer(string playerId)
        {
            // 1) 팝업을 띄워 플레이어에게 알림
            var popup = UiManager.Instance.ShowPopupUI<UiDialoguePopup>();
            popup.Init();
            popup.SetMessage("연결이 끊어진 플레이어가 있습니다.");

            // 2) 팝업 확인 시 처리할 람다
            bool handled = false;
            // The handled flag makes the end-game steps run at most once, even if OnConfirmed
            // fires again.
            popup.OnConfirmed += async () =>
            {
                if (handled) return;
                handled = true;
                
                
                PrepareForSceneTransition();
                
                // 자기 자신이 퇴장하고 게임 종료
                await HandleEndGameAsync();
            };
        }
        
        // ─── 신규: 다른 플레이어 강제 퇴장 시 세션에서 탈퇴 후 메인 메뉴로 돌아가기 ───
        private void OnLeftPlayer(ISession session)
        {
            // If the session still has as many players as at game start, no dialog is shown;
            // otherwise confirming the dialog ends the game for this client.
            if (SessionConnector.Instance.GamestartPlayerCount == session.Players.Count)
            {
                return;
            }
            // 팝업을 띄워 플레이어에게 알림
            var popup = UiManager.Instance.ShowPopupUI<UiDialoguePopup>();
            popup.Init();
            popup.SetMessage("연결이 끊어진 플레이어가 있습니다.");

            // 팝업 확인 시 처리할 람다
            bool handled = false;
            // Unlike the string overload, this one leaves the cleanup to HandleEndGameAsync, which
            // calls PrepareForSceneTransition itself.
            popup.OnConfirmed += async () =>
            {
                if (handled) return;
                handled = true;

                // 자기 자신이 퇴장하고 게임 종료
                await HandleEndGameAsync();
            };
        }
        
        
        // 씬 전환 전 준비 메서드 - 외부에서 호출 가능
        public void PrepareForSceneTransition()
        {
            Debug.Log("[CharacterManager] Preparing for scene transition - Cleaning up ItemLoader");

            var spawner = NetworkItemEntitySpawnerExtended.Instance;
            if (spawner != null)
            {
                // 명시적으로 ItemLoader 정리 요청
                spawner.CleanupItemLoader();
            }
        }
        
        /// <summary>
        /// Cleans up the item loader, waits until the session is left, and only then shuts down the
        /// NetworkManager if it still exists.
        /// </summary>
        private async Task HandleEndGameAsync()
        {
            PrepareForSceneTransition();
            await SessionConnector.Instance.LeaveSessionAsync();
            if (NetworkManager.Singleton != null)
                NetworkManager.Singleton.Shutdown();
        }
    }
}
