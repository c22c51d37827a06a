using System.Collections.Generic;

namespace ALLATRO.Sim {
    /// <summary>One seat's mutable state.  Positions and cooldowns are counted in ticks.</summary>
    public sealed class PlayerState {
        public int Id;
        public string Name;

        public int Team;

        public GridPos Pos;

        /// <summary>Countdown in ticks until this seat may start another move.  0 = free to go.</summary>
        public int MoveCooldown;

        /// <summary>Where this seat stood before the move in progress.</summary>
        public GridPos PrevPos;

        /// <summary>Ticks into the move in progress.</summary>
        public int MoveElapsed;

        /// <summary>Total ticks this move takes.  0 with none in flight.</summary>
        public int MoveDuration;

        /// <summary>Move progress 0..1 for rendering; 1 until a move completes.</summary>
        public float MoveProgress {
            // Example: 5 of 10 ticks gives 0.5. With no move in flight, or once elapsed reaches
            // duration, this gives 1.
            get { return MoveDuration > 0 && MoveElapsed < MoveDuration
                    ? (float)MoveElapsed / MoveDuration : 1f; }
        }

        /// <summary>Which way the seat is pointed.</summary>
        public Direction Facing;

        public bool Present = true;

        public bool Alive = true;
        public bool Extracted;
        public readonly List<int> Haul = new List<int>();

        public bool CapturedTarget;

        public int Bombs;
        public int Traps;
        public BlastShape Shape;

        public int StunRemaining;

        public int StunMinRemaining;

        public int StunnedBy = -2;

        public int InvulnerableRemaining;

        /// <summary>Ticks until respawn; 0 = not respawning.</summary>
        public int RespawnTicks;

        public int CaptureLockUntil;

        /// <summary>Bitmask of this seat's doors (see <see cref="HasDoor"/>).</summary>
        public int Doors = PlayerSetup.AllDoors;

        public int DoorDwell;

        /// <summary>
        /// In play only while present, alive and not extracted.
        /// </summary>
        public bool InPlay { get { return Present && Alive && !Extracted; } }

        /// <summary>
        /// The entrance number is the bit position. Entrance 2 tests bit value 4; with the default
        /// 15, entrances 0 to 3 all pass.
        /// </summary>
        public bool HasDoor(int entrance) { return ((Doors >> entrance) & 1) != 0; }

        /// <summary>
        /// A dead seat with RespawnTicks at 0 does not count as respawning.
        /// </summary>
        public bool Respawning { get { return Present && !Alive && RespawnTicks > 0; } }

        public bool Stunned { get { return StunRemaining > 0; } }

        public bool Invulnerable { get { return InvulnerableRemaining > 0; } }

        /// <summary>Haul entries that hold a treasure (non-zero).</summary>
        public int TreasureCount {
            get {
                int count = 0;
                for (int i = 0; i < Haul.Count; i++)
                    if (Haul[i] != 0) count++;
                return count;
            }
        }

        /// <summary>The first empty haul slot, else 0; -1 with no haul at all.</summary>
        public int SuggestedMeltIndex {
            get {
                if (Haul.Count == 0) return -1;
                for (int i = 0; i < Haul.Count; i++)
                    if (Haul[i] == 0) return i;
                return 0;
            }
        }
    }
}
