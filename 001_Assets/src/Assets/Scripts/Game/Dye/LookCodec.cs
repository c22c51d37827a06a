using System;
using System.IO;
using System.Text;
using UnityEngine;
using ALLATRO.Game.Outfits;

namespace ALLATRO.Game.Dye
{
/// <summary>
/// A complete fighter LOOK as ONE blob: the dye text, its painted brush + finish, and (when it has
/// one) the outfit it wears, laid out as a small fixed set of size-prefixed sections.
///
/// Layout: four magic bytes, the version byte, a flags byte, then the text, brush and finish
/// sections. Version 2 adds an outfit section after them; version 1 is the same blob without it.
/// A look whose images would exceed the size budget is packed without them and flagged
/// <see cref="Parts.TextOnly"/>.
/// </summary>
public static class LookCodec
{
    /// <summary>Four bytes opening every look.</summary>
    private static readonly byte[] Magic = { (byte)'G', (byte)'2', (byte)'L', (byte)'K' };

    /// <summary>The envelope that carries an outfit section.</summary>
    public const byte FormatVersion = 2;

    /// <summary>The envelope without an outfit section.</summary>
    public const byte DyeOnlyVersion = 1;

    /// <summary>The flags byte: the images were left out and only the text travelled.</summary>
    private const byte FlagTextOnly = 0x01;

    /// <summary>The key of an outfit line inside dye text.</summary>
    private const string OutfitKey = "outfit";

    /// <summary>The largest look, in bytes, that still carries its images.</summary>
    private const int EmbedBudget = 262144;

    /// <summary>The whole of the local player's look as one blob: the dye text, the brush and
    /// finish images beside it, and its outfit. Null when the local dye file does not exist.
    ///
    /// <paramref name="withOutfit"/> FALSE packs no outfit at all.</summary>
    public static byte[] PackLocal(bool withOutfit = true)
    {
        string dir = DyeStore.Directory;
        string id  = "local";
        string file = Path.Combine(dir, id + ".txt");
        if (!File.Exists(file)) return null;
        string brush  = Path.Combine(dir, id + ".brush.png");
        string finish = Path.Combine(dir, id + ".finish.png");
        return Pack(File.ReadAllText(file),
                    File.Exists(brush)  ? File.ReadAllBytes(brush)  : null,
                    File.Exists(finish) ? File.ReadAllBytes(finish) : null,
                    // "" means no outfit; null takes the one the dye text names.
                    withOutfit ? null : "");
    }

    /// <summary>Assemble a look. <paramref name="outfit"/> null takes the outfit line the dye text
    /// carries. A look with an outfit packs as <see cref="FormatVersion"/>, one without as
    /// <see cref="DyeOnlyVersion"/>.
    ///
    /// Oversized images are dropped rather than the whole look: the dye text still carries the
    /// colour.</summary>
    public static byte[] Pack(string text, byte[] brushPng, byte[] finishPng, string outfit = null)
    {
        // Outfit lines in the text move into their own section.
        text = StripOutfit(text ?? "", out string fromText);
        // An explicit outfit wins over the text's line; "" survives the ?? and packs no outfit.
        outfit = OutfitCatalog.Clean(outfit ?? fromText);

        byte[] textBytes = Encoding.UTF8.GetBytes(text);
        byte[] outfitBytes = outfit.Length > 0
            ? Encoding.UTF8.GetBytes(OutfitKey + " " + outfit + "\n")
            : null;
        // Version 2 is chosen only when there is an outfit, so the check before the outfit section
        // also means outfitBytes is not null.
        byte version = outfitBytes != null ? FormatVersion : DyeOnlyVersion;

        // Over budget, the images are left out and the look is flagged text-only.
        int size = 18 + (outfitBytes != null ? 4 + outfitBytes.Length : 0) + textBytes.Length
                 + (brushPng != null ? brushPng.Length : 0) + (finishPng != null ? finishPng.Length : 0);
        bool trimmed = size > EmbedBudget;
        if (trimmed)
        {
            // Both sizes are rounded down to whole KiB by integer division.
            Debug.Log("[Look] the dye's strokes make the look " + size / 1024 + " KiB (limit "
                      + EmbedBudget / 1024 + " KiB): uploading its zones only");
            brushPng = null;
            finishPng = null;
        }

        using (MemoryStream ms = new MemoryStream())
        using (BinaryWriter w = new BinaryWriter(ms))
        {
            w.Write(Magic);
            w.Write(version); // 1 = text, brush, finish; 2 = those plus the outfit section
            w.Write((byte)(trimmed ? FlagTextOnly : 0));
            Section(w, textBytes);
            Section(w, brushPng);
            Section(w, finishPng);
            if (version >= FormatVersion)
            {
                Section(w, outfitBytes);
            }
            // Flushing the writer comes before ToArray so no written bytes are left in its buffer.
            w.Flush();
            return ms.ToArray();
        }
    }

    private static void Section(BinaryWriter w, byte[] bytes)
    {
        w.Write(bytes != null ? bytes.Length : 0);
        if (bytes != null && bytes.Length != 0) w.Write(bytes);
    }

