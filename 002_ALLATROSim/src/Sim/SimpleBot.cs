using System;
using System.Collections.Generic;

namespace ALLATRO.Sim
{
    /// <summary>
    /// Drives one seat from inside the host the way a player would: each step it reads the live match
    /// (read-only) and answers the command to send, within its <see cref="BotSkill"/>. Its only random
    /// source is its own, so a seed replays the same play.
    /// </summary>
    public sealed class SimpleBot : IBotDriver
    {
        const int None = int.MaxValue;
        // A plan is dropped and thought over after this long; an idle bot looks again after this long.
        const int PlanTicks = 300, IdleTicks = 10;

        enum Act : byte { Walk, Bomb, Extract, Stay }

        private readonly Match _match;
        private readonly int _seat;
        private readonly BotSkill _skill;
        private readonly Random _rng;
        // Goal values by temper: a box, the prize inside one, the boxed target, a rival in the blast, loot.
        private readonly int _wBox, _wPrize, _wTarget, _wRival, _wLoot, _leaveAt;
        // Ticks until a seen blast hits the cell (None: no blast seen).
        private readonly int[,] _danger, _dist, _depth, _visit, _mark;
        private readonly Direction[,] _first, _way;
        private readonly Queue<GridPos> _queue = new Queue<GridPos>();
        private readonly List<GridPos> _blast = new List<GridPos>();
        private readonly Dictionary<int, int> _seenAt = new Dictionary<int, int>();
        private readonly Dictionary<int, int> _due = new Dictionary<int, int>();
        private readonly BombState _probe = new BombState();
        private int _round, _readyAt = -1, _stunAt = -1, _planAt, _stamp, _extraTick;
        private bool _planned;
        private GridPos _goal;
        private CellContent _goalContent;
        private Act _act;
        private Direction _aim;

        public SimpleBot(Match match, int seat, int seed, BotSkill skill)
        {
            _match = match ?? throw new ArgumentNullException(nameof(match));
            if (seat < 0 || seat >= match.Players.Count) throw new ArgumentOutOfRangeException(nameof(seat));
            _seat = seat; _skill = skill; _rng = new Random(seed);
            (_wBox, _wPrize, _wTarget, _wRival, _wLoot, _leaveAt) = skill.Temper switch
            {
                BotTemper.Aggressive => (6, 4, 50, 50, 6, 6),
                BotTemper.Collector => (8, 20, 40, 0, 30, 3),
                BotTemper.Cautious => (10, 8, 50, 0, 12, 2),
                _ => (10, 8, 60, 20, 12, 4),
            };
            int w = match.Map.Width, h = match.Map.Height;
            _danger = new int[w, h]; _dist = new int[w, h]; _depth = new int[w, h];
            _visit = new int[w, h]; _mark = new int[w, h];
            _first = new Direction[w, h]; _way = new Direction[w, h];
        }

        public PlayerCommand Think()
        {
            var cmd = new PlayerCommand { MeltIndex = -1 };
            var me = _match.Players[_seat];
            int now = _match.TickCount;
            if (_round != _match.RoundNumber) { _round = _match.RoundNumber; _seenAt.Clear(); _planned = false; _readyAt = -1; }
            if (_match.Phase != MatchPhase.Playing || !me.InPlay) { _planned = false; _readyAt = -1; _stunAt = -1; return cmd; }
            Perceive(me, now);
            if (me.Bombs <= 0 && MeltIndex(me) >= 0) { cmd.Melt = true; cmd.MeltIndex = MeltIndex(me); }
            if (me.Stunned) return Struggle(me, now, cmd);
            _stunAt = -1;
            if (_danger[me.Pos.X, me.Pos.Y] != None)
            {
                // A blast is coming: no plan holds, get out.
                _planned = false;
                _stamp++;
                if (me.MoveCooldown <= 1 && FindSafe(me.Pos, 1, out var way)) Move(ref cmd, way);
                return cmd;
            }
            if (!_planned || now - _planAt > PlanTicks || !GoalHolds())
            {
                _planned = false;
                if (_readyAt < 0)
                    _readyAt = now + _skill.ReactionTicks + (Roll(_skill.HesitatePercent)
                        ? _rng.Next(BotSkill.HesitateMinTicks, BotSkill.HesitateMaxTicks + 1) : 0);
                if (now < _readyAt) return cmd;
                _readyAt = -1;
                if (!Plan(me, now)) { _readyAt = now + Math.Max(_skill.ReactionTicks, IdleTicks); return cmd; }
            }
            return Execute(me, cmd);
        }

        // ---------------------------------------------------------------- seeing

