// Stand-in for Unity's player loop: not Unity's code; the runtime that stubs/Player drives (objects, messages, frames, scenes, quit).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public partial class Component
    {
        internal bool _registered, _awoken, _started, _onEnabled;
    }
}

namespace UnityEngine.StandIn
{
    public static class Host
    {
        /// <summary>
        /// Send can deliver only these messages, so this loop never calls a script's FixedUpdate,
        /// whereas Unity calls FixedUpdate at the fixed timestep ahead of Update.
        /// </summary>
        enum Msg { Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit }
        static readonly Dictionary<Type, MethodInfo[]> Messages = new Dictionary<Type, MethodInfo[]>();
        static readonly List<Component> Live = new List<Component>();
        static readonly List<GameObject> Roots = new List<GameObject>(), KeptRoots = new List<GameObject>();
        static readonly List<Object> DestroyQueue = new List<Object>();
        static readonly List<(Object obj, float at)> Delayed = new List<(Object, float)>();
        static int _suspend, _assetDepth;
        static string _pendingScene;
        static bool _quitPending, _shutDown;

        public static Action<string> LogSink = Console.WriteLine;
        public static Func<string, bool> SceneBuilder;
        public static event Action BeforeUpdate, AfterUpdate;
        public static int FrameCount { get; private set; }
        public static bool QuitRequested { get; private set; }
        public static int ExitCode { get; private set; }
        public static string ResourcesFolder { get; private set; }
        public static string PersistentDataPath { get; private set; }
        public static string[] CommandLineArgs { get; private set; } = new string[0];
        public static Assembly[] GameAssemblies { get; private set; } = new Assembly[0];

        /// <summary>persistentDataPath is the folder given: Application.persistentDataPath becomes &lt;it&gt;/&lt;company&gt;/&lt;product&gt; as on a desktop player.</summary>
        public static void Init(string resourcesFolder, string persistentDataPath, string[] commandLineArgs, Assembly[] gameAssemblies)
        {
            ResourcesFolder = resourcesFolder;
            PersistentDataPath = Path.Combine(persistentDataPath, Application.companyName, Application.productName);
            Directory.CreateDirectory(PersistentDataPath);
            CommandLineArgs = commandLineArgs ?? new string[0];
            GameAssemblies = gameAssemblies ?? new Assembly[0];
            InputSystem.Keyboard.current = new InputSystem.Keyboard();
            InputSystem.Mouse.current = new InputSystem.Mouse();
            PlayerPrefs.Load();
        }

        /// <summary>Runs the game's [RuntimeInitializeOnLoadMethod] methods of one stage (call each stage in Unity's order).</summary>
        public static void RunInitializeOnLoad(RuntimeInitializeLoadType when)
        {
            foreach (var asm in GameAssemblies)
                foreach (var type in asm.GetTypes())
                    foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() is { } a && a.loadType == when)
                            Call(() => m.Invoke(null, null));
        }

        /// <summary>Unloads the scene (every object not DontDestroyOnLoad) and builds the named one now.</summary>
        public static void LoadScene(string name, Action<string> build)
        {
            FlushDestroyed();
            var old = SceneManager.active;
            foreach (var go in Roots.ToArray()) DestroyNow(go);
            if (old.IsValid()) Call(() => SceneManager.RaiseUnloaded(old));
            SceneManager.active = new Scene(name);
            Call(() => build(name));
            Call(() => SceneManager.RaiseLoaded(SceneManager.active));
        }

        internal static void RequestScene(string name) => _pendingScene = name;
        internal static void RequestQuit(int code) { _quitPending = true; ExitCode = code; }

