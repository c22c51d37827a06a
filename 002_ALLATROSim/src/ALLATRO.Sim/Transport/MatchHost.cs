using System;
using System.Collections.Generic;
using System.Text;
using ALLATRO.Sim.Collection;

namespace ALLATRO.Sim.Transport {
// Lock-step by tick number: every connected player's commands arrive tagged
// with the tick they apply on, and each Step runs exactly one tick. A seat
// with no command for that tick gets the default one and is counted as
// missing. A player who leaves keeps their seat held for ReserveTicks, and a
// returning client may reclaim it with its resume token.
//
// No transport: Receive and Step are plain method calls, so this whole
// path is testable in-process.
public sealed class MatchHost {
	// Commands aimed further ahead of the next tick than this are dropped:
	// a runaway or hostile client can't make the host hold an unbounded
	// future plan for itself.
	public const int DefaultMaxAheadTicks = 120;

	// Link reports go out every this many ticks.
	public const int LinkReportTicks = 60;

	private sealed class SeatState {
		public IHostClient Client;
		public string ClientName;
		public IBotDriver Bot;
		public readonly Dictionary<int, PlayerCommand> Pending = new Dictionary<int, PlayerCommand>();

		public int LastSlot;      // highest committed target tick
		// Lifetime link counters — never reset.
		public int Late;          // commands that arrived behind the tick stream and were clamped forward
		public int Dropped;       // commands too far ahead, ignored outright
		public int Missing;       // Step found no command and defaulted one

		// Per-report window, reset every LinkReportTicks.
		public int LateInWindow;
		public int MissingInWindow;
		public int CommandsInWindow;
		public int MinSlackInWindow = LinkReport.NoCommand;

		// Reconnect: a token minted at Join, echoed back by the client.
		// Held seats (no client) linger until HoldLeft runs out.
		public string ResumeToken;
		public bool Held;
		public int HoldLeft;
	}

	private static readonly System.Security.Cryptography.RandomNumberGenerator TokenSource =
		System.Security.Cryptography.RandomNumberGenerator.Create();

	// 32 hex chars from a cryptographic source.
	public static string NewResumeToken() {
		byte[] buf = new byte[16];
		TokenSource.GetBytes(buf);
		var sb = new StringBuilder(32);
		for (int i = 0; i < buf.Length; i++) sb.Append(buf[i].ToString("x2"));
		return sb.ToString();
	}
	// Ticks a seat stays held after its client leaves; 0 frees the seat at once.
	public int ReserveTicks;
	public int MaxAheadTicks = DefaultMaxAheadTicks;

	private readonly SeatState[] _seats;
	private readonly BodyArchetype[] _bodies;
	private readonly List<SeatLeave> _pendingLeaves = new List<SeatLeave>();
	private readonly List<SeatJoin> _pendingJoins = new List<SeatJoin>();

	public MatchSetup Setup { get; }
	public Match Match { get; }
	public int Resumes { get; private set; }
	public int HoldsExpired { get; private set; }
	public List<TickFrame> Log { get; } = new List<TickFrame>();

	public MatchHost(MatchSetup setup) {
		Setup = setup ?? throw new ArgumentNullException("setup");
		Match = setup.CreateMatch();
		_seats = new SeatState[Match.Players.Count];
		for (int i = 0; i < _seats.Length; i++) _seats[i] = new SeatState();
		_bodies = new BodyArchetype[_seats.Length];
		// A missing or null seat entry gets the standard body.
		for (int i = 0; i < _bodies.Length; i++)
			_bodies[i] = setup.Seats != null && i < setup.Seats.Count && setup.Seats[i] != null ? setup.Seats[i].Body : BodyArchetype.Standard;
	}

	public int Seats { get { return _seats.Length; } }
	public bool IsBot(int seat) { return _seats[seat].Bot != null; }
	public bool IsJoined(int seat) { return _seats[seat].Client != null; }
	/// <summary>
	/// Held seats are not open, so Join never takes a seat reserved for a returning player.
	/// </summary>
	public bool IsOpen(int seat) {
		return _seats[seat].Bot == null && _seats[seat].Client == null && !_seats[seat].Held;
	}
	public bool IsHeld(int seat) { return _seats[seat].Held; }
	public int HoldLeft(int seat) { return _seats[seat].Held ? _seats[seat].HoldLeft : 0; }
	public string ResumeTokenOf(int seat) { return _seats[seat].ResumeToken; }

	public int HeldCount {
		get {
			int n = 0;
			for (int i = 0; i < _seats.Length; i++) if (_seats[i].Held) n++;
			return n;
		}
	}

	public int JoinedCount {
		get {
			int n = 0;
			for (int i = 0; i < _seats.Length; i++) if (_seats[i].Client != null) n++;
			return n;
		}
	}

	public void SetBot(int seat, IBotDriver bot) { _seats[seat].Bot = bot; }

