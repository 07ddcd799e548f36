// Stand-in for UnityEngine.RectTransform (Unity engine): a Transform with anchors, pivot and offsets kept as set.
namespace UnityEngine
{
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        /// <summary>Lower-left corner relative to the anchors (Unity: anchoredPosition - sizeDelta * pivot).</summary>
        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set
            {
                Vector2 current = offsetMin;
                float dx = value.x - current.x, dy = value.y - current.y;
                sizeDelta = new Vector2(sizeDelta.x - dx, sizeDelta.y - dy);
                anchoredPosition = new Vector2(anchoredPosition.x + dx * (1f - pivot.x), anchoredPosition.y + dy * (1f - pivot.y));
            }
        }

        /// <summary>Upper-right corner relative to the anchors (Unity: anchoredPosition + sizeDelta * (1 - pivot)).</summary>
        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
            set
            {
                Vector2 current = offsetMax;
                float dx = value.x - current.x, dy = value.y - current.y;
                sizeDelta = new Vector2(sizeDelta.x + dx, sizeDelta.y + dy);
                anchoredPosition = new Vector2(anchoredPosition.x + dx * pivot.x, anchoredPosition.y + dy * pivot.y);
            }
        }

        /// <summary>The rectangle in local space: sized from the parent's rect through the anchors, plus sizeDelta.</summary>
        public Rect rect
        {
            get
            {
                float parentWidth = 0f, parentHeight = 0f;
                if (parent is RectTransform parentRect)
                {
                    Rect outer = parentRect.rect;
                    parentWidth = outer.width;
                    parentHeight = outer.height;
                }
                float width = (anchorMax.x - anchorMin.x) * parentWidth + sizeDelta.x;
                float height = (anchorMax.y - anchorMin.y) * parentHeight + sizeDelta.y;
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }
    }
}
