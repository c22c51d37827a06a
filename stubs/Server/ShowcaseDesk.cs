// Stand-in for G2.Server (the game's online server, not in this repository): the paid showcase, in memory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ALLATRO.Sim;
using ALLATRO.Sim.Transport;

namespace G2.Server;

/// <summary>Published works, their sales and likes, the coupon wallets: one <see cref="ShowcaseReply"/> per request.</summary>
public sealed class ShowcaseDesk
{
    private const string Bad = "showcase:bad_request";

    private sealed class Work
    {
        public ulong Hash;
        public WorkKind Kind;
        public string Name, Author;
        public int Price;
        public long ListedAt;
        public bool Withdrawn;
        public readonly HashSet<string> Buyers = new HashSet<string>();
        public readonly HashSet<string> Likers = new HashSet<string>();
        public readonly List<DateTime> SoldAt = new List<DateTime>();
        public int WeekSales => SoldAt.Count(t => t > DateTime.UtcNow.AddDays(-ShowcaseRules.WeekDays));
    }

    private readonly World _world;
    private readonly List<Work> _works = new List<Work>();

    public ShowcaseDesk(World world)
    {
        _world = world;
    }

    public ShowcaseReply Answer(Account me, ShowcaseRequest q)
    {
        var reply = new ShowcaseReply { Id = q.Id, Op = q.Op, Kind = q.Kind, Filter = q.Filter, WorkRanking = q.WorkRanking, AuthorRanking = q.AuthorRanking };
        reply.Code = Do(me, q, reply);
        reply.Balance = me.Coupons;
        reply.Income = me.Income;
        return reply;
    }

    public void Totals(string author, out int works, out int sales, out int likes)
    {
        works = sales = likes = 0;
        foreach (Work w in _works)
            if (w.Author == author && !w.Withdrawn) { works++; sales += w.SoldAt.Count; likes += w.Likers.Count; }
    }

    private string Do(Account me, ShowcaseRequest q, ShowcaseReply reply)
    {
        Work work = _works.FirstOrDefault(w => w.Hash == q.Hash);
        switch (q.Op)
        {
            case ShowcaseOp.Wallet:
                return null;
            case ShowcaseOp.List:
            {
                if (!ShowcaseRules.IsValid(q.Kind) || !ShowcaseRules.IsValid(q.Filter)) return Bad;
                bool kept = q.Filter == ShowcaseFilter.Owned || q.Filter == ShowcaseFilter.Mine; // withdrawn works stay on these
                IEnumerable<Work> list = (kept ? _works.Where(w => w.Kind == q.Kind) : Listed(q.Kind)).OrderByDescending(w => w.ListedAt);
                if (q.Filter == ShowcaseFilter.Sales) list = list.OrderByDescending(w => w.SoldAt.Count);
                else if (q.Filter == ShowcaseFilter.Likes) list = list.OrderByDescending(w => w.Likers.Count);
                else if (q.Filter == ShowcaseFilter.Free) list = list.Where(w => w.Price == 0);
                else if (q.Filter == ShowcaseFilter.Featured) list = list.Where(w => false); // nobody here features works
                else if (q.Filter == ShowcaseFilter.Owned) list = list.Where(w => w.Buyers.Contains(me.Name));
                else if (q.Filter == ShowcaseFilter.Following) list = list.Where(w => me.Follows.Contains(w.Author));
                else if (q.Filter == ShowcaseFilter.Mine) list = list.Where(w => w.Author == me.Name);
                return Works(list.ToList(), q, reply, me, false);
            }
            case ShowcaseOp.WorkRank:
            {
                if (!ShowcaseRules.IsValid(q.Kind) || !ShowcaseRules.IsValid(q.WorkRanking)) return Bad;
                Func<Work, long> key = q.WorkRanking switch
                {
                    WorkRanking.Seasonal => w => w.WeekSales,
                    WorkRanking.Liked => w => w.Likers.Count,
                    WorkRanking.Ever => w => w.SoldAt.Count,
                    WorkRanking.Sold => w => (long)w.SoldAt.Count * w.Price,
                    WorkRanking.Plays => w => w.Buyers.Count,
                    WorkRanking.PriceLow => w => -w.Price,
                    WorkRanking.PriceHigh => w => w.Price,
                    _ => w => w.ListedAt,
                };
                return Works(Listed(q.Kind).OrderByDescending(w => w.ListedAt).OrderByDescending(key).ToList(), q, reply, me, true);
            }
            case ShowcaseOp.AuthorRank:
            {
                if (!ShowcaseRules.IsValid(q.AuthorRanking)) return Bad;
                List<AuthorEntry> authors = _works.Where(w => !w.Withdrawn).Select(w => w.Author).Distinct().Select(n => AuthorOf(n, me)).ToList();
                Func<AuthorEntry, int> key = q.AuthorRanking switch
                {
                    AuthorRanking.Seasonal => a => _works.Where(w => w.Author == a.Name).Sum(w => w.WeekSales),
                    AuthorRanking.Followers => a => a.Followers,
                    AuthorRanking.Sold => a => a.Sales,
                    _ => a => 0, // nobody here features authors
                };
                authors = authors.OrderBy(a => a.Name, StringComparer.Ordinal).OrderByDescending(key).ToList();
                if (!TryPage(q, authors.Count, reply, out int first)) return Bad;
                for (int i = first; i < authors.Count && i < first + ShowcaseRules.PageSize; i++)
                {
                    AuthorEntry a = authors[i];
                    a.Rank = i + 1;
                    reply.Authors.Add(a);
                }
                return null;
            }
            case ShowcaseOp.Author:
            {
                if (!PlayerNames.TryNormalize(q.Text, out string name, out _) || !_world.TryGetAccount(name, out _)) return "author:unknown";
                reply.HasAuthor = true;
                reply.Author = AuthorOf(name, me);
                return Works(_works.Where(w => w.Author == name && !w.Withdrawn).OrderByDescending(w => w.ListedAt).ToList(), q, reply, me, false);
            }
            case ShowcaseOp.Work:
                if (work == null) return "work:unknown";
                return Show(work, me, reply);
            case ShowcaseOp.Publish:
            {
                if (!ShowcaseRules.IsValid(q.Kind)) return Bad;
                if (!ShowcaseRules.IsPrice(q.Price)) return "publish:bad_price";
                if (!PlayerNames.TryNormalize(q.Text, out string title, out _)) return "publish:bad_name";
                if (_world.LookOwner(q.Hash) != me.Name) return "publish:not_yours";
                if (work != null) return "publish:taken";
                work = new Work { Hash = q.Hash, Kind = q.Kind, Name = title, Author = me.Name, Price = q.Price, ListedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() };
                _works.Add(work);
                return Show(work, me, reply);
            }
            case ShowcaseOp.Unlist:
                if (work == null || work.Withdrawn) return "work:unknown";
                if (work.Author != me.Name) return "publish:not_yours";
                work.Withdrawn = true;
                return Show(work, me, reply);
            case ShowcaseOp.Buy:
            {
                if (work == null || work.Withdrawn) return "work:unknown";
                if (work.Author == me.Name) return "buy:own";
                if (work.Buyers.Contains(me.Name)) return "buy:owned";
                if (me.Coupons < work.Price) return "buy:funds";
                me.Coupons -= work.Price;
                if (_world.TryGetAccount(work.Author, out Account author))
                {
                    author.Coupons += work.Price;
                    author.Income += work.Price;
                }
                work.Buyers.Add(me.Name);
                work.SoldAt.Add(DateTime.UtcNow);
                return Show(work, me, reply);
            }
            case ShowcaseOp.Like:
                if (work == null || work.Withdrawn) return "work:unknown";
                if (work.Author == me.Name) return "like:own";
                if (q.On) work.Likers.Add(me.Name);
                else work.Likers.Remove(me.Name);
                return Show(work, me, reply);
            case ShowcaseOp.Follow:
            {
                string refusal = _world.Follow(me, q.Text, q.On);
                if (refusal != null) return refusal;
                PlayerNames.TryNormalize(q.Text, out string name, out _);
                reply.HasAuthor = true;
                reply.Author = AuthorOf(name, me);
                return null;
            }
            default:
                return Bad;
        }
    }

