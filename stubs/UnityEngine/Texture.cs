// Stand-in for UnityEngine.Texture, Texture2D, RenderTexture and their enums (Unity engine): sizes and pixels in memory.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        BGRA32 = 14,
        RGBAHalf = 17,
        RGBAFloat = 20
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
        Default = 7,
        DefaultHDR = 9,
        ARGBFloat = 11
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

        /// <summary>
        /// The format, mipChain and linear arguments are ignored: pixels are kept as Color32
        /// whatever the format, so half and float formats hold only 8 bits per channel, and there
        /// are no mip levels; Unity stores the chosen format.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            base.width = width;
            base.height = height;
            EnsurePixels();
        }

        public void SetPixels32(Color32[] colors)
        {
            Color32[] pixels = EnsurePixels();
            Array.Copy(colors, pixels, Math.Min(colors.Length, pixels.Length));
        }

        public Color32[] GetPixels32() => (Color32[])EnsurePixels().Clone();

        /// <summary>Nothing to upload (there is no GPU); the pixels stay readable here.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        /// <summary>Copies pixels from RenderTexture.active (its source rect) to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture active = RenderTexture.active;
            // With no active RenderTexture this returns and leaves the pixels unchanged; Unity
            // reads from the screen instead.
            if (active == null) return;
            Color32[] from = active.EnsurePixels();
            Color32[] to = EnsurePixels();
            int w = (int)source.width, h = (int)source.height, sx = (int)source.x, sy = (int)source.y;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int fx = sx + x, fy = sy + y, tx = destX + x, ty = destY + y;
                    // Pixels outside either texture are skipped silently; Unity reports an error
                    // for an out-of-bounds read.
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
        }

        public int width { get; set; }
        public int height { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public int depthBufferBits { get; set; }
        public int msaaSamples { get; set; }
        public bool bindMS { get; set; }
    }

    public class RenderTexture : Texture
    {
        private RenderTextureDescriptor _descriptor;

        public RenderTexture(RenderTextureDescriptor desc)
        {
            descriptor = desc;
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

        /// <summary>
        /// Always succeeds here; Unity's Create can fail and return false.
        /// </summary>
        public bool Create()
        {
            EnsurePixels();
            return true;
        }

        public void Release()
        {
            StandInPixels = null;
        }

        /// <summary>
        /// Makes a new texture on every call; Unity pools temporaries and may hand back one
        /// released earlier.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default)
        {
            var texture = new RenderTexture(new RenderTextureDescriptor(width, height, format, depthBuffer)) { name = "TempBuffer" };
            texture.Create();
            return texture;
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp != null) temp.Release();
        }
    }
}
