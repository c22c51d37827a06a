using UnityEngine;

namespace ALLATRO.Game.Dye
{
	// The finish axis: a normal tile for the grain and mech tiers, and per tier a
	// metallic / smoothness pair that Set tunes at runtime.
	public static class DyeFinishes
	{
		public const int Count = 10;
		public const string NormalTileFolder = "Workshop/finish_normals";
		public const float TileWorldMetres = 0.25f;

		/// Matte / gloss / metal kept their ids; satin (3) left the menu.
		private static readonly string[] Names = { "matte", "gloss", "metal", "satin", "grain", "mech", "glass", "jelly", "glow", "pearl" };

		/// Per-tier defaults.
		public static readonly float[] Metallic   = { 0f, 0f, 1f, 0f, 0f, 0.85f, 0f,    0f,   0f,   0.30f };
		public static readonly float[] Smoothness = { 0.05f, 0.95f, 0.9f, 0.95f, 0.2f, 0.6f, 0.98f, 0.90f, 0.60f, 0.90f };

		/// Glass and jelly are the translucent tiers.
		public static bool IsTranslucent(byte id) => id == 6 || id == 7;

		/// The tier's normal tile, or null for tiers without one.
		public static string NormalTile(DyeFinish finish) => Replacement(finish) switch
		{
			DyeFinish.Grain => "grain",
			DyeFinish.Mech  => "mech",
			_               => null,
		};

		/// The tiers the menu offers, in swatch order; satin is left out.
		public static readonly DyeFinish[] Offered = { DyeFinish.Matte, DyeFinish.Gloss, DyeFinish.Metal, DyeFinish.Grain, DyeFinish.Mech, DyeFinish.Glass, DyeFinish.Jelly, DyeFinish.Glow, DyeFinish.Pearl };

		/// Satin is the one retired tier; wherever its id is still stored it folds into gloss.
		public static bool IsRetired(int tier) => tier == 3;

		public static DyeFinish Replacement(DyeFinish finish)
		{
			return finish switch
			{
				DyeFinish.Satin => DyeFinish.Gloss,
				_               => finish,
			};
		}

		public static string Name(DyeFinish finish) => Names[Mathf.Clamp((int)finish, 0, Count - 1)];

		public static bool TryParse(string key, out DyeFinish finish)
		{
			for (int i = 0; i < Names.Length; i++)
				if (string.Equals(Names[i], key, System.StringComparison.OrdinalIgnoreCase))
				{ finish = (DyeFinish)i; return true; }

			if (int.TryParse(key, out int id) && id >= 0 && id < Count)
			{ finish = (DyeFinish)id; return true; }

			finish = DyeFinish.Matte; return false;
		}

		/// The finish texture value for a finish id → (metallic, smoothness 0..255),
		/// retired ids resolved first.
		public static Color32 Value(byte id)
		{
			int tier = Mathf.Clamp((int)id, 0, Count - 1);
			if (IsRetired(tier)) tier = (byte)Replacement((DyeFinish)tier);
			return new Color32(
				(byte)Mathf.RoundToInt(Mathf.Clamp01(Metallic[tier]) * 255f),
				0, 0,                                                        // green and blue stay 0
				(byte)Mathf.RoundToInt(Mathf.Clamp01(Smoothness[tier]) * 255f));
		}

		public static Color32 Value(DyeFinish finish) => Value((byte)finish);

		public static bool Set(int tier, float metallic, float smoothness)
		{
			if (tier < 0 || tier >= Count) return false;
			metallic = Mathf.Clamp01(metallic);
			smoothness = Mathf.Clamp01(smoothness);
			if (Mathf.Approximately(Metallic[tier], metallic) &&
				Mathf.Approximately(Smoothness[tier], smoothness)) return false;
			Metallic[tier] = metallic;
			Smoothness[tier] = smoothness;
			return true;
		}
	}
}
