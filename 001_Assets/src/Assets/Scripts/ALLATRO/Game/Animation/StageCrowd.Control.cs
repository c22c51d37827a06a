using Unity.Profiling;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace ALLATRO.Game
{
    /// <summary>
    /// The crowd's movement and its decisions, per frame: the step and its stops, stepping
    /// aside, walking and running speeds, and arriving.
    /// </summary>
    public sealed partial class StageCrowd
    {
        void Step(Bot b, float dt)
        {
        // A body scaling in only grows; nothing else moves it.
        if (b.Appear >= 0f)
        {
            b.Appear += dt / AppearSeconds;
            float u = Mathf.Clamp01(b.Appear);
            // An overshooting settle (ease-out-back), so the body grows and trims into place.
            float eased = 1f + 2.2f * Mathf.Pow(u - 1f, 3f) + 1.2f * Mathf.Pow(u - 1f, 2f);
            b.T.localScale = b.Scale * eased;
            if (u >= 1f) { b.Appear = -1f; b.T.localScale = b.Scale; }
        }

        // A held body is placed each frame by the stage (Hold/Carry) and is not itself
        // walking, pausing or clipping, so none of the crowd's movement runs; only its walk pose.
        if (b.Mode == Mode.Carried) { Animate(b); return; }

        var intended = Vector2.zero;    // where this step wants to go

        // Its own decision: walk on, wait, or play the clip out.
        switch (b.Mode)
        {
            case Mode.Moving:
            {
                var to = b.Target - b.Pos;
                float d = to.magnitude;
                // An errand arrives only on its point; an idle stroll stops a little earlier
                // and gets a new one.
                if (d < (b.OnErrand ? 0.12f : 0.35f)) Arrive(b);
                else
                {
                    intended = (to / d) * b.Speed * Mathf.Clamp01(d / 0.8f + 0.25f);
                    if (b.OnErrand) intended = (to / d) * b.Speed * Mathf.Clamp01(d / 0.5f + 0.4f);

                    // Walk against a wall and nothing gets anywhere, so watch the remaining
                    // distance. Improvement only counts when it beats the best so far by a
                    // margin: numerical noise must not postpone the escape.
                    if (d < b.BestDistance - 0.3f) { b.BestDistance = d; b.StuckTimer = 0f; }
                    else if ((b.StuckTimer += dt) > 4f) { EndErrand(b); Stop(b); }
                }
                break;
            }

            case Mode.Pausing:
                if ((b.Timer -= dt) <= 0f) Go(b);
                break;

            case Mode.Acting:
            {
                // Fade on both ends: in over ClipFadeSeconds, out over the last
                // ClipFadeSeconds of the clip.
                b.ClipTime += dt;
                float rate = Mathf.Min(b.ClipTime / ClipFadeSeconds,
                                       (b.ClipLength - b.ClipTime) / ClipFadeSeconds);
                rate = Mathf.Clamp01(rate);
                b.Mixer.SetInputWeight(0, 1f - rate);
                b.Mixer.SetInputWeight(1, rate);

                if (b.ClipTime >= b.ClipLength) EndClip(b);
                break;
            }
        }

        // Keep apart: neighbours push, and the area's edges push as well. Bodies that have not
        // come into view move no-one, and neither does anyone who is already out of the action.
        var push = Vector2.zero;
        foreach (var other in _bots)
        {
            if (other == b || other.Mode == Mode.Hidden || other.Mode == Mode.Out) continue;
            var delta = b.Pos - other.Pos;
            float d = delta.magnitude;
            if (d >= Personal || d < 0.0001f) continue;
            push += (delta / d) * (Personal - d) / Personal;
        }
        // Obstacles that are on push too; a doorway does not push a body on an errand.
        foreach (var ob in Obstacles)
        {
            if (ob.Off || (ob.Door && b.OnErrand)) continue;
            var delta = b.Pos - ob.Centre;
            float d = delta.magnitude;
            float keep = ob.Radius + Personal * 0.6f;
            if (d >= keep || d < 0.0001f) continue;
            push += (delta / d) * (keep - d) / (Personal * 0.6f) * 1.5f;
        }
        // A body past the area's edge is pushed back in.
        if (b.Pos.x < Area.xMin) push.x += Area.xMin - b.Pos.x;
        if (b.Pos.x > Area.xMax) push.x -= b.Pos.x - Area.xMax;
        if (b.Pos.y < Area.yMin) push.y += Area.yMin - b.Pos.y;
        if (b.Pos.y > Area.yMax) push.y -= b.Pos.y - Area.yMax;

        var forward = b.T.forward;
        var facing = new Vector2(forward.x, forward.z).normalized;
        var wishVel = Vector2.zero;

        switch (b.Mode)
        {
            case Mode.Moving:
            {
                // Steer toward the target plus the push, turning at a capped rate and going
                // slower the further the body still faces away from where it is heading.
                var steer = intended + push * Mathf.Max(b.Speed, 1f) * 1.4f;
                float mag = steer.magnitude;
                if (mag > 0.001f)
                {
                    var look = Quaternion.LookRotation(new Vector3(steer.x, 0f, steer.y), Vector3.up);
                    b.T.rotation = Quaternion.RotateTowards(b.T.rotation, look, 540f * dt);
                    wishVel = steer *
                              Mathf.Clamp01(0.15f + 0.85f * Vector2.Dot(facing, steer / mag));
                }

                b.Vel = Vector2.MoveTowards(b.Vel, wishVel, Mathf.Max(6f, b.Speed * 2.5f) * dt);
                break;
            }

            // The clip travels as the clip says (ClipSpeed), weighted by how far it is mixed in.
            // A travelling clip under a push is shortened to its fade-out, so the body stops
            // carrying itself into its neighbours.
            case Mode.Acting:
            {
                float keep2 = b.Mixer.IsValid() ? b.Mixer.GetInputWeight(1) : 0f;
                b.Vel = facing * (b.ClipSpeed * keep2);
                if (b.ClipTurn != 0f) b.T.rotation = Quaternion.Euler(0f, b.ClipTurn * keep2 * dt, 0f) * b.T.rotation;
                if (b.ClipSpeed != 0f && push.sqrMagnitude > 0.09f)
                    b.ClipLength = Mathf.Min(b.ClipLength, b.ClipTime + ClipFadeSeconds);
                break;
            }

            default:
            {
                b.Vel = Vector2.MoveTowards(b.Vel, Vector2.zero, 8f * dt);
                // A Draletro that stopped in someone's way steps aside once it has come to rest.
                if (b.Mode == Mode.Pausing && push.sqrMagnitude > 0.04f && b.Vel.sqrMagnitude < 0.01f) StepAside(b, push);
                break;
            }
        }

        // An acting Draletro moves as its clip says; anything else moves only while its
        // locomotion is in Walk or Run, so a body standing between strolls stays put.
        bool step = b.Mode == Mode.Acting || Stepping(b);
        if (step) b.Pos += b.Vel * dt;

        b.T.position = new Vector3(b.Pos.x, 0f, b.Pos.y);

        Animate(b);
    }

        /// <summary>
        /// Whether this body is walking or running right now, read from the locomotion
        /// graph's playing state rather than assumed, so a body standing between strolls
        /// (Idle) is not treated as one in motion.
        /// </summary>
        static bool Stepping(Bot b)
        {
        if (!b.Locomotion.IsValid()) return true;
        int state = b.Locomotion.IsInTransition(0)
            ? b.Locomotion.GetNextAnimatorStateInfo(0).shortNameHash
            : b.Locomotion.GetCurrentAnimatorStateInfo(0).shortNameHash;
        return state == WalkState || state == RunState;
    }

    void Animate(Bot b)
    {
        if (!b.Locomotion.IsValid()) return;

        // Speed and playback rate come from the body's own gait, so the feet stay on the
        // floor whatever the body's scale. A held body always shows at least a slow walk;
        // an acting one leaves the locomotion at rest.
        float speed, rate;
        float held = b.Mode == Mode.Carried ? Mathf.Max(b.Vel.magnitude, 0.05f) : b.Vel.magnitude;
        if (b.Mode != Mode.Acting) b.Gait.Pick(held, 0f, ref b.Run, out speed, out rate);
        else { speed = 0f; rate = 1f; }
        b.Locomotion.SetFloat(SpeedId, speed);
        b.Locomotion.SetSpeed(rate);
    }

        /// <summary>Walks a paused body a little way out of the push it is under; arriving, it pauses again.</summary>
        void StepAside(Bot b, Vector2 push)
        {
            var to = b.Pos + push.normalized * 0.9f;
            to.x = Mathf.Clamp(to.x, Area.xMin + .5f, Area.xMax - .5f);
            to.y = Mathf.Clamp(to.y, Area.yMin + .5f, Area.yMax - .5f);
            b.Target = to;
            b.Speed = WalkSpeedOf(b);
            b.BestDistance = (to - b.Pos).magnitude;
            b.StuckTimer = 0f;
            b.Mode = Mode.Moving;
            b.Sidestep = true;
        }

        /// <summary>This body's walking speed, m/s: its natural stride speed times <see cref="WalkPace"/>.</summary>
        public float WalkSpeedOf(Bot b) => b.Gait.LeggedNatural(false) * WalkPace;

        /// <summary>This body's running speed, m/s: its natural stride speed times <see cref="RunPace"/>.</summary>
        public float RunSpeedOf(Bot b) => b.Gait.LeggedNatural(true) * RunPace;

        /// <summary>Sets off for the next stop, walking or now and then running.</summary>
        void Go(Bot b)
        {
            b.Target = FreePoint(b);
            b.Speed = _rng.NextDouble() < RunChance ? RunSpeedOf(b) : WalkSpeedOf(b);
            b.Sidestep = false;
            b.BestDistance = (b.Target - b.Pos).magnitude;
            b.StuckTimer = 0f;
            b.Mode = Mode.Moving;
        }

        void Arrive(Bot b)
        {
            var arrived = b.Arrived;
            bool errand = b.OnErrand;
            bool sidestep = b.Sidestep;
            EndErrand(b);
            if (sidestep) { b.Mode = Mode.Pausing; return; }   // back to the rest of its pause
            if (arrived != null) { arrived(b); return; }
            if (errand) { Pause(b); return; }
            Stop(b);
        }

        void EndErrand(Bot b)
        {
            b.Arrived = null;
            b.OnErrand = false;
            b.Sidestep = false;
        }
    }
}
