using System.Collections.Generic;
using System.Text;

namespace ALLATRO.Sim
{
    /// <summary>Static analysis of map difficulty: entrance routes, forced bombs, budgets.</summary>
    public static class MapAnalyzer
    {
        public const int Unreachable = int.MaxValue;

        /// <summary>Minimum number of box-bombs along any path from an entrance to the boxed target (BFS, 0-1 edges).</summary>
        public static int MinBombsToTarget(MapDefinition map)
        {
            int w = map.Width, h = map.Height;
            var dist = new int[w, h];
            for (int x = 0; x < w; x++)
            {
                for (int y = 0; y < h; y++)
                {
                    dist[x, y] = Unreachable;
                }
            }

            var dq = new LinkedList<GridPos>();
            foreach (var e in map.Entrances)
            {
                dist[e.X, e.Y] = 0;
                dq.AddFirst(e);
            }

            while (dq.Count > 0)
            {
                var p = dq.First!.Value;
                dq.RemoveFirst();
                int d = dist[p.X, p.Y];
                foreach (var dir in DirectionExt.All)
                {
                    var n = p.Step(dir);
                    if (!map.InBounds(n)) continue;
                    int w2 = BombCost(map.Cells[n.X, n.Y]);
                    int nd = d + w2;
                    if (nd < dist[n.X, n.Y])
                    {
                        dist[n.X, n.Y] = nd;
                        if (w2 == 0) dq.AddFirst(n);
                        else dq.AddLast(n);
                    }
                }
            }

            return dist[map.Target.X, map.Target.Y];
        }

        /// <summary>Tick cost of reaching the (boxed) target from each entrance under the rules; difficulty signal.</summary>
        public static int[] EntranceCosts(MapDefinition map, RuleSet rules)
        {
            var costs = new int[map.Entrances.Count];
            for (int i = 0; i < map.Entrances.Count; i++)
            {
                costs[i] = Dijkstra(map, rules, map.Entrances[i], map.Target);
            }
            return costs;
        }

        /// <summary>
        /// Fair-start checks: every entrance and the cell in front of it must be
        /// empty, no trap may lie within one cell of an entrance, and all
        /// entrances must be walk-connected without bombs. Returns false with a
        /// failure reason, or true with reason "OK".
        /// </summary>
        public static bool CheckEntrances(MapDefinition map, out string reason)
        {
            for (int i = 0; i < map.Entrances.Count; i++)
            {
                var e = map.Entrances[i];
                var front = map.Approach(i);
                if (map.Cells[e.X, e.Y].Content != CellContent.None)
                {
                    reason = $"Entrance {MapDefinition.EntranceNames[i]} {e} is occupied";
                    return false;
                }
                if (map.Cells[front.X, front.Y].Content != CellContent.None)
                {
                    reason = $"Cell in front of entrance {MapDefinition.EntranceNames[i]} {front} is occupied";
                    return false;
                }
                // No trap within one cell of an entrance.
                for (int dx = -1; dx <= 1; dx++)
                {
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        var neighbor = new GridPos(e.X + dx, e.Y + dy);
                        if (!map.InBounds(neighbor)) continue;
                        if (map.Cells[neighbor.X, neighbor.Y].Content == CellContent.Trap)
                        {
                            reason = $"Trap {neighbor} within one cell of entrance {MapDefinition.EntranceNames[i]}";
                            return false;
                        }
                    }
                }
            }

            int disconnected = FirstEntranceNotConnected(map);
            if (disconnected >= 0)
            {
                reason = $"Entrance {MapDefinition.EntranceNames[disconnected]} is not connected to entrance {MapDefinition.EntranceNames[0]} without bombs";
                return false;
            }
            reason = "OK";
            return true;
        }

        /// <summary>Index of the first entrance not walk-connected to entrance A (nothing occupied), or -1 when all connect.</summary>
        public static int FirstEntranceNotConnected(MapDefinition map)
        {
            var seen = new bool[map.Width, map.Height];
            var queue = new Queue<GridPos>();
            var first = map.Entrances[0];
            seen[first.X, first.Y] = true;
            queue.Enqueue(first);
            while (queue.Count > 0)
            {
                var p = queue.Dequeue();
                foreach (var d in DirectionExt.All)
                {
                    var n = p.Step(d);
                    if (map.InBounds(n) && !seen[n.X, n.Y] && map.Cells[n.X, n.Y].Content == CellContent.None)
                    {
                        seen[n.X, n.Y] = true;
                        queue.Enqueue(n);
                    }
                }
            }
            for (int i = 1; i < map.Entrances.Count; i++)
            {
                if (!seen[map.Entrances[i].X, map.Entrances[i].Y]) return i;
            }
            return -1;
        }

