/*
 * Keeps the state behind a showcase screen for browsing, liking and buying works and for viewing
 * authors, and turns user actions into requests on a MatchClient. Results come back later through
 * client events. Each request's id is kept in a field, and OnAnswer routes a reply only when its
 * id matches the outstanding one, so replies to superseded requests are dropped. Update must be
 * called repeatedly: it binds to whichever client the supplied function returns and refreshes the
 * current page when the client enters the lobby. Every visible change bumps Revision, and a small
 * back stack of View snapshots lets Back return to earlier pages.
 */
using System;
using System.Collections.Generic;
using ALLATRO.Sim.Transport;
using UnityEngine;

namespace ALLATRO.Game
{
    /// The showcase's back side: browse, like, buy. The screen reads these fields and calls these
    /// methods; nothing here draws.
    public sealed class ShowcaseController
    {
        public enum Page
        {
            Home,
            Work,
            Author,
        }

        /// Home's facets. Works and Authors sort differently.
        public enum Scope
        {
            All,
            Following,
            Owned,
            Mine,
            Authors,
        }

        public enum PanelTab
        {
            Works,
            Stats,
        }

        /// <summary>
        /// Snapshot of one page, pushed by Push and restored by Back; Entry and HasEntry keep the
        /// last known work so the page can show it again before the fresh reply arrives.
        /// </summary>
        private struct View
        {
            public Page Page;
            public ulong Work;
            public WorkEntry Entry;
            public bool HasEntry;
            public string Author;
        }

        /// <summary>
        /// Work sort numbers run from 0 to WorkSorts - 1: 0 featured, 1 newest, 2 sold, 3 seasonal,
        /// 4 liked, 5 price low, 6 price high, as mapped in AskHome, RankingOf and SortCollected.
        /// </summary>
        public const int WorkSorts = 7;
        public const int AuthorSorts = 4;
        /// <summary>
        /// The picker offers work sorts from this number up, so sort 0 is never chosen through
        /// SetSort; SortIndex and SetSort shift by it in both directions.
        /// </summary>
        public const int FirstWorkSort = 1;
        private const int SortNewest = 1;
        private const int SortPriceLow = 5;
        private const int SortPriceHigh = 6;
        /// <summary>
        /// Cap on the number of pages fetched while collecting a narrow list for local sorting.
        /// </summary>
        private const int CollectPages = 20;

        /// <summary>
        /// Read through Client on each use, so a swapped client is seen on the next Update.
        /// </summary>
        private readonly Func<MatchClient> _client;
        /// <summary>
        /// Client whose events are currently subscribed; compared against Client in Update to
        /// detect a swap.
        /// </summary>
        private MatchClient _bound;
        private bool _wasInLobby;
        /// <summary>
        /// True when the home list is a narrow scope under a non-newest sort, so every page is
        /// fetched and then sorted here rather than by the server.
        /// </summary>
        private bool _collecting;
        private int _collectedPages;
        /// <summary>
        /// Last home reply, handed to RequestMore as the continuation point for the next page.
        /// </summary>
        private ShowcaseReply _homeLast;
        /// <summary>
        /// Outstanding request ids: zero means none is pending, and OnAnswer ignores replies whose
        /// id matches no pending field.
        /// </summary>
        private uint _homeMoreAsk;
        private ShowcaseReply _authorLast;
        private uint _authorMoreAsk;
        private uint _profileAsk;
        private uint _homeAsk;
        private uint _workAsk;
        private uint _authorAsk;
        /// <summary>
        /// Marks _workAsk as a like or buy rather than a page load, which changes how a failure is
        /// reported and makes Busy true.
        /// </summary>
        private bool _workAskIsAction;
        /// <summary>
        /// Set when the author page was opened directly, so Back with an empty stack closes the
        /// showcase instead of returning to Home.
        /// </summary>
        private bool _direct;
        private readonly List<View> _back = new List<View>();
        /// <summary>
        /// Hashes of bought Draletro works whose look still has to be saved to the shelf once it
        /// arrives.
        /// </summary>
        private readonly HashSet<ulong> _storeLooks = new HashSet<ulong>();

