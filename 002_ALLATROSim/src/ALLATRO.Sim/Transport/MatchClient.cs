/*
 * Keeps a local copy of a match in step with a server by replaying per-tick command frames that
 * arrive through an IMatchTransport. It also relays lobby, collection, showcase, friends,
 * leaderboard, look and account traffic as properties and events. Callers drive everything from
 * Pump: it drains server notices, sends a ping at most once a second, and builds or rebuilds the
 * Match whenever the transport presents a new welcome. It then submits received frames and plays
 * queued ticks at a paced rate, checking the server's state hashes as it goes. SendCommand
 * schedules local input InputDelayTicks after the latest server tick. When AdaptiveInputDelay is
 * on, link reports raise or lower that delay. Build resets all per-match pacing and scheduling
 * state.
 */
using System;
using System.Collections.Generic;
using ALLATRO.Sim.Collection;

namespace ALLATRO.Sim.Transport
{
    public sealed class MatchClient : IDisposable
    {
        /// <summary>
        /// Tick counts used to pace input and playback. The input delay starts at the default and
        /// adapts between the min and max. The render buffer is the cushion of received but
        /// unplayed ticks that Metronome aims to keep. Falling more than HardCatchUpTicks beyond
        /// that cushion switches Metronome to catch-up.
        /// </summary>
        public const int DefaultInputDelayTicks = 3;
        public const int DefaultMinInputDelayTicks = 2;
        public const int DefaultMaxInputDelayTicks = 6;
        public const int DefaultRenderBufferTicks = 2;
        public const int HardCatchUpTicks = 6;
        /// <summary>
        /// CleanSecondsToDrop counts consecutive clean link reports for our commands before the
        /// delay may fall; SlackToDrop is the least window slack those reports must show.
        /// </summary>
        public const int CleanSecondsToDrop = 3;
        public const int SlackToDrop = 2;

        /// <summary>
        /// How many ticks past the due tick SendCommand may run before it holds a command back.
        /// </summary>
        public const int AheadSlack = 2;
        /// <summary>
        /// Milliseconds per simulation tick; Metronome uses it to convert elapsed wall time into
        /// owed ticks.
        /// </summary>
        const double TickMs = 1000.0 / RuleSet.TicksPerSecond;
        const int PingIntervalMs = 1000;

        public int InputDelayTicks;
        public bool AdaptiveInputDelay;
        public int MinInputDelayTicks = DefaultMinInputDelayTicks;
        public int MaxInputDelayTicks = DefaultMaxInputDelayTicks;
        public int RenderBufferTicks;
        public BodyArchetype Body;
        public string AccountKey;
        public string TransferCode;

        /// <summary>
        /// Welcome number of the setup the current Match was built from; frames and notices
        /// carrying another number belong to a different build.
        /// </summary>
        int _builtWelcome;
        /// <summary>
        /// Fractional ticks owed by elapsed time, capped at 60 and reduced by the ticks actually
        /// applied.
        /// </summary>
        double _dueAccumulator;
        bool _catchingUp;
        int _belowCushionApplied;
        int _lastArrivalTick;
        int _cleanSeconds;
        /// <summary>
        /// Number of upcoming ahead-of-schedule sends to withhold after the input delay drops, so
        /// sends fall back toward the new, lower due tick.
        /// </summary>
        int _skipDebt;
        int _aheadSends;
        int _firstSentTick;
        /// <summary>
        /// Whether the latest link report's window covered ticks we had already sent, so that its
        /// late and missing counts describe our own input.
        /// </summary>
        bool _lastReportOurs;
        /// <summary>
        /// Tick from which this client's own play counts; ticks before it are replayed history.
        /// </summary>
        int _joinTick;
        bool _joinReplayed;
        /// <summary>
        /// Input held back from sending, merged with later input until a command actually goes out.
        /// </summary>
        PlayerCommand _carry;
        bool _carrying;

        public IMatchTransport Transport { get; }
        public Match Match { get; private set; }
        /// <summary>
        /// While in play, the seat comes from the welcome the Match was built with; otherwise the
        /// transport's current seat is reported.
        /// </summary>
        public int Seat => Match == null || Transport.State != TransportState.Joined ? Transport.Seat : _builtSeat;
        public bool Joined => Match != null;
        public int ServerTick { get; private set; }
        /// <summary>
        /// Received server ticks not yet applied locally, never negative.
        /// </summary>
        public int Behind => Match == null ? 0 : Math.Max(0, ServerTick - Match.TickCount);
        public int FramesApplied { get; private set; }
        public int LastSentTick { get; private set; }
        public LinkStats Link { get; } = new LinkStats();
        public int Generation { get; private set; }
        public bool RebuiltThisPump { get; private set; }
        public int BuiltAtTick { get; private set; }

