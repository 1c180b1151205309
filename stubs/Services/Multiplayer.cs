// Stand-in for Unity Gaming Services' Multiplayer sessions, held in this process: sessions with a
// join code, players and properties, join / query / leave, host migration, events raised on the
// main thread after the call, and the session's network (host started on create, stopped on leave).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Unity.Netcode;
using Unity.Netcode.StandIn;
using Unity.Netcode.Transports.UTP;
using Unity.Networking.Transport.Relay;
using Unity.Services.Authentication;
using Unity.Services.Core;
using UnityEngine.StandIn;

namespace Unity.Services.Multiplayer
{
    public static class MultiplayerService
    {
        private static readonly SessionService _instance = new();

        static MultiplayerService()
        {
            Engine.Resetting += _instance.Reset;
        }

        public static IMultiplayerService Instance
        {
            get
            {
                UnityServices.EnsureInitialized("Multiplayer");
                return _instance;
            }
        }

        internal static SessionService Service => _instance;
    }

    internal sealed class Player : IPlayer
    {
        internal readonly Dictionary<string, PlayerProperty> Committed = new();
        internal readonly Dictionary<string, PlayerProperty> Pending = new();

        public Player(string id, IDictionary<string, PlayerProperty> properties)
        {
            Id = id;
            Joined = LastUpdated = SessionService.Now();
            if (properties != null) foreach (var kv in properties) Committed[kv.Key] = kv.Value;
        }

        public string Id { get; }
        public DateTime Joined { get; }
        public DateTime LastUpdated { get; internal set; }
        public IReadOnlyDictionary<string, PlayerProperty> Properties => Committed;

        public void SetProperty(string key, PlayerProperty property) => Pending[key] = property;

        public void SetProperties(Dictionary<string, PlayerProperty> properties)
        {
            foreach (var kv in properties) Pending[kv.Key] = kv.Value;
        }

        internal void Commit()
        {
            foreach (var kv in Pending)
            {
                if (kv.Value == null) Committed.Remove(kv.Key);
                else Committed[kv.Key] = kv.Value;
            }
            Pending.Clear();
            LastUpdated = SessionService.Now();
        }
    }

    internal sealed class SessionInfo : ISessionInfo
    {
        public SessionInfo(Session s)
        {
            Id = s.Id;
            Name = s.Name;
            HostId = s.Host;
            MaxPlayers = s.MaxPlayers;
            AvailableSlots = s.AvailableSlots;
            IsLocked = s.IsLocked;
            Created = s.Created;
            LastUpdated = s.LastUpdated;
            Properties = s.Properties.Where(p => p.Value.Visibility == VisibilityPropertyOptions.Public).ToDictionary(p => p.Key, p => p.Value);
        }

        public string Id { get; }
        public string Name { get; }
        public string HostId { get; }
        public int MaxPlayers { get; }
        public int AvailableSlots { get; }
        public bool IsLocked { get; }
        /// <summary>
        /// Always false in this stub, which has no session passwords, whereas real sessions can be
        /// password-protected.
        /// </summary>
        public bool HasPassword => false;
        public DateTime Created { get; }
        public DateTime LastUpdated { get; }
        public IReadOnlyDictionary<string, SessionProperty> Properties { get; }
    }

    /// <summary>One session as the service keeps it; the local player's view is the same object.</summary>
    internal sealed class Session : IHostSession
    {
        internal readonly List<Player> PlayerList = new();
        private readonly Dictionary<string, SessionProperty> _properties = new();
        private readonly Dictionary<string, SessionProperty> _pendingProperties = new();
        private string _pendingName;
        private bool? _pendingPrivate;
        private bool? _pendingLocked;
        internal readonly SessionNetwork Network;
        internal bool IsDeleted;

