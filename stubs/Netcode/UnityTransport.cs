// Stand-in for Netcode's NetworkTransport and Unity Transport (UTP): connection and relay settings
// kept; the round-trip time is the value the stand-in's TransportHost is given (0 by default), which
// a client has only on its connection to the server.
using System;
using Unity.Netcode.StandIn;
using Unity.Networking.Transport.Relay;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkTransport : MonoBehaviour
    {
        public abstract ulong GetCurrentRtt(ulong clientId);
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
        [Serializable]
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public ConnectionAddressData ConnectionData = new() { Address = "127.0.0.1", Port = 7777 };
        public int MaxConnectAttempts = 60;
        public int ConnectTimeoutMS = 1000;

        [field: NonSerialized] public RelayServerData RelayServerData { get; private set; }

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress };
        }

        public void SetRelayServerData(RelayServerData serverData) => RelayServerData = serverData;

        public override ulong GetCurrentRtt(ulong clientId) =>
            NetworkManager.Singleton.IsServer || clientId == NetworkManager.ServerClientId ? TransportHost.Rtt : 0;
    }
}

namespace Unity.Networking.Transport.Relay
{
    public struct RelayServerData
    {
        public RelayServerData(string host, ushort port, byte[] allocationId, byte[] connectionData, byte[] hostConnectionData, byte[] key, bool isSecure, bool isWebSocket = false)
        {
            Host = host;
            Port = port;
            AllocationId = allocationId;
            ConnectionData = connectionData;
            HostConnectionData = hostConnectionData;
            Key = key;
            IsSecure = isSecure;
            IsWebSocket = isWebSocket;
        }

        public string Host { get; }
        public ushort Port { get; }
        public byte[] AllocationId { get; }
        public byte[] ConnectionData { get; }
        public byte[] HostConnectionData { get; }
        public byte[] Key { get; }
        public bool IsSecure { get; }
        public bool IsWebSocket { get; }
    }
}