	// Applied on the next Step. `cellX`/`cellY` of -1 mean "no preference".
	public void QueueJoin(int seat, PlayerSetup setup, int entrance) { QueueJoin(seat, setup, entrance, -1, -1); }
	public void QueueJoin(int seat, PlayerSetup setup, int entrance, int cellX, int cellY) {
		if (setup == null) throw new ArgumentNullException("setup");
		if (seat < 0 || seat >= _seats.Length) throw new ArgumentOutOfRangeException("seat");
		_pendingJoins.Add(new SeatJoin { Seat = seat, Entrance = entrance, Setup = setup, CellX = cellX, CellY = cellY });
	}
	public void QueueLeave(int seat, LeaveReason reason) {
		if (seat < 0 || seat >= _seats.Length) throw new ArgumentOutOfRangeException("seat");
		_pendingLeaves.Add(new SeatLeave { Seat = seat, Reason = reason });
	}

	/// <summary>
	/// This checks presence in the match, not whether a client or bot is bound to the seat.
	/// </summary>
	public int FirstVacantSeat() {
		for (int i = 0; i < Match.Players.Count; i++) if (!Match.Players[i].Present) return i;
		return -1;
	}

	public int Join(IHostClient client, string name) { return Join(client, name, null); }
	public int Join(IHostClient client, string name, string resumeToken) {
		if (client == null) throw new ArgumentNullException("client");
		for (int i = 0; i < _seats.Length; i++) {
			SeatState s = _seats[i];
			if (!IsOpen(i)) continue;
			// A supplied token is kept as given, and a fresh one is minted otherwise.
			s.ResumeToken = string.IsNullOrEmpty(resumeToken) ? NewResumeToken() : resumeToken;
			Bind(s, client, name, i);
			return i;
		}
		int held = HeldCount;
		client.OnRejected("no free seat" + (held > 0 ? " (" + held + " held for a returning player)" : ""));
		return -1;
	}

	// Reclaims a held (or still connected) seat by its resume token; a stale
	// link on that seat is rejected in favour of the new one.
	public int Resume(IHostClient client, string name, string resumeToken) {
		if (client == null) throw new ArgumentNullException("client");
		if (string.IsNullOrEmpty(resumeToken)) return -1;
		for (int i = 0; i < _seats.Length; i++) {
			SeatState s = _seats[i];
			if (s.ResumeToken != resumeToken || s.Bot != null) continue;
			// Only a held or still-connected seat can be resumed.
			if (!s.Held && s.Client == null) continue;
			// The old link is unbound before it is told, so a Leave called from its rejection
			// callback no longer finds this seat. A link resuming its own seat is not rejected.
			if (s.Client != null && s.Client != client) {
				IHostClient old = s.Client;
				s.Client = null;
				old.OnRejected("replaced by a fresh link with this seat's resume token");
			}
			s.Held = false;
			s.HoldLeft = 0;
			Resumes++;
			Bind(s, client, name, i);
			return i;
		}
		return -1;
	}

	private void Bind(SeatState s, IHostClient client, string name, int seat) {
		s.Client = client;
		s.ClientName = name;
		// Pending commands and the window are reset on every bind, but the lifetime counters carry
		// across a resume.
		s.Pending.Clear();
		s.LastSlot = 0;
		ResetWindow(s);
		client.OnWelcome(WelcomeSetup(), seat, Match.TickCount, s.ResumeToken);
	}

	// The setup a joining client rebuilds the current match from.
	public MatchSetup WelcomeSetup() {
		// Copy is shallow, so Seats gets a new list rather than changing the host's own
		// Setup.Seats.
		MatchSetup setup = Setup.Copy();
		setup.Seats = new List<PlayerSetup>(_seats.Length);
		for (int i = 0; i < _seats.Length; i++) {
			PlayerState p = Match.Players[i];
			setup.Seats.Add(new PlayerSetup {
				Name = p.Name,
				Shape = Match.PickOf(i),
				Bombs = Match.SetupBombsOf(i),
				Traps = Match.SetupTrapsOf(i),
				Team = p.Team,
				Vacant = !p.Present,
				Items = new List<int>(p.Haul),
				Doors = p.Doors,
				CaptureLockTicks = p.CaptureLockUntil > Match.TickCount ? p.CaptureLockUntil - Match.TickCount : 0,
				Body = _bodies[i]
			});
		}
		setup.Snapshot = MatchSnapshot.Write(Match);
		setup.Welcome = 0;
		setup.WelcomeSeat = -1;
		return setup;
	}

	private static void ResetWindow(SeatState s) {
		s.LateInWindow = 0;
		s.MissingInWindow = 0;
		s.CommandsInWindow = 0;
		s.MinSlackInWindow = LinkReport.NoCommand;
	}

	public int Leave(IHostClient client) {
		for (int i = 0; i < _seats.Length; i++) {
			SeatState s = _seats[i];
			if (s.Client != client) continue;
			s.Client = null;
			s.Pending.Clear();
			// With no reserve, the token is cleared, so the seat can no longer be resumed.
			if (ReserveTicks > 0) {
				s.Held = true;
				s.HoldLeft = ReserveTicks;
			} else {
				s.ClientName = null;
				s.ResumeToken = null;
			}
			return i;
		}
		return -1;
	}

