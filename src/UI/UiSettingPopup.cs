/*
 * Runs the in-game settings popup: graphics, sound and language panels, nickname change, quitting,
 * and leaving the current network session. Init switches input to the UI map and hooks ESC to
 * close the popup; OnDisable restores the Player map and removes that hook, so the two must stay
 * paired. Dropdowns and sliders are filled from the current screen, audio and saved locale, and
 * their change handlers push new values to Screen, AudioManager, the localization loader and
 * PlayerPrefs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Obriren.Entity.Items;
using Obriren.Localization;
using Obriren.Network;
using Obriren.UI;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Obriren.UI
{
    public class UiSettingPopup : UiPopup
    {
        enum GameObjectList
        {
            OptionList,
            GraphicOption,
            SoundOption,
            LanguageOption,
            RightPanel,
        }

        enum ButtonList
        {
            GraphicButton,
            SoundButton,
            LanguageButton,
            ChangeNicknameButton,
            ResetSettingButton,
            QuitGameButton,

            GotoStartButton
        }

        enum SliderList
        {
            MasterVolSlider,
            BgmVolSlider,
            SfxVolSlider,
        }

        enum DropdownList
        {
            ResolutionDropdown,
            WindowSizeDropdown,
            LanguageDropdown
        }

        enum TextList
        {
            QuitGameButtonText,
            GraphicButtonText,
            SoundButtonText,
            LanguageButtonText,
            ChangeNicknameButtonText,
            ResetSettingButtonText
        }

        int cnt = 1;
        /// <summary>
        /// Kept in a field so OnDisable can remove the same delegate that Init added to the ESC
        /// action.
        /// </summary>
        private Action<InputAction.CallbackContext> _closeUIAction;

        public override async Task<bool> Init()
        {
            if (await base.Init() == false)
                return false;

            // The input map switch and ESC subscription happen before any binding, and are undone
            // in OnDisable when the popup is hidden or closed.
            _closeUIAction = CloseUI;
            InputManager.Instance.ChangeDefaultMap(InputDefaultMap.UI);
            InputManager.Instance.PlayerInput.actions["ESC"].performed += _closeUIAction;

            BindButton(typeof(ButtonList));
            BindObject(typeof(GameObjectList));
            BindText(typeof(TextList));
            Bind<TMP_Dropdown>(typeof(DropdownList));
            Bind<Slider>(typeof(SliderList));

            GetButton(ButtonList.GraphicButton).BindEvent(() => EnableGameObject(GameObjectList.GraphicOption));
            GetButton(ButtonList.SoundButton).BindEvent(() => EnableGameObject(GameObjectList.SoundOption));
            GetButton(ButtonList.LanguageButton).BindEvent(() => EnableGameObject(GameObjectList.LanguageOption));
            // Leaving the session is async; the lambda awaits it so the button and network
            // teardown run in sequence.
            GetButton(ButtonList.GotoStartButton).BindEvent(async () => await HandleEndGameAsync());

            GetButton(ButtonList.QuitGameButton).BindEvent(OnClickedQuitButton);
            GetButton(ButtonList.ChangeNicknameButton)
                .BindEvent(() => { UiManager.Instance.ShowPopupUI<UiSetNicknamePopup>(); });

            Get<TMP_Dropdown>(DropdownList.ResolutionDropdown).onValueChanged
                .AddListener(OnResolutionDropdownValueChanged);
            Get<TMP_Dropdown>(DropdownList.WindowSizeDropdown).onValueChanged
                .AddListener(OnWindowDropdownValueChanged);

            // Options are built from the enum names in enum order, and the selected index is later
            // cast straight to Language, so dropdown position and enum value must match.
            var locales = Enum.GetNames(typeof(global::Obriren.Localization.Language));

            Get<TMP_Dropdown>(DropdownList.LanguageDropdown).options =
                locales.Select(value => new TMP_Dropdown.OptionData(value)).ToList();

            var languageIndex = PlayerPrefs.GetInt("Locale");
            // The saved locale is assigned before the listener is added, so restoring it does not
            // call OnLanguageDropdownValueChanged or rewrite PlayerPrefs.
            Get<TMP_Dropdown>(DropdownList.LanguageDropdown).value = languageIndex;
            Get<TMP_Dropdown>(DropdownList.LanguageDropdown).onValueChanged
                .AddListener(OnLanguageDropdownValueChanged);


            // These listeners are added before the sliders are set to AudioManager's values below,
            // so any value that differs from the slider default is passed straight back to the
            // matching AudioManager setter.
            Get<Slider>(SliderList.MasterVolSlider).onValueChanged.AddListener(OnMasterVolumeSliderValueChanged);
            Get<Slider>(SliderList.BgmVolSlider).onValueChanged.AddListener(OnBGMVolumeSliderValueChanged);
            Get<Slider>(SliderList.SfxVolSlider).onValueChanged.AddListener(OnSFXVolumeSliderValueChanged);

            Get<Slider>(SliderList.MasterVolSlider).value = AudioManager.Instance.MasterVolume;
            Get<Slider>(SliderList.BgmVolSlider).value = AudioManager.Instance.BGMVolume;
            Get<Slider>(SliderList.SfxVolSlider).value = AudioManager.Instance.SFXVolume;

            Debug.Log("언어 : " + ((global::Obriren.Localization.Language)languageIndex).ToString());
            SetBasePath("Ui/Setting");
            _localizationLoader.Load((global::Obriren.Localization.Language)languageIndex);
            // Both dropdown listeners are already attached, so selecting the current mode or
            // resolution here also runs the matching change handler with that same value.
            InitializeWindowModeDropdown();
            InitializeResolutionDropdown();

            BindButtonSound();

            // The right panel starts hidden and is shown only when a category button calls
            // EnableGameObject.
            GetObject(GameObjectList.RightPanel).SetActive(false);

            // With no CharacterManager instance the return-to-start button is hidden.
            if (CharacterManager.Instance == null)
            {
                GetButton(ButtonList.GotoStartButton).gameObject.SetActive(false);
            }

            return true;
        }

        private void BindButtonSound()
        {
            // Every ButtonList value, including GotoStartButton, gets a click sound plus hover
            // sounds for both pointer enter and keyboard/gamepad selection, on top of the handlers
            // bound earlier in Init.
            foreach (ButtonList btn in Enum.GetValues(typeof(ButtonList)))
            {
                GetButton(btn).BindEvent(PlayOnClickBasicSound);
                GetButton(btn).BindEvent(PlayOnHoverBasicSound, null, UiEvent.PointerEnter);
                GetButton(btn).BindEvent(PlayOnHoverBasicSound, null, UiEvent.Select);
            }
        }

        /// <summary>
        /// Shows the right panel, hides all three option panels, then re-enables the requested one,
        /// so exactly one option panel ends up visible.
        /// </summary>
        private void EnableGameObject(GameObjectList panel)
        {
            var rightPanel = GetObject(GameObjectList.RightPanel);
            var targetPanel = GetObject(panel);
            Debug.Log($"RightPanel: {rightPanel}, TargetPanel: {targetPanel}");
            rightPanel.SetActive(true);
            DisableAllGuideAndOptionObject();
            if (targetPanel != null)
            {
                targetPanel.SetActive(true);
            }
            else
            {
                Debug.LogError($"{panel} GameObject is null!");
            }
        }

        private void DisableAllGuideAndOptionObject()
        {
            // Skips OptionList and RightPanel, leaving GraphicOption, SoundOption and
            // LanguageOption to be hidden.
            foreach (GameObjectList panel in Enum.GetValues(typeof(GameObjectList)))
            {
                switch (panel)
                {
                    case GameObjectList.OptionList:
                    case GameObjectList.RightPanel:
                        continue;
                }

                GetObject(panel).SetActive(false);
            }
        }

        private void DisableAllGameObjectList()
        {
            foreach (GameObjectList item in Enum.GetValues(typeof(GameObjectList)))
            {
                GetObject(item).SetActive(false);
            }
        }


        private void OnClickedBackToGameButton()
        {
            UiManager.Instance.ClosePopupUI(this);
        }

        private void OnClickedQuitButton()
        {
            Application.Quit();
        }

        private void OnLanguageDropdownValueChanged(int index)
        {
            var locale = ((global::Obriren.Localization.Language)index);
            Debug.LogFormat("Language changed: {0}", locale);
            // The locale is loaded first and then stored under "Locale", the key Init and the
            // nickname popup read on open.
            _localizationLoader.Load(locale);

            PlayerPrefs.SetInt("Locale", index);
        }

        private void OnResolutionDropdownValueChanged(int index)
        {
            // Each index sets a fixed 16:9 size and keeps the current fullscreen flag; any index
            // above 2 leaves the resolution unchanged.
            switch (index)
            {
                case 0:
                    Screen.SetResolution(1920, 1080, Screen.fullScreen);
                    Debug.Log("1920, 1080");
                    break;
                case 1:
                    Screen.SetResolution(2560, 1440, Screen.fullScreen);
                    Debug.Log("2560, 1440");
                    break;
                case 2:
                    Screen.SetResolution(3840, 2160, Screen.fullScreen);
                    Debug.Log("3840, 2160");
                    break;
            }
        }

        private void OnWindowDropdownValueChanged(int index)
        {
            // The index-to-mode mapping here (0 exclusive, 1 windowed, 2 borderless fullscreen
            // window) must match InitializeWindowModeDropdown, which reads the mode back into the
            // same indices.
            switch (index)
            {
                case 0:
                    Screen.fullScreenMode = FullScreenMode.ExclusiveFullScreen;
                    Debug.Log("ExclusiveFullScreen");
                    break;
                case 1:
                    Screen.fullScreenMode = FullScreenMode.Windowed;
                    Debug.Log("Windowed");
                    break;
                case 2:
                    Screen.fullScreenMode = FullScreenMode.FullScreenWindow;
                    Debug.Log("FullScreenWindow");
                    break;
            }
        }

        private void OnMasterVolumeSliderValueChanged(float value)
        {
            AudioManager.Instance.SetMasterVolume(value);
        }

        private void OnBGMVolumeSliderValueChanged(float value)
        {
            AudioManager.Instance.SetBGMVolume(value);
        }

        private void OnSFXVolumeSliderValueChanged(float value)
        {
            AudioManager.Instance.SetSFXVolume(value);
        }

        public void CloseUI(InputAction.CallbackContext ctx)
        {
            // Returns input to the Player map before closing; OnDisable switches the map again and
            // drops the ESC hook.
            InputManager.Instance.ChangeDefaultMap(InputDefaultMap.Player);
            UiManager.Instance.ClosePopupUI(this);
        }

        private void InitializeWindowModeDropdown()
        {
            // Any other mode, such as MaximizedWindow, leaves the dropdown value as it was; the
            // shown label is still refreshed.
            switch (Screen.fullScreenMode)
            {
                case FullScreenMode.ExclusiveFullScreen:
                    Get<TMP_Dropdown>(DropdownList.WindowSizeDropdown).value = 0;
                    break;
                case FullScreenMode.Windowed:
                    Get<TMP_Dropdown>(DropdownList.WindowSizeDropdown).value = 1;
                    break;
                case FullScreenMode.FullScreenWindow:
                    Get<TMP_Dropdown>(DropdownList.WindowSizeDropdown).value = 2;
                    break;
            }

            Get<TMP_Dropdown>(DropdownList.WindowSizeDropdown).RefreshShownValue();
        }

        private void InitializeResolutionDropdown()
        {
            int width = Screen.width;
            int height = Screen.height;

            // Picks the first option whose text contains both the current width and height as
            // substrings, e.g. a 2560x1440 screen matches an option reading "2560 x 1440"; if none
            // match, the dropdown is left as it was.
            for (int i = 0; i < Get<TMP_Dropdown>(DropdownList.ResolutionDropdown).options.Count; i++)
            {
                var text = Get<TMP_Dropdown>(DropdownList.ResolutionDropdown).options[i].text;
                if (text.Contains(width.ToString()) && text.Contains(height.ToString()))
                {
                    Get<TMP_Dropdown>(DropdownList.ResolutionDropdown).value = i;
                    Get<TMP_Dropdown>(DropdownList.ResolutionDropdown).RefreshShownValue();
                    return;
                }
            }
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            // Each InputManager access is null-checked because the popup can be disabled while
            // managers are being torn down.
            if (InputManager.Instance != null)
            {
                InputManager.Instance.ChangeDefaultMap(InputDefaultMap.Player);
            }

            // _closeUIAction is null if Init returned early or was never run, in which case there
            // is nothing to unsubscribe.
            if (InputManager.Instance != null && InputManager.Instance.PlayerInput != null && _closeUIAction != null)
            {
                InputManager.Instance.PlayerInput.actions["ESC"].performed -= _closeUIAction;
            }
        }

        protected override void RefreshLocalization()
        {
            Debug.Log("Refresh Localization in UiSettingPopup");
            // Keys are resolved under the "Ui/Setting" base path set in Init; each one fills the
            // label of the button with the same name.
            var endGameButtonTextLocaPath = _baseLocalizationPath.Get("Quit-Game-Button/Text");
            var graphicButtonTextLocaPath = _baseLocalizationPath.Get("Graphic-Button/Text");
            var soundButtonTextLocaPath = _baseLocalizationPath.Get("Sound-Button/Text");
            var languageButtonTextLocaPath = _baseLocalizationPath.Get("Language-Button/Text");
            var changeNicknameButtonTextLocaPath = _baseLocalizationPath.Get("Change-Nickname-Button/Text");
            var resetSettingButtonTextLocaPath = _baseLocalizationPath.Get("Reset-Setting-Button/Text");

            var endGameButtonText = GetText(TextList.QuitGameButtonText);
            var graphicButtonText = GetText(TextList.GraphicButtonText);
            var soundButtonText = GetText(TextList.SoundButtonText);
            var languageButtonText = GetText(TextList.LanguageButtonText);
            var changeNicknameButtonText = GetText(TextList.ChangeNicknameButtonText);
            var resetSettingButtonText = GetText(TextList.ResetSettingButtonText);

            endGameButtonText.text = endGameButtonTextLocaPath.Renderer.Render();
            graphicButtonText.text = graphicButtonTextLocaPath.Renderer.Render();
            soundButtonText.text = soundButtonTextLocaPath.Renderer.Render();
            languageButtonText.text = languageButtonTextLocaPath.Renderer.Render();
            changeNicknameButtonText.text = changeNicknameButtonTextLocaPath.Renderer.Render();
            resetSettingButtonText.text = resetSettingButtonTextLocaPath.Renderer.Render();
        }

        public void PrepareForSceneTransition()
        {
            Debug.Log("[CharacterManager] Preparing for scene transition - Cleaning up ItemLoader");
            // Cleans up the item spawner's loader, when one exists, before the network session is
            // left.
            NetworkItemEntitySpawnerExtended itemLoader = NetworkItemEntitySpawnerExtended.Instance;
            if (itemLoader != null)
            {
                itemLoader.CleanupItemLoader();
            }
        }

        private async Task HandleEndGameAsync()
        {
            // Disabled first so repeated clicks cannot start a second leave while the await is
            // pending; nothing here re-enables it.
            GetButton(ButtonList.GotoStartButton).SetInteractable(false);
            PrepareForSceneTransition();
            // The session is left before NetworkManager is shut down, and shutdown is skipped when
            // no NetworkManager singleton exists.
            await SessionConnector.Instance.LeaveSessionAsync();
            if (NetworkManager.Singleton != null)
            {
                NetworkManager.Singleton.Shutdown();
            }
        }
    }
}
