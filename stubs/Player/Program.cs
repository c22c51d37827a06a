// Stand-in for Unity's player: not Unity's code. Builds ALLATRO's scenes ("Stage", "P0") as their scene files would,
// runs frames at 60 per second and takes commands from standard input (see Usage).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using ALLATRO.Game;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;

/// <summary>
/// Runs ALLATRO without a window, in place of Unity's player. It starts the host, runs the
/// RuntimeInitializeOnLoad stages around loading the title scene, then reads one command per line
/// from standard input and turns each into input, a UI action or printed state. Frames run only
/// when a command asks for them. The run ends at quit, at the end of input, or when the game asks
/// to quit, in which case the game's exit code is returned. Build creates the scenes in code,
/// setting fields while the root is inactive so scripts already have them in Awake. Click, Slide
/// and TypeText look for targets among shown objects and skip any under an enabled CanvasGroup
/// whose alpha is zero or less.
/// </summary>
static class Program
{
    const string Usage = "usage: Player [--data DIR] [--server URL | -server URL]\n" +
        "commands: frames N | key NAME | hold NAME | release NAME | mouse X Y | click TEXT | slide NAME VALUE | type TEXT | screen | objects [PATH] | scene NAME | quit";
    const double FrameSeconds = 1.0 / 60.0;
    static readonly Stopwatch Clock = Stopwatch.StartNew();
    static double _due;

    static int Main(string[] args)
    {
        string data = null, server = null;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
            else if (args[i] == "--server" && i + 1 < args.Length) server = args[++i];
            else if (args[i] == "-server" && i + 1 < args.Length) i++;   // the game reads it itself (ServerConfig.Url, debug builds)
            else { Console.Error.WriteLine(Usage); return 2; }
        }
        data ??= Path.Combine(Path.GetTempPath(), "allatro-player-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Console.WriteLine("player: data " + Path.GetFullPath(data));

        Host.LogSink = Console.WriteLine;
        Host.SceneBuilder = Build;
        Host.Init(Path.Combine(AppContext.BaseDirectory, "Resources"), data, Environment.GetCommandLineArgs(), new[] { typeof(TitleController).Assembly });
        Host.RunInitializeOnLoad(RuntimeInitializeLoadType.SubsystemRegistration);
        if (server != null) ServerConfig.Override = server;
        Host.RunInitializeOnLoad(RuntimeInitializeLoadType.AfterAssembliesLoaded);
        Host.RunInitializeOnLoad(RuntimeInitializeLoadType.BeforeSplashScreen);
        Host.RunInitializeOnLoad(RuntimeInitializeLoadType.BeforeSceneLoad);
        Host.LoadScene(LaunchIntent.TitleScene, n => Build(n));
        Host.RunInitializeOnLoad(RuntimeInitializeLoadType.AfterSceneLoad);

        string line;
        while (!Host.QuitRequested && (line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            if (Console.IsInputRedirected) Console.WriteLine("> " + line);
            int sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line.Substring(0, sp), arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            try
            {
                if (cmd == "quit") break;
                Run(cmd, arg);
            }
            catch (Exception e) { Console.WriteLine("player: " + e.Message); }
        }
        if (Host.QuitRequested) { Console.WriteLine("player: the game quit, exit code " + Host.ExitCode); return Host.ExitCode; }
        Host.Shutdown();
        return 0;
    }

    static void Run(string cmd, string arg)
    {
        switch (cmd)
        {
            case "frames":
                if (!int.TryParse(arg, out int n) || n < 0) throw new ArgumentException("frames N");
                for (int i = 0; i < n && !Host.QuitRequested; i++) Frame();
                break;
            case "key": Host.Press(arg); Frame(); break;
            case "hold": Host.Hold(arg); break;
            case "release": Host.Release(arg); break;
            case "mouse": var xy = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray(); Host.SetMouse(new Vector2(xy[0], xy[1])); break;   // screen pixels, (0,0) bottom left
            case "click": Click(arg); break;
            case "slide": Slide(arg); break;
            case "type": TypeText(arg); break;
            case "screen": ShowScreen(); break;
            case "objects": ShowObjects(arg); break;
            case "scene": SceneManager.LoadScene(arg); Frame(); break;
            default: Console.WriteLine(Usage); break;
        }
    }

    /// <summary>One frame of 1/60 s; real time is kept to 60 frames a second so online links see time pass.</summary>
    static void Frame()
    {
        // Each frame counts as exactly 1/60 s of game time, however long it really took, where
        // Unity's player uses measured time for deltaTime. The sleep only keeps real time at 60
        // frames a second. If the clock falls more than 0.25 s behind, the missed time is dropped
        // and the deadline is restarted from now.
        double now = Clock.Elapsed.TotalSeconds;
        if (_due < now - 0.25) _due = now;
        _due += FrameSeconds;
        Host.Frame((float)FrameSeconds);
        double wait = _due - Clock.Elapsed.TotalSeconds;
        if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
    }

    /// <summary>The scenes as their scene files hold them: what the scripts are given before their Awake.</summary>
    static bool Build(string scene)
    {
        switch (scene)
        {
            case LaunchIntent.TitleScene:
            {
                var cam = MainCamera(typeof(CinemachineBrain));
                var go = new GameObject("Stage");
                go.SetActive(false);   // fields are in place before Awake, as a scene file's are
                var title = go.AddComponent<TitleController>();
                var stage = go.AddComponent<StageController>();
                title.Cam = cam;
                title.Turntable = Child(go, "Turntable", Vector3.zero).transform;
                // The plaza: style pack holder, crowd, crates (a few on tiles, each a crowd obstacle), bombs and card doors.
                var style = Child(go, "StageStyle", Vector3.zero).AddComponent<StageStyle>();
                var crowd = Child(go, "Crowd", Vector3.zero).AddComponent<StageCrowd>();
                var crates = Child(go, "Crates", Vector3.zero).AddComponent<StageCrates>();
                crates.Crates = new[] { new Vector3(-4.5f, 0f, -8.5f), new Vector3(3.5f, 0f, -10.5f), new Vector3(-8.5f, 0f, -15.5f), new Vector3(7.5f, 0f, -18.5f) }
                    .Select((p, i) => Child(crates.gameObject, "Crate" + i, p).transform).ToArray();
                crowd.Obstacles = crates.Crates.Select(t => new StageCrowd.Obstacle { Centre = new Vector2(t.position.x, t.position.z), Radius = 0.6f }).ToArray();
                var bombs = Child(go, "Bombs", Vector3.zero).AddComponent<StageBombs>();
                var doors = Child(go, "CardDoors", Vector3.zero).AddComponent<StageCardDoors>();
                doors.Anchors = new[] { new Vector3(-12f, 0f, -20f), new Vector3(0f, 0f, -26f), new Vector3(12f, 0f, -20f) }
                    .Select((p, i) => Child(doors.gameObject, "Anchor" + i, p).transform).ToArray();   // facing +Z, the plaza
                crates.Crowd = bombs.Crowd = doors.Crowd = style.Crowd = stage.Crowd = crowd;
                bombs.Crates = style.Crates = crates;
                stage.Bombs = bombs;
                stage.Doors = doors;
                style.Controller = stage;
                style.Title = title;
                go.SetActive(true);
                return true;
            }
            case LaunchIntent.WorldScene:
                MainCamera();
                new GameObject("Game").AddComponent<GameBootstrap>();
                return true;
        }
        return false;
    }

    static GameObject Child(GameObject parent, string name, Vector3 position)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = position;
        return go;
    }

