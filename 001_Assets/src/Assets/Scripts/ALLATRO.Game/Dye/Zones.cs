using System;
using System.Collections.Generic;
using UnityEngine;

namespace ALLATRO.Game.Dye
{
	/// The zone vocabulary: None plus 17 zones (body, band, logoBase, logoStroke, armL/R,
	/// gloveL/R, sparkle, legL/R, shoeUpper, sole, laces, tongueHeel, sockCuff, logoStem),
	/// and the 5 delegation roles.
	public static class DyeZones
	{
		public const int Count = 18;          // including None at 0

		/// The two zones the map no longer carries (band, logoStem): their colour and
		/// finish values fold into their receivers.
		public const int ZoneCount = 17;
		private const int BandId = 2;
		private const int LogoStemId = 17;

		/// A retired zone's value is its receiver's: band folds into body, logoStem into logoStroke.
		public static DyeZone Replacement(DyeZone zone)
		{
			int id = (byte)zone;
			if (id == BandId) return DyeZone.body;
			if (id == LogoStemId) return DyeZone.logoStroke;
			return zone;
		}

		/// Copies each retired zone's value from its receiver.
		public static void MirrorRetired(Color32[] colors, byte[] finishes)
		{
			// Starts at 1 to skip None. Receivers are never retired, so the copy order does not
			// matter; both arrays need at least Count entries.
			for (int z = 1; z < Count; z++)
				if (IsRetired(z))
				{
					int from = (byte)Replacement((DyeZone)z);
					if (colors != null) colors[z] = colors[from];
					if (finishes != null) finishes[z] = finishes[from];
				}
		}

		private static readonly string[] Names = { "none", "body", "band", "logoBase", "logoStroke", "armL", "armR", "gloveL", "gloveR", "sparkle", "legL", "legR", "shoeUpper", "sole", "laces", "tongueHeel", "sockCuff", "logoStem" };
		private static readonly string[] RoleNames = { "primary", "secondary", "accent", "bright", "base" };

		public static string Name(DyeZone zone) => Names[(int)zone];

		/// The two retired zones: band and logoStem still exist in code for old projects,
		/// but the map paints neither.
		public static bool IsRetired(int zoneId) => zoneId == BandId || zoneId == LogoStemId;

		public static bool TryParse(string key, out DyeZone zone)
		{
			// Starts at 1 so "none" never parses; the match is case-sensitive, unlike roles.
			for (int i = 1; i < Names.Length; i++)
				if (string.Equals(Names[i], key, StringComparison.Ordinal)) { zone = (DyeZone)i; return true; }
			zone = DyeZone.None; return false;
		}

		/// `primary secondary accent bright base` — the delegation vocabulary.
		public static string Name(DyeRole role) => RoleNames[(int)role];

		public static bool TryParseRole(string key, out DyeRole role)
		{
			for (int i = 0; i < RoleNames.Length; i++)
				if (string.Equals(RoleNames[i], key, StringComparison.OrdinalIgnoreCase)) { role = (DyeRole)i; return true; }
			// On failure role is Primary, so callers must check the return value.
			role = DyeRole.Primary; return false;
		}
	}

	/// The painter's mask: DyeZones.png, R = first zone (0 = the body zone), G = second,
	/// B = coverage weight of the FIRST zone. Loaded from Resources/; per-zone texel lists
	/// and bounds are computed once on load.
	public sealed class DyeZoneMap
	{
		public const string ResourcePath = "Workshop/DyeZones";
		public const int Size = 1024;

		public readonly byte[] ZoneA = new byte[Size * Size];
		public readonly byte[] ZoneB = new byte[Size * Size];
		public readonly byte[] WeightA = new byte[Size * Size];

		private readonly int[][] _texelsByZone = new int[DyeZones.Count][];
		private readonly RectInt[] _boundsByZone = new RectInt[DyeZones.Count];

		public static DyeZoneMap LoadOrNull()
		{
			var asset = Resources.Load<Texture2D>(ResourcePath);
			if (asset == null) { Debug.LogError($"[Dye] Zone map missing: Resources/{ResourcePath}.png — run G2/Setup/Build Dye Zone Map"); return null; }
			if (asset.width != Size || asset.height != Size)
			{ Debug.LogError($"[Dye] Zone map is {asset.width}×{asset.height}, expected {Size}"); return null; }
			Color32[] px;
			// A texture without read access throws here.
			try { px = asset.GetPixels32(); }
			catch (UnityException e) { Debug.LogError($"[Dye] Zone map not readable: {e.Message}"); return null; }

			var map = new DyeZoneMap();
			for (int i = 0; i < px.Length; i++)
			{
				map.ZoneA[i] = px[i].r; map.ZoneB[i] = px[i].g; map.WeightA[i] = px[i].b;
			}
			map.Index();
			return map;
		}

