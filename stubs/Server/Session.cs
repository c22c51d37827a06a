// Stand-in for G2.Server (the game's online server, not in this repository): one client's connection, the host's IHostClient for it.
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using ALLATRO.Sim.Collection;
using ALLATRO.Sim.Transport;

namespace G2.Server;

/// <summary>
/// Reads the client's messages and hands them to the <see cref="World"/> (under its gate); whatever the
/// world or a <see cref="MatchHost"/> says to the client is encoded here and queued for the send loop.
/// </summary>
public sealed class Session : IHostClient
{
    private readonly World _world;
    private readonly WebSocket _socket;
    private readonly Channel<byte[]> _outbox = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });

    public Account Account;
    public Board Board;
    public int Seat = -1;
    public ALLATRO.Sim.BodyArchetype Body;
    public bool Closed { get; private set; }

    public Session(World world, WebSocket socket)
    {
        _world = world;
        _socket = socket;
    }

    public async Task RunAsync(CancellationToken stop)
    {
        Task sending = SendLoopAsync(stop);
        bool goodbye = false;
        try
        {
            var buffer = new byte[16 * 1024];
            var message = new MemoryStream();
            while (!stop.IsCancellationRequested && _socket.State == WebSocketState.Open)
            {
                message.SetLength(0);
                WebSocketReceiveResult result;
                do
                {
                    result = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), stop);
                    if (result.MessageType == WebSocketMessageType.Close) { goodbye = true; return; }
                    message.Write(buffer, 0, result.Count);
                    if (message.Length > Looks.MaxBytes + 1024) throw new InvalidDataException("message too large");
                }
                while (!result.EndOfMessage);
                if (message.Length == 0) continue;
                lock (_world.Gate) _world.Handle(this, message.GetBuffer(), (int)message.Length);
            }
        }
        catch (Exception e) when (e is WebSocketException || e is OperationCanceledException || e is InvalidDataException || e is EndOfStreamException)
        {
            // The link is gone or spoke nonsense: either way this client is done.
        }
        finally
        {
            lock (_world.Gate) _world.Disconnect(this, goodbye);
            _outbox.Writer.TryComplete();
            try { await sending; } catch (Exception) { }
        }
    }

    private async Task SendLoopAsync(CancellationToken stop)
    {
        await foreach (byte[] payload in _outbox.Reader.ReadAllAsync(stop))
        {
            if (payload == null)
            {
                await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", stop);
                return;
            }
            await _socket.SendAsync(new ArraySegment<byte>(payload), WebSocketMessageType.Binary, true, stop);
        }
    }

    public void Send(byte[] payload)
    {
        if (!Closed) _outbox.Writer.TryWrite(payload);
    }

    /// <summary>Sends a reject and then closes the link.</summary>
    public void Reject(string reason)
    {
        Send(ServerWire.Reject(reason));
        Send(null);
        Closed = true;
    }

    void IHostClient.OnWelcome(MatchSetup setup, int seat, int tickCount, string resumeToken)
    {
        Seat = seat;
        Send(ServerWire.Welcome(setup, seat, tickCount, resumeToken));
        Send(ServerWire.Looks(_world.LooksOf(Board, this), true));
    }

    void IHostClient.OnFrame(TickFrame frame) => Send(ServerWire.Frame(frame));
    void IHostClient.OnRejected(string reason) => Reject(reason);
    void IHostClient.OnCollection(CollectionSnapshot snapshot) => Send(ServerWire.Collection(snapshot));
    void IHostClient.OnFuseResult(FuseResult result, CollectionSnapshot snapshot) => Send(ServerWire.FuseResult(result, snapshot));
    void IHostClient.OnLobby() => Send(ServerWire.Lobby());
    void IHostClient.OnLinkReport(LinkReport report) => Send(ServerWire.LinkReport(report));
    void IHostClient.OnLooks(SeatLook[] looks, bool full) => Send(ServerWire.Looks(looks, full));
    void IHostClient.OnLook(ulong hash, byte[] blob) => Send(ServerWire.Look(hash, blob));
    void IHostClient.OnFriends(FriendsList friends) => Send(ServerWire.Friends(friends));
    void IHostClient.OnBoard(LeaderboardPage page) => Send(ServerWire.Board(page));
    void IHostClient.OnRefused(string code) => Send(ServerWire.Refused(code));
    void IHostClient.OnAccountKey(string name, string key) => Send(ServerWire.AccountKey(name, key));
    void IHostClient.OnTransferCode(string code, int validSeconds) => Send(ServerWire.TransferCode(code, validSeconds));
    void IHostClient.OnShowcase(ShowcaseReply reply) => Send(ServerWire.Showcase(reply));
    void IHostClient.OnProfile(PlayerProfile profile) => Send(ServerWire.Profile(profile));
}
