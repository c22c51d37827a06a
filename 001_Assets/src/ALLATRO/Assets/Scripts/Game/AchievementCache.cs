using System;
using System.Globalization;
using System.IO;
using ALLATRO.Sim.Collection;
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>
    /// The achievement bits of the last collection snapshot, written to a file in the
    /// profiles folder so the launcher can read them before any game is running.
    /// </summary>
    public static class AchievementCache
    {
        /// <summary>The file's format version.</summary>
        public const int FormatVersion = 1;

        /// <summary>The reward table as shipped — read-only, so Resources is its home.</summary>
        private const string RewardsResource = "World/rewards";

        /// <summary>The mask of all achievement bits the file carries.</summary>
        private const int AllBits = 16383;

        /// <summary>The path the cache is written to and read from.</summary>
        public static string FilePath => Path.Combine(Profiles.Directory, "collection", "achievements.txt");

        /// <summary>Write the bits if they changed.</summary>
        public static void Save(Achievement bits)
        {
            bits &= (Achievement)AllBits;
            string path = FilePath;
            string text = Format(bits);
            try
            {
                // Read-compare before write, so an unchanged file is not rewritten.
                if (File.Exists(path) && File.ReadAllText(path) == text) return;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, text);
                Debug.Log("[G2] achievements cached for the workshop: " + Achievements.Describe(bits) + " → " + path);
            }
            catch (Exception e)
            {
                // Nonfatal: the game is exactly as it was without the file.
                Debug.LogWarning("[G2] could not write " + path + ": " + e.Message);
            }
        }

        /// <summary>The last-saved bits, none when the file is missing or unreadable.</summary>
        public static Achievement Load()
        {
            string path = FilePath;
            if (!File.Exists(path)) return Achievement.None;
            try
            {
                if (TryParse(File.ReadAllText(path), out var bits, out string why)) return bits;
                Debug.LogWarning("[G2] " + path + ": " + why + " — every reward shows locked");
            }
            catch (Exception e)
            {
                Debug.LogWarning("[G2] could not read " + path + ": " + e.Message);
            }
            return Achievement.None;
        }

        /// <summary>The cache text: a comment line, the format version and the bits.</summary>
        public static string Format(Achievement bits) =>
            "# G2: achievement bits of the last collection snapshot (written by the P0 scene, read by the workshop)\n" +
            "version " + FormatVersion.ToString(CultureInfo.InvariantCulture) + "\n" +
            "achievements " + ((int)bits & AllBits).ToString(CultureInfo.InvariantCulture) + "\n";

        /// <summary>Parse the cache text; false (with a reason) on anything unexpected.</summary>
        public static bool TryParse(string text, out Achievement bits, out string error)
        {
            bits = Achievement.None;
            bool hasBits = false;
            int version = -1;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw;
                int hash = line.IndexOf('#');
                if (hash >= 0) line = line.Substring(0, hash);
                var parts = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;                 // blank, or a comment-only line
                if (parts.Length != 2) { error = "expected '<key> <value>', got '" + raw.Trim() + "'"; return false; }
                if (parts[0] == "version")
                {
                    if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out version))
                    { error = "version '" + parts[1] + "' is not a number"; return false; }
                }
                else if (parts[0] == "achievements")
                {
                    if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) || v < 0)
                    { error = "achievements '" + parts[1] + "' is not a non-negative number"; return false; }
                    bits = (Achievement)(v & AllBits);
                    hasBits = true;
                }
                else { error = "unknown key '" + parts[0] + "'"; return false; }
            }
            if (version != FormatVersion) { error = "version " + version.ToString() + " is not " + FormatVersion; bits = Achievement.None; return false; }
            if (!hasBits) { error = "no achievements line"; return false; }
            error = null;
            return true;
        }

        /// <summary>The reward table, loaded once from Resources/World/rewards.txt and cached.</summary>
        public static RewardTable Rewards => _rewards ??= LoadRewards();
        private static RewardTable _rewards;

        /// <summary>
        /// Read the table from its one source. A missing or malformed copy is logged as an
        /// error and answered with the built-in table.
        /// </summary>
        private static RewardTable LoadRewards()
        {
            var asset = Resources.Load<TextAsset>(RewardsResource);
            if (asset == null)
            {
                Debug.LogError("[G2] Resources/" + RewardsResource + ".txt is missing — using the built-in reward table");
                return RewardTable.Default();
            }
            try
            {
                var table = RewardTable.Parse(asset.text);
                if (table.Validate(out string why)) return table;
                Debug.LogError("[G2] Resources/" + RewardsResource + ".txt: " + why + " — using the built-in reward table");
            }
            catch (FormatException e)
            {
                Debug.LogError("[G2] Resources/" + RewardsResource + ".txt: " + e.Message + " — using the built-in reward table");
            }
            return RewardTable.Default();
        }

        /// <summary>One reward line for the log: kind-prefixed, localized when the game's dictionary knows the id.</summary>
        public static string RewardLabel(Reward r)
        {
            string name = Locale.LOr("reward." + r.Id, r.Id);
            switch (r.Kind)
            {
                case RewardKind.Preset:      return Locale.L("reward.kind.preset", name);
                case RewardKind.Colour:      return r.Finish != null
                    ? Locale.L("reward.kind.colour_finish", name, Locale.LOr("finish." + r.Finish, r.Finish))
                    : Locale.L("reward.kind.colour", name);
                case RewardKind.Accessory:   return Locale.L("reward.kind.accessory", name);
                default:                     return name;
            }
        }
    }
}