    static Camera MainCamera(params Type[] more)
    {
        var go = new GameObject("Main Camera") { tag = "MainCamera" };
        var cam = go.AddComponent<Camera>();
        foreach (var t in more) go.AddComponent(t);
        return cam;
    }

    // --- clicking and typing ---

    static void Click(string text)
    {
        var target = Find<Selectable>(s => s is Button || s is Toggle, s => Label(s) ?? "", text);
        if (target != null)
        {
            if (!target.StandInClick()) Console.WriteLine("player: '" + text + "' is not interactable");
            Frame();
            return;
        }
        // A text field, by its name or parent/name (e.g. Code/Input): the click gives it the keyboard.
        var field = Shown<TMP_InputField>().FirstOrDefault(f => f.IsActive() && (f.name == text || f.transform.parent?.name + "/" + f.name == text));
        if (field != null) { field.ActivateInputField(); Frame(); return; }
        GUI.StandInClick = text;
        Frame();
        if (GUI.StandInClick != null) { GUI.StandInClick = null; Console.WriteLine("player: no button '" + text + "' on screen"); }
    }

    /// <summary>Drags a slider (by its name or path ending, e.g. Music/Slider) to a value.</summary>
    static void Slide(string arg)
    {
        int sp = arg.LastIndexOf(' ');
        var slider = sp > 0 ? Find<Slider>(s => s.IsInteractable(), s => "", arg.Substring(0, sp)) : null;
        if (slider == null) { Console.WriteLine("player: no slider '" + arg + "' on screen"); return; }
        slider.value = float.Parse(arg.Substring(sp + 1), System.Globalization.CultureInfo.InvariantCulture);
        Frame();
    }

