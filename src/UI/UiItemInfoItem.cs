/*
 * UI item that shows an item's info text and tag text. Init runs the base setup, then binds the
 * text and image enums so SetItemInfo can look up its labels by those enum values.
 */
using System.Threading.Tasks;
using TMPro;

namespace Obriren.UI
{
    public class UiItemInfoItem : UiBase
    {
        #region Enum

        private enum ImageList
        {
            BackgroundImage
        }

        private enum TextList
        {
            ItemInfoText,
            ItemITagText
        }

        #endregion Enum

        #region 초기화 메서드

        public override async Task<bool> Init()
        {
            // If base setup fails, nothing is bound and false is returned, so SetItemInfo should
            // not be called on this item.
            if (await base.Init() == false)
                return false;

            BindText(typeof(TextList));
            BindImage(typeof(ImageList));

            return true;
        }

        #endregion

        public void SetItemInfo(string itemInfo, string itemTag)
        {
            // Both texts are replaced on every call; call only after Init has bound TextList.
            GetText(TextList.ItemInfoText).text = itemInfo;
            GetText(TextList.ItemITagText).text = itemTag;
        }
    }
}
