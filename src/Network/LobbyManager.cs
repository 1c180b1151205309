/*
 * Wraps the Unity Lobby service as a single persistent component: it creates or joins a lobby,
 * keeps the latest snapshot in _currentLobby, and leaves it again. That one field is the shared
 * state, because IsInLobby, IsHost and every loop and query here read it. Creating a lobby starts
 * both the heartbeat and the polling coroutines. Joining starts only polling, and polling starts a
 * heartbeat if this player later becomes host. CleanupLobby nulls the snapshot and stops both
 * loops. The relay handoff has the host store a join code in lobby data for members to read and
 * connect with. The class is marked obsolete as an error, so any code that references it fails to
 * compile.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Lobbies;
using Unity.Services.Lobbies.Models;
using UnityEngine;

namespace Obriren.Network
{
    /// <summary>
    /// 로비 시스템을 관리하는 매니저 클래스
    /// </summary>
    [System.Obsolete("더 이상 사용되지 않음", true)]
    public class LobbyManager : MonoBehaviour
    {
        /// <summary>
        /// Seconds to wait before each ping, so the first heartbeat goes out one full interval
        /// after the lobby is created.
        /// </summary>
        [Header("Lobby Settings")]
        [SerializeField] private float _heartbeatInterval = 15f; // 하트비트 전송 간격 (초)
        /// <summary>
        /// Seconds between snapshot refreshes; the first refresh comes one interval after create or
        /// join.
        /// </summary>
        [SerializeField] private float _lobbyPollInterval = 1.5f; // 로비 갱신 간격 (초)
        
        // 현재 로비 정보
        private Lobby _currentLobby;
        
        // 코루틴 참조
        private Coroutine _heartbeatCoroutine;
        /// <summary>
        /// Handles are kept so a loop can be stopped before a new one starts, and so CleanupLobby
        /// can end both loops.
        /// </summary>
        private Coroutine _lobbyPollCoroutine;
        
        // 로비 이벤트
        private ILobbyEvents _lobbyEvents;
        /// <summary>
        /// Only filled by SubscribeToLobbyEvents; LeaveLobbyAsync unsubscribes and nulls it when it
        /// is set.
        /// </summary>
        private LobbyEventCallbacks _lobbyEventCallbacks;
        
        // 싱글톤 인스턴스
        public static LobbyManager Instance { get; private set; }
        
        // 로비 상태 이벤트
        public event System.Action<Lobby> OnLobbyCreated;
        public event System.Action<Lobby> OnLobbyJoined;
        /// <summary>
        /// Raised after each successful poll and after each pushed change applied in
        /// OnLobbyChanged.
        /// </summary>
        public event System.Action<Lobby> OnLobbyUpdated;
        public event System.Action OnLobbyLeft;
        /// <summary>
        /// Raised from the catch blocks and from failed heartbeat or poll tasks; for those tasks
        /// the inner exception is unwrapped first.
        /// </summary>
        public event System.Action<System.Exception> OnLobbyError;
        
        // 로비 참여 여부
        public bool IsInLobby => _currentLobby != null;
        
        // 로컬 플레이어가 호스트인지 여부
        public bool IsHost => _currentLobby != null && _currentLobby.HostId == AuthenticationService.Instance.PlayerId;
        
        // 현재 로비 코드
        public string CurrentLobbyCode => _currentLobby?.LobbyCode;
        
        // 현재 로비 플레이어 수
        public int CurrentPlayerCount => _currentLobby?.Players.Count ?? 0;
        
        private void Awake()
        {
            // The first instance becomes the singleton and survives scene loads. Any later copy
            // destroys its own GameObject, so only one component runs the lobby loops.
            if (Instance == null)
            {
                Instance = this;
                DontDestroyOnLoad(gameObject);
            }
            else
            {
                Destroy(gameObject);
            }
        }
        
        private void OnDestroy()
        {
            // Ends the heartbeat and poll loops with the object; _currentLobby itself is not
            // cleared here.
            StopAllCoroutines();
        }
        
        /// <summary>
        /// 로비 생성
        /// </summary>
        /// <param name="lobbyName">로비 이름</param>
        /// <param name="maxPlayers">최대 플레이어 수</param>
        /// <param name="privateMode">비공개 모드 여부</param>
        public async Task CreateLobbyAsync(string lobbyName, int maxPlayers, bool privateMode = false)
        {
            try
            {
                // PlayerId is needed for the host entry, so an unsigned-in caller only gets a log
                // line; no OnLobbyError is raised and the state is unchanged.
                if (!AuthenticationService.Instance.IsSignedIn)
                {
                    Debug.LogError("로그인이 필요합니다.");
                    return;
                }
                
                // 로비 생성 옵션 설정
                CreateLobbyOptions createOptions = new CreateLobbyOptions
                {
                    IsPrivate = privateMode,
                    Player = new Player
                    {
                        Data = new Dictionary<string, PlayerDataObject>
                        {
                            {"PlayerId", new PlayerDataObject(PlayerDataObject.VisibilityOptions.Member, AuthenticationService.Instance.PlayerId)},
                            {"IsReady", new PlayerDataObject(PlayerDataObject.VisibilityOptions.Member, "true")}
                        }
                    },
                    Data = new Dictionary<string, DataObject>
                    {
                        {"GameMode", new DataObject(DataObject.VisibilityOptions.Public, "Default")},
                        {"MapName", new DataObject(DataObject.VisibilityOptions.Public, "DefaultMap")}
                    }
                };
                
                // 로비 생성 API 호출
                _currentLobby = await LobbyService.Instance.CreateLobbyAsync(lobbyName, maxPlayers, createOptions);
                
                // The creator's own entry carries IsReady "true", while joiners send only
                // PlayerId. Both loops start only after _currentLobby is set, because each loop
                // exits at once while IsInLobby is false. The heartbeat also needs IsHost, which
                // is true for the creator.
                Debug.Log($"로비 생성 완료: {_currentLobby.Name}, 코드: {_currentLobby.LobbyCode}");
                
                // 하트비트 시작
                StartHeartbeat();
                
                // 로비 폴링 시작
                StartLobbyPolling();
                
                // 로비 생성 이벤트 발생
                OnLobbyCreated?.Invoke(_currentLobby);
            }
            catch (LobbyServiceException ex)
            {
                // A failed create never assigns _currentLobby, so no loops start and any earlier
                // snapshot stays as it was.
                Debug.LogError($"로비 생성 실패: {ex.Message}");
                OnLobbyError?.Invoke(ex);
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"로비 생성 중 오류: {ex.Message}");
                OnLobbyError?.Invoke(ex);
            }
        }
        
        /// <summary>
        /// 로비 코드로 로비 참여
        /// </summary>
        /// <param name="lobbyCode">로비 코드</param>
        public async Task JoinLobbyByCodeAsync(string lobbyCode)
        {
            try
            {
                if (!AuthenticationService.Instance.IsSignedIn)
                {
                    Debug.LogError("로그인이 필요합니다.");
                    return;
                }
                
                // A null or empty code is rejected locally; any other string, whitespace included,
                // goes to the service.
                if (string.IsNullOrEmpty(lobbyCode))
                {
                    Debug.LogError("로비 코드를 입력해주세요.");
                    return;
                }
                
                // 로비 참여 옵션 설정
                JoinLobbyByCodeOptions joinOptions = new JoinLobbyByCodeOptions
                {
                    Player = GetLocalPlayerData()
                };
                
                // 로비 참여 API 호출
                _currentLobby = await LobbyService.Instance.JoinLobbyByCodeAsync(lobbyCode, joinOptions);
                
                // No heartbeat starts for a joiner. The poll loop starts one only if HostId later
                // matches this player.
                Debug.Log($"로비 참여 완료: {_currentLobby.Name}, 플레이어 수: {_currentLobby.Players.Count}/{_currentLobby.MaxPlayers}");
                
                // 로비 폴링 시작
                StartLobbyPolling();
                
                // 로비 참여 이벤트 발생
                OnLobbyJoined?.Invoke(_currentLobby);
            }
            catch (LobbyServiceException ex)
            {
                Debug.LogError($"로비 참여 실패: {ex.Message}");
                OnLobbyError?.Invoke(ex);
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"로비 참여 중 오류: {ex.Message}");
                OnLobbyError?.Invoke(ex);
            }
        }
        
        /// <summary>
        /// 로비 나가기
        /// </summary>
        public async Task LeaveLobbyAsync()
        {
            try
            {
                // Without a lobby there is nothing to remove, so this only warns and raises
                // neither OnLobbyLeft nor OnLobbyError.
                if (!IsInLobby)
                {
                    Debug.LogWarning("현재 로비에 참여하지 않은 상태입니다.");
                    return;
                }
                
                
                // 로비 나가기 API 호출
                await LobbyService.Instance.RemovePlayerAsync(_currentLobby.Id, AuthenticationService.Instance.PlayerId);
                
                // The service removal comes before local cleanup because it needs
                // _currentLobby.Id, and this log still reads its name.
                Debug.Log($"로비 나가기 완료: {_currentLobby.Name}");
                
                // 이벤트 구독 해제
                if (_lobbyEvents != null)
                {
                    // Unsubscribing before CleanupLobby ensures that no pushed change is applied
                    // to the lobby after it has been left.
                    await _lobbyEvents.UnsubscribeAsync();
                    _lobbyEvents = null;
                }
                
                // 로비 상태 초기화
                CleanupLobby();
                
                // 로비 나가기 이벤트 발생
                OnLobbyLeft?.Invoke();
            }
            catch (LobbyServiceException ex)
            {
                // On failure the local state is still cleared, but OnLobbyLeft is not raised;
                // listeners see only OnLobbyError.
                Debug.LogError($"로비 나가기 실패: {ex.Message}");
                OnLobbyError?.Invoke(ex);
                
                // 오류가 발생해도 로비 상태 초기화
                CleanupLobby();
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"로비 나가기 중 오류: {ex.Message}");
                OnLobbyError?.Invoke(ex);
                
                // 오류가 발생해도 로비 상태 초기화
                CleanupLobby();
            }
        }
        
        /// <summary>
        /// 하트비트 시작 (호스트만 해당)
        /// </summary>
        private void StartHeartbeat()
        {
            // Stopping the old handle first keeps at most one heartbeat loop pinging the lobby.
            if (_heartbeatCoroutine != null)
            {
                StopCoroutine(_heartbeatCoroutine);
            }
            
            _heartbeatCoroutine = StartCoroutine(HeartbeatCoroutine());
        }
        
        /// <summary>
        /// 로비 폴링 시작
        /// </summary>
        private void StartLobbyPolling()
        {
            if (_lobbyPollCoroutine != null)
            {
                StopCoroutine(_lobbyPollCoroutine);
            }
            
            _lobbyPollCoroutine = StartCoroutine(LobbyPollCoroutine());
        }
        
        /// <summary>
        /// 하트비트 전송 코루틴 (호스트만 해당)
        /// </summary>
        private System.Collections.IEnumerator HeartbeatCoroutine()
        {
            // The conditions are checked again after the wait, because during those 15 seconds the
            // lobby may be left or the host may change.
            while (IsInLobby && IsHost)
            {
                yield return new WaitForSeconds(_heartbeatInterval);
                
                if (IsInLobby && IsHost)
                {
                    // 비동기 작업 시작
                    Task heartbeatTask = LobbyService.Instance.SendHeartbeatPingAsync(_currentLobby.Id);
                    
                    // 작업 완료 대기
                    yield return new WaitUntil(() => heartbeatTask.IsCompleted);
                    
                    // 예외 처리
                    if (heartbeatTask.Exception != null)
                    {
                        // A faulted Task holds an AggregateException. The inner exception carries
                        // the service error, and the aggregate is used only when there is none. A
                        // failed ping is reported, but the loop keeps running.
                        System.Exception ex = heartbeatTask.Exception.InnerException ?? heartbeatTask.Exception;
                        Debug.LogError($"하트비트 전송 실패: {ex.Message}");
                        OnLobbyError?.Invoke(ex);
                    }
                }
            }
            // Clearing the handle when the loop ends lets LobbyPollCoroutine see null and start a
            // new heartbeat if this player is host again.
            _heartbeatCoroutine = null;
        }
        
        /// <summary>
        /// 로비 폴링 코루틴
        /// </summary>
        private System.Collections.IEnumerator LobbyPollCoroutine()
        {
            // The loop ends once _currentLobby is null. CleanupLobby also stops it directly, so a
            // pending fetch result is never applied after leaving.
            while (IsInLobby)
            {
                yield return new WaitForSeconds(_lobbyPollInterval);
                
                // 비동기 작업 시작
                if (IsInLobby)
                {
                    // The Id is read at call time. The coroutine then yields each frame until the
                    // task finishes instead of blocking the main thread.
                    Task<Lobby> pollTask = LobbyService.Instance.GetLobbyAsync(_currentLobby.Id);
                    yield return new WaitUntil(() => pollTask.IsCompleted);
                    
                    // A failed poll is reported and the next pass tries again; the lobby state is
                    // kept, since the player is still in the lobby on the service.
                    if (pollTask.Exception != null)
                    {
                        System.Exception ex = pollTask.Exception.InnerException ?? pollTask.Exception;
                        Debug.LogError($"로비 폴링 실패: {ex.Message}");
                        OnLobbyError?.Invoke(ex);
                        continue;
                    }
                    
                    // The whole snapshot is replaced, so Players, HostId and Data, including a
                    // relay join code, reflect the service from here on.
                    _currentLobby = pollTask.Result;
                    // A player who took over host rights starts the heartbeat the lobby needs.
                    if (IsHost && _heartbeatCoroutine == null)
                    {
                        StartHeartbeat();
                    }
                    // Listeners get the fresh snapshot after any heartbeat restart, so IsHost is
                    // already current when they run.
                    OnLobbyUpdated?.Invoke(_currentLobby);
                }
            }
        }
        
        /// <summary>
        /// 플레이어 준비 상태 업데이트
        /// </summary>
        /// <param name="isReady">준비 상태</param>
        public async void UpdatePlayerReadyState(bool isReady)
        {
            // Outside a lobby the call does nothing and raises no error. Because the method is
            // async void, callers cannot await it, and failures arrive only through OnLobbyError.
            if (_currentLobby == null)
            {
                return;
            }
            
            try
            {
                // 플레이어 데이터 업데이트
                UpdatePlayerOptions updateOptions = new UpdatePlayerOptions
                {
                    Data = new Dictionary<string, PlayerDataObject>
                    {
                        {"IsReady", new PlayerDataObject(PlayerDataObject.VisibilityOptions.Member, isReady.ToString())},
                        {"PlayerId", new PlayerDataObject(PlayerDataObject.VisibilityOptions.Member, AuthenticationService.Instance.PlayerId)}
                    }
                };
                
                // bool.ToString writes "True" or "False", whereas creation stored "true";
                // bool.Parse in CheckAllPlayersReady reads both case-insensitively. The result is
                // not assigned locally, so _currentLobby shows the change only after the next
                // poll.
                await LobbyService.Instance.UpdatePlayerAsync(_currentLobby.Id, AuthenticationService.Instance.PlayerId, updateOptions);
                
                Debug.Log($"Player ready state updated: {isReady}");
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"Failed to update player ready state: {ex.Message}");
                OnLobbyError?.Invoke(ex);
            }
        }
        
        /// <summary>
        /// 플레이어 캐릭터 정보 업데이트
        /// </summary>
        /// <param name="characterEnum">선택한 캐릭터 Enum</param>
        public async void UpdatePlayerCharacter(int characterEnum)
        {
            // As with the ready state, nothing happens without a lobby, and errors surface only
            // through OnLobbyError.
            if (_currentLobby == null)
            {
                return;
            }
            
            try
            {
                // 플레이어 데이터 업데이트
                UpdatePlayerOptions updateOptions = new UpdatePlayerOptions
                {
                    Data = new Dictionary<string, PlayerDataObject>
                    {
                        {"SelectedCharacter", new PlayerDataObject(PlayerDataObject.VisibilityOptions.Member, characterEnum.ToString())}
                    }
                };
                
                // The value is stored as its decimal string, for example 3 becomes "3"; readers
                // must parse it back.
                await LobbyService.Instance.UpdatePlayerAsync(_currentLobby.Id, AuthenticationService.Instance.PlayerId, updateOptions);
                
                Debug.Log($"Player character updated: {characterEnum}");
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"Failed to update player character: {ex.Message}");
                OnLobbyError?.Invoke(ex);
            }
        }
        
        /// <summary>
        /// 플레이어 호스트 상태 업데이트
        /// </summary>
        /// <param name="isHost">호스트 상태</param>
        public async void UpdatePlayerHostStatus(bool isHost)
        {
            if (_currentLobby == null)
            {
                return;
            }
            
            try
            {
                // 로컬 플레이어의 호스트 상태 업데이트
                UpdatePlayerOptions updateOptions = new UpdatePlayerOptions
                {
                    Data = new Dictionary<string, PlayerDataObject>
                    {
                        {"IsHost", new PlayerDataObject(PlayerDataObject.VisibilityOptions.Member, isHost.ToString())}
                    }
                };
                
                // This key is only player data. The IsHost property is decided by the lobby's
                // HostId and does not read it.
                await LobbyService.Instance.UpdatePlayerAsync(_currentLobby.Id, AuthenticationService.Instance.PlayerId, updateOptions);
                
                Debug.Log($"Player host status updated: {isHost}");
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"Failed to update player host status: {ex.Message}");
                OnLobbyError?.Invoke(ex);
            }
        }
        
        /// <summary>
        /// 로비 이벤트 구독
        /// </summary>
        private async Task SubscribeToLobbyEvents()
        {
            // A fresh callback set is built on each call. Once the subscription succeeds, polling
            // is stopped and updates arrive through OnLobbyChanged instead.
            _lobbyEventCallbacks = new LobbyEventCallbacks();
            _lobbyEventCallbacks.LobbyChanged += OnLobbyChanged;

            try
            {
                _lobbyEvents = await LobbyService.Instance.SubscribeToLobbyEventsAsync(_currentLobby.Id, _lobbyEventCallbacks);
                StopCoroutine(_lobbyPollCoroutine);
            }
            catch (LobbyServiceException ex)
            {
                Debug.LogWarning($"이벤트 구독 실패: {ex.Message}");
                OnLobbyError?.Invoke(ex);
            }
        }
        
        /// <summary>
        /// 로비 변경 이벤트 핸들러
        /// </summary>
        private void OnLobbyChanged(ILobbyChanges changes)
        {
            // The changes are applied in place to the existing snapshot, so references taken from
            // GetCurrentLobby see them too.
            changes.ApplyToLobby(_currentLobby);
            OnLobbyUpdated?.Invoke(_currentLobby);
        }
        
        /// <summary>
        /// 모든 플레이어가 준비 상태인지 확인
        /// </summary>
        public bool CheckAllPlayersReady()
        {
            // With no lobby, or an empty player list, the answer is false rather than a vacuous
            // true.
            if (_currentLobby?.Players == null || _currentLobby.Players.Count < 1)
            {
                return false;
            }
            
            foreach (var player in _currentLobby.Players)
            {
                // A missing key counts as not ready. For example, a joiner that never called
                // UpdatePlayerReadyState fails here even if every other player has "True".
                if (!player.Data.ContainsKey("IsReady") || !bool.Parse(player.Data["IsReady"].Value))
                {
                    return false;
                }
            }
            
            return true;
        }
        
        /// <summary>
        /// 로비에서 릴레이 연결로 전환
        /// </summary>
        public async Task TransitionToRelayAsync()
        {
            // IsHost is false when not in a lobby, so this also rejects callers with no lobby.
            if (!IsHost)
            {
                Debug.LogWarning("호스트만 릴레이로 전환할 수 있습니다.");
                return;
            }
            
            try
            {
                // 릴레이 호스트 생성
                string joinCode = await RelayManager.Instance.StartHostWithRelayAsync(_currentLobby.Players.Count);
                
                // The relay is sized by the current player count, for example 4 for four players.
                // An empty join code is treated as failure and reported without touching lobby
                // data.
                if (string.IsNullOrEmpty(joinCode))
                {
                    OnLobbyError?.Invoke(new System.Exception("릴레이 호스트 생성 실패"));
                    return;
                }
                
                // 로비 정보 업데이트 (릴레이 조인 코드 추가)
                await UpdateLobbyRelayCode(joinCode);
                
                Debug.Log($"릴레이 전환 완료. 조인 코드: {joinCode}");
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"릴레이 전환 실패: {ex.Message}");
                OnLobbyError?.Invoke(ex);
            }
        }
        
        /// <summary>
        /// 로비 릴레이 코드 업데이트
        /// </summary>
        private async Task UpdateLobbyRelayCode(string relayJoinCode)
        {
            try
            {
                UpdateLobbyOptions updateOptions = new UpdateLobbyOptions
                {
                    Data = new Dictionary<string, DataObject>
                    {
                        {"RelayJoinCode", new DataObject(DataObject.VisibilityOptions.Member, relayJoinCode)}
                    }
                };
                
                // Member visibility exposes the code only to lobby members. They receive it
                // through polling into _currentLobby.Data, which JoinRelayFromLobby reads.
                await LobbyService.Instance.UpdateLobbyAsync(_currentLobby.Id, updateOptions);
                Debug.Log($"로비에 릴레이 조인 코드 업데이트: {relayJoinCode}");
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"로비 릴레이 코드 업데이트 실패: {ex.Message}");
                // The rethrow sends the error on to TransitionToRelayAsync's catch, which raises
                // OnLobbyError and skips its success log.
                throw;
            }
        }
        
        /// <summary>
        /// 로비에서 릴레이 조인 코드를 가져와 연결
        /// </summary>
        public async Task JoinRelayFromLobby()
        {
            // The code only arrives with a poll after the host's update, so calling this earlier
            // just logs and raises no OnLobbyError.
            if (_currentLobby?.Data == null || !_currentLobby.Data.ContainsKey("RelayJoinCode"))
            {
                Debug.LogError("로비에 릴레이 조인 코드가 없습니다.");
                return;
            }
            
            string relayJoinCode = _currentLobby.Data["RelayJoinCode"].Value;
            // There is no try here, so an exception from the relay call propagates to whoever
            // awaits this method.
            bool success = await RelayManager.Instance.StartClientWithRelayAsync(relayJoinCode);
            
            if (success)
            {
                Debug.Log("릴레이 클라이언트 연결 성공");
            }
            else
            {
                Debug.LogError("릴레이 클라이언트 연결 실패");
            }
        }
        
        /// <summary>
        /// 로컬 플레이어 데이터 생성
        /// </summary>
        private Player GetLocalPlayerData()
        {
            // The entry a joiner sends carries only PlayerId, with no IsReady key.
            return new Player
            {
                Data = new Dictionary<string, PlayerDataObject>
                {
                    {"PlayerId", new PlayerDataObject(PlayerDataObject.VisibilityOptions.Member, AuthenticationService.Instance.PlayerId)}
                }
            };
        }
        
        // 관련 데이터 초기화
        private void CleanupLobby()
        {
            // Nulling first makes IsInLobby false. The handles are then stopped and cleared so
            // that later starts begin fresh loops.
            _currentLobby = null;
            
            if (_heartbeatCoroutine != null)
            {
                StopCoroutine(_heartbeatCoroutine);
                _heartbeatCoroutine = null;
            }
            
            if (_lobbyPollCoroutine != null)
            {
                StopCoroutine(_lobbyPollCoroutine);
                _lobbyPollCoroutine = null;
            }
        }
        
        /// <summary>
        /// 현재 로비 정보 조회
        /// </summary>
        public Lobby GetCurrentLobby()
        {
            // This returns the live object, which polls replace and pushed changes mutate.
            return _currentLobby;
        }
        
        /// <summary>
        /// 현재 로비의 모든 플레이어 조회
        /// </summary>
        public List<Player> GetPlayers()
        {
            // Inside a lobby this is the snapshot's own list; otherwise it is a new empty list, so
            // changes to that list affect nothing here.
            return _currentLobby?.Players ?? new List<Player>();
        }
        
        /// <summary>
        /// 현재 로비의 모든 데이터 조회
        /// </summary>
        public Dictionary<string, DataObject> GetLobbyData()
        {
            return _currentLobby?.Data ?? new Dictionary<string, DataObject>();
        }
        
        /// <summary>
        /// 특정 플레이어 정보 조회
        /// </summary>
        /// <param name="playerId">플레이어 ID</param>
        public Player GetPlayer(string playerId)
        {
            // Matches the service's player Id rather than the PlayerId data key, and returns null
            // when there is no lobby or no match.
            return _currentLobby?.Players.Find(p => p.Id == playerId);
        }
        
        // 현재 로비 나가기
        private async void OnApplicationQuit()
        {
            // Runs the normal leave path on quit through the singleton, including removal from the
            // service and cleanup.
            await Instance.LeaveLobbyAsync();
        }
    }
}
