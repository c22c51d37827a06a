/*
 * Holds process-wide static caches for the local dye: the zone map and presets, the body and
 * outfit header of dye/local.txt, and one DyeComposer built from that file. The header and the
 * composer each remember the path and UTC last-write time they were built from, and they rebuild
 * only when either changes. Every TryGetLocalTextures overload funnels into the ten-output
 * version. LoadLocalOrDefault serves the editor and falls back to a fresh document. DropCache
 * disposes the composer so the next texture request reloads.
 */
using System;
using System.IO;
using ALLATRO.Game.Outfits;
using UnityEngine;

// Local dye resolution for the live game. Every local hull reads `dye/local.txt` once per
// (path, mtime) and recomposes its textures; a missing or damaged file falls back to
// the standard body, once-logged.
namespace ALLATRO.Game.Dye
{
	public static class DyeStore
	{
		public const string LocalName = "local";

		private static DyeZoneMap _zones;
		private static DyePresets _presets;
		private static DyeComposer _local;
		private static DateTime _localStamp;
		private static string _localPath;
		/// <summary>
		/// Set after the first load failure so repeated texture requests log the failure reason
		/// only once.
		/// </summary>
		private static bool _localMissingLogged;

		/// <summary>
		/// Recomputed from Profiles.Directory on each access; the caches compare the resulting
		/// path, so a changed profile directory also triggers a reload.
		/// </summary>
		public static string Directory => Path.Combine(Profiles.Directory, "dye");
		public static string LocalTextPath => Path.Combine(Directory, "local.txt");

		/// <summary>
		/// A null result is not stored, so a missing zone map or preset asset is looked up again on
		/// every access.
		/// </summary>
		public static DyeZoneMap Zones   => _zones   ??= DyeZoneMap.LoadOrNull();
		public static DyePresets Presets => _presets  ??= DyePresets.LoadOrNull();

		/// <summary>
		/// Touches the file system on every call.
		/// </summary>
		public static bool HasLocal => File.Exists(LocalTextPath);

		// The body and the outfit travel in dye/local.txt as `body` and `outfit` lines.
		private static int    _localBody = 0;
		private static string _localOutfit = "";
		/// <summary>
		/// Separate from the composer's stamp, so the header and the textures refresh
		/// independently.
		/// </summary>
		private static DateTime _localBodyStamp;
		private static string   _localBodyPath;

		public static int LocalBody
		{
			get { if (!HasLocal) return 0; ReadLocalHeader(); return _localBody; }
		}

		public static string LocalOutfit
		{
			get { if (!HasLocal) return ""; ReadLocalHeader(); return _localOutfit; }
		}

		private static void ReadLocalHeader()
		{
			string path = LocalTextPath;
			var stamp = File.GetLastWriteTimeUtc(path);
			// The first read always proceeds because the cached path starts null.
			if (stamp == _localBodyStamp && path == _localBodyPath) return;
			_localBodyStamp = stamp; _localBodyPath = path;
			// Reset before reading, so lines removed from the file do not leave stale values.
			_localBody = 0; _localOutfit = "";
			bool bodySeen = false;
			foreach (string line in File.ReadAllLines(path))
			{
				string[] toks = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				if (toks.Length < 2) continue;
				// The first valid body line wins. An outfit line is taken only while the outfit is
				// still empty, so if Clean returns "" a later outfit line can still fill it.
				if (!bodySeen && toks[0] == "body" && BodyArchetypes.TryParse(toks[1], out int b)) { _localBody = b; bodySeen = true; }
				else if (toks[0] == "outfit" && _localOutfit.Length == 0) _localOutfit = OutfitCatalog.Clean(toks[1]);
			}
		}

		/// The local profile's recomposed textures, or False when there is no local file
		/// (the caller keeps the standard palette). Recomposed only when the file changed.
		public static bool TryGetLocalTextures(out Texture sphere, out Texture limbs) =>
			TryGetLocalTextures(out sphere, out limbs, out _, out _);

		public static bool TryGetLocalTextures(out Texture sphere, out Texture limbs,
			out Texture sphereFinish, out Texture limbsFinish) =>
			TryGetLocalTextures(out sphere, out limbs, out sphereFinish, out limbsFinish,
				out _, out _);

