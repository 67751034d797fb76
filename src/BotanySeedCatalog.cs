/*
 * Adds a seed search box, a mod-group browser and a pager above the crafting recipe list while the
 * seed table's craft tab is open, and narrows the game's recipe list to match. Sync is called with
 * the inventory GUI to create or remove the single catalog, which pushes the recipe viewport down
 * to make room. Filter applies the group and query to the recipes and returns one page of sixty.
 * Query, group, page and match count are static, so Filter, Sync and the UI callbacks all share
 * them. UI changes queue a refresh, which LateUpdate applies by relabelling and re-running the
 * game's crafting panel update. While the search field has focus, Harmony prefixes make letter,
 * digit and edit-end key queries, and non-joystick button queries, return false.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimBotanyPots;

internal sealed class BotanySeedCatalog : MonoBehaviour
{
    const int PageSize = 60;
    const float SearchHeight = 32f;
    const float ResultsHeaderHeight = 86f;
    const float SourceRowHeight = 30f;
    /// <summary>
    /// The one live catalog; it is static so Sync, Close and BlocksSearchHotkeys can reach it
    /// without a reference.
    /// </summary>
    static BotanySeedCatalog active;
    /// <summary>
    /// A null group means no mod group is chosen; query holds the raw field text and is trimmed
    /// only inside Filter.
    /// </summary>
    static string group, query = "";
    static int page;
    /// <summary>
    /// The shown values cache what UpdateLabels last rendered, and -1 forces the first update.
    /// editEndedFrame keeps hotkeys blocked during the frame in which Enter or Escape ended
    /// editing.
    /// </summary>
    int shownCount = -1, shownPage = -1, shownRevision = -1, editEndedFrame = -1;
    static int matchCount;
    /// <summary>
    /// A negative value means no refresh is queued.
    /// </summary>
    float refreshAt = -1f;
    InventoryGui gui;
    RectTransform root, viewport, scrollbar;
    /// <summary>
    /// How far the viewport top and the scrollbar top are currently pushed down. ApplyLayout
    /// changes them relative to these values and RestoreLayout undoes them.
    /// </summary>
    float reservedHeight, scrollbarHeight;
    RectTransform sourcePanel;
    ScrollRect sourceScroll;
    RectTransform sourceRows, resultControls;
    Text groupText, status;
    BotanySeedSearchField search;
    Button previous, next;
    Font font;
    List<BotanyPotsPlugin.SeedSource> sources;
    /// <summary>
    /// Reflection handle to the game's UpdateCraftingPanel(bool). It is invoked with ?. so a
    /// missing method is skipped.
    /// </summary>
    static readonly MethodInfo RefreshCrafting = AccessTools.Method(typeof(InventoryGui), "UpdateCraftingPanel", new[] { typeof(bool) });
    /// <summary>
    /// With no group and a blank query it returns nothing, so the list stays empty while mod groups
    /// are browsed. Otherwise matches are sorted by name, ignoring case, and one page is cut out.
    /// For example, 130 matches on page 2 gives begin 120 and GetRange(120, 10).
    /// </summary>
    internal static List<Recipe> Filter(List<Recipe> recipes)
    {
        string wanted = query.Trim();
        var result = new List<Recipe>();
        if (group == null && wanted.Length == 0)
        {
            matchCount = 0;
            return result;
        }
        foreach (Recipe recipe in recipes)
            if (recipe != null && recipe.m_item != null && BotanyPotsPlugin.MatchSeed(recipe.m_item.gameObject.name, group, wanted))
                result.Add(recipe);
        result.Sort((a, b) => string.Compare(a.name, b.name, System.StringComparison.OrdinalIgnoreCase));
        matchCount = result.Count;
        // The match count may have dropped since the page was chosen. Clamping keeps begin inside
        // the list, because GetRange throws when begin is past the end.
        page = Mathf.Min(page, LastPage);
        int begin = page * PageSize;
        return result.GetRange(begin, Mathf.Min(PageSize, matchCount - begin));
    }
    /// <summary>
    /// Zero-based index of the last page: 60 matches give 0 and 61 give 1. With 0 matches, (-1)/60
    /// truncates to 0, so the index is never negative.
    /// </summary>
    static int LastPage => Mathf.Max(0, (matchCount - 1) / PageSize);
    static bool BrowsingSources => group == null && string.IsNullOrWhiteSpace(query);
    /// <summary>
    /// True while the field is focused, or in the frame where editing ended, and only with the
    /// inventory visible on a seed table. This keeps the Enter or Escape that closes the field from
    /// also reaching game hotkeys.
    /// </summary>
    internal static bool BlocksSearchHotkeys =>
        active != null && active.search != null && active.search.isActiveAndEnabled &&
        (active.search.isFocused || active.editEndedFrame == Time.frameCount) &&
        InventoryGui.IsVisible() && BotanySeedTableCrafting.IsSeedTable(Player.m_localPlayer);
    /// <summary>
    /// Called with the inventory GUI. It closes the catalog whenever the seed-table craft tab isn't
    /// showing or the private pot seed window is open. It builds a new catalog when none exists or
    /// the GUI changed, and relabels only when the count, page or plugin revision differ from what
    /// was last shown.
    /// </summary>
    internal static void Sync(InventoryGui gui)
    {
        if (gui == null || !InventoryGui.IsVisible() || !gui.InCraftTab() || BotanyPrivatePot.IsSeedWindowOpen ||
            !BotanySeedTableCrafting.IsSeedTable(Player.m_localPlayer))
        { Close(); return; }
        if (active == null || active.gui != gui)
        {
            // Close also resets the static filter state, so a new GUI starts at the group list.
            if (active != null) Close();
            // owner is the parent of the recipe list, used as the viewport. The catalog is placed
            // in the viewport's own parent so it can sit above it.
            RectTransform owner = gui.m_recipeListRoot == null ? null : gui.m_recipeListRoot.parent as RectTransform;
            RectTransform panel = owner == null ? null : owner.parent as RectTransform;
            // Without that grandparent no catalog is built, and active stays null until a later
            // Sync.
            if (panel == null) return;
            GameObject catalog = new GameObject("BotanySeedCatalog", typeof(RectTransform));
            catalog.transform.SetParent(panel, false);
            active = catalog.AddComponent<BotanySeedCatalog>();
            active.Build(gui, owner);
        }
        if (active.shownCount != matchCount || active.shownPage != page || active.shownRevision != BotanyPotsPlugin.SeedCatalogRevision)
            active.UpdateLabels();
    }
    internal static void Close()
    {
        if (active != null)
        {
            // The layout is restored before destroying, so the recipe list gets its space back.
            // SetActive(false) hides the object at once because Destroy only takes effect at the
            // end of the frame.
            active.RestoreLayout();
            active.gameObject.SetActive(false);
            Destroy(active.gameObject);
            active = null;
        }
        group = null; query = ""; page = 0; matchCount = 0;
    }
    void Build(InventoryGui owner, RectTransform recipeViewport)
    {
        gui = owner;
        root = (RectTransform)transform;
        viewport = recipeViewport;
        scrollbar = gui.m_recipeListScroll == null ? null : gui.m_recipeListScroll.transform as RectTransform;
        // A scrollbar inside the viewport already moves with it, so only a scrollbar outside it is
        // shifted by hand.
        if (scrollbar != null && scrollbar.IsChildOf(viewport)) scrollbar = null;
        // Uses the font of the first game label that has one, and falls back to the built-in font.
        font = gui.GetComponentsInChildren<Text>(true).Select(t => t.font).FirstOrDefault(f => f != null) ??
            Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

        RectTransform header = Node(root, "Seed search");
        Row(header, -3f, 27f, 2f, 2f);
        Image inputBackground = AddBackground(header.gameObject, new Color(.23f, .17f, .12f, 1f));
        search = header.gameObject.AddComponent<BotanySeedSearchField>();
        search.targetGraphic = inputBackground;
        search.characterLimit = 80;
        search.textComponent = MakeText(header, "", TextAnchor.MiddleLeft);
        Text hint = MakeText(header, BotanyLocalization.Text("search"), TextAnchor.MiddleLeft);
        hint.color = new Color(.88f, .79f, .66f, .84f);
        search.placeholder = hint;
        // Typing resets to the first page and delays the refresh by 0.18 s, so fast typing filters
        // once. Cancelled edits are ignored, so query keeps its last committed value.
        search.onValueChanged.AddListener(value => { if (!search.wasCanceled) { query = value; page = 0; QueueRefresh(.18f); } });
        // On a cancel, the field text is put back to the stored query and the list refreshes at
        // once.
        search.onEndEdit.AddListener(_ => { editEndedFrame = Time.frameCount; if (search.wasCanceled) search.SetTextWithoutNotify(query); QueueRefresh(0f); });

        resultControls = Node(root, "Seed results controls");
        // This row runs from -32 down to -86, matching ResultsHeaderHeight. The search row above
        // it fits within SearchHeight.
        Row(resultControls, -32f, 54f, 0f, 0f);
        AddBackground(resultControls.gameObject, new Color(.2f, .14f, .09f, 1f));
        RectTransform groupRow = Node(resultControls, "Mod groups");
        Row(groupRow, -1f, 24f, 2f, 2f);
        MakeButton(groupRow, "", ShowSources, out groupText);
        RectTransform pageRow = Node(resultControls, "Recipe pages");
        Row(pageRow, -27f, 22f, 2f, 2f);
        RectTransform previousSlot = Node(pageRow, "Previous page");
        PlaceSideButton(previousSlot, false);
        previous = MakeButton(previousSlot, "‹", () => ChangePage(-1), out _);
        RectTransform nextSlot = Node(pageRow, "Next page");
        PlaceSideButton(nextSlot, true);
        next = MakeButton(nextSlot, "›", () => ChangePage(1), out _);
        status = MakeText(pageRow, "", TextAnchor.MiddleCenter);
        // Insets the status text by 25 on each side to clear the 24-wide page buttons.
        status.rectTransform.offsetMin = new Vector2(25, 0); status.rectTransform.offsetMax = new Vector2(-25, 0);

        sourcePanel = Node(root, "Mod group list");
        sourcePanel.anchorMin = Vector2.zero; sourcePanel.anchorMax = Vector2.one;
        // Fills the catalog below the search row. The catalog root spans the whole original
        // viewport, so this panel covers the recipe-list area while groups are browsed.
        sourcePanel.offsetMin = new Vector2(2, 2); sourcePanel.offsetMax = new Vector2(-2, -32);
        AddBackground(sourcePanel.gameObject, new Color(.2f, .14f, .09f, 1f));
        sourceScroll = sourcePanel.gameObject.AddComponent<ScrollRect>();
        // One wheel step scrolls one row.
        sourceScroll.horizontal = false; sourceScroll.movementType = ScrollRect.MovementType.Clamped; sourceScroll.scrollSensitivity = SourceRowHeight;
        RectTransform sourceViewport = Node(sourcePanel, "Viewport");
        sourceViewport.anchorMin = Vector2.zero; sourceViewport.anchorMax = Vector2.one;
        sourceViewport.offsetMin = new Vector2(3, 3); sourceViewport.offsetMax = new Vector2(-3, -3);
        sourceViewport.gameObject.AddComponent<RectMask2D>();
        sourceRows = Node(sourceViewport, "Mod group rows");
        // Content is pinned to the top with zero height; RebuildSourceRows sets its height.
        Row(sourceRows, 0f, 0f, 0f, 0f);
        sourceScroll.viewport = sourceViewport; sourceScroll.content = sourceRows;
    }
    void UpdateLabels()
    {
        // Sources are fetched again only when the plugin's revision changes, so the row buttons
        // are not rebuilt each update.
        int revision = BotanyPotsPlugin.SeedCatalogRevision;
        if (shownRevision != revision)
        {
            sources = BotanyPotsPlugin.GetSeedSources();
            RebuildSourceRows();
        }
        shownCount = matchCount; shownPage = page; shownRevision = revision;
        bool browsing = BrowsingSources;
        resultControls.gameObject.SetActive(!browsing);
        sourcePanel.gameObject.SetActive(browsing);
        // Falls back to the generic groups label when no group is chosen or its id is no longer
        // among the sources.
        groupText.text = "‹  " + (sources.FirstOrDefault(source => source.Id == group)?.Name ?? BotanyLocalization.Text("groups"));
        // For example, 130 matches on page index 1 show "2 / 3  ·  130".
        status.text = matchCount > 0 ? $"{page + 1} / {LastPage + 1}  ·  {matchCount}" : BotanyLocalization.Text("no_recipes");
        previous.interactable = page > 0;
        next.interactable = page < LastPage;
        ApplyLayout(browsing ? SearchHeight : ResultsHeaderHeight);
    }
    void RebuildSourceRows()
    {
        // Rows are deactivated before Destroy so they vanish this frame. Destroy is deferred, so
        // otherwise old and new rows would overlap for a frame.
        foreach (Transform child in sourceRows) { child.gameObject.SetActive(false); Destroy(child.gameObject); }
        // Each row takes a 30-unit slot but is 28 tall, leaving a 2-unit gap.
        sourceRows.sizeDelta = new Vector2(0, SourceRowHeight * sources.Count);
        int line = 0;
        foreach (BotanyPotsPlugin.SeedSource source in sources)
        {
            // The id is copied to a local so each button's lambda keeps its own row's id.
            string id = source.Id;
            RectTransform row = Node(sourceRows, source.Name);
            Row(row, -line++ * SourceRowHeight, 28f, 0f, 0f);
            MakeButton(row, source.Name + "  ›", () => { group = id; page = 0; QueueRefresh(0); }, out Text text);
            text.alignment = TextAnchor.MiddleLeft;
        }
    }
    /// <summary>
    /// The original top is found by adding back the height already reserved, so repeated calls
    /// don't stack. For example, with an original top of 0, reserving 32 gives -32; then reserving
    /// 86 recomputes top as 0 and moves the viewport to -86.
    /// </summary>
    void ApplyLayout(float height)
    {
        Vector2 top = viewport.offsetMax + Vector2.up * reservedHeight;
        root.anchorMin = viewport.anchorMin; root.anchorMax = viewport.anchorMax;
        root.offsetMin = viewport.offsetMin; root.offsetMax = top;
        viewport.offsetMax = top - Vector2.up * height;
        reservedHeight = height;
        if (scrollbar != null)
        {
            // Moves the scrollbar only by the change in height: going from 32 to 86 lowers it by
            // 54.
            scrollbar.offsetMax += Vector2.up * (scrollbarHeight - height);
            scrollbarHeight = height;
        }
    }
    /// <summary>
    /// Zeroing the amounts afterwards makes a second call do nothing. Both Close and OnDestroy call
    /// it.
    /// </summary>
    void RestoreLayout()
    {
        if (viewport != null) viewport.offsetMax += Vector2.up * reservedHeight;
        if (scrollbar != null) scrollbar.offsetMax += Vector2.up * scrollbarHeight;
        reservedHeight = 0f; scrollbarHeight = 0f;
    }
    void OnDestroy() => RestoreLayout();
    /// <summary>
    /// Assigning the text fires onValueChanged, which sets query to empty again and resets the
    /// page. That is why this happens only when the field has text.
    /// </summary>
    void ShowSources() { group = null; query = ""; page = 0; if (search.text.Length > 0) search.text = ""; QueueRefresh(0f); }
    /// <summary>
    /// No refresh is queued when clamping leaves the page unchanged, for example pressing next on
    /// the last page.
    /// </summary>
    void ChangePage(int delta) { int next = Mathf.Clamp(page + delta, 0, LastPage); if (page != next) { page = next; QueueRefresh(0f); } }
    /// <summary>
    /// Uses unscaled time, so the delay still runs out while game time is paused.
    /// </summary>
    void QueueRefresh(float delay) => refreshAt = Time.unscaledTime + delay;
    /// <summary>
    /// Applies a queued refresh once, then clears it. It skips the refresh if the seed-table craft
    /// tab is no longer showing, and it passes true to the crafting update only when the search
    /// field is unfocused.
    /// </summary>
    void LateUpdate()
    {
        if (refreshAt < 0f || Time.unscaledTime < refreshAt) return;
        refreshAt = -1f;
        if (gui == null || !InventoryGui.IsVisible() || !gui.InCraftTab() || !BotanySeedTableCrafting.IsSeedTable(Player.m_localPlayer)) return;
        UpdateLabels();
        RefreshCrafting?.Invoke(gui, new object[] { !search.isFocused });
    }
    Button MakeButton(RectTransform item, string title, System.Action action, out Text text)
    {
        Image background = AddBackground(item.gameObject, new Color(.35f, .25f, .16f, 1f));
        Button button = item.gameObject.AddComponent<Button>();
        button.targetGraphic = background;
        var colors = button.colors;
        colors.highlightedColor = new Color(1f, .92f, .74f, 1f);
        colors.colorMultiplier = 1.2f;
        button.colors = colors;
        button.onClick.AddListener(() => action());
        text = MakeText(item, title, TextAnchor.MiddleCenter);
        text.resizeTextForBestFit = true;
        text.resizeTextMinSize = 10; text.resizeTextMaxSize = 15;
        return button;
    }
    /// <summary>
    /// Fills the parent with 5-unit side insets. Raycasts are off so clicks reach the button
    /// underneath, and rich text is off so names display literally.
    /// </summary>
    Text MakeText(RectTransform parent, string label, TextAnchor alignment)
    {
        RectTransform node = Node(parent, "Label");
        node.anchorMin = Vector2.zero; node.anchorMax = Vector2.one;
        node.offsetMin = new Vector2(5, 0); node.offsetMax = new Vector2(-5, 0);
        Text text = node.gameObject.AddComponent<Text>();
        text.font = font; text.fontSize = 15; text.text = label;
        text.color = new Color(.98f, .9f, .76f, 1f); text.alignment = alignment;
        text.horizontalOverflow = HorizontalWrapMode.Wrap; text.verticalOverflow = VerticalWrapMode.Truncate;
        text.supportRichText = false; text.raycastTarget = false;
        return text;
    }
    static RectTransform Node(RectTransform parent, string name)
    {
        GameObject node = new GameObject(name, typeof(RectTransform));
        RectTransform rect = (RectTransform)node.transform;
        rect.SetParent(parent, false);
        return rect;
    }
    static Image AddBackground(GameObject target, Color color)
    {
        Image background = target.AddComponent<Image>();
        background.color = color;
        return background;
    }
    /// <summary>
    /// Stretches across the parent, pinned to its top. top is measured downward as a negative
    /// offset, and the row extends height below it. For example, Row(header, -3, 27, 2, 2) spans y
    /// -30 to -3, inset 2 units on each side.
    /// </summary>
    static void Row(RectTransform rect, float top, float height, float left, float right)
    {
        rect.anchorMin = new Vector2(0, 1); rect.anchorMax = Vector2.one; rect.pivot = new Vector2(.5f, 1);
        rect.offsetMin = new Vector2(left, top - height); rect.offsetMax = new Vector2(-right, top);
    }
    /// <summary>
    /// A 24-unit-wide, full-height slot pinned to the left or right edge.
    /// </summary>
    static void PlaceSideButton(RectTransform rect, bool right)
    {
        float x = right ? 1f : 0f;
        rect.anchorMin = new Vector2(x, 0); rect.anchorMax = new Vector2(x, 1); rect.pivot = new Vector2(x, .5f);
        rect.anchoredPosition = Vector2.zero; rect.sizeDelta = new Vector2(24, 0);
    }
}

/// <summary>
/// When a key such as Enter or Escape ends editing but the field stays selected in the event
/// system, it clears the selection.
/// </summary>
internal sealed class BotanySeedSearchField : InputField
{
    public override void OnUpdateSelected(BaseEventData eventData)
    {
        bool wasFocused = isFocused;
        base.OnUpdateSelected(eventData);
        var eventSystem = EventSystem.current;
        if (wasFocused && !isFocused && eventSystem != null && eventSystem.currentSelectedGameObject == gameObject)
            eventSystem.SetSelectedGameObject(null);
    }
}

internal static class BotanySeedSearchHotkeys
{
    internal static bool IsTypingKey(KeyCode key) =>
        (key >= KeyCode.A && key <= KeyCode.Z) || (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9) ||
        (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9);
    /// <summary>
    /// Accepts a single letter or digit, or a bracketed digit such as "[5]".
    /// </summary>
    internal static bool IsTypingKeyName(string key) => key != null && ((key.Length == 1 && ((key[0] >= 'a' && key[0] <= 'z') || (key[0] >= 'A' && key[0] <= 'Z') || (key[0] >= '0' && key[0] <= '9'))) ||
        (key.Length == 3 && key[0] == '[' && key[2] == ']' && key[1] >= '0' && key[1] <= '9'));
    internal static bool IsEditEndKey(KeyCode key) => key == KeyCode.Escape || key == KeyCode.Return || key == KeyCode.KeypadEnter;
    internal static bool IsEditEndKeyName(string key) =>
        string.Equals(key, "escape", System.StringComparison.OrdinalIgnoreCase) ||
        string.Equals(key, "return", System.StringComparison.OrdinalIgnoreCase) || string.Equals(key, "enter", System.StringComparison.OrdinalIgnoreCase) ||
        string.Equals(key, "[enter]", System.StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Harmony prefix contract: returning true runs the original query. Returning false skips it
    /// and reports the key as not pressed.
    /// </summary>
    static bool FilterKey(KeyCode key, ref bool result)
    {
        if ((!IsTypingKey(key) && !IsEditEndKey(key)) || !BotanySeedCatalog.BlocksSearchHotkeys) return true;
        result = false; return false;
    }
    static bool IsKeyQuery(string method) => method == "GetKey" || method == "GetKeyDown" || method == "GetKeyUp";
    /// <summary>
    /// Returns declared bool methods of type whose name matches and whose first parameter has the
    /// given type. Methods without an IL body are left out, and a null type, such as when ZInput
    /// isn't found, yields nothing.
    /// </summary>
    static IEnumerable<MethodBase> Queries(System.Type type, System.Type firstParameter, System.Func<string, bool> matchName)
    {
        if (type == null) yield break;
        foreach (MethodInfo method in AccessTools.GetDeclaredMethods(type))
        {
            if (method.ReturnType != typeof(bool) || !matchName(method.Name)) continue;
            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length > 0 && parameters[0].ParameterType == firstParameter && method.GetMethodBody() != null) yield return method;
        }
    }

    [HarmonyPatch]
    static class KeyCodeQueries
    {
        /// <summary>
        /// Harmony skips this patch when there is no method to patch.
        /// </summary>
        static bool Prepare() => TargetMethods().Any();
        static IEnumerable<MethodBase> TargetMethods() => Queries(typeof(Input), typeof(KeyCode), IsKeyQuery).Concat(
            Queries(AccessTools.TypeByName("ZInput"), typeof(KeyCode), IsKeyQuery));
        /// <summary>
        /// __0 binds the first argument by position, whatever its name.
        /// </summary>
        static bool Prefix(KeyCode __0, ref bool __result) => FilterKey(__0, ref __result);
    }

    [HarmonyPatch]
    static class LegacyKeyNameQueries
    {
        static bool Prepare() => TargetMethods().Any();
        static IEnumerable<MethodBase> TargetMethods() => Queries(typeof(Input), typeof(string), IsKeyQuery);
        static bool Prefix(string __0, ref bool __result)
        {
            if ((!IsTypingKeyName(__0) && !IsEditEndKeyName(__0)) || !BotanySeedCatalog.BlocksSearchHotkeys) return true;
            __result = false; return false;
        }
    }

    [HarmonyPatch]
    static class GameActionQueries
    {
        static bool Prepare() => TargetMethods().Any();
        static IEnumerable<MethodBase> TargetMethods() => Queries(AccessTools.TypeByName("ZInput"), typeof(string), name => name == "GetButton" || name == "GetButtonDown" || name == "GetButtonUp");
        static bool Prefix(string __0, ref bool __result)
        {
            // Joystick-prefixed action names pass through, so gamepad input still works while
            // typing.
            if (string.IsNullOrEmpty(__0) || __0.StartsWith("Joy", System.StringComparison.OrdinalIgnoreCase) || !BotanySeedCatalog.BlocksSearchHotkeys) return true;
            __result = false; return false;
        }
    }
}