        public static void Frame(float dt)
        {
            if (_shutDown) return;
            FrameCount++;
            Time.Advance(dt);
            foreach (var c in Ordered()) if (!c._started && Enabled(c)) { c._started = true; Send(c, Msg.Start); }
            Call(() => BeforeUpdate?.Invoke());
            foreach (var c in Ordered()) if (c._started && Enabled(c)) Send(c, Msg.Update);
            Call(() => AfterUpdate?.Invoke());
            foreach (var c in Ordered()) if (c._started && Enabled(c)) Send(c, Msg.LateUpdate);
            Call(() => GUI.StandInBeginFrame());
            // OnGUI goes out exactly once per frame here, whereas Unity calls it once per GUI
            // event, which means at least a layout pass and a repaint pass each frame, so code
            // that branches on the current event type sees only one pass in this stub.
            foreach (var c in Ordered()) if (c._started && Enabled(c)) Send(c, Msg.OnGUI);
            foreach (var d in Delayed.Where(d => d.at <= Time.time).ToList()) { Delayed.Remove(d); QueueDestroy(d.obj); }
            FlushDestroyed();
            InputSystem.InputControl.EndFrame();
            if (_pendingScene != null)
            {
                var name = _pendingScene; _pendingScene = null;
                LoadScene(name, n => { if (SceneBuilder == null || !SceneBuilder(n)) Debug.LogError("Scene '" + n + "' couldn't be loaded because it has not been added to the build settings."); });
            }
            if (_quitPending) Shutdown();
        }

        /// <summary>Application quit: OnApplicationQuit, Application.quitting, then every object is destroyed.</summary>
        public static void Shutdown()
        {
            if (_shutDown) return;
            _shutDown = QuitRequested = true;
            foreach (var c in Live.ToArray()) if (c._awoken) Send(c, Msg.OnApplicationQuit);
            Call(Application.RaiseQuitting);
            foreach (var go in Roots.Concat(KeptRoots).ToArray()) DestroyNow(go);
            PlayerPrefs.Save();
        }

        public static void Press(string keyName) => InputSystem.InputControl.Find(keyName)?.Press();
        public static void Hold(string keyName) => InputSystem.InputControl.Find(keyName)?.Hold();
        public static void Release(string keyName) => InputSystem.InputControl.Find(keyName)?.Release();
        public static void SetMouse(Vector2 position) => InputSystem.Mouse.current?.MoveTo(position);

        /// <summary>Every live scene object, depth first in hierarchy order: the scene's roots, then the DontDestroyOnLoad ones.</summary>
        public static IEnumerable<GameObject> AllObjects()
        {
            foreach (var root in Roots.Concat(KeptRoots).ToArray())
                foreach (var go in Walk(root)) yield return go;
        }
        static IEnumerable<GameObject> Walk(GameObject go)
        {
            if (go._destroyed) yield break;
            yield return go;
            foreach (var child in go.transform._children.ToArray())
                foreach (var g in Walk(child.gameObject)) yield return g;
        }
        public static string PathOf(GameObject go) => go.transform.parent == null ? go.name : PathOf(go.transform.parent.gameObject) + "/" + go.name;

        // --- object bookkeeping (called by Object, GameObject, Component, Transform) ---

        internal static bool BuildingAsset => _assetDepth > 0;
        internal static IDisposable AssetScope() { _assetDepth++; return new Scope(() => _assetDepth--); }
        internal static IDisposable Suspend() { _suspend++; return new Scope(() => _suspend--); }
        sealed class Scope : IDisposable { readonly Action _end; public Scope(Action end) => _end = end; public void Dispose() => _end(); }

        internal static void AddRoot(GameObject go) { if (!go._asset && !go._destroyed) (go._keep ? KeptRoots : Roots).Add(go); }
        internal static void RemoveRoot(GameObject go) { Roots.Remove(go); KeptRoots.Remove(go); }
        internal static void MarkKeep(GameObject go, bool keep) { foreach (var g in Walk(go)) g._keep = keep; }
        internal static void KeepOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            if (go.transform.parent != null) { Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects."); return; }
            RemoveRoot(go);
            MarkKeep(go, true);
            AddRoot(go);
        }

        internal static void Added(Component c)
        {
            if (c.gameObject._asset) return;
            if (!c._registered) { c._registered = true; Live.Add(c); }
            if (_suspend == 0 && c.gameObject.activeInHierarchy) Wake(c);
        }

        /// <summary>A tree made while suspended (Instantiate) joins the scene: Awake and OnEnable where active.</summary>
        internal static void Adopt(GameObject root)
        {
            if (root._asset) return;
            foreach (var go in Walk(root).ToList())
                foreach (var c in go._components.ToArray())
                    if (!(c is Transform)) { if (!c._registered) { c._registered = true; Live.Add(c); } if (go.activeInHierarchy) Wake(c); }
        }

