using System;
using System.Collections.Generic;
using ALLATRO.Sim.Collection;

namespace ALLATRO.Sim.Transport {
// Someone's profile as a client may see it. A refusal is `Code` != null
// with every figure zero.
public sealed class PlayerProfile {
	public uint Id;                      // correlation only
	public string Asked;                 // the name as the client typed it

	public string Code;                  // null on success
	public string Name;
	public ulong LookHash;
	public bool Self;                    // the asked name is this client's own
	public bool Followed;                // ... or someone they already follow

	public int Following;                // how many names they follow
	public int Followers;
	public int Cards;
	public int Figurines;
	public readonly int[] Ranks = new int[4];  // place on each seasonal ranking (0 = unranked)
	public PlayStats Stats = new PlayStats();
	public int Ranked;
	// Their own shop, aggregated.
	public int Works;
	public int Sales;
	public int Likes;

	public bool Ok { get { return Code == null; } }

	public int RankOn(LeaderboardMetric metric) {
		return (int)metric < 0 || (int)metric >= Ranks.Length ? 0 : Ranks[(int)metric];
	}

	public override string ToString() {
		if (Code != null) return "#" + Id + " '" + Asked + "' refused " + Code;
		var ranks = new List<string>();
		for (int i = 0; i < Ranks.Length; i++)
			ranks.Add(((LeaderboardMetric)i).ToString().ToLowerInvariant() + " " + (Ranks[i] > 0 ? "#" + Ranks[i] : "-"));
		return "#" + Id + " " + Name + (Self ? " (me)" : "") + ", look " + Looks.ToHex(LookHash)
			+ ", " + Followers + " follower(s), follows " + Following + (Followed ? ", followed" : "")
			+ ", cards " + Cards + "/" + 54
			+ ", figurines " + Figurines + "/" + 48
			+ ", " + string.Join(" ", ranks) + " of " + Ranked
			+ ", " + (Stats != null ? Stats.ToText() : "no stats")
			+ ", " + Works + " work(s), " + Sales + " sold, " + Likes + " like(s)";
	}
}
}
