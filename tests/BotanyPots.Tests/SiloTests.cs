/*
 * Checks the silo against pots grown in the same world: each test writes a config where one item
 * grows per second, launches, places pots and a silo, steps time and compares the pots' harvest
 * with the silo's storage. Planting goes through PlantRemotely on slot 0, and Grown takes the
 * seeds back so harvests stop changing before the silo is placed. UntilPass waits for the
 * storage's Wood count to change, and Slots and the header checks step time before reading, so the
 * silo can react to annexes and range changes.
 */
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimBotanyPots;
using Xunit;

namespace BotanyPots.Tests
{
    // Jobs 9 and 10: the silo collects the pots' harvest, its header sets the range, annexes grow it.
    public sealed class SiloTests : GameTest
    {
        const string Pot = BotanyPotsPlugin.PotPrefabName, Silo = BotanyPotsPlugin.SiloPrefabName;

        // A world where a crop grows each second (at most `cap` in a pot).
        void Start(int cap = 100)
        {
            // The config is written before Launch, so the game starts with SecondsPerItem = 1 and
            // MaxOutputItems = cap.
            Directory.CreateDirectory(ConfigPath);
            File.WriteAllText(Path.Combine(ConfigPath, BotanyPotsPlugin.GUID + ".cfg"),
                "[Production]\nSecondsPerItem = 1\nMaxOutputItems = " + cap + "\n");
            Launch();
        }

        // Plants Wood seeds in the pots, as the Pot Board does, once the pots have loaded their data.
        BotanyPrivatePot[] PlantWood(params Vector3[] positions)
        {
            var pots = positions.Select(p => Place(Pot, p).GetComponent<BotanyPrivatePot>()).ToArray();
            FrameLoop.Run(5f, 1f);
            Inventory bag = Player.GetInventory();
            // One Wood seed per pot goes into the bag; each pot plants from the bag's first Wood
            // stack into slot 0, and every planting must succeed.
            bag.AddItem(ZNetScene.instance.GetPrefab("botany_seed_Wood"), pots.Length);
            foreach (var pot in pots)
                Assert.True(pot.PlantRemotely(0, bag, bag.GetAllItems().First(i => i.m_dropPrefab.name == "botany_seed_Wood"), "", bag));
            return pots;
        }

        // Lets the pots grow for a while, then takes their seeds back so the harvest stays as it is.
        BotanyPrivatePot[] Grown(float seconds, params Vector3[] positions)
        {
            var pots = PlantWood(positions);
            // Time runs in 5 s steps; taking each seed back into the bag must succeed.
            FrameLoop.Run(seconds, 5f);
            foreach (var pot in pots) Assert.True(pot.RemoveRemotely(0, "botany_seed_Wood", Player.GetInventory()));
            return pots;
        }

        static int Harvest(BotanyPrivatePot pot) => pot.ReadHarvest().Sum(p => p.Value);
        static Inventory Storage(GameObject silo) => silo.GetComponentInChildren<Container>().GetInventory();
        static int Wood(Inventory inventory) => inventory.CountItems("$item_wood");

        // Steps until the silo's storage changes (its 10 s pass), at most `seconds`.
        static void UntilPass(GameObject silo, float seconds)
        {
            int before = Wood(Storage(silo));
            // Half-second steps until the Wood count differs from its start: with 10 s that is at
            // most 20 steps. It returns at the first change, or with nothing moved once the time
            // is used up.
            for (float t = 0; t < seconds && Wood(Storage(silo)) == before; t += 0.5f) FrameLoop.Step(0.5f);
        }

