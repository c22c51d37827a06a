using System.Collections.Generic;
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>
    /// The ledge: a ring of ground a little below the tiles, around the board. Its lip wanders
    /// between the style's WidthMin and WidthMax along the board's perimeter (seeded), narrowing
    /// to WidthMin at the doors. "along" runs the board's edge from its (-.5, -.5) corner:
    /// bottom, right, top, left, as <see cref="SceneryLayout.Door.Side"/> numbers them.
    /// </summary>
    public sealed class SceneryLedge
    {
        const float Step = 2f;          // metres between the lip's control points
        const float SlabDepth = 0.6f;   // the slab's thickness under the top
        const int CornerSteps = 6;

        readonly SceneryLedgeStyle _style;
        readonly int _w, _h;
        readonly float[] _widths;

        public float Drop { get; }
        public float Depth => SlabDepth;
        public float Perimeter { get; }
        public float MaxWidth { get; }
        /// <summary>Where along the perimeter the lip reaches out furthest.</summary>
        public List<float> Bulges { get; } = new List<float>();

        public SceneryLedge(SceneryLedgeStyle style, int w, int h, IList<SceneryLayout.Door> doors, ulong seed)
        {
            _style = style;
            _w = w;
            _h = h;
            Drop = style.Drop;
            Perimeter = 2f * (w + h);
            var rng = new SceneryLayout.Rng(seed ^ 0x1ED6E5UL);
            int n = Mathf.Max(8, Mathf.RoundToInt(Perimeter / Step));
            _widths = new float[n];
            for (int i = 0; i < n; i++)
            {
                float along = i * Perimeter / n;
                Vector3 p = Edge(along, out _);
                _widths[i] = SceneryLayout.InDoorBand(p, 0.01f, w, h, doors)
                    ? style.WidthMin : rng.Range(style.WidthMin, style.WidthMax);
            }
            for (int i = 0; i < n; i++)
            {
                float here = _widths[i];
                MaxWidth = Mathf.Max(MaxWidth, here);
                if (here > _widths[(i + n - 1) % n] && here >= _widths[(i + 1) % n]
                    && here > 0.5f * (style.WidthMin + style.WidthMax))
                    Bulges.Add(i * Perimeter / n);
            }
        }

        /// <summary>The lip's reach past the board's edge at a perimeter position (wraps).</summary>
        public float Width(float along)
        {
            int n = _widths.Length;
            float u = Mathf.Repeat(along, Perimeter) / Perimeter * n;
            int i = Mathf.FloorToInt(u) % n;
            float t = u - Mathf.Floor(u);
            return Mathf.Lerp(_widths[i], _widths[(i + 1) % n], 0.5f - 0.5f * Mathf.Cos(t * Mathf.PI));
        }

        /// <summary>The point <paramref name="reach"/> metres out from the board's edge at <paramref name="along"/>.</summary>
        public Vector3 Point(float along, float reach, out Vector3 outward)
        {
            Vector3 p = Edge(along, out outward);
            return p + outward * reach;
        }

        /// <summary>Whether a point lies on the ledge (or the board it rings), at least
        /// <paramref name="margin"/> inside its lip; a negative margin reaches past the lip.</summary>
        public bool Contains(Vector3 p, float margin)
        {
            float d = SceneryLayout.DistanceToBoard(p, _w, _h);
            return d <= Width(AlongOf(p)) - margin;
        }

        /// <summary>The length of the lip's outer line, the corner arcs included.</summary>
        public float LipLength()
        {
            List<Vector3> outer = Outline(true);
            float length = 0f;
            for (int i = 0; i < outer.Count; i++) length += Vector3.Distance(outer[i], outer[(i + 1) % outer.Count]);
            return length;
        }

        /// <summary>The ledge's mesh under <paramref name="parent"/>: the top ring and its outer wall.</summary>
        public GameObject Build(Transform parent)
        {
            List<Vector3> inner = Outline(false), outer = Outline(true);
            int n = inner.Count;
            var verts = new List<Vector3>(n * 4);
            var uvs = new List<Vector2>(n * 4);
            var top = new List<int>();
            var side = new List<int>();
            float tile = Mathf.Max(0.1f, _style.TileMetres);
            float run = 0f;
            for (int i = 0; i < n; i++)
            {
                Vector3 a = inner[i] + Vector3.down * Drop, b = outer[i] + Vector3.down * Drop;
                if (i > 0) run += Vector3.Distance(outer[i], outer[i - 1]);
                verts.Add(a); uvs.Add(new Vector2(a.x / tile, a.z / tile));
                verts.Add(b); uvs.Add(new Vector2(b.x / tile, b.z / tile));
                verts.Add(b); uvs.Add(new Vector2(run / tile, 0f));
                verts.Add(b + Vector3.down * Depth); uvs.Add(new Vector2(run / tile, -Depth / tile));
            }
            for (int i = 0; i < n; i++)
            {
                int c = i * 4, d = (i + 1) % n * 4;
                top.AddRange(new[] { c, d, c + 1, c + 1, d, d + 1 });
                side.AddRange(new[] { c + 2, d + 2, c + 3, c + 3, d + 2, d + 3 });
            }
            var mesh = new Mesh { name = "Ledge" };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.subMeshCount = 2;
            mesh.SetTriangles(top, 0);
            mesh.SetTriangles(side, 1);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            var go = new GameObject("Ledge");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterials = new[] { _style.Top, _style.Side != null ? _style.Side : _style.Top };
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        // The board's edge point at a perimeter position, with its outward normal.
        Vector3 Edge(float along, out Vector3 outward)
        {
            float t = Mathf.Repeat(along, Perimeter);
            float x0 = -0.5f, z0 = -0.5f, x1 = _w - 0.5f, z1 = _h - 0.5f;
            if (t < _w) { outward = Vector3.back; return new Vector3(x0 + t, 0f, z0); }
            if ((t -= _w) < _h) { outward = Vector3.right; return new Vector3(x1, 0f, z0 + t); }
            if ((t -= _h) < _w) { outward = Vector3.forward; return new Vector3(x1 - t, 0f, z1); }
            t -= _w;
            outward = Vector3.left;
            return new Vector3(x0, 0f, z1 - t);
        }

        // The perimeter position of the edge point nearest to p.
        float AlongOf(Vector3 p)
        {
            float x = Mathf.Clamp(p.x, -0.5f, _w - 0.5f) + 0.5f, z = Mathf.Clamp(p.z, -0.5f, _h - 0.5f) + 0.5f;
            float bottom = z, right = _w - x, topD = _h - z, left = x;
            float best = Mathf.Min(Mathf.Min(bottom, right), Mathf.Min(topD, left));
            if (best == bottom) return x;
            if (best == right) return _w + z;
            if (best == topD) return _w + _h + (_w - x);
            return 2f * _w + _h + (_h - z);
        }

        // The inner (board edge) or outer (lip) line, sampled round the ring with arcs at the corners.
        List<Vector3> Outline(bool lip)
        {
            var points = new List<Vector3>();
            int n = _widths.Length * 2;
            float[] corners = { _w, _w + _h, 2f * _w + _h, Perimeter };
            int c = 0;
            for (int i = 0; i < n; i++)
            {
                float along = i * Perimeter / n;
                while (c < 4 && along >= corners[c])
                {
                    AddCorner(points, corners[c], lip);
                    c++;
                }
                points.Add(Point(along, lip ? Width(along) : 0f, out _));
            }
            for (; c < 4; c++) AddCorner(points, corners[c], lip);
            return points;
        }

        void AddCorner(List<Vector3> points, float along, bool lip)
        {
            Vector3 corner = Edge(along - 0.001f, out Vector3 from);
            Edge(along + 0.001f, out Vector3 to);
            float reach = lip ? Width(along) : 0f;
            for (int k = 0; k <= CornerSteps; k++)
                points.Add(corner + Vector3.Slerp(from, to, k / (float)CornerSteps) * reach);
        }
    }
}
