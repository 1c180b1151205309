/*
 * Plays the lobby, room, settings and error-dialog flows from the host's start menu. Each test
 * starts a game run with a locale index and walks the UI with scripted clicks, taps, typing and
 * waits, then checks the Show text and the live session. Other rooms and players are created
 * through ServicesHost, and round-trip time or transport failure is set on the network hosts. The
 * current session is read from the SessionConnector singleton. Private error handling is reached
 * by reflection and compared with the English localization file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using FMODUnity;
using Obriren.Entity.Player;
using Obriren.Network;
using Obriren.Tests.Support;
using Obriren.UI;
using TMPro;
using Unity.Netcode;
using Unity.Netcode.StandIn;
using Unity.Services.Authentication;
using Unity.Services.Multiplayer;
using Unity.Services.StandIn;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace Obriren.Tests
{
    /// <summary>Lobby, room, settings and the error dialogs, from the host's "game" scene.</summary>
    public class LobbyRoomSettingsTests
    {
        /// <summary>
        /// Null whenever the player is not in a session, which several tests assert after leaving
        /// or failing to join.
        /// </summary>
        private static ISession Session => SessionConnector.Instance.GetCurrentSession();

        /// <summary>
        /// Single throws unless exactly one component of that type carries the name.
        /// </summary>
        private static T Child<T>(string name) where T : Component =>
            Engine.FindObjects<T>(false).Single(c => c.name == name);

        [Fact]
        public void Lobby_EscClosesPanelThenPopup_WrongCodeShowsTheError_RefreshListsOpenRooms_AndAListedRoomIsJoined()
        {
            using var run = HostRun.StartGame(locale: 1);
            run.ToMenu();
            // Four rooms: an open one with 3 places, a private one, a started (locked) one, and a
            // full one with a single place.
            var open = ServicesHost.CreateRemoteSession("OpenRoom", 3, hostPlayerProperties: new Dictionary<string, string> { ["Nickname"] = "Alice", ["IsHost"] = "True" });
            ServicesHost.CreateRemoteSession("SecretRoom", isPrivate: true);
            ServicesHost.CreateRemoteSession("StartedRoom", isLocked: true);
            ServicesHost.CreateRemoteSession("FullRoom", 1);

            // Escape first closes only the join panel and leaves the lobby popup; a second Escape
            // closes the popup.
            run.Do("click MultiPlayButton", "wait 0.5", "click ShowJoinRoomPanelButton", "tap escape", "wait 0.1");
            string panelClosed = run.Show();
            Assert.Contains("canvas UiLobbyPopup", panelClosed);
            Assert.DoesNotContain("JoinCodeInputField", panelClosed);
            Assert.DoesNotContain("UiLobbyPopup", run.Do("tap escape", "wait 0.1", "show"));

            run.Do("click MultiPlayButton", "wait 0.5", "click ShowJoinRoomPanelButton", "type JoinCodeInputField WRONG1", "click JoinRoomButton", "wait 0.5");
            string error = run.Show();
            Assert.Contains("canvas UiDialoguePopup", error);
            Assert.Contains("text MessageText: 'The join code is not valid.'", error);
            // The failed join leaves no loading popup behind and no session.
            Assert.DoesNotContain("UiLoadingMessagePopup", error);
            Assert.Null(Session);

            string list = run.Do("click ConfirmButton", "click RefreshButton", "wait 0.5", "show");
            Assert.Contains("text RoomNameText: 'OpenRoom'", list);
            // Of the four rooms, only the open one is listed.
            Assert.Single(Engine.FindObjects<Button>(false), b => b.name == "UiRoomListButton(Clone)");

            // Joining a listed room makes this player a client, not host, so the room shows Ready
            // instead of Start.
            string room = run.Do("click UiRoomListButton(Clone)", "wait 1.5", "show");
            Assert.Equal(open.Id, Session.Id);
            Assert.False(SessionConnector.Instance.IsHost);
            Assert.True(NetworkManager.Singleton.IsClient && !NetworkManager.Singleton.IsServer);
            Assert.Contains("canvas UiRoomPopup", room);
            Assert.DoesNotContain("UiLobbyPopup", room);
            Assert.Contains("text RoomNameText: 'OpenRoom'", room);
            Assert.Contains("text StartOrReadyText: 'Ready'", room);
        }

        [Fact]
        public void Lobby_CreateRoom_MaxPlayersStayWithin2To4_AndThePrivateFlagIsKept()
        {
            using var run = HostRun.StartGame(locale: 1);
            run.ToMenu();
            run.Do("click MultiPlayButton", "wait 0.5", "click ShowCreateRoomPanelButton");
            // Decrease stops at 2, and three increases stop at 4, even though 2 + 3 would be 5.
            Assert.Contains("text MaxPlayerCountText: '2'", run.Do("click DecreaseButton", "show"));
            Assert.Contains("text MaxPlayerCountText: '4'", run.Do("click IncreaseButton", "click IncreaseButton", "click IncreaseButton", "show"));

            string room = run.Do("toggle IsPrivateToggle on", "type RoomNameInputField MyRoom", "click CreateRoomButton", "wait 1.5", "show");
            Assert.Equal("MyRoom", Session.Name);
            Assert.Equal(4, Session.MaxPlayers);
            Assert.True(Session.IsPrivate);
            Assert.True(SessionConnector.Instance.IsHost);
            Assert.Contains("canvas UiRoomPopup", room);
            Assert.Contains("text StartOrReadyText: 'Start'", room);
        }

        [Fact]
        public void Room_ArrowsSwitchTheCharacter_LeavingAsksFirst_StartLocksTheRoomAndLoadsTheGameWithThatChampion()
        {
            using var run = HostRun.StartGame(locale: 1);
            run.ToMenu();
            // Single play opens a room with the elf as the first character.
            string elf = run.Do("click SinglePlayButton", "wait 1.5", "show");
            Assert.Contains("text CharacterNameText: 'Elf Swordswoman'", elf);
            Assert.Contains("text SkillInfoText: 'Swing the sword in a combo of up to four strikes.'", elf);

            // The right arrow moves to character index 1, which is also written to the player's
            // SelectedCharacter property.
            string pink = run.Do("click RightArrowButton", "wait 0.3", "show");
            Assert.Contains("text CharacterNameText: 'Pink Knight'", pink);
            Assert.Contains("text SkillInfoText: 'Swing the mace in a two-hit combo.'", pink);
            Assert.Contains("video SkillVideoPlayer: Mouse_L", pink);
            Assert.Equal("PinkPlayerHeader", Child<Image>("SkillInfoHeaderImage").sprite.name);
            Assert.Equal(1, Child<Animator>("CharacterImage").GetInteger("Index"));
            Assert.Equal("1", Session.CurrentPlayer.Properties["SelectedCharacter"].Value);
            string skill = run.Do("click SkillIconButton2", "show");
            Assert.Contains("text SkillInfoText: 'Summon a Death Knight to fight beside you.'", skill);
            Assert.Contains("video SkillVideoPlayer: Shift_L", skill);

            // Escape in a room asks before leaving, and Cancel keeps the session.
            string ask = run.Do("tap escape", "wait 0.1", "show");
            Assert.Contains("text MessageText: 'Leave the room?'", ask);
            Assert.DoesNotContain("UiConfirmPopup", run.Do("click CancelButton", "wait 0.1", "show"));
            Assert.NotNull(Session);

            var session = Session;
            // Start locks the session, so later joins fail with SessionLocked, and the game scene
            // loads with the selected champion.
            run.Do("click StartOrReadyButton", "wait 3");
            Assert.True(session.IsLocked);
            var refused = Assert.Throws<SessionException>(() => ServicesHost.AddRemotePlayer(session));
            Assert.Equal(SessionError.SessionLocked, refused.Error);
            Assert.Equal("SampleScene", Engine.CurrentSceneName);
            Assert.Single(Engine.FindObjects<PinkChampion>(false));
        }

        [Fact]
        public void Room_LeavingConfirmed_ReturnsToTheStartMenu()
        {
            using var run = HostRun.StartGame(locale: 1);
            run.ToMenu();
            // Confirming leave ends the session and stops networking.
            run.Do("click SinglePlayButton", "wait 1.5", "tap escape", "wait 0.1", "click ConfirmButton", "wait 1");
            Assert.Null(Session);
            Assert.False(NetworkManager.Singleton.IsListening);
            string start = run.Show();
            Assert.Contains("canvas UiStartPopup", start);
            Assert.DoesNotContain("UiRoomPopup", start);
            Assert.DoesNotContain("UiConfirmPopup", start);
        }

        [Fact]
        public void Settings_ScreenVolumesLanguageAndNickname_AreAppliedAndKept()
        {
            // Locale 0, so the English texts below come only from the dropdown switch.
            using var run = HostRun.StartGame(locale: 0);
            run.ToMenu();
            run.Do("click SettingButton", "wait 0.3");

            run.Do("click GraphicButton", "select ResolutionDropdown 1", "select WindowSizeDropdown 1");
            // Index 1 in each dropdown gives 2560×1440 in a window.
            Assert.Equal((2560, 1440, FullScreenMode.Windowed), (Screen.width, Screen.height, Screen.fullScreenMode));

            run.Do("click SoundButton", "slide MasterVolSlider 0.8", "slide BgmVolSlider 0.5", "slide SfxVolSlider 0.25");
            // Each slider sets its FMOD VCA volume to the same value.
            Assert.Equal(0.8f, SoundDevice.VcaVolume("vca:/VCA_Master"));
            Assert.Equal(0.5f, SoundDevice.VcaVolume("vca:/VCA_BGM"));
            Assert.Equal(0.25f, SoundDevice.VcaVolume("vca:/VCA_SFX"));

            string english = run.Do("click LanguageButton", "select LanguageDropdown 1", "show");
            Assert.Contains("text GraphicButtonText: 'Graphics'", english);
            Assert.Contains("text MultiPlayButtonText: 'Multiplayer'", english);
            // The chosen locale is saved to PlayerPrefs.
            Assert.Equal(1, PlayerPrefs.GetInt("Locale"));

            run.Do("click ChangeNicknameButton", "wait 0.1", "type NicknameInputField Zed", "click ConfirmButton", "wait 0.5");
            // The nickname is saved locally and sent to authentication as the player name.
            Assert.Equal("Zed", PlayerPrefs.GetString("Nickname"));
            Assert.Equal("Zed", AuthenticationService.Instance.PlayerName);

            Assert.DoesNotContain("UiSettingPopup", run.Do("tap escape", "wait 0.1", "show"));
            string reopened = run.Do("click SettingButton", "wait 0.3", "click GraphicButton", "show");
            // Reopened settings show the kept choices.
            Assert.Contains("dropdown ResolutionDropdown: 1 '2560 x 1440' of 3", reopened);
            Assert.Contains("dropdown WindowSizeDropdown: 1 'Windowed' of 3", reopened);
            Assert.Contains("slider BgmVolSlider: 0.5 (0..1)", run.Do("click SoundButton", "show"));

            run.Do("click QuitGameButton");
            Assert.True(Application.QuitRequested);
        }

        [Fact]
        public void Settings_InGame_GoToStart_LeavesTheGame_AndTheMenuShowsItsTextsAndOneErrorDialogAgain()
        {
            using var run = HostRun.StartGame(locale: 1);
            run.ToMenu();
            // Start, the game scene, Tab, then Escape opens the in-game settings with the
            // go-to-start button.
            run.Do("click SinglePlayButton", "wait 1.5", "click StartOrReadyButton", "wait 5", "tap tab", "wait 0.5", "tap escape", "wait 0.3");
            Assert.Contains("button GotoStartButton [interactable]", run.Show());

            run.Do("click GotoStartButton", "wait 1");
            Assert.Equal("Start", Engine.CurrentSceneName);
            Assert.Null(Session);
            run.ToMenu();
            Assert.Contains("text MultiPlayButtonText: 'Multiplayer'", run.Show());

            // After returning to the menu, a failed join still opens exactly one error dialog.
            run.Do("click MultiPlayButton", "wait 0.5", "click ShowJoinRoomPanelButton", "type JoinCodeInputField WRONG1", "click JoinRoomButton", "wait 0.5");
            Assert.Single(Engine.FindObjects<UiDialoguePopup>(false));
        }

        [Fact]
        public void Errors_HighRoundTripWarnsOnce_TransportFailureShowsItsDialogAndQuits()
        {
            using var run = HostRun.StartGame(locale: 1);
            run.ToMenu();
            run.Do("click SinglePlayButton", "wait 1.5");
            int warnings = 0;
            SessionConnector.Instance.OnHighLatency += () => warnings++;

            TransportHost.Rtt = 350;
            string slow = run.Do("wait 2.1", "show");
            // 350 ms keeps warning, at least twice in 2.1 seconds, yet only one dialog is open.
            Assert.True(warnings >= 2);
            Assert.Single(Engine.FindObjects<UiDialoguePopup>(false));
            Assert.Contains("text MessageText: '네트워크 연결이 불안정합니다.'", slow);
            TransportHost.Rtt = 20;
            int seen = warnings;
            Assert.DoesNotContain("UiDialoguePopup", run.Do("click ConfirmButton", "wait 1.5", "show"));
            // Once the round trip is back to 20 ms and the dialog is confirmed, no more warnings
            // arrive.
            Assert.Equal(seen, warnings);

            NetcodeHost.FailTransport();
            Assert.Contains("text MessageText: 'The network connection was lost. The game will close.'", run.Do("wait 0.1", "show"));
            // Quitting waits until the dialog is confirmed.
            Assert.False(Application.QuitRequested);
            run.Do("click ConfirmButton");
            Assert.True(Application.QuitRequested);
        }

        [Fact]
        public void Errors_HighRoundTripToTheRoomsHost_WarnsAJoinedClient()
        {
            using var run = HostRun.StartGame(locale: 1);
            run.ToMenu();
            ServicesHost.CreateRemoteSession("OpenRoom", hostPlayerProperties: new Dictionary<string, string> { ["Nickname"] = "Alice", ["IsHost"] = "True" });
            run.Do("click MultiPlayButton", "wait 0.5", "click RefreshButton", "wait 0.5", "click UiRoomListButton(Clone)", "wait 1.5");
            Assert.True(NetworkManager.Singleton.IsClient && !NetworkManager.Singleton.IsServer);
            int warnings = 0;
            SessionConnector.Instance.OnHighLatency += () => warnings++;

            // A joined client is warned too, about its round trip to the room's host.
            TransportHost.Rtt = 350;
            run.Do("wait 1.1");
            Assert.True(warnings >= 1);
        }

        [Fact]
        public void Errors_EachFailureKind_MapsToItsExceptionType_AndItsLocalizedDialog()
        {
            using var run = HostRun.StartGame(locale: 1);
            run.ToMenu();
            // The expected texts come from the "exception-handler" section of the English
            // localization file.
            var table = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Resources/Localization/EN.json")))["exception-handler"];
            // HandleError is private, so it is invoked by reflection on the singleton.
            var handleError = typeof(SessionConnector).GetMethod("HandleError", BindingFlags.NonPublic | BindingFlags.Instance);
            var cases = new (Exception error, ExceptionType type)[]
            {
                (new SessionException("x", SessionError.SessionNotFound), ExceptionType.InvalidJoinCode),
                (new SessionException("x", SessionError.JoinCodeNotFound), ExceptionType.InvalidJoinCode),
                (new SessionException("x", SessionError.SessionDeleted), ExceptionType.SessionDeleted),
                (new SessionException("x", SessionError.MultipleSessions), ExceptionType.AlreadyInSession),
                (new SessionException("x", SessionError.Forbidden), ExceptionType.Forbidden),
                (new SessionException("x", SessionError.Unauthorized), ExceptionType.NotAuthorized),
                (new SessionException("x", SessionError.RateLimited), ExceptionType.RateLimited),
                (new SessionException("x", SessionError.SessionFull), ExceptionType.Session),
                (new AggregateException(new Exception("x"), new SessionException("x", SessionError.Forbidden)), ExceptionType.Forbidden),
                (new AuthenticationException(AuthenticationErrorCodes.InvalidSessionToken, "x"), ExceptionType.Authentication),
                (new TimeoutException("x"), ExceptionType.Timeout),
                (new Exception("Lobby not found"), ExceptionType.InvalidJoinCode),
                (new Exception("x"), ExceptionType.Session),
            };
            var raised = new List<ExceptionType>();
            SessionConnector.Instance.OnSessionError += (e, type) => raised.Add(type);
            foreach (var (error, type) in cases)
            {
                handleError.Invoke(SessionConnector.Instance, new object[] { error });
                var dialog = UiManager.Instance.PeekPopupUI<UiDialoguePopup>();
                // The general Session type reads the "default" key; every other type uses its own
                // name as the key.
                string key = type == ExceptionType.Session ? "default" : type.ToString();
                Assert.Equal(table.GetProperty(key).GetString(), dialog.GetComponentsInChildren<TMP_Text>().Single(t => t.name == "MessageText").text);
                // Each dialog is closed so that the next peek finds the new one.
                UiManager.Instance.ClosePopupUI(dialog);
            }
            // OnSessionError fires once per case and in order; an aggregate is reported as the
            // SessionException it holds.
            Assert.Equal(cases.Select(c => c.type), raised);
            Assert.False(Application.QuitRequested);
        }
    }
}
