/*
 * Draws a RawImage as a grid of vertices whose texture coordinates are pushed around by a normal
 * map, so the shown image appears warped. NormalLoaded reads the map once into a shared Color32
 * array. Show copies the texture and uv rect from another RawImage, stores the warp amount and
 * time, and asks for a rebuild. OnPopulateMesh then samples the scrolling map at each grid vertex
 * and offsets that vertex's uv. Until the map has loaded, the mesh is left empty and nothing is
 * drawn.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace AlsaTix
{
    /// guilt_warp_n pointed at the screen: the texture is read back and used as the displacement map on the
    /// rendered image itself, scrolling over time.
    internal sealed class AnklagerWarpImage : RawImage
    {
        private const int Columns = 32;
        private const int Rows = 18;
        private const float ScrollRate = 0.035f;
        /// <summary>
        /// Cos and sin of one fixed angle give a unit direction, so the sample point scrolls at
        /// ScrollRate uv per unit of time; at time 10 it has moved 0.35 of the map.
        /// </summary>
        private static readonly float ScrollU = ScrollRate * Mathf.Cos(1.2217305f);
        private static readonly float ScrollV = ScrollRate * Mathf.Sin(1.2217305f);

        private static Color32[] _normal;
        private static int _width;
        private static int _height;
        /// <summary>
        /// Set on the first call, so a failed read is not tried again.
        /// </summary>
        private static bool _loadTried;

        private float _amount;
        private float _time;

        internal static bool NormalLoaded()
        {
            if (!_loadTried)
            {
                _loadTried = true;
                try
                {
                    Load();
                }
                catch (Exception exception)
                {
                    Plugin.ErrorOnce("guilt-warp", "[ZENRIRIX Anklager] guilt_warp_n could not be read; no warp: " + exception.Message);
                }
            }
            return _normal != null;
        }

        internal void Show(RawImage view, float amount, float time)
        {
            texture = view.texture;
            uvRect = view.uvRect;
            _amount = amount;
            _time = time;
            // Needed because only the vertices carry the warp; without it the mesh keeps the
            // previous amount and time.
            SetVerticesDirty();
        }

        /// A 33x19 vertex grid whose uvs are moved in x and y by the normal map, scaled by the warp amount.
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (_normal == null)
            {
                return;
            }
            Rect rect = GetPixelAdjustedRect();
            Rect atlas = uvRect;
            Color32 tint = color;
            float shiftU = _time * ScrollU;
            float shiftV = _time * ScrollV;

            for (int row = 0; row <= Rows; row++)
            {
                float flatV = row / (float)Rows;
                for (int column = 0; column <= Columns; column++)
                {
                    float flatU = column / (float)Columns;
                    Sample(flatU + shiftU, flatV - shiftV, out float textureU, out float textureV);
                    Vector3 position = new Vector3(rect.xMin + flatU * rect.width, rect.yMin + flatV * rect.height, 0f);
                    // For example, with amount 0.05 and a sampled x of 0.4, the vertex's u moves
                    // by 0.02 of the atlas width; v moves against the sampled y.
                    Vector4 texel = new Vector4(atlas.x + (flatU + textureU * _amount) * atlas.width,
                        atlas.y + (flatV - textureV * _amount) * atlas.height, 0f, 0f);
                    vh.AddVert(position, tint, texel);
                }
            }
            for (int row = 0; row < Rows; row++)
            {
                for (int column = 0; column < Columns; column++)
                {
                    // Vertices are stored row by row, 33 to a row, so first + 33 is the vertex one
                    // row up and first + 34 is the one up and to the right.
                    int first = row * (Columns + 1) + column;
                    vh.AddTriangle(first, first + Columns + 1, first + 1);
                    vh.AddTriangle(first + 1, first + Columns + 1, first + Columns + 2);
                }
            }
        }

        /// Bilinear and wrapping. NormalUnpack: `x = colour.R * 2 - 1`, `y = colour.G * 2 - 1` — a Color32's
        /// bytes, so /127.5.
        private static void Sample(float u, float v, out float x, out float y)
        {
            // Taking the fractional part wraps any u or v into 0..1; subtracting half a texel puts
            // whole numbers on texel centres for the blend.
            float fu = (u - Mathf.Floor(u)) * _width - 0.5f;
            float fv = (v - Mathf.Floor(v)) * _height - 0.5f;
            int xFloor = Mathf.FloorToInt(fu);
            int yFloor = Mathf.FloorToInt(fv);
            float xFrac = fu - xFloor;
            float yFrac = fv - yFloor;
            Color32 aa = Texel(xFloor, yFloor);
            Color32 ba = Texel(xFloor + 1, yFloor);
            Color32 ab = Texel(xFloor, yFloor + 1);
            Color32 bb = Texel(xFloor + 1, yFloor + 1);
            float red = Mathf.Lerp(Mathf.Lerp(aa.r, ba.r, xFrac), Mathf.Lerp(ab.r, bb.r, xFrac), yFrac);
            float green = Mathf.Lerp(Mathf.Lerp(aa.g, ba.g, xFrac), Mathf.Lerp(ab.g, bb.g, xFrac), yFrac);
            // Byte 0 maps to -1, byte 255 to 1 and byte 128 to about 0.004; blue and alpha are not
            // read.
            x = red / 127.5f - 1f;
            y = green / 127.5f - 1f;
        }

        private static Color32 Texel(int x, int y)
        {
            // The double modulo also wraps negative indices: x = -1 with a width of 64 gives 63.
            x = ((x % _width) + _width) % _width;
            y = ((y % _height) + _height) % _height;
            return _normal[y * _width + x];
        }

        /// Blitted through a temporary render texture and read back, so a compressed or unreadable import still
        /// yields its pixels.
        private static void Load()
        {
            Texture2D source = AnklagerAssets.Texture("guilt_warp_n");
            if (source == null)
            {
                return;
            }
            _width = source.width;
            _height = source.height;
            RenderTexture scratch = RenderTexture.GetTemporary(_width, _height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            RenderTexture previous = RenderTexture.active;
            Texture2D readable = new Texture2D(_width, _height, TextureFormat.RGBA32, false, linear: true);
            try
            {
                Graphics.Blit(source, scratch);
                RenderTexture.active = scratch;
                readable.ReadPixels(new Rect(0f, 0f, _width, _height), 0, 0);
                readable.Apply(false);
                // GetPixels32 returns rows bottom first, which matches the y * _width + x lookup
                // in Texel.
                _normal = readable.GetPixels32();
            }
            finally
            {
                // Restored even when a step throws, so the active render target is not left
                // pointing at the scratch texture.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(scratch);
                UnityEngine.Object.Destroy(readable);
            }
        }
    }
}
