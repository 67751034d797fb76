/*
 * Harmony prefixes that make Botany-managed inventories read-only unless
 * BotanyPotProduction.MayWriteOutput allows writing. AddItem and MoveItemToThis are refused unless
 * an Inventory.Load or Container.Load frame is on the stack. Capacity queries report no room, and
 * MoveAll is skipped. StackAll is skipped for every managed inventory, with no MayWriteOutput
 * exception. When a prefix returns false the original is skipped, and any __result it set becomes
 * the return value.
 */
using System.Reflection;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace ValheimBotanyPots
{
    // Any inventory instance owned by Botany Pots is a read/display model. Player,
    // chest and crafting transactions disguised as Inventory.AddItem/MoveItemToThis
    // are refused before performing a mutation. Native Load remains allowed so the
    // audit inventory can be initialized without persistence.
    [HarmonyPatch]
    internal static class BotanyOutputWriteGuard
    {
        /// <summary>
        /// Every declared overload of either name is patched.
        /// </summary>
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(Inventory)))
            {
                if (m.Name == "AddItem" || m.Name == "MoveItemToThis")
                {
                    yield return m;
                }
            }
        }

        static bool Prefix(Inventory __instance)
        {
            // Permitted writes and unmanaged inventories go straight to the original method.
            if (BotanyPotProduction.MayWriteOutput(__instance) || !BotanyPotProduction.ManagedOutputInventories.Contains(__instance))
            {
                return true;
            }

            // Walks the whole stack. Any Load frame on Inventory or Container counts as native
            // initialization and is allowed.
            var frames = new StackTrace(false).GetFrames();
            if (frames != null)
            {
                foreach (var frame in frames)
                {
                    var method = frame.GetMethod();
                    if (method != null && method.Name == "Load" &&
                        (method.DeclaringType == typeof(Inventory) || method.DeclaringType == typeof(Container)))
                    {
                        return true;
                    }
                }
            }
            // The original method is skipped and __result is never set, so the call returns its
            // default value.
            return false;
        }
    }

    [HarmonyPatch]
    internal static class BotanyOutputCapacityGuard
    {
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(Inventory)))
            {
                if (m.Name == "CanAddItem" && m.ReturnType == typeof(bool))
                {
                    yield return m;
                }
            }
        }

        static bool Prefix(Inventory __instance, ref bool __result)
        {
            if (BotanyPotProduction.MayWriteOutput(__instance) || !BotanyPotProduction.ManagedOutputInventories.Contains(__instance))
            {
                return true;
            }
            // Says the item cannot be added, so callers stop before trying a write.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch]
    internal static class BotanyOutputCapacityHintsGuard
    {
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(Inventory)))
            {
                if (m.Name == "HaveEmptySlot" && m.ReturnType == typeof(bool))
                {
                    yield return m;
                }
            }
        }

        static bool Prefix(Inventory __instance, ref bool __result)
        {
            if (BotanyPotProduction.MayWriteOutput(__instance) || !BotanyPotProduction.ManagedOutputInventories.Contains(__instance))
            {
                return true;
            }
            // Reports no empty slot, which matches the refused writes.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch]
    internal static class BotanyOutputFreeSpaceGuard
    {
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(Inventory)))
            {
                if ((m.Name == "FindFreeStackSpace" || m.Name == "GetEmptySlots") && m.ReturnType == typeof(int))
                {
                    yield return m;
                }
            }
        }

        static bool Prefix(Inventory __instance, ref int __result)
        {
            if (BotanyPotProduction.MayWriteOutput(__instance) || !BotanyPotProduction.ManagedOutputInventories.Contains(__instance))
            {
                return true;
            }
            // Both free-stack-space and empty-slot counts are reported as zero.
            __result = 0;
            return false;
        }
    }

    [HarmonyPatch]
    internal static class BotanyOutputMoveAllGuard
    {
        static System.Collections.Generic.IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var m in AccessTools.GetDeclaredMethods(typeof(Inventory)))
            {
                if (m.Name == "MoveAll")
                {
                    yield return m;
                }
            }
        }

        static bool Prefix(Inventory __instance)
        {
            // Returning false skips MoveAll entirely for a managed inventory that is not open for
            // writing.
            return BotanyPotProduction.MayWriteOutput(__instance) || !BotanyPotProduction.ManagedOutputInventories.Contains(__instance);
        }
    }

    [HarmonyPatch(typeof(Inventory), "StackAll")]
    internal static class BotanyOutputStackAllGuard
    {
        static bool Prefix(Inventory __instance)
        {
            // Unlike the other guards, this has no MayWriteOutput exception.
            return !BotanyPotProduction.ManagedOutputInventories.Contains(__instance);
        }
    }
}
