using System;
using System.Collections.Generic;
using ALLATRO.Sim;
using UnityEngine;
using Unity.Profiling;

namespace ALLATRO.Game
{
    /// <summary>
    /// Card doors around the plaza. Big cards stand at their anchors, and from time
    /// to time a Draletro near one is sent to walk into it. The card swings round and
    /// carries it in; after a while inside it steps out of another card, which is
    /// pushed round as it leaves, and walks off. A card changes its face each time
    /// its back passes the plaza side, now and then in silver or gold. The swings
    /// are eased by the frame's deltaTime, so a slowed sim slows the cards with it.
    /// </summary>
    public sealed class StageCardDoors : MonoBehaviour
    {
        [Tooltip("Where the cards stand: position and yaw, face along +Z (towards the plaza).")]
        public Transform[] Anchors = new Transform[0];

        [Tooltip("Off = the cards stand still and nobody walks through.")]
        public bool Doors = true;

        [Tooltip("Card height, metres.")] public float Height = 4f;
        [Tooltip("Seconds between two Triboos setting off for a card.")]
        public Vector2 SendEvery = new Vector2(3f, 7f);
        [Tooltip("Only a Draletro this close to the card (metres) is sent into it; none = another card a second later.")]
        public float SendRadius = 12f;
        public int MaxTravelling = 3;
        [Tooltip("Seconds inside before stepping out of another card.")]
        public Vector2 InsideSeconds = new Vector2(2.5f, 6f);
        [Tooltip("One push = one turn; the swing eases out over about 3 × this (SmoothDamp time).")]
        public float TurnSmoothing = 0.45f;
        [Tooltip("How far off the card's middle a Draletro walks through (metres): the half it pushes sets the way the card turns.")]
        public float PushOffset = 0.7f;
        [Tooltip("Chance a new face comes in silver or gold rather than the printed card."), Range(0f, 1f)]
        public float ShinyChance = 0.30f;
        [Tooltip("Seconds a card takes for the whole turn that carries a Draletro in (it is gone at the half turn, out of sight behind the card).")]
        public float CarrySeconds = 2f;
        [Tooltip("How far in front of the card a Draletro stands while the card carries it (metres; clear of its ball).")]
        public float CarryGap = 0.45f;

        public StageCrowd Crowd;

        private sealed class Door
        {
            public Transform Anchor;
            public CardView View;
            public Vector2 Pos;     // its middle, flat
            public Vector2 Normal;  // its face, flat
            public Vector2 Tangent; // across it
            public Vector3 Centre;  // the middle of its card, world
            public float Angle;
            public float Target;
            public float Velocity;
            // A set swing to one end: eases out and stops, not the smooth-damped
            // spring. A card in a swing is not pushed.
            public bool Swinging;
            public float From;
            public float To;
            public float Seconds;
            public float T;
            // Presented: the face this card should show next; it is put on only
            // while the card is turned away.
            public Card? Pending;
            public bool Paused;
            public bool AwayWanted;  // turn away when the swing is over
            public bool PendingShown;
            public float AwaySeconds;
            public float Side;
        }

        private sealed class Trip
        {
            public StageCrowd.Bot Bot;
            public int From;
            public bool Inside;  // steps out of another door when it comes round
            public bool Carried; // riding round with the card's turn
            public Door Door;
            public Vector3 Offset;  // from the card's middle, flat
            public Vector3 Facing;
            public float StartAngle;
        }

        private readonly List<Door> _doors = new List<Door>();
        private readonly List<Trip> _trips = new List<Trip>();
        private readonly System.Random _rng = new System.Random(Environment.TickCount);
        private float _nextSend;
        private static readonly ProfilerMarker Marker = new("G2.StageCardDoors");

        private float Value => (float)_rng.NextDouble();
        private float Range(float min, float max) => min + (max - min) * Value;
        private int Range(int min, int max) => _rng.Next(min, max);

        public int WentIn { get; private set; }
        public int CameOut { get; private set; }
        public int LastExit { get; private set; } = -1;
        public int FacesChanged { get; private set; }
        public int Travelling => _trips.Count;

        public IReadOnlyList<CardView> Cards
        {
            get
            {
                // A new list on each call.
                var cards = new List<CardView>();
                foreach (var d in _doors) cards.Add(d.View);
                return cards;
            }
        }

