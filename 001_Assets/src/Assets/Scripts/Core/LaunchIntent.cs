using System;
using ALLATRO.Sim.Transport;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ALLATRO.Game
{
    public static class ServerConfig
    {
        const string Resource = "World/server";
        const string Fallback = "wss://game-server.example/g2/";

        /// <summary>A URL typed on the title screen — takes over until the app closes (G1.3).</summary>
        public static string Override;

        /// <summary>PlayerPrefs key holding the developer's local host, set from the title screen (G6.1, G36.3).</summary>
        public const string EditorLocalKey = "G2.LocalShowcase.Url";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset() { Override = null; }

        public static string Url
        {
            get
            {
                if (!string.IsNullOrEmpty(Override)) return Override;
                if (Debug.isDebugBuild)
                {
                    string[] args = Environment.GetCommandLineArgs();
                    for (int i = 0; i + 1 < args.Length; i++)
                        if (args[i] == "-server" && !string.IsNullOrEmpty(args[i + 1])) return args[i + 1];
                }
                return FromFile() ?? Fallback;
            }
        }

        static string FromFile()
        {
            var asset = Resources.Load<TextAsset>(Resource);
            if (asset == null) return null;
            foreach (string line in asset.text.Split('\n'))
            {
                string trimmed = line.Trim();
                if (trimmed.StartsWith("url ", StringComparison.Ordinal)) return trimmed.Substring("url ".Length).Trim();
            }
            return null;
        }
    }

    /// <summary>
    /// Hand-off from the scene that knows to the one that does: from the menu to
    /// the world, and later the workshop plus its entry screen (P1.2, G6, G7).
    /// Kept apart from the scenes so the scene files can stay thin.
    /// </summary>
    public static class LaunchIntent
    {
        public const string TitleScene = "Stage";
        public const string WorldScene = "P0";
        public const string WorkshopScene = "Stage";

        public static LaunchMode Mode { get; private set; } = LaunchMode.Dev;

        /// <summary>Which practice stage to build when <see cref="Mode"/> is Practice (P3.1).</summary>
        public static int Level { get; private set; }
        public static bool FromTitle { get; private set; }

        /// <summary>Where the next practice stage came from, so its Done and Exit can go back (G1.3).</summary>
        public static WorkshopExit Workshop { get; private set; } = WorkshopExit.None;

        /// <summary>Whether the next stage is the very first one, which explains the markers (G7.1).</summary>
        public static bool FirstWorkshop { get; private set; }

        /// <summary>Why the title screen came back on its own, for one opening (G36.3.2).</summary>
        public static string NameProblem { get; private set; }
        public static bool RenameRequested { get; private set; }

        /// <summary>A fresh run starts with no intent left over from the last one, and closes any link still held.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            Mode = LaunchMode.Dev;
            Level = 0;
            FromTitle = false;
            Workshop = WorkshopExit.None;
            FirstWorkshop = false;
            NameProblem = null;
            RenameRequested = false;
            _workshopRequested = false;
            _roomRequested = false;
            EnterClickedAt = 0f;
            DropLink();
        }

        /// <summary>A room to travel to when the session connects (G6.6).
        /// Read once, at that moment, so a level loads only when the play asked for it.</summary>
        static bool _roomRequested;

        public static void EnterRoom() { _roomRequested = true; EnterWorld(); }

        public static bool TakeRoomRequest()
        {
            bool yes = _roomRequested;
            _roomRequested = false;
            return yes;
        }

        /// <summary>When Enter was pressed (G19.3), read once at the far end.</summary>
        public static float EnterClickedAt;

        /// <summary>Notes that the play began from the title screen.</summary>
        public static void MarkTitle() { FromTitle = true; }

        /// <summary>Into the world scene, noting the moment Enter was first pressed.</summary>
        public static void EnterWorld()
        {
            Mode = LaunchMode.World;
            if (EnterClickedAt <= 0f) EnterClickedAt = Time.realtimeSinceStartup;
            SceneManager.LoadScene(WorldScene);
        }

        /// <summary>The connection the title has already opened (G6.3.8), handed to the world scene
        /// so it is reused rather than opened a second time.</summary>
        static MatchClient _link;
        static bool _quitHooked;

        public static void HandOver(MatchClient link)
        {
            // A link handed over earlier and never taken closes down first.
            if (_link != null && _link != link) _link.Dispose();
            _link = link;
            if (!_quitHooked)
            {
                _quitHooked = true;
                // Static, so it outlives every scene.
                Application.quitting += DropLink;
            }
        }

        public static MatchClient TakeLink()
        {
            MatchClient link = _link;
            _link = null;
            return link;
        }

        /// <summary>Closes a link nobody took, when the application quits or a fresh run starts (G6.6.6).</summary>
        static void DropLink()
        {
            _link?.Dispose();
            _link = null;
        }

        public static void Practice(int level)
        {
            Mode = LaunchMode.Practice;
            Level = level;
            SceneManager.LoadScene(WorldScene);
        }

        /// <summary>Into one of the 2D workshop's two roles (G7), through the one entry holder both share (G6.2.2).</summary>
        public static void OpenWorkshop(WorkshopExit exit, bool first = false)
        {
            SetWorkshop(exit, first);
            _workshopRequested = true;
            SceneManager.LoadScene(WorkshopScene);
        }

        /// <summary>The destination only, without loading the workshop.</summary>
        public static void SetWorkshop(WorkshopExit exit, bool first)
        {
            Workshop = exit;
            FirstWorkshop = first;
        }

        static bool _workshopRequested;

        public static bool TakeWorkshopRequest()
        {
            bool yes = _workshopRequested;
            _workshopRequested = false;
            return yes;
        }

        /// <summary>Back to the title screen on its own - a name that was refused (G36.3.2),
        /// or a rename wanted from the score board (G5.3.20, G8.10).</summary>
        public static void ToTitle(string nameProblem = null, bool rename = false)
        {
            NameProblem = nameProblem;
            RenameRequested = rename;
            SceneManager.LoadScene(TitleScene);
        }

        public static void ClearNameRequest() { NameProblem = null; RenameRequested = false; }

        /// <summary>Leave the application: the title screen's door and the world's (G6.2.4).</summary>
        public static void Quit() { Application.Quit(); }
    }
}
