/*
 * Drives the game scene through a HostRun that advances time and input from text commands such as
 * wait, tap and show, and checks monsters and bosses against the Elf champion. Each test spawns
 * monsters as network objects or finds the scene's own, hits them by sending attack data through
 * Actors.Strike, and then reads health, gauges, phase and the current action name after timed
 * waits. The expected values come from each kind's starting stats and the damage sent. For
 * example, 45 is a BasicZombie's 50 minus a 5 hit, so changing prefab stats or timings breaks
 * these asserts.
 */
using System.Collections.Generic;
using System.Linq;
using Obriren.Entity;
using Obriren.Entity.Items;
using Obriren.Entity.Monster;
using Obriren.Entity.Monster.Implementations;
using Obriren.Entity.Player;
using Obriren.Network.RPC;
using Obriren.Tests.Support;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Obriren.Tests
{
    /// <summary>Monsters and bosses of the game scene against a champion.</summary>
    public class MonsterJobTests
    {
        /// <summary>
        /// The ground height used for teleports. It matches the y printed by show for monsters and
        /// portals.
        /// </summary>
        private const float GroundY = -49.85f;
        /// <summary>
        /// The exact log line counted to tell how many stages have cleared.
        /// </summary>
        private const string StageClear = "스테이지 클리어";

        /// <summary>A monster placed as a stage's spawn point does it.</summary>
        private static T Spawn<T>(string kind, Vector3 position) where T : Component
        {
            // The prefab is chosen by kind from Resources. Spawning the NetworkObject registers
            // the monster with the running host before its component is returned.
            var monster = Object.Instantiate(Resources.Load<GameObject>($"Prefab/Monster/{kind}"), position, Quaternion.identity);
            monster.GetComponent<NetworkObject>().Spawn();
            return monster.GetComponent<T>();
        }

        /// <summary>An attack of another entity as it reaches every peer: on the bus the resolver listens to.</summary>
        private static void Strike(Vector3 position, float damage, float knockback = 0f) =>
            Actors.Strike(position, damage, AttackTargets.Monster, 0.5f, knockback);

        /// <summary>
        /// Strikes at the monster's current position with no knockback.
        /// </summary>
        private static void Strike(Component monster, float damage) => Strike(monster.transform.position, damage);

        /// <summary>The game started, the intro closed; the champion at the entry stage's spawn point.</summary>
        private static HostRun Start() { var run = HostRun.Start("SampleScene"); run.Do("wait 2.5", "tap tab"); return run; }

        /// <summary>
        /// Assumes the scene holds a single champion and returns whichever one Unity finds.
        /// </summary>
        private static ElfChampion Champion() => Object.FindAnyObjectByType<ElfChampion>();

        [Theory]
        [InlineData("BasicZombie")]
        [InlineData("ClawZombie")]
        [InlineData("Wolf")]
        [InlineData("Bomber")]
        public void AMonster_ChasesAndHurtsTheChampion_AndItsDeathDropsLoot(string kind)
        {
            using var run = Start();
            var champion = Champion();
            // Spawned 4 units to the champion's right, so it must chase before it can attack.
            var monster = Spawn<BehavioralNetworkEntityBehaviour>(kind, champion.transform.position + new Vector3(4, 0, 0));
            var manager = (IMonsterActionManager)monster;
            var actions = new List<string>();
            // Polls every 0.1 s up to 60 times, or 6 s, and stops as soon as the champion has lost
            // any health. The action name at each poll is kept so that CHASE can be checked
            // afterwards.
            for (int i = 0; i < 60 && champion.HealthPoint.Value == champion.MaxHealthPoint.Value; i++)
            {
                run.Do("wait 0.1");
                actions.Add(manager.CurrentAction.Name);
            }
            Assert.True(champion.HealthPoint.Value < champion.MaxHealthPoint.Value, $"{kind} never hurt the champion");
            Assert.Contains("CHASE", actions);

            // Killed: DEATH runs its animation, drops loot where it fell (a 20% chance: the seed
            // draws under it) and despawns.
            Random.InitState(14);
            // The position is captured before the strike because the monster is gone by the time
            // the loot is checked.
            var at = monster.transform.position;
            // 100 damage is set to exceed the health of every kind in the theory, so this one hit
            // kills.
            Strike(monster, 100);
            run.Do("wait 0.2");
            Assert.Equal("DEATH", manager.CurrentAction.Name);
            // Together with the 0.2 s wait this gives 2.4 s after the strike, covering the DEATH
            // animation and the despawn.
            run.Do("wait 2.2");
            Assert.True(monster == null);
            // Loot counts as dropped where the monster fell if any item lies within 1 unit of that
            // spot.
            Assert.Contains(Object.FindObjectsByType<NetworkItemEntity>(FindObjectsSortMode.None),
                item => Vector3.Distance(item.transform.position, at) < 1f);
        }

        [Fact]
        public void AHit_InterruptsIntoHit_WithAFlash_AHitLockedMonsterIsKnockedBack_TheScarecrowLosesNoHealth()
        {
            using var run = Start();
            var champion = Champion();
            // Spawned 4 units away along z, and the 0.1 s wait lets it settle before it is hit.
            var zombie = Spawn<BasicZombie>("BasicZombie", champion.transform.position + new Vector3(0, 0, -4));
            run.Do("wait 0.1");
            Strike(zombie, 5);
            run.Do("wait 0.15");
            Assert.Equal(45, zombie.HealthPoint);
            Assert.Equal("HIT", zombie.CurrentAction.Name);
            // The flash is checked through the material exposing _FlashAmount, not through a
            // colour value.
            Assert.True(zombie.SpriteRenderer.material.HasProperty("_FlashAmount"));

            // While its own attack is out, a hit does not interrupt it but pushes it away.
            zombie.LockHitLock();
            var before = zombie.transform.position;
            // Struck from 0.2 units to its left with knockback 5, so it is pushed toward +x. The
            // range 0.3 to 0.6 bounds how far it moves within 0.3 s.
            Strike(before + new Vector3(-0.2f, 0, 0), 5, knockback: 5f);
            run.Do("wait 0.3");
            Assert.InRange(zombie.transform.position.x - before.x, 0.3f, 0.6f);

            // The entry stage's training dummy punches a champion beside it; a hit interrupts it.
            var scarecrow = Object.FindAnyObjectByType<Scarecrow>();
            // Puts the champion 0.7 units from the scarecrow along z, which is within its punch.
            RpcHandler.Instance.TeleportToRpc(scarecrow.transform.position + new Vector3(0, 0, 0.7f));
            float health = champion.HealthPoint.Value;
            run.Do("wait 1");
            // In that second the scarecrow lands one punch of exactly 5.
            Assert.Equal(health - 5, champion.HealthPoint.Value);
            Strike(scarecrow, 30);
            run.Do("wait 0.1");
            Assert.Equal("HIT", scarecrow.CurrentAction.Name);
            // It stays at 100 even after a 30 hit.
            Assert.Equal(100, scarecrow.HealthPoint);
        }

        [Fact]
        public void Kubinashi_ChangesPhaseWithHealth_AndStaggersWhenItsPointsRunOut()
        {
            using var run = Start();
            run.Do("tap f2", "wait 0.5"); // the mini-boss stage, out of its reach
            var boss = Object.FindAnyObjectByType<Kubinashi>();

            // A hit lowers the stagger points; one before the stagger restarts the recovery wait.
            Strike(boss, 20);
            run.Do("wait 2");
            Strike(boss, 20);
            run.Do("wait 2");
            // Two 20 hits take the gauge from 60 to 20. Four seconds after the first hit nothing
            // has refilled, because the second hit restarted the wait.
            Assert.Equal(20, boss.StaggerPoint);
            Assert.Equal("IDLE", boss.CurrentAction.Name);
            // The third hit empties the gauge, which sets InStagger and switches to HIT.
            Strike(boss, 20);
            run.Do("wait 0.1");
            Assert.True(boss.InStagger);
            Assert.Equal("HIT", boss.CurrentAction.Name);
            // The staggering blow leaves the running wait alone: points refill 3 s after the second hit.
            run.Do("wait 1");
            // 3.1 s have now passed since the second hit, past the 3 s refill, so the gauge is
            // full again.
            Assert.Equal(60, boss.StaggerPoint);

            // The phase is chosen with the next attack: above 70% of health 0, above 40% 1, else 2;
            // entering phase 2 raises the attack by 30%.
            int PhaseAt(int health)
            {
                boss.HealthPoint = health;
                boss.ActionSelector.GetNextAction(boss);
                return boss.Phase;
            }
            // Each pair brackets a boundary: 213 and 212 sit on either side of the first, 123 and
            // 122 on either side of the second.
            Assert.Equal(new[] { 0, 1, 1, 2 }, new[] { PhaseAt(213), PhaseAt(212), PhaseAt(123), PhaseAt(122) });
            // 13 is the base attack of 10 that show prints, raised by 30% when phase 2 begins.
            Assert.Equal(13, boss.AttackPoint, 3);
        }

        [Fact]
        public void TheMiniBossStage_BindsKubinashisBar_ItsDeathDropsLootHidesTheBar_AndTheStageClears()
        {
            using var run = Start();
            // show returns a text dump of UI fills and texts and of each monster's position,
            // health, attack, phase, stagger and action.
            string shown = run.Do("tap f2", "wait 0.5", "show");
            Assert.Contains("text BossNameText: 'Kubinashi'", shown);
            Assert.Contains("fill BossHpBarImage: 1", shown);
            Assert.Contains("monster Kubinashi(Clone) at (231, -49.85, 13) HP 300/300 attack 10 phase 0 stagger 60 IDLE", shown);

            // Strikes every BaseMonster beyond x 190 for 100 before the boss is hit, so that the
            // boss is what holds this stage uncleared.
            foreach (var monster in Object.FindObjectsByType<BaseMonster>(FindObjectsSortMode.None).Where(m => m.transform.position.x > 190))
            {
                Strike(monster, 100);
            }
            var boss = Object.FindAnyObjectByType<Kubinashi>();
            Strike(boss, 150);
            // A 150 hit out of 300 health leaves the boss bar at 0.5.
            Assert.Contains("fill BossHpBarImage: 0.5", run.Do("wait 0.2", "show"));
            Assert.Single(run.Logs, StageClear); // the entry stage's

            Strike(boss, 150);
            // The second 150 kills the boss, and 2.5 s covers its death and despawn.
            string cleared = run.Do("wait 2.5", "show");
            Assert.True(boss == null);
            Assert.DoesNotContain("BossHpBarImage", cleared);
            // The loot log ends with the boss's spot, x 231 and z 13 as shown earlier, printed
            // with two decimals.
            Assert.Contains(run.Logs, l => l.StartsWith("[Monster Loot] Dropped") && l.EndsWith("at (231.00, -49.85, 13.00)"));
            Assert.Equal(2, run.Logs.Count(l => l == StageClear));
            // The portal appears 2 units past the boss's x.
            Assert.Contains("portal at (233, -49.85, 13)", cleared);
        }

        [Fact]
        public void Belphegor_HitsLowerStaggerAndGroggy_GroggyStunsItThenRefillsBoth_AndItsPhasesFollowHealth()
        {
            using var run = Start();
            RpcHandler.Instance.TeleportToRpc(new Vector3(242, GroundY, 13)); // the boss stage's entry, out of its reach
            run.Do("wait 0.5");
            var boss = Object.FindAnyObjectByType<Belphegor>();
            Assert.Contains("text BossNameText: 'Belphegor'", run.Show());

            // Each 40 hit takes 40 from both gauges, so starting from 60 and 120 the first hit
            // leaves 20 and 80 with no reaction.
            Strike(boss, 40);
            run.Do("wait 0.1");
            Assert.Equal((20f, 80f, "IDLE"), (boss.StaggerPoint, boss.GroggyPoint, boss.CurrentAction.Name));
            Strike(boss, 40);
            run.Do("wait 0.1");
            // The second hit drives stagger below zero to -20, which triggers HIT, and leaves
            // groggy at 40.
            Assert.Equal((-20f, 40f, "HIT"), (boss.StaggerPoint, boss.GroggyPoint, boss.CurrentAction.Name));
            run.Do("wait 0.7");
            // This third 40 brings groggy from 40 to 0, which enters GROGGY.
            Strike(boss, 40);
            run.Do("wait 0.1");
            Assert.Equal("GROGGY", boss.CurrentAction.Name);
            // Groggy: hits still cost health but not the gauges.
            Strike(boss, 40);
            run.Do("wait 0.1");
            // Four 40 hits from 400 leave 240 health, while groggy stays at 0 through the fourth
            // hit.
            Assert.Equal((240, 0f), (boss.HealthPoint, boss.GroggyPoint));
            run.Do("wait 4.3");
            // After the stun both gauges are back at their full 60 and 120.
            Assert.Equal((60f, 120f), (boss.StaggerPoint, boss.GroggyPoint));
            Assert.NotEqual("GROGGY", boss.CurrentAction.Name);

            // Above 85% of health phase 0, above 40% 1, else 2, which raises the attack by 30%.
            int PhaseAt(int health)
            {
                boss.HealthPoint = health;
                boss.ActionSelector.GetNextAction(boss);
                return boss.Phase;
            }
            // Each pair brackets a boundary: 344 and 343 around the first, 164 and 163 around the
            // second.
            Assert.Equal(new[] { 0, 1, 1, 2 }, new[] { PhaseAt(344), PhaseAt(343), PhaseAt(164), PhaseAt(163) });
            // 15.6 is a base attack of 12 raised by 30%.
            Assert.Equal(15.6f, boss.AttackPoint, 3);
        }

        [Fact]
        public void Belphegor_ChainsPunchIntoStarFinger_AndBackDashesAwayFromTheChampion()
        {
            using var run = Start();
            RpcHandler.Instance.TeleportToRpc(new Vector3(242, GroundY, 13));
            run.Do("wait 0.5");
            var boss = Object.FindAnyObjectByType<Belphegor>();
            var champion = Champion();

            // Places the champion 2 units to the boss's left so that both parts of the chain reach
            // it.
            RpcHandler.Instance.TeleportToRpc(boss.transform.position + new Vector3(-2, 0, 0));
            // SafeUpdateAction returns true when the action is accepted over the current one.
            Assert.True(boss.SafeUpdateAction("PUNCH_STAR_FINGER"));
            run.Do("wait 2.9");
            // Across the punch and the star finger the chain costs the champion 24 health in
            // total.
            Assert.Equal(champion.MaxHealthPoint.Value - 24, champion.HealthPoint.Value);
            // Substring(17) strips the 17-character "Start animation: " prefix. Distinct keeps the
            // order of first appearance, so the chain's clip order survives.
            var played = run.Logs.Where(l => l.StartsWith("Start animation: ")).Select(l => l.Substring(17)).Distinct().ToList();
            // Only punch4 and starfinger clips are compared, so other animations played in the
            // window do not matter.
            Assert.Equal(new[] { "idle_to_punch4", "punch4", "punch4_to_starfinger", "starfinger", "starfinger_to_idle" },
                played.Where(a => a.Contains("punch4") || a.Contains("starfinger")));

            float distance = Vector3.Distance(boss.transform.position, champion.transform.position);
            Assert.True(boss.SafeUpdateAction("BACK_DASH"));
            run.Do("wait 0.6");
            // Within 0.6 s the back dash adds between 4.5 and 6.5 units to the distance from the
            // champion.
            Assert.InRange(Vector3.Distance(boss.transform.position, champion.transform.position) - distance, 4.5f, 6.5f);
            run.Do("wait 0.3");
            // By 0.9 s after it starts, the dash has handed over to CHASE.
            Assert.Equal("CHASE", boss.CurrentAction.Name);
        }
    }
}
