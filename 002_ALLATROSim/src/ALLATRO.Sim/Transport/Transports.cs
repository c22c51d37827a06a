/*
 * Runs a match against a MatchHost in the same process, with no network in between. Commands go
 * straight to _host.Receive, and the host answers through the IHostClient callbacks. Those
 * callbacks queue tick frames in _inbox and everything else in _notices, and the caller drains
 * them with TryReceive and TryReceiveNotice. State starts at the default value, moves to
 * Connecting, then to Lobby or Joined, and ends as Closed or Rejected. Requests for services that
 * only a remote host offers get an immediate refusal code or an empty reply as a notice. _welcomes
 * counts OnWelcome calls, and that count goes into the setup, into each frame through CopyFor, and
 * into looks notices.
 */
using System;
using System.Collections.Generic;
using ALLATRO.Sim.Collection;

namespace ALLATRO.Sim.Transport
{
    /// <summary>
    /// A match in this process: the transport without the wire. Commands go
    /// straight to the host; frames and notices queue up until read. Services
    /// only a remote host offers answer with a refusal or an empty reply.
    /// </summary>
    public sealed class LocalTransport : IMatchTransport, IDisposable, IHostClient
    {
        /// <summary>Largest look blob accepted, in bytes.</summary>
        private const int MaxLookBytes = Looks.MaxBytes;

        private readonly MatchHost _host;
        private string _name;
        /// <summary>
        /// Starts at zero and is incremented before use, so the first welcome carries 1.
        /// </summary>
        private int _welcomes;
        /// <summary>
        /// Zero means no look has been set; OnWelcome and SendLookRequest both treat 0 as absent.
        /// </summary>
        private ulong _lookHash;
        private byte[] _look;
        private readonly Queue<TickFrame> _inbox = new Queue<TickFrame>();
        private readonly Queue<ServerNotice> _notices = new Queue<ServerNotice>();

        /// <summary>
        /// Stays -1 until a welcome arrives, and OnLobby sets it back to -1.
        /// </summary>
        public int Seat { get; private set; } = -1;

        public LocalTransport(MatchHost host)
        {
            _host = host;
        }

        public TransportState State { get; private set; }
        public string CloseReason { get; private set; }
        public MatchSetup Setup { get; private set; }
        public int TickCountAtJoin { get; private set; }
        public string ResumeToken { get; private set; }

        public void Connect(string playerName) =>
            Connect(playerName, null, default(BodyArchetype), false);

        public void Connect(string playerName, string resumeToken) =>
            Connect(playerName, resumeToken, default(BodyArchetype), false);

        public void Connect(string playerName, string resumeToken, BodyArchetype body, bool lobbyFirst = false) =>
            Connect(playerName, resumeToken, body, lobbyFirst, null, null);

        public void Connect(string playerName, string resumeToken, BodyArchetype body, bool lobbyFirst,
                            string accountKey, string transferCode)
        {
            // Only a transport in its default state connects; any later call, including one after
            // Close, does nothing.
            if (State != default(TransportState)) return;
            _name = playerName;
            State = TransportState.Connecting;
            // Goes straight to the lobby without joining; SendEnterWorld later joins under the
            // name stored here.
            if (lobbyFirst)
            {
                ((IHostClient)this).OnLobby();
                return;
            }
            // A resume that returns a negative result falls through to a fresh Join under the same
            // name.
            if (!string.IsNullOrEmpty(resumeToken) && _host.Resume(this, playerName, resumeToken) >= 0) return;
            _host.Join(this, playerName);
        }

        public void Send(int targetTick, PlayerCommand command)
        {
            // Commands sent before joining, in the lobby or after closing are dropped.
            if (State == TransportState.Joined) _host.Receive(Seat, targetTick, command);
        }

        public void SendPing(uint clientMs)
        {
            // The pong is queued at once with the client's own timestamp, so the measured round
            // trip is only the caller's polling delay.
            if (State == TransportState.Joined || State == TransportState.Lobby)
                _notices.Enqueue(ServerNotice.OfPong(clientMs));
        }

        public bool TryReceive(out TickFrame frame)
        {
            if (_inbox.Count > 0)
            {
                frame = _inbox.Dequeue();
                return true;
            }
            frame = null;
            return false;
        }

        public bool TryReceiveNotice(out ServerNotice notice)
        {
            if (_notices.Count > 0)
            {
                notice = _notices.Dequeue();
                return true;
            }
            notice = null;
            return false;
        }

        /// <summary>
        /// A linked transport always answers a fuse with UnknownAccount and an empty collection.
        /// </summary>
        public void SendFuse(CollectionKind kind, int slot, MaterialGrade material)
        {
            if (State != TransportState.Joined && State != TransportState.Lobby) return;
            ((IHostClient)this).OnFuseResult(FuseResult.UnknownAccount, CollectionSnapshot.Empty());
        }

        public void SendLeaveToMenu()
        {
            if (State != TransportState.Joined) return;
            // Leave gives the seat or a negative value, and ReleaseHold runs only for a real seat.
            // The transport then drops to the lobby.
            int seat = _host.Leave(this);
            if (seat >= 0) _host.ReleaseHold(seat);
            ((IHostClient)this).OnLobby();
        }

        public void SendEnterWorld(BodyArchetype body)
        {
            if (State != TransportState.Lobby) return;
            _host.Join(this, _name);
        }

        private bool Linked => State == TransportState.Joined || State == TransportState.Lobby;

