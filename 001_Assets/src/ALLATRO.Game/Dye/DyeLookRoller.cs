using System;
using System.Collections.Generic;
using System.Text;
using ALLATRO.Sim;
using ALLATRO.Sim.Collection;
using UnityEngine;

namespace ALLATRO.Game.Dye
{
    /// <summary>
    /// The single look roll - body, palette, finish pair, reward colour, stamps - used both by the workshop's
    /// shuffle and by DyeLookCheck's cross-machine checksum. Every pick is drawn in a fixed order from one
    /// seeded random source, so one name always rolls the same look.
    /// </summary>
    public sealed class DyeLookRoller
    {
        /// <summary>The stamp masks a roll can lay, by index.</summary>
        public static readonly string[] StampMasks =
        {
            "stamp_spade", "stamp_heart", "stamp_diamond", "stamp_club", "stamp_run", "stamp_vt_gold",
        };

        /// <summary>
        /// Index of "stamp_vt_gold" in StampMasks; reordering that array must keep this pointing at
        /// it. Gold stamps take the gold colour and gloss.
        /// </summary>
        private const int GoldStamp = 5;
        private const string GoldColourId = "colour_gold";
        /// <summary>
        /// Percent: rng.Next(100) &lt; 30 succeeds 30 times in 100.
        /// </summary>
        private const int RewardColourChance = 30;
        private const int StampMinMilli = 220;  // milliunits, so the stored 3-decimal size round trips exactly
        /// <summary>
        /// SizeMilli is drawn from 220..380 inclusive, so Build stamps at size 0.22 to 0.38.
        /// </summary>
        private const int StampMaxMilli = 380;
        private const int StampMaxPitch = 40;   // degrees off the equator

        /// <summary>
        /// Index is the stamp count: 0 stamps with weight 5, 1 with 3, 2 with 2, out of 10.
        /// </summary>
        private static readonly int[] StampCountWeights = { 5, 3, 2 };

        // the part groups a reward colour paints
        private static readonly DyeZone[][] RewardParts =
        {
            new[] { DyeZone.shoeUpper, DyeZone.tongueHeel },
            new[] { DyeZone.gloveL, DyeZone.gloveR },
            new[] { DyeZone.sockCuff },
            new[] { DyeZone.body },
        };

        /// <summary>
        /// Every field is an integer or a fixed value, so the recipe text, and with it the hash, is
        /// exact on every machine.
        /// </summary>
        public sealed class StampRoll
        {
            public int Mask;
            public int Yaw;
            public int Pitch;
            public int Spin;
            public int SizeMilli;
            public Color32 Colour;
            public DyeFinish Finish;
        }

        public sealed class Roll
        {
            public int Body;
            public DyePalette Palette;
            public DyeRandomPool.PaletteEntry Entry; // null unless Palette came from the pool
            public string PaletteLabel;
            public DyeFinish BodyFinish;
            public DyeFinish LimbFinish;
            public string RewardId;     // null unless a reward colour was folded in
            public Color32 RewardColour;
            public DyeFinish? RewardFinish;
            public DyeZone[] RewardZones;
            public readonly List<StampRoll> Stamps = new List<StampRoll>();
            public string Recipe;       // canonical text of every decision
            public ulong RecipeHash;    // fnv-1a 64 of Recipe
        }

        public readonly DyeRandomPool Pool;
        public readonly DyePresets Presets;

        // every pool palette plus every committed preset not already in the pool, each preset weight 1
        private readonly List<DyeRandomPool.PaletteEntry> _everyPalette = new List<DyeRandomPool.PaletteEntry>();
        private readonly List<Reward> _rewardColours = new List<Reward>();
        /// <summary>
        /// One slot per mask. A mask whose asset did not load stays null, and Build skips its
        /// stamps while the recipe still lists them.
        /// </summary>
        private readonly DyeStamp[] _stamps = new DyeStamp[StampMasks.Length];

        private Color32 _gold = new Color32(0xff, 0xc4, 0x52, 0xff); // fallback until the rewards supply colour_gold

