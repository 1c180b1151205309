using UnityEngine;

namespace Obriren.Entity.Items
{
    /// <summary>
    /// Inspector에서 아이템을 선택할 수 있게 해주는 PropertyAttribute
    /// </summary>
    public class ItemSelectorAttribute : PropertyAttribute
    {
        /// <summary>
        /// Slot index the inspector selector is tied to; the attribute only stores it and sets no
        /// range.
        /// </summary>
        public int SlotIndex { get; }

        public ItemSelectorAttribute(int slotIndex)
        {
            SlotIndex = slotIndex;
        }
    }
}