        public Action Closed;

        public readonly List<WorkEntry> HomeWorks = new List<WorkEntry>();
        public readonly List<AuthorEntry> HomeAuthors = new List<AuthorEntry>();
        public readonly List<WorkEntry> AuthorWorks = new List<WorkEntry>();

        public Page Current { get; private set; }
        public WorkKind Kind { get; private set; }
        public Scope HomeScope { get; private set; }
        public int WorkSort { get; private set; }
        public AuthorRanking AuthorRanking { get; private set; }
        public bool HomeLoading { get; private set; } = true;
        public bool HomeOk { get; private set; }
        public bool HomeMore { get; private set; }
        /// <summary>
        /// True while a further page of the home list has been requested and not yet answered.
        /// </summary>
        public bool HomeMoreAsked => _homeMoreAsk != 0u;
        /// <summary>
        /// Raised each time the home list is replaced or reordered, so the screen can tell the list
        /// is a different one.
        /// </summary>
        public int HomeGeneration { get; private set; }
        /// <summary>
        /// Set only for server rankings with sort numbers 2 to 4; stays false for price sorts,
        /// featured and newest.
        /// </summary>
        public bool HomeRanked { get; private set; }
        public bool SortsAuthors => HomeScope == Scope.Authors;

        public WorkEntry Work { get; private set; }
        public bool HasWork { get; private set; }
        public ulong WorkHash { get; private set; }

        public ShowcaseReply AuthorReply { get; private set; }
        public bool AuthorMore { get; private set; }
        public bool AuthorMoreAsked => _authorMoreAsk != 0u;
        public int AuthorGeneration { get; private set; }
        public string AuthorName { get; private set; }
        public PlayerProfile Profile { get; private set; }
        public PanelTab Tab { get; private set; }

        public string Note { get; private set; }
        public bool NoteBad { get; private set; }
        public bool Confirming { get; private set; }
        public bool Busy => _workAsk != 0u && _workAskIsAction;
        /// <summary>
        /// Counter raised on every change the screen should redraw for.
        /// </summary>
        public int Revision { get; private set; }

        public ShowcaseController(Func<MatchClient> client)
        {
            _client = client;
        }

        public MatchClient Client => _client?.Invoke();

        public bool Ready => Client != null && Client.InLobby;

        /// <summary>
        /// -1 when there is no client; -1 or any negative value is treated elsewhere as an unknown
        /// balance.
        /// </summary>
        public int Coupons => Client == null ? -1 : Client.Coupons;

        /// <summary>
        /// For works the picker index is WorkSort minus FirstWorkSort, for example WorkSort 6 gives
        /// index 5; for authors it is the ranking's numeric value.
        /// </summary>
        public int SortIndex => SortsAuthors ? (int)AuthorRanking : WorkSort - FirstWorkSort;

        /// <summary>
        /// Six work sorts (7 minus 1) or four author rankings.
        /// </summary>
        public int SortCount => SortsAuthors ? AuthorSorts : WorkSorts - FirstWorkSort;

        public bool PanelIsMe
        {
            get
            {
                // Without a successful profile, falls back to comparing the author name with the
                // local player's name.
                if (Profile == null || !Profile.Ok)
                {
                    return IsMe(AuthorName);
                }
                return Profile.Self;
            }
        }

        public void OpenHome(WorkKind kind)
        {
            // Opening Home discards history and resets scope and sort before the first request.
            _back.Clear();
            _direct = false;
            Current = Page.Home;
            Kind = kind;
            HomeScope = Scope.All;
            WorkSort = SortNewest;
            AskHome();
        }

        public void OpenAuthorDirect(string name)
        {
            _back.Clear();
            _direct = true;
            // Current is Home so that Back, with an empty stack and _direct set, closes rather
            // than navigating.
            Current = Page.Home;
            ShowAuthor(name, false);
        }

