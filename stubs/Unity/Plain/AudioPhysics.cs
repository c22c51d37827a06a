// Stand-in for Unity (audio, physics): not Unity's code; only what ALLATRO's scripts call. Plays no sound and simulates no
// bodies; rays are cast for real against box and sphere colliders and against mesh colliders' triangles.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public partial class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    public partial class AudioSource : Behaviour
    {
        float _playStart; bool _playing;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        // Plays for the clip's length (or until stopped when looping).
        public bool isPlaying => _playing && clip != null && (loop || Time.unscaledTime - _playStart < clip.length);
        public void Play() { _playing = true; _playStart = Time.unscaledTime; }
        public void Stop() => _playing = false;
        /// <summary>
        /// Empty: a one-shot leaves isPlaying unchanged, whereas Unity reports true while it
        /// sounds.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }
    }

    public partial class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        /// <summary>
        /// Empty, as is AddTorque: velocities stay as set, where Unity would change them.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) { }
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { }
    }

    public partial class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        // Ray in world space; distance along it, hit point, normal, triangle and barycentric coordinates.
        internal virtual bool Cast(Ray ray, float max, out RaycastHit hit) { hit = default; return false; }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override bool Cast(Ray ray, float max, out RaycastHit hit)
        {
            hit = default;
            var t = transform;
            Vector3 o = t.InverseTransformPoint(ray.origin), d = t.InverseTransformPoint(ray.origin + ray.direction) - o;
            Vector3 mn = center - size * 0.5f, mx = center + size * 0.5f;
            float near = 0f, far = float.MaxValue; int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(d[i]) < 1e-9f) { if (o[i] < mn[i] || o[i] > mx[i]) return false; continue; }
                float a = (mn[i] - o[i]) / d[i], b = (mx[i] - o[i]) / d[i];
                if (a > b) (a, b) = (b, a);
                if (a > near) { near = a; axis = i; }
                far = MathF.Min(far, b);
                if (near > far) return false;
            }
            // A ray starting inside the box keeps near at 0 and axis at -1, so it hits at its own
            // origin with a zero normal; Unity reports no hit on a collider that contains the
            // ray's origin.
            var local = o + d * near;
            var p = t.TransformPoint(local);
            float dist = Vector3.Distance(ray.origin, p);
            if (dist > max) return false;
            var n = Vector3.zero;
            if (axis >= 0) n[axis] = d[axis] > 0 ? -1 : 1;
            hit = new RaycastHit { point = p, distance = dist, collider = this, normal = (t.rotation * n).normalized };
            return true;
        }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal override bool Cast(Ray ray, float max, out RaycastHit hit)
        {
            hit = default;
            var s = transform.lossyScale;
            Vector3 c = transform.TransformPoint(center);
            float r = radius * MathF.Max(MathF.Abs(s.x), MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z)));
            Vector3 oc = ray.origin - c;
            float b = Vector3.Dot(oc, ray.direction), q = oc.sqrMagnitude - r * r, disc = b * b - q;
            if (disc < 0) return false;
            float dist = -b - MathF.Sqrt(disc);
            // A ray starting inside the sphere is reported as a hit at distance 0, unlike Unity.
            if (dist < 0) dist = 0;
            if (dist > max || (q > 0 && b > 0)) return false;
            var p = ray.GetPoint(dist);
            hit = new RaycastHit { point = p, distance = dist, collider = this, normal = (p - c).normalized };
            return true;
        }
    }

    public partial class CapsuleCollider : Collider
    {
    }

    public partial class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override bool Cast(Ray ray, float max, out RaycastHit hit)
        {
            hit = default;
            if (sharedMesh == null) return false;
            var v = sharedMesh.vertices; var tr = sharedMesh.triangles;
            bool found = false;
            for (int i = 0; i + 2 < tr.Length; i += 3)
            {
                Vector3 a = transform.TransformPoint(v[tr[i]]), b = transform.TransformPoint(v[tr[i + 1]]), c = transform.TransformPoint(v[tr[i + 2]]);
                Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(ray.direction, e2);
                float det = Vector3.Dot(e1, p);
                // Triangles are hit from either side, while Unity by default skips the back faces
                // of mesh colliders.
                if (MathF.Abs(det) < 1e-12f) continue;
                Vector3 s = ray.origin - a;
                float u = Vector3.Dot(s, p) / det;
                if (u < 0 || u > 1) continue;
                var q = Vector3.Cross(s, e1);
                float w = Vector3.Dot(ray.direction, q) / det;
                if (w < 0 || u + w > 1) continue;
                float dist = Vector3.Dot(e2, q) / det;
                if (dist < 0 || dist > max || (found && dist >= hit.distance)) continue;
                hit = new RaycastHit { point = ray.GetPoint(dist), distance = dist, collider = this, triangleIndex = i / 3,
                    barycentricCoordinate = new Vector3(1 - u - w, u, w), normal = Vector3.Cross(e1, e2).normalized };
                found = true;
            }
            return found;
        }
    }

    public partial struct RaycastHit
    {
        public Vector3 point, normal, barycentricCoordinate;
        public float distance;
        public int triangleIndex;
        public Collider collider;
    }

    public static partial class Physics
    {
        /// <summary>
        /// Only box, sphere and mesh colliders can report hits; capsule colliders never do, unlike
        /// Unity.
        /// </summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsInactive.Exclude))
                if (c.enabled && (!c.isTrigger || q != QueryTriggerInteraction.Ignore) && (layerMask & (1 << c.gameObject.layer)) != 0
                    && c.Cast(ray, maxDistance, out var h)) hits.Add(h);
            return hits.ToArray();
        }
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            hit = default; bool any = false;
            foreach (var h in RaycastAll(ray, maxDistance, layerMask, q))
                if (!any || h.distance < hit.distance) { hit = h; any = true; }
            return any;
        }
    }
}
