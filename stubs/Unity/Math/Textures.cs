// Stand-in for Unity (Texture, Texture2D, RenderTexture, Sprite, ImageConversion, Graphics): not Unity's code; only what ALLATRO's scripts call.
// Texture2D keeps real pixels (mip 0, as Color32); PNG goes through BigGustave. RenderTexture keeps pixels only for Blit/ReadPixels.
using System;
using System.IO;
using System.Runtime.InteropServices;
using BigGustave;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, R8 = 63, RG16 = 62 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public partial class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public partial class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        internal Color32[] _px;

        internal Color32 Sample(float u, float v)
        {
            if (_px == null || width <= 0 || height <= 0) return default;
            int x = Math.Clamp((int)(u * width), 0, width - 1), y = Math.Clamp((int)(v * height), 0, height - 1);
            return _px[y * width + x];
        }
    }

    public partial class Texture2D : Texture
    {
        public TextureFormat format { get; private set; }
        public bool isReadable { get; private set; } = true;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear) : this(width, height, format, mipChain ? -1 : 1, linear) { }
        /// <summary>
        /// mipCount and linear are ignored and only level 0 is kept, while Unity allocates the
        /// whole mip chain when asked.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, int mipCount, bool linear)
        {
            this.width = width; this.height = height; this.format = format;
            _px = new Color32[width * height];
        }

        int Bpp => format switch { TextureFormat.Alpha8 or TextureFormat.R8 => 1, TextureFormat.RG16 => 2, TextureFormat.RGB24 => 3, _ => 4 };

        /// <summary>
        /// There is no readability check here, while Unity throws on a texture that is not
        /// readable.
        /// </summary>
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) _px[y * width + x] = c; }
        public Color32[] GetPixels32() { Readable(); return (Color32[])_px.Clone(); }
        void Readable() { if (!isReadable) throw new UnityException("Texture '" + name + "' is not readable."); }
        public void SetPixels32(Color32[] c) => Array.Copy(c, _px, Math.Min(c.Length, _px.Length));
        /// <summary>
        /// Does nothing: pixels live only in managed memory here, while Unity uploads them to the
        /// GPU.
        /// </summary>
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { if (makeNoLongerReadable) isReadable = false; }

        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : unmanaged
        {
            // Other mip levels are ignored silently, while Unity writes that level.
            if (mipLevel != 0) return;
            var b = MemoryMarshal.AsBytes(data.AsSpan(sourceDataStartIndex));
            int bpp = Bpp;
            for (int i = 0; i < _px.Length && (i + 1) * bpp <= b.Length; i++)
            {
                int o = i * bpp;
                _px[i] = format switch
                {
                    TextureFormat.Alpha8 => new Color32(255, 255, 255, b[o]),
                    TextureFormat.R8 => new Color32(b[o], 0, 0, 255),
                    TextureFormat.RG16 => new Color32(b[o], b[o + 1], 0, 255),
                    TextureFormat.RGB24 => new Color32(b[o], b[o + 1], b[o + 2], 255),
                    TextureFormat.ARGB32 => new Color32(b[o + 1], b[o + 2], b[o + 3], b[o]),
                    _ => new Color32(b[o], b[o + 1], b[o + 2], b[o + 3]),
                };
            }
        }

        /// <summary>
        /// mipLevel is ignored and the result is a copy, so changing it leaves the texture
        /// unchanged. Unity's array views the texture's own memory.
        /// </summary>
        public Unity.Collections.NativeArray<T> GetPixelData<T>(int mipLevel) where T : unmanaged
        {
            int bpp = Bpp;
            var b = new byte[_px.Length * bpp];
            for (int i = 0; i < _px.Length; i++)
            {
                var c = _px[i]; int o = i * bpp;
                switch (format)
                {
                    case TextureFormat.Alpha8: b[o] = c.a; break;
                    case TextureFormat.R8: b[o] = c.r; break;
                    case TextureFormat.RG16: b[o] = c.r; b[o + 1] = c.g; break;
                    case TextureFormat.RGB24: b[o] = c.r; b[o + 1] = c.g; b[o + 2] = c.b; break;
                    case TextureFormat.ARGB32: b[o] = c.a; b[o + 1] = c.r; b[o + 2] = c.g; b[o + 3] = c.b; break;
                    default: b[o] = c.r; b[o + 1] = c.g; b[o + 2] = c.b; b[o + 3] = c.a; break;
                }
            }
            return new Unity.Collections.NativeArray<T>(MemoryMarshal.Cast<byte, T>(b).ToArray());
        }

        // Copies from RenderTexture.active (its kept pixels) into this texture at (dx, dy).
        public void ReadPixels(Rect source, int dx, int dy, bool recalculateMipMaps = true)
        {
            var rt = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, tx = dx + x, ty = dy + y;
                    if (tx < 0 || ty < 0 || tx >= width || ty >= height) continue;
                    // With no active render texture the pixels come out opaque black, while Unity
                    // reads from the screen instead.
                    _px[ty * width + tx] = rt != null && rt._px != null && sx >= 0 && sy >= 0 && sx < rt.width && sy < rt.height
                        ? rt._px[sy * rt.width + sx] : new Color32(0, 0, 0, 255);
                }
        }

        internal void Load(int w, int h, Color32[] px) { width = w; height = h; _px = px; format = TextureFormat.RGBA32; }
    }

    public partial class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int antiAliasing { get; set; } = 1;
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default)
        { this.width = width; this.height = height; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }
        public bool Create() { _px ??= new Color32[width * height]; return true; }
        public void Release() => _px = null;
        /// <summary>
        /// Builds a new texture on each call, while Unity reuses pooled ones.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        { var rt = new RenderTexture(width, height, depth, format, readWrite); rt.Create(); return rt; }
        public static void ReleaseTemporary(RenderTexture rt) => rt?.Release();
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        /// <summary>
        /// pixelsPerUnit is ignored, while Unity uses it to size the sprite in world units.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), name = texture != null ? texture.name : "" };
    }

    public static partial class Graphics
    {
        // Nearest-sample copy: target uv maps to source uv * scale + offset.
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);
        /// <summary>
        /// Sampling clamps to the edge pixels whatever wrapMode and filterMode say, while Unity
        /// honors both.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (dest == null) return;
            dest.Create();
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    dest._px[y * dest.width + x] = source == null ? default
                        : source.Sample((x + 0.5f) / dest.width * scale.x + offset.x, (y + 0.5f) / dest.height * scale.y + offset.y);
        }
    }

    public static partial class ImageConversion
    {
        // PNG rows run top to bottom; Unity's pixel rows run bottom to top.
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (tex == null || tex.width <= 0 || tex.height <= 0) return null;
            bool gray = tex.format == TextureFormat.R8;
            var b = PngBuilder.Create(tex.width, tex.height, true);
            for (int y = 0; y < tex.height; y++)
                for (int x = 0; x < tex.width; x++)
                {
                    var c = tex._px[(tex.height - 1 - y) * tex.width + x];
                    b.SetPixel(gray ? new Pixel(c.r, c.r, c.r, 255, false) : new Pixel(c.r, c.g, c.b, c.a, false), x, y);
                }
            return b.Save();
        }
        // No JPEG codec here: the bytes are PNG.
        public static byte[] EncodeToJPG(this Texture2D tex, int quality = 75) => EncodeToPNG(tex);

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (tex == null || data == null || data.Length == 0) return false;
            Png png;
            // Only PNG decodes here, so JPEG data returns false, while Unity also loads JPEG.
            try { using var ms = new MemoryStream(data); png = Png.Open(ms); }
            catch (Exception) { return false; }
            int w = png.Width, h = png.Height;
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    var p = png.GetPixel(x, y);
                    px[(h - 1 - y) * w + x] = new Color32(p.R, p.G, p.B, p.A);
                }
            tex.Load(w, h, px);
            if (markNonReadable) tex.Apply(false, true);
            return true;
        }
    }
}

namespace Unity.Collections
{
    // Stand-in for Unity.Collections.NativeArray: a managed array.
    public partial struct NativeArray<T> where T : struct
    {
        readonly T[] _a;
        public NativeArray(T[] a) { _a = a; }
        public T[] ToArray() => (T[])_a.Clone();
    }
}
