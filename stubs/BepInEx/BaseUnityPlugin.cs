// Stand-in for BepInEx's BepInEx namespace (not the real BepInEx): plug-in attributes, BaseUnityPlugin, PluginInfo and Paths.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }

        public BepInDependency(string DependencyGUID) => this.DependencyGUID = DependencyGUID;
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
    }

    // Config and Logger exist before Awake: AddComponent constructs the behaviour, then runs Awake.
    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
        }
    }

    public static class Paths
    {
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        // Stand-in only: the host puts BepInEx's folders under one root (config/ and plugins/).
        public static void SetRoot(string bepInExRoot)
        {
            ConfigPath = Directory.CreateDirectory(Path.Combine(bepInExRoot, "config")).FullName;
            PluginPath = Directory.CreateDirectory(Path.Combine(bepInExRoot, "plugins")).FullName;
        }
    }
}
