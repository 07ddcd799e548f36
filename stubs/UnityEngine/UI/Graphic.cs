// Stand-in for UnityEngine.UI.Graphic, Image, RawImage and VertexHelper (Unity UI): keep colour and flags; a dirty mesh is rebuilt at once into a VertexHelper.
using System.Collections.Generic;

namespace UnityEngine.UI
{
    public abstract class Graphic : MonoBehaviour
    {
        private Color _color = Color.white;

        public virtual Color color
        {
            get => _color;
            set
            {
                _color = value;
                SetVerticesDirty();
            }
        }

        public virtual bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>The nearest Canvas on this object or a parent.</summary>
        public Canvas canvas => GetComponentInParent<Canvas>();

        /// <summary>Stand-in only: the mesh of the last rebuild.</summary>
        public VertexHelper lastBuiltMesh { get; private set; }

        public Rect GetPixelAdjustedRect()
        {
            RectTransform rect = rectTransform;
            return rect != null ? rect.rect : new Rect(0f, 0f, 0f, 0f);
        }

        /// <summary>Unity rebuilds the mesh at the next canvas update; the stand-in rebuilds an active graphic at once.</summary>
        public virtual void SetVerticesDirty()
        {
            if (!isActiveAndEnabled) return;
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            lastBuiltMesh = vh;
        }

        /// <summary>The default mesh: one quad over the pixel-adjusted rect in this graphic's colour.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            Rect r = GetPixelAdjustedRect();
            Color32 tint = color;
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin, 0f), tint, new Vector4(0f, 0f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMin, r.yMax, 0f), tint, new Vector4(0f, 1f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMax, 0f), tint, new Vector4(1f, 1f, 0f, 0f));
            vh.AddVert(new Vector3(r.xMax, r.yMin, 0f), tint, new Vector4(1f, 0f, 0f, 0f));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }
    }

    public class Image : Graphic
    {
    }

    public class RawImage : Graphic
    {
        private Rect _uvRect = new Rect(0f, 0f, 1f, 1f);

        public Texture texture { get; set; }

        public Rect uvRect
        {
            get => _uvRect;
            set
            {
                _uvRect = value;
                SetVerticesDirty();
            }
        }
    }

    /// <summary>Stand-in for UnityEngine.UI.VertexHelper: the vertices and triangles a Graphic builds.</summary>
    public class VertexHelper
    {
        private readonly List<Vector3> _positions = new List<Vector3>();
        private readonly List<Color32> _colors = new List<Color32>();
        private readonly List<Vector4> _uv0 = new List<Vector4>();
        private readonly List<int> _indices = new List<int>();

        public int currentVertCount => _positions.Count;

        public void Clear()
        {
            _positions.Clear();
            _colors.Clear();
            _uv0.Clear();
            _indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector4 uv0)
        {
            _positions.Add(position);
            _colors.Add(color);
            _uv0.Add(uv0);
        }

        public void AddTriangle(int idx0, int idx1, int idx2)
        {
            _indices.Add(idx0);
            _indices.Add(idx1);
            _indices.Add(idx2);
        }
    }
}
