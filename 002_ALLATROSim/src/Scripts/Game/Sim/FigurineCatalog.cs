/*
 * Keeps figurine entries keyed by suit and number in two views: the Entries list, sorted by suit
 * then number for writing, and a dictionary for lookup. Set is the one path that updates both
 * views, and Parse sends every accepted figurine record through it. ToText writes the list back
 * out in the line format that Parse reads. SuitKey and TryParseSuit map suits to and from their
 * text keys for those two directions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ALLATRO.Sim
{
    /// <summary>
    /// Figurine catalog: the table from a figurine's (ecosystem, number) to its
    /// prefab and thumbnail, with a text form that round-trips through Parse.
    /// </summary>
    public sealed class FigurineCatalog
    {
        public const int FormatVersion = 1;

        public sealed class Entry
        {
            public Suit Ecosystem;
            public int Number;
            public string Name;
            public string PrefabPath;
            public string ThumbPath;
            public int Triangles;
        }

        /// <summary>
        /// Parse overwrites this from a version line; int.TryParse sets it to 0 when the value does
        /// not parse.
        /// </summary>
        public int Version = 1;
        public readonly List<Entry> Entries = new();
        /// <summary>
        /// Kept in step with Entries only by Set, so an entry added to Entries directly cannot be
        /// found through TryGet or Contains.
        /// </summary>
        readonly Dictionary<int, Entry> _byKey = new();

        /// <summary>
        /// Packs the suit's enum value times 100 plus the number, so enum value 2 with number 7
        /// gives key 207.
        /// </summary>
        static int Key(Suit ecosystem, int number) { return ((int)ecosystem) * 100 + number; }

        public bool TryGet(Suit ecosystem, int number, out Entry entry)
        {
            return _byKey.TryGetValue(Key(ecosystem, number), out entry);
        }

        public bool Contains(Suit ecosystem, int number)
        {
            return _byKey.ContainsKey(Key(ecosystem, number));
        }

        /// <summary>Add or replace one entry; re-sorts by key so writing stays stable.</summary>
        public void Set(Entry entry)
        {
            if (entry == null) throw new ArgumentNullException(nameof(entry));
            int k = Key(entry.Ecosystem, entry.Number);
            // The replaced entry is removed from the list first, so a key never shows up twice in
            // ToText output; Remove matches by reference because Entry does not override Equals.
            if (_byKey.TryGetValue(k, out var old)) Entries.Remove(old);
            _byKey[k] = entry;
            Entries.Add(entry);
            // Sorting after each insert makes the written order depend only on suit and number,
            // not on the order of Set calls.
            Entries.Sort((a, b) => a.Ecosystem != b.Ecosystem
                ? a.Ecosystem.CompareTo(b.Ecosystem) : a.Number.CompareTo(b.Number));
        }

        /// <summary>
        /// Parse the catalog text: version | figurine &lt;ecosystem-key&gt;
        /// &lt;number&gt; &lt;name&gt; &lt;prefab&gt; &lt;thumb&gt; &lt;tris&gt;, '#'-comments,
        /// blank lines skipped. Unknown ecosystems, unknown keywords or malformed
        /// records are collected into warnings (when given) and skipped, never thrown.
        /// </summary>
        public static FigurineCatalog Parse(string text, List<string> warnings = null)
        {
            var cat = new FigurineCatalog();
            // Null or empty text gives an empty catalog that keeps the default Version of 1.
            if (string.IsNullOrEmpty(text)) return cat;
            int lineNo = 0;
            foreach (string raw in text.Split('\n'))
            {
                lineNo++;
                string line = raw;
                int comment = line.IndexOf('#');
                // Everything from the first '#' onward is dropped, so a name or path cannot
                // contain '#'.
                if (comment >= 0) line = line.Substring(0, comment);
                // Splitting on '\r' as well as blanks lets files with CRLF line endings parse the
                // same way.
                string[] parts = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;
                switch (parts[0])
                {
                    case "version":
                        if (parts.Length >= 2) int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out cat.Version);
                        break;
                    case "figurine":
                        // Tokens past the seventh are ignored, so a name made of more than one
                        // word shifts the later fields.
                        if (parts.Length < 7)
                        {
                            warnings?.Add($"catalog line {lineNo}: figurine needs suit, number, name, prefab, thumb, triangles");
                            break;
                        }
                        if (!TryParseSuit(parts[1], out var ecosystem))
                        {
                            warnings?.Add($"catalog line {lineNo}: unknown suit {parts[1]}");
                            break;
                        }
                        // Numbers below 1 are rejected here, but no upper limit is checked.
                        if (!int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) || number < 1)
                        {
                            warnings?.Add($"catalog line {lineNo}: bad number {parts[2]}");
                            break;
                        }
                        // A triangle count that does not parse becomes 0 and adds no warning.
                        int.TryParse(parts[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out var tris);
                        // A later line with the same suit and number replaces the earlier one
                        // through Set.
                        cat.Set(new Entry
                        {
                            Ecosystem = ecosystem, Number = number, Name = parts[3],
                            PrefabPath = parts[4], ThumbPath = parts[5], Triangles = tris,
                        });
                        break;
                    default:
                        warnings?.Add($"catalog line {lineNo}: unknown keyword {parts[0]}");
                        break;
                }
            }
            return cat;
        }

        /// <summary>The write form (round-trips through Parse).</summary>
        public string ToText()
        {
            var sb = new StringBuilder();
            // The two header lines start with '#', so Parse drops them when the text is read back.
            sb.Append("# ALLATRO figurine catalog — written by ALLATRO/Setup/Normalize Figurines; do not hand-edit.\n");
            sb.Append("# figurine <suit> <number 1..12> <name> <prefab (Resources path)> <thumbnail (Resources path)> <triangles>\n");
            sb.Append("version ").Append(Version.ToString(CultureInfo.InvariantCulture)).Append('\n');
            foreach (var e in Entries)
            {
                sb.Append("figurine ").Append(SuitKey(e.Ecosystem)).Append(' ')
                    .Append(e.Number.ToString(CultureInfo.InvariantCulture)).Append(' ')
                    .Append(e.Name).Append(' ').Append(e.PrefabPath).Append(' ')
                    .Append(e.ThumbPath).Append(' ')
                    .Append(e.Triangles.ToString(CultureInfo.InvariantCulture)).Append('\n');
            }
            return sb.ToString();
        }

        public static string SuitKey(Suit suit)
        {
            switch (suit)
            {
                case Suit.Spades: return "spades";
                case Suit.Hearts: return "hearts";
                case Suit.Diamonds: return "diamonds";
                case Suit.Clubs: return "clubs";
                // Every suit other than the four named ones is written as "joker".
                default: return "joker";
            }
        }

        public static bool TryParseSuit(string key, out Suit suit)
        {
            switch (key)
            {
                case "spades": suit = Suit.Spades; return true;
                case "hearts": suit = Suit.Hearts; return true;
                case "diamonds": suit = Suit.Diamonds; return true;
                case "clubs": suit = Suit.Clubs; return true;
                // When the key is not recognised, the out value is set to Joker and the method
                // returns false.
                default: suit = Suit.Joker; return false;
            }
        }
    }
}
