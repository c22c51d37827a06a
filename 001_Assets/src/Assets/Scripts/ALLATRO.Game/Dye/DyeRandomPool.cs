/*
 * Reads a line-based text resource into three weighted lists (bodies, palettes and finish pairs)
 * and rolls weighted picks from them. LoadOrNull fetches the TextAsset and passes its text to
 * Parse, which strips '#' comments, dispatches on each line's first word, and warns about and
 * skips malformed lines instead of failing. Each pick sums the weights, draws one number below the
 * total and walks the list subtracting weights. An empty list, or one the availability test
 * filters to nothing, falls back to a fixed default. ApplyFinishPair then writes a picked pair
 * into a palette's per-zone finish table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

// The randomise-button pool: which bodies, palettes and finish pairs to pick among —
// all data in Resources/Workshop/random_pool.txt.
namespace ALLATRO.Game.Dye
{
	public sealed class DyeRandomPool
	{
		public const string ResourcePath = "Workshop/random_pool";

		public readonly List<BodyEntry>    Bodies   = new();
		public readonly List<PaletteEntry> Palettes = new();
		public readonly List<FinishEntry>  Finishes = new();
		/// <summary>
		/// Filled from a `version` line; a later version line overwrites an earlier one, and an
		/// unparsable value leaves 0 because TryParse zeroes its output on failure.
		/// </summary>
		public int Version;

		public static DyeRandomPool LoadOrNull()
		{
			var asset = Resources.Load<TextAsset>(ResourcePath);
			if (asset == null) { Debug.LogError($"[Dye] random pool missing: Resources/{ResourcePath}.txt"); return null; }
			return Parse(asset.text);
		}

		public static DyeRandomPool Parse(string text)
		{
			var pool = new DyeRandomPool();
			int lineNo = 0;
			foreach (string raw in text.Split('\n'))
			{
				lineNo++;
				string line = raw;
				int hash = line.IndexOf('#');
				// A '#' anywhere ends the line's data, so trailing comments are allowed.
				if (hash >= 0) line = line.Substring(0, hash);
				// '\r' is a separator so files with CRLF endings tokenise the same as LF files;
				// runs of spaces or tabs count as one gap.
				string[] tok = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
				if (tok.Length == 0) continue;

				// Lines whose first word matches no case are ignored without a warning.
				switch (tok[0])
				{
					case "version":
						if (tok.Length >= 2) int.TryParse(tok[1], out pool.Version);
						break;

					case "body":
						// A bad key or a weight that is not a positive integer warns with the line
						// number and drops only this line.
						if (tok.Length < 3 || !BodyArchetypes.TryParse(tok[1], out int b) || !Weight(tok[2], out int bw))
							{ Warn(lineNo, "body <key> <weight>"); break; }
						pool.Bodies.Add(new BodyEntry { Body = b, Weight = bw });
						break;

					case "palette":
						if (tok.Length >= 4 && tok[1] == "preset" && Weight(tok[3], out int pw))
							pool.Palettes.Add(new PaletteEntry { Preset = tok[2], Weight = pw });
						else if (tok.Length >= 8 && tok[1] == "harmony"
							&& TryParseHarmony(tok[2], out var harm)
							&& Frac(tok[3], out var sA) && Frac(tok[4], out var sB)
							&& Frac(tok[5], out var lA) && Frac(tok[6], out var lB) && Weight(tok[7], out int ow))
							pool.Palettes.Add(new PaletteEntry { Harmony = harm,
								SatMin = Mathf.Min(sA, sB), SatMax = Mathf.Max(sA, sB),
								LightMin = Mathf.Min(lA, lB), LightMax = Mathf.Max(lA, lB), Weight = ow });
						else { Warn(lineNo, "palette preset <name> <weight>  or  palette harmony <rule> <satMin> <satMax> <lightMin> <lightMax> <weight>"); break; }
						break;

					case "finish":
						if (tok.Length < 4 || !DyeFinishes.TryParse(tok[1], out var fb)
							|| !DyeFinishes.TryParse(tok[2], out var flm) || !Weight(tok[3], out int fw))
							{ Warn(lineNo, "finish <bodyFinish> <limbFinish> <weight>"); break; }
						// Finishes are folded through Replacement here, so a satin in the file is
						// stored as gloss.
						pool.Finishes.Add(new FinishEntry { Body = DyeFinishes.Replacement(fb), Limbs = DyeFinishes.Replacement(flm), Weight = fw });
						break;
				}
			}

			// These are warnings only; the pick methods supply the stated defaults when a list is
			// empty.
			if (pool.Bodies.Count == 0)   Debug.LogWarning("[Dye] random_pool.txt lists no bodies; the standard body is used");
			if (pool.Palettes.Count == 0) Debug.LogWarning("[Dye] random_pool.txt lists no palettes; the first preset is used");
			if (pool.Finishes.Count == 0) Debug.LogWarning("[Dye] random_pool.txt lists no finish pairs; gloss / matte is used");
			return pool;
		}

		private static void Warn(int lineNo, string expected) =>
			Debug.LogWarning($"[Dye] random_pool.txt line {lineNo}: expected {expected}");

		/// <summary>
		/// Zero and negative weights are rejected, which keeps every running total positive.
		/// </summary>
		private static bool Weight(string s, out int w) =>
			int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out w) && w > 0;

		/// <summary>
		/// Accepts 0 to 1 inclusive, parsed in invariant culture so "0.5" reads the same in any
		/// locale.
		/// </summary>
		private static bool Frac(string s, out float f) =>
			float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f) && f >= 0f && f <= 1f;

		/// <summary>
		/// Case-insensitive, with `mono` and `triad` as aliases; on an unknown key the output is
		/// Analogous but the result is false.
		/// </summary>
		public static bool TryParseHarmony(string key, out DyePresets.Harmony harmony)
		{
			switch (key.ToLowerInvariant())
			{
				case "mono": case "monochrome": harmony = DyePresets.Harmony.Monochrome; return true;
				case "analogous":               harmony = DyePresets.Harmony.Analogous;  return true;
				case "complementary":           harmony = DyePresets.Harmony.Complementary; return true;
				case "triad": case "triadic":   harmony = DyePresets.Harmony.Triadic;    return true;
			}
			harmony = DyePresets.Harmony.Analogous; return false;
		}

		/// <summary>
		/// Gives the short key, which TryParseHarmony accepts back; any unlisted value reads as
		/// analogous.
		/// </summary>
		public static string HarmonyKey(DyePresets.Harmony h) => h switch
		{
			DyePresets.Harmony.Monochrome    => "mono",
			DyePresets.Harmony.Complementary => "complementary",
			DyePresets.Harmony.Triadic       => "triad",
			_                                => "analogous",
		};

		// --- the rolls ---------------------------------------------------------

		/// Weighted body pick among the bodies the availability test allows.
		public int PickBody(System.Random rng, Func<int, bool> available)
		{
			// Example: weights 3, 1, 2 with the second unavailable give total 5; r 0..2 returns
			// the first, r 3..4 becomes 0..1 after subtracting 3 and returns the third.
			int total = 0;
			foreach (var e in Bodies) if (available == null || available(e.Body)) total += e.Weight;
			// No allowed body, or an empty list, returns body 0.
			if (total <= 0) return 0;
			int r = rng.Next(total);
			foreach (var e in Bodies)
			{
				// The availability test runs again in this pass and must give the same answers as
				// in the totalling pass.
				if (available != null && !available(e.Body)) continue;
				if (r < e.Weight) return e.Body;
				r -= e.Weight;
			}
			return 0;
		}

		/// Weighted palette pick; a preset clones from the presets asset, a harmony draws.
		public DyePalette PickPalette(System.Random rng, DyePresets presets, out PaletteEntry entry)
		{
			// Null when Palettes is empty.
			entry = Pick(Palettes, rng, e => e.Weight);
			if (entry != null)
			{
				if (entry.IsPreset)
				{
					var preset = presets.Find(entry.Preset);
					if (preset != null) return preset.Clone();
					// An unknown preset name drops through to the fallback below.
					Debug.LogWarning($"[Dye] random_pool.txt names a preset that presets.txt does not have: {entry.Preset}");
				}
				else
				{
					return DyePresets.Random(rng, entry.Harmony, entry.SatMin, entry.SatMax,
						entry.LightMin, entry.LightMax);
				}
			}
			// The fallback is the first preset, or an unconstrained random palette when there are
			// no presets.
			return presets.Presets.Count > 0 ? presets.Presets[0].Clone() : DyePresets.Random(rng);
		}

		/// <summary>
		/// An empty finish list yields gloss body with matte limbs.
		/// </summary>
		public FinishEntry PickFinish(System.Random rng) =>
			Pick(Finishes, rng, e => e.Weight) ?? new FinishEntry { Body = DyeFinish.Gloss, Limbs = DyeFinish.Matte, Weight = 1 };

		/// <summary>
		/// Example: weights 2 and 5 give r in 0..6; r 0..1 picks the first, r 2..6 the second.
		/// Returns null when the total is not positive.
		/// </summary>
		private static T Pick<T>(List<T> list, System.Random rng, Func<T, int> weight) where T : class
		{
			int total = 0;
			foreach (var e in list) total += weight(e);
			if (total <= 0) return null;
			int r = rng.Next(total);
			foreach (var e in list)
			{
				if (r < weight(e)) return e;
				r -= weight(e);
			}
			return null;
		}

		/// The picked pair onto a palette's finish table: the body takes the body finish,
		/// the logo and sparkle zones stay 0, retired zones keep their value, every other
		/// zone takes the limb finish; None copies the body.
		public static void ApplyFinishPair(DyePalette palette, DyeFinish body, DyeFinish limbs)
		{
			// The checks run in order: the body zone, then the logo and sparkle zones set to 0,
			// then retired zones kept, then the limb finish. The zone at index 0 is not written by
			// this loop.
			for (int z = 1; z < DyeZones.Count; z++)
				palette.ZoneFinish[z] = (DyeZone)(byte)z == DyeZone.body ? (byte)body
					: (DyeZone)(byte)z is DyeZone.logoBase or DyeZone.logoStroke or DyeZone.sparkle ? (byte)0
					: DyeZones.IsRetired(z) ? palette.ZoneFinish[z]
					: (byte)limbs;
			// This runs after the loop so it copies the body finish just written.
			palette.ZoneFinish[(int)DyeZone.None] = palette.ZoneFinish[(int)DyeZone.body];
		}

		// --- the data ----------------------------------------------------------

		public sealed class BodyEntry { public int Body; public int Weight; }

		/// <summary>
		/// A non-null Preset makes this a preset entry; the harmony and range fields matter only
		/// otherwise. Label example: lightness 0.2–0.4 gives "analogous dark", and 0.3–0.7 gives
		/// just "analogous".
		/// </summary>
		public sealed class PaletteEntry
		{
			public string Preset;                       // either a preset name, or null…
			public DyePresets.Harmony Harmony;          // …and a generated palette
			public float SatMin, SatMax, LightMin, LightMax;
			public int Weight;
			public bool IsPreset => Preset != null;
			public string Label => IsPreset ? "preset " + Preset
				: HarmonyKey(Harmony) + (LightMax <= 0.5f ? " dark" : LightMin >= 0.5f ? " light" : "");
		}

		public sealed class FinishEntry
		{
			public DyeFinish Body, Limbs;               // already replacement()-folded
			public int Weight;
			public string Label => $"{DyeFinishes.Name(Body)} / {DyeFinishes.Name(Limbs)}";
		}
	}
}
