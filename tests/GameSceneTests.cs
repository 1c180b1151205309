/*
 * Plays the full game scene through HostRun, which loads "SampleScene" with the menus skipped and
 * accepts scripted commands such as wait, press, tap, mouse and show. The show command returns a
 * text dump of champions, UI, cameras, music and objects, and the tests search that text. The
 * tests cover spawn stats and the HUD, stage cameras and music, the start shake, attack areas and
 * target filters, stage clears through to the boss, game over, session events and the RPC
 * communicator. Strike from Actors places an attack of a given target kind at a point.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Obriren.Entity;
using Obriren.Entity.Monster.Implementations;
using Obriren.Entity.Player;
using Obriren.Host;
using Obriren.Network;
using Obriren.Network.RPC;
using Obriren.Tests.Support;
using Unity.Cinemachine;
using UnityEngine;
using Xunit;
using static Obriren.Tests.Support.Actors;

namespace Obriren.Tests
{
    /// <summary>The game scene ("SampleScene", started with the menus skipped): spawn, stages, attacks, the end.</summary>
    public class GameSceneTests
    {
        /// <summary>
        /// The log line a stage writes each time it clears; tests count its occurrences in
        /// run.Logs.
        /// </summary>
        private const string StageClear = "스테이지 클리어";

        /// <summary>The dungeon intro skipped, walked right to the entry stage's portal and through it.</summary>
        private static void ToMonsterStage(HostRun run) =>
            run.Do("wait 2.5", "tap tab", "mouse 1920 540", "press d", "wait 3.4", "release d", "tap f", "wait 0.5");

        /// <summary>
        /// Searches again on each call, so a killed zombie drops out of later counts.
        /// </summary>
        private static BasicZombie[] Zombies() => Object.FindObjectsByType<BasicZombie>(FindObjectsSortMode.None);

        [Fact]
        public void TheChosenChampion_SpawnsWithItsProfileStats_AndTheHudShowsItsHealth()
        {
            // The setup hook runs before the scene starts and picks the Pink champion instead of
            // the Elf the other tests get.
            using var run = HostRun.Start("SampleScene", () => GameSceneBuilder.StartCharacter = Character.PinkPlayer);
            string shown = run.Do("wait 1", "show");
            Assert.Contains("champion PinkChampion(Clone) (client 0, local) at (108, -49.85, 13) HP 150/150 attack 25 speed 4 Idle", shown);
            Assert.Contains("fill HpBarImage: 1", shown);
            Assert.Contains("canvas UiOpenMouthPopup(Clone)", shown);
            // Exactly two dump lines show items with id 1 near x 115; these are the potions placed
            // at the start.
            Assert.Equal(2, shown.Split('\n').Count(l => l.Contains("(id 1) at (115, -49.8,"))); // the starting potions

            // The strike lands on the spawn point shown above: 150 - 30 = 120, and 120 / 150 = 0.8
            // on the bar.
            Strike(new Vector3(108, -49.85f, 13), 30, AttackTargets.Champion);
            shown = run.Do("wait 0.5", "show");
            Assert.Contains("HP 120/150", shown);
            Assert.Contains("fill HpBarImage: 0.8", shown);
        }

        [Fact]
        public void EnteringAStage_SwitchesTheCameraToFollowTheChampion_AndPlaysItsBattleMusic()
        {
            using var run = HostRun.Start("SampleScene");
            string entry = run.Do("wait 1", "show");
            Assert.Contains("camera EntryStage/StageCamera (priority 10) follows ElfChampion(Clone)", entry);
            Assert.Contains("-- playing: event:/BGM/Dungeon", entry);

            ToMonsterStage(run);
            string monsters = run.Show();
            // After the walk and the portal, the champion stands at x 142 in the monster stage.
            Assert.Contains("champion ElfChampion(Clone) (client 0, local) at (142, -49.85, 13)", monsters);
            Assert.Contains("camera MonsterStage/StageCamera (priority 10) follows ElfChampion(Clone)", monsters);
            Assert.Contains("-- playing: event:/BGM/Battle", monsters);
            Assert.Equal(2, Zombies().Length);
        }

        [Fact]
        public void TheShakeAtTheSceneStart_EndsAfterAMoment()
        {
            using var run = HostRun.Start("SampleScene");
            run.Do("wait 1");
            // Scene.Get reads the camera controller's private noise component.
            var noise = Scene.Get<CinemachineBasicMultiChannelPerlin>(Object.FindAnyObjectByType<CameraController>(), "noise");
            // Both gains back at zero show that the start shake has been reset.
            Assert.Equal((0f, 0f), (noise.AmplitudeGain, noise.FrequencyGain));
        }

        [Fact]
        public void AnAttack_HitsWhatIsInItsAreaAfterItsDelay_OnceEach_FilteredByTargets()
        {
            using var run = HostRun.Start("SampleScene");
            ToMonsterStage(run);
            var champion = Object.FindAnyObjectByType<ElfChampion>();
            run.Do("press d", "wait 0.6", "release d");
            // Waits in 0.1 s steps, at most 40 times (4 s), until every zombie is within 1 unit of
            // the champion.
            for (int i = 0; i < 40 && Zombies().Any(z => Vector3.Distance(z.transform.position, champion.transform.position) > 1f); i++) run.Do("wait 0.1");

            // The combo's first hit: attack 20, drawn at once, live after its 0.2 s delay.
            run.Do("tap leftButton", "wait 0.1");
            // 0.1 s is still inside the 0.2 s delay, so the zombies keep 50 HP while the range is
            // already drawn.
            Assert.All(Zombies(), z => Assert.Equal(50, z.HealthPoint));
            Assert.Contains("AttackRangeVisualizer(Clone)", run.Show());
            string hit = run.Do("wait 0.25", "show");
            // After 0.35 s in all, the hit has landed: 50 - 20 = 30 on each zombie in the area.
            Assert.All(Zombies(), z => Assert.Equal(30, z.HealthPoint));
            Assert.Contains("HitVfxEffectAnimator(Clone)", hit);
            Assert.Contains("DamageTextVfxEffectVisualizer(Clone)", hit);

            // One area over the champion and a monster: only the targets named are hit.
            var zombie = Zombies()[0];
            float health = champion.HealthPoint.Value;
            // The area is centred halfway between the champion and the zombie; with Monster as
            // target only the zombie loses 5 (30 to 25).
            Strike((champion.transform.position + zombie.transform.position) / 2, 5, AttackTargets.Monster, 4f);
            run.Do("wait 0.3");
            Assert.Equal(25, zombie.HealthPoint);
            Assert.Equal(health, champion.HealthPoint.Value);
            Strike((champion.transform.position + zombie.transform.position) / 2, 5, AttackTargets.Champion, 4f);
            run.Do("wait 0.3");
            // The same area aimed at champions leaves the zombie at 25 and takes 5 from the
            // champion.
            Assert.Equal(25, zombie.HealthPoint);
            Assert.Equal(health - 5, champion.HealthPoint.Value);
        }

        [Fact]
        public void TheStages_ClearWhenTheLastMonsterDies_PortalsLeadOn_AndTheBossEndsTheGame()
        {
            using var run = HostRun.Start("SampleScene");
            ToMonsterStage(run);
            // The entry stage logs its clear as soon as it is entered, before any fighting.
            Assert.Single(run.Logs, StageClear); // the entry stage, on entering

            var zombies = Zombies();
            // 100 damage kills one zombie, and 3 s lets it die and be removed.
            Strike(zombies[0].transform.position, 100, AttackTargets.Monster, 0.5f);
            string one = run.Do("wait 3", "show");
            Assert.Single(Zombies());
            Assert.Single(run.Logs, StageClear);
            // With one zombie left, the stage logs no new clear and shows no portal at x 176.
            Assert.DoesNotContain("portal at (176", one);

            Strike(zombies[1].transform.position, 100, AttackTargets.Monster, 0.5f);
            string cleared = run.Do("wait 3", "show");
            // The last death logs the second clear; the cleared stage shows its portal and chest
            // and goes back to dungeon music.
            Assert.Equal(2, run.Logs.Count(l => l == StageClear));
            Assert.Contains("portal at (176, -49.85, 13)", cleared);
            Assert.Contains("chest at (173, -49.85, 13)", cleared);
            Assert.Contains("-- playing: event:/BGM/Dungeon", cleared);

            // A 7 s walk to the next portal and through it reaches x 242, where the boss music
            // plays.
            string boss = run.Do("mouse 1920 540", "press d", "wait 7", "release d", "tap f", "wait 0.5", "show");
            Assert.Contains("champion ElfChampion(Clone) (client 0, local) at (242, -49.85, 13)", boss);
            Assert.Contains("-- playing: event:/BGM/Boss", boss);
            Strike(Object.FindAnyObjectByType<Belphegor>().transform.position, 400, AttackTargets.Monster, 0.5f); // the boss: Belphegor, 400 HP
            string end = run.Do("wait 3", "show");
            // The boss's death puts the end message into MessageText.
            Assert.Contains("text MessageText: '보스를 처치했습니다! 게임 클리어!'", end);
        }

        [Fact]
        public void AnEntryStage_ClearsOnce_WhenItsMonstersDieLater()
        {
            using var run = HostRun.Start("SampleScene");
            // A second entry stage built by the test, with one zombie spawn point set through
            // private fields.
            var stage = Scene.Build("ZombieEntryStage", go => go.AddComponent<StageManager>()).GetComponent<StageManager>();
            Scene.Set(stage, "_isEnterStage", true);
            Scene.Set(stage, "_monsterSpawnPoints", new List<MonsterSpawnPoint>
            {
                new MonsterSpawnPoint { SpawnTransform = stage.transform, MonsterPrefab = Resources.Load<GameObject>("Prefab/Monster/BasicZombie") },
            });
            run.Do("wait 0.1");
            stage.SpawnMonster();
            Assert.Equal(2, run.Logs.Count(l => l == StageClear)); // the scene's entry stage and this one

            Strike(Zombies().Single().transform.position, 100, AttackTargets.Monster, 0.5f);
            run.Do("wait 3");
            Assert.Empty(Zombies());
            // The zombie's later death adds no third line, so an entry stage clears only once.
            Assert.Equal(2, run.Logs.Count(l => l == StageClear));
        }

        [Fact]
        public void TheGameIsOver_OnlyWhenEveryPlayerIsDown()
        {
            using var run = HostRun.Start("SampleScene", () => GameSceneBuilder.RemotePlayers = 1);
            string two = run.Do("wait 1", "show");
            // One remote player adds a Pink champion for client 1 beside the local Elf.
            Assert.Contains("champion PinkChampion(Clone) (client 1) at (108, -49.85, 11)", two);
            Assert.Contains("text NicknameText: '<Remote1>'", two); // the party's HP bar

            var local = Object.FindAnyObjectByType<ElfChampion>();
            Strike(local.transform.position, 100, AttackTargets.Champion);
            string one = run.Do("wait 0.5", "show");
            // The local champion is stunned at 0 HP, yet no dialogue popup opens while the other
            // player still stands.
            Assert.Contains("HP 0/100 attack 20 speed 5 Stun", one);
            Assert.DoesNotContain("UiDialoguePopup", one);

            // The other player's champion goes down on its own machine; its stun reaches the server.
            var remote = Object.FindAnyObjectByType<PinkChampion>();
            // Calls the private RaiseOnStun on the remote champion by reflection, as that
            // champion's stun arrives from its owner.
            typeof(Entity.Champions.BaseChampion).GetMethod("RaiseOnStun", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(remote, null);
            // The game-over message appears only once both champions are down.
            Assert.Contains("text MessageText: '모든 플레이어가 사망했습니다 게임오버!'", run.Do("wait 0.1", "show"));
        }

        [Fact]
        public void APlayerLeaving_IsHeardByAListenerThatCameAfterTheSessionBegan()
        {
            using var run = HostRun.Start("SampleScene", () => GameSceneBuilder.RemotePlayers = 1);
            var session = SessionConnector.Instance.GetCurrentSession();
            // The remote player is the one whose id differs from the current player's.
            string remote = session.Players.Single(p => p.Id != session.CurrentPlayer.Id).Id;
            string left = null;
            // Subscribed after the session began; the leave command must still reach it with the
            // remote id.
            SessionConnector.Instance.OnLeftPlayer += id => left = id;
            run.Do("remote leave Remote1", "wait 0.1");
            Assert.Equal(remote, left);
        }

        [Fact]
        public void TheRpcCommunicator_SendsAgain_OnceASendHasEnded()
        {
            using var run = HostRun.Start("SampleScene");
            using var communicator = RpcCommunicator<int>.Create();
            // The first send completes at once, and a second send after it also succeeds.
            Assert.True(communicator.SendMessage(1).IsCompletedSuccessfully);
            Assert.True(communicator.SendMessage(2).IsCompletedSuccessfully);
        }
    }
}
