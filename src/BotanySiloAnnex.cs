using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ValheimBotanyPots;

/// <summary>
/// A silo annex stage. Each tier docks on its own socket of the Botany Silo, and every docked
/// annex adds 5 rows of 8 slots to the silo's storage.
/// </summary>
public sealed class BotanySiloAnnex : MonoBehaviour
{
    private const string MountName = "AnnexMount";
    private const string SocketPrefix = "AnnexSocket_";
    private const int Columns = 8;
    private const int BaseRows = 10;
    private const int RowsPerAnnex = 5;
    /// <summary>
    /// Squared distance: a mount within 0.15 m of its socket counts as docked.
    /// </summary>
    private const float DockTolerance = 0.15f * 0.15f;

    /// <summary>
    /// Socket per tier, in silo-local space: Bronze right, Iron back, Silver left. The hatch side
    /// (-z) stays free. 1.7 m clears the silo base (radius 1.13) plus half an annex (0.52).
    /// </summary>
    private static readonly Vector3[] Sockets =
    {
        new Vector3(1.7f, 0f, 0f),
        new Vector3(0f, 0f, 1.7f),
        new Vector3(-1.7f, 0f, 0f)
    };

    private static readonly FieldInfo InventoryWidth = AccessTools.Field(typeof(Inventory), "m_width");
    private static readonly FieldInfo InventoryHeight = AccessTools.Field(typeof(Inventory), "m_height");

    /// <summary>
    /// Public so it is serialized: it is set on the prefab and must survive Instantiate.
    /// </summary>
    public int Tier;

    internal static void AddSiloSockets(Transform silo)
    {
        for (int tier = 0; tier < Sockets.Length; tier++)
            AddSnapPoint(silo, SocketPrefix + tier, Sockets[tier]);
    }

    /// <summary>
    /// The game treats every child tagged "snappoint" as a snap point of its piece.
    /// </summary>
    internal static Transform AddSnapPoint(Transform parent, string name, Vector3 position)
    {
        GameObject point = new GameObject(name);
        point.tag = "snappoint";
        point.transform.SetParent(parent, false);
        point.transform.localPosition = position;
        return point.transform;
    }

    /// <summary>
    /// Runs every 2 s on every client, so it writes only when a size actually differs. Rows that
    /// hold items are never cut off.
    /// </summary>
    internal static void Reconcile(Container storage)
    {
        if (storage == null)
            return;
        BotanySiloCollector collector = storage.GetComponentInParent<BotanySiloCollector>();
        Transform silo = collector != null ? collector.transform : storage.transform;
        BotanySiloAnnex[] annexes = FindObjectsByType<BotanySiloAnnex>(FindObjectsSortMode.None);
        int docked = 0;
        for (int tier = 0; tier < Sockets.Length; tier++)
        {
            Transform socket = silo.Find(SocketPrefix + tier);
            if (socket != null && IsDocked(annexes, socket.position, tier))
                docked++;
        }

        int width = Columns;
        int height = BaseRows + RowsPerAnnex * docked;
        Inventory inventory = storage.GetInventory();
        if (inventory != null)
        {
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null)
                    continue;
                width = Mathf.Max(width, item.m_gridPos.x + 1);
                height = Mathf.Max(height, item.m_gridPos.y + 1);
            }
        }

        if (storage.m_width != width)
            storage.m_width = width;
        if (storage.m_height != height)
            storage.m_height = height;
        if (inventory == null)
            return;
        if (InventoryWidth != null && inventory.GetWidth() != width)
            InventoryWidth.SetValue(inventory, width);
        if (InventoryHeight != null && inventory.GetHeight() != height)
            InventoryHeight.SetValue(inventory, height);
    }

    /// <summary>
    /// Only networked annexes count, so a placement ghost hovering over the socket does not.
    /// </summary>
    private static bool IsDocked(BotanySiloAnnex[] annexes, Vector3 socket, int tier)
    {
        foreach (BotanySiloAnnex annex in annexes)
        {
            if (annex.Tier != tier || !annex.isActiveAndEnabled)
                continue;
            ZNetView view = annex.GetComponent<ZNetView>();
            Transform mount = annex.transform.Find(MountName);
            if (view != null && view.IsValid() && mount != null && (mount.position - socket).sqrMagnitude <= DockTolerance)
                return true;
        }
        return false;
    }
}
