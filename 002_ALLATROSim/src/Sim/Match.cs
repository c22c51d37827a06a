/*
 * Runs one deterministic grid match of bombs, traps, loot and a guarded objective. The constructor
 * copies the map into a mutable grid, creates one state per seat and starts the first round. After
 * that, Tick advances the phase clock and then handles each seat's input, bomb fuses, trap
 * re-arming and objective restocking in a fixed order. Callers can instead queue commands per tick
 * with SubmitCommands; TickQueued then applies each tick's leaves, joins and optional round
 * restart before running it. Random draws are rebuilt from the seed plus round, join or tick
 * counters rather than stored, and every change is appended to Events. StateHash lets peers
 * compare results.
 */
using System;
using System.Collections.Generic;

namespace ALLATRO.Sim
{
    public sealed class Match
    {
        public readonly MapDefinition Map;
        public readonly RuleSet Rules;
        /// <summary>
        /// Mutable working copy, indexed [x, y]; StartRound refills it from Map.Cells each round,
        /// and every in-match change in this class is made here rather than on Map.
        /// </summary>
        public readonly Cell[,] Grid;
        /// <summary>
        /// One entry per seat for the whole match: Id equals the list index, and vacant or departed
        /// seats stay in the list with Present false, so code such as Players[freedPlayer] can
        /// index by player id.
        /// </summary>
        public readonly List<PlayerState> Players = new List<PlayerState>();
        /// <summary>
        /// Live bombs only: Explode removes a bomb as it detonates and StartRound clears the rest.
        /// </summary>
        public readonly List<BombState> Bombs = new List<BombState>();
        // Append-only log of what the simulation changed, so a caller can react to
        // state transitions it did not initiate, e.g. a remote peer's trapped
        // player being freed by a blast from a bomb it never placed.
        public readonly List<SimEvent> Events = new List<SimEvent>();
        /// <summary>
        /// Filled by Bank and never cleared by StartRound, so it accumulates across rounds; zero
        /// ids are never added.
        /// </summary>
        public readonly List<int> LibraryBanked = new List<int>();
        /// <summary>
        /// Per-door values computed once at construction; later grid changes do not update them.
        /// </summary>
        public readonly int[] EntranceCosts;

        /// <summary>
        /// Countdown, then Playing when PhaseTicks runs out, then Ended; only StartRound returns to
        /// Countdown.
        /// </summary>
        public MatchPhase Phase { get; private set; } = MatchPhase.Countdown;
        /// <summary>
        /// Ticks left in the current phase; in world mode it is not decremented while Playing.
        /// </summary>
        public int PhaseTicks { get; private set; }
        /// <summary>
        /// Incremented at the start of every Tick and never reset by StartRound, so it numbers
        /// ticks across rounds; queued commands and capture locks are keyed by it.
        /// </summary>
        public int TickCount { get; private set; }
        public RoundOutcome Outcome { get; private set; }
        /// <summary>
        /// -1 while no one has won; only EndRound changes it within a round.
        /// </summary>
        public int WinnerId { get; private set; } = -1;
        public int RoundNumber { get; private set; }
        public int MinBombsToTarget { get; }

        // World mode: the objective restocks after a capture and a dead player
        // respawns at one of its doors, so the round clock and the round-end
        // checks are off.
        public bool WorldMode => Rules.WorldMode;
        /// <summary>
        /// Zero means no restock is pending; a world-mode capture sets it to at least 1 and
        /// UpdateRestock counts it down.
        /// </summary>
        public int RestockTicks { get; private set; }
        public int RestockCount { get; private set; }
        /// <summary>
        /// Never reset; each join bumps it before seeding that join's draw, so two joins in one
        /// round draw differently.
        /// </summary>
        public int JoinCount { get; private set; }

        // Which doors are dwell-variants, bit per door index.
        public int DwellDoorMask { get; set; }
        /// <summary>
        /// Counts seats with Present set, whether alive, respawning or stunned.
        /// </summary>
        public int PresentCount { get { var n = 0; for (var i = 0; i < Players.Count; i++) if (Players[i].Present) n++; return n; } }

        /// <summary>
        /// Bomb ids restart at 1 each round; cells use a negative BombId for no bomb.
        /// </summary>
        private int _nextBombId = 1;
        /// <summary>
        /// Work list for this tick's detonations; Chain appends to it while UpdateBombs is still
        /// walking it.
        /// </summary>
        private readonly List<BombState> _chain = new List<BombState>();
        /// <summary>
        /// Per-blast scratch: the set removes duplicate cells, the list keeps first-hit order for
        /// the BombExploded event, and the freed set spares bodies released by this same blast.
        /// </summary>
        private readonly HashSet<GridPos> _affected = new HashSet<GridPos>();
        private readonly List<GridPos> _affectedList = new List<GridPos>();
        private readonly HashSet<int> _freedByThisBlast = new HashSet<int>();

        // Kept so restarting a round re-draws from the same pool.
        private readonly List<BlastShape> _picks = new List<BlastShape>();
        /// <summary>
        /// Per-seat starting bombs and traps; a negative entry means the rule default is used at
        /// spawn.
        /// </summary>
        private readonly List<int> _setupBombs = new List<int>();
        private readonly List<int> _setupTraps = new List<int>();
        /// <summary>
        /// Commands waiting to run, keyed by the tick number they belong to.
        /// </summary>
        private readonly Dictionary<int, QueuedTick> _queued = new Dictionary<int, QueuedTick>();

        /// <summary>
        /// Null rules fall back to RuleSet.Default. Every seat, vacant or not, gets a PlayerState,
        /// so the seat count is fixed here, and StartRound runs last, so a new match is already in
        /// round 1's countdown.
        /// </summary>
        public Match(MapDefinition map, RuleSet rules, IList<PlayerSetup> setups)
        {
            Map = map ?? throw new ArgumentNullException(nameof(map));
            // Indexed [x, y], matching the Width-then-Height order of every grid loop below.
            Grid = new Cell[map.Width, map.Height];
            Rules = rules ?? RuleSet.Default;
            if (setups == null || setups.Count == 0) throw new ArgumentException("At least one seat is required", nameof(setups));

            for (var i = 0; i < setups.Count; i++)
            {
                var s = setups[i];
                // Vacant seats start neither present nor alive, and StartRound skips them.
                Players.Add(new PlayerState { Id = i, Name = s.Name, Shape = s.Shape, Team = s.Team, Present = !s.Vacant, Alive = !s.Vacant });
                _picks.Add(s.Shape);
                _setupBombs.Add(s.Bombs);
                _setupTraps.Add(s.Traps);
            }

            MinBombsToTarget = MapAnalyzer.MinBombsToTarget(map);
            EntranceCosts = MapAnalyzer.EntranceCosts(map, Rules);
            StartRound();
        }

