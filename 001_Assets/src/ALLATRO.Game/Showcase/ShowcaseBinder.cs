/*
 * Binds a prefab-built showcase panel to a ShowcaseController. Create instantiates the panel from
 * VisualLibrary, and the constructor looks up every node by path and wires each button to a
 * controller action. Apply updates the controller and the shared ShowcaseStudio, shows one of
 * three pages (home, work, author), and refills page text only when the controller revision or the
 * locale revision has changed. Layout, list ticks, thumbnails, 3D previews and drag run on every
 * call. Thumbnails and views come from the studio or from SkinShots, and Destroy hides the studio
 * view, disposes the controller and dismisses the panel.
 */
namespace ALLATRO.Game
{
    using System;
    using System.Collections.Generic;
    using ALLATRO.Sim.Collection;
    using ALLATRO.Sim.Transport;
    using TMPro;
    using UnityEngine;
    using UnityEngine.InputSystem;
    using UnityEngine.UI;

    /// <summary>
    /// Keeps every node reference it needs, all found once in the constructor, plus the little
    /// state that decides when to refill: the last seen controller and locale revisions, the shown
    /// page and the list generations.
    /// </summary>
    public sealed class ShowcaseBinder
    {
        // The ranks the author page shows, with the node names they sit under.
        static readonly LeaderboardMetric[] Metrics =
        {
            LeaderboardMetric.Completion, LeaderboardMetric.Rarity, LeaderboardMetric.Hands,
        };
        /// <summary>
        /// Parallel to Metrics: the entry at index i names the node that holds the rank for
        /// Metrics[i]. The three _rank arrays are sized by Metrics.Length, so a new metric needs a
        /// node name at the same index.
        /// </summary>
        static readonly string[] MetricNodes = { "Completion", "Rarity", "Hands" };
        /// <summary>
        /// Tint for a view or thumbnail RawImage that has no texture, so the empty slot shows as a
        /// flat dark colour instead of plain white.
        /// </summary>
        static readonly Color ViewBlank = new Color(0.17f, 0.19f, 0.23f, 1f);

        /// <summary>
        /// One button per scope. Index i is cast to ShowcaseController.Scope in the constructor and
        /// in FillHome, so the slot order has to match that enum, which is also the order of
        /// scopeKeys.
        /// </summary>
        readonly Button[] _scopes = new Button[5];
        /// <summary>
        /// Six option slots. FillHome only shows the first _c.SortCount of them.
        /// </summary>
        readonly Button[] _sortOptions = new Button[6];
        /// <summary>
        /// Starts at -1 so that the first FillHome sees a generation change and resets the card
        /// list.
        /// </summary>
        int _homeGeneration = -1;
        /// <summary>
        /// Same role as _homeGeneration, but checked against _c.AuthorGeneration in FillPanel.
        /// </summary>
        int _authorGeneration = -1;
        readonly TMP_Text[] _rankName = new TMP_Text[Metrics.Length];
        readonly TMP_Text[] _rankPlace = new TMP_Text[Metrics.Length];
        readonly TMP_Text[] _rankOf = new TMP_Text[Metrics.Length];
        /// <summary>
        /// The balance shown in the header goes through this on each Apply.
        /// </summary>
        readonly NumberRoll _balanceRoll = new NumberRoll();

        readonly GameObject _root;
        readonly ShowcaseController _c;
        readonly ShowcaseStudio _studio;
        readonly UiNodes.KeyLabels _keyLabels;

        // Header and status.
        readonly RectTransform _panel;
        readonly TMP_Text _title;
        readonly TMP_Text _balance;
        readonly TMP_Text _status;
        readonly Button _back;
        readonly Button _recharge;

        // Home.
        readonly GameObject _home;
        readonly Button _draletro;
        readonly Button _skins;
        readonly Button _sort;
        readonly Button _sortShade;
        readonly GameObject _sortMenu;
        readonly TMP_Text _caption;
        readonly TMP_Text _homeEmpty;
        readonly UiLoopRows _homeCards;
        readonly UiLoopRows _homeAuthorRows;
        readonly GameObject _homeCardsNode;
        readonly GameObject _homeAuthorsNode;
        /// <summary>
        /// Which home list FillHome last showed. A switch between cards and authors counts as a
        /// generation change, and Apply reads it to lay out the author rows.
        /// </summary>
        bool _homeShowsAuthors;

        // Work page.
        readonly GameObject _work;
        readonly RectTransform _view;
        readonly RectTransform _info;
        readonly RawImage _viewImage;
        readonly TMP_Text _viewHint;
        readonly TMP_Text _workName;
        readonly TMP_Text _workStats;
        readonly TMP_Text _workNote;
        readonly TMP_Text _authorLabel;
        readonly Button _workAuthor;
        readonly Button _workFollow;
        readonly Button _like;
        readonly Button _buy;
        readonly Button _cancel;
        readonly AvatarImage _workAuthorFace;

        // Author page.
        readonly GameObject _author;
        readonly RectTransform _panelView;
        readonly RectTransform _panelInfo;
        readonly RawImage _panelViewImage;
        readonly TMP_Text _panelHint;
        readonly TMP_Text _panelName;
        readonly TMP_Text _panelCounts;
        readonly TMP_Text _panelWorksTitle;
        readonly TMP_Text _panelEmpty;
        readonly TMP_Text _cardsValue;
        readonly TMP_Text _figuresValue;
        readonly Image _cardsFill;
        readonly Image _figuresFill;
        readonly Button _panelFollow;
        readonly GameObject[] _panelBody;
        readonly UiLoopRows _panelWorks;
        readonly GameObject _panelWorksNode;

        /// <summary>
        /// -1 makes the first Apply count as fresh. ShowSortMenu also sets it back to -1 to force
        /// the home page to refill.
        /// </summary>
        int _revision = -1;
        /// <summary>
        /// Compared with Locale.Revision so that a language switch refills the text even when the
        /// controller has not changed.
        /// </summary>
        int _locale = -1;
        /// <summary>
        /// Nullable, so the first Apply always counts as a page change and turns the studio to the
        /// front.
        /// </summary>
        ShowcaseController.Page? _shownPage;

