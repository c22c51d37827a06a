/*
 * Adds per-frame touches to a body transform: a brief lean when the player starts crossing into a
 * new grid cell, and a squash-and-recover pulse on landing, on being stunned and on waking. Step
 * runs each frame with the player state. It compares that state with the standing, stun and
 * position values remembered from the last frame to spot transitions, then advances the timers. It
 * writes rotation and scale only while an effect plays, and otherwise restores the base pose
 * through Rest. Sync overwrites the remembered state after an abrupt change, so the change itself
 * fires no effect.
 */
using ALLATRO.Sim;
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>
    /// 身体上的小表演：跨格微倾 + 站定/击昏的挤压。作用在 body 节点上，都是每帧现算的临时量。
    /// </summary>
    public sealed class BodyJuice
    {
        /// <summary>前倾角度。</summary>
        public const float LeanDegrees = 9f;

        /// <summary>前 30% 跨格时间探身、后 70% 回稳。</summary>
        public const float LeanInShare = 0.3f;

        /// <summary>站定 / 击昏挤压的一拍时长。</summary>
        public const float SquashSeconds = 0.12f;

        /// <summary>挤压时的横向 / 纵向缩放倍率。</summary>
        public const float SquashWide = 1.08f, SquashTall = 0.92f;

        /// <summary>挤压前 20% 收缩、后 80% 回复。</summary>
        public const float SquashInShare = 0.2f;

        private readonly Transform _body;

        /// <summary>底座缩放（由外部通过 <see cref="SetBaseScale"/> 设置）。</summary>
        private Vector3 _baseScale;
        /// <summary>
        /// Length of the current lean in seconds, taken from the move duration.
        /// </summary>
        private float _leanSeconds;
        /// <summary>
        /// A world-space horizontal axis at right angles to the step direction.
        /// </summary>
        private Vector3 _leanAxis;
        private bool _wasStunned;
        private GridPos _lastPos;
        /// <summary>
        /// True while the transform holds a lean or squash pose. Rest and SetBaseScale check it so
        /// they don't redo work or overwrite an active pose.
        /// </summary>
        private bool _applied;

        /// <summary>前倾已演了多久；-1 = 不在演。</summary>
        private float _leanTime = -1f;
        /// <summary>
        /// Seconds into the current squash pulse, or -1 when no pulse is playing.
        /// </summary>
        private float _squashTime = -1f;
        private bool _wasStanding = true;

        public BodyJuice(Transform body)
        {
            _body = body;
            _baseScale = body.localScale;
        }

        /// <summary>
        /// Counts as standing when there is no move or the move has finished. StartLean divides
        /// these values by 60 to get seconds.
        /// </summary>
        private static bool Standing(PlayerState p) => p.MoveDuration <= 0 || p.MoveElapsed >= p.MoveDuration;

        /// <summary>对齐状态（状态一次性跳变后，身体从静止姿态起步）。</summary>
        public void Sync(PlayerState p)
        {
            _wasStanding = Standing(p);
            _wasStunned = p.Stunned;
            _lastPos = p.Pos;
            _leanTime = _squashTime = -1f;
            Rest();
        }

        public void SetBaseScale(Vector3 scale)
        {
            _baseScale = scale;
            // While a pose is applied, the new base scale takes effect on the next Step or Rest
            // instead.
            if (!_applied) _body.localScale = scale;
        }

        /// <summary>把身体休正。</summary>
        public void Rest()
        {
            if (!_applied) return;
            _body.localRotation = Quaternion.identity;
            _body.localScale = _baseScale;
            _applied = false;
        }

        /// <summary>照当前状态摆动身体；<paramref name="react"/> 关掉时只对齐状态不触发。</summary>
        public void Step(PlayerState p, float dt, bool react)
        {
            // Timers advance before triggers are checked, so a trigger's reset to 0 starts the new
            // effect from its first frame.
            if (_leanTime >= 0) _leanTime += dt;
            if (_squashTime >= 0) _squashTime += dt;

            bool standing = Standing(p);
            bool stunned = p.Stunned;

            // The remembered fields below still update when react is false, so later frames don't
            // see stale transitions.
            if (react)
            {
                // 跨格微倾：开始移动且格子变了。
                if (!standing && _wasStanding && p.Pos != _lastPos) StartLean(p);

                // 站定弹一下。
                if (standing && !_wasStanding && !stunned) _squashTime = 0f;

                // 击昏 / 醒来各弹一下。
                if (stunned != _wasStunned) _squashTime = 0f;
            }

            _wasStanding = standing;
            _wasStunned = stunned;
            _lastPos = p.Pos;

            float lean = 0f;
            float squash = 0f;
            if (_leanTime >= 0)
            {
                // A zero lean length counts as already finished.
                float u = _leanSeconds > 0 ? _leanTime / _leanSeconds : 1f;
                if (u >= 1f) _leanTime = -1f;
                else lean = LeanDegrees * Envelope(u, LeanInShare);
            }

            if (_squashTime >= 0)
            {
                float u = _squashTime / SquashSeconds;
                if (u >= 1f) _squashTime = -1f;
                else squash = Envelope(u, SquashInShare);
            }

            if (lean == 0f && squash == 0f)
            {
                Rest();
                return;
            }

            // 倾斜轴是世界系的，换到父节点的局部系。
            var parent = _body.parent;
            // The axis is converted from world space into the parent's local space so that
            // localRotation tilts about it.
            Vector3 axis = parent != null
                ? Quaternion.Inverse(parent.rotation) * _leanAxis
                : _leanAxis;
            _body.localRotation = lean != 0f ? Quaternion.AngleAxis(lean, axis) : Quaternion.identity;

            // At squash 0.5, wide is 1.04 and tall is 0.96, with x and z widening together.
            float wide = 1f + (SquashWide - 1f) * squash;
            float tall = 1f + (SquashTall - 1f) * squash;
            _body.localScale = new Vector3(_baseScale.x * wide, _baseScale.y * tall, _baseScale.z * wide);
            _applied = true;
        }

        private void StartLean(PlayerState p)
        {
            int dx = p.Pos.X - p.PrevPos.X;
            int dy = p.Pos.Y - p.PrevPos.Y;
            // Only single orthogonal steps lean. Diagonal, zero or longer position changes start
            // nothing.
            if (System.Math.Abs(dx) + System.Math.Abs(dy) != 1) return;

            // Grid Y maps to world z. Crossing up with the step direction gives a horizontal axis
            // at right angles to the step, so the body tips along the direction of travel.
            _leanAxis = Vector3.Cross(Vector3.up, new Vector3(dx, 0f, dy));
            _leanSeconds = p.MoveDuration / 60f;
            // The lean begins at the move's elapsed time, so a move caught partway through doesn't
            // replay its lean from the start.
            _leanTime = p.MoveElapsed / 60f;
        }

        /// <summary>两相包络：inShare 达峰、余下回零。</summary>
        private static float Envelope(float u, float inShare) => u < inShare
            ? Mathf.SmoothStep(0f, 1f, u / inShare)
            : 1f - Mathf.SmoothStep(0f, 1f, (u - inShare) / (1 - inShare));
    }
}
