/*
 * Keeps one persistent connection to a Unity Multiplayer Services session and exposes it to the
 * rest of the game. Create, join and leave share the _connecting flag, so a call made while
 * another is running returns at once. A successful create or join stores the session and hooks its
 * change, host-change and player-left events plus the Netcode transport-failure event. It then
 * starts a coroutine that watches round-trip time. When Netcode reports the local client
 * connected, that client id is saved as a player property so GetNicknameByClientId can map Netcode
 * ids back to session players. Failures go through HandleError, which raises OnSessionError with
 * an ExceptionType category.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Multiplayer;
using Obriren.UI;

namespace Obriren.Network
{
    public class SessionConnector : MonoBehaviour
    {
        // 싱글톤 인스턴스
        public static SessionConnector Instance { get; private set; }

        // 현재 활성화된 세션
        private ISession _currentSession;

        // 연결 상태 추적
        private bool _connecting = false;

        // 세션 업데이트 쿨다운 추적
        [SerializeField] private float _propertyUpdateCooldown = 0.5f;
        /// <summary>
        /// Minimum seconds between successful session queries. A query sooner than this gets null
        /// instead of a list.
        /// </summary>
        private float _sessionQueryCooldown = 2f;
        /// <summary>
        /// These timestamps start at -1 so that, with the default 0.5-second cooldown, a first
        /// property update passes from time zero. The 2-second query check still rejects calls made
        /// in the first second of play. Each timestamp is stamped only after a successful save or
        /// query, so failed attempts never start a cooldown.
        /// </summary>
        private float _lastPlayerUpdateTime = -1f;
        private float _lastSessionUpdateTime = -1f;
        private float _lastSessionQueryTime = -1f;

        // Ping 관련
        private Coroutine _pingMonitor;
        /// <summary>
        /// Seconds between RTT samples taken by PingMonitorRoutine.
        /// </summary>
        [SerializeField] private float _pingCheckInterval = 1f;
        /// <summary>
        /// An RTT to the server above this value, as returned by UnityTransport.GetCurrentRtt in
        /// milliseconds, counts as high latency.
        /// </summary>
        [SerializeField] private float _highPingThreshold = 300f;
        /// <summary>
        /// Holds the open warning popup. While it is non-null, later slow samples do not open
        /// another popup.
        /// </summary>
        private UI.UiDialoguePopup _highPingWarningPopup;

        // 이벤트 콜백
        public event Action OnSessionCreated;
        public event Action OnSessionJoined;
        public event Action OnSessionLeft;
        public event Action<ISession> OnCustomPropertyChanged;
        /// <summary>
        /// Raised with a mapped category. Sources are HandleError, rejected join input, and Netcode
        /// transport failure.
        /// </summary>
        public event Action<Exception, ExceptionType> OnSessionError;
        public event Action OnHighLatency;
        /// <summary>
        /// Carries the player id passed straight from the session's PlayerHasLeft event.
        /// </summary>
        public event Action<string> OnLeftPlayer;

        private int _gamestartPlayerCount = 2;
        public int GamestartPlayerCount { get { return _gamestartPlayerCount; } set { _gamestartPlayerCount = value; } }

        /// <summary>
        /// False whenever no session is active, so callers need no separate null check.
        /// </summary>
        public bool IsHost => _currentSession != null && _currentSession.IsHost;

        /// <summary>
        /// Singleton guard. The first instance keeps itself across scene loads, and any later copy
        /// destroys its own GameObject, so reloading a scene does not create duplicates.
        /// </summary>
        private void Awake()
        {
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

        private void Start()
        {
            // Relies on NetworkManager.Singleton already existing by Start; if it were null here,
            // this line would throw.
            NetworkManager.Singleton.OnClientConnectedCallback += OnNetcodeConnected;
        }

        private void OnNetcodeConnected(ulong clientId)
        {
            // Netcode raises this on the server for every connecting client. Only the local
            // client's own connection starts the property write.
            if (clientId == NetworkManager.Singleton.LocalClientId)
            {
                StartCoroutine(UpdateClientIdProperty());
            }
        }

        /// <summary>
        /// The Netcode connection can complete before the create or join callback assigns
        /// _currentSession, so this polls every 0.1 s until the session exists. It then retries the
        /// write until it succeeds, because UpdatePlayerCustomPropertyAsync returns false during
        /// its cooldown or after an error rather than throwing.
        /// </summary>
        private IEnumerator UpdateClientIdProperty()
        {
            while (_currentSession == null)
            {
                yield return new WaitForSeconds(0.1f);
            }

            bool success = false;
            while (!success)
            {
                var task = UpdatePlayerCustomPropertyAsync("ClientId", NetworkManager.Singleton.LocalClientId.ToString());
                // Waiting on IsCompleted keeps the coroutine from blocking the main thread, so
                // Result is read only after the task has finished.
                yield return new WaitUntil(() => task.IsCompleted);
                success = task.Result;
                if (!success)
                {
                    yield return new WaitForSeconds(0.1f);
                }
            }
            Debug.Log("ClientId : " + NetworkManager.Singleton.LocalClientId.ToString());
        }

        /// <summary>
        /// Waits until Netcode is listening over UnityTransport, then samples RTT to the server
        /// every _pingCheckInterval seconds. The loop has no exit of its own; it ends only when
        /// StopPingMonitor stops the coroutine.
        /// </summary>
        private IEnumerator PingMonitorRoutine()
        {
            yield return new WaitUntil(() => 
                NetworkManager.Singleton != null && 
                NetworkManager.Singleton.IsListening && 
                NetworkManager.Singleton.NetworkConfig.NetworkTransport is UnityTransport);

            // The wait above already required the transport to be UnityTransport, so this cast
            // cannot fail.
            var utp = (UnityTransport)NetworkManager.Singleton.NetworkConfig.NetworkTransport;

            while (true)
            {
                yield return new WaitForSeconds(_pingCheckInterval);

                // 클라이언트만 체크
                if (NetworkManager.Singleton.IsClient)
                {
                    float rtt = utp.GetCurrentRtt(NetworkManager.ServerClientId);

                    if (rtt > _highPingThreshold)
                    {
                        // Fires on every slow sample, for example once a second at the default
                        // interval, even while the popup is already showing.
                        OnHighLatency?.Invoke();

                        // 이미 팝업 떠 있으면 또 띄우지 않도록 체크
                        if (_highPingWarningPopup == null)
                        {
                            _highPingWarningPopup = UI.UiManager.Instance.ShowPopupUI<UI.UiDialoguePopup>();
                            _highPingWarningPopup.Init();
                            _highPingWarningPopup.SetMessage("네트워크 연결이 불안정합니다.");

                            // Confirming closes the popup and clears the field, so a later slow
                            // sample can open a new one.
                            _highPingWarningPopup.OnConfirmed += () =>
                            {
                                UI.UiManager.Instance.ClosePopupUI(_highPingWarningPopup);
                                _highPingWarningPopup = null;
                            };
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 호스트 세션 생성 (Relay 포함)
        /// </summary>
        public async Task<bool> CreateHostSessionAsync(string sessionName, int maxPlayers = 4, bool isPrivate = false)
        {
            // A call made while another create, join or leave is running returns false without
            // raising OnSessionError.
            if (_connecting) return false;
            _connecting = true;

            // WithRelayNetwork configures the session to connect players through Relay. The host's
            // default properties also mark it as ready.
            var options = new SessionOptions
            {
                Name = sessionName,
                MaxPlayers = maxPlayers,
                IsPrivate = isPrivate,
                PlayerProperties = DefaultPlayerProperties(isHost: true)
            }.WithRelayNetwork();

            // The session is stored before SubscribeEvents runs, because SubscribeEvents reads
            // _currentSession. OnSessionCreated fires last, so listeners see the session and the
            // monitor already in place.
            bool result = await ExecuteWithRetryAsync(
                () => MultiplayerService.Instance.CreateSessionAsync(options),
                session =>
                {
                    _currentSession = session;
                    Debug.Log("Join Code: " + _currentSession.Code); // Relay Join Code 활용

                    SubscribeEvents();
                    StartPingMonitor();
                    OnSessionCreated?.Invoke();
                });

            // The flag is cleared on both outcomes, because ExecuteWithRetryAsync reports failure
            // by returning false instead of throwing.
            _connecting = false;
            return result;
        }

        /// <summary>
        /// 기존 세션 참가 (Relay 기반)
        /// </summary>
        public async Task<bool> JoinSessionByCodeAsync(string joinCode)
        {
            // A blank code, or a call made while another connect is running, is reported as
            // InvalidJoinCode before any service call is made.
            if (_connecting || string.IsNullOrWhiteSpace(joinCode))
            {
                OnSessionError?.Invoke(new ArgumentException("Invalid join code"), ExceptionType.InvalidJoinCode);
                return false;
            }

            _connecting = true;

            // Joiners start with IsReady "false", unlike the host.
            var joinOptions = new JoinSessionOptions
            {
                PlayerProperties = DefaultPlayerProperties(isHost: false)
            };

            bool result = await ExecuteWithRetryAsync(
                () => MultiplayerService.Instance.JoinSessionByCodeAsync(joinCode, joinOptions),
                session =>
                {
                    _currentSession = session;
                    SubscribeEvents();
                    StartPingMonitor();
                    OnSessionJoined?.Invoke();
                });

            _connecting = false;
            return result;
        }

        /// <summary>
        /// Follows the same flow as JoinSessionByCodeAsync, but addresses the session by its id,
        /// for example one taken from QueryAvailableSessionsAsync, instead of by a join code.
        /// </summary>
        public async Task<bool> JoinSessionByIdAsync(string sessionId)
        {
            if (_connecting || string.IsNullOrWhiteSpace(sessionId))
            {
                OnSessionError?.Invoke(new ArgumentException("Invalid session ID"), ExceptionType.InvalidJoinCode);
                return false;
            }

            _connecting = true;

            var joinOptions = new JoinSessionOptions
            {
                PlayerProperties = DefaultPlayerProperties(isHost: false)
            };

            bool result = await ExecuteWithRetryAsync(
                () => MultiplayerService.Instance.JoinSessionByIdAsync(sessionId, joinOptions),
                session =>
                {
                    _currentSession = session;
                    SubscribeEvents();
                    StartPingMonitor();
                    OnSessionJoined?.Invoke();
                });

            _connecting = false;
            return result;
        }

        /// <summary>
        /// 공통 비동기 작업 재시도 유틸
        /// </summary>
        private async Task<bool> ExecuteWithRetryAsync<T>(Func<Task<T>> action, Action<T> onSuccess)
        {
            int maxRetries = 3;
            int attempt = 1;

            while (attempt <= maxRetries)
            {
                try
                {
                    T result = await action();
                    onSuccess?.Invoke(result);
                    return true;
                }
                catch (TimeoutException ex)
                {
                    Debug.LogWarning($"[{attempt}/{maxRetries}] Timeout, retrying... {ex.Message}");
                    if (attempt == maxRetries)
                    {
                        HandleError(ex);
                        return false;
                    }
                    await Task.Delay(500);
                }
                catch (Exception ex)
                {
                    HandleError(ex);
                    return false;
                }

                attempt++;
            }

            // Every path in the loop returns by the third attempt, so control never reaches this
            // line.
            return false;
        }

        /// <summary>
        /// 세션 커스텀 속성 설정 (예: 방 상태 변경)
        /// </summary>
        public async Task<bool> SetCustomPropertyAsync(string key, string value)
        {
            // A missing session throws, while a call during the cooldown only returns false.
            if (_currentSession == null)
                throw new InvalidOperationException("Session not initialized");

            // A call within _propertyUpdateCooldown of the last successful session save returns
            // false. At the 0.5 s default, a save at 10.0 s blocks further calls until 10.5 s.
            if (Time.unscaledTime - _lastSessionUpdateTime < _propertyUpdateCooldown)
                return false;

            try
            {
                // Public visibility lets every session member read the value. The change reaches
                // the service only when SavePropertiesAsync runs.
                _currentSession.AsHost().SetProperty(key, new(value, VisibilityPropertyOptions.Public));
                await _currentSession.AsHost().SavePropertiesAsync();
                _lastSessionUpdateTime = Time.unscaledTime;
                return true;
            }
            catch (Exception ex)
            {
                HandleError(ex);
                return false;
            }
        }

        /// <summary>
        /// 플레이어 커스텀 속성 설정 (예: 준비상태)
        /// </summary>
        public async Task<bool> UpdatePlayerCustomPropertyAsync(string key, string value)
        {
            if (_currentSession == null)
                throw new InvalidOperationException("Session not initialized");

            // Player saves use their own timestamp, so player and session saves don't throttle
            // each other.
            if (Time.unscaledTime - _lastPlayerUpdateTime < _propertyUpdateCooldown)
                return false;

            try
            {
                // The value is staged on the local player and is sent only by
                // SaveCurrentPlayerDataAsync.
                _currentSession.CurrentPlayer.SetProperty(key, new(value, VisibilityPropertyOptions.Public));
                await _currentSession.SaveCurrentPlayerDataAsync();
                _lastPlayerUpdateTime = Time.unscaledTime;
                return true;
            }
            catch (Exception ex)
            {
                HandleError(ex);
                return false;
            }
        }

        /// <summary>
        /// 세션 떠나기
        /// </summary>
        public async Task LeaveSessionAsync()
        {
            // Also returns early while a create or join is running, so a leave requested during
            // connection does nothing.
            if (_currentSession == null || _connecting) return;

            _connecting = true;
            // Handlers are detached before the network call. No further events from this session
            // reach listeners, even if LeaveAsync then fails.
            UnsubscribeEvents();

            try
            {
                await _currentSession.LeaveAsync();
                OnSessionLeft?.Invoke();
                // Cleared only when LeaveAsync succeeds; on failure the session and the ping
                // monitor stay in place.
                _currentSession = null;

                StopPingMonitor();
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
            finally
            {
                _connecting = false;
            }
        }

        /// <summary>
        /// 현재 세션 조회
        /// </summary>
        public async Task<IList<ISessionInfo>> QueryAvailableSessionsAsync()
        {
            // Returns null both during the 2-second cooldown and on failure. Callers must
            // therefore treat null differently from an empty list.
            if (Time.unscaledTime - _lastSessionQueryTime < _sessionQueryCooldown)
                return null;

            try
            {
                // Keeps only sessions with at least one free slot that are not locked, which is
                // the flag LockSessionAsync sets, and lists them newest first.
                var queryOptions = new QuerySessionsOptions
                {
                    FilterOptions = new List<FilterOption>
                    {
                        new FilterOption(FilterField.AvailableSlots, "1", FilterOperation.GreaterOrEqual),
                        new FilterOption(FilterField.IsLocked, "false", FilterOperation.Equal)
                    },
                    SortOptions = new List<SortOption>
                    {
                        new SortOption(SortOrder.Descending, SortField.Created) // 최신 세션부터 정렬
                    }
                };

                var results = await MultiplayerService.Instance.QuerySessionsAsync(queryOptions);

                _lastSessionQueryTime = Time.unscaledTime;
                Debug.Log($"사용 가능한 세션 {results.Sessions.Count}개를 찾았습니다.");
                return results.Sessions;
            }
            catch (Exception ex)
            {
                Debug.LogError("세션 리스트 조회 실패: " + ex.Message);
                HandleError(ex);
                return null;
            }
        }

        /// <summary>
        /// 기본 플레이어 속성
        /// </summary>
        private Dictionary<string, PlayerProperty> DefaultPlayerProperties(bool isHost)
        {
            // These initial properties are sent with create or join. IsHost comes from
            // bool.ToString, so it reads "True" or "False", while IsReady and the "true" written
            // by HostChanged are lowercase literals.
            return new Dictionary<string, PlayerProperty>
            {
                { "PlayerId", new(AuthenticationService.Instance.PlayerId, VisibilityPropertyOptions.Public) },
                { "IsHost", new(isHost.ToString(), VisibilityPropertyOptions.Public) },
                { "IsReady", new(isHost ? "true": "false", VisibilityPropertyOptions.Public) },
                { "SelectedCharacter", new("0", VisibilityPropertyOptions.Public) },
                { "Nickname", new(AuthenticationService.Instance.PlayerName, VisibilityPropertyOptions.Public) }
            };
        }

        /// <summary>
        /// 이벤트 등록/해제
        /// </summary>
        private void SubscribeEvents()
        {
            // Call only after _currentSession is set; each successful create or join calls this
            // once.
            _currentSession.Changed += HandleSessionPropertyChanged;
            _currentSession.SessionHostChanged += HostChanged;
            _currentSession.PlayerHasLeft += HandlePlayerHasLeft;
            NetworkManager.Singleton.OnTransportFailure += HandleTransportFailure;
        }

        private void UnsubscribeEvents()
        {
            // Needs a non-null _currentSession; LeaveSessionAsync checks for that before calling
            // here.
            _currentSession.Changed -= HandleSessionPropertyChanged;
            _currentSession.SessionHostChanged -= HostChanged;
            _currentSession.PlayerHasLeft -= HandlePlayerHasLeft;

            // NetworkManager.Singleton이 null인지 확인 후 해제
            if (NetworkManager.Singleton != null)
            {
                NetworkManager.Singleton.OnTransportFailure -= HandleTransportFailure;
            }
        }

        private void HandleSessionPropertyChanged()
        {
            // Passes the whole session so listeners can read its current properties and player
            // list.
            OnCustomPropertyChanged?.Invoke(_currentSession);
        }

        private void HandlePlayerHasLeft(string playerId)
        {
            OnLeftPlayer?.Invoke(playerId);
        }

        /// <summary>
        /// This is async void because it handles an event, so errors are caught here rather than
        /// reaching any caller. Only the player whose id matches the new host rewrites its own
        /// IsHost property to "true".
        /// </summary>
        private async void HostChanged(string hostId)
        {
            if (AuthenticationService.Instance.PlayerId != hostId)
                return;
            try
            {
                _currentSession.CurrentPlayer.SetProperty("IsHost", new("true", VisibilityPropertyOptions.Public));
                await _currentSession.SaveCurrentPlayerDataAsync();
            }
            catch (Exception ex)
            {
                HandleError(ex);
            }
        }

        private void HandleTransportFailure()
        {
            // The Netcode event carries no details, so a generic exception is reported under the
            // Transport category.
            OnSessionError?.Invoke(new Exception("Transport failure"), ExceptionType.Transport);
        }

        private void StartPingMonitor()
        {
            // The null check keeps a single monitor running, even if create or join succeeds again
            // while one is active.
            if (_pingMonitor == null)
                _pingMonitor = StartCoroutine(PingMonitorRoutine());
        }

        private void StopPingMonitor()
        {
            if (_pingMonitor != null)
            {
                // Only a successful leave calls this method.
                StopCoroutine(_pingMonitor);
                _pingMonitor = null;
            }
        }

        /// <summary>
        /// 예외 백터화
        /// </summary>
        private void HandleError(Exception ex)
        {
            Debug.LogError($"에러 발생: {ex.GetType()} / {ex.Message}");

            switch (ex)
            {
                case Unity.Services.Authentication.AuthenticationException authEx:
                    OnSessionError?.Invoke(authEx, ExceptionType.Authentication);
                    break;

                case SessionException sessionEx:
                    OnSessionError?.Invoke(sessionEx, MapSessionError(sessionEx.Error));
                    break;

                case TimeoutException timeoutEx:
                    OnSessionError?.Invoke(timeoutEx, ExceptionType.Timeout);
                    break;

                case AggregateException aggEx:
                    foreach (var inner in aggEx.InnerExceptions)
                    {
                        if (inner is SessionException innerSessionEx)
                        {
                            OnSessionError?.Invoke(innerSessionEx, MapSessionError(innerSessionEx.Error));
                            return;
                        }
                    }
                    OnSessionError?.Invoke(aggEx, ExceptionType.Session);
                    break;

                default:
                    // Lowercasing makes the match case-insensitive; for example, a message
                    // containing "Session Not Found" maps to InvalidJoinCode.
                    if (ex.Message.ToLower().Contains("not found"))
                    {
                        OnSessionError?.Invoke(ex, ExceptionType.InvalidJoinCode);
                        return;
                    }
                    OnSessionError?.Invoke(ex, ExceptionType.Session);
                    break;
            }
        }

        private ExceptionType MapSessionError(SessionError error)
        {
            // A failed lookup by session id and a failed lookup by join code are both reported as
            // InvalidJoinCode. Any error not listed falls back to Session.
            switch (error)
            {
                case SessionError.SessionNotFound:
                    return ExceptionType.InvalidJoinCode;
                case SessionError.JoinCodeNotFound:
                    return ExceptionType.InvalidJoinCode;
                case SessionError.SessionDeleted:
                    return ExceptionType.SessionDeleted;
                case SessionError.MultipleSessions:
                    return ExceptionType.AlreadyInSession;
                case SessionError.Forbidden:
                    return ExceptionType.Forbidden;
                case SessionError.Unauthorized:
                    return ExceptionType.NotAuthorized;
                case SessionError.RateLimited:
                    return ExceptionType.RateLimited;
                default:
                    return ExceptionType.Session;
            }
        }

        // ---------- Public getters ----------
        public ISession GetCurrentSession()
        {
            // Null when no session is active.
            return _currentSession;
        }

        /// <summary>
        /// ClientId를 기반으로 닉네임을 조회합니다.
        /// </summary>
        public string GetNicknameByClientId(ulong clientId)
        {
            if (_currentSession == null)
            {
                Debug.LogWarning("세션이 초기화되지 않았습니다.");
                return null;
            }

            foreach (var player in _currentSession.Players)
            {
                if (player.Properties.TryGetValue("ClientId", out var clientIdProp) &&
                    ulong.TryParse(clientIdProp.Value, out ulong playerClientId) &&
                    playerClientId == clientId)
                {
                    if (player.Properties.TryGetValue("Nickname", out var nicknameProp))
                    {
                        return nicknameProp.Value;
                    }
                    return "Unknown";
                }
            }

            Debug.LogWarning($"ClientId {clientId} 에 해당하는 닉네임을 찾지 못했습니다.");
            return null;
        }

        /// <summary>
        /// 호스트가 이 세션을 잠금. 더 이상 사람이 들어오지 못함.
        /// </summary>
        public async Task<bool> LockSessionAsync()
        {
            // Callers that are not the host, or have no session, get false and no error event is
            // raised.
            if (_currentSession == null || !_currentSession.IsHost)
                return false;

            try
            {
                // The session's own IsLocked flag, saved with the properties, is what the query
                // filter in QueryAvailableSessionsAsync reads and what refuses new joins.
                _currentSession.AsHost().IsLocked = true;
                await _currentSession.AsHost().SavePropertiesAsync();
                Debug.Log("세션이 잠겼습니다. 새로운 플레이어는 참가할 수 없습니다.");
                return true;
            }
            catch (Exception ex)
            {
                HandleError(ex);
                return false;
            }
        }

        private void OnDestroy()
        {
            // The leave is started without awaiting it, because OnDestroy cannot wait. Its
            // failures surface only through HandleError.
            if (_currentSession != null)
                _ = LeaveSessionAsync();
        }
    }
}
