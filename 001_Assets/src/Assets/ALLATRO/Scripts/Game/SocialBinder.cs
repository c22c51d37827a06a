/*
 * Builds and drives the social panel, which has a leaderboard page and a friends page, both
 * rendered from a SocialController's state. Create instantiates the prefab, and the constructor
 * resolves nodes by path, hides the two row templates and wires buttons to controller calls. Apply
 * then re-renders whichever page the controller has open. Row clones are grown on demand and
 * reused. Their click handlers capture a slot index and read parallel name lists at click time, so
 * each handler opens whatever name the last render put in its slot. Dispose releases the
 * controller and dismisses the panel.
 */
using System.Collections.Generic;
using System.Globalization;
using ALLATRO.Sim.Collection;
using ALLATRO.Sim.Transport;
using LitMotion;
using LitMotion.Extensions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ALLATRO.Game
{
    /// <summary>
    /// UI shell for the social area — a leaderboard board and a friends list. The panel is
    /// instantiated from VisualLibrary.SocialPanel; the binder renders the controller's state.
    ///
    /// Nodes
    /// <para>Social/Box/Head/Back · Tabs/Board, Tabs/Friends. Board: Metrics/*, Scopes/*, Caption,
    /// Header (Rank/Name/Value/Tie), Scroll/Viewport/Content/Row (template — hidden at runtime,
    /// cloned per row; clone names Row00..), Me, Empty.
    ///
    /// Friends: Follow/Input, Follow/Add, Count, Scroll/Viewport/Content/Friend (template; clone
    /// names Friend00.. with Unfollow, Name, Dot, Avatar and Place children), Empty.</para>
    ///
    /// Behaviour
    /// <para>On your own board the metric tabs are disabled and each row shows the metric's name.
    /// On the global board your own row is highlighted in the list, or shown in the "me" footer
    /// when it is not listed. The follow input clears once the controller has taken a follow.</para>
    /// </summary>
    public sealed class SocialBinder : System.IDisposable
    {
        /// <summary>Creates the panel from VisualLibrary.SocialPanel.</summary>
        public static SocialBinder Create(Transform parent, SocialController controller)
        {
            // Returns null after a warning when the library, its prefab or the controller is
            // missing, so callers must check the result before use.
            var lib = VisualLibrary.LoadOrNull();
            var prefab = lib != null ? lib.SocialPanel : null;
            if (prefab == null || controller == null)
            {
                Debug.LogWarning("[G2] No social panel prefab in VisualLibrary.SocialPanel (G2/Setup/Build UI Panels)");
                return null;
            }
            // Passing false for worldPositionStays makes the panel take the parent's layout space
            // instead of keeping the prefab's world placement.
            var go = Object.Instantiate(prefab, parent, false);
            go.name = "SocialPanel";
            return new SocialBinder(go, controller);
        }

        public SocialController Controller { get; }

        public GameObject Root => _root;

        private readonly GameObject _root;
        private readonly UiNodes.KeyLabels _keyLabels;
        private readonly Button _back, _tabBoard, _tabFriends, _add;
        /// <summary>
        /// Index-aligned with Metrics. A slot stays null when its node is not found, and every
        /// later use checks for null or goes through UiNodes.
        /// </summary>
        private readonly Button[] _metrics = new Button[Metrics.Length];
        private readonly Button[] _scopes = new Button[2];
        private readonly GameObject _board, _friends;
        private readonly TMP_Text _caption, _boardEmpty, _count, _friendsEmpty;
        private readonly Transform _header, _me, _rowTemplate, _friendTemplate;
        /// <summary>
        /// _rows and _rowNames are kept parallel. _rowNames[i] is the name a click on row i opens,
        /// or null when the row is hidden or shown on your own board.
        /// </summary>
        private readonly List<Transform> _rows = new List<Transform>();
        private readonly List<Transform> _friendRows = new List<Transform>();
        /// <summary>
        /// Rebuilt on every friends render with one entry per live row, so slot i always matches
        /// friend row i.
        /// </summary>
        private readonly List<string> _friendNames = new List<string>();
        private readonly List<string> _rowNames = new List<string>();
        private readonly TMP_InputField _input;
        private readonly RectTransform _box;
        /// <summary>
        /// Width the prefab was authored at, captured once. FitBox shrinks the box below it but
        /// never grows it past it.
        /// </summary>
        private readonly float _boxWidth;
        /// <summary>
        /// Last FollowsTaken value seen. A change means the controller accepted a follow, which is
        /// the cue to clear the input.
        /// </summary>
        private int _followsSeen;
        /// <summary>
        /// Name currently shown in the footer, or null while it is hidden. The footer's click
        /// handlers read it at click time.
        /// </summary>
        private string _meName;

        /// <summary>Nodes not found in the prefab — reported once at creation.</summary>
        public IReadOnlyList<string> MissingNodes { get; }

        private SocialBinder(GameObject root, SocialController controller)
        {
            _root = root;
            Controller = controller;
            var find = new UiNodes.Finder(root.transform, "Social.prefab");

            _box = find.Node("Social/Box") as RectTransform;
            // Without a RectTransform box the width stays 0, and FitBox returns early because _box
            // is null.
            if (_box != null) _boxWidth = _box.sizeDelta.x;
            _back = find.Button("Social/Box/Head/Back");
            _tabBoard = find.Button("Social/Box/Tabs/Board");
            _tabFriends = find.Button("Social/Box/Tabs/Friends");
            _board = find.Node("Social/Box/Board")?.gameObject;
            _friends = find.Node("Social/Box/Friends")?.gameObject;
            // Node names come from the enum values' ToString, so the button under
            // "Metrics/Completion" maps to LeaderboardMetric.Completion.
            for (var i = 0; i < Metrics.Length; i++) _metrics[i] = find.Button("Social/Box/Board/Metrics/" + Metrics[i]);
            for (var i = 0; i < Scopes.Length; i++) _scopes[i] = find.Button("Social/Box/Board/Scopes/" + Scopes[i]);
            _caption = find.Text("Social/Box/Board/Caption");
            _header = find.Node("Social/Box/Board/Header");
            _rowTemplate = find.Node("Social/Box/Board/Scroll/Viewport/Content/Row");
            _me = find.Node("Social/Box/Board/Me");
            _boardEmpty = find.Text("Social/Box/Board/Empty");
            _input = find.Get<TMP_InputField>("Social/Box/Friends/Follow/Input");
            _add = find.Button("Social/Box/Friends/Follow/Add");
            _count = find.Text("Social/Box/Friends/Count");
            _friendTemplate = find.Node("Social/Box/Friends/Scroll/Viewport/Content/Friend");
            _friendsEmpty = find.Text("Social/Box/Friends/Empty");

            // The templates stay inactive as sources for Instantiate. Clones are activated per row
            // by UiNodes.Show.
            if (_rowTemplate != null) _rowTemplate.gameObject.SetActive(false);
            if (_friendTemplate != null) _friendTemplate.gameObject.SetActive(false);
            // Your own footer row: its name and avatar open its card.
            if (_me != null)
            {
                // ClickName ignores null, so clicking the footer while it is hidden or empty does
                // nothing.
                Clickable(UiNodes.Text(_me, "Name"), () => ClickName(_meName));
                ClickableAvatar(_me, () => ClickName(_meName));
            }

            // Back is read at click time, so the host can assign it after construction.
            UiNodes.OnClick(_back, () => Back?.Invoke());
            UiNodes.OnClick(_tabBoard, () => controller.Open(SocialController.Page.Board));
            UiNodes.OnClick(_tabFriends, () => controller.Open(SocialController.Page.Friends));
            for (var i = 0; i < Metrics.Length; i++)
            {
                // Copied into a per-iteration local because the for-loop variable is shared across
                // iterations. Capturing Metrics[i] directly would make every lambda see the final
                // index.
                var m = Metrics[i];
                UiNodes.OnClick(_metrics[i], () => controller.ShowMetric(m));
            }
            for (var i = 0; i < Scopes.Length; i++)
            {
                var s = Scopes[i];
                UiNodes.OnClick(_scopes[i], () => controller.ShowScope(s));
            }
            UiNodes.OnClick(_add, SubmitFollow);
            // Pressing Enter in the field submits the follow just like the Add button.
            if (_input != null) _input.onSubmit.AddListener(_ => SubmitFollow());
            find.Report();
            // Report logs the missing paths once; the same list stays available to callers here.
            MissingNodes = find.Missing;
            _keyLabels = new UiNodes.KeyLabels(root.transform);
            UiNodes.EnsureEventSystem();
            // Starting from the controller's current count means follows taken before this binder
            // existed don't clear the input on the first render.
            _followsSeen = controller.FollowsTaken;
        }

        /// <summary>Where Back and Escape lead — the host owns the destination.</summary>
        public System.Action Back;
        /// <summary>Raised with a row's name when its name or avatar is clicked.</summary>
        public System.Action<string> NameClicked;

        public bool Visible => _root != null && _root.activeSelf;

        /// <summary>The panel's own dim: see-through or opaque.</summary>
        public void SetBackdrop(bool opaque)
        {
            // "Dim" is looked up as a direct child on every call. Without it, or without its
            // Image, the call does nothing.
            var dim = _root != null ? _root.transform.Find("Dim") : null;
            var image = dim != null ? dim.GetComponent<Image>() : null;
            if (image != null) image.color = opaque ? OpaqueDim : ClearDim;
        }

        public void Show(bool on)
        {
            // Only toggles on a real change, so calling Show repeatedly with the same value costs
            // nothing.
            if (_root != null && _root.activeSelf != on) _root.SetActive(on);
        }

        /// <summary>Escape policy: go back — unless the follow input is focused.</summary>
        public void Escape()
        {
            // While the follow field has focus, Escape leaves the panel open instead of leaving
            // mid-typing.
            if (_input != null && _input.isFocused) return;
            Back?.Invoke();
        }

        /// <summary>Test/harness seam — drive the follow input like typing did.</summary>
        public void TypeFollow(string text) { if (_input != null) _input.text = text; }
        /// <summary>
        /// Sends the raw field text. The field is cleared later, by ApplyFriends, and only once the
        /// controller reports a new follow.
        /// </summary>
        public void SubmitFollow() { if (_input != null) Controller.Follow(_input.text); }
        public void ClickUnfollow(int index)
        {
            // The index refers to _friendNames as of the last friends render. An out-of-range
            // index is ignored.
            if (index >= 0 && index < _friendNames.Count) Controller.Unfollow(_friendNames[index]);
        }

        /// <summary>Re-renders from the controller's current state.</summary>
        public void Apply()
        {
            // A hidden panel is not rendered, so call Apply after Show(true) to catch up with any
            // state changed meanwhile.
            if (_root == null || !_root.activeSelf) return;
            _keyLabels.Refresh();
            FitBox();
            var c = Controller;
            var board = c.Current == SocialController.Page.Board;
            UiNodes.SetChoice(_tabBoard, board);
            UiNodes.SetChoice(_tabFriends, !board);
            UiNodes.Show(_board, board);
            UiNodes.Show(_friends, !board);
            // Only the open page is filled. The other keeps its last contents until it is opened
            // and Apply runs again.
            if (board) ApplyBoard(c); else ApplyFriends(c);
        }

        /// <summary>The box holds its outer margin on any screen.</summary>
        private void FitBox()
        {
            var frame = _box != null ? _box.parent as RectTransform : null;
            if (frame == null) return;
            // Keeps 24 units of margin on each side. For example, an authored width of 720 in a
            // 600-wide frame becomes 552, while a 900-wide frame keeps 720.
            var width = Mathf.Min(_boxWidth, frame.rect.width - 48f);
            // Approximately avoids rewriting sizeDelta, and dirtying layout, on every Apply when
            // nothing changed.
            if (!Mathf.Approximately(_box.sizeDelta.x, width)) _box.sizeDelta = new Vector2(width, _box.sizeDelta.y);
        }

        private void ApplyBoard(SocialController c)
        {
            for (var i = 0; i < Metrics.Length; i++)
            {
                // On your own board no metric shows as chosen and all tabs are disabled, because
                // that board lists every metric as its own row.
                UiNodes.SetChoice(_metrics[i], c.Metric == Metrics[i] && c.Scope != LeaderboardScope.Self);
                if (_metrics[i] != null) _metrics[i].interactable = c.Scope != LeaderboardScope.Self;
            }
            for (var i = 0; i < Scopes.Length; i++) UiNodes.SetChoice(_scopes[i], c.Scope == Scopes[i]);

            var mine = c.Scope == LeaderboardScope.Self;
            if (_header != null)
            {
                UiNodes.SetText(UiNodes.Text(_header, "Rank"), Locale.L("social.col_rank"));
                UiNodes.SetText(UiNodes.Text(_header, "Name"), Locale.L(mine ? "social.col_board" : "social.col_name"));
                // Your own board uses generic column heads. Other boards use heads specific to the
                // chosen metric.
                UiNodes.SetText(UiNodes.Text(_header, "Value"), mine ? Locale.L("social.col_value") : ValueHead(c.Metric));
                UiNodes.SetText(UiNodes.Text(_header, "Tie"), mine ? Locale.L("social.col_tie") : TieHead(c.Metric));
            }

            var page = c.Board;
            // Your name is taken from page.Me when present, else from GameSettings.PlayerName.
            // Rows are matched to it by exact name to pick the highlight.
            var mineName = page?.Me != null ? page.Me.Name : GameSettings.PlayerName;
            var count = page != null ? page.Rows.Count : 0;
            if (_rowTemplate != null)
            {
                // Clones only grow, up to the largest row count seen, and are never destroyed.
                // Surplus clones are hidden by the loop below.
                while (_rows.Count < count)
                {
                    var go = Object.Instantiate(_rowTemplate.gameObject, _rowTemplate.parent, false);
                    // Two-digit invariant suffix, so the third clone is named "Row02".
                    go.name = "Row" + _rows.Count.ToString("00", CultureInfo.InvariantCulture);
                    // Captured before Add, so the handler's index is this clone's slot. The bounds
                    // check and ClickName's null check make clicks on unnamed slots no-ops.
                    var index = _rows.Count;
                    Clickable(UiNodes.Text(go.transform, "Name"), () =>
                    {
                        if (index < _rowNames.Count) ClickName(_rowNames[index]);
                    });
                    ClickableAvatar(go.transform, () =>
                    {
                        if (index < _rowNames.Count) ClickName(_rowNames[index]);
                    });
                    _rows.Add(go.transform);
                    // An empty placeholder keeps _rowNames the same length as _rows. It is
                    // overwritten in the loop below.
                    _rowNames.Add("");
                }
                for (var i = 0; i < _rows.Count; i++)
                {
                    var live = i < count;
                    UiNodes.Show(_rows[i].gameObject, live);
                    // On your own board, mine is true for every row, so all rows are highlighted,
                    // and self makes each row show the metric's name instead of a player.
                    if (live) FillRow(_rows[i], page.Rows[i], mine, mine || page.Rows[i].Name == mineName, c.Client);
                    // Your own board is your own account — nothing to open it with.
                    _rowNames[i] = live && !mine ? page.Rows[i].Name : null;
                    // Underline also sets raycastTarget, so a name takes pointer events only while
                    // it is a live link with a NameClicked handler attached.
                    Underline(UiNodes.Text(_rows[i], "Name"), live && !mine && NameClicked != null);
                }
            }

            // The footer appears only on the global board, and only when your entry exists but
            // none of the listed rows carries your name.
            var meVisible = page != null && page.Scope == LeaderboardScope.Global &&
                            page.Me != null && !Listed(page, page.Me.Name);
            if (_me != null)
            {
                UiNodes.Show(_me.gameObject, meVisible);
                // With self false and mine true, the footer is highlighted and shows your name and
                // avatar.
                if (meVisible) FillRow(_me, page.Me, false, true, c.Client);
                _meName = meVisible ? page.Me.Name : null;
                Underline(UiNodes.Text(_me, "Name"), meVisible && NameClicked != null);
            }

            string caption;
            // With no page yet, the caption shows a loading text while the controller is waiting,
            // and is blank otherwise.
            if (page == null) caption = c.Waiting ? Locale.L("social.loading") : "";
            else if (page.Scope == LeaderboardScope.Global)
                caption = page.Me != null && page.Me.Rank > 0
                    ? Locale.L("social.caption_global", page.Me.Rank, page.Total)
                    : Locale.L("social.caption_global_unranked", page.Total);
            else if (page.Scope == LeaderboardScope.Friends)
                caption = Locale.L("social.caption_friends", System.Math.Max(0, count - 1), page.Total);
            else caption = Locale.L("social.caption_self", page.Total);
            UiNodes.Set(_caption, caption);

            var empty = "";
            // No rows at all gives a scope-specific message. A friends board holding only your own
            // row also gets the friends message.
            if (page != null && count == 0)
                empty = Locale.L(page.Scope == LeaderboardScope.Global ? "social.empty_global"
                    : page.Scope == LeaderboardScope.Self ? "social.empty_self" : "social.empty_friends_board");
            else if (page != null && page.Scope == LeaderboardScope.Friends && count <= 1)
                empty = Locale.L("social.empty_friends_board"); // just your own row — no one followed yet
            UiNodes.Set(_boardEmpty, empty);
        }

        /// <summary>Raises NameClicked for a non-empty name.</summary>
        private void ClickName(string name)
        {
            // Null and empty names are dropped, which covers both the "" placeholders and the null
            // slots on your own board.
            if (!string.IsNullOrEmpty(name)) NameClicked?.Invoke(name);
        }

        /// <summary>Makes one text element tappable with a transition-less button. One button
        /// per row, added once.</summary>
        private static void Clickable(TMP_Text name, System.Action click)
        {
            if (name == null) return;
            name.raycastTarget = true;
            // Adds a new Button on every call. The callers run this once per clone or footer at
            // creation, so each name text gets exactly one.
            var b = name.gameObject.AddComponent<Button>();
            b.transition = Selectable.Transition.None;
            b.targetGraphic = name;
            UiNodes.OnClick(b, click);
        }

        /// <summary>The avatar is a named link too — invisible button over it, same handler.</summary>
        private static void ClickableAvatar(Transform row, System.Action click)
        {
            var avatar = row.Find("Avatar");
            // Only avatars carrying an AvatarImage become links. A fully transparent Image gives
            // the button a raycast target without drawing anything.
            if (avatar == null || avatar.GetComponent<AvatarImage>() == null) return;
            var image = avatar.gameObject.GetComponent<Image>();
            if (image == null) image = avatar.gameObject.AddComponent<Image>();
            image.color = Color.clear;
            image.raycastTarget = true;
            var b = avatar.gameObject.GetComponent<Button>();
            if (b == null) b = avatar.gameObject.AddComponent<Button>();
            b.transition = Selectable.Transition.None;
            b.targetGraphic = image;
            UiNodes.OnClick(b, click);
        }

        private static void Underline(TMP_Text name, bool on)
        {
            if (name == null) return;
            // Flips only the Underline bit and keeps other style bits. For example, Bold|Underline
            // turned off becomes Bold.
            var style = on ? name.fontStyle | FontStyles.Underline : name.fontStyle & ~FontStyles.Underline;
            if (name.fontStyle != style) name.fontStyle = style;
            // Keeps hit-testing tied to the underline, so a name that isn't a link doesn't take
            // pointer events.
            if (name.raycastTarget != on) name.raycastTarget = on;
        }

        private static bool Listed(LeaderboardPage page, string name)
        {
            // Linear scan by exact name that stops at the first match. It is used only to decide
            // whether the footer is needed.
            foreach (var r in page.Rows) if (r.Name == name) return true;
            return false;
        }

        private static readonly Color MineRow = new Color(0.98f, 0.76f, 0.10f, 0.22f);
        private static readonly Color PlainRow = new Color(1f, 1f, 1f, 0.04f);

        /// <summary>The metric tabs, in button order.</summary>
        private static readonly LeaderboardMetric[] Metrics =
            { LeaderboardMetric.Completion, LeaderboardMetric.Rarity, LeaderboardMetric.Hands };
        private static readonly LeaderboardScope[] Scopes = { LeaderboardScope.Global, LeaderboardScope.Friends };

        /// <summary>
        /// ClearDim lets the scene show through at 55% black. OpaqueDim hides it completely.
        /// </summary>
        private static readonly Color ClearDim = new Color(0f, 0f, 0f, 0.55f);
        private static readonly Color OpaqueDim = new Color(0.072f, 0.077f, 0.095f, 1f);

        private static void FillRow(Transform row, LeaderboardRow r, bool self, bool mine, MatchClient link)
        {
            var bg = row.GetComponent<Image>();
            // Uses the row's own Image as its background, else the Image on a child named "Bg".
            // With neither, the row just keeps its colour.
            if (bg == null) { var plate = row.Find("Bg"); bg = plate != null ? plate.GetComponent<Image>() : null; }
            if (bg != null)
            {
                var color = mine ? MineRow : PlainRow;
                if (bg.color != color) bg.color = color;
            }
            // A rank of zero or less is shown as a dash instead of a number.
            UiNodes.SetText(UiNodes.Text(row, "Rank"), r.Rank > 0 ? r.Rank.ToString(CultureInfo.InvariantCulture) : "—");
            var avatar = row.Find("Avatar")?.GetComponent<AvatarImage>();
            if (avatar != null)
            {
                // Rows on your own board are metrics, not players, so the avatar is cleared.
                if (self) avatar.Clear();
                else avatar.Show(AvatarId.Of(r.Name, r.LookHash), link);
            }
            var name = UiNodes.Text(row, "Name");
            UiNodes.SetText(name, self ? MetricName(r.Metric) : r.Name);
            if (name != null)
            {
                // Sets Bold or Normal for the highlight but keeps whatever Underline bit is
                // present, so this doesn't undo the link styling.
                var style = (mine ? FontStyles.Bold : FontStyles.Normal) | (name.fontStyle & FontStyles.Underline);
                if (name.fontStyle != style) name.fontStyle = style;
            }
            UiNodes.SetText(UiNodes.Text(row, "Value"), ValueText(r.Metric, r.Value));
            UiNodes.SetText(UiNodes.Text(row, "Tie"), TieText(r.Metric, r.Tie));
        }

        /// <summary>Locale key suffix for one metric.</summary>
        private static string Key(LeaderboardMetric m)
        {
            // Any metric not listed, including ones added later, falls back to the completion
            // keys.
            switch (m)
            {
                case LeaderboardMetric.Rarity: return "rarity";
                case LeaderboardMetric.Captures: return "captures";
                case LeaderboardMetric.Hands: return "hands";
                default: return "completion";
            }
        }

        /// <summary>The metric's name — shown in place of a player name on your own board.</summary>
        public static string MetricName(LeaderboardMetric m) => Locale.L("social.metric_" + Key(m));

        private static string ValueHead(LeaderboardMetric m) => Locale.L("social.value_head_" + Key(m));
        private static string TieHead(LeaderboardMetric m) => Locale.L("social.tie_head_" + Key(m));

        /// <summary>
        /// The number is passed to Locale.L as a format argument, so the locale string decides how
        /// it is written.
        /// </summary>
        public static string ValueText(LeaderboardMetric m, int value) => Locale.L("social.value_" + Key(m), value);
        public static string TieText(LeaderboardMetric m, int tie) => Locale.L("social.tie_" + Key(m), tie);

        private void ApplyFriends(SocialController c)
        {
            // FollowsTaken changed since the last render, so a follow was accepted and the typed
            // name is cleared.
            if (c.FollowsTaken != _followsSeen)
            {
                _followsSeen = c.FollowsTaken;
                if (_input != null) _input.text = "";
            }
            var friends = c.Friends;
            var count = friends != null ? friends.Entries.Count : 0;
            // Shows the followed count against FriendsList.MaxFollows. A missing list counts as 0.
            UiNodes.Set(_count, Locale.L("social.follow_count", count, FriendsList.MaxFollows));

            // Cleared first and then added to in row order for live rows only, so _friendNames[i]
            // lines up with row i.
            _friendNames.Clear();
            if (_friendTemplate != null)
            {
                while (_friendRows.Count < count)
                {
                    // Captured before the clone is added, so Unfollow, name and avatar clicks all
                    // resolve through this slot's current entry.
                    var index = _friendRows.Count;
                    var go = Object.Instantiate(_friendTemplate.gameObject, _friendTemplate.parent, false);
                    go.name = "Friend" + index.ToString("00", CultureInfo.InvariantCulture);
                    var unfollow = go.transform.Find("Unfollow");
                    UiNodes.OnClick(unfollow != null ? unfollow.GetComponent<Button>() : null,
                        () => ClickUnfollow(index));
                    Clickable(UiNodes.Text(go.transform, "Name"), () =>
                    {
                        if (index < _friendNames.Count) ClickName(_friendNames[index]);
                    });
                    ClickableAvatar(go.transform, () =>
                    {
                        if (index < _friendNames.Count) ClickName(_friendNames[index]);
                    });
                    _friendRows.Add(go.transform);
                }
                for (var i = 0; i < _friendRows.Count; i++)
                {
                    var live = i < count;
                    UiNodes.Show(_friendRows[i].gameObject, live);
                    if (!live) continue;
                    var entry = friends.Entries[i];
                    _friendNames.Add(entry.Name);
                    var dot = UiNodes.Text(_friendRows[i], "Dot");
                    if (dot != null)
                    {
                        // The online dot is tinted with UiNodes.Good when the friend is online,
                        // else with the hint colour. It is only assigned on a change.
                        var tint = entry.Online ? UiNodes.Good : UiNodes.HintColor;
                        if (dot.color != tint) dot.color = tint;
                    }
                    var avatar = _friendRows[i].Find("Avatar")?.GetComponent<AvatarImage>();
                    if (avatar != null) avatar.Show(AvatarId.Of(entry.Name, entry.LookHash), c.Client);
                    UiNodes.SetText(UiNodes.Text(_friendRows[i], "Name"), entry.Name);
                    // Friend names are links whenever a NameClicked handler is attached. There is
                    // no own-board exception here.
                    Underline(UiNodes.Text(_friendRows[i], "Name"), NameClicked != null);
                    UiNodes.SetText(UiNodes.Text(_friendRows[i], "Place"), PlaceText(entry));
                }
            }
            // The empty message appears only when a list has loaded and is empty. While no list
            // exists the text stays blank.
            UiNodes.Set(_friendsEmpty, friends != null && count == 0 ? Locale.L("social.empty_friends") : "");
        }

        public static string PlaceText(FriendEntry e)
        {
            switch (e.Place)
            {
                // An on-card friend's place includes the card, formatted through
                // MatchView.SignText.
                case FriendPlace.OnCard: return Locale.L("social.place_card", MatchView.SignText(e.Card.ToString()));
                case FriendPlace.InLobby: return Locale.L("social.place_lobby");
                default: return Locale.L("social.place_offline");
            }
        }

        public void Dispose()
        {
            // Releases the controller first, then hands the root and box to UiMotion to dismiss.
            Controller.Release();
            UiMotion.Dismiss(_root, _box);
        }
    }
}
