// Stand-in for Unity's uGUI components (UnityEngine.UI): Graphic, RawImage, Mask and Toggle. They
// only hold their data; nothing is drawn or raycast.
namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Mask : MonoBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public class Toggle : MonoBehaviour
    {
        public bool isOn { get; set; }
        public bool interactable { get; set; } = true;
        public void SetIsOnWithoutNotify(bool value) => isOn = value;
    }
}
