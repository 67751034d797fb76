/*
 * Limits crafting at the seed table and while a pot window is open. IsSeedTable walks the
 * station's transform chain looking for the seed table name, and OwnRecipe accepts recipes whose
 * output maps to a crop. At the seed table, available recipes are filtered and foreign recipes
 * lose their station. DoCrafting is cancelled when CanCraft fails, and the craft button and
 * stack-all are blocked while pot UIs are open. Each crafting panel update hides the native panel
 * when needed and syncs the seed catalog.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimBotanyPots
{
    internal static class BotanySeedTableCrafting
    {
        internal static bool IsSeedTable(Player player)
        {
            var station = player != null ? player.GetCurrentCraftingStation() : null;
            if (station == null) return false;

            string stationName = BotanyPotsPlugin.SeedTablePrefabName;
            // Walks up through the parents, so a child of the table matches. The name test ignores
            // case and also accepts the "(Clone)" suffix Unity adds to instantiated objects.
            for (Transform transform = station.transform; transform != null; transform = transform.parent)
            {
                if (string.Equals(transform.name, stationName, System.StringComparison.OrdinalIgnoreCase)
                    || string.Equals(transform.name, stationName + "(Clone)", System.StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool OwnRecipe(Recipe recipe)
        {
            // The output prefab's name is looked up as a seed, so only recipes mapped to a crop
            // count as the table's own.
            return recipe != null && recipe.m_item != null
                && BotanyPotsPlugin.TryGetCropForSeed(recipe.m_item.gameObject.name, out _);
        }

        internal static bool CanCraft(Player player, Recipe recipe)
        {
            // Always false while the seed window or the pot board is open, whatever the station.
            return !BotanyPrivatePot.IsSeedWindowOpen
                && !BotanyPotBoard.IsOpen
                && (!IsSeedTable(player) || OwnRecipe(recipe));
        }
    }

    [HarmonyPatch]
    internal static class BotanySeedTableAvailableRecipes
    {
        static System.Reflection.MethodBase TargetMethod()
        {
            // Targets the overload that takes a ref List<Recipe>, which the postfix reads as __0.
            return AccessTools.Method(typeof(Player), "GetAvailableRecipes",
                new System.Type[] { typeof(List<Recipe>).MakeByRefType() });
        }

        /// <summary>
        /// Runs after other postfixes and replaces the caller's list reference with the filtered
        /// list.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(Player __instance, ref List<Recipe> __0)
        {
            if (__0 == null || !BotanySeedTableCrafting.IsSeedTable(__instance))
            {
                return;
            }
            __0 = BotanySeedCatalog.Filter(__0);
        }
    }

    [HarmonyPatch(typeof(Player), "RequiredCraftingStation",
        new System.Type[] { typeof(Recipe), typeof(int), typeof(bool) })]
    internal static class BotanySeedTableRequiredStation
    {
        static void Postfix(Player __instance, Recipe __0, ref bool __result)
        {
            // At the seed table only the pot seed recipes count as having their station.
            if (BotanySeedTableCrafting.IsSeedTable(__instance)
                && !BotanySeedTableCrafting.OwnRecipe(__0))
            {
                __result = false;
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting", new System.Type[] { typeof(Player) })]
    internal static class BotanyCraftCompletionGuard
    {
        static bool Prefix(Player __0, ref Recipe ___m_craftRecipe, ref float ___m_craftTimer)
        {
            if (BotanySeedTableCrafting.CanCraft(__0, ___m_craftRecipe))
            {
                return true;
            }
            // Clears the pending recipe and sets the timer to -1 before the native call is
            // skipped.
            ___m_craftRecipe = null;
            ___m_craftTimer = -1f;
            return false;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnCraftPressed")]
    internal static class BotanyPotCraftButtonGuard
    {
        static bool Prefix()
        {
            // The craft button does nothing while either pot window is open.
            return !BotanyPrivatePot.IsSeedWindowOpen && !BotanyPotBoard.IsOpen;
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "UpdateCraftingPanel", new System.Type[] { typeof(bool) })]
    internal static class BotanyPotCraftPanelGuard
    {
        static void Postfix(InventoryGui __instance)
        {
            if (BotanyPrivatePot.IsSeedWindowOpen || BotanyPotBoard.IsOpen)
            {
                BotanyPrivatePot.HideNativeCraftingPanel();
            }
            // Sync runs on every panel update, whether or not a pot window is open.
            BotanySeedCatalog.Sync(__instance);
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "OnStackAll")]
    internal static class BotanyBlockStackAll
    {
        static bool Prefix()
        {
            // Stack-all is skipped whenever a seed pot is the current UI target.
            return BotanySeedInventoryUi.CurrentPot == null;
        }
    }
}
