using System;
using UnityEngine;

namespace ALLATRO.Game.Dye
{
    /// <summary>
    /// A stamp decal: a greyscale coverage mask, where full coverage is the ink and zero is untouched.
    /// Masks live in Resources/Workshop/Decals and must be readable, since they are read on the CPU.
    /// The same files build the catalogue thumbnails and the runtime bot stamps.
    /// </summary>
    public sealed class DyeStamp
    {
        public const string Folder = "Workshop/Decals/";

        public readonly string Name;
        public readonly int Width;
        public readonly int Height;

        private readonly byte[] _coverage;

        public DyeStamp(string name, int width, int height, byte[] coverage)
        {
            if (coverage == null || coverage.Length != width * height) throw new ArgumentException("coverage must be width × height bytes");
            Name = name; Width = width; Height = height; _coverage = coverage;
        }

        /// <summary>Loads a mask from Resources, or null (with a warning) when it is missing or unreadable.</summary>
        public static DyeStamp LoadOrNull(string name)
        {
            var tex = Resources.Load<Texture2D>(Folder + name);
            if (tex == null)
            {
                Debug.LogWarning("[Dye] stamp mask missing: Resources/Workshop/Decals/" + name + ".png");
                return null;
            }
            if (!tex.isReadable)
            {
                Debug.LogWarning("[Dye] stamp mask " + name + " is not readable (its import settings)");
                return null;
            }

            byte[] coverage;
            if (tex.format == TextureFormat.R8 || tex.format == TextureFormat.Alpha8)
            {
                coverage = tex.GetPixelData<byte>(0).ToArray();
            }
            else
            {
                var pixels = tex.GetPixels32();
                coverage = new byte[pixels.Length];
                for (int i = 0; i < pixels.Length; i++)
                    coverage[i] = (byte)(pixels[i].r * pixels[i].a / 255);
            }
            return new DyeStamp(name, tex.width, tex.height, coverage);
        }

        /// <summary>Coverage (0..1) at UV, bilinear so edges do not stair-step.</summary>
        public float Sample(float u, float v)
        {
            float x = u * Width - 0.5f, y = v * Height - 0.5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            float c = At(x0, y0) + (At(x0 + 1, y0) - At(x0, y0)) * fx;
            float d = At(x0, y0 + 1) + (At(x0 + 1, y0 + 1) - At(x0, y0 + 1)) * fx;
            return (c + (d - c) * fy) * (1f / 255f);
        }

        private int At(int x, int y) =>
            (unsigned(x) < Width && unsigned(y) < Height) ? _coverage[y * Width + x] : 0;

        private static uint unsigned(int v) => (uint)v;

        /// <summary>A catalogue card preview: the mark in white with its own alpha, transparent elsewhere.</summary>
        public Texture2D Thumbnail(int size)
        {
            size = Mathf.Clamp(size, 8, Mathf.Max(Width, Height));
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                int y0 = y * Height / size;
                int y1 = Mathf.Max(y0 + 1, (y + 1) * Height / size);
                for (int x = 0; x < size; x++)
                {
                    int x0 = x * Width / size;
                    int x1 = Mathf.Max(x0 + 1, (x + 1) * Width / size);
                    int sum = 0;
                    for (int j = y0; j < y1; j++)
                        for (int i = x0; i < x1; i++)
                            sum += _coverage[j * Width + i];
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(sum / ((y1 - y0) * (x1 - x0))));
                }
            }
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = Name + "_thumb" };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            tex.SetPixels32(pixels);
            tex.Apply(false, true);
            return tex;
        }
    }
}
