/*
 * Drives board-wide weather each frame. A caller passes the weather kind, intensity, look, style
 * pack and board size to Update, which derives a floor tint and then runs five particle emitters
 * (rain splashes, small box splashes, ripples, snow landings and wind-blown debris), a fog quad,
 * per-box snow caps and a wet floor with wet box tops. Spawning is paced by a per-emitter owed
 * count that Run fills from rate and frame time and pays off one Emit call at a time. Landing
 * positions come from camera-relative random draws checked against the Cells, Boxes and Ledge
 * callbacks the owner assigns. Cap and wet levels ease toward their targets over tens of seconds,
 * and everything built for a board is discarded when the board, width or height passed to Update
 * changes.
 */
using System;
using System.Collections.Generic;
using ALLATRO.Sim;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;

namespace ALLATRO.Game
{
    /// <summary>Weather across the whole board: sprite particles that settle onto blocks, debris blown across the air,
    /// a fog sheet, snow caps and a wet floor. One <c>ParticleSystem</c> per effect, simulated on the CPU.</summary>
    public sealed class BoardWeather
    {
        /// <summary>
        /// Resources folder prefix: every material is loaded as Resource plus "/" plus a sprite or
        /// effect name, and a missing material disables only that one effect.
        /// </summary>
        public const string Resource = "Weather/Board";

        // spawn rates per second and population caps
        public const float SplashRate = 80f;
        public const float RippleRate = 90f;
        public const float BoxSplashRate = 32f;
        public const float SnowLandRate = 40f;
        public const float DebrisRate = 4f;

        /// <summary>
        /// Population caps are scaled by Tier and rounded, so SplashMax on mobile gives
        /// RoundToInt(112 × 0.5) = 56 live splashes at most; Run never emits while the count is at
        /// the cap.
        /// </summary>
        public const int SplashMax = 112;
        public const int RippleMax = 128;
        public const int BoxSplashMax = 56;
        public const int SnowLandMax = 96;
        public const int DebrisMax = 14;

        /// <summary>
        /// Full splashes draw their size between 0.86 and 1.14 times SplashSize (about 0.82 to
        /// 1.08), and small box splashes between 0.43 and 0.57 times it.
        /// </summary>
        public const float SplashSize = 0.95f;
        /// <summary>
        /// These alphas are the peak per kind; EmitAt scales each particle by a random 0.75 to 1,
        /// so splashes land between about 0.64 and 0.85.
        /// </summary>
        public const float SplashAlpha = 0.85f;
        public const float BoxSplashAlpha = 0.8f;
        public const float RippleAlpha = 0.5f;
        public const float SnowLandAlpha = 0.6f;
        public const float DebrisAlpha = 0.6f;

        /// <summary>
        /// FogHeight is also the lift above the surface for full splashes, so those sit at the same
        /// height as the fog sheet.
        /// </summary>
        public const float FogHeight = 0.06f;
        /// <summary>
        /// The fog alphas and caps go straight to the fog shader as _LargeAlpha, _SmallAlpha,
        /// _NearCap and _FarCap on every frame the fog is on.
        /// </summary>
        public const float FogLargeAlpha = 0.22f;
        public const float FogSmallAlpha = 0.15f;
        public const float FogNearCap = 0.12f;
        public const float FogFarCap = 0.30f;

        /// <summary>
        /// The shader receives _Cover as CapCover times the eased cap level, so 0.6 at full level.
        /// Build and melt seconds are the time the level takes to cross the whole 0 to 1 span.
        /// </summary>
        public const float CapCover = 0.6f;
        public const float CapAlpha = 0.85f;
        public const float CapBuildSeconds = 25f;
        public const float CapMeltSeconds = 12f;

        /// <summary>
        /// WetShade halves the gamma floor mean to make the wet tone, and the fog divides by it
        /// again. WetDarken also serves as the fallback floor grey when no pack is given.
        /// </summary>
        public const float WetShade = 0.5f;
        public const float WetDarken = 0.2f;
        public const float WetTopDarken = 0.16f;
        public const float WetSheen = 1f;
        public const float WetHeight = 0.003f;
        public const float WetBuildSeconds = 20f;
        public const float WetDrySeconds = 30f;
        /// <summary>
        /// Time one wet-mask cell takes to go fully wet or fully dry after its Dry probe flips.
        /// </summary>
        public const float WetCellSeconds = 0.4f;
        public const float LedgeMargin = 0.15f;
        /// <summary>
        /// Floor luminance above this counts as a light floor; Tint also uses it as the blend
        /// fraction toward WetGrey.
        /// </summary>
        public const float LightFloor = 0.30f;

        static readonly ProfilerMarker Marker = new ProfilerMarker("ALLATRO.BoardWeather");
        /// <summary>
        /// Neutral fallback for the floor's wet tone, and the grey that landing tints lean toward
        /// on light floors.
        /// </summary>
        static readonly Color WetGrey = new Color(0.38f, 0.43f, 0.5f, 1f);
        /// <summary>
        /// Unit quad shared by every snow cap and wet top of every instance; CapMesh builds it
        /// once.
        /// </summary>
        static Mesh _capMesh;

        readonly Transform _root;
        /// <summary>
        /// Each emitter is created by Run the first time it is wanted and then kept even while its
        /// weather is off, so it only stops spawning; apart from Dispose, only debris is ever
        /// destroyed and rebuilt, when its family changes.
        /// </summary>
        Emitter _splash;
        Emitter _boxSplash;
        Emitter _ripple;
        Emitter _snow;
        Emitter _debris;
        /// <summary>
        /// Family the current debris emitter was built with, compared each frame to detect a pack
        /// change.
        /// </summary>
        string _debrisFamily;

        /// <summary>
        /// Board the per-board objects were built for, plus its cell counts; Update compares these
        /// to decide when to discard those objects.
        /// </summary>
        Transform _board;
        int _w;
        int _h;

        GameObject _fog;
        Material _fogMat;
        Mesh _fogMesh;

        /// <summary>
        /// One material instance shared by all caps; per-cap differences go through _capBlock.
        /// </summary>
        Material _capMat;
        GameObject[,] _caps;
        MaterialPropertyBlock _capBlock;
        /// <summary>
        /// Cap level eased toward its target in Update; caps are hidden at or below 0.01.
        /// </summary>
        float _capLevel;

