// Stand-in for Unity (Animator, clips, curves, gradients): not Unity's code; only what ALLATRO's scripts call. Keeps values, animates nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum GradientMode { Blend, Fixed }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public partial struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public partial class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));
    }

    public partial struct GradientColorKey
    {
        public Color color; public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public partial struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public partial class Gradient
    {
        public GradientMode mode;
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public void SetKeys(GradientColorKey[] colors, GradientAlphaKey[] alphas) { colorKeys = colors; alphaKeys = alphas; }
    }

    public partial class Animator : Behaviour
    {
    }

    public partial struct AnimatorStateInfo
    {
        public int shortNameHash;
        public float normalizedTime, length;
    }

    public partial class AnimatorControllerParameter
    {
        public int nameHash;
    }

    // A controller asset: no states or parameters ship with it here.
    public partial class RuntimeAnimatorController : Object
    {
    }

    public partial class AnimationClip : Object
    {
        public float length { get; set; }
        public bool isLooping { get; set; }
        public Vector3 averageSpeed { get; set; }
        public float averageAngularSpeed { get; set; }
    }

    public partial class Animator : Behaviour
    {
        readonly Dictionary<int, AnimatorStateInfo> _states = new Dictionary<int, AnimatorStateInfo>();
        readonly Dictionary<int, float> _weights = new Dictionary<int, float>();
        readonly Dictionary<int, object> _params = new Dictionary<int, object>();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }
        public float speed { get; set; } = 1f;
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorControllerParameter[] parameters => new AnimatorControllerParameter[0];

        // Unity hashes names with CRC-32.
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFF;
            foreach (var b in System.Text.Encoding.UTF8.GetBytes(name))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }
            return (int)~crc;
        }
        /// <summary>
        /// Always false, as GetLayerIndex is always -1 and IsInTransition always false, whatever
        /// controller is set; Unity looks states and layers up in the controller.
        /// </summary>
        public bool HasState(int layer, int stateId) => false;
        public int GetLayerIndex(string layerName) => -1;
        public void SetLayerWeight(int layer, float w) => _weights[layer] = w;
        public bool IsInTransition(int layer) => false;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => _states.TryGetValue(layer, out var s) ? s : default;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => default;
        /// <summary>
        /// The state takes effect at once and its normalizedTime never advances, since nothing here
        /// plays it on as Unity does; a layer below zero is stored as layer 0.
        /// </summary>
        public void Play(int stateHash, int layer = -1, float normalizedTime = 0f)
            => _states[Math.Max(0, layer)] = new AnimatorStateInfo { shortNameHash = stateHash, normalizedTime = normalizedTime };
        public void Play(string state, int layer = -1, float normalizedTime = 0f) => Play(StringToHash(state), layer, normalizedTime);
        /// <summary>
        /// Switches instantly, like Play: the fade length and fixedTime are ignored, where Unity
        /// blends over the given seconds.
        /// </summary>
        public void CrossFadeInFixedTime(int stateHash, float seconds, int layer = -1, float fixedTime = 0f) => Play(stateHash, layer);
        public void CrossFadeInFixedTime(string state, float seconds, int layer = -1, float fixedTime = 0f) => Play(state, layer);
        public void SetFloat(int id, float v) => _params[id] = v;
        public void SetBool(int id, bool v) => _params[id] = v;
        public void SetTrigger(int id) => _params[id] = true;
        /// <summary>
        /// Empty: unlike Unity, where this evaluates the animator by deltaTime, nothing advances.
        /// </summary>
        public void Update(float deltaTime) { }
    }
}
