using System.Collections.Generic;
using System.Diagnostics;
using ALLATRO.Game.Dye;
using ALLATRO.Game.Outfits;
using ALLATRO.Sim.Transport;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;

namespace ALLATRO.Game
{
    /// <summary>
    /// Every avatar on screen, as live draletro bodies posed and lit together
    /// in one strip camera, cut out into frames.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    public sealed class AvatarStudio : MonoBehaviour
    {
        /// <summary>
        /// Far from the world, so the studio's bodies and lamps stand apart from the game scene.
        /// </summary>
        public static readonly Vector3 Origin = new Vector3(-2000f, 0f, -1000f);

        public static int MaxLive = 8;
        public static int MaxListLive = 6;

        public const int CellPx = 128;
        public const int Slots = 8;

        // The body fills the cell the way it fills an avatar window, decided
        // by the body, not by who wears it: the ball's share of the
        // height, measured from the mesh so any draletro fits.
        private const float BallShare = 0.58f;
        private const float BallAt = 0.45f;
        private const float SlotCells = 3.5f;
        /// <summary>
        /// This is 0.58 of the 1.5 m cell, the BallShare of its height.
        /// </summary>
        private const float BallMetres = 0.87f;

        private const float Yaw = 155f;
        private const float Pitch = 10f;

        private static AvatarStudio _shared;

        /// <summary>The one strip every avatar in the game draws into.</summary>
        public static AvatarStudio Shared
        {
            get
            {
                // Unity's null test treats a destroyed studio as missing, so a new one is made.
                if (_shared == null)
                {
                    _shared = new GameObject("AvatarStudio").AddComponent<AvatarStudio>();
                }

                return _shared;
            }
        }

        /// <summary>
        /// Runs before the first scene loads, so a play session that keeps statics starts without a
        /// stale studio or changed caps.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _shared = null;
            MaxLive = 8;
            MaxListLive = 6;
        }

        /// <summary>The cap on living bodies while the strip runs slow.</summary>
        public const int SlowMaxLive = 4;

        /// <summary>The rate a living body draws at.</summary>
        public const float LiveHz = 30f;
        public const float SlowHz = 15f;

        /// <summary>
        /// However many avatars are in front of the camera. What this work
        /// is worth is decided in milliseconds, each frame.
        /// </summary>
        public const float BudgetMs = 1f;

        private const float ListTurnMin = 2f;
        private const float ListTurnMax = 3f;

        // How long a body takes to turn out of one thing and into the next,
        // and how long it holds still in between.
        private const float ActionGapMin = 2.5f;
        private const float ActionGapMax = 6f;
        private const float Blend = 0.25f;

        // How long an entry is kept after nothing last asked for it.
        private const float ForgetSeconds = 20f;

        // How long to keep asking for a look that never arrives.
        private const float LookWaitSeconds = 10f;

        // Beyond this many looks held, the least recently drawn sleeping
        // ones are let go, the oldest first.
        private const int KeepLooks = 16;

        // How many bodies may be made at once: each is a mesh's worth
        // of vertices, bones and shader variant, and a list turning over
        // several a second would otherwise make all of them in one frame.
        private const int NewBodiesPerFrame = 2;

        // Frames passed along when a look is released.
        private const int LetGoFrames = 30;

        private readonly Dictionary<AvatarId, Entry> _entries = new Dictionary<AvatarId, Entry>();
        private readonly List<AvatarImage> _wanted = new List<AvatarImage>();
        private readonly List<Entry> _shown = new List<Entry>();
        private readonly Entry[] _slots = new Entry[Slots];
        private readonly Stopwatch _watch = new Stopwatch();

        private static readonly Color Disc = new Color32(38, 42, 52, 255);
        private static readonly DyeLooks.Look Plain = new DyeLooks.Look { Label = "plain" };

        public static readonly ProfilerMarker Marker = new ProfilerMarker("G2.Avatars");

        private readonly System.Random _rng = new System.Random();

        // The strip itself, drawn once and cut into the frames.
        private Camera _cam;
        private RenderTexture _strip;
        private readonly Stopwatch _renderWatch = new Stopwatch();
        private float _nextRender;
        private float _nextListTurn;

        private float _peakWindow;
        private float _peakSince;
        private Mesh _bake;

        public int LiveCount { get; private set; }

        public int Renders { get; private set; }

        public int Entries => _entries.Count;

        public float LastMs { get; private set; }

        public float PeakMs { get; private set; }

        public float AvgMs { get; private set; }
        public float RenderMs { get; private set; }
        private float _renderMsThisFrame;
        private float _overSeconds;
        private float _quietSeconds;

        public bool Slow { get; private set; }

        private static float SlotWidth => 5.25f;

        private static float CellMetres => 1.5f;