        public Session(string id, string code, SessionOptions options, string hostId)
        {
            Id = id;
            Code = code;
            Type = options.Type;
            Network = options.Network;
            NameValue = options.Name;
            MaxPlayers = options.MaxPlayers;
            PrivateValue = options.IsPrivate;
            LockedValue = options.IsLocked;
            Host = hostId;
            Created = LastUpdated = SessionService.Now();
            if (options.SessionProperties != null) foreach (var kv in options.SessionProperties) _properties[kv.Key] = kv.Value;
        }

        private string NameValue;
        private bool PrivateValue;
        private bool LockedValue;

        public string Id { get; }
        public string Code { get; }
        public string Type { get; }
        public int MaxPlayers { get; }
        public string Host { get; internal set; }
        public DateTime Created { get; }
        public DateTime LastUpdated { get; private set; }
        /// <summary>
        /// Always false here for the same reason as on SessionInfo: no session in this stub carries
        /// a password.
        /// </summary>
        public bool HasPassword => false;
        public int PlayerCount => PlayerList.Count;
        public int AvailableSlots => Math.Max(0, MaxPlayers - PlayerList.Count);
        public IReadOnlyList<IReadOnlyPlayer> Players => PlayerList.ToList();
        public IReadOnlyDictionary<string, SessionProperty> Properties => _properties;
        public SessionState State => IsDeleted ? SessionState.Deleted : IsMember(LocalId) ? SessionState.Connected : SessionState.Disconnected;
        public bool IsHost => LocalId != null && Host == LocalId;
        public IPlayer CurrentPlayer => Find(LocalId);

        public string Name { get => _pendingName ?? NameValue; set => _pendingName = value; }
        public bool IsPrivate { get => _pendingPrivate ?? PrivateValue; set => _pendingPrivate = value; }
        public bool IsLocked { get => _pendingLocked ?? LockedValue; set => _pendingLocked = value; }

        public event Action Changed;
        public event Action<SessionState> StateChanged;
        public event Action<string> PlayerJoined;
        public event Action<string> PlayerLeaving;
        public event Action<string> PlayerHasLeft;
        public event Action SessionPropertiesChanged;
        public event Action PlayerPropertiesChanged;
        /// <summary>
        /// Never raised in this stub, whereas the real SDK raises it when the local player is
        /// removed from the session.
        /// </summary>
        public event Action RemovedFromSession;
        public event Action Deleted;
        public event Action<string> SessionHostChanged;

        private static string LocalId => AuthenticationService.SignedInPlayerId;
        internal Player Find(string playerId) => playerId == null ? null : PlayerList.FirstOrDefault(p => p.Id == playerId);
        internal bool IsMember(string playerId) => Find(playerId) != null;

        public IHostSession AsHost()
        {
            if (!IsHost) throw new SessionException("The player is not the host of this session.", SessionError.NotHost);
            return this;
        }

        public void SetProperty(string key, SessionProperty property) => _pendingProperties[key] = property;

        public void SetProperties(Dictionary<string, SessionProperty> properties)
        {
            foreach (var kv in properties) _pendingProperties[kv.Key] = kv.Value;
        }

        public async Task SavePropertiesAsync()
        {
            EnsureLive();
            AsHost();
            foreach (var kv in _pendingProperties)
            {
                if (kv.Value == null) _properties.Remove(kv.Key);
                else _properties[kv.Key] = kv.Value;
            }
            _pendingProperties.Clear();
            NameValue = Name;
            PrivateValue = IsPrivate;
            LockedValue = IsLocked;
            _pendingName = null;
            _pendingPrivate = _pendingLocked = null;
            Touch();
            Raise(() => SessionPropertiesChanged?.Invoke(), () => Changed?.Invoke());
        }

        public async Task SaveCurrentPlayerDataAsync()
        {
            EnsureLive();
            var me = Find(LocalId) ?? throw new SessionException("The player is not a member of this session.", SessionError.Forbidden);
            me.Commit();
            Touch();
            Raise(() => PlayerPropertiesChanged?.Invoke(), () => Changed?.Invoke());
        }