        // Bombs are seen once they have stood for the reaction time inside the attention radius (the
        // bot's own at once); each gets its blast cells and the tick it goes off, chains included.
        private void Perceive(PlayerState me, int now)
        {
            var bombs = _match.Bombs;
            if (bombs.Count == 0) _seenAt.Clear();
            _due.Clear();
            foreach (var b in bombs)
            {
                if (!_seenAt.TryGetValue(b.Id, out var seen)) _seenAt[b.Id] = seen = now;
                if (b.Owner == _seat || (now - seen >= _skill.ReactionTicks && Noticed(me.Pos, b.Pos))) _due[b.Id] = b.Fuse;
            }
            for (var changed = true; changed;)
            {
                changed = false;
                foreach (var b in bombs)
                {
                    if (!_due.TryGetValue(b.Id, out var t)) continue;
                    _match.PreviewBlast(b, _blast);
                    foreach (var q in _blast)
                    {
                        var other = _match.Grid[q.X, q.Y].BombId;
                        if (other >= 0 && other != b.Id && _due.TryGetValue(other, out var t2) && t2 > t) { _due[other] = t; changed = true; }
                    }
                }
            }
            for (var x = 0; x < _match.Map.Width; x++)
                for (var y = 0; y < _match.Map.Height; y++) _danger[x, y] = None;
            foreach (var b in bombs)
            {
                if (!_due.TryGetValue(b.Id, out var t)) continue;
                _match.PreviewBlast(b, _blast);
                foreach (var q in _blast) _danger[q.X, q.Y] = Math.Min(_danger[q.X, q.Y], t);
            }
        }

        private bool Noticed(GridPos from, GridPos at) => _skill.AttentionCells == 0 || Manhattan(from, at) <= _skill.AttentionCells;

        private static int Manhattan(GridPos a, GridPos b) => Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y);

        private bool Roll(int percent) => percent > 0 && _rng.Next(100) < percent;

        private bool IsRival(PlayerState me, PlayerState p) => p.Id != me.Id && p.InPlay && (me.Team == 0 || p.Team != me.Team);

        // Walkable, and not a snare it can see (its own never catch it).
        private bool Passable(GridPos q)
        {
            if (!_match.Map.InBounds(q)) return false;
            ref readonly var c = ref _match.Grid[q.X, q.Y];
            return c.IsWalkable && !(c.Content == CellContent.Trap && c.TrapOwner != _seat && c.TrapRevealed && c.TrapRearm <= 0 && c.TrappedPlayer < 0);
        }

        // ---------------------------------------------------------------- paths

        // Steps from `from` to every cell it can walk to without entering a seen blast.
        private void Flood(GridPos from)
        {
            for (var x = 0; x < _match.Map.Width; x++)
                for (var y = 0; y < _match.Map.Height; y++) _dist[x, y] = -1;
            _dist[from.X, from.Y] = 0;
            _queue.Clear();
            _queue.Enqueue(from);
            while (_queue.Count > 0)
            {
                var q = _queue.Dequeue();
                foreach (var dir in DirectionExt.All)
                {
                    var n = q.Step(dir);
                    if (!Passable(n) || _dist[n.X, n.Y] >= 0 || _danger[n.X, n.Y] != None) continue;
                    _dist[n.X, n.Y] = _dist[q.X, q.Y] + 1;
                    _first[n.X, n.Y] = q == from ? dir : _first[q.X, q.Y];
                    _queue.Enqueue(n);
                }
            }
        }

        private int DangerAt(GridPos q) => Math.Min(_danger[q.X, q.Y], _mark[q.X, q.Y] == _stamp ? _extraTick : None);

        // Whether a cell clear of every blast (the seen ones, and the cells marked with the current stamp,
        // which go off at _extraTick) can be reached, moving first `first` ticks ahead and then once every
        // step, without standing anywhere as it goes off. `way` is the first step.
        private bool FindSafe(GridPos from, int first, out Direction way)
        {
            int step = Math.Max(1, _match.Rules.StepTicks);
            way = default;
            _visit[from.X, from.Y] = _stamp;
            _depth[from.X, from.Y] = 0;
            _queue.Clear();
            _queue.Enqueue(from);
            while (_queue.Count > 0)
            {
                var q = _queue.Dequeue();
                int k = _depth[q.X, q.Y];
                if (DangerAt(q) == None) { way = _way[q.X, q.Y]; return true; }
                int leave = first + (k + 1) * step;
                foreach (var dir in DirectionExt.All)
                {
                    var n = q.Step(dir);
                    if (!Passable(n) || _visit[n.X, n.Y] == _stamp) continue;
                    if (DangerAt(n) < leave) continue;
                    _visit[n.X, n.Y] = _stamp;
                    _depth[n.X, n.Y] = k + 1;
                    _way[n.X, n.Y] = k == 0 ? dir : _way[q.X, q.Y];
                    _queue.Enqueue(n);
                }
            }
            return false;
        }

