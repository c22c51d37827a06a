using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ALLATRO.Sim
{
    // Grows a map for a card and epoch (level): rings of boxes around the central target, then
    // boxes scattered in the card's style, loose traps, trap boxes and collectibles, with the four
    // entrances kept clear. Each layout is checked with MapAnalyzer against the rules and the
    // required bomb count.
    //
    // Styles:
    //   corridors , spades  : short wall segments on a lattice, mirrored both ways;
    //   maze      , hearts  : longer wall segments, mirrored left to right;
    //   open      , diamonds: single pillars, point-symmetric;
    //   organic   , clubs   : random blobs, no symmetry;
    //   halls     , jokers  : long wall segments, mirrored both ways.
    public static class MapGenerator
    {
        /// <summary>
        /// Attempts share one random stream, so raising this only adds layouts after the existing
        /// ones.
        /// </summary>
        public const int MaxAttempts = 512;

        // A deterministic seed per card and epoch.
        public static int Seed(Card card, int epoch)
        {
            // A cheap deterministic mix so different cards do not share a prefix of their stream.
            int h = card.Index * 1000003 + epoch * 7919 + 1;
            // The multiplications wrap around in the default unchecked context. The result may be
            // negative, which System.Random accepts as a seed.
            h = (h ^ (h >> 13)) * 0x5bd1e995;
            return h ^ (h >> 15);
        }

        public static string NameOf(Card card, int epoch)
        {
            // Invariant culture keeps the name the same whatever the machine's locale.
            return card.Code + "_e" + epoch.ToString(CultureInfo.InvariantCulture);
        }

        public static GeneratedMap Generate(Card card, int epoch, RuleSet rules)
        {
            WorldConfig config = WorldConfig.Default();
            // A null rule set keeps the default configuration's rules.
            if (rules != null) config.Rules = rules;
            return Generate(card, epoch, config);
        }

        // The sizing, budgets and bomb count come from the world configuration.
        public static GeneratedMap Generate(Card card, int epoch, WorldConfig config)
        {
            return Generate(card, epoch, config, null);
        }

        // Like the overload above, keeping the given cells free of boxes and traps. A null or
        // empty list is the plain generator.
        public static GeneratedMap Generate(Card card, int epoch, WorldConfig config,
                                            IList<GridPos> reserved)
        {
            LayoutKnobs knobs = LayoutKnobs.ForCard(card, config);
            RuleSet rules = config.Rules ?? RuleSet.Default;
            string header = "// " + card.ToString() + " epoch " + epoch + ": level "
                + WorldConfig.LevelNameOf(card) + " (tier " + LayoutKnobs.Tier(card) + "), "
                + knobs.Describe();
            return Generate(knobs, Seed(card, epoch), NameOf(card, epoch), header, rules, reserved);
        }

        public static GeneratedMap Generate(LayoutKnobs knobs, int seed, string name, string header,
                                            RuleSet rules)
        {
            return Generate(knobs, seed, name, header, rules, null);
        }

        // The same, keeping a set of grid cells free of boxes and traps (entrance cells and the
        // target are always kept free).
        public static GeneratedMap Generate(LayoutKnobs knobs, int seed, string name, string header,
                                            RuleSet rules, IList<GridPos> reserved)
        {
            GeneratedMap result;
            string why;
            if (!TryGenerate(knobs, seed, name, header, rules, reserved, out result, out why))
                throw new InvalidOperationException("MapGenerator: no valid layout for '" + name
                    + "' in " + MaxAttempts + " attempts; last failure: " + why);
            return result;
        }

        public static bool TryGenerate(LayoutKnobs knobs, int seed, string name, string header,
                                       RuleSet rules, out GeneratedMap result, out string failure)
        {
            return TryGenerate(knobs, seed, name, header, rules, null, out result, out failure);
        }

        // With reserved cells the bomb count may fall anywhere from 1 to MinBombs; without them
        // it must equal MinBombs.
        public static bool TryGenerate(LayoutKnobs knobs, int seed, string name, string header,
                                       RuleSet rules, IList<GridPos> reserved,
                                       out GeneratedMap result, out string failure)
        {
            if (knobs == null) throw new ArgumentNullException("knobs");
            rules = rules ?? RuleSet.Default;
            // An empty list counts as none, so the exact bomb count still applies.
            bool pinCells = reserved != null && reserved.Count > 0;
            failure = "not attempted";
            result = null;
            // Each ring beyond the first bomb takes its own width from 1..MaxRings, so MinBombs -
            // 1 may not exceed MaxRings. PlaceRings draws distinct widths from a pool of that size
            // and relies on this.
            if (knobs.MinBombs - 1 > LayoutKnobs.MaxRings(knobs.Width, knobs.Height))
            {
                failure = "MinBombs " + knobs.MinBombs + " does not fit a " + knobs.Width + "x"
                    + knobs.Height + " board";
                return false;
            }
            if (knobs.Crates < 0)
            {
                failure = "more collectibles and trap kits than boxes";
                return false;
            }
            // One generator serves all attempts, so each attempt continues the same stream. The
            // same knobs, seed and reserved cells always give the same map and the same attempt
            // number.
            System.Random rng = new System.Random(seed);
            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                // Each attempt starts from an empty grid.
                Builder b = new Builder(knobs, rng, pinCells ? reserved : null);
                string mapText;
                if (!b.Build(out mapText, out failure)) continue;
                // The header records seed and attempt, so the layout can be rebuilt from its text.
                string body = (header != null ? header + " | seed " + seed + " attempt " + attempt + "\n" : "")
                              + mapText;
                MapDefinition map;
                try
                {
                    map = MapDefinition.Parse(body, name);
                }
                catch (FormatException e)
                {
                    failure = "parse: " + e.Message; continue;
                }
                if (map.BoxCount != knobs.Boxes) { failure = "box count " + map.BoxCount + " != " + knobs.Boxes; continue; }
                string verdict;
                if (!MapAnalyzer.IsWithinBudget(map, rules, out verdict)) { failure = verdict; continue; }
                int bombs = MapAnalyzer.MinBombsToTarget(map);
                // Put leaves reserved floor cells empty, so a ring crossing a reserved cell has a
                // gap and the target may take fewer bombs. That is why pinned layouts accept any
                // count from 1 to MinBombs.
                if (pinCells ? (bombs > knobs.MinBombs || bombs < 1)
                             : (bombs != knobs.MinBombs))
                {
                    failure = "min bombs " + bombs + " != " + knobs.MinBombs; continue;
                }
                result = new GeneratedMap
                {
                    Map = map,
                    Knobs = knobs,
                    Text = body,
                    Seed = seed,
                    Attempts = attempt,
                    Verdict = verdict,
                    EntranceCosts = MapAnalyzer.EntranceCosts(map, rules)
                };
                failure = null;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Both yields up to four images of a cell, MirrorX and Point up to two.
        /// </summary>
        private enum Symmetry { None, MirrorX, Point, Both }

        private sealed class Builder
        {
            private const char Floor = '.', Box = '#', Trap = 'x', Target = 'T';

            private readonly LayoutKnobs _k;
            private readonly Random _rng;
            private readonly int _w, _h;
            private readonly char[,] _g;       // grid [x, y]
            private readonly bool[,] _reserved;
            private readonly GridPos _c;
            private readonly Symmetry _sym;
            private readonly bool _noBlocks;
            private int _boxes;

            private readonly GridPos[] _gates = new GridPos[4]; // N, S, W, E
            private readonly List<GridPos> _shape = new List<GridPos>();
            private readonly List<GridPos> _group = new List<GridPos>();
            private readonly List<GridPos> _images = new List<GridPos>();

            public Builder(LayoutKnobs k, Random rng, IList<GridPos> reserved)
            {
                _k = k;
                _rng = rng;
                _w = k.Width;
                _h = k.Height;
                _g = new char[_w, _h];
                _reserved = new bool[_w, _h];
                _c = new GridPos(_w / 2, _h / 2);
                for (int x = 0; x < _w; x++)
                    for (int y = 0; y < _h; y++)
                        _g[x, y] = Floor;
                // The four entrances in the middle of each side: the entrance cell and the cell
                // just inside it are reserved so nothing lands on either.
                _gates[0] = new GridPos(_w / 2, _h - 1);
                _gates[1] = new GridPos(_w / 2, 0);
                _gates[2] = new GridPos(0, _h / 2);
                _gates[3] = new GridPos(_w - 1, _h / 2);
                Reserve(_gates[0]);
                Reserve(new GridPos(_w / 2, _h - 2));
                Reserve(_gates[1]);
                Reserve(new GridPos(_w / 2, 1));
                Reserve(_gates[2]);
                Reserve(new GridPos(1, _h / 2));
                Reserve(_gates[3]);
                Reserve(new GridPos(_w - 2, _h / 2));
                Reserve(_c);
                _g[_c.X, _c.Y] = Target;
                if (reserved != null)
                    for (int i = 0; i < reserved.Count; i++)
                        if (InBounds(reserved[i].X, reserved[i].Y) && reserved[i] != _c)
                            Reserve(reserved[i]);

                switch (k.Style)
                {
                    case LayoutStyle.Corridors: _sym = Symmetry.Both; _noBlocks = true; break;
                    case LayoutStyle.Maze: _sym = Symmetry.MirrorX; _noBlocks = true; break;
                    case LayoutStyle.Open: _sym = Symmetry.Point; _noBlocks = true; break;
                    case LayoutStyle.Halls: _sym = Symmetry.Both; _noBlocks = true; break;
                    // Only organic layouts may contain 2x2 blocks of boxes.
                    default: _sym = Symmetry.None; _noBlocks = false; break; // organic: the blobs
                }
            }

            private void Reserve(GridPos p) { _reserved[p.X, p.Y] = true; }
            private bool InBounds(int x, int y) { return x >= 0 && x < _w && y >= 0 && y < _h; }
            private bool Free(int x, int y) { return InBounds(x, y) && _g[x, y] == Floor && !_reserved[x, y]; }
            private bool Free(GridPos p) { return Free(p.X, p.Y); }
            private bool IsBox(int x, int y) { return InBounds(x, y) && _g[x, y] == Box; }

            public bool Build(out string text, out string failure)
            {
                text = null;
                PlaceRings();
                if (!ScatterBoxes())
                {
                    failure = "could not place " + (_k.Boxes - _boxes) + " more boxes";
                    return false;
                }
                if (!PlaceTraps())
                {
                    failure = "could not place traps";
                    return false;
                }
                text = Render();
                failure = null;
                return true;
            }

            // Concentric rings of boxes around the target, one for each bomb beyond the first.
            // The ring widths are drawn at random from 1..MaxRings so that the rings cost no more
            // than three fifths of the boxes (falling back to 1, 2, 3, ...). Rings are diamonds;
            // for the open and hall styles the outermost one is a square when the boxes allow.
            private void PlaceRings()
            {
                int rings = _k.MinBombs - 1;
                if (rings <= 0) return;
                int maxD = LayoutKnobs.MaxRings(_w, _h);
                // Integer arithmetic: 40 boxes give a ring budget of 24.
                int ringBudget = _k.Boxes * 3 / 5;
                bool halfOnly = _k.Style == LayoutStyle.Open || _k.Style == LayoutStyle.Halls;
                List<int> widths = new List<int>();
                // Up to 24 random draws are tried. The fallback 1, 2, 3, ... is used even when it
                // goes over the budget.
                for (int attempt = 0; attempt < 24 && widths.Count == 0; attempt++)
                {
                    List<int> pool = new List<int>(); // distinct widths 1..maxD
                    for (int r = 1; r <= maxD; r++) pool.Add(r);
                    int spent = 0;
                    for (int i = 0; i < rings; i++)
                    {
                        // Removing the drawn width keeps the widths distinct, so no two rings
                        // share cells.
                        int idx = _rng.Next(pool.Count);
                        widths.Add(pool[idx]);
                        // A diamond ring of width d has 4d cells, 12 for d = 3. Reserved cells can
                        // make it cost less, never more.
                        spent += 4 * pool[idx];
                        pool.RemoveAt(idx);
                    }
                    if (spent > ringBudget) widths.Clear();
                }
                if (widths.Count == 0)
                    for (int r = 1; r <= rings; r++) widths.Add(r);
                // Sorting puts the outermost ring last, which the square and the bulge rely on.
                widths.Sort();
                for (int i = 0; i < widths.Count; i++)
                {
                    int d = widths[i];
                    // A square ring of width d has 8d cells. _boxes already counts the inner
                    // rings, so the square is used only while everything placed so far stays
                    // within the budget.
                    bool square = halfOnly && i == widths.Count - 1 && _boxes + 8 * d <= ringBudget;
                    for (int x = _c.X - d; x <= _c.X + d; x++)
                        for (int y = _c.Y - d; y <= _c.Y + d; y++)
                        {
                            int dx = Math.Abs(x - _c.X), dy = Math.Abs(y - _c.Y);
                            bool onRing = square ? Math.Max(dx, dy) == d : (dx + dy == d);
                            if (onRing) Put(x, y);
                        }
                }
                // Organic maps get a jagged outer ring when there is room beyond it.
                int outerD = widths[widths.Count - 1];
                if (_k.Style == LayoutStyle.Organic && outerD + 1 <= maxD) Bulge(outerD);
            }

            // Pushes random cells of the diamond ring of width d one step outwards, into the two
            // cells beside them.
            private void Bulge(int d)
            {
                for (int x = _c.X - d; x <= _c.X + d; x++)
                    for (int y = _c.Y - d; y <= _c.Y + d; y++)
                    {
                        int dx = x - _c.X, dy = y - _c.Y;
                        // dx != 0 && dy != 0: never on an axis through the target.
                        if (dx != 0 && dy != 0 && Math.Abs(dx) + Math.Abs(dy) == d && _rng.Next(3) == 0)
                        {
                            int sx = Math.Sign(dx), sy = Math.Sign(dy);
                            if (Free(x + sx, y) && Free(x, y + sy))
                            {
                                // One box leaves the ring and two are added, so each bulge raises
                                // the count by one. The new boxes lie at distance d + 1, so this
                                // loop never picks them again.
                                _g[x, y] = Floor;
                                _boxes--;
                                Put(x + sx, y);
                                Put(x, y + sy);
                            }
                        }
                    }
            }

            // A box on the cell unless there is one already or the cell is reserved floor.
            private void Put(int x, int y)
            {
                // Cells that already hold a box are not counted twice.
                if (_g[x, y] == Box) return;
                if (_reserved[x, y] && _g[x, y] == Floor) return;
                _g[x, y] = Box;
                _boxes++;
            }

            // Random shapes in the layout's style, placed with their symmetric images; the last
            // thousand tries drop the symmetry so that odd remainders can still be placed.
            private bool ScatterBoxes()
            {
                int tries = 0;
                while (_boxes < _k.Boxes && tries < 4000)
                {
                    tries++;
                    int remaining = _k.Boxes - _boxes;
                    GridPos start = new GridPos(_rng.Next(_w), _rng.Next(_h));
                    if (!Free(start)) continue;
                    _shape.Clear();
                    bool symmetric = tries < 3000;
                    // This is the most cells one shape cell can become under the symmetry, and
                    // span divides what is left by it so that a shape with its images tends to
                    // fit. For example, 10 boxes left under Both gives span 2.
                    int copies = !symmetric ? 1 : _sym == Symmetry.Both ? 4 : _sym == Symmetry.None ? 1 : 2;
                    int span = Math.Max(1, remaining / copies);
                    switch (_k.Style)
                    {
                        case LayoutStyle.Corridors:
                            // Next needs a positive bound, which the Math.Max(1, ...) on span
                            // guarantees. Corridor segments are 1 to 3 cells long.
                            if (!Segment(start, 1 + _rng.Next(Math.Min(3, span)), true, 1)) continue;
                            break;
                        case LayoutStyle.Maze:
                            // Lengths run from 2 to 5, shorter when few boxes are left.
                            if (!Segment(start, 2 + _rng.Next(Math.Min(4, Math.Max(1, span - 1))), false, 2)) continue;
                            break;
                        case LayoutStyle.Halls:
                            // Lengths run from 3 to 6, and a run cut short by an obstacle still
                            // passes with two cells.
                            if (!Segment(start, 3 + _rng.Next(Math.Min(4, Math.Max(1, span - 2))), false, 2)) continue;
                            break;
                        case LayoutStyle.Open:
                            // Pillars may touch other boxes only after 2000 tries.
                            if (!Pillar(start, tries < 2000)) continue;
                            break;
                        default:
                            // A blob never fails, but it can end with fewer cells than asked,
                            // since blocked steps are skipped.
                            Blob(start, 1 + _rng.Next(4));
                            break;
                    }
                    // A rejected group is retried from a new start, and the tries counter bounds
                    // the loop.
                    TryPlaceGroup(symmetric ? _sym : Symmetry.None, remaining);
                }
                // This is also false when the rings alone already exceed the box count.
                return _boxes == _k.Boxes;
            }

            // A straight run of free cells from start. On a lattice, vertical runs only start on
            // columns and horizontal runs only on rows an even distance from the target.
            private bool Segment(GridPos start, int length, bool lattice, int minLength)
            {
                bool vertical = _rng.Next(2) == 0;
                if (lattice)
                {
                    int offset = vertical ? Math.Abs(start.X - _c.X) : Math.Abs(start.Y - _c.Y);
                    // A vertical run keeps its column and a horizontal one its row, so checking
                    // the start cell keeps the whole run on the lattice.
                    if ((offset & 1) != 0) return false;
                }
                int dx = vertical ? 0 : 1, dy = vertical ? 1 : 0;
                if (_rng.Next(2) == 0) { dx = -dx; dy = -dy; }
                GridPos p = start;
                // The run stops at the first cell that is not free, so it may be shorter than
                // length. minLength rejects runs that end up too short.
                for (int i = 0; i < length && Free(p); i++)
                {
                    _shape.Add(p);
                    p = new GridPos(p.X + dx, p.Y + dy);
                }
                return _shape.Count >= minLength;
            }

            // A single box; when strict, only where no box touches it.
            private bool Pillar(GridPos p, bool strict)
            {
                if (strict)
                    foreach (Direction dir in DirectionExt.All)
                    {
                        GridPos n = p.Step(dir);
                        if (IsBox(n.X, n.Y)) return false;
                    }
                _shape.Add(p);
                return true;
            }

            // A random walk of up to size cells.
            private void Blob(GridPos start, int size)
            {
                _shape.Add(start);
                GridPos tip = start;
                for (int i = 1; i < size; i++)
                {
                    GridPos next = tip.Step(DirectionExt.All[_rng.Next(4)]);
                    if (!Free(next) || _shape.Contains(next)) continue;
                    _shape.Add(next);
                    tip = next;
                }
            }

            // The cell and its images under the symmetry, without duplicates.
            private void Images(GridPos p, Symmetry sym)
            {
                _images.Clear();
                _images.Add(p);
                // Mirroring maps x to w - 1 - x. On a width of 11, column 2 maps to 8 and column 5
                // to itself.
                GridPos mirrorX = new GridPos(_w - 1 - p.X, p.Y);
                GridPos mirrorY = new GridPos(p.X, _h - 1 - p.Y);
                GridPos point = new GridPos(_w - 1 - p.X, _h - 1 - p.Y);
                switch (sym)
                {
                    case Symmetry.MirrorX:
                        AddImage(mirrorX);
                        break;
                    case Symmetry.Point:
                        AddImage(point);
                        break;
                    case Symmetry.Both:
                        AddImage(mirrorX);
                        AddImage(mirrorY);
                        AddImage(point);
                        break;
                }
            }

            private void AddImage(GridPos q)
            {
                if (!_images.Contains(q)) _images.Add(q);
            }

            // Places the shape with all its images, or nothing: every cell must be free, the group
            // must fit the remaining count and, where blocks are not allowed, form no 2x2 block.
            private bool TryPlaceGroup(Symmetry sym, int remaining)
            {
                _group.Clear();
                foreach (GridPos cell in _shape)
                {
                    Images(cell, sym);
                    foreach (GridPos image in _images)
                    {
                        if (!Free(image)) return false;
                        // Shape cells can share an image, such as the middle column under MirrorX
                        // on an odd width, so duplicates are dropped.
                        if (!_group.Contains(image)) _group.Add(image);
                    }
                }
                // The count includes the images, so a placement never exceeds the requested
                // number.
                if (_group.Count == 0 || _group.Count > remaining) return false;
                // The boxes are written before the block test so that MakesBlock sees them, and
                // they are cleared again if any 2x2 block appears. Testing only the group's cells
                // is enough, because every new block has one of them as a corner.
                foreach (GridPos q in _group) _g[q.X, q.Y] = Box;
                if (_noBlocks)
                    foreach (GridPos q in _group)
                        if (MakesBlock(q.X, q.Y))
                        {
                            foreach (GridPos r in _group) _g[r.X, r.Y] = Floor;
                            return false;
                        }
                _boxes += _group.Count;
                return true;
            }

            // Whether the cell is part of a 2x2 square of boxes.
            private bool MakesBlock(int x, int y)
            {
                // The four 2x2 squares that have this cell as a corner.
                for (int ox = -1; ox <= 0; ox++)
                    for (int oy = -1; oy <= 0; oy++)
                    {
                        int left = x + ox, bottom = y + oy;
                        if (IsBox(left, bottom) && IsBox(left + 1, bottom)
                            && IsBox(left, bottom + 1) && IsBox(left + 1, bottom + 1))
                            return true;
                    }
                return false;
            }

            // Loose traps on free cells away from the entrances, seven times in ten beside a box
            // when such a cell is left.
            private bool PlaceTraps()
            {
                List<GridPos> open = new List<GridPos>();
                List<GridPos> besideBox = new List<GridPos>();
                for (int x = 0; x < _w; x++)
                    for (int y = 0; y < _h; y++)
                    {
                        // NearGate covers the 3x3 square around each entrance, which is wider than
                        // the reserved cells.
                        if (!Free(x, y) || NearGate(x, y)) continue;
                        GridPos p = new GridPos(x, y);
                        open.Add(p);
                        foreach (Direction dir in DirectionExt.All)
                        {
                            GridPos n = p.Step(dir);
                            if (IsBox(n.X, n.Y))
                            {
                                besideBox.Add(p);
                                break;
                            }
                        }
                    }
                for (int i = 0; i < _k.Traps; i++)
                {
                    List<GridPos> pool = besideBox.Count > 0 && _rng.Next(10) < 7 ? besideBox : open;
                    // Running out of candidate cells fails the whole attempt.
                    if (pool.Count == 0) return false;
                    GridPos q = pool[_rng.Next(pool.Count)];
                    _g[q.X, q.Y] = Trap;
                    // Removing the used cell from both lists keeps two traps off the same cell.
                    open.Remove(q);
                    besideBox.Remove(q);
                }
                return true;
            }

            private bool NearGate(int x, int y)
            {
                for (int i = 0; i < _gates.Length; i++)
                    if (Math.Abs(_gates[i].X - x) <= 1 && Math.Abs(_gates[i].Y - y) <= 1) return true;
                return false;
            }

            private string Render()
            {
                // Shuffle the boxes, then turn the first into trap boxes and the next into
                // collectibles, the first share of those as glass.
                List<GridPos> cells = new List<GridPos>();
                // The list is built in a fixed order and then shuffled, so the choice depends only
                // on the random stream.
                for (int y = _h - 1; y >= 0; y--)
                    for (int x = 0; x < _w; x++)
                        if (_g[x, y] == Box) cells.Add(new GridPos(x, y));
                for (int i = cells.Count - 1; i > 0; i--)
                {
                    int j = _rng.Next(i + 1);
                    GridPos t = cells[i];
                    cells[i] = cells[j];
                    cells[j] = t;
                }
                // This rounds to the nearest whole: 7 collectibles at 30 percent give (210 + 50) /
                // 100 = 2 glass.
                int glassCount = (_k.Collectibles * _k.GlassPercent + 50) / 100;
                int at = 0;
                // at carries on across both loops, so trap boxes and collectibles take different
                // boxes. Both loops stop early when the boxes run out.
                for (int i = 0; i < _k.TrapBoxes && at < cells.Count; i++, at++)
                    _g[cells[at].X, cells[at].Y] = 't'; // trap box
                for (int i = 0; i < _k.Collectibles && at < cells.Count; i++, at++)
                    _g[cells[at].X, cells[at].Y] = i < glassCount ? 'g' : 'o';
                StringBuilder sb = new StringBuilder();
                sb.Append(MapDefinition.SizeLine(_w, _h)).Append('\n');
                // Rows are written from y = h - 1 down, so the north entrance is on the first grid
                // line.
                for (int row = _h - 1; row >= 0; row--)
                {
                    for (int x = 0; x < _w; x++)
                    {
                        char ch = _g[x, row];
                        // Entrance cells are reserved, so no box or trap is ever placed on them.
                        if (ch == Floor && IsGate(x, row))
                            ch = 'E'; // entrance
                        sb.Append(ch);
                    }
                    sb.Append('\n');
                }
                return sb.ToString();
            }

            private bool IsGate(int x, int y)
            {
                for (int i = 0; i < _gates.Length; i++)
                    if (_gates[i].X == x && _gates[i].Y == y) return true;
                return false;
            }
        }
    }
}
