using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
namespace ALLATRO.Game {
/// <summary>A statue prop – freezes its own Animator on a still frame of Clip
///  and wears either the blank material or a rolled look named LookName.</summary>
public sealed class StageStatue : MonoBehaviour {
    public AnimationClip Clip;
    [Range(0f, 1f)] public float At = 0.4f;
    /// <summary>Rolled look of a seat called this; empty = the blank material.</summary>
    [Tooltip("Rolled look of a seat called this; empty = the blank material.")]
    public string LookName;
    public Material Blank;
    [System.NonSerialized] bool _posed, _dressed;
    public bool Posed => _posed;
    public bool Dressed => _dressed;
    void Start() => Dress();
    /// <summary>Poses the prop; with no look name it wears the blank material
    /// (when set) and is done. A named look is applied by Update once it has
    /// been rolled.</summary>
    public void Dress() {
        Pose();
        if (string.IsNullOrEmpty(LookName)) {
            if (Blank != null) {
                foreach (var r in GetComponentsInChildren<Renderer>()) r.sharedMaterials = new[] {Blank};
            }
            _dressed = true;
        }
    }
    /// <summary>Freezes the prop's own Animator at At of the clip – with its
    /// driver disabled, which would otherwise un-pose it.</summary>
    void Pose() {
        var anim = GetComponentInChildren<Animator>(true);
        var driver = GetComponentInChildren<DraletroAnimatorDriver>(true);
        if (driver != null) driver.enabled = false;
        if (anim == null || Clip == null) return;
        anim.applyRootMotion = false;
        var graph = PlayableGraph.Create($"Statue {name}");
        var output = AnimationPlayableOutput.Create(graph, "pose", anim);
        var clip = AnimationClipPlayable.Create(graph, Clip);
        clip.SetApplyFootIK(false);
        clip.SetTime(At * Clip.length);
        clip.SetSpeed(0);
        output.SetSourcePlayable(clip);
        graph.Evaluate();
        graph.Destroy();
        anim.enabled = false;
        _posed = true;
    }
    /// <summary>Waits for the named look to be rolled and applies it; stops
    /// once dressed.</summary>
    void Update() {
        if (_dressed) { enabled = false; return; }
        ALLATRO.Game.Dye.DyeLooks.Pump();
        if (ALLATRO.Game.Dye.DyeLooks.TryRolled(LookName, out var look)) { look.ApplyTo(gameObject); _dressed = true; }
    }
}
}
