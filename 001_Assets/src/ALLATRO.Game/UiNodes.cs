using LitMotion;
using LitMotion.Extensions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ALLATRO.Game {
/// <summary>
/// The screen language's parts, with one value for each chrome color, the text and icon
/// sizes, and the shared helpers that decorate, fill and find the UI nodes.
/// </summary>
public static class UiNodes {
  public static readonly Color PanelBg = new Color32(28, 30, 36, 247);
  public static readonly Color Divider = new Color32(62, 66, 78, 255);
  public static readonly Color Slate = new Color32(54, 58, 70, 255);
  public static readonly Color Gold = new Color32(250, 194, 26, 255);
  public static readonly Color TitleGold = new Color(0.98f, 0.76f, 0.10f);
  public static readonly Color HintColor = new Color(0.68f, 0.70f, 0.76f);
  public static readonly Color LabelLight = new Color(0.94f, 0.95f, 0.97f);
  public static readonly Color LabelDark = new Color(0.07f, 0.07f, 0.09f);
  public static readonly Color Good = new Color(0.55f, 0.95f, 0.60f);
  public static readonly Color Bad = new Color(1f, 0.45f, 0.40f);

  public const float TitleSize = 32f;
  public const float BodySize = 26f;
  public const float SmallSize = 20f;

  public const float FeatureIcon = 64f;
  public const float ButtonIcon = 32f;
  public const float BadgeSize = 30f;

  // ---- The one definition of each button state ------------------------------------------

  /// <summary>The single main-button treatment; call whenever a main button is decorated.</summary>
  public static void SetMain(Button b) {
    if (b == null) return;
    var img = b.targetGraphic as Image;
    if (img != null && img.color != Gold) img.color = Gold;
    var label = b.GetComponentInChildren<TMP_Text>(true);
    if (label != null) { label.color = LabelDark; label.fontStyle = FontStyles.Bold; }
    // The Glyph child is optional; without it only the label is recolored.
    var glyph = b.transform.Find("Glyph") != null ? b.transform.Find("Glyph").GetComponent<TMP_Text>() : null;
    if (glyph != null) glyph.color = LabelDark;
    // The main button always has its edge effect off, unlike a selected choice.
    SetEdge(img, false);
  }

  /// <summary>The side buttons show whether they are usable: when not, their texts and
  /// their Picture/Icon images are dimmed and the button is not interactable.</summary>
  public static void SetUsable(Button b, bool usable) {
    if (b == null) return;
    if (b.interactable != usable) b.interactable = usable;
    const float usableAlpha = 1f, disabledAlpha = 0.4f;
    float alpha = usable ? usableAlpha : disabledAlpha;
    foreach (var t in b.GetComponentsInChildren<TMP_Text>(true))
      if (!Mathf.Approximately(t.alpha, alpha)) t.alpha = alpha;
    foreach (var art in b.GetComponentsInChildren<Image>(true)) {
      // Only images named Picture or Icon dim; other child images keep their alpha.
      if (art == b.targetGraphic) continue; // the frame keeps its own color
      if (art.name != "Picture" && art.name != "Icon") continue;
      var c = art.color;
      if (!Mathf.Approximately(c.a, alpha)) { c.a = alpha; art.color = c; }
    }
  }

  public static TMP_Text Text(Transform root, string path) {
    var t = root != null ? root.Find(path) : null;
    return t != null ? t.GetComponent<TMP_Text>() : null;
  }

  public static Image Img(Transform root, string path) {
    var t = root != null ? root.Find(path) : null;
    return t != null ? t.GetComponent<Image>() : null;
  }

  /// <summary>
  /// Sets the text and hides the element when there is nothing to say.
  /// </summary>
  public static void Set(TMP_Text t, string s) {
    if (t == null) return;
    // Null is stored as empty, and the text is assigned only when it differs.
    if (t.text != (s ?? "")) t.text = s ?? "";
    // Null or empty text hides the element; any other text shows it again.
    var a = !string.IsNullOrEmpty(s);
    if (t.gameObject.activeSelf != a) t.gameObject.SetActive(a);
  }

  public static void SetText(TMP_Text t, string s) {
    if (t != null && t.text != (s ?? "")) t.text = s ?? "";
  }

  public static void Show(Component c, bool on) {
    if (c != null) Show(c.gameObject, on);
  }

  /// <summary>Shows or hides with the popup motion: showing enters; hiding plays the exit
  /// and deactivates when it ends (unless it is showing again meanwhile).</summary>
  public static void Show(GameObject go, bool on) {
    if (go == null) return;
    if (go.activeSelf != on) {
      // When Leave reports the exit is playing, the object stays active here and the motion ends
      // it; otherwise it is switched off at once.
      if (!on && go.TryGetComponent(out UiPop pop) && pop.Leave()) return;
      go.SetActive(on);
    } else if (on && UiPop.LeavingCount > 0 && go.TryGetComponent(out UiPop back) && back.IsLeaving) {
      back.Enter(); // came back before its exit finished: back to neutral
    }
  }

  public static void OnClick(Button b, Action action) {
    if (b == null) return;
    b.navigation = new Navigation { mode = Navigation.Mode.None }; // Space/Enter must not trigger it too from the hotkeys
    b.onClick.AddListener(() => {
      // A null action still clears the selection.
      action?.Invoke();
      // The EventSystem otherwise keeps the last-clicked control SELECTED: the next
      // Space/Enter would press it again.
      if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
    });
  }

  public static void OnChange(Slider s, Action<float> changed) {
    if (s == null) return;
    s.navigation = new Navigation { mode = Navigation.Mode.None };
    s.onValueChanged.AddListener(v => changed?.Invoke(v));
  }

  // ---- UI infrastructure (merged copies collapse to one) ---------------------------------

  /// <summary>
  /// The UI requires exactly one EventSystem. When none exists, one is created with the
  /// new Input System's UI input module; an existing one is kept.
  /// </summary>
  public static void EnsureEventSystem() {
    var es = EventSystem.current != null ? EventSystem.current : Object.FindAnyObjectByType<EventSystem>();
    if (es == null) {
      // Created with the Input System's UI module; an existing EventSystem keeps its own module.
      var go = new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));
      es = go.GetComponent<EventSystem>();
    }
    // Hotkeys only: the input module's navigation would fight them.
    es.sendNavigationEvents = false;
  }

  public static bool PointerOverUi =>
    EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();

  /// <summary>The shared choice state: a gold button when selected, the neutral slate
  /// when not, with the text inverting (dark on gold, light on the slate).
  /// Every choice widget decorates through this one definition.</summary>
  public static void SetChoice(Button b, bool selected) {
    if (b == null) return;
    if (b.targetGraphic is Image img) {
      var c = selected ? Gold : Slate;
      if (img.color != c) img.color = c;
    }
    var label = b.GetComponentInChildren<TMP_Text>(true);
    if (label != null) {
      var c = selected ? LabelDark : LabelLight;
      if (label.color != c) label.color = c;
      var style = selected ? FontStyles.Bold : FontStyles.Normal;
      if (label.fontStyle != style) label.fontStyle = style;
    }
    SetEdge(b.targetGraphic as Image, selected);
  }

  /// <summary>Switches the graphic's "UIEffect" component on or off.</summary>
  public static void SetEdge(Graphic g, bool on) {
    if (g == null) return;
    // Looked up by type name, so this compiles without that type; a graphic without the component
    // is left unchanged.
    if (g.GetComponent("UIEffect") is Behaviour fx && fx.enabled != on) fx.enabled = on;
  }

  /// <summary>
  /// The one hint format every interactable carries: "Label (Key)", localized.
  /// </summary>
  public static string Hint(string label, string key) => Locale.L("common.key_hint", label, key);

  /// <summary>Game time as a clock: minutes and seconds, partial seconds rounded up.</summary>
  public static string Clock(float seconds) {
    // Rounded up, then clamped at zero. For example, 61.2 gives 62, shown as "1:02"; negative
    // times show "0:00".
    var whole = Mathf.Max(0, Mathf.CeilToInt(seconds));
    return (whole / 60).ToString(CultureInfo.InvariantCulture) + ":" + (whole % 60).ToString("00", CultureInfo.InvariantCulture);
  }

  /// <summary>
  /// Contract binding: a screen's UI subtree, with every missing node collected and
  /// reported through ONE <see cref="Finder.Report"/> call, so a missing node is visible
  /// in the log instead of silently staying blank.
  /// </summary>
  public sealed class Finder {
    readonly Transform _root;
    readonly string _what;
    readonly List<string> _missing = new List<string>();

    public Finder(Transform root, string what) {
      _root = root;
      _what = what;
    }

    /// <summary>Every node of the contract that was not found under the screen root.</summary>
    public IReadOnlyList<string> Missing => _missing;

    /// <summary>
    /// The node at the path, or null, collecting the path into <see cref="Missing"/> when the
    /// node is not there.
    /// </summary>
    public Transform Node(string path) {
      var t = _root != null ? _root.Find(path) : null;
      if (t == null) _missing.Add(path);
      return t;
    }

    /// <summary>
    /// The component at the path. When the node exists but LACKS its component, that too is
    /// collected ("path (no Image)").
    /// </summary>
    public T Get<T>(string path) where T : Component {
      var t = Node(path);
      // A missing node is collected once, by Node, and not again as a missing component.
      if (t == null) return null;
      var c = t.GetComponent<T>();
      if (c == null) _missing.Add(path + " (no " + typeof(T).Name + ")");
      return c;
    }

    public TMP_Text Text(string path) => Get<TMP_Text>(path);
    public Image Image(string path) => Get<Image>(path);
    public Button Button(string path) => Get<Button>(path);

    /// <summary>The node at the path as a RectTransform (bar pieces, content boxes).</summary>
    public RectTransform Rect(string path) => Node(path) as RectTransform;

    /// <summary>One log call for the whole screen: the missing-node contract (hierarchy edited by hand).</summary>
    public void Report() {
      // Silent when nothing is missing. The list is never cleared, so a later Report repeats
      // earlier entries.
      if (_missing.Count > 0)
        Debug.LogWarning("[UI] " + _what + ": " + _missing.Count + " node(s) of the contract missing, those parts are not shown: " + string.Join(", ", _missing));
    }
  }

  /// <summary>
  /// A grid that puts all active cells in one row when the widest label plus padding fits
  /// every cell, and otherwise falls back to a fixed column count; the cell width then fills
  /// the grid. Recomputed only when the width or the labels' texts change.
  /// </summary>
  public sealed class FlowGrid {
    readonly GridLayoutGroup _grid;
    readonly int _fallback;
    readonly float _padding;
    readonly List<TMP_Text> _labels = new List<TMP_Text>();
    float _width = -1f;
    int _textHash;

    public FlowGrid(GridLayoutGroup grid, int fallback, float labelPadding = 28f) {
      _grid = grid;
      // At least 1, so the column count is never zero and the cell division is safe.
      _fallback = Mathf.Max(1, fallback);
      _padding = labelPadding;
    }

    public GridLayoutGroup Grid => _grid;

    public void Update() {
      if (_grid == null) return;
      var rt = (RectTransform)_grid.transform;
      var w = rt.rect.width;
      _labels.Clear();
      var hash = 17;
      foreach (Transform c in rt)
        if (c.gameObject.activeSelf) { var l = c.GetComponentInChildren<TMP_Text>(true); _labels.Add(l); unchecked { hash = hash * 31 + (l != null && l.text != null ? l.text.GetHashCode() : 0); } }
      if (Mathf.Approximately(w, _width) && hash == _textHash) return;
      // Stored before the empty and zero-width early return, so such a grid is not measured again
      // until its width or texts change.
      _width = w; _textHash = hash;
      var n = _labels.Count;
      if (n == 0 || w <= 1f) return;
      float maxW = 0f;
      foreach (var l in _labels) if (l != null) maxW = Mathf.Max(maxW, l.GetPreferredValues(l.text).x);
      var spacing = _grid.spacing.x;
      // One row only when every cell fits its widest label plus padding. For example, 4 labels
      // with a widest of 100, padding 28 and spacing 10 need 128*4 + 30 = 542, so a 600-wide grid
      // gets 4 columns; at 500 it falls back to at most the fallback count.
      int cols = (maxW + _padding) * n + spacing * (n - 1) <= w ? n : Mathf.Min(_fallback, n);
      _grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
      _grid.constraintCount = cols;
      // The cells split the width left after spacing. For example, (600 - 3*10) / 4 = 142.5 floors
      // to 142; with 2 columns at 500 it is (500 - 10) / 2 = 245.
      var cell = Mathf.Floor((w - spacing * (cols - 1)) / cols);
      // A width of 1 or less keeps the previous cell size instead of collapsing the cells.
      if (cell > 1f) _grid.cellSize = new Vector2(cell, _grid.cellSize.y);
    }
  }

  /// <summary>
  /// The key labels of a screen ("Undo (Z)"): every label whose TEXT starts with '@' carries
  /// the i18n key, optionally followed by '|' and the key spelling, registered ONCE here;
  /// <see cref="Refresh"/> rewrites them when the language changes.
  /// </summary>
  public sealed class KeyLabels {
    readonly List<(TMP_Text label, string key, string specKey)> _labels = new List<(TMP_Text, string, string)>();
    int _revision = -1;

    public KeyLabels(Transform root) {
      if (root == null) return;
      foreach (var t in root.GetComponentsInChildren<TMP_Text>(true)) {
        // A lone "@" is ignored. "@a.b|Z" gives key "a.b" and key spelling "Z"; a spelling that
        // itself starts with '@' is localized as a key.
        if (t.text is { Length: >= 2 } && t.text[0] == '@') {
          var raw = t.text.Substring(1);
          var bar = raw.IndexOf('|');
          _labels.Add(bar < 0 ? (t, raw, null)
            : ((TMP_Text label, string key, string specKey))(t, raw.Substring(0, bar), raw.Substring(bar + 1)));
        }
      }
    }

    public int Count => _labels.Count;

    public void Refresh() {
      // Starts at -1, so the first call rewrites the labels unless Revision is -1; after that,
      // only a changed Revision rewrites them.
      if (_revision == Locale.Revision) return;
      _revision = Locale.Revision;
      foreach (var (label, key, specKey) in _labels) {
        // Labels destroyed since registration are skipped.
        if (label == null) continue;
        var txt = Locale.L(DebugTools.Text(key));
        if (specKey != null) txt = Hint(txt, specKey.StartsWith("@") ? Locale.L(specKey.Substring(1)) : specKey);
        label.text = txt;
      }
    }
  }
}
}
