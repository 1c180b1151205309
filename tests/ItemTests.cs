/*
 * Tests item data and the player's item slots in a lightweight engine that the tests advance by
 * hand with Engine.Step. The loader is covered from its wait for a first language through lookups
 * by id and re-rendering in another language. Item rules and tag-spec equality are read from the
 * loaded items. Slot tests spawn a host-owned player, then watch its events as items are added,
 * used, cleared, or written into the synced slot-id list as another peer would.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Obriren.Entity.Items;
using Obriren.Items;
using Obriren.Localization;
using Obriren.Tests.Support;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Obriren.Tests
{
    public class ItemTests : Scene
    {
        [Fact]
        public async Task Loader_ResolvesIdsNamesAndSpecs_OnceItsFirstLanguageLoads()
        {
            // Instantiated from the Resources prefab, so its LocalizationLoader is the prefab's
            // own.
            var loader = Object.Instantiate(Resources.Load<GameObject>("Items/ItemLoader")).GetComponent<ItemLoader>();
            // The loader is awaited both as a Task and from a coroutine, and a single step shows
            // that neither finishes before any language loads.
            var awaited = loader.AwaitInitialization();
            bool yielded = false;
            loader.StartCoroutine(Wait());
            IEnumerator Wait() { yield return loader.AwaitInitialization(); yielded = true; }
            Engine.Step();
            Assert.False(awaited.IsCompleted || yielded);

            loader.LocalizationLoader.Load(Language.EN);
            // Loading the first language completes the task at once; the coroutine only resumes on
            // the next engine step.
            Assert.True(awaited.IsCompleted);
            await awaited;
            Engine.Step();
            Assert.True(yielded);

            var potion = loader["1"];
            Assert.Equal("Health Potion", potion.Name.Render());
            // The potion has specs with tags "2" and "4", and the last spec's first argument,
            // "30", is its heal amount.
            Assert.Equal(new[] { "2", "4" }, potion.Specs.Select(s => s.Tag.Id));
            Assert.Equal("30", potion.Specs.Last().Arguments[0]);
            // GetSpecs(false) leaves only the restore spec, whose description renders in the
            // loaded language.
            Assert.Equal("Restores HP", potion.GetSpecs(false).Single().Tag.Description.Render());
            Assert.Contains(loader, item => item.Id == "29");
            // No item has id 0, because 0 marks an empty slot in the synced slot list.
            Assert.All(loader, item => Assert.NotEqual(0, ushort.Parse(item.Id)));
            Assert.Throws<KeyNotFoundException>(() => loader["0"]);

            loader.LocalizationLoader.Load(Language.CN);
            // Switching language re-renders the same Name, so names already held update without a
            // new lookup.
            Assert.Equal("生命药水", potion.Name.Render());
        }

        [Fact]
        public void Rules_ReadConsumableActiveAndRarity_FromTheItemsTags()
        {
            var loader = Actors.LoadItems();
            Item potion = loader["1"], bladeLauncher = loader["5"], ironSword = loader["8"], crown = loader["29"];

            // The extension and static forms of the rules are used interchangeably.
            Assert.True(potion.IsConsumable());
            Assert.False(potion.IsActiveItem());
            Assert.True(ItemRules.IsActiveItem(bladeLauncher));
            Assert.False(bladeLauncher.IsConsumable() || ironSword.IsActiveItem());
            Assert.Equal(ItemRarity.Common, potion.GetRarity());
            Assert.Equal(ItemRarity.Uncommon, bladeLauncher.GetRarity());
            Assert.Equal(ItemRarity.Common, ironSword.GetRarity());
            Assert.Equal(ItemRarity.Legendary, crown.GetRarity());
        }

        [Fact]
        public void TagSpecs_WithTheSameTagAndEqualArguments_AreEqual()
        {
            var tag = Actors.LoadItems()["1"].Specs.Last().Tag;
            var spec = new ItemTagSpec(tag, new[] { "30" });
            var same = new ItemTagSpec(tag, new[] { "30" });

            // Equality and the hash compare argument contents, not array references; a different
            // argument makes the specs unequal.
            Assert.Equal(spec, same);
            Assert.Equal(spec.GetHashCode(), same.GetHashCode());
            Assert.NotEqual(spec, new ItemTagSpec(tag, new[] { "40" }));
        }

        private static PlayerItemCollectionExtended SpawnPlayerWithItems()
        {
            // The host must be started before the player is spawned.
            StartHost();
            var player = Build("Player", go =>
            {
                go.AddComponent<NetworkObject>();
                go.AddComponent<PlayerItemCollectionExtended>();
            });
            Spawn(player);
            // One step completes the spawn so the slot collection is ready.
            Engine.Step();
            return player.GetComponent<PlayerItemCollectionExtended>();
        }

        [Fact]
        public void Collection_KeepsConsumablesInSlotZero_AndRefusesItemsWhenFull()
        {
            var loader = Actors.LoadItems();
            var items = SpawnPlayerWithItems();
            var used = new List<string>();
            items.OnConsumableUsed += item => used.Add("consumed " + item.Id);
            items.OnActiveItemUsed += (item, slot) => used.Add($"active {item.Id} in {slot}");

            // The second argument is an instance id; the consumable goes into slot zero.
            Assert.True(items.AddItem(loader["1"], 11));
            // A second consumable is refused while slot zero is taken, even though slots 1 to 3
            // are free.
            Assert.False(items.AddItem(loader["2"], 12)); // slot 0 taken
            Assert.True(items.AddItem(loader["5"], 13));
            Assert.True(items.AddItem(loader["8"], 14));
            Assert.True(items.AddItem(loader["9"], 15));
            Assert.True(items.IsFull);
            // Four slots in all: once they are full, further items are refused.
            Assert.False(items.AddItem(loader["10"], 16));
            Assert.Equal(new[] { "1", "5", "8", "9" }, Enumerable.Range(0, 4).Select(i => items.GetItem(i).Id));

            // Using an active item raises OnActiveItemUsed with its slot, and using a consumable
            // raises OnConsumableUsed and empties slot zero; a passive item raises nothing.
            items.UseItemInSlot(1);
            items.UseItemInSlot(0);
            items.UseItemInSlot(2); // passive: nothing
            Assert.Equal(new[] { "active 5 in 1", "consumed 1" }, used);
            Assert.Null(items.GetItem(0));
            // With slot zero freed, the previously refused consumable now fits.
            Assert.True(items.AddItem(loader["2"], 12));
        }

        [Fact]
        public void Collection_ClearsASlot_SetToNoItem()
        {
            var loader = Actors.LoadItems();
            var items = SpawnPlayerWithItems();
            var removed = new List<string>();
            items.OnItemRemovedFromSlot += (item, slot) => removed.Add($"-{item.Id}@{slot}");
            items.AddItem(loader["8"], 14);

            // Setting null empties the slot, raises the removal event once and writes 0 into the
            // synced id list.
            Assert.True(items.SetItemInSlot(1, null));
            Assert.Null(items.GetItem(1));
            Assert.Equal(new[] { "-8@1" }, removed);
            Assert.Equal(0, Get<NetworkList<ushort>>(items, "_slotItemIds")[1]);
        }

        [Fact]
        public void Collection_FollowsTheSyncedSlotList_WrittenByAnotherPeer()
        {
            Actors.LoadItems();
            var items = SpawnPlayerWithItems();
            var heard = new List<string>();
            items.OnItemAddedToSlot += (item, slot) => heard.Add($"+{item.Id}@{slot}");
            items.OnItemRemovedFromSlot += (item, slot) => heard.Add($"-{item.Id}@{slot}");
            var synced = Get<NetworkList<ushort>>(items, "_slotItemIds");

            // Writing the synced list directly mirrors a change from another peer: replacing 9
            // with 10 reports 9 removed and then 10 added, and 0 reports only the removal.
            synced[2] = 9;
            synced[2] = 10;
            synced[2] = 0;

            Assert.Equal(new[] { "+9@2", "-9@2", "+10@2", "-10@2" }, heard);
            Assert.Null(items.GetItem(2));
        }

        [Fact]
        public void ItemList_KeepsTellingItsListeners_AfterAGarbageCollection()
        {
            var loader = Actors.LoadItems();
            StartHost();
            var items = Spawn(Build("Player", go =>
            {
                go.AddComponent<NetworkObject>();
                go.AddComponent<PlayerItemCollection>();
            })).GetComponent<PlayerItemCollection>();
            Engine.Step();
            var heard = new List<string>();
            Listen(items, heard);

            // A forced collection and finalizer pass; the handlers must still fire afterwards, so
            // the collection has to keep them alive itself.
            System.GC.Collect();
            System.GC.WaitForPendingFinalizers();
            items.AddItem(loader["8"]);
            items.RemoveItem(loader["8"]);

            Assert.Equal(new[] { "+8", "-8" }, heard);

            // Subscribes in a frame of its own, so no local of the test keeps the handlers alive.
            [MethodImpl(MethodImplOptions.NoInlining)]
            static void Listen(PlayerItemCollection items, List<string> heard)
            {
                items.OnItemAdd += item => heard.Add("+" + item.Id);
                items.OnItemRemove += item => heard.Add("-" + item.Id);
            }
        }
    }
}
