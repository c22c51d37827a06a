using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ALLATRO.Sim
{
    // The playable map: an odd-by-odd grid of cells with exactly one target and four entrances,
    // one in the middle of each side. Because the size is odd, the centre cell is a real cell and
    // lies on the lines of all four entrances.
    public sealed class MapDefinition
    {
        // 11x11: 121 cells.
        public const int DefaultSize = 11;
        public const int MinSize = 5;

        // Model ids: filler boxes, the target box and trap boxes; collectibles are numbered from 1.
        public const int FillerModelId = 0;
        public const int AuthorModelId = 1000;
        public const int TrapBoxModelId = 2000;

        public readonly int Width;
        public readonly int Height;
        // [x, y]; y grows north.
        public readonly Cell[,] Cells;

        public GridPos Target;

        public int BoxCount;
        public int CollectibleCount;
        public int TrapCount;
        // Boxes that hold a trap kit rather than a collectible.
        public int TrapBoxCount;

        public string Name = "untitled";

        // N (top), S (bottom), W (left), E (right), in that order.
        public readonly List<GridPos> Entrances = new List<GridPos>();

        private MapDefinition(int width, int height, string name)
        {
            if (width < MinSize || height < MinSize || (width & 1) == 0 || (height & 1) == 0)
                throw new FormatException("Map '" + name + "': size must be odd and at least "
                    + MinSize + ", got " + width + "x" + height);
            Width = width;
            Height = height;
            Name = string.IsNullOrEmpty(name) ? "untitled" : name;
            Cells = new Cell[width, height];
            for (int x = 0; x < width; x++)
                for (int y = 0; y < height; y++)
                    Cells[x, y] = Cell.Empty(false);
            Entrances.Add(new GridPos(width / 2, height - 1)); // N
            Entrances.Add(new GridPos(width / 2, 0));          // S
            Entrances.Add(new GridPos(0, height / 2));         // W
            Entrances.Add(new GridPos(width - 1, height / 2)); // E
        }

        public GridPos Center { get { return new GridPos(Width / 2, Height / 2); } }
        public bool InBounds(GridPos p) { return p.X >= 0 && p.X < Width && p.Y >= 0 && p.Y < Height; }

        // Which way is "towards the centre" from entrance i.
        public Direction InwardDirection(int index)
        {
            GridPos e = Entrances[index];
            if (e.Y == 0) return Direction.Up;
            if (e.Y == Height - 1) return Direction.Down;
            if (e.X == 0) return Direction.Right;
            return Direction.Left;
        }

        // The cell just inside entrance i.
        public GridPos Approach(int index) { return Entrances[index].Step(InwardDirection(index)); }

        public bool IsEntranceApproach(GridPos p)
        {
            for (int i = 0; i < Entrances.Count; i++)
                if (Approach(i) == p) return true;
            return false;
        }

        // ----- Parsing -----
        //
        // Rows listed top (highest y) to bottom (y=0), left to right; blank lines and '//' lines
        // are skipped, surrounding whitespace and extra columns are ignored, and an optional size
        // line may come before the first row. The row count must match the height, and every map
        // must contain exactly one target.
        public static MapDefinition Parse(string text, string name)
        {
            if (text == null) throw new ArgumentNullException("text");
            string label = string.IsNullOrEmpty(name) ? "untitled" : name;
            List<string> rows = new List<string>();
            int width = DefaultSize, height = DefaultSize;
            bool sizeSeen = false;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("//")) continue;
                // A size line is allowed once, and only before the first row. Files without one are
                // 11x11.
                if (rows.Count == 0 && !sizeSeen && line.StartsWith("size", StringComparison.OrdinalIgnoreCase))
                {
                    ParseSize(line, label, out width, out height);
                    sizeSeen = true;
                    continue;
                }
                rows.Add(line);
            }
            if (rows.Count != height)
                throw new FormatException("Map '" + label + "' must have " + height + " rows, found " + rows.Count);

            MapDefinition map = new MapDefinition(width, height, label);
            int targetCount = 0;
            int nextModelId = 1;
            for (int row = 0; row < height; row++)
            {
                string line = rows[row];
                if (line.Length < width)
                    throw new FormatException("Map '" + label + "' row " + row + " must have " + width + " columns");
                int y = height - 1 - row;
                for (int x = 0; x < width; x++)
                {
                    ref Cell c = ref map.Cells[x, y];
                    switch (line[x])
                    {
                        case '.':
                            break;
                        case 'E':
                            // An entrance mark; the entrances are fixed and set up below.
                            break;
                        case '#':
                            c.Content = CellContent.Box;
                            c.ModelId = FillerModelId;
                            map.BoxCount++;
                            break;
                        case 'o':
                            c.Content = CellContent.Box;
                            c.ModelId = nextModelId++;
                            map.BoxCount++;
                            map.CollectibleCount++;
                            break;
                        case 'g':
                            // Glass: a transparent box holding a collectible.
                            c.Content = CellContent.Box;
                            c.Transparent = true;
                            c.ModelId = nextModelId++;
                            map.BoxCount++;
                            map.CollectibleCount++;
                            break;
                        case 't':
                            c.Content = CellContent.Box;
                            c.ModelId = TrapBoxModelId;
                            map.BoxCount++;
                            map.TrapBoxCount++;
                            break;
                        case 'T':
                            c.Content = CellContent.TargetBoxed;
                            c.Transparent = true;
                            c.ModelId = AuthorModelId;
                            map.Target = new GridPos(x, y);
                            targetCount++;
                            break;
                        case 'x':
                            c.Content = CellContent.Trap;
                            c.TrapOwner = -1;
                            map.TrapCount++;
                            break;
                        default:
                            throw new FormatException("Map '" + label + "': unknown symbol '" + line[x]
                                + "' at row " + row + " col " + x);
                    }
                }
            }
            if (targetCount != 1)
                throw new FormatException("Map '" + label + "' must contain exactly one target 'T', found " + targetCount);
            foreach (GridPos e in map.Entrances)
                map.Cells[e.X, e.Y] = Cell.Empty(true);
            return map;
        }

        // "size WxH" or "size N"; case-insensitive, with an optional ':' or '=' after the keyword.
        private static void ParseSize(string line, string label, out int width, out int height)
        {
            string value = line.Substring(4).Trim().TrimStart(':', '=').Trim().ToLowerInvariant();
            int split = value.IndexOfAny(new char[] { 'x', '*', ' ' });
            try
            {
                if (split < 0) { width = height = int.Parse(value, CultureInfo.InvariantCulture); }
                else
                {
                    width = int.Parse(value.Substring(0, split).Trim(), CultureInfo.InvariantCulture);
                    height = int.Parse(value.Substring(split + 1).Trim(), CultureInfo.InvariantCulture);
                }
            }
            catch (FormatException)
            {
                throw new FormatException("Map '" + label + "': cannot read size line '" + line + "' (want 'size WxH')");
            }
            // The size itself is validated (odd, at least 5) by the constructor.
        }

        // ----- Serialising -----
        //
        // Same format Parse reads back, except entrance cells are written as 'E' where they are
        // empty.
        public static string SizeLine(int width, int height)
        {
            return "size " + width + "x" + height;
        }

        public string ToText()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(SizeLine(Width, Height)).Append('\n');
            for (int i = 0; i < Height; i++)
            {
                int y = Height - 1 - i;
                for (int x = 0; x < Width; x++)
                    sb.Append(Symbol(Cells[x, y]));
                sb.Append('\n');
            }
            return sb.ToString();
        }

        // The symbols Parse reads.
        public static char Symbol(Cell c)
        {
            switch (c.Content)
            {
                case CellContent.Box:
                    if (c.ModelId == FillerModelId) return '#';
                    if (c.ModelId == TrapBoxModelId) return 't';
                    return c.Transparent ? 'g' : 'o';
                case CellContent.TargetBoxed: return 'T';
                case CellContent.Trap: return 'x';
                default: return c.IsEntrance ? 'E' : '.';
            }
        }

        // Names of the entrances, in the order of Entrances.
        public static readonly string[] EntranceNames = new string[] { "N", "S", "W", "E" };
    }
}
