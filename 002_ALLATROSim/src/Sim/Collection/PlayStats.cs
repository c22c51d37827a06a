using System;
using System.Globalization;

namespace ALLATRO.Sim.Collection
{
	/// <summary>
	/// Lifetime counters of how one player plays, with a binary form and a key=value text form.
	/// </summary>
	public sealed class PlayStats
	{
		/// <summary>Layout 1: eight 32-bit counters, a signed suit byte, the run's ranks as 16 bits and the crates as 32 bits.</summary>
		public const byte FormatVersion = 1;

		/// <summary>Lifetime counters; a death resets only the seam streak and the current suit run.</summary>
		public int Captures;
		public int JokerCaptures;
		public int Deaths;
		public int Seams;
		public int SeamStreak;
		public int BestSeamStreak;
		public int Trapped;
		public int CleanSuitRuns;

		/// <summary>The suit the current run is walked in, or -1 when there is none.</summary>
		public int RunSuit = -1;
		public int RunRanks;

		/// <summary>Ranks one to thirteen, one bit each.</summary>
		public const int AllRanks = (1 << 14) - 2;

		/// <summary>How many ranks of the current run have been walked.</summary>
		public int RunLength { get { return BitCount(RunRanks); } }

		public void OnCaptured(Card card)
		{
			Captures++;
			if (card.IsJoker) JokerCaptures++;
		}

		/// <summary>A death ends the seam streak and the suit run.</summary>
		public void OnDied()
		{
			Deaths++;
			SeamStreak = 0;
			RunSuit = -1;
			RunRanks = 0;
		}

		public void OnSeam()
		{
			Seams++;
			SeamStreak++;
			// The best is raised as the streak grows, so a death clears the streak but keeps the
			// best.
			if (SeamStreak > BestSeamStreak) BestSeamStreak = SeamStreak;
		}

		public void OnTrapped()
		{
			Trapped++;
		}

		/// <summary>One card of the board reached.</summary>
		public void OnArrived(Card card)
		{
			if (card.IsJoker) return; // jokers belong to no suit run
			// A change of suit starts the run over and drops the ranks walked so far.
			if (RunSuit != (byte) card.Suit)
			{
				RunSuit = (byte) card.Suit;
				RunRanks = 0;
			}
			RunRanks |= 1 << card.Rank;
			// Only a walk that has set every bit from one to thirteen in one suit counts. Walking
			// a rank twice sets the same bit, so it adds nothing.
			if (RunRanks == AllRanks)
			{
				CleanSuitRuns++;
				// A finished run counts once, then clears, so the next card starts a fresh run.
				RunRanks = 0;
				RunSuit = -1;
			}
		}

		/// <summary>Supply crates earned.</summary>
		public int Crates;

		public void OnCrates(int count)
		{
			Crates += count;
		}

		public void Serialize(System.IO.BinaryWriter w)
		{
			if (w == null) throw new ArgumentNullException("w");
			// The write order here must match the read order in Deserialize field for field; any
			// change to the layout needs a new FormatVersion.
			w.Write(FormatVersion);
			w.Write(Captures);
			w.Write(JokerCaptures);
			w.Write(Deaths);
			w.Write(Seams);
			w.Write(SeamStreak);
			w.Write(BestSeamStreak);
			w.Write(Trapped);
			w.Write(CleanSuitRuns);
			// The sbyte keeps the -1 of "no run" and reads back as -1. Suits fit in it as well.
			w.Write((sbyte) RunSuit);
			// Ranks use bits one to thirteen, so the mask fits in 16 bits. A full run is 0x3FFE
			// (16382).
			w.Write((ushort) RunRanks);
			w.Write(Crates);
		}

		public static PlayStats Deserialize(System.IO.BinaryReader r)
		{
			if (r == null) throw new ArgumentNullException("r");
			byte version = r.ReadByte();
			if (version != FormatVersion) throw new System.IO.InvalidDataException("play stats format " + version + " != " + FormatVersion);
			return new PlayStats
			{
				Captures = r.ReadInt32(),
				JokerCaptures = r.ReadInt32(),
				Deaths = r.ReadInt32(),
				Seams = r.ReadInt32(),
				SeamStreak = r.ReadInt32(),
				BestSeamStreak = r.ReadInt32(),
				Trapped = r.ReadInt32(),
				CleanSuitRuns = r.ReadInt32(),
				RunSuit = r.ReadSByte(),
				RunRanks = r.ReadUInt16(),
				Crates = r.ReadInt32()
			};
		}

