using System.Collections.Generic;
using UnityEngine;
namespace ALLATRO.Game {
/// <summary>The lobby's music loop: two looping sources, one clip per source.
/// A new clip starts on the other source and both crossfade within
/// CrossfadeSeconds. Each source's volume is its fade weight times the clip's
/// table level, scaled by the music volume relative to the default trim. The
/// pair's summed linear power is exposed as Power.</summary>
public sealed class AmbiencePlayer {
    public const float CrossfadeSeconds = 1f;
    //  per clip: volume level at the default music volume, and the dB offset
    //  used for Power. Missing names read as (0.08, -16 dB).
    static readonly Dictionary<string, (float add, float sub)> Table = new() {
        ["spades"]=(0.080f,-16f), ["hearts"]=(0.080f,-16.1f), ["diamonds"]=(0.081f,-16.1f),
        ["clubs"]=(0.082f,-16.2f), ["circus"]=(0.081f,-16.1f), ["night_circus"]=(0.080f,-16f),
    };
    const float MusicRef = 0.25f;  // the menu volume fraction at default trim
    const float MaxStep = 0.25f;   // longest frame step fed into the fade

    readonly AudioSource[] _sources = new AudioSource[2];
    readonly float[] _phase = new float[2];  // 0 silent … 1 at weight
    AudioClip _clip;
    float _last = -1f;

    public AmbiencePlayer(Transform parent) {
        var go = new GameObject("Ambience");
        go.transform.SetParent(parent, false);
        for (int i = 0; i < 2; i++) {
            var s = go.AddComponent<AudioSource>();
            s.playOnAwake = false; s.loop = true; s.spatialBlend = 0f; s.volume = 0f;
            _sources[i] = s;
        }
    }

    /// <summary>The clip the pair is on.</summary>
    public AudioClip Clip => _clip;
    /// <summary>A source by index (0, 1).</summary>
    public AudioSource Source(int i) => _sources[i];
    public bool Fading => _sources[0].clip != null && _phase[0] > 0f && _phase[0] < 1f
                       || _sources[1].clip != null && _phase[1] > 0f && _phase[1] < 1f;
    /// <summary>Summed acoustic power (linear) of the ringing sources.</summary>
    public float Power { get; private set; }

    /// <summary>Per frame: <paramref name="clip"/> null fades the loop out,
    /// muted = the player's mute.</summary>
    public void Update(AudioClip clip, bool muted, float musicVolume) {
        float now = Time.unscaledTime;
        float dt = (_last < 0f ? 0f : Mathf.Clamp(now - _last, 0f, MaxStep)) / CrossfadeSeconds;
        _last = now;
        if (clip != _clip) {
            _clip = clip;
            if (clip != null) Take(clip);
        }
        var bridge = Mathf.Max(0f, musicVolume) / MusicRef;
        Power = 0f;
        for (int i = 0; i < 2; i++) {
            var s = _sources[i];
            if (s.clip == null) continue;
            bool target = s.clip == _clip;
            _phase[i] = Mathf.MoveTowards(_phase[i], target ? 1 : 0, dt);
            if (!target && _phase[i] <= 0f) { s.Stop(); s.clip = null; s.volume = 0f; continue; }
            var (add, sub) = Base(s.clip);
            var v = add * bridge * Mathf.Sin(_phase[i] * Mathf.PI / 2f);
            s.volume = muted ? 0f : v;
            if (!muted && v > 0f) Power += Mathf.Pow(10f, (sub + 20f * Mathf.Log10(v)) / 10f);
        }
    }

    void Take(AudioClip clip) {
        if (_sources[0].clip == clip || _sources[1].clip == clip) return;  // already winding down: reclaimed
        //  a free source, else the quieter of the two
        int i = _sources[0].clip != null && (_sources[1].clip == null || _phase[0] > _phase[1]) ? 1 : 0;
        var s = _sources[i];
        s.Stop(); s.clip = clip; s.volume = 0f; _phase[i] = 0f; s.Play();
    }

    static (float, float) Base(AudioClip c) =>
        Table.TryGetValue(c.name, out var t) ? (t.add, t.sub) : (0.08f, -16f);
}
}
