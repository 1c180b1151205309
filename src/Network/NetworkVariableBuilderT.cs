/*
 * Implements the builder interface with an empty body and no members.
 */
namespace Obriren.Network
{
    public class NetworkVariableBuilder<T> : INetworkVariableBuilder<T>
    {
    }
}
