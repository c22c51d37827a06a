/*
 * Serializable settings for decorating a game board: the kinds of scenery pieces placed around it,
 * the ambient falling particles, timed sky or particle events, props along the rim, and the
 * material and shape of the ledge ring past the board's edge. The classes are plain data meant to
 * be filled in the Unity inspector, with defaults set by field initialisers. Their only logic is a
 * few read-only properties that sum up a piece or an event from its fields.
 */
using System;
using LitMotion;
using UnityEngine;
using ALLATRO.Sim;

namespace ALLATRO.Game
{
	[Serializable]
	public sealed class SceneryPiece { public string Name; public SceneryZone Zone;
		public GameObject Prefab;
		/// <summary>
		/// Centre and Size are stored measurements rather than being read from the prefab at
		/// runtime, so they go stale if the prefab's mesh changes without being measured again.
		/// </summary>
		[Tooltip("The prefab's renderer bounds at scale 1, relative to its pivot (the builder measures them).")] public Vector3 Centre, Size;
		[Tooltip("Far: from the board's edge (m) and above the floor (m).")] public float DistMin, DistMax, HeightMin, HeightMax;
		[Tooltip("Up and down (m, s); the root, or a child named Bob.")] public float BobAmp, BobPeriod;
		[Tooltip("Seconds per turn (0 = still): a child named Spin when there is one, else the root about Y.")] public float SpinSeconds;
		[Tooltip("The Spin child's axis: 0 = local Y, 1 = local X.")] public int SpinAxis;
		[Tooltip("Seconds per roll of the root about its local X (the satellite).")] public float RollSeconds;
		[Tooltip("Seconds per turn of the root about its local Z (the near ribbon).")] public float TwistSeconds;
		[Tooltip("A child named Sway swings ± this many degrees about its local X over the period.")] public float SwayDeg, SwayPeriod;
		[Tooltip("Seconds per slow circle round where it was put (far, near).")] public float DriftSeconds;
		[Tooltip("A child named Glow breathes its emission between these (≤ 0.8) over the period.")] public Color GlowColor; public float GlowMin, GlowMax, GlowPeriod;
		[Tooltip("Edge: goes back and forth along the edge band over this length (m), at this speed (m/s), waiting at each end (s).")] public float ShuttleMin, ShuttleMax, ShuttleSpeed, ShuttleWait;
		[Tooltip("The whole piece leans ± this many degrees from its foot and back over the period (a plant in the wind; × SceneryRig.Wind).")] public float WobbleDeg, WobblePeriod;
		[Tooltip("Swells by this fraction and back over the period.")] public float BreatheAmp, BreathePeriod;
		[Tooltip("Hops this high (m) once per period: in place, or along its shuttle while it walks.")] public float HopHeight, HopPeriod;
		/// <summary>
		/// True only when Perch holds at least one prefix; both null and the default empty array
		/// give false.
		/// </summary>
		public bool Perches { get { return Perch != null && Perch.Length > 0; } }
		/// <summary>
		/// Needs both a positive length and a positive speed, so ShuttleMax 4 with ShuttleSpeed 0
		/// gives false; ShuttleMin never decides it.
		/// </summary>
		public bool Shuttles { get { return ShuttleMax > 0f && ShuttleSpeed > 0f; } }
		/// <summary>
		/// Checks only the periods and seconds, not the amplitudes: BobPeriod 2 with BobAmp 0
		/// counts as moving, while BobAmp 0.3 with BobPeriod 0 counts as still.
		/// </summary>
		public bool Moves { get { return BobPeriod > 0f || SpinSeconds > 0f || RollSeconds > 0f || TwistSeconds > 0f || SwayPeriod > 0f || DriftSeconds > 0f || GlowPeriod > 0f || Shuttles || WobblePeriod > 0f || BreathePeriod > 0f || HopPeriod > 0f; } }
		/// <summary>
		/// The defaults give exactly one piece at scale 1 with selection weight 1.
		/// </summary>
		public int CountMin = 1, CountMax = 1, Weight = 1; public float ScaleMin = 1f, ScaleMax = 1f;
		[Tooltip("Stands on top of a placed piece whose name starts with one of these (a dove on a post, a pod on an island).")] public string[] Perch = new string[0];
		/// <summary>
		/// The default of -1, like any negative value, asks for the host's bounds top instead of a
		/// fixed height.
		/// </summary>
		[Tooltip("Height of the perch above its host's pivot (m, at the host's scale 1); < 0 = the host's bounds top.")] public float PerchTop = -1f;
		/// <summary>
		/// Held as free text rather than an enum, so a misspelt value still serialises without
		/// error.
		/// </summary>
		[Tooltip("What a blast nearby does to it: shake (jumps and rattles), flee (an animal: runs to the far end of its walk, or ducks into the ground, and comes back), fly (a bird: flies off away from the board and comes back), none.")] public string React = "shake";
	}

