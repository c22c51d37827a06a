/*
 * Holds one match's tunable rules as public fields, with times in seconds and amounts as counts.
 * Each tick property converts its time through ToTicks at 60 ticks per second on every read, so a
 * changed field takes effect at once. Clone gives a field-by-field copy, and Default gives a fresh
 * instance with the field initial values.
 */
using System;

namespace ALLATRO.Sim {
    /// <summary>One match's rules knobs.  Times are seconds; the integer tick members below are the
    /// same values at <see cref="TicksPerSecond"/>.</summary>
    public sealed class RuleSet {
        /// <summary>
        /// Every tick property and ToSeconds scale by this value.
        /// </summary>
        public const int TicksPerSecond = 60;

        public float CountdownTime = 3f;
        public float StepTime = 0.18f;
        public float BombFuse = 1f;
        public float TrapStun = 4f;
        public bool StruggleEnabled = true;
        public float StrugglePerTap = 0.3f;
        public float StunFloor = 1.5f;
        /// <summary>
        /// Defaults to 0, so TrapRearmTicks is 0 unless set.
        /// </summary>
        public float TrapRearmSeconds;
        public bool BlastOutAllowed = true;
        public bool ProximityHintEnabled;
        public float ProximityHintDelay = 0.25f;
        public float RestockSeconds = 30f;
        public float SpawnInvulnerability = 1f;
        public int StartBombs = 5;
        public int StartTraps = 1;

        public int BurnBombValue = 1;
        public int TrapKitValue = 1;

        public int MaxCarriedTraps = 3;

        public int MaxBoxes = 40;
        public int MaxTraps = 3;

        public float GateDwellSeconds = 2f;
        public float DoorDwellSeconds = 0.5f;

        public float RoundTime = 180f;

        public bool DropHaulOnDeath = false;

        public float MaxClearTime = 120f;
        public float MaxEntranceSpread = 10f;
        public float CaptureLockSeconds = 300f;
        public float RespawnSeconds = 3f;

        public ShapeAssignment Shapes;
        public int Seed;
        public bool WorldMode;

        /// <summary>
        /// StepTime 0.18 gives 10.8, which rounds to 11 ticks.
        /// </summary>
        public int StepTicks { get { return ToTicks(StepTime); } }
        public int BombFuseTicks { get { return ToTicks(BombFuse); } }
        public int TrapStunTicks { get { return ToTicks(TrapStun); } }
        public int StrugglePerTapTicks { get { return ToTicks(StrugglePerTap); } }
        public int StunFloorTicks { get { return ToTicks(StunFloor); } }
        public int TrapRearmTicks { get { return ToTicks(TrapRearmSeconds); } }
        public int RoundTicks { get { return ToTicks(RoundTime); } }
        public int CountdownTicks { get { return ToTicks(CountdownTime); } }
        public int SpawnInvulnerabilityTicks { get { return ToTicks(SpawnInvulnerability); } }
        public int MaxClearTicks { get { return ToTicks(MaxClearTime); } }
        public int MaxEntranceSpreadTicks { get { return ToTicks(MaxEntranceSpread); } }
        public int RestockTicks { get { return ToTicks(RestockSeconds); } }
        public int CaptureLockTicks { get { return ToTicks(CaptureLockSeconds); } }
        public int RespawnTicks { get { return ToTicks(RespawnSeconds); } }
        public int GateDwellTicks { get { return ToTicks(GateDwellSeconds); } }
        public int DoorDwellTicks { get { return ToTicks(DoorDwellSeconds); } }
        /// <summary>Seconds to ticks, rounded to the nearest tick; non-positive spends none.</summary>
        public static int ToTicks(float seconds) {
            // Multiplies in double and rounds halves away from zero: 0.25 s gives 15 ticks, and
            // 1/120 s gives 0.5, which becomes 1. Zero or negative gives 0.
            return seconds <= 0f ? 0 : (int)Math.Round(seconds * (double)TicksPerSecond, MidpointRounding.AwayFromZero);
        }

        /// <summary>Ticks to seconds at <see cref="TicksPerSecond"/>.</summary>
        public static float ToSeconds(int ticks) {
            // Exact for whole multiples: 90 ticks gives 1.5 seconds.
            return ticks / (float)TicksPerSecond;
        }

        /// <summary>The mechanics reference values.</summary>
        public static RuleSet Default { get { return new RuleSet(); } }

        public RuleSet Clone() {
            // Shallow field-by-field copy; number fields changed on the clone leave the original
            // untouched.
            return (RuleSet)MemberwiseClone();
        }
    }
}
