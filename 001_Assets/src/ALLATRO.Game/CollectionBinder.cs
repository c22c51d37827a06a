/*
 * Builds the collection board from a prefab and keeps it in step with a CollectionController.
 * Create instantiates the prefab, and the constructor finds the named child nodes and clones
 * fourteen achievement badges and three fuse buttons from hidden templates. It also wires their
 * clicks so that each click only forwards a request to the controller. Apply is then called
 * repeatedly with a HudModel; it rewrites the texts, badge colors, fuse rows and button states
 * from the controller's current state, and re-runs the layout whenever the screen size changes.
 * Fuse-row buttons are created lazily, reused, and hidden when there are fewer fusable entries
 * than rows.
 */
using System;
using System.Collections.Generic;
using ALLATRO.Sim;
using ALLATRO.Sim.Collection;
using LitMotion;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ALLATRO.Game
{
    /// <summary>The collection website (G2_CollectionWebsite_Spec.md).</summary>
    public sealed class CollectionBinder
    {
        /// <summary>
        /// Path prefix for every node inside the scrolling content, joined with each relative name
        /// in the constructor.
        /// </summary>
        private const string C = "Panel/Scroll/Viewport/Content/";
        private readonly GameObject _root;
        private readonly RectTransform _panel;
        private readonly RectTransform _top;
        private readonly RectTransform _sync;
        private readonly TMP_Text _line, _link, _banner, _syncText;
        private readonly TMP_Text _progress, _copies;
        private readonly TMP_Text _achTitle, _achLine, _fuseNone, _hint, _name, _counts, _missing, _message;
        private readonly Button _enter;
        private readonly Transform _fuseListTemplate, _fuseTemplate;
        private readonly GridLayoutGroup _achGrid;
        /// <summary>
        /// Largest side of a square badge cell; FitAchievements shrinks cells below this when the
        /// grid is too narrow to hold a full row.
        /// </summary>
        private const float AchievementCell = 50;
        private readonly UiNodes.KeyLabels _keyLabels;
        /// <summary>
        /// The sync text's authored color, restored by Apply whenever the desync tint no longer
        /// applies.
        /// </summary>
        private readonly Color _syncColor;
        /// <summary>
        /// Grows to the largest number of fusable entries seen and never shrinks; rows past the
        /// current count are hidden.
        /// </summary>
        private readonly List<Button> _fuseList = new List<Button>();
        /// <summary>
        /// Button g turns a copy of grade g into grade g + 1, so grades 0 to 2 each have a button
        /// and grade 3 has none.
        /// </summary>
        private readonly Button[] _fuses = new Button[3];
        /// <summary>
        /// Entry i belongs to achievement flag 1 &lt;&lt; i, the same mapping Apply uses.
        /// </summary>
        private readonly List<(Image badge, Image icon, RectTransform rect)> _achievements =
            new List<(Image badge, Image icon, RectTransform rect)>();

        public CollectionController Controller { get; }
        public GameObject Root => _root;

        /// Missing author nodes, for the validator and the console (spec §2.5).
        public IReadOnlyList<string> MissingNodes { get; }

        /// <summary>
        /// Screen size the layout was last applied for; -1 makes the first Apply run ApplyLayout.
        /// </summary>
        private int _layoutW = -1, _layoutH = -1;

        /// <summary>
        /// Called when this board is used as the pause menu (spec §4.5): the
        /// Enter button becomes "to title" and quits the run to the lobby.
        /// </summary>
        public Action ToLobby;

        /// <summary>
        /// Returns null without instantiating anything when either argument is null, so callers
        /// must check the result.
        /// </summary>
        public static CollectionBinder Create(GameObject prefab, Transform parent, CollectionController controller)
        {
            if (prefab == null || controller == null) return null;
            var go = UnityEngine.Object.Instantiate(prefab, parent, false);
            go.name = "CollectionPanel";
            return new CollectionBinder(go, controller);
        }

        /// <summary>
        /// Node lookups, cloning and wiring happen here in that order; Report and Missing are read
        /// only after every lookup, so MissingNodes lists every path that failed.
        /// </summary>
        private CollectionBinder(GameObject root, CollectionController controller)
        {
            _root = root;
            Controller = controller;
            var f = new UiNodes.Finder(root.transform, "Collection.prefab");
            _top = f.Rect("Top");
            _sync = f.Rect("Sync");
            _panel = f.Rect("Panel");
            _line = f.Text("Top/Line");
            _link = f.Text("Top/Link");
            _banner = f.Text("Top/Banner");
            _syncText = f.Text("Sync/Text");
            _progress = f.Text(C + "Progress");
            _copies = f.Text(C + "Copies");
            _achTitle = f.Text(C + "AchTitle");
            _achLine = f.Text(C + "AchLine");
            _fuseNone = f.Text(C + "FuseNone");
            _fuseListTemplate = f.Node(C + "FuseList/Fuse");
            _hint = f.Text(C + "Selected/Hint");
            _name = f.Text(C + "Selected/Name");
            _counts = f.Text(C + "Selected/Counts");
            _missing = f.Text(C + "Selected/Missing");
            _fuseTemplate = f.Node(C + "Selected/Fuses/Fuse");
            _message = f.Text(C + "Message");
            _enter = f.Button(C + "Enter");
            // ToLobby is read when the button is clicked, so assigning it after construction
            // switches the button into its pause-menu role.
            UiNodes.OnClick(_enter, () =>
            {
                if (ToLobby != null) ToLobby();
                else controller.RequestEnterWorld();
            });

            // Achievements are buttons: clicking pins one (spec §4.4).
            _achGrid = f.Get<GridLayoutGroup>(C + "Achievements");
            var template = f.Node(C + "Achievements/Achievement");
            // Stops at once if the template is missing, leaving no badges. bit copies i because
            // every lambda would otherwise share the one loop variable and see its final value.
            for (int i = 0; i < 14 && template != null; i++)
            {
                int bit = i;
                var go = UnityEngine.Object.Instantiate(template.gameObject, template.parent, false);
                go.name = "Achievement" + i;
                go.SetActive(true);
                UiNodes.OnClick(go.GetComponent<Button>(), () => Controller.TogglePin(bit));
                var icon = UiNodes.Img(go.transform, "Icon");
                if (icon != null) icon.sprite = IconSprite(bit);
                _achievements.Add((go.GetComponent<Image>(), icon, (RectTransform)go.transform));
            }
            // Hiding the template after cloning keeps it from showing as a fifteenth badge beside
            // the activated clones.
            if (template != null) template.gameObject.SetActive(false);

            // The clones are not activated here; Apply shows each one only when its fuse is
            // possible.
            for (int g = 0; g < _fuses.Length && _fuseTemplate != null; g++)
            {
                int grade = g;
                var go = UnityEngine.Object.Instantiate(_fuseTemplate.gameObject, _fuseTemplate.parent, false);
                go.name = "Fuse" + g;
                _fuses[g] = go.GetComponent<Button>();
                UiNodes.OnClick(_fuses[g], () =>
                {
                    // Clicks with nothing selected are ignored.
                    if (Controller.Selected != null)
                        Controller.RequestFuse(Controller.Selected.Value, (MaterialGrade)grade);
                });
            }
            if (_fuseTemplate != null) _fuseTemplate.gameObject.SetActive(false);
            if (_fuseListTemplate != null) _fuseListTemplate.gameObject.SetActive(false);

            f.Report();
            MissingNodes = f.Missing;
            // Captured before any Apply can tint the text; white is used when the node is missing.
            _syncColor = _syncText != null ? _syncText.color : Color.white;
            _keyLabels = new UiNodes.KeyLabels(root.transform);
            UiNodes.EnsureEventSystem();
        }

        /// <summary>
        /// Badge fills: Pinned outranks the earned state, and NotYet covers both ready and unearned
        /// badges.
        /// </summary>
        private static readonly Color Earned = new Color32(62, 66, 82, 255);
        private static readonly Color NotYet = new Color32(36, 38, 46, 255);
        private static readonly Color Pinned = new Color32(110, 88, 26, 255);

        /// <summary>Achievement glyphs: generated once per bit and shared, so
        /// re-building the board never orphans a texture (spec §13.2).</summary>
        private static readonly Dictionary<int, Sprite> Sprites = new Dictionary<int, Sprite>();

        /// <summary>
        /// Caches one sprite per bit. A null entry fails the s != null test, so a bit whose icon
        /// came back null is tried again on the next call. The sprite pivots at its centre at 100
        /// pixels per unit.
        /// </summary>
        private static Sprite IconSprite(int bit)
        {
            if (Sprites.TryGetValue(bit, out var s) && s != null) return s;
            var tex = CollectionController.AchievementIcon(bit);
            s = tex != null ? Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height),
                                            new Vector2(0.5f, 0.5f), 100) : null;
            Sprites[bit] = s;
            return s;
        }

        private static string L(string key) { return Locale.L(key); }
        private static string L(string key, params object[] args) { return Locale.L(key, args); }

        /// <summary>Refreshes a button's child caption (the label lives there, not on the button).</summary>
        private static void Label(Button b, string text)
        {
            // Passing true also finds captions on inactive children.
            if (b != null) UiNodes.SetText(b.GetComponentInChildren<TMP_Text>(true), text);
        }

        public void Apply(HudModel hud)
        {
            // Reads the controller's state and writes it into every node that was found; missing
            // nodes are skipped by the UiNodes helpers.
            if (_root == null || Controller == null) return;
            _keyLabels.Refresh();
            // A sideways phone after the board is already showing.
            if (Screen.width != _layoutW || Screen.height != _layoutH) ApplyLayout();
            var c = Controller;
            var p = c.Progress;
            var book = c.Book;

            UiNodes.Set(_line, L("collection.room_line"));
            // The note and sub-note are joined by three spaces, and newlines in the sub-note
            // become spaces so the line stays single; it is empty when there is no hud or no note.
            UiNodes.Set(_link, hud != null && hud.LinkNote != null
                ? hud.LinkNote + (hud.LinkNoteSub != null ? "   " + hud.LinkNoteSub.Replace('\n', ' ') : "")
                : "");
            UiNodes.Set(_banner, hud != null && hud.Banner != null
                ? hud.Banner + (hud.BannerNote != null ? "   " + hud.BannerNote : "") : "");
            // The sync line.
            if (_syncText != null && hud != null)
            {
                UiNodes.Set(_syncText, HudBinder.SyncText(hud));
                // Tinted with the bad color on desync, otherwise returned to the captured authored
                // color.
                _syncText.color = hud.Desync ? UiNodes.Bad : _syncColor;
            }
            UiNodes.Set(_progress, L("collection.progress", p.DistinctCards, p.CardPercent,
                                     p.DistinctFigurines, p.FigurinePercent));
            // Copies per grade (spec §4.3).
            UiNodes.Set(_copies, L("collection.copies", CollectionController.GradesText(p.CardsPerGrade),
                                   CollectionController.GradesText(p.FigurinesPerGrade)));

            // The badges: an earned one is filled, an available one has an edge,
            // the pinned one is set apart (spec §4.4 / §9.3).
            var earned = c.Stamped;
            var avail = c.Satisfied;
            // hovered stays -1 unless the pointer is over a badge; with no mouse the pointer sits
            // at (-1, -1), off screen, so no badge matches.
            int earnedCount = 0, hovered = -1;
            var mouse = Mouse.current;
            Vector2 pointer = mouse != null ? mouse.position.ReadValue() : new Vector2(-1, -1);
            for (int i = 0; i < _achievements.Count; i++)
            {
                // Badge i maps to flag 1 << i; for example, i = 3 tests the value 8.
                var bit = (Achievement)(1 << i);
                bool got = (earned & bit) != 0;
                // Ready means satisfied but not yet stamped.
                bool ready = !got && (avail & bit) != 0;
                // The title count includes ready badges as well as stamped ones.
                if (got || ready) earnedCount++;
                var entry = _achievements[i];
                var img = entry.badge;
                var icon = entry.icon;
                var rect = entry.rect;
                if (img != null)
                {
                    // The color is assigned only when it differs from the current one.
                    var wanted = i == c.PinnedAchievement ? Pinned : got ? Earned : NotYet;
                    if (img.color != wanted) img.color = wanted;
                    UiNodes.SetEdge(img, ready);
                }
                if (icon != null)
                    icon.color = got ? Color.white : ready ? new Color(1, 1, 1, 0.7f)
                                                            : new Color(0.62f, 0.64f, 0.7f, 0.35f);
                // A null camera treats the point as plain screen space; inactive badges are
                // skipped so a hidden badge is never reported as hovered.
                if (rect != null && rect.gameObject.activeInHierarchy
                    && RectTransformUtility.RectangleContainsScreenPoint(rect, pointer, null))
                    hovered = i;
            }
            FitAchievements();
            UiNodes.Set(_achTitle, "<b>" + L("collection.achievements", earnedCount, 14) + "</b>");
            // A hovered badge's line takes precedence over the pinned one.
            UiNodes.Set(_achLine, c.AchievementLine(hovered >= 0 ? hovered : c.PinnedAchievement));

            // Fusions (spec §6): one row per fusable copy, fuse buttons
            // for the selected one.
            var fuses = c.Fusable;
            UiNodes.Show(_fuseNone, fuses.Count == 0);
            // index is fixed when the row is created, so each row always selects the entry at its
            // own position.
            while (_fuseList.Count < fuses.Count && _fuseListTemplate != null)
            {
                int index = _fuseList.Count;
                var go = UnityEngine.Object.Instantiate(_fuseListTemplate.gameObject,
                                                        _fuseListTemplate.parent, false);
                go.name = "Fuse" + index;
                var b = go.GetComponent<Button>();
                UiNodes.OnClick(b, () =>
                {
                    // The list is read again at click time and bounds-checked because it may have
                    // shrunk since this row was built.
                    if (index < Controller.Fusable.Count)
                        Controller.Select(Controller.Fusable[index].Item1);
                });
                _fuseList.Add(b);
            }
            for (int i = 0; i < _fuseList.Count; i++)
            {
                bool shown = i < fuses.Count;
                UiNodes.Show(_fuseList[i], shown);
                if (!shown) continue;
                var (item, grade, count) = fuses[i];
                // Example: an item fusable from grade 0 with count 3 reads as the fuse_row text
                // for grades 0 to 1, followed by the fuse_times text for 3.
                Label(_fuseList[i], L("collection.fuse_row", CollectionController.NameOf(item),
                                      CollectionController.GradeLabel((int)grade),
                                      CollectionController.GradeLabel((int)grade + 1))
                    + (count > 1 ? "   " + L("collection.fuse_times", count) : ""));
                // The row matching the current selection is marked as chosen.
                UiNodes.SetChoice(_fuseList[i], c.Selected.HasValue && c.Selected.Value.Equals(item));
            }

            // The selected subject on the right half (spec §9.2). Nothing selected
            // says so plainly (spec §13.4).
            var sel = c.Selected;
            UiNodes.Show(_hint, sel == null);
            if (sel != null)
            {
                var item = sel.Value;
                UiNodes.Set(_name, "<b>" + CollectionController.NameOf(item) + "</b>");
                // Copies are counted for all four grades even though only three fuse buttons
                // exist.
                var counts = new int[4];
                for (int g = 0; g < counts.Length; g++)
                    counts[g] = book.CopiesOf(item, (MaterialGrade)g);
                UiNodes.Set(_counts, CollectionController.GradesText(counts));
                // The where-from text appears only when no copy of any grade is owned.
                UiNodes.Set(_missing, book.CopiesOf(item) == 0
                    ? L("collection.not_collected", c.WhereFrom(item)) : "");
                // Fuse buttons stay visible whenever Fusion.CanFuse allows it, but they can be
                // clicked only in the lobby with no fuse pending and no world entry under way.
                bool fusable = c.InLobby && !c.AwaitingFuse && !c.Entering;
                for (int g = 0; g < _fuses.Length; g++)
                {
                    bool can = Fusion.CanFuse(book, item, (MaterialGrade)g);
                    UiNodes.Show(_fuses[g], can);
                    if (!can || _fuses[g] == null) continue;
                    // Caption only.
                    Label(_fuses[g], L("collection.fuse",
                                       CollectionController.GradeLabel(g), CollectionController.GradeLabel(g + 1)));
                    _fuses[g].interactable = fusable;
                }
            }
            else
            {
                UiNodes.Set(_name, "");
                UiNodes.Set(_counts, "");
                UiNodes.Set(_missing, "");
                // With no selection, all fuse buttons are hidden.
                foreach (var b in _fuses) UiNodes.Show(b, false);
            }
            UiNodes.Set(_message, c.AwaitingFuse ? L("collection.fusing") : "");
            if (_enter != null)
            {
                // Caption priority: the pause role first, then entering, then the plain enter
                // caption.
                Label(_enter, ToLobby != null ? L("pause.to_title")
                            : c.Entering ? L("collection.entering") : L("collection.enter"));
                // In the pause role the button is always clickable.
                _enter.interactable = ToLobby != null || (c.InLobby && !c.Entering);
            }
        }

        /// <summary>
        /// Sits the board clear of the phone HUD. In portrait the panel
        /// fills the screen width below the bars; in landscape it takes the
        /// right-hand column and the bars end where it begins.
        /// </summary>
        private void ApplyLayout()
        {
            // Recording the size first keeps Apply from calling this again until the screen
            // changes.
            _layoutW = Screen.width;
            _layoutH = Screen.height;
            bool portrait = Screen.height > Screen.width;
            // Portrait: the bars sit across the top and above the panel's band.
            // Landscape: the bars cross the top only, ending at the panel edge.
            float width = portrait ? 1f : 1f - CollectionController.PanelWidth / Mathf.Max(1f, Screen.width);
            // In portrait the panel fills the bottom 45% and the sync bar sits on its top edge.
            float barBottom = portrait ? 0.45f : 0f;
            Anchor(_panel, portrait ? new Vector2(0f, 0f) : new Vector2(width, 0f),
                           portrait ? new Vector2(1f, barBottom) : new Vector2(1f, 1f));
            // Only the horizontal offsets are zeroed, so the bar heights authored in the prefab
            // are kept.
            if (_top != null) { _top.anchorMin = new Vector2(0f, 1f); _top.anchorMax = new Vector2(width, 1f); _top.offsetMin = new Vector2(0f, _top.offsetMin.y); _top.offsetMax = new Vector2(0f, _top.offsetMax.y); }
            if (_sync != null) { _sync.anchorMin = new Vector2(0f, barBottom); _sync.anchorMax = new Vector2(width, barBottom); _sync.offsetMin = new Vector2(0f, _sync.offsetMin.y); _sync.offsetMax = new Vector2(0f, _sync.offsetMax.y); }
        }

        /// <summary>
        /// Sizes the badges to the grid's own width, so the grid always fits
        /// the board. Height follows from constraintCount, so the square cell
        /// only has to follow the width.
        /// </summary>
        private void FitAchievements()
        {
            if (_achGrid == null) return;
            float width = ((RectTransform)_achGrid.transform).rect.width;
            // A width of 1 or less means layout has not run yet, and the cells are left as they
            // are.
            if (width <= 1f) return;
            int columns = Mathf.Max(1, _achGrid.constraintCount);
            // Example: width 300, spacing 10 and 7 columns give floor((300 - 60) / 7) = 34, and
            // min(50, 34) = 34.
            float cell = Mathf.Min(AchievementCell,
                                   Mathf.Floor((width - _achGrid.spacing.x * (columns - 1)) / columns));
            if (!Mathf.Approximately(_achGrid.cellSize.x, cell))
                _achGrid.cellSize = new Vector2(cell, cell);
        }

        private static void Anchor(RectTransform rt, Vector2 min, Vector2 max)
        {
            if (rt == null) return;
            rt.anchorMin = min;
            rt.anchorMax = max;
            // Zero offsets make the rect exactly fill its anchor area.
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        public void Dispose()
        {
            // The root is not destroyed here; it is passed to UiMotion.Dismiss with no callback.
            UiMotion.Dismiss(_root, null);
        }
    }
}
