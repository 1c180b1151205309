/*
 * Gives each item entity a server-written, network-synced id: on spawn the server copies a value
 * preset by the spawner, or uses this object's own NetworkObjectId when none was set.
 */
using Unity.Netcode;
using UnityEngine;

namespace Obriren.Entity.Items
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkObject))]
    /// <summary>
    /// 网络物品实例ID - 用于网络同步和唯一标识的物品实例ID
    /// </summary>
    public class NetworkItemInstanceId : NetworkBehaviour
    {
        public readonly NetworkVariable<ulong> PreservedInstanceId = new(
            readPerm: NetworkVariableReadPermission.Everyone,
            writePerm: NetworkVariableWritePermission.Server);

        /// <summary>
        /// Not synced; it only takes effect when set on the server before spawn, and 0 means none.
        /// </summary>
        [System.NonSerialized]
        public ulong ServerOnly_InstanceIdToPreserve = 0;

        public override void OnNetworkSpawn()
        {
            if (!IsServer) return;
            if (ServerOnly_InstanceIdToPreserve != 0)
            {
                PreservedInstanceId.Value = ServerOnly_InstanceIdToPreserve;
            }
            else
            {
                PreservedInstanceId.Value = this.NetworkObjectId;
            }
        }
    }
}
