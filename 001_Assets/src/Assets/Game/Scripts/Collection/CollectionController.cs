/*
 * Runs the collection room from the match client's collection snapshot. Each frame, Update polls
 * the client's update and fuse-answer counters: a new snapshot recomputes progress, refreshes the
 * room and rebuilds the list of fusable items, and a new fuse answer becomes a timed message, a
 * sound and a toast. Mouse clicks pick items in the room's scene through the main camera, and
 * Escape clears the pick. Fuse and enter-world requests reach the client only while it is in the
 * lobby, and a pending fuse blocks another until an answer arrives. OnGUI draws an IMGUI strip and
 * side panel from the same state, shown only when DebugGui is set.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using ALLATRO.Sim;
using ALLATRO.Sim.Collection;
using ALLATRO.Sim.Transport;

namespace ALLATRO.Game {
    /// <summary>
    /// The collection room: the record of everything you have collected, what fusing
    /// costs, and the way into the world.
    ///
    /// Its collection arrives with one authoritative snapshot, and what you do here goes
    /// back to the server: a fuse is an intent, the snapshot answers it, and which
    /// achievements the book has earned is decided there. The windows read that
    /// snapshot — they do not keep score.
    /// </summary>
    public sealed class CollectionController : MonoBehaviour {
        /// <summary>
        /// Seconds a successful fuse answer stays in the panel; a refused one uses the shorter
        /// FailureSeconds, and Update picks between them when the answer lands.
        /// </summary>
        const float MessageSeconds = 2f;
        const float FailureSeconds = 1.2f;

        [System.NonSerialized] public MatchView View;
        [System.NonSerialized] public CollectionRoom Room;

        CollectionSnapshot _snapshot;
        Progress _progress;
        FuseResult? _lastResult;
        float _messageUntil;
        bool _messageFailed;
        /// <summary>
        /// Last client.CollectionUpdates value applied. Together with the null-snapshot check, the
        /// -1 start makes the first Update always load a snapshot.
        /// </summary>
        int _seenUpdates = -1;
        /// <summary>
        /// -1 means no fuse is pending; otherwise it holds the FuseAnswers count at the moment of
        /// asking. Only its sign is read, by AwaitingFuse and RequestFuse.
        /// </summary>
        int _fuseAsked = -1;
        /// <summary>
        /// -1 until the first Update, which adopts the client's current FuseAnswers as a baseline
        /// so answers counted before this component ran raise no message.
        /// </summary>
        int _answersSeen = -1;
        /// <summary>
        /// Hovered icon index, written only on Repaint events and read on the next GUI pass; -1
        /// when the pointer is over no tile.
        /// </summary>
        int _iconHover = -1;
        int _iconPinned = -1;
        Vector2 _scroll;

        GUIStyle _text, _title, _small, _top, _good, _bad, _banner;
        /// <summary>
        /// One white pixel shared by every instance, created lazily by DrawSolid and tinted per
        /// draw.
        /// </summary>
        static Texture2D _white;

        const int IconColumns = 7;
        const float IconCell = 48f;
        /// <summary>
        /// Filled once by Icon with all fourteen lookups; a slot that loaded null stays null.
        /// </summary>
        static Texture2D[] _icons;

        /// <summary>How wide the panel is: fixed on a wide window, a band of it on a narrow one.</summary>
        public static float PanelWidth => Mathf.Min(360f, Screen.width * 0.45f);

        /// <summary>How many snapshots have reached us — the window is always the server's last word.</summary>
        public int SnapshotsShown { get; private set; }
        /// <summary>
        /// Stays non-null after the message expires; MessageShowing adds the time check.
        /// </summary>
        public string LastMessage => _lastResult == null ? null : Describe(_lastResult.Value);
        public bool AwaitingFuse => _fuseAsked >= 0;
        public bool Entering { get; private set; }

        /// <summary>
        /// Null while View is unset, so every entry point checks Client before use.
        /// </summary>
        MatchClient Client => View == null ? null : View.Client;
        public CollectionSnapshot Snapshot => _snapshot;
        /// <summary>
        /// Before the first snapshot this is the progress of an empty book, so readers never see
        /// null.
        /// </summary>
        public Progress Progress => _progress ?? Progress.Of(new CollectionBook(), null);
        public CollectionBook Book => _snapshot != null && _snapshot.Book != null ? _snapshot.Book : new CollectionBook();

        /// <summary>What can be fused right now: item, lower grade, and how many sets.</summary>
        readonly List<(CollectionItem Item, MaterialGrade Grade, int Sets)> _fusable =
            new List<(CollectionItem, MaterialGrade, int)>();
        /// <summary>
        /// The same list object, cleared and refilled by RefreshFusable on each new snapshot.
        /// </summary>
        public IReadOnlyList<(CollectionItem Item, MaterialGrade Grade, int Sets)> Fusable => _fusable;

        /// <summary>Achievements the server has recorded on this collection.</summary>
        public Achievement Stamped => _snapshot == null ? (Achievement)0 : _snapshot.Achievements;

        /// <summary>Achievements this book would earn now.</summary>
        public Achievement Satisfied => _progress == null ? (Achievement)0 : _progress.Achievements;

        public CollectionItem? Selected => Room == null ? (CollectionItem?)null : Room.Selected;
        public bool InLobby => Client != null && Client.InLobby;
        public bool MessageShowing => LastMessage != null && Time.unscaledTime < _messageUntil;
        public bool MessageFailed => _messageFailed;
        /// <summary>Which achievement's icon is open, by bit index; -1 shows the hint instead.</summary>
        public int PinnedAchievement => _iconPinned;

        /// <summary>Opens an achievement's icon; choosing the open one again closes it.</summary>
        public void TogglePin(int bitIndex) => _iconPinned = _iconPinned == bitIndex ? -1 : bitIndex;

        /// <summary>That achievement's icon, or null where its art has not been drawn.</summary>
        public static Texture2D AchievementIcon(int bitIndex) => Icon(bitIndex);
        /// <summary>
        /// The clamp keeps the lookup in range: grade 7 labels as grade 3 and grade -1 as grade 0.
        /// </summary>
        public static string GradeLabel(int grade) => Locale.L("grade." + CollectionRoom.GradeNames[Mathf.Clamp(grade, 0, 3)]);

        /// <summary>One achievement's name and what earns it, for its window.</summary>
        public static string AchievementLabel(int bitIndex) => Locale.L("ach." + ((Achievement)(1 << bitIndex)).ToString().ToLowerInvariant());
        /// <summary>
        /// Same key as AchievementLabel with ".cond" added, so both lines stay keyed to the flag's
        /// lowercased enum name.
        /// </summary>
        public static string AchievementCondition(int bitIndex) =>
            Locale.L("ach." + ((Achievement)(1 << bitIndex)).ToString().ToLowerInvariant() + ".cond");

        /// <summary>Both sides of one achievement, for the line under the panel's icons.</summary>
        public string AchievementLine(int bitIndex) {
            // A negative index means nothing is hovered or pinned, so the hint text shows instead
            // of an achievement.
            if (bitIndex < 0) return Locale.L("collection.ach_hint");
            var bit = (Achievement)(1 << bitIndex);
            bool earned = (Stamped & bit) != 0;
            // Ready means the current book satisfies the achievement but the server has not
            // stamped it. A stamped bit reads as earned even if the book no longer satisfies it.
            bool ready = !earned && (Satisfied & bit) != 0;
            string state = Locale.L(earned ? "collection.ach_earned" : ready ? "collection.ach_ready" : "collection.ach_notyet");
            var line = Locale.L("collection.ach_line", AchievementLabel(bitIndex), AchievementCondition(bitIndex), state);
            string unlocks = UnlocksLine(bit);
            // UnlocksLine returns an empty string rather than null, so the length test decides
            // whether a second line is added.
            return unlocks.Length > 0 ? line + "\n" + unlocks : line;
        }

        /// <summary>
        /// The reward this achievement opens, spelled as a sentence — nothing when it opens none.
        /// Read from the reward catalogue.
        /// </summary>
        public static string UnlocksLine(Achievement bit) {
            var labels = new List<string>();
            // Matches by exact flag equality, so only rewards tied to this single achievement are
            // listed; several matches are joined with " · ".
            foreach (var reward in AchievementCache.Rewards.Rewards)
                if (reward.Achievement == bit) labels.Add(AchievementCache.RewardLabel(reward));
            return labels.Count > 0 ? Locale.L("collection.ach_unlocks", string.Join(" · ", labels)) : "";
        }

        /// <summary>
        /// Expects at least four counts, one per grade; a shorter array throws.
        /// </summary>
        public static string GradesText(int[] per) =>
            Locale.L("collection.grades", per[0], per[1], per[2], per[3]);

        void Update() {
            var client = Client;
            if (client == null || Room == null) return;

            // Reloads when the counter moved or nothing is loaded yet. A null client collection
            // becomes an empty snapshot, so later code can dereference _snapshot freely.
            if (client.CollectionUpdates != _seenUpdates || _snapshot == null) {
                _seenUpdates = client.CollectionUpdates;
                _snapshot = client.Collection ?? CollectionSnapshot.Empty();
                // Progress is derived once per snapshot rather than per frame; the panel and the
                // achievement lines read this cached copy.
                _progress = _snapshot.ToProgress();
                Room.Show(_snapshot);
                RefreshFusable();
                SnapshotsShown++;
            }

            // First-frame baseline, so only answers that arrive after this point raise a message.
            if (_answersSeen < 0) _answersSeen = client.FuseAnswers;
            if (client.FuseAnswers > _answersSeen) {
                _answersSeen = client.FuseAnswers;
                // Clearing the pending marker lets RequestFuse accept the next fuse and re-enables
                // the panel's fuse buttons.
                _fuseAsked = -1;
                // A missing result is treated as InvalidItem, so it reads as a failure and plays
                // the failure sound.
                var result = client.LastFuseResult ?? FuseResult.InvalidItem;
                _messageFailed = result != FuseResult.Fused;
                _lastResult = result;
                // Unscaled time keeps the message timing correct even when the time scale is zero.
                _messageUntil = Time.unscaledTime + (_messageFailed ? FailureSeconds : MessageSeconds);
                if (View.Sfx != null) View.Sfx.Play(_messageFailed ? "fuse_fail" : "fuse_ok", 1f);
                // Failures get the red toast too, so a refused fuse is hard to miss.
                Toast.ShowText(_messageFailed ? ToastKind.Warning : ToastKind.Success, Describe(result));
            }

            var mouse = Mouse.current;
            if (mouse != null && mouse.leftButton.wasPressedThisFrame) {
                var pos = mouse.position.ReadValue();
                var cam = Camera.main;
                // Clicks over UI nodes are ignored. With the debug panel on, so is the panel's
                // band: on a 1280-pixel-wide screen PanelWidth is 360, so clicks at x ≥ 920 do not
                // pick.
                if (cam != null && !UiNodes.PointerOverUi && (!DebugGui || pos.x < Screen.width - PanelWidth)) {
                    CollectionItem item;
                    // A click that hits nothing selects null, which clears the current selection.
                    Select(Room.Pick(cam.ScreenPointToRay(pos), out item) ? item : (CollectionItem?)null);
                }
            }
            if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame) Select(null);

            // The room advances on scaled delta time, unlike the message timer above.
            Room.Tick(Time.deltaTime);
        }

        /// <summary>
        /// Walks every slot of both kinds at grades 0 to 3 and keeps each (item, grade) pair with
        /// at least one set. The result is ordered cards first, then figurines, by slot, with
        /// grades ascending.
        /// </summary>
        void RefreshFusable() {
            _fusable.Clear();
            var book = _snapshot.Book ?? new CollectionBook();
            foreach (var kind in new[] { CollectionKind.Card, CollectionKind.Figurine })
                for (int slot = 0; slot < CollectionItem.SlotsOf(kind); slot++) {
                    var item = CollectionItem.FromSlot(kind, slot);
                    for (int g = 0; g < 4; g++) {
                        int sets = Fusion.FusionsAvailable(book, item, (MaterialGrade)g);
                        if (sets > 0) _fusable.Add((item, (MaterialGrade)g, sets));
                    }
                }
        }

        public void Select(CollectionItem? item) => Room.Select(item);

        /// <summary>Opens the icon of one achievement, given as its flag; anything else closes it.</summary>
        public void PinAchievement(Achievement bit) {
            _iconPinned = -1;
            for (int i = 0; i < 14; i++)
                if ((int)bit == 1 << i) _iconPinned = i;
        }

        /// <summary>Asks the server to fuse four copies of one grade; false when that cannot be asked now.</summary>
        public bool RequestFuse(CollectionItem item, MaterialGrade grade) {
            var client = Client;
            // This local CanFuse check only filters obvious refusals; the server's answer, seen in
            // Update, decides the outcome.
            if (client == null || !client.InLobby || _fuseAsked >= 0 || _snapshot == null || !Fusion.CanFuse(_snapshot.Book, item, grade))
                return false;
            // Marked pending before the call goes out, so a second request in the same frame is
            // refused.
            _fuseAsked = client.FuseAnswers;
            client.Fuse(item, grade);
            return true;
        }

        public void RequestEnterWorld() {
            var client = Client;
            // Nothing in this class resets Entering, so after one request the button stays
            // disabled and further calls do nothing.
            if (client == null || !client.InLobby || Entering) return;
            Entering = true;
            client.EnterWorld();
        }

        public static string Describe(FuseResult result) {
            switch (result) {
                case FuseResult.Fused: return Locale.L("fuse.fused");
                case FuseResult.NotEnoughCopies: return Locale.L("fuse.not_enough");
                case FuseResult.TopGrade: return Locale.L("fuse.top_grade");
                case FuseResult.InvalidItem: return Locale.L("fuse.invalid");
                case FuseResult.UnknownAccount: return Locale.L("fuse.no_account");
                // Results without a locale entry fall back to the enum's name.
                default: return result.ToString();
            }
        }

        public static string NameOf(CollectionItem item) {
            // Cards are named from their own string form. Figurines use the catalogue entry's
            // localised name, falling back to the raw name with underscores as spaces, and then to
            // the ecosystem's name when no entry is found.
            if (item.Kind == CollectionKind.Card) return MatchView.SignText(item.Card.ToString());
            string name = null;
            var catalog = FigurineLibrary.Catalog;
            FigurineCatalog.Entry entry;
            if (catalog != null && catalog.TryGet(item.Ecosystem, item.Number, out entry))
                name = Locale.LOr("figurine." + entry.Name.ToLowerInvariant(), entry.Name.Replace('_', ' '));
            return Card.SuitSymbol(item.Ecosystem) + " " + (name ?? Locale.L("eco." + CollectionRoom.EcosystemKey(item.Ecosystem)));
        }

        public static string Suits(int mask) {
            var sb = new System.Text.StringBuilder();
            // Tests suits 0 to 3 against the mask; an empty mask reads as the localised "none".
            for (int s = 0; s < 4; s++)
                if (WorldTopology.HasSuit(mask, (Suit)s)) sb.Append(Card.SuitSymbol((Suit)s));
            return sb.Length > 0 ? sb.ToString() : Locale.L("common.none");
        }

        /// <summary>Where an item not yet collected can be found.</summary>
        public string WhereFrom(CollectionItem item) {
            if (item.Kind == CollectionKind.Figurine)
                return Locale.L("collection.from_figurine", Card.SuitSymbol(item.Ecosystem));
            if (!item.Card.IsJoker)
                return Locale.L("collection.from_card", NameOf(item));
            // Joker hints list the suits the player has unlocked; before any progress exists the
            // mask is 0, so the list reads "none".
            string suits = Suits(_progress != null ? _progress.UnlockedSuits : 0);
            return Locale.L("collection.from_joker",
                Locale.L(item.Card.Rank == 2 ? "collection.from_joker_big" : "collection.from_joker_little"), suits);
        }

        void Styles() {
            // Built once, on the first OnGUI pass, because GUI.skin can only be read inside OnGUI.
            if (_text != null) return;
            _text = new GUIStyle(GUI.skin.label) { fontSize = 13, richText = true, wordWrap = true };
            _text.normal.textColor = new Color(0.92f, 0.93f, 0.96f);
            _small = new GUIStyle(_text) { fontSize = 12 };
            _title = new GUIStyle(_text) { fontSize = 16, fontStyle = FontStyle.Bold };
            _top = new GUIStyle(_text) { fontSize = 18, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold, wordWrap = false };
            _good = new GUIStyle(_text);
            _good.normal.textColor = new Color(0.55f, 0.95f, 0.6f);
            _bad = new GUIStyle(_text);
            _bad.normal.textColor = new Color(1f, 0.45f, 0.4f);
            _banner = new GUIStyle(_text) { alignment = TextAnchor.MiddleCenter, wordWrap = false };
        }

        void OnGUI() {
            var client = Client;
            // With DebugGui off nothing is drawn, but Update still handles clicks, Escape and fuse
            // answers.
            if (client == null || Room == null || !DebugGui) return;
            Styles();
            var model = View.Hud;

            // The strip across the top, drawn before the panel so a narrow window's panel
            // paints over whatever spills under it.
            float stripW = Screen.width - PanelWidth;
            DrawSolid(new Rect(0, 0, stripW, 34f), new Color32(16, 18, 24, 190));
            // The title shrinks on narrow strips: an 800-pixel screen gives a 360 panel and a 440
            // strip, so it uses 12 instead of 18.
            _top.fontSize = stripW < 520f ? 12 : 18;
            GUI.Label(new Rect(0, 4, stripW, 26f), model.Centre ?? "collection room", _top);
            // Starts just under the 34-pixel strip; each optional line below pushes the next one
            // down by 22.
            float y = 36f;
            if (model.LinkNote != null) {
                GUI.Label(new Rect(12, y, stripW - 24f, 22f),
                    model.LinkNote + (model.LinkNoteSub != null ? "   " + model.LinkNoteSub.Replace('\n', ' ') : ""), _bad);
                y += 22f;
            }
            if (model.Banner != null) {
                GUI.Label(new Rect(12, y, stripW - 24f, 22f), model.Banner + (model.BannerNote != null ? "   " + model.BannerNote : ""), _banner);
            }
            DrawSolid(new Rect(0, Screen.height - 26, stripW, 26f), new Color32(16, 18, 24, 170));
            GUI.Label(new Rect(10, Screen.height - 24, stripW - 20f, 22f), model.SyncLine ?? "", model.Desync ? _bad : _small);
            DrawSolid(new Rect(stripW, 0, PanelWidth, Screen.height), new Color32(26, 28, 35, 238));
            GUILayout.BeginArea(new Rect(stripW + 12, 10, PanelWidth - 24f, Screen.height - 20));
            // The scroll offset is kept in a field so the panel holds its position between frames.
            _scroll = GUILayout.BeginScrollView(_scroll);
            DrawPanel(client);
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        void DrawPanel(MatchClient client) {
            var p = _progress ?? Progress.Of(new CollectionBook(), null);
            var book = _snapshot != null && _snapshot.Book != null ? _snapshot.Book : new CollectionBook();

            GUILayout.Label("Collection", _title);
            // Totals are fixed at 54 cards and 48 figurines; the percentages come from Progress.
            GUILayout.Label("cards <b>" + p.DistinctCards + "/54</b> (" + p.CardPercent + " %)    figurines <b>" +
                p.DistinctFigurines + "/48</b> (" + p.FigurinePercent + " %)", _text);
            GUILayout.Label("card copies  " + Grades(p.CardsPerGrade) + "\nfigurine copies  " + Grades(p.FigurinesPerGrade), _small);
            GUILayout.Label("suits complete " + p.CompleteSuits + " (" + Suits(p.UnlockedSuits) + ")   ecosystems " + p.CompleteEcosystems +
                "\nfour of a kind " + p.FourOfAKinds + "   straight flush " + p.StraightFlushes + "   rare copies " + p.RareCopies, _small);

            // The count is the union of stamped and satisfied bits, so an achievement that is
            // ready but not yet stamped already counts toward the fourteen.
            var earned = (_snapshot != null ? _snapshot.Achievements : (Achievement)0) | p.Achievements;
            int count = 0; for (int i = 0; i < 14; i++) if ((earned & (Achievement)(1 << i)) != 0) count++;
            GUILayout.Space(6);
            GUILayout.Label("<b>Achievements " + count + "/14</b>", _text);
            // Stamped and satisfied are passed separately so each tile can show earned, ready or
            // not yet.
            DrawAchievementIcons(_snapshot != null ? _snapshot.Achievements : (Achievement)0, p.Achievements);

            var stats = _snapshot != null ? _snapshot.Stats : null;
            if (stats != null) {
                GUILayout.Label("<b>Play</b>", _text);
                GUILayout.Label("centres " + stats.Captures + " (joker " + stats.JokerCaptures + ")   deaths " + stats.Deaths +
                    "   trapped " + stats.Trapped + "\nseams " + stats.Seams + " (streak " + stats.SeamStreak + ", best " + stats.BestSeamStreak +
                    ")   clean suit runs " + stats.CleanSuitRuns + (stats.RunSuit >= 0 ? "   run " + Card.SuitSymbol((Suit)stats.RunSuit) + " " + stats.RunLength + "/13" : ""), _small);
            }

            GUILayout.Space(6);
            GUILayout.Label("<b>Can fuse</b> (four of one material → one of the next)", _text);
            if (_fusable.Count == 0) GUILayout.Label("nothing yet", _small);
            foreach (var row in _fusable) {
                // Each row is copied to a local before the button uses it to select an item.
                var capture = row;
                if (GUILayout.Button(NameOf(capture.Item) + "   " + CollectionRoom.GradeNames[(int)capture.Grade] +
                    " → " + CollectionRoom.GradeNames[(int)capture.Grade + 1] +
                    (capture.Sets > 1 ? "   ×" + capture.Sets : ""), GUILayout.Height(22f)))
                    Select(capture.Item);
            }

            GUILayout.Space(8);
            var selected = Room.Selected;
            if (selected == null) {
                GUILayout.Label("Click a card or a figurine.", _text);
            } else {
                var item = selected.Value;
                GUILayout.Label("<b>" + NameOf(item) + "</b>", _title);
                var sb = new System.Text.StringBuilder();
                for (int g = 0; g < 4; g++) sb.Append((g > 0 ? "   " : "") + CollectionRoom.GradeNames[g] + " " + book.CopiesOf(item, (MaterialGrade)g));
                GUILayout.Label(sb.ToString(), _text);
                if (book.CopiesOf(item) == 0) GUILayout.Label("not collected yet — " + WhereFrom(item), _small);

                // Fuse buttons are disabled, not hidden, while out of the lobby, awaiting an
                // answer or entering. The flag is reset afterwards so later controls stay usable.
                GUI.enabled = client.InLobby && !AwaitingFuse && !Entering;
                for (int g = 0; g < 4; g++) {
                    if (Fusion.CanFuse(book, item, (MaterialGrade)g) &&
                        GUILayout.Button("Fuse 4 " + CollectionRoom.GradeNames[g] + " → 1 " + CollectionRoom.GradeNames[g + 1], GUILayout.Height(28f)))
                        RequestFuse(item, (MaterialGrade)g);
                }
                GUI.enabled = true;
            }
            // While a fuse is pending, "fusing…" replaces any earlier answer.
            if (AwaitingFuse) GUILayout.Label("fusing…", _small);
            else if (LastMessage != null && Time.unscaledTime < _messageUntil) GUILayout.Label(LastMessage, _messageFailed ? _bad : _good);

            GUILayout.Space(12);
            GUI.enabled = client.InLobby && !Entering;
            if (GUILayout.Button(Entering ? "Entering the world…" : "Enter the world  (I)", GUILayout.Height(34f))) RequestEnterWorld();
            GUI.enabled = true;

            GUILayout.Label("left click selects   Esc clears   I back to the world   O single-player", _small);
        }

        /// <summary>
        /// Fourteen icons in two rows. The width is shared out over seven columns, so the
        /// grid never grows wider than the panel, however wide you open the window. A click
        /// opens (or closes) that achievement's icon and line.
        /// </summary>
        void DrawAchievementIcons(Achievement stamped, Achievement satisfied) {
            const int rows = 2;
            // Cells shrink to fit seven columns: a 360 panel gives (360 - 24) / 7 = 48, while a
            // 270 panel gives about 35.1.
            float cell = Mathf.Min(IconCell, (PanelWidth - 24f) / IconColumns);
            // Hover wins over the pin. The hover index comes from the last Repaint, so it trails
            // the pointer by one GUI pass.
            int shownIndex = _iconHover >= 0 ? _iconHover : _iconPinned;
            var area = GUILayoutUtility.GetRect(cell * IconColumns, cell * rows, GUILayout.Width(cell * IconColumns), GUILayout.Height(cell * rows));
            var e = Event.current;
            int hovered = -1;

            for (int i = 0; i < 14; i++) {
                var bit = (Achievement)(1 << i);
                // Index i goes to column i % 7 and row i / 7; index 9, for example, sits at column
                // 2 of the second row.
                var cell_ = new Rect(area.x + (i % IconColumns) * cell, area.y + (i / IconColumns) * cell, cell, cell);
                bool earned = (stamped & bit) != 0;
                bool ready = !earned && (satisfied & bit) != 0;
                if (cell_.Contains(e.mousePosition)) {
                    hovered = i;
                    // Same toggle as TogglePin. Using the event stops it reaching other controls.
                    if (e.type == EventType.MouseDown && e.button == 0) { _iconPinned = _iconPinned == i ? -1 : i; e.Use(); }
                }
                // Hit-testing runs on every event, but drawing only on Repaint.
                if (e.type != EventType.Repaint) continue;

                // A tile behind every icon, so a missing texture still shows where to click.
                var square = new Rect(cell_.x + 2f, cell_.y + 2f, cell_.width - 4f, cell_.height - 4f);
                DrawSolid(square, earned ? new Color32(62, 66, 82, 255) : new Color32(36, 38, 46, 255));
                var icon = Icon(i);
                var tint = GUI.color;
                // Unearned icons stay dimmed rather than vanishing, so the rows read as a
                // to-do list at a glance; ready ones are brighter.
                GUI.color = earned ? Color.white : (ready ? new Color(1, 1, 1, 0.7f) : new Color(0.62f, 0.64f, 0.7f, 0.35f));
                if (icon != null) GUI.DrawTexture(new Rect(square.x + 3, square.y + 3, square.width - 6, square.height - 6), icon, ScaleMode.ScaleToFit, true);
                else GUI.Label(square, (i + 1).ToString(), _small);
                GUI.color = tint;
                if (ready) DrawFrame(square, new Color(1, 1, 1, 0.7f), 1f);
                if (i == _iconPinned) DrawFrame(cell_, new Color(1f, 0.78f, 0.22f, 0.9f), 1f);
            }
            // Hover is committed only on Repaint, so layout and input passes do not overwrite it
            // halfway through a frame.
            if (e.type == EventType.Repaint) _iconHover = hovered;
            GUILayout.Label(AchievementLine(shownIndex), _small);
        }

        /// <summary>
        /// The icon for one achievement, loaded on first ask and kept. Returns null where no
        /// art has been imported, so the tile shows its number instead.
        /// </summary>
        static Texture2D Icon(int bitIndex) {
            if (_icons == null) {
                _icons = new Texture2D[14];
                // Each path is built from the achievement's enum name. An asset that is not found
                // loads as null and is not retried.
                for (int i = 0; i < _icons.Length; i++) _icons[i] = Resources.Load<Texture2D>("Collection/icons/" + (Achievement)(1 << i));
            }
            // Out-of-range indices, including -1, return null.
            return bitIndex >= 0 && bitIndex < _icons.Length ? _icons[bitIndex] : null;
        }

        static void DrawFrame(Rect r, Color c, float width) {
            // Four strips of the given width drawn inside the rect's edges, so the frame never
            // grows past the rect.
            DrawSolid(new Rect(r.x, r.y, r.width, width), c);
            DrawSolid(new Rect(r.x, r.yMax - width, r.width, width), c);
            DrawSolid(new Rect(r.x, r.y, width, r.height), c);
            DrawSolid(new Rect(r.xMax - width, r.y, width, r.height), c);
        }

        static string Grades(int[] per) =>
            "wood " + per[0] + " · silver " + per[1] + " · gold " + per[2] + " · crystal " + per[3];

        static void DrawSolid(Rect r, Color32 c) {
            // A 1×1 white texture tinted through GUI.color serves for every solid fill.
            if (_white == null) { _white = PlayScoped.Track(new Texture2D(1, 1) { hideFlags = HideFlags.DontSave }); _white.SetPixel(0, 0, Color.white); _white.Apply(); }
            // GUI.color is restored so the caller's tint is unaffected.
            var was = GUI.color; GUI.color = c; GUI.DrawTexture(r, _white); GUI.color = was;
        }
        /// <summary>
        /// Defaults to on. It also decides whether clicks over the panel's band are kept out of
        /// item picking.
        /// </summary>
        [System.NonSerialized] public bool DebugGui = true;
    }
}
