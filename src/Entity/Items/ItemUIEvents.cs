using System;
using Obriren.Items;
using UnityEngine;

namespace Obriren.Entity.Items
{
    /// <summary>
    /// Joins the world items and the item UI without either knowing the other: the interaction
    /// shows and hides the info of the nearest item, the UI's buttons request a pickup or a
    /// removal of it.
    /// </summary>
    public static class ItemUIEvents
    {
        public static event Action OnRequestPickup;
        public static event Action OnRequestRemove;
        public static event Action<Item, Vector3> OnShowItemInfo;
        public static event Action OnHideItemInfo;

        public static void ShowItemInfo(Item item, Vector3 worldPosition) => OnShowItemInfo?.Invoke(item, worldPosition);

        public static void HideItemInfo() => OnHideItemInfo?.Invoke();

        public static void RequestPickup() => OnRequestPickup?.Invoke();

        public static void RequestRemove() => OnRequestRemove?.Invoke();
    }
}
