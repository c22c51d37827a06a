/*
 * Throws a copy of a body along an arc and then breaks it into pieces that bounce, settle and
 * shrink away. Launch copies each enabled mesh or skinned renderer into pooled objects under a new
 * root parented to the ground's transform. Step moves that root each frame until the burst
 * fraction is reached. Burst then asks CutPart for cuts (ball shards, limb segments, or whole
 * meshes), turns each cut into a pooled piece, and hands the pieces to StepPieces for gravity and
 * floor contact. Drop returns every pooled object and mesh once the pieces have shrunk. Segment
 * maps and shard sets live in static caches keyed by mesh and are shared by every instance; Warm
 * can fill them ahead of time.
 */
using System.Collections.Generic;
using Unity.Profiling;
using UnityEngine;
using Random = UnityEngine.Random;

namespace ALLATRO.Game
{
    /// <summary>A thrown body's copy flies, then comes apart.</summary>
    /// <remarks>
    /// The body is copied into pooled renderers that fly along a launch arc with a spin. A body set to burst
    /// splits at a point of its flight: skinned meshes into limb segments, the ball into cached shards, every
    /// other mesh whole; the pieces then bounce on the ground and shrink away. A body that does not burst falls
    /// apart into cubes where it lands. Segment maps and shards are built once per mesh.
    /// </remarks>
    public sealed class BodyShatter : System.IDisposable
    {
        /// <summary>Pieces in one burst.</summary>
        public const int BallShards = 8;
        /// <summary>
        /// The number of distinct shard layouts per ball mesh; pattern p yields BallShards + p
        /// shards, so 8, 9 or 10 with the current values.
        /// </summary>
        private const int ShardPatterns = 3;
        /// <summary>Pieces one freshly spawned body turns into, for sizing a warm-up pool.</summary>
        public const int PiecesPerBody = 25;
        /// <summary>The thickness of a ball shard, as a fraction of the ball's radius.</summary>
        public const float ShellDepth = 0.14f;
        /// <summary>
        /// How far each shard seed is pushed off its evenly spread spot on the unit sphere before
        /// being renormalised; larger values make shard sizes less even.
        /// </summary>
        private const float SeedJitter = 0.35f;
        /// <summary>
        /// The amplitude of the sine term added to each seed's score in BuildShards, which bends
        /// the borders between neighbouring shards.
        /// </summary>
        private const float CrackWobble = 0.06f;
        /// <summary>
        /// The length of each shard's random wave vector for that sine term, so a higher value puts
        /// more wiggles along a crack.
        /// </summary>
        private const float CrackFrequency = 7f;
        /// <summary>
        /// Burst sets this property to ShardHaloRadius on shard pieces, but only when the source
        /// renderer's property block already holds it.
        /// </summary>
        private static readonly int BodyRadiusId = Shader.PropertyToID("_BodyRadius");
        /// <summary>The renderer that bursts into shards.</summary>
        public const string BallName = "Body";
        /// <summary>
        /// The number of rigidbody cubes Cubes spawns for a body that does not burst.
        /// </summary>
        private const int FallbackCubes = 8;
        private const float SameSpot = 0.25f;
        /// <summary>
        /// A resting piece whose speed is below this, and whose spin is below SleepSpin, stops
        /// being simulated.
        /// </summary>
        private const float SleepSpeed = 0.05f;
        /// <summary>
        /// Compared against Piece.Spin, which is stored in degrees per second.
        /// </summary>
        private const float SleepSpin = 5f;
        /// <summary>
        /// The value written into the body-radius property for shard pieces in place of the
        /// renderer's own value.
        /// </summary>
        private const float ShardHaloRadius = 0.05f;

        /// <summary>
        /// Shards rebuilds an entry whose first mesh has been destroyed, so a stale entry is
        /// replaced instead of being returned.
        /// </summary>
        private static readonly Dictionary<(Mesh, int), ShardSet> ShardCache = new Dictionary<(Mesh, int), ShardSet>();
        /// <summary>
        /// 26 unit directions toward the faces, edges and corners of a cube; SupportIndices takes
        /// the farthest vertex along each one.
        /// </summary>
        private static readonly Vector3[] SupportDirections = MakeSupportDirections();
        /// <summary>
        /// Also sets the pieces' gravity in StepPieces (8 × FlightHeight / FlightSeconds²), so
        /// pieces fall with the arc's own gravity; the defaults give about 14.5.
        /// </summary>
        public float FlightSeconds = 1.1f;
        /// <summary>
        /// The horizontal distance covered when the flight fraction reaches 1.
        /// </summary>
        public float FlightDistance = 5f;
        /// <summary>
        /// The peak of the arc 4·H·u·(1−u), reached at u = 0.5.
        /// </summary>
        public float FlightHeight = 2.2f;
        /// <summary>
        /// Spin range in degrees per second, drawn once per flight.
        /// </summary>
        public float SpinMin = 540f;
        public float SpinMax = 900f;
        /// <summary>The fraction of the flight at which the body bursts.</summary>
        public float BurstAt = 0.42f;
        /// <summary>
        /// A random offset of up to this much is added to BurstAt per flight and the result is
        /// clamped to 0.05–0.95.
        /// </summary>
        public float BurstJitter = 0.08f;
        /// <summary>
        /// The outward speed each piece gets, scaled by a random 0.7–1.3.
        /// </summary>
        public float BurstSpeed = 2.8f;
        /// <summary>
        /// The upward speed each piece gets, scaled by a random 0.4–1.
        /// </summary>
        public float BurstLift = 1.2f;
        /// <summary>How much of the body's own spin each flake keeps.</summary>
        public float SpinCarry = 0.3f;
        /// <summary>
        /// The piece spin range is in radians per second; Burst converts it to degrees.
        /// </summary>
        public float PieceSpinMin = 4f;
        public float PieceSpinMax = 12f;
        /// <summary>
        /// Seconds after the burst before a piece starts shrinking, shifted per piece by its
        /// Linger.
        /// </summary>
        public float PieceSeconds = 1.3f;
        public float ShrinkSeconds = 0.35f;
        /// <summary>Pieces hang for a little while before they shrink, so they do not all go at once.</summary>
        public float LingerJitter = 0.15f;
        /// <summary>
        /// The fraction of downward speed a piece keeps, reversed, when it hits the floor.
        /// </summary>
        public float Bounce = 0.35f;
        /// <summary>
        /// A rebound slower than this is zeroed, so the piece stays on the floor.
        /// </summary>
        public float RestSpeed = 0.6f;
        /// <summary>
        /// Multiplies horizontal speed and spin once per landing impact, on top of the per-frame
        /// RestDamping.
        /// </summary>
        public float Friction = 0.6f;
        /// <summary>The damping a piece's rest contact applies, scaled by the frame time.</summary>
        public float RestDamping = 6f;

        /// <summary>
        /// Plays the effect at the burst point.
        /// </summary>
        private readonly Visuals _visuals;
        /// <summary>
        /// The parent for the lazily made pool object; when null the pool sits at the scene root.
        /// </summary>
        private readonly Transform _poolParent;
        /// <summary>
        /// Step walks this list backwards so Drop can remove the current entry without skipping
        /// any.
        /// </summary>
        private readonly List<Flight> _flights = new List<Flight>();
        /// <summary>
        /// A scratch list that CutPart fills during one Burst; it is cleared before and after use.
        /// </summary>
        private readonly List<Cut> _cuts = new List<Cut>();
        /// <summary>
        /// Inactive piece objects parked under the pool, ready for reuse.
        /// </summary>
        private readonly Stack<GameObject> _spare = new Stack<GameObject>();
        /// <summary>
        /// Meshes that skinned renderers were baked into, returned by Drop for the next Launch.
        /// </summary>
        private readonly Stack<Mesh> _bakeSpare = new Stack<Mesh>();
        private Transform _pool;
        /// <summary>
        /// A single scratch block reused for every property copy, created on first Launch.
        /// </summary>
        private MaterialPropertyBlock _block;
        static readonly ProfilerMarker LaunchMarker = new("ALLATRO.BodyShatter.Launch");
        static readonly ProfilerMarker BurstMarker = new("ALLATRO.BodyShatter.Burst");
        static readonly ProfilerMarker StepMarker = new("ALLATRO.BodyShatter.Step");
        /// <summary>
        /// Stores null for an unreadable mesh as well, so that mesh is not examined again.
        /// </summary>
        static readonly Dictionary<Mesh, SegmentMap> SegmentCache = new();
        /// <summary>
        /// Scratch lists shared by every instance and used only within one SplitBaked call, so a
        /// split allocates no new lists.
        /// </summary>
        static readonly List<Vector3> Posed = new();
        static readonly List<Vector3> PosedNormals = new();
        static readonly List<Vector4> PosedTangents = new();
        static readonly List<Vector3> PiecePositions = new();
        static readonly List<Vector3> PieceNormals = new();
        static readonly List<Vector4> PieceTangents = new();

