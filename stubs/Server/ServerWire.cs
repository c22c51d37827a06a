// Stand-in for G2.Server (the game's online server, not in this repository): the server half of WireFormat.
using System.IO;
using ALLATRO.Sim;
using ALLATRO.Sim.Collection;
using ALLATRO.Sim.Transport;
using static ALLATRO.Sim.Transport.WireFormat;

namespace G2.Server;

/// <summary>Encodes what the server says (codes 129..145) and reads what clients send, mirroring <see cref="WireFormat"/>.</summary>
public static class ServerWire
{

    public static byte[] Welcome(MatchSetup s, int seat, int tickCount, string resumeToken) => Message(129, w =>
    {
        w.Write(WireFormat.Version); w.Write(seat); w.Write(tickCount); WriteString(w, resumeToken);
        WriteString(w, s.MapName); WriteString(w, s.MapText);
        w.Write(s.Rules != null);
        if (s.Rules != null) WriteRules(w, s.Rules);
        w.Write(s.Seats == null ? -1 : s.Seats.Count);
        if (s.Seats != null)
            foreach (PlayerSetup p in s.Seats)
            {
                w.Write(p != null);
                if (p != null) WritePlayerSetup(w, p);
            }
        w.Write(s.ConfigVersion); w.Write((byte)s.Camera); w.Write(s.DwellDoors); w.Write(s.ShuffleInTicks);
        WriteBytes(w, s.Snapshot);
    });

    public static byte[] Frame(TickFrame f) => Message(130, w =>
    {
        w.Write(f.Tick); w.Write(f.StartRound);
        w.Write(f.Commands.Length);
        foreach (PlayerCommand c in f.Commands) WriteCommand(w, c);
        w.Write(f.Hash);
        w.Write(f.Leaves == null ? -1 : f.Leaves.Count);
        if (f.Leaves != null) foreach (SeatLeave l in f.Leaves) { w.Write(l.Seat); w.Write((byte)l.Reason); }
        w.Write(f.Joins == null ? -1 : f.Joins.Count);
        if (f.Joins != null)
            foreach (SeatJoin j in f.Joins)
            {
                w.Write(j.Seat); w.Write(j.Entrance); w.Write(j.CellX); w.Write(j.CellY);
                w.Write(j.Setup != null);
                if (j.Setup != null) WritePlayerSetup(w, j.Setup);
            }
    });

    public static byte[] Reject(string reason) => Message(131, w => WriteString(w, reason));
    public static byte[] Collection(CollectionSnapshot s) => Message(132, s.Serialize);

    public static byte[] FuseResult(FuseResult result, CollectionSnapshot s) => Message(133, w =>
    {
        w.Write((byte)result);
        w.Write(s != null);
        s?.Serialize(w);
    });

    public static byte[] Lobby() => new byte[] { 134 };

    public static byte[] LinkReport(LinkReport r) => Message(135, w =>
    {
        w.Write(r.Tick); w.Write(r.Late); w.Write(r.Missing); w.Write(r.Dropped);
        w.Write(r.LateInWindow); w.Write(r.MissingInWindow); w.Write(r.CommandsInWindow); w.Write(r.MinSlackInWindow);
    });

    public static byte[] Pong(uint clientMs) => Message(136, w => w.Write(clientMs));

    public static byte[] Looks(SeatLook[] looks, bool full) => Message(137, w =>
    {
        w.Write(full); w.Write(looks.Length);
        foreach (SeatLook l in looks) { w.Write(l.Seat); w.Write(l.Hash); }
    });

    public static byte[] Look(ulong hash, byte[] blob) => Message(138, w => { w.Write(hash); WriteBytes(w, blob); });

    public static byte[] Friends(FriendsList friends) => Message(139, w =>
    {
        w.Write(friends.Entries.Count);
        foreach (FriendEntry e in friends.Entries)
        {
            WriteString(w, e.Name); w.Write((byte)e.Place);
            w.Write(e.Place == FriendPlace.OnCard ? e.Card.Index : -1);
            w.Write(e.LookHash);
        }
    });

    public static byte[] Board(LeaderboardPage page) => Message(140, w =>
    {
        w.Write((byte)page.Metric); w.Write((byte)page.Scope); w.Write(page.Total);
        w.Write(page.Rows.Count);
        foreach (LeaderboardRow row in page.Rows) WriteRow(w, row);
        w.Write(page.Me != null);
        if (page.Me != null) WriteRow(w, page.Me);
    });

    public static byte[] Refused(string code) => Message(141, w => WriteString(w, code));
    public static byte[] AccountKey(string name, string key) => Message(142, w => { WriteString(w, name); WriteString(w, key); });
    public static byte[] TransferCode(string code, int validSeconds) => Message(143, w => { WriteString(w, code); w.Write(validSeconds); });

