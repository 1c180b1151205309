/*
 * Runs the title screen: an intro fades from black, fades the game logo in and blinks a "press any
 * key" prompt, then a key press plays a skull and menu-button animation before the buttons become
 * clickable. Init binds the UI children, subscribes the AnyKey input action and starts the intro
 * task without awaiting it. That task also loads the locale, signs in anonymously, asks for a
 * nickname when none is saved, and only at its end subscribes to the session-created event. Single
 * play creates a host session, and the session-created handler moves from this popup to the room
 * popup. OnDisable removes both subscriptions.
 */
using System.Collections;
using System.Threading.Tasks;
using DG.Tweening;
using Obriren.Localization;
using Obriren.Network;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using WebSocketSharp;

namespace Obriren.UI
{
    public class UiStartPopup : UiPopup
    {
        /// <summary>
        /// The three enums are handed to the Bind* calls in Init and later used as keys for
        /// GetButton, GetText and GetObject, so Init must bind before any of those lookups run.
        /// </summary>
        private enum ButtonList
        {
            SinglePlayButton,
            MultiPlayButton,
            SettingButton,
            QuitButton
        }

        private enum TextList
        {
            SinglePlayButtonText,
            MultiPlayButtonText,
            SettingButtonText,
            QuitButtonText,
            PressAnyKeyText,
        }
        
        private enum GameObjectList
        {
            SkullImage,
            SkullJawImage,
            Buttons,
            GameLogo,
            BlackFadeImage
        }
        
        [SerializeField]
        private GameObject _animation;
        
        /// <summary>
        /// Set once by the first accepted key press and never reset, so the main animation plays at
        /// most once per instance.
        /// </summary>
        private bool _isAnimationStarted = false;
        private UiLoadingMessagePopup _loadingPopup;
        /// <summary>
        /// Keeps the delegate added in Init so that OnDisable removes that same handler from the
        /// AnyKey action.
        /// </summary>
        private System.Action<InputAction.CallbackContext> _anyKeyCallback;

        
        /// <summary>
        /// Either singleton may be null here, so each removal is skipped in that case. Removing the
        /// session handler is harmless even if the intro never reached the line that adds it.
        /// </summary>
        protected override void OnDisable()
        {
            base.OnDisable();
            if (SessionConnector.Instance != null)
            {
                SessionConnector.Instance.OnSessionCreated -= OnJoinRoom;
            }

            if (InputManager.Instance != null)
            {
                InputManager.Instance.PlayerInput.actions["AnyKey"].started -= _anyKeyCallback;
            }
        }

        /// <summary>
        /// If the base Init fails, this returns false before anything is bound or subscribed. It
        /// returns true while the intro task is still running.
        /// </summary>
        public override async Task<bool> Init()
        {
            if (await base.Init() == false)
                return false;

            BindButton(typeof(ButtonList));
            BindText(typeof(TextList));
            BindObject(typeof(GameObjectList));
            
            _anyKeyCallback = OnAnyKeyInput;
            InputManager.Instance.ChangeDefaultMap(InputDefaultMap.UI);
            // The handler is subscribed before the intro starts, but OnAnyKeyInput ignores presses
            // until the prompt text is active.
            InputManager.Instance.PlayerInput.actions["AnyKey"].started += _anyKeyCallback;

            // 시작 애니메이션 재생
            MainIntroSequenceAsync();

            // The intro runs synchronously up to its first await, and
            // SetAllButtonsInteractable(false) comes before that await. So by the time these click
            // handlers are bound the buttons are already disabled, and they stay disabled until
            // the skull animation completes.
            GetButton(ButtonList.SinglePlayButton).BindEvent(OnClickedSinglePlayButton);
            GetButton(ButtonList.MultiPlayButton).BindEvent(OnClickedMultiPlayButton);
            GetButton(ButtonList.SettingButton).BindEvent(OnClickedSettingButton);
            GetButton(ButtonList.QuitButton).BindEvent(OnClickedQuitButton);

            return true;
        }
        
        
        // Press any key 입력 시 메인 애니메이션 재생
        private void OnAnyKeyInput(InputAction.CallbackContext ctx)
        {
            // Both checks are needed: the prompt becomes active only after the logo fade-in
            // finishes, so earlier key presses do nothing, and the flag stops a second press from
            // restarting the animation.
            if (_isAnimationStarted == false && GetText(TextList.PressAnyKeyText).gameObject.activeSelf == true)
            {
                _isAnimationStarted = true;
                AudioManager.Instance.PlayOneShot("event:/BGM/gamestart", gameObject);
                PlayMainAnimation();
            }
        }

