/*
 * Runs player clients against an in-process server on a local port and checks the shared world
 * from the client side. Each test stops any server it started in finally, so a failed assert does
 * not leave it listening. A run given waitFor pauses at that text to run the whenSeen callback,
 * then carries on with the then commands. The tests use this to hold one client back, to start the
 * server late, or to change an account on the server mid-run. Dumps are found by splitting the
 * output on '== screen', so index 1 is the first dump.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ALLATRO.Sim;
using ALLATRO.Sim.Collection;
using G2.Server;
using Xunit;

namespace ALLATRO.Tests
{
    public class WorldTests
    {
        /// <summary>A new user: the name, the first visit (skipped), Done in the first workshop, into the world.</summary>
        static List<string> Enter(string name, params string[] then)
        {
            var c = new List<string> { "frames 30", "type " + name, "click OK", "frames 60", "key Space", "frames 200", "click Done", "frames 300" };
            c.AddRange(then);
            return c;
        }

        /// <summary>
        /// Holds World.Gate across both the lookup and the edit so they happen as one step against
        /// the running server. The assert fails if the account was never created.
        /// </summary>
        static void SeedCopies(StandInServer server, string name, Card card, int copies)
        {
            lock (server.World.Gate)
            {
                Assert.True(server.World.TryGetAccount(name, out Account account));
                account.Save.Book.AddCard(card, MaterialGrade.Wood, copies);
            }
        }

        [Fact]
        public async Task TwoPlayersShareTheFirstBoardAndSeeEachOtherWalkOut()
        {
            StandInServer server = await StandInServer.Start(ServerTests.FreePort());
            string url = "ws://127.0.0.1:" + server.Port + "/";
            string moverData = PlayerRun.NewData();
            try
            {
                // Nell joins first (P1, at the north gate; her camera looks south). Once Owen has gone back to the title
                // she looks at his seat, then a step in, then back out and stand in the gate.
                var ownerLeft = new ManualResetEventSlim();
                // Nell runs on a background task beside Owen. Once she has seat 0, whenSeen holds
                // her for up to 60 seconds until Owen reaches the title.
                Task<string> mover = Task.Run(() => PlayerRun.Run(moverData, Enter("Nell", "click Close", "key F2", "frames 30").ToArray(), url,
                    waitFor: "Joined seat 0", whenSeen: () => ownerLeft.Wait(60000), then: new[] { "frames 60", "screen", "frames 720",
                    "hold W", "frames 25", "release W", "hold S", "frames 600", "release S", "key F2", "screen", "quit" }));
                // The head start lets Nell take seat 0, shown as P1, before Owen connects.
                Thread.Sleep(3000);
                // Owen goes back to the title and into the world again: his seat is freed at once and he is seated once.
                string watcher = PlayerRun.Run(PlayerRun.NewData(), Enter("Owen", "click Close", "key F2", "frames 30", "screen",
                    "key Escape", "frames 10", "click Back to the title", "frames 60", "screen").ToArray(), url,
                    waitFor: "ui button: Practice", whenSeen: () => { ownerLeft.Set(); Thread.Sleep(2000); }, then: new[] {
                    "click World", "frames 60", "key Space", "frames 200", "key F2", "frames 30", "screen", "frames 900", "screen",
                    "key I", "frames 60", "screen", "click Enter the world", "frames 120", "screen", "quit" });
                string moved = await mover;

                // Index 0 is the text before the first dump. Owen's dump 2 is the title, and
                // Nell's dumps are 1 after Owen left and 2 after her walk.
                string[] screens = watcher.Split("== screen");
                string[] moverScreens = moved.Split("== screen");
                Assert.Contains("gui label: P1 Nell", screens[1]);
                Assert.Contains("gui label: P2 Owen", screens[1]);
                Assert.Contains("gui label: seat 2 empty", moverScreens[1]);
                // One matching line shows Owen was seated once after rejoining.
                Assert.Single(screens[3].Split('\n'), l => l.Contains("Owen  b"));
                Assert.Contains("gui label: P1 Nell", screens[3]);
                Assert.Contains("gui label: seat 1 empty", screens[4]);
                Assert.Contains("gui label: P2 Owen", screens[4]);
                Assert.Contains("in sync", screens[4]);
                // I opens the collection room (the seat goes to the lobby); Enter takes it back into the world.
                Assert.Contains("ui text: Your collection", screens[5]);
                Assert.Contains("ui text: Board ♠A", screens[6]);
                Assert.DoesNotContain("ui text: Your collection", screens[6]);
                Assert.Contains("Joined seat 0 at server tick", moved);
                Assert.DoesNotContain("ui text: Board ♠A", moverScreens[2]);
                Assert.True(File.Exists(Path.Combine(PlayerRun.Folder(moverData), "accounts", "n-nell", "collection", "achievements.txt")));
            }
            finally
            {
                await server.StopAsync();
            }
        }

        [Fact]
        public async Task WithTheServerDownTheFailedPageRetriesOnceItIsBack()
        {
            // Only a free port is picked here; nothing listens on it yet, so the client's first
            // connection fails.
            int port = ServerTests.FreePort();
            string url = "ws://127.0.0.1:" + port + "/";
            StandInServer server = null;
            try
            {
                // When the failure text appears, whenSeen starts the server on that port and
                // blocks on Result, so the server is listening before Retry is clicked.
                string output = PlayerRun.Run(PlayerRun.NewData(), Enter("Pia", "frames 600", "screen").ToArray(), url, waitFor: "ui text: Could not connect",
                    whenSeen: () => server = StandInServer.Start(port).Result, then: new[] { "click Retry", "frames 120", "screen", "quit" });
                string[] screens = output.Split("== screen");
                Assert.Contains("ui text: Could not connect", screens[1]);
                Assert.Contains("ui button: Retry", screens[1]);
                Assert.Contains("Joined seat 0 at server tick", output);
                Assert.Contains("ui text: Board ♠A", screens[2]);
                Assert.DoesNotContain("Could not connect", screens[2]);
            }
            finally
            {
                // The server exists only if the failure page appeared.
                if (server != null) await server.StopAsync();
            }
        }

        [Fact]
        public async Task TheRoomFusesFourCopiesAndAStaleFuseIsRefused()
        {
            StandInServer server = await StandInServer.Start(ServerTests.FreePort());
            string url = "ws://127.0.0.1:" + server.Port + "/";
            string data = PlayerRun.NewData();
            try
            {
                // A first short run creates Quinn's account on the server so SeedCopies can find
                // it.
                PlayerRun.Run(data, Enter("Quinn", "quit").ToArray(), url);
                var card = new Card(Suit.Hearts, 7);
                // Eight Wood copies make two fuses of four, which the room shows as ×2.
                SeedCopies(server, "Quinn", card, 8);
                // Once the room has fused, the same account fuses its last four elsewhere: the room's copy count is out of date.
                string output = PlayerRun.Run(data, new[] { "frames 30", "click Room", "frames 60", "click Close",
                    "click ♥7: Wood into Silver   ×2", "screen", "click Fuse Wood into Silver", "frames 20", "screen" }, url,
                    waitFor: "ui text: Fused!", whenSeen: () =>
                    {
                        // After the room's fuse spends four copies, this server-side fuse spends
                        // the other four under the same lock. That leaves the room's count out of
                        // date.
                        lock (server.World.Gate)
                        {
                            server.World.TryGetAccount("Quinn", out Account account);
                            Assert.Equal(FuseResult.Fused, Fusion.TryFuse(account.Save.Book, CollectionItem.ForCard(card), MaterialGrade.Wood));
                        }
                    },
                    then: new[] { "frames 60", "click Fuse Wood into Silver", "frames 20", "screen", "click Back to the title", "frames 60", "screen", "quit" });
                // Dump 1 is before fusing, 2 after the room's fuse, 3 after the refused second
                // fuse, and 4 at the title.
                string[] screens = output.Split("== screen");
                Assert.Contains("ui text: Wood 8 · Silver 0 · Gold 0 · Crystal 0", screens[1]);
                Assert.Contains("ui button: Fuse Wood into Silver", screens[1]);
                Assert.Contains("ui text: Fused!", screens[2]);
                Assert.Contains("ui text: Wood 4 · Silver 1 · Gold 0 · Crystal 0", screens[2]);
                // The refusal brings the counts up to the server's and drops the Fuse button,
                // since no Wood is left.
                Assert.Contains("ui text: Not enough copies", screens[3]);
                Assert.Contains("ui text: Wood 0 · Silver 2 · Gold 0 · Crystal 0", screens[3]);
                Assert.DoesNotContain("ui button: Fuse Wood into Silver", screens[3]);
                Assert.Contains("ui button: World", screens[4]);
            }
            finally
            {
                await server.StopAsync();
            }
        }
    }
}