        public DyeLookRoller(DyeRandomPool pool, DyePresets presets, RewardTable rewards)
        {
            Pool = pool;
            // Presets are required; the pool and the rewards may be null.
            Presets = presets ?? throw new ArgumentNullException(nameof(presets));

            // Pool entries come first, then presets. Pick walks this order, so changing it changes
            // which name rolls which palette.
            if (pool != null) _everyPalette.AddRange(pool.Palettes);
            foreach (var p in presets.Presets)
            {
                bool dup = false;
                // Only preset entries are compared, by name and ignoring case.
                foreach (var e in _everyPalette) if (e.IsPreset && string.Equals(e.Preset, p.Name, StringComparison.OrdinalIgnoreCase)) { dup = true; break; }
                if (!dup) _everyPalette.Add(new DyeRandomPool.PaletteEntry { Preset = p.Name, Weight = 1 });
            }

            if (rewards != null)
            {
                foreach (var r in rewards.Rewards)
                {
                    // Only colour rewards whose hex parses are kept, in table order, which rng
                    // indexes into.
                    if (r.Kind == RewardKind.Colour && r.Hex != null && DyePresets.TryParseHex(r.Hex, out var c))
                    {
                        _rewardColours.Add(r);
                        // A colour_gold reward replaces the fallback gold that gold stamps use.
                        if (r.Id == GoldColourId) _gold = c;
                    }
                }
            }

            for (int i = 0; i < StampMasks.Length; i++) _stamps[i] = DyeStamp.LoadOrNull(StampMasks[i]);
        }

        /// <summary>Null until the presets are loaded.</summary>
        public static DyeLookRoller LoadOrNull()
        {
            var presets = DyeStore.Presets;
            // Null when the presets are not loaded. The pool may still be null.
            return presets == null ? null : new DyeLookRoller(DyeRandomPool.LoadOrNull(), presets, AchievementCache.Rewards);
        }

        /// <summary>
        /// The workshop's shuffle: a body and palette off the pool (or a random palette without one), and
        /// the pool's finish pair applied to it.
        /// </summary>
        public Roll RollWorkshop(System.Random rng, Func<int, bool> bodyAvailable, Func<string, bool> presetLocked)
        {
            // The defaults are what a roll without a pool keeps.
            var doc = new Roll { BodyFinish = DyeFinish.Gloss, LimbFinish = DyeFinish.Matte };
            // Uses the caller's rng and an availability filter, so this roll is not part of any
            // checksum.
            doc.Body = Pool != null ? Pool.PickBody(rng, bodyAvailable) : 0;

            if (Pool != null)
            {
                var palette = Pool.PickPalette(rng, Presets, out var entry);
                // a locked preset is re-drawn up to eight times, then replaced by a custom random palette
                for (int i = 0; i < 8 && presetLocked != null && presetLocked(palette.Name); i++)
                    palette = Pool.PickPalette(rng, Presets, out entry);
                // Still locked after eight redraws: a random palette with no pool entry.
                if (presetLocked != null && presetLocked(palette.Name))
                {
                    palette = DyePresets.Random(rng);
                    entry = null;
                }
                doc.Palette = palette;
                doc.Entry = entry;
                doc.PaletteLabel = entry != null ? entry.Label : palette.Name;
                var fin = Pool.PickFinish(rng);
                doc.BodyFinish = fin.Body;
                doc.LimbFinish = fin.Limbs;
            }
            else
            {
                doc.Palette = DyePresets.Random(rng);
                doc.PaletteLabel = doc.Palette.Name;
            }

            // Always applied here, unlike RollFor, which keeps a palette's own finishes.
            DyeRandomPool.ApplyFinishPair(doc.Palette, doc.BodyFinish, doc.LimbFinish);
            return doc;
        }