        private void Awake()
        {
            transform.position = Origin;
            var camObject = new GameObject("AvatarCamera");
            camObject.transform.SetParent(transform, false);
            _cam = camObject.AddComponent<Camera>();
            // Disabled so the strip is drawn only by the explicit Render call, when something
            // needs it.
            _cam.enabled = false;
            _cam.orthographic = true;
            // Orthographic size is half the height of the view: the view is
            // one cell high, so every frame reads the same size it would alone.
            _cam.orthographicSize = CellMetres * 0.5f;
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = Disc;
            _cam.allowHDR = false;
            _cam.nearClipPlane = 0.5f;
            _cam.farClipPlane = LiveHz;
            var data = _cam.GetUniversalAdditionalCameraData();
            data.renderShadows = false;
            data.requiresDepthOption = CameraOverrideOption.Off;
            data.requiresColorOption = CameraOverrideOption.Off;
            data.renderPostProcessing = false;
            data.antialiasing = AntialiasingMode.None;
            _cam.transform.localRotation = Quaternion.Euler(Pitch, 0f, 0f);
            // Ten metres back along the pitched view, well past the 0.5 m near plane.
            _cam.transform.localPosition = _cam.transform.localRotation * Vector3.back * 10f;
            // 8 × 5.25 × 128 / 1.5 = 3584 by 128 pixels, so each 1.5 m cell covers exactly 128
            // pixels and the cut frames copy it one to one. Depth is kept here because the bodies
            // are drawn in 3D.
            _strip = new RenderTexture(Mathf.RoundToInt(Slots * SlotWidth * CellPx / CellMetres), CellPx,
                24, RenderTextureFormat.ARGB32)
            {
                name = "AvatarStrip",
                antiAliasing = 4
            };
            for (var s = 0; s < Slots; ++s) Lights(s);
        }

        private Vector3 SlotCentre(float i)
        {
            // Slots are turned by the camera's pitch so they lie in a plane facing it and every
            // cell is seen the same way.
            var r = Quaternion.Euler(Pitch, 0f, 0f);
            var x = (i - SlotCells) * SlotWidth;
            // This puts the ball's centre 0.45 of the cell height above its bottom edge: -(1 -
            // 0.45 - 0.5) × 1.5 = -0.075 m below the view's centre.
            var y = -(1f - BallAt - 0.5f) * CellMetres;
            return r * new Vector3(x, y, 0f);
        }

        // Three point lights per cell: a warm key, a cool fill and a white rim.
        private void Lights(int slot)
        {
            var at = SlotCentre(slot);
            Lamp("Key" + slot, at + new Vector3(-1f, 1.3f, -1.6f), 9f, new Color(1f, 0.96f, 0.9f));
            Lamp("Fill" + slot, at + new Vector3(1.3f, 0.3f, -1.3f), 2.5f, new Color(0.85f, 0.9f, 1f));
            Lamp("Rim" + slot, at + new Vector3(0.6f, 1.1f, 1.4f), 4.5f, Color.white);
        }

        private void Lamp(string name, Vector3 at, float intensity, Color colour)
        {
            var lamp = new GameObject(name);
            lamp.transform.SetParent(transform, false);
            lamp.transform.localPosition = at;
            var light = lamp.AddComponent<Light>();
            light.type = LightType.Point;
            // With a range of 4 m and slots 5.25 m apart, every lamp sits more than 4 m from a
            // neighbouring cell's ball centre, so one cell's light does not reach the next body.
            light.range = 4f;
            light.intensity = intensity;
            light.color = colour;
            light.shadows = LightShadows.None;
        }

        /// <summary>Ask for this view's frames this frame.</summary>
        public void Want(AvatarImage view)
        {
            if (view != null)
            {
                _wanted.Add(view);
            }
        }

        private sealed class Entry
        {
            public readonly List<AvatarImage> Views = new List<AvatarImage>();
            public AvatarId Id;
            public RenderTexture Frame;
            public bool Rendered;
            public MatchClient Link;
            public byte[] Blob;
            public ulong BlobHash;
            public System.DateTime SaveTime;
            public float SaveCheckAt;
            public bool Asked;
            public bool Ours;
            public bool Rolled;
            public bool Failed;
            public DyeLooks.Look Look;
            public bool ViewOnly;
            public GameObject Body;
            public int Archetype = -1;
            public int BodyFrame;
            public bool Placed;
            public Vector3 BallOffset;
            public PlayableGraph Graph;
            public AnimationMixerPlayable Mixer;
            public AnimationClipPlayable Action;
            public float ActionLength;
            public float NextAction;
            public bool Live;
            public bool Priority;
            public bool Still;
            public float LiveUntil;
            public float LastWanted;
            public float LastRender;
            public float AskedAt = -1f;
            public int Slot = -1;
        }

