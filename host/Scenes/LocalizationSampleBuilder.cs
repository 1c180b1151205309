using Obriren.Localization;
using Obriren.Sample.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Obriren.Host
{
    /// <summary>The localization sample scene (003): LocalizationDemo and its ValueState, with the loader and the controls it is given.</summary>
    public static class LocalizationSampleBuilder
    {
        public static void Build()
        {
            var loader = SceneObjects.Root("LocalizationLoader");
            loader.AddComponent<LocalizationLoader>();

            var eventSystem = SceneObjects.Root("EventSystem");
            eventSystem.AddComponent<EventSystem>();

            var canvas = SceneObjects.Root("Canvas");
            // Screen-space, so "show" lists the controls under it.
            canvas.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            // A TMP dropdown, which "select" looks for before a legacy one.
            var dropdown = SceneObjects.Child(canvas, "LanguageDropdown").AddComponent<TMP_Dropdown>();
            var increase = SceneObjects.Button(canvas, "IncreaseButton");
            var decrease = SceneObjects.Button(canvas, "DecreaseButton");
            var text = SceneObjects.Child(canvas, "ValueText").AddComponent<TextMeshProUGUI>();

            var demo = SceneObjects.Root("LocalizationDemo");
            demo.AddComponent<ValueState>();
            var localizationDemo = demo.AddComponent<LocalizationDemo>();
            // English is the language the demo starts in.
            SceneObjects.Set(localizationDemo, "_language", Language.EN);
            SceneObjects.Set(localizationDemo, "_dropdown", dropdown);
            SceneObjects.Set(localizationDemo, "_increaseButton", increase);
            SceneObjects.Set(localizationDemo, "_decreaseButton", decrease);
            SceneObjects.Set(localizationDemo, "_text", text);

            // The demo finds the loader in its Awake, so the loader's object wakes first.
            SceneObjects.Activate(loader, eventSystem, canvas, demo);
        }
    }
}
