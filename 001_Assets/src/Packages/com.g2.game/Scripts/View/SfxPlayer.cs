/*
 * Turns simulation events and named cues into sound through two AudioSources on a child object
 * built by Create: one plays one-shots and one plays a single loop. Play(SimEvent) first handles a
 * few event types itself, then tries a library clip, then falls back to the built-in Cues table
 * loaded from Resources. Play(string) and SetLoop look names up through Resolve, which prefers the
 * library's named entry and falls back to the sfx folder. Loaded clips are cached per path, and
 * each sound played is scaled by the static MasterVolume and recorded in a bounded History that
 * Played counts from.
 */
using System.Collections.Generic;
using ALLATRO.Sim;
using UnityEngine;

namespace ALLATRO.Game
{
    public sealed class SfxPlayer : MonoBehaviour
    {
        public const string SeamLeave = "seam_leave";
        public const string SeamArrive = "seam_arrive";
        public const string DoorCharge = "door_charge";
        public const string DoorGo = "door_go";
        public const string CardCollect = "card_collect";
        public const string FuseOk = "fuse_ok";
        public const string FuseFail = "fuse_fail";
        public const string AchievementStamp = "achievement";
        public const string RoomIn = "room_in";
        public const string RoomOut = "room_out";
        public const string WorkshopSave = "workshop_save";
        public const string WorkshopRandom = "workshop_random";
        private const float RoundTimeUpVolume = 0.7f;

        /// <summary>
        /// Only event types with a built-in fallback cue; RoundEnded, PlayerExtracted and
        /// TargetCaptured are handled in Play but are not listed here.
        /// </summary>
        public static IEnumerable<SimEventType> DefaultCueEvents => Cues.Keys;

        public static float DefaultVolume(SimEventType type) =>
            Cues.TryGetValue(type, out Cue c) ? c.Volume : 1f;

        /// <summary>
        /// Unknown names get 1f, and Resolve uses this only as a starting volume that a library
        /// entry can replace.
        /// </summary>
        public static float DefaultVolume(string name)
        {
            for (int i = 0; i < NamedCues.Length; i++) if (NamedCues[i].Name == name) return NamedCues[i].Volume;
            return 1f;
        }

        public static readonly (string Name, float Volume)[] NamedCues =
        {
            (SeamLeave, 1f), (SeamArrive, 1f),
            (DoorCharge, 0.45f), (DoorGo, 1f), (CardCollect, 1f),
            (FuseOk, 0.5f), (FuseFail, 0.5f),
            (AchievementStamp, 0.5f), (RoomIn, 0.56f), (RoomOut, 0.63f),
            (WorkshopSave, 0.5f), (WorkshopRandom, 1f),
        };

        /// <summary>
        /// Static and shared by every instance; one-shots multiply it in at play time, but a loop
        /// takes it only when it starts, so a change reaches a running loop only after it restarts.
        /// </summary>
        public static float MasterVolume = 1f;

        /// <summary>
        /// Resetting at SubsystemRegistration stops the static value from carrying over into the
        /// next play session when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetMaster() => MasterVolume = 1f;

        private struct Cue
        {
            public string Clip;
            public float Volume;
            public Cue(string clip, float volume) { Clip = clip; Volume = volume; }
        }

        /// <summary>
        /// Clip names are relative to Resources "Audio/" through PlayClip; TrapPlaced and
        /// TrapKitCollected share the same clip.
        /// </summary>
        private static readonly Dictionary<SimEventType, Cue> Cues = new Dictionary<SimEventType, Cue>
        {
            { SimEventType.RoundStarted,   new Cue("round_start", 1f) },
            { SimEventType.BombPlaced,     new Cue("bomb_place", 0.95f) },
            { SimEventType.BombExploded,   new Cue("bomb_explode", 1f) },
            { SimEventType.BoxDestroyed,   new Cue("box_break", 0.72f) },
            { SimEventType.LootCollected,  new Cue("loot_collect", 1f) },
            { SimEventType.LootDestroyed,  new Cue("loot_destroyed", 0.77f) },
            { SimEventType.ModelBurned,    new Cue("melt", 0.5f) },
            { SimEventType.TrapPlaced,     new Cue("trap_place", 1f) },
            { SimEventType.TrapKitCollected, new Cue("trap_place", 1f) },
            { SimEventType.TrapTriggered,  new Cue("trap_sink", 1f) },
            { SimEventType.TrapReleased,   new Cue("trap_rise", 0.5f) },
            { SimEventType.TrapDestroyed,  new Cue("trap_destroyed", 0.58f) },
            { SimEventType.TargetRevealed, new Cue("target_reveal", 1f) },
            { SimEventType.PlayerDied,     new Cue("player_out", 0.95f) },
        };

        /// <summary>
        /// Seconds, measured from the last explosion that actually played: at 1.00 it plays, 1.03
        /// is skipped (0.03 &lt; 0.05), and 1.06 plays because skipped ones do not move the
        /// timestamp.
        /// </summary>
        private const float ExplosionCooldown = 0.05f;

        /// <summary>
        /// Keyed by full Resources path; a null result is stored too, so a missing clip is not
        /// looked up again.
        /// </summary>
        private readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();
        private UnityEngine.AudioSource _source;
        private UnityEngine.AudioSource _loop;
        private string _loopCue;
        private VisualLibrary _library;

        /// <summary>
        /// Starting at -1 makes the first explosion always pass the cooldown, since Time.time is
        /// never negative.
        /// </summary>
        private float _lastExplosionTime = -1f;

        /// <summary>
        /// Times are unscaled, and volumes are logged before MasterVolume is applied.
        /// </summary>
        public readonly List<(float Time, string Cue, float Volume)> History = new List<(float, string, float)>();
        private const int HistoryLength = 64;