		public static bool TryGetLocalTextures(out Texture sphere, out Texture limbs,
			out Texture sphereFinish, out Texture limbsFinish,
			out Texture sphereNormal, out Texture limbsNormal) =>
			TryGetLocalTextures(out sphere, out limbs, out sphereFinish, out limbsFinish,
				out sphereNormal, out limbsNormal, out _, out _);

		public static bool TryGetLocalTextures(out Texture sphere, out Texture limbs,
			out Texture sphereFinish, out Texture limbsFinish,
			out Texture sphereNormal, out Texture limbsNormal,
			out Texture sphereTranslucency, out Texture limbsTranslucency) =>
			TryGetLocalTextures(out sphere, out limbs, out sphereFinish, out limbsFinish,
				out sphereNormal, out limbsNormal, out sphereTranslucency, out limbsTranslucency,
				out _, out _);

		public static bool TryGetLocalTextures(out Texture sphere, out Texture limbs,
			out Texture sphereFinish, out Texture limbsFinish,
			out Texture sphereNormal, out Texture limbsNormal,
			out Texture sphereTranslucency, out Texture limbsTranslucency,
			out Texture sphereGlowPearl, out Texture limbsGlowPearl)
		{
			// Every output is null first, so each early false return leaves all ten null.
			sphere = limbs = sphereFinish = limbsFinish = sphereNormal = limbsNormal
				= sphereTranslucency = limbsTranslucency = sphereGlowPearl = limbsGlowPearl = null;
			if (!HasLocal) return false;

			string path = LocalTextPath;
			DateTime stamp = File.GetLastWriteTimeUtc(path);
			// A composer is discarded when its sphere texture compares equal to null (Unity's
			// check is also true for destroyed objects), or when the file's stamp or path changed.
			if (_local != null && (_local.SphereTexture == null || stamp != _localStamp || path != _localPath))
			{ _local.Dispose(); _local = null; }
			if (_local == null)
			{
				var zones = Zones; var presets = Presets;
				if (zones == null || presets == null) return false;
				// On failure _local stays null, so the next call tries the load again.
				if (!DyeDocument.TryLoad(Directory, LocalName, zones, presets, out var doc, out string note))
				{
					if (!_localMissingLogged) { Debug.LogWarning($"[Dye] local dye not applied: {note}"); _localMissingLogged = true; }
					return false;
				}
				// Records the stamp read before loading, so an edit made during the load is picked
				// up on the next call.
				_local = new DyeComposer(doc, true); _localStamp = stamp; _localPath = path;
			}
			sphere = _local.SphereTexture; limbs = _local.LimbTexture;
			sphereFinish = _local.SphereFinishTexture; limbsFinish = _local.LimbFinishTexture;
			sphereNormal = _local.SphereNormalTexture; limbsNormal = _local.LimbNormalTexture;
			sphereTranslucency = _local.SphereTranslucencyTexture; limbsTranslucency = _local.LimbTranslucencyTexture;
			sphereGlowPearl = _local.SphereGlowPearlTexture; limbsGlowPearl = _local.LimbGlowPearlTexture;
			return true;
		}

		/// The editor opens on the local dye, or a fresh default.
		public static DyeDocument LoadLocalOrDefault(out bool loaded, out string note)
		{
			// Returns null only when the zone map or presets are missing; a failed load still
			// returns a fresh document, with loaded false and note holding the reason.
			loaded = false; note = null;
			var zones = Zones; var presets = Presets;
			if (zones == null || presets == null) { note = "dye system not set up (zone map or presets missing)"; return null; }
			if (HasLocal)
			{
				if (DyeDocument.TryLoad(Directory, LocalName, zones, presets, out var doc, out string fail)) { loaded = true; return doc; }
				note = fail;
			}
			// Fresh start: the first preset over the standard body.
			var fresh = new DyeDocument(zones, presets);
			if (presets.Presets.Count > 0) fresh.ApplyPalette(presets.Presets[0], true);
			// Cleared after the preset is applied, so the starting palette is not left in the
			// document's history.
			fresh.ClearHistory();
			return fresh;
		}

		public static void DropCache() { _local?.Dispose(); _local = null; }
	}
}
