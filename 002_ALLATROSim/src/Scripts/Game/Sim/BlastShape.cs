namespace ALLATRO.Sim
{
    /// <summary>
    /// The shape of a bomb's blast: how many cells it reaches in each direction
    /// from the bomb, measured relative to the direction the bomb's owner was
    /// facing when the blast was set off.
    /// </summary>
    /// <remarks>
    /// "Forward" is the owner's facing, "left" is 90 degrees anti-clockwise,
    /// "right" is 90 degrees clockwise; <see cref="ReachIn"/> resolves them to
    /// absolute axis directions.
    /// </remarks>
    public readonly struct BlastShape
    {
        /// <summary>One cell in each cardinal direction.</summary>
        public static readonly BlastShape Cross = new("Cross", 1, 1, 1, 1);
        /// <summary>A long axis-aligned shot: two cells forward and two back, nothing sideways.</summary>
        public static readonly BlastShape Line = new("Line", 2, 2, 0, 0);
        /// <summary>A long forward-only shot: four cells forward, nothing elsewhere.</summary>
        public static readonly BlastShape Beam = new("Beam", 4, 0, 0, 0);

        /// <summary>The presets, in cycle order.</summary>
        public static readonly BlastShape[] Presets = { Cross, Line, Beam };

        public readonly string Name;
        public readonly int Forward;
        public readonly int Back;
        public readonly int Left;
        public readonly int Right;

        public BlastShape(string name, int forward, int back, int left, int right)
        {
            Name = name;
            Forward = forward;
            Back = back;
            Left = left;
            Right = right;
        }

        /// <summary>Arms added up.</summary>
        public int Total { get { return Forward + Back + Left + Right; } }

        /// <summary>
        /// How far this blast reaches along the absolute axis direction
        /// 'absolute', when the bomb's owner was facing 'facing'.
        /// </summary>
        public int ReachIn(Direction facing, Direction absolute)
        {
            if (absolute == facing) return Forward;
            if (absolute == facing.Opposite()) return Back;
            if (absolute == facing.TurnLeft()) return Left;
            return Right;
        }

        /// <summary>The preset after 'current', wrapping; an unknown shape gives Presets[0].</summary>
        public static BlastShape Next(BlastShape current)
        {
            for (int i = 0; i < Presets.Length; i++)
            {
                if (Presets[i].Name == current.Name) return Presets[(i + 1) % Presets.Length];
            }
            return Presets[0];
        }
    }
}
