// Stand-in for the game's InventoryGui and InventoryGrid (not the real game): the inventory screen with player and container grids, drag, and the crafting panel.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Draws the local player's inventory screen. Each InventoryGrid cell is a button showing the icon
/// and count of the item at its position; a click reports that item, the cell and a modifier (Shift
/// splits, Control moves) to InventoryGui. The screen opens from Container.Interact or the
/// Inventory button, and the open container is flagged in use until closed. Every frame both grids
/// refresh, but the recipe list is rebuilt only when the inventory change count, crafting station
/// or recipe count differs. One click picks up a whole or half stack, the next drops it through
/// MoveItemToThis. Crafting finishes after m_craftDuration seconds.
/// </summary>
public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move }

    public class Element
    {
        public Vector2i m_pos;
        public GameObject m_go;
        public Image m_icon;
        public TMP_Text m_amount;
        public bool m_used;
    }

    public Action<InventoryGrid, ItemDrop.ItemData, Vector2i, Modifier> m_onSelected;
    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;
    private readonly List<Element> m_elements = new List<Element>();
    private Inventory m_inventory;
    private int m_width;
    private int m_height;

    public Inventory GetInventory() => m_inventory;

    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        if (inventory == null) return;
        if (inventory.GetWidth() != m_width || inventory.GetHeight() != m_height) Rebuild(inventory.GetWidth(), inventory.GetHeight());
        foreach (Element element in m_elements)
        {
            ItemDrop.ItemData item = inventory.GetItemAt(element.m_pos.x, element.m_pos.y);
            element.m_used = item != null;
            element.m_icon.sprite = item?.GetIcon();
            element.m_icon.enabled = item != null;
            element.m_icon.color = item != null && item == dragItem ? new Color(1f, 1f, 1f, 0.4f) : Color.white;
            element.m_amount.text = item != null && item.m_shared.m_maxStackSize > 1 ? item.m_stack + "/" + item.m_shared.m_maxStackSize : "";
        }
    }

    private void Rebuild(int width, int height)
    {
        foreach (Element element in m_elements) DestroyImmediate(element.m_go);
        m_elements.Clear();
        m_width = width;
        m_height = height;
        m_gridRoot.sizeDelta = new Vector2(width * m_elementSpace, height * m_elementSpace);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                var element = new Element { m_pos = new Vector2i(x, y) };
                RectTransform slot = InventoryGui.Node("Element (" + x + ", " + y + ")", m_gridRoot, new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(x * m_elementSpace, -y * m_elementSpace), new Vector2(64f, 64f), new Vector2(0f, 1f));
                Image background = slot.gameObject.AddComponent<Image>();
                background.color = new Color(0.2f, 0.2f, 0.2f, 0.8f);
                Button button = slot.gameObject.AddComponent<Button>();
                button.targetGraphic = background;
                button.onClick.AddListener(() => OnLeftClick(element));
                element.m_go = slot.gameObject;
                element.m_icon = InventoryGui.Node("icon", slot, Vector2.zero, Vector2.one, Vector2.zero, new Vector2(-8f, -8f), new Vector2(0.5f, 0.5f)).gameObject.AddComponent<Image>();
                element.m_icon.raycastTarget = false;
                element.m_amount = InventoryGui.Label("amount", slot, 14f, TextAlignmentOptions.BottomRight);
                m_elements.Add(element);
            }
    }

    private void OnLeftClick(Element element)
    {
        if (m_inventory == null) return;
        Modifier mod = Modifier.Select;
        if (ZInput.GetKey(KeyCode.LeftShift) || ZInput.GetKey(KeyCode.RightShift)) mod = Modifier.Split;
        else if (ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl)) mod = Modifier.Move;
        m_onSelected?.Invoke(this, m_inventory.GetItemAt(element.m_pos.x, element.m_pos.y), element.m_pos, mod);
    }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_inventoryRoot;
    public RectTransform m_player;
    public RectTransform m_recipeListRoot;
    public Scrollbar m_recipeListScroll;
    public TMP_Text m_containerName;
    public TMP_Text m_recipeName;
    public Button m_craftButton;
    public Button m_stackAllButton;
    public float m_recipeListSpace = 32f;
    public float m_craftDuration = 2f;
    private RectTransform m_container;
    private RectTransform m_crafting;
    private InventoryGrid m_playerGrid;
    private InventoryGrid m_containerGrid;
    private Container m_currentContainer;
    private ItemDrop.ItemData m_dragItem;
    private Inventory m_dragInventory;
    private int m_dragAmount = 1;
    private Recipe m_craftRecipe;
    private float m_craftTimer = -1f;
    private Recipe m_selectedRecipe;
    private readonly List<Recipe> m_availableRecipes = new List<Recipe>();
    private readonly List<GameObject> m_recipeList = new List<GameObject>();
    private bool m_visible;
    private bool m_craftTab = true;
    private int m_activeGroup = 1;
    private int m_shownFrame = -1;
    private int m_lastInventoryChanges = -1;
    private int m_lastRecipeCount = -1;
    private CraftingStation m_lastStation;

    /// <summary>
    /// Builds every panel, grid and button in code from fixed sizes and positions, overwriting
    /// m_inventoryRoot and the other public UI fields. The game's InventoryGui takes these from its
    /// prefab instead.
    /// </summary>
    private void Awake()
    {
        instance = this;
        var self = GetComponent<RectTransform>();
        if (self == null) self = gameObject.AddComponent<RectTransform>();
        self.anchorMin = Vector2.zero;
        self.anchorMax = Vector2.one;
        self.offsetMin = self.offsetMax = Vector2.zero;
        Vector2 mid = new Vector2(0.5f, 0.5f);

        m_inventoryRoot = Node("root", self, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, mid);

        m_player = Panel("Player", m_inventoryRoot, new Vector2(0f, -260f), new Vector2(600f, 320f));
        m_playerGrid = Grid("PlayerGrid", m_player);

        m_container = Panel("Container", m_inventoryRoot, new Vector2(0f, 140f), new Vector2(600f, 320f));
        m_containerName = Label("container_name", m_container, 20f, TextAlignmentOptions.Center);
        SetRect(m_containerName.rectTransform, new Vector2(0f, 1f), Vector2.one, new Vector2(0f, -4f), new Vector2(0f, 28f), new Vector2(0.5f, 1f));
        m_containerGrid = Grid("ContainerGrid", m_container);
        m_stackAllButton = TextButton("StackAll", m_container, "$inventory_stackall", new Vector2(0f, -36f), OnStackAll);

        m_crafting = Panel("Crafting", m_inventoryRoot, new Vector2(-640f, 0f), new Vector2(560f, 720f));
        RectTransform list = Node("RecipeList", m_crafting, new Vector2(0f, 0f), new Vector2(0.55f, 1f), Vector2.zero, Vector2.zero, mid);
        list.offsetMin = new Vector2(10f, 10f);
        list.offsetMax = new Vector2(0f, -10f);
        RectTransform viewport = Node("Recipes", list, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, mid);
        viewport.offsetMax = new Vector2(-20f, 0f);
        viewport.gameObject.AddComponent<RectMask2D>();
        m_recipeListRoot = Node("ListRoot", viewport, new Vector2(0f, 1f), Vector2.one, Vector2.zero, new Vector2(0f, 0f), new Vector2(0.5f, 1f));
        RectTransform scroll = Node("Scrollbar", list, new Vector2(1f, 0f), Vector2.one, Vector2.zero, new Vector2(16f, 0f), new Vector2(1f, 0.5f));
        scroll.gameObject.AddComponent<Image>().color = new Color(0.1f, 0.1f, 0.1f, 0.8f);
        m_recipeListScroll = scroll.gameObject.AddComponent<Scrollbar>();
        RectTransform description = Node("Decription", m_crafting, new Vector2(0.55f, 0f), Vector2.one, Vector2.zero, Vector2.zero, mid);
        description.offsetMin = new Vector2(10f, 10f);
        description.offsetMax = new Vector2(-10f, -10f);
        m_recipeName = Label("recipe_name", description, 20f, TextAlignmentOptions.Center);
        SetRect(m_recipeName.rectTransform, new Vector2(0f, 1f), Vector2.one, Vector2.zero, new Vector2(0f, 40f), new Vector2(0.5f, 1f));
        m_craftButton = TextButton("CraftButton", description, "$inventory_craftbutton", new Vector2(0f, 30f), OnCraftPressed);
        ((RectTransform)m_craftButton.transform).anchorMin = ((RectTransform)m_craftButton.transform).anchorMax = new Vector2(0.5f, 0f);

        m_playerGrid.m_onSelected = OnSelectedItem;
        m_containerGrid.m_onSelected = OnSelectedItem;
        m_inventoryRoot.gameObject.SetActive(false);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance && instance.m_visible;
    public bool InCraftTab() => m_craftTab;

    public void Show(Container container, int activeGroup = 1)
    {
        if ((object)m_currentContainer != null && m_currentContainer != container) CloseContainer();
        m_visible = true;
        m_shownFrame = Time.frameCount;
        m_activeGroup = activeGroup;
        m_inventoryRoot.gameObject.SetActive(true);
        m_crafting.gameObject.SetActive(true);
        m_currentContainer = container;
        if (container) container.SetInUse(true);
        Player player = Player.m_localPlayer;
        if (player)
        {
            m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
            UpdateContainer(player, 0f);
            UpdateCraftingPanel(true);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        if (!m_visible) return;
        m_visible = false;
        m_inventoryRoot.gameObject.SetActive(false);
        CloseContainer();
        SetupDragItem(null, null, 0);
        m_craftRecipe = null;
        m_craftTimer = -1f;
        if (Player.m_localPlayer) Player.m_localPlayer.SetCraftingStation(null);
    }

    private void CloseContainer()
    {
        if (m_currentContainer) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_container.gameObject.SetActive(false);
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (!m_visible)
        {
            if (player && ZInput.GetButtonDown("Inventory")) Show(null);
            return;
        }
        if (!player) { Hide(); return; }
        if (Time.frameCount != m_shownFrame && (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("Inventory"))) { Hide(); return; }
        m_playerGrid.UpdateInventory(player.GetInventory(), player, m_dragItem);
        UpdateContainer(player, Time.deltaTime);
        if (!m_visible) return;
        if (player.GetInventory().m_changes != m_lastInventoryChanges || player.GetCurrentCraftingStation() != m_lastStation ||
            (ObjectDB.instance ? ObjectDB.instance.m_recipes.Count : 0) != m_lastRecipeCount)
            UpdateCraftingPanel(false);
        UpdateRecipe(player, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateContainer(Player player, float dt)
    {
        if ((object)m_currentContainer != null && !m_currentContainer) CloseContainer();
        if (!m_currentContainer) { m_container.gameObject.SetActive(false); return; }
        m_container.gameObject.SetActive(true);
        Inventory inventory = m_currentContainer.GetInventory();
        m_containerGrid.UpdateInventory(inventory, null, m_dragItem);
        m_containerName.text = Localization.instance.Localize(inventory.GetName());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCraftingPanel(bool focusView = false)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        m_lastInventoryChanges = player.GetInventory().m_changes;
        m_lastStation = player.GetCurrentCraftingStation();
        m_lastRecipeCount = ObjectDB.instance ? ObjectDB.instance.m_recipes.Count : 0;
        var available = new List<Recipe>();
        if (m_craftTab) player.GetAvailableRecipes(ref available);
        UpdateRecipeList(player, available);
        if (focusView) m_recipeListRoot.anchoredPosition = Vector2.zero;
    }

    private void UpdateRecipeList(Player player, List<Recipe> recipes)
    {
        foreach (GameObject element in m_recipeList) DestroyImmediate(element);
        m_recipeList.Clear();
        m_availableRecipes.Clear();
        foreach (Recipe recipe in recipes)
        {
            if (recipe == null || recipe.m_item == null) continue;
            int index = m_availableRecipes.Count;
            RectTransform element = Node("RecipeElement", m_recipeListRoot, new Vector2(0f, 1f), Vector2.one,
                new Vector2(0f, -index * m_recipeListSpace), new Vector2(0f, m_recipeListSpace - 2f), new Vector2(0.5f, 1f));
            Image background = element.gameObject.AddComponent<Image>();
            background.color = new Color(0f, 0f, 0f, 0.5f);
            Button button = element.gameObject.AddComponent<Button>();
            button.targetGraphic = background;
            button.onClick.AddListener(() => SetRecipe(recipe));
            Image icon = Node("icon", element, Vector2.zero, new Vector2(0f, 1f), new Vector2(4f, 0f), new Vector2(m_recipeListSpace - 6f, -4f), new Vector2(0f, 0.5f)).gameObject.AddComponent<Image>();
            icon.sprite = recipe.m_item.m_itemData.GetIcon();
            TMP_Text name = Label("name", element, 16f, TextAlignmentOptions.Left);
            name.rectTransform.offsetMin = new Vector2(m_recipeListSpace + 4f, 0f);
            name.text = Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name) + (recipe.m_amount > 1 ? " x" + recipe.m_amount : "");
            name.color = player.HaveRequirements(recipe, false, 1) ? Color.white : new Color(0.6f, 0.6f, 0.6f, 1f);
            m_availableRecipes.Add(recipe);
            m_recipeList.Add(element.gameObject);
        }
        m_recipeListRoot.sizeDelta = new Vector2(0f, m_availableRecipes.Count * m_recipeListSpace);
        if (m_selectedRecipe == null || !m_availableRecipes.Contains(m_selectedRecipe))
            SetRecipe(m_availableRecipes.Count > 0 ? m_availableRecipes[0] : null);
        else SetRecipe(m_selectedRecipe);
    }

    private void SetRecipe(Recipe recipe)
    {
        m_selectedRecipe = recipe;
        m_recipeName.text = recipe != null ? Localization.instance.Localize(recipe.m_item.m_itemData.m_shared.m_name) : "";
        for (int i = 0; i < m_recipeList.Count; i++)
            m_recipeList[i].GetComponent<Image>().color = m_availableRecipes[i] == recipe ? new Color(0.6f, 0.45f, 0.2f, 0.8f) : new Color(0f, 0f, 0f, 0.5f);
    }

    private void UpdateRecipe(Player player, float dt)
    {
        if (m_craftTimer < 0f) return;
        m_craftTimer += dt;
        if (m_craftTimer < m_craftDuration) return;
        DoCrafting(player);
        m_craftTimer = -1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoCrafting(Player player)
    {
        Recipe recipe = m_craftRecipe;
        m_craftRecipe = null;
        if (recipe == null || !player || !recipe.m_item) return;
        if (!player.HaveRequirements(recipe, false, 1)) return;
        Inventory inventory = player.GetInventory();
        GameObject prefab = recipe.m_item.gameObject;
        if (!inventory.CanAddItem(prefab, recipe.m_amount)) return;
        player.ConsumeResources(recipe.m_resources);
        inventory.AddItem(prefab, recipe.m_amount);
        UpdateCraftingPanel(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        if (!player || m_selectedRecipe == null || m_craftTimer >= 0f) return;
        if (!player.HaveRequirements(m_selectedRecipe, false, 1)) return;
        m_craftRecipe = m_selectedRecipe;
        m_craftTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnStackAll()
    {
        if (!m_currentContainer || !Player.m_localPlayer) return;
        m_currentContainer.GetInventory().StackAll(Player.m_localPlayer.GetInventory());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        Player player = Player.m_localPlayer;
        Inventory inventory = grid != null ? grid.GetInventory() : null;
        if (!player || inventory == null) return;
        if (m_dragItem != null)
        {
            if (m_dragInventory != null && m_dragInventory.ContainsItem(m_dragItem))
                inventory.MoveItemToThis(m_dragInventory, m_dragItem, m_dragAmount, pos.x, pos.y);
            SetupDragItem(null, null, 0);
            return;
        }
        if (item == null) return;
        if (mod == InventoryGrid.Modifier.Move)
        {
            Inventory other = grid == m_playerGrid ? (m_currentContainer ? m_currentContainer.GetInventory() : null) : player.GetInventory();
            if (other != null) other.MoveItemToThis(inventory, item);
        }
        else if (mod == InventoryGrid.Modifier.Split) SetupDragItem(item, inventory, Math.Max(1, item.m_stack / 2));
        else SetupDragItem(item, inventory, item.m_stack);
    }

    private void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    internal static RectTransform Node(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size, Vector2 pivot)
    {
        var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rect.SetParent(parent, false);
        SetRect(rect, anchorMin, anchorMax, position, size, pivot);
        return rect;
    }

    internal static void SetRect(RectTransform rect, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, Vector2 size, Vector2 pivot)
    {
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.pivot = pivot;
        rect.sizeDelta = size;
        rect.anchoredPosition = position;
    }

    internal static TMP_Text Label(string name, Transform parent, float fontSize, TextAlignmentOptions alignment)
    {
        TextMeshProUGUI label = Node(name, parent, Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Vector2(0.5f, 0.5f)).gameObject.AddComponent<TextMeshProUGUI>();
        label.fontSize = fontSize;
        label.alignment = alignment;
        label.raycastTarget = false;
        return label;
    }

    private static RectTransform Panel(string name, Transform parent, Vector2 position, Vector2 size)
    {
        RectTransform panel = Node(name, parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), position, size, new Vector2(0.5f, 0.5f));
        panel.gameObject.AddComponent<Image>().color = new Color(0.15f, 0.12f, 0.1f, 0.9f);
        return panel;
    }

    private static InventoryGrid Grid(string name, RectTransform panel)
    {
        RectTransform rect = Node(name, panel, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(10f, -40f), new Vector2(580f, 270f), new Vector2(0f, 1f));
        InventoryGrid grid = rect.gameObject.AddComponent<InventoryGrid>();
        grid.m_gridRoot = Node("Root", rect, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, Vector2.zero, new Vector2(0f, 1f));
        return grid;
    }


    private static Button TextButton(string name, Transform parent, string token, Vector2 position, Action onClick)
    {
        RectTransform rect = Node(name, parent, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), position, new Vector2(160f, 36f), new Vector2(0.5f, 0.5f));
        Image background = rect.gameObject.AddComponent<Image>();
        background.color = new Color(0.45f, 0.32f, 0.18f, 1f);
        Button button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = background;
        button.onClick.AddListener(() => onClick());
        Label("text", rect, 16f, TextAlignmentOptions.Center).text = Localization.instance.Localize(token);
        return button;
    }
}
