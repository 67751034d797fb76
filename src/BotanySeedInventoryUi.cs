/*
 * Adds a grid of seed slots above the native container grid whenever the open container belongs to
 * a BotanyPotProduction, and enlarges the container panel to make room for both grids. Tick drives
 * everything: it detects the pot, builds the slots through Create, reapplies the layout on a 0.35
 * s timer and redraws slots whose installed seed changed. Private InventoryGui and InventoryGrid
 * fields are read by reflection to find the panel, the native grid, its slot elements and the
 * current drag item. The original panel, grid and background geometry is captured when the slots
 * are built, and Hide restores it. Clicks and quick moves install seeds from the player's
 * inventory into the pot or remove them.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimBotanyPots
{
    /// <summary>
    /// All state is static, so only one pot's seed grid exists at a time; opening another pot or
    /// another InventoryGui rebuilds it from scratch.
    /// </summary>
    internal static class BotanySeedInventoryUi
    {
        /// <summary>
        /// Reflection handles into InventoryGui's private state; each may be null if the field or
        /// method isn't found, and every use checks for that before reading.
        /// </summary>
        private static readonly FieldInfo CurrentContainerField = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        private static readonly FieldInfo ContainerPanelField = AccessTools.Field(typeof(InventoryGui), "m_container");
        private static readonly FieldInfo ContainerGridField = AccessTools.Field(typeof(InventoryGui), "m_containerGrid");
        private static readonly FieldInfo DragItemField = AccessTools.Field(typeof(InventoryGui), "m_dragItem");
        private static readonly FieldInfo DragInventoryField = AccessTools.Field(typeof(InventoryGui), "m_dragInventory");
        /// <summary>
        /// SetupDragItem is resolved by its exact parameter list so the three-argument overload is
        /// invoked when a drag has to be cleared after installing a seed.
        /// </summary>
        private static readonly MethodInfo SetupDrag = AccessTools.Method(typeof(InventoryGui), "SetupDragItem", new[] { typeof(ItemDrop.ItemData), typeof(Inventory), typeof(int) });
        /// <summary>
        /// icons, captions and displayedSeeds are index-aligned per pot slot: Create appends one
        /// entry to each per slot and Hide clears all three together. A caption entry may be null
        /// when no name text exists to clone.
        /// </summary>
        private static readonly List<Image> icons = new List<Image>();
        private static readonly List<TMP_Text> captions = new List<TMP_Text>();
        /// <summary>
        /// Last seed name drawn in each slot; Tick compares it with the pot's current seed and
        /// redraws only the slots that differ.
        /// </summary>
        private static readonly List<string> displayedSeeds = new List<string>();

        /// <summary>
        /// InventoryGrid's element list; its element type is read without compile-time access, so
        /// per-type field lookups are cached in NativeElementFields.
        /// </summary>
        private static readonly FieldInfo NativeElementsField = typeof(InventoryGrid).GetField("m_elements", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private static readonly Dictionary<System.Type, FieldInfo[]> NativeElementFields = new Dictionary<System.Type, FieldInfo[]>();

        /// <summary>
        /// Root of the generated seed grid; null means no seed grid is shown, which Tick treats as
        /// stale.
        /// </summary>
        private static RectTransform root;
        private static RectTransform outputGrid;
        private static RectTransform containerPanel;
        /// <summary>
        /// Geometry captured in Create before any change, used by ApplyLayout to compute growth
        /// from fixed originals and by Hide to restore.
        /// </summary>
        private static Vector2 outputOriginalPos;
        private static Vector2 panelOriginalSize;
        private static Vector2 panelOriginalPos;
        private static Vector2 panelOriginalRectSize;
        private static BotanyPotProduction openPot;
        private static InventoryGui guiReference;
        /// <summary>
        /// Set once Create has moved the output grid, so Hide only resets its position when it was
        /// actually moved.
        /// </summary>
        private static bool layoutShifted;
        /// <summary>
        /// cols and rows describe the seed grid; outputColumns and outputRows describe the native
        /// container grid and cap how many native slots GetNativeSlots returns.
        /// </summary>
        private static int cols;
        private static int rows;
        private static int outputColumns;
        private static int outputRows;
        /// <summary>
        /// Cell size and centre-to-centre spacing in container-panel local units, measured from the
        /// native slots by MeasureNativeCells.
        /// </summary>
        private static float cellWidth;
        private static float cellHeight;
        private static float pitchX;
        private static float pitchY;
        private static float targetPanelWidth;
        private static float targetPanelHeight;
        /// <summary>
        /// Background image chosen by ResizeBackgroundIfNeeded; cached until Hide restores and
        /// clears it.
        /// </summary>
        private static RectTransform backgroundRect;
        private static Vector2 backgroundOriginalSize;
        private static Vector2 backgroundOriginalPosition;
        /// <summary>
        /// Unscaled-time deadlines for the next layout pass and the next trace snapshot.
        /// </summary>
        private static float nextLayoutCheck;
        private static bool loggedSlotGeometry;
        private static float nextTraceSnapshot;
        private static int traceUiSession;
        /// <summary>
        /// Panel-local spacing: the seed grid starts TopReserved below the panel top, and
        /// BottomPadding and SidePadding are added around the content when sizing the panel.
        /// </summary>
        private const float TopReserved = 112f;
        private const float BetweenGrids = 0f;
        private const float BottomPadding = 54f;
        private const float SidePadding = 30f;

        /// <summary>
        /// Per-call driver. Hides when the open container has no BotanyPotProduction in its parents
        /// or the inventory is hidden, and rebuilds when the gui or pot differs from the one shown.
        /// </summary>
        internal static void Tick(InventoryGui gui)
        {
            // Without the container or panel fields nothing can be located, so it returns without
            // touching any state.
            if (!gui || CurrentContainerField == null || ContainerPanelField == null)
            {
                return;
            }

            Container container = CurrentContainerField.GetValue(gui) as Container;
            BotanyPotProduction pot = container != null
                ? container.GetComponentInParent<BotanyPotProduction>()
                : null;

            if (pot == null || !InventoryGui.IsVisible())
            {
                Hide();
                return;
            }

            // root stays null when Create bails out early, so the rebuild is retried on every
            // later call while the pot remains open.
            bool stale = root == null || guiReference != gui || openPot != pot;
            if (stale)
            {
                Create(gui, pot);
            }

            if (BotanyDeepTrace.Enabled && Time.unscaledTime >= nextTraceSnapshot)
            {
                // Snapshot interval comes from configuration when available, otherwise 0.75 s of
                // unscaled time.
                nextTraceSnapshot = Time.unscaledTime + (BotanyPotsPlugin.DeepTraceUiInterval != null ? BotanyPotsPlugin.DeepTraceUiInterval.Value : 0.75f);
                InventoryGrid nativeGrid = ContainerGridField != null ? ContainerGridField.GetValue(gui) as InventoryGrid : null;
                BotanyDeepTrace.Log("UI_SNAPSHOT",
                    "session=" + traceUiSession + " guiId=" + gui.GetInstanceID() +
                    " currentContainerId=" + (container != null ? container.GetInstanceID() : 0) +
                    " nativeGridId=" + (nativeGrid != null ? nativeGrid.GetInstanceID() : 0) +
                    " nativeGridSame=" + (nativeGrid != null && outputGrid != null && nativeGrid.gameObject == outputGrid.gameObject) +
                    " rootId=" + (root != null ? root.GetInstanceID() : 0) +
                    " displayedSeeds=" + displayedSeeds.Count +
                    " nativeSlots=" + GetNativeSlots().Count +
                    " " + BotanyDeepTrace.Pot(pot));
            }

            // Skips layout and slot refresh when Create could not build the grid.
            if (root == null)
            {
                return;
            }

            // Reapplies layout at most every 0.35 s of unscaled time, so panel, grid and
            // background moved back by other code are corrected within that interval.
            if (Time.unscaledTime >= nextLayoutCheck)
            {
                nextLayoutCheck = Time.unscaledTime + 0.35f;
                ApplyLayout();
            }

            // Polls every slot so seeds installed or removed outside this UI still show up;
            // RefreshSlot runs only for slots whose name changed.
            for (int i = 0; i < icons.Count; i++)
            {
                string installedSeed = pot.GetInstalledSeed(i);
                if (installedSeed != displayedSeeds[i])
                {
                    displayedSeeds[i] = installedSeed;
                    RefreshSlot(i);
                }
            }
        }

        /// <summary>
        /// Returns the native container grid's slot RectTransforms, first from the grid's private
        /// element list and, if that yields none, from a size-based scan of its children. The
        /// result is capped at outputColumns × outputRows.
        /// </summary>
        private static List<RectTransform> GetNativeSlots()
        {
            List<RectTransform> slots = new List<RectTransform>();
            if (outputGrid == null)
            {
                return slots;
            }

            InventoryGrid nativeGrid = outputGrid.GetComponent<InventoryGrid>();
            if (nativeGrid == null)
            {
                return slots;
            }

            System.Collections.IEnumerable elements = NativeElementsField != null
                ? NativeElementsField.GetValue(nativeGrid) as System.Collections.IEnumerable
                : null;
            if (elements != null)
            {
                foreach (object element in elements)
                {
                    if (element == null)
                    {
                        continue;
                    }

                    GameObject go = null;
                    System.Type elementType = element.GetType();
                    // Field candidates are resolved once per element type; a type with none of the
                    // names caches an empty array and its elements are skipped.
                    if (!NativeElementFields.TryGetValue(elementType, out FieldInfo[] candidates))
                    {
                        List<FieldInfo> found = new List<FieldInfo>();
                        string[] names = new[]
                        {
                            "m_go",
                            "m_gameObject",
                            "m_element",
                            "m_slot"
                        };
                        for (int c = 0; c < names.Length; c++)
                        {
                            FieldInfo candidate = elementType.GetField(names[c], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                            if (candidate != null)
                            {
                                found.Add(candidate);
                            }
                        }

                        candidates = found.ToArray();
                        NativeElementFields[elementType] = candidates;
                    }

                    // The first candidate holding a GameObject, or a Component whose GameObject is
                    // used, wins.
                    foreach (FieldInfo candidate in candidates)
                    {
                        object value = candidate.GetValue(element);
                        go = value as GameObject;
                        if (go == null && value is Component component)
                        {
                            go = component.gameObject;
                        }

                        if (go != null)
                        {
                            break;
                        }
                    }

                    if (go == null)
                    {
                        continue;
                    }

                    RectTransform rect = go.GetComponent<RectTransform>();
                    if (rect == null)
                    {
                        rect = go.GetComponentInChildren<RectTransform>(true);
                    }

                    // Duplicate rects are dropped so two fields pointing at the same object don't
                    // produce two slots.
                    if (rect != null && !slots.Contains(rect))
                    {
                        slots.Add(rect);
                    }
                }
            }

            if (slots.Count == 0)
            {
                // Conservative fallback for client differences in private element layout.
                // Only grid-slot-sized cell images are retained; padding/border images and
                // the title area are intentionally ignored.
                List<RectTransform> candidates = new List<RectTransform>();
                RectTransform[] rects = outputGrid.GetComponentsInChildren<RectTransform>(true);
                for (int candidateIndex = 0; candidateIndex < rects.Length; candidateIndex++)
                {
                    RectTransform rect = rects[candidateIndex];
                    // Only Image-bearing children other than the grid itself are considered.
                    if (rect == outputGrid || rect.GetComponent<Image>() == null)
                    {
                        continue;
                    }

                    float w = rect.rect.width;
                    float h = rect.rect.height;
                    // Keeps rects between 36 and 100 units on each side; a 120×40 title strip or a
                    // 20×20 badge is rejected here.
                    if (w < 36f || h < 36f || w > 100f || h > 100f)
                    {
                        continue;
                    }

                    bool nativeSlotLike = rect.GetComponent<Button>() != null ||
                                         rect.GetComponent<InventoryGrid>() != null ||
                                         (rect.parent != null &&
                                         rect.parent.GetComponent<Button>() != null);
                    if (nativeSlotLike)
                    {
                        candidates.Add(rect);
                    }
                }

                if (candidates.Count > 0)
                {
                    // Slot size is taken as the widest near-square candidate (width and height
                    // within 5), starting from the first candidate's width; only candidates within
                    // 4 units of that size in both dimensions are kept.
                    float expectedSize = candidates[0].rect.width;
                    for (int i = 0; i < candidates.Count; i++)
                    {
                        RectTransform rect = candidates[i];
                        if (Mathf.Abs(rect.rect.width - rect.rect.height) < 5f && rect.rect.width > expectedSize)
                        {
                            expectedSize = rect.rect.width;
                        }
                    }

                    for (int i = 0; i < candidates.Count; i++)
                    {
                        RectTransform rect = candidates[i];
                        if (Mathf.Abs(rect.rect.width - expectedSize) < 4f && Mathf.Abs(rect.rect.height - expectedSize) < 4f)
                        {
                            slots.Add(rect);
                        }
                    }

                    // Orders slots top row first, then left to right. Y values within 5 units
                    // count as the same row, so 64.0 and 62.0 compare by x instead.
                    slots.Sort((a, b) =>
                    {
                        Vector2 pa = NativeTopLeft(a);
                        Vector2 pb = NativeTopLeft(b);
                        int y = -pa.y.CompareTo(pb.y);
                        return y != 0 && Mathf.Abs(pa.y - pb.y) > 5f ? y : pa.x.CompareTo(pb.x);
                    });
                }
            }

            // Max(1, …) keeps at least one slot even before the container dimensions are known and
            // are still zero.
            int expectedCount = Mathf.Max(1, outputColumns * outputRows);
            if (slots.Count > expectedCount)
            {
                // Limiting to the native container dimensions
                // prevents stale decorative controls from becoming additional slot rows.
                slots.RemoveRange(expectedCount, slots.Count - expectedCount);
            }

            return slots;
        }

        /// <summary>
        /// GetWorldCorners yields bottom-left, top-left, top-right, bottom-right, so index 1 is the
        /// top-left corner, converted here into containerPanel local space. containerPanel must
        /// already be set.
        /// </summary>
        private static Vector2 NativeTopLeft(RectTransform slot)
        {
            Vector3[] corners = new Vector3[4];
            slot.GetWorldCorners(corners);
            Vector3 topLeft = containerPanel.InverseTransformPoint(corners[1]);
            return new Vector2(topLeft.x, topLeft.y);
        }

        /// <summary>
        /// Sets cell size and pitch from the first native slot, falling back to 64-unit cells with
        /// 66-unit pitch when no slots or panel are available.
        /// </summary>
        private static void MeasureNativeCells()
        {
            // Hard defaults protect the layout if Valheim changes even the prefab RectTransforms.
            cellWidth = 64f;
            cellHeight = 64f;
            pitchX = 66f;
            pitchY = 66f;

            List<RectTransform> slots = GetNativeSlots();
            if (slots.Count == 0 || containerPanel == null)
            {
                return;
            }

            Vector3[] corners = new Vector3[4];
            slots[0].GetWorldCorners(corners);
            Vector3 localTopLeft = containerPanel.InverseTransformPoint(corners[1]);
            Vector3 localBottomRight = containerPanel.InverseTransformPoint(corners[3]);
            // Size is the distance between opposite corners in panel space, clamped to at least 20
            // units.
            cellWidth = Mathf.Max(20f, Mathf.Abs(localBottomRight.x - localTopLeft.x));
            cellHeight = Mathf.Max(20f, Mathf.Abs(localTopLeft.y - localBottomRight.y));
            // Default pitch assumes a 2-unit gap; the measured spacings below replace it only when
            // plausible.
            pitchX = cellWidth + 2f;
            pitchY = cellHeight + 2f;

            if (slots.Count > 1)
            {
                // Measured horizontal pitch is accepted only between 0.8 and 1.8 cell widths; with
                // 64-unit cells a 70-unit spacing is used, while 0 (slot 1 on the next row) keeps
                // the default.
                float x = Mathf.Abs(NativeTopLeft(slots[1]).x - NativeTopLeft(slots[0]).x);
                if (x > cellWidth * 0.8f && x < cellWidth * 1.8f)
                {
                    pitchX = x;
                }
            }

            // In the row-major order from GetNativeSlots, index outputColumns is the first slot of
            // the second row, so its vertical offset from slot 0 is the row pitch.
            if (slots.Count > outputColumns)
            {
                float y = Mathf.Abs(NativeTopLeft(slots[outputColumns]).y - NativeTopLeft(slots[0]).y);
                if (y > cellHeight * 0.8f && y < cellHeight * 1.8f)
                {
                    pitchY = y;
                }
            }
        }

        /// <summary>
        /// Builds the seed grid for a pot. Hide runs first so the previous session's geometry is
        /// restored before the originals are captured again; any early return leaves root null.
        /// </summary>
        private static void Create(InventoryGui gui, BotanyPotProduction pot)
        {
            Hide();
            guiReference = gui;
            openPot = pot;
            traceUiSession++;
            BotanyDeepTrace.Log("UI_OPEN", "session=" + traceUiSession + " guiId=" + gui.GetInstanceID() + " " + BotanyDeepTrace.Pot(pot));

            object panelObject = ContainerPanelField.GetValue(gui);
            // The panel field may hold a GameObject or a Component, so both forms are accepted.
            Transform parent = panelObject is GameObject panelGameObject
                ? panelGameObject.transform
                : panelObject is Component panelComponent
                    ? panelComponent.transform
                    : null;
            if (parent == null)
            {
                return;
            }

            containerPanel = parent as RectTransform;
            if (containerPanel == null)
            {
                return;
            }

            panelOriginalSize = containerPanel.sizeDelta;
            panelOriginalPos = containerPanel.anchoredPosition;
            panelOriginalRectSize = containerPanel.rect.size;

            InventoryGrid nativeContainerGrid = ContainerGridField != null
                ? ContainerGridField.GetValue(gui) as InventoryGrid
                : null;
            outputGrid = nativeContainerGrid != null ? nativeContainerGrid.GetComponent<RectTransform>() : null;
            if (outputGrid == null)
            {
                return;
            }

            outputOriginalPos = outputGrid.anchoredPosition;
            Container nativeContainer = CurrentContainerField.GetValue(gui) as Container;
            // Native grid dimensions default to 5×2 when no container is available, and are at
            // least 1.
            outputColumns = nativeContainer != null ? Mathf.Max(1, nativeContainer.m_width) : 5;
            outputRows = nativeContainer != null ? Mathf.Max(1, nativeContainer.m_height) : 2;
            // Seed grid is at most 5 wide: 7 slots give cols 5 and rows (7 + 4) / 5 = 2.
            cols = Mathf.Min(5, pot.SlotCount);
            rows = (pot.SlotCount + cols - 1) / cols;
            loggedSlotGeometry = false;
            // Must run after outputColumns and containerPanel are set, since slot trimming and the
            // corner conversion use them.
            MeasureNativeCells();
            float seedWidth = (cols - 1) * pitchX + cellWidth;
            float outputWidth = (outputColumns - 1) * pitchX + cellWidth;
            float seedHeight = (rows - 1) * pitchY + cellHeight;

            // Bottom of the output grid measured from the panel top: the seed rows, one spacer row
            // and the output rows. With 2 seed rows, 2 output rows, 66 pitch and 64 cells: 112 + 4
            // × 66 + 64 = 440, so the panel needs 494 with padding.
            float containerBottomOffset = TopReserved + (rows + 1 + outputRows - 1) * pitchY + cellHeight;
            // Panel only grows, never shrinks: 5 columns at 66 pitch need 4 × 66 + 64 + 60 = 388
            // units, used only if wider than the original.
            targetPanelWidth = Mathf.Max(panelOriginalRectSize.x, Mathf.Max(seedWidth, outputWidth) + SidePadding * 2f);
            targetPanelHeight = Mathf.Max(containerBottomOffset + BottomPadding, panelOriginalRectSize.y);

            GameObject rootObject = new GameObject("BotanySeedGrid", typeof(RectTransform));
            rootObject.transform.SetParent(parent, false);
            root = rootObject.GetComponent<RectTransform>();
            root.anchorMin = Vector2.zero;
            root.anchorMax = Vector2.zero;
            // Top-left pivot makes root.position the grid's top-left corner, which ApplyLayout
            // sets directly in world space.
            root.pivot = new Vector2(0f, 1f);
            root.sizeDelta = new Vector2(seedWidth, seedHeight);

            for (int i = 0; i < pot.SlotCount; i++)
            {
                // The for-loop variable is shared across iterations, so each click listener
                // captures its own copy; without it every button would report SlotCount.
                int slot = i;
                GameObject slotObject = new GameObject("SeedSlot_" + i,
                    typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
                slotObject.transform.SetParent(root, false);

                RectTransform rect = slotObject.GetComponent<RectTransform>();
                rect.anchorMin = new Vector2(0f, 1f);
                rect.anchorMax = new Vector2(0f, 1f);
                rect.pivot = new Vector2(0f, 1f);
                rect.sizeDelta = new Vector2(cellWidth, cellHeight);
                // Row-major placement: slot 7 with 5 columns sits in column 2, row 1, at (2 ×
                // pitchX, −pitchY).
                rect.anchoredPosition = new Vector2((i % cols) * pitchX, -(i / cols) * pitchY);

                Image frame = slotObject.GetComponent<Image>();
                frame.color = new Color(0.4f, 0.29f, 0.15f, 0.98f);
                Outline outline = slotObject.AddComponent<Outline>();
                outline.effectColor = new Color(0.1f, 0.06f, 0.02f, 0.95f);
                outline.effectDistance = new Vector2(2f, -2f);

                Button button = slotObject.GetComponent<Button>();
                button.targetGraphic = frame;
                button.onClick.AddListener(() => OnSlotClick(slot));

                GameObject iconObject = new GameObject("SeedIcon_" + i,
                    typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                iconObject.transform.SetParent(rect, false);

                RectTransform iconRect = iconObject.GetComponent<RectTransform>();
                iconRect.anchorMin = new Vector2(0.1f, 0.1f);
                iconRect.anchorMax = new Vector2(0.9f, 0.9f);
                iconRect.offsetMin = Vector2.zero;
                iconRect.offsetMax = Vector2.zero;

                Image icon = iconObject.GetComponent<Image>();
                // The icon covers the inner 80% of the frame and ignores raycasts so clicks reach
                // the slot's Button.
                icon.preserveAspect = true;
                icon.raycastTarget = false;
                icons.Add(icon);

                TMP_Text caption = null;
                if (gui.m_containerName != null)
                {
                    // The caption is cloned from the container-name text so it uses the same font
                    // setup; it shows the 1-based slot number.
                    caption = Object.Instantiate(gui.m_containerName, rect);
                    caption.name = "SeedCaption_" + i;
                    caption.gameObject.SetActive(true);
                    caption.text = (i + 1).ToString();
                    caption.fontSize = 10f;
                    caption.alignment = TextAlignmentOptions.BottomRight;
                    caption.raycastTarget = false;
                    RectTransform captionRect = caption.rectTransform;
                    captionRect.anchorMin = Vector2.zero;
                    captionRect.anchorMax = Vector2.one;
                    captionRect.offsetMin = Vector2.zero;
                    captionRect.offsetMax = Vector2.zero;
                }

                captions.Add(caption);
                displayedSeeds.Add(null);
                // RefreshSlot draws the current seed and overwrites the caption font size and the
                // displayedSeeds entry added just above.
                RefreshSlot(i);
            }

            // Placed last among the panel's children so it draws above the native grid and
            // background.
            root.SetAsLastSibling();
            layoutShifted = true;
            // Starts the timer so Tick's next periodic pass comes 0.35 s after this immediate one.
            nextLayoutCheck = Time.unscaledTime + 0.35f;
            ApplyLayout();
        }

        /// <summary>
        /// Resizes the panel and positions both grids from the sizes computed in Create, then
        /// resizes the background. All sizes derive from stored originals, so repeated calls give
        /// the same result.
        /// </summary>
        private static void ApplyLayout()
        {
            if (containerPanel == null || outputGrid == null || root == null)
            {
                return;
            }

            float width = targetPanelWidth - panelOriginalRectSize.x;
            float height = targetPanelHeight - panelOriginalRectSize.y;
            // Growth is added to the original sizeDelta and offset by pivot so the left and top
            // edges stay put: with pivot (0.5, 0.5) and 40 units extra width, the centre moves 20
            // right and the left edge stays fixed.
            containerPanel.sizeDelta = panelOriginalSize + new Vector2(width, height);
            containerPanel.anchoredPosition = panelOriginalPos + new Vector2(
                width * containerPanel.pivot.x,
                -height * (1f - containerPanel.pivot.y));

            Rect rect = containerPanel.rect;
            // Both grids share one left edge, centred as a block of the wider grid's width.
            float contentWidth = (Mathf.Max(cols, outputColumns) - 1f) * pitchX + cellWidth;
            Vector2 seedTopLeft = new Vector2(
                rect.xMin + (rect.width - contentWidth) * 0.5f,
                rect.yMax - TopReserved);
            // Output grid starts one full empty row below the last seed row.
            Vector2 outputTopLeft = seedTopLeft + new Vector2(0f, -(rows + 1) * pitchY);

            // The seed grid itself is anchored as a root; the native output grid has native elements.
            // Use the element top-left as its native anchor and translate it to the requested point.
            root.position = containerPanel.TransformPoint(new Vector3(seedTopLeft.x, seedTopLeft.y, 0f));
            List<RectTransform> nativeSlots = GetNativeSlots();
            if (nativeSlots.Count > 0)
            {
                Vector2 currentNativeTopLeft = NativeTopLeft(nativeSlots[0]);
                Vector2 delta = outputTopLeft - currentNativeTopLeft;
                // Moves only when off by more than about 0.7 units, avoiding repeated tiny shifts
                // on every pass; the offset is converted from panel space to world space first.
                if (delta.sqrMagnitude > 0.5f)
                {
                    outputGrid.position += containerPanel.TransformVector(new Vector3(delta.x, delta.y, 0f));
                }
            }

            // Geometry is logged once per Create, after the first pass that finds native slots.
            if (!loggedSlotGeometry && nativeSlots.Count > 0)
            {
                loggedSlotGeometry = true;
                Vector2 actualOutputTopLeft = NativeTopLeft(nativeSlots[0]);
                Debug.Log("[Botany Pots/UI] pot=" + openPot.name +
                    " slotCount=" + nativeSlots.Count +
                    " seedCols=" + cols + " seedRows=" + rows +
                    " outputCols=" + outputColumns + " outputRows=" + outputRows +
                    " cell=" + cellWidth.ToString("F1") + "x" + cellHeight.ToString("F1") +
                    " pitch=" + pitchX.ToString("F1") + "," + pitchY.ToString("F1") +
                    " outputTarget=" + outputTopLeft +
                    " outputActual=" + actualOutputTopLeft +
                    " panel=" + targetPanelWidth + "x" + targetPanelHeight);
            }

            ResizeBackgroundIfNeeded();
        }

        /// <summary>
        /// Grows a background image that the enlarged panel would otherwise outrun. The panel's own
        /// sprite image is preferred; otherwise the largest sprite image covering at least 65% of
        /// the original width and 55% of the height is used, excluding the seed grid and buttons.
        /// </summary>
        private static void ResizeBackgroundIfNeeded()
        {
            if (containerPanel == null)
            {
                return;
            }

            if (backgroundRect == null)
            {
                Image backgroundImage = containerPanel.GetComponent<Image>();
                // Fallback search when the panel has no sprite image of its own.
                if (backgroundImage == null || backgroundImage.sprite == null)
                {
                    // Fall back to the largest sprite that is not a button or part of the seed root.
                    float largestArea = -1f;
                    Image[] images = containerPanel.GetComponentsInChildren<Image>(true);
                    for (int imageIndex = 0; imageIndex < images.Length; imageIndex++)
                    {
                        Image candidateImage = images[imageIndex];
                        if (candidateImage == null || candidateImage.sprite == null ||
                            candidateImage.transform == root || candidateImage.transform.IsChildOf(root) ||
                            candidateImage.GetComponent<Button>() != null)
                        {
                            continue;
                        }

                        RectTransform candidateRect = candidateImage.rectTransform;
                        if (candidateRect == null || candidateRect.rect.width < panelOriginalRectSize.x * 0.65f || candidateRect.rect.height < panelOriginalRectSize.y * 0.55f)
                        {
                            continue;
                        }

                        float area = candidateRect.rect.width * candidateRect.rect.height;
                        if (area > largestArea)
                        {
                            largestArea = area;
                            backgroundImage = candidateImage;
                        }
                    }
                }

                if (backgroundImage == null || backgroundImage.sprite == null)
                {
                    return;
                }

                // Never scale the root panel container itself; it is already resized by ApplyLayout().
                if (backgroundImage.rectTransform == containerPanel)
                {
                    return;
                }

                // Originals are captured at the first selection so Hide can restore them.
                backgroundRect = backgroundImage.rectTransform;
                backgroundOriginalSize = backgroundRect.sizeDelta;
                backgroundOriginalPosition = backgroundRect.anchoredPosition;
            }

            // Grows by the shortfall between the target panel size and the background's current
            // size; once it is large enough the offsets are zero, so later passes change nothing.
            float widthOffset = Mathf.Max(0f, Mathf.Max(targetPanelWidth, panelOriginalRectSize.x) - backgroundRect.rect.width);
            float heightOffset = Mathf.Max(0f, Mathf.Max(targetPanelHeight, panelOriginalRectSize.y) - backgroundRect.rect.height);
            if (widthOffset > 0.5f || heightOffset > 0.5f)
            {
                backgroundRect.sizeDelta += new Vector2(widthOffset, heightOffset);
                // Same pivot-based offset as the panel, keeping the background's left and top
                // edges fixed.
                backgroundRect.anchoredPosition += new Vector2(
                    widthOffset * backgroundRect.pivot.x,
                    -heightOffset * (1f - backgroundRect.pivot.y));
            }
        }

        /// <summary>
        /// Installs a seed item into the first empty slot of the open pot. Returns false when no
        /// pot is open, the item isn't a known seed, every slot is filled, or the install fails.
        /// </summary>
        internal static bool TryQuickMove(ItemDrop.ItemData item)
        {
            if (openPot == null || item == null || Player.m_localPlayer == null)
            {
                return false;
            }

            // Instance names carry a "(Clone)" suffix, so it is stripped to get the prefab name
            // used for the seed lookup and install.
            string prefabName = item.m_dropPrefab != null
                ? item.m_dropPrefab.name.Replace("(Clone)", "").Trim()
                : "";
            if (!BotanyPotsPlugin.TryGetCropForSeed(prefabName, out _))
            {
                return false;
            }

            for (int i = 0; i < openPot.SlotCount; i++)
            {
                if (!string.IsNullOrEmpty(openPot.GetInstalledSeed(i)))
                {
                    continue;
                }

                // A failed install at the first empty slot ends the attempt; later empty slots are
                // not tried.
                if (!openPot.InstallSeed(Player.m_localPlayer, prefabName, i))
                {
                    return false;
                }

                // Clearing the cached name forces RefreshSlot to redraw this slot now instead of
                // on the next Tick.
                if (i < displayedSeeds.Count)
                {
                    displayedSeeds[i] = null;
                    RefreshSlot(i);
                }

                return true;
            }

            return false;
        }

        internal static BotanyPotProduction CurrentPot
        {
            get { return openPot; }
        }

        /// <summary>
        /// Matches by GameObject, the same comparison Tick's trace uses for the native container
        /// grid.
        /// </summary>
        internal static bool IsContainerGrid(InventoryGrid grid)
        {
            return grid != null && outputGrid != null && grid.gameObject == outputGrid.gameObject;
        }

        internal static bool IsPlayerGrid(InventoryGui gui, InventoryGrid grid)
        {
            if (gui == null || grid == null)
            {
                return false;
            }

            // The player-grid field is resolved on every call rather than cached.
            FieldInfo playerGridField = AccessTools.Field(typeof(InventoryGui), "m_playerGrid");
            return playerGridField != null && ReferenceEquals(playerGridField.GetValue(gui), grid);
        }

        /// <summary>
        /// Handles a seed-slot click: with an item being dragged it tries to install it into this
        /// slot, otherwise it removes the slot's seed.
        /// </summary>
        private static void OnSlotClick(int slot)
        {
            if (openPot == null || guiReference == null || Player.m_localPlayer == null)
            {
                return;
            }

            BotanyDeepTrace.Log("UI_SEED_CLICK", "slot=" + slot + " " + BotanyDeepTrace.Pot(openPot));

            Player player = Player.m_localPlayer;
            ItemDrop.ItemData dragged = DragItemField != null
                ? DragItemField.GetValue(guiReference) as ItemDrop.ItemData
                : null;
            if (dragged != null)
            {
                Inventory draggedInventory = DragInventoryField != null
                    ? DragInventoryField.GetValue(guiReference) as Inventory
                    : null;

                // Only items dragged from the player's own inventory may be installed.
                if (!ReferenceEquals(draggedInventory, player.GetInventory()))
                {
                    return;
                }

                string prefabName = dragged.m_dropPrefab != null
                    ? dragged.m_dropPrefab.name.Replace("(Clone)", "").Trim()
                    : "";
                if (!BotanyPotsPlugin.TryGetCropForSeed(prefabName, out _))
                {
                    return;
                }

                // On a successful install the drag is cleared through SetupDragItem with nulls, or
                // by nulling the two fields directly when the method isn't found. On failure the
                // drag stays in place.
                if (openPot.InstallSeed(player, prefabName, slot))
                {
                    if (SetupDrag != null)
                    {
                        SetupDrag.Invoke(guiReference, new object[] { null, null, 0 });
                    }
                    else
                    {
                        if (DragItemField != null)
                        {
                            DragItemField.SetValue(guiReference, null);
                        }
                        if (DragInventoryField != null)
                        {
                            DragInventoryField.SetValue(guiReference, null);
                        }
                    }
                }
            }
            else
            {
                openPot.RemoveSeed(player, slot);
            }

            // Redraws after every click, whether the install or removal succeeded or not.
            displayedSeeds[slot] = null;
            RefreshSlot(slot);
        }

        /// <summary>
        /// Shows the first icon of the installed seed's item prefab, or hides the icon when the
        /// slot is empty or no prefab or icon is found.
        /// </summary>
        private static void RefreshSlot(int slot)
        {
            if (slot < 0 || slot >= icons.Count)
            {
                return;
            }

            // With no pot open every slot is treated as empty.
            string installedSeed = openPot != null ? openPot.GetInstalledSeed(slot) : "";
            Sprite sprite = null;
            if (!string.IsNullOrEmpty(installedSeed) && ObjectDB.instance != null)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(installedSeed);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop != null && drop.m_itemData.m_shared.m_icons != null && drop.m_itemData.m_shared.m_icons.Length > 0)
                {
                    sprite = drop.m_itemData.m_shared.m_icons[0];
                }
            }

            icons[slot].sprite = sprite;
            // The Image is disabled when there is no sprite, since an enabled Image with no sprite
            // draws a plain coloured rectangle.
            icons[slot].enabled = sprite != null;
            if (captions[slot] != null)
            {
                // Show the slot number rather than an item quantity.
                captions[slot].text = (slot + 1).ToString();
                captions[slot].fontSize = 11f;
            }

            // Recording the drawn name stops Tick from refreshing this slot again until the pot's
            // seed changes.
            displayedSeeds[slot] = installedSeed;
        }

        /// <summary>
        /// Destroys the seed grid and restores the output grid, panel and background to the
        /// geometry captured in Create. Nulling the references afterwards makes later calls skip
        /// the restores, so Tick can call this each time no pot is open.
        /// </summary>
        internal static void Hide()
        {
            if (openPot != null)
            {
                BotanyDeepTrace.Log("UI_HIDE", "session=" + traceUiSession + " rootId=" + (root != null ? root.GetInstanceID() : 0) + " " + BotanyDeepTrace.Pot(openPot));
            }

            openPot = null;
            if (root != null)
            {
                Object.Destroy(root.gameObject);
            }
            root = null;
            icons.Clear();
            captions.Clear();
            displayedSeeds.Clear();

            // The output grid is restored only if Create moved it.
            if (layoutShifted && outputGrid != null)
            {
                outputGrid.anchoredPosition = outputOriginalPos;
            }
            if (containerPanel != null)
            {
                containerPanel.sizeDelta = panelOriginalSize;
                containerPanel.anchoredPosition = panelOriginalPos;
            }
            if (backgroundRect != null)
            {
                backgroundRect.sizeDelta = backgroundOriginalSize;
                backgroundRect.anchoredPosition = backgroundOriginalPosition;
            }
            backgroundRect = null;
            layoutShifted = false;
            outputGrid = null;
            containerPanel = null;
            guiReference = null;
        }
    }
}
