// Stand-in for Unity's uGUI, UnityEngine.UI (not the real engine): graphics, text, selectables, Button, InputField, ScrollRect, Scrollbar, RectMask2D, Outline; no drawing.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] Material m_Material;
        static Material s_default;
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public static Material defaultGraphicMaterial => s_default ? s_default : (s_default = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" });
        public virtual Material material { get => m_Material != null ? m_Material : defaultGraphicMaterial; set => m_Material = value; }
    }

    public class Image : Graphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public bool preserveAspect { get; set; }
    }

    public class Text : Graphic
    {
        [SerializeField] string m_Text = "";
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public Font font { get; set; }
        // Set by src/ and read by nothing here (no text layout).
        public int fontSize { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; }
        public int resizeTextMaxSize { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    /// <summary>
    /// This draws nothing. Unity's Outline derives from Shadow and adds outline copies of the
    /// graphic to its mesh.
    /// </summary>
    public class Outline : UIBehaviour
    {
        public Color effectColor { get; set; }
        public Vector2 effectDistance { get; set; }
    }

    /// <summary>
    /// This clips nothing, whereas Unity's RectMask2D masks its children to its rect.
    /// </summary>
    public class RectMask2D : UIBehaviour { }

    [Serializable]
    public struct ColorBlock
    {
        public Color highlightedColor { get; set; }
        public float colorMultiplier { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        [SerializeField] ColorBlock m_Colors;
        public Graphic targetGraphic { get; set; }
        public bool interactable { get; set; } = true;
        public ColorBlock colors { get => m_Colors; set => m_Colors = value; }
        /// <summary>
        /// Only the interactable flag counts here, whereas Unity also returns false when a parent
        /// CanvasGroup blocks interaction.
        /// </summary>
        public virtual bool IsInteractable() => interactable;
        public virtual void Select()
        {
            EventSystem es = EventSystem.current;
            if (es == null || es.alreadySelecting) return;
            es.SetSelectedGameObject(gameObject);
        }
    }

    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick => m_OnClick;
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) m_OnClick.Invoke(); }
    }

    // Keyboard editing runs in OnUpdateSelected, which the EventSystem sends to the selected field every frame.
    public class InputField : Selectable, IUpdateSelectedHandler, ISelectHandler, IDeselectHandler
    {
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [SerializeField] string m_Text = "";
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();
        [SerializeField] SubmitEvent m_OnEndEdit = new SubmitEvent();
        string m_OriginalText = "";
        bool m_Focused;
        public int characterLimit { get; set; }
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public bool isFocused => m_Focused;
        public bool wasCanceled { get; private set; }
        public OnChangeEvent onValueChanged => m_OnValueChanged;
        public SubmitEvent onEndEdit => m_OnEndEdit;
        public string text { get => m_Text; set => SetText(value, true); }
        public void SetTextWithoutNotify(string input) => SetText(input, false);

        void SetText(string value, bool notify)
        {
            value ??= "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (m_Text == value) return;
            m_Text = value;
            if (textComponent != null) textComponent.text = value;
            if (placeholder != null) placeholder.enabled = value.Length == 0;
            if (notify) m_OnValueChanged.Invoke(value);
        }

        public void ActivateInputField()
        {
            // Focus is taken at once here and needs no textComponent. Unity returns early without
            // a text component that has a font, and activates only on its next update.
            if (m_Focused || !IsActive() || !IsInteractable()) return;
            m_Focused = true; wasCanceled = false; m_OriginalText = m_Text;
        }
        public void DeactivateInputField()
        {
            if (!m_Focused) return;
            m_Focused = false;
            m_OnEndEdit.Invoke(m_Text);
        }
        public virtual void OnSelect(BaseEventData eventData) => ActivateInputField();
        public virtual void OnDeselect(BaseEventData eventData) => DeactivateInputField();
        public virtual void OnPointerClick(PointerEventData eventData) { Select(); ActivateInputField(); }

        public virtual void OnUpdateSelected(BaseEventData eventData)
        {
            if (!isFocused) return;
            bool shift = Input.RawKey(KeyCode.LeftShift) || Input.RawKey(KeyCode.RightShift);
            // Only letters, digits, Space, Backspace, Return, Enter and Escape do anything here,
            // and edits happen only at the end of the text. Unity's InputField takes any typed
            // character and edits at a caret.
            foreach (KeyCode k in new System.Collections.Generic.List<KeyCode>(Input.RawKeysDown))
            {
                if (!m_Focused) break;
                if (k == KeyCode.Escape) { wasCanceled = true; SetText(m_OriginalText, true); DeactivateInputField(); }
                else if (k == KeyCode.Return || k == KeyCode.KeypadEnter) DeactivateInputField();
                else if (k == KeyCode.Backspace) { if (m_Text.Length > 0) SetText(m_Text.Substring(0, m_Text.Length - 1), true); }
                else if (k >= KeyCode.A && k <= KeyCode.Z) Append((char)((shift ? 'A' : 'a') + (k - KeyCode.A)));
                else if (k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9) Append((char)('0' + (k - KeyCode.Alpha0)));
                else if (k >= KeyCode.Keypad0 && k <= KeyCode.Keypad9) Append((char)('0' + (k - KeyCode.Keypad0)));
                else if (k == KeyCode.Space) Append(' ');
            }
        }
        void Append(char c) { if (characterLimit <= 0 || m_Text.Length < characterLimit) SetText(m_Text + c, true); }
        void OnDisable() => DeactivateInputField();
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour
    {
        // The content is always kept inside the view here (no elastic motion), as with Clamped.
        public enum MovementType { Clamped = 2 }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public MovementType movementType { get; set; }
        public float scrollSensitivity { get; set; } = 1f;
        // No inertia here, so nothing is moving.
        public void StopMovement() { }
        RectTransform View => viewport != null ? viewport : (RectTransform)transform;

        // The wheel moves the content (wheel up shows what is above), kept inside the view. Vertical scrolling is always on.
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null) return;
            Vector2 delta = data.scrollDelta;
            delta.y *= -1;
            if (!horizontal) { if (Math.Abs(delta.x) > Math.Abs(delta.y)) delta.y = delta.x; delta.x = 0; }
            Vector2 position = content.anchoredPosition + delta * scrollSensitivity;
            position += Offset(position - content.anchoredPosition);
            content.anchoredPosition = position;
        }

        Vector2 Offset(Vector2 delta)
        {
            RectTransform view = View;
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            Vector2 min = view.InverseTransformPoint(corners[0]), max = view.InverseTransformPoint(corners[2]);
            Rect v = view.rect;
            Vector2 offset = Vector2.zero;
            for (int axis = 0; axis < 2; axis++)
            {
                if (axis == 0 && !horizontal) continue;
                float lo = (axis == 0 ? min.x : min.y) + (axis == 0 ? delta.x : delta.y), hi = (axis == 0 ? max.x : max.y) + (axis == 0 ? delta.x : delta.y);
                float vlo = axis == 0 ? v.xMin : v.yMin, vhi = axis == 0 ? v.xMax : v.yMax, pivot = axis == 0 ? content.pivot.x : content.pivot.y;
                float excess = (vhi - vlo) - (hi - lo);
                if (excess > 0) { lo -= excess * pivot; hi += excess * (1 - pivot); }
                float o = 0, minOffset = vlo - lo, maxOffset = vhi - hi;
                if (minOffset < -0.001f) o = minOffset; else if (maxOffset > 0.001f) o = maxOffset;
                if (axis == 0) offset.x = o; else offset.y = o;
            }
            return offset;
        }
    }

    /// <summary>
    /// This is empty here, whereas Unity's Scrollbar has value, size and direction and moves its
    /// handle.
    /// </summary>
    public class Scrollbar : Selectable { }
}