        /// <summary>
        /// Each fade step waits for the previous one to finish. The black image fades 1 to 0 over
        /// 0.5 s, then the logo fades 0 to 1 over 0.5 s, so the prompt appears about 1.1 s after
        /// the 100 ms delay begins.
        /// </summary>
        private async Task MainIntroSequenceAsync()
        {
            SetAllButtonsInteractable(false);
            foreach (ButtonList item in System.Enum.GetValues(typeof(ButtonList)))
            {
                // The buttons stay invisible (alpha 0) as well as non-interactable until
                // PlaySkullAnimation fades them in.
                GetButton(item).GetComponent<CanvasGroup>().alpha = 0;
            }
            
            GetObject(GameObjectList.SkullImage).SetActive(true);
            GetObject(GameObjectList.SkullJawImage).SetActive(true);
            GetText(TextList.PressAnyKeyText).gameObject.SetActive(false);
            AudioManager.Instance.PlayBGM("event:/BGM/MainTitleOST");
        
            UiFadeEffect firstFadeEffect = GetObject(GameObjectList.BlackFadeImage).GetComponent<UiFadeEffect>();
            UiFadeEffect secondFadeEffect = GetObject(GameObjectList.GameLogo).GetComponent<UiFadeEffect>();
            await firstFadeEffect.Init();
            await secondFadeEffect.Init();
            
            firstFadeEffect.SetFadeImage("none",1);
            await Task.Delay(100);
            // Each TaskCompletionSource turns a fade's completion callback into an awaitable task.
            // If a callback is never invoked, the sequence stops at that await and nothing after
            // it runs.
            TaskCompletionSource<bool> tcs2 = new TaskCompletionSource<bool>();
            firstFadeEffect.StartFadeEffect(1, 0, 0.5f,() => tcs2.SetResult(true));
            await tcs2.Task;
            TaskCompletionSource<bool> tcs3 = new TaskCompletionSource<bool>();
            secondFadeEffect.StartFadeEffect(0,1, 0.5f,() => tcs3.SetResult(true));
            await tcs3.Task;
            GetText(TextList.PressAnyKeyText).gameObject.SetActive(true);
            // The blinking coroutine runs until PlayMainAnimation stops all coroutines.
            StartCoroutine(PressAnyKeyBlinkingEffect());

            SetBasePath("ui/start");
            
            // Locale 로드
            int localeIndex = PlayerPrefs.GetInt("Locale", 0);
            // When no "Locale" key is saved, PlayerPrefs returns 0, and that value is cast to
            // Language.
            _localizationLoader.Load((Language)localeIndex);
            
            foreach (ButtonList item in System.Enum.GetValues(typeof(ButtonList)))
            {
                // A click-sound handler is attached to each button's GameObject in addition to the
                // click handlers bound in Init.
                GetButton(item).gameObject.BindEvent(() => PlayOnClickBasicSound());
            }
        
            // This task is not awaited by Init, so a failure here is logged and the intro goes on.
            try
            {
                // Sign-in runs only after the prompt is shown. A failure in any of these awaits
                // skips the nickname step, and the intro still continues to the subscription
                // below.
                await AuthenticationManager.Instance.InitializeUnityServices();
                await AuthenticationManager.Instance.SignInAnonymously();
            
                string nickname = PlayerPrefs.GetString("Nickname");
                // A missing nickname key yields an empty string, which opens the nickname popup
                // instead of applying a saved name.
                if (nickname.IsNullOrEmpty())
                {
                    UiManager.Instance.ShowPopupUI<UiSetNicknamePopup>();
                }
                else
                {
                    // 이미 저장된 닉네임이 있다면 적용
                    await AuthenticationManager.Instance.SetNickname(nickname);
                }
            }
            catch (System.Exception e)
            {
                Debug.LogError("Failed to sign in: " + e.Message);
            }
        
            // This is reached whether sign-in succeeded or failed, but only after the whole intro.
            // A session created before this point does not call OnJoinRoom.
            SessionConnector.Instance.OnSessionCreated += OnJoinRoom;
        }

