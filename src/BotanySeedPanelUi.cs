/*
 * Input helpers for the private pot seed panel. One drags the panel around within its parent and
 * saves its position. The other forwards pointer-down, pointer-up and drop events on each slot to
 * BotanyPrivatePot, tagged with the slot's index.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace ValheimBotanyPots;

public sealed class BotanySeedPanelDrag : MonoBehaviour, IBeginDragHandler, IDragHandler
{
    RectTransform panel;
    Vector2 from, pointerStart;

    public void OnBeginDrag(PointerEventData ev)
    {
        panel = GetComponent<RectTransform>();
        if (panel == null || ev == null) return;
        from = panel.anchoredPosition;
        pointerStart = ev.position;
    }

    public void OnDrag(PointerEventData ev)
    {
        if (panel == null || ev == null) return;
        Canvas canvas = GetComponentInParent<Canvas>();
        float scale = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
        // Pointer movement in screen pixels is divided by the canvas scale to give canvas units.
        Vector2 position = from + (ev.position - pointerStart) / scale;
        RectTransform parent = panel.parent as RectTransform;
        if (parent != null)
        {
            // Keeps the panel inside its parent: x runs from 0 to parent width minus panel width,
            // and y from the negative height difference to 0. For example, an 800-wide parent and
            // a 300-wide panel give 0 to 500.
            position.x = Mathf.Clamp(position.x, 0f, Mathf.Max(0f, parent.rect.width - panel.rect.width));
            position.y = Mathf.Clamp(position.y, -Mathf.Max(0f, parent.rect.height - panel.rect.height), 0f);
        }
        panel.anchoredPosition = position;
        // The position is saved on every drag step, not only when the drag ends.
        BotanyPrivatePot.SavePanelPosition(position);
    }
}

public sealed class BotanySeedUiSlot : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IDropHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    public int Index;
    public Image Icon;
    public Text Label;

    public void OnPointerDown(PointerEventData ev) => BotanyPrivatePot.OnUiSlotPointerDown(Index, ev);
    public void OnPointerUp(PointerEventData ev) => BotanyPrivatePot.OnUiSlotPointerUp(Index, ev);
    public void OnDrop(PointerEventData ev) => BotanyPrivatePot.OnUiSlotDropped(Index, ev);
    /// <summary>
    /// Empty drag handlers make this slot a drag target, so the event system delivers OnEndDrag to
    /// it.
    /// </summary>
    public void OnBeginDrag(PointerEventData ev) { }
    public void OnDrag(PointerEventData ev) { }
    public void OnEndDrag(PointerEventData ev)
    {
        // On release it finds the slot under the pointer and reports a drop there.
        if (ev == null || ev.pointerCurrentRaycast.gameObject == null) return;
        BotanySeedUiSlot slot = ev.pointerCurrentRaycast.gameObject.GetComponentInParent<BotanySeedUiSlot>();
        if (slot != null) BotanyPrivatePot.OnUiSlotDropped(slot.Index, ev);
    }
}
