using ALLATRO.Sim.Collection;

namespace ALLATRO.Sim.Transport {
// One type for everything a client hears from the host, so a client's
// single notice callback stays one thing.
public enum NoticeKind : byte { Collection = 0, FuseResult = 1, Lobby = 2, LinkReport = 3, Pong = 4, Looks = 5, Look = 6, Friends = 7, Board = 8, Refused = 9, AccountKey = 10, Showcase = 11, Profile = 12, TransferCode = 13 }

public sealed class ServerNotice {
	public NoticeKind Kind;
	public CollectionSnapshot Collection;
	public FuseResult FuseResult;
	public LinkReport Link;

	// Kind == Pong: the host's processing latency from receipt to reply.
	public uint PingMs;

	// Kind == Looks: the host's current seat table.
	public SeatLook[] Looks;
	public bool LooksFull;
	public int Welcome;

	// Kind == Look: one dossier by its hash.
	public ulong LookHash;
	public byte[] LookBlob;

	// Kind == Friends: a fresh view of whoever the client is following.
	public FriendsList Friends;
	// Kind == Board: one leaderboard page.
	public LeaderboardPage Board;

	// Kind == Refused: why.
	public string Code;

	// Kind == AccountKey: the name the host accepted and the key the client
	// must use from now on.
	public string AccountName;
	public string Key;

	// Kind == TransferCode: one short code, valid for `TransferSeconds`.
	public string TransferCode;
	public int TransferSeconds;

	// Kind == Showcase: the reply to one ShowcaseRequest.
	public ShowcaseReply Showcase;
	// Kind == Profile: the reply to one profile request.
	public PlayerProfile Profile;

	public static ServerNotice OfCollection(CollectionSnapshot snapshot) {
		return new ServerNotice { Kind = NoticeKind.Collection, Collection = snapshot };
	}
	public static ServerNotice OfFuseResult(FuseResult result, CollectionSnapshot snapshot) {
		return new ServerNotice { Kind = NoticeKind.FuseResult, FuseResult = result, Collection = snapshot };
	}
	public static ServerNotice OfLobby() { return new ServerNotice { Kind = NoticeKind.Lobby }; }
	public static ServerNotice OfLinkReport(LinkReport report) {
		return new ServerNotice { Kind = NoticeKind.LinkReport, Link = report };
	}
	public static ServerNotice OfPong(uint pingMs) {
		return new ServerNotice { Kind = NoticeKind.Pong, PingMs = pingMs };
	}
	public static ServerNotice OfLooks(SeatLook[] looks, bool full, int welcome) {
		return new ServerNotice { Kind = NoticeKind.Looks, Looks = looks, LooksFull = full, Welcome = welcome };
	}
	public static ServerNotice OfLook(ulong hash, byte[] blob) {
		return new ServerNotice { Kind = NoticeKind.Look, LookHash = hash, LookBlob = blob };
	}
	public static ServerNotice OfFriends(FriendsList friends) {
		return new ServerNotice { Kind = NoticeKind.Friends, Friends = friends };
	}
	public static ServerNotice OfBoard(LeaderboardPage page) {
		return new ServerNotice { Kind = NoticeKind.Board, Board = page };
	}
	public static ServerNotice OfRefused(string code) {
		return new ServerNotice { Kind = NoticeKind.Refused, Code = code };
	}
	public static ServerNotice OfAccountKey(string name, string key) {
		return new ServerNotice { Kind = NoticeKind.AccountKey, AccountName = name, Key = key };
	}
	public static ServerNotice OfShowcase(ShowcaseReply reply) {
		return new ServerNotice { Kind = NoticeKind.Showcase, Showcase = reply };
	}
	public static ServerNotice OfProfile(PlayerProfile profile) {
		return new ServerNotice { Kind = NoticeKind.Profile, Profile = profile };
	}
	public static ServerNotice OfTransferCode(string code, int validSeconds) {
		return new ServerNotice { Kind = NoticeKind.TransferCode, TransferCode = code, TransferSeconds = validSeconds };
	}
}
}