        // Drag state for the two 3D views.
        bool _dragging;
        Vector2 _lastPointer;
        /// <summary>
        /// Each pixel of horizontal pointer movement turns the view by this much. A move of 100 px
        /// to the right lowers Yaw by 40 degrees.
        /// </summary>
        const float DragDegreesPerPixel = 0.4f;

        // The view's share of the width in landscape. In portrait the view spans the full width
        // above the info column.
        const float WorkSplit = 0.56f;
        /// <summary>
        /// On the author page the view takes 38% of the width. Layout starts the info column at
        /// 0.40, leaving a 2% gap.
        /// </summary>
        const float PanelSplit = 0.38f;

        /// <summary>
        /// Row height for the author rows. CardList also starts card lists with it, and SizeCards
        /// later replaces it with the real card height.
        /// </summary>
        const float AuthorRowH = 64f;

        /// <summary>
        /// Paths the finder could not resolve, taken after Report. The field for each such path
        /// stays null.
        /// </summary>
        public IReadOnlyList<string> MissingNodes { get; }
        public GameObject Root => _root;
        public ShowcaseController Controller => _c;

        /// <summary>
        /// Returns null and logs a warning when the library or its ShowcasePanel prefab is missing,
        /// so callers must handle a null binder. The event system is ensured first so the panel's
        /// buttons receive input. The instance is parented with worldPositionStays false so it
        /// takes the parent's layout.
        /// </summary>
        public static ShowcaseBinder Create(Transform parent, ShowcaseController controller)
        {
            VisualLibrary lib = VisualLibrary.LoadOrNull();
            GameObject prefab = lib != null ? lib.ShowcasePanel : null;
            if (prefab == null)
            {
                Debug.LogWarning("[G2] No showcase prefab in VisualLibrary.ShowcasePanel (G2/Setup/Build UI Panels)");
                return null;
            }

            UiNodes.EnsureEventSystem();
            GameObject root = UnityEngine.Object.Instantiate(prefab, parent, false);
            root.name = "Showcase";
            return new ShowcaseBinder(root, controller);
        }

