/*
 * Plays the Pink champion through HostRun input commands in the game scene and checks its charge
 * skill, its Death Knight summons, the ultimate's shield, its hit reactions and how the SummonPool
 * counts summons. StartPink sets the starting character in the setup callback given to
 * HostRun.Start, waits out the intro and moves the mouse to 1920,540. Damage is read by Sent,
 * which listens on the global AttackData bus only while its commands run. Hits on Pink come from
 * Strike, which sends champion-targeted attacks at a point. Expected numbers are traced from
 * Pink's attack of 25 and health of 150.
 */
using System.Collections.Generic;
using System.Linq;
using Obriren.Entity;
using Obriren.Entity.Player;
using Obriren.Entity.Summon;
using Obriren.Entity.Summon.Implementations;
using Obriren.Host;
using Obriren.Tests.Support;
using UnityEngine;
using Xunit;

namespace Obriren.Tests
{
    /// <summary>The Pink champion and its Death Knights in the game scene's entry stage, played through its input.</summary>
    public class PinkChampionTests
    {
        private static HostRun StartPink()
        {
            // The character is chosen by setting the static GameSceneBuilder.StartCharacter inside
            // the callback passed to HostRun.Start.
            var run = HostRun.Start("SampleScene", () => GameSceneBuilder.StartCharacter = Character.PinkPlayer);
            run.Do("wait 2.5", "tap tab", "mouse 1920 540");
            return run;
        }

        private static PinkChampion Pink() => Object.FindAnyObjectByType<PinkChampion>();

        private static BaseSummon[] Summons() => Object.FindObjectsByType<BaseSummon>(FindObjectsSortMode.None);

        /// <summary>A monster's attack at a point, on the bus the resolver listens to.</summary>
        private static void Strike(Vector3 position, float damage) => Actors.Strike(position, damage, AttackTargets.Champion);

        /// <summary>The damage of the attacks Pink sends while the commands run.</summary>
        private static List<float> Sent(HostRun run, params string[] commands)
        {
            var pink = Pink();
            var sent = new List<float>();
            // Keeps attacks whose EntityId is Pink's network id. Knight attacks carry that id too,
            // as the knight test shows, so Sent also counts them.
            GlobalDataBus<AttackData>.OnDataReceiveHandler listen = a => { if (a.EntityId == pink.NetworkObjectId) sent.Add(a.Damage); };
            GlobalDataBus<AttackData>.OnDataReceive += listen;
            // The finally removes the handler even when a command throws, so a failed run leaves
            // no listener on the global bus.
            try { run.Do(commands); }
            finally { GlobalDataBus<AttackData>.OnDataReceive -= listen; }
            return sent;
        }

        [Fact]
        public void HoldingSkill2_ChargesALevelEveryHalfSecond_AndTheReleaseHitsByTheLevelReached()
        {
            using var run = StartPink();
            // A 0.2 s hold is below the first half second, so the release hits at level 1 for the
            // full 25.
            Assert.Equal(new[] { 25f }, Sent(run, "press rightButton", "wait 0.2", "release rightButton", "wait 0.1"));
            Assert.Equal(PinkChampionState.ChargeAttack, Pink().CurrentState);
            // Right after the release the right-button cooldown fill is still at 0.9.
            Assert.Contains("fill MouseRSkillCooldownImage: 0.9", run.Show());

            // While the charge attack cools down (4 s) a new charge does not start.
            Assert.Empty(Sent(run, "wait 1", "press rightButton", "wait 0.3", "release rightButton", "wait 0.1"));
            Assert.NotEqual(PinkChampionState.Charge, Pink().CurrentState);

            // Attack 25, magic 0: x1.5 at level 2, x2 at level 3.
            Assert.Equal(new[] { 37.5f, 50f }, Sent(run, "wait 3", "press rightButton", "wait 0.7", "release rightButton",
                "wait 4.2", "press rightButton", "wait 1.2", "release rightButton", "wait 0.1"));
        }

        [Fact]
        public void Shift_SummonsADeathKnight_UpToFour_TheOldestLeavingForTheFifth()
        {
            using var run = StartPink();
            // Four summons, with a 3.1 s wait between Shift taps.
            for (int i = 0; i < 4; i++) run.Do("tap leftShift", "wait 3.1");
            var pool = Pink().GetComponent<SummonPool>();
            // The oldest knight is taken to be the one with the smallest NetworkObjectId.
            var first = Summons().Single(s => s.NetworkObjectId == Summons().Min(o => o.NetworkObjectId));
            Assert.Equal(4, pool.SummonCount);
            // Every knight is idle with 40 health.
            Assert.All(Summons(), s => Assert.Equal(("IDLE", 40), (s.CurrentAction.Name, s.HealthPoint)));

            string fifth = run.Do("tap leftShift", "wait 0.3", "show");
            Assert.Contains("speed 4 Shift, summons 4", fifth);
            Assert.Contains("fill ShiftSkillCooldownImage: 0.89", fifth);
            // The fifth summon sends the oldest knight into DEATH while the pool still reports 4.
            Assert.Equal("DEATH", first.CurrentAction.Name);
            run.Do("wait 2");
            // After the old knight despawns the count stays at four.
            Assert.Equal(4, Summons().Length);
            Assert.True(first == null);
        }

