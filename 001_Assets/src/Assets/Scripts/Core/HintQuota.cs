using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>
    /// How many times the game has told the player something on their own,
    /// kept on the player's own machine and never sent anywhere (G9.6.3).
    /// </summary>
    public static class HintQuota
    {
        /// <summary>Three tellings, unless an entry says otherwise (G9.6.1).</summary>
        public const int DefaultTimes = 3;

        const string FileName = "hints.txt";

        static readonly Dictionary<string, int> Counts = new Dictionary<string, int>();
        static string _path;

        /// <summary>A run that starts again without a restart rewinds the counters with everything else (G2.3.9).</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            _path = null;
            Counts.Clear();
        }

        /// <summary>Counts this telling in and tells the caller whether it should be said at all:
        /// false once the key has been told <paramref name="times"/> times (G9.6.2).</summary>
        public static bool Take(string key, int times = DefaultTimes)
        {
            Load();
            Counts.TryGetValue(key, out int count);
            if (count >= times) return false;
            Counts[key] = count + 1;
            Save();
            return true;
        }

        /// <summary>How many times the player has been told this so far, on this machine (G9.5.3).</summary>
        public static int Told(string key)
        {
            Load();
            return Counts.TryGetValue(key, out int count) ? count : 0;
        }

        static void Load()
        {
            string path = Path.Combine(Profiles.Directory, FileName);
            if (path == _path) return;
            _path = path;
            Counts.Clear();
            try
            {
                if (!File.Exists(path)) return;
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    string[] parts = line.Trim().Split(' ');
                    if (parts.Length == 2
                        && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int count))
                        Counts[parts[0]] = Mathf.Max(0, count);
                }
            }
            catch (Exception error)
            {
                Debug.LogWarning("[G2] hint counts not read: " + error.Message);
            }
        }

        static void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                var text = new StringBuilder();
                foreach (var pair in Counts)
                    text.Append(pair.Key).Append(' ')
                        .Append(pair.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
                File.WriteAllText(_path, text.ToString(), new UTF8Encoding(false));
            }
            catch (Exception error)
            {
                Debug.LogWarning("[G2] hint counts not saved: " + error.Message);
            }
        }
    }
}
