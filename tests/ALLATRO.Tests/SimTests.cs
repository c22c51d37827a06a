/*
 * Tests the simulation without a game screen: hosted matches over LocalTransport, map generation
 * across the default world, card fusion, collection snapshots, world table parsing and
 * achievements. The host test steps a MatchHost by hand and pumps each MatchClient after every
 * step. It then compares tick counts, state hashes and DesyncTick, so any drift between host and
 * mirrors fails the test. The other tests call the Sim types directly and check counts, round
 * trips and validation messages.
 */
using System;
using System.IO;
using ALLATRO.Sim;
using ALLATRO.Sim.Collection;
using ALLATRO.Sim.Transport;
using Xunit;

namespace ALLATRO.Tests
{
    public class SimTests
    {
        private static string ShippedWorldText([System.Runtime.CompilerServices.CallerFilePath] string here = "")
        {
            // CallerFilePath gives this source file's path at compile time. Three parent
            // directories up is taken as the root holding 001_Assets, so the table is read from
            // the source tree and not from the test output folder.
            string root = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(here)));
            return File.ReadAllText(Path.Combine(root, "001_Assets", "Resources", "World", "world.txt"));
        }

        [Fact]
        public void HostedMatchMirrorsAgreeWithTheHost()
        {
            var map = MapGenerator.Generate(new Card(Suit.Clubs, 1), 0, WorldConfig.Default());
            var setup = new MatchSetup
            {
                MapName = map.Map.Name, MapText = map.Text, Rules = RuleSet.Default,
                Seats = new System.Collections.Generic.List<PlayerSetup>
                    { new PlayerSetup { Name = "Blue" }, new PlayerSetup { Name = "Red", Shape = BlastShape.Line } }
            };
            var host = new MatchHost(setup);
            var clients = new[] { new MatchClient(new LocalTransport(host)), new MatchClient(new LocalTransport(host)) };
            clients[0].Connect("Blue");
            clients[1].Connect("Red");
            // Each client must already be in play after one pump with RenderBufferTicks set to 0.
            foreach (var c in clients) { c.RenderBufferTicks = 0; c.Pump(); Assert.True(c.InPlay); }
            Assert.NotEqual(clients[0].Seat, clients[1].Seat);

            var moves = new[] { Direction.Up, Direction.Left, Direction.Down, Direction.Right };
            // Moves change every 20 ticks, with each seat one direction ahead of the last. Seat 0
            // drops a bomb at tick 10 of every 50 and seat 1 at tick 11. Example: at t = 45, seat
            // 1 moves moves[(2 + 1) % 4], which is Right.
            for (int t = 0; t < 400; t++)
            {
                for (int i = 0; i < clients.Length; i++)
                    clients[i].SendCommand(new PlayerCommand
                    {
                        HasMove = true, Move = moves[(t / 20 + i) % 4], PlaceBomb = t % 50 == 10 + i, MeltIndex = -1
                    });
                host.Step(t == 0);
                foreach (var c in clients) c.Pump();
            }
            Assert.True(host.Match.TickCount >= 400);
            foreach (var c in clients)
            {
                // A DesyncTick of -1, plus equal tick count and hash, means each mirror tracked
                // the host exactly.
                Assert.Equal(-1, c.DesyncTick);
                Assert.Equal(host.Match.TickCount, c.Match.TickCount);
                Assert.Equal(host.Match.StateHash(), c.Match.StateHash());
            }
        }

        [Fact]
        public void AJoinerKeepsItsOwnKitIntoTheNextRound()
        {
            var map = MapGenerator.Generate(new Card(Suit.Clubs, 1), 0, WorldConfig.Default()).Map;
            // Seat 1 starts vacant and AddPlayer fills it with its own kit; the kit must still
            // read 2 bombs and 3 traps after StartRound.
            var match = new Match(map, RuleSet.Default, new[] { new PlayerSetup { Name = "Blue" }, new PlayerSetup { Vacant = true } });
            Assert.True(match.AddPlayer(1, new PlayerSetup { Name = "Late", Bombs = 2, Traps = 3 }, 0));
            match.StartRound();
            Assert.Equal((2, 3), (match.Players[1].Bombs, match.Players[1].Traps));
        }

        [Fact]
        public void MapGeneratorBuildsEveryLevelOfTheDefaultWorld()
        {
            var world = WorldConfig.Default();
            Assert.True(world.Validate(out var problem), problem);
            for (int level = 0; level < WorldConfig.LevelCount; level++)
            {
                // Levels 0 to 12 are ranks 1 to 13 in four suits, and levels from 13 up are jokers
                // numbered from 1. Example: level 4 gives the four fives and level 13 gives Joker
                // 1; LevelIndex must map each card back to its level.
                var cards = level >= 13
                    ? new[] { new Card(Suit.Joker, level - 12) }
                    : new[] { new Card(Suit.Spades, level + 1), new Card(Suit.Hearts, level + 1),
                              new Card(Suit.Diamonds, level + 1), new Card(Suit.Clubs, level + 1) };
                foreach (var card in cards)
                {
                    Assert.Equal(level, WorldConfig.LevelIndex(card));
                    var spec = world.For(card);
                    // For two epochs per card, every map must match the spec's size, and its
                    // declared MinBombs must equal MapAnalyzer's count.
                    for (int epoch = 0; epoch < 2; epoch++)
                    {
                        var map = MapGenerator.Generate(card, epoch, world);
                        Assert.Equal(spec.Width, map.Map.Width);
                        Assert.Equal(spec.Height, map.Map.Height);
                        Assert.Equal(map.Knobs.MinBombs, MapAnalyzer.MinBombsToTarget(map.Map));
                    }
                }
            }
        }

        [Fact]
        public void FusionTakesFourCopiesToTheNextGradeAndRefusesFewer()
        {
            var book = new CollectionBook();
            var item = CollectionItem.ForCard(new Card(Suit.Hearts, 7));
            // Of five wood copies, one fuse uses four, leaving 1 wood and 1 new silver. A second
            // fuse with one copy is refused and changes nothing. Crystal is refused as the top
            // grade even with four copies.
            book.Add(item, MaterialGrade.Wood, 5);
            Assert.Equal(FuseResult.Fused, Fusion.TryFuse(book, item, MaterialGrade.Wood));
            Assert.Equal(1, book.CopiesOf(item, MaterialGrade.Wood));
            Assert.Equal(1, book.CopiesOf(item, MaterialGrade.Silver));
            Assert.Equal(FuseResult.NotEnoughCopies, Fusion.TryFuse(book, item, MaterialGrade.Wood));
            Assert.Equal(1, book.CopiesOf(item, MaterialGrade.Wood));
            book.Add(item, MaterialGrade.Crystal, 4);
            Assert.Equal(FuseResult.TopGrade, Fusion.TryFuse(book, item, MaterialGrade.Crystal));
        }

        [Fact]
        public void CollectionSnapshotSurvivesWriteAndRead()
        {
            var book = new CollectionBook();
            book.AddCard(new Card(Suit.Spades, 13), MaterialGrade.Gold, 2);
            book.AddCard(new Card(Suit.Joker, Card.JokerBig), MaterialGrade.Wood);
            book.AddFigurine(Suit.Clubs, 9, MaterialGrade.Silver, 3);
            var snapshot = new CollectionSnapshot { Book = book, Stats = new PlayStats(), Achievements = Achievement.SuitHearts | Achievement.DeckAny };
            // The round trip through bytes and the one through text must both give equal content,
            // with the achievement flags intact.
            var back = CollectionSnapshot.FromBytes(snapshot.ToBytes());
            Assert.True(snapshot.ContentEquals(back));
            Assert.Equal(Achievement.SuitHearts | Achievement.DeckAny, back.Achievements);
            Assert.True(book.ContentEquals(CollectionBook.Parse(book.ToText())));
        }

        [Fact]
        public void WorldConfigParsesTheShippedTableAndRejectsBrokenOnes()
        {
            string text = ShippedWorldText();
            var world = WorldConfig.Parse(text);
            Assert.True(world.Validate(out var problem), problem);
            Assert.Equal(WorldConfig.Default().ToText(), world.ToText());

            // A non-numeric value and an unknown line keyword throw while parsing. A commented-out
            // level and a bombs value of 9 parse but fail Validate, and the problem text names the
            // cause.
            Assert.Throws<FormatException>(() => WorldConfig.Parse(text.Replace("players=2", "players=two")));
            Assert.Throws<FormatException>(() => WorldConfig.Parse(text + "weather rain\n"));
            Assert.False(WorldConfig.Parse(text.Replace("level K ", "# level K ")).Validate(out problem));
            Assert.Contains("15 levels", problem);
            Assert.False(WorldConfig.Parse(text.Replace("bombs=2 camera=fixed bots=40-60", "bombs=9 camera=fixed bots=40-60")).Validate(out problem));
            Assert.Contains("bombs", problem);
        }

        [Fact]
        public void AchievementsFollowTheBook()
        {
            var book = new CollectionBook();
            Assert.Equal(Achievement.None, Achievements.Evaluate(book));
            // All thirteen hearts give the suit and a straight flush in one suit. Adding the three
            // other fours then makes rank 4 a four of a kind. Describe lists the set flags in that
            // order, comma separated.
            for (int rank = 1; rank <= 13; rank++) book.AddCard(new Card(Suit.Hearts, rank), MaterialGrade.Wood);
            var bits = Achievements.Evaluate(book);
            Assert.Equal(Achievement.SuitHearts | Achievement.StraightFlush, bits);
            Assert.Equal(1, Achievements.StraightFlushSuits(book));
            Assert.Empty(Achievements.FourOfAKindRanks(book));
            foreach (var suit in new[] { Suit.Spades, Suit.Diamonds, Suit.Clubs }) book.AddCard(new Card(suit, 4), MaterialGrade.Wood);
            Assert.Equal(new[] { 4 }, Achievements.FourOfAKindRanks(book));
            Assert.True(Achievements.Evaluate(book).HasFlag(Achievement.FourOfAKind));
            Assert.Equal("SuitHearts, FourOfAKind, StraightFlush", Achievements.Describe(Achievements.Evaluate(book)));
        }
    }
}
