/*
 * Shows a localized error dialog for each session error type raised by SessionConnector. Awake
 * finds the LocalizationLoader and listens for language changes, which cache the
 * "exception-handler" localization path; Start loads the language whose index is stored under the
 * "Locale" player pref and subscribes to session errors. OnSessionError picks the message key for
 * the error type, closes a loading popup if it is on top, and shows a dialog whose confirm closes
 * it; authentication and transport errors also quit the application on confirm.
 */
using System;
using Obriren.Localization;
using Obriren.UI;
using Unity.Services.Multiplayer;
using UnityEngine;


namespace Obriren.Network
{
    public class ExceptionHandler : MonoBehaviour
    {
        private string _basePath = "exception-handler";
        
        protected LocalizationLoader _localizationLoader;
        protected ILocalizationPath _baseLocalizationPath;
        
        private void Awake()
        {
            _localizationLoader = FindAnyObjectByType<LocalizationLoader>();
            // Subscribed in Awake, before Start calls Load, so the handler is in place by the time
            // a language is loaded.
            _localizationLoader.OnLanguageChanged += HandleLanguageChanged;
        }

        private void Start()
        {
            // A missing pref yields 0, which is cast to the Language value at index 0.
            var index = PlayerPrefs.GetInt("Locale", 0);
            _localizationLoader.Load((Language)index);
            if (SessionConnector.Instance != null)
            {
                SessionConnector.Instance.OnSessionError += OnSessionError;
            }
        }

        private void OnDestroy()
        {
            // SessionConnector outlives the scene, so the handler of an unloaded scene must leave
            // its event, or every error shows one more dialog after each return to the start.
            if (SessionConnector.Instance != null)
            {
                SessionConnector.Instance.OnSessionError -= OnSessionError;
            }
        }
        
        private void HandleLanguageChanged(bool first, Language language)
        {
            if (string.IsNullOrEmpty(_basePath))
            {
                return;
            }
            // Every message lookup in OnSessionError goes through this cached path, so showing an
            // error relies on a language change having run first.
            _baseLocalizationPath = _localizationLoader.Get(_basePath);
        }
        
        private void OnSessionError(Exception ex, ExceptionType exceptionType)
        {
            Debug.Log("ExceptionHandler 호출");
            // Unlisted types are logged as errors and fall back to the "default" message key.
            switch (exceptionType)
            {
                case ExceptionType.Authentication:
                    ShowErrorPopup(_baseLocalizationPath.Get("Authentication").Renderer.Render(), () => {ExitGame();});
                    break;
                case ExceptionType.InvalidJoinCode:
                    ShowErrorPopup(_baseLocalizationPath.Get("InvalidJoinCode").Renderer.Render());
                    break;
                case ExceptionType.Forbidden:
                    ShowErrorPopup(_baseLocalizationPath.Get("Forbidden").Renderer.Render());
                    break;
                case ExceptionType.SessionDeleted:
                    ShowErrorPopup(_baseLocalizationPath.Get("SessionDeleted").Renderer.Render());
                    break;
                case ExceptionType.AlreadyInSession:
                    ShowErrorPopup(_baseLocalizationPath.Get("AlreadyInSession").Renderer.Render());
                    break;
                case ExceptionType.NotAuthorized:
                    ShowErrorPopup(_baseLocalizationPath.Get("NotAuthorized").Renderer.Render());
                    break;
                case ExceptionType.RateLimited:
                    ShowErrorPopup(_baseLocalizationPath.Get("RateLimited").Renderer.Render());
                    break;
                case ExceptionType.Timeout:
                    ShowErrorPopup(_baseLocalizationPath.Get("Timeout").Renderer.Render());
                    break;
                case ExceptionType.Transport:
                    ShowErrorPopup(_baseLocalizationPath.Get("Transport").Renderer.Render(), () => {ExitGame();});
                    break;
                default:
                    Debug.LogError($"알 수 없는 오류 발생: {exceptionType}");
                    ShowErrorPopup(_baseLocalizationPath.Get("default").Renderer.Render());
                    break;
            }
        }
        private void ShowErrorPopup(string message, Action onConfirmed = null)
        {
            CloseLoadingAndPopup();
            var popup = UiManager.Instance.ShowPopupUI<UiDialoguePopup>();
            popup.Init();
            popup.SetMessage(message);
            // The handler closes this popup before running the optional action, so a quit callback
            // runs after the dialog is gone.
            popup.OnConfirmed += () =>
            {
                UiManager.Instance.ClosePopupUI(popup);
                onConfirmed?.Invoke();
            };
        }
        
        private void CloseLoadingAndPopup()
        {
            // Only a loading popup on top of the stack is closed; any other popup stays open
            // beneath the error dialog.
            var topPopup = UiManager.Instance.PeekPopupUI<UiPopup>();
            if (topPopup != null)
            {
                if (topPopup is UiLoadingMessagePopup loadingPopup)
                {
                    UiManager.Instance.ClosePopupUI(loadingPopup);
                }
            }
        }
        
        private void ExitGame()
        {
            Application.Quit();
        }
    }
}
