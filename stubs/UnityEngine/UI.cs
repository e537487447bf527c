// Stand-in for Unity's uGUI components (UnityEngine.UI): Graphic, MaskableGraphic, RawImage, Mask,
// RectMask2D and Toggle, and the VertexHelper a graphic fills its mesh with. They only hold their data;
// nothing is drawn or raycast, but a graphic's mesh can be read back as the canvas would build it.
using System;
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;

        // The canvas rebuilds a graphic's mesh from OnPopulateMesh before drawing it, once its
        // vertices are marked dirty; the stand-in has no canvas, so StandInMesh builds it on request.
        public virtual void SetVerticesDirty() { }
        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();

        // The host's read-back: the mesh this graphic would be drawn with now.
        public Mesh StandInMesh()
        {
            using (var vh = new VertexHelper())
            {
                OnPopulateMesh(vh);
                var mesh = new Mesh();
                vh.FillMesh(mesh);
                return mesh;
            }
        }
    }

    // A graphic a Mask or RectMask2D above it clips.
    public abstract class MaskableGraphic : Graphic { }

    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public static UIVertex simpleVert = new UIVertex { color = new Color32(255, 255, 255, 255) };
    }

    public class VertexHelper : IDisposable
    {
        private readonly List<Vector3> _positions = new List<Vector3>();
        private readonly List<Color32> _colors = new List<Color32>();
        private readonly List<int> _indices = new List<int>();

        public void Clear() { _positions.Clear(); _colors.Clear(); _indices.Clear(); }
        public void AddVert(UIVertex v) { _positions.Add(v.position); _colors.Add(v.color); }
        public void AddTriangle(int idx0, int idx1, int idx2) { _indices.Add(idx0); _indices.Add(idx1); _indices.Add(idx2); }

        // As in Unity, a UI mesh holds at most 65000 vertices.
        public void FillMesh(Mesh mesh)
        {
            mesh.Clear();
            if (_positions.Count >= 65000)
                throw new ArgumentException("Mesh can not have more than 65000 vertices");
            mesh.SetVertices(_positions);
            mesh.SetColors(_colors.ToArray());
            mesh.SetTriangles(_indices.ToArray(), 0);
        }

        public void Dispose() => Clear();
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

    // Clips the graphics under it to its own rectangle.
    public class RectMask2D : MonoBehaviour { }

    public class Toggle : MonoBehaviour
    {
        public bool isOn { get; set; }
        public bool interactable { get; set; } = true;
        public void SetIsOnWithoutNotify(bool value) => isOn = value;
    }
}