        public int JoinTick => _joinTick;
        public string ResumeToken => Transport.ResumeToken;
        public ALLATRO.Sim.Collection.CollectionSnapshot Collection { get; private set; }
        public int CollectionUpdates { get; private set; }
        public FuseResult? LastFuseResult { get; private set; }
        public int FuseAnswers { get; private set; }
        public event Action<ALLATRO.Sim.Collection.CollectionSnapshot> CollectionChanged;
        public event Action<FuseResult> FuseAnswered;
        public event Action LobbyEntered;
        public event Action<LinkReport> LinkReported;
        public event Action<ulong> LookArrived;
        public FriendsList Friends { get; private set; }
        public int FriendsUpdates { get; private set; }
        public event Action<FriendsList> FriendsChanged;
        public LeaderboardPage LastBoard { get; private set; }
        public int BoardAnswers { get; private set; }
        public event Action<LeaderboardPage> BoardArrived;
        public string LastRefusal { get; private set; }
        public int Refusals { get; private set; }
        public event Action<string> Refused;
        public int LookRequests { get; private set; }
        public int LooksReceived { get; private set; }
        public AccountKeyGrant LastAccountKey { get; private set; }
        public event Action<AccountKeyGrant> AccountKeyArrived;
        public TransferCodeGrant LastTransferCode { get; private set; }
        public int TransferCodesReceived { get; private set; }
        public event Action<TransferCodeGrant> TransferCodeArrived;
        /// <summary>
        /// Stays -1 until a showcase reply other than an unavailable one supplies a balance.
        /// </summary>
        public int Coupons { get; private set; } = -1;
        public int Income { get; private set; }
        public ShowcaseReply LastShowcase { get; private set; }
        public int ShowcaseAnswers { get; private set; }
        public event Action<ShowcaseReply> ShowcaseAnswered;
        public PlayerProfile LastProfile { get; private set; }
        public int ProfileAnswers { get; private set; }
        public event Action<PlayerProfile> ProfileArrived;
        public bool NameLocked => Transport.State == TransportState.Rejected && Transport.CloseReason == PlayerNames.Reject(PlayerNames.Locked);
        public bool InLobby => Transport.State == TransportState.Lobby;
        public bool InPlay => Joined && Transport.State == TransportState.Joined;
        public bool KickedElsewhere => Transport.State == TransportState.Rejected && Transport.CloseReason == "kicked:elsewhere";

        /// <summary>
        /// First tick whose local state hash disagreed with the server's, or -1 while none has.
        /// </summary>
        public int DesyncTick { get; private set; } = -1;

        /// <summary>
        /// Server hashes and join lists keyed by tick, held from frame receipt until that tick is
        /// applied, then removed.
        /// </summary>
        readonly Dictionary<int, ulong> _expectedHash = new Dictionary<int, ulong>();
        readonly Dictionary<int, List<SeatJoin>> _joinsByTick = new Dictionary<int, List<SeatJoin>>();

        BodyArchetype[] _bodies = new BodyArchetype[0];
        int _builtSeat = -1;
        ulong[] _seatLooks = new ulong[0];
        /// <summary>
        /// Look assignments that arrived before a Match existed or for a newer welcome; Build
        /// applies the ones matching its welcome.
        /// </summary>
        readonly List<ServerNotice> _pendingLooks = new List<ServerNotice>();
        /// <summary>
        /// Look blobs by hash, plus the hashes requested but not yet received, so each missing look
        /// is asked for only once.
        /// </summary>
        readonly Dictionary<ulong, byte[]> _lookCache = new Dictionary<ulong, byte[]>();
        readonly HashSet<ulong> _lookRequested = new HashSet<ulong>();

        /// <summary>
        /// Wall-clock timestamps in ms; -1 means not yet recorded.
        /// </summary>
        long _lastPumpMs = -1;
        long _lastSurplusMs = -1;
        long _lastArrivalMs = -1;
        long _lastPingMs = -1;

        /// <summary>
        /// Counters for request ids; the first id issued is 1.
        /// </summary>
        uint _showcaseIds;
        uint _profileIds;

        public BodyArchetype BodyOf(int seat)
        {
            // Seats outside the known range report the standard body.
            return seat >= 0 && seat < _bodies.Length ? _bodies[seat] : BodyArchetype.Standard;
        }

        /// <summary>
        /// A positive input delay also turns on adaptive delay and the default render buffer. Zero
        /// or less turns both off, so Pump then applies every queued tick up to maxTicks without
        /// pacing.
        /// </summary>
        public MatchClient(IMatchTransport transport, int inputDelayTicks = DefaultInputDelayTicks)
        {
            Transport = transport ?? throw new ArgumentNullException(nameof(transport));
            InputDelayTicks = inputDelayTicks;
            AdaptiveInputDelay = inputDelayTicks > 0;
            RenderBufferTicks = inputDelayTicks > 0 ? DefaultRenderBufferTicks : 0;
        }

        public void Connect(string playerName)
        {
            Connect(playerName, null, false);
        }

        public void Connect(string playerName, string resumeToken)
        {
            Connect(playerName, resumeToken, false);
        }