    static void TypeText(string text)
    {
        var focused = TMP_InputField.StandInFocused;
        var fields = Shown<TMP_InputField>().Where(f => f.IsActive()).ToList();
        var field = focused != null && focused.IsActive() ? focused : fields.Count == 1 ? fields[0] : null;
        if (field == null && fields.Count > 1)
        {
            Console.WriteLine("player: " + fields.Count + " text fields and none focused: " + string.Join(", ", fields.Select(f => f.name)));
            return;
        }
        if (field != null)
        {
            field.SetTextWithoutNotify("");
            if (text.Length == 0) field.text = "";
            else if (!field.StandInType(text)) Console.WriteLine("player: the field '" + field.name + "' takes no typing");
            Frame();
            return;
        }
        GUI.StandInTyped = text;
        Frame();
        if (GUI.StandInTyped != null) { GUI.StandInTyped = null; Console.WriteLine("player: no text field on screen"); }
    }

    /// <summary>The first shown component whose label or object name is the text (exactly, else ignoring case).</summary>
    static T Find<T>(Func<T, bool> which, Func<T, string> label, string text) where T : Component
    {
        var all = Shown<T>().Where(which).ToList();
        return all.FirstOrDefault(c => label(c) == text || c.name == text || text.Contains('/') && Host.PathOf(c.gameObject).EndsWith("/" + text))
            ?? all.FirstOrDefault(c => string.Equals(label(c), text, StringComparison.OrdinalIgnoreCase) || string.Equals(c.name, text, StringComparison.OrdinalIgnoreCase));
    }

    static string Label(Component c)
    {
        var t = c.GetComponentInChildren<TMP_Text>();
        return t != null ? Plain(t.text) : null;
    }

    // --- the screen ---

    static void ShowScreen()
    {
        Console.WriteLine("== screen, frame " + Host.FrameCount + " ==");
        foreach (var e in GUI.StandInDrawn) Console.WriteLine("gui " + e);
        foreach (var go in Host.AllObjects())
        {
            if (!go.activeInHierarchy || Hidden(go)) continue;
            foreach (var f in go.GetComponents<TMP_InputField>())
                if (f.isActiveAndEnabled)
                    Console.WriteLine("ui field" + (f.IsInteractable() ? "" : " (off)") + (f.isFocused ? " (focused)" : "") + ": [" + f.name + "] \"" + f.text + "\"");
            foreach (var t in go.GetComponents<TMP_Text>())
            {
                if (!t.isActiveAndEnabled || t.color.a <= 0f || t.GetComponentInParent<TMP_InputField>()?.textComponent == t) continue;
                string s = Plain(t.text);
                if (s.Length > 0) Console.WriteLine("ui " + Kind(t) + ": " + s.Replace("\n", "\n      "));
            }
            foreach (var b in go.GetComponents<Button>())
                if (b.isActiveAndEnabled && b.GetComponentInChildren<TMP_Text>() == null)
                    Console.WriteLine("ui button" + (b.IsInteractable() ? "" : " (off)") + ": [" + b.name + "]");
        }
        Console.WriteLine("==");
    }

    /// <summary>The scene's own (non-UI) objects shown under a path: where each stands and which way it faces.</summary>
    static void ShowObjects(string under)
    {
        foreach (var go in Host.AllObjects())
        {
            string path = Host.PathOf(go);
            if (!go.activeInHierarchy || go.transform is RectTransform || (under.Length > 0 && path != under && !path.StartsWith(under + "/"))) continue;
            var p = go.transform.position;
            Console.WriteLine(FormattableString.Invariant($"object {path} at {p.x:0.00},{p.y:0.00},{p.z:0.00} yaw {go.transform.eulerAngles.y:0.0}"));
        }
    }

    static string Kind(TMP_Text t)
    {
        var s = t.GetComponentInParent<Selectable>();
        if (s == null || !s.isActiveAndEnabled) return "text";
        string off = s.IsInteractable() ? "" : " (off)";
        return s is TMP_InputField ? "field text"
            : s is Toggle tg ? "toggle" + off + (tg.isOn ? " (on)" : " (off)")
            : s is Button ? "button" + off : "text";
    }

    /// <summary>Under a CanvasGroup faded out completely.</summary>
    static bool Hidden(GameObject go)
    {
        for (var t = go.transform; t != null; t = t.parent)
        {
            var g = t.GetComponent<CanvasGroup>();
            if (g != null && g.enabled && g.alpha <= 0f) return true;
            if (g != null && g.enabled && g.ignoreParentGroups) break;
        }
        return false;
    }

    static IEnumerable<T> Shown<T>() where T : Component =>
        Host.AllObjects().Where(go => go.activeInHierarchy && !Hidden(go)).SelectMany(go => go.GetComponents<T>());

    static readonly Regex Tag = new Regex("<[/#a-zA-Z][^<>]*>");
    static string Plain(string s) => Tag.Replace(s ?? "", "").Trim();
}
