using UnityEngine;

namespace ALLATRO.Game
{
    // Flat debug colours for sim entities.
    public static class Palette
    {
        public static readonly Color FloorA = new(0.30f, 0.32f, 0.36f);
        public static readonly Color FloorB = new(0.25f, 0.27f, 0.31f);
        public static readonly Color Entrance = new(0.20f, 0.55f, 0.35f);
        public static readonly Color GateZone = new(0.27f, 0.36f, 0.33f);

        // Box: an inviting warm wood -- a closed one is meant to be opened.
        public static readonly Color Box = new(0.62f, 0.45f, 0.25f);
        // Crate: a plain storage crate colour; same size as a Box, so the two read differently
        // only by colour.
        public static readonly Color Crate = new(0.50f, 0.36f, 0.20f);
        // Glass: a translucent block, and the Target Glass -- prize gold, not panic red.
        public static readonly Color Glass = new(0.55f, 0.85f, 1f, 0.30f);
        public static readonly Color TargetGlass = new(1f, 0.85f, 0.35f, 0.35f);
        public static readonly Color Target = new(1f, 0.78f, 0.10f);
        public static readonly Color Collectible = new(0.85f, 0.35f, 0.85f);
        // Melt: an open pool; amber, slightly see-through.
        public static readonly Color Melt = new(1f, 0.62f, 0.25f, 0.85f);
        // Trap: a thin danger slab on the floor -- dark red.
        public static readonly Color Trap = new(0.55f, 0.10f, 0.12f);
        // An author's trap: dull gold.
        public static readonly Color AuthorTrap = new(0.85f, 0.62f, 0.15f);
        // A disarmed trap: a flat grey slab.
        public static readonly Color TrapDisarmed = new(0.45f, 0.45f, 0.48f);
        // Pit: an open hole in the floor -- (almost) the floor colour, darker.
        public static readonly Color Pit = new(0.16f, 0.15f, 0.19f);
        // Bomb: dark grey ball, and its danger preview: a translucent orange overlay.
        public static readonly Color Bomb = new(0.10f, 0.10f, 0.12f);
        public static readonly Color Indicator = new(1f, 0.30f, 0.15f, 0.45f);
        // Cells within blast reach: a lighter orange than the indicator.
        public static readonly Color Blast = new(1f, 0.55f, 0.15f, 0.85f);
        // A stunned body: blue.
        public static readonly Color Stunned = new(0.35f, 0.55f, 1f);

        public static readonly Color[] Players =
        {
            new(0.20f, 0.70f, 1f), new(1f, 0.40f, 0.30f), new(0.40f, 0.90f, 0.40f),
            new(0.95f, 0.80f, 0.20f), new(0.70f, 0.45f, 1f), new(0.20f, 0.95f, 0.85f),
            new(1f, 0.45f, 0.80f), new(0.92f, 0.92f, 0.95f),
        };
    }
}
