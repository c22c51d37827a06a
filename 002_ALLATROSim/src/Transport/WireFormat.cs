/*
 * Turns client requests into byte arrays and server replies back into model objects. Every builder
 * goes through Message, which writes the type byte and then the body that its lambda writes. A
 * caller checks Type on a received buffer first, then passes the same buffer and length to the
 * matching Read method. That method uses Reader to skip the type byte and read the fields in a
 * fixed order. Optional strings and blocks carry a presence flag or a -1 length, and optional
 * lists carry a -1 count, so null stays distinct from empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ALLATRO.Sim.Collection;

namespace ALLATRO.Sim.Transport;

/// <summary>
/// The client half of the binary protocol <see cref="WebSocketTransport"/> speaks: one WebSocket binary
/// message is one protocol message, a type byte then its payload in <see cref="BinaryWriter"/> layout
/// (little-endian, UTF-8 length-prefixed strings; an optional string or block is a presence flag first).
/// Client messages have codes below 128, the server's from 129 up.
/// </summary>
public static class WireFormat
{
    /// <summary>
    /// Written as the first field of every Hello, and it is also the first field of a welcome (see
    /// ReadVersion and ReadWelcome), so each side can tell which layout the other uses.
    /// </summary>
    public const int Version = 14;

    /// <summary>
    /// First byte of each client message; the payload layout for each code is set by the matching
    /// builder below.
    /// </summary>
    public const byte HelloType = 1, InputType = 2, PingType = 3, FuseType = 4, LeaveToMenuType = 5,
        EnterWorldType = 6, SetLookType = 7, LookRequestType = 8, FollowType = 9, FriendsRequestType = 10,
        BoardRequestType = 11, TransferRequestType = 12, ShowcaseType = 13, ProfileRequestType = 14;

    /// <summary>
    /// Passing false means no byte-order mark; BinaryWriter writes each string as a 7-bit-encoded
    /// byte length followed by its UTF-8 bytes.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    // ---- client → server --------------------------------------------------------------

    public static byte[] Hello(string name, string resumeToken, BodyArchetype body, bool lobbyFirst, string accountKey, string transferCode) =>
        Message(HelloType, w =>
        {
            // Hello layout: version, name, resume token, body byte, lobby flag, account key,
            // transfer code. Each of the strings may be null.
            w.Write(Version);
            WriteString(w, name);
            WriteString(w, resumeToken);
            w.Write((byte)body);
            w.Write(lobbyFirst);
            WriteString(w, accountKey);
            WriteString(w, transferCode);
        });

    /// <summary>
    /// The tick the command is meant for comes first, then the six-byte command written by
    /// WriteCommand.
    /// </summary>
    public static byte[] Input(int targetTick, PlayerCommand command) =>
        Message(InputType, w => { w.Write(targetTick); WriteCommand(w, command); });

    public static byte[] Ping(uint clientMs) => Message(PingType, w => w.Write(clientMs));

    public static byte[] Fuse(CollectionKind kind, int slot, MaterialGrade material) =>
        Message(FuseType, w => { w.Write((byte)kind); w.Write(slot); w.Write((byte)material); });

    /// <summary>
    /// Messages with no payload are just the type byte, which is the same output Message would give
    /// for an empty body.
    /// </summary>
    public static byte[] LeaveToMenu() => new[] { LeaveToMenuType };

    public static byte[] EnterWorld(BodyArchetype body) => Message(EnterWorldType, w => w.Write((byte)body));

    /// <summary>
    /// A null blob goes out as length -1, not as an empty block.
    /// </summary>
    public static byte[] SetLook(byte[] blob) => Message(SetLookType, w => WriteBytes(w, blob));

    public static byte[] LookRequest(ulong hash) => Message(LookRequestType, w => w.Write(hash));

    public static byte[] Follow(string name, bool on) => Message(FollowType, w => { WriteString(w, name); w.Write(on); });

    public static byte[] FriendsRequest() => new[] { FriendsRequestType };

    public static byte[] BoardRequest(LeaderboardMetric metric, LeaderboardScope scope) =>
        Message(BoardRequestType, w => { w.Write((byte)metric); w.Write((byte)scope); });

    public static byte[] TransferRequest() => new[] { TransferRequestType };

    public static byte[] Showcase(ShowcaseRequest r) =>
        Message(ShowcaseType, w =>
        {
            // Each enum field is narrowed to one byte, while Page and Price keep their full int
            // width. After and Text carry presence flags.
            w.Write(r.Id); w.Write((byte)r.Op); w.Write((byte)r.Kind); w.Write((byte)r.Filter);
            w.Write((byte)r.WorkRanking); w.Write((byte)r.AuthorRanking); w.Write(r.Page);
            WriteString(w, r.After); w.Write(r.Hash); WriteString(w, r.Text); w.Write(r.Price); w.Write(r.On);
        });

    public static byte[] ProfileRequest(uint id, string name) => Message(ProfileRequestType, w => { w.Write(id); WriteString(w, name); });

    // ---- server → client --------------------------------------------------------------

    public static byte Type(byte[] data, int length)
    {
        // Only an empty message is rejected here; nothing checks length against data.Length.
        if (length < 1) throw new InvalidDataException("empty message");
        return data[0];
    }

    /// <summary>The protocol version a welcome names, read before anything else in it.</summary>
    public static int ReadVersion(byte[] data, int length) => Reader(data, length).ReadInt32();

    public static MatchSetup ReadWelcome(byte[] data, int length, out int version, out int seat, out int tickCountAtJoin, out string resumeToken)
    {
        // The first four fields come in a fixed order: version, seat, the tick count at join, and
        // a nullable resume token.
        BinaryReader r = Reader(data, length);
        version = r.ReadInt32();
        seat = r.ReadInt32();
        tickCountAtJoin = r.ReadInt32();
        resumeToken = ReadString(r);
        var setup = new MatchSetup
        {
            MapName = ReadString(r),
            MapText = ReadString(r),
            Rules = r.ReadBoolean() ? ReadRules(r) : null,
        };
        int seats = r.ReadInt32();
        // A count of -1 leaves Seats untouched, while 0 gives an empty list.
        if (seats >= 0)
        {
            setup.Seats = new List<PlayerSetup>(seats);
            // Each seat has its own presence flag, so an empty seat appears as a null entry in the
            // list.
            for (int i = 0; i < seats; i++) setup.Seats.Add(r.ReadBoolean() ? ReadPlayerSetup(r) : null);
        }
        setup.ConfigVersion = r.ReadInt32();
        setup.Camera = (CameraMode)r.ReadByte();
        setup.DwellDoors = r.ReadInt32();
        setup.ShuffleInTicks = r.ReadInt32();
        // The snapshot block comes last and is null when it was sent with length -1.
        setup.Snapshot = ReadBytes(r);
        return setup;
    }

    public static TickFrame ReadFrame(byte[] data, int length)
    {
        BinaryReader r = Reader(data, length);
        var frame = new TickFrame { Tick = r.ReadInt32(), StartRound = r.ReadBoolean() };
        // The command count comes first; each command takes six bytes, read by ReadCommand.
        frame.Commands = new PlayerCommand[r.ReadInt32()];
        for (int i = 0; i < frame.Commands.Length; i++) frame.Commands[i] = ReadCommand(r);
        frame.Hash = r.ReadUInt64();
        int leaves = r.ReadInt32();
        // Leaves and Joins each follow the -1 convention: a negative count keeps the list null.
        if (leaves >= 0)
        {
            frame.Leaves = new List<SeatLeave>(leaves);
            for (int i = 0; i < leaves; i++) frame.Leaves.Add(new SeatLeave { Seat = r.ReadInt32(), Reason = (LeaveReason)r.ReadByte() });
        }
        int joins = r.ReadInt32();
        if (joins >= 0)
        {
            frame.Joins = new List<SeatJoin>(joins);
            for (int i = 0; i < joins; i++)
                frame.Joins.Add(new SeatJoin
                {
                    Seat = r.ReadInt32(), Entrance = r.ReadInt32(), CellX = r.ReadInt32(), CellY = r.ReadInt32(),
                    Setup = r.ReadBoolean() ? ReadPlayerSetup(r) : null
                });
        }
        return frame;
    }

    public static string ReadReject(byte[] data, int length) => ReadString(Reader(data, length));

    public static CollectionSnapshot ReadCollection(byte[] data, int length) => CollectionSnapshot.Deserialize(Reader(data, length));

    public static FuseResult ReadFuseResult(byte[] data, int length, out CollectionSnapshot collection)
    {
        BinaryReader r = Reader(data, length);
        var result = (FuseResult)r.ReadByte();
        // The updated collection is sent only when its flag is set; otherwise the out value is
        // null.
        collection = r.ReadBoolean() ? CollectionSnapshot.Deserialize(r) : null;
        return result;
    }

    public static LinkReport ReadLinkReport(byte[] data, int length)
    {
        BinaryReader r = Reader(data, length);
        return new LinkReport
        {
            Tick = r.ReadInt32(), Late = r.ReadInt32(), Missing = r.ReadInt32(), Dropped = r.ReadInt32(),
            LateInWindow = r.ReadInt32(), MissingInWindow = r.ReadInt32(), CommandsInWindow = r.ReadInt32(),
            MinSlackInWindow = r.ReadInt32()
        };
    }

    public static uint ReadPong(byte[] data, int length) => Reader(data, length).ReadUInt32();

    public static SeatLook[] ReadLooksTable(byte[] data, int length, out bool full)
    {
        BinaryReader r = Reader(data, length);
        full = r.ReadBoolean();
        var looks = new SeatLook[r.ReadInt32()];
        // Each entry is a seat int followed by its look hash.
        for (int i = 0; i < looks.Length; i++) looks[i] = new SeatLook(r.ReadInt32(), r.ReadUInt64());
        return looks;
    }

    public static byte[] ReadLook(byte[] data, int length, out ulong hash)
    {
        BinaryReader r = Reader(data, length);
        hash = r.ReadUInt64();
        return ReadBytes(r);
    }

    public static FriendsList ReadFriends(byte[] data, int length)
    {
        BinaryReader r = Reader(data, length);
        var friends = new FriendsList();
        int count = r.ReadInt32();
        for (int i = 0; i < count; i++)
        {
            var e = new FriendEntry { Name = ReadString(r), Place = (FriendPlace)r.ReadByte() };
            int card = r.ReadInt32();
            // A negative card index means the friend shows no card, and Card is left unset.
            if (card >= 0) e.Card = Card.FromIndex(card);
            e.LookHash = r.ReadUInt64();
            friends.Entries.Add(e);
        }
        return friends;
    }

    public static LeaderboardPage ReadBoard(byte[] data, int length)
    {
        BinaryReader r = Reader(data, length);
        var page = new LeaderboardPage { Metric = (LeaderboardMetric)r.ReadByte(), Scope = (LeaderboardScope)r.ReadByte(), Total = r.ReadInt32() };
        int rows = r.ReadInt32();
        for (int i = 0; i < rows; i++) page.Rows.Add(ReadRow(r));
        // The reader's own row is optional and comes after the page rows.
        page.Me = r.ReadBoolean() ? ReadRow(r) : null;
        return page;
    }

    public static string ReadRefused(byte[] data, int length) => ReadString(Reader(data, length));

    /// <summary>The key the client must use from now on; <paramref name="name"/> is the account's name.</summary>
    public static string ReadAccountKey(byte[] data, int length, out string name)
    {
        BinaryReader r = Reader(data, length);
        // The name is sent before the key, even though the key is the value returned.
        name = ReadString(r);
        return ReadString(r);
    }

    public static string ReadTransferCode(byte[] data, int length, out int validSeconds)
    {
        BinaryReader r = Reader(data, length);
        string code = ReadString(r);
        validSeconds = r.ReadInt32();
        return code;
    }

    public static ShowcaseReply ReadShowcaseReply(byte[] data, int length)
    {
        BinaryReader r = Reader(data, length);
        var reply = new ShowcaseReply
        {
            Id = r.ReadUInt32(), Op = (ShowcaseOp)r.ReadByte(), Code = ReadString(r), Balance = r.ReadInt32(), Income = r.ReadInt32(),
            Kind = (WorkKind)r.ReadByte(), Filter = (ShowcaseFilter)r.ReadByte(), WorkRanking = (WorkRanking)r.ReadByte(),
            AuthorRanking = (AuthorRanking)r.ReadByte(), Page = r.ReadInt32(), Total = r.ReadInt32(), Next = ReadString(r),
            Pages = r.ReadInt32()
        };
        int works = r.ReadInt32();
        for (int i = 0; i < works; i++) reply.Works.Add(ReadWork(r));
        int authors = r.ReadInt32();
        for (int i = 0; i < authors; i++) reply.Authors.Add(ReadAuthor(r));
        // The single work and single author each sit behind their own flag, and the flag is kept
        // in HasWork or HasAuthor.
        reply.HasWork = r.ReadBoolean();
        if (reply.HasWork) reply.Work = ReadWork(r);
        reply.HasAuthor = r.ReadBoolean();
        if (reply.HasAuthor) reply.Author = ReadAuthor(r);
        return reply;
    }

    public static PlayerProfile ReadProfile(byte[] data, int length)
    {
        BinaryReader r = Reader(data, length);
        var p = new PlayerProfile
        {
            Id = r.ReadUInt32(), Asked = ReadString(r), Code = ReadString(r), Name = ReadString(r), LookHash = r.ReadUInt64(),
            Self = r.ReadBoolean(), Followed = r.ReadBoolean(), Following = r.ReadInt32(), Followers = r.ReadInt32(),
            Cards = r.ReadInt32(), Figurines = r.ReadInt32()
        };
        // The rank count is not on the wire; the reader takes as many ints as the Ranks array
        // holds.
        for (int i = 0; i < p.Ranks.Length; i++) p.Ranks[i] = r.ReadInt32();
        // Stats are optional and are read by PlayStats.Deserialize from the same reader.
        p.Stats = r.ReadBoolean() ? PlayStats.Deserialize(r) : null;
        p.Ranked = r.ReadInt32();
        p.Works = r.ReadInt32();
        p.Sales = r.ReadInt32();
        p.Likes = r.ReadInt32();
        return p;
    }

    // ---- shared pieces ----------------------------------------------------------------

    public static byte[] Message(byte type, Action<BinaryWriter> body)
    {
        // The writer is disposed first so everything it buffered reaches the stream.
        // MemoryStream.ToArray still works after the stream is closed.
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, Utf8))
        {
            w.Write(type);
            body(w);
        }
        return ms.ToArray();
    }

    /// <summary>A reader over one message's payload, past its type byte and never past <paramref name="length"/>.</summary>
    public static BinaryReader Reader(byte[] data, int length) =>
        new BinaryReader(new MemoryStream(data, 1, length - 1, false), Utf8);

    /// <summary>Every field, so the mirrors replay exactly what the host ran.</summary>
    public static void WriteCommand(BinaryWriter w, PlayerCommand c)
    {
        // One bit per flag: move 1, struggle 2, bomb 4, trap 8, extract 16, melt 32. For example,
        // a move together with a bomb gives 1 | 4 = 5.
        w.Write((byte)((c.HasMove ? 1 : 0) | (c.StruggleTap ? 2 : 0) | (c.PlaceBomb ? 4 : 0) | (c.PlaceTrap ? 8 : 0)
            | (c.Extract ? 16 : 0) | (c.Melt ? 32 : 0)));
        // Move and MeltIndex are always written, even when their flags are off, so every command
        // is exactly one byte plus one byte plus four bytes.
        w.Write((byte)c.Move);
        w.Write(c.MeltIndex);
    }

    public static PlayerCommand ReadCommand(BinaryReader r)
    {
        // Bits above 32 are ignored.
        int flags = r.ReadByte();
        return new PlayerCommand
        {
            HasMove = (flags & 1) != 0, StruggleTap = (flags & 2) != 0, PlaceBomb = (flags & 4) != 0,
            PlaceTrap = (flags & 8) != 0, Extract = (flags & 16) != 0, Melt = (flags & 32) != 0,
            Move = (Direction)r.ReadByte(), MeltIndex = r.ReadInt32()
        };
    }

    /// <summary>
    /// The fields must be read in exactly this order. Durations arrive as float seconds, except for
    /// the int counts, the enum byte and the seed.
    /// </summary>
    private static RuleSet ReadRules(BinaryReader r) => new RuleSet
    {
        CountdownTime = r.ReadSingle(), StepTime = r.ReadSingle(), BombFuse = r.ReadSingle(), TrapStun = r.ReadSingle(),
        StruggleEnabled = r.ReadBoolean(), StrugglePerTap = r.ReadSingle(), StunFloor = r.ReadSingle(),
        TrapRearmSeconds = r.ReadSingle(), BlastOutAllowed = r.ReadBoolean(), ProximityHintEnabled = r.ReadBoolean(),
        ProximityHintDelay = r.ReadSingle(), RestockSeconds = r.ReadSingle(), SpawnInvulnerability = r.ReadSingle(),
        StartBombs = r.ReadInt32(), StartTraps = r.ReadInt32(), BurnBombValue = r.ReadInt32(), TrapKitValue = r.ReadInt32(),
        MaxCarriedTraps = r.ReadInt32(), MaxBoxes = r.ReadInt32(), MaxTraps = r.ReadInt32(),
        GateDwellSeconds = r.ReadSingle(), DoorDwellSeconds = r.ReadSingle(), RoundTime = r.ReadSingle(),
        DropHaulOnDeath = r.ReadBoolean(), MaxClearTime = r.ReadSingle(), MaxEntranceSpread = r.ReadSingle(),
        CaptureLockSeconds = r.ReadSingle(), RespawnSeconds = r.ReadSingle(), Shapes = (ShapeAssignment)r.ReadByte(),
        Seed = r.ReadInt32(), WorldMode = r.ReadBoolean()
    };

    private static PlayerSetup ReadPlayerSetup(BinaryReader r)
    {
        var s = new PlayerSetup
        {
            Name = ReadString(r), Team = r.ReadInt32(),
            Shape = new BlastShape(ReadString(r), r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadInt32())
        };
        int items = r.ReadInt32();
        // A negative item count leaves Items unset, which is different from an empty list.
        if (items >= 0)
        {
            s.Items = new List<int>(items);
            for (int i = 0; i < items; i++) s.Items.Add(r.ReadInt32());
        }
        s.Bombs = r.ReadInt32();
        s.Traps = r.ReadInt32();
        // The body is a single byte, the same way Hello writes it.
        s.Body = (BodyArchetype)r.ReadByte();
        s.Doors = r.ReadInt32();
        s.CaptureLockTicks = r.ReadInt32();
        s.Vacant = r.ReadBoolean();
        return s;
    }

    private static LeaderboardRow ReadRow(BinaryReader r) => new LeaderboardRow
    {
        Metric = (LeaderboardMetric)r.ReadByte(), Rank = r.ReadInt32(), Name = ReadString(r),
        Value = r.ReadInt32(), Tie = r.ReadInt32(), LookHash = r.ReadUInt64()
    };

    private static WorkEntry ReadWork(BinaryReader r) => new WorkEntry
    {
        Hash = r.ReadUInt64(), Kind = (WorkKind)r.ReadByte(), Name = ReadString(r), Author = ReadString(r),
        AuthorLook = r.ReadUInt64(), Price = r.ReadInt32(), ListedAt = r.ReadInt64(), Sales = r.ReadInt32(),
        WeekSales = r.ReadInt32(), Likes = r.ReadInt32(), Featured = r.ReadBoolean(), PackId = ReadString(r),
        Owned = r.ReadBoolean(), Liked = r.ReadBoolean(), Mine = r.ReadBoolean(), Withdrawn = r.ReadBoolean(),
        Rank = r.ReadInt32()
    };

    private static AuthorEntry ReadAuthor(BinaryReader r) => new AuthorEntry
    {
        Name = ReadString(r), LookHash = r.ReadUInt64(), Works = r.ReadInt32(), Sales = r.ReadInt32(),
        Likes = r.ReadInt32(), Followers = r.ReadInt32(), Followed = r.ReadBoolean(), Rank = r.ReadInt32()
    };

    public static void WriteString(BinaryWriter w, string s)
    {
        // A null string costs one false byte; any other string is a true byte followed by the
        // length-prefixed text.
        w.Write(s != null);
        if (s != null) w.Write(s);
    }

    public static string ReadString(BinaryReader r) => r.ReadBoolean() ? r.ReadString() : null;

    public static void WriteBytes(BinaryWriter w, byte[] b)
    {
        // The length is written even for an empty array, and -1 marks null.
        w.Write(b == null ? -1 : b.Length);
        if (b != null) w.Write(b);
    }

    public static byte[] ReadBytes(BinaryReader r)
    {
        int n = r.ReadInt32();
        // The check compares against the bytes left in this message. For example, a block claiming
        // 10 bytes with 6 left throws. A negative length passes the check and yields null.
        if (n > r.BaseStream.Length - r.BaseStream.Position) throw new InvalidDataException("block of " + n + " bytes overruns the message");
        return n < 0 ? null : r.ReadBytes(n);
    }
}
