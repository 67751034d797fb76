// Stand-in for BepInEx's BepInEx.Bootstrap.Chainloader (not the real BepInEx): loads [BepInPlugin] types, dependencies first.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static void Start() => Start(Type.EmptyTypes);

        // Stand-in only: extraPluginTypes are loaded as if their assemblies were in the plug-in folder.
        public static void Start(params Type[] extraPluginTypes)
        {
            PluginInfos.Clear();
            var candidates = new Dictionary<string, (Type Type, BepInPlugin Metadata)>();
            var types = new List<Type>();
            if (Directory.Exists(Paths.PluginPath))
                foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    Assembly assembly = LoadAssembly(file);
                    if (assembly != null) types.AddRange(LoadableTypes(assembly));
                }
            if (extraPluginTypes != null) types.AddRange(extraPluginTypes.Where(t => t != null));
            foreach (Type type in types)
            {
                if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                var metadata = type.GetCustomAttribute<BepInPlugin>();
                if (metadata == null) continue;
                if (candidates.TryGetValue(metadata.GUID, out var other))
                {
                    if (other.Type != type) Log.LogWarning($"Skipping [{metadata.Name} {metadata.Version}]: GUID {metadata.GUID} is already taken by {other.Type.FullName}");
                    continue;
                }
                candidates[metadata.GUID] = (type, metadata);
            }

            var order = new List<string>();
            var state = new Dictionary<string, bool>(); // false: visiting, true: done
            foreach (string guid in candidates.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid, candidates, state, order);

            foreach (string guid in order)
            {
                var (type, metadata) = candidates[guid];
                var hard = type.GetCustomAttributes<BepInDependency>()
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0).Select(d => d.DependencyGUID).ToList();
                var missing = hard.Where(d => !PluginInfos.ContainsKey(d)).ToList();
                if (missing.Count > 0)
                {
                    Log.LogError($"Could not load [{metadata.Name} {metadata.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                Log.LogInfo($"Loading [{metadata.Name} {metadata.Version}]");
                var info = new PluginInfo { Metadata = metadata, Location = type.Assembly.Location };
                PluginInfos[guid] = info;
                try
                {
                    info.Instance = (BaseUnityPlugin)new UnityEngine.GameObject(metadata.Name).AddComponent(type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(guid);
                    Log.LogError($"Error loading [{metadata.Name} {metadata.Version}]: {(e is TargetInvocationException && e.InnerException != null ? e.InnerException : e)}");
                }
            }
            Log.LogInfo($"{PluginInfos.Count} plugin(s) loaded");
        }

        // Depth-first: a plug-in goes after every dependency it names (hard or soft) that is present; cycles are broken with an error.
        private static void Visit(string guid, Dictionary<string, (Type Type, BepInPlugin Metadata)> candidates, Dictionary<string, bool> state, List<string> order)
        {
            if (state.TryGetValue(guid, out bool done))
            {
                if (!done) Log.LogError($"Dependency cycle through {guid}");
                return;
            }
            state[guid] = false;
            foreach (var dependency in candidates[guid].Type.GetCustomAttributes<BepInDependency>())
                if (candidates.ContainsKey(dependency.DependencyGUID)) Visit(dependency.DependencyGUID, candidates, state, order);
            state[guid] = true;
            order.Add(guid);
        }

        private static Assembly LoadAssembly(string file)
        {
            try
            {
                AssemblyName name = AssemblyName.GetAssemblyName(file);
                return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name)
                    ?? Assembly.LoadFrom(file);
            }
            catch (BadImageFormatException) { return null; }
            catch (Exception e)
            {
                Log.LogWarning($"Could not load {file}: {e.Message}");
                return null;
            }
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }
    }
}
