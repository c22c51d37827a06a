/*
 * Shows short notifications in a stack at the top of the canvas, with at most two on screen at
 * once. The static entry points localize or accept text, turn `<em>` tags into gold colour tags,
 * append every line to History, and pass it to a single host created on first use from a prefab.
 * The host reuses pooled items and merges repeats that arrive within a short window. Each
 * LateUpdate moves every item through fade-in, hold and fade-out, then works out stack positions
 * newest-first and eases items toward them.
 */
using System.Collections.Generic;
using LitMotion;
using LitMotion.Extensions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ALLATRO.Game
{
    /// <summary>
    /// 顶部通知。最多 2 条,较早的马上消失。只放操作提示,不放制度说明。
    /// </summary>
    public sealed class Toast : MonoBehaviour
    {
        /// <summary>
        /// When a new item arrives that does not merge and two are already shown, the oldest one
        /// (index 0) is recycled at once, with no fade.
        /// </summary>
        public const int MaxShown = 2;
        public const float FadeIn = 0.15f;
        public const float HoldBase = 1.5f;
        /// <summary>
        /// Hold time grows with line length and is capped. A 20-character line holds for 1.5 + 0.05
        /// × 20 = 2.5 s, and any line of 50 or more characters holds for 4 s.
        /// </summary>
        public const float HoldPerChar = 0.05f;
        public const float HoldMax = 4f;
        public const float FadeOut = 0.3f;
        /// <summary>
        /// Measured from ShownAt, which resets on every merge. An event repeating every 2 s
        /// therefore keeps merging into the same item indefinitely.
        /// </summary>
        public const float MergeSeconds = 3f;

        // 尺寸和节奏写死在这里。
        public static readonly Color InfoColor = new(0.62f, 0.74f, 0.92f);      // 冷钢蓝
        public static readonly Color SoonColor = new(0.66f, 0.68f, 0.74f);   // 铸铁灰
        public static readonly Color WarningColor = new Color32(240, 176, 48, 255);

        // 通知栈离画布顶边的距离。
        public static float TopInset = Margin;
        // 本局的通知,按发生顺序。
        public static readonly List<(ToastKind kind, string line)> History = new();

        // 正文里的 <em>X</em> 染成金色。颜色只从这一处定。
        static readonly string EmOpen = "<color=#" + ColorUtility.ToHtmlStringRGB(UiNodes.Gold) + ">";

        /// <summary>
        /// Item width is at least MinWidth. It is capped at MaxWidth or at the canvas width minus
        /// 48, whichever is smaller.
        /// </summary>
        private const float MinWidth = 360f;
        private const float MaxWidth = 760f;
        private const float Margin = 24f;
        private const float LineH = 64f;
        private const float SubH = 30f;
        private const float TextLeft = 74f;      // 图标之后的缩进
        private const float TextRight = 22f;
        private const float Spacing = 8f;
        /// <summary>
        /// New items start this far above their slot and ease down. Leaving items drift up by
        /// LeaveRise while they fade.
        /// </summary>
        private const float EnterRise = 22f;
        private const float LeaveRise = 10f;
        private const float EnterTime = 0.24f;
        private const float MoveTime = 0.2f;

        /// <summary>
        /// The only host instance. It is created lazily by Host() and cleared in OnDestroy.
        /// </summary>
        private static Toast _host;
        private static bool _quitting;

        /// <summary>
        /// Runs at subsystem registration, before scenes load, so statics from an earlier play
        /// session in the editor do not persist when domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { _host = null; _quitting = false; TopInset = Margin; History.Clear(); }

        // ---------------- 外部入口 ----------------

        /// <summary>操作提示/警告/已就绪。按本地化 key 取文本。</summary>
        public static void Show(ToastKind kind, string key, params object[] args)
        {
            // Null or empty args use the overload without formatting arguments.
            string line = args != null && args.Length != 0 ? Locale.L(key, args) : Locale.L(key);
            ShowText(kind, line);
        }

        /// <summary>操作提示/警告/已就绪。行里可夹 <em>强调</em>(显示时染金)。</summary>
        public static void ShowText(ToastKind kind, string line, string sub = null)
        {
            // Counted: a merged repeat raises the displayed count.
            Put(kind, line, sub, true, null);
        }

        /// <summary>提示。相同 key 的提示合并为一条,不计数。</summary>
        public static void Hint(ToastKind kind, string key, params object[] args)
        {
            string line = args != null && args.Length != 0 ? Locale.L(key, args) : Locale.L(key);
            // The key is the merge key, so repeats merge even when the formatted text differs; the
            // newest text replaces the old. The count is not raised.
            Put(kind, line, null, false, key);
        }

        static void Put(ToastKind kind, string line, string sub, bool counted, string mergeKey)
        {
            // Empty lines are dropped before they reach History.
            if (string.IsNullOrEmpty(line)) return;
            line = Emphasis(line); sub = Emphasis(sub);
            // Recorded even when no host can be created, so History keeps lines that were never
            // displayed.
            History.Add((kind, line));
            Toast host = Host();
            if (host != null) host.Add(kind, line, sub, counted, mergeKey);
        }

        /// <summary>把 &lt;em&gt;X&lt;/em&gt; 染成金色。颜色只从 UiNodes.Gold 这一处定,防止各调用点各写各的。</summary>
        public static string Emphasis(string line) =>
            string.IsNullOrEmpty(line) || line.IndexOf("<em>", System.StringComparison.Ordinal) < 0
                ? line : line.Replace("<em>", EmOpen).Replace("</em>", "</color>");

        /// <summary>当前在屏的整行文本,最新的在前。供测试和复盘。</summary>
        public static List<string> Shown()
        {
            var list = new List<string>();
            if (_host == null) return list;
            // Falls back to the raw Line when the prefab has no Text node; in that case the repeat
            // count is not included.
            for (int i = _host._items.Count - 1; i >= 0; i--) list.Add(_host._items[i].Text != null ? _host._items[i].Text.text : _host._items[i].Line);
            return list;
        }

        /// <summary>读档/退出时清掉所有气泡,免得上一局的提示带进新局。</summary>
        public static void Clear()
        {
            if (_host == null) return;
            // Clears only what is on screen; History is kept.
            foreach (var it in _host._items) _host.Recycle(it);
            _host._items.Clear();
        }


        // ---------------- 实例 ----------------

        private readonly List<Item> _items = new();
        private readonly Stack<Item> _pool = new();

        /// <summary>自建宿主。从 VisualLibrary.ToastPanel 实例化;没有就说清楚缺什么。</summary>
        static Toast Host()
        {
            if (_host != null) return _host;
            // No host is created while the application is quitting or outside play mode, so no
            // objects are spawned during shutdown.
            if (_quitting || !Application.isPlaying) return null;
            VisualLibrary vl = VisualLibrary.LoadOrNull();
            GameObject pf = vl != null ? vl.ToastPanel : null;
            if (pf == null) { Debug.LogWarning("[G2] No toast prefab in VisualLibrary.ToastPanel (G2/Setup/Build UI Panels)"); return null; }
            var go = Instantiate(pf);
            go.name = "Toast";
            // The host survives scene loads, so notifications persist across scene changes.
            DontDestroyOnLoad(go);
            _host = go.AddComponent<Toast>();
            _host.Bind();
            return _host;
        }

        void Bind()
        {
            _canvas = (RectTransform)transform;
            _stack = transform.Find("Stack") as RectTransform;
            Transform tpl = _stack != null ? _stack.Find("Item") : null;
            // _template stays null, so Add ignores every call. The host still exists, so there is
            // no retry.
            if (_stack == null || tpl == null) { Debug.LogWarning("[UI] Toast.prefab: Stack / Item missing, toasts are not shown"); return; }
            var layout = _stack.GetComponent<LayoutGroup>();
            if (layout) layout.enabled = false;     // 位置由 LateUpdate 按入场/移动节奏给
            _template = tpl.gameObject;
            _template.SetActive(false);
        }

        void OnApplicationQuit() { _quitting = true; }
        void OnDestroy() { if (_host == this) _host = null; }

        RectTransform _canvas;
        RectTransform _stack;
        GameObject _template;


        void Add(ToastKind kind, string line, string sub, bool counted, string mergeKey)
        {
            // Without a template nothing can be built; see Bind.
            if (_template == null) return;
            float now = Time.unscaledTime;
            // 同一件事反复发生时合并计数,不挤掉较早的警告
            foreach (var it in _items)
            {
                // With a merge key, only items with the same key match. Without one, only keyless
                // items with identical text match, so a Hint never merges with a ShowText of the
                // same text.
                bool same = mergeKey != null ? it.MergeKey == mergeKey : it.MergeKey == null && it.Line == line;
                if (it.Kind == kind && same && (now - it.ShownAt) <= MergeSeconds)
                {
                    if (counted) it.Count++;
                    it.Line = line;
                    it.ShownAt = now;
                    // An item past fade-in goes back to Age = FadeIn, so it restarts its full hold
                    // at full alpha. An item still fading in keeps its progress. For example, Age
                    // 2.0 becomes 0.15.
                    it.Age = Mathf.Min(it.Age, FadeIn);     // 重新弹出,显示计数
                    // A merged item that had started leaving is pulled back to its slot.
                    if (it.Leaving) { it.Leaving = false; Glide(it, it.Slot, MoveTime, Ease.OutCubic); }
                    Fill(it);
                    if (it.Text != null) UiMotion.Punch(it.Text.transform, ref it.Jump);
                    return;
                }
            }
            // Oldest first: index 0 is the earliest added.
            while (_items.Count >= MaxShown) { Recycle(_items[0]); _items.RemoveAt(0); }

            Item item = _pool.Count > 0 ? _pool.Pop() : Make();
            item.Kind = kind;
            item.Line = line;
            item.SubLine = sub;
            item.Count = 1;
            item.MergeKey = mergeKey;
            item.Age = 0;
            item.Leaving = false;
            item.ShownAt = now;
            // NaN marks an item that has not been placed yet. The next LateUpdate assigns its slot
            // and plays the entry motion.
            item.Slot = float.NaN;      // 下面的行一落下就给出真实位置
            item.Hold = Mathf.Min(HoldMax, HoldBase + HoldPerChar * line.Length);
            item.Rect.gameObject.SetActive(true);
            // First in sibling order, so the newest item draws beneath older ones.
            item.Rect.SetAsFirstSibling();
            // Invisible until LateUpdate fades it in.
            item.Group.alpha = 0;
            Fill(item);
            _items.Add(item);
        }

        Item Make()
        {
            var go = Instantiate(_template, _stack, false);
            go.name = "Item";
            var it = new Item { Rect = (RectTransform)go.transform };
            // Anchored and pivoted at top centre, so slot y values are zero or negative, measured
            // down from the stack's top edge.
            it.Rect.pivot = it.Rect.anchorMin = it.Rect.anchorMax = new Vector2(0.5f, 1f);
            it.Group = go.GetComponent<CanvasGroup>();
            if (it.Group == null) it.Group = go.AddComponent<CanvasGroup>();
            // Toasts never block clicks or take focus.
            it.Group.blocksRaycasts = false;
            it.Group.interactable = false;
            it.Text = UiNodes.Text(go.transform, "Text");
            it.Sub = UiNodes.Text(go.transform, "Sub");
            return it;
        }

        void Recycle(Item it)
        {
            // Cancels running motions and undoes any punch scale, so a reused item starts clean.
            it.Move.TryCancel();
            it.Jump.TryCancel();
            if (it.Text != null) it.Text.transform.localScale = Vector3.one;
            it.Rect.gameObject.SetActive(false);
            _pool.Push(it);
        }

        // 把条目的纵向位置缓动到 y;简化动效时直接落位
        static void Glide(Item it, float y, float time, Ease ease)
        {
            it.Move.TryCancel();
            // In simplified motion the item jumps straight to y.
            if (UiMotion.Simple) { it.Y = y; return; }
            // The tween writes only Item.Y. LateUpdate copies Y into anchoredPosition.
            it.Move = LMotion.Create(it.Y, y, time).WithEase(ease).WithScheduler(UiMotion.Clock).Bind(it, (v, s) => s.Y = v);
        }

        void Fill(Item it)
        {
            // Once merged more than once, the line is wrapped in the localized repeat format with
            // its count.
            string shown = it.Count > 1 ? Locale.L("toast.repeat", it.Line, it.Count) : it.Line;
            UiNodes.SetText(it.Text, shown);
            UiNodes.Set(it.Sub, it.SubLine);
            Color accent = AccentOf(it.Kind);
            var acc = UiNodes.Img(it.Rect, "Accent");
            if (acc) acc.color = accent;
            var icon = it.Rect.Find("Icon");
            if (icon) foreach (Transform t in icon)
            {
                // Icon children are named after ToastKind members. Only the child matching this
                // item's kind is active.
                bool on = t.name == it.Kind.ToString();
                if (t.gameObject.activeSelf != on) t.gameObject.SetActive(on);
                // The Soon icon stays white; other icons take the accent colour.
                var img = t.GetComponent<Image>(); if (on && img) img.color = it.Kind == ToastKind.Soon ? Color.white : accent;
            }
            float w = MinWidth;
            // Example: preferred text width 300.4 rounds up to 301, then 301 + 74 + 22 = 397,
            // which exceeds 360. On a 700-wide canvas the cap is min(760, 652), so the width stays
            // 397.
            if (it.Text != null) w = Mathf.Max(w, Mathf.Ceil(it.Text.GetPreferredValues(shown).x) + TextLeft + TextRight);
            if (it.Sub != null && !string.IsNullOrEmpty(it.SubLine)) w = Mathf.Max(w, Mathf.Ceil(it.Sub.GetPreferredValues(it.SubLine).x) + TextLeft + TextRight);
            // A canvas narrower than 1 (not laid out yet) falls back to MaxWidth.
            float room = _canvas != null && _canvas.rect.width > 1 ? _canvas.rect.width - 48f : MaxWidth;
            var max = Mathf.Min(MaxWidth, room);
            w = Mathf.Min(w, max);
            // The height is 64, or 94 when a sub line is present.
            it.Rect.sizeDelta = new Vector2(w, LineH + (string.IsNullOrEmpty(it.SubLine) ? 0 : SubH));
        }

        public static Color AccentOf(ToastKind kind)
        {
            switch (kind)
            {
                case ToastKind.Success: return UiNodes.Good;
                case ToastKind.Warning: return WarningColor;
                case ToastKind.Soon: return SoonColor;
                // Info and any other kind use the blue accent.
                default: return InfoColor;
            }
        }

        void LateUpdate()
        {
            if (_stack == null) return;
            var vec = new Vector2(0, -TopInset);
            // Reapplied every frame so runtime changes to TopInset take effect.
            if (_stack.anchoredPosition != vec) _stack.anchoredPosition = vec;

            // Unscaled time keeps toasts timing out while the game's timescale is paused.
            float dt = Time.unscaledDeltaTime;
            // 先淡出/清理
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                var it = _items[i];
                it.Age += dt;
                float phase;
                // Example with Hold 2.5: at Age 0.075, phase = 0.5. At Age 2.8, phase = 1 − (2.8 −
                // 2.65) / 0.3 = 0.5. Phase reaches 0 at 2.95 s and the item is recycled.
                if (it.Age < FadeIn) phase = it.Age / FadeIn;
                else if (it.Age < FadeIn + it.Hold) phase = 1;
                else phase = 1 - (it.Age - FadeIn - it.Hold) / FadeOut;

                bool leaving = it.Age >= FadeIn + it.Hold;
                // Only on a change of leaving state, and only for items already placed. Leaving
                // drifts the item up over the fade-out; a merge that ends leaving eases it back to
                // its slot.
                if (leaving != it.Leaving && !float.IsNaN(it.Slot) && !UiMotion.Simple)
                    Glide(it, leaving ? it.Y + LeaveRise : it.Slot, leaving ? FadeOut : MoveTime, leaving ? Ease.OutQuad : Ease.OutCubic);
                it.Leaving = leaving;

                // Iterating backwards keeps RemoveAt safe inside the loop.
                if (phase <= 0) { Recycle(it); _items.RemoveAt(i); continue; }
                it.Group.alpha = Mathf.Clamp01(phase);
            }

            // 累加"目标位置",由 LMotion 驱动动画
            float slot = 0;
            // The newest item, at the end of the list, gets slot 0; each older item goes below by
            // the previous height plus spacing. Example: newest 64 tall, next at −72.
            for (int i = _items.Count - 1; i >= 0; i--)
            {
                var it = _items[i];
                float target = -slot;
                // First placement starts EnterRise above the target and overshoots in with
                // OutBack.
                if (float.IsNaN(it.Slot)) { it.Slot = target; it.Y = target + EnterRise; Glide(it, target, EnterTime, Ease.OutBack); }
                else if (!it.Leaving && !Mathf.Approximately(it.Slot, target)) { it.Slot = target; Glide(it, target, MoveTime, Ease.OutCubic); }
                var v = new Vector2(0, it.Y);
                if (it.Rect.anchoredPosition != v) it.Rect.anchoredPosition = v;
                slot += it.Rect.sizeDelta.y + Spacing;
            }
        }

        /// <summary>
        /// Pooled state for one notification: its views, text, merge data, timing and position.
        /// </summary>
        private sealed class Item
        {
            public RectTransform Rect;
            public CanvasGroup Group;
            public TMP_Text Text;
            public TMP_Text Sub;
            public ToastKind Kind;
            public string Line;
            public string SubLine;
            public string MergeKey;
            public int Count;
            /// <summary>
            /// Seconds since shown, rewound on merge. ShownAt is the unscaled time used for the
            /// merge window.
            /// </summary>
            public float Age;
            public float Hold;
            public float ShownAt;
            public bool Leaving;
            /// <summary>
            /// Slot is the target y and Y is the current animated y; NaN in Slot means not yet
            /// placed.
            /// </summary>
            public float Slot;
            public float Y;
            public MotionHandle Move;
            public MotionHandle Jump;
        }
    }
}
