// Stand-in for the other players of the session service (no Unity Gaming Services API): sessions they
// host, players joining, changing properties and leaving - driven by the host program or a test.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode.StandIn;
using Unity.Services.Multiplayer;

namespace Unity.Services.StandIn
{
    public static class ServicesHost
    {
        /// <summary>Every live session the stand-in service holds.</summary>
        public static IReadOnlyList<ISession> Sessions => MultiplayerService.Service.All.Cast<ISession>().ToList();

        /// <summary>A session hosted by another player (a new player id). With a network, joining it connects this machine as client.</summary>
        public static ISession CreateRemoteSession(string name, int maxPlayers = 4, bool isPrivate = false, bool isLocked = false, bool withNetwork = true,
            IDictionary<string, string> sessionProperties = null, IDictionary<string, string> hostPlayerProperties = null)
        {
            var options = new SessionOptions
            {
                Name = name,
                MaxPlayers = maxPlayers,
                IsPrivate = isPrivate,
                IsLocked = isLocked,
                SessionProperties = sessionProperties?.ToDictionary(kv => kv.Key, kv => new SessionProperty(kv.Value)) ?? new(),
            };
            if (withNetwork) options.WithRelayNetwork();
            var hostId = NewPlayerId();
            var session = MultiplayerService.Service.NewSession(options, null, hostId);
            session.AddPlayer(new Player(hostId, ToPlayerProperties(hostPlayerProperties)), local: true);
            return session;
        }

        /// <summary>Another player joins the session (PlayerJoined, Changed); returns its player id.</summary>
        public static string AddRemotePlayer(ISession session, IDictionary<string, string> playerProperties = null)
        {
            var s = Live(session);
            if (s.IsLocked) throw new SessionException("The session is locked.", SessionError.SessionLocked);
            if (s.AvailableSlots <= 0) throw new SessionException("The session is full.", SessionError.SessionFull);
            var id = NewPlayerId();
            s.AddPlayer(new Player(id, ToPlayerProperties(playerProperties)), local: false);
            return id;
        }

        /// <summary>Another player saves its properties (PlayerPropertiesChanged, Changed).</summary>
        public static void SetRemotePlayerProperties(ISession session, string playerId, IDictionary<string, string> properties)
        {
            var s = Live(session);
            var player = s.Find(playerId) ?? throw new ArgumentException($"Player {playerId} is not in the session.");
            foreach (var kv in properties) player.SetProperty(kv.Key, kv.Value == null ? null : new PlayerProperty(kv.Value, VisibilityPropertyOptions.Public));
            s.RemoteCommit(player);
        }

        /// <summary>Another player leaves (PlayerLeaving, PlayerHasLeft, Changed; SessionHostChanged if it hosted). When it hosted the
        /// network this machine is a client of, that connection is lost.</summary>
        public static void RemoveRemotePlayer(ISession session, string playerId)
        {
            var s = Live(session);
            if (s.Find(playerId) == null) throw new ArgumentException($"Player {playerId} is not in the session.");
            bool hostLeft = s.Host == playerId;
            s.RemovePlayer(playerId, local: false);
            if (hostLeft && s.Network != SessionNetwork.None && s.IsMember(Authentication.AuthenticationService.SignedInPlayerId)) NetcodeHost.LoseRemoteHost();
        }

        /// <summary>The session is deleted by the service (Deleted for its members; their network stops).</summary>
        public static void DeleteSession(ISession session) => MultiplayerService.Service.Delete(Live(session));

        private static Session Live(ISession session)
        {
            if (session is not Session s || s.IsDeleted) throw new ArgumentException("Not a live session of the stand-in service.");
            return s;
        }

        private static string NewPlayerId() => Guid.NewGuid().ToString("N");

        private static Dictionary<string, PlayerProperty> ToPlayerProperties(IDictionary<string, string> properties) =>
            properties?.ToDictionary(kv => kv.Key, kv => new PlayerProperty(kv.Value, VisibilityPropertyOptions.Public));
    }
}