        /// <summary>The plane the bodies fall onto, in local space.</summary>
        public struct Ground
        {
            /// <summary>Whose local space the rest of this struct is in.</summary>
            public Transform Space;
            /// <summary>
            /// The floor's height in Space's local coordinates.
            /// </summary>
            public float Height;
            /// <summary>
            /// The floor's x/z extent in Space's local coordinates; the rect's y values hold z.
            /// </summary>
            public Rect Area;
            public Ground(Transform space, float height, Rect area)
            { Space = space; Height = height; Area = area; }

            /// <summary>Whether a local-space point lies over the floor. An empty area covers everything.</summary>
            public bool Covers(Vector3 local) =>
                Area.width <= 0f || Area.height <= 0f
                || local.x >= Area.xMin && local.x <= Area.xMax
                && local.z >= Area.yMin && local.z <= Area.yMax;
        }

        /// <summary>One visible renderer taken from the body: its own copy, and the mesh it was drawn with.</summary>
        /// <remarks>
        /// A skinned renderer's current pose is baked into a pooled mesh the flight owns; the authored mesh itself
        /// stays untouched. A rigid mesh not named Body stays whole.
        /// </remarks>
        private sealed class Part
        {
            /// <summary>
            /// The pooled renderer that shows this part during flight; Burst returns it to the
            /// pool.
            /// </summary>
            public MeshRenderer Copy;
            /// <summary>
            /// Either a pooled bake mesh or the source renderer's shared mesh, which is never
            /// modified.
            /// </summary>
            public Mesh Mesh;
            /// <summary>
            /// True when Mesh is a bake mesh owned by the flight, which CutPart may recentre in
            /// place or split.
            /// </summary>
            public bool Baked;
            /// <summary>
            /// Set only when bursting, when the renderer is named BallName and its mesh is
            /// readable.
            /// </summary>
            public bool Ball;
            /// <summary>
            /// Null unless the part is skinned and the flight bursts, or when the mesh is
            /// unreadable.
            /// </summary>
            public SegmentMap Segments;
        }

        /// <summary>One live piece of a burst body.</summary>
        private sealed class Piece
        {
            public Transform T;
            /// <summary>
            /// Velocity in ground-local units per second.
            /// </summary>
            public Vector3 Velocity;
            public Vector3 Axis;
            /// <summary>
            /// The full scale before shrinking; StepPieces multiplies it by the shrink factor.
            /// </summary>
            public Vector3 Scale;
            /// <summary>
            /// Spin is in degrees per second; Linger shifts when this piece starts to shrink; Reach
            /// is the farthest support point's distance from the mesh origin.
            /// </summary>
            public float Spin, Linger, Reach;
            /// <summary>
            /// Support points in the piece mesh's own space, used to find its lowest point against
            /// the floor.
            /// </summary>
            public Vector3[] Support;
            /// <summary>
            /// Fallen means the piece left the floor area below floor height and gets no more
            /// ground tests; Asleep stops movement but shrinking still runs.
            /// </summary>
            public bool Fallen, Asleep;
        }

        /// <summary>One launched body. Everything it owns is returned or destroyed by <see cref="Drop"/>.</summary>
        private sealed class Flight
        {
            public Transform Root;
            public Ground Ground;
            /// <summary>
            /// Start is the root's local position at launch; Direction is a horizontal unit vector.
            /// </summary>
            public Vector3 Start, Direction, SpinAxis;
            /// <summary>
            /// Time counts seconds since launch and Life counts seconds since the burst; BurstAt is
            /// a fraction of FlightSeconds.
            /// </summary>
            public float SpinSpeed, Time, BurstAt, Life;
            /// <summary>
            /// Bursting says the flight will burst; Burst says it already has, which switches Step
            /// over to StepPieces.
            /// </summary>
            public bool Bursting, Burst;
            /// <summary>
            /// Passed to the burst effect and to the fallback cubes.
            /// </summary>
            public Color Tint;
            public readonly List<Part> Parts = new();
            public readonly List<Piece> Pieces = new();
            /// <summary>
            /// Bake meshes owned by this flight, returned to _bakeSpare by Drop.
            /// </summary>
            public readonly List<Mesh> Baked = new();
            /// <summary>
            /// Segment meshes paired with the segment whose Spare stack they go back to.
            /// </summary>
            public readonly List<KeyValuePair<Segment, Mesh>> SegmentMeshes = new();
        }

        public BodyShatter(VisualLibrary library, Transform poolParent = null)
        { _visuals = new Visuals(library); _poolParent = poolParent; }

        /// <summary>
        /// The number of live flights, both those still flying and those already burst.
        /// </summary>
        public int Flights => _flights.Count;
        /// <summary>
        /// Sums the live pieces over all burst flights.
        /// </summary>
        public int Pieces
        { get { int n = 0; foreach (var f in _flights) n += f.Pieces.Count; return n; } }
        /// <summary>
        /// Counts every burst since this instance was made; Clear does not reset it.
        /// </summary>
        public int Bursts { get; private set; }
        /// <summary>
        /// Counts piece objects created, not reused ones, which shows how well the pool covers
        /// demand.
        /// </summary>
        public int PiecesMade { get; private set; }

        /// <summary>Start one body flying from <paramref name="blast"/>, on <paramref name="ground"/>.</summary>
        public bool Launch(GameObject body, Vector3 blast, Ground ground, Color tint, bool burst = true)
        {
            // A false return means no flight was made.
            if (body == null) return false;
            using var _ = LaunchMarker.Auto();
            // Inactive children are left out.
            var renderers = body.GetComponentsInChildren<Renderer>(false);
            // The bounds are the union of the world bounds of every copyable renderer; the flight
            // spins about their centre.
            bool any = false; Bounds bounds = default;
            foreach (var r in renderers)
                if (Copyable(r)) { if (!any) { bounds = r.bounds; any = true; } else bounds.Encapsulate(r.bounds); }
            // A body with nothing copyable makes no root and no flight.
            if (!any) return false;
            var space = ground.Space;
            var root = new GameObject("shatter_" + body.name).transform;
            // A null Space leaves the root at the scene root.
            root.SetParent(space, false);
            // The root is placed at the bounds centre so the copies spin about it.
            root.position = bounds.center;
            var flight = new Flight
            {
                Root = root,
                Ground = ground,
                Tint = tint,
                Bursting = burst,
            };
            _block ??= new MaterialPropertyBlock();
            foreach (var r in renderers)
            {
                if (!Copyable(r)) continue;
                var part = new Part();
                // A skinned renderer's current pose is baked into a pooled mesh, so the copy keeps
                // the pose at launch.
                if (r is SkinnedMeshRenderer skinned)
                {
                    part.Mesh = TakeBakeMesh();
                    skinned.BakeMesh(part.Mesh, false);
                    part.Baked = true;
                    flight.Baked.Add(part.Mesh);
                    // Segment maps are built or fetched only when the body will burst.
                    if (burst) part.Segments = Segments(skinned);
                }
                else
                {
                    // A rigid renderer's shared mesh is used as is; CutPart only recentres baked
                    // meshes, so this mesh stays untouched.
                    part.Mesh = r.GetComponent<MeshFilter>().sharedMesh;
                    part.Ball = burst && r.name == BallName && part.Mesh.isReadable;
                }

                // The copy is parented first and then posed in world space, so it lands exactly
                // where the source was.
                var go = TakePiece();
                go.layer = r.gameObject.layer;
                var t = go.transform;
                t.SetParent(root, false);
                t.SetPositionAndRotation(r.transform.position, r.transform.rotation);
                // Local scale is the source's world scale divided per axis by the root's, which
                // reproduces the world size under the root.
                t.localScale = Divide(r.transform.lossyScale, root.lossyScale);
                go.GetComponent<MeshFilter>().sharedMesh = part.Mesh;
                part.Copy = go.GetComponent<MeshRenderer>();
                CopyLook(r, part.Copy);
                go.SetActive(true);
                flight.Parts.Add(part);
            }

            // the flight starts at the centre of the body's bounds, in the ground's own space
            var flightMass = space != null ? space.InverseTransformPoint(bounds.center) : bounds.center;
            // The flight heads away from the blast point, projected onto the ground plane.
            var blastDirection = body.transform.position - blast;
            if (space != null) blastDirection = space.InverseTransformDirection(blastDirection);
            blastDirection.y = 0f;
            // 0.0625 is 0.25 squared, so a blast less than 0.25 units away horizontally, such as
            // one 0.1 away (0.01), falls back to the body's backward direction.
            if (blastDirection.sqrMagnitude < 0.0625f)
            {
                blastDirection = space != null
                    ? space.InverseTransformDirection(-body.transform.forward)
                    : -body.transform.forward;
                blastDirection.y = 0f;
            }
            // If the backward direction is also vertical, a random horizontal direction is used.
            if (blastDirection.sqrMagnitude < 1e-6f)
            {
                var r = Random.insideUnitCircle;
                blastDirection = new Vector3(r.x, 0f, r.y);
            }
            flight.Start = root.localPosition = flightMass;
            flight.Direction = blastDirection.normalized;
            flight.SpinAxis = Random.onUnitSphere;
            flight.SpinSpeed = Random.Range(SpinMin, SpinMax);
            // With the defaults, 0.42 ± 0.08 puts the burst between 34% and 50% of the flight.
            flight.BurstAt = Mathf.Clamp(BurstAt + Random.Range(-BurstJitter, BurstJitter), 0.05f, 0.95f);
            _flights.Add(flight);
            return true;
        }

