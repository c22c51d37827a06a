/*
 * Exercises the showcase desk and the Social pages against a StandInServer on a free local port in
 * two ways. One scripts the whole player through PlayerRun with the server URL; the other talks to
 * the server directly through MatchClient over WebSocketTransport. For direct calls, a send method
 * returns a request id and Ask pumps the client until LastShowcase carries that id. Server state
 * such as a coupon balance is changed only while holding server.World.Gate. Every test stops the
 * server in finally and disposes the clients it opened.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ALLATRO.Game;
using ALLATRO.Sim.Collection;
using ALLATRO.Sim.Transport;
using G2.Server;
using Xunit;

namespace ALLATRO.Tests
{
    /// <summary>The showcase (publish, browse, like, buy, wear) and Social (follow, friends, boards) against the server stand-in.</summary>
    public class ShowcaseTests
    {
        /// <summary>
        /// Returns only once the client reports InLobby, so the requests that follow are sent from
        /// the lobby.
        /// </summary>
        static MatchClient InLobby(string url, string name)
        {
            var client = new MatchClient(new WebSocketTransport(url));
            client.Connect(name, null, true);
            ServerTests.PumpUntil(() => client.InLobby, client);
            return client;
        }

        static ShowcaseReply Ask(MatchClient client, Func<MatchClient, uint> send)
        {
            uint id = send(client);
            // Matching the id keeps a reply left over from an earlier Ask from ending this wait.
            ServerTests.PumpUntil(() => client.LastShowcase != null && client.LastShowcase.Id == id, client);
            return client.LastShowcase;
        }

        static void SetCoupons(StandInServer server, string name, int coupons)
        {
            // The world's Gate lock is taken before touching the account, as the purchase-watching
            // loop does when it rewrites a balance.
            lock (server.World.Gate)
            {
                Assert.True(server.World.TryGetAccount(name, out Account a));
                a.Coupons = coupons;
            }
        }

        // A new user: named, then the first visit ends in the workshop.
        static readonly string[] NewUser = { "frames 30", "type {0}", "click OK", "frames 300" };
        /// <summary>
        /// Fills {0} in each NewUser step with the name, appends the test's own steps and always
        /// puts quit last. Example: Commands("ann", "click Publish") gives frames 30, type ann,
        /// click OK, frames 300, click Publish, quit.
        /// </summary>
        static string[] Commands(string name, params string[] more) => NewUser.Select(c => string.Format(c, name)).Concat(more).Append("quit").ToArray();

        [Fact]
        public async Task OnePublishesTheOtherLikesBuysAndWears()
        {
            StandInServer server = await StandInServer.Start(ServerTests.FreePort());
            string url = "ws://127.0.0.1:" + server.Port + "/";
            try
            {
                // Ann publishes two looks, the second after Random, at 200 and 100; each price is
                // picked by clicking its label.
                string ann = PlayerRun.Run(PlayerRun.NewData(), Commands("ann",
                    "click Publish", "type ann blue", "click 200", "click Confirm", "frames 120", "screen",
                    "click Random", "frames 10", "click Publish", "type ann red", "click 100", "click Confirm", "frames 120", "screen"), url);
                Assert.Contains("Published ann blue for", ann);
                Assert.Contains("Published ann red for", ann);

                // Bob buys ann blue; once the server booked it, his wallet runs low before he tries ann red.
                string data = PlayerRun.NewData();
                // Bob's run goes on a background task so this thread can watch the server while he
                // plays.
                Task<string> bobRun = Task.Run(() => PlayerRun.Run(data, Commands("bob",
                    "click Browse the showcase", "frames 120", "click ann blue", "frames 60", "click Like", "frames 30",
                    "click Buy", "frames 10", "click Buy", "frames 90", "screen",
                    "frames 60", "click Back", "frames 60", "click ann red", "frames 60", "click Buy", "frames 10", "screen",
                    "key Escape", "frames 10", "key Escape", "frames 30", "click ann blue", "frames 60", "screen"), url));
                var watch = Stopwatch.StartNew();
                // Polls every 20 ms under Gate. Once bob's balance reads 800 after buying ann
                // blue, it is cut to 50 so his later try at ann red meets too few coupons. Past
                // 120 seconds the test fails.
                while (!bobRun.IsCompleted)
                {
                    lock (server.World.Gate)
                        if (server.World.TryGetAccount("bob", out Account bob) && bob.Coupons == 800) { bob.Coupons = 50; break; }
                    Assert.True(watch.Elapsed.TotalSeconds < 120, "bob never bought");
                    await Task.Delay(20);
                }
                string output = await bobRun;
                // Three screen dumps give four pieces, piece 0 being the output before the first
                // dump.
                string[] screens = output.Split("== screen");
                Assert.Equal(4, screens.Length);
                Assert.Contains("ui text: 800", screens[1]);
                Assert.Contains("ui button: ♥ 1", screens[1]);
                Assert.Contains("Bought ann blue", screens[1]);
                Assert.Contains("player: 'Buy' is not interactable", output);
                Assert.Contains("ui text: 50", screens[2]);
                Assert.Contains("ui button (off): Buy for", screens[2]);
                Assert.Contains("Now wearing ann blue", screens[3]);
                // Bob's local shelf must hold an owned line with a 16 hex digit hash and exactly
                // one .look file.
                string shelf = Path.Combine(PlayerRun.Folder(data), "accounts", "n-bob", "showcase");
                Assert.Matches("draletro [0-9a-f]{16} ann ann blue", File.ReadAllText(Path.Combine(shelf, "owned.txt")));
                Assert.Single(Directory.GetFiles(Path.Combine(shelf, "looks"), "*.look"));
            }
            finally { await server.StopAsync(); }
        }

        [Fact]
        public async Task ShowcaseDeskRules()
        {
            Assert.True(ShowcaseRules.IsValid(WorkKind.Draletro));
            StandInServer server = await StandInServer.Start(ServerTests.FreePort());
            string url = "ws://127.0.0.1:" + server.Port + "/";
            MatchClient ann = InLobby(url, "ann"), bob = InLobby(url, "bob");
            try
            {
                // Ann registers both looks, and their Looks.HashOf hashes name the works in every
                // later request.
                byte[] blue = { 1, 2, 3 }, red = { 4, 5, 6 };
                ann.SetLook(blue);
                ann.SetLook(red);
                // Publishing is checked in order: a price of 7 is refused, bob cannot publish
                // ann's look, 200 and 10 succeed, and publishing the same hash again is refused as
                // taken.
                Assert.Equal("publish:bad_price", Ask(ann, c => c.PublishLook(Looks.HashOf(blue), "ann blue", 7)).Code);
                Assert.Equal("publish:not_yours", Ask(bob, c => c.PublishLook(Looks.HashOf(blue), "bob blue", 10)).Code);
                Assert.True(Ask(ann, c => c.PublishLook(Looks.HashOf(blue), "ann blue", 200)).Ok);
                Assert.True(Ask(ann, c => c.PublishLook(Looks.HashOf(red), "ann red", 10)).Ok);
                Assert.Equal("publish:taken", Ask(ann, c => c.PublishLook(Looks.HashOf(red), "ann red", 10)).Code);

                // An owner can neither buy nor like her own work, while bob's like brings the
                // count to 1.
                Assert.Equal("buy:own", Ask(ann, c => c.BuyWork(Looks.HashOf(blue))).Code);
                Assert.Equal("like:own", Ask(ann, c => c.LikeWork(Looks.HashOf(blue), true)).Code);
                Assert.Equal(1, Ask(bob, c => c.LikeWork(Looks.HashOf(blue), true)).Work.Likes);
                // After bob buys the 200 work his balance reads 800 and ann's 1200, and buying it
                // again is refused as already owned.
                ShowcaseReply bought = Ask(bob, c => c.BuyWork(Looks.HashOf(blue)));
                Assert.True(bought.Work.Owned);
                Assert.Equal(800, bought.Balance);
                Assert.Equal(1200, Ask(ann, c => c.RequestWallet()).Balance);
                Assert.Equal("buy:owned", Ask(bob, c => c.BuyWork(Looks.HashOf(blue))).Code);
                // With 5 coupons, bob cannot pay for ann red at 10.
                SetCoupons(server, "bob", 5);
                Assert.Equal("buy:funds", Ask(bob, c => c.BuyWork(Looks.HashOf(red))).Code);

                // The scopes: owned, following, mine; and the price sorts.
                Assert.Equal(new[] { "ann blue" }, Ask(bob, c => c.RequestWorks(WorkKind.Draletro, ShowcaseFilter.Owned)).Works.Select(w => w.Name));
                Assert.Empty(Ask(bob, c => c.RequestWorks(WorkKind.Draletro, ShowcaseFilter.Following)).Works);
                bob.Follow("ann");
                // Follow returns no reply id, so the wait is on bob's friend list reaching one
                // entry before the Following scope is asked.
                ServerTests.PumpUntil(() => bob.Friends != null && bob.Friends.Entries.Count == 1, bob);
                Assert.Equal(2, Ask(bob, c => c.RequestWorks(WorkKind.Draletro, ShowcaseFilter.Following)).Works.Count);
                Assert.Empty(Ask(bob, c => c.RequestWorks(WorkKind.Draletro, ShowcaseFilter.Mine)).Works);
                Assert.Equal(2, Ask(ann, c => c.RequestWorks(WorkKind.Draletro, ShowcaseFilter.Mine)).Works.Count);
                Assert.Empty(Ask(ann, c => c.RequestWorks(WorkKind.MapSkin, ShowcaseFilter.Mine)).Works);
                // PriceLow orders the two priced works 10 then 200, and PriceHigh the reverse.
                Assert.Equal(new[] { 10, 200 }, Ask(bob, c => c.RequestWorkRanking(WorkKind.Draletro, WorkRanking.PriceLow)).Works.Select(w => w.Price));
                Assert.Equal(new[] { 200, 10 }, Ask(bob, c => c.RequestWorkRanking(WorkKind.Draletro, WorkRanking.PriceHigh)).Works.Select(w => w.Price));

                // Twenty to a page; the cursor asks for the rest.
                for (byte i = 0; i < 20; i++)
                {
                    byte[] look = { 9, i };
                    ann.SetLook(look);
                    Assert.True(Ask(ann, c => c.PublishLook(Looks.HashOf(look), "ann look " + i, 0)).Ok);
                }
                ShowcaseReply first = Ask(bob, c => c.RequestWorks(WorkKind.Draletro, ShowcaseFilter.Recent));
                // The first page holds 20 of 22 works in 2 pages. RequestMore on it returns the
                // other 2 and no further cursor.
                Assert.Equal((20, 22, 2), (first.Works.Count, first.Total, first.Pages));
                ShowcaseReply more = Ask(bob, c => c.RequestMore(first));
                Assert.Equal(2, more.Works.Count);
                Assert.Null(more.Next);
            }
            finally
            {
                ann.Dispose();
                bob.Dispose();
                await server.StopAsync();
            }
        }

        [Fact]
        public async Task SocialFollowsSeesTheFriendAndRefusesAnUnknownName()
        {
            StandInServer server = await StandInServer.Start(ServerTests.FreePort());
            string url = "ws://127.0.0.1:" + server.Port + "/";
            try
            {
                // Ann's short run is there so her name exists on the server when bob adds it.
                PlayerRun.Run(PlayerRun.NewData(), Commands("ann", "click Browse the showcase", "frames 60"), url);
                // An unknown name is added first, then ann. The dump after each Add shows the
                // result and the follow count out of 50.
                string output = PlayerRun.Run(PlayerRun.NewData(), Commands("bob", "key Escape", "frames 30",
                    "click Social", "frames 90", "click Friends", "frames 30", "type nobodyxyz", "click Add", "frames 40", "screen",
                    "type ann", "click Add", "frames 40", "screen", "click Leaderboard", "frames 5", "click Among friends", "frames 40", "screen"), url);
                string[] screens = output.Split("== screen");
                Assert.Equal(4, screens.Length);
                Assert.Contains("No player with that name", screens[1]);
                Assert.Contains("Following 0/50", screens[1]);
                Assert.Contains("Following 1/50", screens[2]);
                Assert.Contains("ui button: ann", screens[2]);
                Assert.Contains("1 friends", screens[3]);
                Assert.Contains("ui button: ann", screens[3]);
                Assert.Contains("ui button: bob", screens[3]);
            }
            finally { await server.StopAsync(); }
        }

        [Fact]
        public async Task SocialControllerFollowsUnfollowsAndReadsTheBoards()
        {
            StandInServer server = await StandInServer.Start(ServerTests.FreePort());
            string url = "ws://127.0.0.1:" + server.Port + "/";
            MatchClient ann = InLobby(url, "ann"), bob = InLobby(url, "bob");
            // The controller gets a function that returns bob's client, not the client itself.
            var social = new SocialController(() => bob);
            try
            {
                // Opening the Friends page requests the list; the empty list is there only after
                // pumping.
                social.Open(SocialController.Page.Friends);
                ServerTests.PumpUntil(() => bob.Friends != null, bob);
                Assert.Empty(social.Friends.Entries);
                Assert.True(social.Follow("ann"));
                // The friend list is read only after FollowsTaken reaches 1.
                ServerTests.PumpUntil(() => social.FollowsTaken == 1, bob);
                Assert.Equal("ann", Assert.Single(social.Friends.Entries).Name);

                // Waiting is true straight after ShowBoard, before any pump, while Board is filled
                // only after pumping.
                social.ShowBoard(LeaderboardMetric.Completion, LeaderboardScope.Friends);
                Assert.True(social.Waiting);
                ServerTests.PumpUntil(() => social.Board != null, bob);
                Assert.Equal(new[] { "ann", "bob" }, social.Board.Rows.Select(r => r.Name).OrderBy(n => n));
                social.ShowScope(LeaderboardScope.Global);
                ServerTests.PumpUntil(() => social.Board != null, bob);
                Assert.Equal(LeaderboardScope.Global, social.Board.Scope);

                social.Unfollow("ann");
                ServerTests.PumpUntil(() => social.Friends.Entries.Count == 0, bob);
                // After the unfollow, the friends board holds only bob; here the wait is on
                // Waiting turning false.
                social.ShowScope(LeaderboardScope.Friends);
                ServerTests.PumpUntil(() => !social.Waiting, bob);
                Assert.Equal(new[] { "bob" }, social.Board.Rows.Select(r => r.Name));
            }
            finally
            {
                social.Release();
                ann.Dispose();
                bob.Dispose();
                await server.StopAsync();
            }
        }
    }
}
