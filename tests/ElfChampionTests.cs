using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Obriren.Entity;
using Obriren.Entity.Monster.Implementations;
using Obriren.Entity.Player;
using Obriren.Host;
using Obriren.Tests.Support;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Obriren.Tests
{
    /// <summary>The Elf champion in the game scene, played through its input.</summary>
    public class ElfChampionTests
    {
        /// <summary>The dungeon intro skipped, walked right to the entry stage's portal and through it.</summary>
        private static void ToMonsterStage(HostRun run) =>
            run.Do("wait 2.5", "tap tab", "mouse 1920 540", "press d", "wait 3.4", "release d", "tap f", "wait 0.5");

        /// <summary>Walks right until both zombies are at arm's length.</summary>
        private static BasicZombie[] ToZombies(HostRun run, ElfChampion elf)
        {
            run.Do("press d", "wait 0.6", "release d");
            for (int i = 0; i < 40 && Zombies().Any(z => Vector3.Distance(z.transform.position, elf.transform.position) > 1f); i++) run.Do("wait 0.1");
            return Zombies();
        }

        private static BasicZombie[] Zombies() => Object.FindObjectsByType<BasicZombie>(FindObjectsSortMode.None);

        private static ElfChampion Elf() => Object.FindAnyObjectByType<ElfChampion>();

        /// <summary>A monster's attack at a point, on the bus the resolver listens to.</summary>
        private static void Strike(Vector3 position, float damage) => Actors.Strike(position, damage, AttackTargets.Champion);

        /// <summary>A value written on its owner's machine, as it reaches this one.</summary>
        private static void Arrive<T>(NetworkVariable<T> variable, T value)
        {
            T previous = variable.Value;
            typeof(NetworkVariable<T>).GetField("m_InternalValue", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(variable, value);
            variable.OnValueChanged?.Invoke(previous, value);
        }

        /// <summary>The remote Pink ally goes down on its own machine: its health and state reach this one.</summary>
        private static PinkChampion DownedAlly(HostRun run)
        {
            run.Do("wait 2.5", "tap tab");
            var ally = Object.FindAnyObjectByType<PinkChampion>();
            Arrive(ally.MaxHealthPoint, 150f);
            Arrive(ally.HealthPoint, 0f);
            Arrive((NetworkVariable<PinkChampionState>)typeof(PinkChampion).GetField("_currentState", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(ally),
                PinkChampionState.Stun);
            return ally;
        }

        [Fact]
        public void TheFourStepCombo_HitsWithItsFactorsAndDelays_AndReachesTheMonsters()
        {
            using var run = HostRun.Start("SampleScene");
            ToMonsterStage(run);
            var elf = Elf();
            var zombies = ToZombies(run, elf);
            var sent = new List<(float damage, float delay)>();
            GlobalDataBus<AttackData>.OnDataReceiveHandler listen = a => { if (a.EntityId == elf.NetworkObjectId) sent.Add((a.Damage, a.Delay)); };
            GlobalDataBus<AttackData>.OnDataReceive += listen;
            try
            {
                // A press while a step's animation locks input is held until the step unlocks it.
                run.Do("tap leftButton", "wait 0.3", "tap leftButton", "wait 0.35");
                Assert.All(zombies, z => Assert.Equal(10, z.HealthPoint)); // 20 + 20 (attack 20)
                run.Do("tap leftButton", "wait 0.6", "tap leftButton", "wait 2");
            }
            finally
            {
                GlobalDataBus<AttackData>.OnDataReceive -= listen;
            }
            Assert.Equal(new[] { (20f, 0.2f), (20f, 0.08f), (14f, 0.23f), (14f, 0.38f), (30f, 0.14f) }, sent);
            Assert.All(zombies, z => Assert.Equal(-4, z.HealthPoint)); // 10 - 14: the hits on a dead monster are skipped
            Assert.Equal((ElfChampionState.Idle, 0), (elf.CurrentState, elf.AttackStack)); // the last clip's end resets the stack
        }

        [Fact]
        public void AHitWhileGuarding_IsParried_AndAnAttackDuringTheParryCounters()
        {
            using var run = HostRun.Start("SampleScene");
            ToMonsterStage(run);
            var elf = Elf();
            var zombies = ToZombies(run, elf);
            float health = elf.HealthPoint.Value;

            string guard = run.Do("press rightButton", "wait 0.1", "show");
            Assert.Equal(ElfChampionState.Guard, elf.CurrentState);
            Assert.Contains("text MouseRSkillCooldownText: '3.9'", guard); // the 4 s cooldown runs from the guard's start
            Strike(elf.transform.position, 10);
            string parry = run.Do("wait 0.1", "show");
            Assert.Equal((ElfChampionState.Parry, health), (elf.CurrentState, elf.HealthPoint.Value));
            Assert.Contains("fill MouseRSkillCooldownImage: 0", parry); // a parry makes the guard ready again
            Assert.Contains("parry_vfx", parry);

            run.Do("release rightButton", "tap leftButton", "wait 0.1");
            Assert.Equal(ElfChampionState.Counter, elf.CurrentState);
            Assert.All(zombies, z => Assert.Equal(20, z.HealthPoint)); // 1.5 x attack 20
            Assert.DoesNotContain("parry_vfx", run.Do("wait 0.4", "show"));
        }

        [Fact]
        public void HitsDrainShieldsFirst_ZeroHealthStunsForTwentySeconds_ThenTheChampionDies_TillRevived()
        {
            using var run = HostRun.Start("SampleScene");
            run.Do("wait 2.5", "tap tab");
            var elf = Elf();
            elf.AddShield(30f, 10f);
            Assert.Contains("fill HpBarImage: 0.769", run.Show()); // 100 of 100 + 30
            Strike(elf.transform.position, 50);
            string hit = run.Do("wait 0.1", "show");
            Assert.Equal((80f, 0f), (elf.HealthPoint.Value, elf.ShieldPoint.Value));
            Assert.Contains("fill HpBarImage: 0.8", hit);
            Assert.Contains("image HitOverlay", hit);

            Strike(elf.transform.position, 80);
            string stun = run.Do("wait 0.1", "press d", "wait 10", "release d", "show");
            Assert.Contains("champion ElfChampion(Clone) (client 0, local) at (108, -49.85, 13) HP 0/100 attack 20 speed 5 Stun", stun);
            Assert.Contains("fill StunBarImage: 0.49", stun);
            string dead = run.Do("wait 10", "show");
            Assert.Contains("HP 0/100 attack 20 speed 5 Dead", dead);
            Assert.Contains("fill StunBarImage: 0" + System.Environment.NewLine, dead);

            elf.ReviveRpc(); // an ally's revive gauge filled: its request reaches this champion's owner
            string revived = run.Do("wait 0.5", "press d", "wait 0.2", "show");
            Assert.Contains("HP 50/100 attack 20 speed 5 Walk", revived);
        }

        [Fact]
        public void TheStateQueue_InASkillOnlyWindowDropsAttacksAndMoves_AndDropsASkillOnCooldownForALowerRequest()
        {
            using var run = HostRun.Start("SampleScene");
            run.Do("wait 2.5", "tap tab", "mouse 1920 540");
            var elf = Elf();

            // The Shift slash opens its window for skills only at 0.42 s, and for everything at 0.58 s.
            Assert.Contains("hasagi_vfx(Clone)", run.Do("tap leftShift", "wait 0.3", "show"));
            run.Do("wait 0.1", "press d", "tap leftButton", "wait 0.05");
            Assert.Equal(ElfChampionState.Shift, elf.CurrentState);
            run.Do("release d", "tap space", "wait 0.05");
            Assert.Equal(ElfChampionState.Dash, elf.CurrentState);

            // Shift still cools down: its request yields to the basic attack pressed in the same step.
            string queued = run.Do("wait 0.5", "press leftShift", "press leftButton", "wait 0.05", "release leftShift", "release leftButton", "show");
            Assert.Equal((ElfChampionState.BasicAttack, 1), (elf.CurrentState, elf.AttackStack));
            Assert.Contains("text ShiftSkillCooldownText: '1.7'", queued);
            Assert.DoesNotContain("hasagi_vfx", queued); // the effect's clip has ended: DestroyEffect removed it
        }

        [Fact]
        public void TheReviveGauge_FillsWhileInteractIsHeldNextToADownedAlly_AndRevivesItAtHalfHealth()
        {
            using var run = HostRun.Start("SampleScene", () => GameSceneBuilder.RemotePlayers = 1);
            var ally = DownedAlly(run);

            // Next to the ally: its revive prompt shows; holding interact fills it, letting go empties it.
            Assert.Contains("head-up NickNameText 'Remote1' white, FillImage 0" + System.Environment.NewLine, run.Do("press s", "wait 0.3", "release s", "wait 0.1", "show"));
            Assert.Contains("FillImage 0.5", run.Do("press f", "wait 2", "show"));
            Assert.Contains("FillImage 0" + System.Environment.NewLine, run.Do("release f", "wait 0.1", "show"));

            string revived = run.Do("press f", "wait 4.2", "release f", "show");
            Assert.Contains("champion PinkChampion(Clone) (client 1) at (108, -49.85, 11) HP 75/150", revived);
            Assert.Equal(PinkChampionState.Idle, ally.CurrentState);
        }

        [Fact]
        public void TheReviveGauge_StopsWhenTheReviverWalksOutOfRangeWithInteractHeld()
        {
            using var run = HostRun.Start("SampleScene", () => GameSceneBuilder.RemotePlayers = 1);
            var ally = DownedAlly(run);

            run.Do("press s", "wait 0.3", "release s", "press f", "wait 1", "press d", "wait 1", "release d");
            string away = run.Do("wait 3.5", "release f", "show");
            Assert.Contains("HP 0/150", away);
            Assert.Equal(PinkChampionState.Stun, ally.CurrentState);
        }
    }
}
