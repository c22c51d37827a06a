using System;
using System.Collections.Generic;

namespace ALLATRO.Sim.Collection
{
	/// <summary>
	/// How the players rank against each other: four ladders over state the game already keeps.
	/// </summary>
	public static class Leaderboard
	{
		/// <summary>The four ladders, in the order the board draws its tabs and its save fields.</summary>
		public const int MetricCount = 4;

		/// <summary>How many rows the global board shows.</summary>
		public const int GlobalTop = 20;

		/// <summary>Silver counts one, gold four, a crystal sixteen.</summary>
		public const int SilverWeight = 1;
		public const int GoldWeight = 4;
		public const int CrystalWeight = 16;

		/// <summary>Thirteen fours of a kind, forty straight flushes and four full suits.</summary>
		public const int MaxHands = 57;

		/// <summary>Five in a row, from ace low up to ace high: ten per suit.</summary>
		public const int StraightFlushesPerSuit = 10;

		public static bool IsValid(LeaderboardMetric metric)
		{
			return (byte) metric < MetricCount;
		}

		public static bool IsValid(LeaderboardScope scope)
		{
			return scope == LeaderboardScope.Global || scope == LeaderboardScope.Friends || scope == LeaderboardScope.Self;
		}

		/// <summary>What makes a row worth drawing at all — a player who has touched nothing is not ranked.</summary>
		public static bool IsRanked(CollectionBook book)
		{
			return book != null && book.TotalCards + book.TotalFigurines > 0;
		}

		/// <summary>Distinct, as <see cref="Progress.DistinctCards"/> reports them.</summary>
		public static int Completion(CollectionBook book)
		{
			return book.DistinctCards;
		}

		/// <summary>Silver, gold and crystal copies of both kinds, weighted.</summary>
		public static int Rarity(CollectionBook book)
		{
			int score = 0;
			foreach (CollectionKind kind in new CollectionKind[] { CollectionKind.Card, CollectionKind.Figurine })
			{
				int[] per = book.CopiesPerGrade(kind);
				score += per[(int) MaterialGrade.Silver] * SilverWeight
					+ per[(int) MaterialGrade.Gold] * GoldWeight
					+ per[(int) MaterialGrade.Crystal] * CrystalWeight;
			}
			return score;
		}

		public static int FourOfAKinds(CollectionBook book)
		{
			return Achievements.FourOfAKindRanks(book).Count;
		}

		/// <summary>Five in a row, ace high or ace low, every way it can be in every suit.</summary>
		public static int StraightFlushes(CollectionBook book)
		{
			int count = 0;
			for (int suit = 0; suit < 4; suit++)
			{
				int mask = book.RankMask((Suit) suit);
				if ((mask & (1 << 1)) != 0) mask |= 1 << 14; // the ace also counts above the king
				for (int low = 1; low + 4 <= 14; low++)
				{
					int run = 31 << low;
					if ((mask & run) == run) count++;
				}
			}
			return count;
		}

		public static int FullSuits(CollectionBook book)
		{
			int count = 0;
			for (int suit = 0; suit < 4; suit++)
				if (book.SuitComplete((Suit) suit, MaterialGrade.Wood)) count++;
			return count;
		}

		public static int Hands(CollectionBook book)
		{
			return FourOfAKinds(book) + StraightFlushes(book) + FullSuits(book);
		}

		public static int ValueOf(LeaderboardMetric metric, CollectionBook book, PlayStats stats)
		{
			switch (metric)
			{
				case LeaderboardMetric.Completion: return Completion(book);
				case LeaderboardMetric.Rarity: return Rarity(book);
				case LeaderboardMetric.Captures: return stats == null ? 0 : stats.Captures;
				case LeaderboardMetric.Hands: return Hands(book);
				default: throw new ArgumentOutOfRangeException("metric");
			}
		}

		/// <summary>What decides it when the values are equal.</summary>
		public static int TieOf(LeaderboardMetric metric, CollectionBook book, PlayStats stats)
		{
			switch (metric)
			{
				case LeaderboardMetric.Completion: return book.DistinctFigurines;
				case LeaderboardMetric.Captures: return stats == null ? 0 : stats.JokerCaptures;
				case LeaderboardMetric.Rarity:
				case LeaderboardMetric.Hands: return Completion(book);
				default: throw new ArgumentOutOfRangeException("metric");
			}
		}

