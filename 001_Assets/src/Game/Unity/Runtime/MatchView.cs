/*
 * Declares the shared parts of MatchView, which draws a SimState without changing it. It holds
 * tuning values and on/off switches, shader property IDs and profiler markers. It also holds the
 * private record types that store what has been built for each cell, player, door, door swing,
 * fragment set and card flight. Everything static here belongs to the type, so every MatchView
 * instance reads the same switches, caches and scratch list. Several record fields start at -1,
 * NaN or infinity rather than zero.
 */
using System.Collections.Generic;
using ALLATRO.Sim;
using ALLATRO.Game.Dye;
using TMPro;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Profiling;
using UnityEngine.UI;

namespace ALLATRO.Game
{
    // Draws a SimState as a grid of tinted cubes with coloured capsules. It observes; it never
    // mutates the simulation.
    public sealed partial class MatchView
    {
        /// <summary>
        /// Public and mutable: because it is static rather than per instance, a change here reaches
        /// every MatchView at once.
        /// </summary>
        public static float BoxHeight = 1.0f;
        private static readonly Vector3 GlassInnerScale = new Vector3(0.45f, 0.45f, 0.45f);
        private static readonly Vector3 TargetBodyScale = new Vector3(0.55f, 0.33f, 0.55f);
        /// <summary>
        /// Shader.PropertyToID runs once, when the type initialises, so materials and property
        /// blocks can be set by integer ID without hashing the name on every call.
        /// </summary>
        private static readonly int FillId = Shader.PropertyToID("_Fill");
        private static readonly int ChargeColorId = Shader.PropertyToID("_Color");
        private static readonly int DoorBaseMapId = Shader.PropertyToID("_BaseMap");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int SmoothnessId = Shader.PropertyToID("_Smoothness");
        // Slightly inside the cell so planted shapes read as resting on the floor.
        private static readonly Vector3 BoxScale = new Vector3(0.94f, 1f, 0.94f);
        private static readonly Vector3 BoxCentre = new Vector3(0, 0.5f, 0);

        /// <summary>
        /// Process-wide switches, all on by default; since they are static, turning one off affects
        /// every MatchView, not just one match.
        /// </summary>
        public static bool ApplyLocalDye = true;
        public static bool ApplyOtherLooks = true;
        public static bool JuiceEnabled = true;
        public static bool HitStopEnabled = true;

        /// <summary>
        /// ProfilerMarker is a struct built once here; wrapping a block in Auto() or Begin/End
        /// labels that span in the Unity Profiler under these names.
        /// </summary>
        private static readonly ProfilerMarker BuildMarker = new ProfilerMarker("G2.MatchView.BuildBoard");
        private static readonly ProfilerMarker DoorsMarker = new ProfilerMarker("G2.MatchView.Doors");
        private static readonly Color EntranceTint = new Color(0.7f, 1f, 0.8f);
        /// <summary>
        /// Static and writable like BoxHeight, so it is shared by every instance.
        /// </summary>
        public static float ThemeAmbientIntensity = 0.65f;
        private static readonly int SeatColorId = Shader.PropertyToID("_SeatColor");
        private static readonly int SelfId = Shader.PropertyToID("_Self");
        private static readonly int BodyMapId = Shader.PropertyToID("_BodyMap");
        private static readonly int BodyMapStId = Shader.PropertyToID("_BodyMap_ST");
        private static readonly int BodyTintId = Shader.PropertyToID("_BodyTint");
        /// <summary>
        /// Resolves the same "_BaseMap" name as DoorBaseMapId, so the two fields hold the same
        /// integer and differ only in where they are used.
        /// </summary>
        private static readonly int BodyBaseMapId = Shader.PropertyToID("_BaseMap");
        private static readonly int BodyBaseMapStId = Shader.PropertyToID("_BaseMap_ST");
        private static readonly int BodyRadiusId = Shader.PropertyToID("_BodyRadius");

        /// <summary>
        /// Being public readonly fixes only the array reference: any caller can still overwrite its
        /// elements.
        /// </summary>
        public static readonly string[] RenderLookProtected = { "bomb", "bomb_owner_ring", "indicator", "trap", "grate",
            "target", "target_glass", "loot", "crack", "Spin", "Charge", "Rider" };
        /// <summary>
        /// Leading text rather than whole names; "card " keeps its trailing space as part of that
        /// text.
        /// </summary>
        public static readonly string[] RenderLookProtectedPrefixes = { "card ", "door_" };

