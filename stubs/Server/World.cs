// Stand-in for G2.Server (the game's online server, not in this repository): accounts, the world's boards and the services, in memory.
using System;
using System.Collections.Generic;
using System.IO;
using ALLATRO.Sim;
using ALLATRO.Sim.Collection;
using ALLATRO.Sim.Transport;

namespace G2.Server;

public sealed class Account
{
    public string Name;
    public readonly List<string> KeyHashes = new List<string>();
    public readonly CollectionSnapshot Save = CollectionSnapshot.Empty();
    public readonly List<string> Follows = new List<string>();
    public ulong LookHash;
    public Session Online;
    public int Coupons = ShowcaseRules.StartingCoupons;
    public int Income;
    public string TransferCode;
    public DateTime TransferExpires;
    public int TransferWrong;
}

/// <summary>One card of the world: its generated board, run by a <see cref="MatchHost"/>.</summary>
public sealed class Board
{
    public Card Card;
    public MatchHost Host;
    public Session[] Seated;
}

/// <summary>Everything the server knows, guarded by <see cref="Gate"/>: every method here runs under it.</summary>
public sealed class World
{
    public const int Epoch = 0;
    public const int HoldSeconds = 30;

    public readonly object Gate = new object();
    private readonly WorldConfig _config = WorldConfig.Default();
    private readonly Dictionary<int, Board> _boards = new Dictionary<int, Board>();
    private readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>(StringComparer.Ordinal);
    private readonly Dictionary<ulong, byte[]> _looks = new Dictionary<ulong, byte[]>();
    private readonly Dictionary<ulong, string> _lookOwners = new Dictionary<ulong, string>();
    private readonly ShowcaseDesk _showcase;

    public World()
    {
        _config.Rules = RuleSet.Default;
        _config.Rules.WorldMode = true;
        _showcase = new ShowcaseDesk(this);
    }

    public bool TryGetAccount(string name, out Account account) => _accounts.TryGetValue(name ?? "", out account);
    public string LookOwner(ulong hash) => _lookOwners.TryGetValue(hash, out string owner) ? owner : null;

    // ---- the client's messages ----------------------------------------------------------

    public void Handle(Session s, byte[] data, int length)
    {
        if (s.Closed) return;
        byte type = data[0];
        BinaryReader r = WireFormat.Reader(data, length);
        if (type == WireFormat.HelloType)
        {
            int version = r.ReadInt32();
            if (version != WireFormat.Version) { s.Reject("protocol version " + version + " != " + WireFormat.Version); return; }
            if (s.Account != null) return;
            Hello(s, WireFormat.ReadString(r), WireFormat.ReadString(r), BodyArchetypes.Sanitize(r.ReadByte()), r.ReadBoolean(),
                WireFormat.ReadString(r), WireFormat.ReadString(r));
            return;
        }
        IHostClient c = s;
        Account a = s.Account;
        if (a == null) { s.Reject("hello first"); return; }
        switch (type)
        {
            case WireFormat.InputType:
                int tick = r.ReadInt32();
                PlayerCommand command = WireFormat.ReadCommand(r);
                if (s.Board != null && s.Seat >= 0) s.Board.Host.Receive(s.Seat, tick, command);
                break;
            case WireFormat.PingType:
                s.Send(ServerWire.Pong(r.ReadUInt32()));
                break;
            case WireFormat.FuseType:
                Fuse(s, (CollectionKind)r.ReadByte(), r.ReadInt32(), (MaterialGrade)r.ReadByte());
                break;
            case WireFormat.LeaveToMenuType:
                if (s.Board == null) break;
                LeaveBoard(s, true);
                c.OnLobby();
                break;
            case WireFormat.EnterWorldType:
                s.Body = BodyArchetypes.Sanitize(r.ReadByte());
                if (s.Board == null) Enter(s, null);
                break;
            case WireFormat.SetLookType:
                SetLook(s, WireFormat.ReadBytes(r));
                break;
            case WireFormat.LookRequestType:
                ulong hash = r.ReadUInt64();
                if (_looks.TryGetValue(hash, out byte[] blob)) c.OnLook(hash, blob);
                else c.OnRefused("look:unknown");
                break;
            case WireFormat.FollowType:
                string name = WireFormat.ReadString(r);
                string refusal = Follow(a, name, r.ReadBoolean());
                if (refusal != null) c.OnRefused(refusal);
                else c.OnFriends(FriendsOf(a));
                break;
            case WireFormat.FriendsRequestType:
                c.OnFriends(FriendsOf(a));
                break;
            case WireFormat.BoardRequestType:
                var metric = (LeaderboardMetric)r.ReadByte();
                var scope = (LeaderboardScope)r.ReadByte();
                if (!Leaderboard.IsValid(metric) || !Leaderboard.IsValid(scope)) c.OnRefused("board:invalid");
                else c.OnBoard(Leaderboard.Page(metric, scope, Entries(), a.Name, a.Follows));
                break;
            case WireFormat.TransferRequestType:
                a.TransferCode = TransferCodes.New();
                a.TransferExpires = DateTime.UtcNow.AddSeconds(TransferCodes.ValidSeconds);
                a.TransferWrong = 0;
                c.OnTransferCode(a.TransferCode, TransferCodes.ValidSeconds);
                break;
            case WireFormat.ShowcaseType:
                c.OnShowcase(_showcase.Answer(a, ServerWire.ReadShowcase(r)));
                break;
            case WireFormat.ProfileRequestType:
                uint id = r.ReadUInt32();
                c.OnProfile(Profile(a, id, WireFormat.ReadString(r)));
                break;
            default:
                s.Reject("unknown message " + type);
                break;
        }
    }