        /// <summary>A normal renderer only, which leaves out the character's VFX and the scene's VFX templates.</summary>
        private static bool Copyable(Renderer r)
        {
            // A disabled renderer is skipped, as is anything that is neither a skinned mesh nor a
            // mesh renderer with a mesh.
            if (r == null || !r.enabled) return false;
            if (r is SkinnedMeshRenderer skinned) return skinned.sharedMesh != null;
            // Other renderer types, such as particle or line renderers, are rejected here.
            if (r is not MeshRenderer) return false;
            var filter = r.GetComponent<MeshFilter>();
            return filter != null && filter.sharedMesh != null;
        }

        /// <summary>Everything that changes the colour on the original renderer, so the fragment is the same body.</summary>
        private void CopyLook(Renderer from, Renderer to)
        {
            // Materials are shared, not instanced, so a copy draws exactly like its source.
            to.sharedMaterials = from.sharedMaterials;
            to.shadowCastingMode = from.shadowCastingMode;
            to.receiveShadows = from.receiveShadows;
            to.lightProbeUsage = from.lightProbeUsage;
            to.reflectionProbeUsage = from.reflectionProbeUsage;
            // the per-renderer properties ride along too
            from.GetPropertyBlock(_block);
            to.SetPropertyBlock(_block);
        }

        /// <summary>
        /// Each divisor is raised to at least 1e-6 so a zero scale axis does not divide by zero.
        /// </summary>
        private static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(a.x / Mathf.Max(1e-6f, b.x), a.y / Mathf.Max(1e-6f, b.y), a.z / Mathf.Max(1e-6f, b.z));

        /// <summary>Build every cached segment map and shard a body would reach for.</summary>
        /// <remarks>
        /// The caches are keyed by the source mesh (and, for shards, the pattern), so warming one body primes
        /// every other body that shares its meshes.
        /// </remarks>
        public static void Warm(GameObject body)
        {
            if (body == null) return;
            // Unlike Launch, this includes inactive children and disabled renderers, so parts
            // switched off now are primed too.
            foreach (var r in body.GetComponentsInChildren<Renderer>(true))
            {
                if (r is SkinnedMeshRenderer skinned)
                {
                    // Segments caches its result, null included, so an unreadable mesh is looked
                    // at only once.
                    if (skinned.sharedMesh != null) Segments(skinned);
                    continue;
                }
                // Only renderers named BallName get shards, matching the ball test in Launch.
                if (r is not MeshRenderer || r.name != BallName) continue;
                var filter = r.GetComponent<MeshFilter>();
                if (filter == null || filter.sharedMesh == null || !filter.sharedMesh.isReadable) continue;
                // Every pattern is built because CutPart picks one at random on each burst.
                for (int pattern = 0; pattern < ShardPatterns; pattern++) Shards(filter.sharedMesh, pattern);
            }
        }

        /// <summary>Grow the pool ahead of a wave, so the first burst of a fight does not pay for its pieces.</summary>
        public void Prewarm(int pieces)
        {
            while (_spare.Count < pieces) _spare.Push(MakePiece());
        }

        private Transform Pool()
        {
            // Unity's null check also catches a destroyed pool, so a new pool object is made after
            // a scene unload.
            if (_pool == null)
            {
                _pool = new GameObject("BodyShatter pool").transform;
                _pool.SetParent(_poolParent, false);
            }
            return _pool;
        }

        private GameObject MakePiece()
        {
            // The object is deactivated at once so it is never drawn while it sits in the pool.
            var go = new GameObject("piece", typeof(MeshFilter), typeof(MeshRenderer));
            go.SetActive(false);
            go.transform.SetParent(Pool(), false);
            PiecesMade++;
            return go;
        }

        private GameObject TakePiece()
        {
            // Entries destroyed while pooled, for example by a scene unload, are skipped.
            while (_spare.Count > 0)
            {
                var go = _spare.Pop();
                if (go != null) return go;
            }
            return MakePiece();
        }

        /// <summary>
        /// A null transform is ignored, since a piece may already have been destroyed.
        /// </summary>
        private void ReturnPiece(Transform t)
        {
            if (t == null) return;
            var go = t.gameObject;
            go.SetActive(false);
            t.SetParent(Pool(), false);
            // Clearing the mesh drops the reference to a bake or segment mesh, which goes back to
            // its own pool.
            go.GetComponent<MeshFilter>().sharedMesh = null;
            _spare.Push(go);
        }

        /// <summary>
        /// Like TakePiece, this skips destroyed meshes before making a new one.
        /// </summary>
        private Mesh TakeBakeMesh()
        {
            while (_bakeSpare.Count > 0)
            {
                var mesh = _bakeSpare.Pop();
                if (mesh != null) return mesh;
            }
            return new Mesh { name = "shatter bake" };
        }

        public void Step(float dt)
        {
            // With no flights the profiler marker is not entered.
            if (_flights.Count == 0) return;
            using var _ = StepMarker.Auto();
            for (int i = _flights.Count - 1; i >= 0; i--)
            {
                var f = _flights[i];
                // A root destroyed from outside drops the flight and returns whatever is still
                // alive.
                if (f.Root == null) { Drop(i); continue; }

                if (!f.Burst)
                {
                    // a flying body: carry the whole copy along its launch arc with a spin
                    f.Time += dt;
                    // u is the flight fraction and stops at 1.
                    float u = Mathf.Clamp01(f.Time / FlightSeconds);
                    // At u = 0.5 the height term is 4·2.2·0.25 = 2.2, the full FlightHeight; at u
                    // = 1 the body is FlightDistance along Direction and back at its start height.
                    var offset = f.Start + f.Direction * (FlightDistance * u) + Vector3.up * (4f * FlightHeight * u * (1f - u));
                    // The rotation angle grows with time in degrees about a fixed random axis.
                    f.Root.SetLocalPositionAndRotation(offset, Quaternion.AngleAxis(f.SpinSpeed * f.Time, f.SpinAxis));
                    if (f.Bursting)
                    {
                        // Burst runs in the same frame the threshold is crossed; since BurstAt is
                        // at most 0.95, a bursting body always breaks before the arc ends.
                        if (u >= f.BurstAt) Burst(f, u);
                    }
                    else if (!f.Ground.Covers(offset) || u >= 1f)
                    {
                        // The cubes are spawned at the root's world position before Drop destroys
                        // it.
                        Cubes(f.Root.position, f.Tint);
                        Drop(i);
                    }
                    continue;
                }

                f.Life += dt;
                // StepPieces returns true once the last piece has shrunk.
                if (StepPieces(f, dt)) Drop(i);
            }
        }