        // ---------------------------------------------------------------- choosing

        private int LootValue(PlayerState me, int model)
        {
            if (model == MapDefinition.TrapBoxModelId) return me.Traps < _match.Rules.MaxCarriedTraps ? _wLoot : 0;
            return model > 0 ? _wLoot + _wPrize : _wLoot / 2;
        }

        private bool Leaving(PlayerState me) =>
            me.TreasureCount >= _leaveAt || (_match.WorldMode && me.Haul.Contains(MapDefinition.AuthorModelId));

        private int MeltIndex(PlayerState me)
        {
            for (var i = 0; i < me.Haul.Count; i++) if (me.Haul[i] == 0) return i;
            if (_skill.Temper == BotTemper.Collector || _skill.Temper == BotTemper.Cautious) return -1;
            for (var i = 0; i < me.Haul.Count; i++) if (me.Haul[i] != MapDefinition.AuthorModelId) return i;
            return -1;
        }

        private bool CanBombOn(GridPos q)
        {
            ref readonly var c = ref _match.Grid[q.X, q.Y];
            return c.Content == CellContent.None && !c.IsEntrance && c.BombId < 0;
        }

        // What a bomb on `at` facing `facing` would win; 0 when it wins nothing or would hit a teammate.
        private int BlastValue(PlayerState me, GridPos at, Direction facing)
        {
            _probe.Pos = at; _probe.Shape = me.Shape; _probe.Facing = facing;
            _match.PreviewBlast(_probe, _blast);
            var target = _match.Map.Target;
            int v = 0;
            foreach (var q in _blast)
            {
                ref readonly var c = ref _match.Grid[q.X, q.Y];
                if (c.Content == CellContent.Box)
                    v += _wBox + (c.ModelId > 0 ? LootValue(me, c.ModelId) / 2 : 0) + Math.Max(0, 6 - Manhattan(q, target));
                else if (c.Content == CellContent.TargetBoxed) v += _wTarget;
                else if (c.Content == CellContent.Loot) v -= LootValue(me, c.ModelId) / 2;
                else if (c.Content == CellContent.Trap && c.TrapOwner == _seat) v -= 3;
                foreach (var p in _match.Players)
                {
                    if (p.Pos != q || p.Id == me.Id || !p.InPlay) continue;
                    if (!IsRival(me, p)) return 0;
                    if (!p.Invulnerable && !p.Stunned) v += _wRival;
                }
            }
            return v;
        }

        // BlastValue, when there is still a way out of that blast before it goes off.
        private int BombScore(PlayerState me, GridPos at, Direction facing)
        {
            int v = BlastValue(me, at, facing);
            if (v <= 0) return 0;
            int step = Math.Max(1, _match.Rules.StepTicks);
            _stamp++;
            foreach (var q in _blast) _mark[q.X, q.Y] = _stamp;
            _extraTick = _match.Rules.BombFuseTicks - 1 - (_skill.Temper == BotTemper.Cautious ? step : 2);
            return FindSafe(at, step, out _) ? v : 0;
        }

        private static int Score(int value, int dist) => value * 8 / (dist + 2);

        private bool Plan(PlayerState me, int now)
        {
            Flood(me.Pos);
            var map = _match.Map;
            bool world = _match.WorldMode, armed = me.Bombs > 0 || MeltIndex(me) >= 0, leaving = Leaving(me);
            var shape = me.Shape;
            bool turns = !(shape.Forward == shape.Back && shape.Back == shape.Left && shape.Left == shape.Right);
            int best = 0;
            void Take(GridPos q, int score, Act act, Direction aim)
            {
                if (score <= best) return;
                best = score; _goal = q; _act = act; _aim = aim; _goalContent = _match.Grid[q.X, q.Y].Content;
            }
            for (var x = 0; x < map.Width; x++)
                for (var y = 0; y < map.Height; y++)
                {
                    int d = _dist[x, y];
                    var q = new GridPos(x, y);
                    if (d < 0 || !Noticed(me.Pos, q)) continue;
                    ref readonly var c = ref _match.Grid[x, y];
                    if (c.Content == CellContent.TargetRevealed && !(world && me.CaptureLockUntil > now)) Take(q, Score(200, d), Act.Walk, default);
                    else if (c.Content == CellContent.Loot) Take(q, Score(LootValue(me, c.ModelId), d), Act.Walk, default);
                    if (leaving && c.IsEntrance)
                    {
                        int door = map.Entrances.IndexOf(q);
                        if (!world) Take(q, Score(100, d), Act.Extract, default);
                        else if (me.HasDoor(door) && !(q == me.Pos && me.DoorDwell < 0)) Take(q, Score(100, d), Act.Stay, default);
                    }
                    if (!armed || !CanBombOn(q)) continue;
                    foreach (var f in DirectionExt.All)
                    {
                        if (f != me.Facing && (!turns || (d == 0 && !CanTurn(me, f)))) continue;
                        if (Score(BlastValue(me, q, f), d) > best) Take(q, Score(BombScore(me, q, f), d), Act.Bomb, f);
                    }
                }
            if (best == 0)
            {
                // Nothing worth doing in sight: drift towards the objective while it lies out of sight, else
                // bank what it carries, else drift on.
                var pick = me.Pos;
                for (var x = 0; x < map.Width; x++)
                    for (var y = 0; y < map.Height; y++)
                        if (_dist[x, y] >= 0 && Manhattan(new GridPos(x, y), map.Target) < Manhattan(pick, map.Target)) pick = new GridPos(x, y);
                bool blind = _skill.AttentionCells > 0 && Manhattan(me.Pos, map.Target) > _skill.AttentionCells;
                if (!world && !(blind && pick != me.Pos) && (me.Haul.Count > 0 || !armed))
                    foreach (var door in map.Entrances)
                        if (_dist[door.X, door.Y] >= 0) Take(door, 1000 - _dist[door.X, door.Y], Act.Extract, default);
                if (best == 0 && pick != me.Pos) Take(pick, 1, Act.Walk, default);
            }
            _planned = best > 0;
            _planAt = now;
            return _planned;
        }

