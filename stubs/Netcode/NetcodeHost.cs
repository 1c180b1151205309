// Stand-in for the other machines of a network session (no Netcode API): remote clients joining this
// host, a remote host to join, a transport failure, the measured round-trip time - set by the host
// program or a test.
using Unity.Netcode.Transports.UTP;
using UnityEngine.StandIn;

namespace Unity.Netcode.StandIn
{
    public static class NetcodeHost
    {
        static NetcodeHost()
        {
            Engine.Resetting += () =>
            {
                RemoteHostAvailable = false;
                RemoteClientId = 1;
            };
        }

        /// <summary>When true, StartClient connects to a host in another process (as client RemoteClientId) instead of timing out.</summary>
        public static bool RemoteHostAvailable { get; set; }
        public static ulong RemoteClientId { get; set; } = 1;

        /// <summary>A remote client connects to this host: its player prefab spawned, OnClientConnectedCallback raised. Returns its id.</summary>
        public static ulong ConnectClient() => NetworkManager.Singleton.ConnectRemoteClient();

        /// <summary>A remote client leaves this host.</summary>
        public static void DisconnectClient(ulong clientId) => NetworkManager.Singleton.DisconnectClient(clientId);

        /// <summary>The remote host this client is connected to goes away: disconnect callback and shutdown.</summary>
        public static void LoseRemoteHost()
        {
            RemoteHostAvailable = false;
            if (NetworkManager.Singleton != null) NetworkManager.Singleton.RemoteHostLost();
        }

        /// <summary>The transport fails: OnTransportFailure, then shutdown.</summary>
        public static void FailTransport()
        {
            if (NetworkManager.Singleton != null) NetworkManager.Singleton.FailTransport();
        }
    }

    /// <summary>The round-trip time in milliseconds that <see cref="UnityTransport.GetCurrentRtt"/> reports.</summary>
    public static class TransportHost
    {
        static TransportHost()
        {
            Engine.Resetting += () => Rtt = 0;
        }

        public static ulong Rtt { get; set; }
    }
}
