/*
 * Holds the world table: one LevelSpec per level, with board size, contents, bomb minimum, camera
 * and bot skill range, plus the rules the table is checked against. A card picks its level through
 * LevelIndex, and For uses that index directly into Levels. Default builds the shipped table in
 * code, and Validate checks a table against the rules' budgets. Parse and ToText read and write
 * the line form. Parse does not validate, so a parsed table can have any number of levels until
 * Validate rejects it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ALLATRO.Sim
{
    // One level of the world table: who plays it, the board it is generated on and how its bots play.
    public sealed class LevelSpec
    {
        public string Name;
        public int Players = 2;
        /// <summary>
        /// 0 means no teams; Validate accepts 0 or 2 up to Players and rejects 1.
        /// </summary>
        public int Teams;
        public int Width = 11;
        public int Height = 11;
        public int Boxes;
        public int Collectibles;
        /// <summary>
        /// A percentage; Validate keeps it within 0..100.
        /// </summary>
        public int GlassPercent;
        public int TrapKits;
        public int Traps;
        /// <summary>
        /// At least 1; Validate caps it at the board's ring count plus one.
        /// </summary>
        public int MinBombs = 1;
        public CameraMode Camera;
        public BotSkillRange BotSkills;

        /// <summary>
        /// Draws from the level's range with the caller's Random, so the caller controls the seed.
        /// </summary>
        public BotSkill DrawBotSkill(Random rng)
        {
            return BotSkills.Draw(rng);
        }
    }

    // The fifteen levels of the world (A..K, then the * and ** jokers) and the rules they are played
    // under, with a line-based text form (Parse, ToText) read from Resources/World/world.
    public sealed class WorldConfig
    {
        /// <summary>
        /// Thirteen ranks plus two jokers. Levels, LevelCards and the count check in Validate all
        /// depend on this number.
        /// </summary>
        public const int LevelCount = 15;
        public const int MaxPlayers = 8;

        /// <summary>
        /// Parse reads it and ToText writes it back; nothing here checks its value.
        /// </summary>
        public int Version = 1;
        public bool BotFill = true;
        /// <summary>
        /// Validate falls back to RuleSet.Default when this is null.
        /// </summary>
        public RuleSet Rules = RuleSet.Default;
        public LevelSpec[] Levels = new LevelSpec[LevelCount];

        // Level 0..12 is rank A..K of any suit, 13 the * joker, 14 the ** joker.
        public static int LevelIndex(Card card)
        {
            // Suit plays no part: a rank of 1..13 becomes 0..12, so a 10 of any suit gives 9. A
            // joker's rank is added to 12, so the joker rank constants decide which of 13 and 14
            // it lands on.
            return card.IsJoker ? 12 + card.Rank : card.Rank - 1;
        }

        public static string LevelNameOf(Card card)
        {
            // The big joker is named "**" and any other joker "*".
            if (card.IsJoker) return card.Rank == Card.JokerBig ? "**" : "*";
            return Card.RankText(card.Rank);
        }

        public LevelSpec For(Card card)
        {
            // Indexes Levels directly, so a table with fewer than fifteen entries, as Parse can
            // produce, throws here for the missing levels. A null entry comes back as null.
            return Levels[LevelIndex(card)];
        }

        /// <summary>
        /// One card per level index: clubs for the ranks, then the two jokers. It is used only to
        /// name levels in Level and in Validate's messages.
        /// </summary>
        private static readonly Card[] LevelCards = BuildLevelCards();

        private static Card[] BuildLevelCards()
        {
            var cards = new Card[LevelCount];
            for (int i = 0; i < 13; i++) cards[i] = new Card(Suit.Clubs, i + 1);
            cards[13] = new Card(Suit.Joker, Card.JokerLittle);
            cards[14] = new Card(Suit.Joker, Card.JokerBig);
            return cards;
        }

        public static WorldConfig Default()
        {
            // Each row's last argument is its own index, which picks the row's name through
            // LevelCards.
            var c = new WorldConfig();
            //              players teams w  h  boxes coll glass kits traps bombs camera        bots: reaction   error% 
            c.Levels[0]  = Level(2, 0, 11, 11,  20,  4, 30, 1, 0, 2, CameraMode.Fixed,  40, 60, 20, 30, 0);
            c.Levels[1]  = Level(2, 0, 11, 11,  22,  4, 30, 1, 1, 2, CameraMode.Fixed,  36, 54, 18, 28, 1);
            c.Levels[2]  = Level(3, 0, 11, 11,  24,  5, 30, 1, 1, 3, CameraMode.Fixed,  32, 48, 16, 26, 2);
            c.Levels[3]  = Level(3, 0, 13, 13,  28,  5, 25, 1, 1, 3, CameraMode.Fixed,  30, 45, 15, 24, 3);
            c.Levels[4]  = Level(4, 0, 13, 13,  30,  6, 25, 2, 1, 3, CameraMode.Fixed,  28, 42, 14, 22, 4);
            c.Levels[5]  = Level(4, 0, 13, 13,  40,  6, 25, 2, 2, 4, CameraMode.Fixed,  26, 39, 12, 20, 5);
            // From here on the camera follows. This is also the first row with two teams: four
            // players in two teams of two.
            c.Levels[6]  = Level(4, 2, 15, 15,  44,  7, 20, 2, 2, 4, CameraMode.Follow, 24, 36, 11, 18, 6);
            c.Levels[7]  = Level(6, 0, 15, 15,  48,  8, 20, 2, 2, 4, CameraMode.Follow, 22, 33, 10, 16, 7);
            c.Levels[8]  = Level(6, 0, 15, 15,  56,  8, 20, 3, 2, 5, CameraMode.Follow, 20, 30,  9, 14, 8);
            c.Levels[9]  = Level(6, 2, 17, 17,  62,  9, 15, 3, 3, 5, CameraMode.Follow, 18, 27,  8, 12, 9);
            c.Levels[10] = Level(8, 0, 17, 17,  68, 10, 15, 3, 3, 5, CameraMode.Follow, 16, 24,  6, 10, 10);
            c.Levels[11] = Level(8, 2, 19, 19,  84, 11, 15, 3, 3, 5, CameraMode.Follow, 14, 21,  5,  8, 11);
            c.Levels[12] = Level(8, 0, 19, 19, 100, 12, 10, 4, 3, 6, CameraMode.Follow, 12, 18,  4,  6, 12);
            c.Levels[13] = Level(8, 2, 21, 21, 104, 16, 10, 4, 4, 6, CameraMode.Follow, 10, 15,  3,  5, 13);
            // The ** joker is the hardest level: a 21x21 board with 124 boxes and 24 collectibles.
            // Its bots react in 8 to 12 ticks with a 2 to 4% error.
            c.Levels[14] = Level(8, 0, 21, 21, 124, 24, 10, 4, 4, 7, CameraMode.Follow,  8, 12,  2,  4, 14);
            return c;
        }

        private static LevelSpec Level(int players, int teams, int width, int height, int boxes, int collectibles,
                                       int glass, int trapKits, int traps, int minBombs, CameraMode camera,
                                       int reactionMin, int reactionMax, int errorMin, int errorMax, int index)
        {
            // The four bot numbers go to BotSkillRange in the order the table lists them.
            return new LevelSpec
            {
                Name = LevelNameOf(LevelCards[index]), Players = players, Teams = teams,
                Width = width, Height = height, Boxes = boxes, Collectibles = collectibles, GlassPercent = glass,
                TrapKits = trapKits, Traps = traps, MinBombs = minBombs, Camera = camera,
                BotSkills = new BotSkillRange(reactionMin, reactionMax, errorMin, errorMax)
            };
        }

        // Why the table cannot be played, or OK.
        public bool Validate(out string problem)
        {
            // The count is checked first so the loop below can index LevelCards[i], which has
            // exactly LevelCount entries.
            if (Levels == null || Levels.Length != LevelCount)
            {
                problem = "the world has " + LevelCount + " levels, got " + (Levels == null ? 0 : Levels.Length);
                return false;
            }
            RuleSet rules = Rules ?? RuleSet.Default;
            for (int i = 0; i < Levels.Length; i++)
            {
                LevelSpec l = Levels[i];
                // Messages count levels from 1. Index 10, for example, is reported as level 11
                // with the name of its card.
                string where = "level " + (i + 1) + " (" + LevelNameOf(LevelCards[i]) + "): ";
                if (l == null) { problem = where + "missing"; return false; }
                if (string.IsNullOrEmpty(l.Name)) { problem = where + "no name"; return false; }
                if (l.Players < 1 || l.Players > MaxPlayers) { problem = where + "players must be 1.." + MaxPlayers; return false; }
                // With Players=4, Teams=2 passes, while Teams=1 or Teams=5 fails.
                if (l.Teams < 0 || l.Teams == 1 || l.Teams > l.Players) { problem = where + "teams must be 0 or 2..players"; return false; }
                if (l.Width < 7 || l.Height < 7) { problem = where + "the board must be at least 7x7"; return false; }
                // The box cap comes from the rules' MaxBoxes scaled to this board's width and
                // height, so bigger boards allow more boxes.
                int boxBudget = MapAnalyzer.ScaledBudget(rules.MaxBoxes, l.Width, l.Height);
                if (l.Boxes < 1 || l.Boxes > boxBudget) { problem = where + "boxes must be 1.." + boxBudget; return false; }
                // Collectibles and trap kits are counted against the boxes. In the default level
                // A, 4 + 1 = 5 fits in 20 boxes.
                if (l.Collectibles < 0 || l.TrapKits < 0 || l.Collectibles + l.TrapKits > l.Boxes)
                { problem = where + "collectibles and trap kits must fit in the boxes"; return false; }
                if (l.GlassPercent < 0 || l.GlassPercent > 100) { problem = where + "glass must be 0..100%"; return false; }
                int trapBudget = MapAnalyzer.ScaledBudget(rules.MaxTraps, l.Width, l.Height);
                if (l.Traps < 0 || l.Traps > trapBudget) { problem = where + "traps must be 0.." + trapBudget; return false; }
                // The largest bomb minimum allowed is the board's ring count plus one.
                int maxBombs = LayoutKnobs.MaxRings(l.Width, l.Height) + 1;
                if (l.MinBombs < 1 || l.MinBombs > maxBombs) { problem = where + "bombs must be 1.." + maxBombs; return false; }
                BotSkillRange b = l.BotSkills;
                // Both ranges must run low to high. Reaction may not exceed
                // BotSkill.MaxReactionTicks and error may not exceed 100.
                if (b.ReactionMin < 0 || b.ReactionMin > b.ReactionMax || b.ReactionMax > BotSkill.MaxReactionTicks
                    || b.ErrorMin < 0 || b.ErrorMin > b.ErrorMax || b.ErrorMax > 100)
                { problem = where + "bots must be REACTION-REACTION:ERROR-ERROR within 0.." + BotSkill.MaxReactionTicks + " ticks and 0..100%"; return false; }
            }
            // On success problem is "OK", so callers always get a non-null string.
            problem = "OK";
            return true;
        }

        // --- file format ---

        // version <n> | botfill on|off | level <name> players= teams= size=WxH boxes= collectibles= glass=
        // trapkits= traps= bombs= camera=fixed|follow bots=RMIN-RMAX:EMIN-EMAX, '#'-comments. The level
        // lines are the levels in order; Parse throws a FormatException on a line it cannot read.
        public static WorldConfig Parse(string text)
        {
            if (text == null) throw new ArgumentNullException("text");
            var config = new WorldConfig();
            var levels = new List<LevelSpec>();
            int lineNo = 0;
            // Lines are split on '\n' only. A trailing '\r' is dropped below because it counts as
            // a separator, so CRLF text reads the same.
            foreach (string raw in text.Split('\n'))
            {
                lineNo++;
                string line = raw;
                // Everything from the first '#' on is cut, so no value or level name can contain
                // '#'.
                int comment = line.IndexOf('#');
                if (comment >= 0) line = line.Substring(0, comment);
                string[] parts = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                // Blank and comment-only lines are skipped, but lineNo still counts them, so error
                // messages point at real file lines.
                if (parts.Length == 0) continue;
                string where = "world line " + lineNo + ": ";
                switch (parts[0])
                {
                    case "version":
                        if (parts.Length != 2 || !TryInt(parts[1], out config.Version))
                            throw new FormatException(where + "version wants a number");
                        break;
                    case "botfill":
                        if (parts.Length != 2 || (parts[1] != "on" && parts[1] != "off"))
                            throw new FormatException(where + "botfill wants on or off");
                        // Only the exact lower-case words on and off are accepted.
                        config.BotFill = parts[1] == "on";
                        break;
                    case "level":
                        if (parts.Length < 2) throw new FormatException(where + "level wants a name");
                        // Levels take their index from their order in the file. The name is not
                        // compared with the card that index stands for.
                        levels.Add(ParseLevel(parts, where));
                        break;
                    default:
                        throw new FormatException(where + "unknown line '" + parts[0] + "'");
                }
            }
            // Levels is replaced by however many level lines were read. Version and BotFill keep
            // their defaults if their lines are absent.
            config.Levels = levels.ToArray();
            return config;
        }

        private static LevelSpec ParseLevel(string[] parts, string where)
        {
            // A key left out keeps the LevelSpec default (2 players, 11x11, 1 bomb). A key given
            // twice takes its last value.
            var l = new LevelSpec { Name = parts[1] };
            for (int i = 2; i < parts.Length; i++)
            {
                int eq = parts[i].IndexOf('=');
                // A token with no '=' or with an empty key is rejected. An empty value goes on to
                // fail its own parse.
                if (eq <= 0) throw new FormatException(where + "'" + parts[i] + "' is not key=value");
                string key = parts[i].Substring(0, eq), value = parts[i].Substring(eq + 1);
                bool ok;
                switch (key)
                {
                    case "players": ok = TryInt(value, out l.Players); break;
                    case "teams": ok = TryInt(value, out l.Teams); break;
                    case "size":
                        // Expects a lower-case x, as in 13x13; 13X13 or 13 alone fails.
                        string[] wh = value.Split('x');
                        ok = wh.Length == 2 && TryInt(wh[0], out l.Width) && TryInt(wh[1], out l.Height);
                        break;
                    case "boxes": ok = TryInt(value, out l.Boxes); break;
                    case "collectibles": ok = TryInt(value, out l.Collectibles); break;
                    // A trailing percent sign is allowed, so glass=30% reads as 30.
                    case "glass": ok = TryInt(value.TrimEnd('%'), out l.GlassPercent); break;
                    case "trapkits": ok = TryInt(value, out l.TrapKits); break;
                    case "traps": ok = TryInt(value, out l.Traps); break;
                    case "bombs": ok = TryInt(value, out l.MinBombs); break;
                    // Case is ignored. IsDefined is needed because Enum.TryParse also accepts
                    // numeric strings that name no member.
                    case "camera": ok = Enum.TryParse(value, true, out l.Camera) && Enum.IsDefined(typeof(CameraMode), l.Camera); break;
                    case "bots": ok = TryRange(value, out l.BotSkills); break;
                    default: throw new FormatException(where + "unknown key '" + key + "'");
                }
                if (!ok) throw new FormatException(where + "bad value for " + key + ": '" + value + "'");
            }
            return l;
        }

        private static bool TryInt(string s, out int value)
        {
            // Invariant culture, with a leading sign and surrounding spaces allowed. Negative
            // values parse here and are left for Validate to reject.
            return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        private static bool TryRange(string s, out BotSkillRange range)
        {
            // Set first so the out value is assigned on every return path.
            range = default(BotSkillRange);
            string[] re = s.Split(':');
            if (re.Length != 2) return false;
            // 40-60:20-30 splits into 40 and 60, then 20 and 30. A negative bound adds an extra
            // '-' part and fails the length check.
            string[] r = re[0].Split('-'), e = re[1].Split('-');
            return r.Length == 2 && e.Length == 2
                && TryInt(r[0], out range.ReactionMin) && TryInt(r[1], out range.ReactionMax)
                && TryInt(e[0], out range.ErrorMin) && TryInt(e[1], out range.ErrorMax);
        }

        // The write form (round-trips through Parse).
        public string ToText()
        {
            // Invariant culture, so numbers are written the way TryInt reads them.
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            // The header lines all start with '#', so Parse skips them when the text is read back.
            sb.Append("# ALLATRO world table: the fifteen levels in order (A..K, then the * and ** jokers), one per line.\n");
            sb.Append("#   level <name> players=<n> teams=<0|2..players> size=<W>x<H> boxes=<n> collectibles=<n> glass=<0..100>\n");
            sb.Append("#         trapkits=<n> traps=<n> bombs=<min bombs to the target> camera=<fixed|follow>\n");
            sb.Append("#         bots=<reaction min>-<max>:<error% min>-<max>   (reaction in ticks)\n");
            sb.Append("#   botfill on|off   fill empty seats up to players= with bots\n");
            sb.Append("version ").Append(Version.ToString(inv)).Append('\n');
            sb.Append("botfill ").Append(BotFill ? "on" : "off").Append('\n');
            foreach (LevelSpec l in Levels)
            {
                // Camera is written in lower case, which Parse reads without regard to case. The
                // bots field is BotSkillRange's own text, which TryRange must be able to read
                // back.
                sb.Append(string.Format(inv,
                    "level {0} players={1} teams={2} size={3}x{4} boxes={5} collectibles={6} glass={7} trapkits={8} traps={9} bombs={10} camera={11} bots={12}\n",
                    l.Name, l.Players, l.Teams, l.Width, l.Height, l.Boxes, l.Collectibles, l.GlassPercent,
                    l.TrapKits, l.Traps, l.MinBombs, l.Camera.ToString().ToLowerInvariant(), l.BotSkills));
            }
            return sb.ToString();
        }
    }
}