        public bool Muted
        {
            get { return _muted; }
            set
            {
                _muted = value;
                if (value) SetLoop(null, 1f);   // <- includes Stop, so it releases even a round loop that was playing.
            }
        }
        private bool _muted;

        /// <summary>
        /// Without Create, both sources stay null, and Play and SetLoop return without sound.
        /// </summary>
        public static SfxPlayer Create(Transform parent, VisualLibrary library)
        {
            var go = new GameObject("Sfx");
            go.transform.SetParent(parent, false);
            var player = go.AddComponent<SfxPlayer>();
            player._library = library;
            player._source = NewSource(go, false);
            player._loop = NewSource(go, true);
            return player;
        }

        private static UnityEngine.AudioSource NewSource(GameObject go, bool loop)
        {
            var source = go.AddComponent<UnityEngine.AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            source.loop = loop;
            return source;
        }

        public void Play(SimEvent e)
        {
            if (Muted || _source == null) return;
            // Only the time-up outcome has its own clip; other RoundEnded outcomes fall through to
            // the library and then the Cues table, which has no entry for them.
            if (e.Type == SimEventType.RoundEnded && e.Outcome == RoundOutcome.TimeUp)
            {
                PlayClip("round_timeup", RoundTimeUpVolume);
                return;
            }
            if (e.Type == SimEventType.PlayerExtracted) { Play(DoorGo); return; }
            if (e.Type == SimEventType.TargetCaptured) { Play(CardCollect); return; }
            if (e.Type == SimEventType.BombExploded)
            {
                // The cooldown is checked before the library lookup, so it also limits library
                // explosion clips.
                if (Time.time - _lastExplosionTime < ExplosionCooldown) return;
                _lastExplosionTime = Time.time;
            }
            if (_library != null && _library.TryGetClip(e.Type, out AudioClip clip, out float volume))
            {
                // Logged under the clip's own name, not the event name.
                OneShot(clip, volume, clip.name);
                return;
            }
            if (Cues.TryGetValue(e.Type, out Cue cue))
                PlayClip(cue.Clip, _library != null && _library.TryGetVolume(e.Type, out float v) ? v : cue.Volume);
        }

        /// <summary>
        /// The argument scales the resolved volume: FuseOk at 0.5 with volume 0.8 plays at 0.4
        /// times MasterVolume.
        /// </summary>
        public void Play(string name, float volume = 1f)
        {
            if (Muted || _source == null) return;
            if (Resolve(name, out AudioClip clip, out float v)) OneShot(clip, v * volume, name);
        }

        public void SetLoop(string name, float pitch)
        {
            if (_loop == null) return;
            if (name == null || Muted)
            {
                if (_loop.isPlaying) _loop.Stop();
                _loopCue = null;
                return;
            }
            // A request for the same name while the loop is playing does not restart it. If a new
            // name fails to resolve, the previous loop keeps playing and keeps its cue name.
            if (name != _loopCue || !_loop.isPlaying)
            {
                if (!Resolve(name, out AudioClip clip, out float v)) return;
                _loop.clip = clip;
                _loop.volume = v * MasterVolume;
                _loop.pitch = pitch;
                _loop.Play();
                _loopCue = name;
                Log(name + " loop", v);
            }
            // Pitch is object state, so a caller that follows a tick range has to be able to set it again.
            _loop.pitch = pitch;
        }

        /// <summary>Null when silent.</summary>
        public string LoopCue => _loop != null && _loop.isPlaying ? _loopCue : null;

        /// <summary>
        /// Returns the last pitch set even after the loop has stopped.
        /// </summary>
        public float LoopPitch => _loop != null ? _loop.pitch : 1f;

        /// <summary>
        /// Counts only the last 64 entries; loop starts are logged as name plus " loop", so they
        /// are not counted here.
        /// </summary>
        public int Played(string name)
        {
            int n = 0;
            for (int i = 0; i < History.Count; i++) if (History[i].Cue == name) n++;
            return n;
        }

        /// <summary>The named table first, the flat folder after it. Returns whether a clip was found.</summary>
        private bool Resolve(string name, out AudioClip clip, out float volume)
        {
            volume = DefaultVolume(name);
            clip = null;
            if (_library != null && _library.TryGetNamed(name, out VisualLibrary.NamedSfxEntry entry))
            {
                volume = entry.Volume;
                clip = entry.Clip;
            }
            // Also used when a library entry exists but has no clip, in which case the entry's
            // volume is kept.
            if (clip == null) clip = Load("Audio/sfx/" + name);
            return clip != null;
        }

        /// <summary>
        /// Loads from "Audio/" rather than "Audio/sfx/", and the caller's volume is used as given.
        /// </summary>
        private void PlayClip(string name, float volume)
        {
            AudioClip clip = Load("Audio/" + name);
            if (clip != null) OneShot(clip, volume, name);
        }

        private AudioClip Load(string path)
        {
            if (!_clips.TryGetValue(path, out AudioClip clip))
            {
                clip = Resources.Load<AudioClip>(path);
                _clips[path] = clip;
            }
            return clip;
        }

        private void OneShot(AudioClip clip, float volume, string name)
        {
            // PlayOneShot lets sounds overlap on the single source.
            _source.PlayOneShot(clip, volume * MasterVolume);
            Log(name, volume);
        }

        private void Log(string name, float volume)
        {
            // Drops the oldest entry so the list never exceeds HistoryLength.
            if (History.Count >= HistoryLength) History.RemoveAt(0);
            History.Add((Time.unscaledTime, name, volume));
        }

    }
}
