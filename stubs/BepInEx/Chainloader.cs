// Stand-in for BepInEx's BepInEx.Bootstrap.Chainloader (not the real BepInEx): loads [BepInPlugin] types, dependencies first.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Stand-in only: extraPluginTypes are loaded as if their assemblies were in the plug-in folder.
        public static void Start(Type[] extraPluginTypes)
        {
            PluginInfos.Clear();
            var candidates = new Dictionary<string, Type>();
            var types = Directory.GetFiles(Paths.PluginPath, "*.dll").SelectMany(file => LoadAssembly(file).GetTypes()).Concat(extraPluginTypes);
            foreach (Type type in types)
                if (type.GetCustomAttribute<BepInPlugin>() is BepInPlugin metadata) candidates.TryAdd(metadata.GUID, type);

            var order = new List<string>();
            var visited = new HashSet<string>();
            foreach (string guid in candidates.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid, candidates, visited, order);

            foreach (string guid in order)
                PluginInfos[guid] = new PluginInfo { Instance = (BaseUnityPlugin)new UnityEngine.GameObject(guid).AddComponent(candidates[guid]) };
        }

        // Depth-first: a plug-in goes after every dependency it names.
        private static void Visit(string guid, Dictionary<string, Type> candidates, HashSet<string> visited, List<string> order)
        {
            if (!visited.Add(guid)) return;
            foreach (var dependency in candidates[guid].GetCustomAttributes<BepInDependency>()) Visit(dependency.DependencyGUID, candidates, visited, order);
            order.Add(guid);
        }

        // The assembly already loaded under that name, else the file.
        private static Assembly LoadAssembly(string file)
        {
            string name = AssemblyName.GetAssemblyName(file).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(file);
        }
    }
}
