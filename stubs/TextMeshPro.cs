// Stand-in for TextMeshPro: text components on a RectTransform that hold their text and layout values
// (nothing is rendered). Not the library's code; written from the plug-in's callers.
using UnityEngine;

namespace TMPro
{
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }

    public class TMP_FontAsset : ScriptableObject { }

    [RequireComponent(typeof(RectTransform))]
    public class TMP_Text : MonoBehaviour
    {
        [SerializeField] string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f;
        public float fontSizeMin = 18f;
        public float fontSizeMax = 72f;
        public bool enableAutoSizing;
        public bool enableWordWrapping = true;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode = TextOverflowModes.Overflow;
        public int maxVisibleLines = 99999;
        public Color color = Color.white;
        public bool richText = true;
        public bool raycastTarget = true;

        public RectTransform rectTransform => transform as RectTransform;
        /// <summary>The nearest Canvas on this object or above it.</summary>
        public Canvas canvas => GetComponentInParent<Canvas>();
    }

    public class TextMeshPro : TMP_Text { }

    public class TextMeshProUGUI : TMP_Text { }
}
