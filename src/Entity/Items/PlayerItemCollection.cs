/*
 * Keeps a player's items in sync as numeric ids in a NetworkList that only the owner writes. Every
 * peer rebuilds its local Item list from those ids whenever the list changes, using an ItemLoader
 * that is bound or found in the scene, then raises remove and add events for the difference.
 * Listeners live in plain lists behind custom event accessors.
 */
using Obriren.Items;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace Obriren.Entity.Items
{
    [DisallowMultipleComponent]
    /// <summary>
    /// 玩家物品集合 - 管理玩家的物品列表
    /// </summary>
    public sealed partial class PlayerItemCollection : NetworkBehaviour
    {
        public event OnItemAdd OnItemAdd
        {
            add
            {
                // Duplicates are allowed, so a listener added twice is called twice.
                _itemAddListeners.Add(value);
            }
            remove
            {
                _ = _itemAddListeners.Remove(value);
            }
        }
        public event OnItemRemove OnItemRemove
        {
            add
            {
                _itemRemoveListeners.Add(value);
            }
            remove
            {
                _ = _itemRemoveListeners.Remove(value);
            }
        }

        private readonly NetworkList<ushort> _itemIds = new(
            readPerm: NetworkVariableReadPermission.Everyone,
            writePerm: NetworkVariableWritePermission.Owner);
        private ItemLoader _itemLoader;
        private List<Item> _items;

        void Awake()
        {
            _itemIds.OnListChanged += HandleNetworkEvent;
            _items = new List<Item>();
        }

        void Start()
        {
            if (_itemLoader == null)
            {
                _itemLoader = FindAnyObjectByType<ItemLoader>();
            }
        }

        /// <summary>
        /// 网络对象销毁时清理
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();
            
            // 取消网络变量监听
            _itemIds.OnListChanged -= HandleNetworkEvent;
            
            // 清空物品列表
            _items.Clear();
            _items = null;
        }

        public void BindItemLoader(ItemLoader itemLoader) =>
            _itemLoader = itemLoader;

        public void AddItem(Item item)
        {
            if (!IsOwner) { return; }
            // Item ids must parse as ushort; any other id makes Parse throw.
            var itemId = ushort.Parse(item.Id);
            _itemIds.Add(itemId);
        }

        public void RemoveItem(Item item)
        {
            if (!IsOwner) { return; }
            var itemId = ushort.Parse(item.Id);
            // Removes a single occurrence when the same id is held more than once.
            _ = _itemIds.Remove(itemId);
        }

        public IEnumerable<Item> GetItems() => _items;

        /// <summary>
        /// Rebuilds the item list from the synced ids, then tells the listeners which items went
        /// and which came (items are equal by id).
        /// </summary>
        private void HandleNetworkEvent(NetworkListEvent<ushort> changeEvent)
        {
            if (_itemLoader == null)
            {
                _itemLoader = FindAnyObjectByType<ItemLoader>();
            }

            var removedItems = new List<Item>(_items);
            var addedItems = new List<Item>();
            // Each id is looked up as its decimal string, so ids must round-trip through ushort
            // unchanged.
            _items = _itemIds.Select(itemId => _itemLoader[itemId.ToString()]).ToList();
            foreach (var item in _items)
            {
                // Example: before [3,3,7], after [3,7]: matching removes one 3 and the 7 from the
                // copy, leaving one 3, so one remove event fires and no add events.
                if (!removedItems.Remove(item))
                {
                    addedItems.Add(item);
                }
            }

            // Remove events are raised before add events.
            removedItems.ForEach(InvokeItemRemoveListeners);
            addedItems.ForEach(InvokeItemAddListeners);
        }

        private readonly List<OnItemAdd> _itemAddListeners = new List<OnItemAdd>();
        private readonly List<OnItemRemove> _itemRemoveListeners = new List<OnItemRemove>();

        private void InvokeItemAddListeners(Item item)
        {
            foreach (var listener in _itemAddListeners)
            {
                listener(item);
            }
        }
        private void InvokeItemRemoveListeners(Item item)
        {
            foreach (var listener in _itemRemoveListeners)
            {
                listener(item);
            }
        }
    }
}
