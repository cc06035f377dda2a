// Stand-in for TextMeshPro (assembly Unity.TextMeshPro): the text component and font asset that
// PeakTTS finds by name and draws its lines with. They only keep their values; nothing is rendered.
using UnityEngine;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, MidlineLeft, Midline, MidlineRight, BottomLeft, Bottom, BottomRight }

    public class TMP_FontAsset : Object
    {
        public Material material { get; set; }
    }

    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text { get; set; }
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public float fontSize { get; set; } = 36f;
        public Color color { get; set; } = Color.white;
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public bool raycastTarget { get; set; } = true;
        public bool richText { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public Material materialForRendering => fontSharedMaterial ?? font?.material;
    }
}
