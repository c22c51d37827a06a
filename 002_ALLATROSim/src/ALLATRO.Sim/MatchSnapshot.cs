/*
 * Turns a Match into a versioned byte blob and restores it onto a fresh match. Write emits the
 * header counters, every grid cell, each seat with its setup, the bombs and the banked library
 * entries, and then stamps the match's StateHash. Read must consume the same fields with the same
 * widths in the same order. It creates the match from the setup, checks the board size and seat
 * count, overwrites state in place, and then recomputes StateHash against the stamp, so a layout,
 * setup or content mismatch surfaces as an InvalidDataException.
 */
using System;
using System.IO;
using System.Text;

namespace ALLATRO.Sim {
    /// <summary>One match's resting state as a byte blob, read back onto a fresh match built from the
    /// same setup.</summary>
    public static class MatchSnapshot {
        /// <summary>
        /// Read rejects any other first byte before touching the rest of the blob.
        /// </summary>
        public const byte FormatVersion = 1;

        /// <summary>
        /// Writes UTF-8 without a byte order mark; strings get BinaryWriter's length prefix.
        /// </summary>
        private static readonly Encoding Utf8 = new UTF8Encoding(false);

        // Grids are blob data, most cells empty: a flag byte names the optional columns instead of
        // writing every cell in full.
        private const int CellEntrance = 1, CellTransparent = 2, CellTrapRevealed = 4,
                          CellModel = 8, CellBomb = 0x10, CellTrapOwner = 0x20,
                          CellTrapped = 0x40, CellRearm = 0x80;
        /// <summary>
        /// Four seat booleans packed into one byte: a present, living seat writes 3.
        /// </summary>
        private const int SeatPresent = 1, SeatAlive = 2, SeatExtracted = 4, SeatCaptured = 8;

        public static byte[] Write(Match match) {
            using (var ms = new MemoryStream()) {
                using (var w = new BinaryWriter(ms, Utf8)) {
                    Write(match, w);
                    // Flushes before ToArray so every byte the writer holds has reached the
                    // stream.
                    w.Flush();
                    return ms.ToArray();
                }
            }
        }

        public static void Write(Match match, BinaryWriter w) {
            // Only the match is checked; a null writer fails at the first Write call.
            if (match == null) throw new ArgumentNullException(nameof(match));

            w.Write(FormatVersion);
            w.Write(match.Map.Width);
            w.Write(match.Map.Height);
            w.Write(match.Players.Count);
            w.Write(match.TickCount);
            w.Write((int)match.Phase);
            w.Write(match.PhaseTicks);
            w.Write((int)match.Outcome);
            w.Write(match.WinnerId);
            w.Write(match.RoundNumber);
            w.Write(match.NextBombId);
            w.Write(match.RestockTicks);
            w.Write(match.RestockCount);
            w.Write(match.JoinCount);
            // Read restores this mask separately after RestoreCounters, but its position in the
            // stream is the same.
            w.Write(match.DwellDoorMask);

            // Column-major order, x outer and y inner; Read loops the same way.
            for (int x = 0; x < match.Map.Width; x++)
                for (int y = 0; y < match.Map.Height; y++)
                    WriteCell(w, match.Grid[x, y]);

            for (int i = 0; i < match.Players.Count; i++) {
                PlayerState p = match.Players[i];

                w.Write(p.Id);
                WriteString(w, p.Name);
                w.Write((byte)((p.Present ? SeatPresent : 0) | (p.Alive ? SeatAlive : 0)
                    | (p.Extracted ? SeatExtracted : 0) | (p.CapturedTarget ? SeatCaptured : 0)));
                w.Write(p.Team);
                w.Write(p.Pos.X); w.Write(p.Pos.Y);
                w.Write(p.PrevPos.X); w.Write(p.PrevPos.Y);
                w.Write(p.MoveCooldown); w.Write(p.MoveElapsed); w.Write(p.MoveDuration);
                // Facing is stored as one byte, so Direction values must fit in 0..255.
                w.Write((byte)p.Facing);
                w.Write(p.Bombs); w.Write(p.Traps);
                WriteShape(w, p.Shape);
                w.Write(p.StunRemaining); w.Write(p.StunMinRemaining); w.Write(p.StunnedBy);
                w.Write(p.InvulnerableRemaining); w.Write(p.RespawnTicks); w.Write(p.CaptureLockUntil);
                w.Write(p.Doors); w.Write(p.DoorDwell);
                // The haul is written as a length prefix followed by its entries, including zero
                // entries.
                w.Write(p.Haul.Count);
                for (int h = 0; h < p.Haul.Count; h++)
                    w.Write(p.Haul[h]);

                // The seat's setup pick and setup bomb and trap counts follow its live state; Read
                // hands them to RestoreSeatSetup.
                WriteShape(w, match.PickOf(i));
                w.Write(match.SetupBombsOf(i));
                w.Write(match.SetupTrapsOf(i));
            }

            w.Write(match.Bombs.Count);
            for (int i = 0; i < match.Bombs.Count; i++) {
                BombState b = match.Bombs[i];
                w.Write(b.Id);
                w.Write(b.Pos.X); w.Write(b.Pos.Y);
                w.Write(b.Owner); w.Write(b.Fuse);
                WriteShape(w, b.Shape);
                w.Write((byte)b.Facing);
                // Exploded bombs still in the list are kept, so the list round-trips as it is.
                w.Write(b.Exploded);
            }

            w.Write(match.LibraryBanked.Count);
            for (int i = 0; i < match.LibraryBanked.Count; i++)
                w.Write(match.LibraryBanked[i]);

            // The stamp is the match's state hash, not a checksum of these bytes.
            w.Write(match.StateHash());
        }