        public void Update()
        {
            MatchClient client = Client;
            // On a client swap the old events are removed, the new ones added, and every pending
            // id cleared, since ids from the old client can no longer be answered.
            if (client != _bound)
            {
                Unbind();
                _bound = client;
                if (client != null)
                {
                    client.ShowcaseAnswered += OnAnswer;
                    client.ProfileArrived += OnProfile;
                    client.LookArrived += OnLook;
                    client.Refused += OnRefused;
                    client.FriendsChanged += OnFriends;
                }
                _homeAsk = _workAsk = _authorAsk = _homeMoreAsk = _authorMoreAsk = _profileAsk = 0u;
                // Forces the lobby check below to treat the new client as just having entered, so
                // an already-in-lobby client still triggers Refresh.
                _wasInLobby = false;
            }
            bool inLobby = client != null && client.InLobby;
            // Refreshes only on the transition into the lobby, not on every call while inside it.
            if (inLobby && !_wasInLobby)
            {
                Refresh();
            }
            _wasInLobby = inLobby;
        }

        public void Dispose()
        {
            Unbind();
        }

        private void Unbind()
        {
            if (_bound == null)
            {
                return;
            }
            _bound.ShowcaseAnswered -= OnAnswer;
            _bound.ProfileArrived -= OnProfile;
            _bound.LookArrived -= OnLook;
            _bound.Refused -= OnRefused;
            _bound.FriendsChanged -= OnFriends;
            _bound = null;
        }

        /// <summary>
        /// Re-requests whatever page is showing, throwing away its loaded data.
        /// </summary>
        public void Refresh()
        {
            switch (Current)
            {
                case Page.Home:
                    AskHome();
                    break;
                case Page.Work:
                    AskWork();
                    break;
                case Page.Author:
                    AskAuthor();
                    break;
            }
        }

        public void SetKind(WorkKind kind)
        {
            // A kind change in the Authors scope leaves that scope for All, and picking the same
            // kind while on Authors still does so.
            if (Kind == kind && HomeScope != Scope.Authors)
            {
                return;
            }
            Kind = kind;
            if (HomeScope == Scope.Authors)
            {
                HomeScope = Scope.All;
            }
            AskHome();
        }

        public void SetScope(Scope scope)
        {
            if (HomeScope == scope)
            {
                return;
            }
            HomeScope = scope;
            AskHome();
        }

        public void SetSort(int index)
        {
            if (SortsAuthors)
            {
                // Out-of-range or unchanged indices are ignored; for works, index 0 becomes sort 1
                // (newest) and index 5 becomes sort 6 (price high), while index 6 would give 7 and
                // is rejected.
                if (index < 0 || index >= AuthorSorts || (int)AuthorRanking == index)
                {
                    return;
                }
                AuthorRanking = (AuthorRanking)index;
            }
            else
            {
                int sort = index + FirstWorkSort;
                if (index < 0 || sort >= WorkSorts || WorkSort == sort)
                {
                    return;
                }
                WorkSort = sort;
            }

            // A fully collected narrow list is re-sorted here instead of asked again.
            if (_collecting && !HomeLoading && Narrow(HomeScope) && WorkSort != SortNewest)
            {
                SortCollected();
                HomeGeneration++;
                Revision++;
                return;
            }
            AskHome();
        }

        /// <summary>
        /// Scopes limited to the player's own relations (followed, owned, published), which are
        /// fetched as plain lists and cannot be ranked by the server.
        /// </summary>
        private static bool Narrow(Scope scope)
        {
            return scope == Scope.Following || scope == Scope.Owned || scope == Scope.Mine;
        }

        /// <summary>
        /// Only called for narrow scopes; any other scope would fall through to Mine.
        /// </summary>
        private static ShowcaseFilter FilterOf(Scope scope)
        {
            switch (scope)
            {
                case Scope.Owned:
                    return ShowcaseFilter.Owned;
                case Scope.Following:
                    return ShowcaseFilter.Following;
                default:
                    return ShowcaseFilter.Mine;
            }
        }