        private void Awake()
        {
            // With Height 4 the scale is 4.44, and CardSize gives 2.84 × 4 m.
            float scale = Height / 0.9f;
            List<StageCrowd.Obstacle> obs = Crowd != null ? new List<StageCrowd.Obstacle>(Crowd.Obstacles) : null;
            for (int i = 0; i < Anchors.Length; i++)
            {
                Transform a = Anchors[i];
                if (a == null) continue;
                // i % 4 cycles the suits; every card starts as rank 1 in wood.
                CardView v = CardLibrary.Spawn(new Card((Suit)(i % 4), 1), a, MaterialGrade.Wood);
                if (v == null)
                {
                    Debug.LogWarning("[Stage] no card prefab (G2/Setup/Build Cards); no card doors");
                    // Stops at the first card that fails to spawn; doors already built stay.
                    break;
                }
                v.transform.localScale = Vector3.one * scale;
                Vector3 f = a.forward;
                var d = new Door
                {
                    Anchor = a,
                    View = v,
                    Pos = new Vector2(a.position.x, a.position.z),
                    Normal = new Vector2(f.x, f.z).normalized,
                };
                // The normal turned −90° in the plane: normal (0, 1) gives tangent (1, 0).
                d.Tangent = new Vector2(d.Normal.y, -d.Normal.x);
                // The middle of the card itself (its renderers), wherever its pivot sits.
                var renderers = v.GetComponentsInChildren<Renderer>();
                if (renderers.Length > 0)
                {
                    // Seeded from the first renderer, so the empty default bounds at the origin
                    // are never included.
                    Bounds b = renderers[0].bounds;
                    foreach (Renderer r in renderers) b.Encapsulate(r.bounds);
                    d.Centre = b.center;
                }
                else d.Centre = a.position + Vector3.up * (Height * 0.5f);
                _doors.Add(d);
                // Other people do not walk through a card: it stands in the way now.
                obs?.Add(new StageCrowd.Obstacle
                {
                    Centre = d.Pos,
                    Radius = 0.64f * scale * 0.5f + 0.1f,
                    Door = true,
                });
            }
            // The crowd's array is replaced once, with the card obstacles added after its own.
            if (obs != null) Crowd.Obstacles = obs.ToArray();
            // The crowd asks the cards to let out a Draletro that is inside.
            if (Crowd != null) Crowd.Returning = Return;
            // The first send comes at least 3 s after start.
            _nextSend = Range(SendEvery.x, SendEvery.y) + 3f;
        }

        private void Update()
        {
            using var _ = Marker.Auto();

            float dt = Time.deltaTime;

            // Finished trips that nothing clears, and trips whose Draletro was taken
            // off the carry by the crowd.
            for (int t = _trips.Count - 1; t >= 0; t--)
            {
                Trip trip = _trips[t];
                // The crowd ended the carry itself. The trip is kept if it is already inside.
                if (trip.Carried && trip.Bot.Mode != StageCrowd.Mode.Carried) trip.Carried = false;
                // A trip ends once its Draletro is neither inside, carried nor busy with an
                // errand.
                if (!trip.Inside && !trip.Carried && !trip.Bot.Busy) _trips.RemoveAt(t);
            }

            // Send a Draletro at a card, from time to time, if one can be spared.
            if (Doors && Crowd != null && _doors.Count > 1 && _trips.Count < MaxTravelling)
            {
                // The countdown holds still while sending is off or the trips are full.
                _nextSend -= dt;
                if (_nextSend <= 0f)
                {
                    _nextSend = Range(SendEvery.x, SendEvery.y);
                    Send();
                }
            }

            foreach (Door d in _doors) Turn(d, dt);

            // The carried Triboos hang off their cards: where the card turns this frame.
            foreach (Trip t in _trips) if (t.Carried) Carry(t, dt);
        }

