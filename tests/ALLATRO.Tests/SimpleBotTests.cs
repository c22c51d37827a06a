/*
 * Runs matches with only SimpleBot seats on a fixed 11 by 11 text map. The tests check that bots
 * act and replay identically for the same seeds, that perfect bots avoid blasts, and that a
 * reaction delay postpones a bot's first action. BotMatch gives each skill one seat, takes blast
 * shapes from the presets in turn and derives each bot's seed from its seat index.
 */
using System.Collections.Generic;
using ALLATRO.Sim;
using ALLATRO.Sim.Transport;
using Xunit;

namespace ALLATRO.Tests
{
    public class SimpleBotTests
    {
        private const string Map = @"size 11x11
.....E.....
.#.#.#.#.#.
..o.#.#.o..
.#.#.#.#.#.
..#.###.#..
E#.#.T.#.#E
..#.###.#..
.#.#.#.#.#.
..o.#.#.o..
.#.#.#.#.#.
.....E.....";

        private static MatchHost BotMatch(params BotSkill[] skills)
        {
            var seats = new List<PlayerSetup>();
            for (int i = 0; i < skills.Length; i++)
                seats.Add(new PlayerSetup { Name = "Bot" + i, Shape = BlastShape.Presets[i % BlastShape.Presets.Length] });
            var rules = RuleSet.Default;
            rules.Shapes = ShapeAssignment.PlayerPick;
            var host = new MatchHost(new MatchSetup { MapName = "bots", MapText = Map, Rules = rules, Seats = seats });
            // Seeds are 17 + i * 7919, so four seats get 17, 7936, 15855 and 23774; a second host
            // built with the same skills repeats them.
            for (int i = 0; i < skills.Length; i++) host.SetBot(i, new SimpleBot(host.Match, i, 17 + i * 7919, skills[i]));
            return host;
        }

        private static readonly BotSkill[] Four =
        {
            BotSkill.Perfect, new BotSkill(0, 0, 0, 0, BotTemper.Aggressive),
            new BotSkill(0, 0, 0, 0, BotTemper.Collector), new BotSkill(0, 0, 0, 0, BotTemper.Cautious)
        };

        [Fact]
        public void BotsPlaceBombsBreakBoxesAndReplayTheSameForTheSameSeeds()
        {
            var host = BotMatch(Four);
            var again = BotMatch(Four);
            int bombs = 0, boxes = 0;
            // Both hosts step in lockstep and must hash the same every tick, until 2400 ticks pass
            // or the match ends.
            for (int t = 0; t < 2400 && host.Match.Phase != MatchPhase.Ended; t++)
            {
                host.Step();
                again.Step();
                Assert.Equal(host.Match.StateHash(), again.Match.StateHash());
                foreach (var e in host.Match.Events)
                {
                    if (e.Type == SimEventType.BombPlaced) bombs++;
                    if (e.Type == SimEventType.BoxDestroyed) boxes++;
                }
            }
            Assert.True(bombs >= 4, "bombs placed: " + bombs);
            Assert.True(boxes >= 4, "boxes broken: " + boxes);
        }

        [Fact]
        public void PerfectBotsNeverStepIntoABlastTheySawComing()
        {
            var host = BotMatch(BotSkill.Perfect, BotSkill.Perfect, BotSkill.Perfect, BotSkill.Perfect);
            var match = host.Match;
            var danger = new HashSet<GridPos>();
            var cells = new List<GridPos>();
            int escapes = 0;
            for (int t = 0; t < 2400 && match.Phase != MatchPhase.Ended; t++)
            {
                danger.Clear();
                // Danger is every cell that any current bomb's blast would cover, worked out
                // before the step.
                foreach (var b in match.Bombs) { match.PreviewBlast(b, cells); danger.UnionWith(cells); }
                var before = new GridPos[match.Players.Count];
                for (int i = 0; i < before.Length; i++) before[i] = match.Players[i].Pos;
                host.Step();
                for (int i = 0; i < before.Length; i++)
                {
                    var p = match.Players[i];
                    // A bot may end a step in danger only if it started there. Escapes counts
                    // living bots that left danger, and at least one must, so a threat really
                    // arose.
                    if (p.Pos != before[i] && danger.Contains(p.Pos))
                        Assert.True(danger.Contains(before[i]), "seat " + i + " stepped from safe " + before[i] + " into a blast at " + p.Pos);
                    if (danger.Contains(before[i]) && !danger.Contains(p.Pos) && p.Alive) escapes++;
                }
            }
            Assert.True(escapes > 0, "no bot ever had to leave a blast");
        }

        [Fact]
        public void ASlowerBotActsLaterThanAPerfectOne()
        {
            // Returns the tick of the first frame in which seat 0 issues any command, or
            // int.MaxValue if none comes within 600 steps.
            int FirstAction(BotSkill skill)
            {
                var host = BotMatch(skill);
                for (int t = 0; t < 600; t++)
                {
                    var frame = host.Step();
                    var c = frame.Commands[0];
                    if (c.HasMove || c.PlaceBomb || c.PlaceTrap || c.Extract || c.Melt) return frame.Tick;
                }
                return int.MaxValue;
            }
            // The bot with BotSkill(30, 0) must act exactly 30 ticks after the perfect one, which
            // acts within two ticks of CountdownTicks.
            int perfect = FirstAction(BotSkill.Perfect), slow = FirstAction(new BotSkill(30, 0));
            Assert.True(perfect <= RuleSet.Default.CountdownTicks + 2, "perfect first acted at " + perfect);
            Assert.Equal(perfect + 30, slow);
        }
    }
}
