/*
 * A seat joining at an entrance; HasCell needs both coordinates non-negative.
 */
namespace ALLATRO.Sim {
    public sealed class SeatJoin {
        public int Seat;
        public int Entrance;
        public int CellX = -1;
        public int CellY = -1;
        public PlayerSetup Setup;

        public bool HasCell { get { return CellX >= 0 && CellY >= 0; } }
    }
}
