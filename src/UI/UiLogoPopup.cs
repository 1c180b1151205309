/*
 * Plays the opening logo sequence and then hands over to the start screen. Init starts FadeLogo,
 * which readies both fade components and waits 0.5 seconds. It then fades the logo in over 0.5
 * seconds, holds it for 2, fades it out and waits 0.5. Finally it fades the black image in, closes
 * this popup and shows UiStartPopup.
 */
using System.Collections;
using System.Threading.Tasks;
using Obriren.UI;
using UnityEngine;

namespace Obriren.UI
{
    public class UiLogoPopup : UiPopup
    {
        private enum ImageList
        {
            BGImage,
        }

        private enum GameObjectList
        {
            Logo,
            BlackImage,
        }

        public override async Task<bool> Init()
        {
            if (await base.Init() == false)
            {
                return false;
            }

            BindObject(typeof(GameObjectList));
            BindImage(typeof(ImageList));

            StartCoroutine(FadeLogo());
            return true;
        }

        private IEnumerator FadeLogo()
        {
            UiFadeEffect logo = GetObject(GameObjectList.Logo).GetComponent<UiFadeEffect>();
            UiFadeEffect blackImage = GetObject(GameObjectList.BlackImage).GetComponent<UiFadeEffect>();

            yield return logo.Init();
            yield return blackImage.Init();
            yield return new WaitForSeconds(0.5f);
            
            // Shared by all three fades: it is reset before each one and set by that fade's
            // completion callback, so each WaitUntil waits only for its own fade.
            bool fadeDone;

            fadeDone = false;
            logo.StartFadeEffect(0, 1, 0.5f, () => fadeDone = true);
            yield return new WaitUntil(() => fadeDone);
            
            yield return new WaitForSeconds(2.0f);
            
            fadeDone = false;
            logo.StartFadeEffect(1, 0f, 0.5f, () => fadeDone = true);
            yield return new WaitUntil(() => fadeDone);

            yield return new WaitForSeconds(0.5f);
            
            blackImage.SetFadeImage("none", 0);
            fadeDone = false;
            blackImage.StartFadeEffect(0, 1, 0.5f, () => fadeDone = true);
            yield return new WaitUntil(() => fadeDone);
            
            UiManager.Instance.ClosePopupUI(this);
            UiManager.Instance.ShowPopupUI<UiStartPopup>();
        }
    }
}
