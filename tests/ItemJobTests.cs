/*
 * Drives a hosted game scene in two ways. Some tests run HostRun scripts of timed input commands
 * ("wait", "tap", "press", "mouse") and read the result from its Show text and Logs. Others act on
 * scene objects directly through the helpers: strikes on the attack bus, item lookups by id and
 * queries for dropped items. Each test starts its own run and disposes it through using, so no
 * scene state carries over. Stats and health are compared as formatted strings, so a changed
 * format or order breaks every assertion built on them.
 */
using System.Collections.Generic;
using System.Linq;
using Obriren.Entity;
using Obriren.Entity.Champions;
using Obriren.Entity.Items;
using Obriren.Entity.Monster;
using Obriren.Entity.Player;
using Obriren.Host;
using Obriren.Items;
using Obriren.Tests.Support;
using UnityEngine;
using Xunit;

namespace Obriren.Tests
{
    /// <summary>
    /// Items in the game scene: on the ground (tooltip, pick up, break, chests, loot), in the slots
    /// (use, hold to drop, HUD) and their tags' effects on the champion.
    /// </summary>
    public class ItemJobTests
    {
        /// <summary>The dungeon intro skipped, walked right onto the starting potion at (115, 14).</summary>
        private static void ToStartingPotion(HostRun run) =>
            run.Do("wait 2.5", "tap tab", "mouse 1920 540", "press d", "wait 1.4", "release d", "press w", "wait 0.2", "release w", "wait 0.2");

        /// <summary>An attack of another entity as it reaches every peer: on the bus the resolver listens to.</summary>
        private static void Strike(Vector3 position, float damage, AttackTargets targets) => Actors.Strike(position, damage, targets, 0.5f);

        /// <summary>
        /// Returns whichever ElfChampion the scene holds; the tests rely on there being only the
        /// local player's.
        /// </summary>
        private static ElfChampion Champion() => Object.FindAnyObjectByType<ElfChampion>();

        /// <summary>
        /// Ids are the loader's string keys, for example "1" for the health potion used throughout.
        /// </summary>
        private static Item Item(string id) => NetworkItemEntitySpawnerExtended.Instance.ItemLoader[id];

        /// <summary>
        /// Unsorted and scene-wide, so callers filter by position: the dungeon floor lies below y
        /// -40, and loot hangs at a fixed height above where it was dropped.
        /// </summary>
        private static NetworkItemEntity[] Dropped() => Object.FindObjectsByType<NetworkItemEntity>(FindObjectsSortMode.None);

        /// <summary>The game scene with the local champion spawned, and its slots.</summary>
        private static (HostRun run, ElfChampion champion, PlayerItemCollectionExtended items) StartWithChampion()
        {
            // The one-second wait lets the champion spawn before Champion() looks it up; the
            // caller owns the returned run and must dispose it.
            var run = HostRun.Start("SampleScene");
            run.Do("wait 1");
            var champion = Champion();
            return (run, champion, champion.GetComponent<PlayerItemCollectionExtended>());
        }

        /// <summary>HP/max, attack, magic, speed, crit, ultimate multiplier, madness.</summary>
        private static string Stats(BaseChampion c) =>
            $"{c.HealthPoint.Value}/{c.MaxHealthPoint.Value} {c.PhysicalAttackPoint.Value} {c.MagicAttackPoint.Value} {c.MoveSpeed.Value} "
            + $"{c.CriticalRate.Value} {c.UltimateDamageMultiplier.Value} {c.MadnessPoint.Value}";

        /// <summary>
        /// The 0.2-second wait lets the strike resolve, so HP and triggered effects are updated
        /// before the caller asserts.
        /// </summary>
        private static void Hit(HostRun run, BaseChampion champion, float damage)
        {
            Strike(champion.transform.position, damage, AttackTargets.Champion);
            run.Do("wait 0.2");
        }

