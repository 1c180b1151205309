using Obriren.UI;
using Obriren.UI.Sample;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Obriren.Host
{
    /// <summary>
    /// The HUD sample scene (UI/Sample): HudTestSample's controls driving an in-game HUD placed in
    /// the scene ("SampleHud"), PlayerNetworkTestSceneHud opening the HUD through UiManager, and a
    /// PlayerTestPopup placed in the scene.
    /// </summary>
    public static class HudSampleBuilder
    {
        public const string HudPrefab = "UI/Prefabs/Scene/UiInGameScene";

        public static void Build()
        {
            var ui = SceneObjects.Root("UiManager");
            ui.AddComponent<UiManager>();

            var eventSystem = SceneObjects.Root("EventSystem");
            eventSystem.AddComponent<EventSystem>();

            var opener = SceneObjects.Root("PlayerNetworkTestSceneHud");
            opener.AddComponent<PlayerNetworkTestSceneHud>();

            var controls = SceneObjects.Root("HudTestSample");
            // A screen-space root canvas, so "show" lists these controls and a click finds them by
            // canvas order.
            controls.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var useUltimate = SceneObjects.Child(controls, "UseUltimate").AddComponent<Button>();
            var takeDamage = SceneObjects.Child(controls, "TakeDamage").AddComponent<Button>();
            var selectCharacter = SceneObjects.Child(controls, "SelectCharacter").AddComponent<Dropdown>();
            var hud = SceneObjects.Place(HudPrefab, Vector3.zero);
            // Commands find objects by name, so this is the name scripts use for the HUD.
            hud.name = "SampleHud";
            var sample = controls.AddComponent<HudTestSample>();
            // Fields are set by name, so these strings must match HudTestSample's field names.
            SceneObjects.Set(sample, "_useUltimate", useUltimate);
            SceneObjects.Set(sample, "_takeDamage", takeDamage);
            SceneObjects.Set(sample, "_selectCharacter", selectCharacter);
            SceneObjects.Set(sample, "_hud", hud.GetComponent<UiInGameScene>());
            SceneObjects.Place("UI/Prefabs/Popup/PlayerTestPopup", Vector3.zero);

            // Objects wake in the order listed, so UiManager is up before the opener opens the HUD
            // through it.
            SceneObjects.Activate(ui, eventSystem, opener, controls);
        }
    }
}