        /// <summary>
        /// The studio is a shared instance. Assigning Link replaces whatever link it had, and the
        /// lambda reads _c.Client on each call, so the studio always sees the controller's current
        /// client.
        /// </summary>
        ShowcaseBinder(GameObject root, ShowcaseController controller)
        {
            _root = root;
            _c = controller;
            _studio = ShowcaseStudio.Shared;
            _studio.Link = () => _c.Client;

            Transform pt = root.transform;
            var g = new UiNodes.Finder(pt, "Showcase.prefab");
            _panel = g.Rect("Panel");
            _back = g.Button("Panel/Head/Back");
            _title = g.Text("Panel/Head/Title");
            _balance = g.Text("Panel/Head/Balance");
            _recharge = g.Button("Panel/Head/Recharge");
            _status = g.Text("Panel/Status");

            _home = g.Node("Panel/Home")?.gameObject;
            _draletro = g.Button("Panel/Home/Kinds/Draletro");
            _skins = g.Button("Panel/Home/Kinds/Skins");
            // The order here decides which Scope value each button sends, because index i is cast
            // to the enum below.
            string[] scopeKeys = { "All", "Following", "Owned", "Mine", "Authors" };
            for (int i = 0; i < scopeKeys.Length; i++) _scopes[i] = g.Button("Panel/Home/Scopes/" + scopeKeys[i]);

            _caption = g.Text("Panel/Home/Bar/Caption");
            _sort = g.Button("Panel/Home/Bar/Sort");
            _sortMenu = g.Node("Panel/Home/SortMenu")?.gameObject;
            // The menu node itself is also a button, acting as a shade: a click on the area around
            // the list closes the menu.
            _sortShade = g.Button("Panel/Home/SortMenu");
            for (int i = 0; i < _sortOptions.Length; i++)
                _sortOptions[i] = g.Button("Panel/Home/SortMenu/List/O" + i);
            _homeEmpty = g.Text("Panel/Home/Empty");
            LoopScrollRect cards = g.Get<LoopScrollRect>("Panel/Home/Scroll");
            _homeCardsNode = cards != null ? cards.gameObject : null;
            // The lambdas read _c.HomeWorks at the time of each call rather than capturing the
            // list, so the recycled rows always see the controller's current list.
            _homeCards = CardList(cards, () => _c.HomeWorks, () => _c.LoadMore());
            LoopScrollRect authorRows = g.Get<LoopScrollRect>("Panel/Home/Authors");
            _homeAuthorsNode = authorRows != null ? authorRows.gameObject : null;
            // Author rows are recycled. Made wires a click once per slot, and itemOf gives the
            // item the slot holds at the moment of the click, not when it was made.
            _homeAuthorRows = new UiLoopRows(authorRows, AuthorRowH)
            {
                Fill = FillAuthorRow,
                Made = (RectTransform slot, Func<int> itemOf) =>
                    UiNodes.OnClick(slot.GetComponent<Button>(), () =>
                    {
                        int i = itemOf();
                        // The bounds check covers a list that has shrunk or been reloaded since
                        // the slot was filled.
                        if (i >= 0 && i < _c.HomeAuthors.Count) _c.ShowAuthor(_c.HomeAuthors[i].Name);
                    }),
                NearEnd = () => _c.LoadMore(),
                EndText = EndLine,
            };

            _work = g.Node("Panel/Work")?.gameObject;
            _view = g.Rect("Panel/Work/View");
            _viewImage = g.Get<RawImage>("Panel/Work/View");
            _viewHint = g.Text("Panel/Work/View/Hint");
            _info = g.Rect("Panel/Work/Info");
            _workName = g.Text("Panel/Work/Info/Name");
            _workAuthor = g.Button("Panel/Work/Info/Author");
            // The search includes inactive children, so the label is found even while the button
            // is hidden.
            _authorLabel = _workAuthor != null ? _workAuthor.GetComponentInChildren<TMP_Text>(true) : null;
            _workAuthorFace = g.Get<AvatarImage>("Panel/Work/Info/Author/Avatar");
            _workFollow = g.Button("Panel/Work/Info/Follow");
            _workStats = g.Text("Panel/Work/Info/Stats");
            _like = g.Button("Panel/Work/Info/Like");
            _buy = g.Button("Panel/Work/Info/Buy");
            _cancel = g.Button("Panel/Work/Info/Cancel");
            _workNote = g.Text("Panel/Work/Info/Note");

            _author = g.Node("Panel/Author")?.gameObject;
            _panelView = g.Rect("Panel/Author/View");
            _panelViewImage = g.Get<RawImage>("Panel/Author/View");
            _panelHint = g.Text("Panel/Author/View/Hint");
            _panelInfo = g.Rect("Panel/Author/Info");
            _panelName = g.Text("Panel/Author/Info/Top/Name");
            _panelFollow = g.Button("Panel/Author/Info/Top/Follow");
            _panelCounts = g.Text("Panel/Author/Info/Counts");
            _cardsFill = g.Image("Panel/Author/Info/Cards/Bar/Fill");
            _cardsValue = g.Text("Panel/Author/Info/Cards/Value");
            _figuresFill = g.Image("Panel/Author/Info/Figures/Bar/Fill");
            _figuresValue = g.Text("Panel/Author/Info/Figures/Value");
            for (int i = 0; i < Metrics.Length; i++)
            {
                _rankName[i] = g.Text("Panel/Author/Info/Ranks/" + MetricNodes[i] + "/Name");
                _rankPlace[i] = g.Text("Panel/Author/Info/Ranks/" + MetricNodes[i] + "/Place");
                _rankOf[i] = g.Text("Panel/Author/Info/Ranks/" + MetricNodes[i] + "/Of");
            }
            _panelWorksTitle = g.Text("Panel/Author/Info/WorksTitle");
            LoopScrollRect panelWorks = g.Get<LoopScrollRect>("Panel/Author/Info/Scroll");
            _panelWorksNode = panelWorks != null ? panelWorks.gameObject : null;
            _panelWorks = CardList(panelWorks, () => _c.AuthorWorks, () => _c.LoadMoreAuthorWorks());
            _panelEmpty = g.Text("Panel/Author/Info/Empty");
            // Body nodes that FillPanel shows or hides together. They are hidden only when a
            // profile came back but is not ok.
            _panelBody = new[]
            {
                g.Node("Panel/Author/Info/Counts")?.gameObject,
                g.Node("Panel/Author/Info/Rule")?.gameObject,
                g.Node("Panel/Author/Info/CollectionTitle")?.gameObject,
                g.Node("Panel/Author/Info/Cards")?.gameObject,
                g.Node("Panel/Author/Info/Figures")?.gameObject,
                g.Node("Panel/Author/Info/RanksTitle")?.gameObject,
                g.Node("Panel/Author/Info/Ranks")?.gameObject,
                g.Node("Panel/Author/Info/WorksTitle")?.gameObject,
            };

            // Report runs after every lookup, so Missing lists all unresolved paths at once.
            g.Report();
            MissingNodes = g.Missing;
            // Built after the node lookups. Apply refreshes it on every call.
            _keyLabels = new UiNodes.KeyLabels(pt);

            UiNodes.OnClick(_back, () => _c.Back());
            UiNodes.OnClick(_recharge, () => Toast.Show(ToastKind.Soon, "soon.recharge"));
            // Each kind, scope and sort click closes the sort menu before it changes the
            // controller, so the menu never stays open over a reloaded list.
            UiNodes.OnClick(_draletro, () => { ShowSortMenu(false); _c.SetKind(WorkKind.Draletro); });
            UiNodes.OnClick(_skins, () => { ShowSortMenu(false); _c.SetKind(WorkKind.MapSkin); });
            for (int i = 0; i < _scopes.Length; i++)
            {
                // Copied into a local on each pass so that every closure captures its own scope
                // value and not the loop counter.
                ShowcaseController.Scope scope = (ShowcaseController.Scope)i;
                UiNodes.OnClick(_scopes[i], () => { ShowSortMenu(false); _c.SetScope(scope); });
            }
            UiNodes.OnClick(_sort, () => ShowSortMenu(_sortMenu != null && !_sortMenu.activeSelf));
            UiNodes.OnClick(_sortShade, () => ShowSortMenu(false));
            for (int i = 0; i < _sortOptions.Length; i++)
            {
                // Per-pass copy for the same reason: a closure over i would see its final value of
                // 6.
                int index = i;
                UiNodes.OnClick(_sortOptions[i], () => { ShowSortMenu(false); _c.SetSort(index); });
            }
            // Guarded with HasWork because the button can be clicked before a work is loaded.
            UiNodes.OnClick(_workAuthor, () => { if (_c.HasWork) _c.ShowAuthor(_c.Work.Author); });
            UiNodes.OnClick(_workFollow, () => { if (_c.HasWork) _c.ToggleFollow(_c.Work.Author); });
            UiNodes.OnClick(_like, () => _c.Like());
            UiNodes.OnClick(_buy, () => _c.Buy());
            UiNodes.OnClick(_cancel, () => _c.CancelBuy());
            // Follows the name from the loaded profile when it is ok, otherwise the name that was
            // asked for.
            UiNodes.OnClick(_panelFollow, () =>
                _c.ToggleFollow(_c.Profile != null && _c.Profile.Ok ? _c.Profile.Name : _c.AuthorName));
        }

