#nullable enable
using UnityEngine;
using ALLATRO.Sim;

namespace ALLATRO.Game
{
    // Background music.
    //
    // Two AudioSources (music has no position) and a crossfade: a new request during a fade
    // takes over from the current level rather than queueing.
    //
    // A playing track is never restarted into itself.
    public sealed class MusicPlayer : MonoBehaviour
    {
        public const string Lobby = "lobby";
        public const float DefaultVolume = 0.25f; // 0.25 fits the gameplay mix better than 0.8
        public const float CrossfadeSeconds = 1f;
        public bool Muted;
        public float Volume = DefaultVolume;
        // Multiplier on Volume, for lowering the music under menus.
        public float Duck = 1f;

        private readonly AudioSource[] _sources = new AudioSource[2];
        /// <summary>
        /// This is -1 until the first Play, and Apply does nothing while it is.
        /// </summary>
        private int _in = -1; // the source we fade toward
        private float _outFrom;
        /// <summary>
        /// A negative value means no fade is running.
        /// </summary>
        private float _fadeStart = -1;
        private string? _track;
        public string? Track => _track;
        public bool Fading => _fadeStart >= 0;
        public AudioSource Source(int i) => _sources[i];

        public static MusicPlayer Create(Transform parent)
        {
            var go = new GameObject("Music");
            go.transform.SetParent(parent, false);
            var player = go.AddComponent<MusicPlayer>();
            for (int i = 0; i < 2; i++)
            {
                var source = go.AddComponent<AudioSource>();
                source.playOnAwake = false;
                source.loop = true;
                source.spatialBlend = 0; // 2D
                source.volume = 0;
                player._sources[i] = source;
            }
            return player;
        }

        // The theme a board is played under: its ecosystem, or the first one when the map name
        // does not parse.
        public static string TrackFor(string mapName)
        {
            if (!WorldTopology.TryParseBoardName(mapName, out var card, out _)) return ThemeTable.Ecosystems[0];
            return ThemeTable.EcosystemOf(card);
        }

        public void Play(string track)
        {
            Play(track, null);
        }

        // A track with no clip is logged and left alone; the current track keeps playing.
        public void Play(string track, AudioClip? clip)
        {
            if (string.IsNullOrEmpty(track) || track == _track) return;
            if (clip == null) clip = Resources.Load<AudioClip>("Audio/music/" + track);
            // The name is still recorded, so later requests for the same missing track return
            // early instead of loading and warning again.
            if (clip == null) { Debug.LogWarning($"[G2] No music Resources/Audio/music/{track}; the current track keeps playing"); _track = track; return; }
            _track = track;
            // The first track takes source 0 and later ones alternate, so the current source
            // becomes the outgoing one.
            int target = _in < 0 ? 0 : 1 - _in;
            // The outgoing level as a fraction of full volume. For example, 0.125 at Volume 0.25
            // and Duck 1 gives 0.5, so its fade-out starts where it stood mid-fade.
            float from = _in >= 0 ? Level(_in) : 0;
            // The target may still be fading out from an earlier request. It is cut off so that
            // only two tracks ever sound at once.
            if (_in >= 0 && _sources[target].isPlaying) _sources[target].Stop();
            _outFrom = from;
            var source = _sources[target];
            source.clip = clip;
            source.volume = 0;
            source.Play();
            _in = target;
            _fadeStart = Time.unscaledTime;
            Apply();
        }

        private float Level(int i)
        {
            float full = Volume * Duck;
            // Guards the division when Volume or Duck is zero.
            float v = full > 0 ? _sources[i].volume / full : 0;
            return Muted ? 0 : Mathf.Clamp01(v);
        }

        private void Update()
        {
            Apply();
        }

        private void Apply()
        {
            if (_in < 0) return;
            float full = Muted ? 0 : Mathf.Clamp01(Volume * Mathf.Clamp01(Duck));
            // Uses unscaled time so the fade still runs while the game's time scale is 0.
            float t = _fadeStart < 0 ? 1 : Mathf.Clamp01((Time.unscaledTime - _fadeStart) / CrossfadeSeconds);
            var @in = _sources[_in];
            var @out = _sources[1 - _in];
            // These are equal-power curves. Halfway through, both sources sit at about 0.71 of
            // full, which keeps loudness steady across the fade.
            @in.volume = full * Mathf.Sin(t * Mathf.PI * 0.5f);
            if (@out.isPlaying)
            {
                @out.volume = full * _outFrom * Mathf.Cos(t * Mathf.PI * 0.5f);
                // Once the fade completes, the outgoing source stops. Apply keeps running every
                // frame, so later Volume, Duck and Muted changes still take effect.
                if (t >= 1) @out.Stop();
            }
            if (t >= 1) _fadeStart = -1;
        }
    }
}