        /// <summary>
        /// Does nothing in this stub because the caller already holds the object the service keeps,
        /// whereas the real call fetches the session's latest state from the service.
        /// </summary>
        public Task RefreshAsync() => Task.CompletedTask;

        public async Task LeaveAsync()
        {
            var me = Find(LocalId);
            if (me == null) return;
            SessionService.StopNetwork(this);
            RemovePlayer(me.Id, local: true);
            MultiplayerService.Service.Forget(this);
            Raise(() => StateChanged?.Invoke(SessionState.Disconnected));
        }

        public async Task RemovePlayerAsync(string playerId)
        {
            EnsureLive();
            AsHost();
            if (playerId == LocalId)
            {
                await LeaveAsync();
                return;
            }
            if (!IsMember(playerId)) throw new SessionException($"Player {playerId} is not in the session.", SessionError.InvalidParameter);
            RemovePlayer(playerId, local: false);
        }

        public async Task DeleteAsync()
        {
            EnsureLive();
            AsHost();
            SessionService.StopNetwork(this);
            MultiplayerService.Service.Delete(this);
            Raise(() => Deleted?.Invoke(), () => StateChanged?.Invoke(SessionState.Deleted));
        }

        /// <summary>A player leaves: leaving / has-left events, the host handed to the next player, the session deleted when empty.</summary>
        internal void RemovePlayer(string playerId, bool local)
        {
            bool wasHost = Host == playerId;
            if (!local) Raise(() => PlayerLeaving?.Invoke(playerId));
            PlayerList.RemoveAll(p => p.Id == playerId);
            Touch();
            if (PlayerList.Count == 0)
            {
                MultiplayerService.Service.Delete(this);
                return;
            }
            if (!local) Raise(() => PlayerHasLeft?.Invoke(playerId));
            if (wasHost)
            {
                Host = PlayerList[0].Id;
                string newHost = Host;
                if (!local) Raise(() => SessionHostChanged?.Invoke(newHost));
            }
            if (!local) Raise(() => Changed?.Invoke());
        }

        internal void AddPlayer(Player player, bool local)
        {
            PlayerList.Add(player);
            Touch();
            if (!local) Raise(() => PlayerJoined?.Invoke(player.Id), () => Changed?.Invoke());
        }

        internal void RemoteCommit(Player player)
        {
            player.Commit();
            Touch();
            Raise(() => PlayerPropertiesChanged?.Invoke(), () => Changed?.Invoke());
        }

        internal void MarkDeleted(bool notify)
        {
            IsDeleted = true;
            if (notify) Raise(() => Deleted?.Invoke(), () => StateChanged?.Invoke(SessionState.Deleted));
        }

        private void EnsureLive()
        {
            if (IsDeleted) throw new SessionException("The session has been deleted.", SessionError.SessionDeleted);
        }

        private void Touch() => LastUpdated = SessionService.Now();

        /// <summary>Events come from the service: raised on the main thread's next pass of the frame loop.</summary>
        private static void Raise(params Action[] handlers)
        {
            foreach (var h in handlers) Frames.Post(h);
        }
    }

    internal sealed class SessionService : IMultiplayerService
    {
        private const string CodeChars = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        private static DateTime _lastNow;
        private readonly List<Session> _sessions = new();
        private readonly List<Session> _deleted = new();
        private readonly Dictionary<string, ISession> _joined = new();   // by session type, as the SDK keeps them
        private readonly Random _random = new();

        public IReadOnlyDictionary<string, ISession> Sessions => _joined;
        public event Action<ISession> SessionAdded;
        public event Action<ISession> SessionRemoved;

        internal IEnumerable<Session> All => _sessions;

        internal static DateTime Now()
        {
            var now = DateTime.UtcNow;
            if (now <= _lastNow) now = _lastNow.AddTicks(1);
            return _lastNow = now;
        }

