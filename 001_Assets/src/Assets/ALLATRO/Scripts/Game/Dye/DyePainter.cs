using System;
using System.Collections.Generic;
using UnityEngine;
namespace ALLATRO.Game.Dye
{
    /// <summary>
    /// Ray→canvas. The sphere is hit through its MeshCollider. The limbs are SkinnedMeshRenderers, so each one's current shape is baked every frame into a mesh
    /// that feeds a MeshCollider. A limb hit is resolved through that limb's UVs and triangles into the atlas, and from there onto the canvas (DyeLayout).
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class DyePainter : MonoBehaviour
    {
        private Transform _sphere;
        private MeshCollider _sphereCollider;
        public bool Ready => _sphere != null;
        /// <summary>
        /// The sphere mesh is 1 unit across, so the radius is half the x scale: a lossyScale.x of
        /// 0.8 gives 0.4. Before Bind finds a sphere this falls back to 0.4.
        /// </summary>
        public float SphereWorldRadius => _sphere != null ? _sphere.lossyScale.x * 0.5f : 0.4f;   // sphere.glb is diameter 1 — no magic number
        /// <summary>
        /// Reuses an existing painter and always rebinds, so calling it again picks up limbs
        /// activated since the last call.
        /// </summary>
        public static DyePainter Attach(GameObject bodyRoot)
        {
            DyePainter p = bodyRoot.GetComponent<DyePainter>();
            if (p == null) p = bodyRoot.AddComponent<DyePainter>();
            p.Bind();
            return p;
        }

        /// <summary>
        /// The sphere is the MeshRenderer named "Body". Limbs are skinned renderers named ARMS or
        /// LEGS that have a mesh and are active at bind time; a limb inactive here gets no collider
        /// until Bind runs again.
        /// </summary>
        private void Bind()
        {
            List<SkinnedMeshRenderer> found = new List<SkinnedMeshRenderer>();
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (r.name == "Body" && r is MeshRenderer)
                {
                    _sphere = r.transform;
                    MeshFilter mf = r.GetComponent<MeshFilter>();
                    _sphereCollider = r.GetComponent<MeshCollider>();
                    if (_sphereCollider == null) _sphereCollider = r.gameObject.AddComponent<MeshCollider>();
                    // With no MeshFilter the collider gets no mesh, so rays never resolve to the
                    // sphere.
                    _sphereCollider.sharedMesh = mf != null ? mf.sharedMesh : null;
                }
                else if (r.name == "ARMS" || r.name == "LEGS")
                {
                    SkinnedMeshRenderer sk = r as SkinnedMeshRenderer;
                    if (sk != null && sk.sharedMesh != null && r.gameObject.activeInHierarchy) found.Add(sk);
                }
            }
            _limbs = found.ToArray();
            _limbColliders = new MeshCollider[_limbs.Length];
            _baked = new Mesh[_limbs.Length];
            _limbUv = new Vector2[_limbs.Length][];
            _limbTris = new int[_limbs.Length][];
            double[] area = new double[DyeLayout.Regions.Length];
            double[] worldArea = new double[DyeLayout.Regions.Length];
            for (int i = 0; i < _limbs.Length; i++)
            {
                SkinnedMeshRenderer r = _limbs[i];
                _limbColliders[i] = r.GetComponent<MeshCollider>();
                if (_limbColliders[i] == null) _limbColliders[i] = r.gameObject.AddComponent<MeshCollider>();
                _baked[i] = new Mesh { name = r.name + "_paintbake" };
                // UVs and triangles are read once from the shared mesh. A raycast's triangleIndex
                // on the baked collider is looked up in these arrays, so the baked mesh must keep
                // the shared mesh's triangle order.
                _limbUv[i] = r.sharedMesh.uv;
                _limbTris[i] = r.sharedMesh.triangles;
                Vector3[] v = r.sharedMesh.vertices;
                // Only the x scale is used, so world areas assume uniform scale.
                float lossy = r.transform.lossyScale.x;
                int[] t = _limbTris[i];
                Vector2[] uv = _limbUv[i];
                for (int k = 0; k < t.Length; k += 3)
                {
                    // A triangle belongs to the region that holds its UV centroid. Triangles
                    // outside every region add nothing.
                    Vector2 c = (uv[t[k]] + uv[t[k + 1]] + uv[t[k + 2]]) / 3f;
                    int region = DyeLayout.LimbRegionOf(c);
                    if (region < 0) continue;
                    Vector2 a = DyeLayout.LimbToCanvas(region, uv[t[k]]);
                    Vector2 b = DyeLayout.LimbToCanvas(region, uv[t[k + 1]]);
                    Vector2 d = DyeLayout.LimbToCanvas(region, uv[t[k + 2]]);
                    area[region] += Mathf.Abs((b.x - a.x) * (d.y - a.y) - (d.x - a.x) * (b.y - a.y)) * 0.5f;
                    // World area comes from the rest-pose vertices, not the current bake, so
                    // density does not change with animation.
                    worldArea[region] += Vector3.Cross((v[t[k + 1]] - v[t[k]]) * lossy, (v[t[k + 2]] - v[t[k]]) * lossy).magnitude * 0.5f;
                }
            }
            // Pixels per world unit is the square root of the area ratio: 10000 px² over 0.25
            // units² gives 200. A region with no triangles gets 400.
            for (int i = 0; i < _density.Length; i++) _density[i] = worldArea[i] > 1e-9 ? (float)Math.Sqrt(area[i] / worldArea[i]) : 400f;
            // Bakes once now so limb colliders have a shape before the first Update.
            RebakeLimbs();
        }

