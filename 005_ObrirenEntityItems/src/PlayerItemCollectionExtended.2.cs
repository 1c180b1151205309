using Localization;
using Obriren.Items;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Netcode;
using UnityEngine;

namespace Obriren.Entity.Items
{
    /// <summary>
    /// Delegate signatures for item usage, inventory and hold-progress events; slotIndex names the
    /// inventory slot concerned.
    /// </summary>
    public delegate void OnActiveItemUsed(Item item, int slotIndex);
    public delegate void OnConsumableUsed(Item item);
    public delegate void OnItemAdd(Item item);
    public delegate void OnItemAddedToSlot(Item item, int slotIndex);
    /// <summary>
    /// Progress of holding the use input on a slot.
    /// </summary>
    public delegate void OnItemHoldProgress(int slotIndex, float progress);
    public delegate void OnItemRemove(Item item);
    public delegate void OnItemRemovedFromSlot(Item item, int slotIndex);
}
