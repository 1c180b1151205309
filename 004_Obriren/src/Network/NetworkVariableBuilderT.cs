using Unity.Netcode;

namespace Obriren.Network
{
    /// <summary>
    /// Starts from default(T), everyone reads and the server writes (Netcode's own defaults); each
    /// step replaces one of them.
    /// </summary>
    public class NetworkVariableBuilder<T> : INetworkVariableBuilder<T>
    {
        private T _value;
        private NetworkVariableReadPermission _readPermission = NetworkVariableReadPermission.Everyone;
        private NetworkVariableWritePermission _writePermission = NetworkVariableWritePermission.Server;

        public INetworkVariableBuilder<T> WithValue(T value)
        {
            _value = value;
            return this;
        }

        public INetworkVariableBuilder<T> WithReadPermission(NetworkVariableReadPermission readPermission)
        {
            _readPermission = readPermission;
            return this;
        }

        public INetworkVariableBuilder<T> WithWritePermission(NetworkVariableWritePermission writePermission)
        {
            _writePermission = writePermission;
            return this;
        }

        public NetworkVariable<T> Build()
        {
            return NetworkVariableProvider.Create(_value, _readPermission, _writePermission);
        }
    }
}
