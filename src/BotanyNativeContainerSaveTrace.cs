/*
 * Hooks the game's container save and inventory window through Harmony. Before a container
 * belonging to a botany pot saves, the pot audits itself. With deep tracing on, the prefix
 * captures a storage state string and hands it to the postfix, which logs it beside the post-save
 * state. Updating the inventory window refreshes the seed panels, and hiding it closes every seed
 * and pot panel.
 */
using HarmonyLib;
using UnityEngine;

namespace ValheimBotanyPots
{
    [HarmonyPatch(typeof(Container), "Save")]
    internal static class BotanyNativeContainerSaveTrace
    {
        private static void Prefix(Container __instance, out string __state)
        {
            // Null tells the postfix to skip tracing whenever the prefix returns early, such as
            // for a container outside any pot or with tracing off.
            __state = null;
            if (__instance == null)
                return;
            var pot = __instance.GetComponentInParent<BotanyPotProduction>();
            if (pot == null)
                return;
            // The audit runs before the tracing check, so it happens on every pot container save.
            pot.AuditAtSaveBoundary();
            if (!BotanyDeepTrace.Enabled)
                return;
            BotanyZdoStorageTrace.DescribeReflectionOnce();
            __state = BotanyZdoStorageTrace.State(__instance);
            BotanyDeepTrace.Log("ZDO_SAVE_BEGIN", __state);
        }

        private static void Postfix(Container __instance, string __state)
        {
            if (__state == null || __instance == null || !BotanyDeepTrace.Enabled)
                return;
            var after = BotanyZdoStorageTrace.State(__instance);
            BotanyDeepTrace.Log("ZDO_SAVE_END", "before=" + __state + " after=" + after);
            // Payload details and the roundtrip probe are logged only for an inventory holding at
            // least one item; an empty or missing inventory gets just the before/after line.
            if (__instance.GetInventory() != null && __instance.GetInventory().GetAllItems().Count > 0)
            {
                BotanyDeepTrace.Log("SAVE_RECON_PAYLOAD",
                    BotanyZdoStorageTrace.PayloadDetail(__instance) + " " + BotanyZdoStorageTrace.PrefabDetail(__instance));
                BotanyInventoryRoundtripTrace.Probe(__instance, "AFTER_NATIVE_SAVE");
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateContainer")]
    internal static class BotanySeedUiUpdatePatch
    {
        private static void Postfix(InventoryGui __instance)
        {
            BotanySeedChestScroll.Sync(__instance);
            BotanySeedInventoryUi.Tick(__instance);
            BotanySeedCatalog.Sync(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    internal static class BotanySeedUiHidePatch
    {
        private static void Postfix()
        {
            BotanySeedCatalog.Close();
            BotanySeedChestScroll.Close();
            BotanySeedInventoryUi.Hide();
            BotanyPrivatePot.OnNativeInventoryHidden();
            BotanyPotBoard.CloseOpen();
        }
    }
}