        GameObject _wet;
        Mesh _wetMesh;
        Material _wetMat;
        Material _wetTopMat;
        Texture2D _wetMask;
        /// <summary>
        /// Per-cell wetness in row-major order (y × _w + x), holding −1 until first filled;
        /// _wetBytes holds the same values as the 0 to 255 bytes last written to the mask.
        /// </summary>
        float[] _wetCells;
        byte[] _wetBytes;
        GameObject[,] _wetTops;
        MaterialPropertyBlock _wetBlock;

        /// <summary>Change tier: 1 desktop, 0.5 mobile. Cuts population caps and rates, not lifetimes or holds.</summary>
        public static float Tier => Application.isMobilePlatform || Application.platform == RuntimePlatform.WebGLPlayer ? 0.5f : 1f;

        /// <summary>
        /// Live particles across the five emitters; an emitter not yet created counts as zero.
        /// </summary>
        public int Alive
        {
            get
            {
                int a = 0;
                foreach (Emitter e in new[] { _splash, _boxSplash, _ripple, _snow, _debris })
                    if (e?.System != null) a += e.System.particleCount;
                return a;
            }
        }

        /// <summary>
        /// The fog counts as on only while its sheet exists and is active; it is deactivated, not
        /// destroyed, when fog ends.
        /// </summary>
        public bool FogOn => _fog != null && _fog.activeSelf;
        public float CapLevel => _capLevel;
        /// <summary>
        /// Eased toward the rain intensity in Update; the public setter lets a caller also set it
        /// between frames.
        /// </summary>
        public float WetLevel { get; set; }

        // seeded sequence: reloading an episode reproduces the same sparkle
        readonly System.Random _rng = new System.Random(723501);
        /// <summary>
        /// Snow tint for caps with no wet lean, and a separate landing tint that leans 35% on light
        /// floors. Both keep their last value after snow stops, so melting caps keep their colour.
        /// </summary>
        Color _snowColour = Color.white;
        Color _snowLand = Color.white;
        /// <summary>
        /// CellProbe reports whether a cell can take a landing and its top height; a top above 0.2
        /// counts as a box. BoxProbe adds the box width used to scale caps and wet tops, and
        /// DryProbe returning true keeps a cell's floor mask dry.
        /// </summary>
        public delegate bool CellProbe(int x, int y, out float top);
        public delegate bool BoxProbe(int x, int y, out float top, out float size);
        public delegate bool DryProbe(int x, int y);
        /// <summary>
        /// Per-particle callback that Run invokes once for each whole particle it owes.
        /// </summary>
        delegate void Emit();

        sealed class Emitter
        {
            /// <summary>
            /// Fractional particle debt carried between frames, so low rates still emit. At 4 per
            /// second and 60 fps it accrues about 0.067 a frame and emits one particle every 15
            /// frames.
            /// </summary>
            public ParticleSystem System;
            public float Owed;
        }

        /// <summary>World-space locator for the foreshore belt. The belt is authored scenery, not a board cell, but
        /// readback is cell-indexed; this is the only crossing, so the vocabulary stays two queries.</summary>
        public Func<SceneryLedge> Ledge;
        Color _floorWet = WetGrey;   // neutral fallbacks: every emit and the fog tint read these
        float _floorLum = 0.04f;   // Rec.709 luminance of the floor tint
        /// <summary>
        /// Probes are assigned by the owner. With Cells null nothing lands, and with Boxes null no
        /// caps are shown and wet tops are not updated.
        /// </summary>
        public CellProbe Cells;
        public BoxProbe Boxes;
        public DryProbe Dry;

        /// <summary>
        /// Creates the root that parents every particle system; board-bound objects are parented to
        /// the board instead.
        /// </summary>
        public BoardWeather(Transform parent)
        {
            _root = new GameObject("BoardWeather").transform;
            _root.SetParent(parent, false);
        }

        /// <summary>
        /// Destroys the board objects first, then the material instances, then the root with every
        /// emitter under it. The shared cap mesh is left alone.
        /// </summary>
        public void Dispose()
        {
            ClearBoard();
            if (_fogMat != null) UnityEngine.Object.Destroy(_fogMat);
            if (_capMat != null) UnityEngine.Object.Destroy(_capMat);
            if (_wetMat != null) UnityEngine.Object.Destroy(_wetMat);
            if (_wetTopMat != null) UnityEngine.Object.Destroy(_wetTopMat);
            if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
        }

        // ------------------------------------------------------------------
        void ClearBoard()
        {
            // Discards everything sized to or parented under the old board. Emitters and material
            // instances survive, since they hold no board size.
            if (_fog != null) UnityEngine.Object.Destroy(_fog);
            if (_fogMesh != null) UnityEngine.Object.Destroy(_fogMesh);
            _fog = null; _fogMesh = null;
            if (_caps != null)
                foreach (GameObject g in _caps)
                    if (g != null) UnityEngine.Object.Destroy(g);
            _caps = null;
            if (_wet != null) UnityEngine.Object.Destroy(_wet);
            if (_wetMesh != null) UnityEngine.Object.Destroy(_wetMesh);
            if (_wetMask != null) UnityEngine.Object.Destroy(_wetMask);
            // Nulling the arrays makes Wet rebuild the mask at the new board size.
            _wet = null; _wetMesh = null; _wetMask = null; _wetCells = null; _wetBytes = null;
            if (_wetTops != null)
                foreach (GameObject g in _wetTops)
                    if (g != null) UnityEngine.Object.Destroy(g);
            _wetTops = null;
        }

