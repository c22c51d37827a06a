/*
 * Turns movement reports, sinking, mood and action triggers from outside callers into Animator
 * parameters and layer weights. Callers report motion through SetMoving or SetGroundSpeed, and
 * Moving then stays true for MovingHold seconds, or through the next frame, after the last report.
 * Each Update eases the mood, fires a deferred trigger once movement stops, and hands a base-layer
 * PlaceBomb over to the Upper layer. It then sets Speed in one of two ways: from the fixed
 * MovingSpeed, or, after SetGroundSpeed has been called once, from DraletroGait.Pick, which also
 * scales playback. HasParam guards every parameter write, so a controller without a given
 * parameter just ignores it.
 */
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>
    /// 驱动 Draletro 的 Animator：把「是否在移动 / 下沉」喂给动画控制器。
    /// 本组件把 <c>applyRootMotion</c> 关掉，位移由外部给出。
    /// 参数名：<c>Speed</c>(Float) / <c>Sunk</c>(Bool) / <c>Mood</c>(Float) 以及各 Trigger。
    /// <c>Mood</c>：0 正常 / 1 高兴 / 2 不高兴。
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(50)]
    public sealed class DraletroAnimatorDriver : MonoBehaviour
    {
        private Animator _animator;
        /// <summary>
        /// Hashes are computed once per type, so per-frame calls compare and set by int instead of
        /// by string.
        /// </summary>
        private static readonly int SpeedId = Animator.StringToHash("Speed");
        private static readonly int SunkId = Animator.StringToHash("Sunk");
        private static readonly int MoodId = Animator.StringToHash("Mood");
        private static readonly int PlaceBombState = Animator.StringToHash("PlaceBomb");
        private static readonly int UpperBombId = Animator.StringToHash("PlaceBombUpper");
        private static readonly int WalkState = Animator.StringToHash("Walk");
        private static readonly int RunState = Animator.StringToHash("Run");
        private static readonly int SunkState = Animator.StringToHash("Sunk");
        private static readonly int KnockedOutState = Animator.StringToHash("KnockedOut");

        /// <summary>
        /// Last value written to the Speed parameter. It is eased toward MovingSpeed in fixed mode,
        /// or set to WalkParam or RunParam by Pick in ground-speed mode.
        /// </summary>
        private float _speed;

        public const string SpeedParam = "Speed";
        public const string SunkParam = "Sunk";
        public const string MoodParam = "Mood";
        public const string PlaceBombTrigger = "PlaceBomb";
        public const string RiseTrigger = "Rise";
        public const string KnockedOutTrigger = "KnockedOut";
        public const string VictoryTrigger = "Victory";
        public const string DejectedTrigger = "Dejected";
        public const string WaveTrigger = "Wave";
        /// <summary>叠在基础层上的上半身层名。</summary>
        public const string UpperLayer = "Upper";
        /// <summary>上半身层里的放置动画状态。</summary>
        public const string UpperBombState = "PlaceBombUpper";
        public const int MoodNormal = 0;
        public const int MoodHappy = 1;
        public const int MoodSad = 2;

        /// <summary>
        /// _mood eases toward _moodTarget in Update, so the float blend parameter moves gradually
        /// between the moods.
        /// </summary>
        private float _mood;
        private int _moodTarget;

        /// <summary>手持搬运时冻结动画。</summary>
        [System.NonSerialized] public bool Held;
        /// <summary>
        /// Grace period in seconds that keeps Moving true between reports, so a missed frame does
        /// not drop the walk.
        /// </summary>
        public float MovingHold = 0.12f;
        /// <summary>没有读到地面速度时使用的固定速度。</summary>
        public float MovingSpeed = 2f;

        /// <summary>速度不低于它时选跑。</summary>
        private const float RunAbove = 1.5f;

        private bool _gaitKnown;
        private float _ground;
        private DraletroProportions _proportions;

        /// <summary>
        /// Out-of-range values are clamped, so SetMood(5) becomes MoodSad (2) and SetMood(-1)
        /// becomes MoodNormal.
        /// </summary>
        public void SetMood(int mood) => _moodTarget = Mathf.Clamp(mood, MoodNormal, MoodSad);

        /// <summary>
        /// Starting ten seconds and ten frames in the past makes Moving false until the first
        /// report.
        /// </summary>
        float _lastMoveTime = -10f;
        [System.NonSerialized] int _lastMoveFrame = -10;

        /// <summary>这一帧正在挪：最近 MovingHold 秒内或上一帧报告过移动。</summary>
        public bool Moving => Time.time - _lastMoveTime < MovingHold || Time.frameCount - _lastMoveFrame <= 1;

        private void Awake()
        {
            // The search includes this object itself. If no Animator is found, Update, Trigger and
            // SetSunk return early, while the movement setters still record state.
            _animator = GetComponentInChildren<Animator>();
            if (_animator != null) _animator.applyRootMotion = false;
        }

        /// <summary>停用时清掉待播动作和上半身层状态。</summary>
        private void OnDisable()
        {
            // Dropping _pending stops a trigger that was deferred before disabling from firing
            // after re-enable.
            _pending = null;
            _upperOn = false;
        }

        public void SetMoving(bool moving)
        {
            // A false report is ignored; Moving falls back to false only as MovingHold and the
            // frame check expire.
            if (!moving) return;
            _lastMoveTime = Time.time;
            _lastMoveFrame = Time.frameCount;
        }

        public void SetSunk(bool sunk)
        {
            if (_animator != null && HasParam(SunkId)) _animator.SetBool(SunkId, sunk);
        }

        public void Trigger(string trigger)
        {
            if (_animator == null) return;
            // 丢包落地：不拦住移动，只在上半身层播放置动作，身体继续走
            if (trigger == PlaceBombTrigger && Moving) { PlayUpperBomb(0); return; }
            // 移动中的收尾动作（通关/沮丧/挥手/升出）延后到停下后播。
            if (Moving && (trigger == VictoryTrigger || trigger == DejectedTrigger
                || trigger == WaveTrigger || trigger == RiseTrigger)) { _pending = trigger; _pendingAt = Time.time; return; }
            // Any trigger that fires now cancels an older deferred one, so the stale action cannot
            // play after it.
            _pending = null;
            Fire(trigger);
        }

        private void Fire(string trigger)
        {
            // A trigger name the controller lacks is silently ignored by the HasParam check.
            int id = Animator.StringToHash(trigger);
            if (HasParam(id)) _animator.SetTrigger(id);
        }

        /// <summary>由引擎写入当前地面速度。写入后改按地面速度配步。</summary>
        public void SetGroundSpeed(float metresPerSecond)
        {
            // Set even for near-zero speeds and never cleared here, so the first call switches
            // Update to ground-speed mode for good.
            _matched = true;
            // < 0.05 视为静止，不记为移动。
            if (metresPerSecond < 0.05f) return;
            _lastMoveTime = Time.time;
            _lastMoveFrame = Time.frameCount;
            // Only updated above the threshold, so _ground keeps the last moving speed for Resume
            // and Pick.
            _ground = metresPerSecond;
        }

        [System.NonSerialized] private bool _matched;
        [System.NonSerialized] private bool _run;
        [System.NonSerialized] private string _pending;
        [System.NonSerialized] private float _pendingAt;

        void Update()
        {
            if (_animator == null) return;
            bool moving = Moving;
            // At 6 units per second, a change from MoodNormal (0) to MoodSad (2) takes about a
            // third of a second.
            _mood = Mathf.MoveTowards(_mood, _moodTarget, Time.deltaTime * 6f);   // 渐变切换，不突变
            if (HasParam(MoodId)) _animator.SetFloat(MoodId, _mood);
            // The window is measured against the latest move report, not the current time. For
            // example, a trigger deferred at t=1.0 is dropped once a move is reported after t=1.3.
            if (_pending != null)
            {
                // 推迟的动作：窗口过了仍在移动就撤掉，停下后补播。
                if (_lastMoveTime - _pendingAt > LateWindow) _pending = null;
                else if (!moving) { string t = _pending; _pending = null; Fire(t); }
            }
            // 基础层正在播放置动画时开始移动：交给上半身层从同一进度接着播。
            if (moving && !_upperOn)
            {
                // Passing the current normalizedTime into PlayUpperBomb lets the upper layer
                // continue the drop from the same point, while the base layer is free to walk.
                var st = _animator.GetCurrentAnimatorStateInfo(0);
                if (st.shortNameHash == PlaceBombState && !_animator.IsInTransition(0)) PlayUpperBomb(st.normalizedTime);
            }
            // Runs every frame while the upper action is active, to fade the layer weight in and
            // out.
            UpdateUpper();
            // Fixed mode returns before the playback-rate code, so _animator.speed is never
            // changed on this path.
            if (!_matched)
            {
                // At 20 units per second, Speed goes from 0 to MovingSpeed 2 in 0.1 s. Since 2 is
                // at least RunAbove, StepNow then picks Run.
                _speed = Mathf.MoveTowards(_speed, moving ? MovingSpeed : 0f, Time.deltaTime * 20f);
                if (HasParam(SpeedId)) _animator.SetFloat(SpeedId, _speed);
                if (moving && _speed > 0.1f) StepNow();
                return;
            }
            // 配速：按地面速度选走/跑，播放速度调到与地面速度相符。
            float factor = 1f;
            // Pick updates _run with hysteresis and writes WalkParam 1 or RunParam 2.5 into
            // _speed. StepNow compares these against RunAbove 1.5, so 1 leads to Walk and 2.5 to
            // Run.
            if (moving) Gait().Pick(_ground, _mood, ref _run, out _speed, out factor);
            else _speed = 0f;
            if (HasParam(SpeedId)) _animator.SetFloat(SpeedId, _speed);
            if (moving && _speed > 0.1f) StepNow();
            // 只对走/跑循环调播放速度；手持时冻结
            var st0 = _animator.IsInTransition(0)
                ? _animator.GetNextAnimatorStateInfo(0)
                : _animator.GetCurrentAnimatorStateInfo(0);
            // The state being transitioned into is checked, so the rate factor applies as soon as
            // a walk or run crossfade begins.
            bool cyclic = st0.shortNameHash == WalkState || st0.shortNameHash == RunState;
            // Held sets the speed of the whole Animator to zero, which freezes every layer. States
            // other than walk or run play at normal speed.
            _animator.speed = Held ? 0f : (cyclic ? factor : 1f);
        }

        /// <summary>按腿长与缩放建立步态。</summary>
        DraletroGait Gait()
        {
            // The lookup runs once and includes inactive children. When no DraletroProportions is
            // found, the fallback leg length of 1.3 equals MeasuredLeg, so Factor becomes
            // lossyScale.y × 0.924.
            if (!_gaitKnown)
            {
                _gaitKnown = true;
                _proportions = GetComponentInChildren<DraletroProportions>(true);
            }
            float leg = _proportions != null ? _proportions.LegLength : 1.3f;
            // World scale is read on each call, so rescaling the object takes effect on the next
            // frame.
            return new DraletroGait(leg, transform.lossyScale.y);
        }

        /// <summary>重新激活后若仍在移动，直接切到走/跑。</summary>
        public void Resume()
        {
            if (_animator == null || !_animator.isActiveAndEnabled) return;
            if (!Moving) return;
            // Ground-speed mode reuses the last recorded _ground speed; fixed mode jumps straight
            // to MovingSpeed without easing.
            if (_matched) { Gait().Pick(_ground, _mood, ref _run, out _speed, out _); } else { _speed = MovingSpeed; }
            if (HasParam(SpeedId)) _animator.SetFloat(SpeedId, _speed);
            int want = _speed >= RunAbove ? RunState : WalkState;
            // Playing at normalizedTime 0 restarts the cycle from its beginning. The HasState
            // check skips controllers that lack the state.
            if (_animator.HasState(0, want)) _animator.Play(want, 0, 0);   // 硬切，不做过渡
        }

        /// <summary>推迟的动作在移动中最多保留这么久。</summary>
        public const float LateWindow = 0.3f;
        /// <summary>起步转入走/跑的过渡时长。</summary>
        public const float WalkOutSeconds = 0.08f;

        /// <summary>起步时转入走或跑。</summary>
        void StepNow()
        {
            // 已在走/跑/下沉/击倒时不动。
            int cur = _animator.IsInTransition(0) ? _animator.GetNextAnimatorStateInfo(0).shortNameHash : _animator.GetCurrentAnimatorStateInfo(0).shortNameHash;
            // Existing loops, and the Sunk and KnockedOut states, are left untouched, so movement
            // does not cut them short.
            if (cur == WalkState || cur == RunState || cur == SunkState || cur == KnockedOutState) return;
            int want = _speed >= RunAbove ? RunState : WalkState;
            // The crossfade uses fixed seconds, so the 0.08 s blend does not depend on the clip's
            // length.
            if (_animator.HasState(0, want)) _animator.CrossFadeInFixedTime(want, WalkOutSeconds, 0);
        }

        // ---------------- 上半身叠加层 ----------------
        // 移动中放置时只在上半身层播放置动画，腿仍由基础层驱动；层权重按进度淡入淡出。
        [System.NonSerialized] int _upper = -1;
        [System.NonSerialized] bool _upperOn;
        [System.NonSerialized] int _upperFrame;

        public const float UpperFadeIn = 0.06f;
        public const float UpperFadeOut = 0.12f;

        void PlayUpperBomb(float normalizedTime)
        {
            // UpperIndex returns -1 when the controller has no Upper layer; the drop then simply
            // does not play on the upper layer.
            if (UpperIndex() < 0) return;
            _animator.Play(UpperBombId, _upper, normalizedTime);
            _upperOn = true;
            // The start frame is recorded so that UpdateUpper holds the weight at 0 on the same
            // frame. The layer's state info still shows the previous state until the Animator next
            // updates.
            _upperFrame = Time.frameCount;
        }

        void UpdateUpper()
        {
            if (!_upperOn || UpperIndex() < 0) return;
            float w = 0;
            if (Time.frameCount > _upperFrame)
            {
                var s = _animator.GetCurrentAnimatorStateInfo(_upper);
                // When the clip ends or the layer leaves the state, w stays 0 and is written once.
                // After that, UpdateUpper returns early.
                if (s.shortNameHash != UpperBombId || s.normalizedTime >= 1f) _upperOn = false;
                else
                {
                    float n = s.normalizedTime * s.length;
                    float r = (1f - s.normalizedTime) * s.length;
                    // Example with a 1 s clip: at normalizedTime 0.03, n=0.03 gives 0.5 and r=0.97
                    // gives 1, so w=0.5. At 0.95, the first term is 1 and r=0.05/0.12≈0.42, so
                    // w≈0.42.
                    w = Mathf.Clamp01(n / UpperFadeIn) * Mathf.Clamp01(r / UpperFadeOut);
                }
            }
            _animator.SetLayerWeight(_upper, w);
        }

        /// <summary>控制器换了才重新查上半身层的索引。</summary>
        int UpperIndex()
        {
            var rc = _animator.runtimeAnimatorController;
            if (rc != _layersOf)
            {
                _layersOf = rc;
                // GetLayerIndex yields -1 when the layer is missing, so a controller without Upper
                // disables the overlay.
                _upper = rc != null ? _animator.GetLayerIndex(UpperLayer) : -1;
                // A new controller invalidates any upper action in progress, so the flag is reset
                // together with the cached index.
                _upperOn = false;
            }
            return _upper;
        }

        [System.NonSerialized] RuntimeAnimatorController _layersOf;

        /// <summary>控制器里是否有这个参数。</summary>
        bool HasParam(int id)
        {
            // The parameter list is scanned linearly on every call.
            foreach (var p in _animator.parameters) if (p.nameHash == id) return true;
            return false;
        }
    }
}
