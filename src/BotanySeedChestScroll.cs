using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimBotanyPots
{
    /// <summary>
    /// Lets the 8 × 25 grid of an open Seed Chest scroll inside the native container panel. The
    /// native grid is moved into a clipped viewport while the chest is open and put back, with its
    /// captured geometry, when the chest closes or another container opens.
    /// </summary>
    internal static class BotanySeedChestScroll
    {
        private static readonly FieldInfo CurrentContainerField = AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
        private static readonly FieldInfo ContainerPanelField = AccessTools.Field(typeof(InventoryGui), "m_container");
        private static readonly FieldInfo ContainerGridField = AccessTools.Field(typeof(InventoryGui), "m_containerGrid");

        private const float BottomPadding = 12f;

        private static InventoryGui guiReference;
        private static Container openContainer;
        private static RectTransform viewport;
        private static RectTransform content;
        private static ScrollRect scroll;
        private static RectTransform grid;
        private static Transform gridOriginalParent;
        private static int gridOriginalSibling;
        private static Vector2 gridOriginalAnchorMin;
        private static Vector2 gridOriginalAnchorMax;
        private static Vector2 gridOriginalPivot;
        private static Vector2 gridOriginalPos;
        private static Vector2 gridOriginalSize;
        private static float nextLayoutCheck;

        internal static void Sync(InventoryGui gui)
        {
            if (!gui || CurrentContainerField == null || ContainerPanelField == null || ContainerGridField == null)
            {
                return;
            }

            Container container = CurrentContainerField.GetValue(gui) as Container;
            BotanySeedChest chest = container != null ? container.GetComponentInParent<BotanySeedChest>() : null;
            if (chest == null || !InventoryGui.IsVisible())
            {
                Close();
                return;
            }

            // Rebuilt when the GUI or the chest changes, or when the grid left the viewport.
            if (viewport == null || guiReference != gui || openContainer != container || grid == null || grid.parent != content)
            {
                Create(gui, container);
                if (viewport == null)
                {
                    return;
                }
            }

            // The native grid may lay its slots out after the first frame, so the content height
            // is measured again at most every 0.35 s.
            if (Time.unscaledTime >= nextLayoutCheck)
            {
                nextLayoutCheck = Time.unscaledTime + 0.35f;
                ApplyLayout();
            }
        }

        internal static void Close()
        {
            if (grid != null && gridOriginalParent != null)
            {
                grid.SetParent(gridOriginalParent, false);
                grid.SetSiblingIndex(gridOriginalSibling);
                grid.anchorMin = gridOriginalAnchorMin;
                grid.anchorMax = gridOriginalAnchorMax;
                grid.pivot = gridOriginalPivot;
                grid.anchoredPosition = gridOriginalPos;
                grid.sizeDelta = gridOriginalSize;
            }
            if (viewport != null)
            {
                // Hidden at once because Destroy takes effect only at the end of the frame.
                viewport.gameObject.SetActive(false);
                Object.Destroy(viewport.gameObject);
            }
            viewport = null;
            content = null;
            scroll = null;
            grid = null;
            gridOriginalParent = null;
            guiReference = null;
            openContainer = null;
        }

        private static void Create(InventoryGui gui, Container container)
        {
            // Restores any earlier layout first, so the originals below are the native ones.
            Close();
            object panelObject = ContainerPanelField.GetValue(gui);
            RectTransform panel = (panelObject is GameObject panelGameObject
                ? panelGameObject.transform
                : panelObject is Component panelComponent
                    ? panelComponent.transform
                    : null) as RectTransform;
            InventoryGrid nativeGrid = ContainerGridField.GetValue(gui) as InventoryGrid;
            RectTransform gridRect = nativeGrid != null ? nativeGrid.GetComponent<RectTransform>() : null;
            RectTransform parent = gridRect != null ? gridRect.parent as RectTransform : null;
            if (panel == null || parent == null)
            {
                return;
            }

            Vector3[] corners = new Vector3[4];
            gridRect.GetWorldCorners(corners);
            Vector3 topLeft = parent.InverseTransformPoint(corners[1]);
            Vector3 bottomRight = parent.InverseTransformPoint(corners[3]);
            float width = Mathf.Abs(bottomRight.x - topLeft.x);
            // The viewport keeps the grid's place and never reaches below the panel's bottom edge.
            float available = panel.InverseTransformPoint(corners[1]).y - panel.rect.yMin - BottomPadding;
            float height = Mathf.Min(Mathf.Abs(topLeft.y - bottomRight.y), available);
            if (height < 1f)
            {
                height = available;
            }
            if (height < 1f)
            {
                return;
            }

            guiReference = gui;
            openContainer = container;
            grid = gridRect;
            gridOriginalParent = parent;
            gridOriginalSibling = gridRect.GetSiblingIndex();
            gridOriginalAnchorMin = gridRect.anchorMin;
            gridOriginalAnchorMax = gridRect.anchorMax;
            gridOriginalPivot = gridRect.pivot;
            gridOriginalPos = gridRect.anchoredPosition;
            gridOriginalSize = gridRect.sizeDelta;

            viewport = new GameObject("BotanySeedChestViewport", typeof(RectTransform)).GetComponent<RectTransform>();
            viewport.SetParent(parent, false);
            viewport.SetSiblingIndex(gridOriginalSibling);
            viewport.anchorMin = viewport.anchorMax = viewport.pivot = new Vector2(0f, 1f);
            // A top-left anchor sits at (xMin, yMax) of the parent rect.
            viewport.anchoredPosition = new Vector2(topLeft.x - parent.rect.xMin, topLeft.y - parent.rect.yMax);
            viewport.sizeDelta = new Vector2(width, height);
            viewport.gameObject.AddComponent<RectMask2D>();

            content = new GameObject("BotanySeedChestRows", typeof(RectTransform)).GetComponent<RectTransform>();
            content.SetParent(viewport, false);
            content.anchorMin = content.anchorMax = content.pivot = new Vector2(0f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(width, height);

            // The grid keeps its world placement, so its slots stay exactly where the game put them.
            gridRect.SetParent(content, true);

            scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            nextLayoutCheck = 0f;
        }

        /// <summary>
        /// Sizes the content to the lowest slot of the grid, measured in viewport space, and makes
        /// one wheel step scroll one of the chest's rows.
        /// </summary>
        private static void ApplyLayout()
        {
            // Scrolling down raises the content, so its top sits the scroll offset above the viewport's.
            float top = viewport.rect.yMax + content.anchoredPosition.y;
            float bottom = top - viewport.rect.height;
            Vector3[] corners = new Vector3[4];
            foreach (RectTransform rect in grid.GetComponentsInChildren<RectTransform>(false))
            {
                rect.GetWorldCorners(corners);
                bottom = Mathf.Min(bottom, viewport.InverseTransformPoint(corners[3]).y);
            }

            float height = Mathf.Max(viewport.rect.height, top - bottom + BottomPadding);
            if (Mathf.Abs(content.sizeDelta.y - height) > 0.5f)
            {
                content.sizeDelta = new Vector2(content.sizeDelta.x, height);
                scroll.scrollSensitivity = height / BotanySeedChest.Rows;
                // Clamps a kept offset to the new height.
                content.anchoredPosition = new Vector2(0f, Mathf.Clamp(content.anchoredPosition.y, 0f, height - viewport.rect.height));
            }
        }
    }
}
