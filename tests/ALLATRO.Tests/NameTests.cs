/*
 * Checks how player names are created, refused, switched and moved to another data folder. The
 * first two tests drive the player process through PlayerRun and read its printed screens and the
 * files it leaves behind; the others call AccountKeyStore and MatchClient directly. Tests that
 * need a server start a StandInServer on a free loopback port and stop it in finally. The static
 * key-store state and Profiles.RootOverride are reset before a test ends, so they do not leak into
 * the tests that follow.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ALLATRO.Game;
using ALLATRO.Sim.Transport;
using G2.Server;
using Xunit;

namespace ALLATRO.Tests
{
    public class NameTests
    {
        [Fact]
        public void NamesAreCreatedRefusedAndSwitchedThroughTheNameScreen()
        {
            string data = PlayerRun.NewData();
            // An empty name ("type " with only a space) must be refused with a prompt before Alice
            // is accepted. The account folder is named from the lower-cased name with an n- prefix
            // (Alice gives n-alice), while name.txt keeps the typed case.
            string first = PlayerRun.Run(data, new[] { "frames 20", "type ", "click OK", "screen", "type Alice", "click OK", "frames 5", "quit" });
            Assert.Contains("ui text: Please type a name", first);
            Assert.Equal("Alice", File.ReadAllText(Path.Combine(PlayerRun.Folder(data), "accounts", "n-alice", "name.txt")).Trim());

            // The runs reuse one data folder, so this run opens with Alice as the current name,
            // and Switch adds Bob beside her.
            string second = PlayerRun.Run(data, new[] { "frames 20", "screen", "click Switch", "type Bob", "click OK", "frames 5", "quit" });
            Assert.Contains("ui text: Alice", second);
            Assert.True(File.Exists(Path.Combine(PlayerRun.Folder(data), "accounts", "n-bob", "name.txt")));

            // Bob, the last name used, is now current and Alice is offered as a button. Picking
            // her must be saved to PlayerPrefs both as the player name and as the last profile.
            string third = PlayerRun.Run(data, new[] { "frames 20", "screen", "click Switch", "screen", "click Alice", "frames 5", "quit" });
            Assert.Contains("ui text: Bob", third);
            Assert.Contains("ui button: Alice", third);
            string prefs = File.ReadAllText(Path.Combine(PlayerRun.Folder(data), "PlayerPrefs.txt"));
            Assert.Contains("s G2.PlayerName Alice", prefs);
            Assert.Contains("s G2.Profile.Last Alice", prefs);
        }

        [Fact]
        public async Task ANameMovesToAnotherFolderWithItsTransferCode()
        {
            StandInServer server = await StandInServer.Start(ServerTests.FreePort());
            string url = "ws://127.0.0.1:" + server.Port + "/";
            string a = PlayerRun.NewData(), b = PlayerRun.NewData();
            try
            {
                PlayerRun.Run(a, new[] { "frames 20", "type Erin", "click OK", "frames 5", "quit" }, url);
                string shown = PlayerRun.Run(a, new[] { "frames 20", "click Social", "frames 180", "click Back", "click Switch",
                    "click Transfer", "frames 180", "screen", "quit" }, url);
                // The key file is named after the server's host and port, so it can only match
                // this run's server.
                Assert.True(File.Exists(Path.Combine(PlayerRun.Folder(a), "accounts", "n-erin", "keys", "127.0.0.1_" + server.Port + ".txt")));
                // The code is shown as two groups of four digits; an empty match means no code was
                // printed.
                string code = Regex.Match(shown, @"ui text: (\d{4} \d{4})").Groups[1].Value;
                Assert.NotEqual("", code);
                // Changing only the first digit, between 1 and 2, gives a code of the same form
                // that differs from the real one. For example, 4821 0093 becomes 1821 0093, and
                // 1234 5678 becomes 2234 5678.
                string wrong = (code[0] == '1' ? "2" : "1") + code.Substring(1);

                PlayerRun.Run(b, new[] { "frames 20", "type Erin", "click OK", "frames 5", "quit" }, url);
                string claimed = PlayerRun.Run(b, new[] { "frames 20", "click Social", "frames 180", "screen",
                    "click Code/Input", "type " + wrong, "click OK", "frames 60", "screen",
                    "click Code/Input", "type " + code, "click OK", "frames 60", "quit" }, url);
                Assert.Contains("ui text: Transfer code", claimed);
                Assert.Contains("That transfer code does not open this name", claimed);
                Assert.Contains("Stored the account key of Erin", claimed);
                Assert.True(File.Exists(Path.Combine(PlayerRun.Folder(b), "accounts", "n-erin", "keys", "127.0.0.1_" + server.Port + ".txt")));
            }
            finally
            {
                await server.StopAsync();
            }
        }

        [Fact]
        public async Task KeyGrantCodeAndClaimThroughTheKeyStore()
        {
            StandInServer server = await StandInServer.Start(ServerTests.FreePort());
            string url = "ws://127.0.0.1:" + server.Port + "/";
            try
            {
                // Key files go under this temporary root until finally sets it back to null, so
                // later tests keep the default location.
                Profiles.RootOverride = PlayerRun.NewData();
                var old = new MatchClient(new WebSocketTransport(url), 3);
                AccountKeyStore.Prepare(old, "Fay", url);
                old.Connect("Fay");
                ServerTests.PumpUntil(() => old.LastAccountKey != null && (old.InLobby || old.Joined), old);
                Assert.Equal(old.LastAccountKey.Key, AccountKeyStore.Load("Fay", url));
                old.RequestTransferCode();
                ServerTests.PumpUntil(() => old.LastTransferCode != null, old);
                string code = old.LastTransferCode.Code;

                // The other folder has no key: refused, then a wrong code is refused too, then the right one takes the name.
                Profiles.RootOverride = PlayerRun.NewData();
                string wrong = (code[0] == '1' ? "2" : "1") + code.Substring(1);
                // The three tries run in order in one folder: no armed code, then the wrong code,
                // then the right one. Only the last may receive a key.
                foreach (string typed in new[] { null, wrong, code })
                {
                    AccountKeyStore.SetTransferCode("Fay", typed);
                    var claim = new MatchClient(new WebSocketTransport(url), 3);
                    AccountKeyStore.Prepare(claim, "Fay", url);
                    claim.Connect("Fay");
                    ServerTests.PumpUntil(() => claim.LastAccountKey != null || claim.Transport.State == TransportState.Rejected, claim);
                    if (typed != code)
                    {
                        Assert.True(claim.NameLocked);
                        // Feeding in the "locked" refusal makes Fay the locked name, and no key is
                        // stored for her in this folder.
                        AccountKeyStore.RejectText("locked", "Fay");
                        Assert.Equal("Fay", AccountKeyStore.LockedName);
                        Assert.Null(AccountKeyStore.Load("Fay", url));
                    }
                    else
                    {
                        // The successful claim clears the locked name left by the earlier refusals
                        // and disarms the code it used. The stored key is the one just received.
                        Assert.Null(AccountKeyStore.LockedName);
                        Assert.Null(AccountKeyStore.TransferCodeFor("Fay"));
                        Assert.Equal(claim.LastAccountKey.Key, AccountKeyStore.Load("Fay", url));
                    }
                    claim.Dispose();
                }
                old.Dispose();
            }
            finally
            {
                Profiles.RootOverride = null;
                await server.StopAsync();
            }
        }

        [Fact]
        public void ATransferCodeIsArmedForOneNameAndARefusalDisarmsIt()
        {
            // Dashes are dropped ("1234-5678" arms "12345678"), the lookup ignores the name's
            // case, and any other name has no code.
            AccountKeyStore.SetTransferCode("Gus", "1234-5678");
            Assert.Equal("12345678", AccountKeyStore.TransferCodeFor("GUS"));
            Assert.Null(AccountKeyStore.TransferCodeFor("Hal"));
            // A code that is too short is not armed, and it also disarms the code Gus already had.
            AccountKeyStore.SetTransferCode("Gus", "1234");
            Assert.Null(AccountKeyStore.TransferCodeFor("Gus"));

            AccountKeyStore.SetTransferCode("Gus", "12345678");
            // A "taken" refusal disarms the code without locking the name, while an "unknown"
            // refusal locks it.
            AccountKeyStore.RejectText("taken", "Gus");
            Assert.Null(AccountKeyStore.TransferCodeFor("Gus"));
            Assert.Null(AccountKeyStore.LockedName);
            AccountKeyStore.RejectText("unknown", "Gus");
            Assert.Equal("Gus", AccountKeyStore.LockedName);
            AccountKeyStore.ClearLocked();
        }
    }
}
