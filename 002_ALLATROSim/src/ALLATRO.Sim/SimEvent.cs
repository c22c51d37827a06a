/*
 * One engine event; fields it leaves unset keep the sentinels -1 for player, bomb and model and -2
 * for owner.
 */
using System.Collections.Generic;

namespace ALLATRO.Sim {
    /// <summary>One engine happening.</summary>
    public sealed class SimEvent {
        public SimEventType Type;
        public int PlayerId = -1;
        public GridPos Pos;

        public List<GridPos> Cells;

        public int BombId = -1;
        public int OwnerId = -2;

        public int ModelId = -1;

        public ReleaseCause Cause;
        public RoundOutcome Outcome;
        public List<int> Items;
        public int Bombs;
        public int Traps;
        public LeaveReason Reason;
    }
}