        private void OnDestroy()
        {
            // These meshes are created in Bind and owned here, so they are destroyed with the
            // painter.
            foreach (Mesh m in _baked) if (m != null) Destroy(m);
        }

        private void Update()
        {
            RebakeLimbs();
        }

        public void RebakeLimbs()
        {
            for (int i = 0; i < _limbs.Length; i++)
            {
                if (_limbs[i] == null || _limbColliders[i] == null) continue;
                // useScale false: the collider on the same transform applies the scale, so baking
                // it in would scale twice.
                _limbs[i].BakeMesh(_baked[i], false);
                _limbColliders[i].sharedMesh = null;                          // force Unity to repopulate the shape from the baked mesh
                _limbColliders[i].sharedMesh = _baked[i];
            }
        }

        /// <summary>Canvas pixels per world unit in a limb region; 400 for an unknown or empty region.</summary>
        public float Density(int region)
        {
            return region >= 0 && region < _density.Length ? _density[region] : 400f;
        }
        private SkinnedMeshRenderer[] _limbs = new SkinnedMeshRenderer[0];
        private MeshCollider[] _limbColliders = new MeshCollider[0];
        private Mesh[] _baked = new Mesh[0];
        private Vector2[][] _limbUv = new Vector2[0][];
        private int[][] _limbTris = new int[0][];
        private readonly float[] _density = new float[DyeLayout.Regions.Length];

        /// <summary>Resolves a ray to a sphere direction or to a limb region, its canvas pixel and the hit triangle.</summary>
        public DyeHit Cast(Ray ray, float maxDistance = 50f)
        {
            DyeHit hit = new DyeHit { Valid = false, Region = -1 };
            // Hits any layer and ignores triggers. Any other collider in front of the body blocks
            // the ray and yields an invalid hit.
            if (!Physics.Raycast(ray, out RaycastHit h, maxDistance, ~0, QueryTriggerInteraction.Ignore)) return hit;
            hit.WorldPoint = h.point;
            hit.WorldNormal = h.normal;
            if (_sphereCollider != null && h.collider == _sphereCollider)
            {
                Vector3 local = _sphere.InverseTransformPoint(h.point);
                // A point at the sphere's centre has no direction.
                if (local.sqrMagnitude < 1e-8f) return hit;
                hit.Part = DyePart.Sphere;
                hit.Direction = local.normalized;
                hit.CanvasPx = DyeLayout.SphereToCanvas(hit.Direction, out int f);
                hit.Valid = true;
                return hit;
            }
            for (int i = 0; i < _limbColliders.Length; i++)
            {
                if (h.collider != _limbColliders[i]) continue;
                // triangleIndex counts triangles; the flat index array holds three entries per
                // triangle.
                int tri = h.triangleIndex * 3;
                int[] tris = _limbTris[i];
                Vector2[] uv = _limbUv[i];
                if (tri < 0 || tri + 2 >= tris.Length) return hit;
                Vector3 bc = h.barycentricCoordinate;
                Vector2 atlas = uv[tris[tri]] * bc.x + uv[tris[tri + 1]] * bc.y + uv[tris[tri + 2]] * bc.z;
                // A limb point whose UV lies in no region is an invalid hit.
                if (!DyeLayout.LimbToCanvas(atlas, out Vector2 px, out int region)) return hit;
                hit.Part = DyePart.Limbs;
                hit.Region = region;
                hit.AtlasUv = atlas;
                hit.CanvasPx = px;
                hit.Valid = true;
                hit.Limb = i;
                hit.Triangle = h.triangleIndex;
                return hit;
            }
            return hit;
        }