        [Fact]
        public void APotionOnTheGround_ShowsItsTooltip_IsPickedUpIntoSlotZero_AndHealsWhenUsed()
        {
            using var run = HostRun.Start("SampleScene");
            ToStartingPotion(run);
            string near = run.Show();
            // Standing on the potion shows its world tooltip, with the item's name, its tag text
            // with the +30 heal, and the pick-up and destroy prompts.
            Assert.Contains("world ui UiItemInfo(Clone) at (115, -48.05, 14): ItemInfoText '체력 포션', ItemITagText '소모품\\n체력 회복: +30', PickupText '줍기', DestroyText '파괴'", near);

            // Picking up moves the consumable into slot zero and hides the tooltip; the item
            // entity at y -49.8 disappears from the scene.
            string picked = run.Do("tap f", "wait 0.1", "show");
            Assert.Contains("slots 체력 포션 (1) / - / - / -", picked);
            Assert.Contains("image ConsumableItemIcon: health-potion", picked);
            Assert.Contains("UiItemInfo(Clone) at (115, -48.05, 14): hidden", picked);
            Assert.DoesNotContain("at (115, -49.8, 14)", picked);

            var champion = Champion();
            // 50 damage takes the champion from 100 to 50; key 1 then uses slot zero, and the +30
            // heal gives 80/100 and empties the slot.
            Strike(champion.transform.position, 50, AttackTargets.Champion);
            Assert.Contains("HP 50/100", run.Do("wait 0.3", "show"));
            string used = run.Do("tap 1", "wait 0.1", "show");
            Assert.Contains("HP 80/100", used);
            Assert.Contains("slots - / - / - / -", used);
            Assert.DoesNotContain("image ConsumableItemIcon", used);
        }

        [Fact]
        public void HoldingASlotKeyTwoSeconds_DropsTheItemWithItsInstanceId_AndGBreaksAnItem()
        {
            using var run = HostRun.Start("SampleScene");
            ToStartingPotion(run);
            var champion = Champion();
            // Spawned on the champion's position so that it is nearer than the potion, and "tap f"
            // picks it up rather than the potion.
            var amulet = NetworkItemEntitySpawnerExtended.Instance.SpawnItemById("12", champion.transform.position);
            // Read before pickup, to check that the dropped entity comes back with the same
            // instance id.
            ulong instance = amulet.GetComponent<NetworkItemInstanceId>().PreservedInstanceId.Value;
            run.Do("wait 0.1", "tap f", "wait 0.1");
            // Equipment goes to slot 1, because slot 0 holds only consumables.
            Assert.Equal("12", champion.GetComponent<PlayerItemCollectionExtended>().GetItem(1)?.Id);
            Assert.Contains("image ItemIcon1: heart-amulet", run.Show());

            // Held past the use window: not used, and the gauge fills toward the drop.
            string holding = run.Do("press 2", "wait 1", "show");
            // One second into a two-second hold, the drop gauge shows half.
            Assert.Contains("fill ItemCooldownIcon1: 0.5", holding);
            // 2.1 seconds in total passes the two-second threshold: the release drops the item
            // beside the champion and resets the gauge to 0.
            string dropped = run.Do("wait 1.1", "release 2", "wait 0.1", "show");
            Assert.Contains("fill ItemCooldownIcon1: 0", dropped);
            Assert.DoesNotContain("image ItemIcon1", dropped);
            Assert.Contains("slots - / - / - / -", dropped);
            Assert.Contains($"item 심장 부적 (id 12) at (115.1, -49.75, 14) instance {instance}", dropped);

            // The amulet is now the nearest item (the potion lies 0.11 away): G breaks it.
            run.Do("tap g", "wait 0.1");
            Assert.Contains("[PlayerItemInteraction] 아이템 제거 완료: 심장 부적", run.Logs);
            // After the break, only the two items with id "1" remain on the floor, so the amulet
            // is gone.
            Assert.Equal(new[] { "1", "1" }, Dropped().Where(i => i.transform.position.y < -40).Select(i => i.Item.Id)); // on the dungeon's floor
        }

