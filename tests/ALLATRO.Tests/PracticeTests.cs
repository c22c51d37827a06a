/*
 * Tests a practice round from start to finish, and the world scene's debug keys, by running the
 * player process. It then checks the round rules directly through Match on a 7x7 board. The
 * player-run tests split the output at each "== screen" dump and look for text inside each dump.
 * The direct tests tick the match with one command per seat per tick, then read its phase, outcome
 * and events.
 */
using System;
using System.IO;
using System.Linq;
using ALLATRO.Sim;
using Xunit;

namespace ALLATRO.Tests
{
    public class PracticeTests
    {
        [Fact]
        public void PracticeRoundAgainstABotEndsIsLoggedAndTheNextStarts()
        {
            string data = PlayerRun.NewData();
            Assert.Contains("> click OK", PlayerRun.Run(data, new[] { "frames 30", "type Tester", "click OK", "frames 5", "quit" }));
            string csv = Path.Combine(AppContext.BaseDirectory, "Logs", "p0_rounds.csv");
            // The round log sits in the shared Logs folder beside the test binary and may already
            // hold rows from earlier runs. Only rows past this count are checked later.
            int before = File.Exists(csv) ? File.ReadAllLines(csv).Length : 0;

            string output = PlayerRun.Run(data, new[]
            {
                "frames 10", "click Practice", "frames 2", "click ♣A · duel", "frames 200",
                "hold W", "frames 20", "release W", "key Space", "key F2", "frames 2", "screen",
                "frames 620", "screen", "frames 320", "screen", "quit",
            });
            // Skip(1) drops the text before the first dump, which leaves one element per screen
            // command: three here.
            var screens = output.Split("== screen").Skip(1).ToArray();
            Assert.Equal(3, screens.Length);
            Assert.Contains("P1 Tester  b4", screens[0]);                         // moved off the door and bombed
            Assert.Contains("Round 1 · ended", screens[1]);
            Assert.Contains("Next round in", screens[1]);
            Assert.Contains("Round 2 · ", screens[2]);
            var rows = File.ReadAllLines(csv).Skip(before).ToArray();
            Assert.Contains(rows, r => r.Contains(",CA_e0,Practice,1,2,") && r.Contains(",Tester,0,1,"));
            Assert.Contains(rows, r => r.Contains(",Captured,1,1,Noor,1,"));
        }

        [Fact]
        public void WorldSceneStartedOnItsOwnLoadsMapsAndTheDebugKeysAct()
        {
            string output = PlayerRun.Run(PlayerRun.NewData(), new[]
            {
                "frames 5", "scene P0", "frames 5", "key F2", "screen", "key N", "frames 3", "screen",
                "key Digit3", "frames 3", "screen", "key L", "frames 3", "screen", "quit",
            });
            var screens = output.Split("== screen").Skip(1).ToArray();
            Assert.Contains("Map 'p0_map_01' publish check", output);
            Assert.Contains("Board p0_map_01", screens[0]);
            Assert.Contains("Board p0_map_02", screens[1]);
            Assert.Equal(0, Regex(screens[1], "^gui label: BOT "));
            Assert.Equal(3, Regex(screens[2], "^gui label: BOT "));                 // 3 fills four seats with bots
            Assert.Contains("Map 'CA_e0' publish check", output);                  // L: level A, a duel with one bot
            Assert.Equal(1, Regex(screens[3], "^gui label: BOT "));
        }

        /// <summary>
        /// Multiline makes ^ match at every line start, so this counts the output lines that begin
        /// with the pattern, for example one per bot label.
        /// </summary>
        private static int Regex(string s, string pattern) =>
            System.Text.RegularExpressions.Regex.Matches(s, pattern, System.Text.RegularExpressions.RegexOptions.Multiline).Count;

        // A 7x7 board: doors N (3,6) and S (3,0), the boxed target at (3,3), a collectible box at (2,4).
        private const string Board = "size 7x7\n...E...\n.......\n..o....\n...T...\n.......\n.......\n...E...\n";

