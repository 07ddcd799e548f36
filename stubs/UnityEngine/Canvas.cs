// Stand-in for UnityEngine.Canvas and UnityEngine.Sprite (Unity engine): a canvas marks the UI root; a sprite keeps its texture.
namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
    }

    public sealed class Sprite : Object
    {
        private Sprite()
        {
        }

        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
        {
            return new Sprite { texture = texture, name = texture != null ? texture.name : string.Empty };
        }
    }
}