        private void OnDestroy()
        {
            // With quitting set, bodies and frames are freed but no looks are released.
            foreach (var entry in _entries.Values) Drop(entry, true);
            _entries.Clear();
            if (_strip != null)
            {
                _strip.Release();
                Object.Destroy(_strip);
            }

            if (_bake != null) Object.Destroy(_bake);
            if (_shared == this) _shared = null;
        }

        private void LateUpdate()
        {
            // Pump runs only on frames some view asked for, and it falls outside the timed work.
            if (_wanted.Count > 0)
            {
                DyeLooks.Pump();
            }

            _watch.Restart();
            using (Marker.Auto())
            {
                var now = Time.unscaledTime;
                Gather(now);
                // Looks are resolved before Choose, which starts a list turn only for an entry
                // with a look and a frame.
                foreach (var entry in _shown) Resolve(entry, now);
                Choose(now);
                Render(now);
                foreach (var entry in _shown)
                {
                    foreach (var v in entry.Views)
                    {
                        // An entry with no frame yet hands out null, never a stale frame.
                        if (v != null) v.SetFrame(entry.Rendered ? entry.Frame : null);
                    }
                }

                Housekeep(now);
                _wanted.Clear();
            }

            _watch.Stop();
            Budget((float)_watch.Elapsed.TotalMilliseconds);
        }

        private void Gather(float now)
        {
            // Views are rebuilt from this frame's asks, so an entry nobody asks for this frame
            // ends with none and cannot live.
            foreach (var entry in _shown)
            {
                entry.Views.Clear();
                entry.Priority = false;
            }

            _shown.Clear();
            foreach (var view in _wanted)
            {
                if (view == null) continue;
                var id = view.Id;
                if (!_entries.TryGetValue(id, out var entry))
                {
                    entry = new Entry { Id = id };
                    _entries[id] = entry;
                }

                // The first view this frame puts the entry in _shown once, however many views
                // share it.
                if (entry.Views.Count == 0)
                {
                    _shown.Add(entry);
                    // Still until some view says otherwise: a snapshot is put
                    // up once and never stepped.
                    entry.Still = true;
                }

                entry.Views.Add(view);
                // Any live view makes the entry a priority.
                entry.Priority |= view.Live;
                // Any live or moving view makes the entry move. Still holds only if every view
                // wants a still.
                entry.Still &= view.Still && !view.Live;
                // The last view carrying a link wins. Without one, the previous link is kept.
                if (view.Link != null) entry.Link = view.Link;
                entry.LastWanted = now;
            }
        }

        private void Resolve(Entry e, float now)
        {
            // A saved look changes when the player changes it: check the
            // file's date now and then, not every body every frame.
            if (e.Look != null && !SaveChanged(e, now)) return;
            // A frame already drawn for a sleeping body needs no look.
            if (e.Look == null && e.Rendered && !e.Live) return;
            Look(e, now);
        }

        // Whether a local player's saved look has changed on disk since it
        // was read; if so, everything taken from it is dropped.
        private bool SaveChanged(Entry e, float now)
        {
            // At most one disk check every 2 seconds for each local entry.
            if (!e.Id.Local || now < e.SaveCheckAt) return false;
            e.SaveCheckAt = now + 2f;
            // A save that is still missing reads as the default time on both sides, so it counts
            // as unchanged.
            if (SaveTime(e.Id.Name) == e.SaveTime) return false;
            // The old look is released first, then everything read from the old save is cleared so
            // that Look reads the file again.
            LetGo(e);
            e.Blob = null;
            e.Asked = false;
            e.Failed = false;
            e.Rendered = false;
            e.Archetype = -1;
            DropBody(e);
            return true;
        }