        /// <summary>
        /// The whole of a name's bot look. The order the draws run is fixed: body, then palette, then its
        /// body/limb finish pair, then reward colour and parts, then the stamps. Reordering or re-weighting
        /// a draw changes every checksum. A pure function of the name and the loaded assets.
        /// </summary>
        public Roll RollFor(string name)
        {
            // The name is the only seed, so the same name and assets always give the same roll.
            var rng = new System.Random(BodyPool.SeedOf(name ?? ""));
            var doc = new Roll();
            // No availability filter, so the look never depends on player state.
            doc.Body = Pool != null ? Pool.PickBody(rng, null) : 0;

            // Every rng call from here on shifts all later draws, so the draw order is part of the
            // checksum.
            var palette = Pick(rng, _everyPalette);
            DyePalette pal = null;
            if (palette != null && !palette.IsPreset)
            {
                // A generated palette consumes draws of its own, which a preset does not.
                pal = DyePresets.Random(rng, palette.Harmony, palette.SatMin, palette.SatMax, palette.LightMin, palette.LightMax);
            }
            else if (palette != null)
            {
                var p = Presets.Find(palette.Preset);
                // Cloned so the finishes applied below never alter the committed preset.
                if (p != null) pal = p.Clone();
            }
            if (pal == null)
            {
                // nothing to pick from: the first committed preset, or a random palette
                pal = Presets.Presets.Count > 0 ? Presets.Presets[0].Clone() : DyePresets.Random(rng);
                // Cleared so Entry and PaletteLabel describe the fallback, not the entry that
                // failed.
                palette = null;
            }
            doc.Palette = pal;
            doc.Entry = palette;
            doc.PaletteLabel = palette != null ? palette.Label : pal.Name;

            // the finish pair is applied only when the palette carries no finishes of its own
            var finish = Pool != null
                ? Pool.PickFinish(rng)
                : new DyeRandomPool.FinishEntry { Body = DyeFinish.Gloss, Limbs = DyeFinish.Matte, Weight = 1 };
            doc.BodyFinish = finish.Body;
            doc.LimbFinish = finish.Limbs;
            // The pair is drawn even when it is not applied, so the number of draws is the same
            // either way.
            if (!HasOwnFinishes(pal)) DyeRandomPool.ApplyFinishPair(pal, finish.Body, finish.Limbs);

            // With no reward colours the chance draw is skipped too, which moves every later draw.
            if (_rewardColours.Count > 0 && rng.Next(100) < RewardColourChance)
            {
                var r = _rewardColours[rng.Next(_rewardColours.Count)];
                // The result is ignored: the constructor only kept hexes that parse.
                DyePresets.TryParseHex(r.Hex, out var c);
                doc.RewardId = r.Id;
                doc.RewardColour = c;
                doc.RewardZones = RewardParts[rng.Next(RewardParts.Length)];
                // Set only when the reward names a finish that parses; otherwise Build keeps the
                // finish each zone already has.
                doc.RewardFinish = r.Finish != null && DyeFinishes.TryParse(r.Finish, out var rf) ? DyeFinishes.Replacement(rf) : (DyeFinish?)null;
            }

            int count = PickIndex(rng, StampCountWeights);
            for (int i = 0; i < count; i++)
            {
                // Initialisers run in the written order, so mask, yaw, pitch, spin and size are
                // always drawn in this order. The upper bound of Next is exclusive, hence the + 1.
                var st = new StampRoll
                {
                    Mask = rng.Next(StampMasks.Length),
                    Yaw = rng.Next(360),
                    Pitch = rng.Next(-StampMaxPitch, StampMaxPitch + 1),
                    Spin = rng.Next(360),
                    SizeMilli = rng.Next(StampMinMilli, StampMaxMilli + 1),
                };
                // Drawn for gold stamps too, so every stamp uses the same number of draws.
                bool bright = rng.Next(2) == 0;
                st.Colour = st.Mask == GoldStamp ? _gold : bright ? pal[DyeRole.Bright] : pal[DyeRole.Base];
                st.Finish = st.Mask == GoldStamp ? DyeFinish.Gloss : DyeFinish.Matte;
                doc.Stamps.Add(st);
            }

            // Built after every draw; the hash of this text is the checksum.
            doc.Recipe = RecipeOf(doc);
            doc.RecipeHash = Fnv64(doc.Recipe);
            return doc;
        }

        /// <summary>
        /// Whether a palette carries its own per-zone finishes, which the random pair must not flatten.
        /// </summary>
        private static bool HasOwnFinishes(DyePalette pal)
        {
            // Zone 0 is left out here, as in the recipe's finish lines.
            for (int z = 1; z < pal.ZoneFinish.Length; z++)
                if (pal.ZoneFinish[z] != 0) return true;
            return false;
        }

        /// <summary>
        /// A document holding exactly what <see cref="RecipeOf"/> wrote: the roll's palette, then the reward
        /// colour, then the stamps on their spherical frames. The stroke history is cleared afterwards.
        /// </summary>
        public DyeDocument Build(Roll roll, DyeZoneMap zones)
        {
            var doc = new DyeDocument(zones, Presets);
            doc.Body = roll.Body;
            doc.ApplyPalette(roll.Palette, true);

            if (roll.RewardZones != null)
                foreach (var z in roll.RewardZones)
                    doc.SetZone(z, roll.RewardColour, roll.RewardFinish ?? (DyeFinish)doc.ZoneFinish[(byte)z]);

            foreach (var st in roll.Stamps)
            {
                // Masks out of range or not loaded are skipped silently.
                var stamp = st.Mask >= 0 && st.Mask < _stamps.Length ? _stamps[st.Mask] : null;
                if (stamp == null) continue;
                StampFrame(st, out var dir, out var ax, out var ay);
                // One stroke per stamp; the history is cleared at the end so the rolled look does
                // not undo step by step.
                doc.BeginStroke();
                doc.StampSphere(dir, ax, ay, st.SizeMilli * 0.001f, stamp, st.Colour, (byte)st.Finish);
                doc.EndStroke();
            }

            doc.ClearHistory();
            return doc;
        }

