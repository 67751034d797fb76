/*
 * Pulls output from nearby BotanyPrivatePot objects into this silo's container and adds radius
 * controls to the game's chest panel. While its network view is valid at Start, each silo
 * registers in Loaded and reconciles capacity through BotanySiloAnnex every 2 s. Every 10 s after
 * an initial 8 s, the owning client moves up to 150 items in total from collectable pots in range,
 * then saves the container. The radius lives on the ZDO, so all clients read the same value,
 * clamped to 10–60 m and changed in 5 m steps by header buttons. Each frame, Update checks whether
 * the open chest panel shows this container, builds the header strip if so and tears it down
 * otherwise.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ValheimBotanyPots;
/// <summary>
/// Botany Storage Silo: periodically collects from nearby private pots into its container and
/// shows radius controls and a pot count in the standard Chest panel header while it is open.
/// </summary>
public sealed class BotanySiloCollector : MonoBehaviour
{
    private Container storage;
    private ZNetView networkView;
    /// <summary>
    /// ZDO key under which the radius is stored, so every client reads the same value.
    /// </summary>
    private const string RangeKey = "botany.silo.range.v1";
    /// <summary>
    /// Cap on items moved by one Collect call across all pots combined.
    /// </summary>
    private const int MaximumPerPass = 150;

    /// <summary>
    /// Silos whose network view was valid at Start. Entries are removed in OnDestroy.
    /// </summary>
    internal static readonly HashSet<BotanySiloCollector> Loaded = new();
    /// <summary>
    /// Private game members reached by reflection. Each may be null, and every use checks for that
    /// first.
    /// </summary>
    private static readonly FieldInfo CurrentContainer =
        AccessTools.Field(typeof(InventoryGui), "m_currentContainer");
    private static readonly MethodInfo SaveContainer =
        AccessTools.Method(typeof(Container), "Save", Type.EmptyTypes);
    private static readonly FieldInfo ContainerPanelField =
        AccessTools.Field(typeof(InventoryGui), "m_container");
    private RectTransform controlStrip;
    private InventoryGui ownerGui;
    private TMP_Text radiusText;
    private TMP_Text statisticsText;
    private Button minusButton;
    private Button plusButton;
    private float nextUiRefresh;

    /// <summary>
    /// Pot count from the last RefreshUiStats. displayedPots starts at -1 so the first label update
    /// always writes text.
    /// </summary>
    private int nearbyPots;

    private int displayedPots = -1;

    private int storedStacks;

    private long storedItems;

    /// <summary>
    /// Collect is scheduled even without a valid view, but it returns early unless this client owns
    /// the silo.
    /// </summary>
    private void Start()
    {
        storage = GetComponentInChildren<Container>(true);
        networkView = GetComponent<ZNetView>();
        if (networkView != null && networkView.IsValid())
        {
            Loaded.Add(this);
            InvokeRepeating(nameof(UpdateCapacity), 1f, 2f);
        }
        InvokeRepeating(nameof(Collect), 8f, 10f);
    }

    private void UpdateCapacity()
    {
        BotanySiloAnnex.Reconcile(storage);
    }

    private void OnDestroy()
    {
        Loaded.Remove(this);
        CancelInvoke();
        ReleaseIntegratedPanel();
    }

    private int Range
    {
        get
        {
            // Returns 10 when there is no ZDO. The clamp also bounds stored values, so a stored 75
            // reads as 60 and a stored 0 as 10.
            ZDO zdo = networkView != null && networkView.IsValid() ? networkView.GetZDO() : null;
            if (zdo == null)
                return 10;
            return Mathf.Clamp(zdo.GetInt(RangeKey, 10), 10, 60);
        }
    }

    private void Update()
    {
        InventoryGui gui = InventoryGui.instance;
        // Compares the GUI's current container with this silo's Container by reference, read
        // through reflection.
        bool isOurContainer = storage != null && networkView != null && networkView.IsValid()
            && gui != null && InventoryGui.IsVisible()
            && CurrentContainer != null
            && CurrentContainer.GetValue(gui) == storage;
        if (!isOurContainer)
        {
            ReleaseIntegratedPanel();
            return;
        }

        // Rebuilds when no strip exists or the InventoryGui instance has changed.
        if (controlStrip == null || ownerGui != gui)
            CreateIntegratedPanel(gui);
        // CreateIntegratedPanel can bail out without building anything, leaving the strip null.
        if (controlStrip == null)
            return;
        if (Time.unscaledTime >= nextUiRefresh)
            RefreshUiStats();
        UpdateIntegratedLabels();
    }

    private void CreateIntegratedPanel(InventoryGui gui)
    {
        // Releasing first ensures only one strip exists per silo.
        ReleaseIntegratedPanel();
        if (gui == null || gui.m_containerName == null)
            return;
        RectTransform title = gui.m_containerName.rectTransform;
        // The panel field may hold either a Transform or a GameObject, so both are handled.
        object panelObject = ContainerPanelField != null ? ContainerPanelField.GetValue(gui) : null;
        Transform panelTransform = panelObject as Transform;
        if (panelTransform == null && panelObject is GameObject panelGameObject)
            panelTransform = panelGameObject.transform;
        RectTransform parent = panelTransform as RectTransform;
        if (title == null || parent == null)
            return;
        ownerGui = gui;

        // Use the vanilla label prefab, but keep it inactive as a template. This makes
        // every label start from the same text wrapper/RectTransform as the local title.
        TMP_Text labelTemplate = Instantiate(gui.m_containerName, parent);
        labelTemplate.gameObject.SetActive(false);
        GameObject stripObject = new GameObject("BotanySilo_HeaderControls", typeof(RectTransform));
        stripObject.transform.SetParent(parent, false);
        controlStrip = stripObject.GetComponent<RectTransform>();
        controlStrip.anchorMin = new Vector2(0.5f, 0.5f);
        controlStrip.anchorMax = controlStrip.anchorMin;
        controlStrip.pivot = new Vector2(0.5f, 0.5f);
        // The title centre is converted into the parent's local space. Because the strip is
        // anchored at the parent's centre, its position is taken relative to parent.rect.center.
        Vector3 titleCenterInParent = parent.InverseTransformPoint(title.TransformPoint(title.rect.center));
        controlStrip.anchoredPosition = new Vector2(titleCenterInParent.x - parent.rect.center.x, titleCenterInParent.y - parent.rect.center.y);
        // At least 290 wide, otherwise 12 units short of the panel on each side.
        controlStrip.sizeDelta = new Vector2(Mathf.Max(290f, parent.rect.width - 24f), 32f);
        // Drawn last so it renders above the existing panel children.
        controlStrip.SetAsLastSibling();

        // Pot count sits at the strip's left edge. The minus button (centred 125 from the right),
        // the radius label (right edge 43 from the right, 70 wide) and the plus button (centred 12
        // from the right) form a row on the right.
        statisticsText = SiloHeaderLabel(labelTemplate, "BotanySilo_Pots", controlStrip, false, 0f,
                                         155f, 27f, TextAlignmentOptions.Left);
        // The lambdas read Range at click time, so each press steps 5 m from the stored value, and
        // SetRange clamps the result.
        minusButton = SiloHeaderButton(labelTemplate, "BotanySilo_Minus", controlStrip, -125f, "-",
                                       () => SetRange(Range - 5));
        radiusText = SiloHeaderLabel(labelTemplate, "BotanySilo_Radius", controlStrip, true, -43f,
                                     70f, 27f, TextAlignmentOptions.Center);
        plusButton = SiloHeaderButton(labelTemplate, "BotanySilo_Plus", controlStrip, -12f, "+",
                                      () => SetRange(Range + 5));
        // The template is destroyed once all clones exist, since it was only a source to copy
        // from.
        Destroy(labelTemplate.gameObject);

        // Integrated into an existing chest panel: no stored panel state, position, keyboard capture or
        // combat-family Esc cleanup is owned by this local UI.
        nextUiRefresh = 0f;
        Debug.Log($"[Botany Silo/UI v0.7.25] header mounted on real container panel panelWidth={parent.rect.width} localTitleCenter={titleCenterInParent}");
    }

    private static TMP_Text SiloHeaderLabel(TMP_Text labelTemplate, string name, RectTransform parent,
        bool right, float xOffset, float width, float fontSize, TextAlignmentOptions align)
    {
        // Each label has a fixed size with autosizing off, is anchored to the left or right edge
        // at mid-height, and has raycasts off so it never blocks button clicks.
        TMP_Text instance = Instantiate(labelTemplate, parent);
        instance.name = name;
        instance.gameObject.SetActive(true);
        instance.transform.localScale = Vector3.one;
        instance.text = "";
        instance.enableAutoSizing = false;
        instance.fontSize = fontSize;
        instance.fontSizeMin = fontSize;
        instance.fontSizeMax = fontSize;
        instance.fontStyle = FontStyles.Normal;
        instance.color = new Color(1f, 0.81f, 0.46f, 1f);
        instance.alignment = align;
        instance.enableWordWrapping = false;
        instance.raycastTarget = false;
        RectTransform r = instance.rectTransform;
        r.anchorMin = new Vector2(right ? 1f : 0f, 0.5f);
        r.anchorMax = r.anchorMin;
        r.pivot = new Vector2(right ? 1f : 0f, 0.5f);
        r.anchoredPosition = new Vector2(xOffset, 0f);
        r.sizeDelta = new Vector2(width, 32f);
        return instance;
    }

    private static Button SiloHeaderButton(TMP_Text labelTemplate, string name, RectTransform parent,
        float rightOffset, string caption, UnityAction action)
    {
        GameObject buttonObject = new GameObject(name,
            typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
        buttonObject.transform.SetParent(parent, false);
        RectTransform r = buttonObject.GetComponent<RectTransform>();
        r.anchorMin = new Vector2(1f, 0.5f);
        r.anchorMax = r.anchorMin;
        r.pivot = new Vector2(0.5f, 0.5f);
        r.anchoredPosition = new Vector2(rightOffset, 0f);
        r.sizeDelta = new Vector2(23f, 23f);
        Image background = buttonObject.GetComponent<Image>();
        background.color = new Color(0.37f, 0.25f, 0.13f, 1f);
        Button button = buttonObject.GetComponent<Button>();
        button.targetGraphic = background;
        button.onClick.AddListener(action);
        // The caption label is anchored to the button's left edge and is exactly as wide as the
        // 23-unit button.
        TMP_Text text = SiloHeaderLabel(labelTemplate, name + "Text", r, false, 0f,
                                        23f, 26f, TextAlignmentOptions.Center);
        text.rectTransform.anchorMin = new Vector2(0f, 0.5f);
        text.rectTransform.anchorMax = new Vector2(0f, 0.5f);
        text.rectTransform.pivot = new Vector2(0f, 0.5f);
        text.rectTransform.anchoredPosition = Vector2.zero;
        text.text = caption;
        return button;
    }

    private void UpdateIntegratedLabels()
    {
        int range = Range;
        if (radiusText != null)
            radiusText.text = $"{range} m";
        // The count text is rebuilt only when the value has changed since it was last shown.
        if (statisticsText != null && displayedPots != nearbyPots)
        {
            statisticsText.text = string.Format(BotanyLocalization.Text("silo_pots"), nearbyPots);
            displayedPots = nearbyPots;
        }
        // Buttons are disabled at the 10 m and 60 m limits.
        if (minusButton != null) minusButton.interactable = range > 10;
        if (plusButton != null) plusButton.interactable = range < 60;
    }

    private void RefreshUiStats()
    {
        nearbyPots = 0;
        // Comparing squared distances avoids a square root: a 15 m radius gives 225.
        float rangeSquared = Range * Range;
        // Scans every BotanyPrivatePot in the scene. Update throttles this to once per 2 s through
        // nextUiRefresh.
        foreach (BotanyPrivatePot pot in UnityEngine.Object.FindObjectsOfType<BotanyPrivatePot>())
            if (pot != null && (pot.transform.position - transform.position).sqrMagnitude <= rangeSquared)
                nearbyPots++;

        storedStacks = 0;
        storedItems = 0L;
        Inventory inv = storage != null ? storage.GetInventory() : null;
        if (inv != null)
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
                if (item != null) { storedStacks++; storedItems += item.m_stack; }

        nextUiRefresh = Time.unscaledTime + 2f;
    }

    private void ReleaseIntegratedPanel()
    {
        if (controlStrip != null)
            Destroy(controlStrip.gameObject);
        controlStrip = null;
        radiusText = null;
        statisticsText = null;
        displayedPots = -1;
        minusButton = null;
        plusButton = null;
        ownerGui = null;
    }

    private void SetRange(int value)
    {
        if (networkView == null || !networkView.IsValid())
            return;
        // Ownership is checked again after the claim, and the radius is written only if this
        // client now owns the object.
        if (!networkView.IsOwner())
            networkView.ClaimOwnership();
        if (networkView.IsOwner())
            networkView.GetZDO().Set(RangeKey, Mathf.Clamp(value, 10, 60));
    }

    /// <summary>
    /// Lets other code ask whether a position lies within this active silo's current radius.
    /// </summary>
    internal bool Covers(Vector3 position)
    {
        return isActiveAndEnabled && networkView != null && networkView.IsValid()
               && (position - transform.position).sqrMagnitude <= Range * Range;
    }

    private void Collect()
    {
        // Only the owner of the silo's network object collects, and only once ObjectDB exists.
        if (storage == null || networkView == null || !networkView.IsValid()
            || !networkView.IsOwner() || ObjectDB.instance == null)
            return;

        Inventory inv = storage.GetInventory();
        if (inv == null)
            return;

        int collected = 0;
        float rangeSquared = Range * Range;
        foreach (BotanyPrivatePot pot in FindObjectsOfType<BotanyPrivatePot>())
        {
            if (pot == null || !pot.CanCollect)
                continue;
            if ((pot.transform.position - transform.position).sqrMagnitude > rangeSquared)
                continue;
            // Each pot is given only the remaining budget: if the first pot transfers 120, the
            // next may move at most 30. The returned count is added to the total.
            collected += pot.TransferTo(inv, MaximumPerPass - collected);
            if (collected >= MaximumPerPass)
                break;
        }

        // The container is saved only when something moved. A failed save is logged as a warning
        // and does not stop the collection log line.
        if (collected > 0)
        {
            try
            {
                if (SaveContainer != null)
                    SaveContainer.Invoke(storage, null);
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[Botany Silo] save: " + ex.Message);
            }
            Debug.Log("[Botany Silo] Collected " + collected + " items from private pots");
        }
    }
}
