using System;
using System.Globalization;

namespace ALLATRO.Sim.Collection
{
    /// <summary>
    /// A card slot or a figurine slot in the collection book — NOT a game
    /// <see cref="Card"/> instance.
    ///
    /// <para><b>Slot keyspace</b> (per <see cref="CollectionKind"/>):</para>
    /// <list type="bullet">
    /// <item><description>Card = exactly the card index (<see
    /// cref="Card.Index"/>). 54 slots.</description></item>
    /// <item><description>Figurine = <c>ecosystem × 12 + (number − 1)</c>
    /// — the ecosystem's suit value over the four ecosystems (<see
    /// cref="EcosystemCount"/>), then the figurine number minus
    /// one. 48 slots.</description></item>
    /// </list>
    /// Each slot holds one count per <see cref="MaterialGrade"/> (see
    /// <see cref="CollectionBook"/>).
    /// </summary>
    public readonly struct CollectionItem : IEquatable<CollectionItem>
    {
        /// <summary>Ecosystems that have figurines (the four suits; the
        /// joker is not one).</summary>
        public const int EcosystemCount = 4;
        /// <summary>Figurines per ecosystem, numbered 1..12.</summary>
        public const int FigurinesPerEcosystem = 12;
        /// <summary>Slot keyspace for cards — exactly a deck.</summary>
        public const int CardSlots = 54;
        /// <summary>Slot keyspace for figurines: 4 ecosystems × 12.</summary>
        public const int FigurineSlots = EcosystemCount * FigurinesPerEcosystem;

        public readonly CollectionKind Kind;
        /// <summary>The card, when <see cref="Kind"/> is
        /// <see cref="CollectionKind.Card"/> (undefined otherwise).</summary>
        public readonly Card Card;
        /// <summary>The ecosystem, when <see cref="Kind"/> is
        /// <see cref="CollectionKind.Figurine"/>
        /// (clubs/diamonds/hearts/spades; the slot keyspace is 12 wide
        /// each).</summary>
        public readonly Suit Ecosystem;
        /// <summary>1..12 when <see cref="Kind"/> is
        /// <see cref="CollectionKind.Figurine"/>. 0 for card items.</summary>
        public readonly int Number;

        private CollectionItem(CollectionKind kind, Card card, Suit ecosystem, int number)
        {
            Kind = kind;
            Card = card;
            Ecosystem = ecosystem;
            Number = number;
        }

        public static CollectionItem ForCard(Card card) =>
            new CollectionItem(CollectionKind.Card, card, Suit.Spades, 0);

        /// <summary>Throws <see cref="ArgumentOutOfRangeException"/> for
        /// the joker or a number outside 1..12.</summary>
        public static CollectionItem ForFigurine(Suit ecosystem, int number)
        {
            if (ecosystem == Suit.Joker)
                throw new ArgumentOutOfRangeException(nameof(ecosystem),
                    "the joker is not an ecosystem");
            if (number < 1 ||
                number > FigurinesPerEcosystem)
                throw new ArgumentOutOfRangeException(nameof(number),
                    "figurine numbers are 1.." + FigurinesPerEcosystem);
            return new CollectionItem(CollectionKind.Figurine, default,
                                      ecosystem, number);
        }

        /// <summary>This item's slot in its kind's keyspace (see the class
        /// doc).</summary>
        public int Slot => Kind == CollectionKind.Card
            ? Card.Index
            : (int)Ecosystem * FigurinesPerEcosystem + (Number - 1);

        /// <summary>Printable code that <see cref="TryParse"/> reads back.</summary>
        public string Code => Kind == CollectionKind.Card
            ? Card.Code
            : Card.SuitLetter(Ecosystem) + "f" + Number.ToString(CultureInfo.InvariantCulture);

        /// <summary>How many slots a kind's keyspace has
        /// (<see cref="CardSlots"/> or <see cref="FigurineSlots"/>).</summary>
        public static int SlotsOf(CollectionKind kind) =>
            kind == CollectionKind.Card ? CardSlots : FigurineSlots;

        /// <summary>The item at a slot; throws <see cref="ArgumentOutOfRangeException"/>
        /// if the slot is not valid for
        /// the kind.</summary>
        public static CollectionItem FromSlot(CollectionKind kind, int slot)
        {
            if (kind == CollectionKind.Card) return ForCard(Card.FromIndex(slot));
            if (slot < 0 || slot >= FigurineSlots)
                throw new ArgumentOutOfRangeException(nameof(slot));
            return ForFigurine((Suit)(slot / FigurinesPerEcosystem),
                               (slot % FigurinesPerEcosystem) + 1);
        }

        public static bool ValidSlot(CollectionKind kind, int slot) =>
            slot >= 0 && slot < SlotsOf(kind);

        /// <summary>
        /// Parse a printable item code: a card code via <see
        /// cref="Card.TryParse"/> (<c>"S13"</c>, <c>"H0"</c> for a joker) or a
        /// figurine code <c>"&lt;ecosystem&gt;f&lt;number&gt;"</c>
        /// (<c>"Sf1"</c>..<c>"Sf12"</c>, <c>"Hf5"</c>, <c>"Cf9"</c>).
        /// </summary>
        public static bool TryParse(string text, out CollectionItem item)
        {
            item = default;
            if (string.IsNullOrEmpty(text)) return false;
            string t = text.Trim();
            if (t.Length >= 3 && (t[1] == 'f' || t[1] == 'F'))
            {
                Suit e;
                switch (char.ToLowerInvariant(t[0]))
                {
                    case 's':
                    case '♠':
                        e = Suit.Spades;
                        break;
                    case 'h':
                    case '♥':
                        e = Suit.Hearts;
                        break;
                    case 'd':
                    case '♦':
                        e = Suit.Diamonds;
                        break;
                    case 'c':
                    case '♣':
                        e = Suit.Clubs;
                        break;
                    default:
                        return false;
                }
                if (!int.TryParse(t.Substring(2),
                                  NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ||
                    n < 1 || n > FigurinesPerEcosystem) return false;
                item = ForFigurine(e, n);
                return true;
            }
            if (!Card.TryParse(t, out Card card)) return false;
            item = ForCard(card);
            return true;
        }

        /// <summary>
        /// Parse a printable item code or throw a <see cref="FormatException"/>.
        /// </summary>
        public static CollectionItem Parse(string text)
        {
            if (!TryParse(text, out CollectionItem item))
                throw new FormatException("Not a collection item: '" + text + "'");
            return item;
        }

        public bool Equals(CollectionItem other) =>
            Kind == other.Kind && Slot == other.Slot;
        public override bool Equals(object obj) =>
            obj is CollectionItem && Equals((CollectionItem)obj);
        public override int GetHashCode() => (int)Kind * 1000 + Slot;
        public static bool operator ==(CollectionItem a, CollectionItem b) => a.Equals(b);
        public static bool operator !=(CollectionItem a, CollectionItem b) => !a.Equals(b);
    }
}
