/*
 * Models one playing card of a 54-card pack of four suits plus two jokers, validating every card
 * built through the constructor. It maps each card to a slot number (jokers after the 52 suited
 * cards) and back, and builds a full deck in slot order. It also turns cards into short letter
 * codes or symbol text and parses either form back.
 */
namespace ALLATRO.Sim
{
    using System;
    using System.Globalization;

    public readonly struct Card : IEquatable<Card>
    {
        public const int Ace = 1;
        public const int Jack = 11;
        public const int Queen = 12;
        public const int King = 13;

        public const int JokerLittle = 1;
        public const int JokerBig = 2;

        public const int DeckSize = 54;

        public readonly Suit Suit;
        public readonly int Rank;
        /// <summary>
        /// Jokers accept only rank 1 or 2; every other suit accepts 1 (Ace) through 13 (King).
        /// Anything else throws, naming the suit and the rejected rank.
        /// </summary>
        public Card(Suit suit, int rank)
        {
            if (suit == Suit.Joker ?
                    (rank != JokerLittle && rank != JokerBig) :
                    rank < Ace || rank > King)
            {
                throw new ArgumentOutOfRangeException(nameof(rank),
                    "Card " + suit + " has no rank " + rank);
            }
            Suit = suit;
            Rank = rank;
        }

        public bool IsJoker => Suit == Suit.Joker;

        /// <summary>
        /// Suited cards take 13 slots per suit value, so rank 5 of suit value 2 gives 2 * 13 + 4 =
        /// 30. The little joker gives 52 and the big joker 53.
        /// </summary>
        public int Index
        {
            get => IsJoker
                ? 52 + (Rank - JokerLittle)
                : (byte)Suit * King + (Rank - Ace);
        }

        /// <summary>
        /// Slots 52 and 53 become the jokers. Below that, the suit is index / 13 and the rank is
        /// index % 13 + 1, so 30 gives suit value 2, rank 5.
        /// </summary>
        public static Card FromIndex(int index)
        {
            if (index < 0 || index >= DeckSize)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }

            if (index >= 52)
            {
                return new Card(Suit.Joker, 1 + (index - 52));
            }
            return new Card(
                (Suit)(byte)(index / King), index % King + 1);
        }

        /// <summary>
        /// Cards come out in slot order via FromIndex, with the two jokers last.
        /// </summary>
        public static Card[] Deck()
        {
            Card[] deck = new Card[DeckSize];
            for (int i = 0; i < DeckSize; ++i)
            {
                deck[i] = Card.FromIndex(i);
            }
            return deck;
        }

        /// <summary>
        /// Letter form such as "S10", "HQ" or "JB", which TryParse reads back.
        /// </summary>
        public string Code => IsJoker
            ? (Rank == JokerBig ? "JB" : "JL")
            : SuitLetter(Suit) + RankText(Rank);

        /// <summary>
        /// Symbol form such as "♥Q" or "Joker★". TryParse also accepts these, because lower-casing
        /// leaves the suit symbols unchanged.
        /// </summary>
        public override string ToString()
        {
            if (IsJoker)
            {
                return Rank == JokerBig ? "Joker★" : "Joker☆";
            }
            return SuitSymbol(Suit) + RankText(Rank);
        }

        public static string SuitSymbol(Suit s) => s switch
        {
            Suit.Spades => "♠",
            Suit.Hearts => "♥",
            Suit.Diamonds => "♦",
            Suit.Clubs => "♣",
            _ => "J",
        };

        public static string SuitLetter(Suit s) => s switch
        {
            Suit.Spades => "S",
            Suit.Hearts => "H",
            Suit.Diamonds => "D",
            Suit.Clubs => "C",
            _ => "J",
        };

        public static string RankText(int rank) => rank switch
        {
            Ace => "A",
            Jack => "J",
            Queen => "Q",
            King => "K",
            _ => rank.ToString(CultureInfo.InvariantCulture),
        };

        public static Card Parse(string text)
        {
            if (!TryParse(text, out Card card))
            {
                throw new FormatException("Not a card: '" + text + "'");
            }
            return card;
        }

        /// <summary>
        /// Returns false rather than throwing on null, empty or unknown text. Input is trimmed and
        /// lower-cased, so " hq " parses as the Queen of Hearts.
        /// </summary>
        public static bool TryParse(string text, out Card card)
        {
            card = default;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            string trimmed = text.Trim();
            string lower = trimmed.ToLowerInvariant();

            if (lower == "jl" || lower == "joker☆" || lower == "joker-"
                || lower == "jokerlittle" || lower == "littlejoker")
            {
                card = new Card(Suit.Joker, JokerLittle);
                return true;
            }
            if (lower == "jb" || lower == "joker★" || lower == "joker+"
                || lower == "jokerbig" || lower == "bigjoker")
            {
                card = new Card(Suit.Joker, JokerBig);
                return true;
            }
            // The joker names are checked first. Any remaining form needs a suit character plus at
            // least one rank character, so the Substring below is never empty.
            if (trimmed.Length < 2)
            {
                return false;
            }

            Suit suit;
            switch (lower[0])
            {
                case 's':
                case '♠':
                    suit = Suit.Spades; break;
                case 'h':
                case '♥':
                    suit = Suit.Hearts; break;
                case 'd':
                case '♦':
                    suit = Suit.Diamonds; break;
                case 'c':
                case '♣':
                    suit = Suit.Clubs; break;
                default:
                    return false;
            }
            string rankText = lower.Substring(1);
            int rank;
            // "1" and "a" both mean Ace, and "t" means 10. Other text must be a number from 2 to
            // 10, so "s11" fails; court cards must be given as letters.
            switch (rankText)
            {
                case "1": case "a": rank = Ace; break;
                case "10": case "t": rank = 10; break;
                case "j": rank = Jack; break;
                case "q": rank = Queen; break;
                case "k": rank = King; break;
                default:
                    // NumberStyles.Integer also allows a sign and surrounding spaces, so "d+7"
                    // parses as rank 7.
                    if (!int.TryParse(rankText,
                            NumberStyles.Integer,
                            CultureInfo.InvariantCulture,
                            out rank)
                        || rank < 2 || rank > 10)
                    {
                        return false;
                    }
                    break;
            }
            card = new Card(suit, rank);
            return true;
        }

        public bool Equals(Card other) =>
            Suit == other.Suit && Rank == other.Rank;
        public override bool Equals(object obj) =>
            obj is Card c && Equals(c);
        /// <summary>
        /// Equal cards share a suit and rank and so a slot number, which keeps the hash code
        /// consistent with Equals.
        /// </summary>
        public override int GetHashCode() => Index;
        public static bool operator ==(Card a, Card b) => a.Equals(b);
        public static bool operator !=(Card a, Card b) => !a.Equals(b);
    }
}