        /// <summary>A blob onto a fresh match built from the same setup.  Throws when the blob names a
        /// different-sized match, when the restored state does not hash back to the stamp, or on any
        /// stray byte.</summary>
        public static Match Read(Transport.MatchSetup setup, byte[] data) {
            if (data == null) throw new ArgumentNullException(nameof(data));
            using (var br = new BinaryReader(new MemoryStream(data, false), Utf8)) {
                Match match = Read(setup, br);
                // Trailing bytes are rejected, so two blobs joined together fail after the first
                // one is read.
                if (br.BaseStream.Position != br.BaseStream.Length)
                    throw new InvalidDataException("Match snapshot followed by "
                        + (br.BaseStream.Length - br.BaseStream.Position) + " stray byte(s)");
                return match;
            }
        }

        public static Match Read(Transport.MatchSetup setup, BinaryReader r) {
            if (setup == null) throw new ArgumentNullException(nameof(setup));

            byte format = r.ReadByte();
            if (format != FormatVersion)
                throw new InvalidDataException("Match snapshot format " + format + " != " + FormatVersion);

            // The fresh match fixes the board and the seat objects; everything read after this
            // overwrites its state.
            Match match = setup.CreateMatch();
            int width = r.ReadInt32(), height = r.ReadInt32(), playerCount = r.ReadInt32();
            // A size or seat-count mismatch throws before any grid or seat data is read.
            if (width != match.Map.Width || height != match.Map.Height || playerCount != match.Players.Count)
                throw new InvalidDataException("Match snapshot of a " + width + "x" + height + " board with "
                    + playerCount + " seats, the setup makes " + match.Map.Width + "x" + match.Map.Height
                    + " with " + match.Players.Count);

            int tickCount = r.ReadInt32();
            // Enum values are cast without a range check; an unknown value can only be caught by
            // the hash comparison.
            MatchPhase phase = (MatchPhase)r.ReadInt32();
            int phaseTicks = r.ReadInt32();
            RoundOutcome outcome = (RoundOutcome)r.ReadInt32();
            int winnerId = r.ReadInt32(), roundNumber = r.ReadInt32(), nextBombId = r.ReadInt32();
            int restockTicks = r.ReadInt32(), restockCount = r.ReadInt32(), joinCount = r.ReadInt32();
            match.RestoreCounters(tickCount, phase, phaseTicks, outcome, winnerId,
                roundNumber, nextBombId, restockTicks, restockCount, joinCount);

            match.DwellDoorMask = r.ReadInt32();

            for (int x = 0; x < width; x++)
                for (int y = 0; y < height; y++)
                    match.Grid[x, y] = ReadCell(r);

            for (int i = 0; i < playerCount; i++) {
                PlayerState p = match.Players[i];

                // Seats are overwritten in place on the match's own PlayerState objects, not
                // replaced.
                p.Id = r.ReadInt32();
                p.Name = ReadString(r);
                int seatFlags = r.ReadByte();
                p.Present = (seatFlags & SeatPresent) != 0;
                p.Alive = (seatFlags & SeatAlive) != 0;
                p.Extracted = (seatFlags & SeatExtracted) != 0;
                p.CapturedTarget = (seatFlags & SeatCaptured) != 0;
                p.Team = r.ReadInt32();
                p.Pos = ReadPos(r);
                p.PrevPos = ReadPos(r);
                p.MoveCooldown = r.ReadInt32(); p.MoveElapsed = r.ReadInt32(); p.MoveDuration = r.ReadInt32();
                p.Facing = (Direction)r.ReadByte();
                p.Bombs = r.ReadInt32(); p.Traps = r.ReadInt32();
                p.Shape = ReadShape(r);
                p.StunRemaining = r.ReadInt32(); p.StunMinRemaining = r.ReadInt32(); p.StunnedBy = r.ReadInt32();
                p.InvulnerableRemaining = r.ReadInt32(); p.RespawnTicks = r.ReadInt32();
                p.CaptureLockUntil = r.ReadInt32();
                p.Doors = r.ReadInt32(); p.DoorDwell = r.ReadInt32();

                // ReadCount rejects negative counts only; a huge count runs until the stream ends
                // and ReadInt32 throws.
                int haulCount = ReadCount(r, "haul");
                // Cleared first so that haul entries from the fresh match do not survive the
                // restore.
                p.Haul.Clear();
                for (int h = 0; h < haulCount; h++)
                    p.Haul.Add(r.ReadInt32());

                var pick = ReadShape(r);
                int bombs = r.ReadInt32();
                int traps = r.ReadInt32();
                match.RestoreSeatSetup(i, pick, bombs, traps);
            }

            int bombCount = ReadCount(r, "bomb");
            // Cleared for the same reason; the restored list holds only the blob's bombs.
            match.Bombs.Clear();
            for (int i = 0; i < bombCount; i++) {
                var b = new BombState();
                b.Id = r.ReadInt32();
                b.Pos = ReadPos(r);
                b.Owner = r.ReadInt32();
                b.Fuse = r.ReadInt32();
                b.Shape = ReadShape(r);
                b.Facing = (Direction)r.ReadByte();
                b.Exploded = r.ReadBoolean();
                match.Bombs.Add(b);
            }

            int bankCount = ReadCount(r, "bank");
            match.LibraryBanked.Clear();
            for (int i = 0; i < bankCount; i++)
                match.LibraryBanked.Add(r.ReadInt32());

            ulong hash = r.ReadUInt64();
            ulong actual = match.StateHash();
            // This is the final integrity check; both hashes are shown as 16 hex digits.
            if (actual != hash)
                throw new InvalidDataException("Match snapshot of tick " + tickCount + " restores to hash "
                    + actual.ToString("x16") + ", it was written at " + hash.ToString("x16"));
            return match;
        }