        [Fact]
        public void ADeathKnight_AttacksAMonsterBehindIt_FacingTheMonster()
        {
            using var run = StartPink();
            run.Do("tap leftShift", "wait 3");
            var pink = Pink();
            var knight = Summons().Single();
            Assert.False(knight.SpriteRenderer.flipX); // it faces right
            var rotations = new List<float>();
            // Records the rotation of each attack carrying Pink's id, which includes the knight's.
            GlobalDataBus<AttackData>.OnDataReceiveHandler listen = a => { if (a.EntityId == pink.NetworkObjectId) rotations.Add(a.Rotation); };
            GlobalDataBus<AttackData>.OnDataReceive += listen;
            try
            {
                // A zombie 0.8 units to the left of a knight that faces right is behind it.
                Actors.SpawnZombie(knight.transform.position + Vector3.left * 0.8f);
                run.Do("wait 0.5");
            }
            finally
            {
                GlobalDataBus<AttackData>.OnDataReceive -= listen;
            }
            // The knight's first attack is sent at 180 degrees, which means it turned to face the
            // zombie on its left.
            Assert.Equal(180f, rotations.First());
        }

        [Fact]
        public void TheUltimate_TurnsSummonsIntoAShield_LastsLongerForEach_AndEndsWithItsFinish()
        {
            using var run = StartPink();
            run.Do("tap leftShift", "wait 1");
            var pink = Pink();
            string ultimate = run.Do("tap r", "wait 0.3", "show");
            Assert.Contains("speed 4 Ultimate, summons 0", ultimate);
            Assert.Equal(30f, pink.ShieldPoint.Value); // 20 + 10 a summon
            // 150 / (150 + 30) is about 0.833.
            Assert.Contains("fill HpBarImage: 0.833", ultimate); // 150 / (150 + 30)
            Assert.Equal("DEATH", Summons().Single().CurrentAction.Name);

            // In the ultimate the attack key swings the ultimate attack (x1), Shift does nothing.
            Assert.Equal(new[] { 25f }, Sent(run, "wait 1", "tap leftButton", "wait 0.1", "tap leftShift", "wait 0.7"));
            // The summon turned into shield has left the pool.
            Assert.Equal(0, pink.GetComponent<SummonPool>().SummonCount);
            Assert.Contains("fill UltimateGuage: 0.8", run.Show()); // 2.1 of 15 s gone

            // 10 s + 5 a summon: the finish (x3) comes by itself, then the ultimate cools down for 30 s.
            Assert.Empty(Sent(run, "wait 12"));
            Assert.Equal(new[] { 75f }, Sent(run, "wait 1.5"));
            Assert.Equal(PinkChampionState.UltimateFinish, pink.CurrentState);
            // Tapping r while the ultimate cools down leaves Pink idle.
            run.Do("wait 1.5", "tap r", "wait 0.3");
            Assert.Equal(PinkChampionState.Idle, pink.CurrentState);
            Assert.Contains("fill UltimateGuage: 0.0", run.Show());
        }

        [Fact]
        public void AHit_PlaysTheHitReactionOnceADodgeHasEnded_ButNotInsideTheTacklesSuperArmor()
        {
            using var run = StartPink();
            var pink = Pink();
            // The dodge is given 0.6 s to end before the hit.
            run.Do("tap space", "wait 0.6");
            Strike(pink.transform.position, 10);
            run.Do("wait 0.1");
            // A 10 hit takes Pink from 150 to 140 and enters Hit.
            Assert.Equal((PinkChampionState.Hit, 140f), (pink.CurrentState, pink.HealthPoint.Value));
            Assert.True(pink.GetComponentInChildren<Animator>().GetCurrentAnimatorStateInfo(0).IsName("hit"));

            // A left click and then a right click start JusticeTackle.
            run.Do("wait 1", "tap leftButton", "wait 0.1", "tap rightButton", "wait 0.6");
            Assert.Equal(PinkChampionState.JusticeTackle, pink.CurrentState);
            Strike(pink.transform.position, 10);
            run.Do("wait 0.1");
            Assert.Equal((PinkChampionState.JusticeTackle, 138f), (pink.CurrentState, pink.HealthPoint.Value)); // x0.2 in the tackle
        }

        [Fact]
        public void ThePool_CountsAKilledSummonOutAfterItsDeath_AndDespawnsEverySummonWhenTheChampionIsDown()
        {
            using var run = StartPink();
            run.Do("tap leftShift", "wait 1");
            var pink = Pink();
            var pool = pink.GetComponent<SummonPool>();
            var knight = Summons().Single();
            Strike(knight.transform.position, 40); // the knight stands on its owner: both are hit
            run.Do("wait 0.3");
            // The knight falls from 40 to 0, and Pink takes the same 40, from 150 to 110.
            Assert.Equal(("DEATH", 0, 110f), (knight.CurrentAction.Name, knight.HealthPoint, pink.HealthPoint.Value));
            // A dead knight still counts until its DEATH ends and it is removed 2 s later.
            Assert.Equal(1, pool.SummonCount);
            run.Do("wait 2");
            Assert.Equal(0, pool.SummonCount);

            run.Do("wait 0.5", "tap leftShift", "wait 1");
            Assert.Equal(1, pool.SummonCount);
            Strike(pink.transform.position, 110); // down: the knight, hit too, would count for 2 s more on its own
            run.Do("wait 0.3");
            // A 110 hit takes Pink from 110 to 0, which stuns it and empties the pool at once.
            Assert.Equal((PinkChampionState.Stun, 0), (pink.CurrentState, pool.SummonCount));
        }
    }
}
