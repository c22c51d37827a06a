using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;

namespace ALLATRO.Game
{
    /// Crates on the stage: a broken crate goes at once and comes back after a while, growing back in.
    /// A broken crate throws a set of fragment pieces that fly, shrink and park again, taken from a small pool
    /// of pre-built sets (built one every few frames, parked meanwhile).
    public sealed class StageCrates : MonoBehaviour
    {
        public StageCrowd Crowd;
        public Transform[] Crates = new Transform[0];

        private sealed class Crate
        {
            public Transform T;
            public Vector2Int Tile;
            public Vector3 Scale;
            public bool Down;
            public float Timer;
            public float Appear = -1f;
        }

        private readonly List<Crate> _crates = new List<Crate>();
        private readonly Dictionary<Vector2Int, Crate> _byTile = new Dictionary<Vector2Int, Crate>();

        private sealed class Set
        {
            public int Spot;
            public Transform Root;
            public Transform[] Pieces;      // the physics pieces, reset to their rest pose on reuse

            // the visible model of each piece: its first renderer below the body (or the body itself), scaled while shrinking
            public Transform[] Visuals;
            public Rigidbody[] Bodies;
            public Renderer[] Renderers;
            public Vector3[] RestPositions;
            public Vector3[] RestScales;
            public Quaternion[] RestRotations;
            public float Time;
            public bool Shrinking;
        }

        private readonly List<Set> _flying = new List<Set>();
        private readonly List<Set> _free = new List<Set>();
        private GameObject _prefab;
        private Visuals _visuals;
        private const float ParkingSpacing = 3f;
        private const int BuildEveryFrames = 3;
        private int _built;
        private int _cooldown;
        private static readonly ProfilerMarker Marker = new ProfilerMarker("G2.StageCrates");
        private static readonly Vector3 Parking = new Vector3(0f, -100f, 0f);

        /// The map's pack tint (<see cref="_tint"/>); crates and fragment pieces take it.
        [Tooltip("The box tint of the map style pack <ecosystem>_<segment> (Resources/Styles/Packs).")]
        public string Ecosystem = "diamonds";
        [Tooltip("The box tint of the map style pack <ecosystem>_<segment> (Resources/Styles/Packs).")]
        public string Segment = "low";
        private Color _tint = Color.white;

        [Tooltip("Off = a broken crate just goes (no pieces).")]
        public bool Fragments = true;
        public Vector2 ComeBackSeconds = new Vector2(6f, 10f);
        public float AppearSeconds = 0.35f;
        [Tooltip("Sets of pieces kept (one a broken crate, while it flies and lies).")] public int PoolSize = 4;
        [Tooltip("Where the pieces land: the plaza (world x, z).")] public Rect Floor = new Rect(-18f, -30f, 36f, 36f);

        /// Crates that are down right now.
        public int Down
        {
            get
            {
                int n = 0;
                foreach (Crate c in _crates) if (c.Down) n++;
                return n;
            }
        }
        /// Broken sets still on their way / sets built so far.
        public int SetsFlying => _flying.Count;
        public int SetsBuilt => _built;

        private void Start()
        {
            VisualLibrary lib = VisualLibrary.LoadOrNull();
            _visuals = new Visuals(lib);
            _prefab = lib != null ? lib.GetPrefab(VisualSlot.CrateFragments) : null;
            // the box tint: the style pack "<ecosystem>_<segment>"; without one it stays white.
            MapStylePack style = MapStyles.Load(Ecosystem + "_" + Segment);
            if (style != null) _tint = style.Box;
            foreach (Transform t in Crates)
            {
                if (t == null) continue;
                Crate c = new Crate { T = t, Tile = StageBombs.TileOf(new Vector2(t.position.x, t.position.z)), Scale = t.localScale };
                // tint every renderer of the crate model, each with its own tinted material copy (MaterialFactory).
                foreach (Renderer rd in t.GetComponentsInChildren<Renderer>(true))
                    rd.sharedMaterials = Tint(rd.sharedMaterials);
                _crates.Add(c);
                _byTile[c.Tile] = c;
            }
            // the plaza floor the pieces land on
            var ground = new GameObject("GroundCollider").AddComponent<BoxCollider>();
            ground.transform.SetParent(transform, false);
            ground.center = new Vector3(Floor.center.x, -0.5f, Floor.center.y);
            ground.size = new Vector3(Floor.width, 1f, Floor.height);
        }

