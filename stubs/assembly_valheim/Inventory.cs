// Stand-in for the game's Inventory (not the real game): a width x height grid of item stacks, saved to and loaded from a ZPackage.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Holds item stacks on a width-by-height grid, finding each by its m_gridPos with a linear search.
/// Adding first tops up stacks of the same kind (same shared name and world level, and same drop
/// prefab name when both have one) up to MaxStack. The rest is then split into clones of at most
/// MaxStack each, placed in the first empty cells scanned row by row. Moves clone the source, add
/// the clone, and take from the source only what went in. Each public change ends in Changed,
/// bumping m_changes and raising m_onChanged. Load rebuilds the list from a ZPackage through the
/// prefab-name AddItem.
/// </summary>
public class Inventory
{
    private string m_name;
    private int m_width;
    private int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;
    internal int m_changes;

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_name = name;
        m_width = w;
        m_height = h;
    }

    public string GetName() => m_name;
    public int GetWidth() => m_width;
    public int GetHeight() => m_height;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_gridPos.x == x && item.m_gridPos.y == y) return item;
        return null;
    }

    public bool ContainsItem(ItemDrop.ItemData item) => item != null && m_inventory.Contains(item);

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name) count += item.m_stack;
        return count;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetEmptySlots()
    {
        int empty = 0;
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) empty++;
        return empty;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveEmptySlot() => FindEmptySlot(out _);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int FindFreeStackSpace(string name, float worldLevel)
    {
        int free = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
            if (item.m_shared.m_name == name && item.m_worldLevel == (int)worldLevel && item.m_stack < MaxStack(item))
                free += MaxStack(item) - item.m_stack;
        return free;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack)
    {
        if (item == null) return false;
        if (stack <= 0) stack = item.m_stack;
        return FreeSpaceFor(item) >= stack;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(GameObject prefab, int stack)
    {
        ItemDrop.ItemData item = FromPrefab(prefab, stack);
        return item != null && CanAddItem(item, stack);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || item.m_stack <= 0) return false;
        bool all = Place(item);
        Changed();
        return all;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        if (item == null || item.m_stack <= 0 || !InGrid(pos.x, pos.y)) return false;
        ItemDrop.ItemData at = GetItemAt(pos.x, pos.y);
        if (at == item) return true;
        int max = MaxStack(item);
        bool all;
        if (at == null)
        {
            if (item.m_stack <= max) { item.m_gridPos = pos; m_inventory.Add(item); all = true; }
            else
            {
                ItemDrop.ItemData part = item.Clone();
                part.m_stack = max;
                part.m_gridPos = pos;
                m_inventory.Add(part);
                item.m_stack -= max;
                all = false;
            }
        }
        else if (SameKind(at, item) && at.m_stack < max)
        {
            int n = Math.Min(max - at.m_stack, item.m_stack);
            at.m_stack += n;
            item.m_stack -= n;
            all = item.m_stack == 0;
        }
        else return false;
        Changed();
        return all;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = FromPrefab(prefab, amount);
        if (item == null || amount <= 0 || !CanAddItem(item, amount)) return false;
        return AddItem(item);
    }

    // The loader's path, like the game's: one saved stack by prefab name, at its saved cell when that is free.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool AddItem(string name, int stack, Vector2i pos, int variant, int worldLevel)
    {
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop.ItemData item = FromPrefab(prefab, stack);
        if (item == null) { Debug.LogWarning("Failed to find item prefab " + name); return false; }
        item.m_variant = variant;
        item.m_worldLevel = worldLevel;
        if (InGrid(pos.x, pos.y) && GetItemAt(pos.x, pos.y) == null) { item.m_gridPos = pos; m_inventory.Add(item); return true; }
        return Place(item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0 || !m_inventory.Contains(item) || item.m_stack < amount) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        Changed();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name) continue;
            int n = Math.Min(item.m_stack, amount);
            item.m_stack -= n;
            amount -= n;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
        Changed();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (fromInventory == null || fromInventory == this || item == null || !fromInventory.ContainsItem(item)) return;
        ItemDrop.ItemData moving = item.Clone();
        int amount = item.m_stack;
        int moved = AddItem(moving) ? amount : amount - moving.m_stack;
        if (moved > 0) fromInventory.RemoveItem(item, moved);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item, int amount, int x, int y)
    {
        if (fromInventory == null || item == null || amount <= 0 || !fromInventory.ContainsItem(item) || !InGrid(x, y)) return false;
        amount = Math.Min(amount, item.m_stack);
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (fromInventory == this)
        {
            if (at == item) return true;
            if (amount == item.m_stack && (at == null || !SameKind(at, item)))
            {
                if (at != null) at.m_gridPos = item.m_gridPos;
                item.m_gridPos = new Vector2i(x, y);
                Changed();
                return true;
            }
        }
        ItemDrop.ItemData moving = item.Clone();
        moving.m_stack = amount;
        bool all = AddItem(moving, new Vector2i(x, y));
        int moved = all ? amount : amount - moving.m_stack;
        if (moved > 0) fromInventory.RemoveItem(item, moved);
        return all;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveAll(Inventory fromInventory)
    {
        if (fromInventory == null || fromInventory == this) return;
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
            MoveItemToThis(fromInventory, item);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int StackAll(Inventory fromInventory)
    {
        if (fromInventory == null || fromInventory == this) return 0;
        int moved = 0;
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
        {
            if (!m_inventory.Exists(s => SameKind(s, item))) continue;
            int before = item.m_stack;
            MoveItemToThis(fromInventory, item);
            moved += fromInventory.ContainsItem(item) ? before - item.m_stack : before;
        }
        return moved;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Changed()
    {
        m_changes++;
        m_onChanged?.Invoke();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        // Writes only the count and, per item, the prefab name, stack, cell, variant and world
        // level. The game's Inventory writes a format version first and also durability, quality,
        // crafter and other fields, so the two layouts differ.
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_gridPos);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_worldLevel);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        int count = pkg.ReadInt();
        m_inventory.Clear();
        for (int i = 0; i < count; i++)
        {
            string name = pkg.ReadString();
            int stack = pkg.ReadInt();
            Vector2i pos = pkg.ReadVector2i();
            int variant = pkg.ReadInt();
            int worldLevel = pkg.ReadInt();
            if (name != "") AddItem(name, stack, pos, variant, worldLevel);
        }
        Changed();
    }

    private bool InGrid(int x, int y) => x >= 0 && y >= 0 && x < m_width && y < m_height;
    private static int MaxStack(ItemDrop.ItemData item) => Math.Max(1, item.m_shared.m_maxStackSize);

    private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b)
    {
        if (a.m_shared.m_name != b.m_shared.m_name || a.m_worldLevel != b.m_worldLevel) return false;
        return a.m_dropPrefab == null || b.m_dropPrefab == null || a.m_dropPrefab.name == b.m_dropPrefab.name;
    }

    private bool FindEmptySlot(out Vector2i pos)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) { pos = new Vector2i(x, y); return true; }
        pos = new Vector2i(-1, -1);
        return false;
    }

    private int FreeSpaceFor(ItemDrop.ItemData item)
    {
        int max = MaxStack(item);
        int free = 0;
        foreach (ItemDrop.ItemData s in m_inventory)
            if (s != item && SameKind(s, item) && s.m_stack < max) free += max - s.m_stack;
        int empty = 0;
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null) empty++;
        return free + empty * max;
    }

    private bool Place(ItemDrop.ItemData item)
    {
        int max = MaxStack(item);
        if (max > 1)
            foreach (ItemDrop.ItemData s in m_inventory)
            {
                if (s == item || !SameKind(s, item) || s.m_stack >= max) continue;
                int n = Math.Min(max - s.m_stack, item.m_stack);
                s.m_stack += n;
                item.m_stack -= n;
                if (item.m_stack == 0) return true;
            }
        while (item.m_stack > 0 && FindEmptySlot(out Vector2i pos))
        {
            if (item.m_stack <= max) { item.m_gridPos = pos; m_inventory.Add(item); return true; }
            ItemDrop.ItemData part = item.Clone();
            part.m_stack = max;
            part.m_gridPos = pos;
            m_inventory.Add(part);
            item.m_stack -= max;
        }
        return item.m_stack == 0;
    }

    private static ItemDrop.ItemData FromPrefab(GameObject prefab, int stack)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || drop.m_itemData == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = stack;
        item.m_gridPos = default;
        return item;
    }
}
