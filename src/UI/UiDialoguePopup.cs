/*
 * A single-button variant of the confirmation popup. It binds its children, forwards the confirm
 * button to OnConfirmed, loads labels for the saved locale from the same "ui/confirm" path, and
 * adds a click sound to the button. The caller supplies the message through SetMessage.
 */
using System;
using Obriren.Localization;

namespace Obriren.UI;

public class UiDialoguePopup : UiPopup {
    #region EventHandler

    public event Action OnConfirmed;

    #endregion

    #region UI

    private enum TextList {
        ConfirmButtonText,
        MessageText,
    }

    private enum ButtonList {
        ConfirmButton,
    }

    private enum ImageList {
        BackgroundImage,
    }

    #endregion

    #region Initialization

    public override async System.Threading.Tasks.Task<bool> Init() {
        if (!await base.Init())
            return false;

        BindButton(typeof(ButtonList));
        BindText(typeof(TextList));
        BindImage(typeof(ImageList));

        GetButton(ButtonList.ConfirmButton).BindEvent(() => { OnConfirmed?.Invoke(); });

        // This shares the confirm popup's base path, so the confirm label reads the same
        // "confirm/text" entry.
        SetBasePath("ui/confirm");
        var index = UnityEngine.PlayerPrefs.GetInt("Locale", 0);
        _localizationLoader.Load((Language)(byte)index);

        BindButtonSound();
        return true;
    }

    /// <summary>
    /// Because this loops over ButtonList, a button added to the enum gets the sound without
    /// further changes.
    /// </summary>
    private void BindButtonSound() {
        var buttonList = Enum.GetValues(typeof(ButtonList));
        foreach (ButtonList button in buttonList) {
            GetButton(button).BindEvent(PlayOnClickBasicSound);
        }
    }

    #endregion

    #region Localization

    protected override void RefreshLocalization() {
        var confirmKey = _baseLocalizationPath.Get("confirm/text");
        GetText(TextList.ConfirmButtonText).text = confirmKey.Renderer.Render();
    }

    #endregion

    #region Set

    public void SetMessage(string message) {
        GetText(TextList.MessageText).text = message;
    }

    #endregion

}
