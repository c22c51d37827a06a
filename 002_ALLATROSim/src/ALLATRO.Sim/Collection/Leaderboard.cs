using System.Collections.Generic;

namespace ALLATRO.Sim.Collection
{
    /// <summary>One ranked row of a leaderboard page: where a player
    /// stands on one metric, with the profile identity shown next to it —
    /// a name plus the profile face's look hash.</summary>
    public sealed class LeaderboardRow
    {
        public LeaderboardMetric Metric;
        /// <summary>1-based rank on the page's metric (0 = unranked).</summary>
        public int Rank;
        /// <summary>Display name.</summary>
        public string Name;
        /// <summary>The value the rank is about.</summary>
        public int Value;
        /// <summary>The tie-break value recorded for that row.</summary>
        public int Tie;
        /// <summary>The profile face's look hash (0 = none).</summary>
        public ulong LookHash;

        public override string ToString() =>
            (Rank > 0 ? "#" + Rank : "unranked") + " " + Name + " " + Value + " (" + Tie + ")";
    }

    /// <summary>One window of ranked data for one metric and scope.
    ///
    /// <para><see cref="Me"/> is the page owner's own standing for the
    /// metric (null when the owner is not ranked there).</para></summary>
    public sealed class LeaderboardPage
    {
        public LeaderboardMetric Metric;
        public LeaderboardScope Scope;
        public readonly List<LeaderboardRow> Rows = new List<LeaderboardRow>();
        /// <summary>The candidate count before the window.</summary>
        public int Total;
        public LeaderboardRow Me;
    }

    /// <summary>The ranking basis for one profile: the name, the
    /// collection + stats, and the face's look hash riding beside
    /// them.</summary>
    public struct LeaderboardEntry
    {
        public string Name;
        public CollectionBook Book;
        public PlayStats Stats;
        /// <summary>The profile face's look hash. 0 means "no claim".</summary>
        public ulong LookHash;

        public LeaderboardEntry(string name, CollectionBook book,
                                PlayStats stats)
            : this(name, book, stats, 0UL)
        { }

        public LeaderboardEntry(string name, CollectionBook book,
                                PlayStats stats, ulong lookHash)
        {
            Name = name;
            Book = book;
            Stats = stats;
            LookHash = lookHash;
        }
    }
}
