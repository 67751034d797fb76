/*
 * Runs crop production for one pot object and guards the pot's output chest. Seeds and per-slot
 * clocks live in the networked ZDO, and only the owning client edits or produces. Start finds the
 * child Container and the ZNetView, then schedules timers: the ledger baseline after 3s, a
 * production tick every 5s and a sapling refresh every 0.5s. Each tick turns elapsed game time
 * into crop items and adds them while the thread-static AuthorizedOutputInventory is set. A
 * per-prefab ledger of items the pot itself produced is saved in the ZDO, and audits log any extra
 * items as external ingress without removing them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Globalization;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using HarmonyLib;

namespace ValheimBotanyPots;

public sealed class BotanyPotProduction : MonoBehaviour
{
    /// <summary>
    /// ZDO keys. Slot 0 keeps these older seed and clock keys, while higher slots use the "v4."
    /// keys built by KeyForSeed and KeyForTick.
    /// </summary>
    private const string OldCropKey = "botany.crop";
    private const string LastTickKey = "botany.lastTicks";
    private const string SeedKey = "botany.seed.v3";
    private const string MigrateKey = "botany.seedSlotMigrated.v3";
    /// <summary>
    /// Values below 1 still act as one slot, because every slot loop uses SlotCount.
    /// </summary>
    public int SeedSlotCapacity = 1;
    /// <summary>
    /// Starts at -1 so the first UpdateSapling always applies a scale, since real progress lies in
    /// 0..1 and differs by more than 0.005.
    /// </summary>
    private float lastSaplingProgress = -1f;

    private Container chest;
    /// <summary>
    /// Registries shared by every pot, filled by BindOutput and emptied by UnbindOutput, that map
    /// an output Inventory instance to the pot that owns it.
    /// </summary>
    internal static readonly HashSet<Inventory> ManagedOutputInventories = new HashSet<Inventory>();
    internal static readonly Dictionary<Inventory, BotanyPotProduction> OwnersByInventory = new Dictionary<Inventory, BotanyPotProduction>();
    /// <summary>
    /// Each thread has its own value. ProductionTick sets it only around CanAddItem/AddItem, and
    /// MayWriteOutput checks it by reference to tell the pot's own writes apart from other writes.
    /// </summary>
    [ThreadStatic]
    internal static Inventory AuthorizedOutputInventory;
    private ZNetView view;
    private Transform sapling;
    /// <summary>
    /// Looked up once through reflection. If Container has no parameterless Save, this is null and
    /// PersistProducedOutput logs a single error instead of saving.
    /// </summary>
    private static readonly MethodInfo NativeContainerSave = AccessTools.Method(typeof(Container), "Save", Type.EmptyTypes);
    private bool didLogSaplingStatus;
    private bool producingTick;
    private bool loggedSaveMethodMissing;
    private bool loggedFirstSave;
    private string lastObservedSnapshot;
    private Inventory lastObservedInstance;
    private const string OutputAuthorityKey = "botany.outputAuthority.v1";
    /// <summary>
    /// Per-prefab count of items the pot may hold as its own production. It rises when a tick adds
    /// items and falls when an audit sees fewer items.
    /// </summary>
    private readonly Dictionary<string, int> authorizedOutputLedger = new Dictionary<string, int>(StringComparer.Ordinal);
    /// <summary>
    /// Holds at most the last 12 access origins, listed as candidates when an ingress is logged.
    /// </summary>
    private readonly Queue<string> recentInventoryAccesses = new Queue<string>();
    private bool outputAuthorityDirty;
    private bool outputLedgerInitialized;
    private Inventory outputLedgerInventory;
    private string lastIngressReport;
    /// <summary>
    /// Audits and access tracking do nothing until InitializeOutputLedger has set this.
    /// </summary>
    private bool baselineReady;
    private float baselineReadyAt;
    private string previousAccessSource;
    private float lastAccessCapture;

    internal int SlotCount => Math.Max(1, SeedSlotCapacity);
    internal Inventory OutputInventory => chest == null ? null : chest.GetInventory();
    /// <summary>
    /// True only for the owning client of a valid view whose chest has an inventory.
    /// </summary>
    internal bool CanSiloCollect => view != null && view.IsValid() && view.IsOwner() && chest != null && chest.GetInventory() != null;
    internal void NotifySiloWithdrawal()
    {
        // A withdrawal lowers counts, and the audit then shrinks the ledger to match and persists
        // it.
        if (chest != null) AuditOutputIngress(chest.GetInventory(), "SILO_WITHDRAWAL");
    }

    /// <summary>
    /// Binding again replaces the owner recorded for that inventory; the set ignores the duplicate.
    /// </summary>
    internal static void BindOutput(Inventory inv, BotanyPotProduction pot)
    {
        if (inv == null || pot == null) return;
        ManagedOutputInventories.Add(inv);
        OwnersByInventory[inv] = pot;
    }

    /// <summary>
    /// Removes the binding only when this pot is still the recorded owner, so a stale pot cannot
    /// clear a binding another pot took over.
    /// </summary>
    internal static void UnbindOutput(Inventory inv, BotanyPotProduction pot)
    {
        if (inv == null) return;
        if (OwnersByInventory.TryGetValue(inv, out BotanyPotProduction owner) && owner == pot)
        {
            OwnersByInventory.Remove(inv);
            ManagedOutputInventories.Remove(inv);
        }
    }

    internal static bool MayWriteOutput(Inventory inventory)
    {
        return inventory != null && ReferenceEquals(AuthorizedOutputInventory, inventory);
    }

    /// <summary>
    /// Runs once, 3s after Start, one second before the first production tick. If the ZDO holds no
    /// valid ledger, whatever the chest already contains is trusted as authorized and saved.
    /// baselineReady is set even when the ZDO is unavailable.
    /// </summary>
    private void InitializeOutputLedger()
    {
        if (chest == null || chest.GetInventory() == null) return;
        var inv = chest.GetInventory();
        var zdo = ReadyZdo();
        string raw = zdo?.GetString(OutputAuthorityKey, "") ?? "";
        if (string.IsNullOrEmpty(raw) || !TryRestoreOutputAuthority(raw, inv))
        {
            CommitAuthorizedProduction(inv);
            if (zdo != null) PersistOutputAuthority(zdo);
            BotanyDeepTrace.Log("AUTHORITY_MIGRATION", $"trustedExistingItems={BotanyDeepTrace.Snapshot(inv)} {BotanyDeepTrace.Pot(this)}");
        }
        baselineReady = true;
        baselineReadyAt = Time.realtimeSinceStartup;
        BotanyDeepTrace.Log("LEDGER_BASELINE_READY", $"initialItems={BotanyDeepTrace.Snapshot(chest.GetInventory())} {BotanyDeepTrace.Pot(this)}");
    }

    /// <summary>
    /// Parses the "v1;" format written by PersistOutputAuthority, for example
    /// "v1;Carrot:12;Blueberries:3" becomes Carrot=12 and Blueberries=3. Any malformed entry, empty
    /// name, negative or unparsable count, or repeated name rejects the whole string. The ledger is
    /// only replaced after every entry parses, and "v1;" alone restores an empty ledger.
    /// </summary>
    private bool TryRestoreOutputAuthority(string raw, Inventory inv)
    {
        try
        {
            if (!raw.StartsWith("v1;", StringComparison.Ordinal)) return false;
            var parsed = new Dictionary<string, int>(StringComparer.Ordinal);
            var entries = raw.Substring(3).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string entry in entries)
            {
                // LastIndexOf splits at the final colon. A result of 0 or less means a missing
                // colon or an empty name.
                int split = entry.LastIndexOf(':');
                if (split <= 0) return false;
                string prefab = Uri.UnescapeDataString(entry.Substring(0, split));
                if (string.IsNullOrEmpty(prefab)) return false;
                // NumberStyles.None allows digits only, so signs, spaces and separators fail the
                // parse.
                if (!int.TryParse(entry.Substring(split + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int count) || count < 0) return false;
                if (parsed.ContainsKey(prefab)) return false;
                parsed[prefab] = count;
            }
            authorizedOutputLedger.Clear();
            foreach (var item in parsed) authorizedOutputLedger[item.Key] = item.Value;
            outputLedgerInitialized = true;
            outputLedgerInventory = inv;
            outputAuthorityDirty = false;
            lastIngressReport = null;
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[Botany Pots/Ledger] Invalid output authority data: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Only the owner writes. Entries are sorted with ordinal comparison and zero counts are left
    /// out, so equal ledgers give identical strings. The ZDO is only set when the string changes,
    /// but the dirty flag is cleared either way.
    /// </summary>
    private void PersistOutputAuthority(ZDO zdo)
    {
        if (zdo == null || view == null || !view.IsValid() || !view.IsOwner() || !outputLedgerInitialized) return;
        var entries = authorizedOutputLedger
            .OrderBy(x => x.Key, StringComparer.Ordinal)
            .Where(x => x.Value > 0)
            .Select(x => Uri.EscapeDataString(x.Key) + ":" + x.Value.ToString(CultureInfo.InvariantCulture));
        string value = "v1;" + string.Join(";", entries.ToArray());
        if (zdo.GetString(OutputAuthorityKey, "") != value) zdo.Set(OutputAuthorityKey, value);
        outputAuthorityDirty = false;
    }

    private void FlushOutputAuthority()
    {
        if (!outputAuthorityDirty || view == null || !view.IsValid() || !view.IsOwner()) return;
        PersistOutputAuthority(view.GetZDO());
    }

    /// <summary>
    /// A repeat of the same origin within one second is dropped, so a burst of identical calls
    /// records a single entry.
    /// </summary>
    internal void TrackInventoryAccess(string origin)
    {
        if (!baselineReady || string.IsNullOrEmpty(origin)) return;
        if (origin == previousAccessSource && Time.realtimeSinceStartup - lastAccessCapture < 1f) return;
        previousAccessSource = origin;
        lastAccessCapture = Time.realtimeSinceStartup;
        recentInventoryAccesses.Enqueue(origin);
        while (recentInventoryAccesses.Count > 12) recentInventoryAccesses.Dequeue();
    }

    internal void AuditAtSaveBoundary()
    {
        if (baselineReady && chest != null) AuditOutputIngress(chest.GetInventory(), "CONTAINER_SAVE");
    }

    internal void AuditAtInventoryChanged(Inventory inventory)
    {
        // Changes made while the production tick holds the write authorization for this inventory
        // are not audited here.
        if (baselineReady && !MayWriteOutput(inventory)) AuditOutputIngress(inventory, "INVENTORY_CHANGED");
    }

    /// <summary>
    /// Sums stack sizes per prefab name with any "(Clone)" suffix removed. For example, stacks of
    /// 10 and 5 Carrot give Carrot=15. Null items, items without a drop prefab and empty stacks are
    /// skipped.
    /// </summary>
    private static Dictionary<string, int> CountOutputItems(Inventory inv)
    {
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        if (inv == null) return counts;
        foreach (ItemDrop.ItemData item in inv.GetAllItems())
        {
            if (item == null || item.m_dropPrefab == null || item.m_stack <= 0) continue;
            string prefab = item.m_dropPrefab.name.Replace("(Clone)", "").Trim();
            counts.TryGetValue(prefab, out int count);
            counts[prefab] = count + item.m_stack;
        }
        return counts;
    }

    /// <summary>
    /// Overwrites the ledger with the inventory's current counts, which accepts everything present
    /// as produced by the pot.
    /// </summary>
    private void CommitAuthorizedProduction(Inventory inv)
    {
        if (inv == null) return;
        var counts = CountOutputItems(inv);
        authorizedOutputLedger.Clear();
        foreach (var item in counts)
        {
            authorizedOutputLedger[item.Key] = item.Value;
        }
        outputLedgerInitialized = true;
        outputLedgerInventory = inv;
        lastIngressReport = null;
    }

    /// <summary>
    /// Credits the ledger with at most `produced` items, taken from per-prefab increases since
    /// `before`. Example: before Carrot=4, now Carrot=7, produced=3 gives Carrot +3. When several
    /// prefabs rose, increases are credited in enumeration order until the total is used. A ledger
    /// bound to another inventory, or none at all, is first reseeded from `before`.
    /// </summary>
    private void RecordAuthorizedProductionDelta(Inventory inv, Dictionary<string, int> before, int produced)
    {
        if (inv == null || produced <= 0) return;
        if (!outputLedgerInitialized || !ReferenceEquals(outputLedgerInventory, inv))
        {
            authorizedOutputLedger.Clear();
            if (before != null)
                foreach (var item in before) authorizedOutputLedger[item.Key] = item.Value;
            outputLedgerInitialized = true;
            outputLedgerInventory = inv;
        }

        int remaining = produced;
        foreach (var item in CountOutputItems(inv))
        {
            if (remaining <= 0) break;
            int beforeCount = 0;
            if (before != null) before.TryGetValue(item.Key, out beforeCount);
            int actualDelta = Math.Max(0, item.Value - beforeCount);
            if (actualDelta == 0) continue;
            int credited = Math.Min(actualDelta, remaining);
            authorizedOutputLedger.TryGetValue(item.Key, out int ledger);
            authorizedOutputLedger[item.Key] = ledger + credited;
            outputAuthorityDirty = true;
            remaining -= credited;
        }
    }

    /// <summary>
    /// Example: ledger Carrot=10 and chest Carrot=13 reports "Carrot+3" and keeps the extra items.
    /// A chest holding Carrot=6 lowers the ledger to 6, so anything added back later counts as
    /// external. The same report is logged only once in a row, and a clean audit resets that
    /// memory.
    /// </summary>
    private void AuditOutputIngress(Inventory inv, string boundary = "PERIODIC")
    {
        if (inv == null || !baselineReady) return;
        var current = CountOutputItems(inv);
        // When the chest hands out a new Inventory instance, the existing ledger is kept and
        // compared against it. Before the ledger exists, InitializeOutputLedger decides the
        // baseline.
        if (!outputLedgerInitialized || !ReferenceEquals(outputLedgerInventory, inv))
        {
            outputLedgerInventory = inv;
            // Initialization owns the bootstrap/migration baseline.
            if (!outputLedgerInitialized) return;
        }
        var excess = new List<string>();
        foreach (var item in current)
        {
            authorizedOutputLedger.TryGetValue(item.Key, out int allowed);
            if (item.Value > allowed) excess.Add(item.Key + "+" + (item.Value - allowed));
        }
        foreach (string prefab in authorizedOutputLedger.Keys.ToList())
        {
            current.TryGetValue(prefab, out int actual);
            if (actual < authorizedOutputLedger[prefab])
            {
                authorizedOutputLedger[prefab] = actual;
                outputAuthorityDirty = true;
            }
        }
        FlushOutputAuthority();
        if (excess.Count == 0)
        {
            lastIngressReport = null;
            return;
        }
        string report = string.Join(",", excess.ToArray());
        if (report != lastIngressReport)
        {
            lastIngressReport = report;
            string recent = recentInventoryAccesses.Count > 0 ? string.Join(" >> ", recentInventoryAccesses.ToArray()) : "no_access_trace";
            string stack = BotanyDeepTrace.ShortCallPath();
            Debug.LogWarning($"[Botany Pots/Ledger] EXTERNAL_INGRESS_DETECTED pot={gameObject.name} items={report} boundary={boundary} {stack} policy=preserve_items_no_destructive_rollback");
            BotanyDeepTrace.Log("EXTERNAL_INGRESS_DETECTED", $"items={report} boundary={boundary} candidates={recent} {stack} {BotanyDeepTrace.Pot(this)}");
            BotanyDeepTrace.Log("INGRESS_SOURCE_CANDIDATES", $"boundary={boundary} recentListAccess={recent} {BotanyDeepTrace.Pot(this)}");
        }
    }

    /// <summary>
    /// Only scheduled when deep tracing is enabled. Each run audits, rebinds the registries if the
    /// chest replaced its Inventory instance, and logs content transitions.
    /// </summary>
    private void ObserveOutputInventory()
    {
        if (chest == null) return;
        var inv = chest.GetInventory();
        AuditOutputIngress(inv);
        if (inv != null && !ManagedOutputInventories.Contains(inv))
        {
            // The previous instance is released only when this pot still owns it, as UnbindOutput
            // checks.
            if (lastObservedInstance != null && !ReferenceEquals(lastObservedInstance, inv)) UnbindOutput(lastObservedInstance, this);
            BindOutput(inv, this);
        }
        if (!BotanyDeepTrace.Enabled) { lastObservedInstance = inv; return; }
        string snap = BotanyDeepTrace.Snapshot(inv);
        if (lastObservedSnapshot != null && (!ReferenceEquals(lastObservedInstance, inv) || lastObservedSnapshot != snap))
            BotanyDeepTrace.Log("POT_INVENTORY_TRANSITION", $"old={lastObservedSnapshot} new={snap} instanceReplaced={!ReferenceEquals(lastObservedInstance, inv)} {BotanyDeepTrace.Pot(this)}");
        var oldInv = lastObservedInstance;
        lastObservedSnapshot = snap;
        lastObservedInstance = inv;
        if (inv != null && !ManagedOutputInventories.Contains(inv))
        {
            if (oldInv != null && !ReferenceEquals(oldInv, inv)) UnbindOutput(oldInv, this);
            BindOutput(inv, this);
            BotanyDeepTrace.Log("OUTPUT_INVENTORY_REGISTER", BotanyDeepTrace.Pot(this));
        }
    }

    /// <summary>
    /// Runs only on the owner after at least one item was added, and calls Container.Save through
    /// reflection so the new items are written right away. Only the first save per pot is logged at
    /// normal level.
    /// </summary>
    private void PersistProducedOutput(Inventory inventory, int itemsAdded)
    {
        if (itemsAdded <= 0 || chest == null || inventory == null)
            return;
        if (view == null || !view.IsValid() || !view.IsOwner())
            return;

        int inventoryBefore = OutputCount(inventory);
        BotanyDeepTrace.Log("SAVE_BEFORE", $"added={itemsAdded} {BotanyZdoStorageTrace.State(chest)}");
        if (NativeContainerSave == null)
        {
            if (!loggedSaveMethodMissing)
            {
                loggedSaveMethodMissing = true;
                Debug.LogError($"[Botany Pots/Storage] Container.Save unavailable; output persistence not verified: {gameObject.name}");
            }
            return;
        }
        NativeContainerSave.Invoke(chest, null);
        BotanyDeepTrace.Log("SAVE_AFTER", $"added={itemsAdded} {BotanyZdoStorageTrace.State(chest)}");
        if (!loggedFirstSave)
        {
            loggedFirstSave = true;
            Debug.Log($"[Botany Pots/Storage] explicitSave pot={gameObject.name} newItems={itemsAdded} inventoryBefore={inventoryBefore} inventoryAfter={OutputCount(inventory)} owner={view.IsOwner()}");
        }
    }

    /// <summary>
    /// Counters shared by every pot, summed over a reporting window of about 60 seconds.
    /// </summary>
    private static int livePots;
    private static long sampledOwnerTicks;
    private static long sampledSeedChecks;
    private static long sampledProducedItems;
    private static long sampledTickTime;
    private static long slowestTickTime;
    private static long sampledErrors;
    private static float sampleStartedAt = -1f;

    /// <summary>
    /// Adds one tick's figures when perf diagnostics are enabled. The first call only opens the
    /// window. After 60 seconds it logs totals and resets. Stopwatch ticks turn into milliseconds
    /// by 1000/Frequency; with a 10,000,000 Hz frequency, 25,000 ticks become 2.5 ms.
    /// </summary>
    private static void RecordPerformance(long startTimestamp, int checkedSeeds, int addedItems, bool errored)
    {
        if (BotanyPotsPlugin.PerfDiagnostics == null || !BotanyPotsPlugin.PerfDiagnostics.Value) return;
        long elapsed = Stopwatch.GetTimestamp() - startTimestamp;
        sampledOwnerTicks++;
        sampledSeedChecks += checkedSeeds;
        sampledProducedItems += addedItems;
        sampledTickTime += elapsed;
        if (elapsed > slowestTickTime) slowestTickTime = elapsed;
        if (errored) sampledErrors++;

        float now = Time.realtimeSinceStartup;
        if (sampleStartedAt < 0f) { sampleStartedAt = now; return; }
        if (now - sampleStartedAt < 60f) return;
        double toMs = 1000.0 / Stopwatch.Frequency;
        double avg = sampledOwnerTicks > 0 ? sampledTickTime * toMs / sampledOwnerTicks : 0.0;
        double maximum = slowestTickTime * toMs;
        Debug.Log($"[Botany Pots/Perf] window={(now - sampleStartedAt):F1}s loadedPots={livePots} ownerTicks={sampledOwnerTicks} seedsChecked={sampledSeedChecks} itemsAdded={sampledProducedItems} avgTickMs={avg:F3} maxTickMs={maximum:F3} errors={sampledErrors}");
        sampleStartedAt = now;
        sampledOwnerTicks = sampledSeedChecks = sampledProducedItems = sampledTickTime = slowestTickTime = sampledErrors = 0;
    }

    private void Start()
    {

        chest = GetComponentInChildren<Container>(true);
        // The output is bound right away, so inventory hooks know the owner before the delayed
        // ledger setup runs.
        if (chest != null && chest.GetInventory() != null) BindOutput(chest.GetInventory(), this);
        view = GetComponent<ZNetView>();
        livePots++;
        BotanyDeepTrace.Log("POT_START", BotanyDeepTrace.Pot(this));
        // Needs the view assigned just above, since it returns unless this client owns the object.
        RecoverRemovedSeedSlots();
        sapling = transform.Find("BotanySaplingVisual");
        if (sapling == null)
        {
            Debug.LogWarning("[Botany Pots] Native sapling visual missing on this pot; no magenta fallback will be spawned.");
        }
        PositionSaplingAtOpening();

        InvokeRepeating(nameof(ProductionTick), 4f, 5f);
        InvokeRepeating(nameof(UpdateSapling), 0.5f, 0.5f);
        Invoke(nameof(InitializeOutputLedger), 3f);
        if (BotanyDeepTrace.Enabled) InvokeRepeating(nameof(ObserveOutputInventory), 3.5f, 0.5f);
    }

    // Vanilla pots do not share a single pedestal Y.
    // Measure the pot's own geometry, ignore the sapling itself,
    // and clamp to a practical range; the sapling sits just above the highest point.
    private void PositionSaplingAtOpening()
    {
        if (sapling == null) return;

        float containmentTop = float.NegativeInfinity;
        int measured = 0;
        foreach (var renderer in GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null || renderer.transform.IsChildOf(sapling)) continue;
            var bounds = renderer.bounds;
            var size = bounds.size;
            if (size.sqrMagnitude <= 0.0000001f) continue;

            // Renderer tops in pot-local space outside -0.05..1.5 are ignored. Example: a highest
            // top of 0.9 clamps to 0.75, placing the sapling at 0.765. With no usable renderer the
            // default 0.32 gives 0.335.
            float top = transform.InverseTransformPoint(new Vector3(bounds.center.x, bounds.max.y, bounds.center.z)).y;
            if (top <= -0.05f || top >= 1.5f) continue;
            containmentTop = Mathf.Max(containmentTop, top);
            measured++;
        }

        float y = measured > 0 ? Mathf.Clamp(containmentTop, 0.18f, 0.75f) : 0.32f;
        sapling.localPosition = new Vector3(0f, y + 0.015f, 0f);
        sapling.localRotation = Quaternion.identity;
        Debug.Log($"[Botany Pots] sapling placed at local Y={sapling.localPosition.y:F3} (pot renderers={measured})");
    }

    private void OnDestroy()
    {
        BotanyDeepTrace.Log("POT_DESTROY", BotanyDeepTrace.Pot(this));
        // Clamped at zero so the perf log's loaded-pot count never goes negative.
        livePots = Math.Max(0, livePots - 1);
        // Remove this exact object's bindings when Unity destroys it so every managed
        // inventory eventually has a live cleanup path.
        if (chest != null && chest.GetInventory() != null) UnbindOutput(chest.GetInventory(), this);
        CancelInvoke(nameof(ProductionTick));
        CancelInvoke(nameof(UpdateSapling));
        CancelInvoke(nameof(ObserveOutputInventory));
        CancelInvoke(nameof(InitializeOutputLedger));
    }

    /// <summary>
    /// Maps the current slot count to a larger count that some pots may still hold seeds for: 3 to
    /// 5, 4 to 7, 5 to 10, 10 to 25. Any other count does nothing. Example: 3 slots checks keys 3
    /// and 4. Each seed found drops as a world item in front of the pot, and its seed and clock
    /// keys are cleared.
    /// </summary>
    private void RecoverRemovedSeedSlots()
    {
        if (view == null || !view.IsValid() || !view.IsOwner()) return;
        // Refund seeds left in slots beyond the current capacity, once per pot.
        int capacity = SlotCount;
        switch (capacity)
        {
            case 3: capacity = 5; break;
            case 4: capacity = 7; break;
            case 5: capacity = 10; break;
            case 10: capacity = 25; break;
            default: return;
        }
        var zdo = view.GetZDO();
        if (zdo == null || zdo.GetBool("botany.seedResizeDone.v054", false)) return;
        bool allRemovedSeedsReturned = true;
        for (int removed = SlotCount; removed < capacity; removed++)
        {
            string seedKey = "botany.seed.v4." + removed;
            string seed = zdo.GetString(seedKey, "");
            if (string.IsNullOrEmpty(seed)) continue;
            GameObject seedPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(seed) : null;
            if (seedPrefab == null)
            {
                allRemovedSeedsReturned = false;
                continue;
            }
            // Each refunded seed spawns 0.12 further forward than the last, so the drops do not
            // stack on one spot.
            UnityEngine.Object.Instantiate(seedPrefab,
                transform.position + Vector3.up + transform.forward * (0.5f + (removed - SlotCount) * 0.12f),
                Quaternion.identity);
            zdo.Set(seedKey, "");
            zdo.Set("botany.lastTicks.v4." + removed, 0L);
            Debug.Log($"[Botany Pots] Refunded removed seed slot {removed + 1} of {gameObject.name}");
        }
        // Set only if every stored seed resolved to a prefab. Otherwise the unresolved slots are
        // retried on a later Start.
        if (allRemovedSeedsReturned) zdo.Set("botany.seedResizeDone.v054", true);
    }

    private ZDO ReadyZdo() => view != null && view.IsValid() ? view.GetZDO() : null;
    /// <summary>
    /// Returns 0 without a ZNet instance. ProductionTick stops on 0, so no slot clock gets written
    /// from it.
    /// </summary>
    private static long NowTicks() => ZNet.instance == null ? 0 : ZNet.instance.GetTime().Ticks;

    /// <summary>
    /// Runs once per ZDO on the owner. An old crop value is kept only if the seedMode.v2 flag is
    /// set and SeedForCrop returns a seed, which is written to slot 0. The old key is always
    /// cleared and the done flag set.
    /// </summary>
    private void Migrate(ZDO zdo)
    {
        if (zdo == null || !view.IsOwner() || zdo.GetBool(MigrateKey, false)) return;
        string migratedSeed = BotanyPotsPlugin.SeedForCrop(
            zdo.GetBool("botany.seedMode.v2", false) ? zdo.GetString(OldCropKey, "") : "");
        if (!string.IsNullOrEmpty(migratedSeed)) zdo.Set(SeedKey, migratedSeed);
        zdo.Set(OldCropKey, "");
        zdo.Set(MigrateKey, true);
    }

    // Existing slot 0 retains the historical key.
    private string KeyForSeed(int slot) => slot == 0 ? SeedKey : "botany.seed.v4." + slot;
    private string KeyForTick(int slot) => slot == 0 ? LastTickKey : "botany.lastTicks.v4." + slot;

    /// <summary>
    /// Out-of-range slots and an unavailable ZDO both read as no seed ("").
    /// </summary>
    internal string GetInstalledSeed(int slot)
    {
        if (slot < 0 || slot >= SlotCount) return "";
        ZDO zdo = ReadyZdo();
        return zdo != null ? zdo.GetString(KeyForSeed(slot), "") : "";
    }

    /// <summary>
    /// Reads slot 0 only. CurrentCrop is the crop mapped from that seed, or "" if there is none.
    /// </summary>
    internal string InstalledSeed
    {
        get { ZDO zdo = ReadyZdo(); return zdo != null ? zdo.GetString(SeedKey, "") : ""; }
    }
    internal string CurrentCrop => BotanyPotsPlugin.TryGetCropForSeed(InstalledSeed, out var crop) ? crop : "";

    /// <summary>
    /// Editing needs ownership, an open chest and the local player, so seeds change only from the
    /// owning client's UI.
    /// </summary>
    private bool CanEdit(Player player)
    {
        return ReadyZdo() != null
            && view.IsOwner()
            && chest != null
            && chest.IsInUse()
            && player != null
            && player == Player.m_localPlayer;
    }

    internal bool InstallSeed(Player player, string seedPrefab) { return InstallSeed(player, seedPrefab, 0); }

    /// <summary>
    /// Installing the seed already in the slot succeeds without taking an item. The first inventory
    /// item whose prefab name matches, ignoring case, loses one from its stack. The slot clock
    /// restarts at now, so the new crop begins with no progress, and any replaced seed goes back to
    /// the player.
    /// </summary>
    internal bool InstallSeed(Player player, string seedPrefab, int slot)
    {
        if (slot < 0 || slot >= SlotCount || !CanEdit(player)) return false;
        if (!BotanyPotsPlugin.TryGetCropForSeed(seedPrefab, out _)) return false;
        var zdo = ReadyZdo();
        Migrate(zdo);
        if (GetInstalledSeed(slot) == seedPrefab) return true;

        var inventory = player.GetInventory();
        ItemDrop.ItemData selected = null;
        foreach (var item in inventory.GetAllItems())
        {
            if (string.Equals(item.m_dropPrefab == null ? "" : item.m_dropPrefab.name.Replace("(Clone)", "").Trim(),
                              seedPrefab, StringComparison.OrdinalIgnoreCase))
            {
                selected = item;
                break;
            }
        }
        if (selected == null) return false;

        string old = GetInstalledSeed(slot);
        inventory.RemoveItem(selected, 1);
        zdo.Set(KeyForSeed(slot), seedPrefab);
        zdo.Set(KeyForTick(slot), NowTicks());
        ReturnSeed(player, old);
        BotanyDeepTrace.Log("SEED_INSTALL", $"slot={slot} new={seedPrefab} old={old} {BotanyDeepTrace.Pot(this)}");
        return true;
    }

    internal bool RemoveSeed(Player player) { return RemoveSeed(player, 0); }

    /// <summary>
    /// Fails on an empty slot. Otherwise the slot is cleared, its clock reset and the seed given
    /// back.
    /// </summary>
    internal bool RemoveSeed(Player player, int slot)
    {
        if (slot < 0 || slot >= SlotCount || !CanEdit(player)) return false;
        var zdo = ReadyZdo();
        Migrate(zdo);
        string old = GetInstalledSeed(slot);
        if (string.IsNullOrEmpty(old)) return false;
        zdo.Set(KeyForSeed(slot), "");
        zdo.Set(KeyForTick(slot), NowTicks());
        ReturnSeed(player, old);
        BotanyDeepTrace.Log("SEED_REMOVE", $"slot={slot} old={old} {BotanyDeepTrace.Pot(this)}");
        return true;
    }

    /// <summary>
    /// Puts one seed in the player's inventory when there is room. Otherwise it spawns a
    /// single-item drop in front of and above the pot.
    /// </summary>
    private void ReturnSeed(Player player, string seedPrefab)
    {
        if (string.IsNullOrEmpty(seedPrefab) || ObjectDB.instance == null) return;
        GameObject prefab = ObjectDB.instance.GetItemPrefab(seedPrefab);
        if (prefab == null) return;

        var inventory = player.GetInventory();
        if (inventory.CanAddItem(prefab, 1) && inventory.AddItem(prefab, 1)) return;

        var dropped = UnityEngine.Object.Instantiate(prefab,
            transform.position + Vector3.up * 0.75f + transform.forward * 0.4f,
            Quaternion.identity).GetComponent<ItemDrop>();
        if (dropped != null) dropped.m_itemData.m_stack = 1;
    }

    /// <summary>
    /// Total of all stack sizes across every prefab, used for the capacity check.
    /// </summary>
    private int OutputCount(Inventory inventory)
    {
        int count = 0;
        foreach (var item in inventory.GetAllItems()) count += item.m_stack;
        return count;
    }

    /// <summary>
    /// A missing chest or inventory counts as full. Example: MaxOutputItems 50 with 3 slots is full
    /// at 150 items.
    /// </summary>
    private bool IsOutputFull()
    {
        if (chest == null || chest.GetInventory() == null) return true;
        var inv = chest.GetInventory();
        return OutputCount(inv) >= Math.Max(1, BotanyPotsPlugin.MaxOutputItems.Value) * SlotCount;
    }

    /// <summary>
    /// The producingTick flag stops a nested call while a tick is running. Only the owner with a
    /// valid ZDO, chest and ObjectDB produces. The chest counts taken before any slot runs later
    /// let the ledger credit only what this tick added.
    /// </summary>
    private void ProductionTick()
    {
        if (producingTick) return;
        var zdo = ReadyZdo();
        if (zdo == null || !view.IsOwner() || chest == null || ObjectDB.instance == null)
            return;
        producingTick = true;
        BotanyDeepTrace.Log("TICK_BEGIN", BotanyDeepTrace.Pot(this));

        long timerStart = Stopwatch.GetTimestamp();
        int checkedSeeds = 0, addedItems = 0;
        bool errored = false;
        try
        {
            Migrate(zdo);
            var inv = chest.GetInventory();
            if (inv == null) return;
            var before = CountOutputItems(inv);
            long now = NowTicks();
            if (now == 0) return;
            // SecondsPerItem is raised to at least 1 second per item.
            long tickSpan = TimeSpan.FromSeconds(Math.Max(1, BotanyPotsPlugin.SecondsPerItem.Value)).Ticks;

            // Each occupied slot has its own crop and clock. Independent slot accumulation
            // is retained; pots remain isolated containers with no global quota.
            for (int slot = 0; slot < SlotCount; slot++)
            {
                // Stop before touching another ZNetView's ZDO after ownership/session changes.
                if (!view.IsValid() || !view.IsOwner() || view.GetZDO() != zdo)
                    return;

                string installed = GetInstalledSeed(slot);
                if (string.IsNullOrEmpty(installed) ||
                    !BotanyPotsPlugin.TryGetCropForSeed(installed, out string crop))
                    continue;

                checkedSeeds++;
                var itemPrefab = ObjectDB.instance.GetItemPrefab(crop);
                if (itemPrefab == null || itemPrefab.GetComponent<ItemDrop>() == null)
                    continue;

                string tickKey = KeyForTick(slot);
                long last = zdo.GetLong(tickKey, 0);
                // An unset clock, or one ahead of the current time, restarts at now and produces
                // nothing this tick.
                if (last <= 0 || last > now)
                {
                    zdo.Set(tickKey, now);
                    continue;
                }

                // Whole items owed since the last credited time. Example: 17s elapsed with a 5s
                // span gives due=3.
                long due = (now - last) / tickSpan;
                if (due <= 0) continue;

                BotanyDeepTrace.Log("SLOT_DUE", $"slot={slot} seed={installed} crop={crop} due={due} lastTicks={last} nowTicks={now} {BotanyDeepTrace.Pot(this)}");

                // Capacity covers all slots combined and is checked against current contents, so
                // earlier slots in the same tick reduce the room left for later ones. Each slot
                // adds at most 100 items per tick.
                int capacity = Math.Max(1, BotanyPotsPlugin.MaxOutputItems.Value) * SlotCount;
                int availableRoom = Math.Max(0, capacity - OutputCount(inv));
                int produce = (int)Math.Min(Math.Min(due, availableRoom), 100);
                int actuallyAdded = 0;

                for (int i = 0; i < produce; i++)
                {
                    // A native pot may be destroyed during AddItem/Humanoid proximity work.
                    // Do not finish this slot or advance its clock after that.
                    if (!view.IsValid() || !view.IsOwner() || view.GetZDO() != zdo)
                        return;
                    bool added;
                    try
                    {
                        // Authorization covers both the check and the add, so hooks that call
                        // MayWriteOutput accept this write. The finally block clears it even if
                        // AddItem throws.
                        AuthorizedOutputInventory = inv;
                        if (!inv.CanAddItem(itemPrefab, 1)) break;
                        added = inv.AddItem(itemPrefab, 1);
                    }
                    finally
                    {
                        AuthorizedOutputInventory = null;
                    }
                    if (!added) break;
                    actuallyAdded++;
                    addedItems++;
                }

                if (!view.IsValid() || !view.IsOwner() || view.GetZDO() != zdo)
                    return;

                // If every due item was added, the clock advances by whole spans and keeps the
                // leftover time: 17s elapsed with 3 added moves it 15s, carrying 2s. If fewer were
                // added, because of room, the 100 cap or a failed add, the clock jumps to now and
                // the backlog is dropped.
                zdo.Set(tickKey, actuallyAdded < due ? now : last + actuallyAdded * tickSpan);
                BotanyDeepTrace.Log("SLOT_RESULT", $"slot={slot} wanted={produce} added={actuallyAdded} {BotanyDeepTrace.Pot(this)}");
            }

            if (addedItems > 0)
            {
                // The ledger is credited before the save, so the persisted authority matches the
                // items just added.
                RecordAuthorizedProductionDelta(inv, before, addedItems);
                FlushOutputAuthority();
            }
            PersistProducedOutput(inv, addedItems);
            if (addedItems > 0) BotanyDeepTrace.Log("TICK_END", $"added={addedItems} {BotanyDeepTrace.Pot(this)}");
        }
        catch (Exception ex)
        {
            errored = true;
            Debug.LogError($"[Botany Pots/Production] Tick failed for {gameObject.name}: {ex}");
        }
        finally
        {
            producingTick = false;
            // Cleared again in case an early return or exception left the authorization set.
            AuthorizedOutputInventory = null;
            RecordPerformance(timerStart, checkedSeeds, addedItems, errored);
        }
    }

    /// <summary>
    /// The visual follows the first occupied slot and is hidden when none is. Progress is the
    /// fraction of one item span since that slot's clock, and is forced to 1 when output is full.
    /// Example: 2.5s of a 5s span gives 0.5 and a scale of 0.6.
    /// </summary>
    private void UpdateSapling()
    {
        if (sapling == null) return;
        ZDO zdo = ReadyZdo();
        int installedSlot = -1;
        if (zdo != null)
            for (int slot = 0; slot < SlotCount; slot++)
                if (!string.IsNullOrEmpty(zdo.GetString(KeyForSeed(slot), "")))
                {
                    installedSlot = slot;
                    break;
                }
        if (installedSlot < 0) { if (sapling.gameObject.activeSelf) sapling.gameObject.SetActive(false); return; }
        if (!sapling.gameObject.activeSelf) sapling.gameObject.SetActive(true);
        if (!didLogSaplingStatus)
        {
            didLogSaplingStatus = true;
            Debug.Log($"[Botany Pots] sapling ACTIVE: seed={InstalledSeed}, crop={CurrentCrop}, renderers={sapling.GetComponentsInChildren<Renderer>(true).Length}, world={sapling.position:F2}");
        }

        long now = NowTicks();
        // Reaching here means a slot was found, which needs a non-null ZDO.
        long last = zdo.GetLong(KeyForTick(installedSlot), 0);
        long span = TimeSpan.FromSeconds(Math.Max(1, BotanyPotsPlugin.SecondsPerItem.Value)).Ticks;
        float progress = span > 0 && now >= last && last > 0 ? Mathf.Clamp01((float)((now - last) / (double)span)) : 0f;
        if (IsOutputFull()) progress = 1f;
        // Scale only changes when progress moves by more than 0.005, which skips repeated
        // identical assignments.
        if (Mathf.Abs(progress - lastSaplingProgress) > 0.005f)
        {
            sapling.localScale = Vector3.one * Mathf.Lerp(0.2f, 1f, progress);
            lastSaplingProgress = progress;
        }
    }
}