        /// <summary>
        /// A stamp's frame: yaw around the up axis, pitch off the equator, then the in-plane spin.
        /// Deterministic from (yaw, pitch, spin).
        /// </summary>
        private static void StampFrame(StampRoll st, out Vector3 dir, out Vector3 ax, out Vector3 ay)
        {
            float yaw = st.Yaw * Mathf.Deg2Rad, pitch = st.Pitch * Mathf.Deg2Rad, spin = st.Spin * Mathf.Deg2Rad;
            // Yaw 0, pitch 0 points along +Z; yaw 90 points along +X.
            dir = new Vector3(Mathf.Sin(yaw) * Mathf.Cos(pitch), Mathf.Sin(pitch), Mathf.Cos(yaw) * Mathf.Cos(pitch));
            // The cross product vanishes when dir is parallel to up. The ±40 pitch limit keeps it
            // well away from that.
            var right = Vector3.Cross(Vector3.up, dir).normalized;
            var up = Vector3.Cross(dir, right);
            float cs = Mathf.Cos(spin), sn = Mathf.Sin(spin);
            // Rotates the tangent basis by spin within the stamp plane; spin 0 gives ax = right
            // and ay = up.
            ax = right * cs + up * sn;
            ay = up * cs - right * sn;
        }

        /// <summary>The canonical form: every decision the roll makes, one per line.</summary>
        private static string RecipeOf(Roll roll)
        {
            var sb = new StringBuilder();
            // Any change to this format, its order or its spacing changes every RecipeHash.
            sb.Append("palette ").Append(roll.Palette.Name).Append('\n');
            for (int r = 0; r < roll.Palette.Roles.Length; r++) sb.Append("role ").Append(r).Append(' ').Append(DyePresets.ToHex(roll.Palette.Roles[r])).Append('\n');
            for (int z = 1; z < roll.Palette.ZoneFinish.Length; z++) sb.Append("finish ").Append(z).Append(' ').Append(roll.Palette.ZoneFinish[z]).Append('\n');
            if (roll.RewardZones != null)
            {
                sb.Append("reward ").Append(roll.RewardId).Append(' ').Append(DyePresets.ToHex(roll.RewardColour)).Append(' ').Append(roll.RewardFinish.HasValue ? DyeFinishes.Name(roll.RewardFinish.Value) : "-");
                foreach (var z in roll.RewardZones) sb.Append(' ').Append(DyeZones.Name(z));
                sb.Append('\n');
            }
            foreach (var st in roll.Stamps)
                sb.Append("stamp ").Append(StampMasks[st.Mask]).Append(' ').Append(st.Yaw).Append(' ').Append(st.Pitch).Append(' ').Append(st.Spin).Append(' ').Append(st.SizeMilli).Append(' ').Append(DyePresets.ToHex(st.Colour)).Append(' ').Append(DyeFinishes.Name(st.Finish)).Append('\n');
            return sb.ToString();
        }

        /// <summary>fnv-1a 64 over UTF-8.</summary>
        public static ulong Fnv64(string text)
        {
            // The FNV-1a 64-bit offset basis and prime. XOR before multiply is what makes it 1a,
            // and the ulong product wraps on overflow.
            ulong h = 14695981039346656037UL;
            foreach (byte b in Encoding.UTF8.GetBytes(text)) { h ^= b; h *= 1099511628211UL; }
            return h;
        }

        /// <summary>
        /// Weighted pick. Example: weights 2, 1, 1 sum to 4; a draw of 2 passes the first entry (2
        /// - 2 = 0) and lands on the second. A total of zero or less returns null without drawing,
        /// which changes every later draw.
        /// </summary>
        private static DyeRandomPool.PaletteEntry Pick(System.Random rng, List<DyeRandomPool.PaletteEntry> list)
        {
            int sum = 0;
            foreach (var e in list) sum += e.Weight;
            if (sum <= 0) return null;
            int pick = rng.Next(sum);
            foreach (var e in list)
            {
                if (pick < e.Weight) return e;
                pick -= e.Weight;
            }
            return null;
        }

        private static int PickIndex(System.Random rng, int[] weights)
        {
            int sum = 0;
            foreach (int w in weights) sum += w;
            // Example with the weights 5, 3, 2: draws 0-4 give 0 stamps, 5-7 give 1, 8-9 give 2.
            int pick = rng.Next(sum);
            for (int i = 0; i < weights.Length; i++)
            {
                if (pick < weights[i]) return i;
                pick -= weights[i];
            }
            return 0;
        }
    }
}
