using System.Collections.Generic;
using ALLATRO.Sim.Collection;

namespace ALLATRO.Sim.Transport {
// The client half of the paid showcase. `Id` is a correlation-only echo
// field: useful for a log, never a decision key.
public enum ShowcaseOp : byte {
	None = 0,
	List = 1,
	Author = 2,
	Publish = 3,
	Unlist = 4,
	Buy = 5,
	Like = 6,
	Follow = 7,
	WorkRank = 8,
	AuthorRank = 9,
	Wallet = 10,
	Work = 11,
}

public enum ShowcaseFilter : byte { Recent = 0, Sales = 1, Likes = 2, Free = 3, Featured = 4, Owned = 5, Following = 6, Mine = 7 }

public enum WorkRanking : byte {
	Seasonal = 0,
	Liked = 1,
	Ever = 2,
	Sold = 3,
	Plays = 4,
	Newest = 5,
	PriceLow = 6,
	PriceHigh = 7,
}

public enum AuthorRanking : byte {
	Seasonal = 0,
	Featured = 1,
	Followers = 2,
	Sold = 3,
}

public sealed class ShowcaseRequest {
	public uint Id;
	public ShowcaseOp Op;
	public WorkKind Kind;
	public ShowcaseFilter Filter;
	public WorkRanking WorkRanking;
	public AuthorRanking AuthorRanking;
	public int Page;
	// A cursor continuation; when set it replaces `Page`.
	public string After;
	public ulong Hash;
	public string Text;     // a name to search for (Author) or to publish under
	public int Price;
	public bool On;        // Op == Like: true to add, false to remove

	private string Where { get { return string.IsNullOrEmpty(After) ? " p" + Page : " after " + After; } }
	public override string ToString() {
		return "#" + Id + " " + Op + (Op == ShowcaseOp.List ? " " + Kind + " " + Filter + Where :
			Op == ShowcaseOp.WorkRank ? " " + Kind + " " + WorkRanking + Where :
			Op == ShowcaseOp.AuthorRank ? " " + AuthorRanking + Where :
			Op == ShowcaseOp.Author ? " '" + Text + "'" + Where :
			Op != ShowcaseOp.None ? " " + Looks.ToHex(Hash) : "") +
			(Op == ShowcaseOp.Publish ? " " + Kind + " '" + Text + "' " + Price :
			Op == ShowcaseOp.Like ? (On ? " on" : " off") : "");
	}
}

// The reply to one ShowcaseRequest. `Code` is null on success and carries a
// refusal otherwise.
public sealed class ShowcaseReply {
	public uint Id;
	public ShowcaseOp Op;
	public string Code;
	public int Balance;
	public int Income;

	// Echoed from the request this answers.
	public WorkKind Kind;
	public ShowcaseFilter Filter;
	public WorkRanking WorkRanking;
	public AuthorRanking AuthorRanking;
	public int Page;
	public int Total;
	// Cursor for the next page.
	public string Next;

	public readonly List<WorkEntry> Works = new List<WorkEntry>();
	public int Pages = 1;
	public readonly List<AuthorEntry> Authors = new List<AuthorEntry>();

	public bool HasWork;                   // a successful Publish carries the new listing back
	public WorkEntry Work;
	public bool HasAuthor;
	public AuthorEntry Author;

	public bool Ok { get { return Code == null; } }
	public override string ToString() {
		return "#" + Id + " " + Op + (Code != null ? " refused " + Code : " ok") +
			", balance " + Balance + ", income " + Income +
			(Works.Count > 0 || Authors.Count > 0 ? ", page " + Page + "/" + Pages + " of " + Total + (Next != null ? ", more after" : ", the end") : "") +
			(HasWork ? ", " + Work : "") + (HasAuthor ? ", " + Author : "");
	}
}
}