        /// <summary>Drop everything. Used when a scene reloads under the flights.</summary>
        public void Clear()
        {
            // Walks backwards so each removal leaves the remaining indices intact.
            for (int i = _flights.Count - 1; i >= 0; i--) Drop(i);
        }

        public void Dispose()
        {
            // Clear runs first so every live piece is parked in the pool before the pool object is
            // destroyed along with its children.
            Clear();
            if (_pool != null) Object.Destroy(_pool.gameObject);
            _pool = null;
            _spare.Clear();
            while (_bakeSpare.Count > 0)
            {
                var mesh = _bakeSpare.Pop();
                if (mesh != null) Object.Destroy(mesh);
            }
        }

        private void Drop(int i)
        {
            var f = _flights[i];
            // Before a burst the part copies are live; after it Parts is empty and only pieces
            // remain.
            foreach (var part in f.Parts) ReturnPiece(part.Copy != null ? part.Copy.transform : null);
            foreach (var piece in f.Pieces) ReturnPiece(piece.T);
            // The root is destroyed only after ReturnPiece has moved every child under the pool,
            // so pooled objects survive it.
            if (f.Root != null) Object.Destroy(f.Root.gameObject);
            foreach (var baked in f.Baked)
                if (baked != null) _bakeSpare.Push(baked);
            // Each segment mesh goes back to its own segment's stack, because it already carries
            // that segment's triangles and UVs.
            foreach (var pair in f.SegmentMeshes)
                if (pair.Value != null) pair.Key.Spare.Push(pair.Value);
            _flights.RemoveAt(i);
        }

        /// <summary>Swap the moving copy for its pieces, which keep the body's position, velocity and spin.</summary>
        private void Burst(Flight f, float u)
        {
            using var _ = BurstMarker.Auto();
            var root = f.Root;
            // mass is the body centre in ground-local space; origin is the same point in world
            // space, used for the effect.
            var mass = root.localPosition;
            var origin = root.position;
            _cuts.Clear();
            // CutPart reads the copies' world transforms, so cutting must happen before the root
            // is reset.
            foreach (var part in f.Parts) CutPart(f, part);
            // With the root at zero and identity, piece local coordinates equal ground-local
            // coordinates, which StepPieces compares with the floor height directly.
            root.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);

            // This is the arc's derivative: horizontal D/T, vertical 4H(1−2u)/T. At u = 0.42 with
            // the defaults, that is about 4.55 forward and 4·2.2·0.16/1.1 ≈ 1.28 upward.
            var velocity = f.Direction * (FlightDistance / FlightSeconds) + Vector3.up * (4f * FlightHeight * (1f - 2f * u) / FlightSeconds);
            // The body's angular velocity in radians per second, as needed by the cross product
            // below.
            var spin = f.SpinAxis * (f.SpinSpeed * Mathf.Deg2Rad);
            // Cuts from one part are added consecutively, so materials and the property block are
            // read once per part.
            Part owner = null;
            Material[] materials = null;
            foreach (var cut in _cuts)
            {
                var go = TakePiece();
                var t = go.transform;
                var target = cut.From.Copy;
                go.layer = target.gameObject.layer;
                t.SetParent(root, false);
                t.SetPositionAndRotation(cut.Position, cut.Rotation);
                t.localScale = cut.Scale;
                go.GetComponent<MeshFilter>().sharedMesh = cut.Mesh;
                var piece = go.GetComponent<MeshRenderer>();
                if (owner != cut.From)
                {
                    owner = cut.From;
                    materials = target.sharedMaterials;
                    target.GetPropertyBlock(_block);
                }
                piece.sharedMaterials = materials;
                piece.shadowCastingMode = target.shadowCastingMode;
                piece.receiveShadows = target.receiveShadows;
                piece.lightProbeUsage = target.lightProbeUsage;
                piece.reflectionProbeUsage = target.reflectionProbeUsage;
                // The halo radius is swapped in only for this call and then put back, so later
                // pieces from the same part still get the original value.
                if (cut.Shard && _block.HasFloat(BodyRadiusId))
                {
                    var radius = _block.GetFloat(BodyRadiusId);
                    _block.SetFloat(BodyRadiusId, ShardHaloRadius);
                    piece.SetPropertyBlock(_block);
                    _block.SetFloat(BodyRadiusId, radius);
                }
                else piece.SetPropertyBlock(_block);
                go.SetActive(true);
                // The offset from the former body centre sets both the outward direction and the
                // lever arm for the carried spin.
                var outward = t.localPosition - mass;
                // A piece sitting at the centre gets a random direction instead of a zero vector.
                var away = outward.sqrMagnitude > 1e-6f ? outward.normalized : Random.onUnitSphere;
                f.Pieces.Add(new Piece
                {
                    T = t,
                    Velocity = velocity + Vector3.Cross(spin, outward) * SpinCarry + away * (BurstSpeed * Random.Range(0.7f, 1.3f)) + Vector3.up * (BurstLift * Random.Range(0.4f, 1f)),
                    Axis = Random.onUnitSphere,
                    Spin = Random.Range(PieceSpinMin, PieceSpinMax) * Mathf.Rad2Deg,
                    Scale = cut.Scale,
                    Linger = Random.Range(-LingerJitter, LingerJitter),
                    Support = cut.Support,
                    Reach = cut.Reach,
                });
            }
            // The whole-body copies are parked once every piece has been placed.
            foreach (var part in f.Parts) ReturnPiece(part.Copy.transform);
            f.Parts.Clear();
            _cuts.Clear();
            f.Burst = true;
            Bursts++;

            // A second effect is tried only when the first cannot play.
            if (!_visuals.TryVfx(VfxSlot.PlayerFling, origin, f.Tint)) _visuals.TryVfx(VfxSlot.PlayerOut, origin, f.Tint);
        }

        private void CutPart(Flight f, Part part)
        {
            // localScale is relative to the root, which after the burst is the pieces' parent as
            // well.
            var t = part.Copy.transform;
            var scale = t.localScale;
            if (part.Ball)
            {
                // The integer Range excludes its maximum, so the pattern is 0, 1 or 2.
                var shards = Shards(part.Mesh, Random.Range(0, ShardPatterns));
                for (int i = 0; i < shards.Meshes.Length; i++)
                    _cuts.Add(new Cut
                    {
                        Mesh = shards.Meshes[i],
                        Position = t.TransformPoint(shards.Centres[i]),
                        Rotation = t.rotation,
                        Scale = scale,
                        Support = shards.Support[i],
                        Reach = shards.Reach[i],
                        From = part,
                        Shard = true,
                    });
                return;
            }
            // A map with one segment falls through to the whole-mesh path below.
            if (part.Segments != null && part.Segments.Parts.Length > 1 && part.Baked)
            {
                SplitBaked(f, part, t, scale);
                return;
            }

            var mesh = part.Mesh;
            // a baked mesh is recentred on its own mass, so the piece spins about it
            var centre = part.Baked ? Recentre(mesh) : Vector3.zero;
            // Support points are taken after recentring, so they are relative to the piece's
            // pivot.
            var support = Support(mesh);
            _cuts.Add(new Cut
            {
                Mesh = mesh,
                Position = t.TransformPoint(centre),
                Rotation = t.rotation,
                Scale = scale,
                Support = support,
                Reach = Reach(support),
                From = part,
            });
        }

        /// <summary>Shift a mesh so its own mass point (the centre of its vertices) sits at the origin.</summary>
        private static Vector3 Recentre(Mesh mesh)
        {
            // mesh.vertices returns a copy, so writing it back below is what changes the mesh.
            var positions = mesh.vertices;
            if (positions.Length == 0) return Vector3.zero;
            var centre = Vector3.zero;
            for (int i = 0; i < positions.Length; i++) centre += positions[i];
            centre /= positions.Length;
            for (int i = 0; i < positions.Length; i++) positions[i] -= centre;
            mesh.vertices = positions;
            mesh.RecalculateBounds();
            // The returned offset, transformed to world space, places the recentred mesh where it
            // was before.
            return centre;
        }