        /// <summary>
        /// Resets the board and every present seat; absent seats, LibraryBanked, TickCount and
        /// JoinCount carry over.
        /// </summary>
        public void StartRound()
        {
            // Incremented before seeding, so each round draws differently: with Seed 0, round 1
            // seeds 7919*31+1 = 245490 and round 2 seeds 245491.
            RoundNumber++;
            // Copies the whole authored layout back, wiping bombs, traps, loot and revealed
            // objectives left by the previous round.
            Array.Copy(Map.Cells, Grid, Map.Cells.Length);
            Bombs.Clear();
            _chain.Clear();
            _nextBombId = 1;
            RestockTicks = 0;
            RestockCount = 0;

            var rng = new Random((Rules.Seed != 0 ? Rules.Seed : 7919) * 31 + RoundNumber);
            // Drawn once before the seat loop, even when the shape rule ignores it, so the later
            // draws keep the same place in the sequence.
            var roundPick = BlastShape.Presets[rng.Next(BlastShape.Presets.Length)];

            for (var i = 0; i < Players.Count; i++)
            {
                var p = Players[i];
                // Absent seats use no draws, so under PerPlayerRandom the set of present seats
                // changes which shape each one gets.
                if (!p.Present) continue;
                p.Shape = DrawShape(rng, roundPick, i);
                // Doors are assigned by seat modulo the door count: with 3 doors, seat 4 starts on
                // door 1.
                Spawn(p, Map.Entrances[i % Map.Entrances.Count],
                    _setupBombs[i] >= 0 ? _setupBombs[i] : Rules.StartBombs,
                    _setupTraps[i] >= 0 ? _setupTraps[i] : Rules.StartTraps);
                // Capture state is per round; Spawn does not reset it.
                p.CapturedTarget = false;
                p.CaptureLockUntil = 0;
            }

            Phase = MatchPhase.Countdown;
            PhaseTicks = Rules.CountdownTicks;
            Outcome = RoundOutcome.None;
            WinnerId = -1;
            Emit(new SimEvent { Type = SimEventType.RoundStarted });
        }

        /// <summary>
        /// PerPlayerRandom uses one draw per call, RoundRandom returns the shared draw, PlayerPick
        /// returns the seat's stored pick, and any other setting gives Cross.
        /// </summary>
        private BlastShape DrawShape(Random rng, BlastShape roundShape, int seat)
        {
            switch (Rules.Shapes)
            {
                case ShapeAssignment.PerPlayerRandom: return BlastShape.Presets[rng.Next(BlastShape.Presets.Length)];
                case ShapeAssignment.RoundRandom: return roundShape;
                case ShapeAssignment.PlayerPick: return _picks[seat];
                default: return BlastShape.Cross;
            }
        }

        private void Spawn(PlayerState p, GridPos at, int bombs, int traps)
        {
            p.Pos = at;
            // PrevPos equals Pos, so the body starts settled rather than mid-step.
            p.PrevPos = at;
            p.MoveCooldown = 0;
            p.MoveElapsed = 0;
            p.MoveDuration = 0;
            p.Facing = FacingTowardsCenter(at);
            p.Alive = true;
            p.Extracted = false;
            p.Bombs = bombs;
            p.Traps = traps;
            p.Haul.Clear();
            p.StunRemaining = 0;
            p.StunMinRemaining = 0;
            // -2 is the value every path uses for a body no one has stunned; Release restores it.
            p.StunnedBy = -2;
            p.InvulnerableRemaining = Rules.SpawnInvulnerabilityTicks;
            p.RespawnTicks = 0;
            // -1 makes a body that spawns on a door wait: UpdatePlayer counts dwell only from 0
            // upward, and the counter becomes 0 only after the body stands off its doors, so it
            // must step off and back on before it can extract.
            p.DoorDwell = -1;
        }

        /// <summary>
        /// Index of the first door at pos, or -1 when pos is no door.
        /// </summary>
        int EntranceIndexAt(GridPos pos)
        {
            for (var i = 0; i < Map.Entrances.Count; i++)
                if (Map.Entrances[i] == pos) return i;
            return -1;
        }

        /// <summary>
        /// Bit test: a mask of 5 (binary 101) marks doors 0 and 2.
        /// </summary>
        bool IsDwellDoor(int entrance) => (DwellDoorMask & (1 << entrance)) != 0;

        /// <summary>
        /// Clamped to at least 1, so a zero or negative rule still needs one tick of standing.
        /// </summary>
        public int DwellTicksFor(int entrance)
            => Math.Max(1, IsDwellDoor(entrance) ? Rules.GateDwellTicks : Rules.DoorDwellTicks);

        // ---- roster ----
        public bool AddPlayer(int seat, PlayerSetup setup, int entrance) => AddPlayer(seat, setup, entrance, -1, -1);

        // Mid-round join into an empty seat. The joiner spawns on the door the
        // command named, or on the named cell when that cell can be stood on.
        public bool AddPlayer(int seat, PlayerSetup setup, int entrance, int cellX, int cellY)
        {
            // Only a null setup throws; a bad or occupied seat just returns false.
            if (setup == null) throw new ArgumentNullException(nameof(setup));
            if (seat < 0 || seat >= Players.Count) return false;
            var p = Players[seat];
            if (p.Present) return false;
            // Counted before seeding, so this join's draw differs from earlier joins in the same
            // round.
            JoinCount++;
            p.Present = true;
            p.Name = setup.Name;
            p.Team = setup.Team;
            // Masked so that bits outside the known doors are dropped.
            p.Doors = setup.Doors & PlayerSetup.AllDoors;
            p.CapturedTarget = false;
            // Stored as an absolute tick: joining at tick 100 with 50 lock ticks blocks captures
            // while TickCount is below 150.
            p.CaptureLockUntil = setup.CaptureLockTicks > 0 ? TickCount + setup.CaptureLockTicks : 0;
            // Overwrites the seat's stored setup, so later StartRound calls and PlayerPick use the
            // joiner's values.
            _picks[seat] = setup.Shape;
            _setupBombs[seat] = setup.Bombs;
            _setupTraps[seat] = setup.Traps;
            // With Seed 0, the first join in round 1 seeds 245489 + 131 + 7 = 245627.
            var rng = new Random((Rules.Seed != 0 ? Rules.Seed : 7919) * 31 + RoundNumber * 131 + JoinCount * 7);
            // One draw becomes the round-shape argument; PerPlayerRandom then draws a second.
            p.Shape = DrawShape(rng, BlastShape.Presets[rng.Next(BlastShape.Presets.Length)], seat);
            // The double modulo wraps any integer onto a door: with 4 doors, entrance -1 gives
            // ((-1 % 4) + 4) % 4 = 3.
            var dest = Map.Entrances[((entrance % Map.Entrances.Count) + Map.Entrances.Count) % Map.Entrances.Count];
            // A named cell lets joins land somewhere deliberate instead of on the same door.
            if (cellX >= 0 && cellY >= 0)
            {
                var pos = new GridPos(cellX, cellY);
                // The named cell replaces the door only when it is in bounds, walkable, not a trap
                // and not the objective; otherwise the door stands.
                if (Map.InBounds(pos) && Grid[pos.X, pos.Y].IsWalkable && Grid[pos.X, pos.Y].Content != CellContent.Trap && pos != Map.Target) dest = pos;
            }
            Spawn(p, dest,
                setup.Bombs >= 0 ? setup.Bombs : Rules.StartBombs,
                setup.Traps >= 0 ? setup.Traps : Rules.StartTraps);
            // Added after Spawn, which clears the haul.
            if (setup.Items != null) foreach (var item in setup.Items) p.Haul.Add(item);
            Emit(SimEventType.PlayerJoined, dest, playerId: seat);
            return true;
        }

