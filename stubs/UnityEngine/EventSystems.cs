// Stand-in for Unity's UnityEngine.EventSystems (not the real engine): event data, handler interfaces, EventSystem selection and EventTrigger.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.EventSystems
{
    // Only the handlers something implements or sends; drivers call a handler directly.
    public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler { void OnDrop(PointerEventData eventData); }
    public interface IUpdateSelectedHandler { void OnUpdateSelected(BaseEventData eventData); }
    public interface ISelectHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler { void OnDeselect(BaseEventData eventData); }

    public class BaseEventData
    {
        /// <summary>
        /// The event system passed in is dropped; Unity's BaseEventData keeps it for its
        /// currentInputModule and selectedObject.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1 }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public Vector2 scrollDelta { get; set; }
        public InputButton button { get; set; }
        public bool dragging { get; set; }
        /// <summary>
        /// Always null in this stub; Unity gives the event camera of the raycaster that took the
        /// press.
        /// </summary>
        public Camera pressEventCamera { get; }
        public RaycastResult pointerCurrentRaycast { get; set; }
    }

    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        GameObject m_selected;
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject => m_selected ? m_selected : null;
        public bool alreadySelecting { get; private set; }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (alreadySelecting) { Debug.LogError("Attempting to select " + selected + "while already selecting an object."); return; }
            if (selected == m_selected) return;
            var pointer = new BaseEventData(this);
            alreadySelecting = true;
            try
            {
                if (m_selected) foreach (IDeselectHandler h in m_selected.GetComponents<IDeselectHandler>()) if (Active(h)) h.OnDeselect(pointer);
                m_selected = selected;
                if (m_selected) foreach (ISelectHandler h in m_selected.GetComponents<ISelectHandler>()) if (Active(h)) h.OnSelect(pointer);
            }
            finally { alreadySelecting = false; }
        }
        static bool Active(object handler) => !(handler is Behaviour b) || b.isActiveAndEnabled;

        void OnEnable() { if (current == null) current = this; }
        void OnDisable() { if (current == this) current = null; }
        /// <summary>
        /// No input modules run in this stub, so Update sends OnUpdateSelected to the selection
        /// itself; in Unity the active input module sends it each frame.
        /// </summary>
        void Update()
        {
            if (current != this || !m_selected) return;
            var data = new BaseEventData(this);
            foreach (IUpdateSelectedHandler h in m_selected.GetComponents<IUpdateSelectedHandler>()) if (Active(h)) h.OnUpdateSelected(data);
        }
    }

    public enum EventTriggerType { PointerClick = 4, Drag = 5, Drop = 6, Scroll = 7, BeginDrag = 13 }

    // The entries only get the events a driver sends: click, begin drag, drag and drop.
    public class EventTrigger : MonoBehaviour
    {
        [Serializable] public class TriggerEvent : UnityEvent<BaseEventData> { }
        [Serializable]
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        [SerializeField] List<Entry> m_Delegates;
        public List<Entry> triggers => m_Delegates ??= new List<Entry>();

        void Execute(EventTriggerType id, BaseEventData eventData)
        {
            foreach (Entry e in triggers.ToArray()) if (e.eventID == id) e.callback?.Invoke(eventData);
        }
        public virtual void OnPointerClick(PointerEventData eventData) => Execute(EventTriggerType.PointerClick, eventData);
        public virtual void OnBeginDrag(PointerEventData eventData) => Execute(EventTriggerType.BeginDrag, eventData);
        public virtual void OnDrag(PointerEventData eventData) => Execute(EventTriggerType.Drag, eventData);
        public virtual void OnDrop(PointerEventData eventData) => Execute(EventTriggerType.Drop, eventData);
    }
}