		/// <summary>
		/// The counters as key=value tokens, so a new counter is one more key and an older save stays readable.
		/// </summary>
		public string ToText()
		{
			CultureInfo inv = CultureInfo.InvariantCulture;
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Append("captures=").Append(Captures.ToString(inv));
			sb.Append(" joker=").Append(JokerCaptures.ToString(inv));
			sb.Append(" deaths=").Append(Deaths.ToString(inv));
			sb.Append(" seams=").Append(Seams.ToString(inv));
			sb.Append(" streak=").Append(SeamStreak.ToString(inv));
			sb.Append(" best=").Append(BestSeamStreak.ToString(inv));
			sb.Append(" trapped=").Append(Trapped.ToString(inv));
			sb.Append(" runs=").Append(CleanSuitRuns.ToString(inv));
			// With no run under way the token is left out, and Parse then keeps RunSuit at -1 and
			// RunRanks at 0.
			if (RunSuit >= 0 && RunSuit < 4 && RunRanks != 0)
			{
				// The suit letter, then the ranks walked as numbers.
				sb.Append(" run=").Append(Card.SuitLetter((Suit) RunSuit)).Append(':');
				// This puts commas only between ranks, so ranks 1, 5 and 12 give "1,5,12".
				bool more = false;
				for (int rank = Card.Ace; rank <= Card.King; rank++)
					if ((RunRanks & (1 << rank)) != 0)
					{
						if (more) sb.Append(',');
						sb.Append(rank.ToString(inv));
						more = true;
					}
			}
			sb.Append(" crates=").Append(Crates.ToString(inv));
			return sb.ToString();
		}

		/// <summary>Reads the form <see cref="ToText"/> writes; null gives empty counters.</summary>
		public static PlayStats Parse(string text)
		{
			PlayStats stats = new PlayStats();
			if (text == null) return stats;
			// Empty entries are dropped, so runs of spaces are harmless. A missing key keeps its
			// default, and a repeated key takes the last value.
			foreach (string token in text.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
				stats.SetToken(token);
			return stats;
		}

		/// <summary>One <c>key=value</c> token into place; an unknown key or a bad value throws.</summary>
		public void SetToken(string token)
		{
			int eq = token.IndexOf('=');
			// This rejects a token with no '=' and one with an empty key.
			if (eq <= 0) throw new FormatException("stats token '" + token + "' wants key=value");
			string key = token.Substring(0, eq);
			string value = token.Substring(eq + 1);
			switch (key)
			{
				case "captures": Captures = Int(token, value); break;
				case "joker": JokerCaptures = Int(token, value); break;
				case "deaths": Deaths = Int(token, value); break;
				case "seams": Seams = Int(token, value); break;
				case "streak": SeamStreak = Int(token, value); break;
				case "best": BestSeamStreak = Int(token, value); break;
				case "trapped": Trapped = Int(token, value); break;
				case "runs": CleanSuitRuns = Int(token, value); break;
				case "crates": Crates = Int(token, value); break;
				case "run":
				{
					// One suit letter, then the ranks, the way ToText writes them.
					if (value.IndexOf(':') != 1) throw new FormatException("stats token '" + token + "' wants run=SUIT:r,r,...");
					Suit suit;
					switch (char.ToLowerInvariant(value[0]))
					{
						case 's': suit = Suit.Spades; break;
						case 'h': suit = Suit.Hearts; break;
						case 'd': suit = Suit.Diamonds; break;
						case 'c': suit = Suit.Clubs; break;
						default: throw new FormatException("stats token '" + token + "': unknown suit");
					}
					int mask = 0;
					string[] ranks = value.Substring(2).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
					for (int i = 0; i < ranks.Length; i++)
					{
						int rank = Int(token, ranks[i]);
						// The bounds keep the shift inside the ranks that ToText writes.
						if (rank < Card.Ace || rank > Card.King) throw new FormatException("stats token '" + token + "': rank " + rank + " out of range");
						mask |= 1 << rank;
					}
					RunSuit = (byte) suit;
					RunRanks = mask;
					break;
				}
				default:
					throw new FormatException("stats token '" + token + "': unknown key '" + key + "'");
			}
		}

		private static int Int(string token, string value)
		{
			int result;
			// A negative number is refused here as well as one that fails to parse.
			if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) || result < 0) throw new FormatException("stats token '" + token + "': bad number '" + value + "'");
			return result;
		}

		/// <summary>Whether every counter matches.</summary>
		public bool ContentEquals(PlayStats o)
		{
			// A null gives false.
			return o != null
				&& Captures == o.Captures && JokerCaptures == o.JokerCaptures && Deaths == o.Deaths
				&& Seams == o.Seams && SeamStreak == o.SeamStreak && BestSeamStreak == o.BestSeamStreak
				&& Trapped == o.Trapped && CleanSuitRuns == o.CleanSuitRuns
				&& RunSuit == o.RunSuit && RunRanks == o.RunRanks
				&& Crates == o.Crates;
		}

		private static int BitCount(int v)
		{
			int count = 0;
			// Each pass clears the lowest set bit, so 0b1010 takes two passes.
			while (v != 0) { v &= v - 1; count++; }
			return count;
		}
	}
}
