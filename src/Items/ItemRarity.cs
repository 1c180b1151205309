/*
 * Five rarity tiers, explicitly numbered from Common 0 up to Legendary 4.
 */
namespace Obriren.Items
{
    public enum ItemRarity
    {
        Common = 0,
        Uncommon = 1,
        Rare = 2,
        Epic = 3,
        Legendary = 4,
    }
}
