using System;
using System.Threading.Tasks;

namespace Obriren.Network.RPC
{
    /// <summary>
    /// Sends a code to the other peers; the task completes when they have answered and fails after
    /// the timeout. Disposing cancels a send still waiting.
    /// </summary>
    public interface ICommunicator<TCode> : IDisposable
    {
        Task SendMessage(TCode code, int timeoutMs = 10000);
    }
}
