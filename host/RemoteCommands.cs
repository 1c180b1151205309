// The host's "remote" commands: what the other machines do (other players' sessions, players
// joining and leaving this one, the transport's round trip and failure), through the stand-ins'
// own drivers (ServicesHost, NetcodeHost, TransportHost), as those players and networks would.
//   remote room NAME [max=N] [private] [locked] [key=value ...]   a room hosted by another player (key=value: its player properties)
//   remote delete NAME                                              the service deletes that room
//   remote join [key=value ...]                                     another player joins this machine's room (and its network)
//   remote set PLAYER key=value ...                                 that player (its id or Nickname) saves its properties
//   remote leave PLAYER                                             that player (its id or Nickname) leaves
//   remote rtt MS                                                   the round trip the transport measures
//   remote transport-fail                                           the transport fails
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Unity.Netcode;
using Unity.Netcode.StandIn;
using Unity.Services.Multiplayer;
using Unity.Services.StandIn;

namespace Obriren.Host
{
    internal static class RemoteCommands
    {
        public static void Register(Dictionary<string, Action<string[], TextWriter>> handlers)
        {
            handlers["remote"] = (a, o) =>
            {
                try { Remote(string.Join(" ", a.Skip(1)).Split(' ', StringSplitOptions.RemoveEmptyEntries), o); }
                catch (SessionException e) { o.WriteLine($"remote: {e.Error}: {e.Message}"); }
            };
        }

        private static void Remote(string[] a, TextWriter o)
        {
            if (a.Length == 0) throw new ArgumentException("remote room|delete|join|set|leave|rtt|transport-fail");
            var words = a.Skip(1).Where(w => !w.Contains('=')).ToList();
            var properties = a.Skip(1).Where(w => w.Contains('=')).Select(w => w.Split('=', 2)).ToDictionary(p => p[0], p => p[1]);
            switch (a[0])
            {
                case "room":
                    int max = properties.Remove("max", out var m) ? int.Parse(m, CultureInfo.InvariantCulture) : 4;
                    var room = ServicesHost.CreateRemoteSession(words[0], max, words.Contains("private"), words.Contains("locked"),
                        hostPlayerProperties: properties.Count > 0 ? properties : null);
                    o.WriteLine($"remote room '{room.Name}' code {room.Code} ({room.PlayerCount}/{room.MaxPlayers}{(room.IsPrivate ? ", private" : "")}{(room.IsLocked ? ", locked" : "")})");
                    break;
                case "delete":
                    ServicesHost.DeleteSession(ServicesHost.Sessions.FirstOrDefault(s => s.Name == words[0]) ?? throw new ArgumentException($"no room '{words[0]}'"));
                    o.WriteLine($"remote room '{words[0]}' deleted");
                    break;
                case "join":
                    var mine = MultiplayerService.Instance.Sessions.Values.FirstOrDefault() ?? throw new ArgumentException("this machine is in no room");
                    string id = ServicesHost.AddRemotePlayer(mine, properties);
                    var network = NetworkManager.Singleton;
                    string client = network != null && network.IsServer ? $", network client {NetcodeHost.ConnectClient()}" : "";
                    o.WriteLine($"remote player {id} joined '{mine.Name}'{client}");
                    break;
                case "set":
                    ServicesHost.SetRemotePlayerProperties(Joined(), PlayerId(words[0]), properties);
                    break;
                case "leave":
                    ServicesHost.RemoveRemotePlayer(Joined(), PlayerId(words[0]));
                    break;
                case "rtt":
                    TransportHost.Rtt = ulong.Parse(words[0], CultureInfo.InvariantCulture);
                    break;
                case "transport-fail":
                    NetcodeHost.FailTransport();
                    break;
                default:
                    throw new ArgumentException($"unknown remote command '{a[0]}'");
            }
        }

        private static string PlayerId(string idOrNickname) =>
            Joined().Players.FirstOrDefault(p => p.Id == idOrNickname
                || p.Properties != null && p.Properties.TryGetValue("Nickname", out var n) && n.Value == idOrNickname)?.Id
            ?? throw new ArgumentException($"no player '{idOrNickname}' in the room");

        private static ISession Joined() =>
            MultiplayerService.Instance.Sessions.Values.FirstOrDefault() ?? throw new ArgumentException("this machine is in no room");
    }
}
