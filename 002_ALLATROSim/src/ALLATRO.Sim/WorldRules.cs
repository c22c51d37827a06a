using System;

namespace ALLATRO.Sim
{
    /// <summary>
    /// Rules of the game world: the material odds of cards and figurines, and
    /// the deterministic rolls taken on them. Pure functions of constants and
    /// their inputs (card, epoch, index), so the same inputs always give the
    /// same grade.
    /// </summary>
    public static class WorldRules
    {
        /// <summary>Bounds for <see cref="BombsAfterSeam"/>.</summary>
        public const int SeamBombFloor = 3;
        /// <summary>
        /// The floor must not exceed the cap; for example, carrying 1 gives 3 and carrying 12 gives
        /// 9.
        /// </summary>
        public const int SeamBombCap = 9;

        public const int MaterialCount = 4;

        // Odds in percent per grade, lowest grade first; rolls are taken modulo 100.

        private static readonly int[] NumberCardOdds = { 70, 22, 7, 1 };

        private static readonly int[] CourtCardOdds = { 50, 30, 15, 5 };

        /// <summary>A copy of the figurines' material odds in percent per grade.</summary>
        public static int[] FigurineMaterialOdds() => (int[])FigurineOdds.Clone();
        /// <summary>
        /// The first three grades already sum to 100, so figurines never roll the top grade; roll
        /// 99 gives sums 85, 98, 100 and lands on the third.
        /// </summary>
        private static readonly int[] FigurineOdds = { 85, 13, 2, 0 };

        private static readonly int[] JokerOdds = { 20, 35, 30, 15 };

        /// <summary>
        /// A card's material odds in percent per <see cref="MaterialGrade"/>:
        /// jokers, court cards (rank 11 and up) and number cards each have
        /// their own table. The caller gets a copy.
        /// </summary>
        public static int[] CardOdds(Card card)
        {
            if (card.IsJoker) return (int[])JokerOdds.Clone();
            // Ranks 11 and up count as court cards; jokers are checked first so their rank never
            // matters.
            if (card.Rank >= 11) return (int[])CourtCardOdds.Clone();
            return (int[])NumberCardOdds.Clone();
        }

        /// <summary>The material of <paramref name="copyIndex"/> of a card.</summary>
        public static MaterialGrade CardMaterial(Card card, int epoch, int copyIndex) =>
            Roll(CardOdds(card), Hash(card.Index, epoch, 17, copyIndex));

        /// <summary>The material of the figurine with <paramref name="modelId"/> on a card.</summary>
        public static MaterialGrade FigurineMaterial(Card card, int epoch, int modelId) =>
            Roll(FigurineOdds, Hash(card.Index, epoch, 34, modelId));

        /// <summary>
        /// A figurine's suit and number: for a joker, model ids cycle through
        /// the four suits and count up every four; otherwise the card's own
        /// suit and the model id itself. Throws on a model id below 1.
        /// </summary>
        public static void FigurineOf(Card card, int modelId, out Suit ecosystem, out int number)
        {
            if (modelId < 1)
                throw new ArgumentOutOfRangeException("modelId", "collectible ids start at 1");
            if (card.IsJoker)
            {
                // For a joker, model id 6 gives suit index 5 % 4 = 1 and number 5 / 4 + 1 = 2; ids
                // 1 to 4 all have number 1.
                ecosystem = (Suit)(byte)((modelId - 1) % 4);
                number = (modelId - 1) / 4 + 1;
            }
            else
            {
                ecosystem = card.Suit;
                number = modelId;
            }
        }

        /// <summary>The collectible kind of a model id: 1000 is a card item, 1..999 figurines.</summary>
        public static bool IsCardItem(int modelId) => modelId == MapDefinition.AuthorModelId;
        public static bool IsFigurineItem(int modelId) => modelId > 0 && modelId < MapDefinition.AuthorModelId;

        /// <summary>
        /// The carried count clamped between <see cref="SeamBombFloor"/> and
        /// <see cref="SeamBombCap"/>.
        /// </summary>
        public static int BombsAfterSeam(int carried) =>
            Math.Min(SeamBombCap, Math.Max(SeamBombFloor, carried));

        /// <summary>
        /// The grade a percent roll lands on; a roll past the table's sum
        /// lands on the last grade.
        /// </summary>
        public static MaterialGrade Roll(int[] odds, int roll)
        {
            // The double modulo maps negative rolls into 0..99, so -7 becomes 93 instead of
            // staying negative.
            int r = ((roll % 100) + 100) % 100;
            int sum = 0;
            for (int grade = 0; grade < odds.Length; grade++)
            {
                sum += odds[grade];
                if (r < sum) return (MaterialGrade)grade;
            }
            // This is reached only by a table whose odds sum to less than 100.
            return (MaterialGrade)(odds.Length - 1);
        }

        /// <summary>
        /// The shared hash: 32-bit FNV-1a over the card index, epoch, salt and
        /// index, followed by a multiply-xorshift finalizer. Non-negative for
        /// every int input.
        /// </summary>
        public static int Hash(int cardIndex, int epoch, int salt, int index)
        {
            unchecked
            {
                // The FNV offset basis does not fit an int, so it wraps inside unchecked; the
                // multiplies wrap the same way.
                int h = (int)2166136261;
                h = (h ^ cardIndex) * 16777619;
                h = (h ^ epoch) * 16777619;
                h = (h ^ salt) * 16777619;
                h = (h ^ index) * 16777619;
                h = (int)((h ^ ((uint)h >> 15)) * 0x2C1B3C6D);
                h = (int)((h ^ ((uint)h >> 12)) * 0x297A2D39);
                // Masking off the sign bit keeps every result at 0 or above.
                h = (int)((h ^ ((uint)h >> 15)) & 0x7fffffff);
                return h;
            }
        }
    }
}