        // Mid-round leave. Returns false when the seat is already empty or unknown.
        // A trapped leaver is released from its snare first.
        public bool RemovePlayer(int seat, LeaveReason reason)
        {
            if (seat < 0 || seat >= Players.Count) return false;
            var p = Players[seat];
            if (!p.Present) return false;
            // Released first, while the body still stands on its snare, so the snare is re-armed
            // or cleared instead of holding a seat that is gone.
            if (p.Stunned) Release(p, ReleaseCause.Left, trapAlreadyGone: false);
            // Copied before the clear below so that the event keeps the kit.
            var haul = new List<int>(p.Haul); var bombs = p.Bombs; var traps = p.Traps;
            p.Haul.Clear();
            // The seat stays in Players and keeps its Pos; bombs it already placed stay live.
            p.Present = false;
            p.Alive = false;
            p.Extracted = false;
            p.RespawnTicks = 0;
            p.StunRemaining = 0;
            p.StunMinRemaining = 0;
            p.StunnedBy = -2;
            p.InvulnerableRemaining = 0;
            // The kit rides along on the event.
            Emit(new SimEvent { Type = SimEventType.PlayerLeft, Pos = p.Pos, PlayerId = seat, Items = haul, Bombs = bombs, Traps = traps, Reason = reason });
            return true;
        }

        // One fixed tick. `inputs[i]` is the command for seat i; a vacant seat simply
        // ignores its entry. This is the whole game's mutation surface.
        public void Tick(IList<PlayerCommand> inputs)
        {
            // Throws when any seat lacks an input; entries beyond the seat count are ignored.
            if (inputs == null || inputs.Count < Players.Count) throw new ArgumentException("One input per player is required", nameof(inputs));

            // Advanced first, so capture locks and events in this tick see the new number.
            TickCount++;

            // Runs in every phase, so step animations finish even during the countdown or after
            // the round ends.
            for (var i = 0; i < Players.Count; i++)
                AdvanceAnimation(Players[i]);

            switch (Phase)
            {
                case MatchPhase.Countdown:
                    PhaseTicks--;
                    // The tick that ends the countdown reads no inputs; play starts on the next
                    // tick.
                    if (PhaseTicks <= 0) { Phase = MatchPhase.Playing; PhaseTicks = Rules.RoundTicks; }
                    break;
                case MatchPhase.Playing:
                    if (!WorldMode) PhaseTicks--;
                    // Seats update in index order, so a lower seat moves first and wins a race for
                    // the same pickup.
                    for (var i = 0; i < Players.Count; i++)
                    {
                        if (Phase != MatchPhase.Playing) break; // a capture may have just ended the round
                        var p = Players[i];
                        // A respawning body takes no input; on the tick its counter reaches 0 it
                        // reappears, but it acts only from the next tick.
                        if (p.Respawning)
                        {
                            p.RespawnTicks--;
                            if (p.RespawnTicks == 0) Respawn(p);
                        }
                        else UpdatePlayer(p, inputs[i]);
                    }
                    // Bombs update after every player, so a bomb placed this tick loses a fuse
                    // tick at once.
                    if (Phase == MatchPhase.Playing) UpdateBombs();
                    if (Phase == MatchPhase.Playing && Rules.TrapRearmTicks > 0) UpdateTraps();
                    if (Phase == MatchPhase.Playing && WorldMode) UpdateRestock();
                    // Also reached after a capture has ended the round; CheckRoundEnd then returns
                    // early.
                    if (!WorldMode) CheckRoundEnd();
                    break;
            }
        }

        void Respawn(PlayerState p)
        {
            // Seeded from the tick and the player id, so two bodies respawning in the same tick
            // draw independently.
            var rng = new Random((Rules.Seed != 0 ? Rules.Seed : 7919) * 31 + TickCount * 17 + p.Id * 3);
            // Respawn only at a declared door; a body with no declared doors picks
            // from every door.
            var doors = 0;
            for (var d = 0; d < Map.Entrances.Count; d++) if (p.HasDoor(d)) doors++;
            // Picks the slot-th usable door: with doors 1 and 3 declared out of 4, slot 1 lands on
            // door 3.
            var slot = rng.Next(doors > 0 ? doors : Map.Entrances.Count);
            // Only a default: the loop below always reaches slot, since slot is below the number
            // of doors it visits.
            var at = Map.Entrances[0];
            for (int d = 0, k = 0; d < Map.Entrances.Count; d++)
            {
                if (doors > 0 && !p.HasDoor(d)) continue;
                if (k++ == slot) { at = Map.Entrances[d]; break; }
            }
            // Respawn uses the rule defaults, not the seat's setup counts.
            Spawn(p, at, Rules.StartBombs, Rules.StartTraps);
            Emit(SimEventType.PlayerRespawned, at, playerId: p.Id);
        }

        void UpdateRestock()
        {
            if (RestockTicks <= 0) return;
            // Counts down to 1 and then holds there, retrying each tick: with RestockTicks 3 set
            // by a capture at tick T, this goes 3→2 that same tick and 2→1 at T+1, and the first
            // restock attempt is at T+2.
            if (RestockTicks > 1) { RestockTicks--; return; }
            ref var cell = ref Grid[Map.Target.X, Map.Target.Y];
            // Waits while anything, including a bomb left under the emptied cell, occupies the
            // objective.
            if (cell.Content != CellContent.None || cell.BombId >= 0) return;
            // The target is only restocked once no body in play stands on it.
            for (var i = 0; i < Players.Count; i++)
                if (Players[i].InPlay && Players[i].Pos == Map.Target)
                    return;
            RestockTicks = 0;
            RestockCount++;
            cell.Content = CellContent.TargetBoxed;
            cell.Transparent = true;
            cell.ModelId = MapDefinition.AuthorModelId;
            // The model id slot carries the restock count here.
            Emit(SimEventType.TargetRestocked, Map.Target, modelId: RestockCount);
        }