        private void Turn(Door d, float dt)
        {
            float was = d.Angle;

            // Turning away waits until any swing is over, then swings the card's
            // back to the side it was asked about, if it is not already there.
            if (d.AwayWanted && !d.Swinging)
            {
                d.AwayWanted = false;
                float away = d.Side > 0f ? 180f : 0f;
                // The nearest angle that shows its back to that side, whole turns kept. Side 1
                // (away 180) at Angle 350: (350 − 180) / 360 rounds to 0, so the card swings back
                // 170° to 180. At Angle 530 it rounds to 1, so the target is 540.
                float to = away + Mathf.Round((d.Angle - away) / 360f) * 360f;
                if (Mathf.Abs(to - d.Angle) > 0.5f) SwingTo(d, to, d.AwaySeconds);
            }
            // A presented face is put on only while the card is turned away, so the change never shows.
            if (d.Pending.HasValue && !d.PendingShown && FaceAway(d)) NewFace(d);

            if (d.Swinging)
            {
                // Paused: the swing holds where it is until it is let go.
                if (!d.Paused) d.T = Mathf.Min(1f, d.T + dt / Mathf.Max(0.05f, d.Seconds));
                // Smoothstep 3t² − 2t³: T 0.25 gives 0.156, T 0.5 gives 0.5. It starts and ends at
                // zero speed.
                float eased = d.T * d.T * (3f - 2f * d.T);
                d.Angle = Mathf.Lerp(d.From, d.To, eased);
                if (d.T >= 1f)
                {
                    d.Swinging = false;
                    d.Paused = false;
                    // Target and Velocity are left where the swing ended, so SmoothDamp does not
                    // pull the card back next frame.
                    d.Target = d.Angle;
                    d.Velocity = 0f;
                }
            }
            else
            {
                // At rest: nothing to do.
                if (Mathf.Abs(d.Target - d.Angle) < 0.01f && Mathf.Abs(d.Velocity) < 0.01f) return;
                // SmoothDamp on this frame's deltaTime, so a slowed sim slows the
                // turn with it.
                d.Angle = Mathf.SmoothDamp(d.Angle, d.Target, ref d.Velocity, TurnSmoothing, float.PositiveInfinity, dt);
            }

            // Passing edge-on at the back (180° of each turn) is when the face changes.
            if (Mathf.FloorToInt((was - 180f) / 360f) != Mathf.FloorToInt((d.Angle - 180f) / 360f)) NewFace(d);

            d.View.transform.localRotation = Quaternion.Euler(0f, d.Angle, 0f);
        }

        private void NewFace(Door d)
        {
            // The upper bound is exclusive, so every index of the deck can come up.
            Card card = d.Pending ?? Card.FromIndex(Range(0, Card.DeckSize));
            // Marked shown so Turn does not put it on again; Pending itself stays until Release.
            if (d.Pending.HasValue) d.PendingShown = true;
            d.View.SetCard(card, CardLibrary.Face(card));
            var grade = MaterialGrade.Wood;
            // Range(1, 3) gives grade 1 or 2; the upper bound is exclusive. A presented face is
            // always wood.
            if (!d.Pending.HasValue && Value < ShinyChance) grade = (MaterialGrade)(byte)Range(1, 3);
            d.View.SetMaterial(grade);
            FacesChanged++;
        }

        // One full turn towards 'way', from the nearest whole turn, so the face
        // changes once on the way round.
        private static void Swing(Door d, float way, float seconds)
        {
            d.Swinging = true;
            d.From = d.Angle;
            // Rounds to the nearest whole turn first, so the swing always ends face on. Angle 10
            // with way −1 goes to −360, passing −180 once, so the face changes once. Mathf.Sign
            // gives 1 for 0.
            d.To = Mathf.Round(d.Angle / 360f) * 360f + Mathf.Sign(way) * 360f;
            d.Seconds = seconds;
            d.T = 0f;
        }

        private static void SwingTo(Door d, float to, float seconds)
        {
            d.Swinging = true;
            d.From = d.Angle;
            d.To = to;
            d.Seconds = seconds;
            d.T = 0f;
        }

        // Turned away from the side it was asked about: its face cannot be seen
        // from there, so a face coming in is not seen changing.
        private static bool FaceAway(Door d) => d.Side * Mathf.Cos(d.Angle * Mathf.Deg2Rad) <= 0.001f;

        /// <summary>
        /// The Draletro rides with the card for the turn that takes it in; at the
        /// half turn it is gone behind the card and counted as inside.
        /// </summary>
        private void Carry(Trip trip, float dt)
        {
            Door d = trip.Door;
            // Only the turn since StartAngle counts, so the Draletro starts exactly where it
            // stood.
            var spun = Quaternion.Euler(0f, d.Angle - trip.StartAngle, 0f);
            Vector3 centre = new Vector3(d.Pos.x, 0f, d.Pos.y);
            Vector3 at = centre + spun * trip.Offset;
            Vector3 facing = spun * trip.Facing;
            Crowd.Carry(trip.Bot, new Vector2(at.x, at.z), new Vector2(facing.x, facing.z), dt);
            // A half turn from where the carry began, either way round. Up to there the Draletro
            // is placed from the card's angle each frame.
            if (Mathf.Abs(d.Angle - trip.StartAngle) >= 180f)
            {
                // Taken in: inside now, and after a while stepped back out again.
                trip.Carried = false;
                trip.Inside = true;
                Crowd.Vanish(trip.Bot, Range(InsideSeconds.x, InsideSeconds.y));
                WentIn++;
            }
        }

