using Unity.Netcode;
using UnityEngine;

namespace Obriren.Entity.Player.Networks
{
    /// <summary>
    /// The player's replicated choices: WeaponId indexes PlayerCatalog's weapon list.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PlayerNetworkData : NetworkBehaviour
    {
        public readonly NetworkVariable<ushort> WeaponId = new(
            readPerm: NetworkVariableReadPermission.Everyone,
            writePerm: NetworkVariableWritePermission.Server);
    }
}
