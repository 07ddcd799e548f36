// Stand-in for UnityEngine.Texture, Texture2D, RenderTexture and their enums (Unity engine): sizes and pixels in memory.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        ARGB4444 = 2,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        RGB565 = 7,
        R16 = 9,
        DXT1 = 10,
        DXT5 = 12,
        RGBA4444 = 13,
        BGRA32 = 14,
        RHalf = 15,
        RGHalf = 16,
        RGBAHalf = 17,
        RFloat = 18,
        RGFloat = 19,
        RGBAFloat = 20,
        R8 = 63
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Shadowmap = 3,
        RGB565 = 4,
        ARGB4444 = 5,
        ARGB1555 = 6,
        Default = 7,
        ARGB2101010 = 8,
        DefaultHDR = 9,
        ARGBFloat = 11,
        RGFloat = 12,
        RGHalf = 13,
        RFloat = 14,
        RHalf = 15,
        R8 = 16
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2
    }

    public class Texture : Object
    {
        // Pixels kept in memory (row by row from the bottom), so blits and read-backs carry real data.
        internal Color32[] StandInPixels;

        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;

        internal Color32[] EnsurePixels()
        {
            int count = Math.Max(0, width) * Math.Max(0, height);
            if (StandInPixels == null || StandInPixels.Length != count) StandInPixels = new Color32[count];
            return StandInPixels;
        }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : this(width, height, textureFormat, mipChain, false)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            base.width = width;
            base.height = height;
            format = textureFormat;
            this.linear = linear;
            EnsurePixels();
        }

        public TextureFormat format { get; }
        public bool linear { get; }
        public bool isReadable { get; private set; } = true;

        public void SetPixels32(Color32[] colors)
        {
            Color32[] pixels = EnsurePixels();
            Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        }

        public void SetPixels(Color[] colors)
        {
            Color32[] pixels = EnsurePixels();
            for (int i = 0; i < colors.Length && i < pixels.Length; i++) pixels[i] = colors[i];
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            EnsurePixels()[y * width + x] = color;
        }

        public Color32[] GetPixels32() => (Color32[])EnsurePixels().Clone();

        public Color[] GetPixels()
        {
            Color32[] pixels = EnsurePixels();
            var colors = new Color[pixels.Length];
            for (int i = 0; i < pixels.Length; i++) colors[i] = pixels[i];
            return colors;
        }

        public Color GetPixel(int x, int y)
        {
            if (width <= 0 || height <= 0) return default;
            x = Math.Clamp(x, 0, width - 1);
            y = Math.Clamp(y, 0, height - 1);
            return EnsurePixels()[y * width + x];
        }

        public void Apply() => Apply(true, false);

        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (makeNoLongerReadable) isReadable = false;
        }

        /// <summary>Copies pixels from RenderTexture.active (its source rect) to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture active = RenderTexture.active;
            if (active == null) return;
            Color32[] from = active.EnsurePixels();
            Color32[] to = EnsurePixels();
            int w = (int)source.width, h = (int)source.height, sx = (int)source.x, sy = (int)source.y;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    if (fx < 0 || fy < 0 || fx >= active.width || fy >= active.height) continue;
                    if (tx < 0 || ty < 0 || tx >= width || ty >= height) continue;
                    to[ty * width + tx] = from[fy * active.width + fx];
                }
            }
        }
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat = RenderTextureFormat.Default, int depthBufferBits = 0)
        {
            this.width = width;
            this.height = height;
            this.colorFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
            msaaSamples = 1;
            bindMS = false;
            sRGB = false;
            useMipMap = false;
            volumeDepth = 1;
        }

        public int width { get; set; }
        public int height { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public int depthBufferBits { get; set; }
        public int msaaSamples { get; set; }
        public bool bindMS { get; set; }
        public bool sRGB { get; set; }
        public bool useMipMap { get; set; }
        public int volumeDepth { get; set; }
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> Temporary = new List<RenderTexture>();
        private RenderTextureDescriptor _descriptor;

        public RenderTexture(RenderTextureDescriptor desc)
        {
            descriptor = desc;
        }

        public RenderTexture(int width, int height, int depth)
            : this(new RenderTextureDescriptor(width, height, RenderTextureFormat.Default, depth))
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(new RenderTextureDescriptor(width, height, format, depth))
        {
        }

        public static RenderTexture active { get; set; }

        public RenderTextureDescriptor descriptor
        {
            get => _descriptor;
            set
            {
                _descriptor = value;
                base.width = value.width;
                base.height = value.height;
            }
        }

        public override int width
        {
            get => _descriptor.width;
            set
            {
                _descriptor.width = value;
                base.width = value;
            }
        }

        public override int height
        {
            get => _descriptor.height;
            set
            {
                _descriptor.height = value;
                base.height = value;
            }
        }

        public int depth
        {
            get => _descriptor.depthBufferBits;
            set => _descriptor.depthBufferBits = value;
        }

        public RenderTextureFormat format => _descriptor.colorFormat;

        /// <summary>Stand-in only: true between Create (or first use) and Release.</summary>
        public bool created { get; private set; }

        public bool IsCreated() => created;

        public bool Create()
        {
            created = true;
            EnsurePixels();
            return true;
        }

        public void Release()
        {
            created = false;
            StandInPixels = null;
        }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            var texture = new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
            texture.Create();
            lock (Temporary) Temporary.Add(texture);
            return texture;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp == null) return;
            lock (Temporary) Temporary.Remove(temp);
            temp.Release();
        }
    }
}