    /// <summary>Signs the client in: a new name gets an account and a key; a known one needs its key or a live transfer code.</summary>
    private void Hello(Session s, string raw, string resumeToken, BodyArchetype body, bool lobbyFirst, string key, string code)
    {
        if (!PlayerNames.TryNormalize(raw, out string name, out string error)) { s.Reject(PlayerNames.Reject(error)); return; }
        string grant = null;
        string typed = TransferCodes.Normalize(code);
        if (!_accounts.TryGetValue(name, out Account a))
        {
            a = new Account { Name = name };
            _accounts[name] = a;
            grant = Mint(a);
        }
        else if (typed != null)
        {
            if (a.TransferCode == null || DateTime.UtcNow > a.TransferExpires) { s.Reject(PlayerNames.Reject(PlayerNames.Locked)); return; }
            if (typed != a.TransferCode)
            {
                if (++a.TransferWrong >= TransferCodes.MaxWrongTries) a.TransferCode = null;
                s.Reject(PlayerNames.Reject(PlayerNames.Locked));
                return;
            }
            a.TransferCode = null;
            grant = Mint(a);
        }
        else
        {
            string hash = AccountKeys.HashOf(key);
            if (hash == null || !a.KeyHashes.Contains(hash)) { s.Reject(PlayerNames.Reject(PlayerNames.Locked)); return; }
        }
        if (a.Online != null && a.Online != s)
        {
            Session old = a.Online;
            Disconnect(old, false);
            old.Reject("kicked:elsewhere");
        }
        a.Online = s;
        s.Account = a;
        s.Body = body;
        IHostClient c = s;
        if (grant != null) c.OnAccountKey(name, grant);
        c.OnCollection(a.Save.Copy());
        if (lobbyFirst) c.OnLobby();
        else Enter(s, resumeToken);
    }

    private static string Mint(Account a)
    {
        string key = AccountKeys.NewKey();
        a.KeyHashes.Add(AccountKeys.HashOf(key));
        if (a.KeyHashes.Count > AccountKeys.MaxPerAccount) a.KeyHashes.RemoveAt(0);
        return key;
    }

    /// <summary>A goodbye (close frame) frees the seat at once; a lost link holds it for a resume.</summary>
    public void Disconnect(Session s, bool goodbye)
    {
        LeaveBoard(s, goodbye);
        if (s.Account != null && s.Account.Online == s) s.Account.Online = null;
    }

    // ---- the world's boards -------------------------------------------------------------

    private Board BoardOf(Card card)
    {
        if (_boards.TryGetValue(card.Index, out Board b)) return b;
        GeneratedMap map = MapGenerator.Generate(card, Epoch, _config);
        var seats = new List<PlayerSetup>();
        for (int i = 0; i < WorldConfig.MaxPlayers; i++) seats.Add(new PlayerSetup { Name = "", Vacant = true });
        int dwell = 0;
        for (int door = 0; door < WorldTopology.DoorCount; door++)
            if (WorldTopology.Exit(card, door).Gated) dwell |= 1 << door;
        var setup = new MatchSetup
        {
            MapName = map.Map.Name, MapText = map.Text, Rules = _config.Rules.Clone(), Seats = seats,
            ConfigVersion = _config.Version, Camera = _config.For(card).Camera, DwellDoors = dwell
        };
        b = new Board { Card = card, Host = new MatchHost(setup) { ReserveTicks = HoldSeconds * RuleSet.TicksPerSecond }, Seated = new Session[seats.Count] };
        _boards[card.Index] = b;
        return b;
    }

