/*
 * Plays the Pot Board and Seed Chest through the game's UI events, as a player would: interacting
 * with pieces, clicking buttons found by their text and the panel's "Slot" cells, dragging handles
 * and holding Ctrl. Helpers find the open board panel, read all its text into one string and reach
 * private InventoryGui fields through Harmony's Traverse. Yard builds a silo, a board and pots,
 * then waits past the pots' first production run so the board has loaded pots to list. Each test
 * then checks the seeds in pots, the item counts in the bag and chest, and the panel's messages.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimBotanyPots;
using Xunit;

namespace BotanyPots.Tests
{
    // Jobs 11 and 12: the Pot Board and the Seed Chest, used as a player does.
    public sealed class PotBoardTests : GameTest
    {
        const string Wood = "botany_seed_Wood", Stone = "botany_seed_Stone", Board = "botany_pot_board_v1", Silo = "botany_silo_v1",
            TwoSlotPot = "botany_advanced_pot_v1", Chest = "botany_seed_chest_v1";

        Inventory Bag => Player.GetInventory();
        /// <summary>
        /// The add is asserted, so a full bag fails the test at once.
        /// </summary>
        void Give(string prefab, int amount) => Assert.True(Bag.AddItem(ObjectDB.instance.GetItemPrefab(prefab), amount));
        /// <summary>
        /// Counts by drop prefab name across every stack, since one prefab can fill several slots.
        /// </summary>
        static int Count(Inventory inventory, string prefab) => inventory.GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);
        /// <summary>
        /// Null when no board panel exists, which is how tests check that the panel closed.
        /// </summary>
        static BotanyPotBoardPanel Panel => Object.FindObjectsOfType<BotanyPotBoardPanel>().FirstOrDefault();
        /// <summary>
        /// Every Text under the panel in hierarchy order, joined with newlines; the listing regex
        /// in the first test relies on that order.
        /// </summary>
        static string Shown => string.Join("\n", Panel.GetComponentsInChildren<Text>().Select(t => t.text));
        static T Gui<T>(string field) => Traverse.Create(InventoryGui.instance).Field(field).GetValue<T>();
        /// <summary>
        /// Only EventTriggers named Slot; their order follows whatever page the panel shows,
        /// planting slots or chest slots.
        /// </summary>
        static EventTrigger[] Cells => Panel.GetComponentsInChildren<EventTrigger>().Where(t => t.name == "Slot").ToArray();
        static PointerEventData Pointer(PointerEventData.InputButton button = PointerEventData.InputButton.Left, Vector2 position = default) =>
            new PointerEventData(EventSystem.current) { button = button, position = position };

        /// <summary>
        /// The first Text containing the string wins, so the string must be unique enough; the
        /// click goes to the Button above that Text.
        /// </summary>
        static void Click(string text) => Panel.GetComponentsInChildren<Text>().First(t => t.text.Contains(text))
            .GetComponentInParent<Button>().OnPointerClick(Pointer());

        // Clicks the player's inventory cell holding the item (Ctrl held: the game's quick move).
        void ClickInBag(string prefab, bool ctrl)
        {
            var item = Bag.GetAllItems().First(i => i.m_dropPrefab.name == prefab);
            // The cell is found by the grid's "Element (x, y)" naming from the item's grid
            // position.
            var cell = Gui<InventoryGrid>("m_playerGrid").m_gridRoot.Find("Element (" + item.m_gridPos.x + ", " + item.m_gridPos.y + ")");
            // Ctrl is held only for this click and released afterwards, so later clicks are plain.
            Input.SetKey(KeyCode.LeftControl, ctrl);
            cell.GetComponent<Button>().OnPointerClick(Pointer());
            Input.SetKey(KeyCode.LeftControl, false);
        }

        static void Drag(Transform handle, Vector2 from, Vector2 to)
        {
            // No end-drag event is sent; the tests read the result straight after OnDrag.
            handle.GetComponent<EventTrigger>().OnBeginDrag(Pointer(position: from));
            handle.GetComponent<EventTrigger>().OnDrag(Pointer(position: to));
        }

        void Open(GameObject board, Vector3 at)
        {
            // Moving the player first sets the distance that the board's range check sees; one
            // frame lets the panel build.
            Player.transform.position = at;
            Assert.True(Player.Interact(board, false, false));
            FrameLoop.Step(0.1f);
        }

        // A silo at the origin (10 m), a board 3 m away and pots whose first production run (4 s) loads them.
        GameObject Yard(params Vector3[] pots)
        {
            Place(Silo, Vector3.zero);
            var board = Place(Board, new Vector3(3, 0, 0));
            foreach (Vector3 at in pots) Place(TwoSlotPot, at);
            FrameLoop.Run(4.2f);
            return board;
        }

        /// <summary>
        /// An exact x match works because pots are placed at whole-number coordinates.
        /// </summary>
        static BotanyPrivatePot PotAt(float x) => Object.FindObjectsOfType<BotanyPrivatePot>().First(p => p.transform.position.x == x);

        [Fact]
        public void Board_lists_the_silos_pots_plants_through_the_picker_and_takes_a_seed_back()
        {
            Directory.CreateDirectory(ConfigPath);
            // One second per item lets the harvest fill within the test's 6 s wait.
            File.WriteAllText(Path.Combine(ConfigPath, BotanyPotsPlugin.GUID + ".cfg"), "[Production]\nSecondsPerItem = 1\n");
            Launch();
            // The board stands at x = 3, so the pot at 5 is nearer than the one at 8 and is listed
            // first.
            var board = Yard(new Vector3(8, 0, 0), new Vector3(5, 0, 0));
            var pot = PotAt(5);
            Give(Wood, 3);
            Open(board, new Vector3(3, 0, 2));
            Assert.True(InventoryGui.IsVisible());
            Assert.StartsWith("Pot Board  ·  2", Shown);
            // The first cell is the nearest pot's first slot; clicking it opens the seed picker
            // with the bag's seeds and their count.
            Cells[0].OnPointerClick(Pointer());
            Assert.Contains("Seeds: Wood  ×3", Shown);
            // Choosing the seed plants it and takes one from the bag.
            Click("Seeds: Wood");
            Assert.Equal(Wood, pot.ReadSeed(0));
            Assert.Equal(2, Count(Bag, Wood));
            // Opening the picker for the second slot and backing out leaves that slot empty, as
            // the listing below shows.
            Cells[1].OnPointerClick(Pointer());
            Click("‹  Planting slots");
            FrameLoop.Run(6f); // the pot's next run (9 s) grows wood before the silo's next pass (18 s)
            // Nearest first (2 m, then 5 m from the board), each with its slots and harvest.
            Assert.Matches("Advanced Pot[^\n]*\n1\n2\n1.  Seeds: Wood  ·  Take seed\nHarvest:  Wood\n4\nAdvanced Pot[^\n]*\n1\n2$", Shown.Replace("\n◢", ""));
            // With no Seed Chest linked, the seed goes back to the bag; the linked-chest test sees
            // it go to the chest instead.
            Click("Take seed");
            Assert.Equal("", pot.ReadSeed(0));
            Assert.Equal(3, Count(Bag, Wood));
            // Hiding the inventory closes the board panel, which is gone after one frame.
            InventoryGui.instance.Hide();
            FrameLoop.Step(0.1f);
            Assert.Null(Panel);
            Assert.Empty(Errors);
        }

        [Fact]
        public void Ctrl_click_in_the_inventory_plants_and_the_panel_moves_resizes_and_closes_out_of_range()
        {
            Launch();
            var board = Yard(new Vector3(5, 0, 0));
            Give(Wood, 3);
            Open(board, new Vector3(3, 0, 2));
            // Each Ctrl-click plants into the first free slot, slot 0 and then slot 1.
            ClickInBag(Wood, ctrl: true);
            ClickInBag(Wood, ctrl: true);
            Assert.Equal(Wood, PotAt(5).ReadSeed(1));
            // With both slots full, the seed stays in the bag and the panel says so.
            ClickInBag(Wood, ctrl: true);
            Assert.Contains("No free planting slot", Shown);
            Assert.Equal(1, Count(Bag, Wood));

            var panel = (RectTransform)Panel.transform;
            Vector2 from = panel.anchoredPosition;
            // The Move handle shifts the panel by the pointer's movement: (850 − 900, 730 − 700) =
            // (−50, 30).
            Drag(panel.Find("Move"), new Vector2(900, 700), new Vector2(850, 730));
            Assert.Equal(from + new Vector2(-50, 30), panel.anchoredPosition);
            Drag(panel.Find("Resize"), new Vector2(900, 400), new Vector2(200, 900)); // 700 left, 500 down: below the minimum
            Assert.Equal(new Vector2(450, 240), panel.sizeDelta);
            // 7.5 m from the board, the player is out of range, so the panel closes within one
            // frame.
            Player.transform.position = new Vector3(3, 0, 7.5f);
            FrameLoop.Step(0.1f);
            Assert.Null(Panel);
            // Reopening restores the moved position and the minimum size, so the panel keeps them
            // across opens.
            Open(board, new Vector3(3, 0, 2));
            panel = (RectTransform)Panel.transform;
            Assert.Equal((new Vector2(450, 240), from + new Vector2(-50, 30)), (panel.sizeDelta, panel.anchoredPosition));
            Assert.Empty(Errors);
        }

        [Fact]
        public void Seed_chest_scrolls_its_200_slots_and_gives_the_container_panel_back()
        {
            Launch();
            var chest = Place(Chest, new Vector3(0, 0, 2));
            var other = Place("piece_chest_wood", new Vector3(2, 0, 0));
            // The container grid belongs to InventoryGui; its parent, position and size are saved
            // to check that the Seed Chest hands them back.
            var grid = (RectTransform)Gui<InventoryGrid>("m_containerGrid").transform;
            Transform parent = grid.parent;
            Vector2 place = grid.anchoredPosition, size = grid.sizeDelta;
            Assert.True(Player.Interact(chest, false, false));
            FrameLoop.Step(0.1f);
            Assert.Equal(200, grid.GetComponent<InventoryGrid>().m_gridRoot.childCount);
            var scroll = grid.GetComponentInParent<ScrollRect>();
            // The content is taller than 25 rows of 70 while the viewport stays under 320, so the
            // grid must scroll.
            Assert.True(scroll.content.rect.height > 25 * 70 && scroll.viewport.rect.height < 320);
            // One notch down must move the content by a 25th of its height, compared to 2
            // decimals.
            scroll.OnScroll(new PointerEventData(EventSystem.current) { scrollDelta = new Vector2(0, -1) });
            Assert.Equal(scroll.content.rect.height / 25, scroll.content.anchoredPosition.y, 2);
            // A plain wooden chest opened next must find the grid back in its usual parent and
            // place.
            Assert.True(Player.Interact(other, false, false));
            FrameLoop.Step(0.1f);
            Assert.Same(parent, grid.parent);
            Assert.Equal(place, grid.anchoredPosition);
            InventoryGui.instance.Hide();
            // Hiding while the Seed Chest is open must also give back the grid's parent and size.
            Assert.True(Player.Interact(chest, false, false));
            FrameLoop.Step(0.1f);
            InventoryGui.instance.Hide();
            Assert.Same(parent, grid.parent);
            Assert.Equal(size, grid.sizeDelta);
            Assert.Empty(Errors);
        }

        [Fact]
        public void Board_stores_in_the_linked_chest_selects_plants_and_takes_from_it()
        {
            Launch();
            var board = Yard(new Vector3(5, 0, 0));
            var pot = PotAt(5);
            // 9 m from the board, the chest is within its 10 m link range.
            var storage = Place(Chest, new Vector3(3, 0, 9)).GetComponent<BotanySeedChest>().Storage;
            Give(Wood, 3);
            Open(board, new Vector3(3, 0, 2));
            // The Seed Chest tab swaps the planting cells for the chest's cells.
            Click("Seed Chest");
            Assert.Contains("The Seed Chest is empty.", Shown);
            ClickInBag(Wood, ctrl: false); // picks the stack up on the cursor
            // Dropping the held stack on any chest cell stores all three seeds.
            Cells[7].OnDrop(Pointer());
            Assert.Equal(3, Count(storage, Wood));
            Assert.Equal(0, Count(Bag, Wood));
            // A click on a chest cell selects its seed; the next click on the first planting cell
            // plants it in slot 0.
            Cells[0].OnPointerClick(Pointer());
            Assert.Contains("Seeds: Wood · Click a planting slot or click here to cancel", Shown);
            Cells[0].OnPointerClick(Pointer());
            Assert.Equal(Wood, pot.ReadSeed(0));
            Click("Seed Chest");
            // Ctrl-click on a chest seed plants it straight into the next free slot, slot 1.
            Input.SetKey(KeyCode.LeftControl, true);
            Cells[0].OnPointerClick(Pointer());
            Input.SetKey(KeyCode.LeftControl, false);
            Assert.Equal(Wood, pot.ReadSeed(1));
            // Right-click takes the last seed from the chest to the bag.
            Cells[0].OnPointerClick(Pointer(PointerEventData.InputButton.Right));
            Assert.Equal(1, Count(Bag, Wood));
            Assert.Equal(0, Count(storage, Wood));
            Click("Planting slots");
            // With a chest linked, Take seed returns the seed to the chest rather than to the bag.
            Click("1.  Seeds: Wood  ·  Take seed");
            Assert.Equal(1, Count(storage, Wood));
            Assert.Empty(Errors);
        }

        static GameObject Ward(Vector3 at) // a ward whose list the player is not on
        {
            var ward = new GameObject("guard_stone").AddComponent<PrivateArea>();
            ward.transform.position = at;
            // A 1 m radius covers a board, silo or pot placed at the same point, and nothing 5 m
            // away.
            ward.m_radius = 1f;
            return ward.gameObject;
        }

        [Fact]
        public void Board_opens_within_4_m_outside_foreign_wards_and_the_picker_says_no_seeds()
        {
            Launch();
            var board = Yard(new Vector3(5, 0, 0));
            // 4.1 m from the board is just past its 4 m reach.
            Player.transform.position = new Vector3(3, 0, 4.1f);
            Assert.False(Player.Interact(board, false, false));
            // Within reach but inside a foreign ward, the board refuses and no inventory opens.
            var ward = Ward(new Vector3(3, 0, 0));
            Player.transform.position = new Vector3(3, 0, 2);
            Assert.False(Player.Interact(board, false, false));
            Assert.False(InventoryGui.IsVisible());
            Object.DestroyImmediate(ward);
            Open(board, new Vector3(3, 0, 2));
            // The player holds no seeds, so the picker for the second slot says so.
            Cells[1].OnPointerClick(Pointer());
            Assert.Contains("No seeds in your inventory", Shown);
        }

        [Fact]
        public void The_nearest_accessible_silo_covering_the_board_chooses_the_pots()
        {
            Launch();
            Place(Silo, new Vector3(20, 0, 0)); // 17 m from the board: out of its 10 m range
            var board = Place(Board, new Vector3(3, 0, 0));
            // With only the far silo built, the board asks to be built in range.
            Open(board, new Vector3(3, 0, 2));
            Assert.Contains("Build within silo range", Shown);
            var near = Place(Silo, Vector3.zero);
            // 0.7 s lets the open panel refresh.
            FrameLoop.Run(0.7f);
            Assert.Contains("No pots in range", Shown);
            // This silo also covers the board, 7 m away, but the origin silo is nearer at 3 m, so
            // the origin silo chooses the pots.
            Place(Silo, new Vector3(10, 0, 0));
            Place(TwoSlotPot, new Vector3(-6, 0, 0)); // only the near silo covers it
            Place("botany_elite_pot_v1", new Vector3(15, 0, 0)); // only the far silo covers it
            // 4.2 s lets the new pots finish their first production run.
            FrameLoop.Run(4.2f);
            Assert.Contains("Advanced Pot", Shown);
            Assert.DoesNotContain("Elite Pot", Shown);
            // A foreign ward on the near silo makes it inaccessible, so the board switches to the
            // far silo and its Elite Pot.
            Ward(near.transform.position);
            FrameLoop.Run(0.7f);
            Assert.Contains("Elite Pot", Shown);
            Assert.DoesNotContain("Advanced Pot", Shown);
            // A ward over the Elite Pot alone removes it, leaving no pots to list.
            Ward(new Vector3(15, 0, 0));
            FrameLoop.Run(0.7f);
            Assert.Contains("No pots in range", Shown);
        }

        [Fact]
        public void Board_links_a_usable_chest_within_10_m_and_says_when_a_move_fails()
        {
            Launch();
            var board = Yard(new Vector3(5, 0, 0));
            // 11 m from the board, past the 10 m link range.
            Place(Chest, new Vector3(3, 0, 11));
            Open(board, new Vector3(3, 0, 2));
            Click("Seed Chest");
            Assert.Contains("Build a Seed Chest within 10 m of this Pot Board.", Shown);
            var chest = Place(Chest, new Vector3(3, 0, 9)).GetComponent<BotanySeedChest>();
            // Two seeds in the chest give the take something to fail on.
            Assert.True(chest.Storage.AddItem(ObjectDB.instance.GetItemPrefab(Stone), 2));
            var stone = ObjectDB.instance.GetItemPrefab("Stone");
            while (Bag.HaveEmptySlot()) Assert.True(Bag.AddItem(stone, stone.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize));
            // With every bag slot filled by full Stone stacks, the refresh and right-click that
            // follow must fail and leave both seeds in the chest.
            FrameLoop.Run(0.7f);
            Cells[0].OnPointerClick(Pointer(PointerEventData.InputButton.Right));
            Assert.Contains("Seed transfer failed.", Shown);
            Assert.Equal(2, Count(chest.Storage, Stone));
            chest.GetComponentInChildren<Container>().SetInUse(true); // another player has it open
            FrameLoop.Run(0.7f);
            Assert.Contains("Currently read-only", Shown);
            // In the read-only view no cell has event triggers, so nothing can be moved.
            Assert.Empty(Cells.SelectMany(cell => cell.triggers));
        }
    }
}
