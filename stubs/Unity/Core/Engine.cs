// Stand-in for Unity (Time, Application, Screen, Debug, PlayerPrefs, Random, SystemInfo, TextAsset): not Unity's code; only what ALLATRO's scripts call.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace UnityEngine
{
    public static partial class Time
    {
        static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount => StandIn.Host.FrameCount;
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => Clock.Elapsed.TotalSeconds;

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt; unscaledTime += dt;
            deltaTime = dt * timeScale; time += deltaTime;
        }
    }

    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17 }
    /// <summary>
    /// Only some of Unity's languages are listed, with Unity's numbers. Below, systemLanguage gives
    /// Unknown for any culture outside them, whereas Unity's player reads the operating system's
    /// language.
    /// </summary>
    public enum SystemLanguage { Chinese = 6, English = 10, French = 14, German = 15, Japanese = 22, Korean = 23, Russian = 30, Spanish = 34, ChineseSimplified = 40, ChineseTraditional = 41, Unknown = 42 }

    public static partial class Application
    {
        /// <summary>
        /// These are fixed answers, where Unity's player takes the product name, company name and
        /// version from the build's settings.
        /// </summary>
        public static string productName => "ALLATRO";
        public static string companyName => "DefaultCompany";
        public static string version => "0.1";
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static bool isMobilePlatform => false;
        public static bool runInBackground { get; set; }
        /// <summary>As on a desktop player: &lt;data folder&gt;/&lt;company&gt;/&lt;product&gt;.</summary>
        public static string persistentDataPath => StandIn.Host.PersistentDataPath;
        /// <summary>
        /// This is always &lt;product&gt;_Data next to this binary, whereas Unity's player names
        /// the folder after the executable and uses the bundle's Contents folder on macOS.
        /// </summary>
        public static string dataPath => Path.Combine(AppContext.BaseDirectory, productName + "_Data");
        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer
            : RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static SystemLanguage systemLanguage
        {
            get
            {
                var c = CultureInfo.CurrentUICulture;
                if (c.TwoLetterISOLanguageName == "zh") return c.Name.Contains("Hant") || c.Name.EndsWith("TW") || c.Name.EndsWith("HK") ? SystemLanguage.ChineseTraditional : SystemLanguage.ChineseSimplified;
                foreach (SystemLanguage l in Enum.GetValues(typeof(SystemLanguage)))
                    if (c.EnglishName.StartsWith(l.ToString())) return l;
                return c.Name == "" ? SystemLanguage.English : SystemLanguage.Unknown;
            }
        }
        public static event Action quitting;
        internal static void RaiseQuitting() => quitting?.Invoke();
        public static void Quit() => Quit(0);
        public static void Quit(int exitCode) => StandIn.Host.RequestQuit(exitCode);
    }

    public struct Resolution
    {
        public int width, height;
        public override string ToString() => width + " x " + height;
    }
    public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

    public static partial class Screen
    {
        // Kept in PlayerPrefs under the player's own keys, as Unity's player keeps the window between runs.
        const string WidthKey = "Screenmanager Resolution Width", HeightKey = "Screenmanager Resolution Height", ModeKey = "Screenmanager Fullscreen mode";
        /// <summary>
        /// No window changes here. SetResolution only stores and saves these keys, and width and
        /// height read them back, giving 1920 by 1080 before any is set. currentResolution and
        /// resolutions are fixed lists, unlike Unity's, which report the display.
        /// </summary>
        public static int width => PlayerPrefs.GetInt(WidthKey, 1920);
        public static int height => PlayerPrefs.GetInt(HeightKey, 1080);
        public static FullScreenMode fullScreenMode { get => (FullScreenMode)PlayerPrefs.GetInt(ModeKey, (int)FullScreenMode.FullScreenWindow); set => SetResolution(width, height, value); }
        public static Resolution currentResolution => new Resolution { width = 1920, height = 1080 };
        public static Resolution[] resolutions => new[] { (1280, 720), (1600, 900), (1920, 1080) }.Select(r => new Resolution { width = r.Item1, height = r.Item2 }).ToArray();
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) { PlayerPrefs.SetInt(WidthKey, width); PlayerPrefs.SetInt(HeightKey, height); PlayerPrefs.SetInt(ModeKey, (int)fullscreenMode); PlayerPrefs.Save(); }
    }

    public static partial class Debug
    {
        /// <summary>
        /// This is always true, unlike a release build of Unity's player.
        /// </summary>
        public static bool isDebugBuild => true;
        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("warning: ", message);
        public static void LogError(object message) => Write("error: ", message);
        public static void LogException(Exception exception) => Write("exception: ", exception);
        static void Write(string kind, object message) => StandIn.Host.LogSink?.Invoke("[" + StandIn.Host.FrameCount + "] " + kind + (message ?? "Null"));
    }

    /// <summary>Kept in &lt;persistentDataPath&gt;/PlayerPrefs.txt: one "kind key value" line per key (kind i, f or s; key and value escaped).</summary>
    public static partial class PlayerPrefs
    {
        static readonly Dictionary<string, object> Values = new Dictionary<string, object>();
        static string FilePath => Path.Combine(StandIn.Host.PersistentDataPath ?? ".", "PlayerPrefs.txt");

        public static int GetInt(string key, int defaultValue = 0) => Values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => Values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static bool HasKey(string key) => Values.ContainsKey(key);
        public static void SetInt(string key, int value) => Values[key] = value;
        public static void SetFloat(string key, float value) => Values[key] = value;
        public static void SetString(string key, string value) => Values[key] = value ?? "";

        public static void Save()
        {
            if (StandIn.Host.PersistentDataPath == null) return;
            var sb = new StringBuilder();
            foreach (var kv in Values)
                sb.Append(kv.Value is int ? "i " : kv.Value is float ? "f " : "s ").Append(Escape(kv.Key)).Append(' ')
                  .Append(Escape(Convert.ToString(kv.Value, CultureInfo.InvariantCulture))).Append('\n');
            File.WriteAllText(FilePath, sb.ToString());
        }

        internal static void Load()
        {
            Values.Clear();
            if (!File.Exists(FilePath)) return;
            foreach (var line in File.ReadAllLines(FilePath))
            {
                var p = line.Split(' ');
                if (p.Length != 3) continue;
                string key = Unescape(p[1]), value = Unescape(p[2]);
                Values[key] = p[0] == "i" ? int.Parse(value, CultureInfo.InvariantCulture) : p[0] == "f" ? float.Parse(value, CultureInfo.InvariantCulture) : (object)value;
            }
        }

        static string Escape(string s) => s.Replace("\\", "\\\\").Replace(" ", "\\s").Replace("\n", "\\n").Replace("\r", "\\r");
        static string Unescape(string s)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 's' ? ' ' : c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            return sb.ToString();
        }
    }

    /// <summary>Seeded (12345) so runs repeat.</summary>
    public static partial class Random
    {
        static readonly System.Random _rng = new System.Random(12345);
        /// <summary>
        /// This stays below 1 because NextDouble never reaches 1, whereas Unity's value can return
        /// 1. The float Range therefore never returns maxInclusive either.
        /// </summary>
        public static float value => (float)_rng.NextDouble();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : _rng.Next(minInclusive, maxExclusive);
        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f), a = Range(0f, 2f * Mathf.PI), r = Mathf.Sqrt(1f - z * z);
                return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z);
            }
        }
        public static Vector3 insideUnitSphere => onUnitSphere * Mathf.Pow(value, 1f / 3f);
        public static Vector2 insideUnitCircle { get { float a = Range(0f, 2f * Mathf.PI), r = Mathf.Sqrt(value); return new Vector2(r * Mathf.Cos(a), r * Mathf.Sin(a)); } }
    }

    public static partial class SystemInfo
    {
        public static int processorCount => Environment.ProcessorCount;
    }

    public partial class TextAsset : Object
    {
        readonly byte[] _bytes;
        internal TextAsset(byte[] bytes) => _bytes = bytes;
        public string text
        {
            get
            {
                int skip = _bytes.Length >= 3 && _bytes[0] == 0xEF && _bytes[1] == 0xBB && _bytes[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(_bytes, skip, _bytes.Length - skip);
            }
        }
        public override string ToString() => text;
    }
}