        /// <summary>Let loose pieces settle onto the floor of the tile they are on.</summary>
        /// <remarks>
        /// A piece over the floor bounces off it by its support points, loses speed while touching it and falls
        /// asleep once still; a piece past the floor's edge falls freely. Returns true once every piece has shrunk away.
        /// </remarks>
        private bool StepPieces(Flight f, float dt)
        {
            // This is the latest a piece can finish, with the largest Linger: 1.3 + 0.35 + 0.15 =
            // 1.8 seconds with the defaults.
            float shrinkAt = PieceSeconds + ShrinkSeconds + LingerJitter;
            if (f.Life >= shrinkAt) return true;
            // A zero or negative step moves nothing but still lets the time-out above end the
            // flight.
            if (dt <= 0f) return false;

            // The arc y = 4H·u(1−u) has a second derivative of −8H/T², so pieces keep falling the
            // way the body flew.
            float gravity = 8f * FlightHeight / (FlightSeconds * FlightSeconds);
            var ground = f.Ground;
            // Exponential damping is independent of frame rate; at dt = 1/60 with the default it
            // keeps about 0.905 per frame.
            float damping = Mathf.Exp(-RestDamping * dt);
            for (int i = 0; i < f.Pieces.Count; i++)
            {
                var piece = f.Pieces[i];
                if (piece.T == null) continue;
                // Example: with Life 1.5 and Linger 0.05, (1.5 − 1.3 − 0.05)/0.35 ≈ 0.43, so the
                // shrink factor is 0.57.
                float shrink = 1f - Mathf.Clamp01((f.Life - PieceSeconds - piece.Linger) / Mathf.Max(0.001f, ShrinkSeconds));
                // Scale is written only once shrinking has begun.
                if (shrink < 1f) piece.T.localScale = piece.Scale * shrink;
                // A sleeping piece keeps shrinking above but no longer moves.
                if (piece.Asleep) continue;

                piece.Velocity.y -= gravity * dt;
                piece.T.GetLocalPositionAndRotation(out var position, out var rotation);
                position += piece.Velocity * dt;
                rotation = Quaternion.AngleAxis(piece.Spin * dt, piece.Axis) * rotation;
                if (!piece.Fallen)
                {
                    // Off the floor area a piece falls freely; once it is below floor height it is
                    // marked Fallen and never tests the ground again.
                    if (!ground.Covers(position)) { if (position.y < ground.Height) piece.Fallen = true; }
                    else if (position.y - piece.Reach * MaxAxis(piece.Scale) * shrink <= ground.Height)
                    {
                        var current = piece.Scale * shrink;
                        var minimum = float.PositiveInfinity;
                        foreach (var point in piece.Support)
                            minimum = Mathf.Min(minimum, (rotation * Vector3.Scale(point, current)).y);
                        // Positive clearance means the piece has sunk below the floor by that
                        // much.
                        float clearance = ground.Height - (position.y + minimum);
                        if (clearance > 0f)
                        {
                            position.y += clearance;
                            // Only a downward hit bounces, so a piece that is pushed up does not
                            // gain speed.
                            if (piece.Velocity.y < 0f)
                            {
                                // Example: landing at −3 rebounds at 1.05; landing at −1 would
                                // give 0.35, which is below RestSpeed, so it stops.
                                piece.Velocity.y = -piece.Velocity.y * Bounce;
                                if (piece.Velocity.y < RestSpeed) piece.Velocity.y = 0f;
                                piece.Velocity.x *= Friction;
                                piece.Velocity.z *= Friction;
                                piece.Spin *= Friction;
                            }
                            // This damping applies on every frame of contact, not just at the
                            // impact.
                            piece.Velocity.x *= damping;
                            piece.Velocity.z *= damping;
                            piece.Spin *= damping;
                            // Spin is never negative here, as its random range is positive, so a
                            // plain comparison is enough.
                            if (piece.Velocity.sqrMagnitude < SleepSpeed * SleepSpeed
                                && piece.Spin < SleepSpin) piece.Asleep = true;
                        }
                    }
                }
                piece.T.SetLocalPositionAndRotation(position, rotation);
            }
            return false;
        }

        /// <summary>The largest absolute component of a vector.</summary>
        private static float MaxAxis(Vector3 v) => Mathf.Max(Mathf.Abs(v.x), Mathf.Max(Mathf.Abs(v.y), Mathf.Abs(v.z)));

        /// <summary>The fallback for a body that does not burst.</summary>
        private static void Cubes(Vector3 origin, Color tint)
        {
            // All cubes of one body share a material chosen by tint.
            var material = MaterialFactory.Get(tint, false);
            for (int i = 0; i < FallbackCubes; i++)
            {
                // The rigidbody hands the cubes over to Unity's physics, outside this class's
                // stepping.
                var rb = TransientVfx.Spawn(PrimitiveType.Cube, origin + Random.insideUnitSphere * 0.2f, Vector3.one * 0.22f, Vector3.one * 0.02f, material, 1.1f, false, true).AddComponent<Rigidbody>();
                rb.mass = 0.2f;
                // The up bias keeps most cubes moving upward and outward.
                var away = (Random.insideUnitSphere + Vector3.up * 1.2f).normalized;
                rb.AddForce(away * Random.Range(0.8f, 1.6f), ForceMode.Impulse);
                rb.AddTorque(Random.insideUnitSphere * 0.4f, ForceMode.Impulse);
            }
        }

        /// <summary>
        /// One skinned renderer's triangles, split into the limb segments their bones belong to.
        /// Null means the mesh cannot be split this way - it is not readable - and the renderer becomes one piece.
        /// </summary>
        private static SegmentMap Segments(SkinnedMeshRenderer skinned)
        {
            var mesh = skinned.sharedMesh;
            if (mesh == null) return null;
            // The cache holds null for an unreadable mesh, so the readable check is not repeated.
            if (SegmentCache.TryGetValue(mesh, out var cached)) return cached;

            SegmentMap map = null;
            if (mesh.isReadable)
            {
                var bones = skinned.bones;
                var weights = mesh.boneWeights;
                var positions = mesh.vertices;
                var uvs = mesh.uv;
                var triangles = mesh.triangles;
                int triangleCount = triangles.Length / 3;
                // A bone maps to -1 when it is missing or is not a limb bone.
                var segmentOfBone = new int[bones.Length];
                for (int bone = 0; bone < bones.Length; bone++)
                    segmentOfBone[bone] = bones[bone] != null ? SegmentOfBone(bones[bone].name) : -1;

                // each triangle goes to the segment of the bone that weighs most over its three corners; a
                // triangle on no limb bone joins the segment whose triangles' mean centre is nearest
                var triangleSegment = new int[triangleCount];
                // At least one slot, so the weight sum works on a mesh with no bones.
                var weightOfBone = new float[Mathf.Max(1, bones.Length)];
                // Six segments: two sides times upper, lower and hand or foot.
                var triangleMass = new Vector3[6];
                var triangleCounts = new int[6];
                for (int triangle = 0; triangle < triangleCount; triangle++)
                {
                    // Weights are summed fresh for each triangle over its three corners.
                    System.Array.Clear(weightOfBone, 0, weightOfBone.Length);
                    for (int corner = 0; corner < 3; corner++)
                    {
                        int vertex = triangles[3 * triangle + corner];
                        // A corner without bone weights adds nothing.
                        if (vertex >= weights.Length) continue;
                        var w = weights[vertex];
                        AddWeight(weightOfBone, w.boneIndex0, w.weight0);
                        AddWeight(weightOfBone, w.boneIndex1, w.weight1);
                        AddWeight(weightOfBone, w.boneIndex2, w.weight2);
                        AddWeight(weightOfBone, w.boneIndex3, w.weight3);
                    }
                    int heaviestBone = -1;
                    float heaviest = 0f;
                    // The strict comparison keeps the lower bone index on a tie, and a triangle
                    // with no weight at all keeps -1.
                    for (int bone = 0; bone < weightOfBone.Length; bone++)
                        if (weightOfBone[bone] > heaviest) { heaviest = weightOfBone[bone]; heaviestBone = bone; }
                    int segment = heaviestBone >= 0 && heaviestBone < segmentOfBone.Length
                        ? segmentOfBone[heaviestBone] : -1;
                    triangleSegment[triangle] = segment;
                    if (segment >= 0)
                    {
                        // Triangle centroids are summed per segment; divided by the count below,
                        // they give the segment's mean centre.
                        triangleMass[segment] += (positions[triangles[3 * triangle]] + positions[triangles[3 * triangle + 1]] + positions[triangles[3 * triangle + 2]]) / 3f;
                        triangleCounts[segment]++;
                    }
                }
                // When no triangle reaches a limb, everything goes to segment 0, leaving one part,
                // and CutPart then keeps the mesh whole.
                bool anySegment = false;
                for (int i = 0; i < 6; i++) anySegment |= triangleCounts[i] > 0;
                for (int t = 0; t < triangleCount; t++)
                {
                    if (!anySegment) { triangleSegment[t] = 0; continue; }
                    if (triangleSegment[t] >= 0) continue;
                    // A triangle on no limb bone, such as one on the torso, joins the segment
                    // whose mean centre is nearest to its own centroid.
                    var centroid = (positions[triangles[3 * t]] + positions[triangles[3 * t + 1]] + positions[triangles[3 * t + 2]]) / 3f;
                    float best = float.PositiveInfinity;
                    for (int segment = 0; segment < 6; segment++)
                    {
                        if (triangleCounts[segment] == 0) continue;
                        float distance = (triangleMass[segment] / triangleCounts[segment] - centroid).sqrMagnitude;
                        if (distance >= best) continue;
                        best = distance;
                        triangleSegment[t] = segment;
                    }
                }

                var parts = new List<Segment>(6);
                // remap maps a source vertex to its index in the current segment, or -1; it is
                // reset for each segment.
                var remap = new int[positions.Length];
                var vertices = new List<int>();
                var indices = new List<int>();
                var piecePositions = new List<Vector3>();
                for (int segment = 0; segment < 6; segment++)
                {
                    for (int vertex = 0; vertex < remap.Length; vertex++) remap[vertex] = -1;
                    vertices.Clear(); indices.Clear(); piecePositions.Clear();
                    for (int triangle = 0; triangle < triangleCount; triangle++)
                    {
                        if (triangleSegment[triangle] != segment) continue;
                        for (int corner = 0; corner < 3; corner++)
                        {
                            int original = triangles[3 * triangle + corner];
                            // A vertex is added to the segment the first time one of its triangles
                            // uses it.
                            if (remap[original] < 0)
                            {
                                remap[original] = vertices.Count;
                                vertices.Add(original);
                                piecePositions.Add(positions[original]);
                            }
                            indices.Add(remap[original]);
                        }
                    }
                    // Empty segments are skipped, so a map can hold fewer than six parts.
                    if (indices.Count == 0) continue;
                    var part = new Segment
                    {
                        Vertices = vertices.ToArray(),
                        Indices = indices.ToArray(),
                        Uvs = new Vector2[vertices.Count],
                        SupportVertices = SupportIndices(piecePositions),
                    };
                    for (int i = 0; i < part.Vertices.Length; i++)
                        part.Uvs[i] = uvs.Length == positions.Length ? uvs[part.Vertices[i]] : Vector2.zero;
                    parts.Add(part);
                }
                // SplitBaked checks SourceVertices against each bake before trusting the map.
                map = new SegmentMap { Parts = parts.ToArray(), SourceVertices = positions.Length };
            }

            SegmentCache[mesh] = map;
            return map;
        }

