/*
 * Gives a seed storage chest its rules: the Container and network view found on Awake back an
 * inventory that a position may link to only within 10 units and with ward access. Changes need
 * network ownership and a chest not in use. Static helpers identify seed items and move partial
 * stacks.
 */
using UnityEngine;

namespace ValheimBotanyPots;

public sealed class BotanySeedChest : MonoBehaviour
{
    internal const int Width = 8;
    internal const int Rows = 25;
    internal const float LinkDistance = 10f;

    Container container;
    ZNetView view;

    void Awake()
    {
        container = GetComponentInChildren<Container>(true);
        view = GetComponent<ZNetView>();
    }

    internal Inventory Storage => container != null ? container.GetInventory() : null;

    /// <summary>
    /// Compares squared distances, so 10 units becomes 100, and no square root is taken.
    /// </summary>
    internal bool CanLink(Vector3 position) => isActiveAndEnabled && view != null && view.IsValid() && Storage != null &&
        (transform.position - position).sqrMagnitude <= LinkDistance * LinkDistance &&
        PrivateArea.CheckAccess(transform.position, 0f, false, false);

    internal bool CanTransfer => view != null && view.IsValid() && view.IsOwner() && container != null &&
        !container.IsInUse() && Storage != null;

    internal static string SeedId(ItemDrop.ItemData item)
    {
        if (item?.m_dropPrefab == null) return "";
        string id = item.m_dropPrefab.name.Replace("(Clone)", "").Trim();
        // Strips "(Clone)" and returns an empty string for anything that isn't a known seed.
        return BotanyPotsPlugin.TryGetCropForSeed(id, out _) ? id : "";
    }

    internal static bool MoveStack(Inventory source, Inventory destination, ItemDrop.ItemData item, int amount)
    {
        if (item == null || source == null || destination == null || source == destination || amount <= 0 || item.m_stack < amount ||
            !source.ContainsItem(item) || !destination.CanAddItem(item, amount)) return false;
        var clone = item.Clone();
        clone.m_stack = amount;
        // When AddItem returns false, the amount minus what is left on the clone counts as moved.
        // For example, 10 requested with 4 left removes 6 from the source.
        int moved = destination.AddItem(clone) ? amount : amount - clone.m_stack;
        return moved > 0 && source.RemoveItem(item, moved);
    }
}
