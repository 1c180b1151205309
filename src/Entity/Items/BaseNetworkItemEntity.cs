using Unity.Netcode;

namespace Obriren.Entity.Items
{
    /// <summary>
    /// A network entity that NetworkItemEntitySpawnerExtended spawns from its entity prefabs.
    /// </summary>
    public abstract class BaseNetworkItemEntity : NetworkBehaviour
    {
    }
}
