using ALLATRO.Sim;
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>Everything the HUD paints, in HUD terms.</summary>
    public sealed class HudModel
    {
        public string BoardLabel, BoardName;           // overview only
        public int BoardWidth, BoardHeight;            // for the minimap
        public bool WorldMode;                         // false = this is the lobby
        public bool Lobby;                             // true = no match running (not hosting, connecting, or connected)
        public MatchPhase Phase;
        public int RoundNumber;
        public float PhaseSeconds, RestockSeconds;
        public string GatesSummary;
        public int MinBombsToCentre;

        // Collectibles
        public int Boxes;                              // simulated supply, what's still there
        public int Collectibles;                       // live collectibles in the simulation
        public int Traps;                              // enemy traps visible on the board
        public int LibraryCount;                       // the library stock, loaded separately as prefabs
        public string ClockText;
        public bool CentreOnScreen;
        public Vector2 CentreScreenPos;
        public float CentreLockSeconds;                // zero when none is flashing
        public Vector2 CentreMarkPos;                  // where the centre marker floats
        // Big banner over the board, plus an optional smaller line under it.
        // BeginFrame clears these; the HUD recomputes them each refresh.
        public string Banner, BannerNote;
        public float BannerSecondsLeft;                // ticking countdown baked into the banner text
        public string Centre, CentreSub;

        // live model only:
        public int Tick, ServerTick, BehindTicks, InputDelayTicks;
        public bool Online, Desync;
        public int DesyncTick = -1;
        public string ConnectionState, CloseReason;
        // Connection glyph next to the sync line; the text fields here are its tooltip.
        public string LinkNote;
        public string LinkNoteSub;
        public int LinkBars = 3, LinkBehind;
        public float LinkRttMs = -1f;
        public float LinkJitterMs;
        public string LinkBarsText;
        public string LinkDescribe;
        public string SyncLine, CameraLine;            // debug overlay

        public int LocalSeat = -1;
        public readonly System.Collections.Generic.List<SeatRow> Seats = new System.Collections.Generic.List<SeatRow>();

        // Keys overlay, shown only when requested.
        public bool KeysShown;
        public string Keys1, Keys2;                    // key-cap text
        public float ShuffleInSeconds = -1f;           // -1 outside the recruit draw
        public int CentreWalkCells = -1;               // -1 when not known

        public readonly System.Collections.Generic.List<DoorRow> Doors = new System.Collections.Generic.List<DoorRow>();

        public sealed class SeatRow
        {
            public int Seat;
            public bool Present, Local;
            public bool Bot;
            public string Name;
            public Color Color;
            public int Team;
            public int Bombs, Traps, BagCount, Treasure;
            public string Shape;
            public bool Alive, Stunned, Shielded;
            public bool Extracted;
            public bool Captured;
            public int StunnedBy = -2;                 // -2 = unknown
            public float StateSeconds;
            public bool NoBombs;                       // rule prevents placing right now
            public bool MeltUrgent;
            public string MeltKey;
            public string MeltNext;
            public string StateText;
            public string Line;
        }

        public sealed class DoorRow
        {
            public int Door;
            public string Side;
            public int WalkCells = -1;
            public GridPos Cell;
            public string Target;
            public bool Usable;
            public bool Gate;
            public float DwellSeconds;
            public string DwellerName;
            public bool LocalDwelling;
            public float DwellFraction;
            public bool OnScreen;
            public Vector2 ScreenPos;
        }

        /// <summary>Called before filling each refresh: empties the rows and resets the
        /// per-frame banner, centre and link fields.</summary>
        public void BeginFrame()
        {
            Seats.Clear();
            Doors.Clear();
            Banner = BannerNote = Centre = CentreSub = LinkNote = LinkNoteSub = null;
            BannerSecondsLeft = 0;
            CentreWalkCells = -1;
            CentreOnScreen = false;
            CentreLockSeconds = 0;
            CentreMarkPos = Vector2.zero;
        }
    }
}
