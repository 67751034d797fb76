/*
 * A prefix on InventoryGui.OnSelectedItem that sends item clicks to pot actions. A Ctrl-click
 * first tries quick planting, which requires no dragged item, and then quick seeding. While a seed
 * pot window is open, clicks on the pot's grid go to native handling only when nothing is being
 * dragged. A Ctrl-click or a move/transfer call on the player's grid moves the item into the pot.
 * Every other case falls through to Valheim's own handler.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimBotanyPots
{
    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    internal static class BotanyInventoryQuickTransfer
    {
        static bool Prefix(InventoryGui __instance, object[] __args)
        {
            // Arguments are read by position from __args, so parameter names do not matter.
            if (__args != null && __args.Length >= 2 && IsCtrlPressed())
            {
                var clickedGrid = __args[0] as InventoryGrid;
                var clickedItem = __args[1] as ItemDrop.ItemData;
                // If either handler returns true, the click is consumed and the native method is
                // skipped.
                if ((!HasDraggedItem(__instance) && BotanyPotBoard.TryHandleQuickPlant(__instance, clickedGrid, clickedItem))
                    || BotanyPrivatePot.TryQuickSeedFromPlayer(clickedGrid, clickedItem))
                {
                    return false;
                }
            }

            if (BotanySeedInventoryUi.CurrentPot == null || __args == null || __args.Length < 2)
            {
                return true;
            }

            var grid = __args[0] as InventoryGrid;
            var item = __args[1] as ItemDrop.ItemData;
            if (grid == null)
            {
                return true;
            }

            if (BotanySeedInventoryUi.IsContainerGrid(grid))
            {
                // Plain selection in the pot grid runs natively, but a click while an item is
                // being dragged is swallowed.
                return !HasDraggedItem(__instance);
            }

            // Never intercept arbitrary native containers. Botany Pots' Ctrl/transfer
            // shortcut is player-inventory to Pot; any other source deliberately uses
            // Valheim's original behavior.
            if (!BotanySeedInventoryUi.IsPlayerGrid(__instance, grid))
            {
                return true;
            }

            bool ctrl = IsCtrlPressed();
            bool fixedTransferCall = false;
            // The fourth argument's text is searched case-insensitively for "Move" or "Transfer",
            // which counts as a transfer even without Ctrl.
            if (__args.Length >= 4 && __args[3] != null)
            {
                string callMode = __args[3].ToString();
                fixedTransferCall = callMode.IndexOf("Move", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || callMode.IndexOf("Transfer", System.StringComparison.OrdinalIgnoreCase) >= 0;
            }
            if (!ctrl && !fixedTransferCall)
            {
                return true;
            }

            if (item != null)
            {
                BotanySeedInventoryUi.TryQuickMove(item);
            }
            // The native handler is skipped even when item is null.
            return false;
        }

        /// <summary>
        /// UnityEngine.Input.GetKey is looked up by reflection on every call. Any failure returns
        /// false, which disables the Ctrl shortcuts.
        /// </summary>
        static bool IsCtrlPressed()
        {
            try
            {
                var inputType = AccessTools.TypeByName("UnityEngine.Input");
                if (inputType == null) return false;
                var getKeyMethod = AccessTools.Method(inputType, "GetKey", new System.Type[] { typeof(KeyCode) });
                if (getKeyMethod == null) return false;
                return (bool)getKeyMethod.Invoke(null, new object[] { KeyCode.LeftControl })
                    || (bool)getKeyMethod.Invoke(null, new object[] { KeyCode.RightControl });
            }
            catch
            {
                return false;
            }
        }

        static bool HasDraggedItem(InventoryGui gui)
        {
            // Reads the private m_dragItem field. If the field is missing, no item counts as
            // dragged.
            var dragField = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
            return dragField != null && dragField.GetValue(gui) != null;
        }

    }
}