        /// <summary>
        /// A 0.1 s countdown lets the round start playing within a few ticks, and zero spawn
        /// invulnerability lets a blast kill at once. tune runs after these settings, so a caller
        /// can override them. The seats are named P0, P1 and so on.
        /// </summary>
        private static Match NewMatch(int seats, Action<RuleSet> tune = null)
        {
            var rules = RuleSet.Default;
            rules.CountdownTime = 0.1f;
            rules.SpawnInvulnerability = 0f;
            tune?.Invoke(rules);
            var setups = Enumerable.Range(0, seats).Select(i => new PlayerSetup { Name = "P" + i }).ToList();
            return new Match(MapDefinition.Parse(Board, "rules"), rules, setups);
        }

        private static PlayerCommand Move(Direction d) => new PlayerCommand { HasMove = true, Move = d, MeltIndex = -1 };

        [Fact]
        public void ABlastBreaksBoxesRevealsTheTargetKillsWhoStandsInItAndACaptureEndsTheRound()
        {
            var m = NewMatch(2);
            bool bombed = false;
            // Player 0 starts on the north door at (3,6) and walks down to row 4, beside the box
            // at (2,4) and the target at (3,3). There it drops one bomb and waits, so the blast
            // must kill it. Player 1 keeps pressing Up from the south door. The loop stops when
            // the round ends or after 600 ticks.
            for (int t = 0; t < 600 && m.Phase != MatchPhase.Ended; t++)
            {
                var p0 = m.Players[0];
                var c0 = p0.Pos.Y > 4 ? Move(Direction.Down) : new PlayerCommand { PlaceBomb = !bombed, MeltIndex = -1 };
                // Pos.Y is read before the tick, so bombed only turns true for a bomb ordered
                // while standing on row 4.
                bombed |= c0.PlaceBomb && p0.Pos.Y == 4;
                m.Tick(new[] { c0, Move(Direction.Up) });
            }
            Assert.True(bombed);
            Assert.Contains(m.Events, e => e.Type == SimEventType.BoxDestroyed && e.Pos == new GridPos(2, 4));
            Assert.Equal(CellContent.Loot, m.Grid[2, 4].Content);
            Assert.Contains(m.Events, e => e.Type == SimEventType.TargetRevealed);
            Assert.Contains(m.Events, e => e.Type == SimEventType.PlayerDied && e.PlayerId == 0);
            Assert.Equal(MatchPhase.Ended, m.Phase);
            Assert.Equal(RoundOutcome.Captured, m.Outcome);
            Assert.Equal(1, m.WinnerId);
            Assert.True(m.Players[1].CapturedTarget);
            Assert.Equal(SimEventType.RoundEnded, m.Events[^1].Type);
        }

        [Fact]
        public void TheRoundEndsWhenTheClockRunsOutOrOnlyWhenEverySeatIsOut()
        {
            var timed = NewMatch(1, r => r.RoundTime = 0.5f);
            var idle = new[] { new PlayerCommand { MeltIndex = -1 } };
            // After 35 ticks the round is still running, and two more ticks end it. This pins the
            // tick at which the 0.1 s countdown plus the 0.5 s round run out; a timed-out round
            // has no winner (-1).
            for (int t = 0; t < 6 + 29; t++) timed.Tick(idle);
            Assert.Equal(MatchPhase.Playing, timed.Phase);
            for (int t = 0; t < 2; t++) timed.Tick(idle);
            Assert.Equal(RoundOutcome.TimeUp, timed.Outcome);
            Assert.Equal(-1, timed.WinnerId);

            var m = NewMatch(2);
            var stay = new PlayerCommand { MeltIndex = -1 };
            for (int t = 0; t < 10; t++) m.Tick(new[] { new PlayerCommand { Extract = true, MeltIndex = -1 }, stay });
            Assert.True(m.Players[0].Extracted);
            Assert.Equal(MatchPhase.Playing, m.Phase);                               // one seat still in play
            // Seat 1 steps up to row 1 and then keeps ordering bombs where it stands until it
            // dies. With one seat extracted and the other dead, the outcome is AllOut rather than
            // a capture or time-up.
            for (int t = 0; t < 200 && m.Phase == MatchPhase.Playing; t++)
            {
                var p1 = m.Players[1];
                m.Tick(new[] { stay, p1.Pos.Y < 1 ? Move(Direction.Up) : new PlayerCommand { PlaceBomb = true, MeltIndex = -1 } });
            }
            Assert.False(m.Players[1].Alive);
            Assert.Equal(RoundOutcome.AllOut, m.Outcome);
        }
    }
}
