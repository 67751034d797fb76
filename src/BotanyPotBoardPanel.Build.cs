using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ValheimBotanyPots;

internal sealed partial class BotanyPotBoardPanel
{
	private float BuildPot(BotanyPrivatePot pot, KeyValuePair<string, int>[] harvest, float top)
	{
		bool manage = board.CanManagePot(pot);
		Label(Row(top, 30), pot.GetHoverName() + "  ·  " + BotanyLocalization.Text(manage ? "remote_quick_plant" : "remote_read_only"), 17);
		float height = 32;
		// Content spans the panel less the 7 px viewport margins; cells start 6 px in on a 46 px
		// pitch.
		int columns = Mathf.Max(1, (int)((root.sizeDelta.x - 14 - 6 + 4) / 46));
		int slots = pot.RemoteSlotCount;
		for (int i = 0; i < slots; ++i)
		{
			// Copies for the closures, so each cell acts on its own slot.
			int slot = i;
			RectTransform cell = Cell(content, top + height, slot, columns, pot.ReadSeed(slot), (slot + 1).ToString());
			if (!manage) continue;
			EventTrigger triggers = Triggers(cell);
			Listen(triggers, EventTriggerType.PointerClick, delegate(PointerEventData pointer)
			{
				if (pointer.button != PointerEventData.InputButton.Left) return;
				string previous = pot.ReadSeed(slot);
				// A seed held on the native cursor wins over a chest selection, and either wins
				// over the picker.
				ItemDrop.ItemData? dragged = BotanyPrivatePot.GetNativeDraggedSeed();
				if (dragged != null) PlantDragged(pot, slot, previous, dragged);
				else if (selectedChestSeed != null) Plant(pot, slot, previous, board.SeedInventory, selectedChestSeed);
				else if (previous.Length == 0)
				{
					choosing = pot;
					choosingSlot = slot;
					choosingPrevious = previous;
					signature = null;
					Refresh();
				}
			});
			Listen(triggers, EventTriggerType.Drop, delegate
			{
				ItemDrop.ItemData? dragged = BotanyPrivatePot.GetNativeDraggedSeed();
				if (dragged != null) PlantDragged(pot, slot, pot.ReadSeed(slot), dragged);
			});
		}
		height += ((slots + columns - 1) / columns) * 46;

		if (manage)
		{
			for (int i = 0; i < slots; ++i)
			{
				int slot = i;
				string seed = pot.ReadSeed(slot);
				if (seed.Length == 0) continue;
				ButtonRow(Row(top + height, 30), $"{slot + 1}.  {BotanyPotsPlugin.GetSeedDisplayName(seed)}  ·  {BotanyLocalization.Text("remote_remove")}",
					delegate { Apply(pot, () => pot.RemoveRemotely(slot, seed, board.SeedInventory)); });
				height += 31;
			}
		}

		if (harvest.Length > 0)
		{
			// Names are listed in the same order as the cells below, which show the amounts.
			Label(Row(top + height, 26), BotanyLocalization.Text("remote_harvest") + ":  " +
				string.Join(", ", harvest.Select(static item => ItemName(item.Key))), 15);
			height += 27;
			for (int i = 0; i < harvest.Length; ++i)
			{
				Cell(content, top + height, i, columns, harvest[i].Key, harvest[i].Value.ToString());
			}
			height += ((harvest.Length + columns - 1) / columns) * 46;
		}
		return height;
	}

	private float BuildChest(ItemDrop.ItemData?[] chestSlots)
	{
		if (chest == null)
		{
			Label(Row(0, 44), BotanyLocalization.Text("seed_chest_unlinked"), 17);
			return 44;
		}
		BotanySeedChest linked = chest;
		bool usable = board.CanUseSeedChest(linked);
		float height = 0;
		if (!usable)
		{
			Label(Row(height, 34), BotanyLocalization.Text("remote_read_only"), 16);
			height += 35;
		}
		else if (chestSlots.All(static item => BotanySeedChest.SeedId(item).Length == 0))
		{
			Label(Row(height, 34), BotanyLocalization.Text("seed_chest_empty"), 16);
			height += 35;
		}
		Label(Row(height, 28), BotanyLocalization.Text("seed_chest_controls"), 14);
		height += 30;

		// Behind the cells, so a seed dropped into a gap between them is still stored.
		RectTransform area = Row(height, BotanySeedChest.Rows * 46);
		Paint(area, Color.clear);
		if (usable)
		{
			EventTrigger areaTriggers = Triggers(area);
			Listen(areaTriggers, EventTriggerType.Drop, delegate { DepositDragged(linked); });
			// The game drags by click and carry, so a left click with a seed on the cursor
			// stores it just like a drop.
			Listen(areaTriggers, EventTriggerType.PointerClick, delegate(PointerEventData pointer)
			{
				if (pointer.button == PointerEventData.InputButton.Left) DepositDragged(linked);
			});
		}
		for (int i = 0; i < chestSlots.Length; ++i)
		{
			ItemDrop.ItemData? item = chestSlots[i];
			RectTransform cell = Cell(content, height, i, BotanySeedChest.Width, BotanySeedChest.SeedId(item), item != null ? item.m_stack.ToString() : "");
			if (!usable) continue;
			EventTrigger triggers = Triggers(cell);
			Listen(triggers, EventTriggerType.Drop, delegate { DepositDragged(linked); });
			Listen(triggers, EventTriggerType.PointerClick, delegate(PointerEventData pointer)
			{
				// A held seed is stored first, as on the empty area.
				if (pointer.button == PointerEventData.InputButton.Left && DepositDragged(linked) ||
				    item == null || !board.CanUseSeedChest(linked)) return;
				if (pointer.button == PointerEventData.InputButton.Right)
				{
					bool ok = BotanySeedChest.MoveStack(linked.Storage, Player.m_localPlayer.GetInventory(), item, 1);
					status.text = ok ? "" : BotanyLocalization.Text("seed_chest_transfer_failed");
					Refresh();
				}
				else if (pointer.button == PointerEventData.InputButton.Left)
				{
					if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) QuickPlant(board.SeedInventory, item);
					else
					{
						// The pots tab then offers the seed for the next planting slot clicked.
						selectedChestSeed = item;
						SwitchTab(false);
					}
				}
			});
		}
		return height + BotanySeedChest.Rows * 46;
	}

	/// <summary>
	/// An EventTrigger takes every pointer event, wheel included, so the wheel is handed on to the
	/// panel's scroll view.
	/// </summary>
	private EventTrigger Triggers(RectTransform target)
	{
		EventTrigger triggers = target.gameObject.AddComponent<EventTrigger>();
		Listen(triggers, EventTriggerType.Scroll, scroll.OnScroll);
		return triggers;
	}
}
