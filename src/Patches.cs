/*
 * Two Harmony postfixes on Valheim classes. The first lets a seed's recipe pass a failed discovery
 * check when the player already knows the crop that `BotanyPotsPlugin` maps that seed to. The
 * second adds a localized use line, with the current crop if there is one, to the hover text of
 * any container that sits under a `BotanyPotProduction`.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace ValheimBotanyPots
{
    [HarmonyPatch]
    internal static class BotanySeedRecipeDiscoveryPatch
    {
        private static readonly FieldInfo KnownMaterialField = AccessTools.Field(typeof(Player), "m_knownMaterial");

        /// <summary>
        /// Picks the first `HaveRequirements` returning bool whose first two parameters are
        /// `Recipe` and bool and that has at least three parameters. If nothing matches,
        /// `FirstOrDefault` returns null.
        /// </summary>
        private static MethodBase TargetMethod()
        {
            return typeof(Player).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault((MethodInfo method) =>
                {
                    if (method.Name != "HaveRequirements" || method.ReturnType != typeof(bool))
                    {
                        return false;
                    }

                    var parameters = method.GetParameters();
                    return parameters.Length >= 3 &&
                        parameters[0].ParameterType == typeof(Recipe) &&
                        parameters[1].ParameterType == typeof(bool);
                });
        }

        /// <summary>
        /// Only ever turns a false result into true. `recipe` and `discover` bind by name to the
        /// target method's parameters.
        /// </summary>
        private static void Postfix(Player __instance, Recipe recipe, bool discover, ref bool __result)
        {
            // Skips calls that already passed or are not discovery checks.
            if (__result || !discover || __instance == null || recipe == null || recipe.m_item == null || recipe.m_item.gameObject == null)
            {
                return;
            }

            string cropPrefabName;
            if (!BotanyPotsPlugin.TryGetCropForSeed(recipe.m_item.gameObject.name, out cropPrefabName))
            {
                return;
            }

            if (ObjectDB.instance == null)
            {
                return;
            }

            var cropPrefab = ObjectDB.instance.GetItemPrefab(cropPrefabName);
            var cropItem = cropPrefab != null ? cropPrefab.GetComponent<ItemDrop>() : null;
            if (cropItem == null || cropItem.m_itemData == null || cropItem.m_itemData.m_shared == null)
            {
                return;
            }

            // If the field is missing or is not a `HashSet<string>`, the result stays unchanged.
            var knownMaterial = KnownMaterialField != null
                ? KnownMaterialField.GetValue(__instance) as HashSet<string>
                : null;
            // Matches the crop's shared `m_name`, not its prefab name.
            if (knownMaterial != null && knownMaterial.Contains(cropItem.m_itemData.m_shared.m_name))
            {
                __result = true;
            }
        }
    }

    [HarmonyPatch(typeof(Container), "GetHoverText")]
    internal static class BotanyPotHoverPatch
    {
        private static void Postfix(Container __instance, ref string __result)
        {
            var production = __instance.GetComponentInParent<BotanyPotProduction>();
            if (production == null)
            {
                return;
            }

            string crop = production.CurrentCrop;
            string useLine = BotanyLocalization.Text("pot_use");
            // If crop is "Carrot", this appends "\n" + useLine + " (Carrot)"; a null or empty crop
            // appends only the use line.
            __result += string.IsNullOrEmpty(crop) ? "\n" + useLine : "\n" + useLine + " (" + crop + ")";
        }
    }
}
