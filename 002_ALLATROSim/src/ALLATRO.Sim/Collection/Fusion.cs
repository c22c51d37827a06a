namespace ALLATRO.Sim.Collection
{
    /// <summary>
    /// Material fusion: the collection's one grading rule. <see cref="CopiesPerFuse"/>
    /// copies of one item at one material grade become one copy at the
    /// next grade up (wood→silver→gold→crystal), one at a time.
    ///
    /// <para>Pure data over <see cref="CollectionBook"/> — this touches
    /// no engine, no PRNG state, no save. Callers ask <see cref="Check"/> /
    /// <see cref="TryFuse"/> and read the <see cref="FuseResult"/> back —
    /// never a bare bool.</para>
    /// </summary>
    public static class Fusion
    {
        /// <summary>Copies consumed per fusion (one item, one material).</summary>
        public const int CopiesPerFuse = 4;

        /// <summary>The grade a fusion of <paramref name="material"/> grants,
        /// or none at the never-fusable top grade (crystal).</summary>
        public static MaterialGrade? Next(MaterialGrade material) =>
            material == MaterialGrade.Crystal ? (MaterialGrade?)null : material + 1;

        /// <summary>
        /// Why a fusion attempt would or would not proceed, WITHOUT mutating
        /// the book.
        /// </summary>
        public static FuseResult Check(CollectionBook book,
                                       CollectionItem item, MaterialGrade material)
        {
            if (book == null) throw new System.ArgumentNullException(nameof(book));
            if (!CollectionItem.ValidSlot(item.Kind, item.Slot) ||
                (int)material < 0 || (int)material >= CollectionBook.Grades)
                return FuseResult.InvalidItem;
            if (!Next(material).HasValue) return FuseResult.TopGrade;
            return book.CopiesOf(item, material) >= CopiesPerFuse
                ? FuseResult.Fused
                : FuseResult.NotEnoughCopies;
        }

        /// <summary>True if <paramref name="item"/> has at least
        /// <see cref="CopiesPerFuse"/> at <paramref name="material"/> and
        /// that grade has a next grade (crystal does not — never fusable).
        /// Does not mutate.</summary>
        public static bool CanFuse(CollectionBook book,
                                   CollectionItem item, MaterialGrade material) =>
            Check(book, item, material) == FuseResult.Fused;

        /// <summary>
        /// The single deliberate book mutation: if <see cref="Check"/> says
        /// <see cref="FuseResult.Fused"/>, remove
        /// <see cref="CopiesPerFuse"/> at <paramref name="material"/> and
        /// add one at <see cref="Next"/>. Every other result mutates nothing.
        /// </summary>
        public static FuseResult TryFuse(CollectionBook book,
                                         CollectionItem item, MaterialGrade material)
        {
            FuseResult check = Check(book, item, material);
            if (check != FuseResult.Fused) return check;
            if (!book.Remove(item, material, CopiesPerFuse))
                return FuseResult.NotEnoughCopies; // unreachable: checked above
            book.Add(item, Next(material).Value, 1);
            return FuseResult.Fused;
        }

        /// <summary>How many times <paramref name="item"/> could fuse at
        /// <paramref name="material"/> (copies ÷ <see cref="CopiesPerFuse"/>),
        /// 0 if the grade is invalid or has no next grade.</summary>
        public static int FusionsAvailable(CollectionBook book,
                                           CollectionItem item, MaterialGrade material)
        {
            if (Check(book, item, material) == FuseResult.InvalidItem ||
                !Next(material).HasValue)
                return 0;
            return book.CopiesOf(item, material) / CopiesPerFuse;
        }
    }
}
