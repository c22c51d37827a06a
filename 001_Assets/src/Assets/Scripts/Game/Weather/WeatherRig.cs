/*
 * Picks the weather over the board each frame and drives how it looks and sounds. Update chooses
 * the kind from a forced debug value or from a schedule hashed from the board's name, epoch and
 * match tick, so every seat gets the same kind. It then fades the strength down before switching
 * kinds and up after. The chosen look, from the style pack or else from a shared library, feeds
 * the board's landings, the particle layers, static sky-grade and scenery fields, a looped sound
 * bed with music ducking, and a lightning timer. Dispose puts all of those shared static values
 * back to neutral.
 */
using System.Collections.Generic;
using ALLATRO.Sim;
using ALLATRO.Sim.Transport;
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>Weather kinds' stable keys (locale "weather." + key, the debug line).</summary>
    public static class WeatherTable
    {
        /// <summary>
        /// Any kind without its own case, Clear included, maps to "clear".
        /// </summary>
        public static string KeyOf(Weather kind)
        {
            switch (kind)
            {
                case Weather.Rain: return "rain";
                case Weather.DirectionalRain: return "driven_rain";
                case Weather.Snow: return "snow";
                case Weather.Windy: return "windy";
                case Weather.Fog: return "fog";
                default: return "clear";
            }
        }
    }

    /// <summary>
    /// The weather over the board: which kind (the board's own schedule, from its name, epoch and the
    /// match clock, so every seat sees the same sky; or the forced debug kind), how strong, and its
    /// look: the air layers, the board's landings (<see cref="Board"/>), the grade on the sky, wind on
    /// the scenery, the sound bed under the music and the lightning.
    /// </summary>
    public sealed class WeatherRig
    {
        /// <summary>
        /// Turning this off makes Update fade to clear weather. Forced, when set, overrides the
        /// schedule.
        /// </summary>
        public static bool Enabled = true;
        public static Weather? Forced;
        /// <summary>The particles run on unscaled time (a paused check still sees them move).</summary>
        public static bool UnscaledForCheck;
        /// <summary>The player's music volume; the weather's sound bed follows it.</summary>
        public static float MusicVolume = 1f;
        /// <summary>How far the music sinks under a loud weather bed, 1 = not at all.</summary>
        public static float MusicDuck { get; private set; } = 1f;
        /// <summary>
        /// When nothing is forced, the label names the schedule.
        /// </summary>
        public static string Label => NameOf(Forced);

        const float SpellSeconds = 90f;
        const float FadeSeconds = 6f;
        const float DuckDepth = 0.35f;
        /// <summary>
        /// Scheduled casts each index to a Weather value. A roll of 55 passes the first sum of 50,
        /// falls under the next sum of 62, and gives (Weather)1.
        /// </summary>
        static readonly int[] Odds = { 50, 12, 8, 10, 12, 8 };   // by Weather value; sums to 100

        public BoardWeather Board { get; }

        readonly Transform _root;
        readonly AudioSource _bed;
        readonly AudioSource _thunder;
        readonly List<ParticleSystem> _layers = new List<ParticleSystem>();
        /// <summary>
        /// The fixed seed drives only the visual randomness: particle spawns, lightning gaps and
        /// thunder picks. The weather kind comes from the hashed schedule instead.
        /// </summary>
        readonly System.Random _rng = new System.Random(5021);
        WeatherLooks _library;
        /// <summary>
        /// _layersFor is the look the current particle systems were built for. When the look
        /// changes, Layers rebuilds them.
        /// </summary>
        WeatherLook _layersFor;
        Weather _kind = Weather.Clear;
        /// <summary>
        /// _i is the weather's current strength. It moves toward the target at 1/FadeSeconds per
        /// second and scales every effect.
        /// </summary>
        float _i;
        float _nextBolt = -1f, _boltLeft, _thunderAt = -1f, _thunderSoft = 1f;
        int _strikes;

        public WeatherRig(Transform root, WorldConfig config)
        {
            // Every particle layer and both audio sources hang off this one child object, so
            // Dispose can remove them all with it.
            _root = new GameObject("Weather").transform;
            _root.SetParent(root, false);
            Board = new BoardWeather(_root);
            _bed = _root.gameObject.AddComponent<AudioSource>();
            _bed.loop = true;
            _bed.playOnAwake = false;
            _thunder = _root.gameObject.AddComponent<AudioSource>();
            _thunder.playOnAwake = false;
        }

        /// <summary>
        /// The forced kind cycles from none to Clear, then to each following Weather value up to
        /// Fog, then back to none, which means the schedule.
        /// </summary>
        public static void ForceNext()
        {
            if (Forced == null) Forced = Weather.Clear;
            else if (Forced == Weather.Fog) Forced = null;
            else Forced = Forced.Value + 1;
        }

        public static string NameOf(Weather? kind)
            => kind.HasValue ? Locale.LOr("weather." + WeatherTable.KeyOf(kind.Value), WeatherTable.KeyOf(kind.Value))
                : Locale.LOr("weather.schedule", "schedule");

        /// <summary>The board's scheduled kind and strength at a match tick: one spell per
        /// <see cref="SpellSeconds"/>, drawn from the board's name and epoch.</summary>
        static Weather Scheduled(string board, int epoch, int tick, out float strength)
        {
            // Each spell covers SpellSeconds of match ticks. Every tick inside a spell gives the
            // same kind and strength, so the weather changes only at spell boundaries.
            int spell = (int)(tick / (SpellSeconds * RuleSet.TicksPerSecond));
            int h = WorldRules.Hash(StableHash(board), epoch, 71, spell);
            // Strength is 0.6 plus 0.4 times a share taken from the hash's upper bits. A value of
            // 500 gives about 0.8.
            strength = 0.6f + 0.4f * ((h >> 8) % 1000) / 999f;
            int roll = h % 100, sum = 0;
            for (int k = 0; k < Odds.Length; k++)
                if (roll < (sum += Odds[k])) return (Weather)k;
            return Weather.Clear;
        }

        static int StableHash(string s)
        {
            unchecked
            {
                // FNV-1a over the characters, computed in int. A null name hashes the same as an
                // empty one, and the result does not change between runs.
                int h = (int)2166136261;
                foreach (char c in s ?? "") h = (h ^ c) * 16777619;
                return h;
            }
        }

        public void Update(float dt, MatchClient client, Transform board, int w, int h, MapStylePack pack, int epoch,
            Camera cam, bool muted)
        {
            Match m = client != null ? client.Match : null;
            float strength = 1f;
            // With the rig disabled, no board, or no match, the target is clear weather. Otherwise
            // a forced kind wins over the schedule.
            Weather want = !Enabled || board == null || m == null ? Weather.Clear
                : Forced ?? Scheduled(m.Map.Name, epoch, m.TickCount, out strength);
            // A new kind first fades the current one out. Only when the strength reaches 0 does
            // the kind switch, and then it fades up to the target strength. With FadeSeconds at 6,
            // a strength of 0.8 takes 4.8 seconds to fade out.
            if (want != _kind)
            {
                _i = Mathf.MoveTowards(_i, 0f, dt / FadeSeconds);
                if (_i <= 0f) _kind = want;
            }
            else _i = Mathf.MoveTowards(_i, want == Weather.Clear ? 0f : strength, dt / FadeSeconds);

            WeatherLook look = LookFor(pack, _kind);
            bool on = look != null && !look.None && _i > 0f;
            // Windy blows hardest, driven rain less, and every other kind only lightly. The
            // direction is a fixed angle for the board and epoch, and the force grows with the
            // strength.
            float blow = _kind == Weather.Windy ? 1.2f : _kind == Weather.DirectionalRain ? 1f : 0.25f;
            float yaw = (epoch * 47 + StableHash(m != null ? m.Map.Name : "")) % 360;
            Vector3 wind = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * blow * _i;
            // The board's landings get the kind and look even at zero strength. The other effects
            // get null whenever the weather is off, which turns them off.
            Board.Update(dt, _kind, _i, look, pack, board, w, h, wind);
            Layers(dt, on ? look : null, board, w, h, wind);
            Grade(on ? look : null, cam);
            Sound(on ? look : null, muted);
            Lightning(dt, on ? look : null, muted);
        }

        WeatherLook LookFor(MapStylePack pack, Weather kind)
        {
            // Clear weather has no look. Otherwise the pack's own look wins, and the shared
            // library is loaded from Resources the first time it is needed.
            if (kind == Weather.Clear) return null;
            WeatherLook own = pack != null ? pack.WeatherFor(kind) : null;
            if (own != null) return own;
            if (_library == null) _library = Resources.Load<WeatherLooks>(WeatherLooks.Resource);
            return _library != null ? _library.For(kind) : null;
        }

        // ---- the air: one particle system per layer of the look ----
        void Layers(float dt, WeatherLook look, Transform board, int w, int h, Vector3 wind)
        {
            // A new look replaces every particle system with one per layer, sized by the layer's
            // maximum times the quality tier, and never less than 1.
            if (look != _layersFor)
            {
                foreach (ParticleSystem ps in _layers) if (ps != null) Object.Destroy(ps.gameObject);
                _layers.Clear();
                _layersFor = look;
                if (look != null)
                    foreach (WeatherLayer layer in look.Layers)
                    {
                        var go = new GameObject("WeatherLayer_" + layer.Zone);
                        go.transform.SetParent(_root, false);
                        var ps = go.AddComponent<ParticleSystem>();
                        var main = ps.main;
                        main.playOnAwake = false;
                        main.simulationSpace = ParticleSystemSimulationSpace.World;
                        main.maxParticles = Mathf.Max(1, Mathf.RoundToInt(layer.Max * BoardWeather.Tier));
                        var r = go.GetComponent<ParticleSystemRenderer>();
                        r.sharedMaterial = layer.Material;
                        r.renderMode = layer.Streak ? ParticleSystemRenderMode.Stretch : ParticleSystemRenderMode.Billboard;
                        _layers.Add(ps);
                    }
            }
            if (look == null || board == null) return;
            // Each layer is topped up toward a cap of its maximum times the tier times the
            // strength. For example, a cap of 600 with an average life of 2 seconds at 60 frames
            // per second emits 5 particles a frame. Nothing is emitted once the count reaches the
            // cap.
            for (int k = 0; k < _layers.Count && k < look.Layers.Length; k++)
            {
                WeatherLayer layer = look.Layers[k];
                ParticleSystem ps = _layers[k];
                var main = ps.main;
                main.useUnscaledTime = UnscaledForCheck;
                float life = 0.5f * (layer.LifeMin + layer.LifeMax);
                int cap = Mathf.RoundToInt(layer.Max * BoardWeather.Tier * _i);
                int births = Mathf.Min(cap - ps.particleCount, Mathf.CeilToInt(cap / Mathf.Max(0.1f, life) * dt));
                for (int n = 0; n < births; n++) ps.Emit(Birth(layer, board, w, h, wind), 1);
            }
        }

        ParticleSystem.EmitParams Birth(WeatherLayer l, Transform board, int w, int h, Vector3 wind)
        {
            Vector3 p;
            switch (l.Zone)
            {
                case WeatherZone.Far:
                    // Far particles spread across the board's width, beyond the far edge, at a
                    // depth drawn between DistMin and DistMax.
                    p = new Vector3(Range(-0.5f, w - 0.5f), Range(l.HeightMin, l.HeightMax), h - 0.5f + Range(l.DistMin, l.DistMax));
                    break;
                case WeatherZone.Rim:
                    // Rim particles pick one of the four sides at a random distance, half the time
                    // the near or far edge and half the time the left or right, so they ring the
                    // board without covering it.
                    float reach = Range(l.WidthMin, l.WidthMax);
                    p = _rng.NextDouble() < 0.5
                        ? new Vector3(Range(-0.5f - reach, w - 0.5f + reach), 0f, _rng.NextDouble() < 0.5 ? -0.5f - reach : h - 0.5f + reach)
                        : new Vector3(_rng.NextDouble() < 0.5 ? -0.5f - reach : w - 0.5f + reach, 0f, Range(-0.5f, h - 0.5f));
                    p.y = Range(l.HeightMin, l.HeightMax);
                    break;
                default:
                    p = new Vector3(Range(-0.5f, w - 0.5f), Range(l.HeightMin, l.HeightMax), Range(-0.5f, h - 0.5f));
                    break;
            }
            // The sideways axis lies across the wind, or across forward when there is no wind. It
            // gives each particle a random drift in either direction.
            Vector3 side = Vector3.Cross(Vector3.up, wind.sqrMagnitude > 0f ? wind.normalized : Vector3.forward);
            Color c = l.Colours != null && l.Colours.Length > 0 ? l.Colours[_rng.Next(l.Colours.Length)] : Color.white;
            c.a *= Range(l.AlphaMin, l.AlphaMax);
            float size = Range(l.SizeMin, l.SizeMax);
            // Positions are worked out in board space and converted to world space, because the
            // systems simulate in world space.
            return new ParticleSystem.EmitParams
            {
                position = board.TransformPoint(p),
                velocity = Vector3.down * Range(l.FallMin, l.FallMax) + wind * Range(l.BlowMin, l.BlowMax)
                           + side * Range(-1f, 1f) * Range(l.DriftMin, l.DriftMax),
                startSize = size,
                startLifetime = Range(l.LifeMin, l.LifeMax),
                startColor = c,
                rotation = Range(0f, 360f),
                applyShapeToPosition = false,
            };
        }

        // ---- the grade on the game camera's sky, and the wind and air on the scenery ----
        void Grade(WeatherLook look, Camera cam)
        {
            // A look with no grade leaves the sky neutral: white tint, zero mix, full brightness
            // and saturation. Every grade term scales with the strength.
            SkyBackdrop.WeatherCamera = cam;
            WeatherGrade g = look != null ? look.Grade : null;
            float i = g != null ? _i : 0f;
            SkyBackdrop.WeatherTint = g != null ? Color.Lerp(Color.white, g.Sky, g.SkyMix * i) : Color.white;
            SkyBackdrop.WeatherToward = g != null ? new Color(g.Toward.r, g.Toward.g, g.Toward.b, g.TowardMix * i) : new Color(1f, 1f, 1f, 0f);
            SkyBackdrop.WeatherDim = g != null ? 1f - g.Dim * i : 1f;
            SkyBackdrop.WeatherSat = g != null ? Mathf.Lerp(1f, g.Sat, i) : 1f;
            SceneryRig.Wind = look != null ? Mathf.Lerp(1f, look.Sway, _i) : 1f;
            SceneryRig.AirScale = look != null ? Mathf.Lerp(1f, look.Air, _i) : 1f;
        }

        // ---- the sound bed, ducking the music under it ----
        void Sound(WeatherLook look, bool muted)
        {
            AudioClip clip = look != null ? look.Sound : null;
            // A muted game, or zero strength, stops the bed. The music is ducked whenever the look
            // has a clip, even when muted, down to 0.65 at full strength.
            float volume = clip != null && !muted ? look.Gain * _i * MusicVolume : 0f;
            MusicDuck = clip != null ? 1f - DuckDepth * _i : 1f;
            if (clip == null || volume <= 0f)
            {
                if (_bed.isPlaying) _bed.Stop();
                return;
            }
            // A new clip stops the source first, so the next lines start the new bed from its
            // beginning.
            if (_bed.clip != clip) { _bed.clip = clip; _bed.Stop(); }
            _bed.volume = volume;
            if (!_bed.isPlaying) _bed.Play();
        }

        // ---- lightning: a bolt every few minutes, flickering, thunder after ----
        void Lightning(float dt, WeatherLook look, bool muted)
        {
            WeatherFlash f = look != null && look.HasFlash ? look.Flash : null;
            // Without a flash, the timers reset, so the next stormy look starts counting down to a
            // bolt afresh.
            if (f == null) { _nextBolt = -1f; _strikes = 0; SkyBackdrop.WeatherBump = 0f; return; }
            if (_nextBolt < 0f) _nextBolt = Range(f.EveryMin, f.EveryMax) * 60f;
            _nextBolt -= dt;
            if (_nextBolt <= 0f && _strikes == 0)
            {
                // Strikes count on and off phases together: even counts light the sky for f.On
                // seconds and odd counts are gaps of f.Gap. With 2 flickers the count goes 4, 3,
                // 2, 1, 0, which gives two flashes.
                _strikes = _rng.Next(f.FlickerMin, f.FlickerMax + 1) * 2;   // on and off phases
                _boltLeft = f.On;
                _nextBolt = Range(f.EveryMin, f.EveryMax) * 60f;
                _thunderAt = Range(f.ThunderMin, f.ThunderMax);
                // Later thunder is quieter, from full volume at ThunderMin down to 0.6 at
                // ThunderMax.
                _thunderSoft = Mathf.Lerp(1f, 0.6f, Mathf.InverseLerp(f.ThunderMin, f.ThunderMax, _thunderAt));
            }
            if (_strikes > 0)
            {
                _boltLeft -= dt;
                if (_boltLeft <= 0f) { _strikes--; _boltLeft = _strikes % 2 == 0 ? f.On : f.Gap; }
                SkyBackdrop.WeatherBump = _strikes % 2 == 0 && _strikes > 0 ? f.Bump * _i : 0f;
            }
            else SkyBackdrop.WeatherBump = 0f;
            if (_thunderAt >= 0f)
            {
                _thunderAt -= dt;
                // The thunder timer goes below zero once and stays there, so each bolt plays at
                // most one thunder clip.
                if (_thunderAt < 0f && !muted && look.Thunder != null && look.Thunder.Length > 0)
                    _thunder.PlayOneShot(look.Thunder[_rng.Next(look.Thunder.Length)], look.Gain * _i * MusicVolume * _thunderSoft);
            }
        }

        /// <summary>
        /// Range returns a uniform float between a and b, drawn from the rig's own generator.
        /// </summary>
        float Range(float a, float b) => a + (b - a) * (float)_rng.NextDouble();

        public void Dispose()
        {
            // The sky and scenery fields are shared statics, so they are put back to neutral.
            // Otherwise the next scene would keep this weather's grade, wind and ducking.
            Board.Dispose();
            SkyBackdrop.WeatherBump = 0f;
            SkyBackdrop.WeatherTint = Color.white;
            SkyBackdrop.WeatherToward = new Color(1f, 1f, 1f, 0f);
            SkyBackdrop.WeatherDim = 1f;
            SkyBackdrop.WeatherSat = 1f;
            SceneryRig.Wind = 1f;
            SceneryRig.AirScale = 1f;
            MusicDuck = 1f;
            if (_root != null) Object.Destroy(_root.gameObject);
        }
    }
}
