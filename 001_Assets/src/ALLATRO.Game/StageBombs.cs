namespace ALLATRO.Game
{
    using System.Collections.Generic;
    using Unity.Profiling;
    using UnityEngine;

    /// <summary>
    /// The bombdrop: Triboos put a big bomb down on their own tile — a cross of it reaches
    /// a couple of tiles along the row and the column — the crates on the cross break, and
    /// a Draletro caught in it is blown off its feet and comes back after a few seconds.
    /// The bombs in play are capped at MaxLive, and a drop always moves its owner away.
    /// </summary>
    public sealed class StageBombs : MonoBehaviour
    {
        public StageCrowd Crowd;
        public StageCrates Crates;

        private const float BombPrefabScale = 1f;
        private const float BombPlaceholderSize = 0.72f;
        private const float BlastPushHeight = 0.5f;

        [Tooltip("Off = nobody drops a bomb (bombs already down still go off).")]
        public bool Bombs = true;
        public bool Sound = true;
        [Tooltip("Seconds between two drops, over the whole crowd.")]
        public Vector2 DropEvery = new Vector2(1.5f, 4f);

        public int MaxLive = 3;
        /// <summary>
        /// Read once, when the class first loads, from a fresh RuleSet, so it cannot be set per
        /// instance.
        /// </summary>
        public static readonly float Fuse = new ALLATRO.Sim.RuleSet().BombFuse;

        [Tooltip("How often the dropper is one with another Draletro or a crate on its cross (the rest drop anywhere).")]
        [Range(0f, 1f)]
        public float AimChance = 0.6f;

        [Tooltip("Tiles each arm of the cross reaches.")]
        public int Arm = 2;

        [Tooltip("A Draletro blown away comes back after this long (seconds).")]
        public Vector2 ComeBackSeconds = new Vector2(2.5f, 4.5f);

        [Tooltip("Bombs only on tiles whose centre is behind this z: the blast never reaches the podium.")]
        public float KeepOutZ = -3.5f;

        [Tooltip("The dropper runs at least this far.")]
        public float FleeDistance = 4f;

        [Tooltip("Off = only the dropper runs; on = the Triboos in the cross or within DodgeMargin of it run off it too.")]
        public bool Dodge = true;

        [Tooltip("Metres outside the cross that still count as in harm's way.")]
        public float DodgeMargin = 1f;

        [Tooltip("Seconds from the drop until a Draletro that saw it starts running.")]
        public Vector2 DodgeReaction = new Vector2(0.2f, 0.5f);

        [Tooltip("Of those playing a clip, how many do not see the bomb.")]
        [Range(0f, 1f)]
        public float BusyMiss = 0.5f;

        [Tooltip("How far past the bomb's row / column a dodger runs (metres, plus up to 0.8).")]
        public float DodgeClear = 1.6f;

        [Tooltip("The plaza's floor (world x, z): the pieces land on it, the arms stop at its edge.")]
        public Rect Floor = new Rect(-18f, -30f, 36f, 36f);

        private BodyShatter _shatter;
        private Visuals _visuals;
        private SfxPlayer _sfx;
        private bool _hasBombPrefab;
        private float _nextDrop;
        private readonly List<Bomb> _live = new List<Bomb>();
        private readonly Dictionary<Vector2Int, Bomb> _byTile = new Dictionary<Vector2Int, Bomb>();
        private readonly HashSet<Vector2Int> _cells = new HashSet<Vector2Int>();
        private readonly Dictionary<Vector2Int, Bomb> _centres = new Dictionary<Vector2Int, Bomb>();
        private readonly Queue<Bomb> _chain = new Queue<Bomb>();
        private readonly List<StageCrowd.Bot> _candidates = new List<StageCrowd.Bot>();
        private readonly List<(StageCrowd.Bot, Bomb, float)> _reacting = new List<(StageCrowd.Bot, Bomb, float)>();
        private static readonly ProfilerMarker Marker = new ProfilerMarker("ALLATRO.StageBombs");
        private static readonly Vector2Int[] Directions = { Vector2Int.right, Vector2Int.left, Vector2Int.up, Vector2Int.down };

        /// <summary>Live bombs.</summary>
        public IReadOnlyList<Bomb> Live => _live;

        /// <summary>The pieces that land on the floor after a blast.</summary>
        public BodyShatter Shatter => _shatter;

        public int Dropped { get; private set; }
        public int Exploded { get; private set; }
        public int TriboosHit { get; private set; }
        public int CratesHit { get; private set; }

        // Dodging: how many of the Triboos in harm's way actually ran, and how many were
        // playing a gesture and did not see the bomb.
        public int Dodged { get; private set; }
        public int Unseen { get; private set; }

        private void Start()
        {
            var library = VisualLibrary.LoadOrNull();
            _visuals = new Visuals(library);
            _hasBombPrefab = _visuals.Has(VisualSlot.Bomb);
            _shatter = new BodyShatter(library, transform);
            // Sized from MaxLive: with the default 3 this is 3 * 2 * 25 = 150.
            _shatter.Prewarm(MaxLive * 2 * 25);
            _sfx = SfxPlayer.Create(transform, library);
            // The first drop waits two seconds more than a normal gap: 3.5 to 6 s with the default
            // DropEvery.
            _nextDrop = Random.Range(DropEvery.x, DropEvery.y) + 2f;
        }

        private void Update()
        {
            using var _ = Marker.Auto();
            float dt = Time.deltaTime;
            if (_sfx != null) _sfx.Muted = !Sound || GameSettings.Muted;

            // While Bombs is off or MaxLive bombs are live, the drop timer does not run and keeps
            // what is left. A failed DropRandom still starts a new gap.
            if (Bombs && Crowd != null && _live.Count < MaxLive)
            {
                if ((_nextDrop -= dt) <= 0f)
                {
                    _nextDrop = Random.Range(DropEvery.x, DropEvery.y);
                    DropRandom();
                }
            }

            // Dodgers whose reaction time is up (queued at a drop) start running.
            for (int i = _reacting.Count - 1; i >= 0; i--)
            {
                var (bot, bomb, delay) = _reacting[i];
                // The tuple is a copy, so the shortened delay has to be written back.
                if ((delay -= dt) > 0f) { _reacting[i] = (bot, bomb, delay); continue; }
                _reacting.RemoveAt(i);
                // The reaction is dropped without counting if the bomb has already gone off or the
                // Draletro is no longer standing.
                if (Dodge && _live.Contains(bomb) && bot.Standing)
                {
                    Crowd.Dodge(bot, new Vector2(bomb.Tile.x + 0.5f, bomb.Tile.y + 0.5f), DodgeClear);
                    Dodged++;
                }
            }

            for (int i = _live.Count - 1; i >= 0; i--)
            {
                // Explode can take several chained bombs out of _live, so i may now be past the
                // end.
                if (i >= _live.Count) continue;
                var bomb = _live[i];
                bomb.Time += dt;
                if (bomb.Time >= Fuse) { Explode(bomb); continue; }
                // The fuse burns up: the ball beats faster towards the blast.
                float t = bomb.Time / Fuse;
                // The scale swings 18% each way. The angular rate grows from 6 at the drop to 46
                // at the fuse.
                float beat = 1f + 0.18f * Mathf.Sin(bomb.Time * (6f + t * t * 40f));
                bomb.Go.transform.localScale =
                    Vector3.one * ((_hasBombPrefab ? BombPrefabScale : BombPlaceholderSize) * beat);
            }

            _shatter?.Step(dt);
        }

        /// <summary>
        /// FloorToInt and not a cast, so negative coordinates land on the right tile: -0.2 goes to
        /// tile -1, not 0.
        /// </summary>
        public static Vector2Int TileOf(Vector2 p) =>
            new Vector2Int(Mathf.FloorToInt(p.x), Mathf.FloorToInt(p.y));

        public static Vector3 CentreOf(Vector2Int t) => new Vector3(t.x + .5f, 0f, t.y + .5f);

        /// <summary>
        /// A tile counts as on the floor by its centre, so a tile the edge cuts through is on only
        /// if its centre is inside.
        /// </summary>
        private bool OnFloor(Vector2Int t) => Floor.Contains(new Vector2(t.x + .5f, t.y + .5f));

        /// <summary>One Draletro that is really moving (standing up), mostly one with another
        /// Draletro or a crate on its cross, otherwise on the spot. The one the crowd uses.</summary>
        public bool DropRandom()
        {
            _candidates.Clear();
            // Only Draletros that are moving or pausing, standing, and on a tile CanDrop accepts.
            foreach (var b in Crowd.Bots)
                if ((b.Mode == StageCrowd.Mode.Moving || b.Mode == StageCrowd.Mode.Pausing) &&
                    b.Standing && CanDrop(TileOf(b.Position)))
                    _candidates.Add(b);
            if (_candidates.Count == 0) return false;
            // Narrows the list to droppers with a target. If none has one, nothing was overwritten
            // and everyone stays in.
            if (Random.value < AimChance)
            {
                int kept = 0;
                for (int i = 0; i < _candidates.Count; i++)
                    if (HasTarget(_candidates[i])) _candidates[kept++] = _candidates[i];
                if (kept > 0) _candidates.RemoveRange(kept, _candidates.Count - kept);
            }
            return Drop(_candidates[Random.Range(0, _candidates.Count)]) != null;
        }

        private bool HasTarget(StageCrowd.Bot bot)
        {
            var at = TileOf(bot.Position);
            foreach (var o in Crowd.Bots)
            {
                if (o == bot || !o.Standing) continue;
                var d = TileOf(o.Position) - at;
                // && binds tighter than ||. A Draletro on the same tile (d = 0) counts. Unlike the
                // blast, a crate in between does not stop this line check.
                if (d.x == 0 && Mathf.Abs(d.y) <= Arm || d.y == 0 && Mathf.Abs(d.x) <= Arm) return true;
            }
            if (Crates != null)
                foreach (var dir in Directions)
                    for (int i = 1; i <= Arm; i++)
                        if (Crates.StandingAt(at + dir * i)) return true;
            return false;
        }

        private bool CanDrop(Vector2Int t)
        {
            // With KeepOutZ -3.5, tile row -4 (centre -3.5) is allowed and row -3 (centre -2.5) is
            // refused.
            if (t.y + .5f > KeepOutZ || !OnFloor(t)) return false;
            if (_byTile.ContainsKey(t)) return false;
            if (Crates != null && Crates.StandingAt(t)) return false;
            // The spare jar's box: the bomb would wedge it.
            return SpareRadius <= 0f || (new Vector2(t.x + .5f, t.y + .5f) - SpareAt).sqrMagnitude > SpareRadius * SpareRadius;
        }

        // The spare jar's tile and how far round it drops are refused (not serialised, so
        // not on the Inspector).
        [System.NonSerialized] public Vector2 SpareAt;
        /// <summary>
        /// Zero or less turns the spare check off. A tile centre exactly SpareRadius away is still
        /// refused.
        /// </summary>
        [System.NonSerialized] public float SpareRadius;

        /// <summary>Puts a big bomb on the tile the Draletro stands on, under its colour,
        /// and makes it run away — at least FleeDistance. Null if the tile is taken, off
        /// the floor or in the keep-out band.</summary>
        public Bomb Drop(StageCrowd.Bot bot)
        {
            var t = TileOf(bot.Position);
            if (!CanDrop(t)) return null;
            var material = MaterialFactory.Get(Palette.Bomb, false);
            // The placeholder's centre sits 0.72 * 0.55 = 0.396 above the floor, just over its
            // 0.36 radius.
            var go = _visuals.Piece(VisualSlot.Bomb, PrimitiveType.Sphere, transform,
                CentreOf(t) + Vector3.up * BombPlaceholderSize * 0.55f,
                Vector3.one * BombPlaceholderSize, material, "bomb " + bot.Name, 0);
            // Index wraps round the palette, so any number of Draletros gets a colour.
            var bomb = new Bomb { Tile = t, Go = go, Colour = Palette.Players[bot.Index % Palette.Players.Length], Owner = bot.Name };
            _live.Add(bomb);
            // _byTile is what stops a second drop on this tile and what lets a blast find this
            // bomb to chain it.
            _byTile[t] = bomb;
            Dropped++;
            var cell = new Vector2(t.x + .5f, t.y + .5f);
            // The dropper is sent off here, so the dodge loop below skips it.
            Crowd.Flee(bot, cell, FleeDistance);
            if (Dodge)
                foreach (var other in Crowd.Bots)
                    if (other != bot && other.Standing && InHarmsWay(other.Position - cell))
                    {
                        // A Draletro mid-gesture does not see the bomb some of the time.
                        if (other.Mode == StageCrowd.Mode.Acting && Random.value < BusyMiss)
                        {
                            Unseen++;
                            continue;
                        }
                        // A dodger only counts in Dodged once its delay runs out and the bomb is
                        // still live.
                        _reacting.Add((other, bomb, Random.Range(DodgeReaction.x, DodgeReaction.y)));
                    }
            return bomb;
        }

        // ---------------------------------------------------------------- dodging

        /// <summary>A Draletro is in harm's way of a bomb if it would be inside the cross once
        /// grown by DodgeMargin: the bomb's row or column, within Arm of the bomb.</summary>
        private bool InHarmsWay(Vector2 d)
        {
            // Worked example with Arm 2 and DodgeMargin 1: half = 1.5 and reach = 3.5. A Draletro
            // 3 m along the row and 1 m off it is in harm's way.
            float half = 0.5f + DodgeMargin, reach = Arm + 0.5f + DodgeMargin;
            float adx = Mathf.Abs(d.x), ady = Mathf.Abs(d.y);
            return ady < half && adx < reach || adx < half && ady < reach;
        }

        /// <summary>The bomb has got to its fuse: the crates on the cross break (an arm stops
        /// at the first), bombs on the cross go off with it, and every Draletro standing on
        /// the cross is blown off the floor.</summary>
        public void Explode(Bomb first)
        {
            _cells.Clear();
            _centres.Clear();
            _chain.Clear();
            // The first bomb is taken out before the loop, and every chained bomb as it is queued.
            // A bomb that is no longer in _byTile can never be queued twice.
            _chain.Enqueue(first);
            TakeOut(first);
            bool struck = false;
            while (_chain.Count > 0)
            {
                var bomb = _chain.Dequeue();
                Exploded++;
                _centres[bomb.Tile] = bomb;
                _cells.Add(bomb.Tile);
                foreach (var dir in Directions)
                    for (int i = 1; i <= Arm; i++)
                    {
                        var t = bomb.Tile + dir * i;
                        // An arm stops at the floor edge, and tiles past it take no blast.
                        if (!OnFloor(t)) break;
                        _cells.Add(t);
                        if (Crates != null && Crates.StandingAt(t))
                        {
                            // The crate's tile is in the blast, but the arm goes no further.
                            Crates.Break(t, CentreOf(bomb.Tile) + Vector3.up * 0.5f);
                            CratesHit++;
                            struck = true;
                            break;
                        }
                        // A bomb on the arm joins the same blast. The arm carries on past it.
                        if (_byTile.TryGetValue(t, out var next)) { TakeOut(next); _chain.Enqueue(next); }
                    }
            }
            // A burst at each hub; an arm tile takes the arm effect, or the burst if there
            // is none.
            foreach (var t in _cells)
            {
                // A hub takes its own bomb's colour. Arm tiles all take the first bomb's colour,
                // even those reached from a chained bomb.
                bool hub = _centres.TryGetValue(t, out var h);
                var colour = hub ? h.Colour : first.Colour;
                // If there is no arm effect, TryVfx returns false and the tile falls through to
                // the hub burst.
                if (!hub && _visuals.TryVfx(VfxSlot.ExplosionArm, CentreOf(t), colour)) continue;
                _visuals.TryVfx(VfxSlot.Explosion, CentreOf(t), colour);
            }
            // A Draletro caught by the blast flies off the floor.
            bool hit = false;
            foreach (var bot in Crowd.Bots)
            {
                if (bot.Mode == StageCrowd.Mode.Hidden || bot.Mode == StageCrowd.Mode.Out) continue;
                var t = TileOf(bot.Position);
                if (!_cells.Contains(t)) continue;
                // Never null: _centres always holds at least the first bomb.
                var from = Nearest(t);
                var colour = Palette.Players[bot.Index % Palette.Players.Length];
                _shatter.Launch(bot.Body, CentreOf(from.Tile) + Vector3.up * 0.5f,
                    new BodyShatter.Ground(transform, 0f, Floor), colour, true);
                Crowd.KnockOut(bot, Random.Range(ComeBackSeconds.x, ComeBackSeconds.y));
                TriboosHit++;
                hit = true;
            }
            // One sound per blast, however many bombs, crates or Draletros it took.
            _sfx?.Play(new ALLATRO.Sim.SimEvent { Type = ALLATRO.Sim.SimEventType.BombExploded });
            if (struck) _sfx?.Play(new ALLATRO.Sim.SimEvent { Type = ALLATRO.Sim.SimEventType.BoxDestroyed });
            if (hit) _sfx?.Play(new ALLATRO.Sim.SimEvent { Type = ALLATRO.Sim.SimEventType.PlayerDied });
        }

        private void TakeOut(Bomb bomb)
        {
            _live.Remove(bomb);
            _byTile.Remove(bomb.Tile);
            // Go can be null, and destroying it here is what ends the beat animation.
            if (bomb.Go != null) Destroy(bomb.Go);
        }

        /// <summary>The hub (or chained bomb) whose centre is closest, for where a
        /// Draletro who stood in the cross flies off to.</summary>
        private Bomb Nearest(Vector2Int t)
        {
            Bomb best = null;
            int d = int.MaxValue;
            foreach (var kv in _centres)
            {
                // Distance in tiles along row and column. On a tie, the first centre found keeps
                // it.
                int e = Mathf.Abs(kv.Key.x - t.x) + Mathf.Abs(kv.Key.y - t.y);
                if (e < d) { d = e; best = kv.Value; }
            }
            return best;
        }

        private void OnDestroy()
        {
            _shatter?.Dispose();
            _shatter = null;
        }

        public sealed class Bomb
        {
            public Vector2Int Tile;
            public GameObject Go;
            public float Time;
            public Color Colour;
            public string Owner;
        }
    }
}