        /// The pack tint onto every material up to the geometry render queue; the others keep theirs.
        private Material[] Tint(Material[] bases)
        {
            Material[] outs = new Material[bases.Length];
            for (int i = 0; i < bases.Length; i++)
                outs[i] = bases[i] != null && bases[i].renderQueue <= (int)UnityEngine.Rendering.RenderQueue.GeometryLast
                    ? MaterialFactory.Tinted(bases[i], _tint) : bases[i];
            return outs;
        }

        /// A crate standing in this tile right now.
        public bool StandingAt(Vector2Int tile) => _byTile.TryGetValue(tile, out var c) && !c.Down;

        /// Break any crate in this tile and play the box-break effect when one goes down.
        public void Break(Vector2Int tile, Vector3 blastPoint)
        {
            if (!_byTile.TryGetValue(tile, out var c) || c.Down) return;
            c.Down = true;
            c.Appear = -1f;
            c.Timer = Random.Range(ComeBackSeconds.x, ComeBackSeconds.y);
            c.T.gameObject.SetActive(false);
            Crowd?.SetObstacle(Centre2(c), false);
            // broken, and the pieces flung from where its model stands
            _visuals.TryVfx(VfxSlot.BoxBreak, c.T.position, Palette.Box);
            if (!Fragments) return;
            using var g = Marker.Auto();
            Set s = Take();
            if (s == null) return;
            // place the set onto its crate while kinematic, reset its pieces to their rest pose, then release them away from the blast.
            s.Root.SetPositionAndRotation(c.T.position, c.T.rotation);
            s.Time = 0f;
            s.Shrinking = false;
            for (int i = 0; i < s.Pieces.Length; i++)
            {
                var piece = s.Pieces[i]; var body = s.Bodies[i];
                if (!body.isKinematic) body.isKinematic = true;
                piece.localPosition = s.RestPositions[i];
                piece.localRotation = s.RestRotations[i];
                s.Visuals[i].localScale = s.RestScales[i];
                if (s.Renderers[i] != null) s.Renderers[i].enabled = true;
                body.isKinematic = false;
                Vector3 away = piece.position - blastPoint;
                away = away.sqrMagnitude > 1e-6f ? away.normalized : Vector3.up;
                body.linearVelocity = away * (2.5f * Jitter()) + Vector3.up * (1.5f * Jitter());
                body.angularVelocity = Random.onUnitSphere * (6f * Random.Range(0.4f, 1f));
            }
            _flying.Add(s);
        }

        private static float Jitter() => 1f + Random.Range(-0.2f, 0.2f);
        private static Vector2 Centre2(Crate c) => new Vector2(c.T.position.x, c.T.position.z);

        // ---- sets of pieces -------------------------------------------------------------------------------------

        private Set Take()
        {
            if (_free.Count > 0) { Set last = _free[_free.Count - 1]; _free.RemoveAt(_free.Count - 1); return last; }
            if (_built < PoolSize) return Build();
            if (_flying.Count > 0) { Set oldest = _flying[0]; _flying.RemoveAt(0); return oldest; }
            return null;  // nothing to hand out
        }

