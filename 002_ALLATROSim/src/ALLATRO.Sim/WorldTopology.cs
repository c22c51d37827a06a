using System;

namespace ALLATRO.Sim
{
    /// <summary>
    /// Where a door leads: the card on the other side, the door it arrives
    /// through, and whether a suit gate stands in between.
    /// </summary>
    public readonly struct Passage
    {
        public readonly Card To;
        public readonly int Door;
        public readonly bool Gated;
        public readonly Suit GateSuit;

        public Passage(Card to, int door, bool gated, Suit gateSuit)
        {
            To = to;
            Door = door;
            Gated = gated;
            GateSuit = gateSuit;
        }

        public override string ToString() =>
            To.ToString() + " " + MapDefinition.EntranceNames[Door] +
            (Gated ? " (gate " + Card.SuitSymbol(GateSuit) + ")" : "");
    }

    /// <summary>
    /// Where the doors lead, as pure functions over (card, door). North and
    /// south step the rank within a suit, west and east step the suit at the
    /// same rank. Past a king or below an ace lie the jokers, reached through
    /// a gate of the card's suit that opens once that suit is unlocked.
    /// </summary>
    public static class WorldTopology
    {
        public const int DoorNorth = 0, DoorSouth = 1, DoorWest = 2, DoorEast = 3;
        public const int DoorCount = 4;

        /// <summary>All four suit bits unlocked.</summary>
        public const int AllSuits = 0x0F;

        /// <summary>
        /// The door a suit's gate uses on a joker board. Throws for a suit
        /// that owns no door.
        /// </summary>
        public static int JokerDoorOf(Suit suit)
            => suit == Suit.Spades ? DoorWest
             : suit == Suit.Hearts ? DoorNorth
             : suit == Suit.Diamonds ? DoorEast
             : suit == Suit.Clubs ? DoorSouth
             : throw new ArgumentOutOfRangeException("suit", "the joker itself owns no door");

        /// <summary>The suit behind a joker board's door. Inverse of JokerDoorOf.</summary>
        public static Suit SuitOfJokerDoor(int door)
            => door == DoorWest ? Suit.Spades
             : door == DoorNorth ? Suit.Hearts
             : door == DoorEast ? Suit.Diamonds
             : door == DoorSouth ? Suit.Clubs
             : throw new ArgumentOutOfRangeException("door");

        /// <summary>
        /// The other end of <paramref name="door"/> on <paramref name="card"/>.
        /// North of a king leads to the high joker and south of an ace to the
        /// low joker, both gated by the card's suit; a joker's doors lead back
        /// to the king (high joker) or the ace (low joker) of the door's suit.
        /// </summary>
        public static Passage Exit(Card card, int door)
        {
            if (door < 0 || door >= DoorCount) throw new ArgumentOutOfRangeException("door");
            if (card.IsJoker)
            {
                Suit suit = SuitOfJokerDoor(door);
                if (card.Rank != 2) return new Passage(new Card(suit, 1), DoorSouth, true, suit);
                return new Passage(new Card(suit, 13), DoorNorth, true, suit);
            }
            switch (door)
            {
                case DoorNorth:
                    if (card.Rank >= 13)
                        return new Passage(new Card(Suit.Joker, 2), JokerDoorOf(card.Suit), true, card.Suit);
                    return new Passage(new Card(card.Suit, card.Rank + 1), DoorSouth, false, card.Suit);
                case DoorSouth:
                    if (card.Rank <= 1)
                        return new Passage(new Card(Suit.Joker, 1), JokerDoorOf(card.Suit), true, card.Suit);
                    return new Passage(new Card(card.Suit, card.Rank - 1), DoorNorth, false, card.Suit);
                case DoorWest:
                    return new Passage(new Card((Suit)(byte)(((byte)card.Suit + 3) % 4), card.Rank), DoorEast, false, card.Suit);
                default:
                    return new Passage(new Card((Suit)(byte)(((byte)card.Suit + 1) % 4), card.Rank), DoorWest, false, card.Suit);
            }
        }

        public static bool HasSuit(int unlockedSuits, Suit suit) => (unlockedSuits & SuitBit(suit)) != 0;
        public static int SuitBit(Suit suit) => 1 << (byte)suit;

        /// <summary>Whether a door is walkable given the unlocked suits: ungated, or its gate's suit unlocked.</summary>
        public static bool IsDoorOpen(Card card, int door, int unlockedSuits)
        {
            Passage passage = Exit(card, door);
            return !passage.Gated || HasSuit(unlockedSuits, passage.GateSuit);
        }

        /// <summary>The open doors of a card as a bit mask, bit i for door i.</summary>
        public static int VisibleDoors(Card card, int unlockedSuits)
        {
            int mask = 0;
            for (int door = 0; door < DoorCount; door++)
            {
                if (IsDoorOpen(card, door, unlockedSuits)) mask |= 1 << door;
            }
            return mask;
        }

        /// <summary>
        /// Whether a board offers a way in: ordinary cards always do, a joker
        /// once one of its doors is open.
        /// </summary>
        public static bool MayEnter(Card card, int unlockedSuits) =>
            !card.IsJoker || VisibleDoors(card, unlockedSuits) != 0;

        /// <summary>The four aces, in suit order.</summary>
        public static Card[] AceCards() => new[]
        {
            new Card(Suit.Spades, 1), new Card(Suit.Hearts, 1),
            new Card(Suit.Diamonds, 1), new Card(Suit.Clubs, 1),
        };

        /// <summary>The name of a board for a card and epoch.</summary>
        public static string BoardName(Card card, int epoch) => MapGenerator.NameOf(card, epoch);

        /// <summary>
        /// Parses a board name of the form "&lt;card&gt;_e&lt;epoch&gt;", the
        /// inverse of <see cref="BoardName"/>.
        /// </summary>
        public static bool TryParseBoardName(string name, out Card card, out int epoch)
        {
            card = default(Card);
            epoch = 0;
            if (string.IsNullOrEmpty(name)) return false;
            int sep = name.LastIndexOf("_e", StringComparison.Ordinal);
            if (sep <= 0) return false;
            int parsed;
            if (!Card.TryParse(name.Substring(0, sep), out card)
                || !int.TryParse(name.Substring(sep + 2),
                                 System.Globalization.NumberStyles.Integer,
                                 System.Globalization.CultureInfo.InvariantCulture,
                                 out parsed))
                return false;
            epoch = parsed;
            return true;
        }

        /// <summary>The index of the entrance at <paramref name="pos"/>, or −1.</summary>
        public static int DoorAt(MapDefinition map, GridPos pos)
        {
            for (int i = 0; i < map.Entrances.Count; i++)
            {
                if (map.Entrances[i] == pos) return i;
            }
            return -1;
        }
    }
}