        [Fact]
        public void TheItemChest_OpensOnInteract_AndDropsOneToThreeLootItems()
        {
            // Seeding Random before the scene starts keeps the chest's loot roll the same on every
            // run.
            using var run = HostRun.Start("SampleScene", () => Random.InitState(3));
            run.Do("wait 2.5", "tap tab", "mouse 1920 540", "press d", "wait 3.4", "release d", "tap f", "wait 0.5");
            // Every monster in the scene takes 100 damage on the monster bus.
            foreach (var zombie in Object.FindObjectsByType<BehavioralNetworkEntityBehaviour>(FindObjectsSortMode.None).OfType<IMonster>())
                Strike(((Component)zombie).transform.position, 100, AttackTargets.Monster);
            run.Do("wait 3", "press d", "wait 6.1", "release d");
            Assert.Contains("chest at (173, -49.85, 13)", run.Show());

            run.Do("tap f", "wait 0.2");
            // Chest loot is picked out by its height, 0.5 above the chest's y of -49.85.
            var loot = Dropped().Where(i => Mathf.Approximately(i.transform.position.y, -49.35f)).ToList();
            Assert.InRange(loot.Count, 1, 3);
            // Each piece lands within 1.5 of the chest's drop point.
            Assert.All(loot, i => Assert.True(Vector3.Distance(i.transform.position, new Vector3(173, -49.35f, 13)) <= 1.5f));
            // Exactly one loot log line, giving the drop point with two decimals.
            Assert.Single(run.Logs, l => l.StartsWith("[Monster Loot] Dropped") && l.EndsWith("at (173.00, -49.35, 13.00)"));
        }

        [Fact]
        public void TheBossChest_AppearsWhenTheBossDies_AndDropsTheBossItem()
        {
            // RemotePlayers = 1 adds a second player, whose PinkChampion is moved by hand below.
            using var run = HostRun.Start("SampleScene", () => GameSceneBuilder.RemotePlayers = 1);
            run.Do("wait 2.5", "tap tab", "tap f3", "wait 0.1");
            // The other player's machine gets the same teleport for its own champion.
            Object.FindAnyObjectByType<PinkChampion>().transform.position = new Vector3(251.67f, -49.85f, 11f);
            run.Do("wait 0.5");
            // The boss is told apart as the only monster past x 240; Single throws if there are
            // none or several.
            var boss = Object.FindObjectsByType<BehavioralNetworkEntityBehaviour>(FindObjectsSortMode.None).OfType<IMonster>()
                .Cast<Component>().Single(m => m.transform.position.x > 240);
            // 5000 damage kills the boss in one strike, which spawns the boss chest.
            Strike(boss.transform.position, 5000, AttackTargets.Monster);
            run.Do("wait 2", "mouse 1920 540", "press d", "wait 1.4", "release d");
            Assert.Contains("boss chest at (259, -49.85, 13)", run.Show());

            string opened = run.Do("tap f", "wait 0.5", "show");
            // The boss chest drops item 29, 0.6 above the chest.
            Assert.Contains("item 타락자의 왕관 (id 29) at (259, -49.25, 13)", opened);
        }

        [Fact]
        public void Consumables_TakeEffectWhenUsed_HealingUpToMaxHealth()
        {
            var (run, champion, items) = StartWithChampion();
            using var _ = run;
            // 20 damage leaves 80/100, so the +30 potion can heal only up to the maximum of 100.
            Hit(run, champion, 20);
            // The second argument is the item's instance id; consumables go to slot zero, which is
            // why every use below is slot 0.
            items.AddItem(Item("1"), 1);
            items.UseItemInSlot(0);
            Assert.Equal("100/100 20 0 5 0 1 0", Stats(champion)); // +30 capped at 100

            // 60 damage takes the champion from 100 to 40; the cross heal's +40 gives 80, and it
            // adds 50 madness.
            Hit(run, champion, 60);
            items.AddItem(Item("4"), 2); // cross heal: +40 HP, +50 madness
            items.UseItemInSlot(0);
            Assert.Equal("80/100 20 0 5 0 1 50", Stats(champion));
            items.AddItem(Item("2"), 3); // purify: madness to 0
            items.UseItemInSlot(0);
            Assert.Equal("80/100 20 0 5 0 1 0", Stats(champion));
            // Using the consumable empties slot zero.
            Assert.Null(items.GetItem(0));
        }

