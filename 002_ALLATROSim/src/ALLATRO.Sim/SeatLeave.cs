/*
 * Records which seat left and the reason.
 */
namespace ALLATRO.Sim {
    public sealed class SeatLeave {
        public int Seat;
        public LeaveReason Reason;
    }
}