        public static bool CracksEnabled = true;
        /// <summary>
        /// CrackEmitByStage and CrackCoreByStage each hold four values that rise with the index; at
        /// index 2 they give emit 1.10 and core 0.75, and an index outside 0–3 throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static readonly float[] CrackEmitByStage = { 0.55f, 0.8f, 1.10f, 1.50f };
        public static readonly float[] CrackCoreByStage = { 0.25f, 0.45f, 0.75f, 1f };
        private static readonly ProfilerMarker CrackMarker = new ProfilerMarker("G2.MatchView.Cracks");
        private static readonly int CrackSliceId = Shader.PropertyToID("_Slice");
        private static readonly int CrackTintId = Shader.PropertyToID("_Tint");
        private static readonly int CrackFlipId = Shader.PropertyToID("_Flip");
        private static readonly int CrackEmitId = Shader.PropertyToID("_Emit");
        private static readonly int CrackCoreId = Shader.PropertyToID("_Core");
        private static readonly int CrackFadeId = Shader.PropertyToID("_Fade");

        /// <summary>
        /// A single static list shared by all instances; its contents can be overwritten by the
        /// next user, so it cannot hold results across calls.
        /// </summary>
        private static readonly List<Renderer> BlinkScratch = new List<Renderer>();

        private static readonly ProfilerMarker SeasonMarker = new ProfilerMarker("G2.MatchView.GameFeel");
        private static readonly ProfilerMarker FlingMarker = new ProfilerMarker("G2.MatchView.Fling");

        public static bool ShatterEnabled = true;
        public static bool FragmentsEnabled = true;
        // Parked fragments wait well below the arena.
        private static readonly Vector3 FragmentParking = new Vector3(0, -100f, 0);
        private static readonly Vector3 BlastPlaceholderSize = new Vector3(1.3f, 0.9f, 1.3f);
        private static readonly ProfilerMarker FragmentMarker = new ProfilerMarker("G2.MatchView.Fragments");

        public static bool CentreEnabled = true;
        /// <summary>
        /// Multiplying a Color by a float scales all four channels, alpha included, so SilverGlow
        /// is (0.525, 0.6375, 0.75) with alpha 0.75.
        /// </summary>
        private static readonly Color SilverGlow = new Color(0.7f, 0.85f, 1f) * 0.75f;
        /// <summary>
        /// The same scaling by 1.6 pushes channels past 1, giving (1.6, 1.152, 0.48) with alpha
        /// 1.6; a Unity Color allows components above 1.
        /// </summary>
        private static readonly Color GoldGlow = new Color(1f, 0.72f, 0.3f) * 1.6f;
        private static readonly ProfilerMarker CentreMarker = new ProfilerMarker("G2.MatchView.Centre");

        private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        // Emissive twins of each case material, keyed by source material and grade.
        private static readonly Dictionary<(Material, MaterialGrade), Material> CaseGlowCache = new Dictionary<(Material, MaterialGrade), Material>();
        // Every cached emissive crystal material (all grades).
        private static readonly List<Material> CrystalGlowMats = new List<Material>();
        /// <summary>
        /// Holds four letters in N, S, W, E order, so any door index used with this array must stay
        /// within 0–3.
        /// </summary>
        private static readonly string[] DoorNames = { "N", "S", "W", "E" };

        /// <summary>
        /// Per-cell holder of created objects, cached renderers and last-applied values; its
        /// reference fields start null until assigned.
        /// </summary>
        private sealed class CellVisual
        {
            public GameObject Box;
            public GameObject Glass;
            public GameObject GlassInner;
            public GameObject TargetGlass;
            public GameObject TargetBody;
            public GameObject Loot;
            public GameObject Trap;
            public GameObject Grate;
            public GameObject Bomb;
            public GameObject BombRing;
            public GameObject Indicator;
            public Renderer GlassInnerRenderer;
            public Renderer LootRenderer;
            public Renderer TrapRenderer;
            public Renderer GrateRenderer;
            public Renderer BombRingRenderer;
            public Renderer IndicatorRenderer;
            public Renderer TrapTint;
            public Color TrapTintShown;
            public GameObject GlassFigurine;
            public GameObject LootFigurine;
            public CardView TargetCard;
            public CardView LootCard;
            public Vector3[] StandPos;
            public Vector3[] StandScale;
            public Renderer Crack;
            public float CrackFlash;
            public bool CrackLive;
            public bool CrackFlip;
            public float WeatherTop;
            public float WeatherSize;
            public GameObject WeatherPiece;
            public Renderer[] CaseRenderers;
            public Material[][] CaseBase;
            /// <summary>
            /// The id, slice, owner and grade fields start at -1 and the float fields at -1f, which
            /// no non-negative id, index or grade can equal, so the first comparison with a real
            /// value always finds a difference.
            /// </summary>
            public int GlassFigurineId = -1;
            public int LootFigurineId = -1;
            public int CrackSlice = -1;
            public int CrackOwner = -1;
            public float CrackEmit = -1f;
            public float CrackFade = -1f;
            public int CaseGrade = -1;
            public float WeatherAt = -1f;
        }