        /// <summary>
        /// Maps a work sort number to the server ranking; sort 6 and any unlisted number map to
        /// PriceHigh.
        /// </summary>
        private static WorkRanking RankingOf(int sort)
        {
            switch (sort)
            {
                case SortPriceLow:
                    return WorkRanking.PriceLow;
                case 4:
                    return WorkRanking.Liked;
                case 3:
                    return WorkRanking.Seasonal;
                case 2:
                    return WorkRanking.Sold;
                default:
                    return WorkRanking.PriceHigh;
            }
        }

        private void AskHome()
        {
            // Resets all home state first, so the screen shows an empty loading list even if no
            // request can be sent.
            Confirming = false;
            Note = null;
            HomeLoading = true;
            HomeOk = false;
            HomeRanked = false;
            HomeMore = false;
            HomeWorks.Clear();
            HomeAuthors.Clear();
            _homeLast = null;
            _homeMoreAsk = 0u;
            _collectedPages = 0;
            // Example: Owned scope with sort 4 (liked) collects all pages and sorts them locally,
            // while Owned with newest takes the server's order and pages normally.
            _collecting = Narrow(HomeScope) && WorkSort != SortNewest;
            HomeGeneration++;
            Revision++;

            MatchClient client = Client;
            if (client == null || !client.InLobby)
            {
                _homeAsk = 0u;
                return;
            }

            if (HomeScope == Scope.Authors)
            {
                _homeAsk = client.RequestAuthorRanking(AuthorRanking, 0);
            }
            else if (Narrow(HomeScope))
            {
                _homeAsk = client.RequestWorks(Kind, FilterOf(HomeScope), 0);
            }
            else if (WorkSort == 0)
            {
                _homeAsk = client.RequestWorks(Kind, ShowcaseFilter.Featured, 0);
            }
            else if (WorkSort == SortNewest)
            {
                _homeAsk = client.RequestWorks(Kind, ShowcaseFilter.Recent, 0);
            }
            else
            {
                _homeAsk = client.RequestWorkRanking(Kind, RankingOf(WorkSort), 0);
                HomeRanked = WorkSort < SortPriceLow;
            }

            // A negative coupon count means the balance is unknown, so the wallet is fetched
            // alongside the list.
            if (client.Coupons < 0)
            {
                client.RequestWallet();
            }
        }

        public void LoadMore()
        {
            MatchClient client = Client;
            // Paging is refused while collecting, since collection fetches further pages by
            // itself.
            if (Current != Page.Home || _collecting || HomeLoading || !HomeMore || _homeMoreAsk != 0u || client == null || !client.InLobby)
            {
                return;
            }
            // RequestMore can return zero, in which case nothing is pending and no redraw is
            // needed.
            _homeMoreAsk = client.RequestMore(_homeLast);
            if (_homeMoreAsk != 0u)
            {
                Revision++;
            }
        }

        private void OnHomeAnswer(ShowcaseReply reply, bool more)
        {
            if (!reply.Ok)
            {
                // A rejected continuation restarts the whole list from the first page.
                if (more && reply.Code == "showcase:bad_request")
                {
                    AskHome();
                    return;
                }
                HomeLoading = false;
                // A failed first page leaves HomeOk false; a failed later page keeps whatever the
                // earlier pages had established.
                HomeOk = more && HomeOk;
                HomeMore = false;
                SetNote(CodeText(reply.Code), true);
                return;
            }

            // Merges the new page into the list, skipping works already present by hash and
            // authors by name ignoring case, so overlapping pages add no duplicates.
            var seenWorks = new HashSet<ulong>();
            foreach (WorkEntry work in HomeWorks)
            {
                seenWorks.Add(work.Hash);
            }
            foreach (WorkEntry work in reply.Works)
            {
                if (seenWorks.Add(work.Hash))
                {
                    HomeWorks.Add(work);
                }
            }

            var seenAuthors = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (AuthorEntry author in HomeAuthors)
            {
                seenAuthors.Add(author.Name);
            }
            foreach (AuthorEntry author in reply.Authors)
            {
                if (seenAuthors.Add(author.Name))
                {
                    HomeAuthors.Add(author);
                }
            }

            _homeLast = reply;
            HomeMore = reply.Next != null;

            bool ownedList = reply.Op == ShowcaseOp.List && reply.Filter == ShowcaseFilter.Owned;
            // The owned shelf is synced from the first page with a completeness flag, and again
            // from the whole merged list once the last page of a paged owned list arrives.
            if (ownedList && !more)
            {
                ShowcaseShelf.Sync(reply.Kind, reply.Works, !HomeMore);
            }
            else if (ownedList && !HomeMore)
            {
                ShowcaseShelf.Sync(reply.Kind, HomeWorks, true);
            }

            if (_collecting)
            {
                MatchClient client = Client;
                // The counter counts pages received: after page k it is k, so a further page is
                // requested only while k is below 20, giving at most 20 pages.
                if (HomeMore && ++_collectedPages < CollectPages && client != null && client.InLobby)
                {
                    _homeMoreAsk = client.RequestMore(reply);
                    if (_homeMoreAsk != 0u)
                    {
                        // Returns with HomeLoading still true, so the list stays in its loading
                        // state until collection ends.
                        return;
                    }
                }
                // Once collection stops, even if the server still had pages, paging is switched
                // off and the gathered works are sorted.
                HomeMore = false;
                SortCollected();
            }

            HomeLoading = false;
            HomeOk = true;
        }

