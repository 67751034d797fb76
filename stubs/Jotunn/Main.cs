// Stand-in for Jotunn's Jotunn.Main (not the real library): the Jotunn plug-in; its Harmony postfixes drive the managers.
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.21.1")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";

        private static bool vanillaPrefabsAvailable;
        private Harmony harmony;

        // A new Jotunn (a new game start in the same process) begins with empty managers.
        private void Awake()
        {
            vanillaPrefabsAvailable = false;
            PrefabManager.ResetState();
            PieceManager.ResetState();
            ItemManager.ResetState();
            LocalizationManager.ResetState();
            ModQuery.ResetState();
            harmony = new Harmony(ModGuid);
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ObjectDB), "Awake"), postfix: new HarmonyMethod(typeof(Main), nameof(ObjectDBAwakePostfix)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(ZNetScene), "Awake"), postfix: new HarmonyMethod(typeof(Main), nameof(ZNetSceneAwakePostfix)));
        }

        private void OnDestroy() => harmony.UnpatchSelf();

        // Menu and world: vanilla prefabs (once per Jotunn), pieces on their tables, custom items and
        // recipes into this ObjectDB, then the menu or world event.
        private static void ObjectDBAwakePostfix(ObjectDB __instance)
        {
            LocalizationManager.Instance.PushToGame();
            if (!vanillaPrefabsAvailable)
            {
                vanillaPrefabsAvailable = true;
                PrefabManager.InvokeOnVanillaPrefabsAvailable();
            }
            PieceManager.Instance.RegisterInPieceTables();
            ItemManager.Instance.RegisterAllInObjectDB(__instance);
            ItemManager.InvokeOnItemsRegistered(ZNet.instance == null);
        }

        private static void ZNetSceneAwakePostfix(ZNetScene __instance) => PrefabManager.Instance.RegisterInZNetScene(__instance);
    }
}
