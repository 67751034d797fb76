// Stand-in for Jotunn's Jotunn.Main (not the real library): the Jotunn plug-in; its Harmony postfixes drive the managers.
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.21.1";

        public static Main Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; } = new ManualLogSource(ModName);

        private Harmony harmony;
        private bool vanillaPrefabsAvailable;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // A new Jotunn (a new game start in the same process) begins with empty managers.
            PrefabManager.ResetState();
            PieceManager.ResetState();
            ItemManager.ResetState();
            LocalizationManager.ResetState();
            RenderManager.ResetState();
            ModQuery.ResetState();
            harmony = new Harmony(ModGuid);
            harmony.UnpatchSelf();
            Postfix(typeof(ObjectDB), "Awake", nameof(ObjectDBAwakePostfix));
            Postfix(typeof(ZNetScene), "Awake", nameof(ZNetSceneAwakePostfix));
            Logger.LogInfo("Jotunn stand-in ready");
        }

        private void OnDestroy()
        {
            harmony?.UnpatchSelf();
            if (Instance == this) Instance = null;
        }

        private void Postfix(Type type, string method, string patch)
        {
            MethodInfo original = AccessTools.DeclaredMethod(type, method)
                ?? throw new MissingMethodException(type.Name, method);
            harmony.Patch(original, postfix: new HarmonyMethod(typeof(Main), patch));
        }

        private static void ObjectDBAwakePostfix(ObjectDB __instance)
        {
            if (Instance) Instance.OnObjectDBAwake(__instance);
        }

        private static void ZNetSceneAwakePostfix(ZNetScene __instance)
        {
            if (Instance) PrefabManager.Instance.RegisterInZNetScene(__instance);
        }

        // Menu and world: vanilla prefabs (once per Jotunn), pieces on their tables, custom items and
        // recipes into this ObjectDB, then the menu or world event.
        private void OnObjectDBAwake(ObjectDB db)
        {
            LocalizationManager.Instance.PushToGame();
            if (!vanillaPrefabsAvailable)
            {
                vanillaPrefabsAvailable = true;
                PrefabManager.InvokeOnVanillaPrefabsAvailable();
            }
            PieceManager.Instance.RegisterInPieceTables();
            ItemManager.Instance.RegisterAllInObjectDB(db);
            ItemManager.InvokeOnItemsRegistered(ZNet.instance == null);
        }
    }
}
