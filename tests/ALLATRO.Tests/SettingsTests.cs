/*
 * Drives the game through PlayerRun, which plays a scripted list of commands against a data folder
 * and returns the printed output; the tests then check that output and the files written into the
 * folder. Most tests first call Named, and they reuse one folder across runs to see what survives
 * a restart. Screen dumps are cut apart on the "== screen" marker, so piece 0 is everything
 * printed before the first screen command. The world test starts a StandInServer and passes its
 * WebSocket address as a third argument to Run.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using G2.Server;
using Xunit;

namespace ALLATRO.Tests
{
    public class SettingsTests
    {
        /// <summary>A player with a name: the first start names it (and leaves in the first visit's show).</summary>
        static string Named()
        {
            string data = PlayerRun.NewData();
            // Each string is one scripted step, run in order: frames waits, type enters text and
            // click presses a button by its label.
            PlayerRun.Run(data, new[] { "frames 10", "type Tess", "click OK", "frames 2", "quit" });
            return data;
        }

        [Fact]
        public void SettingsChangedAreFoundAgainAfterARestart()
        {
            string data = Named();
            // The prefs file lines checked below read type letter, key, value, as in "i G2.Muted
            // 1" for an int and "f G2.MusicVolume 0.5" for a float.
            string first = PlayerRun.Run(data, new[] { "frames 10", "click Settings", "frames 2", "click off", "click Simple", "click Fullscreen", "slide Music/Slider 0.5", "frames 2", "screen", "click Close", "quit" });
            Assert.Contains("ui button: on", first);
            Assert.Contains("ui button: Windowed", first);
            string prefs = File.ReadAllText(Path.Combine(PlayerRun.Folder(data), "PlayerPrefs.txt"));
            Assert.Contains("i G2.Muted 1", prefs);
            Assert.Contains("i G2.Effects 1", prefs);
            Assert.Contains("f G2.MusicVolume 0.5", prefs);

            // This second run on the same folder changes nothing, so the labels and size it shows
            // can only come from what the first run saved.
            string again = PlayerRun.Run(data, new[] { "frames 10", "click Settings", "frames 2", "screen", "quit" });
            Assert.Contains("ui button: on", again);
            Assert.Contains("ui button: Windowed", again);
            Assert.Contains("ui text: 1440 x 810", again);
        }

        [Fact]
        public void LanguageSwitchesTheScreenBothWaysAndIsKept()
        {
            string data = Named();
            // The run presses the Chinese Close and Practice labels, which can only be found if
            // the switch already took effect on the open screens.
            string zh = PlayerRun.Run(data, new[] { "frames 10", "click Settings", "click 中文", "click 关闭", "frames 2", "screen", "click 练习", "frames 2", "screen", "quit" });
            Assert.Contains("ui button: 设置", zh);
            Assert.Contains("ui button: ♣A · 双人", zh);
            // The first screen is dumped before switching back, so 设置 on it shows the language
            // survived the restart. The Practice text and the saved locale then show the switch
            // back to English.
            string en = PlayerRun.Run(data, new[] { "frames 10", "screen", "click 设置", "click English", "click Close", "click Practice", "frames 2", "screen", "quit" });
            Assert.Contains("ui button: 设置", en);
            Assert.Contains("ui button: ♣A · duel", en);
            Assert.Contains("s G2.Locale en", File.ReadAllText(Path.Combine(PlayerRun.Folder(data), "PlayerPrefs.txt")));
        }

        [Fact]
        public void HelpOpensClosesAndIsMarkedSeen()
        {
            string data = Named();
            string output = PlayerRun.Run(data, new[] { "frames 10", "click Help", "frames 2", "screen", "click Close", "frames 2", "screen", "quit" });
            // screens[1] is the dump with Help open and screens[2] the one after Close.
            var screens = output.Split("== screen");
            Assert.Contains("ui text: How to play", screens[1]);
            Assert.DoesNotContain("How to play", screens[2]);
            Assert.Contains("ui button: Settings", screens[2]);
            Assert.Contains("i G2.HelpSeen 1", File.ReadAllText(Path.Combine(PlayerRun.Folder(data), "PlayerPrefs.txt")));
        }

        [Fact]
        public void AHintIsShownThreeTimesThenNoMore()
        {
            const string hint = "Click cards to select them, then pick a skin";
            // A fresh user is named here instead of using Named. Each of the four passes below
            // opens Style, dumps the screen, leaves via Draletro and waits 260 frames.
            var commands = new[] { "frames 10", "type Hana", "click OK", "frames 30", "key Space", "frames 30" }.ToList();
            for (int i = 0; i < 4; i++) commands.AddRange(new[] { "click Style", "frames 3", "screen", "click Draletro", "frames 260" });
            commands.Add("quit");
            string data = PlayerRun.NewData();
            var screens = PlayerRun.Run(data, commands.ToArray()).Split("== screen").Skip(1).ToArray();
            Assert.Equal(4, screens.Length);
            Assert.All(screens.Take(3), s => Assert.Contains(hint, s));
            Assert.DoesNotContain(hint, screens[3]);
            // The per-account hints.txt counts showings under the hint key and stops at 3,
            // although Style was opened four times.
            Assert.Contains("style.page.select_hint 3", File.ReadAllText(Path.Combine(PlayerRun.Folder(data), "accounts", "n-hana", "hints.txt")));
        }

        [Fact]
        public void QuitFromTheTitleEndsThePlayerWithCodeZero()
        {
            // Quit ends the process, so the later screen command never runs and no screen marker
            // is printed.
            string output = PlayerRun.Run(Named(), new[] { "frames 10", "click Quit", "frames 10", "screen" });
            Assert.Contains("player: the game quit, exit code 0", output);
            Assert.DoesNotContain("== screen", output);
        }

        /// <summary>
        /// Reads the angle from the nth "object &lt;path&gt; at &lt;pos&gt; yaw &lt;angle&gt;" line
        /// for that path. The invariant culture parses a decimal point whatever the machine's
        /// locale.
        /// </summary>
        static float Yaw(string output, string path, int nth) =>
            float.Parse(Regex.Matches(output, "object " + Regex.Escape(path) + " at \\S+ yaw (\\S+)")[nth].Groups[1].Value, CultureInfo.InvariantCulture);

        [Fact]
        public void PlazaTurnsTheBodyAndWearsTheConfiguredLobbyPack()
        {
            // The pack name is the text after "lobby " on the last such line of the shipped
            // lobby.txt, so the test follows whatever that file configures.
            string pack = File.ReadLines(Path.Combine(System.AppContext.BaseDirectory, "Resources", "Stage", "lobby.txt"))
                .Last(l => l.StartsWith("lobby ")).Substring(6).Trim();
            string output = PlayerRun.Run(PlayerRun.NewData(), new[] { "frames 10", "objects Stage", "frames 60", "objects Stage", "quit" });
            Assert.Contains("object Stage/StageStyle/" + pack + " at", output);
            // The two readings are taken 60 frames apart, and the range leaves slack for frame
            // timing.
            float a = Yaw(output, "Stage/Turntable", 0), b = Yaw(output, "Stage/Turntable", 1);
            Assert.InRange(b - a, 15f, 21f);       // SpinSpeed 18 degrees a second
            // At the second snapshot the pack's platter must read exactly the turntable's yaw.
            Assert.Equal(b, Yaw(output, "Stage/StageStyle/" + pack + "/Podium/Platter", 1));
        }

        [Fact]
        public void PlazaCrowdWalksAndDropsBombs()
        {
            // Twenty rounds of 60 frames each list the crowd and the bombs, giving many position
            // samples.
            var commands = Enumerable.Range(0, 20).SelectMany(_ => new[] { "frames 60", "objects Stage/Crowd", "objects Stage/Bombs" }).Append("quit").ToArray();
            string output = PlayerRun.Run(PlayerRun.NewData(), commands);
            Assert.Contains("[Stage] crowd: 10 Triboos shown", output);
            // The first crowd object listed is the one followed; it must show more than one
            // distinct position across the snapshots.
            var walker = Regex.Matches(output, @"object (Stage/Crowd/Crowd [^/]+?) at").Select(m => m.Groups[1].Value).First();
            Assert.True(Regex.Matches(output, "object " + Regex.Escape(walker) + " at (\\S+)").Select(m => m.Groups[1].Value).Distinct().Count() > 1, walker + " never moved");
            Assert.Contains("object Stage/Bombs/bomb ", output);
        }

        [Fact]
        public async Task WorldRunsThroughACardDoorBeforeTheWorldLoads()
        {
            StandInServer server = await StandInServer.Start(ServerTests.FreePort());
            try
            {
                string output = PlayerRun.Run(PlayerRun.NewData(), new[] { "frames 10", "type Wren", "click OK", "frames 30", "key Space", "frames 30", "click Done",
                    "frames 30", "objects Stage/Body", "objects Stage/CardDoors", "frames 90", "objects Stage/Body", "frames 300", "quit" },
                    "ws://127.0.0.1:" + server.Port + "/");
                // Only output before the world's first-frame line counts, so both body samples
                // come from the plaza.
                int world = output.IndexOf("[G2] World: first frame");
                Assert.True(world > 0, output);
                // Group 2 is the third coordinate of the position. The second sample must be more
                // than 3 units below the first.
                var runs = Regex.Matches(output.Substring(0, world), @"object Stage/Body at (\S+),\S+,(\S+) ").Select(m => float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture)).ToList();
                Assert.Equal(2, runs.Count);
                Assert.True(runs[1] < runs[0] - 3f, "the body did not run from the podium towards the cards");
                Assert.Matches(@"object Stage/CardDoors/Anchor\d/card \w+ at \S+ yaw 180\.0", output);   // the card it runs to has turned its back to the plaza
            }
            finally { await server.StopAsync(); }
        }
    }
}
