using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace ALLATRO.Sim.Transport;

/// <summary>A real TCP link to a headless match host, spoken in <see cref="WireFormat"/>.</summary>
/// <remarks>
/// <para>
/// <b>The one thread-safety rule.</b> <see cref="ClientWebSocket"/> has a strict contract: at
/// most one in-flight send and at most one in-flight receive, on any instance. So every byte is
/// produced and consumed by exactly one owner: the background task owns both <i>directions</i> —
/// it is the only code that touches the socket — and everything the game thread needs to send goes
/// through the <see cref="_outbox"/> queue. The inbox and the outbox are the only things shared
/// with the game thread, and both are concurrent queues, so <see cref="TryReceive"/> and the send
/// methods are safe to call from the game's main thread while the socket runs elsewhere.
/// </para>
/// </remarks>
public sealed class WebSocketTransport : IMatchTransport, IDisposable
{
    private const int ReceiveBufferSize = 16 * 1024;

    private readonly Uri _uri;
    private ClientWebSocket _socket;
    /// <summary>
    /// Stored as an int rather than the enum so Interlocked.CompareExchange can act on it, and
    /// volatile so the game thread sees writes made on the socket thread.
    /// </summary>
    private volatile int _state = (int)TransportState.Idle;
    private volatile string _closeReason;
    private volatile MatchSetup _setup;
    private volatile int _tickCountAtJoin;
    /// <summary>
    /// -1 means no seat: before the first welcome and after the server returns us to the lobby.
    /// </summary>
    private volatile int _seat = -1;
    private volatile string _resumeToken;

    /// <summary>
    /// How many <c>WelcomePayload</c>s the server has sent us so far — 1 on the first join,
    /// 2 after a reconnect, and so on. Every <see cref="TickFrame"/> carries the value that was
    /// current when it arrived: tick indices are match-relative, so a frame from welcome 2
    /// overlapping a frame from welcome 1 is a different tick, and the match clock needs to know.
    /// Only ever mutated from the receive loop, read from the game thread via the frame.
    /// </summary>
    private int _welcomes;
    private readonly ConcurrentQueue<TickFrame> _inbox = new();
    private readonly ConcurrentQueue<ServerNotice> _notices = new();
    private readonly ConcurrentQueue<byte[]> _outbox = new();
    /// <summary>
    /// Released once per queued payload; the count can run ahead of the queue because one wake
    /// drains every payload present, and a surplus wake just finds the queue empty.
    /// </summary>
    private readonly SemaphoreSlim _outboxSignal = new(0);
    private readonly CancellationTokenSource _cts = new();
    private readonly TaskCompletionSource<bool> _receiveDone = new();

    /// <summary>Connects to <paramref name="uri"/> — <c>ws://host:port</c> — but does not block.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="uri"/> is null.</exception>
    public WebSocketTransport(Uri uri)
    {
        _uri = uri ?? throw new ArgumentNullException(nameof(uri));
    }

    /// <inheritdoc cref="WebSocketTransport(Uri)"/>
    public WebSocketTransport(string url) : this(new Uri(url)) { }

    /// <inheritdoc/>
    public TransportState State => (TransportState)_state;

    /// <inheritdoc/>
    public string CloseReason => _closeReason;

    /// <inheritdoc/>
    public int Seat => _seat;

    /// <inheritdoc/>
    public MatchSetup Setup => _setup;

    /// <inheritdoc/>
    public int TickCountAtJoin => _tickCountAtJoin;

    /// <summary>
    /// The token the server issued for this join. Save it; <see cref="Connect(string, string)"/>
    /// with it resumes this seat if the link drops.
    /// </summary>
    public string ResumeToken => _resumeToken;

    /// <inheritdoc/>
    /// <remarks>Idempotent: a second call on an already-started transport is ignored.</remarks>
    public void Connect(string playerName)
    {
        Connect(playerName, null);
    }