        private bool GoalHolds()
        {
            ref readonly var c = ref _match.Grid[_goal.X, _goal.Y];
            return c.Content == _goalContent && (_act != Act.Bomb || c.BombId < 0);
        }

        // ---------------------------------------------------------------- acting

        // Facing can change without a step while the step cooldown runs, or towards a cell it can't enter.
        private bool CanTurn(PlayerState me, Direction d)
        {
            var n = me.Pos.Step(d);
            return me.MoveCooldown >= 2 || !_match.Map.InBounds(n) || !_match.Grid[n.X, n.Y].IsWalkable;
        }

        private void Move(ref PlayerCommand cmd, Direction dir)
        {
            if (Roll(_skill.ErrorPercent)) dir = DirectionExt.All[_rng.Next(DirectionExt.All.Length)];
            cmd.HasMove = true; cmd.Move = dir;
        }

        private PlayerCommand Execute(PlayerState me, PlayerCommand cmd)
        {
            if (me.Pos == _goal)
            {
                // A world-mode bot stays on its door until the dwell takes it out.
                if (_act == Act.Stay) return cmd;
                if (_act == Act.Bomb && me.Facing != _aim && CanTurn(me, _aim)) { cmd.HasMove = true; cmd.Move = _aim; return cmd; }
                cmd.Extract = _act == Act.Extract;
                cmd.PlaceBomb = _act == Act.Bomb && me.Bombs > 0 && BombScore(me, me.Pos, me.Facing) > 0;
                _planned = false;
                return cmd;
            }
            if (me.MoveCooldown > 1) return cmd;
            Flood(me.Pos);
            if (_dist[_goal.X, _goal.Y] < 0) { _planned = false; return cmd; }
            cmd.PlaceTrap = WantsTrap(me);
            Move(ref cmd, _first[_goal.X, _goal.Y]);
            return cmd;
        }

        // Snares go where rivals will pass: two cells off the objective, or under an aggressive bot's feet
        // when a rival is close.
        private bool WantsTrap(PlayerState me)
        {
            if (me.Traps <= 0 || _wRival == 0 || !CanBombOn(me.Pos) || me.Pos == _match.Map.Target) return false;
            var target = _match.Grid[_match.Map.Target.X, _match.Map.Target.Y].Content;
            bool near = Manhattan(me.Pos, _match.Map.Target) == 2 && (target == CellContent.TargetBoxed || target == CellContent.TargetRevealed);
            foreach (var p in _match.Players)
                if (IsRival(me, p) && (near || (_skill.Temper == BotTemper.Aggressive && Manhattan(me.Pos, p.Pos) <= 3))) return true;
            return false;
        }

        private PlayerCommand Struggle(PlayerState me, int now, PlayerCommand cmd)
        {
            _planned = false;
            if (_stunAt < 0) _stunAt = now;
            if (now - _stunAt < _skill.ReactionTicks) return cmd;
            cmd.StruggleTap = !Roll(_skill.ErrorPercent);
            // An aggressive bot with bombs to spare blasts its way out instead.
            cmd.PlaceBomb = _skill.Temper == BotTemper.Aggressive && _match.Rules.BlastOutAllowed && me.Bombs > 1
                && _match.Grid[me.Pos.X, me.Pos.Y].BombId < 0;
            return cmd;
        }
    }
}
