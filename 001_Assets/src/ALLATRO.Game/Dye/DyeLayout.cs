using UnityEngine;

namespace ALLATRO.Game.Dye
{
    /// <summary>
    /// The shared overlay canvas layout: a square canvas with the six cube-sphere face cells in the top two
    /// thirds and the four limb slices in the bottom strip, in UV space. u runs left to right and v runs
    /// bottom to top.
    /// </summary>
    public static class DyeLayout
    {
        public const int Version = 1;

        /// <summary>The canvas every source is laid into, texels on a side.</summary>
        public const int Size = 1024;

        /// <summary>One third of the canvas, the size of a face cell.</summary>
        private const float Third = 1f / 3f;

        /// <summary>The scale a limb slice's atlas extent takes on the canvas.</summary>
        public const float LimbScale = 0.6f;

        /// <summary>The first of the four limb regions; the regions below it are the six faces.</summary>
        public const int FirstLimbRegion = 6;

        public const int ArmRRegion = FirstLimbRegion;
        public const int ArmLRegion = FirstLimbRegion + 1;
        public const int LegLRegion = FirstLimbRegion + 2;
        public const int LegRRegion = FirstLimbRegion + 3;

        /// <summary>
        /// Ten regions: the six faces in the top rows and the four limb slices in the bottom strip.
        /// Renumbering a region or moving a cell changes which saved bytes mean which pixel.
        /// </summary>
        public static readonly DyeRegion[] Regions = BuildRegions();

        private static DyeRegion[] BuildRegions()
        {
            return new[]
            {
                new DyeRegion { Name = "face0", Part = DyePart.Sphere, Face = 0, Source = CubeSphere.FaceRect(0), Canvas = FaceCell(0) },
                new DyeRegion { Name = "face1", Part = DyePart.Sphere, Face = 1, Source = CubeSphere.FaceRect(1), Canvas = FaceCell(1) },
                new DyeRegion { Name = "face2", Part = DyePart.Sphere, Face = 2, Source = CubeSphere.FaceRect(2), Canvas = FaceCell(2) },
                new DyeRegion { Name = "face3", Part = DyePart.Sphere, Face = 3, Source = CubeSphere.FaceRect(3), Canvas = FaceCell(3) },
                new DyeRegion { Name = "face4", Part = DyePart.Sphere, Face = 4, Source = CubeSphere.FaceRect(4), Canvas = FaceCell(4) },
                new DyeRegion { Name = "face5", Part = DyePart.Sphere, Face = 5, Source = CubeSphere.FaceRect(5), Canvas = FaceCell(5) },
                Limb("armR", new Rect(0f, 0.45f, 0.5f, 0.55f), new Vector2(0f, 0f)),
                Limb("armL", new Rect(0.5f, 0.45f, 0.5f, 0.55f), new Vector2(1f / 3f, 0f)),
                Limb("legL", new Rect(0f, 0f, 0.5f, 0.25f), new Vector2(2f / 3f, 0f)),
                Limb("legR", new Rect(0.5f, 0f, 0.5f, 0.25f), new Vector2(2f / 3f, 1f / 6f)),
            };
        }

        /// <summary>A limb slice: its atlas extent scaled by <see cref="LimbScale"/> at the given canvas origin.</summary>
        private static DyeRegion Limb(string name, Rect source, Vector2 canvasOrigin)
        {
            return new DyeRegion
            {
                Name = name, Part = DyePart.Limbs, Face = -1, Source = source,
                Canvas = new Rect(canvasOrigin.x, canvasOrigin.y, source.width * LimbScale, source.height * LimbScale),
            };
        }

        /// <summary>Each face takes a third-sized cell above the limb strip: faces 0,1,2 in the lower row, 3,4,5 in the upper.</summary>
        public static Rect FaceCell(int face)
        {
            int col = face % 3;
            int row = face / 3;
            return new Rect(col * Third, Third + row * Third, Third, Third);
        }

        /// <summary>The canvas pixel a face point lands on: a,b are the face coordinates in -1..1.</summary>
        public static Vector2 FaceToCanvas(int face, float a, float b)
        {
            Rect cell = FaceCell(face);
            return new Vector2((cell.x + cell.width * (a + 1f) * 0.5f) * Size,
                               (cell.y + cell.height * (b + 1f) * 0.5f) * Size);
        }

