using System;
using Obriren.Entity.Items;
using Obriren.Items;

namespace Obriren.Entity.Player.Items
{
    /// <summary>
    /// What one item tag does to the entity: called with isRemoving false when an item carrying
    /// the tag is consumed or equipped, and with true when it is removed.
    /// </summary>
    public sealed class ItemTagHandler<TNetworkEntity>
    {
        private readonly Action<TNetworkEntity, PlayerItemCollectionExtended, Item, ItemTagSpec, bool> _onStateChanged;

        public ItemTagHandler(Action<TNetworkEntity, PlayerItemCollectionExtended, Item, ItemTagSpec, bool> onStateChanged)
        {
            _onStateChanged = onStateChanged;
        }

        public void OnStateChanged(TNetworkEntity entity, PlayerItemCollectionExtended collection, Item item, ItemTagSpec tag, bool isRemoving)
        {
            _onStateChanged(entity, collection, item, tag, isRemoving);
        }
    }
}