        private void PlayMainAnimation()
        {
            // Stops the blinking coroutine and kills its running fade, so they no longer fight the
            // fade-out tween on the same CanvasGroup.
            StopAllCoroutines();
            // DOKill stops a fade the coroutine had already started on the prompt's CanvasGroup.
            GetText(TextList.PressAnyKeyText).GetComponent<CanvasGroup>().DOKill();
            
            // The prompt fade (0.3 s) and the logo fade (0.5 s) are joined, so OnComplete fires
            // after 0.5 s. The prompt and logo are then deactivated and the skull animation
            // starts.
            Sequence seq = DOTween.Sequence();
            seq.Append(GetText(TextList.PressAnyKeyText).GetComponent<CanvasGroup>().DOFade(0, 0.3f));
            seq.Join(GetObject(GameObjectList.GameLogo).GetComponent<CanvasGroup>().DOFade(0, 0.5f));
            seq.OnComplete(() =>
            {
                GetText(TextList.PressAnyKeyText).gameObject.SetActive(false);
                GetObject(GameObjectList.GameLogo).SetActive(false);

                GetObject(GameObjectList.SkullImage).SetActive(true);
                GetObject(GameObjectList.SkullJawImage).SetActive(true);
                
                PlaySkullAnimation();
            });
        }

