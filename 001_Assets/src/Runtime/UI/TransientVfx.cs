/*
 * Runs a short visual effect on a primitive: over Lifetime it interpolates scale from StartScale
 * to EndScale, optionally fades its material alpha, then destroys itself. Spawn builds the object
 * and sets the fields before Start runs.
 */
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>纯视觉瞬时物：生长 + 淡出后自毁。</summary>
    public sealed class TransientVfx : MonoBehaviour
    {
        public float Lifetime = 0.4f;
        public Vector3 StartScale = Vector3.one;
        public Vector3 EndScale = Vector3.zero;
        public bool Fade = true;

        private float _t;
        private Material _mat;
        private Color _c0;

        private void Start()
        {
            transform.localScale = StartScale;
            var r = GetComponent<Renderer>();
            // Reading .material makes an instance copy, so fading does not alter the shared
            // material passed to Spawn. OnDestroy frees that copy.
            if (r != null && Fade) { _mat = r.material; _c0 = _mat.color; }
        }

        private void Update()
        {
            _t += Time.deltaTime;
            float n = Mathf.Clamp01(_t / Lifetime);
            transform.localScale = Vector3.Lerp(StartScale, EndScale, n);
            // Alpha falls linearly, so with Lifetime 0.4 it is half the starting alpha at 0.2 s.
            if (_mat != null) { var c = _c0; c.a = _c0.a * (1f - n); _mat.color = c; }
            if (_t >= Lifetime) Destroy(gameObject);
        }

        private void OnDestroy()
        {
            if (_mat != null) Destroy(_mat);
        }

        /// <summary>建一个「生长 + 淡出」的瞬时视觉物。基础体块可换。</summary>
        public static GameObject Spawn(PrimitiveType type, Vector3 position, Vector3 startScale, Vector3 endScale,
            Material mat, float lifetime, bool fade, bool keepCollider = false)
        {
            GameObject go = GameObject.CreatePrimitive(type);
            go.name = "vfx";
            if (!keepCollider)
            {
                var col = go.GetComponent<Collider>();
                // Destroy takes effect at the end of the frame.
                if (col != null) Destroy(col); // 瞬时视觉物不参与碰撞
            }
            go.transform.position = position;
            go.transform.localScale = startScale;
            // Only the shared reference is assigned here. Start copies it when fading.
            go.GetComponent<Renderer>().sharedMaterial = mat;
            // Start runs after Spawn returns, so the fields set below are in place when Start
            // reads StartScale and Fade.
            var tv = go.AddComponent<TransientVfx>();
            tv.Lifetime = lifetime;
            tv.StartScale = startScale;
            tv.EndScale = endScale;
            tv.Fade = fade;
            return go;
        }
    }
}
