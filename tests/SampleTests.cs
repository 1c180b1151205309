using System.Linq;
using Obriren.Entity.Monster;
using Obriren.Samples.Network;
using Obriren.Test;
using Obriren.Tests.Support;
using Obriren.Tests.Utility.Messages.Scenes;
using Obriren.UI;
using Unity.Netcode;
using Unity.Netcode.StandIn;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace Obriren.Tests
{
    /// <summary>The sample scenes run from the host on typed input.</summary>
    public class SampleTests
    {
        /// <summary>
        /// Only active objects match, so hidden copies with the same name are skipped.
        /// </summary>
        private static GameObject Find(string name) => Engine.AllGameObjects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        [Fact]
        public void NetworkSample_SessionAndHostButtons_SpawnThePlayer_WhichMovesHitsAndSpawnsMonsters()
        {
            using var run = HostRun.Start("network-sample");
            run.Do("wait 3");
            Assert.Contains("Current session: network-sample", run.Logs);
            // Opening the scene already runs a session and spawns the player.
            Assert.NotNull(Object.FindAnyObjectByType<SimpleObject3D>());

            run.Do("click Leave session", "wait 1");
            // Leaving stops networking and despawns the player.
            Assert.False(NetworkManager.Singleton.IsListening);
            Assert.Null(Object.FindAnyObjectByType<SimpleObject3D>());

            run.Do("click Start Host", "wait 3");
            var player = Object.FindAnyObjectByType<SimpleObject3D>();
            var other = Object.FindAnyObjectByType<SimpleObject>();
            Assert.True(player.IsOwner && other.IsSpawned);

            run.Do("press d", "wait 0.5", "release d", "wait 0.1");
            Assert.InRange(player.transform.position.x, 0.8f, 1.2f);
            // Moving right sets flipX on this sprite.
            Assert.True(player.SpriteRenderer.flipX);

            run.Do("tap 1", "wait 0.5");
            var monster = Assert.Single(GameObject.FindGameObjectsWithTag("Monster"));
            Assert.NotNull(monster.GetComponent<IMonster>());
            run.Do("tap 0", "wait 2.5"); // the death action despawns it after 2 s
            Assert.Empty(GameObject.FindGameObjectsWithTag("Monster"));

            // Attack 1 reaches 4 ahead with range 8: the SimpleObject (2D) in it is despawned.
            run.Do("tap lmb", "wait 1.5");
            Assert.Null(Object.FindAnyObjectByType<SimpleObject>());

            run.Do("click Leave", "wait 0.5");
            Assert.False(NetworkManager.Singleton.IsListening);
        }

        [Fact]
        public void NetworkSample_TintsTheSixthClientsPlayer_InTheFirstColourAgain()
        {
            using var run = HostRun.Start("network-sample");
            run.Do("wait 3", "click Leave session", "wait 1");
            // Lets Start Client find a host, and makes this client id 5.
            NetcodeHost.RemoteHostAvailable = true;
            NetcodeHost.RemoteClientId = 5;
            run.Do("click Start Client", "wait 3");

            // Client ids count from 0, so id 5 is the sixth client.
            var sixth = Object.FindObjectsByType<SimpleObject3D>(FindObjectsSortMode.None).Single(p => p.OwnerClientId == 5);
            Assert.Equal(Color.white, sixth.SpriteRenderer.color);
            // The tint for id 5 must be picked without an exception.
            Assert.Empty(run.Exceptions);
        }

        [Fact]
        public void LocalizationSample_RendersTheCounterInTheChosenLanguage()
        {
            using var run = HostRun.Start("localization-sample");
            var ui = run.Show();
            // The counter starts at 0 in English.
            Assert.Contains("text ValueText: 'Value: 0'", ui);

            // Index 0 is the Korean locale; the value counts 2 after two clicks.
            run.Do("select LanguageDropdown 0", "click IncreaseButton", "click IncreaseButton");
            ui = run.Show();
            Assert.Contains("text ValueText: '현재 값: 2'", ui);
            Assert.Contains("text Text: '증가'", ui);

            // Index 2 is the Chinese locale; the counter keeps its value across the switch and
            // drops to 1.
            run.Do("select LanguageDropdown 2", "click DecreaseButton");
            Assert.Contains("text ValueText: '当前数值：1'", run.Show());
        }

        [Fact]
        public void HudSample_ControlsDriveTheSceneHud_AndTheTestPopupRaisesItsEvents()
        {
            using var run = HostRun.Start("hud-sample");
            run.Do("wait 0.5", "click TakeDamage", "click TakeDamage", "click UseUltimate", "wait 1");
            var hud = Find("SampleHud");
            Image Part(string name) => hud.GetComponentsInChildren<Image>(true).First(i => i.name == name);
            Assert.Equal(0.9f, Part("HpBarImage").fillAmount, 3);
            Assert.InRange(Part("UltimateGuage").fillAmount, 0.15f, 0.3f); // 1 s of the 5 s cooldown
            Assert.Contains("canvas UiInGameScene(Clone)", run.Show()); // opened by PlayerNetworkTestSceneHud

            run.Do("select SelectCharacter 1");
            // The chosen index reaches the ultimate icon's animator as its "Character" parameter.
            Assert.Equal(1, hud.GetComponentsInChildren<Animator>(true).First(a => a.name == "UltimateIcon").GetInteger("Character"));

            var popup = Object.FindAnyObjectByType<PlayerTestPopup>();
            int damage = 0, shield = 0;
            // Attached after the scene is up, these count only the clicks below.
            popup.DamageButtonClicked += () => damage++;
            popup.AddShieldButtonClicked += () => shield++;
            run.Do("click TakeDamageButton", "click AddShieldButton", "click AddShieldButton");
            Assert.Equal((1, 2), (damage, shield));
        }

        [Fact]
        public void TestActors_StatCheckPrintsStatsAndSlots_AndInputMovesThem()
        {
            using var run = HostRun.Start("network-sample");
            run.Do("wait 1", "tap p");
            Assert.Contains("HP: 100/100", run.Logs);
            Assert.Contains("Speed: 5", run.Logs);
            // The slot lines are logged in Korean.
            Assert.Contains("슬롯 4: [비어있음]", run.Logs);
            Assert.Contains("아이템 개수: 0/4", run.Logs);

            var champion = Object.FindAnyObjectByType<TestChampion>().transform;
            var movement = Object.FindAnyObjectByType<PlayerMovement>().transform;
            run.Do("press w", "wait 1", "release w", "wait 0.5");
            // Holding w for 1 s moves the champion about 5 up.
            Assert.InRange(champion.position.y, 4.5f, 5.5f);
            Assert.InRange(movement.position.y, 1.5f, 2.5f); // from -3, 0.1 a fixed step
        }

        [Fact]
        public void PlayerHandlers_FedByTheInputSender_MoveDashComboAndCast()
        {
            using var run = HostRun.Start("network-sample");
            run.Do("wait 1");
            var player = Find("HandlerPlayer");
            Assert.Equal("BasicWeapon", player.GetComponent<PlayerCombatRuntime>().Weapon.WeaponId);

            run.Do("press w", "wait 1", "release w", "wait 0.2");
            Assert.InRange(player.transform.position.y, 4.5f, 5.5f);

            run.Do("tap space", "wait 0.5");
            // The dash moves the player about 4 to the right of its start at x = -3.
            Assert.InRange(player.transform.position.x, -3f + 3.5f, -3f + 4.5f);

            string shown = run.Do("tap lmb", "show");
            Assert.Contains("player HandlerPlayer at (0.84, 5.2, 0) state Attack", shown);
            Assert.Contains("player PlayerMovement at (0, 2.2, 0)", shown);

            // Two taps of r leave a single ultimate object.
            run.Do("tap r", "tap r");
            Assert.Single(Engine.AllGameObjects(), g => g.name == "Ultimate(Clone)");
        }
    }
}