    public static byte[] Showcase(ShowcaseReply r) => Message(144, w =>
    {
        w.Write(r.Id); w.Write((byte)r.Op); WriteString(w, r.Code); w.Write(r.Balance); w.Write(r.Income);
        w.Write((byte)r.Kind); w.Write((byte)r.Filter); w.Write((byte)r.WorkRanking); w.Write((byte)r.AuthorRanking);
        w.Write(r.Page); w.Write(r.Total); WriteString(w, r.Next); w.Write(r.Pages);
        w.Write(r.Works.Count);
        foreach (WorkEntry e in r.Works) WriteWork(w, e);
        w.Write(r.Authors.Count);
        foreach (AuthorEntry a in r.Authors) WriteAuthor(w, a);
        w.Write(r.HasWork);
        if (r.HasWork) WriteWork(w, r.Work);
        w.Write(r.HasAuthor);
        if (r.HasAuthor) WriteAuthor(w, r.Author);
    });

    public static byte[] Profile(PlayerProfile p) => Message(145, w =>
    {
        w.Write(p.Id); WriteString(w, p.Asked); WriteString(w, p.Code); WriteString(w, p.Name); w.Write(p.LookHash);
        w.Write(p.Self); w.Write(p.Followed); w.Write(p.Following); w.Write(p.Followers); w.Write(p.Cards); w.Write(p.Figurines);
        foreach (int rank in p.Ranks) w.Write(rank);
        w.Write(p.Stats != null);
        p.Stats?.Serialize(w);
        w.Write(p.Ranked); w.Write(p.Works); w.Write(p.Sales); w.Write(p.Likes);
    });

    // ---- reading the client's messages --------------------------------------------------

    public static ShowcaseRequest ReadShowcase(BinaryReader r) => new ShowcaseRequest
    {
        Id = r.ReadUInt32(), Op = (ShowcaseOp)r.ReadByte(), Kind = (WorkKind)r.ReadByte(), Filter = (ShowcaseFilter)r.ReadByte(),
        WorkRanking = (WorkRanking)r.ReadByte(), AuthorRanking = (AuthorRanking)r.ReadByte(), Page = r.ReadInt32(),
        After = ReadString(r), Hash = r.ReadUInt64(), Text = ReadString(r), Price = r.ReadInt32(), On = r.ReadBoolean()
    };

    // ---- writing pieces -----------------------------------------------------------------

    private static void WriteRules(BinaryWriter w, RuleSet r)
    {
        w.Write(r.CountdownTime); w.Write(r.StepTime); w.Write(r.BombFuse); w.Write(r.TrapStun);
        w.Write(r.StruggleEnabled); w.Write(r.StrugglePerTap); w.Write(r.StunFloor);
        w.Write(r.TrapRearmSeconds); w.Write(r.BlastOutAllowed); w.Write(r.ProximityHintEnabled);
        w.Write(r.ProximityHintDelay); w.Write(r.RestockSeconds); w.Write(r.SpawnInvulnerability);
        w.Write(r.StartBombs); w.Write(r.StartTraps); w.Write(r.BurnBombValue); w.Write(r.TrapKitValue);
        w.Write(r.MaxCarriedTraps); w.Write(r.MaxBoxes); w.Write(r.MaxTraps);
        w.Write(r.GateDwellSeconds); w.Write(r.DoorDwellSeconds); w.Write(r.RoundTime);
        w.Write(r.DropHaulOnDeath); w.Write(r.MaxClearTime); w.Write(r.MaxEntranceSpread);
        w.Write(r.CaptureLockSeconds); w.Write(r.RespawnSeconds); w.Write((byte)r.Shapes);
        w.Write(r.Seed); w.Write(r.WorldMode);
    }

    private static void WritePlayerSetup(BinaryWriter w, PlayerSetup s)
    {
        WriteString(w, s.Name); w.Write(s.Team);
        WriteString(w, s.Shape.Name); w.Write(s.Shape.Forward); w.Write(s.Shape.Back); w.Write(s.Shape.Left); w.Write(s.Shape.Right);
        w.Write(s.Items == null ? -1 : s.Items.Count);
        if (s.Items != null) foreach (int item in s.Items) w.Write(item);
        w.Write(s.Bombs); w.Write(s.Traps); w.Write((byte)s.Body); w.Write(s.Doors); w.Write(s.CaptureLockTicks); w.Write(s.Vacant);
    }

    private static void WriteRow(BinaryWriter w, LeaderboardRow row)
    {
        w.Write((byte)row.Metric); w.Write(row.Rank); WriteString(w, row.Name); w.Write(row.Value); w.Write(row.Tie); w.Write(row.LookHash);
    }

    private static void WriteWork(BinaryWriter w, WorkEntry e)
    {
        w.Write(e.Hash); w.Write((byte)e.Kind); WriteString(w, e.Name); WriteString(w, e.Author); w.Write(e.AuthorLook);
        w.Write(e.Price); w.Write(e.ListedAt); w.Write(e.Sales); w.Write(e.WeekSales); w.Write(e.Likes); w.Write(e.Featured);
        WriteString(w, e.PackId); w.Write(e.Owned); w.Write(e.Liked); w.Write(e.Mine); w.Write(e.Withdrawn); w.Write(e.Rank);
    }

    private static void WriteAuthor(BinaryWriter w, AuthorEntry a)
    {
        WriteString(w, a.Name); w.Write(a.LookHash); w.Write(a.Works); w.Write(a.Sales); w.Write(a.Likes); w.Write(a.Followers);
        w.Write(a.Followed); w.Write(a.Rank);
    }
}