        [Fact]
        public void EquippedItems_AddOrMultiplyTheirStats_AndTakeThemBackWhenRemoved()
        {
            var (run, champion, items) = StartWithChampion();
            using var _ = run;
            // Equipment fills slots 1 to 3, and these are the slots removed below.
            items.AddItem(Item("8"), 1);  // attack +5, common madness +10
            items.AddItem(Item("15"), 2); // crit +5, uncommon madness +20
            items.AddItem(Item("16"), 3); // ultimate x1.5, epic madness +45
            // Base stats are 20 attack, 0 crit and ×1 ultimate. These read 25, 5 and 1.5, and
            // madness reads 10 + 20 + 45 = 75.
            Assert.Equal("100/100 25 0 5 5 1.5 75", Stats(champion));
            items.RemoveItemFromSlot(1);
            items.RemoveItemFromSlot(2);
            items.RemoveItemFromSlot(3);
            // Removing the items takes every bonus back, to the fresh champion's values.
            Assert.Equal("100/100 20 0 5 0 1 0", Stats(champion));

            items.AddItem(Item("11"), 4); // magic +5, common madness +10
            items.AddItem(Item("14"), 5); // speed +0.1, common madness +10
            items.AddItem(Item("17"), 6); // madness +20, uncommon madness +20
            // Magic 0 + 5, speed 5 + 0.1, and madness 10 + 10 + 20 + 20 = 60.
            Assert.Equal("100/100 20 5 5.1 0 1 60", Stats(champion));
            items.RemoveItemFromSlot(1);
            items.RemoveItemFromSlot(2);
            items.RemoveItemFromSlot(3);
            Assert.Equal("100/100 20 0 5 0 1 0", Stats(champion));
        }

        [Fact]
        public void MaxHealthItems_HealTheirBonusOncePerItemInstance_AndCutHealthToTheMaxWhenRemoved()
        {
            var (run, champion, items) = StartWithChampion();
            using var _ = run;
            string health() => $"{champion.HealthPoint.Value}/{champion.MaxHealthPoint.Value}";
            items.AddItem(Item("12"), 41); // max HP +20, and HP +20 the first time this instance is taken
            // The first pickup of instance 41 raises both max HP and HP by 20.
            Assert.Equal("120/120", health());
            items.RemoveItemFromSlot(1);
            // Removal lowers max HP to 100 and cuts HP down to it.
            Assert.Equal("100/100", health());
            items.AddItem(Item("12"), 41);
            // Instance 41 was already taken once, so only max HP rises.
            Assert.Equal("100/120", health());
            items.AddItem(Item("12"), 42);
            // A new instance, 42, adds 20 to both again: 100 + 20 HP and 120 + 20 max.
            Assert.Equal("120/140", health());
        }

