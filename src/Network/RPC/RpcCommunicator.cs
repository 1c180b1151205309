/*
 * Broadcasts a code to every connected client and waits until each client's completion is set or a
 * timeout elapses. SendMessage stores the code, registers one completion source per connected
 * client id and invokes SendCodeRpc for each. SendCodeRpc forwards straight to ResponseCodeRpc,
 * which sets a completion only when the sender id and code match this instance's. The awaiters
 * dictionary is the shared state: it is cleared after every send, and Dispose cancels whatever is
 * still pending.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using Obriren.Utility;
using Unity.Netcode;

namespace Obriren.Network.RPC
{
    public sealed class RpcCommunicator<TCode> : ICommunicator<TCode>
        where TCode : unmanaged, IEquatable<TCode>
    {
        private readonly NetworkManager _networkManager;

        private readonly ulong _clientId;

        /// <summary>
        /// Holds one pending completion per client id while a send runs; meanwhile another send is
        /// refused.
        /// </summary>
        private readonly ConcurrentDictionary<ulong, TaskCompletionSource<TCode>> _awaiters = new();
        private bool _disposed;

        /// <summary>
        /// Code of the latest send; ResponseCodeRpc drops any code that is not equal to it.
        /// </summary>
        private TCode _code = default;

        private RpcCommunicator(NetworkManager networkManager, ulong clientId)
        {
            _networkManager = networkManager;
            _clientId = clientId;
        }

        public static ICommunicator<TCode> Create()
        {
            // Create must run after NetworkManager.Singleton exists, or the assertion fails.
            var networkManager = NetworkManager.Singleton
                .AssertNotNull("NetworkManager is not yet initialized.");
            var clientId = networkManager.LocalClientId;

            return new RpcCommunicator<TCode>(networkManager, clientId);
        }

        public async Task SendMessage(TCode code, int timeoutMs = 10 * 1000)
        {
            if (_disposed)
            {
                throw new InvalidOperationException("Can't raise completion of the same Awaitable twice");
            }

            // A non-empty dictionary means a send is still awaiting, so a second send is refused.
            if (!_awaiters.IsEmpty)
            {
                throw new InvalidOperationException("RPC communicator is already running.");
            }

            _code = code;

            var connectedClients = _networkManager.ConnectedClients;
            // The local client id must itself be among the connected clients before anything is
            // sent.
            if (!connectedClients.ContainsKey(_clientId))
            {
                throw new InvalidOperationException($"Unknown client: {_clientId}");
            }

            foreach (var clientId in connectedClients.Keys)
            {
                _awaiters.TryAdd(clientId, new TaskCompletionSource<TCode>());
                SendCodeRpc(_clientId, clientId, code);
            }

            // Example: with three clients and timeoutMs 10000, the send returns once all three
            // completions are set; if only two are set after ten seconds, the delay wins and a
            // TimeoutException follows.
            var allReceived = Task.WhenAll(_awaiters.Values.Select(source => source.Task));
            var timeoutTask = Task.Delay(timeoutMs);

            var result = await Task.WhenAny(allReceived, timeoutTask);
            // Cleared in both outcomes so the next SendMessage passes the IsEmpty check.
            _awaiters.Clear();
            if (result == timeoutTask)
            {
                throw new TimeoutException($"RPC timed out for code {_code}");
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            // Pending sends see their completions cancelled rather than left hanging.
            foreach (var source in _awaiters.Values)
            {
                source.TrySetCanceled();
            }

            _awaiters.Clear();
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void SendCodeRpc(ulong senderId, ulong clientId, TCode code)
        {
            ResponseCodeRpc(senderId, clientId, code);
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void ResponseCodeRpc(ulong senderId, ulong clientId, TCode code)
        {
            // Replies for another sender's send, or for a stale code, are ignored.
            if (senderId != _clientId || !_code.Equals(code))
            {
                return;
            }

            if (!_awaiters.TryGetValue(clientId, out var source))
            {
                return;
            }

            source.TrySetResult(code);
        }
    }
}
