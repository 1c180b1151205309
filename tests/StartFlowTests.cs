using FMODUnity;
using Obriren.Network;
using Obriren.Tests.Support;
using Unity.Netcode;
using Unity.Services.Authentication;
using Unity.Services.Multiplayer;
using UnityEngine;
using Xunit;

namespace Obriren.Tests
{
    /// <summary>The game's start (host scene "game"): intro, sign-in and nickname, single play, localization.</summary>
    public class StartFlowTests
    {
        [Fact]
        public void Intro_LogoThenStartPopup_AnyKeyMakesTheMenuLive()
        {
            using var run = HostRun.StartGame();
            // The logo popup is up 1 s in.
            Assert.Contains("canvas UiLogoPopup", run.Do("wait 1", "show"));

            string intro = run.Do("wait 6", "show");
            Assert.DoesNotContain("UiLogoPopup", intro);
            Assert.Contains("text PressAnyKeyText: 'Press any key'", intro);
            // The menu stays inert until a key is pressed after the logo.
            Assert.Contains("button SinglePlayButton [not interactable]", intro);
            Assert.Contains("-- playing: event:/BGM/MainTitleOST", intro);

            string menu = run.Do("tap space", "wait 1", "show");
            Assert.Contains("button SinglePlayButton [interactable]", menu);
            Assert.Contains("button QuitButton [interactable]", menu);
            Assert.DoesNotContain("PressAnyKeyText", menu);
            Assert.Contains("play event:/BGM/gamestart", SoundDevice.Log);
        }

        [Fact]
        public void FirstStart_SignsInAnonymously_AsksTheNickname_AndKeepsIt()
        {
            // With no saved nickname, the popup asks for one after sign-in.
            using var run = HostRun.StartGame(nickname: null);
            string asked = run.Do("wait 7", "show");
            Assert.True(AuthenticationService.Instance.IsSignedIn);
            Assert.Contains($"익명 로그인 성공! Player ID: {AuthenticationService.Instance.PlayerId}", run.Logs);
            Assert.Contains("canvas UiSetNicknamePopup", asked);
            Assert.Contains("text Placeholder: '닉네임을 입력하세요'", asked);

            // The name is saved under "Nickname" and becomes the service player name.
            string after = run.Do("type NicknameInputField Hero", "click ConfirmButton", "wait 1", "show");
            Assert.DoesNotContain("UiSetNicknamePopup", after);
            Assert.Equal("Hero", PlayerPrefs.GetString("Nickname"));
            Assert.Equal("Hero", AuthenticationService.Instance.PlayerName);
        }

        [Fact]
        public void Nickname_EmptyIsRefused()
        {
            using var run = HostRun.StartGame(nickname: null);
            // Nothing follows the field name, so the field is typed empty.
            string refused = run.Do("wait 7", "type NicknameInputField ", "click ConfirmButton", "wait 1", "show");
            Assert.Contains("canvas UiSetNicknamePopup", refused);
            Assert.False(PlayerPrefs.HasKey("Nickname"));
            // A refused name leaves the player name unset and nothing saved.
            Assert.Null(AuthenticationService.Instance.PlayerName);
        }

        [Fact]
        public void SecondStart_SinglePlay_OpensTheRoomWithItsCode_AsHost()
        {
            using var run = HostRun.StartGame();
            run.ToMenu();
            // The default start already has "Hero" saved, so nothing is asked.
            Assert.DoesNotContain("UiSetNicknamePopup", run.Show());
            Assert.Equal("Hero", AuthenticationService.Instance.PlayerName);

            string room = run.Do("click SinglePlayButton", "wait 1", "show");
            var session = SessionConnector.Instance.GetCurrentSession();
            Assert.Equal("SinglePlay", session.Name);
            // Single play opens a room for one player, hosted here.
            Assert.Equal(1, session.MaxPlayers);
            Assert.True(NetworkManager.Singleton.IsHost);
            Assert.Contains("canvas UiRoomPopup", room);
            Assert.DoesNotContain("UiStartPopup", room);
            Assert.Contains($"text RoomCodeText: 'Join Code : {session.Code}'", room);
            Assert.Contains("text NicknameText: 'Hero'", room);
            Assert.Contains("text StartOrReadyText: '게임 시작'", room);
        }

        [Fact]
        public void SavedLocale_ShowsTheMenuInThatLanguage()
        {
            // Locale 1 is English.
            using var run = HostRun.StartGame(locale: 1);
            run.ToMenu();
            string menu = run.Show();
            Assert.Contains("text SinglePlayButtonText: 'Single Play'", menu);
            Assert.Contains("text MultiPlayButtonText: 'Multiplayer'", menu);
            Assert.Contains("text QuitButtonText: 'Quit'", menu);
        }

        [Fact]
        public void SessionCreationFailing_ShowsTheErrorDialog_InTheSavedLanguage()
        {
            using var run = HostRun.StartGame(locale: 1);
            run.ToMenu();
            // Being in another session makes the Single Play creation fail.
            var other = MultiplayerService.Instance.CreateSessionAsync(new SessionOptions { Name = "Elsewhere", MaxPlayers = 2 });
            run.Do("wait 0.1");
            // The other session must exist before the click.
            Assert.True(other.IsCompletedSuccessfully);

            string dialog = run.Do("click SinglePlayButton", "wait 1", "show");
            Assert.Null(SessionConnector.Instance.GetCurrentSession());
            Assert.Contains("canvas UiDialoguePopup", dialog);
            Assert.Contains("text MessageText: 'You are already in a room.'", dialog);
            // The loading popup is closed when creation fails.
            Assert.DoesNotContain("UiLoadingMessagePopup", dialog);
            Assert.DoesNotContain("UiRoomPopup", dialog);

            // Confirming closes the dialog and leaves the menu usable.
            string menu = run.Do("click ConfirmButton", "wait 0.1", "show");
            Assert.DoesNotContain("UiDialoguePopup", menu);
            Assert.Contains("button SinglePlayButton [interactable]", menu);
        }

        [Fact]
        public void SavedNicknameRefusedByTheService_IsLogged_AndSinglePlayStillOpensTheRoom()
        {
            using var run = HostRun.StartGame(nickname: "Big Hero");
            run.ToMenu();
            // The service refuses this saved nickname; the failure is only logged.
            Assert.Contains(run.Logs, l => l.StartsWith("Failed to sign in: "));
            string room = run.Do("click SinglePlayButton", "wait 1", "show");
            Assert.Contains("canvas UiRoomPopup", room);
            Assert.DoesNotContain("UiLoadingMessagePopup", room);
        }
    }
}
