using System.Collections.Generic;
using ALLATRO.Sim;
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>
    /// A pack's decor — <see cref="MapStylePack.Scenery"/> scattered about the board, the
    /// frame that ties it together and the air in it — moving and reacting.
    ///
    /// Posing is deterministic, from time, so there is no motion state to save and the rig
    /// can be rebuilt from nothing. Everything is posed in local space under the board.
    ///
    /// An explosion is a sim event: <see cref="React(G2.Sim.SimEvent)"/> hands its cells to
    /// <see cref="Blast"/>, and the nearby pieces rattle, run away or fly off and come back.
    /// </summary>
    public sealed class SceneryRig : MonoBehaviour
    {
        // Hidden switches, per zone, each over the one below it:
        //
        //     Enabled
        //       Frame — the frame around the whole board (MapStylePack.FrameEdge/FrameCorner)
        //       Ledge — the raised ledge the level is cut into (.Ledge)
        //         Far — decor standing out on the ledge
        //         Edge — decor at the gameplay edge
        //       Air
        //       Events
        //
        // Events gates the periodic events; Air gates the ambient particles.
        public static bool Enabled = true;
        public static bool Frame = true;
        public static bool Ledge = true;
        public static bool Far = true;
        public static bool Edge = true;
        public static bool Air = true;
        public static bool Events = true;

        // From the level. The decor leans with it: swaying and wobbling.
        public static float Wind = 1f;
        public static float Gust = 1f;

        // How much of the ambient particles are alive right now. Unlike the switches above
        // this moves: the Air rig follows it at Update. Only the emission rate changes;
        // colour, drift, fade and scale are untouched.
        public static float AirScale = 1f;
        /// <summary>
        /// Matches AirScale's default. If AirScale is already off 1 at build, the first Update
        /// applies it.
        /// </summary>
        private float _airScaleSet = 1f;

        public const float KickReach = 4f;
        public const float FleeReach = 5f;
        public const float FlyReach = 6f;
        private const float KickSeconds = 0.9f;
        private const float KickJump = 0.28f;
        private const float FleeRun = 0.6f;
        private const float FleeHide = 3f;
        private const float FleeBack = 2f;
        private const float FlyOut = 1.4f;
        private const float FlyAway = 4.5f;
        private const float FlyBack = 1.6f;
        public const float FlyDistance = 6f;
        public const float FlyRise = 2.5f;

        private sealed class Mover
        {
            public SceneryPiece Piece;
            public SceneryLayout.Placement At;
            public Transform Root;
            public Transform Spin, Sway, Bob;
            public Quaternion SpinBase, SwayBase;
            public Vector3 BobBase, ScaleBase;
            public float Shuttle;
            /// <summary>
            /// The -99 sentinels lie far outside the kick (0.9 s), flee (5.6 s) and fly (7.5 s)
            /// windows, so a fresh mover is never mid-reaction at any t ≥ 0.
            /// </summary>
            public float KickAt = -99f, KickAmp;
            public Vector3 FleeFrom, FleeTo;
            public Vector3 FlyFrom, FlyTo;
            public float FleeAt = -99f, FlyAt = -99f;
            public int Host = -1;
        }

        private sealed class Glow
        {
            public Material Material;
            public SceneryPiece Piece;
            public float Phase;
        }

        private readonly List<Mover> _movers = new List<Mover>();
        private readonly List<Glow> _glows = new List<Glow>();
        private readonly List<Material> _owned = new List<Material>();

        // Profiler scope for the per-frame pose.
        private static readonly Unity.Profiling.ProfilerMarker UpdateMarker =
            new Unity.Profiling.ProfilerMarker("G2.Scenery.Update");

        /// <summary>The playable ledge of a pack that has one, hidden switches aside — it is
        /// decor's floor, so the flag that hides the decor hides this too.</summary>
        public static bool ShowsLedge(MapStylePack pack) =>
            Enabled && Ledge && pack != null && pack.HasLedge;

        public int PieceCount => _movers.Count;

        public static SceneryRig Build(Transform board, MapStylePack pack, int w, int h,
            IList<SceneryLayout.Door> doors, ulong seed, System.Func<int> tick, bool still)
        {
            // Returns null when there is no decor to show; callers get no rig at all.
            if (!Enabled || pack == null || !pack.HasScenery) return null;

            var go = new GameObject("Scenery");
            go.transform.SetParent(board, false);
            var rig = go.AddComponent<SceneryRig>();
            rig._still = still;
            // Pose and Blast both measure time from here, so a fresh rig starts at t = 0.
            rig._start = Time.time;
            rig._w = w;
            rig._h = h;

            if (Frame && pack.FrameEdge != null) rig.BuildFrame(pack, w, h);
            if (Ledge && pack.HasLedge)
            {
                // The ledge is built before the pieces and the events, because both are laid out
                // against LedgeShape.
                rig.LedgeShape = SceneryLayout.Ledge(pack, w, h, doors, seed);
                rig.LedgeObject = rig.LedgeShape.Build(go.transform);
            }
            rig.BuildPieces(pack, w, h, doors, seed);
            if (Air && pack.Air != null && pack.Air.Material != null)
                rig.BuildAir(pack.Air, w, h, seed);
            if (Events && !still && tick != null &&
                pack.Events != null && pack.Events.Length > 0)
            {
                rig._events = go.AddComponent<SceneryEvents>();
                rig._events.Init(pack, w, h, seed, tick, rig.LedgeShape);
            }

            // Posed once at build, so the first frame is right before any Update, and a still rig
            // keeps this pose.
            rig.Pose(0f);
            // A still rig is posed once and needs no Update.
            if (still) rig.enabled = false;
            return rig;
        }

        public int RimCount { get; private set; }
        public ParticleSystem AirSystem { get; private set; }

        /// <summary>The ledge shape, or null.</summary>
        public SceneryLedge LedgeShape { get; private set; }
        /// <summary>The ledge's GameObject, parented under this rig — null when there is none.</summary>
        public GameObject LedgeObject { get; private set; }

        public SceneryEvents EventPlayer => _events;

        public List<SceneryLayout.Placement> Layout { get; private set; }

        private float _start;
        private bool _still;
        private int _w, _h;
        private float _airRate;
        private SceneryEvents _events;

        public const float FrameDepthScale = 1f;

        void OnDestroy()
        {
            // Per-piece glow materials are instanced here.
            foreach (var m in _owned) if (m != null) Destroy(m);
            // The ledge mesh is built here, so Object.Destroy of the game object does not
            // release it.
            if (LedgeObject != null && LedgeObject.TryGetComponent(out MeshFilter f) && f.sharedMesh != null)
                Destroy(f.sharedMesh);
        }

        void Update()
        {
            if (_still) return;
            using (UpdateMarker.Auto())
            {
                Pose(Time.time - _start);

                // Follow the amount as it is dragged: emission rate scales; count/size
                // ceilings stay — only how many are alive moves.
                if (AirSystem != null && !Mathf.Approximately(_airScaleSet, AirScale))
                {
                    _airScaleSet = AirScale;
                    var em = AirSystem.emission;
                    // Clamped so AirScale can only thin the dust: above 1 it stays at the built
                    // rate, and below 0 it stops.
                    em.rateOverTime = _airRate * Mathf.Clamp01(AirScale);
                }
            }
        }

        // --- Build -------------------------------------------------------

        // The frame around the playing field: a panel per cell along every edge, and a
        // corner at the start of each edge.
        void BuildFrame(MapStylePack pack, int w, int h)
        {
            var t = new GameObject("Frame").transform;
            t.SetParent(transform, false);
            // Cell centres are whole numbers, so the board spans -0.5 to w − 0.5.
            float cx = (w - 1) * 0.5f, cz = (h - 1) * 0.5f;
            var scale = new Vector3(1f, 1f, FrameDepthScale);

            for (int s = 0; s < 4; s++)
            {
                // Outward normal, the edge's centre and how many panels run along it.
                Vector3 n, start;
                int panels;
                switch (s)
                {
                    case 0:  n = Vector3.back;    start = new Vector3(cx, 0, -0.5f);    panels = w; break;
                    case 1:  n = Vector3.right;   start = new Vector3(w - 0.5f, 0, cz); panels = h; break;
                    case 2:  n = Vector3.forward; start = new Vector3(cx, 0, h - 0.5f); panels = w; break;
                    default: n = Vector3.left;    start = new Vector3(-0.5f, 0, cz);    panels = h; break;
                }
                var rot = Quaternion.LookRotation(n);
                var step = rot * Vector3.right;
                // The first panel sits half the edge's length back from its centre, on the board's
                // corner. For example, w = 4 on the near edge puts panels at x 3.5, 2.5, 1.5 and
                // 0.5, and the corner at (3.5, -0.5).
                var p0 = start - step * (panels * 0.5f);
                for (int i = 0; i < panels; i++)
                    Place(pack.FrameEdge, t, p0 + step * i, rot, scale, $"edge_{s}_{i}");
                if (pack.FrameCorner != null)
                    Place(pack.FrameCorner, t, p0, rot, scale, $"corner_{s}");
            }
        }

        /// <summary>Instantiate a prefab under <paramref name="parent"/> and apply
        /// <see cref="Quiet"/> — the one rule every placed object here follows.</summary>
        static void Place(GameObject prefab, Transform parent, Vector3 pos,
                          Quaternion rot, Vector3 scale, string name)
        {
            var go = Object.Instantiate(prefab, parent, false);
            go.name = name;
            go.transform.localPosition = pos;
            go.transform.localRotation = rot;
            go.transform.localScale = scale;
            Quiet(go);
        }

        /// <summary>Decor casts no shadows and uses no light probes.</summary>
        static void Quiet(GameObject go)
        {
            var renderers = go.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                renderers[i].shadowCastingMode =
                    UnityEngine.Rendering.ShadowCastingMode.Off;
                renderers[i].lightProbeUsage =
                    UnityEngine.Rendering.LightProbeUsage.Off;
            }
        }

        void BuildPieces(MapStylePack pack, int w, int h, IList<SceneryLayout.Door> doors, ulong seed)
        {
            // With both zones off, Layout stays null; Retire checks for that.
            if (!Far && !Edge) return;
            Layout = SceneryLayout.Plan(pack, w, h, doors, seed, LedgeShape);

            var parents = new Transform[Layout.Count];
            var move = new int[Layout.Count];

            // Glow: one material instance per glowing piece, shared by its renderers (or
            // only the "Glow" child's, when it has one). Instanced here so nothing writes a
            // shared asset, and destroyed with the rig.
            var glowAt = new Dictionary<SceneryPiece, Material>();
            Transform rimParent = null;
            for (int i = 0; i < Layout.Count; i++)
            {
                var pl = Layout[i];
                // Rims and skipped pieces keep -1, so nothing can point at them as a mover host.
                move[i] = -1;
                if (pl.Rim >= 0)
                {
                    // A rim piece: its own prefab, placed under a shared "Rim" parent.
                    var rim = pack.Ledge.Rim[pl.Rim];
                    if (rimParent == null)
                    {
                        // Retire looks this parent up by the name "Rim".
                        rimParent = new GameObject("Rim").transform;
                        rimParent.SetParent(transform, false);
                    }
                    var go = Object.Instantiate(rim.Prefab, rimParent, false);
                    go.name = $"{rim.Name}_{i}";
                    go.transform.localPosition = pl.Position;
                    go.transform.localRotation = Quaternion.Euler(0, pl.Yaw, 0);
                    go.transform.localScale = Vector3.one * pl.Scale;
                    Quiet(go);
                    RimCount++;
                    continue;
                }
                var p = pack.Scenery[pl.Piece];
                var zone = p.Zone == SceneryZone.Far ? Far : Edge;
                if (!zone) continue;
                var parent = transform;
                float scale = pl.Scale;
                if (pl.Host >= 0)
                {
                    // A host must come earlier in Layout and must have been instantiated.
                    // Otherwise its slot is still null and the hosted piece is dropped with it.
                    if (parents[pl.Host] == null) continue;
                    parent = parents[pl.Host];
                    // A hosted piece inherits its host's scale, so its own scale is divided out.
                    // For example, a host at 2 and a piece at 1 give a local 0.5. The 0.01 floor
                    // keeps a zero host scale from dividing by zero.
                    scale /= Mathf.Max(0.01f, Layout[pl.Host].Scale);
                }
                var instance = Object.Instantiate(p.Prefab, parent, false);
                instance.name = $"{p.Name}_{i}";
                instance.transform.localScale = Vector3.one * scale;
                Quiet(instance);

                var m = new Mover
                {
                    Piece = p, At = pl, Root = instance.transform,
                    ScaleBase = instance.transform.localScale,
                    Host = pl.Host >= 0 ? move[pl.Host] : -1,
                };
                m.Spin = Find(instance.transform, "Spin");
                m.Sway = Find(instance.transform, "Sway");
                m.Bob = Find(instance.transform, "Bob");
                if (m.Spin) m.SpinBase = m.Spin.localRotation;
                if (m.Sway) m.SwayBase = m.Sway.localRotation;
                if (m.Bob) m.BobBase = m.Bob.localPosition;
                // Equal endpoints give zero, which leaves the piece out of the shuttle branch.
                if (p.Shuttles) m.Shuttle = Vector3.Distance(pl.ShuttleA, pl.ShuttleB);
                parents[i] = instance.transform;
                move[i] = _movers.Count;
                _movers.Add(m);

                if (p.GlowMax > 0f)
                {
                    bool split = Find(instance.transform, "Glow") != null;
                    var rends = instance.GetComponentsInChildren<Renderer>(true);
                    for (int ri = 0; ri < rends.Length; ri++)
                    {
                        var r = rends[ri];
                        // When the piece has a child named "Glow", only that renderer gets the
                        // emissive material and the rest keep their own.
                        if (split && r.transform.name != "Glow") continue;
                        if (r.sharedMaterial == null) continue;
                        // The material is keyed by SceneryPiece, not by instance: every placement
                        // of one piece shares it. The Phase of the first placement drives them
                        // all, so they glow in step.
                        if (!glowAt.TryGetValue(p, out var mat))
                        {
                            mat = new Material(r.sharedMaterial) { name = $"{r.sharedMaterial.name}_{p.Name}" };
                            mat.EnableKeyword("_EMISSION");
                            mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                            glowAt[p] = mat;
                            _owned.Add(mat);
                            _glows.Add(new Glow { Material = mat, Piece = p, Phase = pl.Phase });
                        }
                        var mats = r.sharedMaterials;
                        // Every slot of the renderer is replaced, not just the first.
                        for (int k = 0; k < mats.Length; k++) mats[k] = mat;
                        r.sharedMaterials = mats;
                    }
                }
            }
        }

        static Transform Find(Transform root, string name)
        {
            // Depth-first, first match wins, and the root itself counts.
            if (root.name == name) return root;
            foreach (Transform t in root)
            {
                var f = Find(t, name);
                if (f != null) return f;
            }
            return null;
        }

        /// <summary>Position the decor for time <paramref name="t"/>. Deterministic from
        /// (t, placement, reaction state) — see the class doc for why that matters.</summary>
        public void Pose(float t)
        {
            for (int i = 0; i < _movers.Count; i++)
            {
                var mv = _movers[i];
                if (mv.Root == null) continue;
                var p = mv.Piece;
                var at = mv.At;
                var pos = at.Position;
                float yaw = at.Yaw;

                if (p.Shuttles && mv.Shuttle > 0f)
                {
                    // ShuttleSpeed is a divisor here, so a shuttling piece needs it above zero.
                    float dt = mv.Shuttle / p.ShuttleSpeed;
                    float cycle = 2f * (dt + p.ShuttleWait);
                    // Phase is a fraction of the whole cycle. For example, a run of 3 at
                    // ShuttleSpeed 1.5 gives dt 2; with ShuttleWait 0.5 the cycle is 2 × (2 + 0.5)
                    // = 5 s. The order is out, turn, back, turn.
                    float u = Mathf.Repeat(t + at.Phase * cycle, cycle);
                    float s; float turn;
                    if (u < dt) { s = u / dt; turn = 0f; }
                    else if ((u -= dt) < p.ShuttleWait) { s = 1f; turn = 180f * Mathf.SmoothStep(0f, 1f, u / p.ShuttleWait); }
                    else if ((u -= p.ShuttleWait) < dt) { s = 1f - u / dt; turn = 180f; }
                    else { s = 0f; turn = 180f + 180f * Mathf.SmoothStep(0f, 1f, (u - dt) / p.ShuttleWait); }
                    pos = Vector3.Lerp(at.ShuttleA, at.ShuttleB, s);
                    yaw += turn;
                    // Hops only while travelling, not during the turns at either end.
                    if (p.HopPeriod > 0f && s > 0f && s < 1f)
                        pos.y += p.HopHeight * Mathf.Abs(Mathf.Sin(Mathf.PI * (t / p.HopPeriod + at.Phase)));
                }
                else if (p.HopPeriod > 0f)
                {
                    // The hop takes the first quarter of each period. For example, a 2 s HopPeriod
                    // hops for 0.5 s and rests for 1.5 s.
                    float u = Mathf.Repeat(t / p.HopPeriod + at.Phase, 1f);
                    if (u < 0.25f) pos.y += p.HopHeight * Mathf.Sin(Mathf.PI * u / 0.25f);
                }

                if (p.DriftSeconds > 0f)
                {
                    float a = 2f * Mathf.PI * (t / p.DriftSeconds + at.Phase);
                    pos += new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * 0.3f;
                }

                float bob = p.BobPeriod > 0f ? p.BobAmp * Mathf.Sin(2f * Mathf.PI * (t / p.BobPeriod + at.Phase)) : 0f;
                // With a Bob child only that child moves; otherwise the whole piece bobs.
                if (mv.Bob != null) mv.Bob.localPosition = mv.BobBase + Vector3.up * bob;
                else pos.y += bob;

                float roll = p.RollSeconds > 0f ? 360f * (t / p.RollSeconds + at.Phase) : 0f;
                float twist = p.TwistSeconds > 0f ? 360f * (t / p.TwistSeconds + at.Phase) : 0f;
                float spin = p.SpinSeconds > 0f ? 360f * (t / p.SpinSeconds + at.Phase) : 0f;
                if (mv.Spin != null)
                    mv.Spin.localRotation = mv.SpinBase * (p.SpinAxis == 1
                        ? Quaternion.Euler(spin, 0, 0) : Quaternion.Euler(0, spin, 0));
                else yaw += spin;

                // Wind scales the sway and the wobble, clamped to 0..1.5. While a piece is
                // flying its sway shakes instead.
                float wind = Mathf.Clamp(Wind, 0f, SceneryLayout.MaxWind);
                // This uses the same 7.5 s window as Fly, so the shake lasts exactly as long as
                // the flight.
                bool fled = t - mv.FlyAt < FlyOut + FlyAway + FlyBack;
                if (mv.Sway != null && p.SwayPeriod > 0f)
                {
                    float swayDeg = fled
                        ? 35f * Mathf.Sin(t * 30f)
                        : wind * Mathf.Max(1f, Gust) * p.SwayDeg * Mathf.Sin(2f * Mathf.PI * (t / p.SwayPeriod + at.Phase));
                    mv.Sway.localRotation = mv.SwayBase * Quaternion.Euler(swayDeg, 0, 0);
                }
                float wobX = 0f, wobZ = 0f;
                if (p.WobblePeriod > 0f)
                {
                    float a = 2f * Mathf.PI * (t / p.WobblePeriod + at.Phase);
                    wobX = wind * p.WobbleDeg * Mathf.Sin(a);
                    // The second axis runs at half the amplitude and 1.7 times the rate, so the
                    // two axes do not settle into a fixed loop.
                    wobZ = wind * p.WobbleDeg * 0.5f * Mathf.Sin(1.7f * a + 1f);
                }
                float breath = p.BreathePeriod > 0f
                    ? 1f + p.BreatheAmp * (0.5f - 0.5f * Mathf.Cos(2f * Mathf.PI * (t / p.BreathePeriod + at.Phase)))
                    : 1f;

                // The kick: a hop and a wobble that dies away.
                float kt = t - mv.KickAt;
                if (kt >= 0f && kt < KickSeconds)
                {
                    if (kt < KickJump) pos.y += mv.KickAmp * 0.25f * Mathf.Sin(Mathf.PI * kt / KickJump);
                    // Twelve degrees per unit of amplitude, decaying with e^(-4t). By 0.9 s it is
                    // about 3% of the start, so the cut-off at KickSeconds is hardly visible.
                    var amp = mv.KickAmp * 12f * Mathf.Exp(-4f * kt);
                    wobX += amp * Mathf.Sin(kt * 40f);
                    wobZ += amp * Mathf.Cos(kt * 33f);
                }

                // Fly runs after Flee, so while both are active its position and yaw win. The two
                // scale factors multiply.
                Flee(mv, t, ref pos, ref yaw, ref breath);
                Fly(mv, t, ref pos, ref yaw, ref breath);

                mv.Root.localPosition = pos;
                // Wobble is applied outermost, so it tilts the piece after its yaw; roll and twist
                // turn it about its own axes.
                mv.Root.localRotation = Quaternion.Euler(wobX, 0, wobZ) * Quaternion.Euler(0, yaw, 0)
                                        * Quaternion.Euler(roll, 0, twist);
                mv.Root.localScale = mv.ScaleBase * breath;
            }
            PoseGlows(t);
        }

        /// <summary>A sim event: an explosion hands its cells to <see cref="Blast"/>; the
        /// other event kind starts the pack's celebration. A still rig does not react.</summary>
        public void React(SimEvent e)
        {
            if (_still) return;
            if (e == null) return;
            if (e.Type == SimEventType.BombExploded)
            {
                if (e.Cells != null) Blast(e.Cells);
            }
            else if (e.Type == SimEventType.TargetCaptured && _events != null)
            {
                _events.Celebrate();
            }
        }

        /// <summary>React the edge decor to a set of cells: each piece, by its reaction kind,
        /// flies off, runs away or gets kicked when it is near enough.</summary>
        public void Blast(IList<GridPos> cells)
        {
            float now = Time.time - _start;
            for (int i = 0; i < _movers.Count; i++)
            {
                var mv = _movers[i];
                // Pieces hidden by Retire no longer react.
                if (mv.Root == null || !mv.Root.gameObject.activeInHierarchy) continue;
                var p = mv.Piece;
                // Only the Edge zone takes the wave.
                if (p.Zone != SceneryZone.Edge) continue;
                // Cells are compared on x/z against X/Y, because cell (X, Y) sits at rig-local (X,
                // 0, Y).
                var pos = transform.InverseTransformPoint(mv.Root.position);

                float near = float.MaxValue;
                for (int k = 0; k < cells.Count; k++)
                    near = Mathf.Min(near, new Vector2(pos.x - cells[k].X, pos.z - cells[k].Y).magnitude);

                // Any React string other than "none", "fly" or "flee" is treated as a kick.
                switch (p.React)
                {
                    case "none":
                        break;
                    case "fly":
                        // A flight or flee already running is not restarted. A kick is restarted
                        // by every blast in reach.
                        if (near < FlyReach && now - mv.FlyAt >= FlyOut + FlyAway + FlyBack)
                            StartFly(mv, pos, now);
                        break;
                    case "flee":
                        if (near < FleeReach && now - mv.FleeAt >= FleeRun + FleeHide + FleeBack)
                            StartFlee(mv, cells, pos, now);
                        break;
                    default: // kick
                        if (near < KickReach)
                        {
                            mv.KickAt = now;
                            // Closer means harder: 1.0 at the blast, 0.3 at the reach. For
                            // example, near = 2 gives 0.65.
                            mv.KickAmp = Mathf.Lerp(1.0f, 0.3f, near / KickReach);
                        }
                        break;
                }
            }
        }

        /// <summary>The direction a piece flies: away from the nearest point of the board,
        /// or away from the board's centre when it stands on the board.</summary>
        public static Vector3 Outward(Vector3 p, int w, int h)
        {
            // The point is clamped onto the board's rectangle, -0.5 to w − 0.5. For example, (-2,
            // 0, 3) on a 5 × 5 board gives q = (-0.5, 0, 3) and flies left.
            var q = new Vector3(Mathf.Clamp(p.x, -0.5f, w - 0.5f), 0f,
                                Mathf.Clamp(p.z, -0.5f, h - 0.5f));
            var flat = new Vector3(p.x - q.x, 0f, p.z - q.z);
            if (flat.sqrMagnitude < 0.0001f)
                flat = new Vector3(p.x - (w - 1) * 0.5f, 0f, p.z - (h - 1) * 0.5f);
            // A piece exactly at the centre has no direction of its own and flies back.
            return flat.sqrMagnitude < 1e-6f ? Vector3.back : flat.normalized;
        }

        /// <summary>Where a piece flies to: <see cref="FlyDistance"/> outward and
        /// <see cref="FlyRise"/> up.</summary>
        public static Vector3 FlyTarget(Vector3 from, int w, int h) =>
            from + Outward(from, w, h) * FlyDistance + Vector3.up * FlyRise;

        void StartFly(Mover m, Vector3 here, float now)
        {
            var root = m.Root.parent;
            // The flight starts and ends at the placement, not the animated pose, so the piece
            // comes home to its rest spot. FlyTo is moved from rig space into the piece's parent
            // space, because a hosted piece is posed under its host.
            m.FlyFrom = m.At.Position;
            m.FlyTo = root.InverseTransformPoint(transform.TransformPoint(FlyTarget(here, _w, _h)));
            m.FlyAt = now;
        }

        void StartFlee(Mover m, IList<GridPos> cells, Vector3 here, float now)
        {
            m.FleeAt = now;
            if (!m.Piece.Shuttles) return; // a spin is a spin
            // Run to whichever end is farther from the blast — and come back.
            float da = float.MaxValue, db = float.MaxValue;
            for (int k = 0; k < cells.Count; k++)
            {
                da = Mathf.Min(da, new Vector2(m.At.ShuttleA.x - cells[k].X, m.At.ShuttleA.z - cells[k].Y).magnitude);
                db = Mathf.Min(db, new Vector2(m.At.ShuttleB.x - cells[k].X, m.At.ShuttleB.z - cells[k].Y).magnitude);
            }
            m.FleeFrom = new Vector3(here.x, m.At.Position.y, here.z);
            // This is measured against the nearest blast cell; ties go to ShuttleB.
            m.FleeTo = da > db ? m.At.ShuttleA : m.At.ShuttleB;
        }

        void Flee(Mover m, float t, ref Vector3 pos, ref float yaw, ref float scale)
        {
            float u = t - m.FleeAt;
            if (u < 0f || u >= FleeRun + FleeHide + FleeBack) return;
            if (!m.Piece.Shuttles)
            {
                // A spin shrinks away rather than running anywhere, then grows back.
                float k = u < 0.25f ? 1f - u / 0.25f
                        : u < FleeRun + FleeHide ? 0f
                        : Mathf.SmoothStep(0f, 1f, (u - FleeRun - FleeHide) / FleeBack);
                // The scale is floored so the transform is never set to zero.
                scale *= Mathf.Max(0.001f, k);
                return;
            }

            // Flee and return — the piece runs out, hides a beat, and comes back.
            Vector3 A, B; float k2; float hop;
            if (u < FleeRun)
            {
                A = m.FleeFrom; B = m.FleeTo; k2 = Mathf.SmoothStep(0f, 1f, u / FleeRun);
                hop = 0.1f * Mathf.Abs(Mathf.Sin(Mathf.PI * u / 0.15f));
            }
            else if (u < FleeRun + FleeHide)
            {
                A = B = m.FleeTo; k2 = 0f; hop = 0f;
            }
            else
            {
                // The way home aims at the shuttle pose already computed for this frame, so the
                // piece rejoins its run where it would have been by now rather than where it left.
                A = m.FleeTo; B = new Vector3(pos.x, m.At.Position.y, pos.z);
                k2 = Mathf.SmoothStep(0f, 1f, (u - FleeRun - FleeHide) / FleeBack);
                hop = 0.05f * Mathf.Abs(Mathf.Sin(Mathf.PI * u / 0.25f));
            }
            var d = B - A; d.y = 0f;
            pos = Vector3.Lerp(A, B, k2) + Vector3.up * hop;
            // Faces the direction of travel; with no horizontal movement the yaw is left alone.
            if (d.sqrMagnitude > 0.0001f) yaw = Quaternion.LookRotation(d).eulerAngles.y;
        }

        void Fly(Mover m, float t, ref Vector3 pos, ref float yaw, ref float scale)
        {
            float u = t - m.FlyAt;
            if (u < 0f || u >= FlyOut + FlyAway + FlyBack) return;
            // Out fast — an accelerating curve, because the piece is flung — then stay away,
            // then come home easing out.
            Vector3 A, B; float k, shrink;
            if (u < FlyOut)
            {
                A = m.FlyFrom; B = m.FlyTo;
                // Squared for an ease-in; the return at 599 uses the mirrored ease-out.
                k = u / FlyOut; k = k * k;
                shrink = 1f - Mathf.SmoothStep(0f, 1f, k);
            }
            else if (u < FlyOut + FlyAway)
            {
                // Gone: shrunk to nothing for the whole beat.
                scale *= 0.001f;
                return;
            }
            else
            {
                A = m.FlyTo; B = m.FlyFrom;
                k = (u - FlyOut - FlyAway) / FlyBack;
                k = 1f - (1f - k) * (1f - k);
                shrink = Mathf.SmoothStep(0f, 1f, k);
            }
            pos = Vector3.Lerp(A, B, k);
            var d = B - A; d.y = 0f;
            if (d.sqrMagnitude > 0.0001f) yaw = Quaternion.LookRotation(d).eulerAngles.y;
            // Shrunk over, never inside out.
            scale *= Mathf.Max(0.001f, shrink);
        }

        void PoseGlows(float t)
        {
            for (int i = 0; i < _glows.Count; i++)
            {
                var g = _glows[i];
                var p = g.Piece;
                float k = p.GlowPeriod > 0f
                    ? 0.5f - 0.5f * Mathf.Cos(2f * Mathf.PI * (t / p.GlowPeriod + g.Phase))
                    : 1f;
                // Emission intensity never goes above 0.8, whatever GlowMax is. With GlowPeriod 0
                // it holds at the capped GlowMax.
                float intensity = Mathf.Min(0.8f, Mathf.Lerp(p.GlowMin, p.GlowMax, k));
                g.Material.SetColor(EmissionId, p.GlowColor * intensity);
            }
        }

        static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        // --- Air ---------------------------------------------------------

        // Dust over the whole board as one particle system.
        //
        // Duration is one cycle: gravity 0, speed 0, the lifetime is the ride — spawned in
        // a band over the board, falling and drifting — so looping always closes.
        void BuildAir(SceneryAir air, int w, int h, ulong seed)
        {
            var go = new GameObject("Air");
            go.transform.SetParent(transform, false);
            // Inactive until the system is tuned, so PlayOnAwake is set on a sleeping system.
            go.SetActive(false);
            var ps = go.AddComponent<ParticleSystem>();
            ps.useAutoRandomSeed = false;
            // Folds the 64-bit seed into the 32 bits the particle system takes, so the same seed
            // gives the same dust.
            ps.randomSeed = (uint)(seed ^ (seed >> 32));
            // The mean lifetime, for example LifeMin 4 and LifeMax 8 give 6 s.
            float cycle = 0.5f * (air.LifeMin + air.LifeMax);
            var main = ps.main;
            main.playOnAwake = true;
            main.loop = true;
            main.prewarm = true;
            main.duration = Mathf.Max(1f, cycle); // = one full lifetime: loops close cleanly
            main.startLifetime = new ParticleSystem.MinMaxCurve(air.LifeMin, air.LifeMax);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(air.SizeMin, air.SizeMax);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 2f * Mathf.PI);
            // The ceiling is capped at 200 while the rate still follows air.Max, so above 200 the
            // count stops at the cap.
            main.maxParticles = Mathf.Min(200, air.Max);
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            main.gravityModifier = 0f;
            main.startColor = StartColours(air);

            // Constant rate: over one cycle that lands the visible count on `Max` once the
            // system has prewarmed.
            var em = ps.emission;
            // A constant rate times the mean lifetime gives the steady count. For example, Max 120
            // with a 6 s cycle is 20 per second. The 0.1 floor guards a zero lifetime.
            _airRate = air.Max / Mathf.Max(0.1f, cycle);
            em.rateOverTime = _airRate;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // A band from 0.5 to 4 above the board, with slack on x/z.
            shape.position = new Vector3((w - 1) * 0.5f, 2.25f, (h - 1) * 0.5f);
            shape.scale = new Vector3(w + 2f, 3.5f, h + 2f);

            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            // A share of the fall doubles as a drift: motes wander as they go.
            float drift = Mathf.Max(0.02f, air.SpeedMax * 0.35f);
            vel.x = new ParticleSystem.MinMaxCurve(-drift, drift);
            vel.y = new ParticleSystem.MinMaxCurve(-air.SpeedMax, -air.SpeedMin);
            vel.z = new ParticleSystem.MinMaxCurve(-drift, drift);

            // Fade in over the first fifth of the ride, out over the last fifth.
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.2f),
                        new GradientAlphaKey(1f, 0.8f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);

            if (air.RotateMax > 0f)
            {
                var rot = ps.rotationOverLifetime;
                rot.enabled = true;
                rot.z = new ParticleSystem.MinMaxCurve(
                    -air.RotateMax * Mathf.Deg2Rad, air.RotateMax * Mathf.Deg2Rad);
            }

            if (air.Tiles > 1)
            {
                var tex = ps.textureSheetAnimation;
                tex.enabled = true;
                tex.numTilesX = tex.numTilesY = air.Tiles;
                tex.frameOverTime = new ParticleSystem.MinMaxCurve(0f);
                // Each mote keeps one random frame of the sheet.
                tex.startFrame = new ParticleSystem.MinMaxCurve(0f, air.Tiles * air.Tiles - 0.01f);
                tex.cycleCount = 1;
            }

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = air.Material;      // pack-owned; not destroyed with the rig
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            r.maxParticleSize = 0.05f;

            go.SetActive(true);
            if (_still)
            {
                // Still frame: simulate one full lifetime and hold it.
                ps.Simulate(air.LifeMax, true, true, true);
                ps.Pause(true);
            }
            AirSystem = ps;
        }

        static ParticleSystem.MinMaxGradient StartColours(SceneryAir air)
        {
            var alpha = 0.5f * (air.AlphaMin + air.AlphaMax);
            // A null or empty colour list falls back to white.
            var list = air.Colours != null && air.Colours.Length > 0 ? air.Colours : new[] { Color.white };
            if (list.Length == 1)
            {
                var c = list[0];
                c.a = alpha;
                return new ParticleSystem.MinMaxGradient(c);
            }
            // Several colours: each mote picks one of them at random.
            var g = new Gradient { mode = GradientMode.Fixed };
            var keys = new GradientColorKey[Mathf.Min(8, list.Length)];
            for (int i = 0; i < keys.Length; i++)
                keys[i] = new GradientColorKey(list[i], (i + 1f) / keys.Length);
            g.SetKeys(keys, new[] { new GradientAlphaKey(alpha, 0f), new GradientAlphaKey(alpha, 1f) });
            return new ParticleSystem.MinMaxGradient(g) { mode = ParticleSystemGradientMode.RandomColor };
        }

        // --- Retire ------------------------------------------------------

        public void Retire()
        {
            Retire(null);
        }

        /// <summary>Retire the rig for an incoming board: the events stop, the ledge sinks
        /// a little, and every unhosted piece and rim piece that overlaps
        /// <paramref name="newBoard"/> is hidden.</summary>
        public void Retire(Rect? newBoard)
        {
            if (_events != null) _events.Retire();
            if (LedgeObject != null)
                LedgeObject.transform.localPosition += Vector3.down * 0.03f;
            if (newBoard == null) return;

            var board = newBoard.Value;
            if (Layout == null) return;
            for (int i = 0; i < _movers.Count; i++)
            {
                var mv = _movers[i];
                // Hosted pieces follow their host, since they are its children.
                if (mv.Root == null || mv.At.Host >= 0) continue;
                // A shuttling piece is measured at both ends of its run too.
                float r = SceneryLayout.Radius(mv.Piece) * mv.At.Scale + 0.3f;
                if (Overlaps(board, mv.At.Position, r) ||
                    (mv.Piece.Shuttles && (Overlaps(board, mv.At.ShuttleA, r) || Overlaps(board, mv.At.ShuttleB, r))))
                    mv.Root.gameObject.SetActive(false);
            }
            // The rim hides where the new board is.
            var rim = transform.Find("Rim");
            if (rim != null)
                foreach (Transform t in rim)
                    if (Overlaps(board, t.localPosition, 0.5f)) t.gameObject.SetActive(false);
        }

        /// <summary>
        /// Strict inequalities, so touching the edge is not an overlap. The Rect's y is the board's
        /// z.
        /// </summary>
        static bool Overlaps(Rect r, Vector3 p, float radius) =>
            p.x + radius > r.xMin && p.x - radius < r.xMax &&
            p.z + radius > r.yMin && p.z - radius < r.yMax;
    }
}
