namespace ALLATRO.Sim {
    /// <summary>A lit fuse, on its owner's armed <see cref="BlastShape"/>.</summary>
    public sealed class BombState {
        public int Id;
        public GridPos Pos;
        public int Owner;
        public int Fuse;
        public BlastShape Shape;
        public Direction Facing;

        /// <summary>
        /// Marks a bomb that has already gone off.
        /// </summary>
        public bool Exploded;
    }
}
