/*
 * Holds the master data for an item tag: its id and a localized description. Equality and hashing
 * compare only the id, so tags with the same id are treated as one, even across different
 * instances.
 */
using System;
using Obriren.Localization;

namespace Obriren.Items {
    /// <summary>
    /// アイテムに付けるタグのマスタ情報
    /// </summary>
    public sealed class ItemTag : IEquatable<ItemTag> {
        private readonly string _id;
        private readonly ILocalizationRenderer _description;

        public ItemTag(string id, ILocalizationRenderer description) {
            this._id = id;
            this._description = description;
        }

        public string Id => _id;
        public ILocalizationRenderer Description => _description;

        public bool Equals(ItemTag other) {
            if (other == null) {
                return false;
            }
            if (ReferenceEquals(this, other)) {
                return true;
            }
            // The id alone decides equality, and the description is ignored, which keeps Equals
            // consistent with GetHashCode.
            return _id == other._id;
        }

        public override bool Equals(object obj) {
            return Equals(obj as ItemTag);
        }

        public override int GetHashCode() {
            return HashCode.Combine(_id);
        }
    }
}
