/*
 * Runs a StandInServer on a free loopback port and connects MatchClients to it over
 * WebSocketTransport. The tests move clients forward by calling Pump, so each one pumps until a
 * condition holds, and PumpUntil fails after ten seconds. The tests check that two clients agree
 * on the match state tick by tick, that walking through a door changes the board, and that account
 * services and name locks answer through notices. Each test disposes its clients and stops the
 * server in finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ALLATRO.Sim;
using ALLATRO.Sim.Collection;
using ALLATRO.Sim.Transport;
using G2.Server;
using Xunit;

namespace ALLATRO.Tests
{
    public class ServerTests
    {
        /// <summary>
        /// Port 0 lets the system pick a free port; the listener is stopped so the server can bind
        /// that number next.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// The condition is checked before each round, so a condition that is already true returns
        /// at once. Only the listed clients are pumped, so a wait that needs another client's
        /// message must list that client too, as the takeover wait lists carol.
        /// </summary>
        internal static void PumpUntil(Func<bool> done, params MatchClient[] clients)
        {
            var watch = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(watch.ElapsedMilliseconds < 10000, "timed out");
                foreach (MatchClient c in clients) c.Pump();
                Thread.Sleep(5);
            }
        }

        [Fact]
        public async Task TwoClientsOverWebSocketsMirrorTheServersBoard()
        {
            StandInServer server = await StandInServer.Start(FreePort());
            string url = "ws://127.0.0.1:" + server.Port + "/";
            var alice = new MatchClient(new WebSocketTransport(url));
            var bob = new MatchClient(new WebSocketTransport(url));
            try
            {
                alice.Connect("alice");
                bob.Connect("bob");
                PumpUntil(() => alice.Joined && bob.Joined, alice, bob);
                Assert.NotEqual(alice.Seat, bob.Seat);
                Assert.Equal(alice.Transport.Setup.MapName, bob.Transport.Setup.MapName);

                // One dictionary per client maps each tick count to the state hash seen after a
                // pump; a tick seen twice keeps its last hash.
                var hashes = new[] { new Dictionary<int, ulong>(), new Dictionary<int, ulong>() };
                var clients = new[] { alice, bob };
                var watch = Stopwatch.StartNew();
                // Past the three-second countdown, then walking: alice from the north door down, bob from the south up.
                for (int i = 0; watch.ElapsedMilliseconds < 5500; i++)
                {
                    for (int c = 0; c < 2; c++)
                    {
                        // Seats with Seat % 4 == 0 walk Down from the north door, and the others
                        // walk Up. In every 40 steps the first 30 go inward and the last 10 go
                        // Left, so i = 35 moves Left.
                        Direction inward = clients[c].Seat % 4 == 0 ? Direction.Down : Direction.Up;
                        clients[c].SendCommand(new PlayerCommand { HasMove = true, Move = i % 40 < 30 ? inward : Direction.Left, MeltIndex = -1 });
                        clients[c].Pump();
                        hashes[c][clients[c].Match.TickCount] = clients[c].Match.StateHash();
                    }
                    Thread.Sleep(8);
                }

                Assert.Equal(-1, alice.DesyncTick);
                Assert.Equal(-1, bob.DesyncTick);
                // Only the ticks that both clients recorded are compared, and more than ten are
                // required, so the check cannot pass on a handful of ticks.
                int common = 0;
                foreach (KeyValuePair<int, ulong> tick in hashes[0])
                    if (hashes[1].TryGetValue(tick.Key, out ulong other)) { Assert.Equal(tick.Value, other); common++; }
                Assert.True(common > 10, "only " + common + " ticks seen by both");
                // Each client must see every player off its own entrance, Entrances[seat % 4],
                // which shows that both sets of moves reached both boards.
                foreach (MatchClient c in clients)
                    foreach (MatchClient mover in clients)
                        Assert.NotEqual(c.Match.Map.Entrances[mover.Seat % 4], c.Match.Players[mover.Seat].Pos);
            }
            finally
            {
                alice.Dispose();
                bob.Dispose();
                await server.StopAsync();
            }
        }

        [Fact]
        public async Task WalkingOutThroughADoorEntersTheCardBehindIt()
        {
            StandInServer server = await StandInServer.Start(FreePort());
            var dora = new MatchClient(new WebSocketTransport("ws://127.0.0.1:" + server.Port + "/"));
            try
            {
                dora.Connect("dora");
                PumpUntil(() => dora.Joined && dora.Match.Phase == MatchPhase.Playing, dora);
                Card first = WorldTopology.AceCards()[0];
                Assert.Equal(WorldTopology.BoardName(first, 0), dora.Match.Map.Name);
                var watch = Stopwatch.StartNew();
                // Off the north door and back onto it, then stand there until the door lets the body through.
                PumpUntil(() =>
                {
                    // The command is Down for the first 400 ms and Up after that. The wait ends
                    // once Generation reaches 2 and the collection counts one seam.
                    dora.SendCommand(new PlayerCommand { HasMove = true, Move = watch.ElapsedMilliseconds < 400 ? Direction.Down : Direction.Up, MeltIndex = -1 });
                    return dora.Generation == 2 && dora.Collection.Stats.Seams == 1;
                }, dora);
                // The new board is board 0 of the card behind the first card's north door.
                Assert.Equal(WorldTopology.BoardName(WorldTopology.Exit(first, WorldTopology.DoorNorth).To, 0), dora.Match.Map.Name);
            }
            finally
            {
                dora.Dispose();
                await server.StopAsync();
            }
        }

        [Fact]
        public async Task ServicesAnswerFromTheAccountAndRefusalsComeBackAsNotices()
        {
            StandInServer server = await StandInServer.Start(FreePort());
            string url = "ws://127.0.0.1:" + server.Port + "/";
            var carol = new MatchClient(new WebSocketTransport(url));
            var stranger = new MatchClient(new WebSocketTransport(url));
            var moved = new MatchClient(new WebSocketTransport(url));
            try
            {
                carol.Connect("carol", null, true);
                PumpUntil(() => carol.InLobby && carol.LastAccountKey != null && carol.Collection != null, carol);
                Assert.Equal(64, carol.LastAccountKey.Key.Length);

                lock (server.World.Gate)
                {
                    server.World.TryGetAccount("carol", out Account account);
                    account.Save.Book.AddCard(new Card(Suit.Hearts, 7), MaterialGrade.Wood, 5);
                }
                var item = CollectionItem.ForCard(new Card(Suit.Hearts, 7));
                carol.Fuse(item, MaterialGrade.Wood);
                // FuseAnswers counts replies, so waiting for 1 and then for 2 keeps the two
                // answers apart.
                PumpUntil(() => carol.FuseAnswers == 1, carol);
                Assert.Equal(FuseResult.Fused, carol.LastFuseResult);
                // After one fusion the book holds one Wood copy and one Silver copy. The single
                // Wood copy left is too few for the second fusion, which answers NotEnoughCopies.
                Assert.Equal(1, carol.Collection.Book.CopiesOf(item, MaterialGrade.Wood));
                Assert.Equal(1, carol.Collection.Book.CopiesOf(item, MaterialGrade.Silver));
                carol.Fuse(item, MaterialGrade.Wood);
                PumpUntil(() => carol.FuseAnswers == 2, carol);
                Assert.Equal(FuseResult.NotEnoughCopies, carol.LastFuseResult);

                carol.Follow("nobody");
                PumpUntil(() => carol.Refusals == 1, carol);
                Assert.Equal("follow:unknown", carol.LastRefusal);
                carol.RequestBoard(LeaderboardMetric.Rarity, LeaderboardScope.Global);
                PumpUntil(() => carol.BoardAnswers == 1, carol);
                // Carol's one Silver copy puts her first on the global rarity board, with exactly
                // Leaderboard.SilverWeight.
                Assert.Equal("carol", carol.LastBoard.Rows[0].Name);
                Assert.Equal(Leaderboard.SilverWeight, carol.LastBoard.Rows[0].Value);

                carol.RequestTransferCode();
                PumpUntil(() => carol.LastTransferCode != null, carol);
                Assert.NotNull(TransferCodes.Normalize(carol.LastTransferCode.Code));
                Assert.Equal(TransferCodes.ValidSeconds, carol.LastTransferCode.ValidSeconds);

                // Without the key the name stays carol's; with the transfer code another device takes it over.
                stranger.Connect("carol", null, true);
                // The stranger has no key for carol, so it is rejected and marked NameLocked.
                PumpUntil(() => stranger.Transport.State == TransportState.Rejected, stranger);
                Assert.True(stranger.NameLocked);
                moved.TransferCode = carol.LastTransferCode.Code;
                moved.Connect("carol", null, true);
                // Carol is pumped too, because her kick notice arrives on her own client. The new
                // device gets a different key but the same collection.
                PumpUntil(() => moved.InLobby && moved.LastAccountKey != null && carol.KickedElsewhere, moved, carol);
                Assert.NotEqual(carol.LastAccountKey.Key, moved.LastAccountKey.Key);
                Assert.Equal(1, moved.Collection.Book.CopiesOf(item, MaterialGrade.Silver));
            }
            finally
            {
                carol.Dispose();
                stranger.Dispose();
                moved.Dispose();
                await server.StopAsync();
            }
        }
    }
}