        /// <summary>
        /// Three appended steps give a 0.5 s sequence. In the first 0.1 s the jaw drops to -66.5
        /// while all four buttons fade in. In the next 0.3 s the jaw and buttons overshoot to the
        /// *1 positions. In the last 0.1 s they settle at the *2 positions.
        /// </summary>
        private void PlaySkullAnimation()
        {
            RectTransform jawRect = GetObject(GameObjectList.SkullJawImage).GetComponent<RectTransform>();
            RectTransform buttonsRect = GetObject(GameObjectList.Buttons).GetComponent<RectTransform>();
            RectTransform button0 = GetButton(ButtonList.MultiPlayButton).GetComponent<RectTransform>();
            RectTransform button1 = GetButton(ButtonList.SinglePlayButton).GetComponent<RectTransform>();
            RectTransform button2 = GetButton(ButtonList.SettingButton).GetComponent<RectTransform>();
            RectTransform button3 = GetButton(ButtonList.QuitButton).GetComponent<RectTransform>();
            CanvasGroup buttonGroup0 = GetButton(ButtonList.MultiPlayButton).GetComponent<CanvasGroup>();
            CanvasGroup buttonGroup1 = GetButton(ButtonList.SinglePlayButton).GetComponent<CanvasGroup>();
            CanvasGroup buttonGroup2 = GetButton(ButtonList.SettingButton).GetComponent<CanvasGroup>();
            CanvasGroup buttonGroup3 = GetButton(ButtonList.QuitButton).GetComponent<CanvasGroup>();

            float firstJawJump = -66.5f;
            
            // Each *2 value sits slightly back from its *1 overshoot. For example, the quit button
            // goes to -245 and then rebounds 10 units to -235, and the jaw goes from -450 back to
            // -409.5. The multiplay button stays at 105 in both steps.
            float firstButtonSkullJump1 = -450f;
            float firstButtonJump1 = 105f;
            float firstButtonSinglePlayJump1 = -30f;
            float firstButtonSettingJump1 = -125f;
            float firstButtonQuitJump1 = -245f;
            
            float firstButtonSkullJump2 = -409.5f;
            float firstButtonJump2 = 105f;
            float firstButtonSinglePlayJump2 = -28f;
            float firstButtonSettingJump2 = -120f;
            float firstButtonQuitJump2 = -235f;

            // The button container is activated here, and the alphas are zeroed again before the
            // sequence fades them in.
            buttonsRect.gameObject.SetActive(true);
            buttonGroup0.alpha = 0;
            buttonGroup1.alpha = 0;
            buttonGroup2.alpha = 0;
            buttonGroup3.alpha = 0;
            
            Sequence seq = DOTween.Sequence();
            
            float firstJawSeqDuration = 0.1f;
            seq.Append(jawRect.DOAnchorPosY(firstJawJump, firstJawSeqDuration).SetEase(Ease.OutSine));
            seq.Join(buttonGroup0.DOFade(1, 0.1f));
            seq.Join(buttonGroup1.DOFade(1, 0.1f));
            seq.Join(buttonGroup2.DOFade(1, 0.1f));
            seq.Join(buttonGroup3.DOFade(1, 0.1f));
            
            // 버튼들 튀어오르는 효과!
            float firstButtonSeqDuration = 0.3f;
            seq.Append(jawRect.DOAnchorPosY(firstButtonSkullJump1, firstButtonSeqDuration).SetEase(Ease.OutCubic));
            seq.Join(button0.DOAnchorPosY(firstButtonJump1, firstButtonSeqDuration).SetEase(Ease.OutCubic));
            seq.Join(button1.DOAnchorPosY(firstButtonSinglePlayJump1, firstButtonSeqDuration).SetEase(Ease.OutCubic));
            seq.Join(button2.DOAnchorPosY(firstButtonSettingJump1, firstButtonSeqDuration).SetEase(Ease.OutCubic));
            seq.Join(button3.DOAnchorPosY(firstButtonQuitJump1, firstButtonSeqDuration).SetEase(Ease.OutCubic));
            
            // 버튼들 내려가는 효과
            float secondButtonSeqDuration = 0.1f;
            seq.Append(jawRect.DOAnchorPosY(firstButtonSkullJump2, secondButtonSeqDuration).SetEase(Ease.OutCubic));
            seq.Join(button0.DOAnchorPosY(firstButtonJump2, secondButtonSeqDuration).SetEase(Ease.OutCubic));
            seq.Join(button1.DOAnchorPosY(firstButtonSinglePlayJump2, secondButtonSeqDuration).SetEase(Ease.OutCubic));
            seq.Join(button2.DOAnchorPosY(firstButtonSettingJump2, secondButtonSeqDuration).SetEase(Ease.OutCubic));
            seq.Join(button3.DOAnchorPosY(firstButtonQuitJump2, secondButtonSeqDuration).SetEase(Ease.OutCubic));
            
            seq.OnComplete(() =>
            {
                // Turning off raycastTarget on the fade image's child Image stops it from catching
                // pointer raycasts, so clicks can reach the now-enabled buttons.
                SetAllButtonsInteractable(true);
                GetObject(GameObjectList.BlackFadeImage).GetComponentInChildren<Image>().raycastTarget = false;
            });
        }

        /// <summary>
        /// A CanvasGroup is added if the prompt lacks one. The loop never exits on its own: each
        /// cycle fades to 0.3 and back to 1.0, one second each, and only StopAllCoroutines or
        /// disabling the object ends it.
        /// </summary>
        private IEnumerator PressAnyKeyBlinkingEffect()
        {
            var text = GetText(TextList.PressAnyKeyText);
            CanvasGroup canvasGroup = text.GetComponent<CanvasGroup>();
            if (canvasGroup == null)
            {
                canvasGroup = text.gameObject.AddComponent<CanvasGroup>();
            }
            
            while (true)
            {
                yield return canvasGroup.DOFade(0.3f, 1.0f).WaitForCompletion();
                yield return canvasGroup.DOFade(1.0f, 1.0f).WaitForCompletion();
            }
        }

        private void SetAllButtonsInteractable(bool isInteractable)
        {
            GetButton(ButtonList.SinglePlayButton).interactable = isInteractable;
            GetButton(ButtonList.MultiPlayButton).interactable = isInteractable;
            GetButton(ButtonList.SettingButton).interactable = isInteractable;
            GetButton(ButtonList.QuitButton).interactable = isInteractable;
        }