        /// <summary>
        /// Budget for a map: the 11x11 budget scaled to the map's area, rounded down.
        /// </summary>
        public static int ScaledBudget(int budgetFor11x11, MapDefinition map)
        {
            return ScaledBudget(budgetFor11x11, map.Width, map.Height);
        }

        public static int ScaledBudget(int budgetFor11x11, int width, int height)
        {
            return budgetFor11x11 * width * height / 121;
        }

        /// <summary>All budget checks; reason explains a failure, entrance costs otherwise.</summary>
        public static bool IsWithinBudget(MapDefinition map, RuleSet rules, out string reason)
        {
            if (!CheckEntrances(map, out string entranceReason))
            {
                reason = entranceReason;
                return false;
            }

            int boxBudget = ScaledBudget(rules.MaxBoxes, map);
            if (map.BoxCount > boxBudget)
            {
                reason = $"Too many boxes: {map.BoxCount} > {boxBudget}";
                return false;
            }
            int trapBudget = ScaledBudget(rules.MaxTraps, map);
            if (map.TrapCount > trapBudget)
            {
                reason = $"Too many traps: {map.TrapCount} > {trapBudget}";
                return false;
            }

            var costs = EntranceCosts(map, rules);
            int min = Unreachable, max = 0;
            foreach (var c in costs)
            {
                if (c < min) min = c;
                if (c > max) max = c;
            }
            if (min == Unreachable)
            {
                reason = "Target is unreachable";
                return false;
            }
            // The fastest entrance must reach the target within the clear limit.
            if (min > rules.MaxClearTicks)
            {
                reason = $"Best entrance needs {Seconds(min)}s; limit is {Seconds(rules.MaxClearTicks)}s";
                return false;
            }
            // The slowest entrance may trail the fastest by at most the allowed spread.
            if (max == Unreachable || max - min > rules.MaxEntranceSpreadTicks)
            {
                reason = $"Entrances unbalanced: {Describe(costs)} (spread {(max == Unreachable ? "--" : Seconds(max - min))}s > {Seconds(rules.MaxEntranceSpreadTicks)}s)";
                return false;
            }

            reason = $"OK: {Describe(costs)}, min bombs {MinBombsToTarget(map)}";
            return true;
        }

        public static string Describe(int[] costs)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < costs.Length; i++)
            {
                if (i > 0) sb.Append(' ');
                sb.Append(MapDefinition.EntranceNames[i]).Append(' ');
                sb.Append(costs[i] == Unreachable ? "--" : Seconds(costs[i]) + "s");
            }
            return sb.ToString();
        }

        static string Seconds(int ticks) => RuleSet.ToSeconds(ticks).ToString("0");

        /// <summary>
        /// Minimum ticks from 'from' to 'to' under the rules: stepping is cheap,
        /// crossing a box costs the fuse plus extra steps, traps slow.
        /// </summary>
        static int Dijkstra(MapDefinition map, RuleSet rules, GridPos from, GridPos to)
        {
            int w = map.Width, h = map.Height;
            var dist = new int[w, h];
            var done = new bool[w, h];
            for (int x = 0; x < w; x++)
            {
                for (int y = 0; y < h; y++)
                {
                    dist[x, y] = Unreachable;
                }
            }
            dist[from.X, from.Y] = 0;

            for (int _ = 0; _ < w * h; _++)
            {
                int best = Unreachable, bx = -1, by = -1;
                for (int x = 0; x < w; x++)
                {
                    for (int y = 0; y < h; y++)
                    {
                        if (!done[x, y] && dist[x, y] < best)
                        {
                            best = dist[x, y];
                            bx = x;
                            by = y;
                        }
                    }
                }
                if (bx < 0) break;
                done[bx, by] = true;
                if (bx == to.X && by == to.Y) return best;

                var p = new GridPos(bx, by);
                foreach (var d in DirectionExt.All)
                {
                    var n = p.Step(d);
                    if (!map.InBounds(n) || done[n.X, n.Y]) continue;
                    int nd = best + EnterCost(map.Cells[n.X, n.Y], rules);
                    if (nd < dist[n.X, n.Y]) dist[n.X, n.Y] = nd;
                }
            }
            return dist[to.X, to.Y];
        }

        static int EnterCost(Cell c, RuleSet rules)
        {
            switch (c.Content)
            {
                case CellContent.Box:
                case CellContent.TargetBoxed:
                    // a step, the fuse, then four more steps
                    return rules.StepTicks + rules.BombFuseTicks + 4 * rules.StepTicks;
                case CellContent.Trap:
                    return rules.StepTicks + rules.TrapStunTicks;
                default:
                    return rules.StepTicks;
            }
        }

        /// <summary>1 for a cell that must be bombed (a box or the boxed target), else 0.</summary>
        static int BombCost(Cell c)
        {
            return c.Content == CellContent.Box || c.Content == CellContent.TargetBoxed ? 1 : 0;
        }
    }
}
