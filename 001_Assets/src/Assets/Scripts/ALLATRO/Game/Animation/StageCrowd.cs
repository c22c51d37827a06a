using System;
using System.Collections.Generic;
using ALLATRO.Game.Dye;
using ALLATRO.Sim;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace ALLATRO.Game
{
    /// <summary>
    /// The crowd of Triboos filling the arena, strolling, stopping to look around, and every so
    /// often getting up to something with a clip. A prop: nothing here runs the simulation.
    ///
    /// <para><b>Each look comes from the match's own roll.</b> <c>DyeLooks.Roller.RollFor</c> maps
    /// a Draletro's name to its archetype; Start fetches the body prefab for it from the visual
    /// library and, with <see cref="HideUntilDressed"/>, keeps the body hidden until its look
    /// comes in (or <see cref="DressTimeout"/> runs out).</para>
    ///
    /// <para>Scale is the bodies' own (<see cref="BodyScale"/>), and the feet are kept to the floor
    /// by the locomotion controller: speed onto the Walk/Run clip, and playback rate, from the
    /// body's own stride (<see cref="DraletroGait"/>). Extra clips come from <see cref="Clips"/> and
    /// are mixed in on their own input of the body's playable graph. A looping clip plays for
    /// <see cref="LoopSeconds"/>; a one-shot plays once.</para>
    ///
    /// <para><b>Script errands.</b> The stage scripts its crowd rather than simulating it:
    /// <see cref="Errand"/> walks a body to a point, and <see cref="Place"/> / <see cref="Vanish"/> /
    /// <see cref="Emerge"/> / <see cref="KnockOut"/> / <see cref="Flee"/> / <see cref="Dodge"/> /
    /// <see cref="Hold"/> / <see cref="Carry"/> put bodies where the stage wants them. A walk that
    /// stops getting closer to its point for a few seconds gives up.</para>
    /// </summary>
    public sealed partial class StageCrowd : MonoBehaviour
    {
        private static readonly ProfilerMarker Marker = new ProfilerMarker("G2.StageCrowd");

        private static readonly int SpeedId = Animator.StringToHash("Speed");
        private static readonly int WalkState = Animator.StringToHash("Walk");
        private static readonly int RunState = Animator.StringToHash("Run");

        /// <summary>One Draletro's state.</summary>
        public enum Mode
        {
            Hidden,   // not shown yet: waiting for its look
            Moving,
            Pausing,
            Acting,   // playing a clip
            Out,      // knocked out or otherwise out of the action; hidden until brought back
            Carried,  // held by the stage; placed each frame through Carry
        }

        public sealed class Bot
        {
            public int Index;
            public string Name;
            public int Archetype;
            public GameObject Body;
            public Transform T;

            internal Animator Animator;
            internal RuntimeAnimatorController Controller;
            internal PlayableGraph Graph;
            internal AnimationMixerPlayable Mixer;
            internal AnimatorControllerPlayable Locomotion;
            internal AnimationClipPlayable Clip;

            internal Vector2 Pos;     // world x, z
            internal Vector2 Vel;
            internal Vector2 Target;
            internal float Speed;
            internal float Timer;
            internal float ClipLength;
            internal float ClipTime;
            internal DraletroGait Gait;
            internal bool Run;
            internal bool Sidestep;       // the current walk is a step aside: arriving, it just pauses again
            internal float ClipSpeed;     // planar m/s the loaded clip travels, signed onto its own forward
            internal float ClipTurn;      // yaw the clip turns by, degrees per second
            internal float BestDistance;  // closest this path has come to its target
            internal float StuckTimer;    // seconds since that record last improved

            /// <summary>
            /// Set when the body's look has rolled in (<see cref="DyeLooks.Look"/>); with
            /// <see cref="StageCrowd.HideUntilDressed"/> the body stays hidden until then. Read it
            /// with <see cref="Dressed"/> and <see cref="ShownAt"/>.
            /// </summary>
            public DyeLooks.Look Look;
            /// <summary>The clip this body is playing right now (its loaded name), while any is.</summary>
            public string ClipName;
            /// <summary>Seconds after the crowd started that this body came into view; -1 until then.</summary>
            public float ShownAt = -1f;

            /// <summary>True from the moment its look lands.</summary>
            public bool Dressed => Look != null;

            /// <summary>
            /// The body's position on the floor plane (world x, z), read-only. The stage moves a
            /// body through Place, Hold/Carry or Errand.
            /// </summary>
            public Vector2 Position => Pos;

            internal Vector3 Scale;
            /// <summary>
            /// Show sets this to 0 when a body should scale in; -1 means it is already at full
            /// size.
            /// </summary>
            internal float Appear = -1f;     // >=0 while scaling in; <0 once at full size
            internal Action<Bot> Arrived;    // what an errand resolves to
            internal bool OnErrand;          // the current walk is an errand, not idling about

            /// <summary>Busy on an errand (walking to one it was sent on). The stage sends nobody on a busy one.</summary>
            public bool Busy => OnErrand;

            /// <summary>Shown, in the action, not held and not appearing: the stage's to call upon (Place, Flee, Hold).</summary>
            public bool Standing => Mode != Mode.Hidden && Mode != Mode.Out && Mode != Mode.Carried && Appear < 0f;

            public Mode Mode { get; internal set; }
        }

        [Serializable]
        public struct Obstacle
        {
            public Vector2 Centre;
            public float Radius;

            /// <summary>
            /// Switched off (see <see cref="SetObstacle"/>): the crowd no longer keeps clear of it.
            /// Runtime-only, so a serialized roster does not carry it.
            /// </summary>
            [NonSerialized] public bool Off;
            /// <summary>A doorway in the fence: a body on an errand is not pushed away from it.</summary>
            [NonSerialized] public bool Door;
        }

        /// <summary>How many Triboos walk the area.</summary>
        public int Count = 10;
        /// <summary>Where the crowd may walk: world x, z.</summary>
        [Tooltip("Where the crowd may walk: world x, z.")]
        public Rect Area = new Rect(-17f, -31f, 34f, 33f);
        public Obstacle[] Obstacles = new Obstacle[0];

        /// <summary>Uniform scale on the body prefab (the match's bodyScale).</summary>
        [Tooltip("Uniform scale on the body prefab (the match's bodyScale).")]
        public float BodyScale = 1.15f;

        /// <summary>Walking and running pace as a share of the body's own stride speed (DraletroGait), so the feet keep to the floor at every size.</summary>
        [Tooltip("Walking and running pace as a share of the body's own stride speed (DraletroGait), so the feet keep to the floor at every size.")]
        [Range(0.3f, 1.2f)] public float WalkPace = 0.75f;
        [Tooltip("Walking and running pace as a share of the body's own stride speed (DraletroGait), so the feet keep to the floor at every size.")]
        [Range(0.3f, 1.2f)] public float RunPace = 0.75f;

        [Range(0f, 1f)] public float RunChance = 0.3f;
        /// <summary>Chance that a stop plays a clip instead of idling.</summary>
        [Tooltip("Chance that a stop plays a clip instead of idling.")]
        [Range(0f, 1f)] public float ClipChance = 0.6f;

        /// <summary>How far the next stop is, metres.</summary>
        [Tooltip("How far the next stop is, metres.")]
        public Vector2 WalkDistance = new Vector2(3f, 10f);
        public Vector2 PauseSeconds = new Vector2(0.6f, 2.5f);
        /// <summary>A looping clip plays this long (seconds); a one-shot plays once.</summary>
        [Tooltip("A looping clip plays this long (seconds); a one-shot plays once.")]
        public Vector2 LoopSeconds = new Vector2(2.5f, 5f);
        public float ClipFadeSeconds = 0.25f;

        /// <summary>Two Triboos keep about this far apart (metres, centre to centre).</summary>
        [Tooltip("Two Triboos keep about this far apart (metres, centre to centre).")]
        public float Personal = 1.6f;

        /// <summary>
        /// Each body comes into view only once the match's own look roll (<see cref="DyeLooks.Roller"/>)
        /// has landed on it (<see cref="DyeLooks.Look"/>). By then the body is the look that will be
        /// shown, and because the showing is not simultaneous the crowd fills in a few bodies at a
        /// time instead of arriving all at once.
        /// </summary>
        public bool HideUntilDressed = true;

        /// <summary>Seconds a body takes to scale in when it appears.</summary>
        public float AppearSeconds = 0.35f;
        /// <summary>A body whose look has not come in by then is shown undyed.</summary>
        [Tooltip("A body whose look has not come in by then is shown undyed.")]
        public float DressTimeout = 8f;

        /// <summary>
        /// Extra clips to play between strolls, on top of the locomotion the body already carries.
        /// </summary>
        public StageClips Clips;

        /// <summary>0 = different names every run.</summary>
        [Tooltip("0 = different names every run.")] public int Seed;

        /// <summary>
        /// Asked when an Out body's time is up; returning true means the stage brings it back
        /// itself, otherwise it comes back at a free point. Null: it always comes back.
        /// </summary>
        public Func<Bot, bool> Returning;

        /// <summary>Every body, in the order they were drawn.</summary>
        public IReadOnlyList<Bot> Bots => _bots;

        /// <summary>Clips played so far this run.</summary>
        public int ClipsPlayed { get; private set; }

        System.Random _rng;
        float _started;
        /// <summary>
        /// This is set once and never cleared, so the crowd report prints at most once per run.
        /// </summary>
        bool _reported;
        readonly List<Bot> _bots = new List<Bot>();

        void Start()
        {
            _started = Time.time;
            // A nonzero Seed repeats the same names, archetypes and starting facings. A zero Seed
            // falls back to the tick count.
            _rng = new System.Random(Seed != 0 ? Seed : Environment.TickCount);
            var lib = VisualLibrary.LoadOrNull();
            var rolls = DyeLooks.Roller;      // null when the match has none of its own to offer
            var taken = new List<string>();
            for (int i = 0; i < Count; ++i)
            {
                var name = BotNames.Draw(_rng, taken);
                // Each drawn name goes into taken before the next draw. Looks are rolled and
                // matched by name, so two bodies with the same name would share one look.
                taken.Add(name);
                // With no roller, every body uses archetype 0.
                int archetype = rolls != null ? rolls.RollFor(name).Body : 0;
                var prefab = lib != null ? lib.GetBody(archetype) : null;
                if (prefab == null)
                {
                    Debug.LogWarning("[Stage] no body prefab in the visual library");
                    // The loop ends at the first archetype with no prefab, so bodies made before
                    // it stay and no later ones are drawn; an empty crowd then never sends its
                    // report.
                    return;
                }
                var model = Instantiate(prefab, transform, false);
                model.name = "Crowd " + name;
                BodyShatter.Warm(model);   // first fall must not stutter

                var bot = new Bot { Index = i, Name = name, Archetype = archetype,
                                    Body = model, T = model.transform };
                // The prefab's own scale is multiplied by BodyScale. For example, a prefab at 1
                // with BodyScale 1.15 gives 1.15. The gait below reads the y of this result.
                bot.Scale = model.transform.localScale * BodyScale;
                bot.Gait = DraletroGait.For(archetype, bot.Scale.y);    // its own legs, and its own pace along them

                bot.Animator = model.GetComponentInChildren<Animator>(true);
                var auto = model.GetComponentInChildren<DraletroAnimatorDriver>(true);
                // A self-driving component would fight the playable graph for the pose, so it is
                // switched off before the graph is built.
                if (auto != null) auto.enabled = false;      // anything that drives itself is the player's

                bot.Pos = FreePoint(null);
                bot.T.localScale = bot.Scale;
                bot.T.SetPositionAndRotation(new Vector3(bot.Pos.x, 0f, bot.Pos.y),
                                             Quaternion.Euler(0f, (float)_rng.NextDouble() * 360f, 0f));
                _bots.Add(bot);

                if (HideUntilDressed)
                {
                    // Left hidden until the look roll lands, and no later than DressTimeout, so a
                    // machine whose graphics never respond still gets a crowd to watch.
                    bot.Mode = Mode.Hidden;
                    // An inactive body keeps ShownAt at -1. This holds AllShown false until the
                    // body appears.
                    model.SetActive(false);
                }
                else Show(bot, appear: false);
            }
        }

        void Update()
        {
            using var auto = Marker.Auto();
            // Pumping first lets looks finished this frame be found by TryRolled below.
            DyeLooks.Pump();                 // queued palette pixels become materials
            float dt = Time.deltaTime;
            // Times are seconds since Start, not since the game launched.
            float now = Time.time - _started;
            for (int i = 0; i < _bots.Count; ++i)
            {
                var b = _bots[i];
                // This check runs before the mode checks, so a body already shown undyed by the
                // timeout, or one that is Out, still takes its look when it arrives later.
                if (b.Look == null && DyeLooks.TryRolled(b.Name, out var look))
                {
                    // Show goes before the look is stored, so ShownAt records the frame the body
                    // came into view; the Dressed count in the report reads Look only afterwards.
                    if (b.Mode == Mode.Hidden) Show(b, appear: true);
                    b.Look = look;
                    look.ApplyTo(b.Body);
                }
                if (b.Mode == Mode.Hidden)
                {
                    // DressTimeout counts from the crowd's start, not from each body, so every
                    // body still hidden at that moment appears in the same frame.
                    if (now > DressTimeout) Show(b, appear: true);   // graphics that never answer
                    continue;
                }
                if (b.Mode == Mode.Out)
                {
                    // Returning is asked only once Timer has run down. While it keeps answering
                    // true, the body stays Out and is asked again every frame.
                    if ((b.Timer -= dt) <= 0f && (Returning == null || !Returning(b))) ComeBack(b);
                    continue;
                }
                Step(b, dt);
            }
            // When the last body appears, say so, once.
            if (!_reported && AllShown())
            {
                _reported = true;
                // By this point every ShownAt is at least zero, so these seeds are always
                // replaced. For example, 0.40, 1.10 and 8.00 give first 0.40 and last 8.00.
                float first = float.MaxValue, last = 0f;
                int dressed = 0;
                foreach (var bot in _bots)
                {
                    first = Mathf.Min(first, bot.ShownAt);
                    last = Mathf.Max(last, bot.ShownAt);
                    if (bot.Dressed) dressed++;
                }
                Debug.Log("[Stage] crowd: " + _bots.Count + " Triboos shown between " +
                          first.ToString("F2") + " s and " + last.ToString("F2") + " s, " +
                          dressed + " in their looks");
            }
        }

        bool AllShown()
        {
            foreach (var bot in _bots) if (bot.ShownAt < 0f) return false;
            // An empty crowd counts as not all shown. This keeps the report from printing
            // float.MaxValue as its first time.
            return _bots.Count > 0;
        }

        void Show(Bot b, bool appear)
        {
            b.Body.SetActive(true);
            // This is measured from _started, the same clock as now in Update and DressTimeout.
            b.ShownAt = Time.time - _started;     // the crowd counts the bodies into view as they arrive
            BuildGraph(b);
            // An Appear of 0 starts the scale-in from zero size. With appear false, or
            // AppearSeconds at zero or below, the body shows at full Scale at once.
            b.Appear = appear && AppearSeconds > 0f ? 0f : -1f;
            b.T.localScale = b.Appear >= 0f ? Vector3.zero : b.Scale;
            Pause(b);   // a body starts out standing still
        }

        /// <summary>
        /// A playable graph for this body's pose, mixed with an optional extra clip. The body's
        /// own runtime controller is the locomotion input; the Animator itself is left with none.
        /// </summary>
        void BuildGraph(Bot b)
        {
            // A body with no Animator gets no graph, and a second call leaves the existing graph
            // alone, so Show can run again without building a duplicate.
            if (b.Animator == null || b.Graph.IsValid()) return;

            b.Controller = b.Animator.runtimeAnimatorController;
            // The controller lives on only inside the graph. If it stayed on the Animator, the
            // Animator would also evaluate it and compete with the mixer's output.
            b.Animator.runtimeAnimatorController = null;    // nothing else may play this body's pose
            b.Animator.applyRootMotion = false;             // planar movement is ours; see Step

            b.Graph = PlayableGraph.Create("Stage_" + b.Name);
            // GameTime makes the graph follow Time.timeScale, the same clock that drives dt in
            // Update.
            b.Graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);

            var output = AnimationPlayableOutput.Create(b.Graph, "body", b.Animator);
            // Input 0 carries locomotion and input 1 carries the extra clip. Starting the weights
            // at 1 and 0 means pure locomotion. With no controller, input 0 stays empty but still
            // has weight 1.
            b.Mixer = AnimationMixerPlayable.Create(b.Graph, 2);

            if (b.Controller != null)
            {
                b.Locomotion = AnimatorControllerPlayable.Create(b.Graph, b.Controller);
                b.Graph.Connect(b.Locomotion, 0, b.Mixer, 0);
            }

            b.Mixer.SetInputWeight(0, 1f);
            b.Mixer.SetInputWeight(1, 0f);
            output.SetSourcePlayable(b.Mixer);
            b.Graph.Play();
        }
    }
}
