// Stand-in for Unity's UI modules: Canvas (UnityEngine.UIModule), RectTransformUtility and the
// uGUI Image (UnityEngine.UI). Nothing is drawn; layout math follows rect transforms. Not Unity's
// code; written from the plug-in's callers.
namespace UnityEngine
{
    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        /// <summary>The top-most canvas among this one and the canvases above it.</summary>
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    var c = t.GetComponent<Canvas>();
                    if (c != null) root = c;
                }
                return root;
            }
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Bounds, in root's local space, of the rects of child and its active descendants.</summary>
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var rects = child.GetComponentsInChildren<RectTransform>(false);
            if (rects.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
            var corners = new Vector3[4];
            Bounds? result = null;
            foreach (var rt in rects)
            {
                rt.GetWorldCorners(corners);
                foreach (var corner in corners)
                {
                    var p = root.InverseTransformPoint(corner);
                    if (result == null) result = new Bounds(p, Vector3.zero);
                    else { var b = result.Value; b.Encapsulate(p); result = b; }
                }
            }
            return result.Value;
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Image : MonoBehaviour
    {
        public float fillAmount = 1f;
        public RectTransform rectTransform => transform as RectTransform;
    }
}