        [Fact]
        public void Silo_moves_harvest_from_pots_in_range_and_saves_it()
        {
            Start();
            // Pots at 4 m, about 6.7 m and 14 m from the origin; with the starting 10 m range the
            // first two are in range and the third is not.
            var pots = PlantWood(new Vector3(4, 0, 0), new Vector3(-6, 0, 3), new Vector3(14, 0, 0));
            FrameLoop.Run(20f, 1f);
            // The silo is placed only after 20 s, so its first pass moves harvest that was already
            // waiting in the pots.
            GameObject silo = Place(Silo, Vector3.zero);
            UntilPass(silo, 10f);

            int stored = Wood(Storage(silo));
            Assert.True(stored > 20, "moved " + stored);
            // The pot out of range grew as long as the others and kept all of it.
            Assert.Equal(Harvest(pots[2]) * 2, stored + Harvest(pots[0]) + Harvest(pots[1]));
            // The silo's ZDO items are loaded into an 8 by 10 inventory to show that what was
            // moved is saved.
            var saved = new Inventory("saved", null, 8, 10);
            saved.Load(new ZPackage(silo.GetComponent<ZNetView>().GetZDO().GetByteArray(ZDOVars.s_items)));
            Assert.Equal(stored, Wood(saved));
            Assert.Contains(Log, l => l.Contains("Collected " + stored + " items"));
            Assert.Empty(Errors);
        }

        static T Header<T>(string name) where T : Component =>
            InventoryGui.instance.GetComponentsInChildren<T>(true).FirstOrDefault(c => c.name == name);

        static void Click(Button button) =>
            button.OnPointerClick(new UnityEngine.EventSystems.PointerEventData(null) { button = UnityEngine.EventSystems.PointerEventData.InputButton.Left });

        [Fact]
        public void Header_shows_the_pots_in_range_and_the_buttons_set_the_range_in_the_zdo()
        {
            Start();
            // Pots 5 m and 12 m away: at the starting 10 m range only the first counts.
            Place(Pot, new Vector3(5, 0, 0));
            Place(Pot, new Vector3(0, 0, 12));
            GameObject silo = Place(Silo, Vector3.zero);
            Container storage = silo.GetComponentInChildren<Container>();
            Assert.True(Player.Interact(silo, false, false));
            FrameLoop.Step(0.1f);
            Assert.True(storage.IsInUse());
            Assert.Equal("Pots: 1", Header<TMP_Text>("BotanySilo_Pots").text);
            Assert.Equal("10 m", Header<TMP_Text>("BotanySilo_Radius").text);
            Button minus = Header<Button>("BotanySilo_Minus"), plus = Header<Button>("BotanySilo_Plus");
            // At 10 m the minus button is off and its click changes nothing; one plus click raises
            // the range to 15 m, counts the second pot and writes 15 to the range key.
            Assert.False(minus.interactable);
            Click(minus);
            Click(plus);
            FrameLoop.Run(2.5f, 0.5f);
            Assert.Equal("15 m", Header<TMP_Text>("BotanySilo_Radius").text);
            Assert.Equal("Pots: 2", Header<TMP_Text>("BotanySilo_Pots").text);
            Assert.Equal(15, silo.GetComponent<ZNetView>().GetZDO().GetInt("botany.silo.range.v1"));
            // Twelve more clicks would reach 75 m at 5 m a step, but the range stops at 60 m,
            // where plus turns off and minus stays on.
            for (int i = 0; i < 12; i++) { Click(plus); FrameLoop.Step(0.1f); }
            Assert.Equal("60 m", Header<TMP_Text>("BotanySilo_Radius").text);
            Assert.False(plus.interactable);
            Assert.True(minus.interactable);

            // Another container opening takes the header away; closing the silo does too.
            GameObject chest = Place("piece_chest_wood", new Vector3(0, 0, -3));
            Assert.True(Player.Interact(chest, false, false));
            FrameLoop.Step(0.1f);
            // Opening the chest removes the header and leaves the silo's container not in use.
            Assert.Null(Header<RectTransform>("BotanySilo_HeaderControls"));
            Assert.False(storage.IsInUse());
            Assert.True(Player.Interact(silo, false, false));
            FrameLoop.Step(0.1f);
            Assert.NotNull(Header<RectTransform>("BotanySilo_HeaderControls"));
            InventoryGui.instance.Hide();
            FrameLoop.Step(0.1f);
            Assert.Null(Header<RectTransform>("BotanySilo_HeaderControls"));
            Assert.Empty(Errors);
        }

        // Places an annex of a tier with its mount at a point beside the silo at the origin.
        static GameObject Annex(int tier, Vector3 at) =>
            Place(new[] { "botany_silo_annex_bronze_v1", "botany_silo_annex_iron_v1", "botany_silo_annex_silver_v1" }[tier], at);

