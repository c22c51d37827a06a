using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using ALLATRO.Sim.Collection;
namespace ALLATRO.Game.Dye
{
    /// <summary>One look's FIVE colour numbers, indexed by role. Which zones wear which role is a separate question, answered by <see cref="DyePresets.ZoneRole"/>.</summary>
    public sealed class DyePalette
    {
        public string Name;
        public readonly Color32[] Roles = new Color32[5];   // indexed by DyeRole — never hand assignment order, which is not the enum order
        public Color32 this[DyeRole role] { get { return Roles[(int)role]; } set { Roles[(int)role] = value; } }
        /// <summary>The achievement that unlocks this preset; left at its default when no `requires` is authored.</summary>
        public Achievement Requires;
        /// <summary>One finish per ZONE (DyeZone value), carried with the preset. Authored with `finish <zone> <finish>` rows after a preset's five colours.</summary>
        public readonly byte[] ZoneFinish = new byte[18];
        /// <summary>A COPY — never the preset's own instance: brushes mutate the live palette, and find/random hand out list entries that must stay pristine.</summary>
        public DyePalette Clone()
        {
            var c = new DyePalette { Name = Name, Requires = Requires };
            Array.Copy(Roles, c.Roles, Roles.Length);
            Array.Copy(ZoneFinish, c.ZoneFinish, ZoneFinish.Length);
            return c;
        }
    }

    /// <summary>Resources/Workshop/presets.txt — `preset <name>` rows with five hex colours, followed by `finish <zone> <finish>` rows, plus `zone <Name> <Role>` rows carrying the split.</summary>
    public sealed class DyePresets
    {
        public const string ResourcePath = "Workshop/presets";
        public readonly List<DyePalette> Presets = new List<DyePalette>();
        /// <summary>Every zone with no `zone` row keeps the default role (primary).</summary>
        public readonly DyeRole[] ZoneRole = new DyeRole[18];
        public int Version;

        public static DyePresets LoadOrNull()
        {
            TextAsset t = Resources.Load<TextAsset>(ResourcePath);
            if (t == null) { Debug.LogError("[Dye] presets missing: Resources/" + ResourcePath + ".txt"); return null; }
            return Parse(t.text);
        }

