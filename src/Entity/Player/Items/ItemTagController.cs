using System.Collections.Generic;
using Obriren.Entity.Items;
using Obriren.Items;
using UnityEngine;

namespace Obriren.Entity.Player.Items
{
    /// <summary>
    /// Runs the handler of every tag an item carries (hidden tags included) on the entity that
    /// owns the item: ConsumeItem applies them, RemoveItem reverts them. Tags without a handler
    /// are skipped.
    /// </summary>
    public sealed class ItemTagController<TNetworkEntity> where TNetworkEntity : Component
    {
        private readonly TNetworkEntity _entity;
        private readonly Dictionary<ushort, ItemTagHandler<TNetworkEntity>> _handlers = new();

        public ItemTagController(TNetworkEntity entity)
        {
            _entity = entity;
        }

        public void AddHandler(ushort tagId, ItemTagHandler<TNetworkEntity> handler)
        {
            _handlers.Add(tagId, handler);
        }

        public void ConsumeItem(Item item)
        {
            Run(item, false);
        }

        public void RemoveItem(Item item)
        {
            Run(item, true);
        }

        private void Run(Item item, bool isRemoving)
        {
            // The collection is the entity's own inventory; handlers get null when it has none.
            var collection = _entity.GetComponent<PlayerItemCollectionExtended>();
            foreach (var spec in item.Specs)
            {
                if (_handlers.TryGetValue(ushort.Parse(spec.Tag.Id), out var handler))
                {
                    handler.OnStateChanged(_entity, collection, item, spec, isRemoving);
                }
            }
        }
    }
}