        [Fact]
        public void TriggeredItems_LastStandBelowHalfHealth_RegenerationOutOfCombat_RevivalOnceOnDeath()
        {
            var (run, champion, items) = StartWithChampion();
            using var _ = run;
            items.AddItem(Item("22"), 1); // last stand: +10 attack while HP <= 50%, legendary madness +50
            Assert.Equal("100/100 20 0 5 0 1 50", Stats(champion));
            Hit(run, champion, 60);
            // 60 damage leaves 40/100, at or below half, so attack and magic both read 10 higher
            // while the condition holds.
            Assert.Equal("40/100 30 10 5 0 1 50", Stats(champion));
            items.RemoveItemFromSlot(1);
            // Removal drops the bonuses and the item's 50 madness, even though HP is still below
            // half.
            Assert.Equal("40/100 20 0 5 0 1 0", Stats(champion));

            // Regeneration: 5 HP a second for its 2 seconds, none within 3 s of a hit, none once removed.
            items.AddItem(Item("13"), 2);
            run.Do("wait 1.1");
            // Only about 1.3 seconds have passed since the hit, inside the 3-second combat window,
            // so no regeneration happens.
            Assert.Equal(40, champion.HealthPoint.Value);
            items.RemoveItemFromSlot(1);
            run.Do("wait 2");
            // By now the hit is past 3 seconds, but the item was removed, so HP stays at 40.
            Assert.Equal(40, champion.HealthPoint.Value);
            items.AddItem(Item("13"), 2);
            run.Do("wait 2.1");
            // Re-added out of combat, 5 HP a second for 2 seconds gives 40 + 10 = 50.
            Assert.Equal(50, champion.HealthPoint.Value);

            // Revival: used, the next death leaves the champion at 50% HP; the one after stuns it.
            items.AddItem(Item("3"), 3);
            // The revival is a consumable: it takes effect when used from slot zero, not while
            // held.
            items.UseItemInSlot(0);
            Hit(run, champion, 100);
            // A 100-damage hit at 50 HP would kill the champion; the revival leaves it at 50, half
            // of 100.
            Assert.Equal(50, champion.HealthPoint.Value);
            Hit(run, champion, 100);
            // The revival is spent, so the next death leaves the champion stunned.
            Assert.Equal(ElfChampionState.Stun, champion.CurrentState);
        }

        [Fact]
        public void TheSpawner_SpawnsItsStartingItems_ThoughTheHostConnectedBeforeItStarted()
        {
            // The host connects during StartWithChampion, before the spawner runs, which is the
            // order the test name covers.
            var (run, _, _) = StartWithChampion();
            using var __ = run;
            var spawner = NetworkItemEntitySpawnerExtended.Instance.transform.position;
            // One consumable and two equipment items, 2 right of the spawner on a circle of radius 3.
            var starting = Dropped().Where(i => Vector3.Distance(i.transform.position, spawner + new Vector3(2, 0, 0)) <= 3.01f).ToList();
            Assert.Equal(3, starting.Count);
            Assert.Single(starting, i => i.Item.IsConsumable());
        }

        [Fact]
        public void MonsterLoot_DropsByChance_RarerItemsLessOften_AndNeverTheBossItem()
        {
            var (run, _, _) = StartWithChampion();
            using var __ = run;
            var spawner = NetworkItemEntitySpawnerExtended.Instance;
            var at = new Vector3(160, -49.85f, 9);
            int starting = Dropped().Length;
            // A drop chance of 0 spawns nothing.
            spawner.DropMonsterLoot(at, 0f, 2);
            Assert.Equal(starting, Dropped().Length);

            // Seeding makes the 300 rolls the same on every run, so the share ranges below cannot
            // flake.
            Random.InitState(7);
            for (int i = 0; i < 300; i++) spawner.DropMonsterLoot(at, 1f, 1);
            var loot = Dropped().Where(i => i.transform.position == at).Select(i => i.Item).ToList();
            // With chance 1, each call drops exactly one item at the given point.
            Assert.Equal(300, loot.Count);
            Assert.DoesNotContain(loot, item => item.Id == "29");
            // The shares by rarity must fall in ranges centred near 50% common, 30% uncommon and
            // 15% rare, with epic and legendary together near 5%.
            var share = loot.GroupBy(ItemRules.GetRarity).ToDictionary(g => g.Key, g => g.Count() / 300f);
            Assert.InRange(share[ItemRarity.Common], 0.42f, 0.58f);
            Assert.InRange(share[ItemRarity.Uncommon], 0.23f, 0.37f);
            Assert.InRange(share[ItemRarity.Rare], 0.09f, 0.21f);
            Assert.InRange(share.GetValueOrDefault(ItemRarity.Epic) + share.GetValueOrDefault(ItemRarity.Legendary), 0.01f, 0.09f);
        }
    }
}