        // A card list over `works()`: one card per slot, a click on each opens it, more when it
        // reaches the end.
        UiLoopRows CardList(
            LoopScrollRect scroll, Func<List<WorkEntry>> works, Action more)
            => new UiLoopRows(scroll, AuthorRowH)
            {
                Fill = (RectTransform slot, int i) =>
                {
                    List<WorkEntry> all = works();
                    // Indexes past the current count leave the slot untouched rather than
                    // throwing.
                    if (i < all.Count) FillCard(slot, all[i]);
                },
                Made = (RectTransform slot, Func<int> itemOf) =>
                    UiNodes.OnClick(slot.GetComponent<Button>(), () =>
                    {
                        List<WorkEntry> all = works();
                        int i = itemOf();
                        // Re-reads the list at click time and checks the index, because the slot
                        // may be stale by then.
                        if (i >= 0 && i < all.Count) _c.ShowWork(all[i]);
                    }),
                NearEnd = more,
                EndText = EndLine,
            };

        /// <summary>
        /// Text for the line after the last row. EndLine.None and any other value give an empty
        /// string.
        /// </summary>
        static string EndLine(UiLoopRows.EndLine end) => end switch
        {
            UiLoopRows.EndLine.NoMore => Locale.L("showcase.list_end"),
            UiLoopRows.EndLine.Loading => Locale.L("showcase.list_more"),
            _ => "",
        };

        // Escape closes the open menu before it leaves the page.
        public void Escape()
        {
            // With the menu open, only the menu closes and the page stays put.
            if (_sortMenu != null && _sortMenu.activeSelf) { ShowSortMenu(false); return; }
            _c.Back();
        }

        // The menu is opened and shut here and nowhere else. It pops above the page.
        void ShowSortMenu(bool on)
        {
            // Returns early when the menu is missing or already in the requested state, so
            // _revision is not reset for nothing. SetAsLastSibling draws the menu above its
            // siblings.
            if (_sortMenu == null || _sortMenu.activeSelf == on) return;
            _sortMenu.SetActive(on);
            _sortMenu.transform.SetAsLastSibling();
            // Forces the next Apply to refill the home page, which updates the sort button's
            // chosen state to match the menu.
            _revision = -1;
        }

        // The name of one sort. The authors list has its own ranking, worded as such.
        string SortName(int i) => Locale.L(_c.SortsAuthors
            ? "showcase.author_rank." + i : "showcase.sort." + (i + 1));

        /// <summary>
        /// Hides the studio view before the controller is disposed, then lets the panel animate
        /// away.
        /// </summary>
        public void Destroy()
        {
            _studio.HideView();
            _c.Dispose();
            UiMotion.Dismiss(_root, _panel);
        }

        /// <summary>
        /// Runs the controller and studio first so that everything drawn afterwards reflects this
        /// call's state. The root check guards against the panel having been destroyed.
        /// </summary>
        public void Apply()
        {
            if (_root == null) return;
            _c.Update();
            _studio.Pump();
            _keyLabels.Refresh();

            // Portrait when the panel is taller than it is wide. A missing panel counts as
            // landscape.
            bool portrait = _panel != null && _panel.rect.height > _panel.rect.width;

            ShowcaseController.Page shown = _c.Current;
            if (shown != _shownPage)
            {
                // A new page starts its view from the front.
                _shownPage = shown;
                _studio.FaceFront();
            }
            UiNodes.Show(_home, shown == ShowcaseController.Page.Home);
            UiNodes.Show(_work, shown == ShowcaseController.Page.Work);
            UiNodes.Show(_author, shown == ShowcaseController.Page.Author);
            UiNodes.SetText(_title, shown switch
            {
                ShowcaseController.Page.Work => Locale.L("showcase.title_work"),
                ShowcaseController.Page.Author => Locale.L("showcase.title_player"),
                _ => Locale.L("showcase.title"),
            });
            int balance = _c.Coupons;
            // A negative balance means it is not known yet and shows as an ellipsis. The number is
            // formatted with the invariant culture.
            UiNodes.SetText(_balance, balance < 0 ? "…" : _balanceRoll.Show(balance).ToString(System.Globalization.CultureInfo.InvariantCulture));

            // A hover line counts only for hovered elements under this panel, and it takes
            // priority over every other status line.
            string hover = UiHover.Current != null && UiHover.Current.transform.IsChildOf(_root.transform)
                ? UiHover.Current.Line : null;
            // After hover comes the connecting line while not ready, then the controller note. On
            // the work page the note goes to _workNote instead, so the status line is empty there.
            string line = hover ?? (!_c.Ready ? Locale.L("showcase.connecting")
                : _c.Current == ShowcaseController.Page.Work ? null : _c.Note);
            UiNodes.SetText(_status, line ?? "");
            if (_status != null)
                _status.color = hover == null && _c.Note != null && _c.NoteBad && _c.Ready
                    ? UiNodes.Bad : UiNodes.HintColor;

            // Both stored values are updated right after the comparison, so fresh is true for just
            // one call per change.
            bool fresh = _revision != _c.Revision || _locale != Locale.Revision;
            _revision = _c.Revision;
            _locale = Locale.Revision;

            if (shown == ShowcaseController.Page.Home)
            {
                // Text is filled only when fresh, but sizing, ticking and thumbnails run on every
                // call because the viewport size and thumbnail arrivals do not bump the revision.
                if (fresh) FillHome();
                SizeCards(_homeCards, _homeCardsNode);
                _homeCards.Tick();
                _homeAuthorRows.Tick();
                Thumbs(_homeCards, _c.HomeWorks);
            }
            else if (shown == ShowcaseController.Page.Work)
            {
                // The work page is refilled on every call, unlike the other two pages.
                FillWork();
                Layout(_view, _info, portrait, WorkSplit);
                Preview();
            }
            else
            {
                if (fresh) FillPanel();
                Layout(_panelView, _panelInfo, portrait, PanelSplit);
                PanelView();
                SizeCards(_panelWorks, _panelWorksNode);
                _panelWorks.Tick();
                Thumbs(_panelWorks, _c.AuthorWorks);
            }
            // The authors rows fit the panel's width, which only exists once the layout above has run.
            if (shown == ShowcaseController.Page.Home && _homeShowsAuthors)
                _homeAuthorRows.Layout(1, AuthorRowWidth(), AuthorRowH, 0f);

            // Only the work and author pages host a drag view. Elsewhere the drag flag is cleared
            // so a held press does not carry over to the next view.
            if (shown != ShowcaseController.Page.Work && shown != ShowcaseController.Page.Author)
                _dragging = false;
            // Leaving the home page closes its sort menu.
            if (shown != ShowcaseController.Page.Home) ShowSortMenu(false);
        }

