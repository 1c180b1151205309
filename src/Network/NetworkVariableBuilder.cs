/*
 * Static entry point that returns a new builder for a network variable of type T.
 */
using Unity.Netcode;

namespace Obriren.Network
{
    public static class NetworkVariableBuilder
    {
        public static INetworkVariableBuilder<T> Create<T>() 
        {
            return new NetworkVariableBuilder<T>();
        }
    }
}