		/// Builds the per-zone texel lists and rect bounds.
		public void Index()
		{
			var lists = new List<int>[DyeZones.Count];
			for (int i = 0; i < lists.Length; i++) lists[i] = new List<int>();
			var minX = new int[DyeZones.Count]; var minY = new int[DyeZones.Count];
			var maxX = new int[DyeZones.Count]; var maxY = new int[DyeZones.Count];
			// Sentinels: any real texel replaces them on its first Add.
			for (int i = 0; i < minX.Length; i++) { minX[i] = minY[i] = int.MaxValue; maxX[i] = maxY[i] = -1; }

			for (int idx = 0; idx < ZoneA.Length; idx++)
			{
				int za = ZoneA[idx], zb = ZoneB[idx];
				// Row-major, following the GetPixels32 order, so y counts up from the bottom row.
				int x = idx % Size, y = idx / Size;
				// A first zone of 0 is counted as body, so the None list stays empty and body's
				// bounds cover those texels.
				int bound = za == 0 ? (int)DyeZone.body : za;
				Add(lists, minX, minY, maxX, maxY, bound, idx, x, y);
				// A blended texel is also listed under its second zone, so one index can appear in
				// two lists; at full weight 255 the second zone is not listed.
				if (zb != 0 && zb != bound && WeightA[idx] < 255) Add(lists, minX, minY, maxX, maxY, zb, idx, x, y);
			}
			for (int z = 0; z < DyeZones.Count; z++)
			{
				_texelsByZone[z] = lists[z].ToArray();
				// maxX still -1 means the zone has no texels, so its bounds are an empty rect.
				_boundsByZone[z] = maxX[z] < 0 ? new RectInt() : new RectInt(minX[z], minY[z], maxX[z] - minX[z] + 1, maxY[z] - minY[z] + 1);
			}
		}

		private static void Add(List<int>[] lists, int[] minX, int[] minY, int[] maxX, int[] maxY, int z, int i, int x, int y)
		{
			lists[z].Add(i);
			if (x < minX[z]) minX[z] = x;
			if (x > maxX[z]) maxX[z] = x;
			if (y < minY[z]) minY[z] = y;
			if (y > maxY[z]) maxY[z] = y;
		}

		/// <summary>
		/// Before Index runs the lists are null and an empty array is returned.
		/// </summary>
		public int[] Texels(DyeZone zone) => _texelsByZone[(int)zone] ?? Array.Empty<int>();
		public RectInt Bounds(DyeZone zone) => _boundsByZone[(int)zone];

		/// The zone under a point. A first zone of 0 is the body; a blended texel resolves
		/// to the second zone when the first zone's weight is under half.
		public DyeZone Dominant(int index)
		{
			int za = ZoneA[index];
			if (za == 0) return DyeZone.body;
			// Under 128 means the first zone covers less than half; a second zone of 0 keeps the
			// first zone whatever the weight.
			return WeightA[index] < 128 && ZoneB[index] != 0 ? (DyeZone)ZoneB[index] : (DyeZone)za;
		}

		/// <summary>
		/// Coordinates outside the map give None.
		/// </summary>
		public DyeZone Dominant(int x, int y) => x < 0 || y < 0 || x >= Size || y >= Size ? DyeZone.None : Dominant(y * Size + x);

		/// The per-texel blend between a cut's two zones: Za over Zb at Za's own weight.
		public Color32 FillColor(int index, Color32[] zoneColors)
		{
			int za = ZoneA[index];
			if (za == 0) return zoneColors[(int)DyeZone.body];
			int zb = ZoneB[index], wa = WeightA[index];
			if (zb == 0 || wa >= 255) return zoneColors[za];
			var a = zoneColors[za]; var b = zoneColors[zb]; int wb = 255 - wa;
			// Adding 127 before dividing by 255 rounds to nearest: a.r 255, b.r 0, wa 128 gives
			// (32640 + 127) / 255 = 128.
			return new Color32((byte)((a.r * wa + b.r * wb + 127) / 255), (byte)((a.g * wa + b.g * wb + 127) / 255), (byte)((a.b * wa + b.b * wb + 127) / 255), 255);
		}

		/// The same blend on the finish value: metallic (red) and smoothness (alpha) mix,
		/// green and blue stay 0.
		public Color32 FillFinish(int index, Color32[] zoneFinish)
		{
			int za = ZoneA[index];
			if (za == 0) return zoneFinish[(int)DyeZone.body];
			int zb = ZoneB[index], wa = WeightA[index];
			if (zb == 0 || wa >= 255) return zoneFinish[za];
			var a = zoneFinish[za]; var b = zoneFinish[zb]; int wb = 255 - wa;
			return new Color32((byte)((a.r * wa + b.r * wb + 127) / 255), 0, 0, (byte)((a.a * wa + b.a * wb + 127) / 255));
		}
	}
}