        private void Look(Entry e, float now)
        {
            byte[] blob = null;
            var hash = 0UL;
            if (e.Id.Local)
            {
                // The player's own design, read from the same path the save
                // wrote: the stand matches what was last saved.
                if (e.Blob == null && !e.Failed)
                {
                    e.Blob = SaveOf(e.Id.Name, out e.SaveTime);
                    e.SaveCheckAt = now + 2f;
                    if (e.Blob == null) e.Failed = true;
                    else e.BlobHash = Looks.HashOf(e.Blob);
                }

                if (e.Blob == null)
                {
                    // With no save, the body is archetype 0 in the Plain look. Failed stops the
                    // file being read again until the save's write time changes.
                    if (e.Archetype < 0) e.Archetype = 0;
                    e.Asked = true;
                    e.Rolled = false;
                    e.Ours = false;
                    Take(e, Plain);
                    return;
                }

                blob = e.Blob;
                hash = e.BlobHash;
            }
            else if (e.Id.Hash != 0 && !e.Failed)
            {
                // A remote look by its hash: from the showcase shelf, else
                // from the match link, else asked for over the link until it
                // arrives or the wait runs out.
                hash = e.Id.Hash;
                if (!ShowcaseShelf.TryLook(hash, out blob))
                {
                    if (e.Link == null || !e.Link.TryGetLook(hash, out blob))
                    {
                        blob = null;
                        // The wait is timed from the first failed ask and is never restarted.
                        if (e.AskedAt < 0f) e.AskedAt = now;
                        if (e.Link != null)
                        {
                            if (e.Link.InLobby || e.Link.InPlay) e.Link.RequestLook(hash);
                        }

                        // After LookWaitSeconds without an answer, Failed lets the entry fall
                        // through to the rolled look for its name.
                        if (now - e.AskedAt > LookWaitSeconds) e.Failed = true;
                    }
                }
            }

            if (blob != null)
            {
                if (!e.Asked)
                {
                    e.Asked = true;
                    // Ours is set only when the look was not already held before this studio
                    // asked, so a release never drops one held elsewhere.
                    e.Ours = !DyeLooks.Has(hash);
                    e.Rolled = false;
                }

                if (e.Archetype < 0) e.Archetype = e.Id.Body >= 0 ? e.Id.Body : ShowcaseStudio.BodyOf(blob);
                if (DyeLooks.TryUploaded(hash, blob, out var decoded, out var bad))
                {
                    Take(e, decoded);
                    return;
                }

                if (bad)
                {
                    // A blob that will not decode marks the entry failed and forgets its body, so
                    // the roll decides both.
                    e.Failed = true;
                    e.Asked = false;
                    e.Archetype = -1;
                }

                return;
            }

            // A remote avatar with nothing to show yet waits for its own
            // look rather than showing a rolled one.
            if (!e.Id.Local && e.Id.Hash != 0 && !e.Failed) return;
            if (!e.Asked || !e.Rolled)
            {
                e.Asked = true;
                e.Rolled = true;
                // Only a roll this studio started is released by it.
                e.Ours = !DyeLooks.HasRolled(e.Id.Name);
            }

            var roller = DyeLooks.Roller;
            // The sent body wins; otherwise the roll for the name decides it.
            if (e.Archetype < 0) e.Archetype = e.Id.Body >= 0 ? e.Id.Body : roller != null ? roller.RollFor(e.Id.Name).Body : 0;
            if (DyeLooks.TryRolled(e.Id.Name, out var look)) Take(e, look);
        }

        private void Take(Entry e, DyeLooks.Look look)
        {
            // The same look is taken every frame an entry resolves, and the reference check keeps
            // the body from being dressed again each time.
            if (ReferenceEquals(e.Look, look)) return;
            e.Look = look;
            e.ViewOnly = OutfitCatalog.IsViewOnly(look.Outfit);
            if (e.Body != null)
            {
                // Plain has no dye to apply, but the outfit is still dressed.
                if (!ReferenceEquals(look, Plain)) look.ApplyTo(e.Body);
                OutfitRig.Dress(e.Body, look.Outfit, e.Archetype, OutfitContext.Display);
            }

            // Without a body to wear the new look, the old frame no longer
            // shows it.
            e.Rendered &= e.Body != null;
        }

        private void LetGo(Entry e)
        {
            if (e.Look == null) return;
            if (e.Ours)
            {
                if (e.Rolled)
                {
                    DyeLooks.ReleaseRolled(e.Id.Name, LetGoFrames);
                }
                else
                {
                    // A local look was taken under its save's hash, a remote one under its id's
                    // hash.
                    DyeLooks.Release(e.Id.Local ? e.BlobHash : e.Id.Hash, LetGoFrames);
                }
            }

            e.Look = null;
            e.Asked = false;
        }

        // The write time of the saved stand's bundle: what a local
        // player's own avatar is read from.
        private static System.DateTime SaveTime(string account)
        {
            try
            {
                var path = System.IO.Path.Combine(Profiles.DirectoryOf(account), "dye", "local.txt");
                return System.IO.File.Exists(path) ? System.IO.File.GetLastWriteTimeUtc(path) : default;
            }
            catch (System.Exception)
            {
                return default;
            }
        }

        // The player's own design, read straight from the saved bundle:
        // the text and its two images, packed together.
        private static byte[] SaveOf(string account, out System.DateTime written)
        {
            written = default;
            try
            {
                var directory = System.IO.Path.Combine(Profiles.DirectoryOf(account), "dye");
                const string stem = "local";
                var text = System.IO.Path.Combine(directory, stem + ".txt");
                if (!System.IO.File.Exists(text)) return null;
                written = System.IO.File.GetLastWriteTimeUtc(text);
                var brush = System.IO.Path.Combine(directory, stem + ".brush.png");
                var finish = System.IO.Path.Combine(directory, stem + ".finish.png");
                return LookCodec.Pack(System.IO.File.ReadAllText(text),
                    System.IO.File.Exists(brush) ? System.IO.File.ReadAllBytes(brush) : null,
                    System.IO.File.Exists(finish) ? System.IO.File.ReadAllBytes(finish) : null, null);
            }
            catch (System.Exception fault)
            {
                UnityEngine.Debug.LogWarning($"[Avatar] {account}'s save unreadable: {fault.Message}");
                return null;
            }
        }