        public static DyePresets Parse(string text)
        {
            var p = new DyePresets();
            bool[] zoned = new bool[18];
            int lineNo = 0;
            bool stemNoted = false;                          // one note per file, not one per row
            // Captures lineNo, so the note reports the line being read.
            bool Retired(DyeZone z)                          // a retired zone's authored row is read and ignored: it paints nothing
            {
                if (!DyeZones.IsRetired((byte)z)) return false;
                if (DyeZones.Replacement(z) == DyeZone.logoStroke && !stemNoted) { stemNoted = true; Debug.Log("[Dye] presets.txt line " + lineNo + ": '" + DyeZones.Name(z) + "' rows are ignored — the T is one zone again (logoStroke)"); }
                return true;
            }
            foreach (string raw in text.Split('\n'))
            {
                lineNo++;
                string line = raw;
                // '#' starts a comment anywhere, so colours in the file must be written without
                // it.
                int hash = line.IndexOf('#');
                if (hash >= 0) line = line.Substring(0, hash);
                // '\r' is a separator so CRLF files parse the same.
                string[] tok = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                if (tok.Length == 0) continue;
                switch (tok[0])
                {
                    // An unparsable version leaves 0.
                    case "version": if (tok.Length >= 2) int.TryParse(tok[1], out p.Version); break;
                    case "preset":
                        // Seven tokens: the keyword, a name and five colours.
                        if (tok.Length < 7) { Debug.LogWarning("[Dye] presets.txt line " + lineNo + ": preset needs a name and five colours"); break; }
                        var pal = new DyePalette { Name = tok[1] };
                        bool good = true;
                        // All five colours are tried so every bad one is logged; any bad colour
                        // drops the whole preset.
                        for (int i = 0; i < 5; i++)
                            if (!TryParseHex(tok[2 + i], out pal.Roles[i]))
                            {
                                good = false;
                                Debug.LogWarning("[Dye] presets.txt line " + lineNo + ": bad colour " + tok[2 + i]);
                            }
                        // an optional `requires <Achievement>` after the five colours: an unknown name warns and the colours still load; anything else after the colours warns and the preset still loads.
                        if (tok.Length == 9 && tok[7] == "requires")
                        {
                            if (!RewardTable.TryParseAchievement(tok[8], out pal.Requires)) Debug.LogWarning("[Dye] presets.txt line " + lineNo + ": unknown achievement " + tok[8] + " after requires");
                        }
                        else if (tok.Length > 7) Debug.LogWarning("[Dye] presets.txt line " + lineNo + ": after the five colours only 'requires <Achievement>' may follow");
                        // A dropped preset is not added, so the finish rows after it attach to the
                        // preset before it.
                        if (good) p.Presets.Add(pal);
                        break;
                    case "finish":   // `finish <zone> <finish>` — attaches to the most recent preset; before any preset is pointless
                        if (tok.Length < 3) break;
                        if (p.Presets.Count == 0) { Debug.LogWarning("[Dye] presets.txt line " + lineNo + ": finish row before any preset"); break; }
                        if (!DyeZones.TryParse(tok[1], out DyeZone fz)) { Debug.LogWarning("[Dye] presets.txt line " + lineNo + ": unknown zone " + tok[1]); break; }
                        if (Retired(fz)) break;
                        if (!DyeFinishes.TryParse(tok[2], out DyeFinish ff)) { Debug.LogWarning("[Dye] presets.txt line " + lineNo + ": unknown finish " + tok[2]); break; }
                        var ownPal = p.Presets[p.Presets.Count - 1];       // the preset this row attaches to
                        ownPal.ZoneFinish[(int)fz] = (byte)ff;
                        if (fz == DyeZone.body) ownPal.ZoneFinish[0] = (byte)ff;   // body also sets the legacy whole-body slot
                        break;
                    case "zone":     // `zone <Name> <Role>` — the role that zone wears in every preset
                        if (tok.Length < 3) break;
                        if (!DyeZones.TryParse(tok[1], out DyeZone z)) { Debug.LogWarning("[Dye] presets.txt line " + lineNo + ": unknown zone " + tok[1]); break; }
                        if (Retired(z)) break;
                        if (!DyeZones.TryParseRole(tok[2], out DyeRole r)) { Debug.LogWarning("[Dye] presets.txt line " + lineNo + ": unknown role " + tok[2]); break; }
                        // A repeated zone row overwrites, so the last one wins. Repeated finish
                        // rows behave the same way.
                        p.ZoneRole[(int)z] = r;
                        zoned[(int)z] = true;
                        break;
                }
            }
            for (int i = 1; i < 18; i++)                       // the legacy/partial rule: an unauthored zone reads the PRIMARY colour, and logs
                if (!zoned[i] && !DyeZones.IsRetired(i))
                    Debug.LogWarning("[Dye] presets.txt has no zone row for " + DyeZones.Name((DyeZone)i) + "; using primary");
            for (int i = 1; i < 18; i++)         // a retired zone's role copies its replacement's, whether the authoring wrote the column or not
                if (DyeZones.IsRetired(i)) p.ZoneRole[i] = p.ZoneRole[(int)DyeZones.Replacement((DyeZone)i)];
            // after the role repair: each preset's retired finish columns mirror their replacements
            foreach (DyePalette preset in p.Presets) DyeZones.MirrorRetired(null, preset.ZoneFinish);
            if (p.Presets.Count == 0) Debug.LogWarning("[Dye] presets.txt defines no presets");
            return p;
        }

        /// <summary>
        /// Exactly six hex digits, with an optional leading '#'. Alpha is always 255, and on
        /// failure c is opaque black.
        /// </summary>
        public static bool TryParseHex(string hex, out Color32 c)
        {
            c = new Color32(0, 0, 0, 255);
            if (hex == null) return false;
            if (hex.StartsWith("#")) hex = hex.Substring(1);
            if (hex.Length != 6 || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int v)) return false;
            // "FF8000" gives v = 0xFF8000, which is r 255, g 128, b 0.
            c = new Color32((byte)(v >> 16), (byte)((v >> 8) & 255), (byte)(v & 255), 255);
            return true;
        }

        public static string ToHex(Color32 c)
        {
            // Alpha is dropped, matching what TryParseHex reads back.
            return c.r.ToString("X2") + c.g.ToString("X2") + c.b.ToString("X2");
        }

        /// <summary>One colour per zone from a palette — through ZoneRole, so NO zone can sit on a colour number no authored preset reaches.</summary>
        public Color32[] ZoneColors(DyePalette palette)
        {
            var zones = new Color32[18];
            // Zone 0 is skipped here and copied from body below.
            for (int i = 1; i < 18; i++) zones[i] = palette.Roles[(int)ZoneRole[i]];
            zones[0] = zones[1];                             // the legacy whole-body zone follows body
            return zones;
        }

        public DyePalette Find(string name)
        {
            // Case-insensitive, and the first match wins. Returns the list's own instance, not a
            // copy.
            foreach (DyePalette p in Presets) if (string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) return p;
            return null;
        }