    /// <summary>Seats the client on the board it resumes, or on the world's first card.</summary>
    private void Enter(Session s, string resumeToken)
    {
        if (!string.IsNullOrEmpty(resumeToken))
            foreach (Board b in _boards.Values)
                for (int seat = 0; seat < b.Seated.Length; seat++)
                {
                    if (b.Host.ResumeTokenOf(seat) != resumeToken) continue;
                    s.Board = b;
                    if (b.Host.Resume(s, s.Account.Name, resumeToken) >= 0)
                    {
                        b.Seated[s.Seat] = s;
                        Announce(b, s);
                        return;
                    }
                    s.Board = null;
                }
        Join(s, BoardOf(WorldTopology.AceCards()[0]), -1, -1, -1);
    }

    private void Join(Session s, Board b, int entrance, int bombs, int traps)
    {
        s.Board = b;
        int seat = b.Host.Join(s, s.Account.Name);
        if (seat < 0) { s.Board = null; return; }
        b.Seated[seat] = s;
        b.Host.QueueJoin(seat, new PlayerSetup
        {
            Name = s.Account.Name, Body = s.Body, Bombs = bombs, Traps = traps,
            Doors = WorldTopology.VisibleDoors(b.Card, s.Account.Save.Book.UnlockedSuits())
        }, entrance >= 0 ? entrance : seat % WorldTopology.DoorCount);
        s.Account.Save.Stats.OnArrived(b.Card);
        Announce(b, s);
    }

    /// <summary>Tells the board's other seats the newcomer's look.</summary>
    private void Announce(Board b, Session s)
    {
        var looks = new[] { new SeatLook(s.Seat, s.Account.LookHash) };
        foreach (Session other in b.Seated)
            if (other != null && other != s) ((IHostClient)other).OnLooks(looks, false);
    }

    /// <summary>Unseats the client; <paramref name="release"/> frees the seat at once instead of holding it for a resume.</summary>
    private void LeaveBoard(Session s, bool release)
    {
        Board b = s.Board;
        s.Board = null;
        if (b == null) return;
        int seat = b.Host.Leave(s);
        s.Seat = -1;
        if (seat < 0) return;
        b.Seated[seat] = null;
        if (release) b.Host.ReleaseHold(seat);
        if (b.Host.IsOpen(seat) && b.Host.Match.Players[seat].Present) b.Host.QueueLeave(seat, LeaveReason.None);
    }

    public SeatLook[] LooksOf(Board b, Session joining)
    {
        var looks = new List<SeatLook>();
        if (b != null)
            for (int i = 0; i < b.Seated.Length; i++)
            {
                Session who = i == joining.Seat ? joining : b.Seated[i];
                if (who != null && who.Account.LookHash != 0) looks.Add(new SeatLook(i, who.Account.LookHash));
            }
        return looks.ToArray();
    }

    /// <summary>One tick on every board; then the seams, captures and deaths it produced are booked.</summary>
    public void Step()
    {
        lock (Gate)
        {
            var seams = new List<(Session, Board, SimEvent)>();
            foreach (Board b in _boards.Values)
            {
                b.Host.Step();
                b.Host.Log.Clear(); // frames went out as they were made; nobody here replays them
                for (int seat = 0; seat < b.Seated.Length; seat++)
                    if (b.Host.IsOpen(seat) && b.Host.Match.Players[seat].Present) b.Host.QueueLeave(seat, LeaveReason.None);
                foreach (SimEvent e in b.Host.Match.Events)
                {
                    Session s = e.PlayerId >= 0 && e.PlayerId < b.Seated.Length ? b.Seated[e.PlayerId] : null;
                    if (s == null) continue;
                    PlayStats stats = s.Account.Save.Stats;
                    if (e.Type == SimEventType.TargetCaptured) stats.OnCaptured(b.Card);
                    else if (e.Type == SimEventType.PlayerDied) stats.OnDied();
                    else if (e.Type == SimEventType.TrapTriggered) stats.OnTrapped();
                    else if (e.Type == SimEventType.PlayerExtracted && e.Reason == LeaveReason.Seam) seams.Add((s, b, e));
                }
            }
            foreach ((Session s, Board b, SimEvent e) in seams) Seam(s, b, e);
        }
    }

