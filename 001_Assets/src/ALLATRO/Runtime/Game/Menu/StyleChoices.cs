using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ALLATRO.Sim;
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>
    /// THIS ACCOUNT'S PICK OF A STYLE PER CARD, kept in its own small file that overrides the
    /// map pack's defaults.
    ///
    /// <para><b>FORMAT (versioned; every unknown line is a LOGGED skip).</b>
    /// <c>styles.txt</c> in the account's profile directory:</para>
    /// <code>
    /// version 1
    /// card &lt;card&gt; &lt;style&gt;
    /// </code>
    /// <para>'#' starts a comment.</para>
    /// </summary>
    public static class StyleChoices
    {
        public const string FileName = "styles.txt";                         // under the account's profile dir
        public const int FormatVersion = 1;

        // One-entry cache keyed by the file's path and stamp.
        private static string _cachedFile;
        private static DateTime _cachedTime;
        private static Picks _cached;

        /// <summary>Drop the cache so a hand-edit's next read is fresh.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _cachedFile = null;
            _cached = null;
        }

        /// <summary><paramref name="account"/> null means the ACTIVE account.</summary>
        public static string PathOf(string account = null)
            => Path.Combine(account == null ? Profiles.Directory : Profiles.DirectoryOf(account), FileName);

        /// <summary>The account's picks; empty when there is no readable file.</summary>
        public static Picks Read(string account = null)
        {
            string file = PathOf(account);
            DateTime time;
            try
            {
                // A missing file and a failed stamp read both become MinValue, which means no
                // file.
                time = File.Exists(file) ? File.GetLastWriteTimeUtc(file) : DateTime.MinValue;
            }
            catch
            {
                time = DateTime.MinValue;
            }
            // Only one path is cached, so reading two accounts in turn parses each every time.
            if (_cached != null && file == _cachedFile && time == _cachedTime)
            {
                return _cached;
            }
            var picks = new Picks();
            if (time != DateTime.MinValue)
            {
                try
                {
                    Parse(File.ReadAllText(file), picks, file);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[Styles] " + file + " unreadable (" + e.Message + "); the defaults stand");
                }
            }
            // An empty result is cached too. Callers get the same Picks instance back until the
            // path or stamp changes.
            _cachedFile = file;
            _cachedTime = time;
            _cached = picks;
            return picks;
        }

        public static void Write(Picks picks, string account = null)
        {
            string file = PathOf(account);
            // The directory is made first so that both the delete and the write have a parent.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            if (picks.Cards.Count == 0)                     // nothing to say: no file, not a blank one
            {
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
            else
            {
                File.WriteAllText(file, Format(picks));
            }
            // Dropping the cache forces a re-parse instead of trusting a stamp the write may not
            // have moved.
            _cached = null;
        }

        /// <summary>One card's name as written to the file: its <see cref="Card.Code"/>, or
        /// <c>Joker-</c>/<c>Joker+</c> for a joker.</summary>
        public static string CardName(Card card)
        {
            if (!card.IsJoker)
            {
                return card.Code;
            }
            return card.Rank != 2 ? "Joker-" : "Joker+";
        }

        public static string Format(Picks picks)
        {
            var b = new StringBuilder();
            // The header is a '#' line, so Parse drops it.
            b.Append("# Draletro Boom: this account's style picks. card <card> <map pack> wins over Resources/Styles/defaults.txt.\n");
            b.Append("version ").Append(FormatVersion).Append('\n');
            var cards = new List<int>(picks.Cards.Keys);    // stable order for a hand-written diff
            cards.Sort();
            foreach (int id in cards)
            {
                b.Append("card ").Append(CardName(Card.FromIndex(id))).Append(' ').Append(picks.Cards[id]).Append('\n');
            }
            return b.ToString();
        }

        /// <summary>Accumulate <paramref name="text"/> INTO <paramref name="picks"/>. Every unknown
        /// line is a logged skip, never a crash.</summary>
        public static void Parse(string text, Picks picks, string where)
        {
            int line = 0;
            foreach (var raw in (text ?? "").Split('\n'))
            {
                line++;
                var row = raw;
                // '#' cuts off the rest of the line wherever it appears, so a style name cannot
                // contain one.
                int hash = row.IndexOf('#');
                if (hash >= 0)
                {
                    row = row.Substring(0, hash);
                }
                // Splitting on '\r' as well reads CRLF files the same way. A style name with
                // spaces fails the three-token rule and is skipped.
                var toks = row.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                if (toks.Length == 0)
                {
                    continue;
                }
                // A newer version's rows are another format's grammar: logged, none honoured.
                if (toks[0] == "version" && toks.Length == 2 && int.TryParse(toks[1], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int version))
                {
                    if (version > FormatVersion)
                    {
                        Debug.LogWarning("[Styles] " + where + " is version " + version +
                                         " (reader is " + FormatVersion + "); its style rows are a different format's, every one skipped");
                        break;
                    }
                    continue;
                }
                // Picks accumulate, and a later row for the same card replaces an earlier one.
                if (toks[0] == "card" && toks.Length == 3 && Card.TryParse(toks[1], out var pick))
                {
                    picks.Cards[pick.Index] = toks[2];
                }
                else if (toks[0] != "lobby")
                {
                    Debug.LogWarning("[Styles] " + where + " line " + line + ": '" + row.Trim() + "' skipped");
                }
            }
        }

        /// <summary>The picks: a style name per card index.</summary>
        public sealed class Picks
        {
            public readonly Dictionary<int, string> Cards = new Dictionary<int, string>();
        }
    }
}
