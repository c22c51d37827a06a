using System;
using System.Collections.Generic;
using ALLATRO.Sim.Collection;

namespace ALLATRO.Sim.Transport {
// The shared numbers behind the paid showcase catalogue, kept together so a
// rule change is one edit.
public static class ShowcaseRules {
	public const int StartingCoupons = 1000;

	private static readonly int[] PriceTiers = { 0, 10, 30, 50, 100, 200 };
	// The tiers a published work can be sold at, cheapest first.
	public static IReadOnlyList<int> Prices { get { return PriceTiers; } }

	public static bool IsPrice(int price) {
		return Array.IndexOf(PriceTiers, price) >= 0;
	}

	// What a preset figurine costs — deliberately wider than `Prices`.
	private static readonly int[] PresetPriceTiers = { 0, 10, 30, 50, 100, 200, 500, 1000, 1288, 2888, 8888 };
	public static IReadOnlyList<int> PresetPrices { get { return PresetPriceTiers; } }
	public static bool IsPresetPrice(int price) {
		return Array.IndexOf(PresetPriceTiers, price) >= 0;
	}

	public const int PageSize = 20;
	public const int WeekDays = 7;           // "sold this week"
	public const int WearableMaxPrice = 1000;
	public const int DisplayMinPrice = 1288;

	public static bool IsValid(WorkKind kind) {
		return kind == WorkKind.Draletro || kind == WorkKind.MapTheme || kind == WorkKind.MapSkin;
	}
	public static bool IsValid(ShowcaseFilter filter) {
		return (byte)filter <= (byte)ShowcaseFilter.Mine;
	}
	public static bool IsValid(WorkRanking ranking) {
		return (byte)ranking <= (byte)WorkRanking.PriceHigh;
	}
	public static bool IsValid(AuthorRanking ranking) {
		return (byte)ranking <= (byte)AuthorRanking.Sold;
	}

	// An empty query is page 1 and no more.
	public static int PagesFor(int total) {
		return total <= 0 ? 1 : (total + PageSize - 1) / PageSize;
	}
}

// One work in the community showcase, addressed by its look's hash, and —
// only in a query reply — this player's relationship to it.
public struct WorkEntry {
	public ulong Hash;
	public WorkKind Kind;
	public string Name;
	public string Author;
	public ulong AuthorLook;
	public int Price;
	public long ListedAt;
	public int Sales;
	public int WeekSales;
	public int Likes;
	public bool Featured;
	public string PackId;
	public bool Owned;     // this player already bought it
	public bool Liked;     // this player's own like, not the total
	public bool Mine;      // their own work
	public bool Withdrawn;
	// This work's place on a ranking list; zero elsewhere.
	public int Rank;

	public override string ToString() {
		return Kind + " " + Looks.ToHex(Hash) + " '" + Name + "' by " + Author + " " + (Price == 0 ? "free" : Price + "c") +
			", " + Sales + " sold (" + WeekSales + " this week), " + Likes + " likes" +
			(Featured ? ", featured" : "") + (Withdrawn ? ", withdrawn" : "") +
			(Owned ? ", owned" : "") + (Liked ? ", liked" : "") + (Mine ? ", mine" : "") +
			(Rank > 0 ? " #" + Rank : "");
	}
}

// An author's record, keyed by name.
public struct AuthorEntry {
	public string Name;
	public ulong LookHash;
	public int Works;
	public int Sales;
	public int Likes;
	public int Followers;
	public bool Followed;   // this player follows them
	public int Rank;        // ranking lists only, like WorkEntry above

	public override string ToString() {
		return Name + ": " + Works + " work(s), " + Sales + " sold, " + Likes + " likes, " +
			Followers + " follower(s)" + (Followed ? ", followed" : "") + (Rank > 0 ? " #" + Rank : "");
	}
}
}