        /// <summary>
        /// Sorts HomeWorks by WorkSort, highest first except for price low; ties go to the newest
        /// listing for sorts above newest and then to the original position, so equal works keep
        /// their server order.
        /// </summary>
        private void SortCollected()
        {
            var ordered = new List<(WorkEntry Work, int Index)>();
            for (int i = 0; i < HomeWorks.Count; i++)
            {
                ordered.Add((HomeWorks[i], i));
            }

            int sort = WorkSort;
            ordered.Sort((x, y) =>
            {
                int order;
                switch (sort)
                {
                    case 0:
                        // Featured works come before the rest; the comparison is 1 - 0 = 1 when
                        // only x lacks the flag, pushing x after y.
                        order = (y.Work.Featured ? 1 : 0) - (x.Work.Featured ? 1 : 0);
                        break;
                    case SortNewest:
                        order = y.Work.ListedAt.CompareTo(x.Work.ListedAt);
                        break;
                    case 2:
                        order = y.Work.Sales.CompareTo(x.Work.Sales);
                        break;
                    case 3:
                        order = y.Work.WeekSales.CompareTo(x.Work.WeekSales);
                        break;
                    case 4:
                        order = y.Work.Likes.CompareTo(x.Work.Likes);
                        break;
                    case SortPriceLow:
                        order = x.Work.Price.CompareTo(y.Work.Price);
                        break;
                    default:
                        order = y.Work.Price.CompareTo(x.Work.Price);
                        break;
                }
                if (order == 0 && sort > SortNewest)
                {
                    order = y.Work.ListedAt.CompareTo(x.Work.ListedAt);
                }
                return order != 0 ? order : x.Index.CompareTo(y.Index);
            });

            HomeWorks.Clear();
            foreach (var entry in ordered)
            {
                HomeWorks.Add(entry.Work);
            }
        }

        public void ShowWork(WorkEntry work)
        {
            // The current page is saved before switching, so Back returns to it.
            Push();
            Current = Page.Work;
            WorkHash = work.Hash;
            Work = work;
            HasWork = true;
            Note = null;
            Confirming = false;
            AskWork();
        }

        private void AskWork()
        {
            Revision++;
            MatchClient client = Client;
            _workAskIsAction = false;
            if (client == null || !client.InLobby)
            {
                _workAsk = 0u;
                return;
            }
            _workAsk = client.RequestWork(WorkHash);
            // Draletro works also need their look, which arrives separately through OnLook.
            if (HasWork && Work.Kind == WorkKind.Draletro)
            {
                client.RequestLook(WorkHash);
            }
        }

