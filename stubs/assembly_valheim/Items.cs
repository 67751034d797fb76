// Stand-in for the game's item, recipe and piece data (not the real game): ItemDrop with ItemData/SharedData, Recipe, Piece, PieceTable, WearNTear, ObjectDB.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x;
    public int y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public int m_variant;
        public int m_worldLevel;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared?.m_icons;
            if (icons == null || icons.Length == 0) return null;
            return icons[m_variant >= 0 && m_variant < icons.Length ? m_variant : 0];
        }

        public enum ItemType
        {
            Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7,
            Ammo = 9, Legs = 11, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Shoulder = 17, Utility = 18, Tool = 19
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public PieceTable m_buildPieces;
        }
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Crafting = 1, Furniture = 4 }

    public Sprite m_icon;
    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    public bool m_groundPiece;
    public bool m_groundOnly;
    public bool m_notOnTiltingSurface;
    public bool m_noClipping;

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class WearNTear : MonoBehaviour
{
    public bool m_noSupportWear;
}

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public string m_name = "";

    public string GetHoverName() => m_name;
    public float GetHoverOffset() => 0f;
    public string GetHoverText() => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_use");

    public bool Interact(Humanoid user, bool repeat, bool alt)
    {
        if (repeat || !(user is Player player) || player != Player.m_localPlayer) return false;
        player.SetCraftingStation(this);
        if (InventoryGui.instance) InventoryGui.instance.Show(null, 3);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject item in VanillaContent.Items())
            if (!m_items.Contains(item)) m_items.Add(item);
        foreach (Recipe recipe in VanillaContent.Recipes())
            if (!m_recipes.Contains(recipe)) m_recipes.Add(recipe);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        foreach (GameObject item in m_items)
            if (item && item.name == name) return item;
        return null;
    }
}