        public void Connect(string playerName, string resumeToken, bool lobbyFirst)
        {
            // Body, AccountKey and TransferCode are read at call time, so set them before
            // connecting.
            Transport.Connect(playerName, resumeToken, Body, lobbyFirst, AccountKey, TransferCode);
        }

        public void RequestTransferCode()
        {
            Transport.SendTransferRequest();
        }

        /// <summary>
        /// Overwrites request.Id with the next number from a per-client counter and returns that
        /// number so the caller can tell requests apart. A null request throws before any id is
        /// used.
        /// </summary>
        public uint RequestShowcase(ShowcaseRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));
            request.Id = ++_showcaseIds;
            Transport.SendShowcase(request);
            return request.Id;
        }

        public uint RequestWallet()
        {
            return RequestShowcase(new ShowcaseRequest { Op = ShowcaseOp.Wallet });
        }

        public uint RequestWorks(WorkKind kind, ShowcaseFilter filter, int page = 0)
        {
            return RequestShowcase(new ShowcaseRequest
            {
                Op = ShowcaseOp.List, Kind = kind, Filter = filter, Page = page
            });
        }

        public uint RequestWorkRanking(WorkKind kind, WorkRanking ranking, int page = 0)
        {
            return RequestShowcase(new ShowcaseRequest
            {
                Op = ShowcaseOp.WorkRank, Kind = kind, WorkRanking = ranking, Page = page
            });
        }

        public uint RequestAuthorRanking(AuthorRanking ranking, int page = 0)
        {
            return RequestShowcase(new ShowcaseRequest
            {
                Op = ShowcaseOp.AuthorRank, AuthorRanking = ranking, Page = page
            });
        }

        public uint RequestWork(ulong hash)
        {
            return RequestShowcase(new ShowcaseRequest { Op = ShowcaseOp.Work, Hash = hash });
        }


        public uint RequestAuthor(string name, int page = 0)
        {
            return RequestShowcase(new ShowcaseRequest { Op = ShowcaseOp.Author, Text = name, Page = page });
        }

        /// <summary>
        /// Builds the next-page request from an earlier reply. The query fields are copied and the
        /// reply's Next cursor becomes After, while Page is left at its default. Returns 0, which
        /// the counter never hands out from its start, when there is no previous reply or no
        /// cursor.
        /// </summary>
        public uint RequestMore(ShowcaseReply previous)
        {
            if (previous == null || String.IsNullOrEmpty(previous.Next)) return 0;
            var request = new ShowcaseRequest
            {
                Op = previous.Op,
                Kind = previous.Kind,
                Filter = previous.Filter,
                WorkRanking = previous.WorkRanking,
                AuthorRanking = previous.AuthorRanking,
                After = previous.Next
            };
            // Author listings are keyed by name, so the name is taken from the reply's author when
            // the reply carries one.
            if (previous.Op == ShowcaseOp.Author && previous.HasAuthor)
                request.Text = previous.Author.Name;
            return RequestShowcase(request);
        }

        public uint RequestProfile(string name)
        {
            // Profile ids use their own counter, independent of showcase ids.
            var id = ++_profileIds;
            Transport.SendProfileRequest(id, name);
            return id;
        }

        public uint PublishLook(ulong lookHash, string name, int price)
        {
            // Publishing always lists the look as a Draletro work under its hash.
            return RequestShowcase(new ShowcaseRequest
            {
                Op = ShowcaseOp.Publish,
                Kind = WorkKind.Draletro,
                Hash = lookHash,
                Text = name,
                Price = price
            });
        }

        public uint LikeWork(ulong hash, bool on = true)
        {
            return RequestShowcase(new ShowcaseRequest { Op = ShowcaseOp.Like, Hash = hash, On = on });
        }

        public uint BuyWork(ulong hash)
        {
            return RequestShowcase(new ShowcaseRequest { Op = ShowcaseOp.Buy, Hash = hash });
        }

        /// <summary>
        /// Returns false for hash 0 or a look already cached. Otherwise returns true, whether this
        /// call sends the request or an earlier one is still outstanding. A hash leaves the
        /// outstanding set when its Look notice arrives.
        /// </summary>
        public bool RequestLook(ulong hash)
        {
            if (hash == 0 || _lookCache.ContainsKey(hash)) return false;
            if (_lookRequested.Add(hash))
            {
                LookRequests++;
                Transport.SendLookRequest(hash);
            }
            return true;
        }

        public void Fuse(CollectionItem item, MaterialGrade material)
        {
            Transport.SendFuse(item.Kind, item.Slot, material);
        }

        public void Fuse(CollectionKind kind, int slot, MaterialGrade material)
        {
            Transport.SendFuse(kind, slot, material);
        }

        public void LeaveToMenu()
        {
            Transport.SendLeaveToMenu();
        }

        public void EnterWorld()
        {
            Transport.SendEnterWorld(Body);
        }

        public void SetLook(byte[] blob)
        {
            // Oversized blobs never reach the transport; they go through the same Refused path as
            // server refusals, with code look:too_large. A copy is cached under its own hash, so
            // this client can show its look without requesting it back, and later changes to the
            // caller's array leave the cache unchanged.
            if (blob == null) throw new ArgumentNullException(nameof(blob));
            if (blob.Length > Looks.MaxBytes)
            {
                TakeRefusal("look:too_large");
                return;
            }
            var copy = (byte[])blob.Clone();
            _lookCache[Looks.HashOf(copy)] = copy;
            Transport.SendSetLook(copy);
        }

        public ulong LookHashOf(int seat)
        {
            return seat >= 0 && seat < _seatLooks.Length ? _seatLooks[seat] : 0UL;
        }

        public bool TryGetLook(ulong hash, out byte[] blob)
        {
            return _lookCache.TryGetValue(hash, out blob);
        }

        public void Follow(string name, bool on = true)
        {
            Transport.SendFollow(name, on);
        }

        public void RequestFriends()
        {
            Transport.SendFriendsRequest();
        }

        public void RequestBoard(LeaderboardMetric metric, LeaderboardScope scope)
        {
            Transport.SendBoardRequest(metric, scope);
        }

        /// <summary>
        /// Runs in a fixed order, and the order matters. Notices are drained first so looks and
        /// link reports are current. The Match is built once the transport has joined, every
        /// waiting frame is submitted, and only then are ticks applied. Returns the number of ticks
        /// applied, never more than maxTicks.
        /// </summary>
        public int Pump(int maxTicks = int.MaxValue)
        {
            // Only Build sets this, so it reads true just for the pump that rebuilt.
            RebuiltThisPump = false;
            var now = LinkClock.NowMs();
            DrainNotices(now);
            MaybePing(now);
            // Before the first build nothing can be simulated; the link is still refreshed, so the
            // bars read zero.
            if (Match == null)
            {
                if (Transport.State != TransportState.Joined)
                {
                    RefreshLink(now);
                    return 0;
                }
                Build(Transport.Setup);
            }
            while (Transport.TryReceive(out var frame))
            {
                // A frame from another welcome triggers a rebuild only when it matches the
                // transport's current setup; frames from stale welcomes are dropped.
                if (frame.Welcome != _builtWelcome)
                {
                    var setup = Transport.Setup;
                    if (setup == null || frame.Welcome != setup.Welcome) continue;
                    Build(setup);
                }
                // A frame whose command count differs from the player count is ignored whole.
                if (frame.Commands.Length == Match.Players.Count)
                {
                    // Only a newer tick moves ServerTick and feeds the jitter estimate, so
                    // repeated or out-of-order frames do neither.
                    if (frame.Tick > ServerTick)
                    {
                        ObserveArrival(frame, now);
                        ServerTick = frame.Tick;
                    }
                    // Hashes and joins are kept only for frames the Match accepted.
                    if (Match.SubmitCommands(frame.Tick, frame.Commands, frame.StartRound,
                        frame.Joins, frame.Leaves))
                    {
                        if (frame.Hash != 0) _expectedHash[frame.Tick] = frame.Hash;
                        if (frame.Joins != null && frame.Joins.Count > 0) _joinsByTick[frame.Tick] = frame.Joins;
                    }
                }
            }
            // Once local play reaches the join tick, SendCommand stops withholding input.
            if (!_joinReplayed && Match.TickCount >= _joinTick) _joinReplayed = true;
            // With a render buffer, Metronome paces ticks to wall time; without one, every queued
            // tick up to maxTicks is applied.
            var due = RenderBufferTicks > 0 ? Metronome(now, maxTicks) : maxTicks;
            var applied = 0;
            while (applied < due && Match.HasQueuedNext)
            {
                var tick = Match.NextTick;
                Match.TickQueued(1);
                applied++;
                FramesApplied++;
                // Join bodies take effect when their tick is applied, not when the frame arrives.
                // A join without a setup gets the standard body, and seats out of range are
                // skipped.
                if (_joinsByTick.TryGetValue(tick, out var joins))
                {
                    _joinsByTick.Remove(tick);
                    for (var i = 0; i < joins.Count; i++)
                    {
                        if (joins[i].Seat >= 0 && joins[i].Seat < _bodies.Length)
                            _bodies[joins[i].Seat] = joins[i].Setup != null ? joins[i].Setup.Body : BodyArchetype.Standard;
                    }
                }
                // The hash is compared after the tick runs. Only the first mismatch is recorded;
                // later ones are ignored until Build resets DesyncTick.
                if (_expectedHash.TryGetValue(tick, out var expected))
                {
                    _expectedHash.Remove(tick);
                    if (DesyncTick < 0 && Match.StateHash() != expected) DesyncTick = tick;
                }
            }
            if (RenderBufferTicks > 0) SettleMetronome(applied);
            RefreshLink(now);
            return applied;
        }

        /// <summary>
        /// Decides how many queued ticks to play this pump, aiming to keep about RenderBufferTicks
        /// unplayed. Example with cushion 2: an accumulator of 2.4 and Behind 5 give due 2. Since 5
        /// minus 2 still exceeds the cushion and a tick interval has passed since the last surplus,
        /// one extra tick is added, and 3 is returned.
        /// </summary>
        int Metronome(long now, int maxTicks)
        {
            // Elapsed time becomes owed ticks; the cap of 60 keeps a long stall from producing a
            // burst.
            if (_lastPumpMs >= 0) _dueAccumulator += (now - _lastPumpMs) / TickMs;
            _lastPumpMs = now;
            if (_dueAccumulator > 60) _dueAccumulator = 60;
            var behind = Behind;
            var cushion = RenderBufferTicks;
            // Catch-up starts when far behind: for example, Behind 9 with cushion 2 exceeds 2 plus
            // HardCatchUpTicks. Catch-up then plays everything above the cushion at once (7 here,
            // limited by maxTicks) and throws away owed time. It stays on until Behind is back at
            // the cushion.
            if (behind > cushion + HardCatchUpTicks) _catchingUp = true;
            if (_catchingUp)
            {
                _dueAccumulator = 0;
                _belowCushionApplied = 0;
                if (behind > cushion) return Math.Min(maxTicks, behind - cushion);
                _catchingUp = false;
            }
            var due = (int)Math.Floor(_dueAccumulator);
            // At most one surplus tick per tick interval, so a backlog above the cushion drains
            // gradually.
            if (due < maxTicks && behind - due > cushion && now - _lastSurplusMs >= TickMs)
            {
                due++;
                _lastSurplusMs = now;
            }
            if (due > behind) due = behind;
            if (due > maxTicks) due = maxTicks;
            // While the buffer sits below the cushion, one tick is dropped after every 60 ticks
            // played that way, slowing playback slightly so the buffer can refill.
            if (behind < cushion)
            {
                _belowCushionApplied += due;
                if (_belowCushionApplied >= 60 && due > 0)
                {
                    _belowCushionApplied = 0;
                    due--;
                }
            }
            else
            {
                _belowCushionApplied = 0;
            }
            return Math.Max(0, due);
        }

        void SettleMetronome(int applied)
        {
            // Ticks actually applied are paid off the owed time. Below the cushion, leftover owed
            // time is capped at 1 so it cannot later be spent in a burst.
            _dueAccumulator -= applied;
            if (_dueAccumulator < 0) _dueAccumulator = 0;
            if (Behind < RenderBufferTicks && _dueAccumulator > 1) _dueAccumulator = 1;
        }

        /// <summary>
        /// Keeps jitter as a moving average of how far each new frame's arrival gap differs from
        /// the gap its tick distance implies. For instance, if TickMs were 20, a frame two ticks
        /// after the last one arriving 50 ms later has excess 10, moving a jitter of 0 to 0.625.
        /// Frames at or before the join tick, or far ahead of local play as in a backlog, update
        /// only the last-arrival record.
        /// </summary>
        void ObserveArrival(TickFrame frame, long now)
        {
            // A transport-supplied arrival time is preferred; the pump time is when the frame is
            // processed, not when it arrived.
            var arrived = frame.ArrivedAtMs > 0 ? frame.ArrivedAtMs : now;
            if (frame.Tick > _joinTick && frame.Tick - Match.TickCount <= RenderBufferTicks + HardCatchUpTicks &&
                _lastArrivalMs >= 0 && frame.Tick > _lastArrivalTick)
            {
                var excess = arrived - _lastArrivalMs - (frame.Tick - _lastArrivalTick) * TickMs;
                Link.JitterMs += (Math.Abs(excess) - Link.JitterMs) / 16.0;
            }
            _lastArrivalMs = arrived;
            _lastArrivalTick = frame.Tick;
        }

        void MaybePing(long now)
        {
            // Pings go out only in the Joined or Lobby states, at most once per PingIntervalMs,
            // carrying the low 32 bits of the clock so OnPong can compute the round trip.
            switch (Transport.State)
            {
                case TransportState.Joined:
                case TransportState.Lobby:
                    if (_lastPingMs >= 0 && now - _lastPingMs < PingIntervalMs) return;
                    _lastPingMs = now;
                    Transport.SendPing(unchecked((uint)now));
                    break;
            }
        }

        /// <summary>
        /// Bars are 0 when not playing or when silent for SilentMs, and 1 on stall-level missing
        /// input or rough jitter. They are 3 when input is clean and jitter calm, otherwise 2. Late
        /// and missing counts only count when the last report covered our own commands.
        /// </summary>
        void RefreshLink(long now)
        {
            Link.Behind = Behind;
            Link.InputDelayTicks = InputDelayTicks;
            Link.RenderBufferTicks = RenderBufferTicks;
            Link.MsSinceLastFrame = _lastArrivalMs >= 0 ? now - _lastArrivalMs : long.MaxValue;
            var late = _lastReportOurs ? Link.LateLastSecond : 0;
            var missing = _lastReportOurs ? Link.MissingLastSecond : 0;
            if (Match == null || Transport.State != TransportState.Joined || Link.MsSinceLastFrame >= LinkStats.SilentMs)
            {
                Link.Bars = 0;
            }
            else if (missing >= LinkStats.StallMissing || Link.JitterMs >= LinkStats.RoughJitterMs)
            {
                Link.Bars = 1;
            }
            else if (missing == 0 && late == 0 && Link.JitterMs < LinkStats.CalmJitterMs)
            {
                Link.Bars = 3;
            }
            else
            {
                Link.Bars = 2;
            }
        }

        /// <summary>
        /// Copies the server's totals and window counts into Link, then adjusts the input delay
        /// when adaptive delay is on and a Match exists. A report counts as ours only if our first
        /// sent tick is at or before its window start (report.Tick minus LinkReportTicks plus 1)
        /// and the window held commands. In such a report, any late or missing input raises the
        /// delay by one. CleanSecondsToDrop clean reports in a row, with calm jitter and at least
        /// SlackToDrop slack, lower it by one.
        /// </summary>
        void OnLinkReport(LinkReport report)
        {
            Link.Reports++;
            Link.LateTotal = report.Late;
            Link.MissingTotal = report.Missing;
            Link.DroppedTotal = report.Dropped;
            Link.LateLastSecond = report.LateInWindow;
            Link.MissingLastSecond = report.MissingInWindow;
            Link.MinSlackLastSecond = report.MinSlackInWindow;
            var ours = _firstSentTick > 0 && _firstSentTick <= report.Tick - MatchHost.LinkReportTicks + 1 &&
                       report.CommandsInWindow > 0;
            _lastReportOurs = ours;
            if (AdaptiveInputDelay && Match != null)
            {
                if (ours)
                {
                    if (report.LateInWindow + report.MissingInWindow > 0)
                    {
                        _cleanSeconds = 0;
                        if (InputDelayTicks < MaxInputDelayTicks)
                        {
                            InputDelayTicks++;
                            Link.DelayRaises++;
                        }
                    }
                    else
                    {
                        _cleanSeconds++;
                        var steadyArrival = Link.JitterMs < LinkStats.CalmJitterMs;
                        var ahead = report.MinSlackInWindow != LinkReport.NoCommand && report.MinSlackInWindow >= SlackToDrop;
                        if (_cleanSeconds >= CleanSecondsToDrop && steadyArrival && ahead &&
                            InputDelayTicks > MinInputDelayTicks)
                        {
                            InputDelayTicks--;
                            // The lower delay moves the due tick back by one, so one upcoming
                            // ahead-of-schedule send is withheld rather than sent.
                            _skipDebt++;
                            _cleanSeconds = 0;
                            Link.DelayDrops++;
                        }
                    }
                }
                // The clamp runs on every report, ours or not, so changes to the bounds take
                // effect here.
                if (InputDelayTicks < MinInputDelayTicks) InputDelayTicks = MinInputDelayTicks;
                if (InputDelayTicks > MaxInputDelayTicks) InputDelayTicks = MaxInputDelayTicks;
            }
            // Subscribers see the report after the delay has been adjusted.
            var handler = LinkReported;
            if (handler != null) handler(report);
        }

        void OnPong(uint pingMs, long now)
        {
            // Unsigned subtraction keeps the round trip correct across wraparound of the 32-bit
            // stamp, and values above 60000 ms are discarded. While the estimate is negative it
            // takes the sample as is; after that it moves a quarter of the way toward each new
            // sample, so 100 followed by a 140 sample gives 110.
            var rtt = unchecked((uint)now) - pingMs;
            if (rtt > 60000) return;
            Link.Pongs++;
            Link.RttEstimateMs = Link.RttEstimateMs < 0 ? rtt : Link.RttEstimateMs + (rtt - Link.RttEstimateMs) / 4.0;
        }

        /// <summary>
        /// Handles every waiting notice, raising each event synchronously inside Pump before any
        /// frame is processed.
        /// </summary>
        void DrainNotices(long now)
        {
            while (Transport.TryReceiveNotice(out var notice))
            {
                switch (notice.Kind)
                {
                    case NoticeKind.Collection:
                        TakeCollection(notice.Collection);
                        break;
                    case NoticeKind.FuseResult:
                        // TakeCollection ignores a null snapshot, so the fuse result is still
                        // recorded and raised while the collection stays as it was.
                        TakeCollection(notice.Collection);
                        LastFuseResult = notice.FuseResult;
                        FuseAnswers++;
                        var fused = FuseAnswered;
                        if (fused != null) fused(notice.FuseResult);
                        break;
                    case NoticeKind.Lobby:
                        var lobby = LobbyEntered;
                        if (lobby != null) lobby();
                        break;
                    case NoticeKind.LinkReport:
                        if (notice.Link != null) OnLinkReport(notice.Link);
                        break;
                    case NoticeKind.Pong:
                        OnPong(notice.PingMs, now);
                        break;
                    case NoticeKind.Looks:
                        // Looks for an older welcome are dropped. Those that arrive before a Match
                        // exists, or for a newer welcome, wait for Build.
                        if (notice.Looks != null && notice.Welcome >= _builtWelcome)
                        {
                            if (Match == null || notice.Welcome > _builtWelcome)
                                _pendingLooks.Add(notice);
                            else
                                ApplyLooks(notice);
                        }
                        break;
                    case NoticeKind.Look:
                        if (notice.LookBlob != null && notice.LookHash != 0)
                        {
                            // A received blob is cached and cleared from the outstanding set, so
                            // later RequestLook calls for it return false.
                            _lookCache[notice.LookHash] = notice.LookBlob;
                            _lookRequested.Remove(notice.LookHash);
                            LooksReceived++;
                            var arrived = LookArrived;
                            if (arrived != null) arrived(notice.LookHash);
                        }
                        break;
                    case NoticeKind.Friends:
                        if (notice.Friends != null)
                        {
                            Friends = notice.Friends;
                            FriendsUpdates++;
                            var changed = FriendsChanged;
                            if (changed != null) changed(notice.Friends);
                        }
                        break;
                    case NoticeKind.Board:
                        if (notice.Board != null)
                        {
                            LastBoard = notice.Board;
                            BoardAnswers++;
                            var arrived = BoardArrived;
                            if (arrived != null) arrived(notice.Board);
                        }
                        break;
                    case NoticeKind.Refused:
                        TakeRefusal(notice.Code);
                        break;
                    case NoticeKind.AccountKey:
                        if (!String.IsNullOrEmpty(notice.Key))
                        {
                            var grant = new AccountKeyGrant { Name = notice.AccountName, Key = notice.Key };
                            LastAccountKey = grant;
                            // The granted key replaces any transfer code, so later Connect calls
                            // pass the key and no transfer code.
                            AccountKey = grant.Key;
                            TransferCode = null;
                            var arrived = AccountKeyArrived;
                            if (arrived != null) arrived(grant);
                        }
                        break;
                    case NoticeKind.Showcase:
                        var reply = notice.Showcase;
                        if (reply != null)
                        {
                            // An unavailable reply is still recorded and raised, but leaves
                            // Coupons and Income unchanged.
                            if (reply.Code != "showcase:unavailable")
                            {
                                Coupons = reply.Balance;
                                Income = reply.Income;
                            }
                            LastShowcase = reply;
                            ShowcaseAnswers++;
                            var shown = ShowcaseAnswered;
                            if (shown != null) shown(reply);
                        }
                        break;
                    case NoticeKind.Profile:
                        var profile = notice.Profile;
                        if (profile != null)
                        {
                            LastProfile = profile;
                            ProfileAnswers++;
                            var shown = ProfileArrived;
                            if (shown != null) shown(profile);
                        }
                        break;
                    case NoticeKind.TransferCode:
                        var transferGrant = new TransferCodeGrant
                        {
                            Code = notice.TransferCode,
                            ValidSeconds = notice.TransferSeconds,
                            ReceivedAtMs = now
                        };
                        LastTransferCode = transferGrant;
                        TransferCodesReceived++;
                        var transferArrived = TransferCodeArrived;
                        if (transferArrived != null) transferArrived(transferGrant);
                        break;
                }
            }
        }

        void TakeCollection(CollectionSnapshot snapshot)
        {
            if (snapshot == null) return;
            Collection = snapshot;
            CollectionUpdates++;
            var handler = CollectionChanged;
            if (handler != null) handler(snapshot);
        }

        void TakeRefusal(string code)
        {
            LastRefusal = code;
            Refusals++;
            var handler = Refused;
            if (handler != null) handler(code);
        }

        /// <summary>
        /// A full assignment first clears every seat's hash; a partial one changes only the listed
        /// seats. Seats outside the current player count are skipped, and each unseen non-zero hash
        /// is requested once.
        /// </summary>
        void ApplyLooks(ServerNotice notice)
        {
            if (notice.LooksFull) Array.Clear(_seatLooks, 0, _seatLooks.Length);
            foreach (var assignment in notice.Looks)
            {
                if (assignment.Seat < 0 || assignment.Seat >= _seatLooks.Length) continue;
                _seatLooks[assignment.Seat] = assignment.Hash;
                if (assignment.Hash != 0 && !_lookCache.ContainsKey(assignment.Hash) && _lookRequested.Add(assignment.Hash))
                {
                    LookRequests++;
                    Transport.SendLookRequest(assignment.Hash);
                }
            }
        }

        /// <summary>
        /// Schedules one command for the tick InputDelayTicks after the next server tick. Nothing
        /// is sent unless the Match is joined and was built from the transport's current welcome.
        /// Example with ServerTick 100 and delay 3: the due tick is 104, and if LastSentTick is
        /// 100, ticks 101 to 103 get the command's movement before it is sent for 104.
        /// </summary>
        public void SendCommand(PlayerCommand command)
        {
            if (Match == null || Transport.State != TransportState.Joined) return;
            var seatSetup = Transport.Setup;
            if (seatSetup != null && seatSetup.Welcome != _builtWelcome) return;
            // Before the join tick is replayed, input is merged into the carry with movement
            // cleared, so only non-move input survives to the first real send.
            if (!_joinReplayed && InputDelayTicks > 0)
            {
                var earlyMove = command;
                earlyMove.HasMove = false;
                _carry = _carrying ? InputPolicy.Merge(_carry, earlyMove) : earlyMove;
                _carrying = true;
                return;
            }
            var dueTick = ServerTick + 1 + InputDelayTicks;
            var target = Math.Max(LastSentTick + 1, dueTick);
            // Running means the next free tick is already past the due tick. Example: ServerTick
            // 100, delay 3 and LastSentTick 106 give target 107 against due 104. Being more than
            // AheadSlack ahead, the command is merged into the carry instead of sent. Outstanding
            // skip debt, or 60 ahead sends in a row, also hold one back.
            var running = LastSentTick > 0 && target > dueTick;
            _aheadSends = running ? _aheadSends + 1 : 0;
            if (running && (_skipDebt > 0 || target > dueTick + AheadSlack || _aheadSends >= 60))
            {
                if (_skipDebt > 0) _skipDebt--;
                _aheadSends = 0;
                _carry = _carrying ? InputPolicy.Merge(_carry, command) : command;
                _carrying = true;
                Link.HeldBack++;
                return;
            }
            // Withheld input is folded into the command that finally goes out.
            if (_carrying)
            {
                command = InputPolicy.Merge(_carry, command);
                _carrying = false;
            }
            // Gaps between the last sent tick and the target are filled with the command's
            // movement only, starting no earlier than the next server tick, so every tick from
            // there on gets input.
            if (LastSentTick > 0)
            {
                var hold = InputPolicy.MoveOnly(command);
                for (var tick = Math.Max(LastSentTick + 1, ServerTick + 1); tick < target; tick++)
                {
                    Transport.Send(tick, hold);
                    Link.HolesFilled++;
                }
            }
            // The first target marks where link reports begin to describe our input.
            if (_firstSentTick == 0) _firstSentTick = target;
            LastSentTick = target;
            Transport.Send(target, command);
        }

        /// <summary>
        /// Creates the Match from the setup's snapshot when there is one, otherwise fresh, and
        /// resets all per-build state. That covers the tick tables, bodies, pacing, send scheduling
        /// and the desync mark. ServerTick starts at the local tick count. The join tick is the
        /// snapshot tick, or the transport's tick at join when there is no snapshot; SendCommand
        /// withholds input while ticks before it are replayed.
        /// </summary>
        void Build(MatchSetup setup)
        {
            Match = setup.Snapshot != null ? MatchSnapshot.Read(setup, setup.Snapshot) : setup.CreateMatch();
            BuiltAtTick = Match.TickCount;
            _builtWelcome = setup.Welcome;
            _builtSeat = setup.WelcomeSeat >= 0 ? setup.WelcomeSeat : Transport.Seat;
            _expectedHash.Clear();
            _joinsByTick.Clear();
            // Bodies come from the setup's seat list when it is present, with missing entries set
            // to standard; otherwise each player gets a standard body.
            _bodies = new BodyArchetype[setup.Seats != null ? setup.Seats.Count : Match.Players.Count];
            for (var i = 0; i < _bodies.Length; i++)
                _bodies[i] = setup.Seats != null && i < setup.Seats.Count && setup.Seats[i] != null ? setup.Seats[i].Body : BodyArchetype.Standard;
            ServerTick = Match.TickCount;
            LastSentTick = 0;
            _firstSentTick = 0;
            _lastReportOurs = false;
            _joinTick = setup.Snapshot != null ? Match.TickCount : Transport.TickCountAtJoin;
            _joinReplayed = Match.TickCount >= _joinTick;
            _skipDebt = 0;
            _aheadSends = 0;
            _carrying = false;
            _cleanSeconds = 0;
            _dueAccumulator = 0;
            _belowCushionApplied = 0;
            _catchingUp = false;
            _lastArrivalMs = -1;
            _lastArrivalTick = 0;
            DesyncTick = -1;
            _seatLooks = new ulong[Match.Players.Count];
            // Pending looks for this welcome are applied, then they and any older ones are
            // discarded, while looks for newer welcomes stay queued.
            for (var i = 0; i < _pendingLooks.Count; i++)
            {
                if (_pendingLooks[i].Welcome == _builtWelcome) ApplyLooks(_pendingLooks[i]);
            }
            _pendingLooks.RemoveAll(n => n.Welcome <= _builtWelcome);
            Generation++;
            // The first build is not reported as a rebuild.
            RebuiltThisPump = Generation > 1;
        }

        /// <summary>
        /// Disposing the client also disposes the transport given to the constructor.
        /// </summary>
        public void Dispose()
        {
            Transport.Dispose();
        }
    }
}