        // Fraction of the tip width between dabs.
        public float Spacing = 0.3f;

        /// <summary>
        /// Call at the start of each stroke. Otherwise the first Paint interpolates from the
        /// previous stroke's last point.
        /// </summary>
        public void BeginStroke()
        {
            _hasLast = false;
        }

        /// <summary>
        /// Paint one stroke step: a dab every <see cref="Spacing"/> of the tip width between the last point and this one — along a great circle on the sphere,
        /// along the canvas on a limb. `worldRadius` here is the tip's HALF-WIDTH.
        /// </summary>
        public void Paint(DyeDocument doc, DyeHit hit, float worldRadius, Color32 color, DyeFinish finish, float flow, float hardness)
        {
            if (!hit.Valid) return;
            byte fin = (byte)finish;
            // The first point, or a change of part or limb region, gets one dab with no
            // interpolation across the gap.
            if (!_hasLast || _last.Part != hit.Part || (hit.Part == DyePart.Limbs && _last.Region != hit.Region))
            {
                Dab(doc, hit, worldRadius, color, finish, flow, hardness);
                _last = hit;
                _hasLast = true;
                return;
            }
            if (hit.Part == DyePart.Sphere)
            {
                // The half-width as a fraction of the radius; the angle (in radians despite the
                // name) is then arc length on the unit sphere. A 0.5 rad move with w 0.25 and
                // Spacing 0.3 gives ceil(0.5/0.075) = 7 dabs. The 400 cap bounds long jumps.
                float w = worldRadius / SphereWorldRadius;
                float deg = Vector3.Angle(_last.Direction, hit.Direction) * Mathf.Deg2Rad;
                int steps = Mathf.Clamp(Mathf.CeilToInt(deg / Mathf.Max(1e-4f, w * Spacing)), 1, 400);
                // s starts at 1 because the previous point was already dabbed.
                for (int s = 1; s <= steps; s++) doc.DabSphere(Vector3.Slerp(_last.Direction, hit.Direction, s / (float)steps), w, color, fin, flow, hardness);
            }
            else
            {
                float wPx = worldRadius * Density(hit.Region);
                float px = Vector2.Distance(_last.CanvasPx, hit.CanvasPx);
                // The 0.5 px floor keeps tiny tips from producing huge step counts.
                int steps = Mathf.Clamp(Mathf.CeilToInt(px / Mathf.Max(0.5f, wPx * Spacing)), 1, 400);
                for (int s = 1; s <= steps; s++) doc.DabLimb(hit.Region, Vector2.Lerp(_last.CanvasPx, hit.CanvasPx, s / (float)steps), wPx, color, fin, flow, hardness);
            }
            _last = hit;
        }

        public void Paint(DyeDocument doc, DyeHit hit, float worldRadius, Color32 color, float flow, float hardness)
        {
            Paint(doc, hit, worldRadius, color, DyeFinish.Matte, flow, hardness);
        }

