// Stand-in for Unity Gaming Services' Authentication, held in this process: anonymous sign-in gives
// a new player id (kept by the session token until it is cleared), player names kept by the service.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Unity.Services.Core;
using UnityEngine.StandIn;

namespace Unity.Services.Authentication
{
    public class SignInOptions
    {
        public bool CreateAccount { get; set; } = true;
    }

    public static class AuthenticationErrorCodes
    {
        public const int ClientInvalidUserState = 10000;
        public const int ClientNoActiveSession = 10001;
        public const int InvalidParameters = 10002;
        public const int AccountAlreadyLinked = 10003;
        public const int AccountLinkLimitExceeded = 10004;
        public const int ClientUnlinkExternalIdNotFound = 10005;
        public const int ClientInvalidProfile = 10006;
        public const int InvalidSessionToken = 10007;
        public const int InvalidProvider = 10008;
        public const int BannedUser = 10009;
    }

    public class AuthenticationException : RequestFailedException
    {
        public AuthenticationException(int errorCode, string message, Exception innerException = null) : base(errorCode, message, innerException) { }
    }

    public interface IAuthenticationService
    {
        event Action SignedIn;
        event Action SignedOut;
        event Action<RequestFailedException> SignInFailed;
        event Action Expired;

        bool IsSignedIn { get; }
        bool IsAuthorized { get; }
        bool IsExpired { get; }
        bool SessionTokenExists { get; }
        string PlayerId { get; }
        string PlayerName { get; }
        string AccessToken { get; }
        string Profile { get; }

        Task SignInAnonymouslyAsync(SignInOptions options = null);
        Task<string> UpdatePlayerNameAsync(string playerName);
        Task<string> GetPlayerNameAsync(bool autoGenerate = true);
        void SignOut(bool clearCredentials = false);
        void ClearSessionToken();
        void SwitchProfile(string profile);
    }

    public static class AuthenticationService
    {
        private static readonly LocalAuthenticationService _instance = new();

        static AuthenticationService()
        {
            Engine.Resetting += _instance.Reset;
        }

        public static IAuthenticationService Instance
        {
            get
            {
                UnityServices.EnsureInitialized("Authentication");
                return _instance;
            }
        }

        internal static string SignedInPlayerId => _instance.PlayerId;
    }

    internal sealed class LocalAuthenticationService : IAuthenticationService
    {
        private const int MaxNameLength = 50;
        private readonly Dictionary<string, string> _sessionTokens = new();   // profile -> player id
        private readonly Dictionary<string, string> _playerNames = new();     // player id -> name, kept by the service
        private readonly Random _random = new();

        public event Action SignedIn;
        public event Action SignedOut;
        public event Action<RequestFailedException> SignInFailed;
        public event Action Expired;

        public bool IsSignedIn { get; private set; }
        public bool IsAuthorized => IsSignedIn;
        /// <summary>
        /// Always false in this stub, and Expired is never raised, whereas the real service reports
        /// expiry once its access token lapses.
        /// </summary>
        public bool IsExpired => false;
        public bool SessionTokenExists => _sessionTokens.ContainsKey(Profile);
        public string PlayerId { get; private set; }
        public string PlayerName { get; private set; }
        public string AccessToken { get; private set; }
        public string Profile { get; private set; } = "default";

        public Task SignInAnonymouslyAsync(SignInOptions options = null)
        {
            if (IsSignedIn)
            {
                var e = new AuthenticationException(AuthenticationErrorCodes.ClientInvalidUserState, "Invalid state for this operation. The player is already signed in.");
                SignInFailed?.Invoke(e);
                return Task.FromException(e);
            }
            // options, and with it CreateAccount, is ignored in this stub: a profile with no
            // session token always gets a new player id, whereas the real service fails the
            // sign-in when CreateAccount is false and no account exists.
            if (!_sessionTokens.TryGetValue(Profile, out var playerId))
            {
                playerId = Guid.NewGuid().ToString("N");
                _sessionTokens[Profile] = playerId;
            }
            PlayerId = playerId;
            PlayerName = _playerNames.GetValueOrDefault(playerId);
            // A random 32-character hex string here, not the signed token the real service issues.
            AccessToken = Guid.NewGuid().ToString("N");
            IsSignedIn = true;
            SignedIn?.Invoke();
            return Task.CompletedTask;
        }

        public Task<string> UpdatePlayerNameAsync(string playerName)
        {
            if (!IsSignedIn) return Task.FromException<string>(NotSignedIn());
            if (string.IsNullOrEmpty(playerName) || playerName.Any(char.IsWhiteSpace) || playerName.Length > MaxNameLength)
            {
                return Task.FromException<string>(new AuthenticationException(AuthenticationErrorCodes.InvalidParameters,
                    $"Invalid player name: it must not be empty, contain whitespace or be longer than {MaxNameLength} characters."));
            }
            // Stored exactly as given in this stub; the real service appends a # and a numeric
            // suffix to the name it returns.
            _playerNames[PlayerId] = playerName;
            PlayerName = playerName;
            return Task.FromResult(playerName);
        }

        public Task<string> GetPlayerNameAsync(bool autoGenerate = true)
        {
            if (!IsSignedIn) return Task.FromException<string>(NotSignedIn());
            if (!_playerNames.ContainsKey(PlayerId) && autoGenerate) _playerNames[PlayerId] = $"Player{_random.Next(1000, 10000)}";
            PlayerName = _playerNames.GetValueOrDefault(PlayerId);
            return Task.FromResult(PlayerName);
        }

        public void SignOut(bool clearCredentials = false)
        {
            bool wasSignedIn = IsSignedIn;
            IsSignedIn = false;
            PlayerId = null;
            PlayerName = null;
            AccessToken = null;
            if (clearCredentials) ClearSessionToken();
            if (wasSignedIn) SignedOut?.Invoke();
        }

        public void ClearSessionToken()
        {
            if (IsSignedIn) throw new AuthenticationException(AuthenticationErrorCodes.ClientInvalidUserState, "Invalid state for this operation. The player is signed in.");
            _sessionTokens.Remove(Profile);
        }

        public void SwitchProfile(string profile)
        {
            if (IsSignedIn) throw new AuthenticationException(AuthenticationErrorCodes.ClientInvalidUserState, "Invalid state for this operation. The player must be signed out.");
            // Only emptiness and length are checked in this stub; the real service also rejects
            // characters other than letters, digits, '-' and '_'.
            if (string.IsNullOrEmpty(profile) || profile.Length > 30) throw new AuthenticationException(AuthenticationErrorCodes.ClientInvalidProfile, "Invalid profile name.");
            Profile = profile;
        }

        private static AuthenticationException NotSignedIn() =>
            new(AuthenticationErrorCodes.ClientInvalidUserState, "Invalid state for this operation. The player is not signed in.");

        internal void Reset()
        {
            IsSignedIn = false;
            PlayerId = PlayerName = AccessToken = null;
            Profile = "default";
            _sessionTokens.Clear();
            _playerNames.Clear();
        }
    }
}
