using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>
    /// Keeps the arms of a legless, ball-bodied character hanging at its sides.
    ///
    /// Each frame, after the Animator:
    ///  - the rig is grounded so the ball rests Clearance above the floor, with a small
    ///    bounce while the Walk or Run state plays, and centred over the instance;
    ///  - the clavicles are raised by ShoulderLift;
    ///  - a shoulder further than MaxShoulder sideways from the body's centre line is pulled in;
    ///  - upper arms and forearms are aimed downward, spread OpenDegrees outward, keeping the
    ///    Swing share of the clip's forward / back swing.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(100)]
    public sealed class LeglessArms : MonoBehaviour
    {
        [Tooltip("Angle of the hanging arms out from vertical, degrees.")]
        public float OpenDegrees = 10f;

        [Tooltip("Share of the clip's forward / back arm swing kept (sideways the arms always hang at OpenDegrees).")]
        [Range(0f, 1f)] public float Swing = 0.4f;

        [Tooltip("Shoulders raised on the ball, metres (the standard shoulders sit low inside it; with the ball on the floor the hands would drag).")]
        public float ShoulderLift = 0.15f;

        [Tooltip("Furthest a shoulder may sit sideways from the body's centre line, metres at unit scale (the walk and run clips swing them out past the ball).")]
        public float MaxShoulder = 0.25f;

        [Tooltip("Gap between the ball and the floor at rest, metres at unit scale (the fists hang about 9 cm below the ball).")]
        public float Clearance = 0.12f;

        [Tooltip("Bounce height per step while walking / running, metres.")]
        public float HopWalk = 0.07f, HopRun = 0.13f;

        [System.NonSerialized] Animator _animator;
        [System.NonSerialized] Transform _root, _ball;
        [System.NonSerialized] Transform _clavL, _clavR;
        [System.NonSerialized] Transform _upperL, _upperR, _foreL, _foreR, _handL, _handR;
        [System.NonSerialized] Renderer _ballRenderer;
        [System.NonSerialized] float _hop;

        static readonly int WalkState = Animator.StringToHash("Walk");
        static readonly int RunState = Animator.StringToHash("Run");

        bool Bind()
        {
            if (_root != null)
                return _ball != null;
            _animator = GetComponentInChildren<Animator>(true);
            _root = _animator != null ? _animator.transform : transform;
            foreach (var t in GetComponentsInChildren<Transform>(true))
            {
                if (t.name == "Body") _ball = t;
                else if (t.name.EndsWith("L Clavicle")) _clavL = t;
                else if (t.name.EndsWith("R Clavicle")) _clavR = t;
                else if (t.name.EndsWith("L UpperArm")) _upperL = t;
                else if (t.name.EndsWith("R UpperArm")) _upperR = t;
                else if (t.name.EndsWith("L Forearm")) _foreL = t;
                else if (t.name.EndsWith("R Forearm")) _foreR = t;
                else if (t.name.EndsWith("L Hand")) _handL = t;
                else if (t.name.EndsWith("R Hand")) _handR = t;
            }
            _ballRenderer = _ball != null ? _ball.GetComponent<Renderer>() : null;
            return _ball != null;
        }

        void LateUpdate()
        {
            if (!Bind())
                return;

            // The rig's rotation before grounding; the shoulder lift follows it.
            Quaternion pose = _root.rotation;
            Ground();

            // Shoulders over the ball. Everything below follows from there.
            Vector3 rise = pose * Vector3.up * (ShoulderLift * transform.lossyScale.y);
            if (_clavL != null) _clavL.position += rise;
            if (_clavR != null) _clavR.position += rise;

            Narrow(_clavL, _upperL);
            Narrow(_clavR, _upperR);
            HangArm(_upperL, _foreL, _handL);
            HangArm(_upperR, _foreR, _handR);
        }

        /// <summary>
        /// Whatever of the upper arm sits sideways of the body's centre line beyond MaxShoulder
        /// (at the instance's scale) is taken back by moving the clavicle in.
        /// </summary>
        void Narrow(Transform clavicle, Transform upper)
        {
            if (clavicle == null || upper == null)
                return;
            Vector3 side = transform.right;
            float sideways = Vector3.Dot(upper.position - transform.position, side);
            float past = Mathf.Abs(sideways) - MaxShoulder * transform.lossyScale.x;
            if (past > 0)
                clavicle.position -= side * (Mathf.Sign(sideways) * past);
        }

        void HangArm(Transform upper, Transform fore, Transform hand)
        {
            if (upper == null || fore == null)
                return;
            Vector3 side = transform.right;
            if (Vector3.Dot(upper.position - _ball.position, side) < 0)
                side = -side;

            Aim(upper, fore, side);
            if (hand != null)
                Aim(fore, hand, side);
        }

        void Aim(Transform bone, Transform child, Vector3 side)
        {
            Vector3 current = child.position - bone.position;
            if (current.sqrMagnitude < 1e-8f)
                return;
            current.Normalize();
            float a = OpenDegrees * Mathf.Deg2Rad;
            Vector3 target = (-transform.up * Mathf.Cos(a) + side * Mathf.Sin(a)
                + transform.forward * (Vector3.Dot(current, transform.forward) * Swing)).normalized;
            bone.rotation = Quaternion.FromToRotation(current, target) * bone.rotation;
        }

        void Ground()
        {
            float step = 0, phase = 0;
            if (_animator != null && _animator.isActiveAndEnabled)
            {
                var info = _animator.IsInTransition(0) ? _animator.GetNextAnimatorStateInfo(0)
                    : _animator.GetCurrentAnimatorStateInfo(0);
                if (info.shortNameHash == WalkState) step = HopWalk;
                else if (info.shortNameHash == RunState) step = HopRun;
                phase = info.normalizedTime;
            }
            _hop = Mathf.MoveTowards(_hop, step, Time.deltaTime * 0.6f);

            float scale = transform.lossyScale.y;
            float want = (Clearance + _hop * Mathf.Abs(Mathf.Sin(phase * 2 * Mathf.PI))) * scale;
            float radius = _ballRenderer != null ? _ballRenderer.bounds.extents.y : 0;
            float pull = (_ball.position.y - radius) - (transform.position.y + want);
            _root.position += Vector3.up * -pull;

            // Centre the ball over the instance on the ground plane.
            var pelvis = _ball.position - transform.position;
            _root.position -= Vector3.ProjectOnPlane(pelvis, transform.up);
        }
    }
}
