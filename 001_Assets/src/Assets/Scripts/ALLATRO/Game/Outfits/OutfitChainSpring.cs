namespace ALLATRO.Game.Outfits
{
using UnityEngine;

/// <summary>One chain's damped springs, one per joint, run after the animator has sampled.
///
/// Each joint's tip is simulated as a point pulled towards where the pose puts it, with gravity
/// and damping; the bone is then turned to point at it, no further than <see cref="MaxDegrees"/>.</summary>
[DefaultExecutionOrder(100)]
public sealed class OutfitChainSpring : MonoBehaviour
{
    const float MaxStep = 1f / 30f;

    public static bool Enabled = true;
    public float Stiffness = 90f;    // the pull towards the posed tip
    public float Damping = 11f;
    public float Gravity = 1.5f;
    public float MaxDegrees = 55f;   // how far a bone may be turned away from its pose

    [System.NonSerialized] Transform[] _bones;     // rootmost first
    [System.NonSerialized] Quaternion[] _rest;     // as parented, before any spin
    [System.NonSerialized] Vector3[] _tipLocal;    // where each tip poses in its own bone
    [System.NonSerialized] Vector3[] _point;       // the simulated tips, world space
    [System.NonSerialized] Vector3[] _velocity;
    [System.NonSerialized] bool _primed;

    /// <summary>Capture the hierarchy as it is now.</summary>
    public void Bind(Transform[] bones)
    {
        var count = bones != null ? bones.Length : 0;
        _bones = new Transform[count];
        _rest = new Quaternion[count];
        _tipLocal = new Vector3[count];
        _point = new Vector3[count];
        _velocity = new Vector3[count];
        for (var i = 0; i < count; i++) { _bones[i] = bones[i]; _rest[i] = bones[i].localRotation; }
        for (var i = 0; i < count; i++)
        {
            if (i + 1 < count) _tipLocal[i] = _bones[i].InverseTransformPoint(_bones[i + 1].position);
            else if (i > 0)
            {
                // The last bone has no child to point at; it continues the way the one above points.
                var bone = _bones[i].position;
                _tipLocal[i] = _bones[i].InverseTransformPoint(bone + (bone - _bones[i - 1].position) * 0.75f);
            }
            else _tipLocal[i] = Vector3.zero;
        }
        _primed = false;
    }

    // The same chain on another object, found by the source's bone names under this one,
    // carrying the captured rests and the simulation too, so the copy starts where the source is.
    public void BindLike(OutfitChainSpring source)
    {
        if (source == null || source._bones == null) return;
        var count = source._bones.Length;
        var bones = new Transform[count];
        var parent = transform;
        for (var i = 0; i < count; i++)
        {
            if (source._bones[i] == null) return;
            if (i > 0) parent = parent.Find(source._bones[i].name);
            if (parent == null) return;
            bones[i] = parent;
        }
        _bones = bones;
        _rest = (Quaternion[])source._rest.Clone();
        _tipLocal = (Vector3[])source._tipLocal.Clone();
        _point = (Vector3[])source._point.Clone();
        _velocity = (Vector3[])source._velocity.Clone();
        _primed = source._primed;
    }

    void OnDisable() { _primed = false; }

    void LateUpdate()
    {
        if (_bones == null) return;
        for (var i = 0; i < _bones.Length; i++)
        {
            if (_bones[i] == null) return;
            _bones[i].localRotation = _rest[i];
        }
        if (!Enabled) { _primed = false; return; }
        var dt = Mathf.Min(Time.deltaTime, MaxStep);   // a long frame settles instead of exploding
        for (var i = 0; i < _bones.Length; i++)
        {
            var bone = _bones[i];
            var joint = bone.position;
            var tip = bone.TransformPoint(_tipLocal[i]);
            var rest = tip - joint;
            var length = rest.magnitude;
            if (length < 1e-5f) continue;
            if (!_primed || (tip - _point[i]).sqrMagnitude > 16f * length * length || !IsFinite(_point[i]))
            {
                _point[i] = tip;                        // a teleport or a refit: start from where it is
                _velocity[i] = Vector3.zero;
            }
            if (dt > 0f)
            {
                var pull = (tip - _point[i]) * Stiffness - _velocity[i] * Damping + Vector3.down * Gravity;
                _velocity[i] += pull * dt;
                _point[i] += _velocity[i] * dt;
            }
            // The direction the bone is asked to point in, bent no further than MaxDegrees from its pose.
            var want = _point[i] - joint;
            if (want.sqrMagnitude < 1e-12f) want = rest;
            var gap = Vector3.Angle(rest, want);
            want = gap > MaxDegrees ? Vector3.Slerp(rest / length, want.normalized, MaxDegrees / gap) * length : want.normalized * length;
            _point[i] = joint + want;
            bone.rotation = Quaternion.FromToRotation(rest, want) * bone.rotation;
        }
        _primed = true;
    }

    static bool IsFinite(Vector3 v)
    {
        return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
    }
}
}
