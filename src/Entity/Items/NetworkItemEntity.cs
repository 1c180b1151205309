using Obriren.Items;
using Unity.Netcode;
using UnityEngine;

namespace Obriren.Entity.Items
{
    /// <summary>
    /// An item lying in the world. The server sets the item before the spawn; its id is replicated,
    /// so every peer resolves the same Item through its ItemLoader.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(NetworkObject))]
    public sealed class NetworkItemEntity : BaseNetworkItemEntity
    {
        /// <summary>
        /// 0 until the server has set the item.
        /// </summary>
        private readonly NetworkVariable<ushort> _itemId = new(
            readPerm: NetworkVariableReadPermission.Everyone,
            writePerm: NetworkVariableWritePermission.Server);

        private ItemLoader _itemLoader;
        private Item _pendingItem;

        /// <summary>
        /// Null until the entity is spawned with an item.
        /// </summary>
        public Item Item { get; private set; }

        public void BindItemLoader(ItemLoader itemLoader) =>
            _itemLoader = itemLoader;

        /// <summary>
        /// Server: the item this entity carries once it is spawned.
        /// </summary>
        public void SetPendingItem(Item item) =>
            _pendingItem = item;

        public override void OnNetworkSpawn()
        {
            if (IsServer && _pendingItem != null)
            {
                _itemId.Value = ushort.Parse(_pendingItem.Id);
                _pendingItem = null;
            }

            _itemId.OnValueChanged += OnItemIdChanged;
            ResolveItem(_itemId.Value);
        }

        public override void OnNetworkDespawn()
        {
            _itemId.OnValueChanged -= OnItemIdChanged;
        }

        private void OnItemIdChanged(ushort previousValue, ushort newValue) =>
            ResolveItem(newValue);

        private void ResolveItem(ushort itemId)
        {
            if (itemId == 0)
            {
                Item = null;
                return;
            }

            if (_itemLoader == null)
            {
                _itemLoader = FindAnyObjectByType<ItemLoader>();
            }
            Item = _itemLoader[itemId.ToString()];
        }
    }
}
