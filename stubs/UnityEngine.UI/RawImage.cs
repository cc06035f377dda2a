// Stand-in for Unity UI (assembly UnityEngine.UI): the RawImage component that PeakTTS finds by
// name and draws its rectangles with. It only keeps its values; nothing is rendered.
namespace UnityEngine.UI
{
    public class RawImage : MonoBehaviour
    {
        public Texture texture { get; set; }
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }
}