        /// <summary>
        /// Waits 2.5 s in 0.5 s steps, then returns width times height.
        /// </summary>
        static int Slots(GameObject silo) { FrameLoop.Run(2.5f, 0.5f); return Storage(silo).GetWidth() * Storage(silo).GetHeight(); }

        [Fact]
        public void Annexes_on_their_sockets_add_rows_and_removing_one_keeps_the_items()
        {
            Start();
            GameObject silo = Place(Silo, Vector3.zero);
            // The bare silo has 80 slots; an annex on its own socket adds 40, so bronze at x 1.7
            // gives 120.
            Assert.Equal(80, Slots(silo));
            GameObject bronze = Annex(0, new Vector3(1.7f, 0, 0));
            Assert.Equal(120, Slots(silo));
            Annex(2, new Vector3(0, 0, 1.7f));          // silver on the iron socket
            Annex(1, new Vector3(0, 0, 3f));            // iron away from its socket
            // Silver on the iron socket and iron 3 units out add nothing; iron on its socket then
            // gives 160, and silver at x -1.7 gives 200.
            Assert.Equal(120, Slots(silo));
            Annex(1, new Vector3(0, 0, 1.7f));
            Assert.Equal(160, Slots(silo));
            Annex(2, new Vector3(-1.7f, 0, 0));
            Assert.Equal(200, Slots(silo));

            // Something lies in the last row; without the bronze annex the storage keeps rows up to it.
            Assert.True(Storage(silo).AddItem(ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.Clone(), new Vector2i(3, 22)));
            // With bronze destroyed and placed again off its socket, the storage would fall to
            // 160, but the Wood at row index 22 keeps 23 rows: 8 * 23 = 184. Once that Wood is
            // removed, it falls to 160.
            UnityEngine.Object.Destroy(bronze);
            Annex(0, new Vector3(1.7f, 0, 0.5f));       // bronze off its socket
            Assert.Equal(8 * 23, Slots(silo));
            Assert.Equal(1, Wood(Storage(silo)));
            Storage(silo).RemoveItem(Storage(silo).GetItemAt(3, 22), 1);
            Assert.Equal(160, Slots(silo));
            Assert.Empty(Errors);
        }

        [Fact]
        public void A_pass_moves_at_most_150_items_shared_across_the_pots()
        {
            Start(cap: 100);
            var pots = Grown(110f, new Vector3(3, 0, 0), new Vector3(-3, 0, 0));
            // With a cap of 100 and 110 s of growth, each of the two pots holds 100.
            Assert.Equal(200, pots.Sum(Harvest));
            GameObject silo = Place(Silo, Vector3.zero);
            // One pass moves 150 of the 200 and leaves 50 across the pots; the next pass, waited
            // for up to 11 s, moves the last 50.
            UntilPass(silo, 10f);
            Assert.Equal(150, Wood(Storage(silo)));
            Assert.Equal(50, pots.Sum(Harvest));
            UntilPass(silo, 11f);
            Assert.Equal(200, Wood(Storage(silo)));
            Assert.Equal(0, pots.Sum(Harvest));
        }

        [Fact]
        public void A_full_silo_stops_moving_and_the_pot_keeps_the_rest()
        {
            Start(cap: 30);
            var pot = Grown(40f, new Vector3(3, 0, 0))[0];
            // A cap of 30 stops the pot at 30 after 40 s.
            Assert.Equal(30, Harvest(pot));
            GameObject silo = Place(Silo, Vector3.zero);
            Inventory storage = Storage(silo);
            while (storage.GetEmptySlots() > 1) storage.AddItem(ObjectDB.instance.GetItemPrefab("Stone"), 50);
            storage.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 45);
            UntilPass(silo, 10f);
            // The pass adds only 5 Wood, bringing that stack to 50, and the pot keeps 25; 10 s
            // later nothing more has moved, and only one Collected line was logged.
            Assert.Equal(50, Wood(storage));
            Assert.Equal(25, Harvest(pot));
            FrameLoop.Run(10f, 0.5f);
            Assert.Equal(50, Wood(storage));
            Assert.Equal(25, Harvest(pot));
            Assert.Single(Log, l => l.Contains("Collected"));
        }
    }
}