        static void Wake(Component c)
        {
            if (c._destroyed) return;
            if (!c._awoken) { c._awoken = true; Send(c, Msg.Awake); }
            if (!c._onEnabled && !c._destroyed && (!(c is Behaviour b) || b._enabled) && c.gameObject.activeInHierarchy) { c._onEnabled = true; Send(c, Msg.OnEnable); }
        }
        static void Sleep(Component c) { if (c._onEnabled) { c._onEnabled = false; Send(c, Msg.OnDisable); } }

        internal static void ActiveChanged(GameObject go, bool was)
        {
            if (go._asset || _suspend > 0) return;
            bool now = go.activeInHierarchy;
            if (was == now) return;
            foreach (var g in Walk(go).ToList())
                if (g.activeInHierarchy == now)
                    foreach (var c in g._components.ToArray())
                        if (c._registered) { if (now) Wake(c); else Sleep(c); }
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (!b._registered || _suspend > 0 || !b.gameObject.activeInHierarchy) return;
            if (b._enabled) Wake(b); else Sleep(b);
        }

        internal static void QueueDestroy(Object obj)
        {
            if (obj == null || obj._destroyQueued) return;
            obj._destroyQueued = true;
            DestroyQueue.Add(obj);
        }
        internal static void QueueDestroy(Object obj, float delay) { if (obj != null) Delayed.Add((obj, Time.time + delay)); }

        static void FlushDestroyed()
        {
            while (DestroyQueue.Count > 0)
            {
                var obj = DestroyQueue[0];
                DestroyQueue.RemoveAt(0);
                DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                var tree = Walk(go).ToList();
                foreach (var g in tree) foreach (var c in g._components.ToArray()) Sleep(c);
                foreach (var g in tree) foreach (var c in g._components.ToArray()) if (c._awoken && !c._destroyed) { c._awoken = false; Send(c, Msg.OnDestroy); }
                if (go.transform._parent != null) go.transform._parent._children.Remove(go.transform);
                RemoveRoot(go);
                foreach (var g in tree)
                {
                    g._destroyed = true;
                    foreach (var c in g._components) { c._destroyed = true; Live.Remove(c); }
                }
            }
            else if (obj is Transform t) Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead: " + t.name);
            else if (obj is Component c)
            {
                Sleep(c);
                if (c._awoken) { c._awoken = false; Send(c, Msg.OnDestroy); }
                c._destroyed = true;
                c.gameObject._components.Remove(c);
                Live.Remove(c);
            }
            else obj._destroyed = true;
        }

        // --- messages ---

        static bool Enabled(Component c) => !c._destroyed && c._awoken && (c is Behaviour b ? b.isActiveAndEnabled : c.gameObject.activeInHierarchy);

        static readonly Dictionary<Type, int> Order = new Dictionary<Type, int>();
        static int OrderOf(Type t) => Order.TryGetValue(t, out var o) ? o : Order[t] = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
        /// <summary>
        /// OrderBy is a stable sort, so components with equal execution order run in the order they
        /// were added to Live; Unity makes no such promise between scripts that share an order.
        /// </summary>
        static List<Component> Ordered() => Live.OrderBy(c => OrderOf(c.GetType())).ToList();

        static void Send(Component c, Msg msg)
        {
            var type = c.GetType();
            if (!Messages.TryGetValue(type, out var methods))
            {
                methods = new MethodInfo[Enum.GetValues(typeof(Msg)).Length];
                foreach (Msg m in Enum.GetValues(typeof(Msg)))
                    for (var t = type; t != null && t != typeof(Component) && methods[(int)m] == null; t = t.BaseType)
                        methods[(int)m] = t.GetMethod(m.ToString(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[type] = methods;
            }
            var method = methods[(int)msg];
            // Invoke's return value is thrown away, so a Start (or other message) written as an
            // IEnumerator only builds its iterator and its body never runs, whereas Unity runs
            // such a Start as a coroutine.
            if (method != null) Call(() => method.Invoke(c, null));
        }

        internal static void Call(Action a)
        {
            try { a(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
