/*
 * Drives placed Botany pots through simulated game time to check four things: how production
 * credits time to planted slots, how the harvest is capped, how old container contents migrate and
 * how an unreadable stored harvest is refused. Each test writes the production settings into the
 * plug-in's config file, then launches and places or loads pots. It lets the frame loop run past
 * the pot's production runs and reads the result through ReadHarvest. Production runs every 5 s,
 * the first within 4.5 s of placing, which is why the tests wait that long before planting.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using ValheimBotanyPots;
using Xunit;

namespace BotanyPots.Tests
{
    public sealed class GrowthTests : GameTest
    {
        /// <summary>
        /// BasicPot has one planting slot and TwoSlotPot two; Harvest counts the crop named Wood by
        /// default, which is what WoodSeed yields.
        /// </summary>
        const string BasicPot = BotanyPotsPlugin.PotPrefabName, TwoSlotPot = "botany_advanced_pot_v1", WoodSeed = "botany_seed_Wood";

        // Sets the production entries in the config file, as a player does before starting the game.
        void LaunchWith(int secondsPerItem, int maxOutputItems = 100)
        {
            // The folder is created first because WriteAllText fails when it does not exist.
            Directory.CreateDirectory(ConfigPath);
            // Only these two Production entries are written, so every other setting keeps the
            // plug-in's default.
            File.WriteAllText(Path.Combine(ConfigPath, BotanyPotsPlugin.GUID + ".cfg"),
                "[Production]\nSecondsPerItem = " + secondsPerItem + "\nMaxOutputItems = " + maxOutputItems + "\n");
            Launch();
        }

        // Gives the player a seed and plants it through the pot's own planting entry (the one its window calls).
        void Plant(BotanyPrivatePot pot, int slot, string seed = WoodSeed)
        {
            // The seed goes into the player's inventory first because planting takes it from
            // there; the first test checks that the count falls back to zero.
            Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(seed), 1);
            // InstallSeed is private, so reflection calls it with the slot index and the seed
            // prefab name.
            typeof(BotanyPrivatePot).GetMethod("InstallSeed", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(pot, new object[] { slot, seed });
            Assert.Equal(seed, pot.ReadSeed(slot));
        }

        /// <summary>
        /// Sums every harvest entry for the crop, so a crop held in several entries counts as one
        /// total, and a crop that is absent gives 0.
        /// </summary>
        static int Harvest(BotanyPrivatePot pot, string crop = "Wood") => pot.ReadHarvest().Where(p => p.Key == crop).Sum(p => p.Value);

        static ZDO Zdo(BotanyPrivatePot pot) => pot.GetComponent<ZNetView>().GetZDO();

        // Loads a pot on an existing ZDO, as the game does for a saved object.
        static BotanyPrivatePot LoadPot(string prefab, ZDO zdo)
        {
            // m_initZDO is set just before Place so that the new ZNetView takes this existing ZDO
            // instead of a fresh one.
            ZNetView.m_initZDO = zdo;
            return Place(prefab, Vector3.zero).GetComponent<BotanyPrivatePot>();
        }

        [Fact]
        public void A_planted_pot_turns_game_time_into_crops_in_its_harvest()
        {
            LaunchWith(secondsPerItem: 3);
            var pot = Place(BasicPot, new Vector3(2, 0, 2)).GetComponent<BotanyPrivatePot>();
            FrameLoop.Run(4.5f); // the pot's first production run loads its data
            Plant(pot, 0);
            // The player had exactly one seed, so after planting the count under its shared name
            // must be 0.
            Assert.Equal(0, Player.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(WoodSeed).GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
            FrameLoop.Run(10f); // past 9 s, to the next production run (every 5 s)
            // Runs 4.5 s and 9.5 s after planting fall inside the 10 s; 9.5 s at 3 s per item
            // gives 3 crops with 0.5 s left over.
            Assert.Equal(3, Harvest(pot));
            Assert.Empty(Errors);
        }

        [Fact]
        public void Leftover_time_carries_over_slots_grow_on_their_own_and_seedlings_show_it()
        {
            LaunchWith(secondsPerItem: 3);
            var pot = Place(TwoSlotPot, Vector3.zero).GetComponent<BotanyPrivatePot>();
            Transform seedlings = pot.transform.Find("BotanySaplings");
            FrameLoop.Run(4.5f);
            Plant(pot, 0);
            FrameLoop.Run(0.6f);
            // Each child of BotanySaplings stands for the slot with the same index, so only child
            // 0 shows after slot 0 is planted.
            Assert.True(seedlings.GetChild(0).gameObject.activeSelf);
            Assert.False(seedlings.GetChild(1).gameObject.activeSelf);
            float young = seedlings.GetChild(0).localScale.x;
            FrameLoop.Run(1.5f);
            Assert.True(seedlings.GetChild(0).localScale.x > young);
            // Production runs 4.5, 9.5 and 14.5 s after planting: one crop each if a run dropped
            // the leftover, four (14.5 s / 3 s) with it carried.
            FrameLoop.Run(12.9f);
            Assert.Equal(4, Harvest(pot));
            // Stone goes into slot 1 15 s after the wood was planted, so each slot must be
            // credited only with its own planted time.
            Plant(pot, 1, "botany_seed_Stone");
            FrameLoop.Run(5f);
            Assert.True(seedlings.GetChild(1).gameObject.activeSelf);
            Assert.Equal(6, Harvest(pot)); // 19.5 s
            Assert.Equal(1, Harvest(pot, "Stone")); // 4.5 s
        }

        [Fact]
        public void The_harvest_stops_at_max_output_items_times_slots_and_drops_time_past_the_cap()
        {
            // With MaxOutputItems = 1, the one-slot pot may hold one item and the two-slot pot
            // two, here one of each crop.
            LaunchWith(secondsPerItem: 6, maxOutputItems: 1);
            var two = Place(TwoSlotPot, Vector3.zero).GetComponent<BotanyPrivatePot>();
            var one = Place(BasicPot, new Vector3(3, 0, 0)).GetComponent<BotanyPrivatePot>();
            FrameLoop.Run(4.5f);
            Plant(two, 0);
            Plant(two, 1, "botany_seed_Stone");
            Plant(one, 0);
            FrameLoop.Run(15f); // two items' time per slot
            // At the 9.5 s run each slot earns its first item and reaches the cap, so the 14.5 s
            // run adds nothing.
            Assert.Equal(1, Harvest(two));
            Assert.Equal(1, Harvest(two, "Stone"));
            Assert.Equal(1, Harvest(one));

            var chest = new Inventory("chest", null, 4, 4);
            // TransferTo returns how many items moved; taking the single item frees room under the
            // cap.
            Assert.Equal(1, one.TransferTo(chest, 1));
            FrameLoop.Run(5f); // 13.5 s owed: room for one, the rest is dropped
            Assert.Equal(1, Harvest(one));
            Assert.Equal(1, one.TransferTo(chest, 1));
            FrameLoop.Run(5f);
            // With the excess dropped, this run has only 5 s (less than 6) and yields nothing,
            // while the next has 10 s and yields one item.
            Assert.Equal(0, Harvest(one));
            FrameLoop.Run(5f);
            Assert.Equal(1, Harvest(one));
        }

        [Fact]
        public void Legacy_container_items_migrate_into_the_harvest_once()
        {
            Launch();
            // A pot of the old kind kept its output in a game container on its ZDO.
            var chest = Place("piece_chest_wood", Vector3.zero).GetComponent<Container>();
            chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 7);
            chest.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 2);
            ZDO zdo = chest.GetComponent<ZNetView>().GetZDO();
            // The chest's serialised inventory is kept so that the end of the test can show
            // migration left it byte for byte unchanged.
            byte[] legacy = zdo.GetByteArray(ZDOVars.s_items);
            // The chest is removed at once so that only the pot, loaded next on the same ZDO,
            // reads it.
            Object.DestroyImmediate(chest.gameObject);

            var pot = LoadPot(BasicPot, zdo);
            FrameLoop.Run(4.5f);
            Assert.Equal(7, Harvest(pot));
            Assert.Equal(2, Harvest(pot, "Stone"));
            // 9 is the 7 Wood plus the 2 Stone.
            Assert.Contains(Log, line => line.Contains("MIGRATED items=9"));
            Assert.Equal(1, pot.TransferTo(new Inventory("chest", null, 4, 4), 1));

            Object.DestroyImmediate(pot.gameObject);
            // Reloading must not migrate again: the legacy bytes are still there, yet the harvest
            // keeps the 6 Wood left after the transfer and the log has one MIGRATED line.
            pot = LoadPot(BasicPot, zdo);
            FrameLoop.Run(4.5f);
            Assert.Equal(6, Harvest(pot));
            Assert.Equal(legacy, zdo.GetByteArray(ZDOVars.s_items));
            Assert.Single(Log, line => line.Contains("MIGRATED"));
            Assert.Empty(Errors);
        }

        [Fact]
        public void Unreadable_stored_harvest_is_left_untouched_and_logged()
        {
            LaunchWith(secondsPerItem: 1);
            var zdo = new ZDO();
            // The migrated flag is set by hand, so only the stored harvest string is in play.
            zdo.Set("botany.privateOutputMigrated.v1", true);
            // The harvest string is in a form the pot does not read, and a seed is set so that
            // production would otherwise add crops.
            zdo.Set("botany.privateOutput.v1", "v2;Wood=4");
            zdo.Set("botany.seed.v3", WoodSeed);
            var pot = LoadPot(BasicPot, zdo);
            // At 1 s per item, 10 s would produce several crops if writes went ahead; the stored
            // string must stay exactly as set.
            FrameLoop.Run(10f);
            Assert.Equal("v2;Wood=4", zdo.GetString("botany.privateOutput.v1"));
            Assert.Empty(pot.ReadHarvest());
            // Nothing readable is held, so there is nothing to collect.
            Assert.False(pot.CanCollect);
            Assert.Contains(Errors, line => line.Contains("Persisted data invalid, refusing writes"));
        }
    }
}
