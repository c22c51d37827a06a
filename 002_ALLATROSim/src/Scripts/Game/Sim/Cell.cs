namespace ALLATRO.Sim
{
    public struct Cell
    {
        public CellContent Content;
        public bool IsEntrance;
        /// <summary>Build a translucent/transparent cube instead of the usual material.</summary>
        public bool Transparent;
        /// <summary>-1 = default appearance; otherwise a model index.</summary>
        public int ModelId;
        /// <summary>Bomb on this cell, -1 none.</summary>
        public int BombId;
        /// <summary>Trap planter, -1 none.</summary>
        public int TrapOwner;
        /// <summary>Player held by the trap, -1 none.</summary>
        public int TrappedPlayer;
        /// <summary>Whether the trap has been revealed.</summary>
        public bool TrapRevealed;
        /// <summary>Ticks until the trap rearms, 0 armed.</summary>
        public int TrapRearm;

        public static Cell Empty(bool entrance = false) => new() { Content = CellContent.None, IsEntrance = entrance, Transparent = false, ModelId = -1, BombId = -1, TrapOwner = -1, TrappedPlayer = -1, TrapRevealed = false, TrapRearm = 0 };

        public bool IsWalkable => BombId < 0 && (Content == CellContent.None || Content == CellContent.Loot || Content == CellContent.Trap || Content == CellContent.TargetRevealed);
        public bool BlocksBlast => Content == CellContent.Box || Content == CellContent.TargetBoxed || Content == CellContent.TargetRevealed || Content == CellContent.Bomb || BombId >= 0;
    }
}