        private void Choose(float now)
        {
            var max = Slow ? SlowMaxLive : MaxLive;
            // List turns never exceed the overall cap, and only 2 run while slow.
            var listMax = Mathf.Min(Slow ? 2 : MaxListLive, max);

            var total = 0;
            var list = 0;
            // Priority first: a body someone is hovering must not be the
            // one that is cut.
            foreach (var entry in _entries.Values)
            {
                if (entry.Views.Count == 0)
                {
                    entry.Live = false;
                }
                else if (entry.Priority)
                {
                    // Priority bodies take places up to the cap, and the rest stay still this
                    // frame.
                    entry.Live = total < max;
                    if (entry.Live) total++;
                }
                else if (entry.Live && now < entry.LiveUntil)
                {
                    list++;
                    total++;
                }
                else
                {
                    entry.Live = false;
                }
            }

            // Priority bodies are admitted in dictionary order while running list turns are
            // counted as they come, so the total can pass the cap. The trim takes back only list
            // turns.
            if (total > max)
            {
                // Over the cap: the list's own turns go, never a priority body.
                foreach (var entry in _shown)
                {
                    if (total <= max) break;
                    if (entry.Live && !entry.Priority)
                    {
                        entry.Live = false;
                        total--;
                        list--;
                    }
                }
            }

            // A dye already shown from its still would only be stilled
            // again, and a body without a look has none to show.
            if (now >= _nextListTurn && list < listMax && total < max)
            {
                _nextListTurn = now + Mathf.Lerp(ListTurnMin, ListTurnMax, (float)_rng.NextDouble());
                Entry pick = null;
                var n = 0;
                foreach (var entry in _shown)
                {
                    if (entry.Live || entry.Priority || entry.Still || !entry.Rendered || entry.ViewOnly) continue;
                    if (entry.Look == null) continue;
                    // Each candidate replaces the pick with chance 1/k, k being its place in the
                    // pass, so each of three candidates ends up chosen with chance 1/3 in one
                    // pass.
                    if (_rng.Next(++n) == 0) pick = entry;
                }

                if (pick != null)
                {
                    pick.Live = true;
                    // Four seconds, unless an action extends it.
                    pick.LiveUntil = now + 4f;
                    // The turn starts with an action at once.
                    pick.NextAction = now;
                    total++;
                }
            }

            LiveCount = total;
        }

        private bool MakeBody(Entry e)
        {
            // The body prefab comes from the visual library; the strip keeps
            // its own instance of it.
            var library = VisualLibrary.LoadOrNull();
            var clips = AvatarClips.Shared;
            var prefab = library != null ? library.GetBody(e.Archetype) : null;
            if (prefab == null) return false;
            var go = Instantiate(prefab, transform, false);
            go.name = "Avatar " + e.Id.Name;
            go.transform.localRotation = Quaternion.Euler(0f, Yaw, 0f);
            // Made fifty metres below the studio, out of the strip until placed.
            go.transform.localPosition = new Vector3(0f, -50f, 0f);
            // Its own driver would fight the graph: switched off.
            var driver = go.GetComponentInChildren<DraletroAnimatorDriver>(true);
            if (driver != null) driver.enabled = false;
            var animator = go.GetComponentInChildren<Animator>(true);
            if (animator != null)
            {
                // Every state from its own capture: the body's waiting
                // pose to start, the strip's own states after.
                if (clips != null && clips.Idle != null)
                {
                    animator.runtimeAnimatorController = null;
                    animator.applyRootMotion = false;
                    // AlwaysAnimate keeps the pose stepping while the body waits out of view below
                    // the strip.
                    animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    e.Graph = PlayableGraph.Create("Avatar " + e.Id.Name);
                    // Unscaled time keeps the studio animating when game time is paused or slowed.
                    e.Graph.SetTimeUpdateMode(DirectorUpdateMode.UnscaledGameTime);
                    var output = AnimationPlayableOutput.Create(e.Graph, "pose", animator);
                    // Input 0 is the waiting pose, and input 1 is the action blended over it.
                    e.Mixer = AnimationMixerPlayable.Create(e.Graph, 2);
                    var idle = AnimationClipPlayable.Create(e.Graph, clips.Idle);
                    // No foot IK: the clip plays as captured.
                    idle.SetApplyFootIK(false);
                    e.Graph.Connect(idle, 0, e.Mixer, 0);
                    e.Mixer.SetInputWeight(0, 1f);
                    output.SetSourcePlayable(e.Mixer);
                    e.Graph.Play();
                }
            }

            // Bodies are made only for entries that already have a look, so Look is set here.
            if (!ReferenceEquals(e.Look, Plain)) e.Look.ApplyTo(go);
            OutfitRig.Dress(go, e.Look.Outfit, e.Archetype, OutfitContext.Display);
            e.Body = go;
            // Recorded so the body waits a frame before it is placed and cut.
            e.BodyFrame = Time.frameCount;
            e.Placed = false;
            e.ActionLength = 0f;
            // A priority body stands a moment before its first action; a
            // list turn starts at once.
            e.NextAction = e.Priority ? Time.unscaledTime + Mathf.Lerp(1f, ActionGapMax * 0.6f, (float)_rng.NextDouble()) : Time.unscaledTime;
            return true;
        }