        protected override void RefreshLocalization()
        {
            // These keys are resolved under the base path "ui/start" that the intro sets, and each
            // call renders the current text again.
            ILocalizationPath multiPlayText = _baseLocalizationPath.Get("multiplay/text");
            ILocalizationPath singlePlayText = _baseLocalizationPath.Get("singleplay/text");
            ILocalizationPath settingText = _baseLocalizationPath.Get("setting/text");
            ILocalizationPath quitText = _baseLocalizationPath.Get("quit/text");
            
            GetText(TextList.MultiPlayButtonText).text = multiPlayText.Renderer.Render();
            GetText(TextList.SinglePlayButtonText).text = singlePlayText.Renderer.Render();
            GetText(TextList.SettingButtonText).text = settingText.Renderer.Render();
            GetText(TextList.QuitButtonText).text = quitText.Renderer.Render();
        }


        
        /// <summary>
        /// An async void handler has no caller to receive exceptions, so failures are caught here.
        /// They close the loading popup, re-enable the buttons and log the error. On success,
        /// OnJoinRoomCo closes the loading popup once the session-created event fires.
        /// </summary>
        private async void OnClickedSinglePlayButton()
        {
            // Buttons are disabled during session creation to stop a second request, and turned
            // back on if creation fails or throws.
            SetAllButtonsInteractable(false);
            try
            {
                _loadingPopup = UiManager.Instance.ShowPopupUI<UiLoadingMessagePopup>();
                _loadingPopup.Init();
                _loadingPopup.SetMessage("로비를 생성합니다.");

                if (!await SessionConnector.Instance.CreateHostSessionAsync("SinglePlay", 1, false))
                {
                    SetAllButtonsInteractable(true);
                }
            }
            catch (System.Exception e)
            {
                UiManager.Instance.ClosePopupUI(_loadingPopup);
                SetAllButtonsInteractable(true);
                Debug.LogError("Failed to create lobby: " + e.Message);
            }
        }
        
        /// <summary>
        /// Opens the lobby popup on top of this one. OnJoinRoomCo later skips its transition while
        /// this popup is not on top.
        /// </summary>
        private void OnClickedMultiPlayButton()
        {
            UiManager.Instance.ShowPopupUI<UiLobbyPopup>();
        }
        
        private void OnClickedSettingButton()
        {
            UiManager.Instance.ShowPopupUI<UiSettingPopup>();
        }

        private void OnClickedQuitButton()
        {
            // Application.Quit has no effect when running inside the Unity editor.
            Application.Quit();
        }

        /// <summary>
        /// The transition waits before swapping popups, so it runs in a coroutine.
        /// </summary>
        private void OnJoinRoom()
        {
            StartCoroutine(OnJoinRoomCo());
        }
        
        private IEnumerator OnJoinRoomCo()
        {
            // The loading popup opened by single play is closed first, so the next check sees this
            // popup on top. If another popup such as the lobby is on top, the coroutine ends
            // without any transition.
            if (UiManager.Instance.PeekPopupUI<UiPopup>() is UiLoadingMessagePopup)
            {
                UiManager.Instance.ClosePopupUI();
            }

            if ((UiManager.Instance.PeekPopupUI<UiPopup>() is UiStartPopup) == false)
            {
                yield break;
            }
                
            if (UiManager.Instance.PeekPopupUI<UiPopup>() is UiRoomPopup)
            {
                yield break;
            }
                
            // The transition object is moved to the last sibling so it draws above the other UI.
            // It plays with a sound for 0.4 s before every popup is closed and the room popup is
            // shown.
            _animation.gameObject.SetActive(true);
            _animation.transform.SetAsLastSibling();
            AudioManager.Instance.PlayOneShot("event:/UI/scenceChange_1", gameObject);
            yield return new WaitForSeconds(0.4f);
            
            UiManager.Instance.CloseAllPopupUI();
            UiManager.Instance.ShowPopupUI<UiRoomPopup>();
        }
    }
}
