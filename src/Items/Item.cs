/*
 * Represents an item identified by its id, with a localized name, an array of tag specs and a set
 * of tag ids that are hidden from the player. GetSpecs filters specs by checking each spec's tag
 * id against that hidden set. The icon getter calls Resources.Load with the stored path on each
 * access. Equality and hashing use only the id, so two instances with the same id are equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Obriren.Localization;

namespace Obriren.Items {
    public sealed class Item : IEquatable<Item> {
        private readonly string _id;
        private readonly ILocalizationRenderer _name;
        private readonly ItemTagSpec[] _specs;
        private readonly HashSet<string> _invisibleTagIds;
        private readonly string _icon;

        public Item(string id, ILocalizationRenderer name, ItemTagSpec[] specs, IEnumerable<string> invisibleTagIds, string icon) {
            this._id = id;
            this._name = name;
            this._icon = icon;
            this._specs = specs;
            // Copying into a new HashSet merges duplicate ids and gives constant-time lookups
            // during filtering, and later changes to the caller's sequence have no effect.
            this._invisibleTagIds = new HashSet<string>(invisibleTagIds);
        }

        public string Id => _id;
        public ILocalizationRenderer Name => _name;
        public IEnumerable<ItemTagSpec> Specs => _specs;

        public Sprite Icon {
            get {
                return Resources.Load<Sprite>(_icon);
            }
        }

        /// <summary>
        /// isInvisibleがついていないものを返します。
        /// </summary>
        /// <param name="includesInvisible">
        /// <see langword="true"/>ならIsInvisibleがついたものも含みます。
        /// <see langword="false"/>ならIsInvisibleがついたものを含まず、
        /// すなわちプレイヤーに見せていいもののみを返します
        /// </param>
        public IEnumerable<ItemTagSpec> GetSpecs(bool includesInvisible = true) {
            if (false == includesInvisible) {
                // The filter is lazy and runs when the result is enumerated. For example, specs
                // tagged "a" and "b" with hidden ids {"b"} yield only the "a" spec.
                return _specs.Where(spec => false == _invisibleTagIds.Contains(spec.Tag.Id));
            }
            return _specs;
        }

        public bool Equals(Item other) {
            if (other == null) {
                return false;
            }
            if (ReferenceEquals(this, other)) {
                return true;
            }
            return _id == other._id;
        }

        public override bool Equals(object obj) {
            return Equals(obj as Item);
        }

        public override int GetHashCode() {
            return HashCode.Combine(_id);
        }
    }
}