        private static string PlayerId()
        {
            var id = AuthenticationService.SignedInPlayerId;
            if (id == null) throw new SessionException("The player is not signed in.", SessionError.Unauthorized);
            return id;
        }

        internal Session NewSession(SessionOptions options, string id, string hostId)
        {
            if (options == null) throw new SessionException("Session options are required.", SessionError.InvalidParameter);
            if (string.IsNullOrWhiteSpace(options.Name)) throw new SessionException("A session needs a name.", SessionError.InvalidParameter);
            if (options.MaxPlayers < 1 || options.MaxPlayers > 100) throw new SessionException("MaxPlayers must be between 1 and 100.", SessionError.InvalidParameter);
            string code;
            do code = new string(Enumerable.Range(0, 6).Select(_ => CodeChars[_random.Next(CodeChars.Length)]).ToArray());
            while (_sessions.Any(s => s.Code == code) || _deleted.Any(s => s.Code == code));
            var session = new Session(id ?? Guid.NewGuid().ToString("N"), code, options, hostId);
            _sessions.Add(session);
            return session;
        }

        public async Task<IHostSession> CreateSessionAsync(SessionOptions sessionOptions) => Create(sessionOptions, null);

        private Session Create(SessionOptions options, string id)
        {
            var playerId = PlayerId();
            EnsureNotInSessionOfType(options?.Type);
            var session = NewSession(options, id, playerId);
            session.AddPlayer(new Player(playerId, options.PlayerProperties), local: true);
            try
            {
                StartNetwork(session, host: true);
            }
            catch
            {
                _sessions.Remove(session);
                throw;
            }
            Remember(session);
            return session;
        }

        public async Task<ISession> CreateOrJoinSessionAsync(string sessionId, SessionOptions sessionOptions)
        {
            var existing = _sessions.FirstOrDefault(s => s.Id == sessionId);
            if (existing != null) return Join(existing, sessionOptions, byCode: false);
            return Create(sessionOptions, sessionId);
        }

        public async Task<ISession> JoinSessionByIdAsync(string sessionId, JoinSessionOptions sessionOptions = null)
        {
            PlayerId();
            var session = _sessions.FirstOrDefault(s => s.Id == sessionId);
            if (session == null)
            {
                if (_deleted.Any(s => s.Id == sessionId)) throw new SessionException($"Session {sessionId} has been deleted.", SessionError.SessionDeleted);
                throw new SessionException($"Session {sessionId} not found.", SessionError.SessionNotFound);
            }
            return Join(session, sessionOptions, byCode: false);
        }

        public async Task<ISession> JoinSessionByCodeAsync(string sessionCode, JoinSessionOptions sessionOptions = null)
        {
            PlayerId();
            var session = _sessions.FirstOrDefault(s => string.Equals(s.Code, sessionCode, StringComparison.OrdinalIgnoreCase));
            if (session == null)
            {
                if (_deleted.Any(s => string.Equals(s.Code, sessionCode, StringComparison.OrdinalIgnoreCase)))
                {
                    throw new SessionException($"The session with join code {sessionCode} has been deleted.", SessionError.SessionDeleted);
                }
                throw new SessionException($"Session with join code {sessionCode} not found.", SessionError.JoinCodeNotFound);
            }
            return Join(session, sessionOptions, byCode: true);
        }

        private ISession Join(Session session, BaseSessionOptions options, bool byCode)
        {
            var playerId = PlayerId();
            if (session.IsMember(playerId))
            {
                Remember(session);
                return session;
            }
            EnsureNotInSessionOfType(session.Type);
            if (session.IsPrivate && !byCode) throw new SessionException("A private session can only be joined with its code.", SessionError.Forbidden);
            if (session.IsLocked) throw new SessionException("The session is locked.", SessionError.SessionLocked);
            if (session.AvailableSlots <= 0) throw new SessionException("The session is full.", SessionError.SessionFull);
            session.AddPlayer(new Player(playerId, options?.PlayerProperties), local: true);
            try
            {
                StartNetwork(session, host: false);
            }
            catch
            {
                session.PlayerList.RemoveAll(p => p.Id == playerId);
                throw;
            }
            Remember(session);
            return session;
        }