        // ------------------------------------------------------------------
        public void Update(float dt, Weather kind, float i, WeatherLook look, MapStylePack pack, Transform board, int w, int h, Vector3 wind)
        {
            // On a board or size change, the next calls to Fog, Caps and Wet rebuild their
            // geometry from scratch.
            using var _ = Marker.Auto();

            if (board != _board || w != _w || h != _h)
            {
                ClearBoard();
                _board = board; _w = w; _h = h;
            }
            // The floor tint is the wet tone's lightness in play, taken from the pack applied to this board
            Color fm = pack != null ? pack.FloorMean
                : new Color(WetDarken, WetDarken, WetDarken, 1f);
            // Rec.709 luminance of the floor mean. Without a pack the fallback grey of 0.2 gives
            // 0.2, below LightFloor, so tints take the dark-floor path.
            _floorLum = 0.2126f * fm.r + 0.7152f * fm.g + 0.0722f * fm.b;
            // The wet tone is the floor mean in gamma space, halved; alpha is reset because
            // halving would also halve it.
            _floorWet = fm.gamma * WetShade;
            _floorWet.a = 1f;

            // ---------- landing sprites ----------
            bool any = _board != null && look != null && !look.None && i > 0f;
            // Rain and snow need a board-zone layer in the look, so a look without one leaves the
            // matching emitters idle even while it rains.
            WeatherLayer rain = any && (kind == Weather.Rain || kind == Weather.DirectionalRain) ? LandingLayer(look, true) : null;
            WeatherLayer snow = any && kind == Weather.Snow ? LandingLayer(look, false) : null;

            float tier = Tier;
            // The lambdas read rain and compute Tint afresh at each emit. Full splashes and
            // ripples ask for floor landings, small splashes for box tops.
            Run(ref _splash, rain != null, "rain_splash", dt, SplashRate * i * tier, Mathf.RoundToInt(SplashMax * tier),
                () => EmitLanding(_splash, false, Tint(rain), SplashAlpha, 0.86f * SplashSize, 1.14f * SplashSize, FogHeight));
            Run(ref _boxSplash, rain != null, "rain_splash_small", dt, BoxSplashRate * i * tier, Mathf.RoundToInt(BoxSplashMax * tier),
                () => EmitLanding(_boxSplash, true, Tint(rain), BoxSplashAlpha, 0.43f * SplashSize, 0.57f * SplashSize, 0.03f));
            Run(ref _ripple, rain != null, "rain_ripple", dt, RippleRate * i * tier, Mathf.RoundToInt(RippleMax * tier),
                () => EmitLanding(_ripple, false, Tint(rain), RippleAlpha, 0.85f, 1.15f, 0.012f));

            if (snow != null)
            {
                _snowColour = Tint(snow, 0f);
                _snowLand = Tint(snow, 0.35f);
            }
            // About 30% of snow landings ask for a box top and the rest for floor. EmitLanding's
            // box/floor rule then drops floor requests whose draw hits a box.
            Run(ref _snow, snow != null, "snow_land", dt, SnowLandRate * i * tier, Mathf.RoundToInt(SnowLandMax * tier),
                () => EmitLanding(_snow, _rng.NextDouble() < 0.3, _snowLand, SnowLandAlpha, 0.13f, 0.18f, 0.01f));

            // ---------- caps, fog, floor wetness ----------
            // the debris the board reads is weather's own consequence, not the pack's scenery: leaves, petals or sand
            // blown across the board on Windy, and a lighter share of it in driven rain
            string family = DebrisFamily(pack);
            // A new family needs a different sprite material, so the old debris system is
            // destroyed and Run rebuilds it under the new name.
            if (family != _debrisFamily && _debris != null)
            { UnityEngine.Object.Destroy(_debris.System.gameObject); _debris = null; }
            _debrisFamily = family;
            // Windy blows debris at the full rate, driven rain at 40%, and other kinds stop
            // spawning. Example: Windy, intensity 1, desktop, sand gives 4 × 1 × 1 × 1 × 2 = 8 per
            // second, with at most 14 alive.
            float drift = kind == Weather.Windy ? 1f : kind == Weather.DirectionalRain ? 0.4f : 0f;
            Run(ref _debris, any && drift > 0f, "debris_" + family, dt,
                DebrisRate * drift * i * tier * (family == "sand" ? 2f : 1f), Mathf.RoundToInt(DebrisMax * tier),
                () => EmitDebris(wind, family));

            // Fog is also off under SimpleEffects, and Fog then hides any existing sheet.
            bool fog = any && kind == Weather.Fog && !GameSettings.SimpleEffects;
            Fog(fog, i, look);
            float capTarget = snow != null ? i : 0f;
            // The MoveTowards step is dt divided by the build or melt seconds. At 60 fps building
            // moves 1/1500 per frame, so 0 to 1 takes 25 s, and melting back takes 12 s.
            _capLevel = Mathf.MoveTowards(_capLevel, capTarget, dt / (capTarget > _capLevel ? CapBuildSeconds : CapMeltSeconds));
            Caps();

            // Only rain wets the board; under snow, fog or no weather the floor dries over
            // WetDrySeconds.
            float wetTarget = any && (kind == Weather.Rain || kind == Weather.DirectionalRain) ? i : 0f;
            WetLevel = Mathf.MoveTowards(WetLevel, wetTarget, dt / (wetTarget > WetLevel ? WetBuildSeconds : WetDrySeconds));
            Wet(dt);
        }

        // ------------------------------------------------------------------
        static WeatherLayer LandingLayer(WeatherLook look, bool streak)
        {
            // Returns the first board-zone layer with the wanted streak flag and FallMax above
            // 0.3, skipping null layers; with no match it returns null.
            foreach (var l in look.Layers)
                if (l != null && l.Zone == WeatherZone.Board && l.Streak == streak && l.FallMax > 0.3f)
                    return l;
            return null;
        }

        /// <summary>The landing tint: on a light floor it leans toward the wet tone, otherwise toward white.</summary>
        Color Tint(WeatherLayer l, float wet = 0.9f)
        {
            // Takes the layer's first colour, or white. On a light floor it blends by wet toward a
            // tone 30% of the way from the floor's wet tone to WetGrey; otherwise it lifts a fixed
            // 25% toward white and ignores wet.
            Color c = l != null && l.Colours != null && l.Colours.Length > 0 ? l.Colours[0] : Color.white;
            c = FloorLight
                ? Color.Lerp(c, Color.Lerp(_floorWet, WetGrey, LightFloor), wet)
                : Color.Lerp(c, Color.white, 0.25f);
            // Alpha is forced to 1 here; EmitAt sets the real particle alpha.
            c.a = 1f;
            return c;
        }

        /// <summary>The shader's gate, on the one tint the shader does not own.</summary>
        bool FloorLight => _floorLum > LightFloor;

