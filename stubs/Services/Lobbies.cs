// Stand-in for Unity Gaming Services' Lobby: only what the obsolete LobbyManager names. The project
// uses Multiplayer sessions instead, so every call fails as an unavailable service would.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.Core;
using Unity.Services.Lobbies.Models;

namespace Unity.Services.Lobbies.Models
{
    public class DataObject
    {
        public enum VisibilityOptions { Public, Member, Private }

        public DataObject(VisibilityOptions visibility, string value)
        {
            Visibility = visibility;
            Value = value;
        }

        public VisibilityOptions Visibility { get; }
        public string Value { get; }
    }

    public class PlayerDataObject
    {
        public enum VisibilityOptions { Public, Member, Private }

        public PlayerDataObject(VisibilityOptions visibility, string value)
        {
            Visibility = visibility;
            Value = value;
        }

        public VisibilityOptions Visibility { get; }
        public string Value { get; }
    }

    public class Player
    {
        public string Id { get; set; }
        public Dictionary<string, PlayerDataObject> Data { get; set; }
    }

    public class Lobby
    {
        public string Id { get; set; }
        public string LobbyCode { get; set; }
        public string Name { get; set; }
        public string HostId { get; set; }
        public int MaxPlayers { get; set; }
        public bool IsPrivate { get; set; }
        public List<Player> Players { get; set; } = new();
        public Dictionary<string, DataObject> Data { get; set; } = new();
    }
}

namespace Unity.Services.Lobbies
{
    public class LobbyServiceException : RequestFailedException
    {
        public LobbyServiceException(int errorCode, string message) : base(errorCode, message) { }
    }

    public class CreateLobbyOptions
    {
        public bool? IsPrivate { get; set; }
        public Player Player { get; set; }
        public Dictionary<string, DataObject> Data { get; set; }
    }

    public class JoinLobbyByCodeOptions
    {
        public Player Player { get; set; }
    }

    public class UpdatePlayerOptions
    {
        public Dictionary<string, PlayerDataObject> Data { get; set; }
    }

    public class UpdateLobbyOptions
    {
        public Dictionary<string, DataObject> Data { get; set; }
    }

    public interface ILobbyChanges
    {
        void ApplyToLobby(Lobby lobby);
    }

    public interface ILobbyEvents
    {
        Task UnsubscribeAsync();
    }

    public class LobbyEventCallbacks
    {
        /// <summary>
        /// Never raised in this stub, since SubscribeToLobbyEventsAsync always fails.
        /// </summary>
        public event Action<ILobbyChanges> LobbyChanged;
    }

    public interface ILobbyService
    {
        Task<Lobby> CreateLobbyAsync(string lobbyName, int maxPlayers, CreateLobbyOptions options = default);
        Task<Lobby> JoinLobbyByCodeAsync(string lobbyCode, JoinLobbyByCodeOptions options = default);
        Task<Lobby> GetLobbyAsync(string lobbyId);
        Task<Lobby> UpdateLobbyAsync(string lobbyId, UpdateLobbyOptions options);
        Task<Lobby> UpdatePlayerAsync(string lobbyId, string playerId, UpdatePlayerOptions options);
        Task RemovePlayerAsync(string lobbyId, string playerId);
        Task SendHeartbeatPingAsync(string lobbyId);
        Task<ILobbyEvents> SubscribeToLobbyEventsAsync(string lobbyId, LobbyEventCallbacks callbacks);
    }

    public static class LobbyService
    {
        public static ILobbyService Instance { get; } = new UnavailableLobbyService();
    }

    internal sealed class UnavailableLobbyService : ILobbyService
    {
        private static Task<T> Fail<T>() => Task.FromException<T>(
            new LobbyServiceException(CommonErrorCodes.ServiceUnavailable, "The Lobby service is not available in the stand-in; sessions go through MultiplayerService."));

        public Task<Lobby> CreateLobbyAsync(string lobbyName, int maxPlayers, CreateLobbyOptions options = default) => Fail<Lobby>();
        public Task<Lobby> JoinLobbyByCodeAsync(string lobbyCode, JoinLobbyByCodeOptions options = default) => Fail<Lobby>();
        public Task<Lobby> GetLobbyAsync(string lobbyId) => Fail<Lobby>();
        public Task<Lobby> UpdateLobbyAsync(string lobbyId, UpdateLobbyOptions options) => Fail<Lobby>();
        public Task<Lobby> UpdatePlayerAsync(string lobbyId, string playerId, UpdatePlayerOptions options) => Fail<Lobby>();
        public Task RemovePlayerAsync(string lobbyId, string playerId) => Fail<bool>();
        public Task SendHeartbeatPingAsync(string lobbyId) => Fail<bool>();
        public Task<ILobbyEvents> SubscribeToLobbyEventsAsync(string lobbyId, LobbyEventCallbacks callbacks) => Fail<ILobbyEvents>();
    }
}