	[Serializable]
	public sealed class SceneryAir {
		public Material Material;
		[Tooltip("The sprite is an n × n atlas, one tile per particle (1 = a single sprite).")] public int Tiles = 1;
		[Tooltip("Degrees per second, either way (0 = none).")] public float RotateMin, RotateMax;
		public Color[] Colours = new Color[0];
		public int Max = 120;
		public float SizeMin = 0.04f, SizeMax = 0.07f, LifeMin = 8f, LifeMax = 12f, AlphaMin = 0.15f, AlphaMax = 0.3f;
		[Tooltip("Metres per second; falling (the particles drift down).")]
		public float SpeedMin = 0.02f, SpeedMax = 0.05f;
	}

	[Serializable]
	public sealed class SceneryEvent {
		public string Kind;
		[Tooltip("streak (a shooting star; n of them = a shower), rise (a firework; no sprite = a rocket's trail only), cross (a model across the far band), flock (a few of the model across it, flapping), gust (n sprites blown up / sideways / about), flash (n glints blinking in place).")] public string Path = "streak";
		[Tooltip("The model that crosses (balloon); empty for a particle event.")] public GameObject Prefab;
		public Vector3 Size;
		public Material Sprite, Trail;
		[Tooltip("How many: streaks of a shower, sprites of a gust or a flash, birds of a flock (0 = the path's own).")] public int CountMin, CountMax;
		public float BobAmp, BobPeriod;
		[Tooltip("A gust's or a flash's sprite size (m at 30 m away).")] public float SizeMin = 0.6f, SizeMax = 1.2f;
		[Tooltip("A gust's way: up, side, wander.")] public string Drift = "up";
		[Tooltip("Plays a few more times when someone takes the board's centre (else the pack's first fast event does).")] public bool Celebrate;
		/// <summary>
		/// This is Unity's overloaded null test, so a destroyed prefab also reads as null and its
		/// event counts as fast.
		/// </summary>
		public bool Fast { get { return Prefab == null; } }
		public Color[] Colours = new Color[0];
		/// <summary>
		/// By default an event lasts 1.5 s and recurs after a gap drawn between 15 s and 60 s.
		/// </summary>
		public float EveryMin = 15f, EveryMax = 60f, Duration = 1.5f;
	}

	[Serializable]
	public sealed class SceneryRim {
		public string Name;
		public GameObject Prefab;
		public Vector3 Centre, Size;
		public float Per10m = 3f, ScaleMin = 1f, ScaleMax = 1f;
	}

	[Serializable]
	public sealed class SceneryLedgeStyle {
		public Material Top, Side, Bottom;
		public float TileMetres = 2f;
		/// <summary>
		/// With the defaults, the lip sits between 1 m and 3 m past the board's edge.
		/// </summary>
		[Tooltip("The ring's width past the board's edge (m): the lip wanders between these.")] public float WidthMin = 1f, WidthMax = 3f;
		[Tooltip("How far the ring's top lies below the tiles' (m).")] public float Drop = 0.2f;
		public SceneryRim[] Rim = new SceneryRim[0];
	}
}
