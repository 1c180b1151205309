/*
 * Shows the multiplayer room for the current session and lets the local player choose one of two
 * characters, preview its skills, and either toggle ready (as a client) or start the match (as the
 * host). Init binds the UI, loads the locale, subscribes to SessionConnector's property-change and
 * session-left events and to the ESC action, and builds the local player's entry. OnDisable
 * removes those subscriptions. Character choice and ready state are sent as player custom
 * properties, and the local value is reverted when the update reports failure. HandleLobbyUpdated
 * rebuilds one info item per session player from those properties and, on the host, recomputes
 * whether the game may start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Obriren.Localization;
using Obriren.Network;
using TMPro;
using Unity.Netcode;
using Unity.Services.Authentication;
using Unity.Services.Multiplayer;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Video;

namespace Obriren.UI
{
    public class UiRoomPopup : UiPopup
    {
        /// <summary>
        /// These members are passed to BindText and then used as keys for GetText. The other enums
        /// below serve the same role for their own Bind and Get calls.
        /// </summary>
        private enum TextList
        {
            CharacterNameText,
            SkillInfoText,
            StartOrReadyText,
            RoomNameText,
            RoomCodeText,
            AttackText,
            Skill1Text,
            Skill2Text,
            UltimateText,
            SpaceText,
        }
        private enum ButtonList
        {
            SkillIconButton0,
            SkillIconButton1,
            SkillIconButton2,
            SkillIconButton3,
            SkillIconButton4,
            StartOrReadyButton,
            RightArrowButton,
            LeftArrowButton,
        }
        private enum ImageList
        {
            SkillInfoHeaderImage,
        }
        private enum GameObjectList
        {
            PlayerIconContent,
            OutlineImage,
        }
        private enum AnimatorList
        {
            CharacterImage
        }

        private enum VideoPlayerList
        {
            SkillVideoPlayer,
        }

        /// <summary>
        /// Indexed by _selectIndex in OnClickedArrowButton, so it needs entries at index 0 and
        /// index 1.
        /// </summary>
        [SerializeField] private List<Sprite> _playerHeaderImages;
        [SerializeField] private GameObject _openAnimation;

        /// <summary>
        /// The host treats itself as always ready. For a client this flips on each Ready click. It
        /// also locks the arrows and drives the animator's "ready" flag.
        /// </summary>
        private bool _isReady;
        /// <summary>
        /// Only the host branch of OnClickedStartOrReadyButton reads this. Init seeds it from
        /// _isReady, and HandleLobbyUpdated overwrites it only on the host.
        /// </summary>
        private bool _canStart;
        /// <summary>
        /// Stays in 0..1 because of the wrap in OnClickedArrowButton. It is cast to Character for
        /// localization paths, resource paths and the property value.
        /// </summary>
        private int _selectIndex;
        /// <summary>
        /// Kept in a field so OnDisable removes the same handler that Init added to the ESC action.
        /// </summary>
        private Action<InputAction.CallbackContext> _exitRoom;

        protected override void OnDisable()
        {
            base.OnDisable();
            // The singletons may already be null during teardown, so each removal is guarded.
            if (SessionConnector.Instance != null)
            {
                SessionConnector.Instance.OnCustomPropertyChanged -= HandleLobbyUpdated;
                SessionConnector.Instance.OnSessionLeft -= OnLeftRoom;
            }

            if (InputManager.Instance != null)
            {
                InputManager.Instance.PlayerInput.actions["ESC"].performed -= _exitRoom;
            }
        }
        /// <summary>
        /// SetBasePath and the locale load run before SetStartOrReadyButtonText, SetCharacterInfo
        /// and OnClickedSkillIconButton. All three read text through _baseLocalizationPath. If
        /// base.Init fails, nothing is subscribed or bound.
        /// </summary>
        public override async Task<bool> Init()
        {
            bool succeed = await base.Init();
            if (!succeed)
                return false;

            SessionConnector.Instance.OnCustomPropertyChanged += HandleLobbyUpdated;
            SessionConnector.Instance.OnSessionLeft += OnLeftRoom;

            _exitRoom = OnClickedExitRoom;
            InputManager.Instance.PlayerInput.actions["ESC"].performed += _exitRoom;

            // TextList 반복 
            BindText(typeof(TextList));
            BindButton(typeof(ButtonList));
            BindImage(typeof(ImageList));
            BindObject(typeof(GameObjectList));
            Bind<Animator>(typeof(AnimatorList));
            Bind<VideoPlayer>(typeof(VideoPlayerList));

            SetBasePath("ui/room");

            // Locale 값 불러오기
            int localeValue = PlayerPrefs.GetInt("Locale", 0);
            // Reads the saved locale with a default of 0. It is narrowed to a byte before casting
            // to Language.
            _localizationLoader.Load((Language)(Byte)localeValue);
            
            // 현재 세션 가져옴
            var session = SessionConnector.Instance.GetCurrentSession();

            SetStartOrReadyButtonText();

            // SetStartOrReadyButtonText already set _isReady by host role; this sets it again with
            // the same rule.
            if (session.IsHost)
            {
                _isReady = true;
            }
            else
            {
                _isReady = false;
                
            }

            GetText(TextList.RoomNameText).text = session.Name;
            GetText(TextList.RoomCodeText).text = $"Join Code : {session.Code}";
            BindEvent(GetButton(ButtonList.StartOrReadyButton), () => OnClickedStartOrReadyButton(), null); // 클릭 이벤트

            // The host can start at once: this is true for the host until the first
            // HandleLobbyUpdated recomputes it.
            _canStart = _isReady;

            // lobby info item 추가
            UiPlayerInfoItem baseItem =
                UiManager.Instance.MakeSubItem<UiPlayerInfoItem>(GetObject(GameObjectList.PlayerIconContent).transform);
            baseItem.Init();
            baseItem.SetReadyText(_isReady);
            // _selectIndex is still 0 here, so the first character is shown.
            baseItem.SetCharacterImage(((Character)_selectIndex).ToString());
            baseItem.SetHostText(session.IsHost);
            baseItem.SetNickname(AuthenticationService.Instance.PlayerName);
            _playerInfoItems.Add(AuthenticationService.Instance.PlayerId, baseItem);
            SetCharacterInfo();
            
            // Each skill button first moves the shared outline onto itself and then shows that
            // skill's text and video.
            BindEvent(GetButton(ButtonList.SkillIconButton0), () =>
            {
                GetObject(GameObjectList.OutlineImage).transform.position = GetButton(ButtonList.SkillIconButton0).transform.position;
                OnClickedSkillIconButton(0);
            }, null);
            BindEvent(GetButton(ButtonList.SkillIconButton1), () =>
            {
                GetObject(GameObjectList.OutlineImage).transform.position = GetButton(ButtonList.SkillIconButton1).transform.position;
                OnClickedSkillIconButton(1);
            }, null);
            BindEvent(GetButton(ButtonList.SkillIconButton2), () =>
            {
                GetObject(GameObjectList.OutlineImage).transform.position = GetButton(ButtonList.SkillIconButton2).transform.position;
                OnClickedSkillIconButton(2);
            }, null);
            BindEvent(GetButton(ButtonList.SkillIconButton3), () =>
            {
                GetObject(GameObjectList.OutlineImage).transform.position = GetButton(ButtonList.SkillIconButton3).transform.position;
                OnClickedSkillIconButton(3);
            }, null);
            BindEvent(GetButton(ButtonList.SkillIconButton4), () =>
            {
                GetObject(GameObjectList.OutlineImage).transform.position = GetButton(ButtonList.SkillIconButton4).transform.position;
                OnClickedSkillIconButton(4);
            }, null);
            BindEvent(GetButton(ButtonList.LeftArrowButton), () => OnClickedArrowButton(-1), null);
            BindEvent(GetButton(ButtonList.RightArrowButton), () => OnClickedArrowButton(1), null);

            // Fills the skill panel for skill 0 of the starting character.
            OnClickedSkillIconButton(0);
            
            BindButtonSound();

            _openAnimation.gameObject.SetActive(true);
            AudioManager.Instance.PlayOneShot("event:/UI/scenceChange_2", transform.gameObject);

            return true;
        }

        /// <summary>
        /// Every button in ButtonList gets a click sound. The call without an event type uses
        /// BindEvent's default. Each button also gets the hover sound on both pointer enter and
        /// Select, so navigating without a mouse plays it too.
        /// </summary>
        private void BindButtonSound()
        {
            foreach(ButtonList buttonList in Enum.GetValues(typeof(ButtonList)))
            {
                BindEvent(GetButton(buttonList), () => PlayOnClickBasicSound());

                BindEvent(GetButton(buttonList), () => PlayOnHoverBasicSound(), null, UiEvent.PointerEnter);

                BindEvent(GetButton(buttonList), () => PlayOnHoverBasicSound(), null, UiEvent.Select);
            }
        }

        /// <summary>
        /// ESC only asks for confirmation. On confirm, the dialog closes before the awaited leave.
        /// This popup itself closes in OnLeftRoom, which is subscribed to SessionConnector's
        /// OnSessionLeft event.
        /// </summary>
        private void OnClickedExitRoom(InputAction.CallbackContext ctx)
        {
            UiConfirmPopup confirmPopup = UiManager.Instance.ShowPopupUI<UiConfirmPopup>();
            confirmPopup.Init();
            ILocalizationPath path = _baseLocalizationPath.Get($"exit-room/text");
            confirmPopup.SetMessage(path.Renderer.Render());

            confirmPopup.OnConfirmed += async () =>
            {
                Debug.Log("방을 나갑니다.");
                UiManager.Instance.ClosePopupUI(confirmPopup);    
                await SessionConnector.Instance.LeaveSessionAsync();
            };

            confirmPopup.OnCanceled += () =>
            {
                Debug.Log("방 나가기 취소");
                UiManager.Instance.ClosePopupUI(confirmPopup);
            };
        }

        /// <summary>
        /// Replaces the room popup with the start popup.
        /// </summary>
        private void OnLeftRoom()
        {
            // 창 닫기
            UiManager.Instance.ClosePopupUI(this);
            UiManager.Instance.ShowPopupUI<UiStartPopup>();
        }
        
        /// <summary>
        /// Both arrows are disabled across the awaited property update, so repeated clicks cannot
        /// start overlapping changes.
        /// </summary>
        private async Task OnClickedArrowButton(int direction)
        {
            Debug.Log($"OnClickedArrowButton: {direction}");
            
            GetButton(ButtonList.LeftArrowButton).SetInteractable(false);
            GetButton(ButtonList.RightArrowButton).SetInteractable(false);
            GetText(TextList.SkillInfoText).text = "";
            var tempIndex = _selectIndex;
            _selectIndex += direction;
            // Wraps the index into 0..1 even when direction is negative, since C# % keeps the sign of
            // the dividend: 0 + (-1) gives (-1 % 2 + 2) % 2 = 1, and 1 + 1 gives 0. The 2 must
            // match the number of selectable characters.
            _selectIndex = (_selectIndex % 2 + 2) % 2; // 음수를 고려한 계산

            if (!await SessionConnector.Instance.
                    UpdatePlayerCustomPropertyAsync("SelectedCharacter", _selectIndex.ToString()))
            {
                // On failure the previous index is restored. The UI below is still refreshed, so
                // it matches whichever index stands.
                _selectIndex = tempIndex;
            }
            
            // 캐릭터 이미지, 이름 언어 설정
            SetCharacterInfo();
            // 캐릭터 별 선택된 스킬 머리 이미지 설정
            OnClickedSkillIconButton(0);
            // The header sprite follows the final index, which is either the new one or the
            // restored one.
            GetImage(ImageList.SkillInfoHeaderImage).sprite = _playerHeaderImages[_selectIndex];
            
            // A client that pressed Ready meanwhile keeps its arrows locked; the host is always ready.
            GetButton(ButtonList.LeftArrowButton).SetInteractable(SessionConnector.Instance.IsHost || !_isReady);
            GetButton(ButtonList.RightArrowButton).SetInteractable(SessionConnector.Instance.IsHost || !_isReady);
        }

        /// <summary>
        /// The host branch does nothing until _canStart is true. Its button is disabled and not
        /// re-enabled, so start runs once. The player count is stored before loading "SampleScene"
        /// through Netcode's scene manager, which loads it for connected clients as well.
        /// </summary>
        private async Task OnClickedStartOrReadyButton()
        {
            // 호스트일때
            if (SessionConnector.Instance.IsHost)
            {
                if (_canStart)
                {
                    GetButton(ButtonList.StartOrReadyButton).SetInteractable(false);
                    await SessionConnector.Instance.LockSessionAsync();
                    SessionConnector.Instance.GamestartPlayerCount = SessionConnector.Instance.GetCurrentSession().Players.Count;
                    NetworkManager.Singleton.SceneManager.LoadScene("SampleScene", LoadSceneMode.Single);
                }
            }
            else
            {
                // The client flips _isReady before sending and flips it back if the update fails.
                // For example, false becomes true, the value "True" is sent, and if success is
                // false the flag is false again. The animator, the arrows and the re-enabled
                // button then reflect the final value.
                GetButton(ButtonList.StartOrReadyButton).SetInteractable(false);
                Debug.Log($"IsReady01: {_isReady}");
                _isReady = !_isReady;
                Debug.Log($"IsReady02: {_isReady}");
                bool success = await SessionConnector.Instance.
                    UpdatePlayerCustomPropertyAsync("IsReady", _isReady.ToString());
                Debug.Log($"IsReady03: {_isReady}");
                Debug.Log($"success: {success}");
                Debug.Log("IsReady to string: " + _isReady.ToString());
                if (!success)
                {
                    _isReady = !_isReady;
                }
                Debug.Log($"IsReady04: {_isReady}");
                Get<Animator>(AnimatorList.CharacterImage).SetBool("ready", _isReady);
                
                GetButton(ButtonList.LeftArrowButton).SetInteractable(!_isReady);
                GetButton(ButtonList.RightArrowButton).SetInteractable(!_isReady);
                GetButton(ButtonList.StartOrReadyButton).SetInteractable(true);
            }
        }

        /// <summary>
        /// 로컬라이제이션 설정
        /// </summary>
        protected override void RefreshLocalization()
        {
            // 텍스트가 바뀔수 있으니 항상 Get 메서드로 새로 가져올것!
            var attackPath = _baseLocalizationPath.Get($"attack/text");
            var skill1Path = _baseLocalizationPath.Get($"skill1/text");
            var skill2Path = _baseLocalizationPath.Get($"skill2/text");
            var ultimatePath = _baseLocalizationPath.Get($"ultimate/text");
            var spacePath = _baseLocalizationPath.Get($"space/text");

            // Fetches each path fresh on every refresh, as the existing comment asks, so the text
            // follows the current language.
            GetText(TextList.AttackText).text = attackPath.Renderer.Render();
            GetText(TextList.Skill1Text).text = skill1Path.Renderer.Render();
            GetText(TextList.Skill2Text).text = skill2Path.Renderer.Render();
            GetText(TextList.UltimateText).text = ultimatePath.Renderer.Render();
            GetText(TextList.SpaceText).text = spacePath.Renderer.Render();
        }

        /// <summary>
        /// The % 2 keeps the index within the two characters for both the name path and the
        /// animator's "Index" integer.
        /// </summary>
        private void SetCharacterInfo()
        {
            // 캐릭터 이름 언어 설정
            var path = _baseLocalizationPath.Get($"{(Character)(_selectIndex % 2)}/name/text");
            GetText(TextList.CharacterNameText).text = path.Renderer.Render();
            // 캐릭터의 애니메이션 인덱스 변경
            Get<Animator>(AnimatorList.CharacterImage).SetInteger("Index", _selectIndex % 2);
        }

        /// <summary>
        /// Negative indices are ignored. The text path and the clip path are both built from the
        /// character name and the SkillType name; for example, index 2 uses (SkillType)2 in both.
        /// Resources.Load returns null for a missing clip, which leaves the player without a clip.
        /// </summary>
        private void OnClickedSkillIconButton(int index)
        {
            if (index >= 0)
            {
                var path = _baseLocalizationPath.Get($"{(Character)(_selectIndex % 2)}/skill-info/{(SkillType)index}/text");
                GetText(TextList.SkillInfoText).text = path.Renderer.Render();
                Get<VideoPlayer>(VideoPlayerList.SkillVideoPlayer).clip =
                    Resources.Load<VideoClip>($"SkillVideo/{(Character)(_selectIndex % 2)}/{(SkillType)index}");
            }
        }

        /// <summary>
        /// Besides choosing the label, this sets _isReady by role. Init then sets it again by the
        /// same rule.
        /// </summary>
        private void SetStartOrReadyButtonText()
        {
            if (SessionConnector.Instance.IsHost)
            {
                var path = _baseLocalizationPath.Get("start/text");
                GetText(TextList.StartOrReadyText).text = path.Renderer.Render();
                _isReady = true;
            }
            else
            {
                var path = _baseLocalizationPath.Get("ready/text");
                GetText(TextList.StartOrReadyText).text = path.Renderer.Render();
                _isReady = false;
            }
        }

        /// <summary>
        /// Keyed by session player id. It holds one UI item per player currently shown.
        /// </summary>
        private Dictionary<string, UiPlayerInfoItem> _playerInfoItems = new Dictionary<string, UiPlayerInfoItem>();

        /// <summary>
        /// player 목록이 변할 때 호출되는 함수
        /// </summary>
        private void HandleLobbyUpdated(ISession session)
        {
            // The next loop takes a ToList snapshot of the stale keys, so entries can be removed
            // from the dictionary while it iterates.
            var playerIds = new HashSet<string>(session.Players.Select(p => p.Id));

            // 현재 로비에 없는 플레이어 삭제
            foreach (var id in _playerInfoItems.Keys.Except(playerIds).ToList())
            {
                Destroy(_playerInfoItems[id].gameObject);
                _playerInfoItems.Remove(id);
            }

            // Only players that carry an "IsReady" property affect this. A player without it does
            // not block the start. One "False" value, or an unparsable one, makes it false.
            bool canStart = true;

            // 새로운 플레이어 업데이트
            foreach (var player in session.Players)
            {
                UiPlayerInfoItem playerInfoItem;

                if (!_playerInfoItems.ContainsKey(player.Id))
                {
                    // 새 플레이어 추가
                    playerInfoItem = UiManager.Instance.MakeSubItem<UiPlayerInfoItem>(
                        GetObject(GameObjectList.PlayerIconContent).transform);
                    playerInfoItem.Init();
                    _playerInfoItems.Add(player.Id, playerInfoItem);
                }
                else
                {
                    playerInfoItem = _playerInfoItems[player.Id];
                }

                /// 호스트
                if (player.Properties != null && player.Properties.TryGetValue("IsHost", out PlayerProperty isHost))
                {
                    
                    // A failed parse yields false, so the host label is hidden rather than left
                    // unchanged.
                    bool.TryParse(isHost.Value, out bool isHostBool);
                    playerInfoItem.SetHostText(isHostBool);
                }
                
                /// 준비여부
                if (player.Properties != null && player.Properties.TryGetValue("IsReady", out PlayerProperty isReady))
                {
                    
                    bool.TryParse(isReady.Value, out bool result);
                    playerInfoItem.SetReadyText(result);
                    // Example: one client sent "True" and another sent "False", so canStart
                    // becomes true & true & false, which is false.
                    canStart &= result;
                }

                /// 캐릭터
                if (player.Properties != null && player.Properties.TryGetValue("SelectedCharacter",out PlayerProperty selectedCharacter))
                {
                    // A value that is not an integer leaves the current character image unchanged.
                    if (int.TryParse(selectedCharacter.Value, out int resultIndex))
                    {
                        Character result = (Character)resultIndex;
                        playerInfoItem.SetCharacterImage(result.ToString());
                    }
                }

                /// 플레이어 닉네임
                if (player.Properties != null && player.Properties.TryGetValue("Nickname", out PlayerProperty nickname))
                {
                    playerInfoItem.SetNickname(nickname.Value);
                }
            }

            // Clients ignore the computed value, because only the host uses _canStart.
            if (SessionConnector.Instance.IsHost)
            {
                _canStart = canStart;
                Debug.Log($"모든 플레이어 준비 상태: {_canStart}");
            }
        }
    }
    
}
