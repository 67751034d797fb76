// Stand-in for the game's Container (not the real game): an inventory kept in its ZDO, opened in the InventoryGui.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Mirrors a grid inventory into the ZDO byte array under ZDOVars.s_items. Awake loads it, Update
/// reloads whenever the ZDO's DataRevision differs from the last seen, and changes are saved back
/// only by the owner while no load runs. Interact claims ownership and opens the inventory screen.
/// </summary>
public class Container : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "Container";
    public int m_width = 3;
    public int m_height = 2;
    private ZNetView m_nview;
    private Inventory m_inventory;
    private uint m_lastRevision = uint.MaxValue;
    private bool m_loading;
    private bool m_inUse;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null) m_nview = GetComponentInParent<ZNetView>();
        if (m_nview != null) m_nview.Init();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged += OnContainerChanged;
        if (m_nview != null && m_nview.IsValid()) Load();
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        if (m_nview.GetZDO().DataRevision != m_lastRevision) Load();
    }

    public Inventory GetInventory() => m_inventory;
    public bool IsInUse() => m_inUse;
    public void SetInUse(bool inUse) => m_inUse = inUse;

    private void OnContainerChanged()
    {
        if (m_loading || m_nview == null || !m_nview.IsOwner()) return;
        Save();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_items, pkg.GetArray());
        m_lastRevision = zdo.DataRevision;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Load()
    {
        ZDO zdo = m_nview.GetZDO();
        m_lastRevision = zdo.DataRevision;
        byte[] data = zdo.GetByteArray(ZDOVars.s_items);
        if (data == null) return;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(data)); }
        finally { m_loading = false; }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (!PrivateArea.CheckAccess(transform.position, 0f, false)) return Localization.instance.Localize(m_name + "\n$piece_noaccess");
        string text = m_name + (m_inventory.GetAllItems().Count == 0 ? " ( $piece_container_empty )" : "") +
            "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open";
        return Localization.instance.Localize(text);
    }

    public string GetHoverName() => m_name;
    public float GetHoverOffset() => 0f;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player) || player != Player.m_localPlayer) return false;
        if (!PrivateArea.CheckAccess(transform.position, 0f, true)) return true;
        if (m_inUse) return false;
        if (m_nview != null) m_nview.ClaimOwnership();
        if (InventoryGui.instance) InventoryGui.instance.Show(this);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
