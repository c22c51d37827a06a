namespace ALLATRO.Game
{
using System;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

    public sealed partial class StageCrowd
    {
        /// <summary>
        /// Starts a clip (if one is available and the roll says so), or just idles. Looping
        /// clips are cut to <see cref="LoopSeconds"/>; one-shots are played to their end.
        /// </summary>
        void Stop(Bot b)
        {
            if (Clips != null && Clips.Clips.Length > 0 &&
                _rng.NextDouble() < ClipChance && StartClip(b)) return;
            Pause(b);
        }

        void Pause(Bot b)
        {
            b.Mode = Mode.Pausing;
            b.Timer = Mathf.Lerp(PauseSeconds.x, PauseSeconds.y, (float)_rng.NextDouble());
        }

        bool StartClip(Bot b)
        {
            if (!b.Graph.IsValid()) return false;

            int which = _rng.Next(Clips.Clips.Length);
            var clip = Clips.Clips[which];
            if (clip == null || clip.length < 0.2f) return false;

            DropClip(b);
            b.Clip = AnimationClipPlayable.Create(b.Graph, clip);
            b.Clip.SetApplyFootIK(false);
            b.Graph.Connect(b.Clip, 0, b.Mixer, 1);
            b.Mixer.SetInputWeight(1, 0f);

            b.ClipLength = clip.isLooping ? Mathf.Lerp(LoopSeconds.x, LoopSeconds.y, (float)_rng.NextDouble())
                                          : clip.length;
            // Never shorter than its own fade in and out.
            b.ClipLength = Mathf.Max(b.ClipLength, ClipFadeSeconds * 2f);

            b.ClipTime = 0f;
            b.ClipName = clip.name;
            // How far the clip carries its Draletro, for the clips that travel, and how it
            // turns with it.
            b.ClipSpeed = Clips.Stepping(which) ? b.Gait.ClipSpeed(clip) : 0f;
            b.ClipTurn = clip.averageAngularSpeed * Mathf.Rad2Deg;
            b.Mode = Mode.Acting;
            ClipsPlayed++;
            return true;
        }

        void EndClip(Bot b)
        {
            DropClip(b);
            b.Mixer.SetInputWeight(0, 1f);
            Pause(b);
            b.Timer *= 0.5f;   // only half a pause after a clip
        }

        void DropClip(Bot b)
        {
            if (!b.Clip.IsValid()) return;
            b.Graph.Disconnect(b.Mixer, 1);
            b.Clip.Destroy();
            b.ClipName = null;
        }

        /// <summary>Somewhere free to stand; among a few random points, the one furthest from anyone.</summary>
        Vector2 FreePoint(Bot self)
        {
        var best = Area.center;
        float bestGap = float.MinValue;
        for (int i = 0; i < 12; i++)
        {
            var p = new Vector2(Area.xMin + .5f + (float)_rng.NextDouble() * (Area.width  - 1f),
                                Area.yMin + .5f + (float)_rng.NextDouble() * (Area.height - 1f));
            if (self != null)
            {
                float angle = (float)_rng.NextDouble() * Mathf.PI * 2f;
                float far = Mathf.Lerp(WalkDistance.x, WalkDistance.y, (float)_rng.NextDouble());
                p = self.Pos + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * far;
                p.x = Mathf.Clamp(p.x, Area.xMin + .5f, Area.xMax - .5f);
                p.y = Mathf.Clamp(p.y, Area.yMin + .5f, Area.yMax - .5f);
            }
            // Obstacles count as well as the other bodies (where a moving one is headed).
            float gap = float.MaxValue;
            foreach (var ob in Obstacles)
                gap = Mathf.Min(gap, (p - ob.Centre).magnitude - ob.Radius);
            foreach (var other in _bots)
                if (other != self && other.Mode != Mode.Out)
                    gap = Mathf.Min(gap, (p - (other.Mode == Mode.Moving ? other.Target : other.Pos)).magnitude);
            if (gap > Personal * 1.5f) return p;
            if (gap > bestGap) { bestGap = gap; best = p; }
        }
        return best;
    }

        /// <summary>
        /// Sends a standing body running away from something the stage throws at it: the
        /// best of a few points about <paramref name="distance"/> away, kept to the area.
        /// </summary>
        /// <param name="b">The body to run.</param>
        /// <param name="from">Where the thing being run from is.</param>
        /// <param name="distance">How far to run.</param>
        public void Flee(Bot b, Vector2 from, float distance)
        {
            if (!b.Standing) return;
            EndErrand(b);   // a body fleeing leaves its errand: the new walk is not one

            // One that was mid-clip loses the clip, and stops showing it.
            if (b.Mode == Mode.Acting)
            {
                DropClip(b);
                b.Mixer.SetInputWeight(0, 1f);
                b.Mixer.SetInputWeight(1, 0f);
            }

            // A few candidates around the body, kept to the area; the one furthest from
            // whatever is being run from, off both its row and its file, wins.
            var best = b.Pos;
            float bestScore = float.MinValue;
            for (int i = 0; i < 10; ++i)
            {
                float a = (float)_rng.NextDouble() * Mathf.PI * 2f;
                float d = distance * (1f + (float)_rng.NextDouble() * 0.5f);
                var p = b.Pos + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * d;
                p.x = Mathf.Clamp(p.x, Area.xMin + 0.5f, Area.xMax - 0.5f);
                p.y = Mathf.Clamp(p.y, Area.yMin + 0.5f, Area.yMax - 0.5f);
                float score = Mathf.Min(Mathf.Abs(p.x - from.x), Mathf.Abs(p.y - from.y)) * 2f
                            + (p - from).magnitude;
                if (score > bestScore) { bestScore = score; best = p; }
            }
            b.Target = best;
            b.Speed = RunSpeedOf(b);
            b.BestDistance = (b.Target - b.Pos).magnitude;
            b.StuckTimer = 0f;
            b.Mode = Mode.Moving;
        }

        /// <summary>
        /// Runs a standing body clear of the row or file it shares with <paramref name="from"/>:
        /// to its own side of that line, by at least <paramref name="clear"/>, or to the other
        /// side when the area's edge leaves too little room.
        /// </summary>
        /// <param name="b">The body to dodge.</param>
        /// <param name="from">Where the thing being dodged is.</param>
        /// <param name="clear">How far from the line to get.</param>
        public void Dodge(Bot b, Vector2 from, float clear)
        {
            if (!b.Standing) return;
            EndErrand(b);   // leaves off a walking errand

            // One that was mid-clip loses the clip, and stops showing it, as in Flee above.
            if (b.Mode == Mode.Acting)
            {
                DropClip(b);
                b.Mixer.SetInputWeight(0, 1f);
                b.Mixer.SetInputWeight(1, 0f);
            }

            // Along whichever line it is nearer to being on, held past `clear` from it, with
            // a little variety so no two dodges look the same. Right on the line, the side is
            // picked at random.
            var d = b.Pos - from;
            bool alongRow = Mathf.Abs(d.y) <= Mathf.Abs(d.x);
            float along = alongRow ? d.y : d.x;
            float sign = Mathf.Abs(along) > 0.05f ? Mathf.Sign(along)
                       : (_rng.NextDouble() < 0.5 ? -1f : 1f);
            float offset = clear + (float)_rng.NextDouble() * 0.8f;

            var target = DodgeTarget(b.Pos, from, alongRow, sign * offset);
            var other = DodgeTarget(b.Pos, from, alongRow, -sign * offset);
            // Clamped short of clear by the area's edge: the other side instead.
            if ((alongRow ? Mathf.Abs(target.y - from.y) : Mathf.Abs(target.x - from.x)) < clear * 0.9f)
                target = other;

            b.Target = target;
            b.Speed = RunSpeedOf(b);
            b.BestDistance = (b.Target - b.Pos).magnitude;
            b.StuckTimer = 0f;
            b.Mode = Mode.Moving;
        }

        /// <summary>Where one offset from the line puts a dodge: off the row the position shares
        /// with `from`, or off the file it shares with it, clamped to the area.</summary>
        Vector2 DodgeTarget(Vector2 pos, Vector2 from, bool alongRow, float offset)
        {
            var p = alongRow ? new Vector2(pos.x, from.y + offset) : new Vector2(from.x + offset, pos.y);
            p.x = Mathf.Clamp(p.x, Area.xMin + .5f, Area.xMax - .5f);
            p.y = Mathf.Clamp(p.y, Area.yMin + .5f, Area.yMax - .5f);
            return p;
        }

        /// <summary>
        /// Knocks a shown body out of the action for <paramref name="seconds"/>; see <see cref="Vanish"/>.
        /// </summary>
        public void KnockOut(Bot b, float seconds)
        {
            if (b.Mode == Mode.Hidden || b.Mode == Mode.Out) return;
            Vanish(b, seconds);
        }

        /// <summary>
        /// Takes a shown body out of view and out of the action. Out until
        /// <paramref name="seconds"/> run by, then it comes back (see <see cref="Returning"/>).
        /// </summary>
        public void Vanish(Bot b, float seconds)
        {
            if (b.Mode == Mode.Hidden || b.Mode == Mode.Out) return;
            EndErrand(b);
            if (b.Clip.IsValid()) { DropClip(b); b.Mixer.SetInputWeight(0, 1f); b.Mixer.SetInputWeight(1, 0f); }
            b.Mode = Mode.Out;
            b.Timer = seconds;
            b.Vel = Vector2.zero;
            b.Body.SetActive(false);
        }

        /// <summary>Brings an Out body into view at <paramref name="p"/> facing <paramref name="facing"/>, at full size at once.</summary>
        public void Emerge(Bot b, Vector2 p, Vector2 facing)
        {
            if (b.Mode != Mode.Out) return;
            b.Pos = p;
            b.Vel = Vector2.zero;
            b.T.SetPositionAndRotation(new Vector3(p.x, 0f, p.y),
                Quaternion.LookRotation(new Vector3(facing.x, 0f, facing.y), Vector3.up));
            b.Body.SetActive(true);
            b.Appear = -1f;
            b.T.localScale = b.Scale;
            b.Run = false;
            Pause(b);
        }

        /// <summary>
        /// Walks a standing body to a point the stage names, at <paramref name="speed"/>, and
        /// calls <paramref name="arrived"/> when it gets there. False if the body is not
        /// standing or is playing a clip. A walk that stops getting closer gives up.
        /// </summary>
        public bool Errand(Bot b, Vector2 target, float speed, Action<Bot> arrived)
        {
        if (!b.Standing || b.Mode == Mode.Acting) return false;   // in a pose, not walking anywhere

        b.Target = target;
        b.Speed = speed;
        b.BestDistance = (target - b.Pos).magnitude;
        b.StuckTimer = 0f;
        b.Mode = Mode.Moving;
        b.Sidestep = false;
        b.OnErrand = true;        // so it stops there, and nothing wanders off until it is handed back
        b.Arrived = arrived;
        return true;
    }

        /// <summary>
        /// Takes a standing body over for the stage, which then places it each frame with
        /// <see cref="Carry"/>. False if the body is not standing or is playing a clip.
        /// </summary>
        public bool Hold(Bot b)
        {
            if (!b.Standing || b.Mode == Mode.Acting) return false;
            EndErrand(b);
            b.Mode = Mode.Carried;
            return true;
        }

        /// <summary>
        /// Puts a held body at <paramref name="p"/>, facing <paramref name="facing"/> (or as it
        /// was, when that is zero); its walk pose follows how far it moved in <paramref name="dt"/>.
        /// </summary>
        public void Carry(Bot b, Vector2 p, Vector2 facing, float dt)
        {
            if (b.Mode != Mode.Carried) return;
            b.Vel = dt > 1e-5f ? (p - b.Pos) / dt : Vector2.zero;
            b.Pos = p;
            var rotation = facing.sqrMagnitude > 1e-6f
                ? Quaternion.LookRotation(new Vector3(facing.x, 0f, facing.y), Vector3.up)
                : b.T.rotation;
            b.T.SetPositionAndRotation(new Vector3(p.x, 0f, p.y), rotation);
            Animate(b);
        }

        /// <summary>
        /// Brings an Out body back at a free point, facing anywhere, scaling in.
        /// </summary>
        void ComeBack(Bot b)
        {
            b.Pos = FreePoint(null);
            b.Vel = Vector2.zero;
            b.T.SetPositionAndRotation(new Vector3(b.Pos.x, 0f, b.Pos.y),
                Quaternion.Euler(0f, (float)_rng.NextDouble() * 360f, 0f));
            b.Body.SetActive(true);
            b.Appear = AppearSeconds > 0f ? 0f : -1f;
            b.T.localScale = b.Appear >= 0f ? Vector3.zero : b.Scale;
            b.Run = false;
            Pause(b);
        }

        /// <summary>
        /// Puts a standing body at <paramref name="p"/>, where it stands still for
        /// <paramref name="seconds"/> before it goes on.
        /// </summary>
        public void Place(Bot b, Vector2 p, float seconds)
        {
            if (!b.Standing) return;
            EndErrand(b);
            if (b.Clip.IsValid()) { DropClip(b); b.Mixer.SetInputWeight(0, 1f); b.Mixer.SetInputWeight(1, 0f); }
            b.Pos = p;
            b.Vel = Vector2.zero;
            b.T.position = new Vector3(p.x, 0f, p.y);
            b.Mode = Mode.Pausing;
            b.Timer = seconds;
        }

        /// <summary>Switches the obstacle at centre on or off (the walk keeps clear only of what is on).</summary>
        public void SetObstacle(Vector2 centre, bool on)
        {
        for (int i = 0; i < Obstacles.Length; ++i)
            if ((Obstacles[i].Centre - centre).sqrMagnitude < 0.04f) { Obstacles[i].Off = !on; return; }
    }

        /// <summary>Whether any shown Draletro in the action stands within radius of p.</summary>
        public bool Occupied(Vector2 p, float radius)
        {
        foreach (var b in _bots)
            if (b.Mode != Mode.Hidden && b.Mode != Mode.Out &&
                (b.Pos - p).sqrMagnitude < radius * radius) return true;
        return false;
    }

        void OnDestroy()
        {
        foreach (var b in _bots)
            if (b.Graph.IsValid()) b.Graph.Destroy();
    }
    }
}
