/*
 * Runs the lobby screen. From it a player can create a session with a name, player limit and
 * privacy flag, join one by code, or pick one from a refreshed list. Init binds the widgets, hooks
 * ESC and subscribes to the session connector's created and joined events, and OnDisable undoes
 * all three. Each network action disables the buttons, opens one tracked loading popup and awaits
 * the connector; on a false result or an exception it closes that popup and re-enables the
 * buttons. A session event instead drives OnJoinRoomCo, which plays a transition and swaps all
 * popups for the room popup.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using DG.Tweening;
using FMODUnity;
using Obriren.Localization;
using Obriren.Network;
using Obriren.UI;
using TMPro;
using Unity.Netcode;
using Unity.Services.Multiplayer;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;
using Toggle = UnityEngine.UI.Toggle;

namespace Obriren.UI
{
    public class UiLobbyPopup : UiPopup
    {
        #region Enums

        /// <summary>
        /// Members are passed to BindButton by type and read back through GetButton;
        /// SetInteractableButtons and BindButtonSound loop over every member, so a new member is
        /// also disabled during requests and gets the click sound.
        /// </summary>
        private enum ButtonList
        {
            DecreaseButton,
            IncreaseButton,
            CreateRoomButton,
            JoinRoomButton,
            ShowJoinRoomPanelButton,
            ShowCreateRoomPanelButton,
            RefreshButton,
        }

        /// <summary>
        /// Objects fetched by GetObject: the two panels switched by ShowPanel and the parent that
        /// refreshed room buttons are cloned into.
        /// </summary>
        private enum GameObjectList
        {
            JoinRoomPanel,
            CreateRoomPanel,
            RoomListContent,
        }

        private enum InputFieldList
        {
            JoinCodeInputField,
            RoomNameInputField,
        }

        private enum TextList
        {
            MaxPlayerText,
            JoinRoomText,
            CreateRoomButtonText,
            MaxPlayerCountText,
            PrivteRoomText,
            CreateRoomText,
            JoinCodeText,
        }

        private enum ToggleList
        {
            IsPrivateToggle,
        }

        #endregion

        #region Fields

        /// <summary>
        /// Player limit for a new session; it starts at 2 and ChangeMaxPlayer keeps it within 2 to
        /// 4.
        /// </summary>
        private int _maxPlayer = 2;

        /// <summary>
        /// Mirrors the privacy toggle through its listener in Init and is passed to
        /// CreateHostSessionAsync.
        /// </summary>
        private bool _isPrivate;

        /// <summary>
        /// The one loading popup this screen tracks; each request closes any earlier one before
        /// opening its own, and CloseLoadingPopup clears the field.
        /// </summary>
        private UiLoadingMessagePopup _loadingPopup;

        /// <summary>
        /// Template cloned once per listed session in OnRefreshButtonClicked.
        /// </summary>
        [SerializeField]
        private Button _roomButton;
        /// <summary>
        /// Clones currently in the room list, kept so they are disabled along with the fixed
        /// buttons and destroyed on the next refresh.
        /// </summary>
        private List<Button> _roomButtons = new();

        /// <summary>
        /// Panel last opened by ShowPanel; OnESC hides it before it would close the whole popup.
        /// </summary>
        private GameObject _showingPanel;

        /// <summary>
        /// Transition object shown and raised to the front just before the room popup replaces this
        /// one.
        /// </summary>
        [SerializeField]
        private GameObject _animation;

        #endregion

        /// <summary>
        /// Handler for both OnSessionCreated and OnSessionJoined; it starts a coroutine because the
        /// switch waits for the transition to play.
        /// </summary>
        private void OnJoinRoom() { StartCoroutine(OnJoinRoomCo()); }
        
        private IEnumerator OnJoinRoomCo()
        {
            // The loading popup opened by a create or join request is closed first if it is the
            // one on top.
            if (UiManager.Instance.PeekPopupUI<UiPopup>() is UiLoadingMessagePopup)
            {
                UiManager.Instance.ClosePopupUI();
            }
            // If PeekPopupUI already returns the room popup, the switch has happened and nothing
            // more is done.
            if (UiManager.Instance.PeekPopupUI<UiPopup>() is UiRoomPopup)
            {
                yield break;
            }
            
            
            _animation.gameObject.SetActive(true);
            // The last sibling draws above the other children of the same parent.
            _animation.transform.SetAsLastSibling();
            AudioManager.Instance.PlayOneShot("event:/UI/scenceChange_1", gameObject);
            
            // Gives the transition 0.4 seconds to play before CloseAllPopupUI removes this popup
            // along with it.
            yield return new WaitForSeconds(0.4f);
            UiManager.Instance.CloseAllPopupUI();
            UiManager.Instance.ShowPopupUI<UiRoomPopup>();
        }

        /// <summary>
        /// Removes exactly the handlers Init added, so a later Init does not register them a second
        /// time.
        /// </summary>
        protected override void OnDisable()
        {
            base.OnDisable();
            SessionConnector.Instance.OnSessionCreated -= OnJoinRoom;
            SessionConnector.Instance.OnSessionJoined -= OnJoinRoom;
            
            InputManager.Instance.PlayerInput.actions["ESC"].started -= OnESC;
        }

        public override async Task<bool> Init()
        {

            // Nothing below runs unless the base setup succeeds, so a failed base init leaves no
            // subscriptions behind.
            if (!await base.Init())
            {
                return false;
            }

            InputManager.Instance.ChangeDefaultMap(InputDefaultMap.UI);
            InputManager.Instance.PlayerInput
                .actions["ESC"]
                .started += OnESC;

            SessionConnector.Instance.OnSessionCreated += OnJoinRoom;
            SessionConnector.Instance.OnSessionJoined += OnJoinRoom;
            
            
            // The Bind calls must come before every Get call below, which read back the widgets
            // they registered.
            BindButton(typeof(ButtonList));
            BindObject(typeof(GameObjectList));
            BindText(typeof(TextList));
            Bind<TMP_InputField>(typeof(InputFieldList));
            Bind<Toggle>(typeof(ToggleList));

            GetButton(ButtonList.CreateRoomButton).BindEvent(OnClickedCreateRoomButton);
            GetButton(ButtonList.JoinRoomButton).BindEvent(OnClickedJoinRoomButton);

            GetButton(ButtonList.ShowJoinRoomPanelButton).BindEvent(
                () => ShowPanel(GetObject(GameObjectList.JoinRoomPanel)));

            GetButton(ButtonList.ShowCreateRoomPanelButton).BindEvent(
                () => ShowPanel(GetObject(GameObjectList.CreateRoomPanel)));

            GetButton(ButtonList.DecreaseButton).BindEvent(() => ChangeMaxPlayer(-1));
            GetButton(ButtonList.IncreaseButton).BindEvent(() => ChangeMaxPlayer(1));
            GetButton(ButtonList.RefreshButton).BindEvent(OnRefreshButtonClicked);

            Get<Toggle>(ToggleList.IsPrivateToggle)
                .onValueChanged.AddListener(delegate(bool isOn) { _isPrivate = isOn; });

            // Both panels start hidden, which matches _showingPanel starting as null.
            GetObject(GameObjectList.JoinRoomPanel).SetActive(false);
            GetObject(GameObjectList.CreateRoomPanel).SetActive(false);

            SetBasePath("ui/lobby");
            // The locale is stored as an int and cast to Language; 0 is used when nothing has been
            // saved.
            int locale = PlayerPrefs.GetInt("Locale", 0);
            _localizationLoader.Load((Language)locale);
            
            // With a gamepad there is no pointer, so the create-panel button gets focus to give
            // navigation a starting point.
            if (Gamepad.current != null)
                EventSystem.current.SetSelectedGameObject(GetButton((int)ButtonList.ShowCreateRoomPanelButton).gameObject);
            
            BindButtonSound();

            return true;
        }

        /// <summary>
        /// Hover and select sounds go only on the two panel-opening buttons, with select covering
        /// gamepad focus; every member of ButtonList gets the click sound.
        /// </summary>
        private void BindButtonSound()
        {
            GetButton(ButtonList.ShowJoinRoomPanelButton).BindEvent(PlayOnHoverBasicSound, null, UiEvent.PointerEnter);
            GetButton(ButtonList.ShowJoinRoomPanelButton).BindEvent(PlayOnHoverBasicSound, null, UiEvent.Select);
            GetButton(ButtonList.ShowCreateRoomPanelButton).BindEvent(PlayOnHoverBasicSound, null, UiEvent.PointerEnter);
            GetButton(ButtonList.ShowCreateRoomPanelButton).BindEvent(PlayOnHoverBasicSound, null, UiEvent.Select);

            foreach (ButtonList type in Enum.GetValues(typeof(ButtonList)))
            {
                GetButton(type).BindEvent(PlayOnClickBasicSound); 
            }
        }
        
        /// <summary>
        /// Fills six labels from localized entries under _baseLocalizationPath; MaxPlayerCountText
        /// is not set here because ChangeMaxPlayer writes the number itself.
        /// </summary>
        protected override void RefreshLocalization()
        {
             var roomNamePath = _baseLocalizationPath.Get("room-Name/text");
            var maxPlayerPath = _baseLocalizationPath.Get("max-Player/text");
            var createRoomPath = _baseLocalizationPath.Get("create-Room/text");
            var joinRoomPath = _baseLocalizationPath.Get("join-Room/text");
            var joinPath = _baseLocalizationPath.Get("join/text");
            var createRoomButtonPath = _baseLocalizationPath.Get("create-room-Button/text");
            var preButtonPath = _baseLocalizationPath.Get("pre-Button/text");
            var privateRoomPath = _baseLocalizationPath.Get("private-room/text");
            
            GetText(TextList.MaxPlayerText).text = maxPlayerPath.Renderer.Render();
            GetText(TextList.JoinRoomText).text = joinPath.Renderer.Render();
            GetText(TextList.CreateRoomButtonText).text = createRoomButtonPath.Renderer.Render();
            GetText(TextList.PrivteRoomText).text = privateRoomPath.Renderer.Render();
            
            GetText(TextList.CreateRoomText).text = createRoomPath.Renderer.Render();
            GetText(TextList.JoinCodeText).text = joinRoomPath.Renderer.Render();
            
        }
        
        private void ChangeMaxPlayer(int delta)
        {
            // Adds first, then clamps: at 4, +1 gives 5 and is clamped back to 4; at 2, -1 gives 1
            // and becomes 2.
            _maxPlayer += delta;
            _maxPlayer = Mathf.Clamp(_maxPlayer, 2, 4);
            // The label is rewritten on every press, even when the clamp left the value unchanged.
            GetText(TextList.MaxPlayerCountText).text = _maxPlayer.ToString();
        }

        /// <summary>
        /// Because this is async void, failures are handled here: exceptions are caught and logged,
        /// and each failure path re-enables the buttons.
        /// </summary>
        private async void OnClickedCreateRoomButton()
        {
            string roomName = Get<TMP_InputField>(InputFieldList.RoomNameInputField).text;
            // Buttons go off before validation so a second click cannot start another request; the
            // empty-name branch turns them back on.
            SetInteractableButtons(false);
            
            if (string.IsNullOrEmpty(roomName))
            {
                Debug.LogError("Room name cannot be empty.");
                SetInteractableButtons(true);
                return;
            }

            Debug.Log($"Creating room: {roomName} with max players: {_maxPlayer}");

            try
            {
                if (_loadingPopup != null)
                {
                    CloseLoadingPopup();
                }
                _loadingPopup = UiManager.Instance.ShowPopupUI<UiLoadingMessagePopup>();
                _loadingPopup.Init();
                _loadingPopup.SetMessage("로비를 생성합니다.");
                // On true nothing is restored here; the loading popup and disabled buttons stay
                // until OnJoinRoomCo replaces the screen when a session event arrives.
                bool result = await SessionConnector.Instance.CreateHostSessionAsync(roomName, _maxPlayer, _isPrivate);
                if (!result)
                {
                    CloseLoadingPopup();
                    SetInteractableButtons(true);
                }
            }
            catch (Exception ex)
            {
                CloseLoadingPopup();
                SetInteractableButtons(true);
                Debug.LogError("Failed to create lobby: " + ex.Message);
            }
        }

        /// <summary>
        /// Same flow as creating a room, but joins with the typed code; an empty code re-enables
        /// the buttons and stops.
        /// </summary>
        private async void OnClickedJoinRoomButton()
        {
            string roomCode = Get<TMP_InputField>(InputFieldList.JoinCodeInputField).text;
            SetInteractableButtons(false);
            if (string.IsNullOrEmpty(roomCode))
            {
                Debug.LogError("Join code cannot be empty.");
                SetInteractableButtons(true);
                return;
            }

            try
            {
                if (_loadingPopup != null)
                {
                    CloseLoadingPopup();
                }
                _loadingPopup = UiManager.Instance.ShowPopupUI<UiLoadingMessagePopup>();
                _loadingPopup.Init();
                _loadingPopup.SetMessage("로비에 접속합니다.");
                // A false result only undoes the UI changes; no reason is reported here.
                bool result = await SessionConnector.Instance.JoinSessionByCodeAsync(roomCode);
                if (!result)
                {
                    CloseLoadingPopup();
                    SetInteractableButtons(true);
                }
            }
            catch (Exception ex)
            {
                CloseLoadingPopup();
                SetInteractableButtons(true);
                Debug.LogError("Failed to join lobby: " + ex.Message);
            }
        }
        
        /// <summary>
        /// Hides both panels first so at most one is active, then shows the chosen one.
        /// </summary>
        private void ShowPanel(GameObject panel)
        {
            GetObject(GameObjectList.JoinRoomPanel).SetActive(false);
            GetObject(GameObjectList.CreateRoomPanel).SetActive(false);
            panel.SetActive(true);

            _showingPanel = panel;
            // Moves the panel to the end of its parent so it draws above its siblings.
            panel.GetComponent<RectTransform>().SetAsLastSibling();
        }
        
        /// <summary>
        /// Sets both the Unity interactable flag and the SetInteractable extension on each fixed
        /// button and on each listed room button.
        /// </summary>
        private void SetInteractableButtons(bool value)
        {
            foreach (ButtonList list in Enum.GetValues(typeof(ButtonList)))
            {
                GetButton(list).interactable = value;
                GetButton(list).SetInteractable(value);
            }
            
            foreach (Button button in _roomButtons)
            {
                button.interactable = value;
                button.SetInteractable(value);
            }
        }

        /// <summary>
        /// Does nothing when no popup is tracked, so error paths can call it without checking
        /// first.
        /// </summary>
        private void CloseLoadingPopup()
        {
            if (_loadingPopup != null)
            {
                UiManager.Instance.ClosePopupUI(_loadingPopup);
                _loadingPopup = null;
            }
        }

        /// <summary>
        /// ESC steps back one level: an open panel is hidden first, and the popup itself closes
        /// only when no panel is open.
        /// </summary>
        private void OnESC(InputAction.CallbackContext ctx)
        {
            if (ctx.started)
            {
                if (_showingPanel != null)
                {
                    _showingPanel.SetActive(false);
                    _showingPanel = null;
                }
                else
                {
                    UiManager.Instance.ClosePopupUI(this);
                }
            }
        }
        
        /// <summary>
        /// Replaces the room list with the sessions the connector returns; the finally block
        /// re-enables the buttons on every path, including the return on a null list.
        /// </summary>
        private async void OnRefreshButtonClicked()
        {
            SetInteractableButtons(false);

            try
            {
                IList<ISessionInfo> sessionList = await SessionConnector.Instance.QueryAvailableSessionsAsync();
                // A null result leaves the previous room buttons in place.
                if (sessionList == null) return;
                // Old buttons are removed before new ones are added, so a session is never listed
                // twice after repeated refreshes.
                ClearRoomButtons();
                foreach (var sessionInfo in sessionList)
                {
                    Button roomButton = Instantiate(_roomButton, GetObject(GameObjectList.RoomListContent).transform); 
                    // A session without a name gets a blank label.
                    roomButton.GetComponentInChildren<TMP_Text>().text = sessionInfo.Name ?? "";
                    // Each clone captures its own sessionInfo, so clicking it joins that session's
                    // Id.
                    roomButton.BindEvent(() => JoinRoomById(sessionInfo.Id));
                    _roomButtons.Add(roomButton);
                }
            }
            catch (Exception ex)
            {
                SetInteractableButtons(true);
                Debug.LogError("Failed to refresh lobby list: " + ex.Message);
            }
            finally
            {
                SetInteractableButtons(true);
            }
        }
        
        /// <summary>
        /// Joins the session a list button was made for, with the same loading-popup and failure
        /// handling as joining by code.
        /// </summary>
        private async void JoinRoomById(string id)
        {
            SetInteractableButtons(false);
            try
            {
                if (_loadingPopup != null)
                {
                    CloseLoadingPopup();
                }
                _loadingPopup = UiManager.Instance.ShowPopupUI<UiLoadingMessagePopup>();
                _loadingPopup.Init();
                _loadingPopup.SetMessage("로비에 접속합니다.");
                bool result = await SessionConnector.Instance.JoinSessionByIdAsync(id);

                if (!result)
                {
                    CloseLoadingPopup();
                    SetInteractableButtons(true);
                }
            }
            catch (Exception ex)
            {
                CloseLoadingPopup();
                SetInteractableButtons(true);
                Debug.LogError("Failed to join lobby by ID: " + ex.Message);
            }
        }
        
        /// <summary>
        /// Destroys every clone, then empties the list so SetInteractableButtons never reaches
        /// destroyed buttons.
        /// </summary>
        private void ClearRoomButtons()
        {
            foreach (Button button in _roomButtons)
            {
                Destroy(button.gameObject);
            }
            _roomButtons.Clear();
        }
    }
}
