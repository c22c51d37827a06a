/*
 * Turns a collection book into a set of Achievement flags. Suit, ecosystem and deck flags come
 * straight from the book's own checks. Four of a kind and straight flush are worked out here from
 * each suit's rank bit mask, where bit r means rank r is held. Bits splits a set into its single
 * flags, and Describe joins their names into text.
 */
using System.Collections.Generic;

namespace ALLATRO.Sim.Collection
{
    /// <summary>Which <see cref="Achievement"/> bits a collection book satisfies, from the book's own completion checks.</summary>
    public static class Achievements
    {
        /// <summary>
        /// Both tables are indexed by (int)Suit, so their order must match the Suit enum: Spades,
        /// Hearts, Diamonds, Clubs.
        /// </summary>
        private static readonly Achievement[] SuitBits =
            { Achievement.SuitSpades, Achievement.SuitHearts, Achievement.SuitDiamonds, Achievement.SuitClubs };
        private static readonly Achievement[] EcosystemBits =
            { Achievement.EcosystemSpades, Achievement.EcosystemHearts, Achievement.EcosystemDiamonds, Achievement.EcosystemClubs };

        /// <summary>The single bits of a set, lowest first.</summary>
        public static IEnumerable<Achievement> Bits(Achievement set)
        {
            // Only the low 32 bits are tested, which covers every value an int cast can carry.
            for (int i = 0; i < 32; i++)
                if (((int)set & (1 << i)) != 0) yield return (Achievement)(1 << i);
        }

        /// <summary>Ranks 1..13 held in all four suits.</summary>
        public static List<int> FourOfAKindRanks(CollectionBook book)
        {
            var ranks = new List<int>();
            // ANDing the four masks leaves bit r set only when every suit holds rank r.
            int all = book.RankMask(Suit.Spades) & book.RankMask(Suit.Hearts)
                & book.RankMask(Suit.Diamonds) & book.RankMask(Suit.Clubs);
            for (int rank = Card.Ace; rank <= Card.King; rank++)
                if ((all & (1 << rank)) != 0) ranks.Add(rank);
            return ranks;
        }

        /// <summary>Suits holding five in a row (ace low or ace high).</summary>
        public static int StraightFlushSuits(CollectionBook book)
        {
            int count = 0;
            for (int suit = 0; suit < 4; suit++)
            {
                int mask = book.RankMask((Suit)suit);
                // Copying bit 1 into bit 14 lets the ace close a high run: bits 10 to 14 then
                // match 31 << 10.
                if ((mask & (1 << 1)) != 0) mask |= 1 << 14;
                // Windows start at bits 1 through 10; the break makes each suit count at most
                // once, however many runs it has.
                for (int low = 1; low + 4 <= 14; low++)
                    if ((mask & (31 << low)) == 31 << low) { count++; break; }
            }
            return count;
        }

        public static Achievement Evaluate(CollectionBook book)
        {
            Achievement earned = Achievement.None;
            for (int suit = 0; suit < 4; suit++)
            {
                if (book.SuitComplete((Suit)suit)) earned |= SuitBits[suit];
                if (book.EcosystemComplete((Suit)suit)) earned |= EcosystemBits[suit];
            }
            // Each DeckComplete check stands alone, so a book can earn several deck flags at once.
            if (book.DeckComplete(MaterialGrade.Wood)) earned |= Achievement.DeckAny;
            if (book.DeckComplete(MaterialGrade.Silver)) earned |= Achievement.DeckSilver;
            if (book.DeckComplete(MaterialGrade.Gold)) earned |= Achievement.DeckGold;
            if (book.DeckComplete(MaterialGrade.Crystal)) earned |= Achievement.DeckCrystal;
            if (FourOfAKindRanks(book).Count > 0) earned |= Achievement.FourOfAKind;
            if (StraightFlushSuits(book) > 0) earned |= Achievement.StraightFlush;
            return earned;
        }

        /// <summary>"SuitSpades, DeckAny" or "none".</summary>
        public static string Describe(Achievement set)
        {
            var names = new List<string>();
            foreach (Achievement bit in Bits(set)) names.Add(bit.ToString());
            // An empty set gives "none"; otherwise names appear lowest bit first.
            return names.Count == 0 ? "none" : string.Join(", ", names);
        }
    }
}
