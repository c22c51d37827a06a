// Stand-in for the LitMotion package (LitMotion, LitMotion.Extensions): not its code; only what ALLATRO's scripts call.
// A motion runs from `from` to `to` over `duration` seconds of its scheduler's clock, calling its bind with each eased value, then OnComplete.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LitMotion
{
    public enum Ease { Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, InCubic, OutCubic, InOutCubic, InBack, OutBack, InOutBack }

    public interface IMotionScheduler { }

    public static partial class MotionScheduler
    {
        sealed class Clock : IMotionScheduler { public bool Unscaled; }

        public static IMotionScheduler Update { get; } = new Clock();
        public static IMotionScheduler UpdateIgnoreTimeScale { get; } = new Clock { Unscaled = true };

        static readonly List<Motion> _running = new List<Motion>();

        static MotionScheduler() => UnityEngine.StandIn.Host.BeforeUpdate += () => Tick(Time.deltaTime, Time.unscaledDeltaTime);

        internal static void Add(Motion motion) => _running.Add(motion);

        /// <summary>Advances every running motion by one frame (Time.deltaTime, or unscaled for UpdateIgnoreTimeScale).</summary>
        public static void Tick(float dt, float unscaledDt)
        {
            foreach (var m in _running.ToArray())
                if (m.Active) m.Advance(m.Scheduler is Clock c && c.Unscaled ? unscaledDt : dt);
            _running.RemoveAll(m => !m.Active);
        }

        internal static float Evaluate(Ease ease, float t)
        {
            const float back = 1.70158f, back2 = back * 1.525f;
            switch (ease)
            {
                case Ease.InSine: return 1f - Mathf.Cos(t * Mathf.PI / 2f);
                case Ease.OutSine: return Mathf.Sin(t * Mathf.PI / 2f);
                case Ease.InOutSine: return -(Mathf.Cos(Mathf.PI * t) - 1f) / 2f;
                case Ease.InQuad: return t * t;
                case Ease.OutQuad: return 1f - (1f - t) * (1f - t);
                case Ease.InOutQuad: return t < 0.5f ? 2f * t * t : 1f - Mathf.Pow(-2f * t + 2f, 2f) / 2f;
                case Ease.InCubic: return t * t * t;
                case Ease.OutCubic: return 1f - Mathf.Pow(1f - t, 3f);
                case Ease.InOutCubic: return t < 0.5f ? 4f * t * t * t : 1f - Mathf.Pow(-2f * t + 2f, 3f) / 2f;
                case Ease.InBack: return (back + 1f) * t * t * t - back * t * t;
                case Ease.OutBack: return 1f + (back + 1f) * Mathf.Pow(t - 1f, 3f) + back * Mathf.Pow(t - 1f, 2f);
                case Ease.InOutBack:
                    return t < 0.5f
                        ? Mathf.Pow(2f * t, 2f) * ((back2 + 1f) * 2f * t - back2) / 2f
                        : (Mathf.Pow(2f * t - 2f, 2f) * ((back2 + 1f) * (t * 2f - 2f) + back2) + 2f) / 2f;
                default: return t;
            }
        }
    }

    internal sealed class Motion
    {
        public IMotionScheduler Scheduler;
        public Ease Ease;
        public float Duration, Elapsed;
        public Action<float> Apply;
        public Action OnComplete;
        public bool Active = true;

        public void Advance(float dt)
        {
            Elapsed += dt;
            if (Elapsed >= Duration) { Complete(); return; }
            if (!Run(MotionScheduler.Evaluate(Ease, Mathf.Clamp01(Elapsed / Duration)))) Active = false;
        }

        public void Complete()
        {
            Active = false;
            if (!Run(1f) || OnComplete == null) return;
            try { OnComplete(); } catch (Exception e) { Debug.LogException(e); }
        }

        bool Run(float progress)
        {
            try { Apply(progress); return true; }
            catch (Exception e) { Debug.LogException(e); return false; }
        }
    }

    public partial struct MotionHandle
    {
        readonly Motion _motion;
        internal MotionHandle(Motion motion) { _motion = motion; }

        public bool IsActive() => _motion != null && _motion.Active;

        public bool TryCancel()
        {
            if (!IsActive()) return false;
            _motion.Active = false;
            return true;
        }
    }

    public partial struct MotionBuilder<TValue>
    {
        readonly TValue _from, _to;
        readonly float _duration;
        readonly Func<TValue, TValue, float, TValue> _lerp;
        Ease _ease;
        IMotionScheduler _scheduler;
        Action _onComplete;

        internal MotionBuilder(TValue from, TValue to, float duration, Func<TValue, TValue, float, TValue> lerp)
        {
            _from = from; _to = to; _duration = duration; _lerp = lerp;
            _ease = Ease.Linear; _scheduler = null; _onComplete = null;
        }

        public MotionBuilder<TValue> WithEase(Ease ease) { _ease = ease; return this; }
        public MotionBuilder<TValue> WithScheduler(IMotionScheduler scheduler) { _scheduler = scheduler; return this; }
        public MotionBuilder<TValue> WithOnComplete(Action callback) { _onComplete = callback; return this; }

        public MotionHandle Bind(Action<TValue> action)
        {
            var (from, to, lerp) = (_from, _to, _lerp);
            var motion = new Motion
            {
                Scheduler = _scheduler ?? MotionScheduler.Update, Ease = _ease, Duration = Mathf.Max(0f, _duration),
                OnComplete = _onComplete, Apply = p => action(lerp(from, to, p)),
            };
            action(from);
            MotionScheduler.Add(motion);
            return new MotionHandle(motion);
        }

        public MotionHandle Bind<TState>(TState state, Action<TValue, TState> action) where TState : class
            => Bind(v => action(v, state));
    }

    public static partial class LMotion
    {
        public static MotionBuilder<float> Create(float from, float to, float duration)
            => new MotionBuilder<float>(from, to, duration, (a, b, t) => a + (b - a) * t);
        public static MotionBuilder<Vector3> Create(Vector3 from, Vector3 to, float duration)
            => new MotionBuilder<Vector3>(from, to, duration, (a, b, t) => a + (b - a) * t);
    }
}

namespace LitMotion.Extensions
{
    public static partial class LitMotionExtensions
    {
        /// <summary>
        /// A null target is skipped on each frame here, whereas LitMotion's extensions reject a
        /// null target when Bind is called.
        /// </summary>
        public static MotionHandle BindToLocalScale(this MotionBuilder<Vector3> builder, Transform transform)
            => builder.Bind(transform, (v, t) => { if (t != null) t.localScale = v; });

        public static MotionHandle BindToAlpha(this MotionBuilder<float> builder, CanvasGroup canvasGroup)
            => builder.Bind(canvasGroup, (v, g) => { if (g != null) g.alpha = v; });
    }
}
