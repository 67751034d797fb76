// Stand-in for TextMeshPro, namespace TMPro (not the real package): TMP_Text properties on a uGUI graphic; no text layout.
using UnityEngine.UI;

namespace TMPro
{
    public enum FontStyles { Normal = 0 }

    public enum TextAlignmentOptions { Left = 513, Center = 514, BottomRight = 1028 }

    public abstract class TMP_Text : Graphic
    {
        [UnityEngine.SerializeField] string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        // Set by src/ and read by nothing here (no text layout).
        public TextAlignmentOptions alignment { get; set; }
        public float fontSize { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public bool enableWordWrapping { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
