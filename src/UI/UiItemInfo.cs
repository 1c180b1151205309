/*
 * Item prompt panel. It binds texts, key images and a parent object, and shows a given item
 * description and tag. SetVisible toggles that parent object. Init loads localization for the
 * language stored in PlayerPrefs. RefreshLocalization then fills the pickup and destroy labels
 * from keys under the base path.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Obriren.Localization;

namespace Obriren.UI
{
    public class UiItemInfo : UiBase
    {
        private enum GameObjectList
        {
            ParentObject
        }

        private enum ImageList
        {
            BackgroundImage,
            FKeyImage,
            GKeyImage
        }

        private enum TextList
        {
            ItemInfoText,
            ItemITagText,
            PickupText,
            DestroyText
        }

        public event Action OnPickUpItem = null;
        public event Action OnTryDestroyItem = null;

        public override async Task<bool> Init()
        {
            if (await base.Init() == false)
            {
                return false;
            }

            BindText(typeof(TextList));
            BindImage(typeof(ImageList));
            BindObject(typeof(GameObjectList));

            // The base path is set before loading, so the lookups in RefreshLocalization resolve
            // under it.
            SetBasePath("Ui/item-Info");

            // If "Locale" was never saved, GetInt returns 0, which selects the Language value 0.
            // The byte cast keeps only the low eight bits of the stored integer.
            var language = (Language)(byte)PlayerPrefs.GetInt("Locale");
            _localizationLoader.Load(language);

            return true;
        }

        protected override void RefreshLocalization()
        {
            var textPath = _baseLocalizationPath.Get("pickup/text");
            GetText(TextList.PickupText).text = textPath.Renderer.Render();

            textPath = _baseLocalizationPath.Get("destroy/text");
            GetText(TextList.DestroyText).text = textPath.Renderer.Render();
        }

        public void SetItemInfo(string itemInfo, string itemTag)
        {
            GetText(TextList.ItemInfoText).text = itemInfo;
            GetText(TextList.ItemITagText).text = itemTag;
        }

        public void SetVisible(bool isVisible)
        {
            // This toggles the child ParentObject, not this component's own GameObject, so
            // Init-bound state stays intact.
            GetObject(GameObjectList.ParentObject).SetActive(isVisible);
        }
    }
}