        // Departures, then arrivals, for the turn this tick is about to run.
        public void ApplyRoster(IList<SeatLeave> leaves, IList<SeatJoin> joins)
        {
            // Leaves run first, so a seat vacated in this batch can be filled by a join in the
            // same batch; refused leaves or joins are skipped without error.
            if (leaves != null) foreach (var l in leaves) RemovePlayer(l.Seat, l.Reason);
            if (joins != null) foreach (var j in joins) AddPlayer(j.Seat, j.Setup, j.Entrance, j.CellX, j.CellY);
        }

        public int NextTick => TickCount + 1;

        public int QueuedTickCount => _queued.Count;

        /// <summary>
        /// True when the next tick's commands are already queued, so TickQueued will run at least
        /// one tick.
        /// </summary>
        public bool HasQueuedNext => _queued.ContainsKey(NextTick);

        // Queues the commands for a future tick. A tick that has already run is
        // refused. `startRound` and `leaves`/`joins` ride with the tick they
        // belong to.
        public bool SubmitCommands(int tick, IList<PlayerCommand> commands, bool startRound = false,
            IList<SeatJoin> joins = null, IList<SeatLeave> leaves = null)
        {
            if (commands == null || commands.Count < Players.Count) throw new ArgumentException("One command per player is required", nameof(commands));
            // Past and current ticks are refused; any future tick is accepted and waits in the
            // queue.
            if (tick <= TickCount) return false;
            // The command list is copied into an array sized to the seat count, so later edits to
            // the caller's list do not reach the queue; the join and leave lists are stored as
            // given.
            var copy = new PlayerCommand[Players.Count];
            for (var i = 0; i < copy.Length; i++) copy[i] = commands[i];
            // A second submission for the same tick replaces the first.
            _queued[tick] = new QueuedTick { Commands = copy, StartRound = startRound, Joins = joins, Leaves = leaves };
            return true;
        }

        /// <summary>
        /// Runs queued ticks in strict sequence and returns how many ran.
        /// </summary>
        public int TickQueued(int maxTicks = int.MaxValue)
        {
            var ran = 0;
            while (ran < maxTicks)
            {
                // Stops at the first missing tick: with TickCount 4 and ticks 5, 6 and 8 queued,
                // it runs 5 and 6, returns 2 and leaves 8 waiting.
                if (!_queued.TryGetValue(NextTick, out var entry)) break;
                // Removed before running; Tick's increment of TickCount then moves NextTick on to
                // the following entry.
                _queued.Remove(NextTick);
                // Roster changes come first, then the optional round restart, then the tick
                // itself, so joiners and a fresh board are in place before inputs apply.
                ApplyRoster(entry.Leaves, entry.Joins);
                if (entry.StartRound) StartRound();
                Tick(entry.Commands);
                ran++;
            }
            return ran;
        }

        struct QueuedTick
        {
            public PlayerCommand[] Commands;
            public bool StartRound;
            public IList<SeatJoin> Joins;
            public IList<SeatLeave> Leaves;
        }

        // Determinism check: this hash must agree bit for bit between every
        // machine running the same match.
        public ulong StateHash()
        {
            // Fixed starting value; Mix folds fields in a fixed order, so reordering any field
            // changes every hash.
            ulong h = 14695981039346656037UL;
            Mix(ref h, TickCount); Mix(ref h, (int)Phase); Mix(ref h, PhaseTicks);
            Mix(ref h, (int)Outcome); Mix(ref h, WinnerId); Mix(ref h, RoundNumber);
            Mix(ref h, _nextBombId);
            Mix(ref h, RestockTicks); Mix(ref h, RestockCount); Mix(ref h, JoinCount);
            Mix(ref h, DwellDoorMask);
            // The grid is walked column by column, with x outer; every peer hashes in this same
            // order.
            for (var x = 0; x < Map.Width; x++)
                for (var y = 0; y < Map.Height; y++)
                {
                    var c = Grid[x, y];
                    Mix(ref h, (byte)c.Content); Mix(ref h, c.IsEntrance ? 1 : 0);
                    Mix(ref h, c.Transparent ? 1 : 0); Mix(ref h, c.ModelId);
                    Mix(ref h, c.BombId);
                    Mix(ref h, c.TrapOwner); Mix(ref h, c.TrappedPlayer);
                    Mix(ref h, c.TrapRevealed ? 1 : 0); Mix(ref h, c.TrapRearm);
                }
            // List lengths are mixed before their items, so the lengths are part of the hash.
            Mix(ref h, Players.Count);
            for (var i = 0; i < Players.Count; i++)
            {
                var p = Players[i];
                Mix(ref h, p.Id); Mix(ref h, p.Pos.X); Mix(ref h, p.Pos.Y);
                Mix(ref h, p.PrevPos.X); Mix(ref h, p.PrevPos.Y);
                Mix(ref h, p.MoveCooldown); Mix(ref h, p.MoveElapsed); Mix(ref h, p.MoveDuration);
                Mix(ref h, (byte)p.Facing);
                // Four flags packed into one value: a body that is alive and present gives 1 | 8 =
                // 9.
                Mix(ref h, (p.Alive ? 1 : 0) | (p.Extracted ? 2 : 0) | (p.CapturedTarget ? 4 : 0) | (p.Present ? 8 : 0));
                Mix(ref h, p.Team); Mix(ref h, p.RespawnTicks);
                Mix(ref h, p.CaptureLockUntil); Mix(ref h, p.Doors); Mix(ref h, p.DoorDwell);
                Mix(ref h, p.Bombs); Mix(ref h, p.Traps);
                // Shapes are hashed by their four reaches; names, events and the command queue are
                // not hashed.
                Mix(ref h, p.Shape.Forward); Mix(ref h, p.Shape.Back);
                Mix(ref h, p.Shape.Left); Mix(ref h, p.Shape.Right);
                Mix(ref h, p.StunRemaining); Mix(ref h, p.StunMinRemaining); Mix(ref h, p.StunnedBy);
                Mix(ref h, p.InvulnerableRemaining);
                Mix(ref h, p.Haul.Count);
                for (var k = 0; k < p.Haul.Count; k++) Mix(ref h, p.Haul[k]);
            }
            Mix(ref h, Bombs.Count);
            for (var i = 0; i < Bombs.Count; i++)
            {
                var b = Bombs[i];
                Mix(ref h, b.Id); Mix(ref h, b.Pos.X); Mix(ref h, b.Pos.Y);
                Mix(ref h, b.Owner); Mix(ref h, b.Fuse);
                Mix(ref h, b.Shape.Forward); Mix(ref h, b.Shape.Back);
                Mix(ref h, b.Shape.Left); Mix(ref h, b.Shape.Right);
                Mix(ref h, (byte)b.Facing); Mix(ref h, b.Exploded ? 1 : 0);
            }
            Mix(ref h, LibraryBanked.Count);
            for (var i = 0; i < LibraryBanked.Count; i++) Mix(ref h, LibraryBanked[i]);
            return h;
        }

