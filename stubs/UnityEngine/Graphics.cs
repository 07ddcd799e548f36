// Stand-in for UnityEngine.Graphics (Unity engine): blits copy pixels; draw calls show nothing.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Graphics
    {
        /// <summary>Copies source's pixels into dest (nearest pixel when the sizes differ); the material is not run.</summary>
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null) return;
            Color32[] to = dest.EnsurePixels();
            if (source == null || source.width <= 0 || source.height <= 0) return;
            Color32[] from = source.EnsurePixels();
            for (int y = 0; y < dest.height; y++)
            {
                int sy = y * source.height / dest.height;
                for (int x = 0; x < dest.width; x++)
                {
                    int sx = x * source.width / dest.width;
                    to[y * dest.width + x] = from[sy * source.width + sx];
                }
            }
        }

        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
            Blit(source, dest);
        }

        /// <summary>Draws nothing (there is no screen).</summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0, MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, Transform probeAnchor = null, bool useLightProbes = true)
        {
        }
    }
}