    /// <inheritdoc/>
    public void Connect(string playerName, string resumeToken)
    {
        Connect(playerName, resumeToken, BodyArchetype.Standard);
    }

    /// <inheritdoc cref="IMatchTransport.Connect(string, string, BodyArchetype, bool)"/>
    public void Connect(string playerName, string resumeToken, BodyArchetype body, bool lobbyFirst = false)
    {
        Connect(playerName, resumeToken, body, lobbyFirst, null, null);
    }

    /// <summary>
    /// Starts the link, also handing the server an account key and a transfer code, either of
    /// which may be null. Idempotent: a second call on an already-started transport is ignored.
    /// </summary>
    public void Connect(string playerName, string resumeToken, BodyArchetype body, bool lobbyFirst, string accountKey, string transferCode)
    {
        // Only the first call moves the state from Idle; no shown code ever sets Idle again, so a
        // closed instance cannot be reconnected and a new transport is needed.
        if (Interlocked.CompareExchange(ref _state, (int)TransportState.Connecting, (int)TransportState.Idle)
            != (int)TransportState.Idle)
        {
            return;
        }

        // Fire-and-forget: there is nobody to await, and the background task is the sole owner
        // of the socket — so this hello and every later send go through `_outbox` and
        // are written only from the send loop.
        byte[] hello = WireFormat.Hello(playerName ?? "", resumeToken, body, lobbyFirst, accountKey, transferCode);
        // Task.Run keeps the connect handshake off the caller's thread.
        _ = Task.Run(() => RunAsync(hello));
    }

    /// <inheritdoc/>
    public void Send(int targetTick, PlayerCommand command)
    {
        // Inputs are dropped silently in every state but Joined, including Lobby.
        if (State != TransportState.Joined)
        {
            return;
        }
        Enqueue(WireFormat.Input(targetTick, command));
    }

    /// <inheritdoc/>
    /// <remarks>Legal in either <see cref="TransportState.Joined"/> or <see cref="TransportState.Lobby"/>.</remarks>
    public void SendPing(uint clientMs)
    {
        if (State != TransportState.Joined && State != TransportState.Lobby)
        {
            return;
        }
        Enqueue(WireFormat.Ping(clientMs));
    }

    /// <inheritdoc/>
    public bool TryReceive(out TickFrame frame) => _inbox.TryDequeue(out frame);

    /// <inheritdoc/>
    public bool TryReceiveNotice(out ServerNotice notice) => _notices.TryDequeue(out notice);

    /// <inheritdoc/>
    public void SendFuse(Sim.Collection.CollectionKind kind, int slot, MaterialGrade material)
    {
        if (State != TransportState.Joined && State != TransportState.Lobby)
        {
            return;
        }
        Enqueue(WireFormat.Fuse(kind, slot, material));
    }

    /// <inheritdoc/>
    public void SendLeaveToMenu()
    {
        if (State != TransportState.Joined)
        {
            return;
        }
        Enqueue(WireFormat.LeaveToMenu());
    }

    /// <inheritdoc/>
    public void SendEnterWorld(BodyArchetype body)
    {
        if (State != TransportState.Lobby)
        {
            return;
        }
        Enqueue(WireFormat.EnterWorld(body));
    }

    /// <summary>
    /// The states in which the server has accepted us, whether seated in the match or in the lobby.
    /// </summary>
    private bool Linked => State == TransportState.Joined || State == TransportState.Lobby;

    /// <inheritdoc/>
    public void SendSetLook(byte[] blob)
    {
        if (Linked && blob != null)
        {
            Enqueue(WireFormat.SetLook(blob));
        }
    }

    /// <inheritdoc/>
    public void SendLookRequest(ulong hash)
    {
        if (Linked)
        {
            Enqueue(WireFormat.LookRequest(hash));
        }
    }

