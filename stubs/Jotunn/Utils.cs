// Stand-in for Jotunn's Jotunn.Utils (not the real library): ModQuery (prefabs per source plug-in) and caller attribution.
using System;
using System.Collections.Generic;
using System.Diagnostics;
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
        private sealed record ModPrefab(GameObject Prefab, BepInPlugin SourceMod) : IModPrefab;

        private static readonly List<ModPrefab> Prefabs = new List<ModPrefab>();

        // Always on here: every prefab a plug-in adds through Jotunn is kept with that plug-in's metadata.
        public static void Enable() { }

        public static IEnumerable<IModPrefab> GetPrefabs() => Prefabs;

        internal static void Add(GameObject prefab, BepInPlugin sourceMod) => Prefabs.Add(new ModPrefab(prefab, sourceMod));

        internal static void ResetState() => Prefabs.Clear();
    }

    internal static class BepInExUtils
    {
        // The plug-in that called into Jotunn: the first frame, outside Jotunn, in a [BepInPlugin] type or a type nested in one.
        internal static BepInPlugin GetSourceModMetadata()
        {
            foreach (StackFrame frame in new StackTrace(1, false).GetFrames())
                for (Type type = frame.GetMethod()?.DeclaringType; type != null && type.Assembly != typeof(Main).Assembly; type = type.DeclaringType)
                    if (type.GetCustomAttribute<BepInPlugin>() is BepInPlugin plugin) return plugin;
            return null;
        }
    }
}
