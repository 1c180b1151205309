/*
 * Controls one bound fade image. SetFadeImage picks its look: either opaque black, or a sprite
 * loaded from Resources at a chosen alpha. StartFadeEffect then animates only the image's alpha in
 * a coroutine and calls back when done. Both read the image bound in Init, so Init must succeed
 * first.
 */
using DG.Tweening;
using System;
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Tilemaps;
using Image = UnityEngine.UI.Image;

namespace Obriren.UI
{
    public class UiFadeEffect : UiBase
    {
        private enum ImageList
        {
            FadeImage
        }

        public override async Task<bool> Init()
        {
            if (!await base.Init())
            {
                return false;
            }

            BindImage(typeof(ImageList));

            return true;
        }

        public void SetFadeImage(string path = "none", float alpha = 0f)
        {
            var fadeImage = GetImage(ImageList.FadeImage);

            if (fadeImage == null)
            {
                Debug.LogError("[UiFadeEffect] Image component not found.");
                return;
            }

            // The default "none" means no sprite. The image becomes opaque black and the alpha
            // argument is ignored.
            if (path == "none")
            {
                fadeImage.sprite = null;
                fadeImage.color = UnityEngine.Color.black;
                return;
            }

            Sprite fadeSprite = Resources.Load<Sprite>(path);

            if (fadeSprite == null)
            {
                Debug.LogError($"[UiFadeEffect] Failed to load sprite from path: {path}");
                return;
            }

            fadeImage.sprite = fadeSprite;
            // White keeps the sprite untinted. The next line keeps those RGB values and replaces
            // only the alpha.
            fadeImage.color = UnityEngine.Color.white;
            fadeImage.color = new UnityEngine.Color(fadeImage.color.r, fadeImage.color.g, fadeImage.color.b, alpha);
        }

        public void StartFadeEffect(float from = 0f, float to = 1f, float duration = 1f, Action onComplete = null)
        {
            // Each call starts its own coroutine, so overlapping calls both write the alpha every
            // frame.
            StartCoroutine(FadeImageAlpha(from, to, duration, onComplete));
        }

        private IEnumerator FadeImageAlpha(float from, float to, float duration, Action onComplete)
        {
            var image = GetImage(ImageList.FadeImage);
            var timer = 0f;
            var color = image.color;

            color.a = from;
            image.color = color;

            // Example: from 0, to 1, duration 1 gives alpha 0.5 once timer reaches 0.5. Mathf.Lerp
            // clamps t, so overshooting on the last frame stays at to. With duration 0 or less the
            // loop is skipped.
            while (timer < duration)
            {
                timer += Time.deltaTime;

                var alpha = Mathf.Lerp(from, to, timer / duration);
                color.a = alpha;
                image.color = color;

                yield return null;
            }

            // This sets the exact end value, which the loop may not land on, before the callback
            // runs.
            color.a = to;
            image.color = color;
            onComplete?.Invoke();
        }
    }
}
