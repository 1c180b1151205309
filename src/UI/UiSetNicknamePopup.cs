/*
 * Shows a popup with one text field and a confirm button for choosing a nickname. Init binds the
 * controls, wires the button and loads localized text for the saved locale; confirming a non-empty
 * name stores it locally, sends it through AuthenticationManager and closes the popup.
 */
using System;
using System.Threading.Tasks;
using Obriren.Network;
using TMPro;
using UnityEngine;
using WebSocketSharp;

namespace Obriren.UI
{
    public class UiSetNicknamePopup : UiPopup
    {
        enum InputFieldList
        {
            NicknameInputField
        }

        enum ButtonList
        {
            ConfirmButton
        }

        enum ImageList
        {
            BackgroundImage
        }

        enum TextList
        {
            ConfirmButtonText
        }

        public override async Task<bool> Init()
        {
            if (await base.Init() == false)
                return false;

            BindButton(typeof(ButtonList));
            BindImage(typeof(ImageList));
            Bind<TMP_InputField>(typeof(InputFieldList));
            BindText(typeof(TextList));
            GetButton(ButtonList.ConfirmButton)
                .BindEvent(() => OnClickedConfirmButton());

            SetBasePath("Ui/Set-Nickname");

            // PlayerPrefs returns 0 when "Locale" was never saved, so a first run loads the first
            // Language value; the settings popup writes this same key.
            var locale = PlayerPrefs.GetInt("Locale");
            _localizationLoader.Load((global::Obriren.Localization.Language)locale);
            return true;
        }

        private async Task OnClickedConfirmButton()
        {
            PlayOnClickBasicSound();

            string nickname = Get<TMP_InputField>(InputFieldList.NicknameInputField).text;
            // A null or empty entry does nothing and leaves the popup open.
            if (nickname.IsNullOrEmpty() == false)
            {
                // The name is stored locally before the server call, and the popup closes only
                // after SetNickname completes.
                PlayerPrefs.SetString("Nickname", nickname);
                await AuthenticationManager.Instance.SetNickname(nickname);
                UiManager.Instance.ClosePopupUI(this);
            }
        }

        protected override void RefreshLocalization()
        {
            var inputFieldLocaPath = _baseLocalizationPath.Get("Nickname-InputField/Text");
            var confirmButtonTextLocaPath = _baseLocalizationPath.Get("confirm/text");

            var inputField = Get<TMP_InputField>(InputFieldList.NicknameInputField);
            // The localized hint goes to the placeholder, not the typed text.
            var placeholderText = inputField.placeholder as TextMeshProUGUI;
            placeholderText.text = inputFieldLocaPath.Renderer.Render();

            var confirmButtonText = GetText(TextList.ConfirmButtonText);
            confirmButtonText.text = confirmButtonTextLocaPath.Renderer.Render();
        }
    }
}