        /// <summary>
        /// Per-player holder; Blinked is readonly and created along with the object, so it is never
        /// null and can be added to directly.
        /// </summary>
        private sealed class PlayerVisual
        {
            public Transform Root;
            public Transform Body;
            public Transform Nose;
            public DraletroAnimatorDriver Driver;
            public bool Local;
            public bool Teammate;
            public Renderer BodyRenderer;
            public MeshFilter Ball;
            public Material Normal;
            public Material Stunned;
            public float Sink;
            public GridPos LastPos;
            public float StillTime;
            public int Archetype;
            public BodyJuice Juice;
            public Animator Animator;
            public bool Frozen;
            public bool WasInPlay;
            public bool BlinkedOff;
            public Vector3 PrefabScale;
            public DyeLooks.Look Look;
            public readonly List<Renderer> Blinked = new List<Renderer>();
        }

        private sealed class DoorVisual
        {
            public int Door;
            public Transform Root;
            public CardView Card;
            public TMP_Text CardLabel;
            public Renderer CardFace;
            public Renderer ChargeRenderer;
            public Transform Charge;
            public Transform Spin;
            public GameObject Locked;
            public MaterialPropertyBlock Block;
            public string LabelShown;
            public bool LockedShown;
            public Renderer[] FadeRenderers;
            public Vector3[] Parts;
            public bool Occluding;
            public Material[][] FadeShared;
            public Material[][] FadeCopies;
            public float[][] FadeBaseAlpha;
            /// <summary>
            /// FillShown starts at -1f and Alpha at 1f, which is fully opaque.
            /// </summary>
            public float FillShown = -1f;
            public float Alpha = 1f;
            /// <summary>
            /// Starts at positive infinity, which compares greater than any finite distance.
            /// </summary>
            public float Clearance = float.PositiveInfinity;
        }

        private sealed class DoorSwing
        {
            public DoorVisual Door;
            public Transform Spin;
            public Renderer Rim;
            public Transform Rider;
            public Transform RiderBody;
            public DraletroAnimatorDriver RiderWalk;
            public Quaternion RiderFacing;
            public float RiderSince;
            public Color Colour;
            public float Start;
            public float Seconds;
            public float From;
            public float To;
            public float HideUntil;
            public float Angle;
            /// <summary>
            /// NaN compares unequal to every value, including itself, so any equality test against
            /// RiderFromAngle is false until a real number is stored; float.IsNaN is the way to
            /// detect the unset state.
            /// </summary>
            public float RiderFromAngle = float.NaN;
            public readonly List<Mesh> Baked = new List<Mesh>();
            /// <summary>
            /// Starts at positive infinity, above any finite angle; HideSeat below starts at -1,
            /// which matches no non-negative seat.
            /// </summary>
            public float DropAngle = float.PositiveInfinity;
            public int HideSeat = -1;
        }

        /// <summary>
        /// RestPositions, RestRotations and RestScales keep each saved pose component in its own
        /// array; BaseMaterials is jagged, so each entry can carry its own number of materials.
        /// </summary>
        private sealed class FragmentSet
        {
            public VisualSlot Slot;
            public int Variant;
            public GameObject Prefab;
            public int ParkingSlot;
            public Transform Root;
            public Transform[] Pieces;
            public Transform[] Visuals;
            public Rigidbody[] Bodies;
            public Renderer[] Renderers;
            public Material[][] BaseMaterials;
            public Vector3[] RestPositions;
            public Quaternion[] RestRotations;
            public Vector3[] RestScales;
            public float Time;
            public bool Shrinking;
        }

        private sealed class CardFlight
        {
            public CardView Card;
            public Vector3 From;
            public Vector3 Scale;
            public int Seat;
            public float T;
            public Color Flash;
        }

        /// <summary>
        /// A struct, so assigning or passing it copies every field; its fields share the types of
        /// RenderSettings' skybox, ambient and reflection properties, so one value can hold a full
        /// snapshot of them.
        /// </summary>
        private struct SceneEnvironment
        {
            public Material Skybox;
            public AmbientMode Mode;
            public float Intensity;
            public Color Light;
            public Color Sky;
            public Color Equator;
            public Color Ground;
            public DefaultReflectionMode Reflection;
            public float ReflectionIntensity;
        }
    }
}