        void FillHome()
        {
            ShowcaseController.Scope scope = _c.HomeScope;
            bool authors = scope == ShowcaseController.Scope.Authors;
            UiNodes.SetChoice(_draletro, _c.Kind == WorkKind.Draletro);
            UiNodes.SetChoice(_skins, _c.Kind == WorkKind.MapSkin);
            for (int i = 0; i < _scopes.Length; i++) UiNodes.SetChoice(_scopes[i], scope == (ShowcaseController.Scope)i);
            string sortName = SortName(_c.SortIndex);
            UiNodes.SetText(_sort != null ? _sort.GetComponentInChildren<TMP_Text>(true) : null,
                Locale.L("showcase.sort_button", sortName));
            // The sort button is drawn as chosen while its menu is open.
            bool menuOpen = _sortMenu != null && _sortMenu.activeSelf;
            UiNodes.SetChoice(_sort, menuOpen);
            for (int i = 0; i < _sortOptions.Length; i++)
            {
                Button option = _sortOptions[i];
                if (option == null) continue;
                // Options past SortCount are hidden. For example, a count of 4 shows O0 to O3 and
                // hides O4 and O5.
                bool on = i < _c.SortCount;
                UiNodes.Show(option, on);
                if (!on) continue;
                UiNodes.SetText(option.GetComponentInChildren<TMP_Text>(true), SortName(i));
                UiNodes.SetChoice(option, _c.SortIndex == i);
            }
            bool loading = _c.HomeLoading;
            // The caption is used only as a loading indicator here and is empty otherwise.
            UiNodes.SetText(_caption, loading ? Locale.L("social.loading") : "");
            // Moving to or from the Authors scope counts as a generation change too, so the newly
            // shown list starts from its top.
            bool generationChanged = _homeGeneration != _c.HomeGeneration || _homeShowsAuthors != authors;
            _homeGeneration = _c.HomeGeneration;
            _homeShowsAuthors = authors;
            UiNodes.Show(_homeCardsNode, !authors);
            UiNodes.Show(_homeAuthorsNode, authors);
            // No end line when the home reply is not ok, a loading line while more pages exist,
            // and a no-more line otherwise.
            var end = !_c.HomeOk ? UiLoopRows.EndLine.None
                : _c.HomeMore ? UiLoopRows.EndLine.Loading : UiLoopRows.EndLine.NoMore;
            // While loading, the count is set to 0 so that the old rows vanish instead of showing
            // stale items.
            if (authors)
                _homeAuthorRows.Set(loading ? 0 : _c.HomeAuthors.Count, end, generationChanged);
            else
                _homeCards.Set(loading ? 0 : _c.HomeWorks.Count, end, generationChanged);
            // Empty only for a successful, finished load that returned zero items.
            bool empty = !loading && _c.HomeOk && (authors ? _c.HomeAuthors.Count == 0 : _c.HomeWorks.Count == 0);
            // For example, scope Owned gives "showcase.empty.owned". Scope All gives
            // "showcase.empty.newest" when WorkSort is 1 and "showcase.empty.ranking" otherwise.
            string emptyKey = authors ? "showcase.empty.authors"
                : scope != ShowcaseController.Scope.All ? "showcase.empty." + ScopeKey(scope)
                : _c.WorkSort == 1 ? "showcase.empty.newest" : "showcase.empty.ranking";
            UiNodes.Set(_homeEmpty, empty ? Locale.L(emptyKey) : null);
        }

        static string ScopeKey(ShowcaseController.Scope s) => s switch
        {
            ShowcaseController.Scope.Following => "following",
            ShowcaseController.Scope.Owned => "owned",
            ShowcaseController.Scope.Mine => "mine",
            ShowcaseController.Scope.Authors => "authors",
            _ => "all",
        };

        // The one number an authors row leads with, by the current ranking.
        int AuthorValue(AuthorEntry e) => _c.AuthorRanking switch
        {
            AuthorRanking.Followers => e.Followers,
            _ => e.Sales,
        };

        /// <summary>
        /// Rows past the current list are left as they are. The value label's key carries the
        /// ranking's numeric value, so each ranking can word its number differently.
        /// </summary>
        void FillAuthorRow(RectTransform row, int i)
        {
            if (i >= _c.HomeAuthors.Count) return;
            AuthorEntry e = _c.HomeAuthors[i];
            int value = AuthorValue(e);
            // Authors the player follows get a localized mark after their name.
            UiNodes.SetText(UiNodes.Text(row, "Name"), e.Name + (_c.Follows(e.Name) ? Locale.L("showcase.following_mark") : ""));
            UiNodes.SetText(UiNodes.Text(row, "Value"),
                Locale.L("showcase.author_value." + (int)_c.AuthorRanking, value));
            Face(row, "Avatar", e.Name, e.LookHash);
        }

        // The width an authors row should be: the page's, never the card width the list was sized for.
        float AuthorRowWidth()
        {
            RectTransform viewport = _homeAuthorsNode != null
                ? _homeAuthorsNode.transform.Find("Viewport") as RectTransform : null;
            return viewport != null && viewport.rect.width > 1f ? viewport.rect.width : 800f;
        }

        /// <summary>
        /// Card sizing for SizeCards: the least card width, the height reserved for text under the
        /// picture, and the gap between cards.
        /// </summary>
        const float MinCardWidth = 230f;
        const float CardTextH = 140f;
        const float CardGap = 14f;