		/// <summary>
		/// Every ranked entry's row for one metric, best first.  Equal values and tie breakers go by
		/// name, ordinally; every row gets its own rank.
		/// </summary>
		public static List<LeaderboardRow> Rank(LeaderboardMetric metric, IEnumerable<LeaderboardEntry> accounts)
		{
			List<LeaderboardRow> rows = new List<LeaderboardRow>();
			foreach (LeaderboardEntry entry in accounts)
			{
				if (!IsRanked(entry.Book)) continue;
				rows.Add(new LeaderboardRow
				{
					Metric = metric,
					Name = entry.Name,
					Value = ValueOf(metric, entry.Book, entry.Stats),
					Tie = TieOf(metric, entry.Book, entry.Stats),
					LookHash = entry.LookHash
				});
			}
			rows.Sort(Compare);
			for (int i = 0; i < rows.Count; i++) rows[i].Rank = i + 1;
			return rows;
		}

		/// <summary>
		/// The rank of <paramref name="name"/> on every ladder into <paramref name="ranks"/>, zero for a
		/// ladder that does not hold the name.  Returns how many players are ranked.
		/// </summary>
		public static int RanksOf(IList<LeaderboardEntry> accounts, string name, int[] ranks)
		{
			int total = 0;
			for (int m = 0; m < MetricCount; m++)
			{
				List<LeaderboardRow> board = Rank((LeaderboardMetric) m, accounts);
				total = board.Count;
				int rank = 0;
				if (name != null)
					foreach (LeaderboardRow row in board)
						if (row.Name == name) { rank = row.Rank; break; }
				if (ranks != null && m < ranks.Length) ranks[m] = rank;
			}
			return total;
		}

		private static int Compare(LeaderboardRow a, LeaderboardRow b)
		{
			if (a.Value != b.Value) return b.Value.CompareTo(a.Value);
			if (a.Tie != b.Tie) return b.Tie.CompareTo(a.Tie);
			return string.CompareOrdinal(a.Name, b.Name);
		}

		/// <summary>Everything the screen draws for one (metric, scope). <paramref name="follows"/> and <paramref name="me"/> may be null for the global scope.</summary>
		public static LeaderboardPage Page(LeaderboardMetric metric, LeaderboardScope scope, IList<LeaderboardEntry> accounts, string me, ICollection<string> follows)
		{
			LeaderboardPage page = new LeaderboardPage { Metric = metric, Scope = scope };

			if (scope == LeaderboardScope.Self)
			{
				// The player's own row on every ladder, each in its own metric's number.
				for (int m = 0; m < MetricCount; m++)
				{
					List<LeaderboardRow> ranked = Rank((LeaderboardMetric) m, accounts);
					page.Total = ranked.Count;
					LeaderboardRow mine = RowOf((LeaderboardMetric) m, ranked, accounts, me);
					if (mine != null)
					{
						page.Rows.Add(mine);
						if (m == (int) metric) page.Me = mine;
					}
				}
				return page;
			}

			List<LeaderboardRow> board = Rank(metric, accounts);
			page.Total = board.Count;
			page.Me = RowOf(metric, board, accounts, me);

			if (scope == LeaderboardScope.Global)
			{
				for (int i = 0; i < board.Count && i < GlobalTop; i++) page.Rows.Add(board[i]);
				return page;
			}

			// Friends: the player and everyone they follow.
			HashSet<string> wanted = new HashSet<string>(StringComparer.Ordinal);
			if (me != null) wanted.Add(me);
			if (follows != null) foreach (string name in follows) wanted.Add(name);

			// Rows follow the ranked order, so whoever shares a value keeps the order Rank put them in.
			foreach (LeaderboardRow row in board)
				if (wanted.Remove(row.Name)) page.Rows.Add(row);

			// Names the board does not rank come last, by name, if they have an account at all.
			List<string> unmet = new List<string>(wanted);
			unmet.Sort(string.CompareOrdinal);
			foreach (string name in unmet)
			{
				LeaderboardRow row = RowOf(metric, board, accounts, name);
				if (row != null) page.Rows.Add(row);
			}
			return page;
		}

		/// <summary>The ranked row for <paramref name="name"/>, or an unranked one (rank zero) made from the player's account; null if there is neither.</summary>
		private static LeaderboardRow RowOf(LeaderboardMetric metric, List<LeaderboardRow> ranked, IList<LeaderboardEntry> accounts, string name)
		{
			if (name == null) return null;
			foreach (LeaderboardRow row in ranked)
				if (row.Name == name) return row;
			foreach (LeaderboardEntry entry in accounts)
				if (entry.Name == name)
					return new LeaderboardRow
					{
						Metric = metric,
						Rank = 0,
						Name = name,
						Value = entry.Book == null ? 0 : ValueOf(metric, entry.Book, entry.Stats),
						Tie = entry.Book == null ? 0 : TieOf(metric, entry.Book, entry.Stats),
						LookHash = entry.LookHash
					};
			return null;
		}
	}
}
