/*
 * Holds cosmetic reward rows, each tied to one achievement flag, and answers which rows a set of
 * earned flags unlocks by a bitwise AND. Rows come either from Default(), which adds them in code,
 * or from Parse, which reads the line-based text format that ToText writes back out. Each row has
 * a parallel Origin entry with its source line and the achievement and kind text as written, so
 * Validate can quote bad input and ToText can reproduce it. Parse throws only on structural
 * errors. Unknown names and bad ids, finishes or hex values are stored as they are and reported
 * later by Validate, so a parsed table should pass Validate before it is relied on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace ALLATRO.Sim.Collection
{
    /// <summary>
    /// What each collection achievement unlocks in the workshop (rules.md 收藏: a set in its ecosystem, a suit,
    /// a whole deck, a rare 牌型): dye palettes, brush colours, model decals. Nothing here is per-account:
    /// the unlocked set is a pure function of the achievement bits a player has (<see cref="RewardTable.UnlockedBy"/>).
    /// The table is authored in plain text (<see cref="Parse"/>, <see cref="ToText"/>); no number here touches
    /// gameplay, only what a player may look like.
    /// </summary>
    public sealed class RewardTable
    {
        public const int FormatVersion = 1;

        /// <summary>The id format Validate accepts: a lowercase ASCII letter, then letters, digits, '_' or '-'.</summary>
        private static bool IsKey(string id)
        {
            // Null and empty fail here, and the first character must be a-z, so "9lives" or "_x"
            // fail even though the loop accepts digits and '_' after it.
            if (string.IsNullOrEmpty(id) || id[0] < 'a' || id[0] > 'z') return false;
            foreach (char c in id) if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '_' && c != '-') return false;
            return true;
        }

        /// <summary>One achievement flag, not a combination: a reward table row names the one thing that completes it.</summary>
        private static bool IsAchievementBit(Achievement a) => a != Achievement.None && ((int)a & ~0x3FFF) == 0 && (((int)a & ((int)a - 1)) == 0);

        /// <summary>
        /// The kind Parse gives a row whose kind it cannot name; Validate, which tolerates bad values on
        /// purpose, rejects such a row.
        /// </summary>
        private const RewardKind UnknownKind = (RewardKind)255;
        /// <summary>
        /// _rewards and _origins are parallel lists: index i in one describes the same row as index
        /// i in the other. Both Add overloads keep that by appending to both together.
        /// </summary>
        private readonly List<Reward> _rewards = new List<Reward>();
        /// <summary>Where each reward was printed; line == 0 for rewards Add()ed in code (Default()).</summary>
        private readonly List<Origin> _origins = new List<Origin>();

        /// <summary>The finish tiers a colour reward can name; checked by Validate.</summary>
        public static readonly string[] FinishTiers = { "matte", "gloss", "metal", "grain", "mech", "glass", "jelly", "glow", "pearl" };

        /// <summary>
        /// Set by the last 'version' line Parse reads and written back by ToText; Parse does not
        /// compare it with any expected value.
        /// </summary>
        public int Version = 1;

        /// <summary>The rows in the file's order.</summary>
        public IReadOnlyList<Reward> Rewards => _rewards;
        public int Count => _rewards.Count;

        public void Add(Reward reward) => Add(reward, line: 0, achievement: AchievementName(reward.Achievement), kind: KindName(reward.Kind));
        /// <summary>
        /// Parse passes the raw field text here, so a misspelt name survives into error messages
        /// and ToText even though the parsed value became None or UnknownKind.
        /// </summary>
        private void Add(Reward reward, int line, string achievement, string kind)
        { _rewards.Add(reward); _origins.Add(new Origin { Line = line, Achievement = achievement, Kind = kind }); }

        /// <summary>Every reward earned by these bits, in table order.</summary>
        public Reward[] UnlockedBy(Achievement earned)
        {
            var result = new List<Reward>();
            // Any overlap unlocks a row, and rows keep table order. With DeckAny earned against
            // Default(), both stamp_vt_gold and colour_gold come back; earned == None unlocks
            // nothing.
            foreach (Reward r in _rewards) if ((r.Achievement & earned) != 0) result.Add(r);
            return result.ToArray();
        }

        /// <summary>Is one specific reward (by kind and id) in those earned bits' unlocked set.</summary>
        public bool IsUnlocked(Achievement earned, RewardKind kind, string id)
        { Reward r; return TryFind(kind, id, out r) && (r.Achievement & earned) != 0; }

        /// <summary>The row for a kind and id, if the table has one (earned or not).</summary>
        public bool TryFind(RewardKind kind, string id, out Reward reward)
        {
            // Linear scan with case-sensitive ordinal ids. The first matching row wins, so in a
            // table with a repeated kind and id, the later row is never returned.
            foreach (Reward r in _rewards)
                if (r.Kind == kind && string.Equals(r.Id, id, StringComparison.Ordinal)) { reward = r; return true; }
            reward = default(Reward); return false;
        }

        /// <summary>
        /// The compiled-in fallback table, for a process that has no readable rewards file.
        /// </summary>
        public static RewardTable Default()
        {
            var t = new RewardTable();
            // The same achievement may appear on several rows, as DeckAny does below. A colour
            // with a null finish, like colour_gold, can be picked in any tier.
            t.Add(new Reward(Achievement.SuitSpades,       RewardKind.Preset,    "eco_spades",   null, null));
            t.Add(new Reward(Achievement.SuitHearts,       RewardKind.Preset,    "eco_hearts",   null, null));
            t.Add(new Reward(Achievement.SuitDiamonds,     RewardKind.Preset,    "eco_diamonds", null, null));
            t.Add(new Reward(Achievement.SuitClubs,        RewardKind.Preset,    "eco_clubs",    null, null));
            t.Add(new Reward(Achievement.FourOfAKind,      RewardKind.Decal,     "stamp_suits",  null, null));
            t.Add(new Reward(Achievement.StraightFlush,    RewardKind.Decal,     "stamp_run",    null, null));
            t.Add(new Reward(Achievement.DeckAny,          RewardKind.Decal,     "stamp_vt_gold", null, null));
            t.Add(new Reward(Achievement.DeckAny,          RewardKind.Colour,    "colour_gold",    null,    "FFC452"));
            t.Add(new Reward(Achievement.DeckSilver,       RewardKind.Colour,    "colour_chrome",  "metal", "C7CCDB"));
            t.Add(new Reward(Achievement.DeckGold,         RewardKind.Colour,    "colour_redgold", "metal", "E8875A"));
            t.Add(new Reward(Achievement.DeckCrystal,      RewardKind.Colour,    "colour_ice",     "glass", "B8E6FF"));
            t.Add(new Reward(Achievement.EcosystemSpades,  RewardKind.Accessory, "acc_spades",     null, null));
            t.Add(new Reward(Achievement.EcosystemHearts,  RewardKind.Accessory, "acc_hearts",     null, null));
            t.Add(new Reward(Achievement.EcosystemDiamonds,RewardKind.Accessory, "acc_diamonds",   null, null));
            t.Add(new Reward(Achievement.EcosystemClubs,   RewardKind.Accessory, "acc_clubs",      null, null));
            return t;
        }

        /// <summary>Why the table cannot be used (unknown bit or kind, empty/duplicate/malformed id, missing or stray hex/finish), or OK.</summary>
        public bool Validate(out string reason)
        {
            // Rows are checked in order and the first failure ends the check, so one call reports
            // one problem; an empty table passes.
            for (int i = 0; i < _rewards.Count; i++)
            {
                Reward r = _rewards[i];
                string where = Where(i) + ": ";
                // Parse stores None for a name it cannot read, and None fails the single-bit test,
                // so the message quotes the text as written from _origins.
                if (!IsAchievementBit(r.Achievement)) { reason = where + "unknown achievement '" + _origins[i].Achievement + "' (" + AchievementNames() + ")"; return false; }
                // Relies on Preset..Accessory being the lowest kind values, the same range
                // TryParseKind walks; UnknownKind (255) lands above it.
                if (r.Kind > RewardKind.Accessory) { reason = where + "unknown kind '" + _origins[i].Kind + "' (preset, decal, colour, accessory)"; return false; }
                // The id is checked before the options, so a row with both a bad id and a bad hex
                // reports the id.
                if (!IsKey(r.Id)) { reason = where + "id '" + r.Id + "' must be a lowercase ASCII key (a-z, 0-9, '_', '-') starting with a letter"; return false; }
                // finish and hex are allowed only on colours. An empty value written as 'finish='
                // is non-null here and then fails the tier lookup.
                if (r.Finish != null)
                {
                    if (r.Kind != RewardKind.Colour) { reason = where + "finish= goes with a colour only, not a " + KindName(r.Kind); return false; }
                    if (Array.IndexOf(FinishTiers, r.Finish) < 0) { reason = where + "finish '" + r.Finish + "' is not a workshop tier (" + string.Join(", ", FinishTiers) + ")"; return false; }
                }
                if (r.Hex != null)
                {
                    if (r.Kind != RewardKind.Colour) { reason = where + "hex= goes with a colour only, not a " + KindName(r.Kind); return false; }
                }
                // A colour with no hex is rejected, but a colour with no finish is allowed.
                if (r.Kind == RewardKind.Colour && r.Hex == null) { reason = where + "a colour needs hex=RRGGBB"; return false; }
                // IsHex6 accepts either letter case, so 'ffc452' and 'FFC452' both pass; an empty
                // 'hex=' reaches this check as an empty string and fails it.
                if (r.Hex != null && !IsHex6(r.Hex)) { reason = where + "hex must be six hex digits RRGGBB without the '#' ('#' starts a comment), got '" + r.Hex + "'"; return false; }
                // Each row is compared only with rows before it, so the second of two equal ids is
                // the one reported, pointing back at the first. Ids clash only within one kind, so
                // a decal and a colour may share an id.
                for (int j = 0; j < i; j++)
                    if (_rewards[j].Kind == r.Kind && string.Equals(_rewards[j].Id, r.Id, StringComparison.Ordinal))
                    { reason = where + "duplicate " + KindName(r.Kind) + " id '" + r.Id + "' (first at " + Where(j) + ")"; return false; }
            }
            reason = "OK"; return true;
        }

        /// <summary>"rewards line 17" for a file row, "reward 17" for a table Add()ed in code (Default()).</summary>
        private string Where(int row) => _origins[row].Line > 0 ? "rewards line " + _origins[row].Line : "reward " + (row + 1);

        private static bool IsHex6(string s)
        {
            if (s.Length != 6) return false;
            foreach (char c in s) if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }

        /// <summary>
        /// The same lowercase names serve for parsing in TryParseKind and for writing in ToText and
        /// messages, so text in and text out stay in step.
        /// </summary>
        public static string KindName(RewardKind kind)
        {
            switch (kind)
            {
                case RewardKind.Preset:    return "preset";
                case RewardKind.Decal:     return "decal";
                case RewardKind.Colour:    return "colour";
                case RewardKind.Accessory: return "accessory";
                // Values outside the four kinds print as 'kind' plus the byte value, so
                // UnknownKind gives 'kind255'.
                default:                   return "kind" + ((byte)kind).ToString(CultureInfo.InvariantCulture);
            }
        }

        public static bool TryParseKind(string text, out RewardKind kind)
        {
            // Names match exactly and case-sensitively, so 'Colour' or 'color' fail.
            for (RewardKind k = RewardKind.Preset; k <= RewardKind.Accessory; k++)
                if (text == KindName(k)) { kind = k; return true; }
            // UnknownKind is returned on failure, so a row built from it fails Validate's kind
            // check instead of passing as a real kind.
            kind = UnknownKind; return false;
        }

        public static bool TryParseAchievement(string text, out Achievement bit)
        {
            // Compares the text case-sensitively with ToString() of each value Achievements.Bits
            // yields for this mask; a name outside the mask is not accepted.
            foreach (Achievement a in Achievements.Bits(Achievement.SuitSpades | Achievement.SuitHearts | Achievement.SuitDiamonds
                | Achievement.SuitClubs | Achievement.DeckAny | Achievement.DeckSilver | Achievement.DeckGold
                | Achievement.DeckCrystal | Achievement.FourOfAKind | Achievement.StraightFlush
                | Achievement.EcosystemSpades | Achievement.EcosystemHearts | Achievement.EcosystemDiamonds | Achievement.EcosystemClubs))
                if (text == a.ToString()) { bit = a; return true; }
            // None on failure is what IsAchievementBit rejects, which leaves the error for
            // Validate to report.
            bit = Achievement.None; return false;
        }

        /// <summary>The identifier TryParseAchievement reads, or the decimal number for a value that is not a single bit (a combination).</summary>
        private static string AchievementName(Achievement a)
            => IsAchievementBit(a) ? a.ToString() : ((int)a).ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Walks the same mask as TryParseAchievement, so the list in the error message names
        /// exactly the names that parse.
        /// </summary>
        private static string AchievementNames()
        {
            var names = new List<string>();
            foreach (Achievement a in Achievements.Bits(Achievement.SuitSpades | Achievement.SuitHearts | Achievement.SuitDiamonds
                | Achievement.SuitClubs | Achievement.DeckAny | Achievement.DeckSilver | Achievement.DeckGold
                | Achievement.DeckCrystal | Achievement.FourOfAKind | Achievement.StraightFlush
                | Achievement.EcosystemSpades | Achievement.EcosystemHearts | Achievement.EcosystemDiamonds | Achievement.EcosystemClubs))
                names.Add(a.ToString());
            return string.Join(", ", names);
        }

        // --- file format ---

        public string ToText()
        {
            // Output is meant to be read back by Parse: every header line starts with '#', and
            // rows are written from the stored Origin text, so unknown names come back unchanged.
            var b = new System.Text.StringBuilder();
            b.Append("# G2 rewards (docs/design/rules.md 收藏): what each collection achievement unlocks in the workshop. A reward\n");
            b.Append("# is a pure function of the achievement bits an account has earned (the bits every MsgCollection snapshot carries):\n");
            b.Append("# nothing is stored per account and nothing new rides the wire; the server embeds this file, the client loads it\n");
            b.Append("# from Resources, and both compute the unlocked set the same way (Sim/Collection/Rewards.cs).\n");
            b.Append("#   reward <Achievement> <kind> <id> [finish=<tier>] [hex=RRGGBB]\n");
            b.Append("#   Achievement  a name in Sim/Collection/Achievements.cs (SuitSpades .. EcosystemClubs); one may unlock several rewards\n");
            b.Append("#   kind         preset (an ecosystem's dye palette) | decal (a stamp brushed into the dye) | colour (a swatch) |\n");
            b.Append("#                accessory (named, not built); the id is unique within its kind\n");
            b.Append("#   finish=      colours only: the one workshop finish tier the colour can be picked in (metal, glass, ...); none = any\n");
            b.Append("#   hex=         colours only, required: sRGB without the '#' ('#' starts a comment here). The colours start at the\n");
            b.Append("#                collection's material tints (silver, gold, crystal; red gold = the gold toward copper); tune freely.\n");
            b.Append("version ").Append(Version.ToString(CultureInfo.InvariantCulture)).Append('\n');
            for (int i = 0; i < _rewards.Count; i++)
            {
                Reward r = _rewards[i];
                // A blank line opens the rows and separates each run of same-kind rows. The
                // comparison is on the kind text, so rows of one kind that are not adjacent form
                // separate groups.
                if (i == 0 || _origins[i].Kind != _origins[i - 1].Kind) b.Append('\n');
                var options = new System.Text.StringBuilder();
                if (r.Finish != null) options.Append("finish=").Append(r.Finish);
                if (r.Hex != null) options.Append(options.Length > 0 ? " " : "").Append("hex=").Append(r.Hex);
                // Columns are 18 and 10 wide. 'EcosystemDiamonds' (17 chars) pads to 18, while a
                // name of 18 or more gets one trailing space instead.
                b.Append("reward ").Append(Pad(_origins[i].Achievement, 18)).Append(Pad(_origins[i].Kind, 10));
                // The id is padded to 15 only when options follow, so rows without options end
                // with no trailing spaces; finish is always written before hex.
                if (options.Length > 0) b.Append(Pad(r.Id, 15)).Append(options); else b.Append(r.Id);
                b.Append('\n');
            }
            return b.ToString();
        }

        /// <summary>Pad to a column width for the aligned .cfg layout, never truncating (an over-long id stays whole and just shifts what follows off the grid).</summary>
        private static string Pad(string s, int width) => s.Length < width ? s.PadRight(width) : s + " ";

        /// <summary>
        /// Throws FormatException naming the line for structural problems; the table it returns may
        /// still fail Validate.
        /// </summary>
        public static RewardTable Parse(string text)
        {
            if (text == null) throw new ArgumentNullException("text");
            var t = new RewardTable();
            int lineNo = 0;
            // Splits on '\n' only; a trailing '\r' from CRLF text is removed by Trim after comment
            // stripping. lineNo counts every line, blank or comment, so it matches the line number
            // in the file.
            foreach (string raw in text.Split('\n'))
            {
                lineNo++;
                string line = raw;
                // Everything from the first '#' on is a comment, which is why hex values are
                // written without '#'.
                int hash = line.IndexOf('#');
                if (hash >= 0) line = line.Substring(0, hash);
                line = line.Trim();
                if (line.Length == 0) continue;
                // Fields split on runs of spaces and tabs. The line is non-empty after Trim, so f
                // has at least one element.
                string[] f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                string where = "rewards line " + lineNo + ": ";
                switch (f[0])
                {
                    case "version":
                        // A later 'version' line overwrites an earlier one.
                        if (f.Length != 2) throw new FormatException(where + "'version' wants 1 value, got " + (f.Length - 1));
                        int v;
                        if (!int.TryParse(f[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) throw new FormatException(where + "version must be a number, got '" + f[1] + "'");
                        t.Version = v;
                        break;
                    case "reward":
                        // Only structure is checked here; the achievement, kind and id are stored
                        // as written and judged by Validate.
                        if (f.Length < 4) throw new FormatException(where + "'reward' wants <Achievement> <kind> <id> [finish=<tier>] [hex=RRGGBB], got " + (f.Length - 1) + " value(s)");
                        string finish = null;
                        string hex = null;
                        for (int i = 4; i < f.Length; i++)
                        {
                            int eq = f[i].IndexOf('=');
                            // eq <= 0 rejects both a field with no '=' (-1) and one starting with
                            // '=' (0), so an extra bare word after the id fails here.
                            if (eq <= 0) throw new FormatException(where + "'" + f[i] + "' is not an option (finish=<tier>, hex=RRGGBB)");
                            string key = f[i].Substring(0, eq);
                            string value = f[i].Substring(eq + 1);
                            // The null test tells a first 'finish=' or 'hex=' from a repeat; the
                            // value itself may be empty.
                            if (key == "finish" && finish == null) finish = value;
                            else if (key == "hex" && hex == null) hex = value;
                            else if (key == "finish" || key == "hex") throw new FormatException(where + key + "= given twice");
                            else throw new FormatException(where + "unknown option '" + key + "=' (finish, hex)");
                        }
                        Achievement achievement;
                        RewardKind kind;
                        // A failed lookup leaves None or UnknownKind, which Validate later reports
                        // using f[1] and f[2] kept in the Origin.
                        TryParseAchievement(f[1], out achievement);
                        TryParseKind(f[2], out kind);
                        t.Add(new Reward(achievement, kind, f[3], finish, hex), lineNo, f[1], f[2]);
                        break;
                    default:
                        throw new FormatException(where + "unknown keyword '" + f[0] + "' (version, reward)");
                }
            }
            return t;
        }

        /// <summary>
        /// Authored text and source line of one row, kept beside _rewards for Validate's messages
        /// and for ToText.
        /// </summary>
        private struct Origin
        {
            public int Line;
            public string Achievement;
            public string Kind;
        }
    }
}
