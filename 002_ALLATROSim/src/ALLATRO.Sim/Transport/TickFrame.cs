using System.Collections.Generic;

namespace ALLATRO.Sim.Transport {
// One host step as every client sees it. Leaves/Joins mirror the roster
// changes the host applied on that step.
public sealed class TickFrame {
	public int Tick;
	public bool StartRound;          // host is starting a round this step
	public PlayerCommand[] Commands; // one per seat
	public ulong Hash;               // host-side state hash after this Tick
	public List<SeatLeave> Leaves;
	public List<SeatJoin> Joins;

	// When the frame arrived, stamped by the receiver.
	public long ArrivedAtMs;
	public int Welcome;

	/// <summary>
	/// Null and empty lists both mean no roster change.
	/// </summary>
	public bool HasRosterChange { get { return (Leaves != null && Leaves.Count > 0) || (Joins != null && Joins.Count > 0); } }

	// A shallow copy per receiver, so each may carry its own Welcome; the
	// command array and the leaves/joins lists stay shared — a frame is only
	// ever read from after construction.
	public TickFrame CopyFor(int welcome) {
		TickFrame frame = (TickFrame)MemberwiseClone();
		frame.Welcome = welcome;
		return frame;
	}
}

// Everything a remote client needs to rebuild the host's match before
// running a single tick.
public sealed class MatchSetup {
	public string MapName;
	public string MapText;
	public RuleSet Rules;
	// Players' choices in seat order.
	public List<PlayerSetup> Seats;
	public int ConfigVersion;
	public CameraMode Camera;
	public int DwellDoors;                 // 0-15 (Match.DwellDoorMask)
	public int ShuffleInTicks;
	public byte[] Snapshot;                // MatchSnapshot.Write
	public int Welcome;
	public int WelcomeSeat = -1;

	public Match CreateMatch() {
		// Masking keeps only door bits that exist.
		return new Match(MapDefinition.Parse(MapText, MapName), Rules, Seats) { DwellDoorMask = DwellDoors & PlayerSetup.AllDoors };
	}

	public MatchSetup Copy() {
		// Rules, Seats and Snapshot stay shared with the source, so a copy must replace them
		// rather than modify them.
		return (MatchSetup)MemberwiseClone();
	}
}
}