    /// <inheritdoc/>
    public void SendFollow(string name, bool on)
    {
        if (Linked)
        {
            Enqueue(WireFormat.Follow(name, on));
        }
    }

    /// <inheritdoc/>
    public void SendFriendsRequest()
    {
        if (Linked)
        {
            Enqueue(WireFormat.FriendsRequest());
        }
    }

    /// <inheritdoc/>
    public void SendBoardRequest(Sim.Collection.LeaderboardMetric metric, Sim.Collection.LeaderboardScope scope)
    {
        if (Linked)
        {
            Enqueue(WireFormat.BoardRequest(metric, scope));
        }
    }

    /// <inheritdoc/>
    public void SendTransferRequest()
    {
        if (Linked)
        {
            Enqueue(WireFormat.TransferRequest());
        }
    }

    /// <inheritdoc/>
    public void SendShowcase(ShowcaseRequest request)
    {
        if (Linked && request != null)
        {
            Enqueue(WireFormat.Showcase(request));
        }
    }

    /// <inheritdoc/>
    public void SendProfileRequest(uint id, string name)
    {
        if (Linked)
        {
            Enqueue(WireFormat.ProfileRequest(id, name));
        }
    }

    /// <inheritdoc/>
    public void Close()
    {
        // A rejected transport already has a verdict; do not overwrite it.
        if (State != TransportState.Rejected)
        {
            Fail(TransportState.Closed, "closed by client");
        }
        ClientWebSocket socket = _socket;
        // Null means the background task never created the socket or has already disposed it; in
        // either case no close frame can be sent and cancelling is enough.
        if (socket is null || socket.State != System.Net.WebSockets.WebSocketState.Open)
        {
            _cts.Cancel();
            return;
        }
        // Send the close frame off the caller's thread and give the receive loop a moment to finish.
        _ = Task.Run(async () =>
        {
            try
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                // Waits at most 1000 ms for the receive loop to see the server's reply to our
                // close before cancelling.
                await Task.WhenAny(_receiveDone.Task, Task.Delay(1000));
            }
            catch (Exception)
            {
                // Best effort — the cancel below stops whatever is still running.
            }
            _cts.Cancel();
        });
    }

    /// <inheritdoc/>
    /// <remarks>
    /// Unlike <see cref="Close"/>, there is no close frame and no wait: the socket is simply
    /// killed, which is what a dying machine looks like to the host. This is the transport's
    /// dark-failure API — the host must notice by the silence, not by being told.
    /// </remarks>
    public void Abort()
    {
        if (State != TransportState.Rejected)
        {
            Fail(TransportState.Closed, "aborted by client (no close frame)");
        }
        ClientWebSocket socket = _socket;
        try
        {
            socket?.Abort();
        }
        catch (Exception)
        {
            // Already gone — which is the point.
        }
        // Cancelling the token ends both loops and lets RunAsync dispose the socket.
        _cts.Cancel();
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        Close();
    }

    // ---- background loops ---------------------------------------------------------------

    private async Task RunAsync(byte[] hello)
    {
        CancellationToken token = _cts.Token;
        try
        {
            _socket = new ClientWebSocket();
            await _socket.ConnectAsync(_uri, token);

            // Queued before the send loop starts, and every send method is gated on Joined or
            // Lobby, which cannot hold while Connecting, so the hello is always the first message
            // on the wire.
            Enqueue(hello);
            Task sending = SendLoopAsync(token);
            await ReceiveLoopAsync(token);

            // Receive ended: the peer closed, the socket faulted, or Close() ran. Wind the send
            // loop down so this task — the sole owner — returns.
            _cts.Cancel();
            try
            {
                await sending;
            }
            catch (Exception)
            {
                // A send fault is subsumed by whatever ended the receive.
            }
        }
        catch (OperationCanceledException)
        {
            // Also reached when Close or Abort cancels a pending receive; Fail then keeps the
            // reason those calls already set.
            Fail(TransportState.Closed, "cancelled");
        }
        catch (Exception e)
        {
            // For example "connect failed" with inner "refused" becomes "connect failed
            // (refused)".
            Fail(TransportState.Closed, e.InnerException is null ? e.Message : e.Message + " (" + e.InnerException.Message + ")");
        }
        finally
        {
            // Releases the wait in Close on every exit path, including a failed connect;
            // TrySetResult because the task completes only once.
            _receiveDone.TrySetResult(true);
            ClientWebSocket socket = _socket;
            // Cleared before disposal so a later Close or Abort finds null rather than a disposed
            // socket.
            _socket = null;
            // Owning this task means owning the socket's disposal too.
            socket?.Dispose();
        }
    }

    private async Task ReceiveLoopAsync(CancellationToken token)
    {
        byte[] buffer = new byte[ReceiveBufferSize];
        var message = new MemoryStream();
        // CloseReceived is included so data still flowing after the peer began closing is read
        // until its Close frame arrives.
        while (!token.IsCancellationRequested && _socket.State is System.Net.WebSockets.WebSocketState.Open
                                                             or System.Net.WebSockets.WebSocketState.CloseReceived)
        {
            // The stream is reused across messages, so GetBuffer hands Dispatch an array that may
            // be longer than the message and is overwritten by the next one; length must be
            // passed, and anything kept must be copied out before Dispatch returns.
            message.SetLength(0);
            WebSocketReceiveResult result;
            do
            {
                // A message longer than the 16 KiB buffer arrives over several reads; the do-while
                // appends them until EndOfMessage.
                result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    Fail(TransportState.Closed, "closed by server" +
                        (string.IsNullOrEmpty(result.CloseStatusDescription) ? "" : ": " + result.CloseStatusDescription));
                    try
                    {
                        await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
                    }
                    catch (Exception)
                    {
                        // The peer is already gone.
                    }
                    // Ending the receive loop is what makes RunAsync cancel the send loop.
                    return;
                }
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);

            Dispatch(message.GetBuffer(), (int)message.Length);
        }
    }

    private void Dispatch(byte[] data, int length)
    {
        byte type = WireFormat.Type(data, length);
        switch (type)
        {
            case 129: // welcome
            {
                // The version is read before the rest of the welcome so a payload from another
                // protocol version is never parsed with this layout.
                int version = WireFormat.ReadVersion(data, length);
                if (version != WireFormat.Version)
                {
                    Fail(TransportState.Rejected,
                        "protocol version " + version + " != " + WireFormat.Version);
                    return;
                }
                MatchSetup setup = WireFormat.ReadWelcome(data, length,
                    out version, out int seat, out int tickCountAtJoin, out string resumeToken);
                // Pre-increment: the first welcome is 1, and the setup is stamped before it is
                // published.
                setup.Welcome = ++_welcomes;
                setup.WelcomeSeat = seat;
                _setup = setup;
                _seat = seat;
                _tickCountAtJoin = tickCountAtJoin;
                _resumeToken = resumeToken;
                // Written last: the volatile write of Joined comes after setup, seat, tick count
                // and token, so a reader that sees Joined also sees those fields.
                _state = (int)TransportState.Joined;
                break;
            }
            case 130: // tick frame
            {
                var frame = WireFormat.ReadFrame(data, length);
                // Stamped here — on the socket thread, at the moment the bytes finished arriving —
                // so the delay meter measures the network, not the lag of our asking for the
                // message. `Welcome` is stamped here too, but that is here by necessity rather
                // than for accuracy: tick indices only reset on join/reconnect, so a frame is
                // what tells the match clock which epoch it belongs to.
                frame.ArrivedAtMs = LinkClock.NowMs();
                frame.Welcome = _welcomes;
                _inbox.Enqueue(frame);
                break;
            }
            case 131: // reject
                Fail(TransportState.Rejected, WireFormat.ReadReject(data, length));
                break;
            case 135: // link report
                _notices.Enqueue(ServerNotice.OfLinkReport(WireFormat.ReadLinkReport(data, length)));
                break;
            case 136: // pong
                _notices.Enqueue(ServerNotice.OfPong(WireFormat.ReadPong(data, length)));
                break;
            case 132: // collection
                _notices.Enqueue(ServerNotice.OfCollection(WireFormat.ReadCollection(data, length)));
                break;
            case 133: // fuse result
                Sim.Collection.FuseResult fr = WireFormat.ReadFuseResult(data, length, out Sim.Collection.CollectionSnapshot frCollection);
                _notices.Enqueue(ServerNotice.OfFuseResult(fr, frCollection));
                break;
            case 134: // to lobby
                // Server-initiated return to the menu. If we are still in the match or still
                // connecting, the seat is gone and the lobby is the live state now.
                if (_state == (int)TransportState.Joined || _state == (int)TransportState.Connecting)
                {
                    _seat = -1;
                    _state = (int)TransportState.Lobby;
                }
                _notices.Enqueue(ServerNotice.OfLobby());
                break;
            case 137: // looks table
            {
                var looks = WireFormat.ReadLooksTable(data, length, out bool fullLooks);
                // The looks table carries the welcome count too, so its receiver can match it to
                // the join it arrived under.
                _notices.Enqueue(ServerNotice.OfLooks(looks, fullLooks, _welcomes));
                break;
            }
            case 138: // look
            {
                ulong lookHash;
                byte[] lookBlob = WireFormat.ReadLook(data, length, out lookHash);
                _notices.Enqueue(ServerNotice.OfLook(lookHash, lookBlob));
                break;
            }
            case 139: // friends
                _notices.Enqueue(ServerNotice.OfFriends(WireFormat.ReadFriends(data, length)));
                break;
            case 140: // board
                _notices.Enqueue(ServerNotice.OfBoard(WireFormat.ReadBoard(data, length)));
                break;
            case 141: // refused
                _notices.Enqueue(ServerNotice.OfRefused(WireFormat.ReadRefused(data, length)));
                break;
            case 142: // account key
            {
                string accountName;
                string accountKey = WireFormat.ReadAccountKey(data, length, out accountName);
                _notices.Enqueue(ServerNotice.OfAccountKey(accountName, accountKey));
                break;
            }
            case 143: // transfer code
            {
                string transferCode = WireFormat.ReadTransferCode(data, length, out int ttl);
                _notices.Enqueue(ServerNotice.OfTransferCode(transferCode, ttl));
                break;
            }
            case 144: // showcase reply
                _notices.Enqueue(ServerNotice.OfShowcase(WireFormat.ReadShowcaseReply(data, length)));
                break;
            case 145: // profile
                _notices.Enqueue(ServerNotice.OfProfile(WireFormat.ReadProfile(data, length)));
                break;
            default:
                Fail(TransportState.Closed, "unknown message 0x" + data[0].ToString("x2"));
                break;
        }
    }

    private async Task SendLoopAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            // Throws OperationCanceledException on cancel; RunAsync swallows it while awaiting
            // this task.
            await _outboxSignal.WaitAsync(token);
            // Payloads go out one at a time, in queue order, each as a single complete binary
            // message.
            while (_outbox.TryDequeue(out byte[] payload))
            {
                await _socket.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Binary, true, token);
            }
        }
    }

    private void Enqueue(byte[] payload)
    {
        _outbox.Enqueue(payload);
        _outboxSignal.Release();
    }

    private void Fail(TransportState state, string reason)
    {
        // Keep the first verdict: once the transport is `Rejected` or `Closed`, a later
        // failure does not overwrite the state or its reason.
        int current = _state;
        if (current == (int)TransportState.Rejected || current == (int)TransportState.Closed)
        {
            return;
        }
        _closeReason = reason;
        _state = (int)state;
    }
}