        /// <summary>
        /// Folds the four bytes of value, low byte first, each XORed in and then multiplied; a
        /// negative value uses its bit pattern, so -1 folds four 0xFF bytes.
        /// </summary>
        static void Mix(ref ulong h, int value)
        {
            var x = (uint)value;
            for (var i = 0; i < 4; i++)
            {
                h ^= (byte)(x >> (i * 8));
                h *= 1099511628211UL;
            }
        }

        // ---------------------------------------------------------------- access

        internal int NextBombId => _nextBombId;
        /// <summary>
        /// Read views of the private per-seat setup that RestoreSeatSetup writes back.
        /// </summary>
        internal BlastShape PickOf(int seat) => _picks[seat];
        internal int SetupBombsOf(int seat) => _setupBombs[seat];
        internal int SetupTrapsOf(int seat) => _setupTraps[seat];

        // Restore round counters onto a match built straight from its setup.
        internal void RestoreCounters(int tickCount, MatchPhase phase, int phaseTicks,
            RoundOutcome outcome, int winnerId, int roundNumber, int nextBombId,
            int restockTicks, int restockCount, int joinCount)
        {
            // Allowed only before the first tick and with nothing queued; the restored counters
            // replace those set by the constructor's StartRound.
            if (TickCount != 0 || _queued.Count > 0) throw new InvalidOperationException("A snapshot is restored onto a match fresh from its setup");
            TickCount = tickCount;
            Phase = phase;
            PhaseTicks = phaseTicks;
            Outcome = outcome;
            WinnerId = winnerId;
            RoundNumber = roundNumber;
            _nextBombId = nextBombId;
            RestockTicks = restockTicks;
            RestockCount = restockCount;
            JoinCount = joinCount;
        }

        // A body that joined mid-flight changed the seat's pick, bombs and traps.
        internal void RestoreSeatSetup(int seat, BlastShape pick, int bombs, int traps)
        {
            // Changes only the stored setup used by later rounds and joins, not the seat's current
            // Shape or counts.
            _picks[seat] = pick;
            _setupBombs[seat] = bombs;
            _setupTraps[seat] = traps;
        }

        public BombState GetBomb(int id)
        {
            // Linear scan of live bombs; an exploded bomb has left the list, so its id yields
            // null.
            for (var i = 0; i < Bombs.Count; i++)
                if (Bombs[i].Id == id) return Bombs[i];
            return null;
        }

        public void PreviewBlast(BombState bomb, List<GridPos> output)
        {
            // Walks the same arms as Explode but only reads the grid; the origin is always listed
            // first.
            output.Clear();
            output.Add(bomb.Pos);
            foreach (var dir in DirectionExt.All)
            {
                // The reach in this direction depends on the shape and on the facing the bomb was
                // placed with.
                var reach = bomb.Shape.ReachIn(bomb.Facing, dir);
                var pos = bomb.Pos;
                for (var i = 0; i < reach; i++)
                {
                    pos = pos.Step(dir);
                    if (!Map.InBounds(pos)) break;
                    ref readonly var cell = ref Grid[pos.X, pos.Y];
                    // A revealed objective stops the blast before it, so it is not hit.
                    if (cell.Content == CellContent.TargetRevealed) break;
                    // A blocking cell is still listed, and then it ends the arm.
                    output.Add(pos);
                    if (cell.BlocksBlast) break;
                }
            }
        }

        // ----------------------------------------------------------- internals

        private void AdvanceAnimation(PlayerState p)
        {
            // Counts up to MoveDuration and then holds; TryStep restarts both values.
            if (p.MoveElapsed < p.MoveDuration) p.MoveElapsed++;
        }

        private void UpdatePlayer(PlayerState p, PlayerCommand input)
        {
            if (!p.InPlay) return;

            // Counted down every tick the body is in play, before the stun and
            // door branches can return early.
            if (p.InvulnerableRemaining > 0) p.InvulnerableRemaining--;

            // Melting is handled before the stun check, so a trapped body can still melt items.
            if (input.Melt) TryMelt(p, input.MeltIndex);

            if (p.StunRemaining > 0)
            {
                // Both counters fall together, and a struggle tap cuts the stun but never below
                // the floor: with 30 stun ticks, a floor of 10 and 8 ticks per tap, a tap on the
                // first stunned tick leaves max(29 - 8, 9) = 21.
                p.StunRemaining--;
                p.StunMinRemaining--;
                if (Rules.StruggleEnabled && input.StruggleTap)
                    p.StunRemaining = Math.Max(p.StunRemaining - Rules.StrugglePerTapTicks,
                        Math.Max(0, p.StunMinRemaining));
                // While stunned, TryPlaceBomb can succeed only in the body's own snare.
                if (Rules.BlastOutAllowed && input.PlaceBomb) TryPlaceBomb(p);
                if (p.StunRemaining <= 0)
                    Release(p, ReleaseCause.Timeout, trapAlreadyGone: false);
                // A stunned tick ends here: no movement, door dwell, trap placement or extraction.
                return;
            }

            // Decremented before the move check: with StepTicks 4, a step at tick T allows the
            // next step at T+4.
            if (p.MoveCooldown > 0) p.MoveCooldown--;

            // Door dwell. A body only ever stands on one door, so one counter tracks
            // whichever door it is on; standing anywhere else resets it.
            if (WorldMode)
            {
                // Dwell counts only on a door in the body's own door set; a door outside that set
                // resets the counter like open ground.
                var doorIdx = EntranceIndexAt(p.Pos);
                if (doorIdx >= 0 && p.HasDoor(doorIdx))
                {
                    if (p.DoorDwell >= 0)
                    {
                        p.DoorDwell++;
                        // Dwell is checked before this tick's move, so with 3 dwell ticks a body
                        // that steps onto its door at tick T extracts at T+3.
                        if (p.DoorDwell >= DwellTicksFor(doorIdx)) { Extract(p); return; }
                    }
                }
                else p.DoorDwell = 0;
            }
            else if (input.Extract && Grid[p.Pos.X, p.Pos.Y].IsEntrance)
            {
                // Round mode needs the explicit Extract input on any entrance cell; world mode
                // ignores that input.
                Extract(p);
                return;
            }

            // The bomb and the trap go on the current cell before any step; with both pressed, the
            // bomb takes the empty cell and the trap is refused.
            if (input.PlaceBomb) TryPlaceBomb(p);
            if (input.PlaceTrap) TryPlaceTrap(p);

            if (input.HasMove)
            {
                // Facing turns even when the step is blocked or on cooldown, and that facing also
                // aims the next bomb.
                p.Facing = input.Move;
                if (p.MoveCooldown <= 0) TryStep(p, input.Move);
            }
        }