    /// <summary>A body walked out through a door: its haul goes into the book, and it enters the card behind that door.</summary>
    private void Seam(Session s, Board from, SimEvent e)
    {
        Account a = s.Account;
        CollectionBook book = a.Save.Book;
        if (e.Items != null)
            foreach (int item in e.Items)
            {
                if (WorldRules.IsCardItem(item))
                    book.AddCard(from.Card, WorldRules.CardMaterial(from.Card, Epoch, book.CopiesOf(from.Card)));
                else if (WorldRules.IsFigurineItem(item))
                {
                    WorldRules.FigurineOf(from.Card, item, out Suit ecosystem, out int number);
                    book.AddFigurine(ecosystem, number, WorldRules.FigurineMaterial(from.Card, Epoch, item));
                }
            }
        a.Save.Stats.OnSeam();
        a.Save.Achievements = Achievements.Evaluate(book);
        ((IHostClient)s).OnCollection(a.Save.Copy());
        int door = WorldTopology.DoorAt(from.Host.Match.Map, e.Pos);
        LeaveBoard(s, true);
        if (door < 0) return;
        Passage next = WorldTopology.Exit(from.Card, door);
        Join(s, BoardOf(next.To), next.Door, WorldRules.BombsAfterSeam(e.Bombs), e.Traps);
    }

    // ---- services -----------------------------------------------------------------------

    private void Fuse(Session s, CollectionKind kind, int slot, MaterialGrade material)
    {
        CollectionSnapshot save = s.Account.Save;
        FuseResult result = CollectionItem.ValidSlot(kind, slot)
            ? Fusion.TryFuse(save.Book, CollectionItem.FromSlot(kind, slot), material)
            : FuseResult.InvalidItem;
        if (result == FuseResult.Fused) save.Achievements = Achievements.Evaluate(save.Book);
        ((IHostClient)s).OnFuseResult(result, save.Copy());
    }

    private void SetLook(Session s, byte[] blob)
    {
        if (blob == null || blob.Length > Looks.MaxBytes) { ((IHostClient)s).OnRefused("look:too_large"); return; }
        ulong hash = Looks.HashOf(blob);
        _looks[hash] = blob;
        if (!_lookOwners.ContainsKey(hash)) _lookOwners[hash] = s.Account.Name;
        s.Account.LookHash = hash;
        if (s.Board == null) return;
        var looks = new[] { new SeatLook(s.Seat, hash) };
        foreach (Session other in s.Board.Seated)
            if (other != null) ((IHostClient)other).OnLooks(looks, false);
    }

    /// <summary>Null when done, else the refusal code.</summary>
    public string Follow(Account a, string raw, bool on)
    {
        if (!PlayerNames.TryNormalize(raw, out string name, out _) || !_accounts.ContainsKey(name)) return "follow:unknown";
        if (name == a.Name) return "follow:self";
        if (!on) { a.Follows.Remove(name); return null; }
        if (a.Follows.Contains(name)) return null;
        if (a.Follows.Count >= FriendsList.MaxFollows) return "follow:full";
        a.Follows.Add(name);
        return null;
    }

    public int FollowersOf(string name)
    {
        int n = 0;
        foreach (Account other in _accounts.Values) if (other.Follows.Contains(name)) n++;
        return n;
    }

    private FriendsList FriendsOf(Account a)
    {
        var list = new FriendsList();
        foreach (string name in a.Follows)
        {
            Account f = _accounts[name];
            var e = new FriendEntry { Name = name, LookHash = f.LookHash, Place = FriendPlace.Offline };
            if (f.Online != null && f.Online.Board != null) { e.Place = FriendPlace.OnCard; e.Card = f.Online.Board.Card; }
            else if (f.Online != null) e.Place = FriendPlace.InLobby;
            list.Entries.Add(e);
        }
        return list;
    }

    private List<LeaderboardEntry> Entries()
    {
        var entries = new List<LeaderboardEntry>();
        foreach (Account a in _accounts.Values) entries.Add(new LeaderboardEntry(a.Name, a.Save.Book, a.Save.Stats, a.LookHash));
        return entries;
    }

    private PlayerProfile Profile(Account me, uint id, string asked)
    {
        var p = new PlayerProfile { Id = id, Asked = asked };
        if (!PlayerNames.TryNormalize(asked, out string name, out _) || !_accounts.TryGetValue(name, out Account a))
        {
            p.Code = "profile:unknown";
            return p;
        }
        p.Name = a.Name;
        p.LookHash = a.LookHash;
        p.Self = a == me;
        p.Followed = me.Follows.Contains(a.Name);
        p.Following = a.Follows.Count;
        p.Followers = FollowersOf(a.Name);
        p.Cards = a.Save.Book.DistinctCards;
        p.Figurines = a.Save.Book.DistinctFigurines;
        p.Ranked = Leaderboard.RanksOf(Entries(), a.Name, p.Ranks);
        p.Stats = a.Save.Copy().Stats;
        _showcase.Totals(a.Name, out p.Works, out p.Sales, out p.Likes);
        return p;
    }
}
