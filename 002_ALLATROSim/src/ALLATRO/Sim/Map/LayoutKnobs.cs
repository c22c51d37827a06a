/*
 * Turns a card, or explicit size parameters, into the sizing numbers for one generated map: board
 * size, layout style, and counts of boxes, collectibles, trap kits, traps, glass share and minimum
 * bombs. ForCard reads a level spec from the world config and caps counts by rule budgets that
 * MapAnalyzer scales to the board size. ForSize instead scales a box count given for the 11x11
 * board. Collectibles and trap boxes are carved out of Boxes, and Crates is whatever remains.
 */
using System;
using System.Globalization;

namespace ALLATRO.Sim
{
    // The sizing numbers one generated map is built from.
    public sealed class LayoutKnobs
    {
        public const int FigurinesPerEcosystem = 12;

        public int Width = 11;
        public int Height = 11;
        public LayoutStyle Style = LayoutStyle.Organic;

        public int Boxes;
        public int Collectibles;
        public int TrapBoxes;
        public int Traps;
        public int GlassPercent;
        public int MinBombs;

        // Boxes that are neither collectibles nor trap boxes.
        public int Crates { get { return Boxes - Collectibles - TrapBoxes; } }
        public int Area { get { return Width * Height; } }

        public static int Tier(Card card)
        {
            // A joker of rank 2 is tier 5 and any other joker is tier 4; for other cards, rank 7
            // falls in the 6–10 band and gives tier 2.
            if (card.IsJoker) return card.Rank == 2 ? 5 : 4;
            if (card.Rank <= 5) return 1;
            if (card.Rank <= 10) return 2;
            return 3;
        }

        public static LayoutStyle StyleOf(Suit suit)
        {
            switch (suit)
            {
                case Suit.Spades: return LayoutStyle.Corridors;
                case Suit.Hearts: return LayoutStyle.Maze;
                case Suit.Diamonds: return LayoutStyle.Open;
                case Suit.Clubs: return LayoutStyle.Organic;
                // Any suit other than the four named ones gets the Halls layout.
                default: return LayoutStyle.Halls;
            }
        }

        // How many rings of boxes fit around the centre of a board this size.
        public static int MaxRings(int width, int height)
        {
            // An 11x11 board gives min(5, 5) - 2 = 3 rings, and a 5x5 board gives 0.
            return Math.Min(width / 2, height / 2) - 2;
        }

        public static LayoutKnobs ForCard(Card card, RuleSet rules)
        {
            WorldConfig config = WorldConfig.Default();
            // A null rule set keeps the default config's rules.
            if (rules != null) config.Rules = rules;
            return ForCard(card, config);
        }

        public static LayoutKnobs ForCard(Card card, WorldConfig config)
        {
            if (config == null) throw new ArgumentNullException("config");
            LevelSpec spec = config.For(card);
            RuleSet rules = config.Rules ?? RuleSet.Default;
            LayoutKnobs knobs = new LayoutKnobs
            {
                Width = spec.Width,
                Height = spec.Height,
                Style = StyleOf(card.Suit)
            };
            knobs.Boxes = Math.Min(spec.Boxes, MapAnalyzer.ScaledBudget(rules.MaxBoxes, spec.Width, spec.Height));
            // Jokers may carry up to 48 collectibles; every other card is held to one ecosystem's
            // 12.
            knobs.Collectibles = Math.Min(spec.Collectibles, card.IsJoker ? 48 : FigurinesPerEcosystem);
            // Trap kits only take boxes left over after collectibles, and the count never goes
            // below zero.
            knobs.TrapBoxes = Math.Max(0, Math.Min(spec.TrapKits, knobs.Boxes - knobs.Collectibles));
            knobs.Traps = Math.Min(spec.Traps, MapAnalyzer.ScaledBudget(rules.MaxTraps, spec.Width, spec.Height));
            // Diamonds adds 20 percentage points of glass, still capped at 100.
            knobs.GlassPercent = Math.Min(100, spec.GlassPercent + (card.Suit == Suit.Diamonds ? 20 : 0));
            // Kept between 1 and one more than the ring count, so an 11x11 board allows at most 4.
            knobs.MinBombs = Math.Max(1, Math.Min(spec.MinBombs, MaxRings(spec.Width, spec.Height) + 1));
            return knobs;
        }

        public static LayoutKnobs ForSize(int width, int height, int boxesFor11, int minBombs, int traps,
                                          LayoutStyle style, RuleSet rules)
        {
            LayoutKnobs knobs = new LayoutKnobs { Width = width, Height = height, Style = style };
            knobs.Boxes = ScaleBoxes(boxesFor11, width, height, rules);
            // About a third of the 11x11 count, rounded: 10 gives 11 / 3 = 3. It is also held
            // below Boxes so at least one other box remains.
            knobs.Collectibles = Math.Min((boxesFor11 + 1) / 3, knobs.Boxes - 1);
            // At most one trap box, and none when no box is left after collectibles.
            knobs.TrapBoxes = Math.Min(1, Math.Max(0, knobs.Boxes - knobs.Collectibles));
            knobs.Traps = Math.Min(traps, MapAnalyzer.ScaledBudget(rules.MaxTraps, width, height));
            knobs.GlassPercent = 50;
            knobs.MinBombs = Math.Max(1, Math.Min(minBombs, MaxRings(width, height) + 1));
            return knobs;
        }

        // A box count given for the 11x11 board, scaled to this board's area and capped by the rules.
        private static int ScaleBoxes(int boxesFor11, int width, int height, RuleSet rules)
        {
            const int referenceArea = MapDefinition.DefaultSize * MapDefinition.DefaultSize;
            // Adding half the reference area rounds to nearest. For 20 boxes on 15x15: (4500 + 60)
            // / 121 = 37.
            int scaled = (boxesFor11 * width * height + referenceArea / 2) / referenceArea;
            return Math.Min(scaled, MapAnalyzer.ScaledBudget(rules.MaxBoxes, width, height));
        }

        public string Describe()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "{0}x{1} {2} boxes {3} ({4} collectibles, {5} trap kits, {6} crates) glass {7}% traps {8} min bombs {9}",
                Width, Height, Style.ToString().ToLowerInvariant(), Boxes, Collectibles, TrapBoxes, Crates,
                GlassPercent, Traps, MinBombs);
        }
    }
}