        // A push sets the target one full turn on from the nearest whole turn, the
        // way given by the half pushed and the side it is pushed from.
        private static void Push(Door d, float half, float side, bool inwards)
        {
            float way = half * side * (inwards ? 1f : -1f);
            // Target 370 rounds to one turn, so a way of −1 sets the target to 0 and a way of 1
            // sets it to 720.
            d.Target = Mathf.Round(d.Target / 360f) * 360f + way * 360f;
        }


        private bool Busy(StageCrowd.Bot b)
        {
            foreach (Trip t in _trips) if (t.Bot == b) return true;
            return false;
        }

        private void Send()
        {
            int door = Range(0, _doors.Count);
            Door d = _doors[door];
            // _nextSend has just been reset by Update, so this caps the retry at one second.
            if (d.Swinging || d == _reserved) { _nextSend = Mathf.Min(_nextSend, 1f); return; }
            StageCrowd.Bot pick = null;
            // Starting at the radius squared means only a Draletro inside SendRadius can be
            // picked.
            float nearest = SendRadius * SendRadius;
            foreach (StageCrowd.Bot x in Crowd.Bots)
            {
                if (!x.Standing || x.Busy || Busy(x)) continue;
                if (x.Mode != StageCrowd.Mode.Moving && x.Mode != StageCrowd.Mode.Pausing) continue;
                float d2 = (x.Position - d.Pos).sqrMagnitude;
                if (d2 < nearest) { nearest = d2; pick = x; }
            }
            if (pick == null) { _nextSend = Mathf.Min(_nextSend, 1f); return; }
            float side = Side(d, pick.Position);
            float half = Value < 0.5f ? -1f : 1f;
            var trip = new Trip { Bot = pick, From = door };
            Vector2 lane = d.Pos + d.Tangent * (half * PushOffset);
            if (!Crowd.Errand(pick, lane + d.Normal * (side * 2.2f), Crowd.WalkSpeedOf(pick),
                b => Step(trip, d, lane, side, half))) return;
            // Added only once the crowd took the errand; a refused errand leaves no trip behind.
            _trips.Add(trip);
        }

        /// <summary>
        /// The last step in: the Draletro walks up close to the card on its lane, and
        /// if the card is free and the crowd lets it be held, the card swings a full
        /// turn and carries it in.
        /// </summary>
        private void Step(Trip trip, Door d, Vector2 lane, float side, float half)
        {
            Crowd.Errand(trip.Bot, lane + d.Normal * (side * CarryGap), Crowd.WalkSpeedOf(trip.Bot), b =>
            {
                // Checked again on arrival: the card may have started a swing or been reserved
                // while the Draletro walked up.
                if (d.Swinging || _reserved == d || !Crowd.Hold(b))
                {
                    // The card is taken or turning: back out again and on its way.
                    Crowd.Errand(b, lane + d.Normal * (side * 2.2f), Crowd.WalkSpeedOf(b), null);
                    return;
                }
                var middle = new Vector3(d.Pos.x, 0f, d.Pos.y);
                trip.Carried = true;
                trip.Door = d;
                // Offset from the card's middle at floor level, turned with the card in Carry.
                trip.Offset = new Vector3(b.Position.x, 0f, b.Position.y) - middle;
                trip.Facing = new Vector3(-d.Normal.x * side, 0f, -d.Normal.y * side);
                // Carry measures the turn from here.
                trip.StartAngle = d.Angle;
                Swing(d, half * side, CarrySeconds);
            });
        }

        // The side of the card this point is on, unless the spot in front of that
        // side is outside the crowd's area: then the other side.
        private float Side(Door d, Vector2 p)
        {
            // A point exactly on the card's plane counts as the face side.
            float side = Vector2.Dot(p - d.Pos, d.Normal) >= 0f ? 1f : -1f;
            // Only the chosen side's spot is tested; the flipped side is taken without checking
            // it.
            if (!Crowd.Area.Contains(d.Pos + d.Normal * (side * 2.2f))) side = -side;
            return side;
        }

