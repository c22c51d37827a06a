using System.Collections.Generic;

namespace ALLATRO.Sim {
    /// <summary>One seat's setup, as a match takes it: defaulted so code sets only what it cares about.</summary>
    public sealed class PlayerSetup {
        public string Name = "Player";
        public int Team;
        public BlastShape Shape = BlastShape.Cross;

        public List<int> Items;

        public int Bombs = -1;
        public int Traps = -1;

        public BodyArchetype Body;

        /// <summary>
        /// 15 sets bits 0 to 3, so HasDoor is true for entrances 0 through 3.
        /// </summary>
        public const int AllDoors = 15;

        /// <summary>Bitmask of the doors the seat starts with.</summary>
        public int Doors = AllDoors;

        public int CaptureLockTicks;

        public bool Vacant;
    }
}