        // How much of the body the ball fills, decided here and nowhere
        // else: the mesh's own vertices say where the ball is, however
        // this body is clothed, and the body is scaled and set so the ball
        // fills its share of the cell the way it fills an avatar window.
        private void Place(Entry e, int slot)
        {
            var t = e.Body.transform;
            // Scale is measured only once: localScale is multiplied, so measuring again would
            // compound it.
            if (!e.Placed)
            {
                Renderer ball = null;
                foreach (var r in e.Body.GetComponentsInChildren<Renderer>())
                {
                    if (r.name != "Body") continue;
                    ball = r;
                    break;
                }

                var bounds = BallBounds(ball, t);
                // A ball 0.6 m tall gets 0.87 / 0.6 = 1.45. The 0.05 m floor keeps a flat or empty
                // mesh from blowing the scale up.
                var scale = BallMetres / Mathf.Max(bounds.size.y, 0.05f);
                // Local and world shift apart as the body scales, so the
                // measured ball is carried back through that difference.
                e.BallOffset = (bounds.center - t.position) * scale;
                t.localScale *= scale;
                e.Placed = true;
            }

            t.position = transform.TransformPoint(SlotCentre(slot)) - e.BallOffset;
            e.Slot = slot;
        }

        // The ball as baked from its skinned mesh, in world space. A ball
        // with no skinned mesh measures the renderer's bounds, and with no
        // ball at all the body gets a nominal box, the same for everyone.
        private Bounds BallBounds(Renderer ball, Transform root)
        {
            if (ball is SkinnedMeshRenderer skinned && skinned.sharedMesh != null)
            {
                // One bake mesh is reused for every ball and freed in OnDestroy.
                if (_bake == null) _bake = new Mesh { name = "AvatarBallBake" };
                // Baked without scale, then the renderer's own matrix takes the vertices to world
                // space.
                skinned.BakeMesh(_bake, false);
                var local = skinned.transform.localToWorldMatrix;
                var verts = _bake.vertices;
                if (verts.Length > 0)
                {
                    var min = Vector3.positiveInfinity;
                    var max = Vector3.negativeInfinity;
                    foreach (var v in verts)
                    {
                        var w = local.MultiplyPoint3x4(v);
                        min = Vector3.Min(min, w);
                        max = Vector3.Max(max, w);
                    }

                    return new Bounds((min + max) * 0.5f, max - min);
                }
            }

            if (ball != null) return ball.bounds;
            // Centred 1.2 m above the root and BallMetres tall, so it scales by exactly 1.
            return new Bounds(root.position + Vector3.up * 1.2f, Vector3.one * BallMetres);
        }

        // A live body that has stood still a random while plays one of the
        // shared actions, blends back to its waiting pose and rests again.
        private void Animate(Entry e, float now)
        {
            if (!e.Graph.IsValid()) return;
            var clips = AvatarClips.Shared;
            if (e.ActionLength > 0f)
            {
                // Without a valid action playable, the action counts as finished at once.
                var local = e.Action.IsValid() ? (float)e.Action.GetTime() : e.ActionLength;
                // The action's weight ramps up over its first Blend seconds and down over its
                // last. A 2 s clip at 0.1 s or at 1.9 s weighs 0.4.
                var blend = Mathf.Clamp01(Mathf.Min(local / Blend, (e.ActionLength - local) / Blend));
                e.Mixer.SetInputWeight(0, 1f - blend);
                e.Mixer.SetInputWeight(1, blend);
                if (local >= e.ActionLength)
                {
                    e.ActionLength = 0f;
                    e.Mixer.SetInputWeight(0, 1f);
                    e.Mixer.SetInputWeight(1, 0f);
                    if (e.Action.IsValid())
                    {
                        // Disconnecting before destroying leaves mixer input 1 free for the next
                        // action.
                        e.Graph.Disconnect(e.Mixer, 1);
                        e.Action.Destroy();
                    }

                    // The body rests 2.5 to 6 seconds before the next action.
                    e.NextAction = now + Mathf.Lerp(ActionGapMin, ActionGapMax, (float)_rng.NextDouble());
                    // A list turn ends just after its action blends out, while a priority body
                    // stays live.
                    if (!e.Priority) e.LiveUntil = Mathf.Min(e.LiveUntil, now + Blend);
                }

                return;
            }

            if (e.ViewOnly || clips == null || clips.Actions == null || clips.Actions.Length == 0 || now < e.NextAction) return;

            // One of the shared actions, at random.
            var clip = clips.Actions[_rng.Next(clips.Actions.Length)];
            if (clip == null) return;
            e.Action = AnimationClipPlayable.Create(e.Graph, clip);
            e.Action.SetApplyFootIK(false);
            e.Graph.Connect(e.Action, 0, e.Mixer, 1);
            // At least 0.6 s, longer than the two 0.25 s ramps together, so they never overlap.
            e.ActionLength = Mathf.Max(0.6f, clip.length);
            // A list turn is kept live for the whole action and its blend out.
            if (!e.Priority) e.LiveUntil = now + e.ActionLength + Blend;
        }

