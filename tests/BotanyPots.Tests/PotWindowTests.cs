/*
 * Drives the pot window through the same entry points a player uses: Interact on the placed pot,
 * pointer events on BotanySeedUiSlot components, and button clicks on cells of the inventory grid.
 * It then checks the pot's stored seeds, the bag's counts and the ZDO values. Each test places one
 * pot, fills the bag with Give and opens the window with Use before it looks up Slots or Cell,
 * because those searches run over InventoryGui's current children. FrameLoop steps between actions
 * give the game's update loop a frame to react to the simulated input.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using ValheimBotanyPots;
using Xunit;

namespace BotanyPots.Tests
{
    // Job 7: the pot window, used as a player does: Interact, pointer events on the seed panel, clicks in the inventory grid.
    public sealed class PotWindowTests : GameTest
    {
        const string Wood = "botany_seed_Wood", Stone = "botany_seed_Stone";

        /// <summary>
        /// Launches the game only on the first call, so a test may place a pot before doing
        /// anything else; the pot always goes at (2, 0, 0), and the prefab's BotanyPrivatePot is
        /// returned.
        /// </summary>
        BotanyPrivatePot PlacePot(string prefab = "botany_ultra_pot_v1")
        {
            if (Game == null) Launch();
            return Place(prefab, new Vector3(2f, 0f, 0f)).GetComponent<BotanyPrivatePot>();
        }

        /// <summary>
        /// Interact both opens and closes the window, so calling this twice toggles it; the 0.02 s
        /// step gives the game one frame to apply the change before the caller asserts.
        /// </summary>
        void Use(BotanyPrivatePot pot)
        {
            Assert.True(Player.Interact(pot.gameObject, false, false));
            FrameLoop.Step(0.02f);
        }

        Inventory Bag => Player.GetInventory();
        void Give(string prefab, int amount) => Assert.True(Bag.AddItem(ObjectDB.instance.GetItemPrefab(prefab), amount));
        /// <summary>
        /// Sums m_stack over every stack whose drop prefab matches, so a seed split across cells is
        /// counted in full: stacks of 2 and 1 give 3.
        /// </summary>
        int Count(string prefab) => Bag.GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);
        static ZDO Zdo(BotanyPrivatePot pot) => pot.GetComponent<ZNetView>().GetZDO();
        /// <summary>
        /// Looked up again on each access, so it is empty whenever the window is closed, and its
        /// indexes follow the slots' order in the hierarchy.
        /// </summary>
        static BotanySeedUiSlot[] Slots => InventoryGui.instance.GetComponentsInChildren<BotanySeedUiSlot>();
        /// <summary>
        /// Single throws unless exactly one button has that name, so a missing or duplicated cell
        /// fails the test right at the lookup.
        /// </summary>
        static Button Cell(string name) => InventoryGui.instance.GetComponentsInChildren<Button>().Single(b => b.name == name);
        static PointerEventData Pointer(PointerEventData.InputButton button, GameObject over = null) =>
            new PointerEventData(EventSystem.current) { button = button, pointerCurrentRaycast = new RaycastResult { gameObject = over } };
        static readonly PointerEventData Left = Pointer(PointerEventData.InputButton.Left);

        static void Click(Button button) => button.OnPointerClick(Left);

        /// <summary>
        /// LeftControl is held only around the one action, so a later plain click is not read as a
        /// ctrl-click.
        /// </summary>
        static void CtrlClick(System.Action click)
        {
            Input.SetKey(KeyCode.LeftControl, true);
            click();
            Input.SetKey(KeyCode.LeftControl, false);
        }

        // A click on the player grid's cell holding this seed.
        void ClickInGrid(string prefab)
        {
            var item = Bag.GetAllItems().First(i => i.m_dropPrefab.name == prefab);
            // The player grid is a private field read by reflection; its cell buttons are named
            // after grid positions, so an item at gridPos (3, 1) is clicked through "Element (3,
            // 1)".
            var grid = (InventoryGrid)AccessTools.Field(typeof(InventoryGui), "m_playerGrid").GetValue(InventoryGui.instance);
            Click(grid.GetComponentsInChildren<Button>().Single(b => b.name == $"Element ({item.m_gridPos.x}, {item.m_gridPos.y})"));
        }

        // Picks the seed up in the grid and releases it over the slot: the mouse as Input has it, the pointer events as the slot gets them.
        void DropOnSlot(string prefab, int slot)
        {
            ClickInGrid(prefab);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so the mean of
            // corners 0 and 2 is the slot's centre.
            var corners = new Vector3[4];
            ((RectTransform)Slots[slot].transform).GetWorldCorners(corners);
            Input.mousePosition = (corners[0] + corners[2]) / 2f;
            Input.SetMouseButton(0, true);
            // A frame passes between press and release, so the slot sees the mouse button held
            // through Input before it is let go.
            Slots[slot].OnPointerDown(Left);
            FrameLoop.Step(0.02f);
            Input.SetMouseButton(0, false);
            Slots[slot].OnPointerUp(Left);
            FrameLoop.Step(0.02f);
        }

        [Fact]
        public void Window_opens_plants_by_ctrl_click_takes_back_and_closes()
        {
            var pot = PlacePot();
            Assert.Equal("Ultra Pot\n[<color=yellow><b>E</b></color>] Open planting slots", pot.GetHoverText());
            Give(Wood, 3);
            var crafting = (RectTransform)AccessTools.Field(typeof(InventoryGui), "m_crafting").GetValue(InventoryGui.instance);
            // The cursor starts locked and hidden, as in play, so the test can check that opening
            // the window frees it and closing locks it again.
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
            Use(pot);
            Assert.True(InventoryGui.IsVisible());
            Assert.False(crafting.gameObject.activeSelf);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Assert.Contains(InventoryGui.instance.GetComponentsInChildren<TMPro.TMP_Text>(), t => t.text == "ULTRA POT");
            var rows = Slots.Select(s => ((RectTransform)s.transform).anchoredPosition.y).ToArray();
            // Groups the slots by y position in first-seen order: five slots laid out as two, then
            // one, then two.
            Assert.Equal(new[] { 2, 1, 2 }, rows.GroupBy(y => y).Select(g => g.Count()).ToArray());

            // A ctrl-press on an empty slot plants one seed from the bag: Wood goes from 3 to 2
            // and the slot's icon turns on.
            CtrlClick(() => Slots[1].OnPointerDown(Left));
            Assert.Equal(Wood, pot.ReadSeed(1));
            Assert.Equal(2, Count(Wood));
            Assert.True(Slots[1].Icon.enabled);
            // A right press on the planted slot takes the seed back, emptying the slot and
            // bringing Wood back to 3.
            Slots[1].OnPointerDown(Pointer(PointerEventData.InputButton.Right));
            Assert.Equal("", pot.ReadSeed(1));
            Assert.Equal(3, Count(Wood));

            Use(pot);
            Assert.False(InventoryGui.IsVisible());
            Assert.True(crafting.gameObject.activeSelf);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            // Reopened so the window can be closed with Escape instead; afterwards no slots remain
            // and no error was logged.
            Use(pot);
            Input.SetKey(KeyCode.Escape, true);
            FrameLoop.Step(0.02f);
            Input.SetKey(KeyCode.Escape, false);
            FrameLoop.Step(0.02f);
            Assert.False(InventoryGui.IsVisible());
            Assert.Empty(Slots);
            Assert.Empty(Errors);
            // Puts back the cursor state this test changed.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        [Fact]
        public void Same_seed_replants_for_free_and_another_returns_the_old_one_at_the_pot_when_full()
        {
            var pot = PlacePot();
            Give(Wood, 3);
            Give(Stone, 1);
            Use(pot);
            // A ctrl-click on the Stone cell in the grid sends that seed to the pot, where it
            // lands in slot 0.
            CtrlClick(() => ClickInGrid(Stone));
            Assert.Equal(Stone, pot.ReadSeed(0));
            DropOnSlot(Wood, 1);
            Assert.Equal(Wood, pot.ReadSeed(1));
            Assert.Null(AccessTools.Field(typeof(InventoryGui), "m_dragItem").GetValue(InventoryGui.instance));
            // Dropping Wood on a slot that already holds Wood costs nothing: Wood stays at 2.
            DropOnSlot(Wood, 1);
            Assert.Equal(2, Count(Wood));

            // Fills the bag with Stone, so when Wood replaces Stone in slot 0 the Stone seed finds
            // no room and is dropped as a single ItemDrop one unit above the pot, while Wood falls
            // from 2 to 1.
            Give("Stone", 31 * 50);
            DropOnSlot(Wood, 0);
            Assert.Equal(Wood, pot.ReadSeed(0));
            Assert.Equal(1, Count(Wood));
            FrameLoop.Step(0.02f);
            var dropped = Object.FindObjectsOfType<ItemDrop>().Single(d => d.name == Stone + "(Clone)");
            Assert.Equal(1, dropped.m_itemData.m_stack);
            Assert.True(Vector3.Distance(pot.transform.position + Vector3.up, dropped.transform.position) < 0.01f);
        }

        [Fact]
        public void Dragging_a_planted_slot_onto_another_swaps_both_seeds_and_restarts_their_timers()
        {
            var pot = PlacePot();
            Give(Wood, 1);
            Give(Stone, 1);
            Use(pot);
            // Plants the bag's two seeds, leaving Wood in slot 0 and Stone in slot 3 as the swap's
            // asserts show, then lets 3 s pass so both timers have run.
            CtrlClick(() => Slots[0].OnPointerDown(Left));
            CtrlClick(() => Slots[3].OnPointerDown(Left));
            FrameLoop.Run(3f);
            // Unity's order on release: up on the pressed slot, drop on the slot below, end drag on the pressed slot.
            BotanySeedUiSlot from = Slots[0], to = Slots[3];
            // The release event carries what a real drag release has: the target's icon under the
            // pointer and the dragging flag.
            var release = Pointer(PointerEventData.InputButton.Left, to.Icon.gameObject);
            release.dragging = true;
            from.OnPointerDown(Left);
            from.OnBeginDrag(Left);
            from.OnDrag(release);
            from.OnPointerUp(release);
            to.OnDrop(release);
            from.OnEndDrag(release);
            Assert.Equal(Stone, pot.ReadSeed(0));
            Assert.Equal(Wood, pot.ReadSeed(3));
            // Both lastTicks keys must equal the current network time, so the swap restarted
            // growth; neither seed went back to the bag.
            long now = ZNet.instance.GetTime().Ticks;
            Assert.Equal(now, Zdo(pot).GetLong("botany.lastTicks"));
            Assert.Equal(now, Zdo(pot).GetLong("botany.lastTicks.v4.3"));
            Assert.Equal(0, Count(Wood) + Count(Stone));
        }

        [Fact]
        public void A_click_on_a_planted_slot_leaves_no_drag_for_the_next_inventory_drop()
        {
            var pot = PlacePot();
            Give(Wood, 1);
            Give(Stone, 1);
            Use(pot);
            CtrlClick(() => ClickInGrid(Stone));
            // A press and release with no drag on planted slot 0; the later drop from the grid
            // must plant Wood in slot 2 and leave Stone in slot 0.
            Slots[0].OnPointerDown(Left);
            Slots[0].OnPointerUp(Left);
            DropOnSlot(Wood, 2);
            Assert.Equal(Stone, pot.ReadSeed(0));
            Assert.Equal(Wood, pot.ReadSeed(2));
        }

        [Fact]
        public void Recovery_returns_old_seeds_that_fit_and_keeps_the_rest()
        {
            // A storage pot whose ZDO already holds seeds under the v4.3 and v4.7 keys; with the
            // bag filled by Stone, Recover returns the Wood seed and clears its key, while Stone
            // stays in its key and the button stays shown.
            var pot = PlacePot("botany_pot_storage_v1");
            Zdo(pot).Set("botany.seed.v4.3", Wood);
            Zdo(pot).Set("botany.seed.v4.7", Stone);
            Give("Stone", 31 * 50);
            Use(pot);
            var recover = Cell("RecoverOldSeeds");
            Assert.Contains(recover.GetComponentsInChildren<TMPro.TMP_Text>(), t => t.text == "Recover old seeds");
            Click(recover);
            Assert.Equal(1, Count(Wood));
            Assert.Equal("", Zdo(pot).GetString("botany.seed.v4.3"));
            Assert.Equal(Stone, Zdo(pot).GetString("botany.seed.v4.7"));
            Assert.True(recover.gameObject.activeSelf);
        }

        [Fact]
        public void Hand_harvest_takes_a_crop_until_the_inventory_is_full()
        {
            var pot = PlacePot();
            Zdo(pot).Set("botany.privateOutputMigrated.v1", true);
            // Writes a stored harvest of 2 Resin and 80 Wood, with the migrated flag set.
            Zdo(pot).Set("botany.privateOutput.v1", "v1;Resin:2;Wood:80");
            Give("Stone", 31 * 50);
            Use(pot);
            var wood = Cell("PrivateHarvest_Wood");
            Assert.Contains(wood.GetComponentsInChildren<TMPro.TMP_Text>(), t => t.text == "80");
            // With the bag full of Stone, only 50 of the 80 Wood fit; 30 stay and Resin keeps its
            // 2.
            Click(wood);
            Assert.Equal(50, Bag.CountItems("$item_wood"));
            Assert.Equal(new[] { 2, 30 }, pot.ReadHarvest().Select(p => p.Value).ToArray());
            // After a frame the cells are looked up again; further clicks on Wood and Resin change
            // nothing while the bag has no room, and the Wood cell now shows 30.
            FrameLoop.Step(0.2f);
            Click(Cell("PrivateHarvest_Wood"));
            Click(Cell("PrivateHarvest_Resin"));
            Assert.Equal(new[] { 2, 30 }, pot.ReadHarvest().Select(p => p.Value).ToArray());
            Assert.Contains(Cell("PrivateHarvest_Wood").GetComponentsInChildren<TMPro.TMP_Text>(), t => t.text == "30");
            Assert.Empty(Errors);
        }
    }
}
