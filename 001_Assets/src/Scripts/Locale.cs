using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>
    /// All player-facing text lives in Resources/Locale/&lt;lang&gt;.txt (UTF-8), one key and its
    /// value per line.
    ///
    /// Keep `{0}`, `{1}`... in the values; they are replaced with numbers/names at runtime.
    /// </summary>
    public static class Locale
    {
        public const string Chinese = "zh";
        public const string English = "en";
        // Where the files live: under Resources/Locale/, UTF-8, the file stem is the language.
        public const string ResourceFolder = "Locale";
        public const int FormatVersion = 1;

        const string PrefKey = "G2.Locale";
        static string _current;
        static Dictionary<string, string> _table;   // current language
        static Dictionary<string, string> _english; // fallback for anything localised only partly

        /// <summary>Raised after a switch or a reload; views repaint themselves.</summary>
        public static event Action Changed;
        /// <summary>Global revision: views re-render when it moves past what they last applied.</summary>
        public static int Revision { get; private set; }

        // Resets the statics when domain reload is disabled.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _current = null;
            _english = null;
            _table = null;
            Warned.Clear();
            Changed = null;
        }

        public static string Current { get { Ensure(); return _current; } }

        /// <summary>Stored choice, else the device language: Chinese for any Chinese system
        /// language, English for everything else.</summary>
        public static string DefaultLanguage()
        {
            var stored = PlayerPrefs.GetString(PrefKey, "");
            if (Array.IndexOf(Languages, stored) >= 0)
                return stored;
            var s = Application.systemLanguage;
            return s == SystemLanguage.Chinese || s == SystemLanguage.ChineseSimplified
                || s == SystemLanguage.ChineseTraditional ? Chinese : English;
        }

        public static void Set(string lang)
        {
            if (Array.IndexOf(Languages, lang) < 0)
            {
                Debug.LogWarning("[Locale] unknown language '" + lang + "'");
                return;
            }
            PlayerPrefs.SetString(PrefKey, lang);
            if (_current == lang && _table != null)
                return;
            _current = lang;
            _table = lang == English ? EnglishTable : Load(lang);
            Revision++;
            Changed?.Invoke();
        }

        /// <summary>Drop both tables and read the files again.</summary>
        public static void Reload()
        {
            var lang = _current;
            _english = null;
            _table = null;
            Warned.Clear();
            _current = null;
            Ensure(lang);
            Revision++;
            Changed?.Invoke();
        }

        static Dictionary<string, string> EnglishTable => _english ?? (_english = Load(English));

        static void Ensure(string lang = null)
        {
            if (_table != null)
                return;
            _current = lang ?? _current ?? DefaultLanguage();
            _table = _current == English ? EnglishTable : Load(_current);
        }
        /// <summary>
        /// The text for a key. A missing key falls back to the English text, else the key itself
        /// is shown; either case is warned about once.
        /// </summary>
        public static string L(string key)
        {
            Ensure();
            if (key == null)
                return "";
            if (_table.TryGetValue(key, out var text))
                return text;
            if (_current != English && EnglishTable.TryGetValue(key, out text))
            {
                WarnOnce(key, "[Locale] '" + key + "' is missing in " + _current + ".txt (showing the English)");
                return text;
            }
            WarnOnce(key, "[Locale] no text for '" + key + "' in " + (_current == English ? "en.txt" : _current + ".txt or en.txt") + " (showing the key)");
            return key;
        }

        /// <summary>L with {0}, {1}... filled in. A format mismatch falls back to the
        /// unformatted line rather than throwing.</summary>
        public static string L(string key, params object[] args)
        {
            var text = L(key);
            if (args == null || args.Length == 0)
                return text;
            try { return string.Format(CultureInfo.InvariantCulture, text, args); }
            catch (FormatException) { WarnOnce(key + "#format", "[Locale] '" + key + "' in " + _current + ".txt does not take " + args.Length + " argument(s): \"" + text + "\""); return text; }
        }

        /// <summary>
        /// Looks the key up in the current language, then the English fallback.
        /// </summary>
        public static bool TryL(string key, out string text)
        {
            Ensure();
            if (key != null && (_table.TryGetValue(key, out text) || EnglishTable.TryGetValue(key, out text)))
                return true;
            text = null;
            return false;
        }

        /// <summary>L, but a missing key yields the caller's built-in text instead of the key.</summary>
        public static string LOr(string key, string fallback)
            => TryL(key, out var text) ? text : fallback;

        /// <summary>True if the current language carries the key.</summary>
        public static bool Has(string key) { Ensure(); return key != null && _table.ContainsKey(key); }

        public static ICollection<string> Keys(string lang)
        {
            Ensure();
            return (lang == _current ? _table : lang == English ? EnglishTable : Load(lang)).Keys;
        }

        static readonly HashSet<string> Warned = new HashSet<string>();
        static void WarnOnce(string id, string message)
        {
            if (Warned.Add(id))
                Debug.LogWarning(message);
        }

        static Dictionary<string, string> Load(string lang)
        {
            var asset = Resources.Load<TextAsset>(ResourceFolder + "/" + lang);
            if (asset == null)
            {
                Debug.LogWarning("[Locale] Resources/" + ResourceFolder + "/" + lang + ".txt not found");
                return new Dictionary<string, string>();
            }
            var problems = new List<string>();
            var table = Parse(asset.text, problems);
            foreach (var p in problems)
                Debug.LogWarning("[Locale] " + lang + ".txt: " + p);
            return table;
        }

        /// <summary>
        /// Format: one key per line, then whitespace, then the value; keys are lower-case ASCII
        /// words joined by dots; the value is the rest of the line (escapes <c>\n</c> = newline,
        /// <c>\\</c> = backslash); blank lines and <c>#</c> lines are comments; a single
        /// <c>version 1</c> line is required. Values keep their inner spaces.
        /// </summary>
        public static Dictionary<string, string> Parse(string text, List<string> problems)
        {
            var table = new Dictionary<string, string>(StringComparer.Ordinal);
            int versions = 0;
            int lineNumber = 0;
            foreach (var raw in (text ?? "").Split('\n'))
            {
                lineNumber++;
                var line = raw.TrimEnd('\r', ' ', '\t');
                int start = 0;
                while (start < line.Length && (line[start] == ' ' || line[start] == '\t' || line[start] == '\uFEFF'))
                    start++;
                if (start >= line.Length || line[start] == '#')
                    continue;

                int eq = start;
                while (eq < line.Length && line[eq] != ' ' && line[eq] != '\t')
                    eq++;
                var key = line.Substring(start, eq - start);
                int value = eq;
                while (value < line.Length && (line[value] == ' ' || line[value] == '\t'))
                    value++;
                var plain = Unescape(line.Substring(value));

                if (key == "version")
                {
                    versions++;
                    if (plain != FormatVersion.ToString(CultureInfo.InvariantCulture))
                        problems?.Add("line " + lineNumber + ": version " + plain + " is not supported (" + FormatVersion + ")");
                    continue;
                }
                if (!IsKey(key))
                {
                    problems?.Add("line " + lineNumber + ": '" + key + "' is not a key (lower-case ASCII words joined by dots)");
                    continue;
                }
                if (table.ContainsKey(key))
                    problems?.Add("line " + lineNumber + ": '" + key + "' is defined twice (the later one wins)");
                table[key] = plain;
            }
            if (versions != 1)
                problems?.Add(versions == 0 ? "no 'version 1' line" : "'version' appears " + versions + " times");
            return table;
        }

        /// <summary>A key is at least two words of lower-case ASCII letters, digits and
        /// underscores, joined by single dots.</summary>
        public static bool IsKey(string key)
        {
            if (string.IsNullOrEmpty(key) || key[0] == '.' || key[key.Length - 1] == '.')
                return false;
            int dots = 0;
            for (int i = 0; i < key.Length; i++)
            {
                char c = key[i];
                if (c == '.')
                {
                    if (key[i - 1] == '.')
                        return false;
                    dots++;
                    continue;
                }
                if (c < 'a' || c > 'z')
                    if (c < '0' || c > '9')
                        if (c != '_')
                            return false;
            }
            return dots > 0;
        }

        static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0)
                return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[i + 1];
                    if (n == 'n') { sb.Append('\n'); i++; continue; }
                    if (n == '\\') { sb.Append('\\'); i++; continue; }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }

        public static readonly string[] Languages = { Chinese, English };
    }
}