        public enum Harmony { Monochrome, Analogous, Complementary, Triadic }

        private static DyePresets.Harmony PickHarmony(System.Random rng)
        {
            // Weights: Monochrome 1/7, Analogous 2/7, Complementary 2/7, Triadic 2/7.
            int i = rng.Next(7);
            if (i == 0) return Harmony.Monochrome;
            if (i <= 2) return Harmony.Analogous;
            if (i <= 4) return Harmony.Complementary;
            return Harmony.Triadic;
        }

        /// <summary>Every colour comes from one seeded HSV story instead of independent random colours, so a reroll keeps a recognizable direction.</summary>
        public static DyePalette Random(System.Random rng, Harmony? forced = null)
        {
            // Half of the looks are light (value 0.55–0.88) and half dark (0.18–0.42). A forced
            // harmony skips PickHarmony's draw, so the same seed gives different colours than an
            // unforced call.
            return rng.NextDouble() < 0.5
                ? Random(rng, forced ?? PickHarmony(rng), 0.45f, 0.85f, 0.55f, 0.88f)
                : Random(rng, forced ?? PickHarmony(rng), 0.45f, 0.85f, 0.18f, 0.42f);
        }

        public static DyePalette Random(System.Random rng, Harmony harmony, float satMin, float satMax, float valueMin, float valueMax)
        {
            float baseHue = (float)rng.NextDouble() * 360f;
            float[] hues;
            switch (harmony)
            {
                case Harmony.Monochrome:
                    hues = new[] { baseHue, baseHue, baseHue };
                    break;
                case Harmony.Analogous:
                    hues = new[] { baseHue, Wrap(baseHue + 32f), Wrap(baseHue - 32f) };
                    break;
                case Harmony.Complementary:
                    // Accent and bright share the complementary hue; bright is shifted +40° below.
                    hues = new[] { baseHue, Wrap(baseHue + 180f), Wrap(baseHue + 180f) };
                    break;
                default:
                    hues = new[] { baseHue, Wrap(baseHue + 120f), Wrap(baseHue + 240f) };
                    break;
            }
            satMin = Mathf.Clamp01(satMin); satMax = Mathf.Clamp01(satMax);
            valueMin = Mathf.Clamp01(valueMin); valueMax = Mathf.Clamp01(valueMax);
            float sat = Lerp(satMin, satMax, rng), val = Lerp(valueMin, valueMax, rng);
            bool textLight = val < 0.5f;
            Color primary = Color.HSVToRGB(hues[0] / 360f, sat, val);
            Color secondary = Color.HSVToRGB(Wrap(hues[0] + Lerp(-8f, 8f, rng)) / 360f,
                Mathf.Clamp01(sat * 0.9f), Mathf.Clamp01(textLight ? val + 0.14f : val - 0.14f));   // a near-twin of the primary, lighter on a dark look and darker on a light one
            float accentSat = Lerp(0.7f, 1f, rng), accentVal = Lerp(0.78f, 1f, rng);
            if (harmony == Harmony.Monochrome && !textLight) accentVal = Lerp(0.25f, 0.45f, rng);   // a bright jersey pair stays matched instead of accenting away
            Color accent = Color.HSVToRGB(hues[1] / 360f, accentSat, accentVal);
            Color bright = Color.HSVToRGB((harmony == Harmony.Complementary || harmony == Harmony.Monochrome ? Wrap(hues[1] + 40f) : hues[2]) / 360f, Lerp(0.55f, 0.95f, rng), Lerp(0.88f, 1f, rng));
            // The base is near-white on a dark look and near-black on a light one.
            Color baseCol = textLight
                ? Color.HSVToRGB(hues[0] / 360f, Lerp(0f, 0.05f, rng), Lerp(0.94f, 1f, rng))
                : Color.HSVToRGB(hues[0] / 360f, Lerp(0f, 0.2f, rng), Lerp(0.05f, 0.14f, rng));
            return new DyePalette
            {
                Name = "random-" + harmony.ToString().ToLowerInvariant(),
                [DyeRole.Primary] = primary, [DyeRole.Secondary] = secondary, [DyeRole.Accent] = accent, [DyeRole.Bright] = bright, [DyeRole.Base] = baseCol
            };
        }

        private static float Lerp(float a, float b, System.Random rng)
        {
            // Uniform in [a, b).
            return a + (b - a) * (float)rng.NextDouble();
        }
        private static float Wrap(float h)
        {
            // Maps any angle into [0, 360): -32 gives 328 and 392 gives 32.
            return ((h % 360f) + 360f) % 360f;
        }
    }
}