        private void TryStep(PlayerState p, Direction d)
        {
            var to = p.Pos.Step(d);
            // Off-grid and non-walkable cells are refused without spending any cooldown.
            if (!Map.InBounds(to)) return;
            if (!Grid[to.X, to.Y].IsWalkable) return;
            p.PrevPos = p.Pos;
            p.Pos = to;
            p.MoveElapsed = 0;
            // The animation length and the cooldown both equal StepTicks.
            p.MoveDuration = Rules.StepTicks;
            p.MoveCooldown = Rules.StepTicks;
            Emit(SimEventType.PlayerMoved, pos: to, playerId: p.Id);
            // Entry effects run after the move event, so listeners see the move before any trap,
            // pickup or capture.
            OnEnterCell(p, to);
        }

        // Pickups, traps and the objective all trigger off entering a cell.
        private void OnEnterCell(PlayerState p, GridPos pos)
        {
            ref var cell = ref Grid[pos.X, pos.Y];
            switch (cell.Content)
            {
                case CellContent.Trap:
                    // Springs only on another owner's trap that holds no one and is not re-arming;
                    // spawn invulnerability does not prevent it.
                    if (cell.TrapOwner != p.Id && cell.TrappedPlayer < 0 && cell.TrapRearm <= 0)
                    {
                        p.StunRemaining = Rules.TrapStunTicks;
                        p.StunMinRemaining = Rules.StunFloorTicks;
                        p.StunnedBy = cell.TrapOwner;
                        cell.TrappedPlayer = p.Id;
                        cell.TrapRevealed = true;
                        Emit(new SimEvent { Type = SimEventType.TrapTriggered, Pos = pos, PlayerId = p.Id, OwnerId = cell.TrapOwner });
                    }
                    break;

                case CellContent.Loot:
                    var model = cell.ModelId;
                    // This model id refills traps instead of joining the haul.
                    if (model == MapDefinition.TrapBoxModelId)
                    {
                        // When the body is already full, the kit stays on the cell; otherwise,
                        // with a limit of 3, 2 carried and a value of 2, the body ends at 3.
                        if (p.Traps < Rules.MaxCarriedTraps)
                        {
                            // Clamped, not added blind: a kit only fills up to the carry limit.
                            p.Traps = Math.Min(Rules.MaxCarriedTraps, p.Traps + Rules.TrapKitValue);
                            // Emptied, keeping only the entrance flag.
                            cell = Cell.Empty(cell.IsEntrance);
                            Emit(SimEventType.TrapKitCollected, pos, playerId: p.Id, modelId: model);
                        }
                    }
                    else
                    {
                        p.Haul.Add(model);
                        cell = Cell.Empty(cell.IsEntrance);
                        Emit(SimEventType.LootCollected, pos, playerId: p.Id, modelId: model);
                    }
                    break;

                case CellContent.TargetRevealed:
                    // A body still under its capture lock cannot take the objective again.
                    if (WorldMode && p.CaptureLockUntil > TickCount) break;
                    // In round mode the lock is not checked, and any capture ends the round.
                    var targetModel = cell.ModelId;
                    p.CapturedTarget = true;
                    p.Haul.Add(targetModel);
                    Emit(SimEventType.TargetCaptured, pos, playerId: p.Id, modelId: targetModel);
                    if (WorldMode)
                    {
                        // The round goes on: the capturer is locked out for a while,
                        // the cell is emptied and the objective restocks later.
                        p.CaptureLockUntil = TickCount + Rules.CaptureLockTicks;
                        // The entrance flag and any bomb beneath survive the emptying, which keeps
                        // UpdateRestock waiting until that bomb is gone.
                        var isEntrance = cell.IsEntrance; var bomb = cell.BombId;
                        cell = Cell.Empty(isEntrance);
                        cell.BombId = bomb;
                        // At least 1, so a zero rule still starts a restock.
                        RestockTicks = Math.Max(1, Rules.RestockTicks);
                    }
                    else EndRound(RoundOutcome.Captured, p.Id);
                    break;
            }
        }

        private void TryPlaceBomb(PlayerState p)
        {
            ref var cell = ref Grid[p.Pos.X, p.Pos.Y];
            // Bombs go either on a plain empty cell or on the snare currently holding this body; a
            // snare keeps its Trap content and only records the bomb id beneath it.
            var onEmptyCell = cell.Content == CellContent.None && !cell.IsEntrance && cell.BombId < 0;
            var inOwnSnare = cell.Content == CellContent.Trap && cell.TrappedPlayer == p.Id && cell.BombId < 0;
            if (!onEmptyCell && !inOwnSnare) return;
            // Checked after the location test; nothing changes when the body has no bombs.
            if (p.Bombs <= 0) return;

            // Shape and facing are fixed at placement, so later turns or shape changes do not
            // alter this bomb.
            var bomb = new BombState
            {
                Id = _nextBombId++, Pos = p.Pos, Owner = p.Id, Fuse = Rules.BombFuseTicks,
                Shape = p.Shape, Facing = p.Facing,
            };
            Bombs.Add(bomb);
            p.Bombs--;
            if (onEmptyCell) cell.Content = CellContent.Bomb;
            cell.BombId = bomb.Id;
            Emit(SimEventType.BombPlaced, pos: p.Pos, playerId: p.Id, bombId: bomb.Id);
        }

        // Melting turns one carried item into bombs. An out-of-range index falls
        // back to the item the body suggests.
        private void TryMelt(PlayerState p, int index)
        {
            if (p.Haul.Count == 0) return;
            // With index 7 and two items carried, the suggested index is used instead.
            if (index < 0 || index >= p.Haul.Count) index = p.SuggestedMeltIndex;
            var model = p.Haul[index];
            p.Haul.RemoveAt(index);
            // Each melt adds BurnBombValue bombs, with no cap applied.
            p.Bombs += Rules.BurnBombValue;
            Emit(SimEventType.ModelBurned, pos: p.Pos, playerId: p.Id, modelId: model);
        }

        // Every exit from a stun ends here. Unless a blast already removed it, the
        // sprung snare under the body is re-armed or cleared so it does not
        // trigger again on the spot.
        private void Release(PlayerState p, ReleaseCause cause, bool trapAlreadyGone)
        {
            // StunnedBy is read before it is reset, so the event still names the snare's owner.
            p.StunRemaining = 0;
            p.StunMinRemaining = 0;
            var trapOwner = p.StunnedBy;
            p.StunnedBy = -2;
            // Blast releases pass true because ApplyBlastToCell has already emptied the cell.
            if (!trapAlreadyGone)
            {
                ref var snare = ref Grid[p.Pos.X, p.Pos.Y];
                // Acts only if the snare still holds this body.
                if (snare.Content == CellContent.Trap && snare.TrappedPlayer == p.Id)
                {
                    snare.TrappedPlayer = -1;
                    // With a window configured, the snare RE-ARMS instead of
                    // clearing: it stays visible for the window, then becomes
                    // an armed trap again.
                    if (Rules.TrapRearmTicks > 0)
                    {
                        // OnEnterCell ignores a snare while TrapRearm is above 0, so the body can
                        // walk off without being caught again.
                        snare.TrapRearm = Rules.TrapRearmTicks;
                        snare.TrapRevealed = true; // stays visible while disarmed
                    }
                    else
                    {
                        var isEntrance = snare.IsEntrance;
                        var bomb = snare.BombId;
                        snare = Cell.Empty(isEntrance);
                        // A bomb placed in the snare shows as a Bomb once the snare is cleared.
                        snare.BombId = bomb;
                        if (bomb >= 0) snare.Content = CellContent.Bomb;
                    }
                }
            }
            Emit(new SimEvent { Type = SimEventType.TrapReleased, Pos = p.Pos, PlayerId = p.Id,
                OwnerId = trapOwner, Cause = cause });
        }