        private Set Build()
        {
            if (_prefab == null) return null;
            int spot = _built++;
            var go = Instantiate(_prefab, transform, false);
            go.name = "CrateFragments " + spot;
            go.transform.position = Parking + Vector3.right * (spot * ParkingSpacing);
            Rigidbody[] bodies = go.GetComponentsInChildren<Rigidbody>(true);
            var s = new Set
            {
                Spot = spot,
                Root = go.transform,
                Bodies = bodies,
                Pieces = new Transform[bodies.Length],
                Visuals = new Transform[bodies.Length],
                Renderers = new Renderer[bodies.Length],
                RestPositions = new Vector3[bodies.Length],
                RestRotations = new Quaternion[bodies.Length],
                RestScales = new Vector3[bodies.Length]
            };
            for (int i = 0; i < bodies.Length; i++)
            {
                var sim = bodies[i].transform;
                var vis = sim.GetComponentInChildren<Renderer>(true);
                s.Pieces[i] = sim;
                s.Renderers[i] = vis;
                s.Visuals[i] = vis != null ? vis.transform : sim;
                s.RestPositions[i] = sim.localPosition;
                s.RestRotations[i] = sim.localRotation;
                s.RestScales[i] = s.Visuals[i].localScale;
                bodies[i].isKinematic = true;
                if (vis != null) { vis.sharedMaterials = Tint(vis.sharedMaterials); vis.enabled = false; }
            }
            return s;
        }

        /// Back beside the others, body at rest, visuals hidden.
        private void Park(Set s)
        {
            s.Root.SetPositionAndRotation(Parking + Vector3.right * (s.Spot * ParkingSpacing), Quaternion.identity);
            for (int i = 0; i < s.Pieces.Length; i++)
            {
                if (!s.Bodies[i].isKinematic) s.Bodies[i].isKinematic = true;
                s.Pieces[i].localPosition = s.RestPositions[i];
                s.Pieces[i].localRotation = s.RestRotations[i];
                s.Visuals[i].localScale = s.RestScales[i];
                if (s.Renderers[i] != null) s.Renderers[i].enabled = false;
            }
        }

        // ---- frame step -----------------------------------------------------------------------------------------

        private void Update()
        {
            using var g = Marker.Auto();
            float dt = Time.deltaTime;
            for (int i = _flying.Count - 1; i >= 0; i--)
            {
                Set s = _flying[i];
                s.Time += dt;
                if (s.Time < 1.6f) continue;
                if (!s.Shrinking)
                {
                    s.Shrinking = true;
                    for (int k = 0; k < s.Bodies.Length; k++) s.Bodies[k].isKinematic = true;
                }
                float f = 1f - Mathf.Clamp01((s.Time - 1.6f) / 0.4f);
                if (f <= 0f)
                {
                    Park(s);
                    _flying.RemoveAt(i);
                    _free.Add(s);
                }
                else
                {
                    for (int k = 0; k < s.Visuals.Length; k++) s.Visuals[k].localScale = s.RestScales[k] * f;
                }
            }

            foreach (Crate c in _crates)
            {
                if (c.Down)
                {
                    if ((c.Timer -= dt) > 0f) continue;
                    if (Crowd != null && Crowd.Occupied(Centre2(c), 1.1f)) continue;  // someone's on its spot
                    c.Down = false;
                    c.T.gameObject.SetActive(true);
                    c.Appear = AppearSeconds > 0f ? 0f : -1f;
                    c.T.localScale = c.Appear >= 0f ? Vector3.zero : c.Scale;
                    Crowd?.SetObstacle(Centre2(c), true);
                }
                else if (c.Appear >= 0f)
                {
                    c.Appear += dt / AppearSeconds;
                    float p = Mathf.Clamp01(c.Appear);
                    float scale = 1f + 2.2f * Mathf.Pow(p - 1f, 3f) + 1.2f * Mathf.Pow(p - 1f, 2f);     // easeOutBack
                    c.T.localScale = c.Scale * scale;
                    if (p >= 1f) { c.Appear = -1f; c.T.localScale = c.Scale; }
                }
            }

            // fill the pool ahead of time, one set every few frames while none is handed out
            if (Fragments && _prefab != null && _built < PoolSize && _free.Count + _flying.Count == _built)
            {
                if (_cooldown > 0) { _cooldown--; return; }
                _free.Add(Build());
                _cooldown = BuildEveryFrames - 1;
            }
        }
    }
}
