// Stand-in for TextMeshPro (Il2CppTMPro): text components that keep what the code sets on them.
using UnityEngine;

namespace Il2CppTMPro
{
    /// <summary>
    /// Only five of TextMeshPro's alignment values exist here; the library's enum defines many
    /// more, with these same numbers.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        Left = 513,
        Center = 514,
        Right = 516
    }

    public abstract class TMP_Text : MonoBehaviour
    {
        internal override void OnAdded() { if (GetComponent<RectTransform>() == null) gameObject.AddComponent<RectTransform>(); }
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
        public bool raycastTarget { get; set; } = true;
        public float outlineWidth { get; set; }
        public Color32 outlineColor { get; set; }
        public RectTransform rectTransform => GetComponent<RectTransform>();
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
