// Stand-in for Unity Gaming Services' Multiplayer (sessions) public types: options, properties,
// query filters and sort, the session interfaces, SessionException and SessionError.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Unity.Services.Multiplayer
{
    public enum VisibilityPropertyOptions { Public, Member, Private }
    public enum PropertyIndex { None, String1, String2, String3, String4, String5, Number1, Number2, Number3, Number4, Number5 }
    public enum SessionState { None, Connected, Disconnected, Deleted }

    public enum SessionError
    {
        None, Unknown, SessionNotFound, JoinCodeNotFound, SessionFull, SessionLocked, SessionDeleted, MultipleSessions,
        Forbidden, Unauthorized, RateLimited, InvalidParameter, NotHost, NetworkSetupFailed,
    }

    public class SessionException : Exception
    {
        public SessionError Error { get; }
        public SessionException(string message, SessionError error) : base(message) { Error = error; }
    }

    public class SessionProperty
    {
        public SessionProperty(string value, VisibilityPropertyOptions visibility = VisibilityPropertyOptions.Public, PropertyIndex index = PropertyIndex.None)
        {
            Value = value;
            Visibility = visibility;
            Index = index;
        }

        public string Value { get; }
        public VisibilityPropertyOptions Visibility { get; }
        public PropertyIndex Index { get; }
    }

    public class PlayerProperty
    {
        public PlayerProperty(string value, VisibilityPropertyOptions visibility = VisibilityPropertyOptions.Member)
        {
            Value = value;
            Visibility = visibility;
        }

        public string Value { get; }
        public VisibilityPropertyOptions Visibility { get; }
    }

    public abstract class BaseSessionOptions
    {
        public string Type { get; set; } = "default-session";
        public Dictionary<string, PlayerProperty> PlayerProperties { get; set; } = new();
    }

    public class SessionOptions : BaseSessionOptions
    {
        internal SessionNetwork Network;

        public string Name { get; set; }
        public int MaxPlayers { get; set; } = 2;
        public bool IsPrivate { get; set; }
        public bool IsLocked { get; set; }
        public Dictionary<string, SessionProperty> SessionProperties { get; set; } = new();
    }

    public class JoinSessionOptions : BaseSessionOptions { }
    public class ReconnectSessionOptions { }

    internal enum SessionNetwork { None, Relay, DistributedAuthority }

    public static class SessionOptionsExtensions
    {
        /// <summary>The session gets a relay network: creating it starts this machine as host, joining it as client.</summary>
        public static T WithRelayNetwork<T>(this T options, string region = null) where T : SessionOptions
        {
            // The region argument is ignored in this stub, which only records the network kind in
            // Network. The Multiplayer SDK uses the region to choose where the relay allocation is
            // made.
            options.Network = SessionNetwork.Relay;
            return options;
        }

        /// <summary>The session gets a distributed-authority network; this one process plays its service as host.</summary>
        public static T WithDistributedAuthorityNetwork<T>(this T options, string region = null) where T : SessionOptions
        {
            // As with the relay network, region is ignored here and only the network kind is
            // recorded; the SDK uses the region when it sets up the distributed-authority network.
            options.Network = SessionNetwork.DistributedAuthority;
            return options;
        }
    }

    public enum FilterField
    {
        AvailableSlots, MaxPlayers, Name, IsLocked, HasPassword, Created, LastUpdated,
        StringIndex1, StringIndex2, StringIndex3, StringIndex4, StringIndex5, NumberIndex1, NumberIndex2, NumberIndex3, NumberIndex4, NumberIndex5,
    }

    public enum FilterOperation { Contains, Equal, NotEqual, Less, LessOrEqual, Greater, GreaterOrEqual }

    public class FilterOption
    {
        public FilterOption(FilterField field, string value, FilterOperation operation)
        {
            Field = field;
            Value = value;
            Operation = operation;
        }

        public FilterField Field { get; }
        public string Value { get; }
        public FilterOperation Operation { get; }
    }

    public enum SortOrder { Ascending, Descending }

    public enum SortField
    {
        Name, MaxPlayers, AvailableSlots, Created, LastUpdated, Id,
        StringIndex1, StringIndex2, StringIndex3, StringIndex4, StringIndex5, NumberIndex1, NumberIndex2, NumberIndex3, NumberIndex4, NumberIndex5,
    }

    public class SortOption
    {
        public SortOption(SortOrder order, SortField field)
        {
            Order = order;
            Field = field;
        }

        public SortOrder Order { get; }
        public SortField Field { get; }
    }

    public class QuerySessionsOptions
    {
        public int Count { get; set; } = 100;
        public int Skip { get; set; }
        public List<FilterOption> FilterOptions { get; set; } = new();
        public List<SortOption> SortOptions { get; set; } = new();
    }

    public class QuerySessionsResults
    {
        internal QuerySessionsResults(IList<ISessionInfo> sessions) { Sessions = sessions; }
        public IList<ISessionInfo> Sessions { get; }
    }

    public interface ISessionInfo
    {
        string Id { get; }
        string Name { get; }
        string HostId { get; }
        int MaxPlayers { get; }
        int AvailableSlots { get; }
        bool IsLocked { get; }
        bool HasPassword { get; }
        DateTime Created { get; }
        DateTime LastUpdated { get; }
        IReadOnlyDictionary<string, SessionProperty> Properties { get; }
    }

    public interface IReadOnlyPlayer
    {
        string Id { get; }
        DateTime Joined { get; }
        DateTime LastUpdated { get; }
        IReadOnlyDictionary<string, PlayerProperty> Properties { get; }
    }

    public interface IPlayer : IReadOnlyPlayer
    {
        void SetProperty(string key, PlayerProperty property);
        void SetProperties(Dictionary<string, PlayerProperty> properties);
    }

    public interface ISession
    {
        string Id { get; }
        string Code { get; }
        string Name { get; }
        string Type { get; }
        bool IsPrivate { get; }
        bool IsLocked { get; }
        bool HasPassword { get; }
        int MaxPlayers { get; }
        int AvailableSlots { get; }
        int PlayerCount { get; }
        string Host { get; }
        bool IsHost { get; }
        SessionState State { get; }
        IReadOnlyList<IReadOnlyPlayer> Players { get; }
        IReadOnlyDictionary<string, SessionProperty> Properties { get; }
        IPlayer CurrentPlayer { get; }

        event Action Changed;
        event Action<SessionState> StateChanged;
        event Action<string> PlayerJoined;
        event Action<string> PlayerLeaving;
        event Action<string> PlayerHasLeft;
        event Action SessionPropertiesChanged;
        event Action PlayerPropertiesChanged;
        event Action RemovedFromSession;
        event Action Deleted;
        event Action<string> SessionHostChanged;

        IHostSession AsHost();
        Task LeaveAsync();
        Task RefreshAsync();
        Task SaveCurrentPlayerDataAsync();
    }

    public interface IHostSession : ISession
    {
        new string Name { get; set; }
        new bool IsPrivate { get; set; }
        new bool IsLocked { get; set; }

        void SetProperty(string key, SessionProperty property);
        void SetProperties(Dictionary<string, SessionProperty> properties);
        Task SavePropertiesAsync();
        Task RemovePlayerAsync(string playerId);
        Task DeleteAsync();
    }

    public interface IMultiplayerService
    {
        IReadOnlyDictionary<string, ISession> Sessions { get; }
        event Action<ISession> SessionAdded;
        event Action<ISession> SessionRemoved;

        Task<IHostSession> CreateSessionAsync(SessionOptions sessionOptions);
        Task<ISession> CreateOrJoinSessionAsync(string sessionId, SessionOptions sessionOptions);
        Task<ISession> JoinSessionByIdAsync(string sessionId, JoinSessionOptions sessionOptions = null);
        Task<ISession> JoinSessionByCodeAsync(string sessionCode, JoinSessionOptions sessionOptions = null);
        Task<ISession> ReconnectToSessionAsync(string sessionId, ReconnectSessionOptions options = null);
        Task<QuerySessionsResults> QuerySessionsAsync(QuerySessionsOptions queryOptions);
        Task<List<string>> GetJoinedSessionIdsAsync();
    }
}