        public async Task<ISession> ReconnectToSessionAsync(string sessionId, ReconnectSessionOptions options = null)
        {
            var playerId = PlayerId();
            var session = _sessions.FirstOrDefault(s => s.Id == sessionId && s.IsMember(playerId))
                ?? throw new SessionException($"Session {sessionId} not found among the player's sessions.", SessionError.SessionNotFound);
            Remember(session);
            return session;
        }

        public async Task<List<string>> GetJoinedSessionIdsAsync()
        {
            var playerId = PlayerId();
            return _sessions.Where(s => s.IsMember(playerId)).Select(s => s.Id).ToList();
        }

        public async Task<QuerySessionsResults> QuerySessionsAsync(QuerySessionsOptions queryOptions)
        {
            PlayerId();
            queryOptions ??= new QuerySessionsOptions();
            IEnumerable<Session> found = _sessions.Where(s => !s.IsPrivate);
            foreach (var filter in queryOptions.FilterOptions ?? new List<FilterOption>()) found = found.Where(s => Matches(s, filter)).ToList();
            IOrderedEnumerable<Session> ordered = null;
            foreach (var sort in queryOptions.SortOptions ?? new List<SortOption>())
            {
                Func<Session, object> key = s => SortKey(s, sort.Field);
                ordered = ordered == null
                    ? (sort.Order == SortOrder.Ascending ? found.OrderBy(key) : found.OrderByDescending(key))
                    : (sort.Order == SortOrder.Ascending ? ordered.ThenBy(key) : ordered.ThenByDescending(key));
            }
            var list = (ordered ?? found.OrderBy(s => s.Created)).Skip(queryOptions.Skip).Take(queryOptions.Count);
            return new QuerySessionsResults(list.Select(s => (ISessionInfo)new SessionInfo(s)).ToList());
        }

        private static bool Matches(Session s, FilterOption filter)
        {
            object value = FieldValue(s, filter.Field);
            if (filter.Operation == FilterOperation.Contains)
            {
                return value is string text && filter.Value != null && text.Contains(filter.Value, StringComparison.OrdinalIgnoreCase);
            }
            int cmp;
            switch (value)
            {
                case int i when int.TryParse(filter.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var fi): cmp = i.CompareTo(fi); break;
                case double d when double.TryParse(filter.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var fd): cmp = d.CompareTo(fd); break;
                case bool b when bool.TryParse(filter.Value, out var fb): cmp = b.CompareTo(fb); break;
                case DateTime t when DateTime.TryParse(filter.Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var ft): cmp = t.CompareTo(ft); break;
                case string text: cmp = string.Compare(text, filter.Value, StringComparison.Ordinal); break;
                default: return false;
            }
            return filter.Operation switch
            {
                FilterOperation.Equal => cmp == 0,
                FilterOperation.NotEqual => cmp != 0,
                FilterOperation.Less => cmp < 0,
                FilterOperation.LessOrEqual => cmp <= 0,
                FilterOperation.Greater => cmp > 0,
                FilterOperation.GreaterOrEqual => cmp >= 0,
                _ => false,
            };
        }

        private static object FieldValue(Session s, FilterField field) => field switch
        {
            FilterField.AvailableSlots => s.AvailableSlots,
            FilterField.MaxPlayers => s.MaxPlayers,
            FilterField.Name => s.Name,
            FilterField.IsLocked => s.IsLocked,
            FilterField.HasPassword => s.HasPassword,
            FilterField.Created => s.Created,
            FilterField.LastUpdated => s.LastUpdated,
            >= FilterField.StringIndex1 and <= FilterField.StringIndex5 => IndexedValue(s, PropertyIndex.String1 + (field - FilterField.StringIndex1), false),
            _ => IndexedValue(s, PropertyIndex.Number1 + (field - FilterField.NumberIndex1), true),
        };