        // ---------------- particle machinery -------------------------------
        void Run(ref Emitter e, bool want, string sprite, float dt, float rate, int max, Emit emit)
        {
            // When the effect is not wanted, pending debt is dropped so a restart does not burst.
            // Particles already alive play out their lifetimes.
            if (!want)
            {
                if (e != null) e.Owed = 0f;
                return;
            }
            // While the material is missing, creation is retried on every frame the effect is
            // wanted.
            if (e == null) e = Make(sprite);
            if (e == null) return;

            // WeatherRig's unscaled driver steps paused time; ambient particles follow the same clock
            var main = e.System.main;
            // Settings are written only when they differ, so the module is not rewritten every
            // frame.
            if (main.useUnscaledTime != WeatherRig.UnscaledForCheck) main.useUnscaledTime = WeatherRig.UnscaledForCheck;
            if (main.maxParticles != Mathf.Max(1, max)) main.maxParticles = Mathf.Max(1, max);

            // Debt grows by rate × dt (a negative dt adds nothing) and is capped at the larger of
            // 8 and half a second's worth. At 80 per second the cap is 40, so a long frame stall
            // emits at most 40 at once.
            e.Owed = Mathf.Min(e.Owed + rate * Mathf.Max(0f, dt), Mathf.Max(8f, rate * 0.5f));
            while (e.Owed >= 1f)
            {
                e.Owed -= 1f;
                // Debt owed while the population is at its cap is still paid off without emitting,
                // so it never piles up behind the cap.
                if (e.System.particleCount < max) emit();
            }
        }

