using ALLATRO.Sim;

namespace ALLATRO.Game
{
    /// <summary>
    /// Player-facing card names. The spelling goes through the localization store,
    /// keyed by the card's suit and rank codes.
    /// </summary>
    public static class CardNames
    {
        /// <summary>The full name of a card, e.g. for use in a sentence.</summary>
        public static string Of(Card card)
        {
            if (card.IsJoker)
                return Locale.L(card.Rank == 2 ? "card.joker_big" : "card.joker_little");
            return Locale.L("card.name", Locale.L("card.suit." + SuitKey(card.Suit)),
                Locale.L("card.rank." + card.Rank.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        /// <summary>Short face display; jokers use their full name.</summary>
        public static string Short(Card card) => card.IsJoker ? Of(card) : MatchView.SignText(card.ToString());

        private static string SuitKey(Suit suit)
        {
            switch (suit)
            {
                case Suit.Spades:   return "spades";
                case Suit.Hearts:   return "hearts";
                case Suit.Diamonds: return "diamonds";
                default:            return "clubs";
            }
        }
    }
}
