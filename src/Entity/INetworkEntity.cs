/*
 * Exposes an entity's Netcode NetworkObject through one common interface.
 */
using Unity.Netcode;

namespace Obriren.Entity
{
    public interface INetworkEntity
    {
        NetworkObject NetworkObject { get; }
    }
}