        private static void AddWeight(float[] sum, int bone, float weight)
        {
            // Zero weights and bone indices outside the array are ignored.
            if (weight <= 0f || bone < 0 || bone >= sum.Length) return;
            sum[bone] += weight;
        }

        /// <summary>The limb a bone belongs to, as an index into Left(upper, lower, hand) Right(upper, lower, hand).</summary>
        private static int SegmentOfBone(string name)
        {
            // Matching is case-insensitive, on substrings.
            var n = name.ToLowerInvariant();
            // Order matters: hand and foot words are tested first, then lower limbs, then upper
            // limbs. For example, "Forearm_L" becomes "forearm_l", which matches the lower group
            // (1).
            int limb = n.Contains("hand") || n.Contains("finger") || n.Contains("thumb") || n.Contains("foot") || n.Contains("toe") ? 2
                     : n.Contains("forearm") || n.Contains("lowerarm") || n.Contains("calf") || n.Contains("shin") || n.Contains("lowerleg") ? 1
                     : n.Contains("upperarm") || n.Contains("clavicle") || n.Contains("shoulder") || n.Contains("thigh") || n.Contains("upleg") || n.Contains("upperleg") ? 0 : -1;
            if (limb < 0) return -1;
            int side = -1;
            // A whole word "l" or "r" decides the side first; "Forearm_L" splits into "forearm"
            // and "l", so side 0 and index 0·3 + 1 = 1, while "R Thigh" gives 1·3 + 0 = 3.
            foreach (var word in n.Split(' ', '_', '.', '-', ':'))
            {
                if (word is "l" or "left") { side = 0; break; }
                if (word is "r" or "right") { side = 1; break; }
            }
            // Without a whole-word side, any "left" or "right" inside the name decides it.
            if (side < 0) side = n.Contains("left") ? 0 : n.Contains("right") ? 1 : -1;
            return side >= 0 ? side * 3 + limb : -1;
        }

