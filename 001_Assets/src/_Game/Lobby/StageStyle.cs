using System.Collections.Generic;
using ALLATRO.Sim;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Rendering;
namespace ALLATRO.Game {
/// <summary>Rolls one of the built stage packs' prefabs (Resources/Stage/
/// Packs/<name>) under the Stage holder and applies its lighting, ambient,
/// crates, obstacles and podium.
///
/// Pack choice from the lobby config's "lobby <name>" line: a pack name or
/// "random" for a roll from the built index at startup. A menu pick
/// (Override) takes precedence for the rest of the run.</summary>
[DefaultExecutionOrder(-200)]
public sealed class StageStyle : MonoBehaviour {
    public const string ConfigResource = "Stage/lobby";
    public const string IndexResource = "Stage/packs";
    public const string PackFolder = "Stage/Packs/";
    public const string DefaultPack = "doodle";
    public Light Key, Fill;
    public ReflectionProbe Probe;
    public StageCrowd Crowd;
    public StageCrates Crates;
    public StageController Controller;      // hangs from the roll's own podium
    /// <summary>The title loop's avatar handoff – the pack's Platter turns
    /// with its turntable or body. Same-scene, so a scene ref.</summary>
    public TitleController Title;
    /// <summary>This run's menu pick.</summary>
    public static string Override;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ClearOverride() => Override = null;
    /// <summary>The pick this run: the menu override, else the configured
    /// pack.</summary>
    public static string CurrentPick() => string.IsNullOrEmpty(Override) ? ConfiguredPack() : Override;
    /// <summary>Roll one pack from the built set for "random"; doodle until
    /// anything is built.</summary>
    static string Resolve(string pick) {
        if (pick != "random") return pick;
        var built = Built();
        return built.Count > 0 ? built[Random.Range(0, built.Count)] : DefaultPack;
    }

    public StagePack Pack { get; private set; }

    void Awake() {
        var pack = Resolve(CurrentPick());
        var src = Resources.Load<GameObject>(PackFolder + pack);
        //  missing pick: fall back to doodle rather than bare.
        if (src == null && pack != DefaultPack) {
            Debug.LogWarning($"[Stage] no style pack '{pack}'; using doodle");
            src = Resources.Load<GameObject>(PackFolder + DefaultPack);
        }
        if (src == null) { Debug.LogWarning("[Stage] no style packs built (ALLATRO/Setup/Build Stage Packs)"); return; }
        var pick = Instantiate(src, transform, false);
        pick.name = src.name;
        Pack = pick.GetComponent<StagePack>();
        if (Pack == null) return;
        Apply(Pack);
    }
    void Start()  {
        if (Probe != null) Probe.RenderProbe();
    }

    /// <summary>The configured pack (the last "lobby <name>" line of the
    /// lobby config); doodle when nothing is configured.</summary>
    public static string ConfiguredPack() {
        var pack = DefaultPack;
        var cfg = Resources.Load<TextAsset>(ConfigResource);
        if (cfg != null) {
            foreach (var raw in cfg.text.Split('\n')) {
                var line = raw.Trim();
                if (line.StartsWith("lobby ", System.StringComparison.Ordinal)) pack = line.Substring(6).Trim();
            }
        }
        return pack;
    }
    /// <summary>The built pack names, one per line of the index the builder
    /// writes; blank lines and '#' comments are skipped.</summary>
    public static List<string> Built() {
        var built = new List<string>();
        var index = Resources.Load<TextAsset>(IndexResource);
        if (index == null) return built;
        foreach (var raw in index.text.Split('\n')) {
            var line = raw.Trim();
            if (line.Length > 0 && !line.StartsWith("#", System.StringComparison.Ordinal)) built.Add(line);
        }
        return built;
    }

    void Apply(StagePack p) {
        if (Key != null) { Key.color = p.KeyColour; Key.intensity = p.KeyIntensity; Key.transform.rotation = Quaternion.Euler(p.KeyPitchYaw.x, p.KeyPitchYaw.y, 0); }
        if (Fill != null) { Fill.color = p.FillColour; Fill.intensity = p.FillIntensity; Fill.transform.rotation = Quaternion.Euler(p.FillPitchYaw.x, p.FillPitchYaw.y, 0); }
        if (p.Sky != null) RenderSettings.skybox = p.Sky;
        var amb = p.Ambient * p.AmbientIntensity;
        RenderSettings.ambientMode = AmbientMode.Trilight;
        RenderSettings.ambientSkyColor = amb;
        RenderSettings.ambientEquatorColor = amb * 0.85f;
        RenderSettings.ambientGroundColor = amb * 0.6f;
        DynamicGI.UpdateEnvironment();
        if (Crates != null) { Crates.Ecosystem = p.CrateEcosystem; Crates.Segment = p.CrateSegment; }
        if (Crowd != null && p.Obstacles.Length > 0) {
            var obs = new List<StageCrowd.Obstacle>(Crowd.Obstacles);
            obs.AddRange(p.Obstacles);
            Crowd.Obstacles = obs.ToArray();
        }
        //  the pack's static pieces are batched together
        var pieces = p.transform.Find("Pieces");
        if (pieces != null) StaticBatchingUtility.Combine(pieces.gameObject);
        //  the podium rides with the pack: the platform is where the player's
        //  body stands.
        if (Controller != null && p.Podium != null) Controller.Podium = p.Podium;
        if (p.Platter != null) _platterRest = p.Platter.rotation;
    }
    //  the podium's turn – the platter follows the title turntable's yaw, or
    //  the body's own yaw while the body stands on the podium.
    [System.NonSerialized] Quaternion _platterRest = Quaternion.identity;
    void LateUpdate() {
        if (Pack == null || Pack.Platter == null || Title == null) return;
        float yaw = Title.Turntable != null ? Title.Turntable.eulerAngles.y : 0;
        var body = Title.Body;
        if (body != null && Pack.Podium != null) {
            var d = body.transform.position - Pack.Podium.position;
            d.y = 0;
            if (d.sqrMagnitude < 0.6f * 0.6f) yaw = body.transform.eulerAngles.y;
        }
        Pack.Platter.rotation = Quaternion.Euler(0, yaw, 0) * _platterRest;
    }
}
}