        /// <summary>Which canvas pixel a body-local direction lands on, through its cube face.</summary>
        public static Vector2 SphereToCanvas(Vector3 dir, out int face)
        {
            face = CubeSphere.DirectionToFace(dir, out float a, out float b);
            return FaceToCanvas(face, a, b);
        }

        /// <summary>
        /// The face cell a canvas point lands in, with its position inside the cell: u to the right and v up,
        /// in -1..1. False over the limb strip.
        /// </summary>
        public static bool CanvasToFace(float px, float py, out int face, out float a, out float b)
        {
            float u = px / Size;
            float v = py / Size;
            face = -1;
            a = b = 0f;
            if (v < Third || v >= 1f || u < 0f || u >= 1f) return false;
            int col = Mathf.Min(2, (int)(u * 3f));
            int row = v < 2f * Third ? 0 : 1;
            face = row * 3 + col;
            Rect cell = FaceCell(face);
            a = (u - cell.x) / cell.width * 2f - 1f;
            b = (v - cell.y) / cell.height * 2f - 1f;
            return true;
        }

        /// <summary>The limb region containing an atlas uv, or -1.</summary>
        public static int LimbRegionOf(Vector2 atlasUv)
        {
            for (int i = FirstLimbRegion; i < Regions.Length; i++)
                if (Regions[i].Source.Contains(atlasUv)) return i;
            return -1;
        }

        /// <summary>An atlas uv on one of the four limb slices pushed onto the overlay canvas; false elsewhere.</summary>
        public static bool LimbToCanvas(Vector2 atlasUv, out Vector2 canvasPx, out int region)
        {
            region = LimbRegionOf(atlasUv);
            if (region < 0)
            {
                canvasPx = Vector2.zero;
                return false;
            }
            canvasPx = LimbToCanvas(region, atlasUv);
            return true;
        }

        /// <summary>An atlas uv inside limb region <paramref name="region"/>, pushed onto the overlay canvas.</summary>
        public static Vector2 LimbToCanvas(int region, Vector2 atlasUv)
        {
            DyeRegion r = Regions[region];
            float u = r.Canvas.x + (atlasUv.x - r.Source.x) / r.Source.width * r.Canvas.width;
            float v = r.Canvas.y + (atlasUv.y - r.Source.y) / r.Source.height * r.Canvas.height;
            return new Vector2(u * Size, v * Size);
        }

        /// <summary>The atlas uv a canvas pixel points at inside limb region <paramref name="region"/>.</summary>
        public static Vector2 CanvasToLimb(int region, float px, float py)
        {
            DyeRegion r = Regions[region];
            float u = r.Source.x + (px / Size - r.Canvas.x) / r.Canvas.width * r.Source.width;
            float v = r.Source.y + (py / Size - r.Canvas.y) / r.Canvas.height * r.Source.height;
            return new Vector2(u, v);
        }

        /// <summary>The region that owns a canvas pixel, or -1</summary>
        public static int RegionAt(int px, int py)
        {
            float u = (px + 0.5f) / Size;
            float v = (py + 0.5f) / Size;
            for (int i = 0; i < Regions.Length; i++)
                if (Regions[i].Canvas.Contains(new Vector2(u, v))) return i;
            return -1;
        }

        /// <summary>Canvas texels per body metre over a region: faces, arms and legs.</summary>
        public static float CanvasTexelsPerMetre(int region)
        {
            if (region < FirstLimbRegion) return 573f;
            if (region == ArmRRegion || region == ArmLRegion) return 289f;
            return 121f;
        }

        /// <summary>Atlas texels per metre over a region: the canvas figure divided by LimbScale on the limb slices.</summary>
        public static float AtlasTexelsPerMetre(int region)
        {
            return region >= FirstLimbRegion ? CanvasTexelsPerMetre(region) / LimbScale : CanvasTexelsPerMetre(region);
        }

        /// <summary>A region's canvas cell clipped to the atlas, half-open pixel bounds (xMax/yMax exclusive).</summary>
        public static RectInt CanvasPixels(int region)
        {
            Rect r = Regions[region].Canvas;
            int x = Mathf.Clamp(Mathf.RoundToInt(r.xMin * Size), 0, Size);
            int xEnd = Mathf.Clamp(Mathf.RoundToInt(r.xMax * Size), 0, Size);
            int y = Mathf.Clamp(Mathf.RoundToInt(r.yMin * Size), 0, Size);
            int yEnd = Mathf.Clamp(Mathf.RoundToInt(r.yMax * Size), 0, Size);
            return new RectInt(x, y, xEnd - x, yEnd - y);
        }
    }
}