        private void DropBody(Entry e)
        {
            if (e.Graph.IsValid()) e.Graph.Destroy();
            if (e.Body != null) Object.Destroy(e.Body);
            e.Body = null;
            e.Slot = -1;
            e.ActionLength = 0f;
        }

        private void Render(float now)
        {
            // Live bodies are drawn at a fixed rate, a slower one while the
            // strip runs over its budget.
            var rate = Slow ? SlowHz : LiveHz;
            var draw = now >= _nextRender;

            // The live bodies take the slots first.
            for (var i = 0; i < Slots; ++i) _slots[i] = null;
            var n = 0;
            var made = 0;
            foreach (var entry in _shown)
            {
                if (!entry.Live || entry.Look == null) continue;
                if (entry.Body == null)
                {
                    // Bodies made are capped per frame. An entry that misses out tries again on a
                    // later frame.
                    if (made >= NewBodiesPerFrame || !MakeBody(entry)) continue;
                    made++;
                }

                // Live entries beyond the slot count keep their bodies but are not drawn.
                if (n < Slots) _slots[n++] = entry;
            }

            // Then bodies never drawn yet, drawn at once whatever the rate.
            var snap = false;
            foreach (var entry in _shown)
            {
                if (n >= Slots) break;
                if (entry.Live || entry.Rendered || entry.Look == null) continue;
                if (entry.Body == null)
                {
                    if (made >= NewBodiesPerFrame || !MakeBody(entry)) continue;
                    made++;
                }

                _slots[n++] = entry;
                snap = true;
            }

            foreach (var entry in _entries.Values)
            {
                if (entry.Body == null) continue;
                if (entry.Live) Animate(entry, now);
                // A body without a slot this frame is parked below the studio, so it cannot show
                // up in another entry's cell.
                if (System.Array.IndexOf(_slots, entry) >= 0) continue;
                // Panels can hide without anyone saying: the body waits off.
                entry.Body.transform.position = transform.TransformPoint(new Vector3(0f, -50f, 0f));
            }

            // Between ticks of the live rate, only a first still forces a render. Live bodies then
            // ride along in it.
            if (n == 0 || (!draw && !snap)) return;

            // Each slotted body is placed in its cell; one made this frame
            // waits below, its bones not posed yet.
            var moved = false;
            for (var i = 0; i < n; ++i)
            {
                var entry = _slots[i];
                // Freshly made: a frame while its bones catch up.
                if (Time.frameCount <= entry.BodyFrame)
                {
                    entry.Body.transform.position = transform.TransformPoint(new Vector3(0f, -50f, 0f));
                    continue;
                }

                Place(entry, i);
                moved = true;
            }

            if (!moved) return;

            // One render of the strip, then each cell is cut into its frame.
            _renderWatch.Restart();
            _cam.targetTexture = _strip;
            _cam.Render();
            _cam.targetTexture = null;
            Renders++;

            // The strip is Slots × SlotWidth = 42 m wide and one 1.5 m cell high, so one cell is
            // 1.5 / 42 = 1/28 of its width, the same as 1 / (Slots × SlotCells).
            var width = 1f / (Slots * SlotCells);
            for (var i = 0; i < n; ++i)
            {
                var entry = _slots[i];
                // Bodies made this frame get their frame next time.
                if (Time.frameCount <= entry.BodyFrame) continue;

                if (entry.Frame == null)
                {
                    // Frames need no depth because they are only blitted into.
                    entry.Frame = new RenderTexture(CellPx, CellPx, 0, RenderTextureFormat.ARGB32)
                    {
                        name = "Avatar " + entry.Id.Name
                    };
                }

                // Slot i's centre sits at (i × 3.5 + 1.75) / 28 across the strip, and half a cell
                // back is its left edge, so slot 0 is cut from 1.25/28 to 2.25/28.
                var u = (i * SlotCells + 1.25f) * width;
                Graphics.Blit(_strip, entry.Frame, new Vector2(width, 1f), new Vector2(u, 0f));
                entry.Rendered = true;
                // LastRender decides which looks Housekeep releases first.
                entry.LastRender = now;
                // A body drawn only for its still is dropped once drawn.
                if (!entry.Live) DropBody(entry);
            }

            _renderWatch.Stop();
            _renderMsThisFrame = (float)_renderWatch.Elapsed.TotalMilliseconds;
            // Only a rate tick moves the next tick. A render done just for a first still leaves
            // it.
            if (draw) _nextRender = now + 1f / rate;
        }

