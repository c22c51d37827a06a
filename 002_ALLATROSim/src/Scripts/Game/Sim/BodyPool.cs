using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ALLATRO.Sim
{
    /// <summary>
    /// Weighted pool of body archetypes. Draws are deterministic per name: the
    /// same name always picks the same body from the same pool.
    /// </summary>
    public sealed class BodyPool
    {
        /// <summary>Keys, one per archetype, in archetype order (as written in body_pool files).</summary>
        public static readonly string[] Keys = { "standard", "tall", "stout", "legless", "armless" };

        /// <summary>Empty pool: Draw always answers Standard.</summary>
        public static readonly BodyPool Empty = new();

        public struct Entry
        {
            public BodyArchetype Body;
            public int Weight;
        }

        readonly List<Entry> _entries = new();

        public IReadOnlyList<Entry> Entries => _entries;
        public int TotalWeight { get; private set; }
        public bool IsEmpty => TotalWeight == 0;

        /// <summary>Key ('standard', 'tall', ...), case-insensitive.</summary>
        public static bool TryParseKey(string key, out BodyArchetype body)
        {
            for (int i = 0; i < Keys.Length; i++)
            {
                if (StringComparer.OrdinalIgnoreCase.Equals(Keys[i], key))
                {
                    body = (BodyArchetype)i;
                    return true;
                }
            }
            body = default;
            return false;
        }

        /// <summary>
        /// Parses the body_pool text format: 'body &lt;key&gt; &lt;weight&gt;' lines,
        /// '#' comments; lines not starting with 'body' are skipped. A malformed
        /// body line or a weight below 1 throws a FormatException naming the line.
        /// </summary>
        public static BodyPool Parse(string text)
        {
            var pool = new BodyPool();
            string[] lines = (text ?? "").Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                int comment = line.IndexOf('#');
                if (comment >= 0) line = line[..comment];
                string[] parts = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0 || parts[0] != "body") continue;
                if (parts.Length != 3
                    || !TryParseKey(parts[1], out var body)
                    || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var weight)
                    || weight <= 0)
                {
                    throw new FormatException(
                        $"random pool line {i + 1}: expected 'body <{string.Join("|", Keys)}> <positive weight>', got '{lines[i].Trim()}'");
                }
                pool._entries.Add(new Entry { Body = body, Weight = weight });
                pool.TotalWeight += weight;
            }
            return pool;
        }

        /// <summary>
        /// 32-bit FNV-1a over the UTF-8 bytes.
        /// </summary>
        public static uint NameHash(string name)
        {
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                unchecked { hash = (hash ^ b) * 16777619; }
            }
            return hash;
        }

        /// <summary>
        /// The per-name seed: the name hash, so every draw from the same pool
        /// for the same name agrees.
        /// </summary>
        public static int SeedOf(string name) { return unchecked((int)NameHash(name)); }

        /// <summary>
        /// One weighted draw. Consumes exactly ONE rng value (rng.Next(total)).
        /// </summary>
        public BodyArchetype Draw(Random rng)
        {
            if (IsEmpty) return BodyArchetype.Standard;
            int pick = rng.Next(TotalWeight);
            foreach (var entry in _entries)
            {
                if (pick < entry.Weight) return entry.Body;
                pick -= entry.Weight;
            }
            return _entries[^1].Body; // unreachable: pick < TotalWeight always lands in an entry
        }

        /// <summary>
        /// Deterministic body for one name: a weighted draw seeded by the name.
        /// </summary>
        public BodyArchetype PickFor(string name)
        {
            return Draw(new Random(SeedOf(name)));
        }
    }
}
