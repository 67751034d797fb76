/*
 * Keeps a per-pot store of planted seed IDs, growth timestamps and a harvest tally in the pot's
 * ZDO, and grows crops on the owning client. Produce runs every five seconds and turns the network
 * time elapsed per slot into whole crop items, capped by MaxOutputItems times the slot count, then
 * writes the tally back as a "v1;" string. Interact claims ownership and loads the tally through
 * Initialize, either by decoding it or by a one-time import from the game's item byte array. It
 * then opens the native inventory with no container, hides the crafting panel and builds a static
 * seed panel overlay. A single static openPot ties that shared UI to one pot at a time, and
 * ClosePot or OnNativeInventoryHidden restore the cursor and crafting panel. Seeds change through
 * pointer events on the panel, native inventory drags, quick-moves from the player grid, or the
 * remote methods that check the expected seed first; harvest leaves through Take clicks or
 * TransferTo.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimBotanyPots;

/// <summary>
/// Self-contained owner-local pot. Its seeds, harvest and timing are stored in the
/// pot's ZDO. Timing is computed from the network time on production.
/// </summary>
public sealed class BotanyPrivatePot : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// ZDO key holding the encoded harvest tally; Decode accepts only values that begin with "v1;".
    /// </summary>
    private const string PrivateOutputKey = "botany.privateOutput.v1";
    /// <summary>
    /// ZDO flag set right after the tally is first written; while it is false, Initialize imports
    /// from the item byte array instead of decoding.
    /// </summary>
    private const string MigrationKey = "botany.privateOutputMigrated.v1";
    /// <summary>
    /// Slot 0 reads and writes this key and TickKey directly; slots 1 and up use the "v4" keys
    /// built by SeedKeyFor and TickKeyFor.
    /// </summary>
    private const string SeedKey = "botany.seed.v3";
    private const string TickKey = "botany.lastTicks";
    /// <summary>
    /// Slots clamps this to at least 1, so a zero or negative capacity still gives one planting
    /// slot.
    /// </summary>
    public int SeedSlotCapacity = 1;
    public string PotDisplayName = "Botany Pot";

    private ZNetView network;
    private Transform saplings;
    /// <summary>
    /// In-memory copy of the harvest tally, keyed ordinally by item prefab name; Initialize fills
    /// it and Persist writes all of it back to the ZDO.
    /// </summary>
    private readonly Dictionary<string, int> outputs = new(StringComparer.Ordinal);
    private bool initialized;
    /// <summary>
    /// Set when decoding or importing throws; it keeps Produce and CanCollect off for this
    /// instance, and Initialize never clears it.
    /// </summary>
    private bool migrationFailed;
    private bool windowOpen;
    /// <summary>
    /// Panel state is static because only the pot held in openPot shows its window;
    /// DestroySeedPanel resets all of it.
    /// </summary>
    private static GameObject seedPanel;
    /// <summary>
    /// Set through SavePanelPosition and applied by CreateSeedPanel after the computed placement,
    /// so a stored position always wins and carries over to every pot.
    /// </summary>
    private static Vector2? savedPanelPosition;
    private static Button recoverSeedsButton;
    private static RectTransform harvestRow;
    /// <summary>
    /// Harvest string last drawn; RefreshSeedPanel rebuilds the harvest cells only when the current
    /// string differs from this one.
    /// </summary>
    private static string shownHarvest;
    private static readonly List<BotanySeedUiSlot> seedUiSlots = new();
    /// <summary>
    /// Slot count the panel was built for; -1 forces the next RefreshSeedPanel to rebuild, and a
    /// changed capacity triggers a rebuild too.
    /// </summary>
    private static int lastUiSlotCount = -1;
    private string chosenSeed = "";
    private string draggedSeed = "";
    /// <summary>
    /// -2 means no drag is in progress, -1 means the seed came from the player inventory
    /// (EndSeedDragOnSlot installs it), and 0 or more is the pot slot it was lifted from.
    /// </summary>
    private int dragSourceSlot = -2;
    private bool dragMoved;
    private Vector2 dragStart;
    /// <summary>
    /// Seed keys from Slots up to this count are checked for seeds outside the current capacity and
    /// offered back through the recover button.
    /// </summary>
    private const int PreviousMaxSlots = 25;
    private static Font seedUiFont;
    /// <summary>
    /// Crafting panel this code hid, together with its activeSelf state before hiding, so that
    /// restoring puts it back as it was.
    /// </summary>
    private static GameObject hiddenCraftingPanel;
    private static bool craftingPreviouslyActive;
    /// <summary>
    /// Unscaled time after which Update may refresh the open panel again; it is spaced 0.15 s
    /// apart.
    /// </summary>
    private static float nextUiRefresh;
    /// <summary>
    /// Private InventoryGui members resolved once through reflection; any of these can be null if
    /// not found, so every user checks before calling.
    /// </summary>
    private static readonly FieldInfo NativeCraftingPanel = AccessTools.Field(typeof(InventoryGui), "m_crafting");
    private static readonly FieldInfo NativeDraggedItem = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
    private static readonly FieldInfo NativeDragAmount = AccessTools.Field(typeof(InventoryGui), "m_dragAmount");
    private static readonly FieldInfo NativeDragInventory = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
    private static readonly MethodInfo NativeSetupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem", new[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) });
    private static readonly MethodInfo NativeShow = FindNativeShow();
    /// <summary>
    /// Per-pot time for the next sapling scale update, spaced 0.5 s apart.
    /// </summary>
    private float nextVisualUpdate;
    private static BotanyPrivatePot openPot;
    /// <summary>
    /// Cursor state captured when a pot opens and restored on either close path.
    /// </summary>
    private static CursorLockMode previousLock;
    private static bool previousCursorVisible;

    /// <summary>
    /// Hiding caches the panel and its activeSelf only on the first call, so the repeated hides
    /// from Update every 0.15 s keep the original state. Restoring applies that state and clears
    /// the cache, so the next hide captures it afresh. The restore branch runs even when
    /// InventoryGui.instance is gone.
    /// </summary>
    private static void SetCraftingHidden(bool hidden)
    {
        var gui = InventoryGui.instance;
        if (!hidden)
        {
            if (hiddenCraftingPanel != null) hiddenCraftingPanel.SetActive(craftingPreviouslyActive);
            hiddenCraftingPanel = null;
            return;
        }
        if (gui == null) return;
        if (hiddenCraftingPanel == null)
        {
            // The reflected field may hold either a GameObject or a Component, so both forms are
            // accepted.
            object panel = NativeCraftingPanel?.GetValue(gui);
            if (panel is GameObject go) hiddenCraftingPanel = go;
            else if (panel is Component component) hiddenCraftingPanel = component.gameObject;
            if (hiddenCraftingPanel != null) craftingPreviouslyActive = hiddenCraftingPanel.activeSelf;
        }
        if (hiddenCraftingPanel != null && hiddenCraftingPanel.activeSelf)
            hiddenCraftingPanel.SetActive(false);
    }

    /// <summary>
    /// True only while the static open pot still marks its own window open.
    /// </summary>
    internal static bool IsSeedWindowOpen => openPot != null && openPot.windowOpen;

    internal static void HideNativeCraftingPanel()
    {
        SetCraftingHidden(true);
    }

    internal static void RestoreNativeCraftingPanel()
    {
        SetCraftingHidden(false);
    }

    /// <summary>
    /// Returns the item dragged in the native inventory only when it comes from the local player's
    /// inventory, has a positive stack and its prefab name maps to a crop; otherwise returns null.
    /// </summary>
    internal static ItemDrop.ItemData GetNativeDraggedSeed()
    {
        var gui = InventoryGui.instance;
        var player = Player.m_localPlayer;
        if (gui == null || player == null || NativeDraggedItem == null || NativeDragInventory == null) return null;
        var dragged = NativeDraggedItem.GetValue(gui) as ItemDrop.ItemData;
        var source = NativeDragInventory.GetValue(gui) as Inventory;
        if (dragged == null || dragged.m_dropPrefab == null || dragged.m_stack <= 0 || source == null || source != player.GetInventory()) return null;
        // Instance names carry a "(Clone)" suffix; stripping it gives the prefab ID the crop
        // lookup uses, and the same trimming recurs throughout the file.
        var id = dragged.m_dropPrefab.name.Replace("(Clone)", "").Trim();
        return BotanyPotsPlugin.TryGetCropForSeed(id, out _) ? dragged : null;
    }

    /// <summary>
    /// Picks the first Show overload whose first parameter is a Container and whose other
    /// parameters are int, bool or optional, since OpenNativeInventory can fill exactly those.
    /// </summary>
    private static MethodInfo FindNativeShow()
    {
        return typeof(InventoryGui).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .FirstOrDefault(m => m.Name == "Show" && m.GetParameters().Length >= 1
                && m.GetParameters()[0].ParameterType == typeof(Container)
                && m.GetParameters().Skip(1).All(x => x.ParameterType == typeof(int) || x.ParameterType == typeof(bool) || x.IsOptional));
    }

    /// <summary>
    /// Returns whether the inventory actually became visible, not just whether the call succeeded;
    /// Interact relies on this to abort opening.
    /// </summary>
    internal static bool OpenNativeInventory()
    {
        var gui = InventoryGui.instance;
        if (gui == null || NativeShow == null) return false;
        try
        {
            var parameters = NativeShow.GetParameters();
            var args = new object[parameters.Length];
            args[0] = null; // no external chest: a true player-inventory-only window
            // Each int is filled with 0 and each bool with false; any other parameter was only
            // accepted by FindNativeShow as optional, so it gets its declared default.
            for (int i = 1; i < parameters.Length; i++)
                args[i] = parameters[i].ParameterType == typeof(int) ? 0
                    : parameters[i].ParameterType == typeof(bool) ? false
                    : parameters[i].DefaultValue;
            NativeShow.Invoke(gui, args);
            return InventoryGui.IsVisible();
        }
        catch (Exception exc)
        {
            Debug.LogError("[Botany Pots] Could not open native player inventory: " + exc);
            return false;
        }
    }

    /// <summary>
    /// Handles the native inventory closing by itself. It clears openPot before the teardown so the
    /// pot is not treated as open during it, and it skips InventoryGui.Hide because the window is
    /// already hidden.
    /// </summary>
    internal static void OnNativeInventoryHidden()
    {
        if (openPot == null) return;
        var pot = openPot;
        openPot = null;
        pot.windowOpen = false;
        DestroySeedPanel();
        SetCraftingHidden(false);
        Cursor.lockState = previousLock;
        Cursor.visible = previousCursorVisible;
    }

    /// <summary>
    /// Closes from the pot side. Unlike OnNativeInventoryHidden, it also hides the native inventory
    /// if it is still visible.
    /// </summary>
    private static void ClosePot()
    {
        if (openPot != null) openPot.windowOpen = false;
        openPot = null;
        DestroySeedPanel();
        SetCraftingHidden(false);
        Cursor.lockState = previousLock;
        Cursor.visible = previousCursorVisible;
        if (InventoryGui.instance != null && InventoryGui.IsVisible()) InventoryGui.instance.Hide();
    }

    /// <summary>
    /// Null whenever the net view is missing or invalid; most methods test for this before reading
    /// or writing keys.
    /// </summary>
    private ZDO Data => network != null && network.IsValid() ? network.GetZDO() : null;
    private bool Owner => network != null && network.IsValid() && network.IsOwner();
    /// <summary>
    /// Harvest can be collected only by the owner after a successful Initialize with no failed
    /// decode or import.
    /// </summary>
    internal bool CanCollect => Owner && initialized && !migrationFailed;
    private int Slots => Math.Max(1, SeedSlotCapacity);
    /// <summary>
    /// Network time in ticks, or 0 without ZNet; Produce does nothing while this is 0 or less.
    /// </summary>
    private long Clock => ZNet.instance? ZNet.instance.GetTime().Ticks : 0L;

    /// <summary>
    /// For example, slot 0 maps to "botany.seed.v3" and slot 2 maps to "botany.seed.v4.2".
    /// </summary>
    private string SeedKeyFor(int i) => i == 0 ? SeedKey : "botany.seed.v4." + i;
    private string TickKeyFor(int i) => i == 0 ? TickKey : "botany.lastTicks.v4." + i;

    /// <summary>
    /// Produce first runs 4 s after start and then every 5 s for as long as the component lives.
    /// </summary>
    private void Start()
    {
        network = GetComponent<ZNetView>();
        saplings = transform.Find("BotanySaplings");
        InvokeRepeating(nameof(Produce), 4f, 5f);
    }

    /// <summary>
    /// If this pot's window is open, it is closed so the static UI state does not keep pointing at
    /// a destroyed pot.
    /// </summary>
    private void OnDestroy()
    {
        CancelInvoke(nameof(Produce));
        if (openPot == this) ClosePot();
    }

    public float GetHoverOffset() => 0f;
    public string GetHoverName() => BotanyLocalization.GameText(PotDisplayName);
    public string GetHoverText() => BotanyLocalization.GameText(PotDisplayName + "\n[<color=yellow><b>$KEY_Use</b></color>]") + " " + BotanyLocalization.Text("pot_use");

    /// <summary>
    /// Toggles the window for the local player only, and not on hold. Interacting with the pot that
    /// is already open closes it and returns true, while interacting with another pot closes the
    /// open one and opens this one. ClaimOwnership may not make this client the owner at once;
    /// Initialize then returns early, and a later Produce call retries it.
    /// </summary>
    public bool Interact(Humanoid humanoid, bool hold, bool alt)
    {
        if (hold || humanoid == null || Player.m_localPlayer == null || humanoid != Player.m_localPlayer) return false;
        if (!Owner && network != null && network.IsValid()) network.ClaimOwnership();
        if (Data == null) return false;

        // Computed before ClosePot because ClosePot clears both openPot and windowOpen.
        var shouldOpen = openPot != this || !windowOpen;
        if (openPot != null) ClosePot();
        if (shouldOpen)
        {
            // The cursor is captured before anything changes so that closing can restore it
            // exactly.
            previousLock = Cursor.lockState;
            previousCursorVisible = Cursor.visible;
            Initialize();
            Player.m_localPlayer.SetCraftingStation(null);
            if (!OpenNativeInventory())
            {
                Debug.LogWarning("[Botany Pots] Native inventory unavailable; pot UI not opened.");
                return false;
            }
            // The window state is set only after the native inventory is shown, so a failed open
            // leaves no pot marked open.
            windowOpen = true;
            openPot = this;
            SetCraftingHidden(true);
            CreateSeedPanel();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    /// <summary>
    /// Writes "v1;" followed by ordinally sorted "escapedId:count" entries, leaving out counts of
    /// zero or less. For example, {Carrot:3, Turnip:0} becomes "v1;Carrot:3", and an empty tally
    /// becomes "v1;".
    /// </summary>
    private static string Encode(Dictionary<string, int> data) => "v1;" + string.Join(";",
        data.Where(p => p.Value > 0).OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => Uri.EscapeDataString(p.Key) + ":" + p.Value).ToArray());

    /// <summary>
    /// Strict parser: it throws FormatException for a missing prefix, a record with no colon or a
    /// colon first, a count that is non-numeric or negative, or a repeated ID. Callers turn that
    /// exception into migrationFailed or an empty result.
    /// </summary>
    private static Dictionary<string, int> Decode(string raw)
    {
        if (!raw.StartsWith("v1;", StringComparison.Ordinal)) throw new FormatException("Unknown private output version");
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var record in raw.Substring(3).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Uri.EscapeDataString escapes ':' inside IDs, so the last colon is always the
            // separator. Counts of zero pass here even though Encode never writes them.
            int split = record.LastIndexOf(':');
            if (split <= 0 || !int.TryParse(record.Substring(split + 1), out int count) || count < 0)
                throw new FormatException("Invalid private output record");
            string id = Uri.UnescapeDataString(record.Substring(0, split));
            if (result.ContainsKey(id)) throw new FormatException("Duplicate private output record");
            result.Add(id, count);
        }
        return result;
    }

    /// <summary>
    /// Runs only on the owner and only until it succeeds. Once the migration flag is set, it
    /// replaces outputs with the decoded tally; before that, it imports the stored item bytes,
    /// writes the tally and then the flag. A throw on either path sets migrationFailed and leaves
    /// initialized false, so Persist writes nothing.
    /// </summary>
    private void Initialize()
    {
        if (initialized || Data == null || !Owner) return;
        var zdo = Data;
        if (zdo.GetBool(MigrationKey, false))
        {
            // outputs is replaced only after Decode returns, and initialized becomes true only
            // then.
            try { var loaded = Decode(zdo.GetString(PrivateOutputKey, "v1;")); outputs.Clear(); foreach (var pair in loaded) outputs.Add(pair.Key, pair.Value); initialized = true; }
            catch (Exception exc) { migrationFailed = true; Debug.LogError("[Botany Pots/Private] Persisted data invalid, refusing writes: " + exc); }
            return;
        }

        // One-time migration from the legacy inventory storage; legacy data is kept.
        try
        {
            // The import collects into a separate dictionary, so a throw partway through leaves
            // outputs untouched.
            var imported = new Dictionary<string, int>(StringComparer.Ordinal);
            if (!ImportLegacy(zdo, imported)) return;
            outputs.Clear();
            foreach (var pair in imported) outputs.Add(pair.Key, pair.Value);
            // The tally is written before the flag, so the flag is never set without a stored
            // tally next to it.
            zdo.Set(PrivateOutputKey, Encode(outputs));
            zdo.Set(MigrationKey, true);
            initialized = true;
            Debug.Log("[Botany Pots/Private] MIGRATED items=" + outputs.Values.Sum() + " pot=" + name);
        }
        catch (Exception exc) { migrationFailed = true; Debug.LogError("[Botany Pots/Private] Migration failed; legacy data preserved: " + exc); }
    }

    /// <summary>
    /// Finds the game's item key and a GetByteArray overload with one or two parameters that
    /// accepts it. No bytes or an empty array counts as success with nothing imported. Otherwise it
    /// loads the bytes into a temporary 10x30 inventory and sums the stack sizes per prefab ID; any
    /// missing prefab, empty stack or int overflow throws, and Initialize records that as a
    /// failure.
    /// </summary>
    private static bool ImportLegacy(ZDO zdo, Dictionary<string, int> target)
    {
        // Resolve the game's own items key through reflection.
        var zdoVars = typeof(ZDO).Assembly.GetType("ZDOVars");
        var keyField = zdoVars?.GetField("s_items", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
        object items = keyField?.GetValue(null);
        var method = typeof(ZDO).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .FirstOrDefault(m => m.Name == "GetByteArray" && m.ReturnType == typeof(byte[])
                && m.GetParameters().Length is >= 1 and <= 2 && items != null && m.GetParameters()[0].ParameterType == items.GetType());
        if (method == null) throw new MissingMethodException("ZDO.GetByteArray/ ZDOVars.s_items unavailable");
        // For the two-parameter overload, the second argument is passed as null.
        var raw = method.Invoke(zdo, method.GetParameters().Length == 1 ? new[] { items } : new object[] { items, null }) as byte[];
        if (raw == null || raw.Length == 0) return true;

        var container = new Inventory("Botany migration", null, 10, 30);
        var load = AccessTools.Method(typeof(Inventory), "Load", new[] { typeof(ZPackage) });
        if (load == null) throw new MissingMethodException("Inventory.Load(ZPackage)");
        // The package receives its own copy of the byte array.
        load.Invoke(container, new object[] { new ZPackage((byte[])raw.Clone()) });
        foreach (var stack in container.GetAllItems())
        {
            if (stack == null || stack.m_stack <= 0 || stack.m_dropPrefab == null)
                throw new FormatException("Unknown legacy output prefab; migration deferred");
            string id = stack.m_dropPrefab.name.Replace("(Clone)", "").Trim();
            target.TryGetValue(id, out int old);
            // checked raises OverflowException if a sum passes int.MaxValue, which aborts the
            // whole import.
            target[id] = checked(old + stack.m_stack);
        }
        return true;
    }

    /// <summary>
    /// Writes the full tally; it does nothing off the owner or before Initialize has succeeded.
    /// </summary>
    private void Persist()
    {
        if (!Owner || !initialized) return;
        Data.Set(PrivateOutputKey, Encode(outputs));
    }

    /// <summary>
    /// Summed anew on every read, so it includes items added earlier in the same Produce pass.
    /// </summary>
    private int Count => outputs.Values.Sum();

    /// <summary>
    /// For each slot with a seed that maps to a crop with a real item prefab, counts the whole
    /// intervals since its tick and adds them to that crop's tally. The room left under the shared
    /// maximum and a cap of 100 per slot per pass limit the amount. A missing tick, or one in the
    /// future, is set to now without producing anything.
    /// </summary>
    private void Produce()
    {
        if (!Owner || ObjectDB.instance == null || Clock <= 0L) return;
        Initialize();
        if (!initialized || migrationFailed) return;
        var zdo = Data; long now = Clock;
        // Seconds per item is read from config and clamped to at least 1 second before conversion
        // to ticks.
        long interval = TimeSpan.FromSeconds(Math.Max(1, BotanyPotsPlugin.SecondsPerItem.Value)).Ticks;
        // The cap is shared by all slots, for example 20 items × 3 slots gives 60 items in total
        // across every crop.
        int maximum = Math.Max(1, BotanyPotsPlugin.MaxOutputItems.Value) * Slots;
        bool changed = false;
        for (int slot = 0; slot < Slots; slot++)
        {
            string seed = zdo.GetString(SeedKeyFor(slot), "");
            if (string.IsNullOrEmpty(seed) || !BotanyPotsPlugin.TryGetCropForSeed(seed, out string output) || ObjectDB.instance.GetItemPrefab(output) == null) continue;
            long last = zdo.GetLong(TickKeyFor(slot), 0); if (last <= 0 || last > now) { zdo.Set(TickKeyFor(slot), now); continue; }
            // For example, with a 60 s interval and a tick 150 s ago, produced is 2, and the 30 s
            // left over stays on the clock.
            long produced = (now - last) / interval; if (produced <= 0) continue;
            // Capacity is checked against the running total, so earlier slots in this pass can
            // leave later slots no room.
            int create = (int)Math.Min(Math.Min(produced, Math.Max(0, maximum - Count)), 100L);
            // When there is no room, the tick is left unchanged, so elapsed time keeps building up
            // until space frees.
            if (create == 0) continue;
            outputs.TryGetValue(output, out int old); outputs[output] = checked(old + create);
            // If all produced items fit, the tick moves forward by exactly create intervals and
            // keeps the remainder; for example, with room 10 above, it becomes last+120 s. If
            // fewer fit, the tick jumps to now and the extra time is dropped; with room 1, one
            // item is made and 90 s are lost.
            zdo.Set(TickKeyFor(slot), create < produced ? now : last + create * interval); changed = true;
        }
        if (changed) Persist();
    }

    /// <summary>
    /// Moves single items from the tally into destination until limit items have moved, and returns
    /// that number. It persists after every item and goes on to the next crop when one stops
    /// fitting. The loop walks a snapshot because it changes outputs, and crops whose prefab is
    /// unknown are skipped.
    /// </summary>
    internal int TransferTo(Inventory destination, int limit)
    {
        if (!CanCollect || destination == null || limit <= 0 || ObjectDB.instance == null) return 0;
        int moved = 0;
        foreach (var pair in outputs.ToArray())
        {
            var prefab = ObjectDB.instance.GetItemPrefab(pair.Key); if (prefab == null) continue;
            int remaining = pair.Value;
            while (remaining > 0 && moved < limit)
            {
                if (!TryAddHarvest(destination, prefab)) break;
                remaining--; moved++; outputs[pair.Key] = remaining; Persist();
            }
            if (moved >= limit) break;
        }
        return moved;
    }

    /// <summary>
    /// When the item has no icons, or its variant indexes a real icon, it is added straight from
    /// the prefab. Otherwise a copy is added with variant 0, stack 1 and the current world level,
    /// so the stored item points at a valid icon. In both cases CanAddItem is checked first.
    /// </summary>
    private static bool TryAddHarvest(Inventory inventory, GameObject prefab)
    {
        var itemData = prefab.GetComponent<ItemDrop>()?.m_itemData;
        if (itemData == null) return false;
        var icons = itemData.m_shared.m_icons;
        if (icons == null || icons.Length == 0 || (itemData.m_variant >= 0 && itemData.m_variant < icons.Length))
            return inventory.CanAddItem(prefab, 1) && inventory.AddItem(prefab, 1);
        var output = itemData.Clone();
        output.m_dropPrefab = prefab;
        output.m_stack = 1;
        output.m_worldLevel = (byte)Game.m_worldLevel;
        output.m_variant = 0;
        return inventory.CanAddItem(output, 1) && inventory.AddItem(output);
    }

    internal int RemoteSlotCount => Slots;

    /// <summary>
    /// Access is tested at the pot's position with radius 0 through PrivateArea.CheckAccess, and it
    /// needs a live ZDO.
    /// </summary>
    internal bool HasRemoteAccess => Data != null && PrivateArea.CheckAccess(transform.position, 0f, false, false);

    /// <summary>
    /// Remote edits are refused while this pot's own window is open, so the two paths never edit
    /// the same slots at once.
    /// </summary>
    internal bool CanEditRemotely => CanCollect && !windowOpen && HasRemoteAccess;

    internal string ReadSeed(int slot) => Data?.GetString(SeedKeyFor(slot), "") ?? "";

    /// <summary>
    /// Reads the stored string rather than outputs, so it also works before Initialize or off the
    /// owner; only a FormatException is caught, and that gives an empty list.
    /// </summary>
    internal IEnumerable<KeyValuePair<string, int>> ReadHarvest()
    {
        var zdo = Data;
        if (zdo == null) return Array.Empty<KeyValuePair<string, int>>();
        try { return Decode(zdo.GetString(PrivateOutputKey, "v1;")); }
        catch (FormatException) { return Array.Empty<KeyValuePair<string, int>>(); }
    }

    /// <summary>
    /// The native drag amount is clamped to between 1 and the stack size; for example, 0 becomes 1,
    /// and 10 on a stack of 4 becomes 4. Without it, the whole stack is used.
    /// </summary>
    internal static int GetNativeSeedDragAmount(ItemDrop.ItemData seed)
    {
        var gui = InventoryGui.instance;
        if (gui != null && NativeDragAmount?.GetValue(gui) is int native) return Mathf.Clamp(native, 1, seed.m_stack);
        return seed.m_stack;
    }

    internal static void ClearNativeSeedDrag()
    {
        var gui = InventoryGui.instance;
        if (gui != null) NativeSetupDrag?.Invoke(gui, new object[] { null, null, 0 });
    }

    /// <summary>
    /// Plants one seed from source into a slot only if the slot still holds expected, and rejects
    /// replanting the same seed, ignoring case. Any seed being replaced must have a place to go
    /// before anything is taken. One seed is removed from source, the old seed is added to returns,
    /// and a failed add restores the taken seed; only after all that are the seed key and tick
    /// written.
    /// </summary>
    internal bool PlantRemotely(int slot, Inventory source, ItemDrop.ItemData item, string expected, Inventory returns)
    {
        if (!CanEditRemotely || slot < 0 || slot >= Slots || ReadSeed(slot) != expected || source == null || returns == null || item == null || item.m_stack <= 0 || !source.ContainsItem(item)) return false;
        string id = BotanySeedChest.SeedId(item);
        if (id.Length == 0 || string.Equals(id, expected, StringComparison.OrdinalIgnoreCase)) return false;

        // Take the one seed only after proving the previous seed has a real return path.
        // An empty slot needs no return item; a full player inventory blocks the swap.
        ItemDrop.ItemData returned = expected.Length > 0 ? CreateSeedReturn(expected) : null;
        // The return seed must fit in returns, except when returns is also the source and the
        // stack is exactly 1, because taking that seed frees its own cell.
        if (expected.Length > 0 && (returned == null || (!returns.CanAddItem(returned, 1) && (source != returns || item.m_stack != 1)))) return false;
        // The copy is made before the stack is reduced, so the restore path still has the seed's
        // data.
        var plantedSeed = returned != null ? item.Clone() : null;
        if (!source.RemoveItem(item, 1)) return false;
        if (returned != null && !returns.AddItem(returned))
        {
            // Restore the taken seed, preferring its original grid position.
            plantedSeed.m_stack = 1;
            if (!source.AddItem(plantedSeed, plantedSeed.m_gridPos) && !source.AddItem(plantedSeed))
                Debug.LogError("[Botany Pots] Could not restore seed after a failed remote transfer: " + id);
            return false;
        }
        // The tick is reset so the new seed starts growing from zero elapsed time.
        Data.Set(SeedKeyFor(slot), id); Data.Set(TickKeyFor(slot), Clock);
        return true;
    }

    /// <summary>
    /// Clears a slot only when it still holds expectedSeed, and only after one seed item has been
    /// added to destination, so a full destination leaves the slot unchanged.
    /// </summary>
    internal bool RemoveRemotely(int slot, string expectedSeed, Inventory destination)
    {
        if (!CanEditRemotely || slot < 0 || slot >= Slots || expectedSeed.Length == 0 || ReadSeed(slot) != expectedSeed || destination == null) return false;
        var returned = CreateSeedReturn(expectedSeed);
        if (returned == null || !destination.CanAddItem(returned, 1) || !destination.AddItem(returned)) return false;
        Data.Set(SeedKeyFor(slot), ""); Data.Set(TickKeyFor(slot), Clock);
        return true;
    }

    /// <summary>
    /// Builds a standalone single-item copy of the named prefab's item data at the current world
    /// level, or returns null if ObjectDB, the prefab or its ItemDrop is missing.
    /// </summary>
    private static ItemDrop.ItemData CreateSeedReturn(string id)
    {
        var prefab = ObjectDB.instance? ObjectDB.instance.GetItemPrefab(id) : null;
        var itemData = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.Clone() : null;
        if (itemData == null) return null;
        itemData.m_dropPrefab = prefab;
        itemData.m_stack = 1;
        itemData.m_worldLevel = (byte)Game.m_worldLevel;
        return itemData;
    }

    /// <summary>
    /// Gives one seed back to the local player; if it does not fit, one is spawned in the world one
    /// unit above the pot. An empty seed ID or an unknown prefab gives nothing back.
    /// </summary>
    private void ReturnSeed(string seed)
    {
        if (string.IsNullOrEmpty(seed) || Player.m_localPlayer == null || ObjectDB.instance == null) return;
        var prefab = ObjectDB.instance.GetItemPrefab(seed);
        if (prefab == null) return;
        var inventory = Player.m_localPlayer.GetInventory();
        if (inventory.CanAddItem(prefab, 1) && inventory.AddItem(prefab, 1)) return;
        var dropped = UnityEngine.Object.Instantiate(prefab, transform.position + Vector3.up, Quaternion.identity).GetComponent<ItemDrop>();
        if (dropped != null) dropped.m_itemData.m_stack = 1;
    }

    /// <summary>
    /// Takes one item from the first matching stack in the player's inventory, comparing names
    /// without regard to case. It writes the seed and a fresh tick, then hands back the seed it
    /// replaced. Planting the seed that is already there, or having none in the inventory, changes
    /// nothing.
    /// </summary>
    private void InstallSeed(int slot, string seed)
    {
        if (!Owner || !initialized || slot < 0 || slot >= Slots || Player.m_localPlayer == null) return;
        if (!BotanyPotsPlugin.TryGetCropForSeed(seed, out string output)) return;
        var inventory = Player.m_localPlayer.GetInventory();
        var source = inventory.GetAllItems().FirstOrDefault(x => x != null && x.m_dropPrefab != null && string.Equals(x.m_dropPrefab.name.Replace("(Clone)", "").Trim(), seed, StringComparison.OrdinalIgnoreCase));
        if (source == null) return;
        string previous = Data.GetString(SeedKeyFor(slot), "");
        if (previous == seed) return;
        inventory.RemoveItem(source, 1);
        Data.Set(SeedKeyFor(slot), seed); Data.Set(TickKeyFor(slot), Clock);
        ReturnSeed(previous);
    }

    /// <summary>
    /// Swaps the two slots, so moving onto an empty slot leaves the source empty. An empty source
    /// does nothing.
    /// </summary>
    private void MoveSeed(int from, int to)
    {
        if (!Owner || !initialized || Data == null || from < 0 || to < 0 || from >= Slots || to >= Slots || from == to) return;
        string source = Data.GetString(SeedKeyFor(from), "");
        string target = Data.GetString(SeedKeyFor(to), "");
        if (string.IsNullOrEmpty(source)) return;
        Data.Set(SeedKeyFor(to), source);
        Data.Set(SeedKeyFor(from), target);
        // Both ticks restart at now, so the moved seed and the one it swapped with begin growing
        // again from zero.
        long now = Clock;
        // Moving a seed must never turn the pot's elapsed time into a second seed.
        Data.Set(TickKeyFor(from), now);
        Data.Set(TickKeyFor(to), now);
    }

    /// <summary>
    /// Clears the slot, restarts its tick and returns the seed item to the player or the ground.
    /// </summary>
    private void RemoveSeed(int slot)
    {
        if (!Owner || !initialized || slot < 0 || slot >= Slots) return;
        string seed = ReadSeed(slot);
        if (string.IsNullOrEmpty(seed)) return;
        Data.Set(SeedKeyFor(slot), "");
        Data.Set(TickKeyFor(slot), Clock);
        ReturnSeed(seed);
    }

    /// <summary>
    /// The requested amount is clamped to between 1 and what is stored; for example, 0 of 5 gives
    /// 1, and 8 of 5 gives 5. Each item is added to the player's inventory one at a time.
    /// </summary>
    private void Take(string id, int requested)
    {
        if (!Owner || !initialized || Player.m_localPlayer == null || ObjectDB.instance == null) return;
        var prefab = ObjectDB.instance.GetItemPrefab(id);
        if (prefab == null || !outputs.TryGetValue(id, out int available)) return;
        int take = Math.Min(Math.Max(1, requested), available);
        var inventory = Player.m_localPlayer.GetInventory();
        for (int i = 0; i < take; i++)
        {
            // Only decrement after the item was actually added; stop when it does not fit.
            if (!TryAddHarvest(inventory, prefab)) break;
            outputs[id]--;
            Persist();
        }
    }

    /// <summary>
    /// While this pot is open, each frame first checks whether to close, then handles a native seed
    /// drag released over a slot, and otherwise refreshes the panel every 0.15 s while hiding the
    /// crafting panel again. Sapling scaling runs for every pot, open or not.
    /// </summary>
    private void Update()
    {
        if (openPot == this)
        {
            // Close when the native inventory is no longer visible or Escape is pressed.
            if (!InventoryGui.IsVisible() || Input.GetKeyDown(KeyCode.Escape)) ClosePot();
            // Install a natively dragged seed on mouse-up over a pot slot.
            else if (windowOpen && Input.GetMouseButtonUp(0) && GetNativeDraggedSeed() != null)
            {
                // The event passed on is null, so OnUiSlotDropped skips its button check for this
                // path.
                foreach (var uiSlot in seedUiSlots)
                    if (uiSlot != null && RectTransformUtility.RectangleContainsScreenPoint(uiSlot.GetComponent<RectTransform>(), Input.mousePosition))
                    { OnUiSlotDropped(uiSlot.Index, null); break; }
            }
            else if (windowOpen && Time.unscaledTime >= nextUiRefresh)
            {
                SetCraftingHidden(true);
                nextUiRefresh = Time.unscaledTime + 0.15f;
                RefreshSeedPanel();
            }
        }
        if (Time.time >= nextVisualUpdate) { nextVisualUpdate = Time.time + 0.5f; UpdateSapling(); }
    }

    /// <summary>
    /// Scales each sapling child by how far the matching slot has grown towards its next item, and
    /// hides the saplings of empty or unknown slots. The largest scale shrinks as slots are added,
    /// from 0.95 for one slot down to 0.34 for six or more. Only the first min(Slots, childCount)
    /// children are touched.
    /// </summary>
    private void UpdateSapling()
    {
        var zdo = Data;
        if (saplings == null || zdo == null) return;
        long now = Clock; long interval = TimeSpan.FromSeconds(Math.Max(1, BotanyPotsPlugin.SecondsPerItem.Value)).Ticks;
        float maximum = Slots == 1 ? .95f : Slots == 2 ? .67f : Slots == 3 ? .52f : Slots <= 5 ? .44f : .34f;
        for (int slot = 0; slot < Math.Min(Slots, saplings.childCount); slot++)
        {
            var sapling = saplings.GetChild(slot);
            string seed = zdo.GetString(SeedKeyFor(slot), "");
            if (string.IsNullOrEmpty(seed) || !BotanyPotsPlugin.TryGetCropForSeed(seed, out _))
            {
                if (sapling.gameObject.activeSelf) sapling.gameObject.SetActive(false);
                continue;
            }
            long last = zdo.GetLong(TickKeyFor(slot), 0);
            // Progress is the elapsed time divided by the interval, clamped to 0..1, and a missing
            // or future tick shows 0.2. Because Produce moves the tick forward, the sapling
            // shrinks back after each item.
            float progress = last > 0 && now >= last ? Mathf.Clamp01((float)((double)(now - last) / interval)) : .20f;
            // For example, one slot at half an interval gives 0.95 × lerp(0.35, 1, 0.5) = 0.95 ×
            // 0.675 ≈ 0.64.
            sapling.localScale = Vector3.one * (maximum * Mathf.Lerp(.35f, 1f, progress));
            if (!sapling.gameObject.activeSelf) sapling.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Returns the first icon of the named item prefab, or null; it is used for both seed and
    /// harvest icons.
    /// </summary>
    internal static Sprite SeedSprite(string prefabName)
    {
        if (ObjectDB.instance == null || string.IsNullOrEmpty(prefabName)) return null;
        var prefab = ObjectDB.instance.GetItemPrefab(prefabName);
        var itemDrop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared.m_icons != null && itemDrop.m_itemData.m_shared.m_icons.Length > 0
            ? itemDrop.m_itemData.m_shared.m_icons[0]
            : null;
    }

    /// <summary>
    /// Converts the sprite's texture rectangle into normalized UV coordinates, so only that
    /// sprite's area of a shared atlas texture is drawn, as a 36×36 box inset 8 and 5 px into the
    /// cell.
    /// </summary>
    private static void DrawSeedIcon(Sprite sprite, Rect cell)
    {
        if (sprite == null || sprite.texture == null) return;
        var tex = sprite.texture;
        var r = sprite.textureRect;
        Rect coords = new Rect(r.x / tex.width, r.y / tex.height, r.width / tex.width, r.height / tex.height);
        GUI.DrawTextureWithTexCoords(new Rect(cell.x + 8f, cell.y + 5f, 36f, 36f), tex, coords, true);
    }

    /// <summary>
    /// Stores the drag's origin and consumes the IMGUI event; it reads Event.current, so it only
    /// works inside an OnGUI pass.
    /// </summary>
    private void BeginSeedDrag(string seed, int sourceSlot)
    {
        if (string.IsNullOrEmpty(seed)) return;
        draggedSeed = seed; dragSourceSlot = sourceSlot; dragMoved = false; dragStart = Event.current.mousePosition; Event.current.Use();
    }

    /// <summary>
    /// A drag from the inventory (-1) installs the seed, and a drag from another slot moves it;
    /// dropping back on the same slot only clears the drag.
    /// </summary>
    private void EndSeedDragOnSlot(int slot)
    {
        if (dragSourceSlot == -2 || string.IsNullOrEmpty(draggedSeed)) return;
        if (dragSourceSlot == -1) InstallSeed(slot, draggedSeed);
        else if (dragSourceSlot != slot) MoveSeed(dragSourceSlot, slot);
        ClearSeedDrag(); Event.current.Use();
    }

    private void ClearSeedDrag() { dragSourceSlot = -2; draggedSeed = ""; dragMoved = false; }

    /// <summary>
    /// Destroys the shared panel and resets every static reference to it; setting lastUiSlotCount
    /// to -1 makes the next RefreshSeedPanel rebuild.
    /// </summary>
    private static void DestroySeedPanel()
    {
        if (seedPanel != null) UnityEngine.Object.Destroy(seedPanel);
        seedPanel = null;
        seedUiSlots.Clear();
        recoverSeedsButton = null;
        harvestRow = null; shownHarvest = null;
        lastUiSlotCount = -1;
    }

    /// <summary>
    /// Returns the first font found on any Text under the inventory, inactive ones included, for
    /// the fallback labels.
    /// </summary>
    private static Font FindUiFont(InventoryGui gui)
    {
        foreach (var text in gui.GetComponentsInChildren<Text>(true))
            if (text != null && text.font != null) return text.font;
        return null;
    }

    /// <summary>
    /// Builds a fallback legacy Text label using the font cached in seedUiFont; it does not catch
    /// raycasts.
    /// </summary>
    private static Text AddText(Transform parent, string label, int size, TextAnchor align)
    {
        var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
        go.transform.SetParent(parent, false);
        var text = go.GetComponent<Text>();
        text.font = seedUiFont;
        text.fontSize = size;
        text.alignment = align;
        text.color = new Color(.97f, .88f, .67f);
        text.raycastTarget = false;
        text.text = label;
        return text;
    }

    /// <summary>
    /// Sets min and max anchors to one point, so sizeDelta is the element's full size.
    /// </summary>
    private static void RectAt(RectTransform rt, Vector2 anchor, Vector2 pivot, Vector2 pos, Vector2 size)
    {
        rt.anchorMin = anchor; rt.anchorMax = anchor; rt.pivot = pivot;
        rt.anchoredPosition = pos; rt.sizeDelta = size;
    }

    /// <summary>
    /// Picks the first image whose name looks like a background or container and not like a slot,
    /// icon or button.
    /// </summary>
    private static Sprite FindInventoryPanelSprite(InventoryGui gui)
    {
        // Prefer the background/container image, never a slot cell or an item icon.
        foreach (var image in gui.GetComponentsInChildren<Image>(true))
        {
            if (image == null || image.sprite == null) continue;
            string name = image.name.ToLowerInvariant();
            if ((name.Contains("background") || name.Contains("container") || name.Contains("bkg") || name.Contains("panel"))
                && !name.Contains("slot") && !name.Contains("icon") && !name.Contains("button")) return image.sprite;
        }
        return null;
    }

    /// <summary>
    /// Looks in the player grid for a slot-cell image, skipping icon, durability and quality
    /// overlays by name.
    /// </summary>
    private static Sprite FindInventorySlotSprite(InventoryGui gui)
    {
        var field = AccessTools.Field(typeof(InventoryGui), "m_playerGrid");
        var source = field != null ? field.GetValue(gui) as InventoryGrid : null;
        if (source == null) return null;
        foreach (var image in source.GetComponentsInChildren<Image>(true))
        {
            if (image == null || image.sprite == null) continue;
            string name = image.name.ToLowerInvariant();
            if ((name.Contains("element") || name.Contains("slot") || name.Contains("bkg") || name.Contains("background"))
                && !name.Contains("icon") && !name.Contains("durability") && !name.Contains("quality")) return image.sprite;
        }
        return null;
    }

    /// <summary>
    /// Returns the RectTransform behind the first of the two fields that holds a value, whether
    /// that value is a GameObject or a Component.
    /// </summary>
    private static RectTransform NativeContainerRect(InventoryGui gui)
    {
        // Try m_container first, then m_containerPanel.
        var field = AccessTools.Field(typeof(InventoryGui), "m_container");
        object value = field != null ? field.GetValue(gui) : null;
        if (value == null)
        {
            field = AccessTools.Field(typeof(InventoryGui), "m_containerPanel");
            value = field != null ? field.GetValue(gui) : null;
        }
        return value is GameObject go ? go.GetComponent<RectTransform>() : value is Component component ? component.GetComponent<RectTransform>() : null;
    }

    /// <summary>
    /// Uses the panel's own image if it has a sprite. Otherwise it picks the child image with the
    /// largest area, doubled for background-like names. For example, a 300×200 "bkg" image scores
    /// 120000 and beats a plain 400×250 image at 100000.
    /// </summary>
    private static Image NativeContainerBackground(RectTransform panel)
    {
        if (panel == null) return null;
        var direct = panel.GetComponent<Image>();
        if (direct != null && direct.sprite != null) return direct;
        Image best = null; float bestScore = -1;
        foreach (var image in panel.GetComponentsInChildren<Image>(true))
        {
            if (image == null || image.sprite == null) continue;
            string name = image.name.ToLowerInvariant();
            if (name.Contains("button") || name.Contains("icon") || name.Contains("slot") || name.Contains("item") || name.Contains("grid")) continue;
            var rect = image.rectTransform;
            float score = Mathf.Abs(rect.rect.width * rect.rect.height);
            if (name.Contains("background") || name.Contains("bkg") || name.Contains("panel") || name.Contains("wood")) score *= 2f;
            if (score > bestScore) { best = image; bestScore = score; }
        }
        return best;
    }

    private static void CopyNativeContainerPosition(RectTransform from, RectTransform to)
    {
        to.anchorMin = from.anchorMin; to.anchorMax = from.anchorMax; to.pivot = from.pivot;
        to.anchoredPosition = from.anchoredPosition; to.localScale = from.localScale; to.localRotation = from.localRotation;
    }

    /// <summary>
    /// Rebuilds the shared overlay beside the player grid: background copied from the native
    /// container, title, one 56 px cell per slot, a hidden recover button and a harvest row. It
    /// returns early unless the inventory is visible, and it records the slot count before the
    /// first refresh.
    /// </summary>
    private void CreateSeedPanel()
    {
        DestroySeedPanel();
        var gui = InventoryGui.instance;
        if (gui == null || !InventoryGui.IsVisible()) return;
        var nativeContainer = NativeContainerRect(gui);
        var guiRect = gui.GetComponent<RectTransform>();
        if (guiRect == null) { Debug.LogError("[Botany Pots/UI] InventoryGui has no RectTransform"); return; }

        int columns = BotanyModels.PlantingColumns(Slots);
        // Ceiling division, so for example 5 slots in 2 columns gives 3 rows.
        int rows = (Slots + columns - 1) / columns;
        const float cellPitch = 63f;
        float chestWidth = Mathf.Max(390f, 76f + columns * cellPitch);
        // For example, 6 slots in 3 columns gives rows=2, width max(390, 265)=390 and height
        // max(270, 112+126+90)=328.
        float chestHeight = Mathf.Max(270f, 112f + rows * cellPitch + 90f);
        seedPanel = new GameObject("BotanyPrivateChestStyleSeedPanel", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        seedPanel.transform.SetParent(guiRect, false);
        var panelRect = seedPanel.GetComponent<RectTransform>();
        RectAt(panelRect, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(440f, -28f), new Vector2(chestWidth, chestHeight));
        var nativeGridField = AccessTools.Field(typeof(InventoryGui), "m_playerGrid");
        var nativeGrid = nativeGridField != null ? nativeGridField.GetValue(gui) as InventoryGrid : null;
        var nativeGridRect = nativeGrid != null ? nativeGrid.GetComponent<RectTransform>() : null;
        if (nativeGridRect != null)
        {
            // Place the panel 28px right of the player grid's top-right corner,
            // clamped inside the inventory window.
            var corners = new Vector3[4];
            nativeGridRect.GetWorldCorners(corners);
            // GetWorldCorners lists bottom-left, top-left, top-right, bottom-right, so index 2 is
            // the grid's top-right corner.
            var right = guiRect.InverseTransformPoint(corners[2]);
            float x = right.x - guiRect.rect.xMin + 28f;
            float y = right.y - guiRect.rect.yMax;
            // When the panel would cross the right edge, it shifts left to keep an 8 px margin,
            // but never past x=8.
            if (x + chestWidth > guiRect.rect.width - 8f) x = Mathf.Max(8f, guiRect.rect.width - chestWidth - 8f);
            if (y - chestHeight < -guiRect.rect.height + 8f) y = -Mathf.Max(8f, guiRect.rect.height - chestHeight - 8f);
            panelRect.anchoredPosition = new Vector2(x, y);
        }
        var backgroundSource = NativeContainerBackground(nativeContainer);
        var panelImage = seedPanel.GetComponent<Image>();
        if (backgroundSource != null)
        {
            panelImage.sprite = backgroundSource.sprite;
            panelImage.type = backgroundSource.type;
            panelImage.pixelsPerUnitMultiplier = backgroundSource.pixelsPerUnitMultiplier;
            panelImage.material = backgroundSource.material;
            panelImage.color = backgroundSource.color;
        }
        else
        {
            // Fallback when the native container has no background image.
            panelImage.sprite = FindInventoryPanelSprite(gui);
            panelImage.type = panelImage.sprite != null ? Image.Type.Sliced : Image.Type.Simple;
            panelImage.color = new Color(.30f, .20f, .13f, .98f);
        }
        panelImage.raycastTarget = true;
        seedPanel.AddComponent<BotanySeedPanelDrag>();
        // A position the player saved earlier overrides this placement entirely.
        if (savedPanelPosition.HasValue) panelRect.anchoredPosition = savedPanelPosition.Value;

        // Reuse the native container title style.
        if (gui.m_containerName != null)
        {
            // The native container-name text is cloned so the title uses the game's own font and
            // style.
            var title = UnityEngine.Object.Instantiate(gui.m_containerName, panelRect);
            title.gameObject.name = "PrivatePotChestTitle"; title.gameObject.SetActive(true);
            title.text = GetHoverName().ToUpperInvariant();
            title.alignment = TextAlignmentOptions.Center;
            title.raycastTarget = false;
            var titleRect = title.rectTransform;
            titleRect.anchorMin = new Vector2(.5f, 1f); titleRect.anchorMax = new Vector2(.5f, 1f);
            titleRect.pivot = new Vector2(.5f, 1f); titleRect.anchoredPosition = new Vector2(0f, -7f);
            titleRect.sizeDelta = new Vector2(chestWidth - 28f, 28f);
        }
        else
        {
            seedUiFont = FindUiFont(gui);
            var title = AddText(panelRect, GetHoverName().ToUpperInvariant(), 19, TextAnchor.MiddleCenter);
            RectAt(title.rectTransform, new Vector2(.5f, 1f), new Vector2(.5f, 1f), new Vector2(0f, -6f), new Vector2(chestWidth - 28f, 28f));
        }

        for (int i = 0; i < Slots; i++)
        {
            // Cells fill rows left to right, and each row is centered, including a short last row.
            int row = i / columns, colInRow = i % columns;
            int rowCount = Math.Min(columns, Slots - row * columns);
            if (Slots == 5)
            {
                // Five slots are laid out as rows of 2, 1 and 2.
                row = i < 2 ? 0 : i == 2 ? 1 : 2;
                colInRow = i < 2 ? i : i == 2 ? 0 : i - 3;
                rowCount = row == 1 ? 1 : 2;
            }
            // For example, two cells in a 390-wide panel give rowWidth 119, so the cells start at
            // x = 135.5 and 198.5.
            float rowWidth = (rowCount - 1) * cellPitch + 56f;
            float x = (chestWidth - rowWidth) * .5f + colInRow * cellPitch;
            // Rows step down 63 px starting 78 px below the top, leaving room for the title.
            float y = -78f - row * cellPitch;
            var cell = new GameObject("PrivateSeedSlot_" + i, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(BotanySeedUiSlot));
            cell.transform.SetParent(panelRect, false);
            RectAt(cell.GetComponent<RectTransform>(), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, y), new Vector2(56f, 56f));
            var image = cell.GetComponent<Image>();
            image.sprite = null;
            image.color = new Color(.40f, .29f, .15f, .98f); image.raycastTarget = true;
            var outline = cell.AddComponent<Outline>(); outline.effectColor = new Color(.10f, .06f, .02f, .95f); outline.effectDistance = new Vector2(2f, -2f);
            var slot = cell.GetComponent<BotanySeedUiSlot>(); slot.Index = i;

            // The seed is a visual overlay only; it never occupies a native container slot.
            var icon = new GameObject("SeedIcon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            icon.transform.SetParent(cell.transform, false);
            RectAt(icon.GetComponent<RectTransform>(), new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(46f, 46f));
            slot.Icon = icon.GetComponent<Image>(); slot.Icon.preserveAspect = true; slot.Icon.raycastTarget = false;

            // Slot numbering uses Valheim's Container text component; hidden if unavailable.
            if (gui.m_containerName != null)
            {
                var number = UnityEngine.Object.Instantiate(gui.m_containerName, cell.transform);
                number.text = (i + 1).ToString(); number.fontSize = 10f; number.alignment = TextAlignmentOptions.BottomRight; number.raycastTarget = false;
                var rect = number.rectTransform; rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = Vector2.zero; rect.offsetMax = Vector2.zero;
            }
            // The cell list order matches slot indices, which RefreshSeedPanel relies on to read
            // each slot's key.
            seedUiSlots.Add(slot);
        }
        var recover = new GameObject("RecoverOldSeeds", typeof(RectTransform), typeof(Image), typeof(Button));
        recover.transform.SetParent(panelRect, false);
        RectAt(recover.GetComponent<RectTransform>(), new Vector2(.5f, 0f), new Vector2(.5f, 0f), new Vector2(0f, 14f), new Vector2(255f, 30f));
        var recoverImage = recover.GetComponent<Image>();
        recoverImage.color = new Color(.45f, .34f, .19f, 1f);
        recoverSeedsButton = recover.GetComponent<Button>();
        recoverSeedsButton.targetGraphic = recoverImage;
        recoverSeedsButton.onClick.AddListener(RecoverStoredSeeds);
        if (gui.m_containerName != null)
        {
            var label = UnityEngine.Object.Instantiate(gui.m_containerName, recover.transform);
            label.gameObject.SetActive(true);
            label.text = BotanyLocalization.Text("recover_seeds"); label.fontSize = 16f; label.alignment = TextAlignmentOptions.Center; label.raycastTarget = false;
            RectAt(label.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(245f, 28f));
        }
        else
        {
            var label = AddText(recover.transform, BotanyLocalization.Text("recover_seeds"), 16, TextAnchor.MiddleCenter);
            RectAt(label.rectTransform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(245f, 28f));
        }
        // The button starts hidden; RefreshSeedPanel shows it only when seeds sit beyond the
        // current slot count.
        recover.SetActive(false);
        // The stored harvest shows in a row of cells above the recover button.
        harvestRow = new GameObject("PrivateHarvest", typeof(RectTransform)).GetComponent<RectTransform>();
        harvestRow.SetParent(panelRect, false);
        // Anchored to the bottom-left, 48 px up, which puts it just above the 30 px recover button
        // at 14 px.
        RectAt(harvestRow, Vector2.zero, Vector2.zero, new Vector2(14f, 48f), new Vector2(chestWidth - 28f, 46f));
        // This must be set before the refresh below, because RefreshSeedPanel rebuilds when the
        // count does not match.
        lastUiSlotCount = Slots;
        RefreshSeedPanel();
        // Moving the panel to the last sibling draws it above the rest of the inventory UI.
        seedPanel.transform.SetAsLastSibling();
        Debug.Log("[Botany Pots/UI] Native chest artwork copied from m_container=" + (nativeContainer != null) + " backgroundSprite=" + (panelImage.sprite != null ? panelImage.sprite.name : "none") + " panel=" + chestWidth + "x" + chestHeight + " slots=" + Slots);
    }

    private bool HasStoredSeedsOutsideCapacity()
    {
        var zdo = Data;
        if (zdo == null) return false;
        // Scans slot keys from the current capacity up to PreviousMaxSlots, for example 4 to 24
        // for a four-slot pot.
        for (int i = Slots; i < PreviousMaxSlots; i++)
            if (!string.IsNullOrEmpty(zdo.GetString(SeedKeyFor(i), ""))) return true;
        return false;
    }

    /// <summary>
    /// Each seed beyond capacity that fits goes to the player and its slot is cleared with tick 0;
    /// seeds that do not fit stay stored for a later try.
    /// </summary>
    private void RecoverStoredSeeds()
    {
        var player = Player.m_localPlayer;
        var zdo = Data;
        if (!Owner || !initialized || player == null || zdo == null || ObjectDB.instance == null) return;
        var inventory = player.GetInventory();
        for (int i = Slots; i < PreviousMaxSlots; i++)
        {
            string seed = zdo.GetString(SeedKeyFor(i), "");
            if (string.IsNullOrEmpty(seed)) continue;
            var prefab = ObjectDB.instance.GetItemPrefab(seed);
            if (prefab == null || !inventory.CanAddItem(prefab, 1) || !inventory.AddItem(prefab, 1)) continue;
            zdo.Set(SeedKeyFor(i), "");
            zdo.Set(TickKeyFor(i), 0L);
        }
        RefreshSeedPanel();
    }

    /// <summary>
    /// Rebuilds the whole panel if it is missing or the slot count changed. Otherwise it updates
    /// the seed icons, the cell colors of slots without a sprite, the recover button and, only when
    /// the stored harvest string changed, the harvest cells.
    /// </summary>
    private void RefreshSeedPanel()
    {
        if (seedPanel == null || lastUiSlotCount != Slots) { CreateSeedPanel(); return; }
        if (!initialized || Data == null) return;
        for (int i = 0; i < seedUiSlots.Count; i++)
        {
            var slot = seedUiSlots[i];
            if (slot == null) continue;
            string seed = Data.GetString(SeedKeyFor(i), "");
            var sprite = SeedSprite(seed);
            if (slot.Icon != null)
            {
                slot.Icon.sprite = sprite;
                slot.Icon.enabled = sprite != null;
            }
            var cell = slot.GetComponent<Image>();
            if (cell != null && cell.sprite == null)
                cell.color = string.IsNullOrEmpty(seed) ? new Color(.53f, .38f, .24f, 1f) : new Color(.63f, .46f, .28f, 1f);
        }
        if (recoverSeedsButton != null) recoverSeedsButton.gameObject.SetActive(Owner && HasStoredSeedsOutsideCapacity());
        // One cell per stored crop, rebuilt when the harvest changes; a click takes that crop by
        // hand until the inventory is full.
        string harvest = string.Join(";", ReadHarvest().Select(p => p.Key + ":" + p.Value));
        if (harvestRow == null || harvest == shownHarvest) return;
        shownHarvest = harvest;
        // Destroy takes effect at the end of the frame, so the old cells are still present while
        // the new ones are created.
        foreach (Transform old in harvestRow) UnityEngine.Object.Destroy(old.gameObject);
        int n = 0;
        foreach (var pair in ReadHarvest().Where(p => p.Value > 0))
        {
            string id = pair.Key; int amount = pair.Value;
            var cell = new GameObject("PrivateHarvest_" + id, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            cell.transform.SetParent(harvestRow, false);
            RectAt(cell.GetComponent<RectTransform>(), Vector2.zero, Vector2.zero, new Vector2(n++ * 50f, 0f), new Vector2(46f, 46f));
            var image = cell.GetComponent<Image>(); image.color = new Color(.40f, .29f, .15f, .98f);
            var button = cell.GetComponent<Button>(); button.targetGraphic = image;
            // The amount is captured when the cell is built, so a click asks for the whole shown
            // stack and Take stops early when the inventory fills.
            button.onClick.AddListener(() => { Take(id, amount); RefreshSeedPanel(); });
            var icon = new GameObject("HarvestIcon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            icon.transform.SetParent(cell.transform, false);
            RectAt(icon.GetComponent<RectTransform>(), new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, new Vector2(38f, 38f));
            var iconImage = icon.GetComponent<Image>(); iconImage.sprite = SeedSprite(id); iconImage.preserveAspect = true; iconImage.raycastTarget = false;
            if (InventoryGui.instance.m_containerName != null)
            {
                var count = UnityEngine.Object.Instantiate(InventoryGui.instance.m_containerName, cell.transform);
                count.text = amount.ToString(); count.fontSize = 10f; count.alignment = TextAlignmentOptions.BottomRight; count.raycastTarget = false;
                var rect = count.rectTransform; rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = Vector2.zero; rect.offsetMax = Vector2.zero;
            }
        }
    }

    /// <summary>
    /// A right-click removes the slot's seed. A left-click is ignored while a native seed drag is
    /// active, since the drop path handles it. Ctrl+left installs the first seed from the inventory
    /// into an empty slot or removes a filled one. A plain left-click on a filled slot starts an
    /// internal drag from it.
    /// </summary>
    internal static void OnUiSlotPointerDown(int slot, PointerEventData ev)
    {
        var pot = openPot;
        if (pot == null || ev == null || !pot.Owner || !pot.initialized) return;
        if (ev.button == PointerEventData.InputButton.Right) { pot.ClearSeedDrag(); pot.RemoveSeed(slot); pot.RefreshSeedPanel(); return; }
        if (ev.button != PointerEventData.InputButton.Left || GetNativeDraggedSeed() != null) return;
        pot.ClearSeedDrag();
        string stored = pot.Data.GetString(pot.SeedKeyFor(slot), "");
        if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
        {
            // Fallback shortcut to install the first inventory seed without dragging.
            if (string.IsNullOrEmpty(stored)) pot.TryInsertFirstSeed(slot); else pot.RemoveSeed(slot);
            pot.RefreshSeedPanel();
        }
        else if (!string.IsNullOrEmpty(stored)) { pot.draggedSeed = stored; pot.dragSourceSlot = slot; }
    }

    /// <summary>
    /// An internal drag from a slot moves that seed. Otherwise the seed dragged in the native
    /// inventory is installed, and the native drag is cleared only when the slot really holds that
    /// seed afterwards. A null event comes from Update.
    /// </summary>
    internal static void OnUiSlotDropped(int slot, PointerEventData ev)
    {
        var pot = openPot;
        if (pot == null || !pot.Owner || !pot.initialized || (ev != null && ev.button != PointerEventData.InputButton.Left)) return;
        if (pot.dragSourceSlot >= 0)
        { pot.MoveSeed(pot.dragSourceSlot, slot); pot.ClearSeedDrag(); }
        else
        {
            // Install the seed currently dragged in the native inventory.
            var nativeSeed = GetNativeDraggedSeed();
            if (nativeSeed != null && nativeSeed.m_dropPrefab != null)
            {
                string seed = nativeSeed.m_dropPrefab.name.Replace("(Clone)", "").Trim();
                pot.InstallSeed(slot, seed);
                if (pot.Data.GetString(pot.SeedKeyFor(slot), "") == seed && NativeSetupDrag != null)
                    try { NativeSetupDrag.Invoke(InventoryGui.instance, new object[] { null, null, 0 }); }
                    catch (Exception exc) { Debug.LogWarning("[Botany Pots/UI] Could not clear drag: " + exc.Message); }
            }
        }
        pot.RefreshSeedPanel();
    }

    /// <summary>
    /// Releasing with a native seed drag counts as a drop. Releasing on another slot finishes an
    /// internal move. Releasing without dragging cancels the drag, while a release during a drag
    /// leaves the state for the drop handler.
    /// </summary>
    internal static void OnUiSlotPointerUp(int slot, PointerEventData ev)
    {
        var pot = openPot;
        if (pot == null || ev == null || ev.button != PointerEventData.InputButton.Left) return;
        if (GetNativeDraggedSeed() != null) { OnUiSlotDropped(slot, ev); return; }
        if (pot.dragSourceSlot >= 0 && pot.dragSourceSlot != slot)
        { pot.MoveSeed(pot.dragSourceSlot, slot); pot.ClearSeedDrag(); pot.RefreshSeedPanel(); }
        else if (!ev.dragging) pot.ClearSeedDrag();
    }

    /// <summary>
    /// Installs an item quick-moved from the player grid into the first empty slot. It returns true
    /// as soon as an empty slot is found, and false for other grids, non-seed items or a full pot.
    /// </summary>
    internal static bool TryQuickSeedFromPlayer(InventoryGrid grid, ItemDrop.ItemData item)
    {
        var pot = openPot;
        // Only the player grid is handled, and only while the pot window is open.
        if (pot == null || !pot.windowOpen || !pot.Owner || !pot.initialized || grid == null || item == null || item.m_dropPrefab == null || Player.m_localPlayer == null) return false;
        var gui = InventoryGui.instance;
        if (gui == null) return false;
        var playerGridField = AccessTools.Field(typeof(InventoryGui), "m_playerGrid");
        if (playerGridField == null || playerGridField.GetValue(gui) != grid) return false;
        string id = item.m_dropPrefab.name.Replace("(Clone)", "").Trim();
        if (!BotanyPotsPlugin.TryGetCropForSeed(id, out _)) return false;
        for (int slot = 0; slot < pot.Slots; slot++)
        {
            if (string.IsNullOrEmpty(pot.Data.GetString(pot.SeedKeyFor(slot), "")))
            {
                pot.InstallSeed(slot, id);
                pot.RefreshSeedPanel();
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Fills only an empty slot, using the first crop seed in the player's inventory.
    /// </summary>
    private bool TryInsertFirstSeed(int slot)
    {
        if (!Owner || !initialized || Data == null || !string.IsNullOrEmpty(Data.GetString(SeedKeyFor(slot), "")) || Player.m_localPlayer == null) return false;
        string seed = FirstInventorySeed();
        if (seed == null) return false;
        InstallSeed(slot, seed);
        return true;
    }

    /// <summary>
    /// Scans the player's inventory in GetAllItems order and returns the first prefab ID with a
    /// positive stack that maps to a crop, or null.
    /// </summary>
    private static string FirstInventorySeed()
    {
        var player = Player.m_localPlayer;
        if (player == null) return null;
        foreach (var item in player.GetInventory().GetAllItems())
        {
            if (item?.m_dropPrefab == null || item.m_stack <= 0) continue;
            string id = item.m_dropPrefab.name.Replace("(Clone)", "").Trim();
            if (BotanyPotsPlugin.TryGetCropForSeed(id, out _)) return id;
        }
        return null;
    }

    /// <summary>
    /// Stored statically, so every later panel, for any pot, opens at this position.
    /// </summary>
    internal static void SavePanelPosition(Vector2 position) => savedPanelPosition = position;
}
