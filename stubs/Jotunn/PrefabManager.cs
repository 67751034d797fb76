// Stand-in for Jotunn's Jotunn.Managers.PrefabManager (not the real library): custom prefabs, vanilla lookup, clones kept inactive.
using System;
using System.Collections.Generic;
using BepInEx;
using Jotunn.Extensions;
using Jotunn.Utils;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager instance;
        public static PrefabManager Instance => instance ??= new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        internal readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        private GameObject container;

        internal static void ResetState() => instance = null;
        internal static void InvokeOnVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable.SafeInvoke();

        public void AddPrefab(GameObject prefab) => Register(prefab, BepInExUtils.GetSourceModMetadata());

        internal bool Register(GameObject prefab, BepInPlugin sourceMod)
        {
            if (!prefab) { Main.Log.LogWarning("Cannot add a null prefab"); return false; }
            if (Prefabs.TryGetValue(prefab.name, out GameObject existing) && existing && existing != prefab)
            {
                Main.Log.LogWarning($"Prefab {prefab.name} already exists");
                return false;
            }
            Prefabs[prefab.name] = prefab;
            ModQuery.Add(prefab, sourceMod);
            if (ZNetScene.instance && !ZNetScene.instance.m_prefabs.Contains(prefab)) ZNetScene.instance.m_prefabs.Add(prefab);
            return true;
        }

        // Custom prefabs first, then the game's registries, then any live or inactive object of that name.
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (Prefabs.TryGetValue(name, out GameObject custom) && custom) return custom;
            GameObject found = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (!found && ObjectDB.instance) found = ObjectDB.instance.GetItemPrefab(name);
            if (found) return found;
            foreach (GameObject candidate in Resources.FindObjectsOfTypeAll<GameObject>())
                if (candidate.name == name) return candidate;
            return null;
        }

        // A deep copy of the base named exactly `name`, under an inactive holder so it never wakes.
        internal GameObject CreateClone(string name, GameObject basePrefab)
        {
            if (!container)
            {
                container = new GameObject("_JotunnPrefabContainer");
                container.SetActive(false);
            }
            GameObject clone = Object.Instantiate(basePrefab, container.transform);
            clone.name = name;
            return clone;
        }

        internal void RegisterInZNetScene(ZNetScene scene)
        {
            foreach (GameObject prefab in Prefabs.Values)
                if (prefab && !scene.m_prefabs.Contains(prefab))
                    scene.m_prefabs.Add(prefab);
        }
    }
}
