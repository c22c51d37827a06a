namespace ALLATRO.Game
{
    using System;
    using System.Collections.Generic;
    using ALLATRO.Sim;
    using ALLATRO.Sim.Collection;
    using ALLATRO.Sim.Transport;

    /// <summary>
    /// The leaderboard and the Friends page, as logic: what to ask for, what came back,
    /// and what an error earns in words.
    /// </summary>
    public sealed class SocialController
    {
        public enum Page
        {
            Board,
            Friends,
        }

        private readonly Func<MatchClient> _client;
        private MatchClient _bound;

        // The friends requests that have not come back yet, in the order they went out.
        private readonly Queue<Ask> _asks = new Queue<Ask>();

        public Page Current { get; private set; }

        public LeaderboardMetric Metric { get; private set; }
        public LeaderboardScope Scope { get; private set; }

        public string FollowError { get; private set; }

        // The last page that came back, per board. Kept so flipping between metrics and
        // scopes does not blank the list while a frame is on its way.
        private readonly Dictionary<(LeaderboardMetric, LeaderboardScope), LeaderboardPage> _pages =
            new Dictionary<(LeaderboardMetric, LeaderboardScope), LeaderboardPage>();

        // What is on the wire but not back yet.
        private readonly HashSet<(LeaderboardMetric, LeaderboardScope)> _asked = new HashSet<(LeaderboardMetric, LeaderboardScope)>();

        public SocialController(Func<MatchClient> client) { _client = client; }

        public MatchClient Client
        {
            get { Bind(); return _bound; }
        }

        /// <summary>The page for the shown board, if one has come back for it.</summary>
        public LeaderboardPage Board =>
            _pages.TryGetValue(Key(Metric, Scope), out var page) ? page : null;

        public bool Waiting => _asked.Contains(Key(Metric, Scope));

        /// <summary>The client's own friends list.</summary>
        public FriendsList Friends => Client?.Friends;

        /// <summary>
        /// A page came open: the board asks for its page, Friends asks for the list.
        /// </summary>
        public void Open(Page page)
        {
            // Binding first drops stale waits from a replaced client before the new request goes
            // out.
            Bind();
            FollowError = null;
            if (page == Page.Board) ShowBoard(Metric, Scope);
            else ShowFriends();
        }

        /// <summary>Shows a board and asks for it. Metric and scope travel together.</summary>
        public void ShowBoard(LeaderboardMetric metric, LeaderboardScope scope)
        {
            Current = Page.Board;
            Metric = metric;
            Scope = scope;
            // The view still switches with no client, but nothing is marked waiting, so Waiting
            // stays false.
            if (Client is null) return;
            _asked.Add(Key(metric, scope));
            Client.RequestBoard(metric, scope);
        }

        public void ShowMetric(LeaderboardMetric metric) => ShowBoard(metric, Scope);

        public void ShowScope(LeaderboardScope scope) => ShowBoard(Metric, scope);

        public void ShowFriends()
        {
            Current = Page.Friends;
            FollowError = null;
            if (Client is null) return;
            _asks.Enqueue(Ask.List);
            Client.RequestFriends();
        }

        /// <summary>
        /// Follow a name, typed or pasted: normalised first, and sent to the running client
        /// at once. False, and a line under the box, when it does not qualify: the request
        /// was not sent, so there is nothing to wait for.
        /// </summary>
        public bool Follow(string raw)
        {
            if (!PlayerNames.TryNormalize(raw, out string name, out string issue))
            {
                Refused(MenuBinder.NameErrorText(issue));
                return false;
            }
            // With no client the name may be valid, but false comes back with no error text.
            if (Client is null) return false;
            FollowError = null;
            _asks.Enqueue(Ask.Follow);
            Client.Follow(name, true);
            return true;
        }

        /// <summary>
        /// Unfollow a row's name. Nothing to check it locally: the server answers, and a
        /// refusal comes back through RefusalText.
        /// </summary>
        public void Unfollow(string name)
        {
            if (Client is null || string.IsNullOrEmpty(name)) return;
            FollowError = null;
            _asks.Enqueue(Ask.Unfollow);
            Client.Follow(name, false);
        }

        /// <summary>
        /// The refusal's code -> words. The refusal arrives as "follow:<code>"; the message
        /// is "social.error.<code>", or it falls back to "social.error.other" with the code.
        /// </summary>
        public static string RefusalText(string code)
        {
            // "follow:" is 7 characters, so "follow:x" becomes "x" and the key "social.error.x". A
            // null code gives "social.error.", and the fallback shows the full code, prefix
            // included.
            string raw = code is not null && code.StartsWith("follow:", StringComparison.Ordinal)
                ? code.Substring(7)
                : code ?? "";
            string key = "social.error." + raw;
            return Locale.Has(key) ? Locale.L(key, 50) : Locale.L("social.error.other", code ?? "");
        }

        /// <summary>
        /// Self scope ignores the metric: every Self request shares the Captures slot, so one page
        /// and one waiting flag serve all metrics there.
        /// </summary>
        private static (LeaderboardMetric, LeaderboardScope) Key(LeaderboardMetric metric, LeaderboardScope scope) =>
            (scope == LeaderboardScope.Self ? LeaderboardMetric.Captures : metric, scope);

        /// <summary>
        /// Runs on every Client read. The same instance returns early, so handlers are never added
        /// twice. A new or vanished client drops all pending asks, because their replies would only
        /// come from the old one.
        /// </summary>
        private void Bind()
        {
            var next = _client?.Invoke();
            if (ReferenceEquals(next, _bound)) return;
            if (_bound is not null)
            {
                _bound.BoardArrived -= OnBoard;
                _bound.Refused -= OnRefused;
                _bound.FriendsChanged -= OnFriends;
            }
            _bound = next;
            _asked.Clear();
            _asks.Clear();
            if (next is null) return;
            next.BoardArrived += OnBoard;
            next.Refused += OnRefused;
            next.FriendsChanged += OnFriends;
        }

        /// <summary>Unsubscribes, so a client the shell no longer keeps stops arriving here.</summary>
        public void Release()
        {
            if (_bound is not null)
            {
                _bound.BoardArrived -= OnBoard;
                _bound.Refused -= OnRefused;
                _bound.FriendsChanged -= OnFriends;
            }
            _bound = null;
            _asked.Clear();
            _asks.Clear();
        }

        private void OnBoard(LeaderboardPage page)
        {
            if (page is null) return;
            var key = Key(page.Metric, page.Scope);
            // Stored under the reply's own board, not the shown one. A late reply for another
            // metric or scope fills its slot without changing what is displayed.
            _pages[key] = page;
            _asked.Remove(key);
            PagesReceived++;
        }

        private void OnRefused(string code)
        {
            // Only follow refusals touch the ask queue. Any other refusal code is left to other
            // listeners.
            if (code is null || !code.StartsWith("follow:", StringComparison.Ordinal)) return;
            Refused(RefusalText(code));
            // A refused follow or unfollow gets no list back, so its ask is dropped here.
            if (_asks.Count > 0 && _asks.Peek() != Ask.List) _asks.Dequeue();
        }

        private void Refused(string text)
        {
            FollowError = text;
            // The same text under the box and as a toast: a refusal about someone else's
            // row (an unfollow) has no box to be under.
            Toast.ShowText(ToastKind.Warning, text);
        }

        private void OnFriends(FriendsList list)
        {
            // Assumes lists come back in the order they were asked for. Each list received retires
            // the oldest ask. A list pushed when nothing is pending is ignored, and only a Follow
            // at the head counts as taken.
            if (list is null || _asks.Count == 0) return;
            if (_asks.Dequeue() == Ask.Follow) FollowsTaken++;
        }

        // One per follow the server took.
        public int FollowsTaken { get; private set; }

        // How many boards have come back.
        public int PagesReceived { get; private set; }

        private enum Ask
        {
            List,
            Follow,
            Unfollow,
        }
    }
}
