namespace ALLATRO.Sim
{
    public enum Direction : byte { Up, Down, Left, Right }

    public static class DirectionExt
    {
        public static readonly Direction[] All = { Direction.Up, Direction.Down, Direction.Left, Direction.Right };
        public static int Dx(this Direction d) => d == Direction.Left ? -1 : d == Direction.Right ? 1 : 0;
        public static int Dy(this Direction d) => d == Direction.Up ? 1 : d == Direction.Down ? -1 : 0;
        public static Direction Opposite(this Direction d) => d switch
        {
            Direction.Up => Direction.Down,
            Direction.Down => Direction.Up,
            Direction.Left => Direction.Right,
            _ => Direction.Left,
        };

        /// <summary>
        /// 90 degrees anti-clockwise: Up turns to Left, Left to Down, Down to
        /// Right, Right to Up.
        /// </summary>
        public static Direction TurnLeft(this Direction d) => d switch
        {
            Direction.Up => Direction.Left,
            Direction.Left => Direction.Down,
            Direction.Down => Direction.Right,
            _ => Direction.Up,
        };

        /// <summary>
        /// 90 degrees clockwise: Up turns to Right, Right to Down, Down to
        /// Left, Left to Up.
        /// </summary>
        public static Direction TurnRight(this Direction d) => d switch
        {
            Direction.Up => Direction.Right,
            Direction.Right => Direction.Down,
            Direction.Down => Direction.Left,
            _ => Direction.Up,
        };
    }
}
