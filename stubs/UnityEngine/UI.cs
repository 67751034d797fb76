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

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public bool preserveAspect { get; set; }
    }

    public class Text : MaskableGraphic
    {
        [SerializeField] string m_Text = "";
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public abstract class BaseMeshEffect : UIBehaviour { }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
    }

    public class Outline : Shadow { }

    public class RectMask2D : UIBehaviour { }

    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f), pressedColor = new Color(0.78431374f, 0.78431374f, 0.78431374f),
            selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f), disabledColor = new Color(0.78431374f, 0.78431374f, 0.78431374f, 0.5019608f),
            colorMultiplier = 1f, fadeDuration = 0.1f
        };
    }

    public class Selectable : UIBehaviour
    {
        [SerializeField] ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic { get; set; }
        public bool interactable { get; set; } = true;
        public ColorBlock colors { get => m_Colors; set => m_Colors = value; }
        public virtual bool IsInteractable() => interactable;
        public virtual void Select()
        {
            EventSystem es = EventSystem.current;
            if (es == null || es.alreadySelecting) return;
            es.SetSelectedGameObject(gameObject);
        }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }
        void Press() { if (IsActive() && IsInteractable()) m_OnClick.Invoke(); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Press(); }
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    // Keyboard editing runs in OnUpdateSelected, which the EventSystem sends to the selected field every frame.
    public class InputField : Selectable, IUpdateSelectedHandler, ISelectHandler, IDeselectHandler, IPointerClickHandler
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
        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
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
            eventData.Use();
        }
        void Append(char c) { if (characterLimit <= 0 || m_Text.Length < characterLimit) SetText(m_Text + c, true); }
        void OnDisable() => DeactivateInputField();
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public Vector2 velocity { get; set; }
        public void StopMovement() => velocity = Vector2.zero;
        RectTransform View => viewport != null ? viewport : (RectTransform)transform;

        // The wheel moves the content (wheel up shows what is above), kept inside the view unless Unrestricted.
        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null) return;
            Vector2 delta = data.scrollDelta;
            delta.y *= -1;
            if (vertical && !horizontal) { if (Math.Abs(delta.x) > Math.Abs(delta.y)) delta.y = delta.x; delta.x = 0; }
            if (horizontal && !vertical) { if (Math.Abs(delta.y) > Math.Abs(delta.x)) delta.x = delta.y; delta.y = 0; }
            Vector2 position = content.anchoredPosition + delta * scrollSensitivity;
            if (movementType != MovementType.Unrestricted) position += Offset(position - content.anchoredPosition);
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
                if (axis == 0 ? !horizontal : !vertical) continue;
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

    public class Scrollbar : Selectable
    {
        public float value { get; set; }
        public float size { get; set; } = 0.2f;
    }
}
