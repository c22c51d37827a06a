/*
 * Runs ambient scenery events around the board from per-event schedules on the game's tick clock.
 * Init builds one Line per authored event, each with a seeded timeline and a pool of prewarmed
 * roots. Each frame, Step advances every Line's schedule and calls Begin when an occurrence
 * starts. Begin takes a pooled root, picks a free screen band with Region and Bands, and lays the
 * occurrence out by its Path. Play then moves it from its age alone, and End hands the root back
 * to the pool. Celebrate queues extras that run on Time.time, and the static _free and _run grids
 * are filled and read within one Bands call.
 */
using System;
using System.Collections.Generic;
using ALLATRO.Sim;
using Unity.Profiling;
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>Ambient events in the space around the board: a bird crosses, a flock flies by, a burst
    /// rises and opens, sparkles drift, a streak shoots across. None of them is content.
    ///
    /// Every line keeps its own clock: when an occurrence ends, the next begins EveryMin to EveryMax seconds
    /// later. The clock is the game's tick, so every client places the same event at the same moment, and a
    /// clock that runs back restarts every line from its seed.
    ///
    /// Events are placed in the free bands of the screen (above, below, left, right of the board) found by
    /// casting rays through a viewport grid against the board, the ledge and the island beneath.</summary>
    public sealed class SceneryEvents : MonoBehaviour
    {
        // The clock counts ticks.
        private const float TicksPerSecond = 60f;

        /// <summary>
        /// Area gives a band's width times height in viewport units, so a 0.2 by 0.2 band (0.04) is
        /// just kept and anything smaller becomes Rect.zero.
        /// </summary>
        public const float MinRegion = 0.04f;     // of a viewport, else there is nowhere left to stage

        /// <summary>
        /// Used for the halo LineRenderer's width both when Streaks creates it and when Begin sets
        /// each streak's width.
        /// </summary>
        private const float HaloWidth = 3.5f;     // outer skirt, as a multiple of the core
        /// <summary>
        /// Peak alpha at a halo's head end; Play multiplies it by the streak's fade, so a halo is
        /// never more than half as opaque as its core.
        /// </summary>
        private const float HaloAlpha = 0.5f;
        /// <summary>
        /// Play takes the absolute cosine of PI * age / FlapSeconds, whose period is exactly this
        /// value, so the wing scale goes from 1 to 0.35 and back every 0.18 s.
        /// </summary>
        private const float FlapSeconds = 0.18f;  // the wings' beat while a flock crosses
        /// <summary>
        /// Prewarm builds Max(CountMax, 9) models for a flock line so Begin usually finds them by
        /// name; ModelAt instantiates any higher index on demand.
        /// </summary>
        private const int DefaultFlock = 9;       // models prewarmed for a flock at least

        /// <summary>
        /// Celebrate queues this many extras for each fast celebration line, and Init prewarms this
        /// many extra roots so they can all be live together.
        /// </summary>
        private const int CelebrateFast = 3;     // gusts in a fast one's wash
        /// <summary>
        /// With 3 gusts 0.7 s apart, the last starts 1.4 s after the first.
        /// </summary>
        private const float CelebrateGap = .7f;   // seconds between a fast one's gusts
        // Celebration events render this much larger.
        public const float CelebrateScale = 1.6f;

        // The viewport grid the free bands are measured on.
        private const int GridU = 32;
        /// <summary>
        /// A 32 by 18 grid means Bands casts 576 rays, one through the centre of each cell.
        /// </summary>
        private const int GridV = 18;
        /// <summary>
        /// Pushes the board's cover box past its last cell in Bands, and is added into the ledge's
        /// downward reach in Init.
        /// </summary>
        private const float BoardMargin = 0.3f;
        /// <summary>
        /// Heights in board space up to which the board box and the ledge box reach; rays that pass
        /// above them count as free.
        /// </summary>
        private const float BoardCoverTop = 1.9f;
        private const float LedgeCoverTop = 0.5f;
        /// <summary>
        /// HitsIsland ignores the island unless _low exceeds this, and its slices go down from y
        /// -0.6 by low minus IslandTop.
        /// </summary>
        private const float IslandTop = 0.6f;
        /// <summary>
        /// More slices trace the island's taper more finely, at one plane test per slice per ray.
        /// </summary>
        private const int IslandSlices = 8;

        /// <summary>
        /// Wraps each Step so its cost shows under one name in the profiler.
        /// </summary>
        private static readonly ProfilerMarker UpdateMarker = new ProfilerMarker("ALLATRO.Scenery.Events");
        /// <summary>
        /// Index order matches the array Bands returns; Region treats indices 0 and 1 as wide bands
        /// that are crossed horizontally.
        /// </summary>
        public static readonly string[] BandNames = { "above", "below", "left", "right" };
        /// <summary>
        /// Shared by every instance: Bands fills it and its Along calls read it straight away
        /// within the same call.
        /// </summary>
        private static readonly bool[,] _free = new bool[GridU, GridV];
        /// <summary>
        /// Sized for the longer grid side so it can hold the runs for either orientation.
        /// </summary>
        private static readonly int[] _run = new int[Mathf.Max(GridU, GridV)];

        /// <summary>
        /// Source of the game tick; Update does nothing until Init sets it.
        /// </summary>
        private Func<int> _tick;
        /// <summary>
        /// Board size in cells, passed to Bands to size the board and ledge boxes.
        /// </summary>
        private int _w, _h;
        /// <summary>
        /// Grows by one per celebration extra; Celebrate adds 1000000 so an extra's layout seed
        /// differs from a line occurrence's, as long as line indices stay below that.
        /// </summary>
        private int _extraIndex;
        // The ledge around the board: its widest reach and how far down it and the island below go.
        private float _wide, _low;
        // Once retired, no new occurrence begins; the running ones finish.
        private bool _retired;
        /// <summary>
        /// Starts at -1 so the first step can never look like a rewind: a rewind needs t below -2.
        /// </summary>
        private float _lastT = -1f;

        private readonly List<Line> _lines = new List<Line>();
        private readonly List<Extra> _extras = new List<Extra>();

        /// <summary>
        /// One authored event: its schedule, its current occurrence and its pool of inactive roots.
        /// </summary>
        private sealed class Line
        {
            /// <summary>
            /// The authored event; its Path picks the layout in Begin and the motion in Play.
            /// </summary>
            public SceneryEvent Event;
            /// <summary>
            /// Draws the gap between occurrences; Begin does not draw from it, so layouts never
            /// shift the schedule.
            /// </summary>
            public SceneryLayout.Rng Timeline;
            public ulong Seed;      // the timeline is rebuilt from this when the clock runs back
            /// <summary>
            /// Tick-clock second at which the next occurrence starts.
            /// </summary>
            public float Next;
            /// <summary>
            /// Occurrence now running, or null; an Occurrence with a null Root marks one that Begin
            /// could not place.
            /// </summary>
            public Occurrence Live;
            /// <summary>
            /// Count of scheduled occurrences, starting at -1 so the first is 0; Begin mixes it
            /// into the layout seed.
            /// </summary>
            public int Index = -1;
            /// <summary>
            /// Start time of the current occurrence in seconds, or -1 when none is scheduled or
            /// running.
            /// </summary>
            public float Start = -1f;
            /// <summary>
            /// Inactive roots ready for reuse; Take pops one and Give pushes it back.
            /// </summary>
            public readonly Stack<GameObject> Pool = new Stack<GameObject>();
        }

        /// <summary>
        /// A celebration occurrence played on a line, timed by Time.time rather than the tick
        /// clock.
        /// </summary>
        private sealed class Extra
        {
            public Line Line;
            public Occurrence Live;
            /// <summary>
            /// Time.time at which it begins; it may lie in the future for a fast line's later
            /// gusts.
            /// </summary>
            public float Start;
            /// <summary>
            /// Seeds the extra's layout the same way a line occurrence's index does.
            /// </summary>
            public int Index;
        }

        /// <summary>
        /// Runtime state of one playing event. Begin fills only the fields its Path needs and Play
        /// reads the same ones, so the two switches must stay in step.
        /// </summary>
        private sealed class Occurrence
        {
            /// <summary>
            /// Pooled root holding this occurrence's models, streaks and burst; null when Begin
            /// found no camera or band.
            /// </summary>
            public GameObject Root;
            public LineRenderer[] Lines;
            public LineRenderer[] Halos;
            /// <summary>
            /// Start and end points of each streak's head in this component's local space.
            /// </summary>
            public Vector3[] LineA;
            public Vector3[] LineB;
            /// <summary>
            /// Seconds after the occurrence begins before each streak shows, and how long it then
            /// runs.
            /// </summary>
            public float[] LineDelay;
            public float[] LineSpan;
            /// <summary>
            /// Longest tail of each streak, and its core width.
            /// </summary>
            public float[] LineLength;
            public float[] LineWidth;
            public Transform[] Flock;
            /// <summary>
            /// The Sway child of each bird, scaled on x to flap; null when the model has none.
            /// </summary>
            public Transform[] Wings;
            /// <summary>
            /// Each bird's fixed place relative to the flock's centre.
            /// </summary>
            public Vector3[] FlockOffset;
            public float[] FlockPhase;
            public ParticleSystem Burst;
            /// <summary>
            /// Reused every frame: Play rewrites positions and colours and hands the whole array to
            /// SetParticles.
            /// </summary>
            public ParticleSystem.Particle[] Sparks;
            /// <summary>
            /// Direction of each spark from the burst centre, used only by rise.
            /// </summary>
            public Vector3[] SparkDir;
            /// <summary>
            /// Offset of each spark from A, used by gust and flash.
            /// </summary>
            public Vector3[] SparkPos;
            public float[] SparkPhase;
            public float[] SparkSpeed;
            public float[] SparkSize;
            public float[] SparkSpin;
            public Color[] SparkColour;
            public Transform Model;
            /// <summary>
            /// Path endpoints in local space; A alone is the centre for gust and flash.
            /// </summary>
            public Vector3 A;
            public Vector3 B;
            /// <summary>
            /// The camera's up and right axes in local space, so offsets stay aligned with the
            /// screen.
            /// </summary>
            public Vector3 Up;
            public Vector3 Right;
            /// <summary>
            /// Burst reach, flock spread or cloud size, depending on Path.
            /// </summary>
            public float Radius;
            /// <summary>
            /// Seconds the rise takes to climb before the burst opens.
            /// </summary>
            public float Rise;
            public float Bob;
            /// <summary>
            /// Drift speed in local units per second for gust sparks.
            /// </summary>
            public float Speed;
            /// <summary>
            /// Head and tail colour of a streak; for gust and flash, only Head's red channel is
            /// read, to choose the drift side.
            /// </summary>
            public Color Head;
            public Color Tail;
            public Color BurstColour;
        }

        /// <summary>
        /// Keeps the hue and sets value to 1, raising saturation to at least 0.8 unless it is below
        /// 0.15, so near-greys stay pale. Example: (0.5, 0.25, 0.25) has hue 0 and saturation 0.5,
        /// and comes out as (1, 0.2, 0.2).
        /// </summary>
        private static Color Vivid(Color c)
        {
            Color.RGBToHSV(c, out var hue, out var sat, out _);
            var v = Color.HSVToRGB(hue, sat < .15f ? sat : Mathf.Max(sat, .8f), 1f);
            v.a = 1f;
            return v;
        }

        /// <summary>
        /// Scales the colour so its largest channel becomes 1: (0.4, 0.2, 0.1) becomes (1, 0.5,
        /// 0.25). The 0.001 floor avoids dividing by zero, so black stays black.
        /// </summary>
        private static Color Bright(Color c)
        {
            var max = Mathf.Max(.001f, c.maxColorComponent);
            return new Color(c.r / max, c.g / max, c.b / max, 1f);
        }

        /// <summary>
        /// Must run before Update does anything, since it sets the tick source and builds all
        /// lines. Each line gets its own seed and one prewarmed root.
        /// </summary>
        public void Init(MapStylePack pack, int w, int h, ulong seed, Func<int> tick, SceneryLedge ledge = null)
        {
            _tick = tick;
            _w = w;
            _h = h;
            // Without a ledge, both the ledge's reach and the depth below default to 0.4.
            _wide = ledge != null ? ledge.MaxWidth : .4f;
            // Sums how far the ledge and island go below the board, plus 0.35 and the board
            // margin; HitsIsland uses this as the island's depth.
            _low = ledge != null ? ledge.Drop + .35f + ledge.Depth + BoardMargin : .4f;
            for (var i = 0; i < pack.Events.Length; i++)
            {
                var ev = pack.Events[i];
                if (ev == null) continue;
                // XORs the base seed with the 1-based index times a fixed multiplier, so each line
                // has a distinct seed and index 0 still changes it.
                var s = seed ^ (11400714819323198485ul * (ulong)(i + 1));
                var l = new Line { Event = ev, Seed = s, Timeline = new SceneryLayout.Rng(s) };
                // The first occurrence begins EveryMin to EveryMax seconds after tick zero.
                l.Next = l.Timeline.Range(ev.EveryMin, ev.EveryMax);
                _lines.Add(l);
                // One root per line is built up front, so the first occurrence does not have to
                // create objects mid-play.
                Give(l, Prewarm(l));
            }
            // A fast celebration plays several at once, so its pool holds that many more.
            foreach (var b in CelebrationLines(pack.Events))
            {
                // Skips indices that have no line or whose event is not fast.
                if (b >= _lines.Count || !_lines[b].Event.Fast) continue;
                for (var k = 0; k < CelebrateFast; k++) Give(_lines[b], Prewarm(_lines[b]));
            }
        }

        /// <summary>
        /// Only stops new line occurrences in Step and new celebrations; running ones and queued
        /// extras still play out.
        /// </summary>
        public void Retire() => _retired = true;

        /// <summary>
        /// Ends any live occurrence at once and schedules the next for atSeconds on the tick clock.
        /// Index is not reset, so that occurrence gets a new layout; the gap after it is drawn from
        /// the timeline as usual.
        /// </summary>
        public void ForceNext(int line, float atSeconds)
        {
            // Out-of-range line numbers are ignored.
            if (line < 0 || line >= _lines.Count) return;
            var l = _lines[line];
            End(l, l.Live);
            l.Live = null;
            l.Start = -1f;
            l.Next = atSeconds;
        }

        /// <summary>
        /// Number of lines, which can be fewer than the authored events when some are null.
        /// </summary>
        public int Lines => _lines.Count;

        /// <summary>Whether a line is on right now, including celebration extras played on it.</summary>
        public bool Playing(int line)
            => line >= 0 && line < _lines.Count && (_lines[line].Live != null ||
               _extras.Exists(x => x.Line == _lines[line]));

        /// <summary>Which event a line is authored as, or null.</summary>
        public SceneryEvent EventOf(int line)
            => line >= 0 && line < _lines.Count ? _lines[line].Event : null;

        /// <summary>
        /// Static so Init can call it with the pack's events before the lines exist; returns event
        /// indices.
        /// </summary>
        public static List<int> CelebrationLines(SceneryEvent[] events)
        {
            var lines = new List<int>();
            // A null array gives an empty list.
            if (events == null) return lines;
            for (var i = 0; i < events.Length; i++)
                // Authored flags come first; lines without Celebrate remain background events.
                if (events[i] != null && events[i].Celebrate) lines.Add(i);
            if (lines.Count > 0) return lines;
            // If no line is marked at all, use the first fast one, else the first line.
            for (var i = 0; i < events.Length; i++)
                if (events[i] != null && events[i].Fast) { lines.Add(i); return lines; }
            // Falls back to index 0 only when that event exists; otherwise the list stays empty.
            if (events.Length != 0 && events[0] != null) lines.Add(0);
            return lines;
        }

        /// <summary>Plays the celebration lines as extras, larger and in the upper band; a fast one
        /// plays several in a row.</summary>
        public void Celebrate()
        {
            // Once retired, no celebration is queued.
            if (_retired) return;
            // Rebuilds the events from the lines so the returned indices match _lines.
            var events = new SceneryEvent[_lines.Count];
            for (var i = 0; i < events.Length; i++) events[i] = _lines[i].Event;
            var lines = CelebrationLines(events);
            foreach (var b in lines)
            {
                // A fast line queues CelebrateFast extras; any other line queues one.
                var l = _lines[b]; var n = l.Event.Fast ? CelebrateFast : 1;
                // Each extra starts CelebrateGap seconds after the previous one on Time.time.
                for (var w = 0; w < n; w++)
                    _extras.Add(new Extra { Line = l, Start = Time.time + w * CelebrateGap, Index = 1000000 + _extraIndex++ });
            }
        }

        /// <summary>
        /// Returns every live root to its pool; the roots are children of this object.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var l in _lines) { End(l, l.Live); l.Live = null; }
            foreach (var x in _extras) End(x.Line, x.Live);
            _extras.Clear();
        }

        void Update()
        {
            // Waits until Init has set the tick source.
            if (_tick == null) return;
            using (UpdateMarker.Auto()) Step();
        }

        private void Step()
        {
            // Converts ticks to seconds at 60 per second: tick 90 is 1.5 s.
            var t = _tick() / TicksPerSecond;

            // The clock ran back: every line starts its timeline over from its seed.
            if (t < _lastT - 1f)
            {
                // Only a drop of more than one second counts as a rewind; smaller backward steps
                // leave the schedules alone.
                foreach (var l in _lines)
                {
                    End(l, l.Live);
                    l.Live = null;
                    // A fresh Rng from the stored seed redraws the same gaps as the first run.
                    l.Timeline = new SceneryLayout.Rng(l.Seed);
                    l.Index = -1;
                    l.Start = -1f;
                    l.Next = l.Timeline.Range(l.Event.EveryMin, l.Event.EveryMax);
                }
            }
            // Stored every step, so a rewind is measured against the previous frame.
            _lastT = t;

            foreach (var e in _lines)
            {
                var ev = e.Event;

                // Advances the schedule while nothing is running or the running occurrence has
                // ended. It can loop several times to catch up after a jump. Example: Duration 4,
                // Next 10, gaps 5 then 5, t 30. Start becomes 10 and Next 19, then Start 19 and
                // Next 28, then Start 28 and Next 37; 28 + 4 > 30 stops the loop, and that
                // occurrence plays at age 2.
                while (e.Start < 0f || e.Start + ev.Duration <= t)
                {
                    // Next is not due: clean up any finished occurrence and stop advancing.
                    if (e.Next > t)
                    {
                        // The live one is over and the next is not due yet.
                        if (e.Start >= 0f && e.Start + ev.Duration <= t)
                        {
                            // Start is set to -1 so the loop's condition and the check below treat
                            // the line as idle.
                            End(e, e.Live); e.Live = null; e.Start = -1f;
                        }
                        break;
                    }
                    // Closes the previous occurrence before the next starts; End ignores null.
                    End(e, e.Live); e.Live = null;
                    // Counts every scheduled occurrence, even one skipped while catching up, so
                    // the layout seed depends only on how many came before.
                    e.Index++;
                    e.Start = e.Next;
                    // Each line's own clock resumes EveryMin to EveryMax seconds after its
                    // last one ENDED.
                    e.Next = e.Start + ev.Duration + e.Timeline.Range(ev.EveryMin, ev.EveryMax);
                }

                // Nothing scheduled yet, or the scheduled start is still ahead.
                if (e.Start < 0f || t < e.Start) continue;
                // Progress runs from 0 to 1 over Duration; the 0.01 floor avoids dividing by zero
                // for a zero-length event.
                var progress = Mathf.Clamp01((t - e.Start) / Mathf.Max(.01f, ev.Duration));
                if (e.Live == null)
                {
                    // When retired, no new occurrence is begun; an occurrence already live keeps
                    // playing.
                    if (_retired) continue;
                    // Begin returns null when there is no main camera or no free band. An empty
                    // Occurrence stands in so Begin is not retried every frame.
                    e.Live = Begin(e, e.Index) ?? new Occurrence();
                }

                // An empty Occurrence has no Root, so it never plays.
                if (e.Live.Root != null) Play(e, e.Live, t - e.Start, progress);
            }

            // Celebration extras play at real time.
            var now = Time.time;
            // Walks backwards so RemoveAt does not skip the next extra.
            for (var j = _extras.Count - 1; j >= 0; j--)
            {
                var x = _extras[j]; var age = now - x.Start;
                // A later gust of a fast celebration waits here until its start time.
                if (age < 0f) continue;
                if (age >= x.Line.Event.Duration)
                {
                    // A celebration that ended goes back to the pool.
                    End(x.Line, x.Live); _extras.RemoveAt(j); continue;
                }
                // Begin with celebrate set puts it in the upper band when there is one, and scales
                // it up.
                if (x.Live == null) x.Live = Begin(x.Line, x.Index, true) ?? new Occurrence();
                if (x.Live.Root != null)
                    Play(x.Line, x.Live, age, Mathf.Clamp01(age / Mathf.Max(.01f, x.Line.Event.Duration)));
            }
        }

        /// <summary>
        /// Reuses a pooled root when there is one and otherwise builds a new one; either way it
        /// comes back active.
        /// </summary>
        private GameObject Take(Line l)
        {
            var root = l.Pool.Count > 0 ? l.Pool.Pop() : Prewarm(l);
            root.SetActive(true);
            return root;
        }

        /// <summary>
        /// Disables every streak and empties every burst, so a reused root shows nothing from its
        /// last use. Models are hidden later, by Begin.
        /// </summary>
        private void Give(Line l, GameObject root)
        {
            // A null root is ignored.
            if (root == null) return;
            foreach (var r in root.GetComponentsInChildren<LineRenderer>(true)) r.enabled = false;
            foreach (var ps in root.GetComponentsInChildren<ParticleSystem>(true))
                ps.SetParticles(Array.Empty<ParticleSystem.Particle>(), 0);
            root.SetActive(false);
            l.Pool.Push(root);
        }

        /// <summary>
        /// Only an occurrence that holds a root returns anything to the pool.
        /// </summary>
        private void End(Line l, Occurrence o)
        {
            if (o != null && o.Root != null) Give(l, o.Root);
        }

        /// <summary>
        /// Builds an inactive child root. Models, burst and streak children get fixed names, so
        /// ModelAt, BurstAt and StreakAt can find them by name later.
        /// </summary>
        private GameObject Prewarm(Line l)
        {
            var ev = l.Event;
            var root = new GameObject("Event_" + ev.Kind);
            root.transform.SetParent(transform, false);
            root.SetActive(false);
            if (ev.Prefab != null)
            {
                // A flock needs one model per bird; every other path uses one.
                var models = ev.Path == "flock" ? Mathf.Max(ev.CountMax, DefaultFlock) : 1;
                for (var i = 0; i < models; i++) ModelAt(root, ev.Prefab, i);
            }
            if (ev.Sprite != null || ev.Trail != null)
            {
                // The burst can hold at least 64 sparks; BurstAt grows this later when a layout
                // needs more.
                BurstAt(root, ev.Sprite != null ? ev.Sprite : ev.Trail, Mathf.Max(64, ev.CountMax));
                // A streak event gets one streak per CountMax, at least one; other paths get one.
                for (var i = 0; i < Mathf.Max(1, ev.Path == "streak" ? ev.CountMax : 1); i++)
                {
                    // Each streak has a core and a halo, named by index so Streaks finds the same
                    // pair.
                    StreakAt(root, "Streak" + i, ev.Sprite ?? ev.Trail, 1f);
                    StreakAt(root, "Halo" + i, ev.Sprite ?? ev.Trail, 1f);
                }
            }
            return root;
        }

        /// <summary>
        /// Finds the model by its indexed name and reactivates it, or instantiates the prefab under
        /// the root.
        /// </summary>
        private static Transform ModelAt(GameObject root, GameObject prefab, int i)
        {
            var name = "Model" + i;
            var found = root.transform.Find(name);
            if (found != null) { found.gameObject.SetActive(true); return found; }
            var go = Instantiate(prefab, root.transform, false);
            go.name = name;
            // A bird does not throw a shadow.
            foreach (var r in go.GetComponentsInChildren<Renderer>(true))
            {
                // Light probes are off as well, so the model is lit without probe sampling.
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            }
            return go.transform;
        }

        /// <summary>
        /// Finds or creates a named LineRenderer. Material and width are set on every call, so a
        /// reused streak takes the caller's values.
        /// </summary>
        private static LineRenderer StreakAt(GameObject root, string name, Material m, float width)
        {
            var existing = root.transform.Find(name);
            LineRenderer r;
            if (existing != null) r = existing.GetComponent<LineRenderer>();
            else
            {
                var go = new GameObject(name);
                go.transform.SetParent(root.transform, false);
                r = go.AddComponent<LineRenderer>();
                // Positions are relative to the root, which sits at this component's origin, so
                // they match the local points from Local.
                r.useWorldSpace = false;
                // Two points: the tail, then the head.
                r.positionCount = 2;
                r.textureMode = LineTextureMode.Stretch;
                // View alignment keeps the ribbon facing the camera.
                r.alignment = LineAlignment.View;
                r.numCapVertices = 0;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false; r.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                // Starts hidden; Play enables it.
                r.enabled = false;
            }
            r.sharedMaterial = m; r.widthMultiplier = width;
            return r;
        }

        /// <summary>
        /// Finds or creates the burst system, whose sparks are positioned by hand each frame.
        /// </summary>
        private static ParticleSystem BurstAt(GameObject root, Material m, int n)
        {
            var existing = root.transform.Find("Burst");
            ParticleSystem ps;
            if (existing != null) ps = existing.GetComponent<ParticleSystem>();
            else
            {
                var go = new GameObject("Burst"); go.transform.SetParent(root.transform, false);
                // Kept inactive while it is configured, then activated and paused.
                go.SetActive(false);
                ps = go.AddComponent<ParticleSystem>();
                var main = ps.main;
                main.playOnAwake = false; main.loop = false; main.simulationSpace = ParticleSystemSimulationSpace.Local;
                main.startLifetime = 1000f;   // and none dies on its own: our step decides that
                var em = ps.emission; em.enabled = false;   // the sparks are placed by hand, never emitted
                var pr = go.GetComponent<ParticleSystemRenderer>();
                pr.renderMode = ParticleSystemRenderMode.Billboard;
                pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                pr.receiveShadows = false; pr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
                pr.maxParticleSize = .5f;
                // Paused so the system never simulates; SetParticles alone moves the sparks.
                go.SetActive(true); ps.Pause();
            }
            // Capacity only grows, so n sparks fit; it is never reduced.
            var mainModule = ps.main; if (mainModule.maxParticles < n) mainModule.maxParticles = n;
            // The material is set every call, so a reused burst takes the caller's.
            ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = m;
            // A reused, active system is paused again in case it was left running.
            if (ps.gameObject.activeInHierarchy && !ps.isPaused) ps.Pause();
            return ps;
        }

        /// <summary>The four free bands of the viewport (above, below, left, right, as BandNames), each
        /// the largest rectangle whose grid rays miss the board, the ledge and the island; a band too small
        /// to stage in is Rect.zero. Depth is the distance at which events are placed.</summary>
        public static Rect[] Bands(Camera cam, Transform board, int w, int h, float wide, float low, out float depth)
        {
            // Boxes in board space: cells span -0.5 to w - 0.5. The board box extends by
            // BoardMargin and up to BoardCoverTop, and the ledge box is wider by wide on each side
            // but lower.
            var boardLo = new Vector3(-.8f, -.6f, -.8f);
            var boardHi = new Vector3(w - .5f + BoardMargin, BoardCoverTop, h - .5f + BoardMargin);
            var ledgeLo = new Vector3(-.5f - wide, -.6f, -.5f - wide);
            var ledgeHi = new Vector3(w - .5f + wide, LedgeCoverTop, h - .5f + wide);
            for (var u = 0; u < GridU; u++)
            {
                for (var v = 0; v < GridV; v++)
                {
                    // Each ray goes through a cell's centre: u 0 sits at viewport x 0.5 / 32,
                    // about 0.016.
                    var ray = cam.ViewportPointToRay(new Vector3((u + .5f) / GridU, (v + .5f) / GridV, 0f));
                    // Ray moved into board space so the boxes can be tested axis-aligned.
                    var o = board.InverseTransformPoint(ray.origin);
                    var d = board.InverseTransformDirection(ray.direction);
                    _free[u, v] = !HitsBox(o, d, boardLo, boardHi) && !HitsBox(o, d, ledgeLo, ledgeHi) &&
                                  !HitsIsland(o, d, w, h, wide, low);
                }
            }
            // Events are placed at the camera's distance to the board's centre cell, but never
            // nearer than 8.
            depth = Mathf.Max(8f, cam.WorldToViewportPoint(board.TransformPoint(new Vector3((w - 1) * .5f, 0f, (h - 1) * .5f))).z);
            // Above and below keep 5% from the sides and stay within 3% of top and bottom. Left
            // and right keep 2% from the sides, stay below the top 5%, and keep clear of the
            // bottom 15%.
            var bands = new[]
            {
                Clip(Along(true, true), .05f, .03f, .95f, .97f),
                Clip(Along(true, false), .05f, .03f, .95f, .97f),
                Clip(Along(false, true), .02f, .15f, .98f, .95f),
                Clip(Along(false, false), .02f, .15f, .98f, .95f),
            };
            // A band smaller than MinRegion is dropped to Rect.zero.
            for (var i = 0; i < bands.Length; i++)
                if (Area(bands[i]) < MinRegion) bands[i] = Rect.zero;
            return bands;
        }

        // The largest rectangle of free cells reaching in from one edge of the viewport.
        private static Rect Along(bool horizontal, bool first)
        {
            // first means the top edge for horizontal bands and the left edge for vertical ones.
            var along = horizontal ? GridU : GridV;
            var across = horizontal ? GridV : GridU;
            for (var k = 0; k < along; k++)
            {
                // Counts consecutive free cells from the edge inward, stopping at the first
                // blocked cell.
                var run = 0;
                for (var m = 0; m < across; m++)
                {
                    var free = horizontal ? _free[k, first ? GridV - 1 - m : m] : _free[first ? m : GridU - 1 - m, k];
                    if (!free) break;
                    run++;
                }
                _run[k] = run;
            }

            // Finds the largest rectangle under the runs by trying every span of columns and
            // taking its smallest run. Example runs 3, 3, 1, 4: columns 0 to 1 give area 6, which
            // wins; ties keep the first found.
            var from = 0; var to = -1; var reach = 0; var best = 0f;
            for (var a = 0; a < along; a++)
            {
                var least = int.MaxValue;
                for (var b = a; b < along; b++)
                {
                    least = Mathf.Min(least, _run[b]);
                    // A zero run blocks any span that contains it.
                    if (least == 0) break;
                    var area = (float)(b - a + 1) * least;
                    if (area > best) { best = area; from = a; to = b; reach = least; }
                }
            }
            // No free cell at the edge at all.
            if (to < 0) return Rect.zero;

            // Converts grid cells to viewport fractions: columns 0 to 1 of 32 give 0 to 0.0625,
            // and a reach of 3 of 18 rows gives a depth of about 0.167.
            var lo = (float)from / along;
            var hi = (float)(to + 1) / along;
            var depth = (float)reach / across;
            if (horizontal)
                return first ? Rect.MinMaxRect(lo, 1f - depth, hi, 1f) : Rect.MinMaxRect(lo, 0f, hi, depth);
            return first ? Rect.MinMaxRect(0f, lo, depth, hi) : Rect.MinMaxRect(1f - depth, lo, 1f, hi);
        }

        /// <summary>
        /// Insets by 0.02 each side that does not touch the viewport edge, then clamps to the given
        /// limits. Example: (0, 0.8)-(0.5, 1) with the above limits becomes (0.05, 0.82)-(0.48,
        /// 0.97).
        /// </summary>
        private static Rect Clip(Rect r, float x0, float y0, float x1, float y1)
        {
            if (r.width <= 0f || r.height <= 0f) return Rect.zero;
            var xMin = Mathf.Max(r.xMin + (r.xMin > 0f ? .02f : 0f), x0);
            var xMax = Mathf.Min(r.xMax - (r.xMax < 1f ? .02f : 0f), x1);
            var yMin = Mathf.Max(r.yMin + (r.yMin > 0f ? .02f : 0f), y0);
            var yMax = Mathf.Min(r.yMax - (r.yMax < 1f ? .02f : 0f), y1);
            // The negated form also returns Rect.zero when a bound is NaN.
            if (!(xMax > xMin) || !(yMax > yMin)) return Rect.zero;
            return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
        }

        // The island under the ledge, tapering as it goes down, in slices.
        private static bool HitsIsland(Vector3 o, Vector3 d, int w, int h, float wide, float low)
        {
            // No island when it has no depth below IslandTop, or when the ray does not point
            // downward.
            if (low <= IslandTop || d.y >= -1e-5f) return false;
            var cx = (w - 1) * .5f;
            var cz = (h - 1) * .5f;
            var hx = w * .5f + wide;
            var hz = h * .5f + wide;
            for (var s = 1; s <= IslandSlices; s++)
            {
                var f = s / (float)IslandSlices;
                // Slice heights go from just below -0.6 down to -0.6 - (low - IslandTop); the 0.75
                // power spaces them closer near the bottom.
                var y = -.6f - (low - IslandTop) * Mathf.Pow(f, .75f);
                // Half-size scale shrinks from 0.98 at the first slice to 0 at the last.
                var shrink = 1.12f * (1f - f);
                // Where the ray meets this slice's height; crossings behind the origin are
                // skipped.
                var t = (y - o.y) / d.y;
                if (t <= 0f) continue;
                var px = o.x + d.x * t - cx;
                var pz = o.z + d.z * t - cz;
                // A hit anywhere inside the slice's shrunken rectangle counts as the island.
                if (Mathf.Abs(px) <= hx * shrink && Mathf.Abs(pz) <= hz * shrink) return true;
            }
            return false;
        }

        /// <summary>
        /// Slab test against an axis-aligned box. tMin starts at 0, so boxes wholly behind the
        /// origin do not count; on an axis the ray is parallel to, the origin must lie within the
        /// slab.
        /// </summary>
        private static bool HitsBox(Vector3 o, Vector3 d, Vector3 lo, Vector3 hi)
        {
            var tMin = 0f;
            var tMax = float.MaxValue;
            for (var i = 0; i < 3; i++)
            {
                var origin = o[i];
                var dir = d[i];
                if (Mathf.Abs(dir) < 1e-8f)
                {
                    if (origin < lo[i] || origin > hi[i]) return false;
                    continue;
                }
                var t0 = (lo[i] - origin) / dir;
                var t1 = (hi[i] - origin) / dir;
                if (t0 > t1) { var swap = t0; t0 = t1; t1 = swap; }
                tMin = Mathf.Max(tMin, t0);
                tMax = Mathf.Min(tMax, t1);
                if (tMin > tMax) return false;
            }
            return true;
        }

        // Picks a band weighted by its area; a celebration takes the upper band when there is one.
        private bool Region(Camera cam, SceneryLayout.Rng rng, bool celebrate, out Rect band, out float depth, out bool wide)
        {
            // Recomputed on every Begin from the camera's current view.
            var bands = Bands(cam, transform, _w, _h, _wide, _low, out depth);
            band = default;
            // The celebration band, above, is a wide band.
            wide = true;
            // A celebration takes the upper band whenever it has area; otherwise it is picked like
            // any other event.
            if (celebrate && Area(bands[0]) > 0f) { band = bands[0]; return true; }
            var total = 0f;
            foreach (var r in bands) total += Area(r);
            // No free band: Begin gives up.
            if (total <= 0f) return false;
            // Picks by area. Example: areas 0.2, 0, 0.1, 0.1 and a pick of 0.25: band 0 leaves
            // 0.05, band 1 is skipped, and band 2 (left) brings it to or below zero.
            var pick = rng.Value() * total;
            for (var i = 0; i < bands.Length; i++)
            {
                var area = Area(bands[i]);
                if (area <= 0f) continue;
                band = bands[i];
                // Indices 0 and 1 are above and below, where paths cross sideways.
                wide = i < 2;
                if ((pick -= area) <= 0f) break;
            }
            return true;
        }

        /// <summary>
        /// Treats an empty or inverted Rect as zero area.
        /// </summary>
        private static float Area(Rect r)
            => r.width > 0f && r.height > 0f ? r.width * r.height : 0f;

        /// <summary>
        /// A viewport point at the given distance, turned into this component's local space.
        /// </summary>
        private Vector3 Local(Camera cam, float u, float v, float depth)
            => transform.InverseTransformPoint(cam.ViewportToWorldPoint(new Vector3(u, v, depth)));

        /// <summary>
        /// The layout Rng comes from the line's seed and the occurrence index, so the same
        /// occurrence always lays out the same way.
        /// </summary>
        private Occurrence Begin(Line l, int index, bool celebrate = false)
        {
            var cam = Camera.main;
            var rng = new SceneryLayout.Rng(l.Seed ^ (15111065706836454659ul * (ulong)(index + 1)));
            // Checked before Take, so a failed placement takes no root from the pool.
            if (cam == null || !Region(cam, rng, celebrate, out var band, out var depth, out var wide)) return null;

            var ev = l.Event;
            var scale = celebrate ? CelebrateScale : 1f;
            var o = new Occurrence { Root = Take(l) };
            // Camera axes in local space for aligning offsets with the screen.
            o.Up = transform.InverseTransformDirection(cam.transform.up);
            o.Right = transform.InverseTransformDirection(cam.transform.right);
            // Falls back to white when no colours are authored.
            var colours = ev.Colours != null && ev.Colours.Length != 0 ? ev.Colours : new[] { Color.white };
            // The band's height and width in local units at the placement depth.
            var bandHeight = Vector3.Distance(Local(cam, .5f, band.yMin, depth), Local(cam, .5f, band.yMax, depth));
            var bandWidth = Vector3.Distance(Local(cam, band.xMin, .5f, depth), Local(cam, band.xMax, .5f, depth));
            // Sizes scale with distance: at depth 30 one unit is 1, and at depth 15 it is 0.5.
            var unit = depth / 30f;

            // A pooled root may still have models shown from its last use, so all are hidden here
            // and each case reactivates the ones it needs.
            for (var i = 0; i < o.Root.transform.childCount; i++)
            {
                var child = o.Root.transform.GetChild(i);
                if (child.name.StartsWith("Model", StringComparison.Ordinal)) child.gameObject.SetActive(false);
            }

            switch (ev.Path)
            {
                case "rise":
                {
                    // Launches within the middle 70% of the band's width.
                    var x = Mathf.Lerp(band.xMin + .15f * band.width, band.xMax - .15f * band.width, rng.Value());
                    // Starts 0.1 of the band's height above its bottom (0.4 - 0.3), and opens at
                    // 65 to 85% of its height.
                    var from = band.yMin + .4f * band.height;
                    var to = band.yMin + Mathf.Lerp(.65f, .85f, rng.Value()) * band.height;
                    o.A = Local(cam, x, from - .3f * band.height, depth);
                    o.B = Local(cam, x, to, depth);
                    // With sparks the climb takes 0.6 to 0.8 s; with only a trail it takes 80% of
                    // the duration.
                    o.Rise = ev.Sprite != null ? Mathf.Lerp(.6f, .8f, rng.Value()) : .8f * ev.Duration;
                    o.BurstColour = Vivid(colours[rng.Range(0, colours.Length)]);
                    // The burst's radius is capped so it fits the band: at most 45%, or 60% when
                    // celebrating, of the band's height.
                    o.Radius = Mathf.Min(Mathf.Lerp(3.5f, 5.5f, rng.Value()) * scale, (celebrate ? .6f : .45f) * bandHeight);
                    // A trail that leads a burst is drawn thinner than one that stands alone.
                    if (ev.Trail != null)
                        Streaks(o, 1, ev.Trail, (ev.Sprite == null ? .35f : .2f) * unit * Mathf.Sqrt(scale), false);
                    // About 120 to 200 sparks, times the scale, spread over a sphere.
                    if (ev.Sprite != null)
                        Sparks(o, ev.Sprite, Mathf.RoundToInt(rng.Range(120, 201) * scale), rng, unit,
                            .35f * Mathf.Sqrt(scale), .6f * Mathf.Sqrt(scale), true);
                    break;
                }
                case "cross":
                {
                    // Without a prefab the occurrence keeps its root but has no Model, so Play
                    // does nothing.
                    if (ev.Prefab == null) break;
                    o.Model = ModelAt(o.Root, ev.Prefab, 0);
                    var leftToRight = rng.Value() < .5f;
                    var y = band.yMin + Mathf.Lerp(.45f, .75f, rng.Value()) * band.height;
                    // A wide band is crossed horizontally from 0.1 outside one side to 0.1 outside
                    // the other.
                    if (wide)
                    {
                        o.A = Local(cam, leftToRight ? band.xMin - .1f : band.xMax + .1f, y, depth);
                        o.B = Local(cam, leftToRight ? band.xMax + .1f : band.xMin - .1f, y, depth);
                    }
                    else
                    {
                        // A side band is crossed upward through its centre.
                        var x = band.center.x;
                        o.A = Local(cam, x, band.yMin - .1f, depth);
                        o.B = Local(cam, x, band.yMax + .15f, depth);
                    }
                    // Fits 60% of the band's smaller side over the model's larger extent, capped
                    // at the scale. Example: 4 by 10 units and Size (2, 1) give 0.6 * 4 / 2 = 1.2,
                    // capped to 1.
                    var size = Mathf.Min(scale, .6f * scale * Mathf.Min(bandHeight, bandWidth) /
                                                Mathf.Max(.1f, Mathf.Max(ev.Size.y, ev.Size.x)));
                    o.Model.localScale = Vector3.one * size;
                    // Faces opposite the camera's up projected onto the ground plane.
                    var flat = new Vector3(o.Up.x, 0f, o.Up.z);
                    o.Model.localRotation = Quaternion.LookRotation(-flat.normalized, Vector3.up);
                    o.Bob = ev.BobAmp;
                    break;
                }
                case "flock":
                {
                    if (ev.Prefab == null) break;
                    var leftToRight = rng.Value() < .5f;
                    var y = band.yMin + Mathf.Lerp(.4f, .7f, rng.Value()) * band.height;
                    if (wide)
                    {
                        o.A = Local(cam, leftToRight ? band.xMin - .08f : band.xMax + .08f, y, depth);
                        o.B = Local(cam, leftToRight ? band.xMax + .08f : band.xMin - .08f,
                            y + Mathf.Lerp(-.1f, .1f, rng.Value()) * band.height, depth);
                    }
                    else
                    {
                        var x = band.center.x;
                        o.A = Local(cam, x, band.yMin - .08f, depth);
                        o.B = Local(cam, x + Mathf.Lerp(-.1f, .1f, rng.Value()) * band.width, band.yMax + .1f, depth);
                    }
                    // Bird size and flock spread follow the band's smaller side.
                    var span = Mathf.Min(bandHeight, bandWidth);
                    var modelSize = Mathf.Max(.1f, Mathf.Max(ev.Size.x, ev.Size.z));
                    // Forward follows the path and up points at the camera, so the birds show
                    // their backs to the viewer.
                    var heading = (o.B - o.A).normalized;
                    var toCamera = -transform.InverseTransformDirection(cam.transform.forward);
                    var facing = Quaternion.LookRotation(heading, toCamera);
                    // Without an authored CountMax the Rng picks a count from 6 upward.
                    var count = ev.CountMax > 0 ? rng.Range(Mathf.Max(1, ev.CountMin), ev.CountMax + 1) : rng.Range(6, 10);
                    o.Flock = new Transform[count];
                    o.Wings = new Transform[count];
                    o.FlockOffset = new Vector3[count];
                    o.FlockPhase = new float[count];
                    // The flock spreads over 12% of the band's smaller side, times the scale.
                    o.Radius = .12f * span * scale;
                    for (var i = 0; i < count; i++)
                    {
                        var bird = ModelAt(o.Root, ev.Prefab, i);
                        // Each bird takes 6 to 9% of that side, divided by the model's extent.
                        bird.localScale = Vector3.one * (rng.Range(.06f, .09f) * span / modelSize * scale);
                        bird.localRotation = facing;
                        o.Flock[i] = bird;
                        // May be null; Play then skips the flap.
                        o.Wings[i] = bird.Find("Sway");
                        // Spread 1.4 radii across and 1 radius up, and trailing up to 1.5 radii
                        // behind the heading.
                        o.FlockOffset[i] = o.Right * rng.Range(-1f, 1f) * o.Radius * 1.4f
                                         + o.Up * rng.Range(-1f, 1f) * o.Radius
                                         - heading * rng.Range(0f, 1.5f) * o.Radius;
                        // Random phase so wobble and flap differ between birds.
                        o.FlockPhase[i] = rng.Range(0f, Mathf.PI * 2f);
                    }
                    break;
                }
                case "gust":
                case "flash":
                {
                    if (ev.Sprite == null) break;
                    var flash = ev.Path == "flash";
                    // Defaults to 8 sparks for a flash and 24 for a gust.
                    var count = ev.CountMax > 0
                        ? rng.Range(Mathf.Max(1, ev.CountMin), ev.CountMax + 1)
                        : flash ? 8 : 24;
                    // Grows with the square root of the scale: at 1.6, 24 sparks become 30.
                    count = Mathf.RoundToInt(count * Mathf.Sqrt(scale));
                    var x = Mathf.Lerp(band.xMin + .2f * band.width, band.xMax - .2f * band.width, rng.Value());
                    var y = band.yMin + Mathf.Lerp(.3f, .6f, rng.Value()) * band.height;
                    o.A = Local(cam, x, y, depth);
                    // The cloud spans a fraction of the band's smaller side, with the scale capped
                    // at 1.3.
                    o.Radius = (flash ? .35f : .18f) * Mathf.Min(bandHeight, bandWidth) * Mathf.Min(scale, 1.3f);
                    // Drifts about half the band's smaller side over the event, with the duration
                    // floored at 0.5 s.
                    o.Speed = .5f * Mathf.Min(bandHeight, bandWidth) / Mathf.Max(.5f, ev.Duration);
                    // The drift's side: white drifts right, black left.
                    o.Head = rng.Value() < .5f ? Color.white : Color.black;
                    // Without the sphere option, SparkDir stays zero; positions come from
                    // SparkPos.
                    Sparks(o, ev.Sprite, count, rng, unit, ev.SizeMin * Mathf.Sqrt(scale), ev.SizeMax * Mathf.Sqrt(scale), false);
                    for (var i = 0; i < count; i++)
                    {
                        var c = colours[rng.Range(0, colours.Length)];
                        o.SparkColour[i] = flash ? Bright(c) : c;
                        // Sparks sit inside a box 1.3 radii wide and 0.8 tall around A.
                        o.SparkPos[i] = o.Right * rng.Range(-1f, 1f) * o.Radius * 1.3f + o.Up * rng.Range(-1f, 1f) * o.Radius * .8f;
                    }
                    break;
                }
                default:
                {
                    if (ev.Sprite == null) break;
                    // One streak unless CountMin and CountMax are authored.
                    var count = ev.CountMax > 0 ? rng.Range(Mathf.Max(1, ev.CountMin), ev.CountMax + 1) : 1;
                    Streaks(o, count, ev.Sprite, 1f, true);
                    // Head takes the first colour at full brightness, and the tail the second
                    // colour when there is one.
                    o.Head = Bright(colours[0]);
                    o.Tail = colours.Length > 1 ? colours[1] : colours[0];
                    for (var i = 0; i < count; i++)
                    {
                        // All streaks of one occurrence shoot the same way as the first.
                        var side = rng.Value() < .5f ? 1f : -1f;
                        // Streaks after the first take their side from the sign of the first
                        // streak's travel along Right.
                        if (i > 0) side = Mathf.Sign(Vector3.Dot(o.LineB[0] - o.LineA[0], o.Right));
                        // Falls 15 to 35 degrees below horizontal.
                        var angle = Mathf.Lerp(15f, 35f, rng.Value()) * Mathf.Deg2Rad;
                        // Starts on the side it leaves from: a rightward streak begins between the
                        // band's left edge and its centre.
                        var x = side > 0f
                            ? Mathf.Lerp(band.xMin, band.center.x, rng.Value())
                            : Mathf.Lerp(band.center.x, band.xMax, rng.Value());
                        var y = band.yMin + Mathf.Lerp(.55f, .95f, rng.Value()) * band.height;
                        o.LineA[i] = Local(cam, x, y, depth);
                        // Sideways by cos of the angle and down by its sine, in screen axes.
                        var dir = (o.Right * (side * Mathf.Cos(angle)) - o.Up * Mathf.Sin(angle)).normalized;
                        // One streak lasts the whole event; several last at most 1.2 s each.
                        var span = count == 1 ? ev.Duration : Mathf.Min(ev.Duration, 1.2f);
                        o.LineSpan[i] = span;
                        // Delays keep each streak inside the event: duration 3 and span 1.2 give
                        // delays from 0 to 1.8.
                        o.LineDelay[i] = count == 1 ? 0f : rng.Range(0f, ev.Duration - span);
                        var speed = Mathf.Lerp(5f, 8f, rng.Value()) * Mathf.Max(1f, unit);
                        // Travels 5 to 8 units per second, times at least 1, over its span.
                        o.LineB[i] = o.LineA[i] + dir * speed * span;
                        o.LineLength[i] = Mathf.Lerp(6f, 11f, rng.Value()) * Mathf.Max(1f, unit) * Mathf.Sqrt(scale);
                        o.LineWidth[i] = Mathf.Lerp(.45f, .6f, rng.Value()) * unit * scale;
                        // Widths set here override those that StreakAt gave in Streaks.
                        o.Lines[i].widthMultiplier = o.LineWidth[i];
                        o.Halos[i].widthMultiplier = o.LineWidth[i] * HaloWidth;
                    }
                    break;
                }
            }
            return o;
        }

        /// <summary>
        /// Allocates the per-streak arrays and finds the named streaks. Without halo, each Halos
        /// entry stays null, which Play checks.
        /// </summary>
        private void Streaks(Occurrence o, int n, Material m, float width, bool halo)
        {
            o.Lines = new LineRenderer[n];
            o.Halos = new LineRenderer[n];
            o.LineA = new Vector3[n];
            o.LineB = new Vector3[n];
            o.LineDelay = new float[n];
            o.LineSpan = new float[n];
            o.LineLength = new float[n];
            o.LineWidth = new float[n];
            for (var i = 0; i < n; i++)
            {
                // sortingOrder 1 sorts the core after renderers left at 0, such as its halo.
                o.Lines[i] = StreakAt(o.Root, "Streak" + i, m, width);
                o.Lines[i].sortingOrder = 1;
                if (halo) o.Halos[i] = StreakAt(o.Root, "Halo" + i, m, width * HaloWidth);
            }
        }

        /// <summary>
        /// Allocates the per-spark arrays and fills each spark's random phase, speed, size and
        /// spin; Play moves them.
        /// </summary>
        private void Sparks(Occurrence o, Material m, int n, SceneryLayout.Rng rng, float unit, float sizeMin, float sizeMax, bool sphere)
        {
            o.Burst = BurstAt(o.Root, m, n);
            o.Sparks = new ParticleSystem.Particle[n];
            o.SparkDir = new Vector3[n];
            o.SparkPos = new Vector3[n];
            o.SparkPhase = new float[n];
            o.SparkSpeed = new float[n];
            o.SparkSize = new float[n];
            o.SparkSpin = new float[n];
            o.SparkColour = new Color[n];
            for (var i = 0; i < n; i++)
            {
                if (sphere)
                {
                    // A direction on the sphere, a little short of its surface.
                    var z = rng.Range(-1f, 1f);
                    // With z and angle uniform, the point (r cos a, z, r sin a) is uniform on the
                    // unit sphere.
                    var a = rng.Range(0f, Mathf.PI * 2f);
                    var r = Mathf.Sqrt(1f - z * z);
                    // Each direction is scaled to 75 to 100% of the radius.
                    o.SparkDir[i] = new Vector3(r * Mathf.Cos(a), z, r * Mathf.Sin(a)) * rng.Range(.75f, 1f);
                }
                o.SparkPhase[i] = rng.Range(0f, Mathf.PI * 2f);
                o.SparkSpeed[i] = rng.Range(.7f, 1.3f);
                // Size comes from the given range times unit, so it follows the placement
                // distance.
                o.SparkSize[i] = rng.Range(sizeMin, sizeMax) * unit;
                o.SparkSpin[i] = rng.Range(-180f, 180f);
                o.Sparks[i].startSize = o.SparkSize[i];
                // A lifetime equal to the system's own means no spark expires while shown.
                o.Sparks[i].remainingLifetime = o.Sparks[i].startLifetime = 1000f;
                o.Sparks[i].rotation3D = Vector3.zero;
            }
        }

        /// <summary>
        /// Sets the frame from age and progress alone, so an occurrence needs no state beyond what
        /// Begin stored.
        /// </summary>
        private void Play(Line l, Occurrence o, float age, float progress)
        {
            var ev = l.Event;
            // Stays 1 until the last 0.3 s, then falls to 0: 0.15 s before the end it is 0.5.
            var fadeOut = Mathf.Clamp01((ev.Duration - age) / .3f);
            switch (ev.Path)
            {
                case "rise":
                {
                    var cream = new Color(.965f, .922f, .827f);
                    var climb = Mathf.Clamp01(age / o.Rise);
                    // Eases out: at half the climb time the head is three quarters of the way up.
                    var head = Vector3.Lerp(o.A, o.B, 1f - (1f - climb) * (1f - climb));
                    if (o.Lines != null)
                    {
                        // The trail shows only while climbing, from 55% of the way between start
                        // and head up to the head, transparent at its back.
                        var on = climb < 1f;
                        o.Lines[0].enabled = on;
                        if (on)
                        {
                            o.Lines[0].SetPosition(0, Vector3.Lerp(o.A, head, .55f));
                            o.Lines[0].SetPosition(1, head);
                            o.Lines[0].startColor = new Color(cream.r, cream.g, cream.b, 0f);
                            o.Lines[0].endColor = new Color(cream.r, cream.g, cream.b, .9f);
                        }
                    }
                    if (o.Burst == null) return;
                    var since = age - o.Rise;
                    var n = o.Sparks.Length;
                    // Before the burst opens, no sparks are shown.
                    if (since < 0f) { o.Burst.SetParticles(o.Sparks, 0); return; }
                    // Spread rises toward 1/1.5, so sparks reach R * (1 - e^(-1.5 * since)): about
                    // 0.78 R after one second.
                    var spread = (1f - Mathf.Exp(-1.5f * since)) / 1.5f;
                    // The fade runs over what is left after the climb, at least 0.3 s.
                    var left = Mathf.Max(.3f, ev.Duration - o.Rise);
                    var p = Mathf.Clamp01(since / left);
                    // Colour shifts to cream with the cube of progress, so mostly near the end.
                    var colour = Color.Lerp(o.BurstColour, cream, p * p * p);
                    // Fades as 1 - p squared, held at 0.2 or more of fadeOut until the burst
                    // itself has faded.
                    colour.a = (1f - p * p) * Mathf.Min(1f, fadeOut + .2f);
                    for (var i = 0; i < n; i++)
                    {
                        // Sparks sag by 0.15 times since squared, like falling.
                        o.Sparks[i].position = o.B + o.SparkDir[i] * (o.Radius * 1.5f * spread) - Vector3.up * (.15f * since * since);
                        o.Sparks[i].startColor = colour;
                    }
                    o.Burst.SetParticles(o.Sparks, n);
                    return;
                }
                case "cross":
                {
                    if (o.Model == null) return;
                    // Straight line from A to B over the duration.
                    var pos = Vector3.Lerp(o.A, o.B, progress);
                    // Bobs up and down with the authored period and amplitude.
                    if (ev.BobPeriod > 0f) pos += Vector3.up * (o.Bob * Mathf.Sin(Mathf.PI * 2f * age / ev.BobPeriod));
                    o.Model.localPosition = pos;
                    return;
                }
                case "flock":
                {
                    if (o.Flock == null) return;
                    // Flock centre moves from A to B over the duration.
                    var centre = Vector3.Lerp(o.A, o.B, progress);
                    for (var i = 0; i < o.Flock.Length; i++)
                    {
                        var phase = o.FlockPhase[i];
                        // Each bird wobbles up and sideways at two rates, offset by its phase.
                        var wobble = o.Up * (.35f * o.Radius * Mathf.Sin(age * 5.5f + phase))
                                   + o.Right * (.2f * o.Radius * Mathf.Sin(age * 3.1f + 2f * phase));
                        o.Flock[i].localPosition = centre + o.FlockOffset[i] + wobble;
                        if (o.Wings[i] != null)
                            o.Wings[i].localScale = new Vector3(.35f + .65f * Mathf.Abs(Mathf.Cos(Mathf.PI * age / FlapSeconds + phase)), 1f, 1f);
                    }
                    return;
                }
                case "gust":
                case "flash":
                {
                    if (o.Burst == null) return;
                    var flash = ev.Path == "flash";
                    var n = o.Sparks.Length;
                    // Fades in over 0.3 s.
                    var fadeIn = Mathf.Clamp01(age / .3f);
                    // A red channel above 0.5 (white) drifts right, black left.
                    var side = o.Head.r > .5f ? 1f : -1f;
                    for (var i = 0; i < n; i++)
                    {
                        var phase = o.SparkPhase[i];
                        var speed = o.SparkSpeed[i];
                        var pos = o.A + o.SparkPos[i];
                        var size = o.SparkSize[i];
                        float alpha;
                        if (flash)
                        {
                            // The sine raised to the 6th power makes short blinks. Over progress 0
                            // to 1 it passes through 1.7 to 2.3 half-cycles, depending on the
                            // spark's speed.
                            var s = Mathf.Sin(Mathf.PI * (progress * (1f + speed) + phase / Mathf.PI));
                            alpha = Mathf.Pow(Mathf.Max(0f, s), 6f);
                            // A blinking spark grows from half to full size as its alpha rises.
                            size *= .5f + .5f * alpha;
                        }
                        else
                        {
                            // Drift picks the motion: side moves sideways, wander sways in place,
                            // anything else rises.
                            switch (ev.Drift)
                            {
                                case "side":
                                    pos += o.Right * (side * o.Speed * speed * age) + o.Up * (.15f * o.Radius * Mathf.Sin(age * 2.3f * speed + phase));
                                    break;
                                case "wander":
                                    pos += o.Right * (.5f * o.Radius * Mathf.Sin(age * 1.1f * speed + phase)) + o.Up * (.4f * o.Radius * Mathf.Sin(age * .9f * speed + 2f * phase));
                                    break;
                                // Rising sparks grow up to 1.6 times by the end.
                                default:
                                    pos += o.Up * (o.Speed * speed * age) + o.Right * (.2f * o.Radius * Mathf.Sin(age * 1.7f * speed + phase));
                                    size *= 1f + .6f * progress;
                                    break;
                            }
                            alpha = fadeIn * fadeOut;
                            // Wandering sparks twinkle between 40% and 100% alpha.
                            if (ev.Drift == "wander") alpha *= .4f + .6f * Mathf.Abs(Mathf.Sin(age * 3f * speed + phase));
                        }
                        var colour = o.SparkColour[i];
                        colour.a = alpha;
                        o.Sparks[i].position = pos;
                        o.Sparks[i].startColor = colour;
                        o.Sparks[i].startSize = size;
                        // Spin in degrees per second, times age.
                        o.Sparks[i].rotation = o.SparkSpin[i] * age;
                    }
                    o.Burst.SetParticles(o.Sparks, n);
                    return;
                }
                default:
                {
                    if (o.Lines == null) return;
                    for (var i = 0; i < o.Lines.Length; i++)
                    {
                        // Each streak's own age after its delay.
                        var local = age - o.LineDelay[i];
                        var on = local >= 0f && local < o.LineSpan[i];
                        o.Lines[i].enabled = on;
                        if (o.Halos[i] != null) o.Halos[i].enabled = on;
                        if (!on) continue;
                        var p = Mathf.Clamp01(local / o.LineSpan[i]);
                        // Fades over the last 0.3 s of each streak's span.
                        var fade = Mathf.Clamp01((o.LineSpan[i] - local) / .3f);
                        var head = Vector3.Lerp(o.LineA[i], o.LineB[i], p);
                        // The tail never reaches back past the start, so a streak grows out of its
                        // start point.
                        var length = Mathf.Min(o.LineLength[i], Vector3.Distance(o.LineA[i], head));
                        var tail = head - (o.LineB[i] - o.LineA[i]).normalized * length;
                        o.Lines[i].SetPosition(0, tail);
                        o.Lines[i].SetPosition(1, head);
                        var tailColour = o.Tail;
                        tailColour.a = 0f;
                        var headColour = o.Head;
                        headColour.a = fade;
                        o.Lines[i].startColor = tailColour;
                        o.Lines[i].endColor = headColour;
                        if (o.Halos[i] != null)
                        {
                            // The halo covers the front 60% of the streak, transparent at its
                            // back.
                            o.Halos[i].SetPosition(0, Vector3.Lerp(tail, head, .4f));
                            o.Halos[i].SetPosition(1, head);
                            var mix = Color.Lerp(o.Head, o.Tail, .7f);
                            o.Halos[i].startColor = new Color(mix.r, mix.g, mix.b, 0f);
                            o.Halos[i].endColor = new Color(mix.r, mix.g, mix.b, fade * HaloAlpha);
                        }
                    }
                    return;
                }
            }
        }
    }
}
