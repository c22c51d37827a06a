using System.Collections.Generic;
using ALLATRO.Sim.Collection;

namespace ALLATRO.Sim.Transport {
// Where a followed player is right now.
public enum FriendPlace : byte { Offline = 0, OnCard = 1, InLobby = 2 }

public struct FriendEntry {
	public string Name;          // the label the follower used — not authoritative identity
	public FriendPlace Place;
	public Card Card;              // Place == OnCard only
	public ulong LookHash;
	public bool Online { get { return Place != FriendPlace.Offline; } }

	public override string ToString() {
		return Name + " " + (Place == FriendPlace.OnCard ? "on " + Card : Place == FriendPlace.InLobby ? "in the collection room" : "offline");
	}
}

// Whoever the client follows, bounded by MaxFollows.
public sealed class FriendsList {
	public const int MaxFollows = 50;

	public readonly List<FriendEntry> Entries = new List<FriendEntry>();

	public bool TryFind(string name, out FriendEntry entry) {
		foreach (FriendEntry e in Entries) if (e.Name == name) { entry = e; return true; }
		entry = default(FriendEntry);
		return false;
	}
	public override string ToString() {
		return Entries.Count == 0 ? "(nobody)" : string.Join(", ", Entries);
	}
}
}