    public static bool TryUnpack(byte[] blob, out Parts parts, out string error)
    {
        parts = null;
        error = null;
        // 18 bytes is the smallest look: 4 magic, version, flags and three 4-byte length prefixes,
        // as in a v1 blob with all sections empty.
        if (blob == null || blob.Length < 18)
        {
            error = "too short";
            return false;
        }
        for (int i = 0; i < Magic.Length; i++)
        {
            if (blob[i] != Magic[i])
            {
                error = "not a look";
                return false;
            }
        }
        byte v = blob[Magic.Length];
        if (v != DyeOnlyVersion && v != FormatVersion)
        {
            error = "look format v" + v + " is not v" + DyeOnlyVersion + " or v" + FormatVersion;
            return false;
        }
        byte flags = blob[Magic.Length + 1];
        int at = Magic.Length + 2;
        byte[] text, brush, finish, outfit = null;
        // Sections are read in the order Pack writes them, and any trailing byte fails the whole
        // blob.
        if (!TakeSection(blob, ref at, out text)
            || !TakeSection(blob, ref at, out brush)
            || !TakeSection(blob, ref at, out finish)
            || (v >= FormatVersion && !TakeSection(blob, ref at, out outfit))
            || at != blob.Length)
        {
            error = "sections do not add up";
            return false;
        }
        string all;
        string outfitText = "";
        try
        {
            // With throwOnInvalidBytes set, bad UTF-8 throws an exception derived from
            // ArgumentException instead of decoding to replacement characters.
            UTF8Encoding utf8 = new UTF8Encoding(false, true);
            all = utf8.GetString(text ?? Array.Empty<byte>());
            if (outfit != null) outfitText = utf8.GetString(outfit);
        }
        catch (ArgumentException)
        {
            error = "text is not UTF-8";
            return false;
        }
        // Outfit lines left in the text are removed, and Outfit comes only from the outfit
        // section, so a v1 blob always reads as "".
        parts = new Parts
        {
            Text = StripOutfit(all, out string garment),
            BrushPng = brush,
            FinishPng = finish,
            TextOnly = (flags & FlagTextOnly) != 0,
            Outfit = OutfitOf(outfitText),
            Version = v
        };
        return true;
    }

    /// <summary>The look's outfit, or "" on anything that is not a look.</summary>
    public static string OutfitOf(byte[] blob)
        => TryUnpack(blob, out Parts parts, out _) ? parts.Outfit : "";

    /// <summary>The first <c>outfit</c> line in a section that names a catalog entry, or "".</summary>
    private static string OutfitOf(string section)
    {
        foreach (string line in (section ?? "").Split('\n'))
        {
            string[] kv = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            // A line whose value cleans to "" is skipped, and a later line may still match.
            if (kv.Length >= 2 && kv[0] == OutfitKey && OutfitCatalog.Clean(kv[1]).Length > 0)
            {
                return OutfitCatalog.Clean(kv[1]);
            }
        }
        return "";
    }

    /// <summary>The text with every <c>outfit</c> line removed, returning the first outfit it
    /// named.</summary>
    private static string StripOutfit(string text, out string outfit)
    {
        outfit = "";
        // Text that never contains the key is returned unchanged without splitting.
        if (text.IndexOf(OutfitKey, StringComparison.Ordinal) < 0) return text;
        string[] lines = text.Split('\n');
        var kept = new System.Collections.Generic.List<string>(lines.Length);
        foreach (string line in lines)
        {
            // '\r' counts as a separator so CRLF lines still match, though kept lines keep their
            // '\r'.
            string[] kv = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            if (kv.Length >= 1 && kv[0] == OutfitKey)
            {
                // Every outfit line is removed, including a bare one; the first non-empty cleaned
                // value is the one returned.
                if (outfit.Length == 0 && kv.Length >= 2) outfit = OutfitCatalog.Clean(kv[1]);
                continue;
            }
            kept.Add(line);
        }
        return string.Join("\n", kept);
    }

    private static bool TakeSection(byte[] blob, ref int at, out byte[] bytes)
    {
        bytes = null;
        if (at + 4 > blob.Length) return false;
        // Reads the length prefix little-endian, the byte order BinaryWriter.Write(int) uses in
        // Section. A set top byte makes n negative, which the next check rejects.
        int n = blob[at] | (blob[at + 1] << 8) | (blob[at + 2] << 16) | (blob[at + 3] << 24);
        at += 4;
        // Comparing against the bytes left, rather than testing at + n, keeps a huge n from
        // overflowing.
        if (n < 0 || n > blob.Length - at) return false;
        // A zero length comes back as null, so an empty array packed in unpacks as null.
        if (n > 0)
        {
            bytes = new byte[n];
            Buffer.BlockCopy(blob, at, bytes, 0, n);
        }
        at += n;
        return true;
    }

    public sealed class Parts
    {
        public string Text;
        public byte[] BrushPng;
        public byte[] FinishPng;
        /// <summary>The outfit the look travels with — "" reads as none.</summary>
        public string Outfit = "";
        /// <summary>True when the images were left out of this envelope (see
        /// <see cref="LookCodec.Pack"/>).</summary>
        public bool TextOnly;
        /// <summary>The envelope version the blob was read as.</summary>
        public byte Version;
    }
}
}
