// Stand-in for the game's Humanoid, Player, Hoverable/Interactable, Game and PrivateArea (not the real game): inventory, crafting knowledge, interaction, wards.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
    float GetHoverOffset();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Humanoid : MonoBehaviour
{
    protected Inventory m_inventory;

    protected virtual void Awake()
    {
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private HashSet<string> m_knownMaterial = new HashSet<string>();
    private HashSet<string> m_knownRecipes = new HashSet<string>();
    private HashSet<string> m_knownStations = new HashSet<string>();
    private CraftingStation m_currentStation;

    protected override void Awake()
    {
        base.Awake();
        m_inventory.m_onChanged += OnInventoryChanged;
    }

    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
        OnInventoryChanged();
    }

    public bool Interact(GameObject go, bool hold, bool alt)
    {
        for (Transform t = go ? go.transform : null; t != null; t = t.parent)
            foreach (MonoBehaviour behaviour in t.GetComponents<MonoBehaviour>())
                if (behaviour is Interactable interactable && behaviour.enabled) return interactable.Interact(this, hold, alt);
        return false;
    }

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    public void SetCraftingStation(CraftingStation station)
    {
        if (m_currentStation == station) return;
        m_currentStation = station;
        if (station != null && m_knownStations.Add(station.m_name)) UpdateKnownRecipesList();
    }

    public bool IsRecipeKnown(string name) => m_knownRecipes.Contains(name);

    private void OnInventoryChanged()
    {
        if (m_inventory == null) return;
        bool learned = false;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            if (item?.m_shared != null && m_knownMaterial.Add(item.m_shared.m_name)) learned = true;
        if (learned) UpdateKnownRecipesList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateKnownRecipesList()
    {
        if (!ObjectDB.instance) return;
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (!recipe || !recipe.m_enabled || !recipe.m_item) continue;
            string name = recipe.m_item.m_itemData.m_shared.m_name;
            if (!m_knownRecipes.Contains(name) && HaveRequirements(recipe, true, 0)) m_knownRecipes.Add(name);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel)
    {
        if (recipe == null) return false;
        if (discover)
        {
            if (recipe.m_craftingStation && !m_knownStations.Contains(recipe.m_craftingStation.m_name)) return false;
        }
        else if (!RequiredCraftingStation(recipe, qualityLevel, true)) return false;
        foreach (Piece.Requirement resource in recipe.m_resources)
        {
            if (resource == null || !resource.m_resItem) continue;
            string name = resource.m_resItem.m_itemData.m_shared.m_name;
            if (discover) { if (!m_knownMaterial.Contains(name)) return false; }
            else if (m_inventory.CountItems(name) < resource.m_amount) return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        available.Clear();
        if (!ObjectDB.instance) return;
        foreach (Recipe recipe in ObjectDB.instance.m_recipes)
        {
            if (!recipe || !recipe.m_enabled || !recipe.m_item) continue;
            if (m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name) && RequiredCraftingStation(recipe, 1, false))
                available.Add(recipe);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RequiredCraftingStation(Recipe recipe, int qualityLevel, bool checkLevel)
    {
        CraftingStation required = recipe.m_craftingStation;
        if (!required) return true;
        return m_currentStation && m_currentStation.m_name == required.m_name;
    }

    public void ConsumeResources(Piece.Requirement[] requirements)
    {
        foreach (Piece.Requirement resource in requirements)
            if (resource != null && resource.m_resItem)
                m_inventory.RemoveItem(resource.m_resItem.m_itemData.m_shared.m_name, resource.m_amount);
    }
}

public class Game : MonoBehaviour
{
    public static int m_worldLevel;
}

public class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;

    private void Awake() => m_allAreas.Add(this);
    private void OnDestroy() => m_allAreas.Remove(this);

    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (PrivateArea area in m_allAreas)
        {
            if (!area || !area.isActiveAndEnabled) continue;
            Vector3 d = area.transform.position - point;
            d.y = 0f;
            if (d.magnitude <= area.m_radius + radius) return false;
        }
        return true;
    }
}
