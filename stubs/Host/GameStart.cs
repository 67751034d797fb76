// Stand-in for the game's executable with BepInEx's preloader (not the real game): loads the plug-ins, starts the menu, then a world.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace BotanyPotsHost
{
    public sealed class GameStart
    {
        public static readonly string[] PluginFiles = { "Jotunn.dll", "BotanyPots.dll" };
        public readonly string Root;

        public GameStart(string root)
        {
            Root = Path.GetFullPath(root);
        }

        public Player Player => Player.m_localPlayer;

        // BepInEx: paths under the run's folder, the plug-in files in one folder, then the chainloader.
        public void LoadPlugins(params Type[] extraPlugins)
        {
            Paths.SetRoot(Path.Combine(Root, "BepInEx"));
            foreach (string file in PluginFiles)
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(Paths.PluginPath, file), true);
            Chainloader.Start(extraPlugins);
            FrameLoop.Step(0.02f);
        }

        // The main menu scene: the game's ObjectDB wakes with the vanilla content.
        public void StartMenu()
        {
            new GameObject("_MenuObjectDB").AddComponent<ObjectDB>();
            FrameLoop.Step(0.02f);
        }

        // The world scene: the menu's ObjectDB goes, the network, prefabs, item database, GUI and a local player come up;
        // the item database wakes last, so the world's registration sees the player.
        public void EnterWorld()
        {
            if (ObjectDB.instance) UnityEngine.Object.DestroyImmediate(ObjectDB.instance.gameObject);
            new GameObject("_NetworkManager").AddComponent<ZNet>();
            new GameObject("_ZNetScene").AddComponent<ZNetScene>();
            var objectDB = new GameObject("_ObjectDB");
            objectDB.SetActive(false);
            objectDB.AddComponent<ObjectDB>();
            var gui = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
            ((RectTransform)gui.transform).sizeDelta = new Vector2(1920, 1080);
            var inventory = new GameObject("Inventory_screen", typeof(RectTransform));
            inventory.transform.SetParent(gui.transform, false);
            inventory.AddComponent<InventoryGui>();
            new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
            new GameObject("Player").AddComponent<Player>().SetLocalPlayer();
            objectDB.SetActive(true);
            FrameLoop.Step(0.02f);
        }

        public void Run(float seconds) => FrameLoop.Run(seconds);

        // Loads the plug-ins, the menu and a world: the whole start as the player sees it.
        public static GameStart Launch(string root, params Type[] extraPlugins)
        {
            var game = new GameStart(root);
            game.LoadPlugins(extraPlugins);
            game.StartMenu();
            game.EnterWorld();
            return game;
        }
    }
}