        // A face on a work card or an authors row, if the slot has one.
        void Face(Transform slot, string path, string name, ulong look)
        {
            AvatarImage face = slot.Find(path)?.GetComponent<AvatarImage>();
            if (face != null) face.Show(AvatarId.Of(name, look), _c.Client);
        }

        /// <summary>
        /// Fills every part of a card, including its tags and thumbnail, so a recycled slot keeps
        /// nothing from its previous item.
        /// </summary>
        void FillCard(RectTransform card, WorkEntry e)
        {
            UiNodes.SetText(UiNodes.Text(card, "Name"), e.Name);
            UiNodes.SetText(UiNodes.Text(card, "Author"), e.Author);
            Face(card, "AuthorAvatar", e.Author, e.AuthorLook);
            UiNodes.SetText(UiNodes.Text(card, "Price"), ShowcaseController.PriceText(e.Price));
            UiNodes.SetText(UiNodes.Text(card, "Stats"), Locale.L("showcase.card_stats",
                UiIcons.Like(e.Liked), e.Likes, UiIcons.Glyph(0xEB25), e.Sales));

            SetTag(card, "Badge", e.Featured ? Locale.L("showcase.badge_featured") : null);
            SetTag(card, "Tag", CardTag(e));

            RawImage thumb = card.Find("Thumb")?.GetComponent<RawImage>();
            if (thumb == null) return;
            Texture tex = ThumbOf(e);
            thumb.texture = tex;
            thumb.color = tex != null ? Color.white : ViewBlank;
            // The uv rect is reset to the full texture each time, so a recycled slot does not keep
            // the crop of a skin that was there before. Only skins are fitted again after that.
            thumb.uvRect = new Rect(0f, 0f, 1f, 1f);
            if (tex != null && e.Kind == WorkKind.MapSkin) SkinShots.Fit(thumb, false);
        }

        // The one tag a card shows: withdrawn, mine or owned, in that order.
        static string CardTag(WorkEntry e)
            => e.Withdrawn ? Locale.L("showcase.withdrawn")
             : e.Mine ? Locale.L("showcase.mine")
             : e.Owned ? Locale.L("showcase.owned") : null;

        // A tag with no text is hidden.
        static void SetTag(Transform card, string name, string text)
        {
            Transform tag = card.Find(name);
            if (tag == null) return;
            UiNodes.Show(tag.gameObject, !string.IsNullOrEmpty(text));
            TMP_Text label = UiNodes.Text(tag, "Label");
            UiNodes.SetText(label, text ?? "");
            // A chip hugging its words follows their length.
            if (label == null || string.IsNullOrEmpty(text)) return;
            var rt = (RectTransform)tag;
            float wide = Mathf.Ceil(label.GetPreferredValues(text).x) + 20f;
            // Writes the size only when it differs from the current one.
            if (!Mathf.Approximately(rt.sizeDelta.x, wide)) rt.sizeDelta = new Vector2(wide, rt.sizeDelta.y);
        }

        // Every shown card gets its picture once it has one. The shot fills in after the cards do.
        void Thumbs(UiLoopRows rows, List<WorkEntry> works)
        {
            foreach ((RectTransform card, int i) in rows.Shown())
            {
                if (i >= works.Count) continue;
                RawImage thumb = card.Find("Thumb")?.GetComponent<RawImage>();
                if (thumb == null) continue;
                bool skin = works[i].Kind == WorkKind.MapSkin;
                // A picture already in place stays; a skin shot only has its rect fitted again.
                if (thumb.texture != null && (!skin || SkinShots.IsShot(thumb.texture)))
                {
                    if (skin) SkinShots.Fit(thumb, false);
                    continue;
                }
                Texture tex = ThumbOf(works[i]);
                // Skips the card when the picture is not ready yet or is already in place.
                if (tex == null || tex == thumb.texture) continue;
                thumb.texture = tex;
                thumb.color = Color.white;
                if (skin) SkinShots.Fit(thumb, false);
            }
        }

        // A skin's shot comes from its pack; a program's from the studio.
        Texture ThumbOf(WorkEntry e) => e.Kind == WorkKind.MapSkin
            ? SkinShots.Thumb(e.PackId) : _studio.Thumb(e.Hash);

        // As many cards across as fit the viewport at their least width, never fewer than two.
        static void SizeCards(UiLoopRows rows, GameObject scroll)
        {
            RectTransform viewport = scroll != null ? scroll.transform.Find("Viewport") as RectTransform : null;
            if (viewport == null || rows == null) return;
            float width = viewport.rect.width;
            // A width of 1 or less means the viewport has not been laid out yet, so the last
            // layout stays in place.
            if (width <= 1f) return;
            int across = Mathf.Max(2, Mathf.FloorToInt((width + CardGap) / (MinCardWidth + CardGap)));
            float cardW = Mathf.Floor((width - CardGap * (across - 1)) / across);
            rows.Layout(across, cardW, cardW - 10f + CardTextH + 5f, CardGap);
        }

