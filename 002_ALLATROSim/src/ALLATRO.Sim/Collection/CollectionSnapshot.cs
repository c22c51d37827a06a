using System;
using System.IO;

namespace ALLATRO.Sim.Collection
{
    /// <summary>
    /// The PLAYER.SAV payload: one record carrying the collection book
    /// (wood/silver/gold/crystal counts per item), the play stats and the
    /// achievement flags, written in that order.
    /// </summary>
    public sealed class CollectionSnapshot
    {
        /// <summary>The player's card + figurine book (wood/silver/gold/
        /// crystal counts per item).</summary>
        public CollectionBook Book;
        /// <summary>The player's lifetime play statistics.</summary>
        public PlayStats Stats;
        /// <summary>The player's achievement flags.</summary>
        public Achievement Achievements;

        public CollectionSnapshot() { }

        public CollectionSnapshot(CollectionBook book, PlayStats stats,
                                  Achievement achievements)
        {
            Book = book ?? throw new ArgumentNullException(nameof(book));
            Stats = stats ?? throw new ArgumentNullException(nameof(stats));
            Achievements = achievements;
        }

        /// <summary>Nothing unlocked, nothing played, nothing held.</summary>
        public static CollectionSnapshot Empty() =>
            new CollectionSnapshot(new CollectionBook(), new PlayStats(), Achievement.None);

        public void Serialize(BinaryWriter w)
        {
            if (w == null) throw new ArgumentNullException(nameof(w));
            (Book ?? new CollectionBook()).Serialize(w);
            (Stats ?? new PlayStats()).Serialize(w);
            w.Write((int)Achievements);
        }

        public static CollectionSnapshot Deserialize(BinaryReader r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            return new CollectionSnapshot
            {
                Book = CollectionBook.Deserialize(r),
                Stats = PlayStats.Deserialize(r),
                Achievements = (Achievement)r.ReadInt32(),
            };
        }

        public byte[] ToBytes()
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            { Serialize(w); return ms.ToArray(); }
        }

        public static CollectionSnapshot FromBytes(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            using (var r = new BinaryReader(ms))
                return Deserialize(r);
        }

        /// <summary>Independent deep copy, made by a serialization round
        /// trip.</summary>
        public CollectionSnapshot Copy() => FromBytes(ToBytes());

        /// <summary>Content equality — over content, never object
        /// identity, and a null operand never equals.</summary>
        public bool ContentEquals(CollectionSnapshot o) =>
            o != null
            && Book != null && o.Book != null
            && Stats != null && o.Stats != null
            && Book.ContentEquals(o.Book)
            && Stats.ContentEquals(o.Stats)
            && Achievements == o.Achievements;

        /// <summary>The book and stats folded into a
        /// <see cref="Progress"/> value.</summary>
        public Progress ToProgress() =>
            Progress.Of(Book ?? new CollectionBook(), Stats);
    }
}