        // Sleeping bodies go once drawn, entries nothing has asked for a
        // while are dropped, and beyond KeepLooks the least recently drawn
        // looks are let go.
        private void Housekeep(float now)
        {
            List<AvatarId> gone = null;
            var looks = 0;
            foreach (var kv in _entries)
            {
                var entry = kv.Value;
                // A list turn that has ended loses its body here, while its last frame stays.
                if (entry.Body != null && !entry.Live && entry.Rendered) DropBody(entry);
                if (now - entry.LastWanted > ForgetSeconds)
                {
                    Drop(entry, false);
                    (gone ??= new List<AvatarId>()).Add(kv.Key);
                }
                else if (entry.Look != null)
                {
                    looks++;
                }
            }

            if (gone != null)
            {
                // Removed after the loop, since the dictionary cannot change while it is
                // enumerated.
                foreach (var id in gone) _entries.Remove(id);
            }

            // looks counts only the entries kept this frame.
            if (looks <= KeepLooks) return;
            var held = new List<Entry>();
            foreach (var entry in _entries.Values)
            {
                // Only sleeping, already drawn entries without a body let go
                // of their looks.
                if (entry.Look != null && !entry.Live && entry.Rendered && entry.Body == null) held.Add(entry);
            }

            // Oldest LastRender first, so the least recently drawn looks go first until only
            // KeepLooks remain.
            held.Sort((a, b) => a.LastRender.CompareTo(b.LastRender));
            for (var i = 0; looks > KeepLooks && i < held.Count; --looks, ++i)
            {
                LetGo(held[i]);
            }
        }

        private void Drop(Entry e, bool quitting)
        {
            DropBody(e);
            if (!quitting) LetGo(e);
            if (e.Frame != null)
            {
                e.Frame.Release();
                Object.Destroy(e.Frame);
                e.Frame = null;
            }

            e.Rendered = false;
        }

        // Timings, smoothed over about a second: a second over budget slows
        // the strip down, five quiet seconds bring it back.
        private void Budget(float ms)
        {
            LastMs = ms;
            var now = Time.unscaledTime;
            // PeakMs is the worst frame of the previous window of about a second.
            if (now - _peakSince > 1f)
            {
                PeakMs = _peakWindow;
                _peakWindow = 0f;
                _peakSince = now;
            }

            _peakWindow = Mathf.Max(_peakWindow, ms);
            // Clamped so that one long hitch counts as at most 0.1 s. With k = t / 1 s, the
            // average follows over about a second, moving about 1.7% toward each new value per
            // frame at 60 fps.
            var t = Mathf.Clamp(Time.unscaledDeltaTime, 0.001f, 0.1f);
            var k = Mathf.Clamp01(t / 1f);
            AvgMs = Mathf.Lerp(AvgMs, ms, k);
            RenderMs = Mathf.Lerp(RenderMs, _renderMsThisFrame, k);
            _renderMsThisFrame = 0f;
            // With nothing shown the counters stand, so idle frames neither slow the strip nor
            // restore it.
            if (_shown.Count == 0) return;
            if (AvgMs > BudgetMs)
            {
                _overSeconds += t;
                _quietSeconds = 0f;
            }
            else
            {
                _overSeconds = 0f;
                // Only time under half the budget counts as quiet. Between half and the full
                // budget, the quiet time neither grows nor resets.
                if (AvgMs < BudgetMs * 0.5f) _quietSeconds += t;
            }

            // Going slow needs more than a second over budget without a break, since any frame at
            // or under the budget starts that count again.
            if (!Slow && _overSeconds > 1f)
            {
                Slow = true;
                _overSeconds = 0f;
                UnityEngine.Debug.Log($"[Avatar] {AvgMs:F2} ms a frame for a second (budget {BudgetMs} ms): " +
                    $"{SlowMaxLive} living at {SlowHz} Hz");
            }
            else if (Slow && _quietSeconds > 5f)
            {
                Slow = false;
                _quietSeconds = 0f;
            }
        }
    }
}