        /// <summary>
        /// Does nothing without a loaded work. The author's own works, judged by flag or by name,
        /// lose the follow button, the like and the buy button.
        /// </summary>
        void FillWork()
        {
            if (!_c.HasWork) return;
            WorkEntry e = _c.Work;
            UiNodes.SetText(_workName, e.Name);
            UiNodes.SetText(_authorLabel, Locale.L("showcase.author_link", e.Author));
            if (_workAuthorFace != null) _workAuthorFace.Show(AvatarId.Of(e.Author, e.AuthorLook), _c.Client);

            bool mine = e.Mine || _c.IsMe(e.Author);
            UiNodes.Show(_workFollow, !mine);
            UiNodes.SetText(_workFollow != null ? _workFollow.GetComponentInChildren<TMP_Text>(true) : null,
                Locale.L(_c.Follows(e.Author) ? "social.unfollow" : "social.follow"));

            UiNodes.SetText(_workStats, Locale.L("showcase.work_stats",
                UiIcons.Like(e.Liked), e.Likes, UiIcons.Glyph(0xEB25), e.Sales));
            UiNodes.SetText(_like != null ? _like.GetComponentInChildren<TMP_Text>(true) : null,
                Locale.L("showcase.like", UiIcons.Like(e.Liked), e.Likes));
            if (_like != null) _like.interactable = !mine && !e.Withdrawn && !_c.Busy;
            UiNodes.SetChoice(_like, e.Liked);

            int balance = _c.Coupons;
            // The short flag is set only when the balance is known (0 or more), the work is not
            // owned or mine, and the balance is under the price. For example, a balance of 30
            // against a price of 50 is short.
            bool short_ = !e.Owned && !mine && balance >= 0 && balance < e.Price;
            string buyLine;
            // Mine, owned and withdrawn take priority. Confirm wording appears only while
            // confirming with enough funds, and a price of 0 or less reads as a free get.
            if (mine) buyLine = Locale.L("showcase.mine");
            else if (e.Owned) buyLine = Locale.L("showcase.owned");
            else if (e.Withdrawn) buyLine = Locale.L("showcase.withdrawn");
            else if (_c.Confirming && !short_)
                buyLine = Locale.L(e.Price <= 0 ? "showcase.confirm_get" : "showcase.confirm_buy");
            else buyLine = e.Price <= 0 ? Locale.L("showcase.get") : Locale.L("showcase.buy_for", ShowcaseController.PriceText(e.Price));
            UiNodes.SetText(_buy != null ? _buy.GetComponentInChildren<TMP_Text>(true) : null, buyLine);
            UiNodes.SetChoice(_buy, _c.Confirming && !short_);
            // Buying is blocked for the player's own, owned, withdrawn or unaffordable works and
            // while the controller is busy.
            UiNodes.SetUsable(_buy, !mine && !e.Owned && !e.Withdrawn && !short_ && !_c.Busy);

            // Cancel is shown only while a purchase awaits confirmation that the player can
            // afford.
            UiNodes.Show(_cancel, _c.Confirming && !short_);
            // A line that says the player cannot afford it stands over the Buy button already.
            string note = _c.Note;
            if (short_ && note == Locale.L("showcase.funds_short")) note = null;
            UiNodes.Set(_workNote, note);
            if (_workNote != null)
                _workNote.color = _c.Note != null && _c.NoteBad ? UiNodes.Bad : _c.Note != null ? UiNodes.Good : UiNodes.HintColor;
        }

        // The view takes the left share in landscape and the top half in portrait. Anchors are only
        // rewritten when they changed, so the render target is not rebuilt every frame.
        static void Layout(RectTransform view, RectTransform info, bool portrait, float split)
        {
            // For example, with split 0.56 in landscape the view spans x 0 to 0.56 and the info x
            // 0.58 to 1. In portrait the view takes y 0.5 to 1 and the info y 0 to 0.48.
            if (view == null || info == null) return;

            Vector2 viewMin = portrait ? new Vector2(0f, 0.5f) : Vector2.zero;
            Vector2 viewMax = portrait ? Vector2.one : new Vector2(split, 1f);
            Vector2 infoMin = portrait ? Vector2.zero : new Vector2(split + 0.02f, 0f);
            Vector2 infoMax = portrait ? new Vector2(1f, 0.48f) : Vector2.one;

            if (view.anchorMin != viewMin || view.anchorMax != viewMax)
            {
                view.anchorMin = viewMin;
                view.anchorMax = viewMax;
                // Zero offsets make the rect fill its anchors exactly.
                view.offsetMin = view.offsetMax = Vector2.zero;
            }
            if (info.anchorMin != infoMin || info.anchorMax != infoMax)
            {
                info.anchorMin = infoMin;
                info.anchorMax = infoMax;
                info.offsetMin = info.offsetMax = Vector2.zero;
            }
        }

        /// <summary>
        /// Asks the studio for a picture at the view's pixel size. Skins need a pack id that
        /// MapStyles can load, and only programs can be turned by dragging.
        /// </summary>
        void Preview()
        {
            if (_view == null || _viewImage == null || !_c.HasWork) return;
            WorkEntry e = _c.Work;
            Vector2Int size = PixelSize(_view);
            Texture tex;
            string hint;
            if (e.Kind == WorkKind.MapSkin)
            {
                bool known = !string.IsNullOrEmpty(e.PackId) && MapStyles.Load(e.PackId) != null;
                tex = known ? _studio.SkinView(e.PackId, size) : null;
                hint = known ? "" : Locale.L("showcase.skin_unknown");
            }
            else
            {
                Drag(_view);
                tex = _studio.DraletroView(e.Hash, size);
                // The hint is a drag hint once the view is rendered, a failure line if the studio
                // reports this hash as failed, and a loading line otherwise.
                hint = tex != null ? Locale.L("showcase.drag_hint")
                     : _studio.Failed(e.Hash) ? Locale.L("showcase.look_failed") : Locale.L("social.loading");
            }
            _viewImage.texture = tex;
            _viewImage.color = tex != null ? Color.white : ViewBlank;
            UiNodes.Set(_viewHint, hint);
        }

        /// <summary>
        /// Converts the rect's size to screen pixels with the canvas scale factor. For example, 400
        /// by 300 at a scale of 1.5 gives 600 by 450. Without a canvas the scale is 1.
        /// </summary>
        static Vector2Int PixelSize(RectTransform rt)
        {
            Canvas canvas = rt.GetComponentInParent<Canvas>();
            float scale = canvas != null ? canvas.scaleFactor : 1f;
            return new Vector2Int(Mathf.RoundToInt(rt.rect.width * scale), Mathf.RoundToInt(rt.rect.height * scale));
        }