        public void Like()
        {
            MatchClient client = Client;
            // Busy blocks a second like or buy while one is in flight.
            if (!HasWork || client == null || !client.InLobby || Busy)
            {
                return;
            }
            if (Work.Mine)
            {
                Toast.Show(ToastKind.Warning, "showcase.error.like_own");
                return;
            }
            // Sends the opposite of the current liked flag, so each call toggles.
            _workAsk = client.LikeWork(WorkHash, !Work.Liked);
            _workAskIsAction = true;
            Revision++;
        }

        public void Buy()
        {
            MatchClient client = Client;
            if (!HasWork || client == null || !client.InLobby || Busy)
            {
                return;
            }
            // Own, already owned or withdrawn works cannot be bought.
            if (Work.Mine || Work.Owned || Work.Withdrawn)
            {
                return;
            }
            // Blocks the purchase only when the balance is known and below the price; an unknown
            // balance lets the request go out.
            if (client.Coupons >= 0 && client.Coupons < Work.Price)
            {
                return;
            }
            // Purchase takes two calls: the first only enters the confirming state, the second
            // sends the buy.
            if (!Confirming)
            {
                Confirming = true;
                Note = null;
                Revision++;
                return;
            }
            Confirming = false;
            _workAsk = client.BuyWork(WorkHash);
            _workAskIsAction = true;
            if (Work.Kind == WorkKind.Draletro)
            {
                // The look is requested now and saved later by TryStore, once both the look and
                // the shelf ownership exist.
                _storeLooks.Add(WorkHash);
                client.RequestLook(WorkHash);
            }
            Revision++;
        }

        public void CancelBuy()
        {
            if (Confirming)
            {
                Confirming = false;
                Revision++;
            }
        }

        public void ShowAuthor(string name)
        {
            ShowAuthor(name, true);
        }

        private void ShowAuthor(string name, bool push)
        {
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            // The public overload always pushes; the direct opening passes false so no back entry
            // is created.
            if (push)
            {
                Push();
            }
            Current = Page.Author;
            AuthorName = name;
            Tab = PanelTab.Works;
            Note = null;
            Confirming = false;
            AskAuthor();
        }

        /// <summary>
        /// Clears author data and sends two requests at once, one for the author's works and one
        /// for the profile, each answered through a separate event.
        /// </summary>
        private void AskAuthor()
        {
            AuthorReply = null;
            Profile = null;
            AuthorWorks.Clear();
            AuthorMore = false;
            _authorLast = null;
            _authorMoreAsk = 0u;
            AuthorGeneration++;
            Revision++;

            MatchClient client = Client;
            if (client == null || !client.InLobby)
            {
                _authorAsk = 0u;
                _profileAsk = 0u;
                return;
            }
            _authorAsk = client.RequestAuthor(AuthorName, 0);
            _profileAsk = client.RequestProfile(AuthorName);
            if (client.Coupons < 0)
            {
                client.RequestWallet();
            }
        }

        public void LoadMoreAuthorWorks()
        {
            MatchClient client = Client;
            // Requires a first author reply and a continuation, and allows one outstanding page at
            // a time.
            if (Current != Page.Author || AuthorReply == null || !AuthorMore || _authorMoreAsk != 0u || client == null || !client.InLobby)
            {
                return;
            }
            _authorMoreAsk = client.RequestMore(_authorLast);
            if (_authorMoreAsk != 0u)
            {
                Revision++;
            }
        }

        public void SetTab(PanelTab tab)
        {
            if (Tab != tab)
            {
                Tab = tab;
                Revision++;
            }
        }

        /// <summary>
        /// Appends works not yet listed, by hash, and keeps the reply as the next continuation
        /// point.
        /// </summary>
        private void AddAuthorWorks(ShowcaseReply reply)
        {
            var seen = new HashSet<ulong>();
            foreach (WorkEntry work in AuthorWorks)
            {
                seen.Add(work.Hash);
            }
            foreach (WorkEntry work in reply.Works)
            {
                if (seen.Add(work.Hash))
                {
                    AuthorWorks.Add(work);
                }
            }
            _authorLast = reply;
            AuthorMore = reply.Next != null;
        }