    private IEnumerable<Work> Listed(WorkKind kind) => _works.Where(w => w.Kind == kind && !w.Withdrawn);

    private string Works(List<Work> list, ShowcaseRequest q, ShowcaseReply reply, Account me, bool ranked)
    {
        if (!TryPage(q, list.Count, reply, out int first)) return Bad;
        for (int i = first; i < list.Count && i < first + ShowcaseRules.PageSize; i++)
        {
            WorkEntry e = View(list[i], me);
            if (ranked) e.Rank = i + 1;
            reply.Works.Add(e);
        }
        return null;
    }

    /// <summary>The page a request names (its cursor, else its page number); false for one past the end.</summary>
    private static bool TryPage(ShowcaseRequest q, int total, ShowcaseReply reply, out int first)
    {
        int page = q.Page;
        first = 0;
        if (!string.IsNullOrEmpty(q.After) && !int.TryParse(q.After, NumberStyles.None, CultureInfo.InvariantCulture, out page)) return false;
        reply.Total = total;
        reply.Pages = ShowcaseRules.PagesFor(total);
        if (page < 0 || page >= reply.Pages) return false;
        reply.Page = page;
        reply.Next = page + 1 < reply.Pages ? (page + 1).ToString(CultureInfo.InvariantCulture) : null;
        first = page * ShowcaseRules.PageSize;
        return true;
    }

    private string Show(Work work, Account me, ShowcaseReply reply)
    {
        reply.HasWork = true;
        reply.Work = View(work, me);
        return null;
    }

    private WorkEntry View(Work w, Account me) => new WorkEntry
    {
        Hash = w.Hash, Kind = w.Kind, Name = w.Name, Author = w.Author,
        AuthorLook = _world.TryGetAccount(w.Author, out Account a) ? a.LookHash : 0, Price = w.Price, ListedAt = w.ListedAt,
        Sales = w.SoldAt.Count, WeekSales = w.WeekSales, Likes = w.Likers.Count, Owned = w.Buyers.Contains(me.Name),
        Liked = w.Likers.Contains(me.Name), Mine = w.Author == me.Name, Withdrawn = w.Withdrawn
    };

    private AuthorEntry AuthorOf(string name, Account me)
    {
        Totals(name, out int works, out int sales, out int likes);
        return new AuthorEntry
        {
            Name = name, LookHash = _world.TryGetAccount(name, out Account a) ? a.LookHash : 0, Works = works, Sales = sales,
            Likes = likes, Followers = _world.FollowersOf(name), Followed = me.Follows.Contains(name)
        };
    }
}