	public void ReleaseHold(int seat) {
		SeatState s = _seats[seat];
		if (!s.Held) return;
		s.Held = false;
		s.HoldLeft = 0;
		s.ClientName = null;
		s.ResumeToken = null;
	}

	public void Receive(int seat, int targetTick, PlayerCommand command) {
		SeatState s = _seats[seat];
		if (s.Client == null || s.Bot != null) return;
		// Negative slack means the command is behind the tick stream. It is recorded before the
		// drop check, so dropped commands still count toward CommandsInWindow and
		// MinSlackInWindow.
		int slack = targetTick - Match.NextTick;
		s.CommandsInWindow++;
		if (slack < s.MinSlackInWindow) s.MinSlackInWindow = slack;
		// A late command is moved onto the next tick rather than discarded, because Step only
		// looks up the exact tick it runs. With NextTick 100, a command for tick 97 lands on tick
		// 100 and counts as late.
		int slot = Math.Max(targetTick, Match.NextTick);
		if (slot != targetTick) {
			s.Late++;
			s.LateInWindow++;
		}
		// With MaxAheadTicks 120 and NextTick 100, tick 220 is accepted and tick 221 is dropped.
		if (slot - Match.NextTick > MaxAheadTicks) {
			s.Dropped++;
			return;
		}
		PlayerCommand earlier;
		// Two commands for one slot, such as two late ones clamped onto the same tick, are merged
		// so the second doesn't overwrite the first.
		if (s.Pending.TryGetValue(slot, out earlier)) command = InputPolicy.Merge(earlier, command);
		s.Pending[slot] = command;
		if (slot > s.LastSlot) s.LastSlot = slot;
	}

	public TickFrame Step(bool startRound = false) {
		Match.Events.Clear();
		List<SeatLeave> leaves = null;
		List<SeatJoin> joins = null;
		// The queues are copied and emptied so that calls made during this Step wait for the next
		// one. The lists stay null when nothing was queued.
		if (_pendingLeaves.Count > 0) {
			leaves = new List<SeatLeave>(_pendingLeaves);
			_pendingLeaves.Clear();
		}
		if (_pendingJoins.Count > 0) {
			joins = new List<SeatJoin>(_pendingJoins);
			_pendingJoins.Clear();
		}
		// The roster is applied before the round starts and before commands are gathered, so joins
		// and leaves already affect this tick.
		Match.ApplyRoster(leaves, joins);
		if (joins != null) {
			foreach (SeatJoin join in joins) {
				if (join.Seat >= 0 && join.Seat < _bodies.Length)
					_bodies[join.Seat] = join.Setup != null ? join.Setup.Body : BodyArchetype.Standard;
			}
		}
		if (startRound) Match.StartRound();

		int tick = Match.NextTick;
		var commands = new PlayerCommand[_seats.Length];
		for (int i = 0; i < _seats.Length; i++) {
			SeatState s = _seats[i];
			// The hold counts down before commands are gathered. With ReserveTicks 3, the seat is
			// released during the third Step after Leave.
			if (s.Held) {
				s.HoldLeft--;
				if (s.HoldLeft <= 0) {
					HoldsExpired++;
					ReleaseHold(i);
				}
			}
			if (s.Bot != null) {
				commands[i] = s.Bot.Think();
			} else if (s.Pending.TryGetValue(tick, out commands[i])) {
				s.Pending.Remove(tick);
			} else if (s.Client != null) {
				s.Missing++;
				s.MissingInWindow++;
			}
		}
		Match.Tick(commands);

		var frame = new TickFrame { Tick = tick, StartRound = startRound, Commands = commands, Hash = Match.StateHash(), Leaves = leaves, Joins = joins };
		Log.Add(frame);
		// The window counters are sent and reset together, once every LinkReportTicks.
		bool report = tick % LinkReportTicks == 0;
		for (int i = 0; i < _seats.Length; i++) {
			SeatState s = _seats[i];
			if (s.Client == null) continue;
			s.Client.OnFrame(frame);
			if (report) {
				s.Client.OnLinkReport(new LinkReport {
					Tick = tick, Late = s.Late, Missing = s.Missing, Dropped = s.Dropped,
					LateInWindow = s.LateInWindow, MissingInWindow = s.MissingInWindow,
					CommandsInWindow = s.CommandsInWindow, MinSlackInWindow = s.MinSlackInWindow
				});
				ResetWindow(s);
			}
		}
		return frame;
	}

	public string DescribeSeats() {
		var parts = new List<string>();
		for (int i = 0; i < _seats.Length; i++) {
			SeatState s = _seats[i];
			string who = s.Bot != null ? "bot"
				: s.Client != null ? "client '" + s.ClientName + "'"
				: s.Held ? "held for '" + s.ClientName + "' (" + (s.HoldLeft + LinkReportTicks - 1) / LinkReportTicks + " s left)"
				: "empty";
			parts.Add("seat " + i + ": " + who + (s.Bot == null ? " late=" + s.Late + " dropped=" + s.Dropped + " missing=" + s.Missing : ""));
		}
		return string.Join("; ", parts);
	}
}
}