        /// <summary>
        /// The cards' way of letting a Draletro out: one that has waited inside
        /// is stepped out of another card, which is pushed round as it leaves,
        /// and walks off.
        /// </summary>
        private bool Return(StageCrowd.Bot b)
        {
            Trip taken = null;
            foreach (Trip t in _trips) if (t.Bot == b && t.Inside) { taken = t; break; }
            if (taken == null) return false;
            // The trip is dropped before any check, so a false return below still leaves it gone
            // from the list.
            _trips.Remove(taken);
            // With only one card there is no other card to step out of.
            if (_doors.Count < 2) return false;
            // Draws from the other cards only. With 4 cards and From 1 the draw is 0..2, and the
            // next line moves 1 to 2 and 2 to 3, so cards 0, 2 and 3 are equally likely.
            int door = Range(0, _doors.Count - 1);
            if (door >= taken.From) door++; // a different card each time
            Door d = _doors[door];
            // That card is busy: out of the one it went in by instead.
            if (d.Swinging || d == _reserved) { d = _doors[taken.From]; door = taken.From; }
            if (d.Swinging || d == _reserved) return false;
            // Out on the plaza side where there is room, off the middle on a lane.
            float side = Side(d, d.Pos + d.Normal * 2.2f);
            // Neither spot is in the area: it comes out on the face side anyway.
            if (side < 0f && !Crowd.Area.Contains(d.Pos - d.Normal * 2.2f)) side = 1f;
            float half = Value < 0.5f ? -1f : 1f;
            Vector2 lane = d.Pos + d.Tangent * (half * PushOffset);
            // Just 0.1 m off the face on the lane, facing out.
            Crowd.Emerge(b, lane + d.Normal * (side * 0.1f), d.Normal * side);
            // With inwards false the way is −half × side. This is a SmoothDamp turn, not a set
            // swing, so the card is not marked Swinging.
            Push(d, half, side, false);
            // On from the lane.
            Crowd.Errand(b, lane + d.Normal * (side * Range(2.5f, 4f)), Crowd.WalkSpeedOf(b), null);
            CameOut++;
            LastExit = door;
            return true;
        }

        /// <summary>The card whose middle is nearest to this point (door = index into Cards).</summary>
        public int Nearest(Vector3 p)
        {
            // Stays −1 when there are no cards.
            int best = -1;
            float nearest = float.MaxValue;
            var at = new Vector2(p.x, p.z);
            for (int i = 0; i < _doors.Count; i++)
            {
                float d = (_doors[i].Pos - at).sqrMagnitude;
                // Adds to the squared distance. A turning card 1 m off (1 + 10000) loses to a
                // still card 99 m off (9801).
                if (_doors[i].Swinging) d += 10000f; // one that is turning is given the next
                if (d < nearest) { nearest = d; best = i; }
            }
            return best;
        }

        /// <summary>
        /// Where to walk to go into this card (a lane on the side and half the
        /// walker is on, just in front of the face), the way through it, and the
        /// point the card turns about (its middle).
        /// </summary>
        public Vector3 Entry(int door, Vector3 from, out Vector3 through, out Vector3 centre)
        {
            Door d = _doors[door];
            var at = new Vector2(from.x, from.z);
            float side = Vector2.Dot(at - d.Pos, d.Normal) >= 0f ? 1f : -1f;
            // The half of the card the walker is on.
            float half = Vector2.Dot(at - d.Pos, d.Tangent) >= 0f ? 1f : -1f;
            // The same spot Step walks to: CarryGap in front of the face, PushOffset along the
            // card.
            Vector2 lane = d.Pos + d.Tangent * (half * PushOffset) + d.Normal * (side * CarryGap);
            // Points into the card, away from the walker.
            through = new Vector3(-d.Normal.x * side, 0f, -d.Normal.y * side);
            centre = new Vector3(d.Pos.x, 0f, d.Pos.y);
            return new Vector3(lane.x, 0f, lane.y);
        }

        /// <summary>
        /// Turns the card's back to the side this point is on, once any swing it is
        /// in is over.
        /// </summary>
        public void TurnAway(int door, Vector3 from, float seconds)
        {
            Door d = _doors[door];
            // Always ±1 here. Release sets it to 0, and then FaceAway holds at any angle.
            d.Side = Vector2.Dot(new Vector2(from.x, from.z) - d.Pos, d.Normal) >= 0f ? 1f : -1f;
            d.AwaySeconds = seconds;
            d.AwayWanted = true;
        }