        public void SendSetLook(byte[] blob)
        {
            if (!Linked || blob == null) return;
            // An oversized blob queues the "look:too_large" refusal and leaves the stored look and
            // hash unchanged.
            if (blob.Length > MaxLookBytes)
            {
                ((IHostClient)this).OnRefused("look:too_large");
                return;
            }
            // Keeping a clone means later changes to the caller's array do not alter the stored
            // look. The hash is computed from the same contents.
            _look = (byte[])blob.Clone();
            _lookHash = Looks.HashOf(blob);
            // In the lobby the look is only stored; the full looks notice queued by the next
            // OnWelcome announces it.
            if (State == TransportState.Joined)
                ((IHostClient)this).OnLooks(new[] { new SeatLook(Seat, _lookHash) }, false);
        }

        public void SendLookRequest(ulong hash)
        {
            // Only this transport's own look can be fetched; any other hash, or 0, gets no reply.
            if (Linked && hash != 0ul && hash == _lookHash) ((IHostClient)this).OnLook(hash, _look);
        }

        public void SendFollow(string name, bool on)
        {
            if (Linked) ((IHostClient)this).OnRefused("follow:unknown");
        }

        public void SendFriendsRequest()
        {
            if (Linked) ((IHostClient)this).OnFriends(new FriendsList());
        }

        public void SendBoardRequest(LeaderboardMetric metric, LeaderboardScope scope)
        {
            if (Linked) ((IHostClient)this).OnBoard(new LeaderboardPage { Metric = metric, Scope = scope });
        }

        public void SendTransferRequest()
        {
            if (Linked) ((IHostClient)this).OnRefused("transfer:unavailable");
        }

        public void SendShowcase(ShowcaseRequest request)
        {
            if (Linked && request != null)
                ((IHostClient)this).OnShowcase(new ShowcaseReply { Id = request.Id, Op = request.Op, Code = "showcase:unavailable" });
        }

        public void SendProfileRequest(uint id, string name)
        {
            if (Linked)
                ((IHostClient)this).OnProfile(new PlayerProfile { Id = id, Asked = name, Code = "profile:unknown" });
        }

        public void Close()
        {
            if (State == TransportState.Joined)
            {
                int seat = _host.Leave(this);
                if (seat >= 0) _host.ReleaseHold(seat);
            }
            // A rejected transport keeps the Rejected state, so CloseReason still matches it after
            // Close.
            if (State != TransportState.Rejected) State = TransportState.Closed;
        }

        public void Dispose() => Close();

        void IHostClient.OnWelcome(MatchSetup setup, int seat, int tickCount, string resumeToken)
        {
            // The host's setup object is stamped with the welcome count and seat before it is
            // stored, so each join can be told apart.
            setup.Welcome = ++_welcomes;
            setup.WelcomeSeat = seat;
            Setup = setup;
            Seat = seat;
            TickCountAtJoin = tickCount;
            ResumeToken = resumeToken;
            // Once Joined, a full looks notice follows. It lists only this seat when a look is
            // set, and is empty otherwise.
            State = TransportState.Joined;
            ((IHostClient)this).OnLooks(
                _lookHash != 0ul ? new[] { new SeatLook(seat, _lookHash) } : new SeatLook[0], true);
        }

        /// <summary>
        /// The current welcome count is handed to CopyFor, and the result is queued rather than the
        /// host's frame itself.
        /// </summary>
        void IHostClient.OnFrame(TickFrame frame) => _inbox.Enqueue(frame.CopyFor(_welcomes));

        void IHostClient.OnRejected(string reason)
        {
            CloseReason = reason;
            State = TransportState.Rejected;
        }

        void IHostClient.OnCollection(CollectionSnapshot snapshot) =>
            _notices.Enqueue(ServerNotice.OfCollection(snapshot));

        void IHostClient.OnFuseResult(FuseResult result, CollectionSnapshot snapshot) =>
            _notices.Enqueue(ServerNotice.OfFuseResult(result, snapshot));

        void IHostClient.OnLobby()
        {
            // Entering the lobby gives up the seat; Send then drops commands until a new welcome.
            Seat = -1;
            State = TransportState.Lobby;
            _notices.Enqueue(ServerNotice.OfLobby());
        }

        void IHostClient.OnLinkReport(LinkReport report) =>
            _notices.Enqueue(ServerNotice.OfLinkReport(report));

        void IHostClient.OnLooks(SeatLook[] looks, bool full) =>
            _notices.Enqueue(ServerNotice.OfLooks(looks, full, _welcomes));

        void IHostClient.OnLook(ulong hash, byte[] blob) =>
            _notices.Enqueue(ServerNotice.OfLook(hash, blob));

        void IHostClient.OnFriends(FriendsList friends) =>
            _notices.Enqueue(ServerNotice.OfFriends(friends));

        void IHostClient.OnBoard(LeaderboardPage page) =>
            _notices.Enqueue(ServerNotice.OfBoard(page));

        void IHostClient.OnRefused(string code) =>
            _notices.Enqueue(ServerNotice.OfRefused(code));

        void IHostClient.OnAccountKey(string name, string key) =>
            _notices.Enqueue(ServerNotice.OfAccountKey(name, key));

        void IHostClient.OnTransferCode(string code, int validSeconds) =>
            _notices.Enqueue(ServerNotice.OfTransferCode(code, validSeconds));

        void IHostClient.OnShowcase(ShowcaseReply reply) =>
            _notices.Enqueue(ServerNotice.OfShowcase(reply));

        void IHostClient.OnProfile(PlayerProfile profile) =>
            _notices.Enqueue(ServerNotice.OfProfile(profile));
    }
}
