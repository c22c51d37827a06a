/*
 * Immutable grid coordinate that compares and hashes by X and Y; Step moves one cell by the
 * direction's Dx and Dy.
 */
using System;

namespace ALLATRO.Sim
{
    /// <summary>Integer cell coordinate on the map grid.</summary>
    public readonly struct GridPos : IEquatable<GridPos>
    {
        public readonly int X;
        public readonly int Y;

        public GridPos(int x, int y) { X = x; Y = y; }

        /// <summary>
        /// Up adds 1 to Y and Down subtracts 1.
        /// </summary>
        public GridPos Step(Direction d) => new(X + d.Dx(), Y + d.Dy());

        public bool Equals(GridPos other) => X == other.X && Y == other.Y;
        public override bool Equals(object obj) => obj is GridPos p && Equals(p);
        /// <summary>
        /// Multiplying X by 397 before the XOR gives (1,2) and (2,1) different hashes.
        /// </summary>
        public override int GetHashCode() => unchecked(X * 397 ^ Y);
        public static bool operator ==(GridPos a, GridPos b) => a.Equals(b);
        public static bool operator !=(GridPos a, GridPos b) => !a.Equals(b);
        public override string ToString() => $"({X},{Y})";
    }
}