        private static void WriteCell(BinaryWriter w, Cell c) {
            // Absent columns are left out: a cell with only a model and a bomb has flags 8|0x10 =
            // 0x18 and is followed by exactly two ints. The sentinels are -1 for the ids and 0 for
            // the rearm.
            int flags = (c.IsEntrance ? CellEntrance : 0) | (c.Transparent ? CellTransparent : 0)
                | (c.TrapRevealed ? CellTrapRevealed : 0)
                | (c.ModelId != -1 ? CellModel : 0) | (c.BombId != -1 ? CellBomb : 0)
                | (c.TrapOwner != -1 ? CellTrapOwner : 0) | (c.TrappedPlayer != -1 ? CellTrapped : 0)
                | (c.TrapRearm != 0 ? CellRearm : 0);
            // Content is stored as one byte, so CellContent values must fit in 0..255.
            w.Write((byte)c.Content);
            w.Write((byte)flags);
            if ((flags & CellModel) != 0) w.Write(c.ModelId);
            if ((flags & CellBomb) != 0) w.Write(c.BombId);
            if ((flags & CellTrapOwner) != 0) w.Write(c.TrapOwner);
            if ((flags & CellTrapped) != 0) w.Write(c.TrappedPlayer);
            if ((flags & CellRearm) != 0) w.Write(c.TrapRearm);
        }

        private static Cell ReadCell(BinaryReader r) {
            CellContent content = (CellContent)r.ReadByte();
            int flags = r.ReadByte();
            // Initialisers run top to bottom, so the optional ints are read in the same order
            // WriteCell writes them; absent ones get their sentinel back.
            return new Cell {
                Content = content,
                IsEntrance = (flags & CellEntrance) != 0,
                Transparent = (flags & CellTransparent) != 0,
                TrapRevealed = (flags & CellTrapRevealed) != 0,
                ModelId = (flags & CellModel) != 0 ? r.ReadInt32() : -1,
                BombId = (flags & CellBomb) != 0 ? r.ReadInt32() : -1,
                TrapOwner = (flags & CellTrapOwner) != 0 ? r.ReadInt32() : -1,
                TrappedPlayer = (flags & CellTrapped) != 0 ? r.ReadInt32() : -1,
                TrapRearm = (flags & CellRearm) != 0 ? r.ReadInt32() : 0,
            };
        }

        /// <summary>A shape moves by value: its name and the offsets themselves.</summary>
        private static void WriteShape(BinaryWriter w, BlastShape s) {
            // The name may be null and goes through WriteString; the four offsets follow in a
            // fixed order.
            WriteString(w, s.Name);
            w.Write(s.Forward); w.Write(s.Back); w.Write(s.Left); w.Write(s.Right);
        }

        private static BlastShape ReadShape(BinaryReader r) {
            string name = ReadString(r);
            int forward = r.ReadInt32(), back = r.ReadInt32(), left = r.ReadInt32(), right = r.ReadInt32();
            // The shape is rebuilt through its constructor, so the restored shape is an equal
            // value, not the same instance.
            return new BlastShape(name, forward, back, left, right);
        }

        private static GridPos ReadPos(BinaryReader r) {
            // C# evaluates arguments left to right, so X is read before Y, as they were written.
            return new GridPos(r.ReadInt32(), r.ReadInt32());
        }

        private static void WriteString(BinaryWriter w, string s) {
            // A presence flag precedes the text, so null and "" restore differently: null writes
            // only false.
            w.Write(s != null);
            if (s != null) w.Write(s);
        }

        private static string ReadString(BinaryReader r) {
            return r.ReadBoolean() ? r.ReadString() : null;
        }

        private static int ReadCount(BinaryReader r, string what) {
            int count = r.ReadInt32();
            // Guards the haul, bomb and bank loops against a negative length.
            if (count < 0) throw new InvalidDataException("Match snapshot: negative " + what + " count " + count);
            return count;
        }
    }
}