        // The one caller of the split DabSphere / DabLimb tail, so the two part-branches cannot drift apart.
        public void Dab(DyeDocument doc, DyeHit hit, float worldRadius, Color32 color, DyeFinish finish, float flow, float hardness)
        {
            if (!hit.Valid) return;
            if (hit.Part == DyePart.Sphere)
                doc.DabSphere(hit.Direction, worldRadius / SphereWorldRadius, color, (byte)finish, flow, hardness);
            else
                doc.DabLimb(hit.Region, hit.CanvasPx, worldRadius * Density(hit.Region), color, (byte)finish, flow, hardness);
        }
        /// <summary>
        /// Stamp an upright mask onto the canvas: the screen-up axis is carried onto the sphere directly, and onto a limb through the hit triangle's
        /// 2x2 surface-to-canvas frame. `halfSize` is half the stamp's size in world units.
        /// </summary>
        public bool Stamp(DyeDocument doc, DyeHit hit, float halfSize, float degrees, Vector3 viewUp, DyeStamp mask, Color32 color, DyeFinish finish)
        {
            if (!hit.Valid || mask == null) return false;
            StampFrame(hit, viewUp, degrees, out Vector3 ax, out Vector3 ay);
            if (hit.Part == DyePart.Sphere)
            {
                // The sphere stamp takes its axes in the sphere's local space.
                doc.StampSphere(hit.Direction, _sphere.InverseTransformVector(ax), _sphere.InverseTransformVector(ay),
                    halfSize / SphereWorldRadius, mask, color, (byte)finish);
                return true;
            }
            Vector4 scr;
            if (LimbFrame(hit, out Vector3 perX, out Vector3 perY))
                scr = new Vector4(Vector3.Dot(ax, perX), Vector3.Dot(ax, perY), Vector3.Dot(ay, perX), Vector3.Dot(ay, perY)) / halfSize;
            else   // no usable triangle frame: an isotropic texel scale from the region's density
            {
                // At least one texel, so the scale never divides by zero.
                float texels = Mathf.Max(1f, halfSize * Density(hit.Region));
                scr = new Vector4(1f / texels, 0f, 0f, 1f / texels);
            }
            doc.StampLimb(hit.Region, hit.CanvasPx, scr, mask, color, (byte)finish);
            return true;
        }

        /// <summary>The stamp's frame on the surface — one definition the writing tool and the patch brush share.</summary>
        public static void StampFrame(DyeHit hit, Vector3 viewUp, float degrees, out Vector3 ax, out Vector3 ay)
        {
            Vector3 normal = hit.WorldNormal.sqrMagnitude > 1e-8f ? hit.WorldNormal.normalized : Vector3.forward;
            // Projects the view's up onto the tangent plane so the stamp stays upright on screen.
            Vector3 up = viewUp - Vector3.Dot(viewUp, normal) * normal;
            // When the view's up is parallel to the normal, any perpendicular axis is used.
            if (up.sqrMagnitude < 1e-8f) up = Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.9f ? Vector3.right : Vector3.forward);
            up.Normalize();
            Vector3 right = Vector3.Cross(normal, up);
            float r = degrees * Mathf.Deg2Rad;
            float c = Mathf.Cos(r), s = Mathf.Sin(r);
            // Rotates the right/up pair by the given degrees about the normal.
            ax = c * right + s * up;
            ay = -s * right + c * up;
        }

        // perX / perY = the world displacement per canvas pixel along the hit triangle's canvas x and y, taken from the current baked mesh.
        private bool LimbFrame(DyeHit hit, out Vector3 perX, out Vector3 perY)
        {
            perX = perY = Vector3.zero;
            int i = hit.Limb;
            int tri = hit.Triangle * 3;
            if (i < 0 || i >= _limbs.Length || _baked[i] == null || _limbColliders[i] == null) return false;
            int[] tris = _limbTris[i];
            Vector2[] uv = _limbUv[i];
            if (tri < 0 || tri + 2 >= tris.Length) return false;
            // The current pose in the limb's local space. Mesh.vertices returns a new array on
            // each call.
            Vector3[] v = _baked[i].vertices;
            if (tris[tri] >= v.Length || tris[tri + 1] >= v.Length || tris[tri + 2] >= v.Length) return false;
            var lt = _limbColliders[i].transform;
            Vector3 p0 = lt.TransformPoint(v[tris[tri]]);
            Vector3 e1 = lt.TransformPoint(v[tris[tri + 1]]) - p0;
            Vector3 e2 = lt.TransformPoint(v[tris[tri + 2]]) - p0;
            Vector2 q0 = DyeLayout.LimbToCanvas(hit.Region, uv[tris[tri]]);
            Vector2 q1 = DyeLayout.LimbToCanvas(hit.Region, uv[tris[tri + 1]]) - q0;
            Vector2 q2 = DyeLayout.LimbToCanvas(hit.Region, uv[tris[tri + 2]]) - q0;
            // The determinant of the two canvas edge vectors; the world edges are mapped through
            // its inverse.
            float det = q1.x * q2.y - q2.x * q1.y;
            if (Mathf.Abs(det) < 1e-6f) return false;   // a degenerate (zero-UV-area) triangle: the identity fallback
            perX = (e1 * q2.y - e2 * q1.y) / det;       // d(W)/d(t1), d(W)/d(t2) of P = W0 + t1*q1 + t2*q2
            perY = (e2 * q1.x - e1 * q2.x) / det;
            return true;
        }
        private DyeHit _last;
        private bool _hasLast;

    }
}