        // A half turn from its current angle, the way given by the side and half
        // of the card the point is on.
        public void CarryFrom(int door, Vector3 at, float seconds)
        {
            Door d = _doors[door];
            var from = new Vector2(at.x, at.z);
            float side = Vector2.Dot(from - d.Pos, d.Normal) >= 0f ? 1f : -1f;
            float half = Vector2.Dot(from - d.Pos, d.Tangent) >= 0f ? 1f : -1f;
            // Exactly half a turn on from the current angle, not rounded to a whole turn as Swing
            // does.
            SwingTo(d, d.Angle + Mathf.Sign(half * side) * 180f, seconds);
        }

        /// <summary>
        /// A point and a yaw, as the door's card has turned them since its swing began
        /// (zero turned, the same point).
        /// </summary>
        public Vector3 Carried(int door, Vector3 at, out Quaternion turn, out float degrees)
        {
            Door d = _doors[door];
            // Measured from the start of the last swing set, and it stays at that swing's end once
            // the swing is over.
            degrees = Mathf.Abs(d.Angle - d.From);
            turn = Quaternion.Euler(0f, d.Angle - d.From, 0f);
            var centre = new Vector3(d.Pos.x, at.y, d.Pos.y);
            // Rotates about the card's middle at the point's own height.
            return centre + turn * (at - centre);
        }

        /// <summary>
        /// How far this door's swing has got, 0 at the start and 1 at the end;
        /// 0 while a turn away is still waiting, 1 when it has no swing set.
        /// </summary>
        public float TurnDone(int door) => _doors[door].AwayWanted ? 0f : _doors[door].Swinging ? _doors[door].T : 1f;

        /// <summary>
        /// Taken from the renderers at Awake and not updated as the card turns.
        /// </summary>
        public Vector3 FaceCentre(int door) => _doors[door].Centre;

        public Vector2 CardSize => new Vector2(0.64f, 0.9f) * (Height / 0.9f);

        // Present: the face this card is to show next. It is put on at once if the
        // card is turned away, otherwise the next time it is, so it is not seen changing.
        public void Present(int door, Card card)
        {
            Door d = _doors[door];
            d.Pending = card;
            d.PendingShown = false;
            if (FaceAway(d)) NewFace(d);
        }

        /// <summary>
        /// True only once the presented face has been put on.
        /// </summary>
        public bool Presented(int door) => _doors[door].Pending.HasValue && _doors[door].PendingShown;

        /// <summary>
        /// The card a door shows, and whether its back is to the side it was asked about.
        /// </summary>
        public Card ShownCard(int door, out bool faceAway)
        {
            faceAway = FaceAway(_doors[door]);
            return _doors[door].View.Card;
        }

        /// <summary>Holds or lets go this door's swing.</summary>
        public void Pause(int door, bool paused) => _doors[door].Paused = paused;

        // One card kept back: no Draletro is sent into it or let out of it.
        private Door _reserved;
        /// <summary>
        /// An index out of range clears the reservation.
        /// </summary>
        public void Reserve(int door) => _reserved = door >= 0 && door < _doors.Count ? _doors[door] : null;
        public void Release()
        {
            if (_reserved != null)
            {
                // A released card drops its presented face and any turn away still waiting.
                _reserved.Pending = null;
                _reserved.AwayWanted = false;
                _reserved.Side = 0f;
            }

            _reserved = null;
        }

        /// <summary>
        /// Send a specific Draletro at a card: the errand does its own checking
        /// (busy, held, swinging), and a failure costs nothing.
        /// </summary>
        public bool SendInto(StageCrowd.Bot b, int door)
        {
            // Only this component's own trips are checked here; the errand checks the rest.
            if (door < 0 || door >= _doors.Count || Busy(b)) return false;
            Door d = _doors[door];
            float side = Side(d, b.Position);
            float half = Value < 0.5f ? -1f : 1f;
            var trip = new Trip { Bot = b, From = door };
            Vector2 lane = d.Pos + d.Tangent * (half * PushOffset);
            if (!Crowd.Errand(b, lane + d.Normal * (side * 2.2f), Crowd.WalkSpeedOf(b),
                x => Step(trip, d, lane, side, half))) return false;
            _trips.Add(trip);
            return true;
        }
    }
}
