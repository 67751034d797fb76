// Stand-in for the game's ZNet, ZNetScene and ZNetView (not the real game): a local world clock, the prefab registry and locally owned ZDOs.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static readonly DateTime s_worldStart = new DateTime(2024, 3, 1, 12, 0, 0, DateTimeKind.Utc);

    public void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public DateTime GetTime() => s_worldStart.AddSeconds(Time.time);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in VanillaContent.ScenePrefabs())
            if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        foreach (GameObject prefab in m_prefabs)
            if (prefab && prefab.name == name) return prefab;
        return null;
    }
}

public class ZNetView : MonoBehaviour
{
    // Set before Instantiate to wake the next ZNetView on an existing ZDO (as the game does when it loads a saved object).
    public static ZDO m_initZDO;
    [NonSerialized] private ZDO m_zdo;

    public void Awake() => Init();

    internal void Init()
    {
        if (m_zdo != null) return;
        m_zdo = m_initZDO ?? new ZDO();
        m_initZDO = null;
    }

    public bool IsValid() => m_zdo != null;
    // Every ZDO here is made by this client, so it owns each one.
    public bool IsOwner() => m_zdo != null;
    public void ClaimOwnership() { }
    public ZDO GetZDO() => m_zdo;
}
