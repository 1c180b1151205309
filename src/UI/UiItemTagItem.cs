/*
 * UI item for one item tag, with a level text, an icon and a description panel that is visible
 * only while the pointer is over the icon. Init binds the enums, adds PointerEnter and PointerExit
 * handlers on the icon image and hides the panel to start. SetTagAttribute fills both texts and
 * loads the icon sprite from Resources by path.
 */
using System.Threading.Tasks;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Obriren.UI
{
    public class UiItemTagItem : UiBase
    {
        #region Enum

        private enum ImageList
        {
            TagIconImage
        }

        private enum TextList
        {
            TagLevelText,
            TagDescriptionText
        }

        private enum GameObjectList
        {
            DescriptionBackground
        }

        #endregion Enum

        #region 초기화 메서드

        public override async Task<bool> Init()
        {
            if (await base.Init() == false)
                return false;

            BindText(typeof(TextList));
            BindImage(typeof(ImageList));
            BindObject(typeof(GameObjectList));

            // Enter and exit are bound as two separate events on the same icon, each toggling the
            // description background.
            GetImage(ImageList.TagIconImage).BindEvent(OnIconHoverEnter, null, UiEvent.PointerEnter);
            GetImage(ImageList.TagIconImage).BindEvent(OnIconHoverExit, null, UiEvent.PointerExit);

            // Called once directly so the description starts hidden before any hover happens.
            OnIconHoverExit();

            return true;
        }

        #endregion

        public void SetTagAttribute(string tagLevel, string tagDescription, string iconPath)
        {
            // The texts are set before the icon is loaded, so they update even when the icon path
            // fails.
            GetText(TextList.TagLevelText).text = tagLevel;
            GetText(TextList.TagDescriptionText).text = tagDescription;
            // Resources.Load takes a path relative to a Resources folder, without the file
            // extension, and returns null when nothing is found there.
            var icon = UnityEngine.Resources.Load<UnityEngine.Sprite>(iconPath);
            if (icon == null)
            {
                UnityEngine.Debug.LogError($"Icon not found at path: {iconPath}");
                // On a missing icon the previous sprite stays on the image.
                return;
            }

            GetImage(ImageList.TagIconImage).sprite = icon;
        }

        void OnIconHoverEnter()
        {
            GetObject(GameObjectList.DescriptionBackground).SetActive(true);
        }

        void OnIconHoverExit()
        {
            GetObject(GameObjectList.DescriptionBackground).SetActive(false);
        }
    }
}
