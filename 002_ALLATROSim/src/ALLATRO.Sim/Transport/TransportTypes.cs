/*
 * Declares the contract between a client and a match host. IHostClient is the host's voice to one
 * client, with one callback per kind of message. IMatchTransport is the client's link: connection
 * state, what the join returned, and one Send call per kind of request. TransportState and
 * WorkKind are small enums that go with them.
 */
using System;
using ALLATRO.Sim.Collection;

namespace ALLATRO.Sim.Transport
{
    public enum TransportState { Idle, Connecting, Joined, Lobby, Rejected, Closed }

    /// <summary>What a showcase work is; travels as a byte.</summary>
    public enum WorkKind : byte { Draletro, MapTheme, MapSkin }

    /// <summary>What the host says to one client: the host side of a transport.</summary>
    public interface IHostClient
    {
        /// <summary>
        /// Carries what a client needs on joining: the match setup, its seat, the tick count at
        /// that point and a resume token. These match the Setup, Seat, TickCountAtJoin and
        /// ResumeToken properties of IMatchTransport.
        /// </summary>
        void OnWelcome(MatchSetup setup, int seat, int tickCount, string resumeToken);
        void OnFrame(TickFrame frame);
        void OnRejected(string reason);
        void OnCollection(CollectionSnapshot snapshot);
        void OnFuseResult(FuseResult result, CollectionSnapshot snapshot);
        void OnLobby();
        void OnLinkReport(LinkReport report);
        void OnLooks(SeatLook[] looks, bool full);
        void OnLook(ulong hash, byte[] blob);
        void OnFriends(FriendsList friends);
        void OnBoard(LeaderboardPage page);
        void OnRefused(string code);
        void OnAccountKey(string name, string key);
        void OnTransferCode(string code, int validSeconds);
        void OnShowcase(ShowcaseReply reply);
        void OnProfile(PlayerProfile profile);
    }

    /// <summary>A client's link to a match host, in process or over the wire.</summary>
    public interface IMatchTransport : IDisposable
    {
        TransportState State { get; }
        string CloseReason { get; }
        int Seat { get; }
        MatchSetup Setup { get; }
        int TickCountAtJoin { get; }
        string ResumeToken { get; }

        void Connect(string playerName, string resumeToken, BodyArchetype body, bool lobbyFirst = false);
        /// <summary>
        /// The longer overload adds an account key and a transfer code, and here lobbyFirst has no
        /// default.
        /// </summary>
        void Connect(string playerName, string resumeToken, BodyArchetype body, bool lobbyFirst,
                     string accountKey, string transferCode);
        /// <summary>
        /// A command is addressed to the tick it is meant for, not sent for the current one.
        /// </summary>
        void Send(int targetTick, PlayerCommand command);
        void SendPing(uint clientMs);
        /// <summary>
        /// Frames and notices are pulled by the caller through the two Try methods, each bool
        /// saying whether one came out.
        /// </summary>
        bool TryReceive(out TickFrame frame);
        bool TryReceiveNotice(out ServerNotice notice);
        void SendFuse(CollectionKind kind, int slot, MaterialGrade material);
        void SendLeaveToMenu();
        void SendEnterWorld(BodyArchetype body);
        void SendSetLook(byte[] blob);
        /// <summary>
        /// Asks for a look by hash, the same ulong that OnLook hands back with its blob.
        /// </summary>
        void SendLookRequest(ulong hash);
        void SendFollow(string name, bool on);
        void SendFriendsRequest();
        void SendBoardRequest(LeaderboardMetric metric, LeaderboardScope scope);
        void SendTransferRequest();
        void SendShowcase(ShowcaseRequest request);
        void SendProfileRequest(uint id, string name);
    }
}