        // Counts down disarmed snares and re-arms each when its window runs out.
        void UpdateTraps()
        {
            // Called only when re-arming is configured; it scans the whole grid every tick.
            for (var x = 0; x < Map.Width; x++)
                for (var y = 0; y < Map.Height; y++)
                {
                    ref var c = ref Grid[x, y];
                    if (c.Content != CellContent.Trap || c.TrapRearm <= 0) continue;
                    // A re-armed snare springs on the next entry; a body already standing on it is
                    // not caught until it steps in again.
                    if (--c.TrapRearm <= 0)
                    {
                        c.TrapRearm = 0;
                        Emit(new SimEvent { Type = SimEventType.TrapRearmed, Pos = new GridPos(x, y), OwnerId = c.TrapOwner });
                    }
                }
        }

        private void TryPlaceTrap(PlayerState p)
        {
            if (p.Traps <= 0) return;
            ref var cell = ref Grid[p.Pos.X, p.Pos.Y];
            // Traps go only on a plain empty, non-entrance cell away from the objective, and only
            // while the body carries one.
            if (cell.Content != CellContent.None || cell.IsEntrance) return;
            if (p.Pos == Map.Target) return;
            p.Traps--;
            cell.Content = CellContent.Trap;
            cell.TrapOwner = p.Id;
            Emit(SimEventType.TrapPlaced, pos: p.Pos, playerId: p.Id);
        }

        // World mode: the body leaves the match and its kit rides along on the
        // event. Otherwise the haul is banked and the body stays extracted.
        private void Extract(PlayerState p)
        {
            // In world mode the seat empties much as in RemovePlayer, with the kit copied onto the
            // event first.
            if (WorldMode)
            {
                var haul = new List<int>(p.Haul);
                var bombs = p.Bombs;
                var traps = p.Traps;
                var at = p.Pos;
                p.Haul.Clear();
                p.Present = false;
                p.Alive = false;
                p.Extracted = false;
                p.RespawnTicks = 0;
                p.InvulnerableRemaining = 0;
                Emit(new SimEvent { Type = SimEventType.PlayerExtracted, Pos = at, PlayerId = p.Id,
                    Items = haul, Bombs = bombs, Traps = traps, Reason = LeaveReason.Seam });
                return;
            }
            // Round mode: the body stays present and flagged Extracted, and its haul is banked at
            // once.
            p.Extracted = true;
            Bank(p);
            Emit(SimEventType.PlayerExtracted, pos: p.Pos, playerId: p.Id);
        }

        private void Bank(PlayerState p)
        {
            for (var i = 0; i < p.Haul.Count; i++)
                if (p.Haul[i] != 0) LibraryBanked.Add(p.Haul[i]);
            p.Haul.Clear();
        }

        private void Kill(PlayerState p)
        {
            // Kill does not reset bombs or traps; Spawn does that when the body returns.
            p.Alive = false;
            if (WorldMode)
            {
                // The haul scatters into the world and the body respawns later.
                ScatterHaul(p);
                // At least 1 tick, so a zero rule still passes through respawning.
                p.RespawnTicks = Math.Max(1, Rules.RespawnTicks);
            }
            else if (Rules.DropHaulOnDeath && p.Haul.Count > 0)
            {
                // Round mode drops only the last item, and only onto a plain empty, non-entrance
                // cell.
                ref var cell = ref Grid[p.Pos.X, p.Pos.Y];
                if (cell.Content == CellContent.None && !cell.IsEntrance)
                {
                    cell.Content = CellContent.Loot;
                    cell.ModelId = p.Haul[p.Haul.Count - 1];
                }
            }
            // Runs in both modes after any drop, so items that found no cell are lost.
            p.Haul.Clear();
            Emit(SimEventType.PlayerDied, pos: p.Pos, playerId: p.Id);
        }

        // World-mode drop: the carried items scatter into empty cells.
        // Breadth-first from the death cell; never lands on the objective.
        private readonly Queue<GridPos> _scatterQueue = new Queue<GridPos>();
        private readonly HashSet<GridPos> _scatterSeen = new HashSet<GridPos>();
        /// <summary>
        /// Searches breadth-first and places items last-first: with two items and an empty death
        /// cell, the last item lands on the death cell and the first on the nearest free cell in
        /// DirectionExt.All order.
        /// </summary>
        private void ScatterHaul(PlayerState p)
        {
            if (p.Haul.Count == 0) return;
            var i = p.Haul.Count - 1;
            _scatterQueue.Clear(); _scatterSeen.Clear();
            _scatterQueue.Enqueue(p.Pos); _scatterSeen.Add(p.Pos);
            // Stops once every item is placed or no cells are left; every in-bounds neighbour is
            // queued, whatever its content.
            while (_scatterQueue.Count > 0 && i >= 0)
            {
                var q = _scatterQueue.Dequeue();
                ref var c = ref Grid[q.X, q.Y];
                // A free cell has no content, no bomb, is not a door and is not the objective.
                if (c.Content == CellContent.None && c.BombId < 0 && !c.IsEntrance && q != Map.Target)
                {
                    c.Content = CellContent.Loot;
                    c.ModelId = p.Haul[i];
                    Emit(SimEventType.LootDropped, pos: q, playerId: p.Id, modelId: p.Haul[i]);
                    i--;
                }
                foreach (var dir in DirectionExt.All)
                {
                    var n = q.Step(dir);
                    if (Map.InBounds(n) && _scatterSeen.Add(n)) _scatterQueue.Enqueue(n);
                }
            }
        }

        // ---------------------------------------------------------------- bombs

        private void UpdateBombs()
        {
            // Collect whatever is due this tick, then detonate. Doing this as two
            // passes matters: chain detonation mutates the bomb list while it runs.
            _chain.Clear();
            // A bomb at fuse 0 is due: with a fuse of 3, a bomb placed at tick T explodes at T+2,
            // because this pass also runs in its placement tick.
            for (var i = 0; i < Bombs.Count; i++)
            {
                var b = Bombs[i];
                if (b.Fuse > 0) b.Fuse--;
                if (b.Fuse <= 0) _chain.Add(b);
            }
            // Count is read on each pass, so bombs that Chain appends during an explosion detonate
            // in this same tick.
            for (var i = 0; i < _chain.Count; i++) Explode(_chain[i]);
            _chain.Clear();
        }

