using Unity.Netcode;

namespace Obriren.Network
{
    /// <summary>
    /// Collects a NetworkVariable's start value and permissions step by step, then builds it.
    /// </summary>
    public interface INetworkVariableBuilder<T>
    {
        INetworkVariableBuilder<T> WithValue(T value);
        INetworkVariableBuilder<T> WithReadPermission(NetworkVariableReadPermission readPermission);
        INetworkVariableBuilder<T> WithWritePermission(NetworkVariableWritePermission writePermission);
        NetworkVariable<T> Build();
    }
}
