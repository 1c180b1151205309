/*
 * Drives champions on the host through the test Scene base. Simulated key taps reach the Elf
 * champion's state queue, items added to and removed from inventory slots change stats through
 * their tag handlers, and a timed last-stand effect is renewed before it ends. Each test builds
 * its objects, starts the host, advances the clock with Engine.Run or Engine.Step, then checks
 * values and that no exceptions were collected.
 */
using Obriren.Entity.Items;
using Obriren.Entity.Player;
using Obriren.Tests.Support;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace Obriren.Tests
{
    public class ChampionTests : Scene
    {
        /// <summary>
        /// Every key goes down before the single 0.05 s run and comes up after it, so all keys are
        /// seen pressed in the same window; that lets the champion's queue compare requests made in
        /// one step.
        /// </summary>
        private static void Tap(params string[] keys)
        {
            foreach (var key in keys) InputHost.Press(key);
            Engine.Run(0.05f);
            foreach (var key in keys) InputHost.Release(key);
        }

        [Fact]
        public void StateQueue_RunsTheHighestRequestOfAStep_AndHoldsRequestsWhileTheAnimationLocksInput()
        {
            Build("Main Camera", go =>
            {
                go.tag = "MainCamera";
                go.AddComponent<Camera>();
            });
            Actors.BuildInputManager();
            StartHost();
            var elf = Object.Instantiate(Resources.Load<GameObject>("Prefab/Champion/ElfChampion")).GetComponent<ElfChampion>();
            elf.NetworkObject.SpawnAsPlayerObject(NetworkManager.ServerClientId);
            Engine.Run(0.1f);

            Tap("leftButton", "space", "d"); // attack, dash and walk in one step: Dash ranks highest
            Assert.Equal(ElfChampionState.Dash, elf.CurrentState);

            Tap("leftButton"); // dodge_right locks input until its UnlockAction event (0.42 s)
            // The tuple shows that Dash keeps running and the attack waits in NextState rather
            // than being dropped.
            Assert.Equal((ElfChampionState.Dash, ElfChampionState.BasicAttack), (elf.CurrentState, elf.NextState));
            // With the two taps' 0.05 s runs this makes 0.5 s in all, past the 0.42 s unlock, so
            // the queued attack starts.
            Engine.Run(0.4f);
            Assert.Equal(ElfChampionState.BasicAttack, elf.CurrentState);
            Assert.Empty(Exceptions);
        }

        [Fact]
        public void ItemTags_RunTheirHandlersWithTheTagArguments_OnConsumeAndOnRemove()
        {
            StartHost();
            var loader = Actors.LoadItems();
            var champion = Actors.SpawnTestChampion();
            Engine.Step(); // Start: HP 100/100, attack 10
            var items = champion.GetComponent<PlayerItemCollectionExtended>();

            items.AddItem(loader["8"], 1); // iron sword: attack +5 (tag 24), common madness +10 (tag 8)
            items.AddItem(loader["29"], 2); // crown: attack +20, max HP +50 with a first-pick-up heal (tag 32)
            // Attack is 10 + 5 + 20 = 35 and max HP is 100 + 50 = 150, with the pick-up heal
            // filling HP to the new maximum.
            Assert.Equal((35f, 150f, 150f, 60f), (champion.PhysicalAttackPoint.Value, champion.MaxHealthPoint.Value,
                champion.HealthPoint.Value, champion.MadnessPoint.Value));

            items.RemoveItemFromSlot(1);
            items.RemoveItemFromSlot(2);
            // Removing both slots undoes every tag's effect, HP and madness included, back to the
            // Start values.
            Assert.Equal((10f, 100f, 100f, 0f), (champion.PhysicalAttackPoint.Value, champion.MaxHealthPoint.Value,
                champion.HealthPoint.Value, champion.MadnessPoint.Value));

            champion.HealthPoint.Value = 40f;
            items.AddItem(loader["1"], 3); // health potion: heals 30 when used, not when picked up
            Assert.Equal(40f, champion.HealthPoint.Value);
            items.UseItemInSlot(0);
            Assert.Equal(70f, champion.HealthPoint.Value);
            Assert.Empty(Exceptions);
        }

        [Fact]
        public void LastStand_SetAgainBeforeItsDurationEnds_LastsTheNewDuration()
        {
            StartHost();
            var champion = Actors.SpawnTestChampion();
            Engine.Step(); // Start: HP 100/100, attack 10
            champion.HealthPoint.Value = 40f;

            champion.SetLastStandEffect(10f, 2f);
            Engine.Run(1f);
            champion.SetLastStandEffect(10f, 2f);
            Engine.Run(1.5f); // past the first duration, within the second
            // The first effect would have ended at 2 s, but the renewal at 1 s runs to 3 s, so at
            // 2.5 s attack is still 10 + 10.
            Assert.Equal(20f, champion.PhysicalAttackPoint.Value);
            Engine.Run(1f);
            // At 3.5 s the renewed duration has passed, so attack returns to the Start value of
            // 10.
            Assert.Equal(10f, champion.PhysicalAttackPoint.Value);
            Assert.Empty(Exceptions);
        }
    }
}
