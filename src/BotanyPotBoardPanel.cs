/*
 * Builds and runs a movable, resizable uGUI window beside the inventory, with a title bar, pots
 * and seed-chest tabs, a scrolling row list and a status footer. Update polls Refresh about every
 * 0.6 seconds, and never while a mouse button is held. Refresh turns everything it would show into
 * a signature string and rebuilds the rows only when that string changes, keeping the scroll
 * offset. Setting choosing switches the list into a seed picker. Planting goes through Plant and
 * Apply, which check rights, set the footer text, close the picker and refresh. Position and size
 * live in static fields, so a reopened panel comes back where it was left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ValheimBotanyPots;

/// <summary>
/// Movable, resizable remote panel listing nearby pots and the linked seed chest.
/// </summary>
internal sealed partial class BotanyPotBoardPanel : MonoBehaviour
{
	private static readonly Color Wood = new(0.24f, 0.155f, 0.1f);
	private static readonly Color SlotColor = new(0.4f, 0.27f, 0.17f);
	/// <summary>
	/// Null until the first SetGeometry call. After that, Open prefers it over the spot beside the
	/// inventory.
	/// </summary>
	private static Vector2? savedPosition;
	private static Vector2 savedSize = new(850, 570);

	private BotanyPotBoard board = null!;
	private Font font = null!;
	private RectTransform root = null!;
	private RectTransform canvas = null!;
	private RectTransform content = null!;
	private ScrollRect scroll = null!;
	private Text status = null!;
	private Text title = null!;
	private Image potsTabButton = null!;
	private Image chestTabButton = null!;
	/// <summary>
	/// The last rendered state string. Setting it to null forces the next Refresh to rebuild and to
	/// scroll back to the top.
	/// </summary>
	private string? signature;
	/// <summary>
	/// The unscaled time of the next poll. Resizing sets it to 0, so rows are rebuilt on the first
	/// frame after the mouse is released.
	/// </summary>
	private float refreshAt;
	/// <summary>
	/// The pot whose slot the seed picker fills. choosingSlot and choosingPrevious hold that slot
	/// and the seed id it had when picking began.
	/// </summary>
	private BotanyPrivatePot? choosing;
	private int choosingSlot;
	private string choosingPrevious = null!;
	private bool chestTab;
	private BotanySeedChest? chest;
	/// <summary>
	/// Dropped when the linked chest changes or when the item leaves the seed inventory.
	/// </summary>
	private ItemDrop.ItemData? selectedChestSeed;

	/// <summary>
	/// Build must run before Refresh, because Refresh writes into title, content and scroll.
	/// </summary>
	internal static BotanyPotBoardPanel Open(BotanyPotBoard board, RectTransform canvas, RectTransform inventory)
	{
		RectTransform panelRoot = Node(canvas, "BotanyPotBoard_Panel");
		panelRoot.pivot = panelRoot.anchorMin = panelRoot.anchorMax = new Vector2(0, 1);
		BotanyPotBoardPanel panel = panelRoot.gameObject.AddComponent<BotanyPotBoardPanel>();
		panel.board = board;
		panel.root = panelRoot;
		panel.canvas = canvas;
		panel.font = canvas.GetComponentsInChildren<Text>(true)
			.Select(static text => text.font).FirstOrDefault(static f => f != null)!;
		if (panel.font == null)
		{
			panel.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
		}

		// GetWorldCorners returns the corners in the order bottom-left, top-left, top-right,
		// bottom-right, so corners[2] is the inventory's top-right. It is made relative to the
		// canvas's top-left corner, to match the (0,1) anchor, and moved 12 px right.
		Vector3[] corners = new Vector3[4];
		inventory.GetWorldCorners(corners);
		Vector3 rightTop = canvas.InverseTransformPoint(corners[2]);
		Vector2 initial = new(rightTop.x - canvas.rect.xMin + 12, rightTop.y - canvas.rect.yMax);
		panel.SetGeometry(savedPosition ?? initial, savedSize);
		panel.Build();
		panel.Refresh();
		return panel;
	}

	internal void Close()
	{
		// Destroy only takes effect at the end of the frame, so deactivating first hides the panel
		// at once.
		gameObject.SetActive(false);
		Destroy(gameObject);
	}

	private void Build()
	{
		Paint(root, new Color(0.13f, 0.085f, 0.055f, 0.99f));

		RectTransform titleBar = Node(root, "Move");
		// A 34 px strip along the top that serves as the drag handle for moving the panel.
		Stretch(titleBar, 0, -34, 0, 0, 1, 1);
		Paint(titleBar, Wood);
		title = Label(titleBar, "", 22);
		AddHandle(titleBar, false);

		RectTransform tabs = Node(root, "Inventory tabs");
		// The tab strip sits between 37 and 66 px below the top edge.
		Stretch(tabs, 7, -66, -7, -37, 1, 1);
		potsTabButton = AddTab(tabs, "remote_back", false);
		chestTabButton = AddTab(tabs, "seed_chest", true);
		UpdateTabs();

		RectTransform viewport = Node(root, "Pot viewport");
		// The list fills the space from 30 px above the bottom to 72 px below the top. RectMask2D
		// clips the rows to it.
		Stretch(viewport, 7, 30, -7, -72, 0, 1);
		Paint(viewport, new Color(0.18f, 0.11f, 0.075f));
		viewport.gameObject.AddComponent<RectMask2D>();
		content = Node(viewport, "Pot rows");
		content.anchorMin = new Vector2(0, 1);
		content.anchorMax = Vector2.one;
		content.pivot = new Vector2(0, 1);
		content.anchoredPosition = Vector2.zero;
		content.sizeDelta = Vector2.zero;
		scroll = viewport.gameObject.AddComponent<ScrollRect>();
		scroll.viewport = viewport;
		scroll.content = content;
		scroll.horizontal = false;
		scroll.movementType = ScrollRect.MovementType.Clamped;
		scroll.scrollSensitivity = 38;

		// Keep the footer clear of the diagonal resize grip.
		RectTransform footer = Node(root, "Status");
		Stretch(footer, 7, 0, -39, 27, 0, 0);
		status = Label(footer, "", 14);

		RectTransform resize = Node(root, "Resize");
		// A 32x27 grip pinned to the bottom-right corner.
		resize.pivot = resize.anchorMin = resize.anchorMax = new Vector2(1, 0);
		resize.sizeDelta = new Vector2(32, 27);
		Paint(resize, SlotColor);
		Label(resize, "◢", 18);
		AddHandle(resize, true);
	}

	/// <summary>
	/// The pots tab takes the left half and the chest tab the right half, with a 3 px gap. A click
	/// closes the picker and clears the chest selection before switching.
	/// </summary>
	private Image AddTab(RectTransform tabs, string titleKey, bool showChest)
	{
		RectTransform tab = Node(tabs, titleKey);
		float left = showChest ? 0.5f : 0;
		tab.anchorMin = new Vector2(left, 0);
		tab.anchorMax = new Vector2(left + 0.5f, 1);
		tab.offsetMin = new Vector2(0, 0);
		tab.offsetMax = new Vector2(-3, 0);
		return ButtonRow(tab, BotanyLocalization.Text(titleKey), delegate
		{
			choosing = null;
			selectedChestSeed = null;
			SwitchTab(showChest);
		});
	}

	private void SwitchTab(bool showChest)
	{
		chestTab = showChest;
		UpdateTabs();
		// Clearing the signature resets the scroll to the top on the new tab.
		signature = null;
		Refresh();
	}

	private void UpdateTabs()
	{
		potsTabButton.color = chestTab ? Wood : SlotColor;
		chestTabButton.color = chestTab ? SlotColor : Wood;
	}

	/// <summary>
	/// The captured locals are shared by this handle's BeginDrag and Drag callbacks. Drags with any
	/// button other than the left one are ignored.
	/// </summary>
	private void AddHandle(RectTransform handle, bool resize)
	{
		EventTrigger triggers = handle.gameObject.AddComponent<EventTrigger>();
		Vector2 initialPosition = default;
		Vector2 initialSize = default;
		Vector2 initialPointer = default;
		Listen(triggers, EventTriggerType.BeginDrag, delegate(PointerEventData pointer)
		{
			if (pointer.button != PointerEventData.InputButton.Left) return;
			initialPosition = root.anchoredPosition;
			initialSize = root.sizeDelta;
			RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas, pointer.position, pointer.pressEventCamera, out initialPointer);
		});
		Listen(triggers, EventTriggerType.Drag, delegate(PointerEventData pointer)
		{
			if (pointer.button != PointerEventData.InputButton.Left ||
			    !RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas, pointer.position, pointer.pressEventCamera, out Vector2 current)) return;
			Vector2 delta = current - initialPointer;
			if (resize)
			{
				// Canvas y grows upward while the panel grows downward from its top-left pivot, so
				// y is negated. Dragging 20 right and 30 down gives delta (20,-30), which adds
				// (20,30) to the size.
				SetGeometry(initialPosition, initialSize + new Vector2(delta.x, -delta.y));
				refreshAt = 0;
			}
			else SetGeometry(initialPosition + delta, initialSize);
		});
	}

	/// <summary>
	/// The size is clamped between min(available, 450x240) and available, where available is the
	/// canvas size minus 16. The position is then clamped so the panel stays 8 px inside. On a
	/// 1920x1080 canvas at 850x570, x ranges over [8,1062] and y over [-502,-8].
	/// </summary>
	private void SetGeometry(Vector2 position, Vector2 size)
	{
		Vector2 available = canvas.rect.size - new Vector2(16, 16);
		size.x = Mathf.Clamp(size.x, Mathf.Min(available.x, 450), available.x);
		size.y = Mathf.Clamp(size.y, Mathf.Min(available.y, 240), available.y);
		position.x = Mathf.Clamp(position.x, 8, canvas.rect.width - size.x - 8);
		position.y = Mathf.Clamp(position.y, size.y - canvas.rect.height + 8, -8);
		root.sizeDelta = savedSize = size;
		root.anchoredPosition = position;
		savedPosition = position;
	}

	private void Update()
	{
		// Skipping the rebuild while a button is held keeps rows from being destroyed under a
		// click or drag in progress.
		if (Time.unscaledTime >= refreshAt && !Input.GetMouseButton(0) && !Input.GetMouseButton(1))
		{
			Refresh();
		}
	}

	private void Refresh()
	{
		refreshAt = Time.unscaledTime + 0.6f;
		// Relinking can change the chest. Its old selection is then meaningless, so it is cleared.
		BotanySeedChest? linkedChest = board.RefreshSeedChest();
		if (linkedChest != chest)
		{
			chest = linkedChest;
			selectedChestSeed = null;
		}

		Inventory? source = board.SeedInventory;
		if (selectedChestSeed != null && (source == null || !source.ContainsItem(selectedChestSeed)))
		{
			selectedChestSeed = null;
		}

		var pots = board.NearbyPots().ToList();
		// The picker closes if its pot has left range, can no longer be managed, or its slot
		// changed since picking began.
		if (choosing != null && (!pots.Contains(choosing) || !board.CanManagePot(choosing) ||
		                        choosing.ReadSeed(choosingSlot) != choosingPrevious))
		{
			choosing = null;
		}

		var choices = choosing == null ? Array.Empty<KeyValuePair<string, int>>() : InventorySeeds(source).ToArray();
		// Width is part of the signature because the row layout depends on it, so a resize
		// rebuilds the rows.
		System.Text.StringBuilder state = new System.Text.StringBuilder()
			.Append(root.sizeDelta.x).Append(':').Append(board.HasSilo).Append(':')
			.Append(pots.Count).Append(':').Append(chestTab).Append(':')
			.Append(chest != null ? chest.GetInstanceID() : 0).Append(':')
			.Append(source != null).Append(':').Append(BotanySeedChest.SeedId(selectedChestSeed));
		ItemDrop.ItemData?[] chestSlots = Array.Empty<ItemDrop.ItemData?>();
		if (chestTab && chest != null)
		{
			chestSlots = new ItemDrop.ItemData?[BotanySeedChest.Width * BotanySeedChest.Rows];
			for (int i = 0; i < chestSlots.Length; ++i)
			{
				// Slots are read row-major: index i maps to column i % Width and row i / Width.
				ItemDrop.ItemData? item = chest.Storage?.GetItemAt(i % BotanySeedChest.Width, i / BotanySeedChest.Width);
				chestSlots[i] = item;
				state.Append('|').Append(BotanySeedChest.SeedId(item)).Append(':')
					.Append(item != null ? item.m_stack : 0);
				// The object identity hash makes a replaced item with the same id and stack still
				// change the signature.
				if (item != null) state.Append(':').Append(System.Runtime.CompilerServices.RuntimeHelpers
					.GetHashCode(item));
			}
		}
		if (choosing != null)
		{
			state.Append('|').Append(choosing.GetInstanceID()).Append(':').Append(choosingSlot);
			foreach (var choice in choices) state.Append('|').Append(choice.Key).Append(':').Append(choice.Value);
		}
		var harvests = new List<KeyValuePair<string, int>[]>();
		// Harvests are only gathered for the pot list. They are stored in pot order, so
		// harvests[index] matches pots[index].
		if (!chestTab && choosing == null) foreach (BotanyPrivatePot pot in pots) {
			var harvest = pot.ReadHarvest().Where(static item => item.Value > 0).ToArray();
			harvests.Add(harvest);
			state.Append('|').Append(pot.GetInstanceID()).Append(':').Append(board.CanManagePot(pot));
			for (int i = 0; i < pot.RemoteSlotCount; ++i) {
				state.Append(':').Append(pot.ReadSeed(i));
			}
			foreach (var item in harvest) state.Append(':').Append(item.Key).Append(':').Append(item.Value);
		}
		string next = state.ToString();
		if (next == signature)
		{
			return;
		}
		bool first = signature == null;
		signature = next;
		// The first build starts at the top. Later builds keep the current scroll offset.
		float previousScroll = first ? 0 : content.anchoredPosition.y;
		foreach (Transform child in content)
		{
			child.gameObject.SetActive(false);
			Destroy(child.gameObject);
		}

		title.text = BotanyLocalization.Text("remote_title") + $"  ·  {pots.Count}";
		float height = 0;
		if (chestTab) {
			height = BuildChest(chestSlots);
		} else if (choosing != null) {
			height = BuildSeedPicker(source, choices);
		} else if (pots.Count == 0) {
			Label(Row(0, 44), BotanyLocalization.Text(board.HasSilo ? "remote_empty" : "remote_no_silo"), 17);
			height = 44;
		} else {
			// The optional selection row is 34 px plus a 5 px gap, which is the 39 starting
			// height. Each pot then adds its height plus 6.
			if (selectedChestSeed != null)
			{
				string name = BotanyPotsPlugin.GetSeedDisplayName(BotanySeedChest.SeedId(selectedChestSeed));
				ButtonRow(Row(0, 34), string.Format(BotanyLocalization.Text("seed_chest_selected"), name),
					delegate { selectedChestSeed = null; Refresh(); });
				height = 39;
			}
			for (int index = 0; index < pots.Count; ++index)
				height += BuildPot(pots[index], harvests[index], height) + 6;
		}
		content.sizeDelta = new Vector2(0, height);
		scroll.StopMovement();
		// The old offset is clamped to the new content. With 400 px of rows and a 300 px viewport,
		// the offset is capped at 100.
		content.anchoredPosition = new Vector2(0, Mathf.Clamp(previousScroll, 0, Mathf.Max(0, height - scroll.viewport.rect.height)));
	}

	/// <summary>
	/// Returns true whenever a dragged seed existed and the chest was usable, even if the move
	/// failed. False means nothing was handled. The drag is cleared only after a successful move.
	/// </summary>
	private bool DepositDragged(BotanySeedChest linked)
	{
		ItemDrop.ItemData? item = BotanyPrivatePot.GetNativeDraggedSeed();
		if (item == null || !board.CanUseSeedChest(linked)) return false;
		bool ok = BotanySeedChest.MoveStack(Player.m_localPlayer.GetInventory(), linked.Storage,
			item, BotanyPrivatePot.GetNativeSeedDragAmount(item));
		if (ok) BotanyPrivatePot.ClearNativeSeedDrag();
		status.text = ok ? "" : BotanyLocalization.Text("seed_chest_transfer_failed");
		Refresh();
		return true;
	}

	private void PlantDragged(BotanyPrivatePot pot, int slot, string previous, ItemDrop.ItemData item)
	{
		if (Plant(pot, slot, previous, Player.m_localPlayer?.GetInventory(), item))
		{
			BotanyPrivatePot.ClearNativeSeedDrag();
		}
	}

	/// <summary>
	/// Pot, slot and previous are captured when the picker is built, so each button acts on the
	/// target that was shown.
	/// </summary>
	private float BuildSeedPicker(Inventory? source, KeyValuePair<string, int>[] seeds)
	{
		BotanyPrivatePot pot = choosing!;
		int slot = choosingSlot;
		string previous = choosingPrevious;
		ButtonRow(Row(0, 34), "‹  " + BotanyLocalization.Text("remote_back"),
			delegate { choosing = null; signature = null; Refresh(); });
		float height = 35;
		if (seeds.Length == 0) {
			// No chest gives remote_no_seeds. A chest with no readable inventory gives
			// remote_read_only. Otherwise the chest is empty.
			string key = !board.HasSeedChest ? "remote_no_seeds" : source == null ? "remote_read_only" : "seed_chest_empty";
			Label(Row(height, 34), BotanyLocalization.Text(key), 16);
			return height + 34;
		}
		foreach (var choice in seeds)
		{
			string prefab = choice.Key;
			ButtonRow(Row(height, 34), $"{BotanyPotsPlugin.GetSeedDisplayName(prefab)}  ×{choice.Value}",
				delegate { if (ReferenceEquals(source, board.SeedInventory)) Plant(pot, slot, previous, source, FindSeed(source, prefab)); else Refresh(); });
			height += 35;
		}
		return height;
	}

	/// <summary>
	/// Empty stacks and empty seed ids are skipped. Stacks are grouped by seed id ignoring case,
	/// summed and sorted by display name. Stacks of 10 and 5 with one id give a single entry of 15.
	/// A null inventory gives no entries.
	/// </summary>
	private static IEnumerable<KeyValuePair<string, int>> InventorySeeds(Inventory? inventory)
		=> inventory == null
			? Enumerable.Empty<KeyValuePair<string, int>>()
			: inventory.GetAllItems().Where(static item => item != null && item.m_stack > 0)
				.Select(static item => new { Id = BotanySeedChest.SeedId(item), item.m_stack })
				.Where(static item => item.Id.Length > 0).GroupBy(static item => item.Id, StringComparer.OrdinalIgnoreCase)
				.OrderBy(static group => BotanyPotsPlugin.GetSeedDisplayName(group.Key))
				.Select(static group => new KeyValuePair<string, int>(group.Key, group.Sum(static item => item.m_stack)));

	/// <summary>
	/// Returns the first non-empty stack with a seed id, matching id ignoring case when id is
	/// given. Returns null if none is found or the source is null.
	/// </summary>
	private static ItemDrop.ItemData? FindSeed(Inventory? source, string? id = null)
		=> source?.GetAllItems().FirstOrDefault(item => item != null && item.m_stack > 0 &&
			BotanySeedChest.SeedId(item) is { Length: > 0 } seedId &&
			(id == null || string.Equals(seedId, id, StringComparison.OrdinalIgnoreCase)));

	/// <summary>
	/// Plants into the first empty slot of the first manageable nearby pot and returns. An empty
	/// slot is one whose seed reads as an empty string. If no slot is free, the footer reports it.
	/// </summary>
	internal void QuickPlant(Inventory source, ItemDrop.ItemData item)
	{
		foreach (BotanyPrivatePot pot in board.NearbyPots())
		{
			if (!board.CanManagePot(pot)) continue;
			for (int slot = 0; slot < pot.RemoteSlotCount; ++slot)
			{
				if (pot.ReadSeed(slot).Length == 0) { Plant(pot, slot, "", source, item); return; }
			}
		}
		status.text = BotanyLocalization.Text("remote_no_free_slot");
		Refresh();
	}

	/// <summary>
	/// Only the board's seed inventory or the local player's inventory is accepted as a source. Any
	/// other source makes the change report failure. An empty slot passes source as the last
	/// argument, an occupied one the seed inventory.
	/// </summary>
	private bool Plant(BotanyPrivatePot pot, int slot, string previous, Inventory source, ItemDrop.ItemData item)
		=> Apply(pot, () => { Inventory? seedInventory = board.SeedInventory;
			return !ReferenceEquals(source, seedInventory) && !ReferenceEquals(source, Player.m_localPlayer?.GetInventory()) ?
				false : pot.PlantRemotely(slot, source, item, previous, previous.Length == 0 ? source : seedInventory); });
	private bool Apply(BotanyPrivatePot pot, Func<bool> change)
	{
		// The short circuit means change runs only for a pot the board can manage.
		bool ok = board.CanManagePot(pot) && change();
		status.text = ok ? "" : BotanyLocalization.Text(board.HasSeedChest ? "seed_chest_transfer_failed" : "remote_failed");
		// Only success closes the picker. Refresh runs either way, so the footer text and rows
		// stay current.
		if (ok) choosing = null;
		Refresh(); return ok;
	}

	private RectTransform Cell(RectTransform parent, float top, int index, int columns, string prefab, string amount)
	{
		RectTransform cell = Node(parent, "Slot");
		cell.pivot = cell.anchorMin = cell.anchorMax = new Vector2(0, 1);
		// Cells are 42 px on a 46 px pitch with a 6 px inset. With 8 columns, index 10 lands at
		// column 2, row 1, giving x=98 and y=-top-46.
		cell.anchoredPosition = new Vector2(6 + (index % columns) * 46, -top - (index / columns) * 46);
		cell.sizeDelta = new Vector2(42, 42);
		Paint(cell, SlotColor);
		Sprite? sprite = BotanyPrivatePot.SeedSprite(prefab);
		if (sprite != null)
		{
			RectTransform iconRect = Node(cell, "Icon");
			Stretch(iconRect, 4, 4, -4, -4, 0, 1);
			Image icon = Paint(iconRect, Color.white);
			icon.sprite = sprite;
			icon.preserveAspect = true;
			icon.raycastTarget = false;
		}
		if (amount.Length > 0) Label(cell, amount, 13).alignment = TextAnchor.LowerRight;
		return cell;
	}

	private static string ItemName(string id)
	{
		// Falls back to the raw id when ObjectDB is absent or the prefab has no shared name.
		GameObject? prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(id) : null;
		return BotanyLocalization.GameText(prefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name ?? id);
	}

	private Image ButtonRow(RectTransform row, string text, Action click)
	{
		// The returned image is the row background and also the button's target graphic, which
		// lets UpdateTabs recolor the tabs.
		Image image = Paint(row, Wood);
		Button button = row.gameObject.AddComponent<Button>();
		button.targetGraphic = image;
		button.onClick.AddListener(delegate { click(); });
		Label(row, text, 16);
		return image;
	}

	private RectTransform Row(float offset, float height) => Top(content, offset, height);
	private static RectTransform Top(RectTransform parent, float offset, float height)
	{
		RectTransform row = Node(parent, "Row");
		// A full-width row placed offset px below the top of its parent.
		Stretch(row, 0, -offset - height, 0, -offset, 1, 1);
		return row;
	}

	private Text Label(RectTransform parent, string value, int size)
	{
		RectTransform rect = Node(parent, "Label");
		Stretch(rect, 6, 1, -5, -1, 0, 1);
		Text label = rect.gameObject.AddComponent<Text>();
		label.font = font;
		label.fontSize = size;
		label.alignment = TextAnchor.MiddleLeft;
		label.color = new Color(0.98f, 0.91f, 0.79f);
		// Labels ignore raycasts so that clicks reach the button behind them.
		label.supportRichText = false;
		label.raycastTarget = false;
		label.text = value;
		return label;
	}

	private static RectTransform Node(Transform parent, string name)
	{
		RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
		// Passing false keeps the local layout, so the world position is not preserved on
		// reparenting.
		rect.SetParent(parent, false);
		return rect;
	}
	private static void Stretch(RectTransform rect, float left, float bottom, float right, float top, float minY = 0, float maxY = 1)
	{
		// Stretches the rect across the full width, with vertical anchors minY..maxY and the
		// offsets given.
		rect.anchorMin = new Vector2(0, minY); rect.anchorMax = new Vector2(1, maxY);
		rect.offsetMin = new Vector2(left, bottom); rect.offsetMax = new Vector2(right, top);
	}
	private static Image Paint(RectTransform rect, Color color)
	{
		Image image = rect.gameObject.AddComponent<Image>(); image.color = color; return image;
	}
	private static void Listen(
		EventTrigger trigger,
		EventTriggerType type,
		Action<PointerEventData> call)
	{
		var entry = new EventTrigger.Entry { eventID = type };
		entry.callback.AddListener(data =>
		{
			// Event data that is not pointer data is ignored.
			if (data is PointerEventData pointer) call(pointer);
		});
		trigger.triggers.Add(entry);
	}
}