        /// <summary>
        /// Builds a world-space particle system while the object is inactive. Emission and shape
        /// are off and speed and gravity are zero, so particles appear only through explicit Emit
        /// calls and move only by the velocity given to them.
        /// </summary>
        Emitter Make(string sprite)
        {
            Material mat = Resources.Load<Material>(Resource + "/" + sprite);
            if (mat == null) return null;

            var go = new GameObject("BoardWeather_" + sprite);
            go.transform.SetParent(_root, false);
            go.SetActive(false);   // configure while inert: the module writes below run with no OnValidate storm
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = true;
            // Positions passed in EmitParams are world positions, and particles stay put if the
            // root moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSpeed = 0f;
            main.gravityModifier = 0f;

            var emission = ps.emission;
            emission.enabled = false;
            var shape = ps.shape;
            shape.enabled = false;

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = LightProbeUsage.Off;
            r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            r.maxParticleSize = 3f;

            var tex = ps.textureSheetAnimation;
            tex.enabled = true;
            if (sprite.StartsWith("debris_"))
            {
                // fixed frame rate, single rows: the band is 8 wide and drifters walk the tiles horizontally, so the
                // population shows several varieties at once instead of one family advancing in unison
                tex.numTilesX = 8; tex.numTilesY = 4;
                tex.animation = ParticleSystemAnimationType.SingleRow;
                tex.rowMode = ParticleSystemAnimationRowMode.Random;
                tex.timeMode = ParticleSystemAnimationTimeMode.FPS;
                // Frame rate by family: 8 fps for sand, 14 for metal and confetti, 12 for the
                // rest.
                tex.fps = sprite.EndsWith("sand") ? 8f : sprite.EndsWith("metal") || sprite.EndsWith("confetti") ? 14f : 12f;
                r.renderMode = ParticleSystemRenderMode.Billboard;
                // opaque for most of its flight, fading in at the start and out across the end
                var col = ps.colorOverLifetime;
                col.enabled = true;
                var g = new Gradient();
                // Alpha ramps from 0 to 1 over the first 12% of life, holds until 85%, then fades
                // to 0. The colour keys stay white, so startColor carries the tint.
                g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                          new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.12f),
                                  new GradientAlphaKey(1f, 0.85f), new GradientAlphaKey(0f, 1f) });
                col.color = new ParticleSystem.MinMaxGradient(g);
                // the flight path wanders a little across its length
                var noise = ps.noise;
                noise.enabled = true;
                noise.strength = 0.6f;
                noise.frequency = 0.5f;
                noise.scrollSpeed = 0.4f;
                noise.quality = ParticleSystemNoiseQuality.Low;
                noise.damping = true;
            }
            else
            {
                // Landing sprites play the whole 4×4 sheet exactly once over each particle's
                // lifetime.
                tex.numTilesX = tex.numTilesY = 4;
                tex.animation = ParticleSystemAnimationType.WholeSheet;
                tex.timeMode = ParticleSystemAnimationTimeMode.Lifetime;
                tex.frameOverTime = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0f, 1f, 1f));
                tex.cycleCount = 1;

                // Ripples and snow lie flat on the surface; splashes stand upright with a vertical
                // pivot offset of 0.31.
                bool horizontal = sprite == "rain_ripple" || sprite == "snow_land";
                r.renderMode = horizontal ? ParticleSystemRenderMode.HorizontalBillboard : ParticleSystemRenderMode.Billboard;
                if (!horizontal) r.pivot = new Vector3(0f, 0.31f, 0f);

                // Default lifetimes: rain_splash 0.32 / 0.6 ≈ 0.53 s, the small splash 0.4 s,
                // ripple 0.8 s and snow 2.5 s, though EmitAt overrides snow with 2 to 3 s.
                main.startLifetime = sprite == "rain_splash" ? 0.32f / 0.6f
                    : sprite == "rain_splash_small" ? 0.4f
                    : sprite == "rain_ripple" ? 0.8f : 2.5f;
            }
            // Activated only after configuration, then played so that later Emit calls take
            // effect.
            go.SetActive(true);
            ps.Play();
            return new Emitter { System = ps };
        }

        /// <summary>
        /// Uniform float from a to just below b; every random draw in this class comes from the
        /// seeded _rng.
        /// </summary>
        float Range(float a, float b) => a + (float)_rng.NextDouble() * (b - a);

        /// <summary>A uniform point in the visible area, in board-local space, with its nearest cell. False when the
        /// point lies outside the board's cells.</summary>
        bool ViewPoint(out Vector3 local, out int cx, out int cy)
        {
            // Samples a rectangle ahead of the focus, rotated by camera yaw: a lateral offset
            // within ±half and a depth between near and far. Both half and the depth span are
            // floored at 3, so a tiny view still spreads its draws.
            Quaternion yaw = Quaternion.Euler(0f, CameraRig.Yaw, 0f);
            float half = Mathf.Max(3f, CameraRig.VisibleHalfWidth);
            float near = CameraRig.VisibleNear;
            float far = Mathf.Max(near + 3f, CameraRig.VisibleFar);
            // Without a camera anchor the focus falls back to the board's centre cell, at (_w −
            // 1)/2 and (_h − 1)/2 in local units.
            Vector3 world = (CameraRig.Anchor != null
                ? CameraRig.Anchor.position
                : _board.TransformPoint(new Vector3((_w - 1) * 0.5f, 0f, (_h - 1) * 0.5f)))
                + yaw * new Vector3(Range(-half, half), 0f, Range(near, far));
            local = _board.InverseTransformPoint(world);
            // Cells sit at integer local coordinates, so rounding finds the nearest one: a local x
            // of 2.6 gives cx 3.
            cx = Mathf.RoundToInt(local.x);
            cy = Mathf.RoundToInt(local.z);
            // outside the encoded footprint: no block lives there, and readback would call it bare ground
            return cx >= 0 && cy >= 0 && cx < _w && cy < _h;
        }

        /// <summary>
        /// Places one landing sprite on the floor (onBox false) or on a box top (onBox true), or
        /// does nothing if no suitable surface is found.
        /// </summary>
        void EmitLanding(Emitter e, bool onBox, Color tint, float alpha, float sizeMin, float sizeMax, float lift)
        {
            if (_board == null || Cells == null) return;
            // draws that miss the wanted surface are retried, up to three times
            for (int i = 0; i < 3; i++)
            {
                Vector3 local; int cx, cy;
                if (!ViewPoint(out local, out cx, out cy))
                {
                    // past the grid's end: the one visible surface that has no cell. Box splashes stay away, because a
                    // box wall runs through the belt's columns and a draw there would ring it
                    SceneryLedge w = !onBox && Ledge != null ? Ledge() : null;
                    // The ledge is looked up only for floor emitters, and only after an off-grid
                    // draw.
                    if (w != null && w.Contains(local, LedgeMargin))
                        EmitAt(e, new Vector3(local.x, -w.Drop + lift, local.z), tint, alpha, sizeMin, sizeMax);
                    return;   // first view point is authoritative even when it is off the grid
                }
                // A cell the probe rejects is simply redrawn.
                if (!Cells(cx, cy, out float top)) continue;

                bool box = top > 0.2f;
                // On a kind mismatch, a box request redraws but a floor request gives up. Floor
                // sprites therefore thin out where boxes fill the view instead of being pushed
                // onto the visible floor.
                if (box != onBox) { if (onBox) continue; else return; }

                // scatter within the seen cell, inset so a splash on a rim lands on the wall half once, not spilling
                // onto a neighbour nobody was looking at
                float m = box ? 0.3f : 0.38f;
                // Example: a local x of 3.45 in floor cell 3 clamps to 3.38. The height is the
                // probed top plus the caller's lift.
                Vector3 p = new Vector3(cx + Mathf.Clamp(local.x - cx, -m, m), top + lift, cy + Mathf.Clamp(local.z - cy, -m, m));
                EmitAt(e, p, tint, alpha, sizeMin, sizeMax);
                // After three failed draws nothing is emitted, and Run has already counted the
                // particle as paid.
                return;
            }
        }

        /// <summary>
        /// Emits one particle at a board-local point, converted to world space because the system
        /// simulates in world space.
        /// </summary>
        void EmitAt(Emitter e, Vector3 p, Color tint, float alpha, float sizeMin, float sizeMax)

        {
            Color c = tint;
            c.a = alpha * Range(0.75f, 1f);   // per-particle alpha spread
            var ep = new ParticleSystem.EmitParams
            {
                position = _board.TransformPoint(p),
                startSize = Range(sizeMin, sizeMax),
                startColor = c,
                // flat sprites lying on the surface get a random spin; upright ones stay upright
                rotation = e.System.GetComponent<ParticleSystemRenderer>().renderMode == ParticleSystemRenderMode.HorizontalBillboard ? Range(0f, 360f) : 0f,
                velocity = Vector3.zero,
                applyShapeToPosition = false,   // the cell-centred position is the contract
            };
            // Snow gets a per-particle lifetime of 2 to 3 s instead of the system default of 2.5
            // s.
            if (e == _snow) ep.startLifetime = Range(2f, 3f);
            e.System.Emit(ep, 1);
        }

        // ---------------- debris: blown across the air above the board -----
        // CPU simulation on a capped population, driven by the camera-relative wind
        static Color Hex(int rgb) => new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, 1f);

        /// <summary>
        /// Colour sets keyed by the family names DebrisFamily returns; EmitDebris picks one entry
        /// at random.
        /// </summary>
        static readonly Dictionary<string, Color[]> DebrisColours = new Dictionary<string, Color[]>
        {
            { "leaves", new[] { Hex(0xB9C46A), Hex(0x9FB55A), Hex(0xCFD38A) } },
            { "petals", new[] { Hex(0xF0D6DE), Hex(0xEBC9D6), Hex(0xF5E6EA) } },
            { "sand", new[] { Hex(0xD9D0B4), Hex(0xCFC6A8), Hex(0xE3DCC4) } },
            { "metal", new[] { Hex(0xC4C8CE), Hex(0xA9AEB6), Hex(0xD3D6DA) } },
            { "confetti", new[] { Hex(0xF2F2F2), Hex(0xCDE3F5), Hex(0xF5E1EC), Hex(0xDDF0D5), Hex(0xEEEBC8) } },
        };

        /// <summary>What the wind visibly carries on this surface. Detection reads the pack's id and what it derives
        /// from, and falls back to leaves.</summary>
        public static string DebrisFamily(MapStylePack pack)
        {
            // Lowercases the id and derived-from name joined by a space, then tests keyword groups
            // in a fixed order where the first hit wins. An id containing "garden" derived from
            // one containing "steel" yields petals, because petals is tested before metal. A null
            // pack tests only the space and gets leaves.
            string s = ((pack != null ? pack.Id : "") + " " + (pack != null ? pack.DerivedFrom : "")).ToLowerInvariant();
            if (Has(s, "carnival", "circus", "joker", "party", "arcade", "candy", "vapor")) return "confetti";
            if (Has(s, "hearts", "flower", "garden", "blossom", "impression", "petal")) return "petals";
            if (Has(s, "diamonds", "desert", "sand", "dune", "wasteland")) return "sand";
            if (Has(s, "spades", "metal", "space", "steel", "gear", "cyber", "neon", "gothic", "crt", "steam", "brutal")) return "metal";
            return "leaves";
        }

        /// <summary>
        /// True when any key occurs as a substring; the caller lowercases s beforehand.
        /// </summary>
        static bool Has(string s, params string[] keys)
        {
            foreach (string k in keys)
                if (s.Contains(k)) return true;
            return false;
        }

        /// <summary>
        /// Spawns one drifter on the upwind edge of a square around the view centre, moving
        /// downwind fast enough to cross that square within its lifetime.
        /// </summary>
        void EmitDebris(Vector3 wind, string family)
        {
            if (_board == null) return;
            // a strip across the visible area, pushed upwind so it sweeps downwind
            Quaternion yaw = Quaternion.Euler(0f, CameraRig.Yaw, 0f);
            float half = Mathf.Max(3f, CameraRig.VisibleHalfWidth);
            float near = CameraRig.VisibleNear;
            float far = Mathf.Max(near + 3f, CameraRig.VisibleFar);
            Vector3 c = CameraRig.Anchor != null
                ? CameraRig.Anchor.position
                : _board.TransformPoint(new Vector3((_w - 1) * 0.5f, 0f, (_h - 1) * 0.5f));
            // The focus is the middle of the visible depth band ahead of the anchor or the board
            // centre.
            Vector3 focus = c + yaw * new Vector3(0f, 0f, 0.5f * (near + far));
            // Half-size of the spawn square. Example: half 6, near 2 and far 12 give max(6, 5) + 1
            // = 7.
            float depth = Mathf.Max(half, 0.5f * (far - near)) + 1f;

            // Only the horizontal wind direction counts; wind weaker than 0.1 blows along +x.
            Vector3 flat = wind.sqrMagnitude > 0.01f ? new Vector3(wind.x, 0f, wind.z).normalized : Vector3.right;
            Vector3 dir = flat, side = Vector3.Cross(Vector3.up, dir);
            float speed = Range(3f, 5f);
            // Starts one depth upwind of the focus, spread up to ±depth sideways.
            Vector3 pos = focus - dir * depth + side * Range(-depth, depth);
            // Height is 0.3 to 1.4 above the board's origin, not above any block.
            pos.y = _board.position.y + Range(0.3f, 1.4f);

            Color[] cols = DebrisColours[family];
            Color col = cols[_rng.Next(cols.Length)];
            col.a = (family == "confetti" ? 0.65f : family == "sand" ? 0.55f : DebrisAlpha) * Range(0.7f, 1f);
            // Family size ranges, later multiplied by 1.4 as the start size.
            float size = family == "sand" ? Range(0.04f, 0.06f)
                : family == "petals" ? Range(0.07f, 0.1f)
                : family == "confetti" ? Range(0.06f, 0.08f)
                : Range(0.08f, 0.12f);
            // A lifetime of 2 × depth / speed lets a particle travel twice the depth, from the
            // upwind edge to the downwind one: depth 7 at speed 4 gives 3.5 s. A small random
            // vertical drift is added to the velocity.
            _debris.System.Emit(new ParticleSystem.EmitParams
            {
                position = pos,
                velocity = dir * speed + Vector3.up * Range(-0.15f, 0.25f),
                startSize = size * 1.4f,
                startColor = col,
                startLifetime = 2f * depth / speed,
                rotation = Range(0f, 360f),
                applyShapeToPosition = false,
            }, 1);
        }

        // ---------------- fog: one sheet over the board ---------------------
        void Fog(bool want, float i, WeatherLook look)
        {
            // Fog is a flat quad at FogHeight over exactly the board footprint. When unwanted or
            // boardless it is hidden, not destroyed, so it comes back without a rebuild.
            if (!want || _board == null)
            {
                if (_fog != null && _fog.activeSelf) _fog.SetActive(false);
                return;
            }
            if (_fog == null)
            {
                // The material instance outlives board changes; only the mesh and object are
                // rebuilt for each board.
                if (_fogMat == null)
                {
                    Material shared = Resources.Load<Material>(Resource + "/fog");
                    if (shared == null) return;
                    _fogMat = new Material(shared) { name = "BoardFog (instance)" };
                }
                _fog = new GameObject("BoardFog");
                _fog.transform.SetParent(_board, false);
                _fog.transform.localPosition = Vector3.zero;

                // exactly the footprint: a full-sized plane also rendered under every off-board corner it never lit
                float minX = 0f - 0.5f, minZ = 0f - 0.5f, maxX = _w - 0.5f, maxZ = _h - 0.5f;
                _fogMesh = new Mesh { name = "BoardFog" };
                _fogMesh.vertices = new[]
                {
                    new Vector3(minX, FogHeight, minZ), new Vector3(maxX, FogHeight, minZ),
                    new Vector3(minX, FogHeight, maxZ), new Vector3(maxX, FogHeight, maxZ)
                };
                // Two triangles wound to face upward.
                _fogMesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
                _fogMesh.RecalculateBounds();
                _fog.AddComponent<MeshFilter>().sharedMesh = _fogMesh;
                var mr = _fog.AddComponent<MeshRenderer>();
                mr.sharedMaterial = _fogMat;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                mr.lightProbeUsage = LightProbeUsage.Off;
                mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
                // _Rect passes the footprint bounds, in board-local units, to the shader.
                _fogMat.SetVector("_Rect", new Vector4(minX, minZ, maxX, maxZ));
            }
            if (!_fog.activeSelf) _fog.SetActive(true);

            // on a light floor the fog takes the floor's tone lifted toward white; otherwise the look's own tone
            _fogMat.SetColor("_Color", FloorLight
                ? Color.Lerp(_floorWet / WetShade, Color.white, 0.65f)
                : FogColour(look));
            // Shader parameters are reapplied on every frame the fog is on.
            _fogMat.SetFloat("_LargeAlpha", FogLargeAlpha);
            _fogMat.SetFloat("_SmallAlpha", FogSmallAlpha);
            _fogMat.SetFloat("_NearCap", FogNearCap);
            _fogMat.SetFloat("_FarCap", FogFarCap);

            // The fade distances use the same floors as the particle draw area.
            float near = CameraRig.VisibleNear, far = Mathf.Max(near + 3f, CameraRig.VisibleFar);
            // VisibleNear/Far are distances along the camera forward from the focus; the fade is offset by the
            // anchor's distance from the camera along the flattened forward
            Camera cam = Camera.main;
            float origin = 0f;
            if (cam != null && CameraRig.Anchor != null)
            {
                Vector3 nf = cam.transform.forward;
                nf.y = 0f;
                // Example: with the anchor 10 units ahead of the camera along its flattened
                // forward, near 2 and far 12 give _NearFar values of 12 and 22. A camera looking
                // straight down has no flat forward and keeps an origin of 0.
                origin = nf.sqrMagnitude > 1e-4f ? Vector3.Dot(CameraRig.Anchor.position - cam.transform.position, nf.normalized) : 0f;
            }
            _fogMat.SetVector("_NearFar", new Vector4(origin + near, origin + far, 0f, 0f));
            _fogMat.SetFloat("_Intensity", i);
        }

        /// <summary>The fog tone for this surface: the first layer colour, lifted toward white and raised to at least
        /// a minimum brightness.</summary>
        static Color FogColour(WeatherLook look)
        {
            const float MinPeak = 0.75f;   // the brightest channel is raised to at least this
            // Default tone when no layer has colours; the first layer that has any replaces it
            // after a 30% lift toward white.
            Color c = new Color(0.86f, 0.88f, 0.9f, 1f);
            foreach (var l in look.Layers)
                if (l != null && l.Colours != null && l.Colours.Length > 0)
                { c = Color.Lerp(l.Colours[0], Color.white, 0.3f); break; }
            float peak = c.maxColorComponent;
            // Example: (0.4, 0.5, 0.3) has a peak of 0.5 and is scaled by 1.5 to (0.6, 0.75,
            // 0.45). Pure black stays black, since a peak of 0 is skipped.
            if (peak < MinPeak && peak > 0f) c *= MinPeak / peak;
            c.a = 1f;
            return c;
        }

        // ---------------- caps: one plane per box --------------------------
        void Caps()
        {
            // Keeps one flat quad per box cell, created on first need and then shown or hidden as
            // the Boxes probe changes; all caps share one material whose cover follows the eased
            // cap level.
            if (_board == null || Boxes == null || _capLevel <= 0.01f)
            {
                if (_caps != null)
                    foreach (GameObject g in _caps)
                        if (g != null && g.activeSelf) g.SetActive(false);
                return;
            }
            if (_capMat == null)
            {
                Material shared = Resources.Load<Material>(Resource + "/snow_cap");
                if (shared == null) return;
                _capMat = new Material(shared) { name = "SnowCap (instance)" };
                _capBlock = new MaterialPropertyBlock();
            }
            // Material values are shared by every cap, so they are set once per frame before the
            // loop.
            _capMat.SetFloat("_Cover", CapCover * _capLevel);
            _capMat.SetFloat("_MaxAlpha", CapAlpha);
            _capMat.SetColor("_Color", _snowColour);

            // The array is sized to the board on first use, and ClearBoard nulls it when the board
            // changes.
            if (_caps == null) _caps = new GameObject[_w, _h];
            for (int x = 0; x < _w; x++)
                for (int y = 0; y < _h; y++)
                {
                    bool has = Boxes(x, y, out float top, out float size);
                    GameObject g = _caps[x, y];
                    if (!has)
                    {
                        if (g != null && g.activeSelf) g.SetActive(false);
                        continue;
                    }
                    if (g == null)
                    {
                        g = new GameObject("snow_cap_" + x + "_" + y);
                        g.transform.SetParent(_board, false);
                        g.AddComponent<MeshFilter>().sharedMesh = CapMesh();
                        var mr = g.AddComponent<MeshRenderer>();
                        mr.sharedMaterial = _capMat;
                        mr.shadowCastingMode = ShadowCastingMode.Off;
                        mr.receiveShadows = false;
                        mr.lightProbeUsage = LightProbeUsage.Off;
                        mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
                        // per-block offset: hashed from the cell, not random
                        uint h = (uint)(x * 73856093 ^ y * 19349663);
                        _capBlock.SetVector("_Offset", new Vector4((h % 997u) / 997f, ((h / 997u) % 991u) / 991f, 0f, 0f));
                        mr.SetPropertyBlock(_capBlock);
                        _caps[x, y] = g;
                    }
                    // Raised 0.004 above the box top and scaled on x and z to the reported box
                    // size, since the mesh is a unit quad.
                    g.transform.localPosition = new Vector3(x, top + 0.004f, y);
                    g.transform.localScale = new Vector3(size, 1f, size);
                    if (!g.activeSelf) g.SetActive(true);
                }
        }

        // ---------------- wet floor: full plane, per-cell mask -------------
        void Wet(float dt)
        {
            // Below a wet level of 0.005, the floor plane and every box top are hidden.
            if (_board == null || WetLevel <= 0.005f)
            {
                if (_wet != null && _wet.activeSelf) _wet.SetActive(false);
                // the box tops dry with the floor
                if (_wetTops != null)
                    foreach (GameObject g in _wetTops)
                        if (g != null && g.activeSelf) g.SetActive(false);
                return;
            }
            if (_wetMat == null)
            {
                Material shared = Resources.Load<Material>(Resource + "/wet");
                if (shared == null) return;
                _wetMat = new Material(shared) { name = "BoardWet (instance)" };
                // Two instances of the same source material: the floor reads the per-cell mask,
                // while the tops switch it off and use a fixed darkening.
                _wetTopMat = new Material(shared) { name = "BoxTopWet (instance)" };
                _wetTopMat.SetFloat("_UseMask", 0f);   // the cap is 1x1: no packed reach to read
                _wetBlock = new MaterialPropertyBlock();
            }
            // dirty forces a mask upload on the frame the mask is created.
            bool dirty = false;
            if (_wet == null)
            {
                dirty = true;
                _wet = new GameObject("BoardWet");
                _wet.transform.SetParent(_board, false);

                float minX = 0f - 0.5f, minZ = 0f - 0.5f;
                float maxX = _w - 0.5f, maxZ = _h - 0.5f;
                _wetMesh = new Mesh { name = "BoardWet" };
                _wetMesh.vertices = new[]
                {
                    new Vector3(minX, WetHeight, minZ), new Vector3(maxX, WetHeight, minZ),
                    new Vector3(minX, WetHeight, maxZ), new Vector3(maxX, WetHeight, maxZ)
                };
                _wetMesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one };
                _wetMesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
                _wetMesh.RecalculateBounds();
                _wet.AddComponent<MeshFilter>().sharedMesh = _wetMesh;
                // reflection probes on for this plane: the wet floor picks up reflections
                var mr = _wet.AddComponent<MeshRenderer>();
                mr.sharedMaterial = _wetMat;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                mr.lightProbeUsage = LightProbeUsage.Off;
                mr.reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;

                // One texel per cell in a single-channel linear texture. Bilinear filtering blends
                // neighbouring cells across the footprint, and clamping stops the edges from
                // wrapping to the opposite side.
                _wetMask = new Texture2D(_w, _h, TextureFormat.R8, false, true) { name = "BoardWetMask" };
                _wetMask.filterMode = FilterMode.Bilinear;
                _wetMask.wrapMode = TextureWrapMode.Clamp;
                _wetCells = new float[_w * _h];
                _wetBytes = new byte[_w * _h];
                for (int i = 0; i < _wetCells.Length; i++) _wetCells[i] = -1f;   // first frame snaps home
                _wetMat.SetTexture("_MaskTex", _wetMask);
            }
            if (!_wet.activeSelf) _wet.SetActive(true);

            // the mask IS the ramp: each cell relaxes toward where the storm wants it at its own rate
            float k = dt / WetCellSeconds;
            // With k = dt / 0.4, each cell moves about 0.042 per frame at 60 fps, crossing 0 to 1
            // in 0.4 s. Rows run outermost, so idx walks the arrays in the texture's row order.
            for (int y = 0; y < _h; y++)
                for (int x = 0; x < _w; x++)
                {
                    int idx = y * _w + x;
                    // Without a Dry probe every cell targets fully wet.
                    float target = Dry != null && Dry(x, y) ? 0f : 1f;
                    float cur = _wetCells[idx] < 0f ? target : Mathf.MoveTowards(_wetCells[idx], target, k);
                    _wetCells[idx] = cur;
                    byte b = (byte)Mathf.RoundToInt(cur * 255f);
                    // Values are quantised to bytes, so 0.5 becomes 128; only a changed byte
                    // triggers the upload.
                    if (b != _wetBytes[idx]) { _wetBytes[idx] = b; dirty = true; }
                }
            if (dirty) { _wetMask.SetPixelData(_wetBytes, 0); _wetMask.Apply(false); }

            // the floor's lightness scales how much the wet plane darkens and shines
            float rebase = Mathf.Clamp01((_floorLum - 0.03f) / 0.2f);
            _wetMat.SetFloat("_Wet", WetLevel);
            _wetMat.SetFloat("_Darken", WetDarken * rebase);
            _wetMat.SetFloat("_Sheen", WetSheen * Mathf.Lerp(0.4f, 1f, rebase));
            // Box tops ignore floor lightness and darken by the fixed WetTopDarken.
            _wetTopMat.SetFloat("_Wet", WetLevel);
            _wetTopMat.SetFloat("_Darken", WetTopDarken);
            _wetTopMat.SetFloat("_Sheen", WetSheen);
            // Without a Boxes probe the tops loop is skipped, and existing tops keep their current
            // state.
            if (Boxes == null) return;

            // the box tops: one plane per box, taking the overall wet level rather than the mask's ramp
            if (_wetTops == null) _wetTops = new GameObject[_w, _h];
            // Follows the same per-cell pattern as the snow caps and shares the unit quad, sitting
            // WetHeight above each box top.
            for (int x = 0; x < _w; x++)
                for (int y = 0; y < _h; y++)
                {
                    bool has = Boxes(x, y, out float top, out float size);
                    GameObject g = _wetTops[x, y];
                    if (!has)
                    {
                        if (g != null && g.activeSelf) g.SetActive(false);
                        continue;
                    }
                    if (g == null)
                    {
                        g = new GameObject("wet_top_" + x + "_" + y);
                        g.transform.SetParent(_board, false);
                        g.AddComponent<MeshFilter>().sharedMesh = CapMesh();
                        var mr = g.AddComponent<MeshRenderer>();
                        mr.sharedMaterial = _wetTopMat;
                        mr.shadowCastingMode = ShadowCastingMode.Off;
                        mr.receiveShadows = false;
                        mr.lightProbeUsage = LightProbeUsage.Off;
                        mr.reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
                        // A per-cell hash offset, stable for the cell, with each component in [0,
                        // 1).
                        uint h = (uint)(x * 83492791) ^ (uint)(y * 2654435761);
                        _wetBlock.SetVector("_Offset", new Vector4((h % 997u) / 997f, ((h / 997u) % 991u) / 991f, 0f, 0f));
                        mr.SetPropertyBlock(_wetBlock);
                        _wetTops[x, y] = g;
                    }
                    g.transform.localPosition = new Vector3(x, top + WetHeight, y);
                    g.transform.localScale = new Vector3(size, 1f, size);
                    if (!g.activeSelf) g.SetActive(true);
                }
        }

        /// <summary>
        /// Builds the 1×1 quad centred on the origin in the XZ plane on first call. It is static,
        /// so every instance shares it, and DontSave keeps it out of saved scenes.
        /// </summary>
        static Mesh CapMesh()
        {
            if (_capMesh != null) return _capMesh;
            _capMesh = PlayScoped.Track(new Mesh { name = "SnowCap", hideFlags = HideFlags.DontSave });
            _capMesh.vertices = new[] { new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, -0.5f), new Vector3(-0.5f, 0f, 0.5f), new Vector3(0.5f, 0f, 0.5f) };
            // Wound to face up, with uv spanning 0 to 1 across the quad.
            _capMesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            _capMesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.up, Vector2.one };
            _capMesh.RecalculateBounds();
            return _capMesh;
        }
    }
}