        /// <summary>Cut a baked skinned mesh into its limb segments, each centred on its own mass.</summary>
        private void SplitBaked(Flight f, Part part, Transform t, Vector3 scale)
        {
            var map = part.Segments;
            var mesh = part.Mesh;
            // The baked positions are read into the shared scratch list, which is indexed by
            // source vertex.
            mesh.GetVertices(Posed);
            if (Posed.Count != map.SourceVertices)
            {
                // the baked mesh no longer matches the map: keep it whole
                _cuts.Add(new Cut { Mesh = mesh, Position = t.position, Rotation = t.rotation, Scale = scale, Support = Support(mesh), From = part });
                return;
            }
            mesh.GetNormals(PosedNormals);
            mesh.GetTangents(PosedTangents);
            // Normals and tangents are copied only when there is one per vertex.
            bool hasNormals = PosedNormals.Count == Posed.Count;
            bool hasTangents = PosedTangents.Count == Posed.Count;

            foreach (var segment in map.Parts)
            {
                PiecePositions.Clear(); PieceNormals.Clear(); PieceTangents.Clear();
                var mass = Vector3.zero;
                // Each segment is centred on the mean of its own posed vertices, so it spins about
                // its own centre.
                foreach (int vertex in segment.Vertices) { var p = Posed[vertex]; PiecePositions.Add(p); mass += p; }
                mass /= segment.Vertices.Length;
                var min = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
                var max = -min;
                for (int i = 0; i < PiecePositions.Count; i++)
                {
                    var p = PiecePositions[i] - mass;
                    PiecePositions[i] = p;
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
                if (hasNormals) foreach (int vertex in segment.Vertices) PieceNormals.Add(PosedNormals[vertex]);
                if (hasTangents) foreach (int vertex in segment.Vertices) PieceTangents.Add(PosedTangents[vertex]);
                Mesh piece = null;
                while (segment.Spare.Count > 0 && piece == null) piece = segment.Spare.Pop();
                bool fresh = piece == null;
                if (fresh) piece = new Mesh { name = part.Copy.name + " segment" };
                piece.SetVertices(PiecePositions);
                if (hasNormals) piece.SetNormals(PieceNormals);
                if (hasTangents) piece.SetTangents(PieceTangents);
                // Triangles and UVs depend only on the segment, so a reused mesh keeps them and
                // only positions, normals and tangents are refreshed. Vertices are set first so
                // the triangle indices are in range.
                if (fresh)
                {
                    piece.SetUVs(0, segment.Uvs);
                    // Bounds are not computed here because they are set directly from the min and
                    // max just found.
                    piece.SetTriangles(segment.Indices, 0, false);
                }
                piece.bounds = new Bounds((min + max) * 0.5f, max - min);
                // Recorded so Drop can return the mesh to this segment's Spare.
                f.SegmentMeshes.Add(new KeyValuePair<Segment, Mesh>(segment, piece));
                var support = new Vector3[segment.SupportVertices.Length];
                // Support points come from the recentred positions, so they are relative to the
                // piece's pivot.
                for (int i = 0; i < support.Length; i++) support[i] = PiecePositions[segment.SupportVertices[i]];
                _cuts.Add(new Cut { Mesh = piece, Position = t.TransformPoint(mass), Rotation = t.rotation, Scale = scale, Support = support, Reach = Reach(support), From = part });
            }
        }

        /// <summary>The ball's shards for one pattern, built once and cached.</summary>
        private static ShardSet Shards(Mesh ball, int pattern)
        {
            var key = (ball, pattern);
            // Unity's null test on the first mesh catches shards destroyed since they were cached,
            // for example by a scene unload.
            if (ShardCache.TryGetValue(key, out var cached) && cached != null && cached.Meshes.Length > 0 && cached.Meshes[0] != null) return cached;
            var shards = BuildShards(ball, pattern);
            ShardCache[key] = shards;
            return shards;
        }

        private static ShardSet BuildShards(Mesh ball, int pattern)
        {
            // These properties return copies, read once up front.
            var verts = ball.vertices;
            var normals = ball.normals;
            var tangents = ball.tangents;
            var uvs = ball.uv;
            var tris = ball.triangles;
            int count = verts.Length;
            // Missing channels fall back to radial normals, a fixed tangent and zero UVs.
            bool hasNormals = normals.Length == count, hasTangents = tangents.Length == count, hasUvs = uvs.Length == count;
            var local = ball.bounds;
            var centre = local.center;
            // The radius is the largest bounds extent, at least 1e-4.
            float radius = Mathf.Max(1e-4f, Mathf.Max(local.extents.x, Mathf.Max(local.extents.y, local.extents.z)));
            // The inner wall sits at keep times the radius: 0.86 with the current ShellDepth.
            float keep = Mathf.Clamp01(1f - ShellDepth);

            // vertices at the same rounded spot share one canonical index, so the mesh's own seams
            // do not read as cut edges
            var canonical = new int[count];
            var representative = new Dictionary<Vector3Int, int>(count);
            // Positions snap to a grid of radius/10000; for a radius of 0.5 that is 0.00005 units.
            float rounding = 10000f / radius;
            for (int i = 0; i < count; i++)
            {
                var key = Vector3Int.RoundToInt((verts[i] - centre) * rounding);
                // The first vertex found at a spot becomes the canonical index for every vertex at
                // that spot.
                if (!representative.TryGetValue(key, out int first)) representative.Add(key, first = i);
                canonical[i] = first;
            }

            int shardCount = BallShards + pattern;
            // A fixed seed per pattern makes every build of a pattern produce the same shards.
            var cellRng = new System.Random(8700 + 31 * pattern);
            // A random whole rotation of the seed layout, so patterns differ in orientation as
            // well as count.
            var cell = Quaternion.Euler(Next(cellRng) * 360f, Next(cellRng) * 360f, Next(cellRng) * 360f);
            var seeds = new Vector3[shardCount];
            var cracks = new Vector4[shardCount];
            // The golden angle in radians, which spreads the seeds around the sphere without
            // lining them up.
            float golden = Mathf.PI * (3f - Mathf.Sqrt(5f));
            for (int i = 0; i < shardCount; i++)
            {
                // Heights are evenly spaced between the poles; for 8 shards the first is 1 −
                // 2·0.5/8 = 0.875.
                float height = 1f - 2f * (i + 0.5f) / shardCount;
                float ring = Mathf.Sqrt(Mathf.Max(0f, 1f - height * height));
                float around = i * golden;
                var even = cell * new Vector3(Mathf.Cos(around) * ring, height, Mathf.Sin(around) * ring);
                seeds[i] = (even + Unit(cellRng) * SeedJitter).normalized;
                var offset = Unit(cellRng) * CrackFrequency;
                // xyz is the wave vector of this shard's crack and w its phase.
                cracks[i] = new Vector4(offset.x, offset.y, offset.z, Next(cellRng) * 2f * Mathf.PI);
            }
            int triangleCount = tris.Length / 3;
            var assignment = new int[triangleCount];
            for (int triangle = 0; triangle < triangleCount; triangle++)
            {
                // Triangles, not vertices, are assigned, so every shard border follows existing
                // mesh edges.
                var centroid = ((verts[tris[3 * triangle]] + verts[tris[3 * triangle + 1]] + verts[tris[3 * triangle + 2]]) / 3f - centre).normalized;
                int nearest = 0; float best = float.NegativeInfinity;
                for (int c = 0; c < shardCount; c++)
                {
                    var crack = cracks[c];
                    // The seed with the highest dot product is the nearest one on the sphere; the
                    // sine term bends the border.
                    float dot = Vector3.Dot(centroid, seeds[c]) + CrackWobble * Mathf.Sin(centroid.x * crack.x + centroid.y * crack.y + centroid.z * crack.z + crack.w);
                    if (dot > best) { best = dot; nearest = c; }
                }
                assignment[triangle] = nearest;
            }

            var shardMeshes = new List<Mesh>(shardCount);
            var shardCentres = new List<Vector3>(shardCount);
            var supports = new List<Vector3[]>(shardCount);
            var reaches = new List<float>(shardCount);
            // outer and inner hold, per source vertex, its index in the current shard's lists, or
            // -1; they are reset for each shard.
            var outer = new int[count];
            var inner = new int[count];
            var pos = new List<Vector3>();
            var nrm = new List<Vector3>();
            var tan = new List<Vector4>();
            var uv = new List<Vector2>();
            var idx = new List<int>();
            // Edges are keyed by canonical indices so seam duplicates count as one edge.
            var edges = new Dictionary<long, Edge>();
            Vector3 mass = default;
            int massCount = 0;

            int Vertex(Vector3 p, Vector3 n, Vector4 t, Vector2 u)
            {
                pos.Add(p); nrm.Add(n); tan.Add(t); uv.Add(u);
                return pos.Count - 1;
            }

            // The smaller canonical index goes in the high 32 bits so both orders of an edge share
            // one key. An edge used once within the shard is a border.
            void Count(int a, int b, int triangle)
            {
                int lo = canonical[a], hi = canonical[b];
                long key = lo < hi ? (long)lo << 32 | (uint)hi : (long)hi << 32 | (uint)lo;
                // Edge is a struct, so the incremented copy has to be written back.
                if (edges.TryGetValue(key, out var edge)) { edge.Uses++; edges[key] = edge; return; }
                edges.Add(key, new Edge { Uses = 1, A = a, B = b, Triangle = triangle });
            }

            // Orders the triangle so that its winding normal agrees with the wanted normal.
            void Facing(int i0, int i1, int i2, Vector3 normal)
            {
                bool flip = Vector3.Dot(Vector3.Cross(pos[i1] - pos[i0], pos[i2] - pos[i0]), normal) < 0f;
                idx.Add(i0); idx.Add(flip ? i2 : i1); idx.Add(flip ? i1 : i2);
            }

            for (int cell_i = 0; cell_i < shardCount; cell_i++)
            {
                for (int v = 0; v < count; v++) { outer[v] = -1; inner[v] = -1; }
                pos.Clear(); nrm.Clear(); tan.Clear(); uv.Clear(); idx.Clear(); edges.Clear();
                mass = Vector3.zero; massCount = 0;

                // The outer surface vertex is made once per source vertex in this shard and added
                // to the shard's mass.
                int Outer(int v)
                {
                    if (outer[v] < 0)
                    {
                        outer[v] = Vertex(verts[v], hasNormals ? normals[v] : (verts[v] - centre).normalized,
                            hasTangents ? tangents[v] : new Vector4(1f, 0f, 0f, 1f), hasUvs ? uvs[v] : Vector2.zero);
                        mass += verts[v]; massCount++;
                    }
                    return outer[v];
                }

                // The inner vertex is pulled toward the centre by keep, with its normal flipped
                // and the tangent's w negated to match.
                int Inner(int v)
                {
                    if (inner[v] < 0)
                    {
                        var innerPosition = centre + (verts[v] - centre) * keep;
                        var sourceTangent = hasTangents ? tangents[v] : new Vector4(1f, 0f, 0f, 1f);
                        inner[v] = Vertex(innerPosition, -(hasNormals ? normals[v] : (verts[v] - centre).normalized),
                            new Vector4(sourceTangent.x, sourceTangent.y, sourceTangent.z, -sourceTangent.w),
                            hasUvs ? uvs[v] : Vector2.zero);
                        mass += innerPosition; massCount++;
                    }
                    return inner[v];
                }

                for (int triangle = 0; triangle < triangleCount; triangle++)
                {
                    if (assignment[triangle] != cell_i) continue;
                    int a = tris[3 * triangle], b = tris[3 * triangle + 1], c = tris[3 * triangle + 2];
                    // The outer face keeps the source winding.
                    idx.Add(Outer(a)); idx.Add(Outer(b)); idx.Add(Outer(c));
                    // The inner face is wound a, c, b so it faces inward.
                    idx.Add(Inner(a)); idx.Add(Inner(c)); idx.Add(Inner(b));
                    Count(a, b, triangle); Count(b, c, triangle); Count(c, a, triangle);
                }
                // A seed that won no triangle yields no shard, so a set can hold fewer than
                // shardCount meshes.
                if (idx.Count == 0) continue;

                // every border edge of the piece is a cut surface; its normal faces away from the
                // triangle the edge belongs to
                foreach (var border in edges.Values)
                {
                    // Edges used twice are shared inside the shard; only edges used once need a
                    // wall.
                    if (border.Uses != 1) continue;
                    var pa = verts[border.A];
                    var pb = verts[border.B];
                    // The wall runs from the outer edge down to the same edge scaled onto the
                    // inner shell.
                    var qa = centre + (pa - centre) * keep;
                    var qb = centre + (pb - centre) * keep;
                    var edgeCentre = (pa + pb) * 0.5f;
                    int owner = 3 * border.Triangle;
                    var triangleCentre = (verts[tris[owner]] + verts[tris[owner + 1]] + verts[tris[owner + 2]]) / 3f;
                    var edgeDirection = pb - pa;
                    // Perpendicular to both the edge and the radial direction, which makes it the
                    // normal of the wall's plane.
                    var normal = Vector3.Cross(edgeDirection, edgeCentre - centre).normalized;
                    // Flipped, if needed, to point away from the shard's own triangle, that is,
                    // out of the shard.
                    if (Vector3.Dot(normal, edgeCentre - triangleCentre) < 0f) normal = -normal;
                    var edgeTangent = edgeDirection.normalized;
                    var tangent = new Vector4(edgeTangent.x, edgeTangent.y, edgeTangent.z, 1f);
                    var uvA = hasUvs ? uvs[border.A] : Vector2.zero;
                    var uvB = hasUvs ? uvs[border.B] : Vector2.zero;
                    // Walls get their own vertices, so they have a flat normal and a hard edge
                    // against the shell.
                    int p0 = Vertex(pa, normal, tangent, uvA), p1 = Vertex(pb, normal, tangent, uvB);
                    int q1 = Vertex(qb, normal, tangent, uvB), q0 = Vertex(qa, normal, tangent, uvA);
                    // Two triangles make each wall quad.
                    Facing(p0, p1, q1, normal);
                    Facing(p0, q1, q0, normal);
                }

                // The centre is the mean of the outer and inner vertices only; wall vertices are
                // not counted.
                var shardCentre = mass / Mathf.Max(1, massCount);
                // Vertices are recentred so the shard spins about its centre; the stored centre
                // puts it back in place.
                for (int i = 0; i < pos.Count; i++) pos[i] -= shardCentre;
                var shard = new Mesh { name = "BodyShard_" + pattern + "_" + cell_i };
                shard.SetVertices(pos); shard.SetNormals(nrm); shard.SetTangents(tan); shard.SetUVs(0, uv); shard.SetTriangles(idx, 0);
                shardMeshes.Add(shard);
                shardCentres.Add(shardCentre);
                // Support points are taken in the recentred space.
                var support = Support(pos);
                supports.Add(support);
                reaches.Add(Reach(support));
            }
            return new ShardSet { Meshes = shardMeshes.ToArray(), Centres = shardCentres.ToArray(), Support = supports.ToArray(), Reach = reaches.ToArray() };
        }

        private static float Next(System.Random rng) => (float)rng.NextDouble();
        private static Vector3 Unit(System.Random rng)
        {
            // A uniform z in [−1, 1] with a uniform angle gives a uniform point on the unit
            // sphere.
            float z = 2f * Next(rng) - 1f, t = 2f * Mathf.PI * Next(rng), r = Mathf.Sqrt(Mathf.Max(0f, 1f - z * z));
            return new Vector3(r * Mathf.Cos(t), r * Mathf.Sin(t), z);
        }

        private static Vector3[] MakeSupportDirections()
        {
            // 3³ − 1 = 26 directions; the zero vector is skipped.
            var directions = new List<Vector3>(26);
            for (int x = -1; x <= 1; x++)
                for (int y = -1; y <= 1; y++)
                    for (int z = -1; z <= 1; z++)
                        if (x != 0 || y != 0 || z != 0) directions.Add(new Vector3(x, y, z).normalized);
            return directions.ToArray();
        }

        private static int[] SupportIndices(List<Vector3> positions)
        {
            var indices = new List<int>(SupportDirections.Length);
            // No positions gives no indices.
            if (positions.Count == 0) return indices.ToArray();
            foreach (var direction in SupportDirections)
            {
                // The first vertex reaching the deepest value along a direction wins.
                int best = 0;
                float deepest = float.NegativeInfinity;
                for (int i = 0; i < positions.Count; i++)
                {
                    float depth = Vector3.Dot(positions[i], direction);
                    if (depth <= deepest) continue;
                    deepest = depth;
                    best = i;
                }
                // A vertex that is farthest along several directions is kept once, so there are at
                // most 26 indices.
                if (!indices.Contains(best)) indices.Add(best);
            }
            return indices.ToArray();
        }

        private static Vector3[] Support(List<Vector3> positions)
        {
            // An empty list returns one origin point, so the minimum in StepPieces always has a
            // value.
            if (positions.Count == 0) return new[] { Vector3.zero };
            var indices = SupportIndices(positions);
            var support = new Vector3[indices.Length];
            for (int i = 0; i < indices.Length; i++) support[i] = positions[indices[i]];
            return support;
        }

        /// <summary>A mesh's support points, or the corners of its bounds when it cannot be read.</summary>
        private static Vector3[] Support(Mesh mesh)
        {
            // A readable mesh uses its real vertices; otherwise the eight bounds corners below
            // stand in.
            if (mesh.isReadable) return Support(new List<Vector3>(mesh.vertices));
            var bounds = mesh.bounds;
            var corners = new Vector3[8];
            // Bits 0, 1 and 2 of i choose the minus or plus side on x, y and z.
            for (int i = 0; i < 8; i++)
                corners[i] = bounds.center + Vector3.Scale(bounds.extents, new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
            return corners;
        }

        private static float Reach(Vector3[] support)
        {
            float reach = 0f;
            // The distance from the mesh origin to the farthest support point, used as the quick
            // floor bound.
            foreach (var p in support) reach = Mathf.Max(reach, p.magnitude);
            return reach;
        }

        /// <summary>One skinned mesh's limb segments, for the vertex count they were built from.</summary>
        private sealed class SegmentMap
        {
            /// <summary>
            /// Parts holds only non-empty segments.
            /// </summary>
            public Segment[] Parts;
            /// <summary>
            /// The source vertex count, checked against each bake.
            /// </summary>
            public int SourceVertices;
        }

        /// <summary>One limb: the source vertices it takes, its own triangles and texture coordinates, and the meshes it refills.</summary>
        private sealed class Segment
        {
            /// <summary>
            /// Vertices index the source mesh; Indices index into Vertices.
            /// </summary>
            public int[] Vertices;
            public int[] Indices;
            public Vector2[] Uvs;
            /// <summary>
            /// SupportVertices index into this segment's own vertex list.
            /// </summary>
            public int[] SupportVertices;
            /// <summary>
            /// Returned meshes already carry this segment's triangles and UVs.
            /// </summary>
            public readonly Stack<Mesh> Spare = new Stack<Mesh>();
        }

        /// <summary>The shards of one ball pattern, each with its centre, support points and reach.</summary>
        private sealed class ShardSet
        {
            public Mesh[] Meshes;
            public Vector3[] Centres;
            public Vector3[][] Support;
            public float[] Reach;
        }

        /// <summary>One piece a burst places.</summary>
        private struct Cut
        {
            /// <summary>
            /// Position and Rotation are in world space; Scale is local to the root.
            /// </summary>
            public Mesh Mesh;
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale;
            public Vector3[] Support;
            public float Reach;
            public Part From;
            /// <summary>
            /// Marks a ball shard, which gets the halo radius in Burst.
            /// </summary>
            public bool Shard;
        }

        private struct Edge
        {
            /// <summary>
            /// Uses counts how many triangles in the shard share the edge.
            /// </summary>
            public int Uses;
            /// <summary>
            /// A and B are the original, not canonical, indices from the first triangle that used
            /// the edge, so the wall takes that triangle's UVs.
            /// </summary>
            public int A;
            public int B;
            /// <summary>
            /// The first triangle that used the edge, whose centre decides which way the wall
            /// faces.
            /// </summary>
            public int Triangle;
        }
    }
}
