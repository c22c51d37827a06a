// Stand-in for Unity (UnityEngine.Playables, UnityEngine.Animations): not Unity's code; only what ALLATRO's scripts call. Keeps values, animates nothing.
using System.Collections.Generic;
using UnityEngine.Playables;

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    public interface IPlayable { PlayableHandle GetHandle(); }

    public partial class PlayableHandle
    {
        internal PlayableGraph.GraphData Graph;
        internal bool Destroyed;
        internal double Time;
        internal float Speed = 1f;
        internal readonly Dictionary<int, float> Weights = new Dictionary<int, float>();
        internal readonly Dictionary<int, float> Floats = new Dictionary<int, float>();
        internal bool Valid => !Destroyed && Graph != null && !Graph.Destroyed;
    }

    public partial struct PlayableGraph
    {
        internal partial class GraphData { public string Name; public bool Destroyed, Playing; public DirectorUpdateMode Mode; }
        GraphData _d;
        public static PlayableGraph Create(string name) => new PlayableGraph { _d = new GraphData { Name = name } };
        internal PlayableHandle NewHandle() => new PlayableHandle { Graph = _d };
        public bool IsValid() => _d != null && !_d.Destroyed;
        public void SetTimeUpdateMode(DirectorUpdateMode mode) { if (_d != null) _d.Mode = mode; }
        public void Play() { if (_d != null) _d.Playing = true; }
        /// <summary>
        /// Evaluate does nothing here, where Unity evaluates the graph and writes the sampled pose
        /// to the bound Animator.
        /// </summary>
        public void Evaluate() { }
        public void Destroy() { if (_d != null) _d.Destroyed = true; }
        /// <summary>
        /// Connect only checks that both handles are non-null and records no link, so inputs never
        /// feed a mixer as they do in Unity.
        /// </summary>
        public bool Connect<U, V>(U source, int sourceOutputPort, V destination, int destinationInputPort) where U : struct, IPlayable where V : struct, IPlayable
            => source.GetHandle() != null && destination.GetHandle() != null;
        public void Disconnect<U>(U input, int inputPort) where U : struct, IPlayable { }
    }
}

namespace UnityEngine.Animations
{
    public partial struct AnimationClipPlayable : IPlayable
    {
        PlayableHandle _n;
        public PlayableHandle GetHandle() => _n;
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable { _n = graph.NewHandle() };
        public bool IsValid() => _n != null && _n.Valid;
        public void SetApplyFootIK(bool value) { }
        /// <summary>
        /// Time changes only through SetTime here; Unity advances a playing clip's time each frame.
        /// </summary>
        public double GetTime() => _n?.Time ?? 0;
        public void SetTime(double time) { if (_n != null) _n.Time = time; }
        public void SetSpeed(double speed) { if (_n != null) _n.Speed = (float)speed; }
        public void Destroy() { if (_n != null) _n.Destroyed = true; }
    }

    public partial struct AnimationMixerPlayable : IPlayable
    {
        PlayableHandle _n;
        public PlayableHandle GetHandle() => _n;
        public static AnimationMixerPlayable Create(PlayableGraph graph, int inputCount = 0) => new AnimationMixerPlayable { _n = graph.NewHandle() };
        public bool IsValid() => _n != null && _n.Valid;
        public void SetInputWeight(int input, float weight) { if (_n != null) _n.Weights[input] = weight; }
        public float GetInputWeight(int input) => _n != null && _n.Weights.TryGetValue(input, out var w) ? w : 0f;
    }

    public partial struct AnimatorControllerPlayable : IPlayable
    {
        PlayableHandle _n;
        public PlayableHandle GetHandle() => _n;
        public static AnimatorControllerPlayable Create(PlayableGraph graph, RuntimeAnimatorController controller) => new AnimatorControllerPlayable { _n = graph.NewHandle() };
        public bool IsValid() => _n != null && _n.Valid;
        /// <summary>
        /// These always give false and default state info here, where Unity reports the
        /// controller's actual transition and states.
        /// </summary>
        public bool IsInTransition(int layer) => false;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => default;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => default;
        public void SetFloat(int id, float value) { if (_n != null) _n.Floats[id] = value; }
        public void SetSpeed(double speed) { if (_n != null) _n.Speed = (float)speed; }
    }

    public partial struct AnimationPlayableOutput
    {
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => default;
        public void SetSourcePlayable<V>(V value) where V : struct, IPlayable { }
    }
}
