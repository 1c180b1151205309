// Stand-in for Unity Gaming Services' Relay: only what the obsolete RelayManager names. The project
// uses Multiplayer sessions with a relay network instead, so every call fails as an unavailable service would.
using System;
using System.Threading.Tasks;
using Unity.Networking.Transport.Relay;
using Unity.Services.Core;
using Unity.Services.Relay.Models;

namespace Unity.Services.Relay.Models
{
    public class RelayServer
    {
        public string IpV4 { get; set; }
        public int Port { get; set; }
    }

    public class Allocation
    {
        public Guid AllocationId { get; set; }
        public byte[] AllocationIdBytes { get; set; }
        public byte[] ConnectionData { get; set; }
        public byte[] Key { get; set; }
        public RelayServer RelayServer { get; set; }
    }

    public class JoinAllocation : Allocation
    {
        public byte[] HostConnectionData { get; set; }
    }
}

namespace Unity.Services.Relay
{
    public class RelayServiceException : RequestFailedException
    {
        public RelayServiceException(int errorCode, string message) : base(errorCode, message) { }
    }

    public static class AllocationUtils
    {
        /// <summary>
        /// The stub always reads the address and port from RelayServer, giving a null address and
        /// port 0 when RelayServer is missing. The Relay SDK instead picks the endpoint that
        /// matches connectionType from the allocation's server endpoints.
        /// </summary>
        public static RelayServerData ToRelayServerData(Allocation allocation, string connectionType) =>
            new(allocation.RelayServer?.IpV4, (ushort)(allocation.RelayServer?.Port ?? 0), allocation.AllocationIdBytes, allocation.ConnectionData,
                (allocation as JoinAllocation)?.HostConnectionData ?? allocation.ConnectionData, allocation.Key, connectionType == "dtls" || connectionType == "wss", connectionType == "wss");
    }

    public interface IRelayService
    {
        Task<Allocation> CreateAllocationAsync(int maxConnections, string region = null);
        Task<string> GetJoinCodeAsync(Guid allocationId);
        Task<JoinAllocation> JoinAllocationAsync(string joinCode);
    }

    public static class RelayService
    {
        public static IRelayService Instance { get; } = new UnavailableRelayService();
    }

    internal sealed class UnavailableRelayService : IRelayService
    {
        private static Task<T> Fail<T>() => Task.FromException<T>(
            new RelayServiceException(CommonErrorCodes.ServiceUnavailable, "The Relay service is not available in the stand-in; sessions get their relay network through MultiplayerService."));

        public Task<Allocation> CreateAllocationAsync(int maxConnections, string region = null) => Fail<Allocation>();
        public Task<string> GetJoinCodeAsync(Guid allocationId) => Fail<string>();
        public Task<JoinAllocation> JoinAllocationAsync(string joinCode) => Fail<JoinAllocation>();
    }
}
