using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace ALLATRO.Sim.Collection
{
    /// <summary>
    /// What the player owns. Two flat integer arrays — 216 card cells and 192
    /// figurine cells, four grades of each — indexed by <c>slot × 4 +
    /// <see cref="MaterialGrade"/></c>. Every reward adds to it, every fusion
    /// spends 4 of one cell and grants 1 of the next grade, and the gallery
    /// reads it back.
    ///
    /// <para><b>Counts are per material grade.</b> Holding the 2 of spades in
    /// silver does not make you hold it in wood — the wooden one is still
    /// missing, and the collection will happily show you that.</para>
    ///
    /// <para><b>Pure data, no engine.</b> Nothing here touches the engine,
    /// time or anything on the device: you can read, reset, persist and test
    /// the whole book with no play session open.</para>
    /// </summary>
    public sealed class CollectionBook
    {
        /// <summary>
        /// Deserialize rejects any other version byte. Change this whenever the binary layout
        /// changes.
        /// </summary>
        public const byte FormatVersion = 1;

        /// <summary>Material grades stored per item (wood, silver, gold,
        /// crystal) — <c>(int)MaterialGrade</c> is the cell offset within an
        /// item's slot.</summary>
        public const int Grades = 4;

        private readonly int[] _cards = new int[CollectionItem.CardSlots * Grades];
        private readonly int[] _figurines = new int[CollectionItem.FigurineSlots * Grades];

        // ---------------------------------------------------------------
        // Mutation
        // ---------------------------------------------------------------

        /// <summary>
        /// Add copies to a collection item's count at one material grade
        /// ("you added count copies here"). Zero-count adds change nothing.
        /// </summary>
        public void Add(CollectionItem item, MaterialGrade material, int count = 1)
        {
            // A zero count is allowed and changes nothing. Only negatives are refused; taking
            // copies away goes through Remove.
            if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
            Counts(item.Kind)[Cell(item, material)] += count;
        }

        /// <summary>Gallery-facing convenience: add copies of a playing
        /// card (a real card-face reward), at the given grade.</summary>
        public void AddCard(Card card, MaterialGrade material, int count = 1) =>
            Add(CollectionItem.ForCard(card), material, count);

        /// <summary>Gallery-facing convenience: add copies of a figurine
        /// (an ecological-species reward), at the given grade.</summary>
        public void AddFigurine(Suit ecosystem, int number, MaterialGrade material, int count = 1) =>
            Add(CollectionItem.ForFigurine(ecosystem, number), material, count);

        /// <summary>
        /// Remove copies at one material grade if (and only if) the player
        /// owns that many there: true and the counts drop, false and nothing
        /// changes. Fusion (<see cref="Fusion.TryFuse"/>) spends copies
        /// through this.
        /// </summary>
        public bool Remove(CollectionItem item, MaterialGrade material, int count)
        {
            if (count < 0) throw new ArgumentOutOfRangeException(nameof(count));
            int[] counts = Counts(item.Kind);
            int cell = Cell(item, material);
            // The check runs before the subtraction, so a cell never goes below zero, and a failed
            // call leaves it untouched. A count of zero always succeeds.
            if (counts[cell] < count) return false;
            counts[cell] -= count;
            return true;
        }

        /// <summary>Drop every copy of every item (a fresh start).</summary>
        public void Clear()
        {
            Array.Clear(_cards, 0, _cards.Length);
            Array.Clear(_figurines, 0, _figurines.Length);
        }

        /// <summary>Replace this book's whole content with <paramref
        /// name="other"/>'s, in place: every cell becomes <paramref
        /// name="other"/>'s value.</summary>
        public void CopyFrom(CollectionBook other)
        {
            if (other == null) throw new ArgumentNullException(nameof(other));
            // Values are copied into this book's own arrays, so the two books stay independent
            // afterwards. Both books always have the same array lengths.
            Array.Copy(other._cards, _cards, _cards.Length);
            Array.Copy(other._figurines, _figurines, _figurines.Length);
        }

        // ---------------------------------------------------------------
        // Reads ("do you have it, and how many")
        // ---------------------------------------------------------------

        /// <summary>Copies held of this item at exactly this material grade
        /// — the gallery's per-grade read (a silver 2 of spades does not
        /// show up in the wood read).</summary>
        public int CopiesOf(CollectionItem item, MaterialGrade material) =>
            Counts(item.Kind)[Cell(item, material)];

        /// <summary>Total copies held of this item, summed over every
        /// material grade — the "have you collected it" read.</summary>
        public int CopiesOf(CollectionItem item)
        {
            int[] counts = Counts(item.Kind);
            // Slot 5 spans cells 20..23, one cell per grade.
            int baseCell = item.Slot * Grades;
            int total = 0;
            for (int g = 0; g < Grades; g++) total += counts[baseCell + g];
            return total;
        }

        /// <summary>Total copies held at this material grade or better
        /// (gold includes crystal) — "have you collected at least this
        /// grade", the gallery's "collected in gold" read.</summary>
        public int CopiesAtLeast(CollectionItem item, MaterialGrade material)
        {
            int[] counts = Counts(item.Kind);
            int baseCell = item.Slot * Grades;
            int total = 0;
            // This relies on the grades being ordered wood < silver < gold < crystal. Gold (2)
            // sums cells base+2 and base+3.
            for (int g = (int)material; g < Grades; g++) total += counts[baseCell + g];
            return total;
        }

        public int CopiesOf(Card card) => CopiesOf(CollectionItem.ForCard(card));
        public int CopiesOf(Card card, MaterialGrade material) =>
            CopiesOf(CollectionItem.ForCard(card), material);
        public int FigurineCopies(Suit ecosystem, int number) =>
            CopiesOf(CollectionItem.ForFigurine(ecosystem, number));
        public int FigurineCopies(Suit ecosystem, int number, MaterialGrade material) =>
            CopiesOf(CollectionItem.ForFigurine(ecosystem, number), material);

        /// <summary>True if there is at least one copy at any material
        /// grade — "in the collection", the gallery's simplest check.</summary>
        public bool Has(CollectionItem item) => CopiesOf(item) > 0;

        /// <summary>Total card count across the book, every material grade.</summary>
        public int TotalCards => Sum(_cards);
        /// <summary>Total figurine count across the book, every grade.</summary>
        public int TotalFigurines => Sum(_figurines);

        /// <summary>Distinct cards held — a slot counts once whatever
        /// grades of it are held.</summary>
        public int DistinctCards => Distinct(CollectionKind.Card);
        /// <summary>Distinct figurines held.</summary>
        public int DistinctFigurines => Distinct(CollectionKind.Figurine);
        public int Distinct(CollectionKind kind)
        {
            int n = CollectionItem.SlotsOf(kind), held = 0;
            for (int slot = 0; slot < n; slot++)
                if (CopiesOf(CollectionItem.FromSlot(kind, slot)) > 0) held++;
            return held;
        }

        /// <summary>Copies per material grade across every held item of a
        /// kind: [wood, silver, gold, crystal].</summary>
        public int[] CopiesPerGrade(CollectionKind kind)
        {
            int[] counts = Counts(kind);
            var per = new int[Grades];
            // Cell i holds grade i % 4 because cells are laid out as slot × 4 + grade. Cell 13 is
            // slot 3, silver.
            for (int i = 0; i < counts.Length; i++) per[i % Grades] += counts[i];
            return per;
        }

        /// <summary>
        /// Every rank 1..13 of a suit held at <paramref name="atLeast"/>
        /// material or better. Jokers do not count toward suit rank
        /// completion; use <see cref="DeckComplete"/> for all 54 card slots.
        /// </summary>
        public bool SuitComplete(Suit suit, MaterialGrade atLeast = MaterialGrade.Wood)
        {
            // The joker suit has no ace..king run, so it is never complete here.
            if (suit == Suit.Joker) return false;
            for (int rank = Card.Ace; rank <= Card.King; rank++)
                if (CopiesAtLeast(CollectionItem.ForCard(new Card(suit, rank)),
                                  atLeast) == 0)
                    return false;
            return true;
        }

        /// <summary>All 54 card slots — four suits of ace..king plus the
        /// two jokers — each held at at least the material.</summary>
        public bool DeckComplete(MaterialGrade atLeast = MaterialGrade.Wood)
        {
            // Unlike SuitComplete, this walks every card slot, so the two jokers count too.
            for (int slot = 0; slot < CollectionItem.CardSlots; slot++)
                if (CopiesAtLeast(
                        CollectionItem.FromSlot(CollectionKind.Card, slot),
                        atLeast) == 0)
                    return false;

            return true;
        }

        /// <summary>All 12 figurines of an ecosystem held at any material
        /// grade.</summary>
        public bool EcosystemComplete(Suit ecosystem)
        {
            if (ecosystem == Suit.Joker) return false;
            // There is no grade threshold here; any single copy of a figurine is enough.
            for (int number = 1; number <= CollectionItem.FigurinesPerEcosystem; number++)
                if (CopiesOf(CollectionItem.ForFigurine(ecosystem, number)) == 0)
                    return false;
            return true;
        }

        // ----- game-effect reads — recomputed from the held copies, like
        // the SuitComplete family above (no stored derived state). ---

        /// <summary>
        /// Suits unlocked by a complete wood suit (13 ranks, wood or
        /// better): a <see cref="WorldTopology"/> suit-bit mask.
        /// </summary>
        public int UnlockedSuits()
        {
            int mask = 0;
            // Suits 0..3 are checked at the default wood threshold, and the joker is never cast to
            // here.
            for (int s = 0; s < 4; s++)
                if (SuitComplete((Suit)s)) mask |= WorldTopology.SuitBit((Suit)s);
            return mask;
        }

        /// <summary>
        /// Ranks 1..13 of a suit held at wood or better, as bit
        /// <c>1 &lt;&lt; rank</c>. Zero for the joker suit.
        /// </summary>
        public int RankMask(Suit suit)
        {
            int mask = 0;
            if (suit == Suit.Joker) return mask;
            for (int rank = Card.Ace; rank <= Card.King; rank++)
                if (CopiesOf(new Card(suit, rank)) > 0)
                    mask |= 1 << rank;
            return mask;
        }

        /// <summary>True if both books hold the same copies in every
        /// cell.</summary>
        public bool ContentEquals(CollectionBook other)
        {
            if (other == null) return false;
            // Both books always have arrays of the same length, so indexing other's arrays by this
            // book's lengths stays in range.
            for (int i = 0; i < _cards.Length; i++)
                if (_cards[i] != other._cards[i]) return false;
            for (int i = 0; i < _figurines.Length; i++)
                if (_figurines[i] != other._figurines[i]) return false;
            return true;
        }

        /// <summary>FNV-1a hash of every cell, for comparing books by
        /// content rather than by reference (a hash is cheap to record and
        /// compare later, where a full second snapshot of 216+192
        /// counters is not).</summary>
        public ulong Hash()
        {
            // 64-bit FNV-1a offset basis and prime, but each cell is folded in as one 32-bit value
            // rather than byte by byte, cards first and then figurines. Changing that order or the
            // per-cell folding changes every hash, so hashes recorded earlier stop matching.
            ulong h = 14695981039346656037UL;
            for (int i = 0; i < _cards.Length; i++) h = (h ^ (uint)_cards[i]) * 1099511628211UL;
            for (int i = 0; i < _figurines.Length; i++) h = (h ^ (uint)_figurines[i]) * 1099511628211UL;
            return h;
        }

        // ---------------------------------------------------------------
        // PLAYER.SAV domain + text import/export.
        // ---------------------------------------------------------------
        //
        // Binary: a FormatVersion byte, then cards and figurines in that
        // order — for each, a count byte of held items, then for each such
        // item its slot byte and the four grade counts as 32-bit integers.
        // A brand-new book writes the version byte and two zero bytes.

        /// <summary>Write this book to a <see cref="BinaryWriter"/>, in the
        /// shape above (only items at least one copy is held at are
        /// written).</summary>
        public void Serialize(BinaryWriter w)
        {
            if (w == null) throw new ArgumentNullException(nameof(w));
            w.Write(FormatVersion);
            WriteKind(w, CollectionKind.Card, _cards);
            WriteKind(w, CollectionKind.Figurine, _figurines);
        }

        /// <summary>
        /// The held count is written before the records because the reader needs it up front, hence
        /// two passes over the slots. Both the count and each slot go out as one byte, so SlotsOf
        /// must stay at 255 or below.
        /// </summary>
        private static void WriteKind(BinaryWriter w, CollectionKind kind, int[] counts)
        {
            int n = CollectionItem.SlotsOf(kind);
            byte held = 0;
            for (int slot = 0; slot < n; slot++) if (AnyAt(counts, slot)) held++;
            w.Write(held);
            for (int slot = 0; slot < n; slot++)
            {
                // Slots with all four grades at zero are skipped; the reader leaves them at zero,
                // so a round trip keeps every cell. One held card gives 1 + 1 + (1 + 16) + 1 = 20
                // bytes in all.
                if (!AnyAt(counts, slot)) continue;
                w.Write((byte)slot);
                for (int g = 0; g < Grades; g++) w.Write(counts[slot * Grades + g]);
            }
        }

        /// <summary>Read a book written by <see cref="Serialize"/>. Throws
        /// <see cref="InvalidDataException"/> on a different format version
        /// or a malformed/out-of-range record.</summary>
        public static CollectionBook Deserialize(BinaryReader r)
        {
            if (r == null) throw new ArgumentNullException(nameof(r));
            // The reader fills a fresh book, so a throw partway through never leaves a half-read
            // book with the caller.
            var book = new CollectionBook();
            byte version = r.ReadByte();
            if (version != FormatVersion)
                throw new InvalidDataException(
                    "collection format " + version + " != " + FormatVersion);
            // The kind order must match Serialize: cards, then figurines.
            ReadKind(r, CollectionKind.Card, book._cards);
            ReadKind(r, CollectionKind.Figurine, book._figurines);
            return book;
        }

        private static void ReadKind(BinaryReader r, CollectionKind kind, int[] counts)
        {
            int n = CollectionItem.SlotsOf(kind);
            // A stream that ends early fails inside BinaryReader with EndOfStreamException, not
            // InvalidDataException.
            int held = r.ReadByte();
            for (int i = 0; i < held; i++)
            {
                int slot = r.ReadByte();
                if (slot >= n) throw new InvalidDataException(
                    "collection: " + kind + " slot " + slot + " out of range");
                for (int g = 0; g < Grades; g++)
                {
                    int count = r.ReadInt32();
                    if (count < 0) throw new InvalidDataException(
                        "collection: negative count");
                    // This is an assignment, so a slot repeated in the stream keeps its last
                    // record. Parse adds repeats instead.
                    counts[slot * Grades + g] = count;
                }
            }
        }

        /// <summary>The binary bytes of this book (the PLAYER.SAV payload
        /// shape).</summary>
        public byte[] ToBytes()
        {
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            { Serialize(w); return ms.ToArray(); }
        }

        /// <summary>Rebuild a book from bytes written by
        /// <see cref="ToBytes"/>.</summary>
        public static CollectionBook FromBytes(byte[] data)
        {
            // A null array fails in the MemoryStream constructor, before any format check.
            using (var ms = new MemoryStream(data))
            using (var r = new BinaryReader(ms))
                return Deserialize(r);
        }

        /// <summary>
        /// Human-readable form: one space-separated token per held item, e.g.
        /// <c>"S13=0,0,0,1 H11=1,0,0,0 H12=0,0,3,3"</c> — code then four
        /// comma-separated counts in grade order (wood,silver,gold,crystal).
        /// </summary>
        public string ToText()
        {
            var sb = new StringBuilder();
            AppendKind(sb, CollectionKind.Card, _cards);
            AppendKind(sb, CollectionKind.Figurine, _figurines);
            return sb.ToString();
        }

        private static void AppendKind(StringBuilder sb, CollectionKind kind, int[] counts)
        {
            // Invariant culture keeps counts free of locale signs and separators, so ToText output
            // reads back through Parse on any device.
            var inv = CultureInfo.InvariantCulture;
            int n = CollectionItem.SlotsOf(kind);
            for (int slot = 0; slot < n; slot++)
            {
                if (!AnyAt(counts, slot)) continue;
                // The space goes only between tokens, so an empty book gives an empty string.
                if (sb.Length > 0) sb.Append(' ');
                CollectionItem item = CollectionItem.FromSlot(kind, slot);
                sb.Append(item.Code).Append('=');
                for (int g = 0; g < Grades; g++)
                {
                    if (g > 0) sb.Append(',');
                    sb.Append(counts[slot * Grades + g].ToString(inv));
                }
            }
        }

        /// <summary>
        /// Parse the text form (<c>"S13=0,0,0,1 H12=0,0,3,3"</c>) into a
        /// new book. '#' starts a comment-to-end-of-line; empty tokens and
        /// blank lines are ignored. Items may repeat — their counts add.
        /// Throws <see cref="FormatException"/> on a token that is not an
        /// item code and four integer counts.
        /// </summary>
        public static CollectionBook Parse(string text)
        {
            var book = new CollectionBook();
            // Null reads as an empty book rather than a failure.
            if (text == null) return book;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw;
                int hash = line.IndexOf('#');
                if (hash >= 0) line = line.Substring(0, hash);
                // '\r' is a separator here, so CRLF text parses the same as LF text.
                foreach (string token in line.Split(new[] { ' ', '\t', '\r' },
                                                    StringSplitOptions.RemoveEmptyEntries))
                    book.AddToken(token);
            }
            return book;
        }

        /// <summary>Add one parsed text token (<c>CODE=w,s,g,c</c>) — the
        /// <see cref="Parse"/> line grammar for a single item. Throws
        /// <see cref="FormatException"/> on a bad token (no '=', unknown
        /// code, wrong count list, non-integer count).</summary>
        public void AddToken(string token)
        {
            int eq = token.IndexOf('=');
            // This rejects a token with no '=' (-1) and one with an empty code (0).
            if (eq <= 0)
                throw new FormatException("collection token '" + token + "' wants CODE=w,s,g,c");
            if (!CollectionItem.TryParse(token.Substring(0, eq), out CollectionItem item))
                throw new FormatException(
                    "collection token '" + token + "': unknown item");
            string[] parts = token.Substring(eq + 1).Split(',');
            if (parts.Length != Grades)
                throw new FormatException(
                    "collection token '" + token + "' wants " + Grades +
                    " counts");
            int[] counts = Counts(item.Kind);
            for (int g = 0; g < Grades; g++)
            {
                // NumberStyles.Integer also accepts a leading '+' and surrounding whitespace.
                // Negative counts are refused here, as Add and Remove do.
                if (!int.TryParse(parts[g], NumberStyles.Integer,
                                  CultureInfo.InvariantCulture, out int count) || count < 0)
                    throw new FormatException(
                        "collection token '" + token + "': bad count '" +
                        parts[g] + "'");
                // Counts are added, not set, which is why repeated items sum. If a later grade in
                // the token is bad, the grades before it have already been added when the
                // exception is thrown.
                counts[item.Slot * Grades + g] += count;
            }
        }

        // ---------------------------------------------------------------

        private int[] Counts(CollectionKind kind) =>
            kind == CollectionKind.Card ? _cards : _figurines;

        private static int Cell(CollectionItem item, MaterialGrade material)
        {
            int g = (int)material;
            // The material is the only thing checked here. The slot is used as CollectionItem
            // supplies it.
            if (g < 0 || g >= Grades) throw new ArgumentOutOfRangeException(nameof(material));
            return item.Slot * Grades + g;
        }

        private static bool AnyAt(int[] counts, int slot)
        {
            int baseCell = slot * Grades;
            // A slot counts as held if any grade is non-zero. Serialize, ToText and the distinct
            // counts all agree on this rule.
            for (int g = 0; g < Grades; g++) if (counts[baseCell + g] != 0) return true;
            return false;
        }

        private static int Sum(int[] a)
        {
            int total = 0;
            for (int i = 0; i < a.Length; i++) total += a[i];
            return total;
        }
    }
}