        private void Explode(BombState bomb)
        {
            // A chained bomb may already be in the list; the flag turns a second visit into a
            // no-op.
            if (bomb.Exploded) return;
            bomb.Exploded = true;
            Bombs.Remove(bomb);

            ref var origin = ref Grid[bomb.Pos.X, bomb.Pos.Y];
            // The origin is cleared only if it still records this bomb; a snare with a bomb
            // beneath keeps its Trap content and is handled by the blast below.
            if (origin.BombId == bomb.Id)
            {
                origin.BombId = -1;
                if (origin.Content == CellContent.Bomb) origin.Content = CellContent.None;
            }

            _affected.Clear();
            _affectedList.Clear();
            _freedByThisBlast.Clear();
            // The origin is always hit and its return value is ignored, so a bomb in a snare
            // destroys that snare and releases the body caught there.
            ApplyBlastToCell(bomb.Pos);

            foreach (var dir in DirectionExt.All)
            {
                // Each arm stops at the grid edge or wherever ApplyBlastToCell says the blast
                // ends.
                var reach = bomb.Shape.ReachIn(bomb.Facing, dir);
                var pos = bomb.Pos;
                for (var i = 0; i < reach; i++)
                {
                    pos = pos.Step(dir);
                    if (!Map.InBounds(pos)) break;
                    if (!ApplyBlastToCell(pos)) break;
                }
            }

            Emit(new SimEvent { Type = SimEventType.BombExploded, Pos = bomb.Pos, PlayerId = bomb.Owner,
                BombId = bomb.Id, Cells = new List<GridPos>(_affectedList) });

            // Kills are decided only after every cell is applied, so a stunned body that bombs its
            // own snare is released by the origin hit, listed as freed, and survives its own bomb.
            for (var i = 0; i < Players.Count; i++)
            {
                var p = Players[i];
                // Stunned, invulnerable and out-of-play bodies also survive.
                if (p.InPlay && !p.Invulnerable && _affected.Contains(p.Pos) && !p.Stunned && !_freedByThisBlast.Contains(p.Id))
                    Kill(p);
            }
        }

        // Applies and returns whether the blast continues past this cell.
        private bool ApplyBlastToCell(GridPos q)
        {
            ref var cell = ref Grid[q.X, q.Y];
            switch (cell.Content)
            {
                // A box stops the blast; its contents, if any, become loot on the emptied cell.
                case CellContent.Box:
                    var contents = cell.ModelId;
                    var isEntrance = cell.IsEntrance;
                    cell = Cell.Empty(isEntrance);
                    if (contents >= 0) { cell.Content = CellContent.Loot; cell.ModelId = contents; }
                    AddAffected(q);
                    Emit(SimEventType.BoxDestroyed, pos: q, modelId: contents);
                    return false;

                // A boxed objective is uncovered and stops the blast; later blasts stop at it as a
                // revealed objective.
                case CellContent.TargetBoxed:
                    cell.Content = CellContent.TargetRevealed;
                    AddAffected(q);
                    Emit(SimEventType.TargetRevealed, pos: q, modelId: cell.ModelId);
                    return false;

                // Not marked as affected, so this cell is not hit.
                case CellContent.TargetRevealed:
                    return false;

                // Loot is destroyed and the blast goes on.
                case CellContent.Loot:
                    var pickup = cell.ModelId;
                    cell = Cell.Empty(cell.IsEntrance);
                    AddAffected(q);
                    Emit(SimEventType.LootDestroyed, pos: q, modelId: pickup);
                    return true;

                // A snare is destroyed and the blast goes on; its captive is released and spared,
                // and any bomb beneath is set off in this tick.
                case CellContent.Trap:
                    var freedPlayer = cell.TrappedPlayer;
                    var beneath = cell.BombId;
                    cell = Cell.Empty(cell.IsEntrance);
                    AddAffected(q);
                    Emit(SimEventType.TrapDestroyed, pos: q);
                    if (freedPlayer >= 0)
                    {
                        // A body freed by this blast is released, not killed by it.
                        _freedByThisBlast.Add(freedPlayer);
                        Release(Players[freedPlayer], ReleaseCause.Blast, trapAlreadyGone: true);
                    }
                    if (beneath >= 0) Chain(beneath);
                    return true;

                // A bomb cell is hit and set off in this tick, and it ends the arm.
                case CellContent.Bomb:
                    AddAffected(q);
                    Chain(cell.BombId);
                    return false;

                // Any other content is hit and the blast goes on.
                default:
                    AddAffected(q);
                    return true;
            }
        }

        private void Chain(int bombId)
        {
            var b = GetBomb(bombId);
            // Unknown or already exploded ids do nothing; otherwise the fuse is zeroed and the
            // bomb is added to the chain at most once.
            if (b == null || b.Exploded) return;
            b.Fuse = 0;
            if (!_chain.Contains(b)) _chain.Add(b);
        }

        private void AddAffected(GridPos q)
        {
            if (_affected.Add(q)) _affectedList.Add(q);
        }

        /// <summary>
        /// Used only in round mode; time-out is checked before everyone-out.
        /// </summary>
        private void CheckRoundEnd()
        {
            if (Phase != MatchPhase.Playing) return;
            if (PhaseTicks <= 0)
            {
                EndRound(RoundOutcome.TimeUp, -1);
                return;
            }

            // Any body still in play keeps the round going.
            for (var i = 0; i < Players.Count; i++)
                if (Players[i].InPlay) return;
            EndRound(RoundOutcome.AllOut, -1);
        }

        private void EndRound(RoundOutcome outcome, int winner)
        {
            // Ending is one-way until StartRound, so a second call is ignored.
            if (Phase == MatchPhase.Ended) return;
            Phase = MatchPhase.Ended;
            Outcome = outcome;
            WinnerId = winner;
            for (var i = 0; i < Players.Count; i++)
            {
                var p = Players[i];
                // Hauls still carried by bodies in play are banked, including a capturer's
                // objective model.
                if (p.InPlay) Bank(p);
            }
            Emit(new SimEvent { Type = SimEventType.RoundEnded, Outcome = outcome, PlayerId = winner });
        }

        private Direction FacingTowardsCenter(GridPos spawn)
        {
            // Edges are tested in this order, so a corner such as (0, 0) gets Up.
            if (spawn.Y == 0) return Direction.Up;
            if (spawn.Y == Map.Height - 1) return Direction.Down;
            if (spawn.X == 0) return Direction.Right;
            return Direction.Left;
        }

        /// <summary>
        /// Every state change is reported by appending here; nothing in this class removes entries.
        /// </summary>
        private void Emit(SimEvent e) { Events.Add(e); }

        private void Emit(SimEventType type, GridPos pos, int playerId = -1, int modelId = -1, int bombId = -1)
        {
            Events.Add(new SimEvent { Type = type, Pos = pos, PlayerId = playerId, ModelId = modelId, BombId = bombId });
        }
    }
}
