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

        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        private GameObject container;

        internal static void ResetState() => instance = null;
        internal static void InvokeOnVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable.SafeInvoke();

        public void AddPrefab(GameObject prefab) => Register(prefab, BepInExUtils.GetSourceModMetadata());

        // Found by GetPrefab, listed by ModQuery, and in ZNetScene now or when it wakes.
        internal void Register(GameObject prefab, BepInPlugin sourceMod)
        {
            prefabs[prefab.name] = prefab;
            ModQuery.Add(prefab, sourceMod);
            if (ZNetScene.instance) ZNetScene.instance.m_prefabs.Add(prefab);
        }

        // Custom prefabs first, then the game's registries, then any live or inactive object of that name.
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (prefabs.TryGetValue(name, out GameObject custom)) return custom;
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
            foreach (GameObject prefab in prefabs.Values)
                if (!scene.m_prefabs.Contains(prefab)) scene.m_prefabs.Add(prefab);
        }
    }
}
