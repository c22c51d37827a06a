/*
 * Declares the shared value types for dyeing: byte-sized enums for surface finish, model part,
 * colour role and zone, plus two plain records. DyeHit holds one surface point expressed in
 * several spaces at once, and DyeRegion pairs a source rectangle with a canvas rectangle for a
 * named face of a part. No behaviour lives here.
 */
using UnityEngine;

namespace ALLATRO.Game.Dye
{
	public enum DyeFinish : byte
	{
		Matte = 0,
		Gloss = 1,
		Metal = 2,
		Satin = 3,
		Grain = 4,
		Mech = 5,
		Glass = 6,
		Jelly = 7,
		Glow = 8,
		Pearl = 9,
	}

	/// <summary>
	/// A default DyeHit has Valid false and every other field zeroed, so Region, Limb and Triangle
	/// read as zero and only Valid tells a real hit apart.
	/// </summary>
	public struct DyeHit
	{
		public bool Valid;
		public DyePart Part;
		public Vector3 Direction;
		public int Region;
		public Vector2 AtlasUv;
		public Vector2 CanvasPx;
		public Vector3 WorldPoint;
		public Vector3 WorldNormal;
		public int Limb;
		public int Triangle;
	}

	public enum DyePart : byte
	{
		Sphere = 0,
		Limbs = 1,
	}

	public struct DyeRegion
	{
		public string Name;
		public DyePart Part;
		public int Face;
		public Rect Source;
		public Rect Canvas;
	}

	public enum DyeRole : byte
	{
		Primary = 0,
		Secondary = 1,
		Accent = 2,
		Bright = 3,
		Base = 4,
	}

	public enum DyeZone : byte
	{
		None = 0,
		body = 1,
		[System.Obsolete("Removed: the ball is one zone. Id kept so old saves and the zone map stay valid; the map no longer produces it.")]
		band = 2,
		logoBase = 3,
		logoStroke = 4,
		armL = 5,
		armR = 6,
		gloveL = 7,
		gloveR = 8,
		sparkle = 9,
		legL = 10,
		legR = 11,
		shoeUpper = 12,
		sole = 13,
		laces = 14,
		tongueHeel = 15,
		sockCuff = 16,
		[System.Obsolete("Retired: the T is one zone again, logoStroke. Id kept so old saves and preset files stay valid; the zone map no longer produces it.")]
		logoStem = 17,
	}
}
