namespace Obriren.Items {
    /// <summary>
    /// What an item is, read from the tags it carries: tag "2" (UsableItem) makes it a consumable,
    /// tag "0" (ActiveItem) an active item, and its madness tag "8".."12" gives its rarity (an item
    /// without one is Common).
    /// </summary>
    public static class ItemRules {
        private const string ActiveItemTagId = "0";
        private const string UsableItemTagId = "2";
        private const ushort CommonMadnessItemTagId = 8;

        public static bool IsConsumable(this Item item) => HasTag(item, UsableItemTagId);

        public static bool IsActiveItem(this Item item) => HasTag(item, ActiveItemTagId);

        public static ItemRarity GetRarity(this Item item) {
            foreach (var spec in item.Specs) {
                var rarity = ushort.Parse(spec.Tag.Id) - CommonMadnessItemTagId;
                if (rarity >= (int)ItemRarity.Common && rarity <= (int)ItemRarity.Legendary) {
                    return (ItemRarity)rarity;
                }
            }
            return ItemRarity.Common;
        }

        private static bool HasTag(Item item, string tagId) {
            foreach (var spec in item.Specs) {
                if (spec.Tag.Id == tagId) {
                    return true;
                }
            }
            return false;
        }
    }
}
