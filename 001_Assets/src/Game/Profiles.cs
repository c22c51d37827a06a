using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using ALLATRO.Game.Dye;
using ALLATRO.Sim;
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>
    /// Things that belong to the person at the keyboard rather than to this machine: the
    /// keybindings, the volume, the colour they dyed their pets, the progress they have made.
    ///
    /// The save folder holds one directory per account (Root/&lt;key&gt;/), each with a
    /// name.txt naming its owner.  On first start whatever the older product left in its
    /// PlayerPrefs and its save folder is copied across once; nothing is deleted.
    /// </summary>
    public static class Profiles
    {
        /// <summary>The account used when none has been chosen yet.</summary>
        public const string DevName = "Blue";

        /// <summary>Which account the game opens into.</summary>
        public const string LastKey = "G2.Profile.Last";

        /// <summary>Whether the other product's PlayerPrefs have been copied yet.</summary>
        public const string MigratedKey = "G2.Migrated";

        // --- file store layout ------------------------------------------------
        const string RootName = "accounts";
        const string NameFile = "name.txt";
        const string LockFile = "window.lock";
        const string MigratedFile = "migrated.txt";

        /// <summary>The product name the older build was saved under.</summary>
        const string OldProduct = "G2";

        // --- account mutex / heartbeat ---------------------------------------

        /// <summary>How often to re-stamp window.lock while the game runs.</summary>
        const float HeartbeatSeconds = 5f;

        /// <summary>
        /// How old a window.lock may be before it no longer counts as held.
        /// </summary>
        const float StaleSeconds = 20f;

        static string _active;
        static int _pid;

        /// <summary>Replaces DataPath as the parent of the accounts folder when set.</summary>
        public static string RootOverride;

        /// <summary>Raised when the active account changes.</summary>
        public static event Action Changed;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            _active = null;
            Changed = null;
            RootOverride = null;
        }

        /// <summary>
        /// Runs on every start, before the first scene loads: migrates once, then puts the
        /// heartbeat on a hidden DontDestroyOnLoad object of its own.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            Migrate();

            var go = new GameObject("Profiles") { hideFlags = HideFlags.HideInHierarchy };
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<Heartbeat>();
        }

        /// <summary>The accounts folder.</summary>
        public static string Root => Path.Combine(RootOverride ?? DataPath, RootName);

        /// <summary>This product's save folder.</summary>
        public static string DataPath => DataPathFor(Application.productName);

        /// <summary>The save folder a product of the given name uses on this platform.</summary>
        static string DataPathFor(string product)
        {
            if (Application.platform == RuntimePlatform.OSXPlayer ||
                Application.platform == RuntimePlatform.OSXEditor)
            {
                return Path.Combine(MacAppSupport, Application.companyName, product);
            }

            // Elsewhere the product's folder sits beside persistentDataPath.
            string parent = Path.GetDirectoryName(Application.persistentDataPath.TrimEnd('/', '\\'));
            return string.IsNullOrEmpty(parent)
                 ? Application.persistentDataPath
                 : Path.Combine(parent, product);
        }

        /// <summary>On macOS that is HOME/Library/Application Support.</summary>
        static string MacAppSupport =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                         "Library", "Application Support");

        /// <summary>
        /// The account the game means right now: the activated one, else the last one
        /// remembered, else the default account.
        /// </summary>
        public static string Current
        {
            get
            {
                if (!string.IsNullOrEmpty(_active)) return _active;
                string last = PlayerPrefs.GetString(LastKey, "");
                return string.IsNullOrEmpty(last) ? DevName : last;
            }
        }

        /// <summary>The folder of the account the game is using.</summary>
        public static string Directory => DirectoryOf(Current);

        /// <summary>The folder an account of that name keeps in.</summary>
        public static string DirectoryOf(string name) => Path.Combine(Root, Key(name));

        /// <summary>
        /// The folder name for an account's name: "n-" and the lowercase UTF-8 bytes of the
        /// normalized name, ASCII letters and digits as they are and every other byte as
        /// '_' and two hex digits.
        /// </summary>
        public static string Key(string name)
        {
            if (!PlayerNames.TryNormalize(name, out var n, out _)) n = (name ?? "").Trim();

            var sb = new StringBuilder("n-");
            foreach (byte b in Encoding.UTF8.GetBytes(n.ToLowerInvariant()))
            {
                if ((b >= 'a' && b <= 'z') || (b >= '0' && b <= '9')) sb.Append((char)b);
                else sb.Append('_').Append(b.ToString("x2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Makes the named account the active one, remembers it, writes its folder and lock,
        /// and when it differs from the previous one drops the dye cache and raises Changed.
        /// </summary>
        public static void Activate(string name)
        {
            if (string.IsNullOrEmpty(name)) return;

            bool changed = !string.Equals(Key(name), string.IsNullOrEmpty(_active) ? null : Key(_active),
                                          StringComparison.Ordinal);
            if (changed) ReleaseLock();

            _active = name;
            PlayerPrefs.SetString(LastKey, name);
            PlayerPrefs.Save();

            try
            {
                string dir = DirectoryOf(name);
                System.IO.Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, NameFile), name + "\n");
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Profiles] could not write the account folder of " + name + ": " + e.Message);
            }

            TouchLock();

            if (changed)
            {
                DyeStore.DropCache();
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// The names of every account folder that holds a name.txt.
        /// </summary>
        public static List<string> Known()
        {
            var found = new List<KeyValuePair<DateTime, string>>();
            try
            {
                if (System.IO.Directory.Exists(Root))
                {
                    foreach (var dir in System.IO.Directory.GetDirectories(Root))
                    {
                        string f = Path.Combine(dir, NameFile);
                        if (!File.Exists(f)) continue;
                        string n = File.ReadAllText(f).Trim();
                        if (n.Length > 0) found.Add(new KeyValuePair<DateTime, string>(File.GetLastWriteTimeUtc(f), n));
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Profiles] could not list " + Root + ": " + e.Message);
            }

            // Most recently written name.txt first.
            found.Sort((a, b) => b.Key.CompareTo(a.Key));
            var names = new List<string>(found.Count);
            foreach (var kv in found) names.Add(kv.Value);
            return names;
        }

        /// <summary>This process's id, looked up once.</summary>
        static int Pid => _pid == 0 ? _pid = System.Diagnostics.Process.GetCurrentProcess().Id : _pid;

        /// <summary>
        /// Whether another process holds this account: its window.lock is fresh and names
        /// a process other than this one.
        /// </summary>
        public static bool HeldElsewhere(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            string p = Path.Combine(DirectoryOf(name), LockFile);
            try
            {
                if (!File.Exists(p)) return false;
                double age = (DateTime.UtcNow - File.GetLastWriteTimeUtc(p)).TotalSeconds;
                if (age > StaleSeconds) return false;
                if (!int.TryParse(File.ReadAllText(p).Trim(), NumberStyles.Integer,
                                  CultureInfo.InvariantCulture, out int other)) return false;
                return other != Pid;
            }
            catch { return false; }
        }

        static void TouchLock()
        {
            if (string.IsNullOrEmpty(_active)) return;
            try
            {
                string dir = DirectoryOf(_active);
                System.IO.Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, LockFile), Pid.ToString(CultureInfo.InvariantCulture));
            }
            catch { /* the next heartbeat tries again */ }
        }

        static void ReleaseLock()
        {
            if (string.IsNullOrEmpty(_active)) return;
            string p = Path.Combine(DirectoryOf(_active), LockFile);
            try
            {
                if (File.Exists(p) &&
                    File.ReadAllText(p).Trim() == Pid.ToString(CultureInfo.InvariantCulture))
                {
                    File.Delete(p);
                }
            }
            catch { /* left to age out */ }
        }

        // --- migration ---------------------------------------------------------

        /// <summary>
        /// Copies what the older product left behind: its PlayerPrefs first, then its save
        /// folder.
        /// </summary>
        static void Migrate()
        {
            try { MigrateKeys(); }
            catch (Exception e) { Debug.LogWarning("[Profiles] PlayerPrefs migration failed: " + e.Message); }

            try { MigrateFiles(); }
            catch (Exception e) { Debug.LogWarning("[Profiles] save folder migration failed: " + e.Message); }
        }

        /// <summary>
        /// The older product's save folder: DataPathFor("G2"), or on macOS the
        /// com.&lt;company&gt;.G2 folder when only that one exists.
        /// </summary>
        static string OldDataPath
        {
            get
            {
                string own = DataPathFor(OldProduct);
                if (System.IO.Directory.Exists(own)) return own;

                if (Application.platform == RuntimePlatform.OSXPlayer ||
                    Application.platform == RuntimePlatform.OSXEditor)
                {
                    string legacy = Path.Combine(MacAppSupport,
                                                 "com." + Application.companyName + "." + OldProduct);
                    if (System.IO.Directory.Exists(legacy)) return legacy;
                }
                return own;
            }
        }

        static bool IsOldProduct => Application.productName == OldProduct;

        static void MigrateKeys()
        {
            if (IsOldProduct || PlayerPrefs.GetInt(MigratedKey, 0) != 0) return;

            int copied = 0;
            foreach (var kv in OldKeys(true))
            {
                // Only the game's own keys.
                if (!kv.Key.StartsWith("G2.", StringComparison.Ordinal)) continue;

                // A key this product already holds is never overwritten.
                if (PlayerPrefs.HasKey(kv.Key)) continue;

                switch (kv.Value)
                {
                    case int i:    PlayerPrefs.SetInt(kv.Key, i);       break;
                    case float f:  PlayerPrefs.SetFloat(kv.Key, f);     break;
                    case string s: PlayerPrefs.SetString(kv.Key, s);    break;
                    default: continue;
                }
                copied++;
            }

            PlayerPrefs.SetInt(MigratedKey, 1);
            PlayerPrefs.Save();
            Debug.Log("[Profiles] PlayerPrefs: copied " + copied + " G2.* key(s) from the old store");
        }

        static void MigrateFiles()
        {
            string dstRoot = DataPath;
            string oldRoot = OldDataPath;

            if (IsOldProduct || string.IsNullOrEmpty(oldRoot)) return;

            // What was done is recorded in the marker file, which also stops a second run.
            string marker = Path.Combine(dstRoot, MigratedFile);
            if (System.IO.File.Exists(marker)) return;

            var moved = new StringBuilder();
            moved.Append("# Draletro Boom: the save folder was moved here from the ")
                 .Append(OldProduct).Append(" one on ")
                 .Append(DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture)).Append('\n');

            System.IO.Directory.CreateDirectory(dstRoot);

            if (System.IO.Directory.Exists(oldRoot))
            {
                int filesCopied = CopyTree(oldRoot, dstRoot);
                moved.Append("copied ").Append(filesCopied).Append(" file(s) from ").Append(oldRoot).Append('\n');

                // Every player name the old build remembers, plus the default account.
                var oldNames = new List<string>();
                foreach (var n in OldPlayerNames())
                {
                    if (!oldNames.Exists(o => Key(o) == Key(n))) oldNames.Add(n);
                }
                if (!oldNames.Exists(n => Key(n) == Key(DevName))) oldNames.Add(DevName);

                string fromDye = Path.Combine(dstRoot, "dye");
                string fromAch = Path.Combine(dstRoot, "collection", "achievements.txt");
                foreach (var name in oldNames)
                {
                    string dir = DirectoryOf(name);
                    if (System.IO.Directory.Exists(dir)) continue;

                    System.IO.Directory.CreateDirectory(dir);
                    if (System.IO.Directory.Exists(fromDye)) CopyTree(fromDye, Path.Combine(dir, "dye"));
                    if (File.Exists(fromAch))
                    {
                        System.IO.Directory.CreateDirectory(Path.Combine(dir, "collection"));
                        File.Copy(fromAch, Path.Combine(dir, "collection", "achievements.txt"));
                    }
                    File.WriteAllText(Path.Combine(dir, NameFile), name + "\n");
                    moved.Append("account ").Append(name).Append(" → ").Append(Key(name)).Append('\n');
                }
            }
            else
            {
                moved.Append("no old folder at ").Append(oldRoot).Append('\n');
            }

            File.WriteAllText(marker, moved.ToString());
            Debug.Log("[Profiles] " + moved.ToString().Replace("\n", " | "));
        }

        static int CopyTree(string from, string to)
        {
            int copied = 0;
            System.IO.Directory.CreateDirectory(to);
            foreach (var f in System.IO.Directory.GetFiles(from))
            {
                string dst = Path.Combine(to, Path.GetFileName(f));
                if (File.Exists(dst)) continue;
                File.Copy(f, dst);
                copied++;
            }
            foreach (var d in System.IO.Directory.GetDirectories(from))
            {
                string leaf = Path.GetFileName(d);

                // The old folder's own accounts folder is not copied.
                if (leaf == RootName && from == OldDataPath) continue;

                copied += CopyTree(d, Path.Combine(to, leaf));
            }
            return copied;
        }

        /// <summary>
        /// Every non-empty G2.PlayerName the older product stored.
        /// </summary>
        static IEnumerable<string> OldPlayerNames()
        {
            foreach (var kv in OldKeys(false))
            {
                if (kv.Key == "G2.PlayerName" && kv.Value is string n && n.Trim().Length > 0) yield return n.Trim();
            }
        }

        /// <summary>
        /// Every PlayerPrefs key the older product set.
        ///
        /// own: on macOS only the domain this kind of build (editor or player) writes to;
        /// otherwise both.
        /// </summary>
        static IEnumerable<KeyValuePair<string, object>> OldKeys(bool own)
        {
            string company = Application.companyName;
            if (Application.platform == RuntimePlatform.OSXPlayer ||
                Application.platform == RuntimePlatform.OSXEditor)
            {
                var bundles = new List<string>();

                string editor  = "unity." + company + "." + OldProduct;
                string builder = "com." + company + "." + OldProduct;

                if (own) bundles.Add(Application.isEditor ? editor : builder);
                else { bundles.Add(editor); bundles.Add(builder); }

                foreach (var domain in bundles)
                {
                    foreach (var kv in ReadPlist(Run("/usr/bin/defaults", "export " + Quote(domain) + " -")))
                    {
                        yield return kv;
                    }
                }
                yield break;
            }

            if (Application.platform == RuntimePlatform.WindowsPlayer ||
                Application.platform == RuntimePlatform.WindowsEditor)
            {
                foreach (var kv in ReadRegistry(Run("reg",
                    "query " + Quote("HKCU\\Software\\" + company + "\\" + OldProduct))))
                {
                    yield return kv;
                }
            }
        }

        /// <summary>One command-line argument in quotes, with any quote of its own removed.</summary>
        static string Quote(string arg) => "\"" + (arg ?? "").Replace("\"", "") + "\"";

        static string Run(string exe, string args)
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo(exe, args)
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                };
                using (var p = System.Diagnostics.Process.Start(psi))
                {
                    string outp = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(5000);
                    return p.ExitCode == 0 ? outp : "";
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[Profiles] " + exe + " " + args + ": " + e.Message);
                return "";
            }
        }

        /// <summary>
        /// An XML property list's root dictionary: each key followed by a string, integer
        /// or real value.
        /// </summary>
        static List<KeyValuePair<string, object>> ReadPlist(string xml)
        {
            var result = new List<KeyValuePair<string, object>>();
            if (string.IsNullOrEmpty(xml)) return result;

            var doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(xml);

            var dict = doc.SelectSingleNode("/plist/dict");
            if (dict == null) return result;

            string pending = null;
            foreach (XmlNode node in dict.ChildNodes)
            {
                if (node.NodeType != XmlNodeType.Element) continue;

                if (node.Name == "key") { pending = node.InnerText; continue; }
                if (pending == null) continue;

                object value = null;
                switch (node.Name)
                {
                    case "string":  value = node.InnerText; break;
                    case "integer": if (int.TryParse(node.InnerText, NumberStyles.Integer,
                                        CultureInfo.InvariantCulture, out int i)) value = i; break;
                    case "real":    if (float.TryParse(node.InnerText, NumberStyles.Float,
                                        CultureInfo.InvariantCulture, out float f)) value = f; break;
                }
                if (value != null) result.Add(new KeyValuePair<string, object>(pending, value));
                pending = null;
            }
            return result;
        }

        static readonly System.Text.RegularExpressions.Regex RegLine =
            new System.Text.RegularExpressions.Regex(
                @"^\s+(\S+?)_h\d+\s+(REG_\w+)\s+(\S*)\s*$");

        /// <summary>
        /// What reg.exe printed: a key, its type, and its value, hex bytes for a string and
        /// a hex number for an integer or a real.
        /// </summary>
        static List<KeyValuePair<string, object>> ReadRegistry(string text)
        {
            var result = new List<KeyValuePair<string, object>>();
            if (string.IsNullOrEmpty(text)) return result;

            foreach (string raw in text.Split('\n'))
            {
                var m = RegLine.Match(raw.TrimEnd('\r'));
                if (!m.Success) continue;

                string name = m.Groups[1].Value, type = m.Groups[2].Value, val = m.Groups[3].Value;
                try
                {
                    object value = null;
                    if (type == "REG_BINARY")
                    {
                        // UTF-8 bytes with trailing NULs dropped.
                        var bytes = new List<byte>();
                        for (int i = 0; i + 1 < val.Length; i += 2) bytes.Add(byte.Parse(val.Substring(i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        while (bytes.Count > 0 && bytes[bytes.Count - 1] == 0) bytes.RemoveAt(bytes.Count - 1);
                        value = System.Text.Encoding.UTF8.GetString(bytes.ToArray());
                    }
                    else if (type == "REG_DWORD")
                    {
                        value = (int)Convert.ToUInt32(val, 16);
                    }
                    else if (type == "REG_QWORD")
                    {
                        value = (float)BitConverter.Int64BitsToDouble((long)Convert.ToUInt64(val, 16));
                    }

                    if (value != null) result.Add(new KeyValuePair<string, object>(name, value));
                }
                catch { /* a value that does not parse is skipped */ }
            }
            return result;
        }

        /// <summary>
        /// Stamps the active account's window.lock every few seconds and deletes it when the
        /// game quits.  After a hard kill the lock goes stale instead.
        /// </summary>
        sealed class Heartbeat : MonoBehaviour
        {
            float _next;

            void Update()
            {
                if (Time.unscaledTime < _next) return;
                _next = Time.unscaledTime + HeartbeatSeconds;
                TouchLock();
            }

            void OnApplicationQuit() { ReleaseLock(); }
        }
    }
}
