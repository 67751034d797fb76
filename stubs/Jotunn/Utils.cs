// Stand-in for Jotunn's Jotunn.Utils (not the real library): ModQuery (prefabs per source plug-in) and caller attribution.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace Jotunn.Utils
{
    public interface IModPrefab
    {
        GameObject Prefab { get; }
        BepInPlugin SourceMod { get; }
    }

    public static class ModQuery
    {
        private sealed class ModPrefab : IModPrefab
        {
            public GameObject Prefab { get; set; }
            public BepInPlugin SourceMod { get; set; }
        }

        private static readonly List<ModPrefab> Prefabs = new List<ModPrefab>();
        private static bool enabled;

        public static void Enable()
        {
            if (enabled) return;
            enabled = true;
            Main.Log.LogDebug("ModQuery enabled");
        }

        // A snapshot of every live prefab a plug-in added through Jotunn, with that plug-in's metadata.
        public static IEnumerable<IModPrefab> GetPrefabs() => Prefabs.Where(p => p.Prefab).Cast<IModPrefab>().ToList();

        internal static void Add(GameObject prefab, BepInPlugin sourceMod)
        {
            if (prefab && !Prefabs.Any(p => p.Prefab == prefab)) Prefabs.Add(new ModPrefab { Prefab = prefab, SourceMod = sourceMod });
        }

        internal static void ResetState() => Prefabs.Clear();
    }

    internal static class BepInExUtils
    {
        private static readonly Dictionary<Assembly, BepInPlugin> PluginOfAssembly = new Dictionary<Assembly, BepInPlugin>();

        // The plug-in that called into Jotunn: the first frame, outside Jotunn, of a [BepInPlugin] type (or a
        // type nested in one), else of an assembly holding one; Jotunn's own metadata when there is none.
        internal static BepInPlugin GetSourceModMetadata()
        {
            Assembly jotunn = typeof(Main).Assembly;
            foreach (StackFrame frame in new StackTrace(1, false).GetFrames())
            {
                Type type = frame.GetMethod()?.DeclaringType;
                Assembly assembly = type?.Assembly;
                if (assembly == null || assembly == jotunn || assembly.IsDynamic) continue;
                for (Type outer = type; outer != null; outer = outer.DeclaringType)
                    if (outer.GetCustomAttribute<BepInPlugin>() is BepInPlugin own) return own;
                BepInPlugin plugin = PluginOf(assembly);
                if (plugin != null) return plugin;
            }
            return typeof(Main).GetCustomAttribute<BepInPlugin>();
        }

        private static BepInPlugin PluginOf(Assembly assembly)
        {
            if (PluginOfAssembly.TryGetValue(assembly, out BepInPlugin plugin)) return plugin;
            if (assembly.GetReferencedAssemblies().Any(n => n.Name == typeof(BepInPlugin).Assembly.GetName().Name))
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                plugin = types.Select(t => t.GetCustomAttribute<BepInPlugin>()).FirstOrDefault(a => a != null);
            }
            return PluginOfAssembly[assembly] = plugin;
        }
    }
}
