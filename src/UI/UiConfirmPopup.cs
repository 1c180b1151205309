/*
 * A two-button confirmation popup. After base initialization it binds its text, button and image
 * children, sends the buttons to the OnConfirmed and OnCanceled events, loads localized button
 * labels for the saved locale, and adds a click sound. Callers subscribe to the events and set the
 * message text, and closing the popup is left to them.
 */
using System;
using System.Threading.Tasks;
using DG.Tweening;
using Obriren.Localization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Obriren.UI;

public class UiConfirmPopup : UiPopup
{
    #region EventHandler

    public event Action OnConfirmed;
    public event Action OnCanceled;

    #endregion
    
    #region UI

    enum TextList
    {
        ConfirmButtonText,
        CancelButtonText,
        MessageText,
    }

    enum ButtonList
    {
        ConfirmButton,
        CancelButton,
    }

    enum ImageList
    {
        BackgroundImage,
    }

    #endregion

    #region Initialization

    public override async Task<bool> Init() {
        if (!await base.Init())
            return false;
        
        BindButton(typeof(ButtonList));
        BindText(typeof(TextList));
        BindImage(typeof(ImageList));

        // With no subscriber, the null-conditional invoke makes this handler a no-op.
        GetButton(ButtonList.ConfirmButton).BindEvent(() => { OnConfirmed?.Invoke(); });
        GetButton(ButtonList.CancelButton).BindEvent(() => { OnCanceled?.Invoke(); });
        
        SetBasePath("ui/confirm");
        // The saved locale index defaults to 0 and is narrowed to a byte before the cast to
        // Language.
        var index = PlayerPrefs.GetInt("Locale", 0);
        _localizationLoader.Load((Language)(byte) index);
        
        BindButtonSound();
        return true;
    }

    private void BindButtonSound() {
        var buttonList = Enum.GetValues(typeof(ButtonList));
        foreach (ButtonList button in buttonList) {
            GetButton(button).BindEvent(PlayOnClickBasicSound);
        }
    }

    #endregion
    
    #region Localization

    /// <summary>
    /// Only the two button labels are localized here; the message text comes from SetMessage.
    /// </summary>
    protected override void RefreshLocalization() {
        var confirmKey = _baseLocalizationPath.Get("confirm/text");
        var cancelKey = _baseLocalizationPath.Get("cancel/text");
        GetText(TextList.ConfirmButtonText).text = confirmKey.Renderer.Render();
        GetText(TextList.CancelButtonText).text = cancelKey.Renderer.Render();
    }

    #endregion

    #region Set
    
    public void SetMessage(string message) {
        GetText(TextList.MessageText).text = message;
    }

    #endregion
}