        private static object SortKey(Session s, SortField field) => field switch
        {
            SortField.Name => s.Name,
            SortField.MaxPlayers => s.MaxPlayers,
            SortField.AvailableSlots => s.AvailableSlots,
            SortField.Created => s.Created,
            SortField.LastUpdated => s.LastUpdated,
            SortField.Id => s.Id,
            >= SortField.StringIndex1 and <= SortField.StringIndex5 => IndexedValue(s, PropertyIndex.String1 + (field - SortField.StringIndex1), false) ?? "",
            _ => IndexedValue(s, PropertyIndex.Number1 + (field - SortField.NumberIndex1), true) ?? double.MinValue,
        };

        private static object IndexedValue(Session s, PropertyIndex index, bool number)
        {
            var value = s.Properties.Values.FirstOrDefault(p => p.Index == index)?.Value;
            if (!number || value == null) return value;
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
        }

        private void EnsureNotInSessionOfType(string type)
        {
            if (_joined.ContainsKey(type ?? "")) throw new SessionException($"The player is already in a session of type {type}.", SessionError.MultipleSessions);
        }

        private void Remember(Session session)
        {
            if (_joined.TryGetValue(session.Type, out var known) && known == session) return;
            _joined[session.Type] = session;
            SessionAdded?.Invoke(session);
        }

        internal void Forget(Session session)
        {
            if (!_joined.TryGetValue(session.Type, out var known) || known != session) return;
            _joined.Remove(session.Type);
            SessionRemoved?.Invoke(session);
        }

        internal void Delete(Session session)
        {
            if (!_sessions.Remove(session)) return;
            _deleted.Add(session);
            bool member = session.IsMember(AuthenticationService.SignedInPlayerId);
            session.MarkDeleted(notify: member);
            if (member) StopNetwork(session);
            Forget(session);
        }

        /// <summary>Creating starts this machine as the network's host; joining starts it as client of the (remote) host.</summary>
        private static void StartNetwork(Session session, bool host)
        {
            if (session.Network == SessionNetwork.None) return;
            var nm = NetworkManager.Singleton;
            if (nm == null) throw new SessionException("A session with a network needs a NetworkManager in the scene.", SessionError.NetworkSetupFailed);
            nm.CompletePendingShutdown();
            if (nm.IsListening) throw new SessionException("The NetworkManager is already running.", SessionError.NetworkSetupFailed);
            nm.NetworkConfig.NetworkTopology = session.Network == SessionNetwork.DistributedAuthority ? NetworkTopologyTypes.DistributedAuthority : NetworkTopologyTypes.ClientServer;
            var utp = nm.NetworkConfig.NetworkTransport as UnityTransport ?? nm.GetComponent<UnityTransport>();
            if (utp != null && session.Network == SessionNetwork.Relay)
            {
                // The relay data is built from one random 16-byte id, used for every byte field,
                // plus a fixed host and port, not from a Relay allocation as in the real SDK;
                // nothing here contacts a relay.
                var id = Guid.NewGuid().ToByteArray();
                utp.SetRelayServerData(new RelayServerData("relay.stand-in", 7777, id, id, id, id, true));
            }
            if (!host) NetcodeHost.RemoteHostAvailable = true;
            if (!(host ? nm.StartHost() : nm.StartClient())) throw new SessionException("The network could not be started.", SessionError.NetworkSetupFailed);
        }

        internal static void StopNetwork(Session session)
        {
            if (session.Network == SessionNetwork.None) return;
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening) return;
            if (!nm.IsServer) NetcodeHost.RemoteHostAvailable = false;
            nm.Shutdown();
        }

        internal void Reset()
        {
            _sessions.Clear();
            _deleted.Clear();
            _joined.Clear();
        }
    }
}
