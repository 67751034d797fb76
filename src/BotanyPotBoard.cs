/*
 * A wall board that, when the local player uses it within range and with ward access, opens the
 * inventory with a pot management panel in place of the crafting panel. A single static openBoard
 * tracks the board whose panel is showing; Update and OnDisable close it once the inventory hides,
 * the player walks away or loses access. NearbyPots and RefreshSeedChest choose and cache the
 * nearest covering silo and linkable seed chest, and the permission checks verify again that the
 * open board and those cached objects are still the ones chosen.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimBotanyPots
{
    public sealed class BotanyPotBoard : MonoBehaviour, Hoverable, Interactable
    {
        private const float UseDistance = 4f;
        /// <summary>
        /// Harmony reflection handle for InventoryGui's private player grid; every use goes through
        /// ?. in case it was not found.
        /// </summary>
        private static readonly System.Reflection.FieldInfo PlayerGrid = AccessTools.Field(typeof(InventoryGui), "m_playerGrid");
        private static BotanyPotBoard openBoard;
        private BotanyPotBoardPanel panel;
        internal static bool IsOpen { get { return openBoard != null && openBoard.panel != null; } }
        private BotanySiloCollector silo;
        private BotanySeedChest seedChest;
        internal bool HasSilo { get { return silo != null; } }

        public string GetHoverName() { return BotanyLocalization.Text("remote_title"); }
        public float GetHoverOffset() { return 0f; }
        public string GetHoverText() { return GetHoverName() + BotanyLocalization.GameText("\n[<color=yellow><b>$KEY_Use</b></color>] ") + BotanyLocalization.Text("remote_open"); }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a plain press by the local player, within range and with access, opens the
            // board.
            if (hold || user == null || user != Player.m_localPlayer || !CanUseBoard()) return false;
            var gui = InventoryGui.instance;
            var root = gui != null ? gui.GetComponent<RectTransform>() : null;
            var grid = gui != null ? PlayerGrid?.GetValue(gui) as InventoryGrid : null;
            var playerRoot = grid != null ? grid.GetComponent<RectTransform>() : null;
            if (root == null || playerRoot == null) return false;
            // Any other open board is closed first, so at most one panel exists, and the crafting
            // station is cleared.
            CloseOpen();
            Player.m_localPlayer.SetCraftingStation(null);
            // If the inventory does not open, openBoard is never set and nothing needs undoing.
            if (!BotanyPrivatePot.OpenNativeInventory()) return false;
            openBoard = this;
            panel = BotanyPotBoardPanel.Open(this, root, playerRoot);
            BotanyPrivatePot.HideNativeCraftingPanel();
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        internal static bool TryHandleQuickPlant(InventoryGui gui, InventoryGrid grid, ItemDrop.ItemData item)
        {
            // Handles only items from the player's own grid while a board is open; an empty seed
            // id marks a non-seed, and false means the item was not taken.
            if (!IsOpen || !InventoryGui.IsVisible() || grid == null || item?.m_dropPrefab == null || PlayerGrid?.GetValue(gui) != grid) return false;
            if (BotanySeedChest.SeedId(item).Length == 0) return false;
            openBoard.panel.QuickPlant(Player.m_localPlayer.GetInventory(), item);
            return true;
        }

        private bool CanUseBoard()
        {
            var player = Player.m_localPlayer;
            // Compares squared distances, so UseDistance 4 means a limit of 16.
            return isActiveAndEnabled && player != null &&
                   (player.transform.position - transform.position).sqrMagnitude <= UseDistance * UseDistance &&
                   PrivateArea.CheckAccess(transform.position);
        }

        internal IEnumerable<BotanyPrivatePot> NearbyPots()
        {
            // Besides returning pots, this caches silo for the permission checks; the silo must
            // cover the board and pass ward access, with the nearest winning and instance ID
            // breaking ties.
            silo = UnityEngine.Object.FindObjectsByType<BotanySiloCollector>(FindObjectsSortMode.None)
                .Where(candidate => candidate.Covers(transform.position)
                                    && PrivateArea.CheckAccess(candidate.transform.position))
                .OrderBy(candidate => (candidate.transform.position - transform.position).sqrMagnitude)
                .ThenBy(candidate => candidate.GetInstanceID())
                .FirstOrDefault();
            if (silo == null) return Enumerable.Empty<BotanyPrivatePot>();
            // The pot query is deferred and its filter reads the silo field when enumerated, not
            // when this method returned.
            return UnityEngine.Object.FindObjectsByType<BotanyPrivatePot>(FindObjectsSortMode.None)
                .Where(pot => silo.Covers(pot.transform.position) && pot.HasRemoteAccess)
                .OrderBy(pot => (pot.transform.position - transform.position).sqrMagnitude)
                .ThenBy(pot => pot.GetInstanceID());
        }

        internal BotanySeedChest RefreshSeedChest()
        {
            return seedChest = UnityEngine.Object.FindObjectsByType<BotanySeedChest>(FindObjectsSortMode.None)
                .Where(chest => chest.CanLink(transform.position))
                .OrderBy(chest => (chest.transform.position - transform.position).sqrMagnitude)
                .ThenBy(chest => chest.GetInstanceID())
                .FirstOrDefault();
        }
        internal bool HasSeedChest { get { return seedChest != null; } }
        /// <summary>
        /// A linked chest supplies seeds only while CanUseSeedChest passes, otherwise null; with no
        /// chest, the player's own inventory is used. Relies on RefreshSeedChest having run.
        /// </summary>
        internal Inventory SeedInventory { get { return seedChest != null ? (CanUseSeedChest(seedChest) ? seedChest.Storage : null) : Player.m_localPlayer?.GetInventory(); } }

        internal bool CanUseSeedChest(BotanySeedChest chest)
        {
            // chest == seedChest limits transfers to the chest cached by the last refresh.
            return openBoard == this && InventoryGui.IsVisible() && CanUseBoard() && chest != null && chest == seedChest && chest.CanLink(transform.position) && chest.CanTransfer;
        }

        internal bool CanManagePot(BotanyPrivatePot pot)
        {
            // Both the board and the pot must still lie inside the cached silo's coverage.
            return openBoard == this && InventoryGui.IsVisible() && CanUseBoard() && silo != null && silo.Covers(transform.position)
                && PrivateArea.CheckAccess(silo.transform.position) && pot != null && silo.Covers(pot.transform.position) && pot.CanEditRemotely;
        }

        private void Update()
        {
            if (openBoard != this) return;
            if (!InventoryGui.IsVisible() || !CanUseBoard()) CloseOpen();
        }

        private void OnDisable()
        {
            if (openBoard == this) CloseOpen();
        }

        /// <summary>
        /// Does nothing when no board is open; the panel is cleared before openBoard so IsOpen
        /// turns false, and the crafting panel is then restored.
        /// </summary>
        internal static void CloseOpen()
        {
            if (openBoard == null) return;
            if (openBoard.panel != null) openBoard.panel.Close();
            openBoard.panel = null;
            openBoard = null;
            BotanyPrivatePot.RestoreNativeCraftingPanel();
        }
    }
}