        // A drag starts only with a press inside the view and ends when the button is released.
        void Drag(RectTransform area)
        {
            Mouse m = Mouse.current;
            // Without a mouse, both the local and the studio drag flags are cleared.
            if (m == null) { _dragging = false; _studio.Dragging = false; return; }
            Vector2 pointer = m.position.ReadValue();
            if (m.leftButton.wasPressedThisFrame && RectTransformUtility.RectangleContainsScreenPoint(area, pointer))
            {
                _dragging = true;
                _lastPointer = pointer;
            }
            // Release ends the drag even when the pointer has left the view, and a press that
            // began outside never starts one.
            if (!m.leftButton.isPressed) _dragging = false;
            if (_dragging)
            {
                _studio.Yaw -= (pointer.x - _lastPointer.x) * DragDegreesPerPixel;
                _lastPointer = pointer;
            }
            _studio.Dragging = _dragging;
        }

        /// <summary>
        /// A profile is in one of three states. Null is still loading, and the body stays visible
        /// with loading counts. Ok fills everything. Not ok is unknown: the body and works are
        /// hidden and an unknown line is shown.
        /// </summary>
        void FillPanel()
        {
            PlayerProfile p = _c.Profile;
            bool ok = p != null && p.Ok;
            bool unknown = p != null && !p.Ok;
            string shown = ok ? p.Name : _c.AuthorName;
            UiNodes.SetText(_panelName, shown);

            bool mine = _c.PanelIsMe;
            // A loaded profile carries its own follow state; before that, the controller's follow
            // list is used.
            bool followed = ok ? p.Followed : _c.Follows(shown);
            UiNodes.Show(_panelFollow, ok && !mine);
            UiNodes.SetText(_panelFollow != null ? _panelFollow.GetComponentInChildren<TMP_Text>(true) : null,
                Locale.L(followed ? "panel.followed" : "panel.follow"));
            // The button is highlighted while the player does not yet follow this player.
            UiNodes.SetChoice(_panelFollow, !followed);

            foreach (GameObject go in _panelBody) UiNodes.Show(go, ok || p == null);

            UiNodes.Set(_panelCounts, p == null ? Locale.L("social.loading")
                : ok ? Locale.L("panel.counts", p.Followers, p.Following) : null);

            Bar(_cardsFill, _cardsValue, ok ? p.Cards : 0, ALLATRO.Sim.Card.DeckSize);
            Bar(_figuresFill, _figuresValue, ok ? p.Figurines : 0, 48);

            for (int i = 0; i < Metrics.Length; i++)
            {
                UiNodes.SetText(_rankName[i], SocialBinder.MetricName(Metrics[i]));
                // A place of 0 or less means unranked and shows the no-rank text.
                int place = ok ? p.RankOn(Metrics[i]) : 0;
                UiNodes.SetText(_rankPlace[i], place > 0 ? Locale.L("panel.rank_place", place) : Locale.L("panel.rank_none"));
                // The total is shown only for a loaded profile with at least one ranked player.
                UiNodes.SetText(_rankOf[i], ok && p.Ranked > 0 ? Locale.L("panel.rank_of", p.Ranked) : "");
            }

            // The title never shows fewer works than are already loaded, even when the profile
            // count is lower.
            int worksTotal = Math.Max(ok ? p.Works : 0, _c.AuthorWorks.Count);
            UiNodes.SetText(_panelWorksTitle, Locale.L("panel.tab_works", worksTotal));
            bool worksShown = !unknown;
            UiNodes.Show(_panelWorksNode, worksShown);
            bool generationChanged = _authorGeneration != _c.AuthorGeneration;
            _authorGeneration = _c.AuthorGeneration;
            // No end line until a reply arrives or while the list is empty, then loading or
            // no-more depending on AuthorMore.
            var end = _c.AuthorReply == null || _c.AuthorWorks.Count == 0 ? UiLoopRows.EndLine.None
                : _c.AuthorMore ? UiLoopRows.EndLine.Loading : UiLoopRows.EndLine.NoMore;
            _panelWorks.Set(_c.AuthorWorks.Count, end, generationChanged);
            // The unknown line wins. The empty-works line needs a reply that came back with no
            // works.
            string empty = unknown ? Locale.L("panel.unknown")
                : worksShown && _c.AuthorReply != null && _c.AuthorWorks.Count == 0 ? Locale.L("showcase.empty.author_works") : null;
            UiNodes.Set(_panelEmpty, empty);
        }

        /// <summary>
        /// The fill's right anchor is set to the clamped share. For example, 12 of 48 gives 0.25,
        /// and a total of 0 or less gives 0. At 0 the fill is disabled, so an empty bar draws
        /// nothing.
        /// </summary>
        static void Bar(Image fill, TMP_Text value, int have, int of)
        {
            if (fill != null)
            {
                float f = of > 0 ? Mathf.Clamp01(have / (float)of) : 0f;
                fill.rectTransform.anchorMax = new Vector2(f, 1f);
                fill.enabled = f > 0f;
            }
            UiNodes.SetText(value, Locale.L("panel.progress", have, of));
        }

        /// <summary>
        /// Without a loaded profile the view is blanked, with a loading hint only while the profile
        /// is null. Dragging turns the player model only once the profile is loaded.
        /// </summary>
        void PanelView()
        {
            if (_panelView == null || _panelViewImage == null) return;
            PlayerProfile p = _c.Profile;
            if (p == null || !p.Ok)
            {
                _panelViewImage.texture = null;
                _panelViewImage.color = ViewBlank;
                UiNodes.Set(_panelHint, p == null ? Locale.L("social.loading") : "");
                return;
            }
            Drag(_panelView);
            Texture tex = _studio.PlayerView(p.Name, p.LookHash, PixelSize(_panelView));
            _panelViewImage.texture = tex;
            _panelViewImage.color = tex != null ? Color.white : ViewBlank;
            UiNodes.Set(_panelHint, tex != null ? Locale.L("showcase.drag_hint") : Locale.L("social.loading"));
        }
    }
}