        /// <summary>
        /// Following is judged from the client's friend list, with names compared ignoring case; no
        /// list means false.
        /// </summary>
        public bool Follows(string name)
        {
            FriendsList friends = Client?.Friends;
            if (friends == null || string.IsNullOrEmpty(name))
            {
                return false;
            }
            foreach (FriendEntry friend in friends.Entries)
            {
                if (string.Equals(friend.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsMe(string name)
        {
            return !string.IsNullOrEmpty(name) && string.Equals(name, GameSettings.PlayerName, StringComparison.OrdinalIgnoreCase);
        }

        public void ToggleFollow(string name)
        {
            MatchClient client = Client;
            // Players cannot follow themselves; the request sets the opposite of the current
            // following state.
            if (client == null || !client.InLobby || string.IsNullOrEmpty(name) || IsMe(name))
            {
                return;
            }
            client.Follow(name, !Follows(name));
        }

        private void Push()
        {
            _back.Add(new View { Page = Current, Work = WorkHash, Entry = Work, HasEntry = HasWork, Author = AuthorName });
        }

        public void Back()
        {
            // Back first dismisses a pending purchase confirmation, without leaving the page.
            if (Confirming)
            {
                CancelBuy();
                return;
            }
            if (_back.Count == 0)
            {
                // With no history, Back closes from Home or from a direct author opening, and
                // otherwise returns to Home.
                if (Current == Page.Home || _direct)
                {
                    Closed?.Invoke();
                    return;
                }
                Current = Page.Home;
                AskHome();
                return;
            }

            View view = _back[_back.Count - 1];
            _back.RemoveAt(_back.Count - 1);
            Current = view.Page;
            Note = null;
            // The restored page is always asked again, so Home reloads from its first page with
            // the current scope and sort.
            if (view.Page == Page.Home)
            {
                AskHome();
                return;
            }
            if (view.Page == Page.Work)
            {
                WorkHash = view.Work;
                Work = view.Entry;
                HasWork = view.HasEntry;
                AskWork();
                return;
            }
            AuthorName = view.Author;
            AskAuthor();
        }

        public void SetNote(string text, bool bad)
        {
            Note = text;
            NoteBad = bad;
            Revision++;
        }

        /// <summary>
        /// Checks each pending id in turn; each branch clears its id before handling, so a repeated
        /// reply with the same id is ignored.
        /// </summary>
        private void OnAnswer(ShowcaseReply reply)
        {
            if (reply.Id == _homeAsk && _homeAsk != 0u)
            {
                _homeAsk = 0u;
                OnHomeAnswer(reply, false);
                Revision++;
                return;
            }
            if (reply.Id == _homeMoreAsk && _homeMoreAsk != 0u)
            {
                _homeMoreAsk = 0u;
                OnHomeAnswer(reply, true);
                Revision++;
                return;
            }
            if (reply.Id == _authorMoreAsk && _authorMoreAsk != 0u)
            {
                _authorMoreAsk = 0u;
                if (reply.Ok)
                {
                    AddAuthorWorks(reply);
                }
                else if (reply.Code == "showcase:bad_request")
                {
                    // A rejected continuation reloads the author page from the start; other
                    // failures just stop paging.
                    AskAuthor();
                }
                else
                {
                    AuthorMore = false;
                }
                Revision++;
                return;
            }
            if (reply.Id == _workAsk && _workAsk != 0u)
            {
                bool wasAction = _workAskIsAction;
                _workAsk = 0u;
                _workAskIsAction = false;
                // The work is updated only if the reply is for the work still shown, since the
                // user may have moved to another.
                if (reply.HasWork && reply.Work.Hash == WorkHash)
                {
                    Work = reply.Work;
                    HasWork = true;
                }
                if (!reply.Ok)
                {
                    // Failed likes and buys show a toast; a failed page load shows a note on the
                    // page instead.
                    if (wasAction)
                    {
                        Toast.ShowText(ToastKind.Warning, CodeText(reply.Code), null);
                    }
                    else
                    {
                        SetNote(CodeText(reply.Code), true);
                    }
                }
                else if (wasAction && reply.Op == ShowcaseOp.Buy)
                {
                    ShowcaseShelf.Remember(Work);
                    // Stores the look now if it already arrived before the purchase was confirmed.
                    TryStore(WorkHash);
                    Toast.ShowText(
                        ToastKind.Success,
                        Locale.L(Work.Price <= 0 ? "toast.showcase.got" : "toast.showcase.bought", Work.Name),
                        Locale.L(Work.Kind == WorkKind.MapSkin ? "toast.showcase.bought_skin_hint" : "toast.showcase.bought_draletro_hint"));
                }
                Revision++;
                return;
            }
            if (reply.Id == _authorAsk && _authorAsk != 0u)
            {
                _authorAsk = 0u;
                AuthorReply = reply;
                if (reply.Ok)
                {
                    AddAuthorWorks(reply);
                }
                else if (reply.Code != "author:unknown")
                {
                    SetNote(CodeText(reply.Code), true);
                }
                Revision++;
                return;
            }
            // Replies matching no pending request cause a redraw only when their operation is
            // None.
            if (reply.Op == ShowcaseOp.None)
            {
                Revision++;
            }
        }

        private void OnProfile(PlayerProfile profile)
        {
            // Profiles are taken only when they answer the pending profile request.
            if (profile == null || profile.Id != _profileAsk || _profileAsk == 0u)
            {
                return;
            }
            _profileAsk = 0u;
            Profile = profile;
            Revision++;
        }

        private void OnLook(ulong hash)
        {
            // Every look causes a redraw; only looks of recently bought works are saved.
            if (_storeLooks.Contains(hash))
            {
                TryStore(hash);
            }
            Revision++;
        }

        private void TryStore(ulong hash)
        {
            MatchClient client = Client;
            // The look is saved only once the client has it and the shelf lists the work as owned;
            // until then the hash stays queued.
            if (client != null && client.TryGetLook(hash, out byte[] look) && ShowcaseShelf.Owns(hash))
            {
                ShowcaseShelf.StoreLook(hash, look);
                _storeLooks.Remove(hash);
            }
        }

        private void OnRefused(string code)
        {
            // Only refusals of follow requests are shown here.
            if (code == null || !code.StartsWith("follow:"))
            {
                return;
            }
            Toast.ShowText(ToastKind.Warning, SocialController.RefusalText(code), null);
        }

        private void OnFriends(FriendsList list)
        {
            MatchClient client = Client;
            // A friend list change re-requests the shown author's profile, so the panel reflects
            // the new state.
            if (Current == Page.Author && client != null && client.InLobby && !string.IsNullOrEmpty(AuthorName))
            {
                _profileAsk = client.RequestProfile(AuthorName);
            }
            Revision++;
        }

        /// <summary>
        /// Turns a server error code into localized text; unknown codes use a generic message with
        /// the code inserted, and null becomes an empty string.
        /// </summary>
        public static string CodeText(string code)
        {
            switch (code)
            {
                case "work:unknown":
                    return Locale.L("showcase.error.work_unknown");
                case "author:unknown":
                    return Locale.L("showcase.error.author_unknown");
                case "publish:skins_later":
                    return Locale.L("soon.skin_list");
                case "publish:not_yours":
                    return Locale.L("showcase.error.publish_not_yours");
                case "publish:taken":
                    return Locale.L("showcase.error.publish_taken");
                case "publish:bad_name":
                    return Locale.L("showcase.error.publish_bad_name");
                case "publish:bad_price":
                    return Locale.L("showcase.error.publish_bad_price");
                case "like:own":
                    return Locale.L("showcase.error.like_own");
                case "buy:own":
                    return Locale.L("showcase.error.buy_own");
                case "buy:owned":
                    return Locale.L("showcase.owned");
                case "buy:funds":
                    return Locale.L("showcase.funds_short");
                case "showcase:unavailable":
                    return Locale.L("showcase.error.unavailable");
                default:
                    return Locale.L("showcase.error.other", code ?? "");
            }
        }

        public static string PriceText(int price)
        {
            // Prices of zero or less show as free.
            return price > 0 ? UiIcons.Tribits(price) : Locale.L("showcase.free");
        }
    }
}
