/*
 * Builds and runs a 3D collection room with three parts: a wall of leaning cards, one stepped row
 * per suit plus a joker step, and four themed shelves, each with twelve figurine places and a
 * decoration on a ledge. The constructor builds all of this geometry once. It also switches off
 * the scene's enabled directional lights in favour of its own key light and adds a realtime
 * reflection probe. Show(snapshot) then sets each place's face-up state, material grade, figurine
 * and per-grade bars from the snapshot's book, and reapplies the current selection. Select marks a
 * place and spins a magnified copy on the turntable, Pick turns a ray into an item through trigger
 * colliders, and Tick spins the turntable, fires the delayed probe render and refreshes localized
 * titles. Dispose restores the lights and sun and destroys what the room created.
 */
using ALLATRO.Sim;
using ALLATRO.Sim.Collection;
using LitMotion;
using TMPro;
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>
    /// Owns every object under Root, every material in _owned and the lighting changes made in its
    /// constructor, so Dispose must be called to undo them.
    /// </summary>
    public sealed class CollectionRoom : System.IDisposable
    {
        /// <summary>
        /// Width is also the lower bound for FrameWidth in the constructor.
        /// </summary>
        public const int Width = 11, Height = 11;
        public const float Yaw = 180f;          // one rotation turns the room toward the camera

        /// <summary>
        /// Room width in cells along local x, never less than Width.
        /// </summary>
        public readonly int FrameWidth;
        /// <summary>
        /// Parent of all room geometry; the constructor offsets it and turns it by Yaw.
        /// </summary>
        public readonly Transform Root;

        // A set renders along the wall, leaning toward the camera, one row per suit.
        private const float CardPitch = 0.58f;

        /// <summary>
        /// The joker step's z and height, used instead of RowZ and RowY, which only cover the four
        /// suits.
        /// </summary>
        private const float JokerRowZ = 9;         // beside the suits, a set apart
        private const float JokerRowY = 0.6f;
        private const float CardH = 0.62f;
        /// <summary>
        /// Uniform scale applied to a modelled card; the primitive card's sizes below are this
        /// scale times the noted base values.
        /// </summary>
        private const float CardScale = 0.6888889f;

        private const float CardW = 0.44088888f;       // 0.640 * scale
        private const float CardT = 0.020666666f;      // 0.030 * scale
        /// <summary>
        /// Degrees each card tilts back about x, applied on the card's Lean transform.
        /// </summary>
        private const float CardLean = 15f;
        /// <summary>
        /// Local x of rank 1 on the wall; each further rank adds CardPitch.
        /// </summary>
        private const float WallLeft = 0.9f;
        /// <summary>
        /// RowPitch is the z distance between suit rows and RowStep the height gained per row; see
        /// RowZ and RowY.
        /// </summary>
        private const float RowPitch = 1f;
        private const float RowStep = 0.15f;
        private const float FrontRowZ = 5;       // row of clubs, the front one among the set

        /// <summary>
        /// A figurine place's column offset is PlacePitchX and its row offset is PlacePitchZ,
        /// measured from the shelf's ShelfLeft x and ShelfFront z.
        /// </summary>
        private const float PlacePitchX = 0.62f; // three cells along a shelf
        private const float PlacePitchZ = 0.9f;  // four rows per shelf
        /// <summary>
        /// Left x of each suit's shelf, indexed by (int)suit; consecutive entries are 2.11 apart,
        /// so the 2.06-wide shelves leave a small gap between them.
        /// </summary>
        private static readonly float[] ShelfLeft = {0.30f, 2.41f, 4.52f, 6.63f};
        private const float FigurineScale = 0.52f;
        private const float TurntableFigurineScale = 1f;
        private const float TurntableCardScale = 1.8f;

        /// <summary>
        /// Grade bars: width, depth and x spacing. A bar with copies is BarBase plus BarUnit per
        /// copy, counting at most BarMaxCopies, and BarEmpty is the height of a bar with none; see
        /// ShowBars.
        /// </summary>
        private const float BarW = 0.085f;
        private const float BarD = 0.06f;
        private const float BarGap = 0.1f;
        private const float BarUnit = 0.025f;
        private const float BarBase = 0.03f;
        private const float BarEmpty = 0.012f;
        private const int BarMaxCopies = 8;
        /// <summary>
        /// Turntable spin rate in degrees per second, applied in Tick.
        /// </summary>
        private const float TurntableSpeed = 30f;
        private const float ShelfFront = 0.4f;
        private const float ShelfHeight = 0.04f;

        /// <summary>
        /// Metres of shelf covered by one repeat of a tile texture; ShelfMaterial divides sizes by
        /// it to set tiling.
        /// </summary>
        private const float TileMetres = 1f;  // one wrap of a tile

        /// <summary>
        /// Tilt of the shelf backdrops in degrees. The constructor also uses this value as Root's
        /// local z offset.
        /// </summary>
        private const float BackdropLean = 10f;

        private const float DecorationScale = 0.6f;
        /// <summary>
        /// Height of the decoration ledge's top surface.
        /// </summary>
        private const float LedgeHeight = 0.62f;
        private const float LedgeWidth = 0.56f, LedgeDepth = 0.42f, LedgeThickness = 0.03f;
        private const float RoomLightIntensity = 1.15f;
        private static readonly Vector3 TurntablePos = new Vector3(9.4f, 0f, 1.8f);
        /// <summary>
        /// EcosystemNames, EcosystemKeys, ShelfSmoothness and DecorationNumber are all indexed by
        /// (int)suit for the four suits.
        /// </summary>
        private static readonly string[] EcosystemNames = { "space", "volcano", "desert", "forest" };
        private static readonly string[] EcosystemKeys = { "spades", "hearts", "diamonds", "clubs" };
        private static readonly float[] ShelfSmoothness = { 0.4f, 0.45f, 0.15f, 0.2f };
        /// <summary>
        /// Figurine number shown as each shelf's decoration, indexed by suit.
        /// </summary>
        private static readonly int[] DecorationNumber = { 11, 4, 4, 2 };
        private static readonly Color RoomLightColor = new Color(1f, 0.97f, 0.92f);
        /// <summary>
        /// A 180° yaw that turns figurines and decorations to face the camera.
        /// </summary>
        private static readonly Quaternion FacingCamera = Quaternion.Euler(0f, 180f, 0f);
        private static readonly Color FloorColor = new Color(0.15f, 0.16f, 0.19f);
        private static readonly Color StepColor = new Color(0.25f, 0.26f, 0.31f);
        private static readonly Color CardEdge = new Color(0.92f, 0.91f, 0.87f), CardFace = new Color(0.97f, 0.97f, 0.95f), CardBack = new Color(0.10f, 0.27f, 0.32f);
        private static readonly Color BlackSuit = new Color(0.08f, 0.08f, 0.1f);
        private static readonly Color RedSuit = new Color(0.8f, 0.12f, 0.15f);
        private static readonly Color BackMark = new Color(0.98f, 0.8f, 0.28f);
        private static readonly Color PlaceColor = new Color(0.3f, 0.31f, 0.36f);
        private static readonly Color EmptyBar = new Color(0.22f, 0.23f, 0.27f);
        private static readonly Color Mark = new Color(1f, 0.78f, 0.22f);
        private static readonly Color[] ShelfColors =
        {
            new Color(0.16f, 0.2f, 0.36f), new Color(0.36f, 0.14f, 0.12f), new Color(0.46f, 0.38f, 0.22f), new Color(0.14f, 0.3f, 0.17f)
        };

        /// <summary>
        /// Runtime state of one card or figurine place: its objects, whether the shown book holds
        /// the item, and the grade currently spawned.
        /// </summary>
        private sealed class Place
        {
            public CollectionItem Item;
            public Transform Slot;
            /// <summary>
            /// Rotated 180° about y to show a card's back while it isn't held; figurine places
            /// leave it null.
            /// </summary>
            public Transform Flip;
            /// <summary>
            /// Null when the card was built from primitives, so material changes are skipped for
            /// it.
            /// </summary>
            public CardView Card;
            /// <summary>
            /// Parent for the spawned figurine; figurine places only.
            /// </summary>
            public Transform Stand;
            public FigurineView Figurine;
            public int FigurineGrade = -1;        // -1 while the case is empty
            public GameObject EmptyLabel, FuseMark;
            public readonly Transform[] Bars = new Transform[4];
            /// <summary>
            /// One bar and its renderer per grade index 0 to 3, filled by AddBars.
            /// </summary>
            public readonly Renderer[] BarRenderers = new Renderer[4];
            /// <summary>
            /// Trigger collider registered in _byCollider so Pick can map a hit back to this place.
            /// </summary>
            public Collider Pick;
            /// <summary>
            /// Set by Show when the book holds at least one copy of Item at any grade.
            /// </summary>
            public bool Held;
        }

        /// <summary>
        /// The figurine on a shelf's ledge; it is always spawned, as a silhouette while unowned.
        /// </summary>
        private sealed class Decoration
        {
            public CollectionItem Item;
            public Vector3 Position;
            public FigurineView View;
            public int Grade = -2;        // -2 nothing spawned yet
        }

        /// <summary>
        /// May be null; card-face art and the shelf-title font are then skipped.
        /// </summary>
        private readonly VisualLibrary _library;
        /// <summary>
        /// Same transform as Root; all builders parent their geometry here.
        /// </summary>
        private readonly Transform _content;
        /// <summary>
        /// Rotates in Tick; Select parents the magnified display under it.
        /// </summary>
        private readonly Transform _spinner;
        /// <summary>
        /// Highlight for a selected card; it is reparented to that card's Lean transform.
        /// </summary>
        private readonly Transform _cardFrame;
        /// <summary>
        /// Highlight ring for a selected figurine; it is reparented to that place's Slot.
        /// </summary>
        private readonly Transform _placeRing;
        /// <summary>
        /// Turntable display object, destroyed and rebuilt on each Select.
        /// </summary>
        private GameObject _display;
        private CollectionItem? _selected;
        /// <summary>
        /// Last snapshot passed to Show; Select reads grades from it, and Tick waits for it before
        /// counting down the probe delay.
        /// </summary>
        private CollectionSnapshot _shown;
        /// <summary>
        /// Indexed by suit.
        /// </summary>
        private readonly Decoration[] _decorations = new Decoration[4];
        /// <summary>
        /// Indexed by suit.
        /// </summary>
        private readonly TMP_Text[] _shelfTitles = new TMP_Text[4];
        /// <summary>
        /// The Locale.Revision the titles were last written for, or -1 before any refresh.
        /// </summary>
        private int _titlesRevision = -1;
        /// <summary>
        /// Indexed by Card.Index.
        /// </summary>
        private readonly Place[] _cards = new Place[Card.DeckSize];
        /// <summary>
        /// Four shelves of twelve places, indexed by CollectionItem.Slot.
        /// </summary>
        private readonly Place[] _figurines = new Place[48];
        /// <summary>
        /// Maps pick colliders from both cards and figurine places to their Place for Pick.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Collider, Place> _byCollider
            = new System.Collections.Generic.Dictionary<Collider, Place>();
        /// <summary>
        /// Materials created with new Material in this class; Dispose destroys them. Shared
        /// materials from MaterialFactory.Get are not added here.
        /// </summary>
        private readonly System.Collections.Generic.List<Material> _owned
            = new System.Collections.Generic.List<Material>();
        /// <summary>
        /// RenderSettings.sun before the room replaced it, restored in Dispose.
        /// </summary>
        private readonly Light _previousSun;
        /// <summary>
        /// Scene directional lights this room disabled, re-enabled in Dispose.
        /// </summary>
        private readonly System.Collections.Generic.List<Light> _sceneLights
            = new System.Collections.Generic.List<Light>();
        private readonly ReflectionProbe _probe;
        /// <summary>
        /// Ticks to wait, once a snapshot has been shown, before the single probe render.
        /// </summary>
        private int _probeDelay = 10;

        /// The key a suit's shelf assets and texts are looked up by.
        public static string EcosystemKey(Suit ecosystem)
        {
            // Values outside the key table, such as a joker suit, fall back to "spades".
            return (int)ecosystem >= 0 && (int)ecosystem < EcosystemKeys.Length
                ? EcosystemKeys[(int)ecosystem]
                : "spades";
        }

        /// <summary>
        /// Builds the floor, card wall, shelves, turntable, selection markers, key light and
        /// reflection probe, in that order. Nothing is shown as owned until Show is called.
        /// </summary>
        public CollectionRoom(Transform parent, VisualLibrary library, int frameWidth)
        {
            _library = library;
            // For example, frameWidth 7 gives 11 and frameWidth 15 gives 15.
            FrameWidth = Mathf.Max(Width, frameWidth);
            Root = new GameObject("CollectionRoom").transform;
            Root.SetParent(parent, false);
            // With the 180° yaw, local x from 0 to FrameWidth - 1 lands on parent x from
            // FrameWidth - 1 down to 0, and local z from 0 to 10 lands on parent z from 10 down to
            // 0.
            Root.localPosition = new Vector3(FrameWidth - 1, 0, BackdropLean);
            Root.localRotation = Quaternion.Euler(0, Yaw, 0);
            _content = Root;

            // The floor is seamless under the wall and the shelves.
            var floor = Visuals.Primitive(PrimitiveType.Cube, Root, new Vector3((FrameWidth - 1) * 0.5f, -0.05f, 5),
                                          new Vector3(FrameWidth, 0.1f, 11), MaterialFactory.Get(FloorColor, false), "Floor");
            // The floor casts no shadow; it only receives them.
            floor.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            BuildWall();
            for (int i = 0; i < 4; i++) BuildShelf((Suit)i);
            // Fills the titles that BuildShelf created empty.
            RefreshTitles();

            // A turntable spins the item you chose; a frame or ring marks where it came from.
            Visuals.Primitive(PrimitiveType.Cylinder, Root, TurntablePos + new Vector3(0, 0.05f, 0),
                              new Vector3(1.1f, 0.05f, 1.1f), MaterialFactory.Get(StepColor, false), "Turntable");
            // Its own transform lets Tick rotate the display without turning the turntable disc.
            _spinner = new GameObject("Spinner").transform;
            _spinner.SetParent(Root, false);
            _spinner.localPosition = TurntablePos + new Vector3(0, 0.10f, 0);
            // A thin slab slightly larger than a card, so it shows as a rim around the selected
            // card.
            _cardFrame = Visuals.Primitive(PrimitiveType.Cube, Root, Vector3.zero, new Vector3(0.5108889f, 0.69f, 0.004f),
                                           MaterialFactory.Get(Mark, false), "SelectedCard").transform;
            _placeRing = Visuals.Primitive(PrimitiveType.Cylinder, Root, Vector3.zero,
                                           new Vector3(PlacePitchX, 0.008f, PlacePitchX),
                                           MaterialFactory.Get(Mark, false), "SelectedPlace").transform;
            // Both markers stay hidden until Select activates one of them.
            _cardFrame.gameObject.SetActive(false);
            _placeRing.gameObject.SetActive(false);

            // A key light over the room with soft shadows, replacing the scene's directional lights
            // while the room is open, and a reflection probe for the glossy surfaces.
            var key = new GameObject("Room Key Light").AddComponent<Light>();
            // The world rotation is set after parenting, so the light's direction does not depend
            // on Root's yaw.
            key.transform.SetParent(Root, false);
            key.transform.rotation = Quaternion.Euler(35, 155, 0);
            key.type = LightType.Directional;
            key.intensity = RoomLightIntensity;
            key.color = RoomLightColor;
            key.shadows = LightShadows.Soft;
            key.shadowStrength = 0.6f;
            // Only lights that are active and enabled are recorded, so Dispose re-enables exactly
            // those and leaves lights that were already off alone.
            foreach (var scene in Object.FindObjectsByType<Light>(FindObjectsInactive.Exclude))
            {
                if (scene == key) continue;
                if (scene.type == LightType.Directional && scene.enabled)
                {
                    scene.enabled = false;
                    _sceneLights.Add(scene);
                }
            }
            _previousSun = RenderSettings.sun;
            // The new key light also becomes the environment's sun light.
            RenderSettings.sun = key;

            var probeObject = new GameObject("Room Reflection Probe");
            _probe = probeObject.AddComponent<ReflectionProbe>();
            _probe.transform.SetParent(Root, false);
            _probe.transform.localPosition = new Vector3((FrameWidth - 1) * 0.5f, 1f, 5);
            _probe.mode = UnityEngine.Rendering.ReflectionProbeMode.Realtime;
            // The probe never refreshes on its own; Tick calls RenderProbe once after the delay.
            _probe.refreshMode = UnityEngine.Rendering.ReflectionProbeRefreshMode.ViaScripting;
            _probe.timeSlicingMode = UnityEngine.Rendering.ReflectionProbeTimeSlicingMode.NoTimeSlicing;
            _probe.resolution = 128;
            // Covers the whole room with margin: FrameWidth + 2 wide, 6 tall and 13 deep around
            // the floor centre.
            _probe.size = new Vector3(FrameWidth + 2f, 6, 13);
            _probe.boxProjection = false;
            _probe.importance = 1;
            _probe.clearFlags = UnityEngine.Rendering.ReflectionProbeClearFlags.Skybox;
            _probe.cullingMask = ~0;
        }

        /// <summary>
        /// Undoes the constructor's scene changes and destroys the objects and owned materials it
        /// created; null checks skip objects Unity has already destroyed.
        /// </summary>
        public void Dispose()
        {
            foreach (var material in _owned)
                if (material != null) Object.Destroy(material);
            _owned.Clear();
            foreach (var scene in _sceneLights)
                if (scene != null) scene.enabled = true;
            _sceneLights.Clear();
            // The previous sun is restored only if the sun is now null or is still a light under
            // Root, so a sun set elsewhere while the room was open is kept.
            if (RenderSettings.sun == null || (Root != null && RenderSettings.sun.transform.IsChildOf(Root)))
                RenderSettings.sun = _previousSun;
            if (Root != null) Object.Destroy(Root.gameObject);
        }

        // Each suit's row stands further back and higher than the one before it.
        private static float RowZ(Suit suit) { return FrontRowZ + (3 - (int)suit) * RowPitch; }
        /// <summary>
        /// For example, suit index 3 sits at z 5 with no step (y 0), and suit index 0 sits at z 8
        /// on a 0.45-high step.
        /// </summary>
        private static float RowY(Suit suit) { return (3 - (int)suit) * RowStep; }

        /// <summary>
        /// Lays out 13 ranks per suit at CardPitch spacing on stepped rows, then the two jokers on
        /// their own higher step.
        /// </summary>
        private void BuildWall()
        {
            var stepColor = MaterialFactory.Get(StepColor, false);
            for (int s = 0; s < 4; s++)
            {
                var suit = (Suit)s;
                float z = RowZ(suit), baseY = RowY(suit);
                if (baseY > 0)
                    Visuals.Primitive(PrimitiveType.Cube, _content, new Vector3(WallLeft + 6 * CardPitch, baseY / 2, z),
                                      new Vector3(13 * CardPitch + 0.2f, baseY, 1f), stepColor, "Step " + Card.SuitSymbol(suit));
                for (int rank = 1; rank <= 13; rank++)
                    AddCard(new Card(suit, rank), new Vector3(WallLeft + (rank - 1) * CardPitch, baseY, z));
            }

            // The jokers stand on a step of their own, a set apart.
            float jz = JokerRowZ;
            // The joker step is centred on the same x as the suit steps, with the two jokers 0.4
            // to either side.
            float jx = WallLeft + 6 * CardPitch;
            Visuals.Primitive(PrimitiveType.Cube, _content, new Vector3(jx, JokerRowY / 2, jz),
                              new Vector3(1.94f, JokerRowY, 1f), stepColor, "Step jokers");
            AddCard(new Card(Suit.Joker, Card.JokerLittle), new Vector3(jx - 0.4f, JokerRowY, jz));
            AddCard(new Card(Suit.Joker, Card.JokerBig), new Vector3(jx + 0.4f, JokerRowY, jz));
        }

        /// <summary>
        /// Builds the transform chain Slot, Lean (tilted by CardLean), Flip (turned by Show), then
        /// the card model. Bars, fuse mark and pick box hang from Slot, so they stay upright while
        /// the card tilts.
        /// </summary>
        private void AddCard(Card card, Vector3 at)
        {
            var p = new Place { Item = CollectionItem.ForCard(card) };
            p.Slot = new GameObject(card.Code).transform;
            p.Slot.SetParent(_content, false);
            p.Slot.localPosition = at;

            var lean = new GameObject("Lean").transform;
            lean.SetParent(p.Slot, false);
            lean.localRotation = Quaternion.Euler(CardLean, 0, 0);
            p.Flip = new GameObject("Flip").transform;
            p.Flip.SetParent(lean, false);

            p.Card = BuildCardModel(card, p.Flip, 1f);

            AddBars(p, new Vector3(0, 0, -0.12f));   // cards lean, so their bars stand clearly in front
            p.FuseMark = FuseMark(p.Slot, new Vector3(0.30f, 0.64f, 0.1f));
            p.Pick = PickBox(p.Slot, new Vector3(0, 0.31f, 0), new Vector3(CardPitch - 0.04f, 0.72f, 0.5f));
            // Registers the place for both ray picking and lookup by card index.
            _byCollider[p.Pick] = p;
            _cards[card.Index] = p;
        }

        /// <summary>
        /// Returns the CardView when a modelled card exists. Otherwise it builds a flat card from
        /// primitives and returns null, which Show and Select treat as having no material to set.
        /// </summary>
        private CardView BuildCardModel(Card card, Transform parent, float scale)
        {
            // The modelled card when the library has one; otherwise a flat card built from primitives.
            var modelled = CardLibrary.Spawn(card, parent, MaterialGrade.Wood);
            if (modelled != null)
            {
                // The modelled card is turned by Yaw and scaled to match the primitive card's
                // size, times the caller's scale.
                modelled.transform.localRotation = Quaternion.Euler(0f, Yaw, 0f);
                modelled.transform.localScale = Vector3.one * (CardScale * scale);
                return modelled;
            }
            // Sizes of the primitive card; for example, at the turntable's scale of 1.8 the width
            // is 0.4409 × 1.8 ≈ 0.79.
            float cardW = CardW * scale, cardH = CardH * scale, cardT = CardT * scale;
            Visuals.Primitive(PrimitiveType.Cube, parent, new Vector3(0, cardH * 0.5f, 0),
                              new Vector3(cardW, cardH, cardT), MaterialFactory.Get(CardEdge, false), "Body");

            var front = new GameObject("Face");
            front.transform.SetParent(parent, false);
            // The face sits just past the body's -z surface and the back just past its +z surface,
            // each 1 mm out so the quads do not z-fight with the body.
            front.transform.localPosition = new Vector3(0, cardH * 0.5f, -cardT * 0.5f - 0.001f);
            var face = _library != null ? _library.GetCardFace(card.ToString()) : null;
            if (face != null)
            {
                // A private material copy holds the face texture. It sets _BaseMap when the shader
                // has it, otherwise mainTexture, and is added to _owned so Dispose destroys it.
                var artMaterial = new Material(MaterialFactory.Get(Color.white, false)) { name = "CardFace " + card.Code };
                if (artMaterial.HasProperty("_BaseMap")) artMaterial.SetTexture("_BaseMap", face);
                else artMaterial.mainTexture = face;
                _owned.Add(artMaterial);
                Visuals.Primitive(PrimitiveType.Quad, front.transform, Vector3.zero, new Vector3(cardW * 0.96f, cardH * 0.97f, 1),
                                  artMaterial, "Art");
            }
            else
            {
                Visuals.Primitive(PrimitiveType.Quad, front.transform, Vector3.zero,
                                  new Vector3(cardW * 0.94f, cardH * 0.95f, 1), MaterialFactory.Get(CardFace, false), "Paper");
                // Without art, the face shows the rank and suit symbol in suit colour, or the
                // joker's name.
                var ink = SuitColor(card.Suit);
                // A joker of rank 2 is labelled "big" in red; any other joker rank is labelled
                // "little" in black.
                if (card.IsJoker)
                {
                    Label(front.transform, "Name", "JOKER", new Vector3(0, 0.08f * scale, -0.002f), 1.25f * scale,
                          card.Rank == 2 ? RedSuit : BlackSuit, 0f);
                    Label(front.transform, "Kind", card.Rank == 2 ? "big" : "little",
                          new Vector3(0, -0.10f * scale, -0.002f), 1.10f * scale, card.Rank == 2 ? RedSuit : BlackSuit, 0f);
                }
                else
                {
                    Label(front.transform, "Rank", Card.RankText(card.Rank), new Vector3(0, 0.10f * scale, -0.002f),
                          2.1f * scale, ink, 0f);
                    Label(front.transform, "Suit", Card.SuitSymbol(card.Suit), new Vector3(0, -0.12f * scale, -0.002f),
                          2.3f * scale, ink, 0f);
                }
            }

            var back = new GameObject("Back");
            back.transform.SetParent(parent, false);
            back.transform.localPosition = new Vector3(0, cardH * 0.5f, cardT * 0.5f + 0.001f);
            // The back group is turned 180° so its quad and label face out from the +z side.
            back.transform.localRotation = Quaternion.Euler(0, 180, 0);
            Visuals.Primitive(PrimitiveType.Quad, back.transform, Vector3.zero,
                              new Vector3(cardW * 0.94f, cardH * 0.95f, 1), MaterialFactory.Get(CardBack, false), "Paper");
            Label(back.transform, "Mark", "VT", new Vector3(0, 0, -0.002f), 2.2f * scale, BackMark, 0f);
            return null;
        }

        // One shelf per suit: a tiled floor, a leaning backdrop, a ledge with the suit's decoration,
        // a title, and twelve figurine places three across and four deep.
        private void BuildShelf(Suit ecosystem)
        {
            // Worked numbers for every shelf: shelfFront = 0.4 − 0.45 = −0.05 and shelfBack =
            // 3.55, and the floor tile is 2.06 across and 3.6 deep, centred on the middle column
            // at x + 0.62.
            int e = (int)ecosystem;
            float x = ShelfLeft[e];
            float z = ShelfFront;

            float depth = 3.6f;
            float height = 2.06f;
            float centreX = x + PlacePitchX;
            float shelfFront = z - 0.45f;
            float shelfBack = shelfFront + depth;
            float lean = Mathf.Tan(BackdropLean * Mathf.Deg2Rad);
            // The backdrop's z at height 0.62 on its tilt, about 3.55 + 0.62 × 0.176 ≈ 3.66. The
            // ledge's back edge is placed there.
            float leanZ = shelfBack + 0.62f * lean;

            // Missing textures are allowed: without a tile the shelf and ledge use the suit's flat
            // ShelfColors, and without a backdrop picture no backdrop is built.
            var tile = Resources.Load<Texture2D>("Collection/shelves/" + EcosystemKeys[e] + "_tile");
            Visuals.Primitive(PrimitiveType.Cube, _content, new Vector3(centreX, 0.02f, shelfFront + depth * 0.5f),
                              new Vector3(height, ShelfHeight, depth), tile != null ? ShelfMaterial(e, tile, height, depth) : MaterialFactory.Get(ShelfColors[e], false),
                              "Shelf " + EcosystemNames[e]).GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            var backdropTex = Resources.Load<Texture2D>("Collection/shelves/" + EcosystemKeys[e] + "_backdrop");
            if (backdropTex != null)
            {
                // The backdrop keeps the picture's aspect ratio; for example, a 1024 × 2048
                // picture gives a quad 2.06 wide and 4.12 tall.
                float tall = height * backdropTex.height / backdropTex.width;
                var back = Visuals.Primitive(PrimitiveType.Quad, _content, Vector3.zero,
                                             new Vector3(height, tall, 1f), BackdropMaterial(e, backdropTex), "Backdrop " + EcosystemNames[e]);
                back.transform.localRotation = Quaternion.Euler(BackdropLean, 0, 0);
                // Placing the centre half the height up the tilted line puts the quad's bottom
                // edge at floor level on the shelf's back edge.
                back.transform.localPosition = new Vector3(centreX,
                                                           0.5f * tall * Mathf.Cos(BackdropLean * Mathf.Deg2Rad),
                                                           shelfBack + 0.5f * tall * Mathf.Sin(BackdropLean * Mathf.Deg2Rad));
                back.GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }

            // A ledge the suit's decoration stands on.
            float ledgeCenterX = x - 0.12f;
            // The ledge's centre is half its depth in front of the backdrop line, so its back edge
            // meets the backdrop, and its top surface is at LedgeHeight.
            float ledgeCenterZ = leanZ - LedgeDepth / 2f;
            Visuals.Primitive(PrimitiveType.Cube, _content,
                              new Vector3(ledgeCenterX, LedgeHeight - LedgeThickness / 2f, ledgeCenterZ),
                              new Vector3(LedgeWidth, LedgeThickness, LedgeDepth),
                              tile != null ? ShelfMaterial(e, tile, LedgeWidth, LedgeDepth) : MaterialFactory.Get(ShelfColors[e], false),
                              "Ledge " + EcosystemNames[e]).GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

            // Passing -1 to ShowDecoration at build time spawns the decoration as an unowned
            // silhouette, because its starting Grade of -2 never equals -1.
            _decorations[e] = new Decoration { Item = CollectionItem.ForFigurine(ecosystem, DecorationNumber[e]),
                                               Position = new Vector3(ledgeCenterX, LedgeHeight, ledgeCenterZ) };
            ShowDecoration(_decorations[e], -1);

            // The title is created with empty text, tilted 45° and placed in front of the shelf;
            // RefreshTitles writes the words.
            var title = Label(_content, "Shelf title " + EcosystemNames[e], "",
                              new Vector3(centreX, 0.14f, shelfFront - 0.25f), 2.4f, OnFloor(ecosystem), 45f);
            if (_library != null && _library.UiFont != null) title.font = _library.UiFont;
            _shelfTitles[e] = title;

            // Three across the shelf, rows back to front by figurine number.
            var ringMat = MaterialFactory.Get(PlaceColor, false);
            for (int n = 1; n <= 12; n++)
            {
                // For example, n = 1 gives column 0 and row 3, the back row at z 3.1, and n = 12
                // gives column 2 and row 0, the front row at z 0.4, so numbers climb toward the
                // front.
                int col = (n - 1) % 3, row = (12 - n) / 3;
                var p = new Place { Item = CollectionItem.ForFigurine(ecosystem, n) };
                p.Slot = new GameObject(p.Item.Code).transform;
                p.Slot.SetParent(_content, false);
                p.Slot.localPosition = new Vector3(x + col * PlacePitchX,
                                                   ShelfHeight, z + row * PlacePitchZ);

                Visuals.Primitive(PrimitiveType.Cylinder, p.Slot,
                                  new Vector3(0, 0.015f, 0), new Vector3(0.44f, 0.015f, 0.44f),
                                  ringMat, "Base");
                // The stand lifts the figurine 0.03 above the slot's base disc.
                p.Stand = new GameObject("Stand").transform;
                p.Stand.SetParent(p.Slot, false);
                p.Stand.localPosition = new Vector3(0, LedgeThickness, 0);

                // The place's number is shown while the case is empty; Show hides it once the
                // figurine is held.
                p.EmptyLabel = Label(p.Slot, "Number", n.ToString(), new Vector3(0, ShelfHeight, 0), 1.6f, new Color(0.55f, 0.57f, 0.64f), 60).gameObject;
                AddBars(p, new Vector3(0, 0, -0.3f));
                p.FuseMark = FuseMark(p.Slot, new Vector3(0.22f, 0.50f, 0));
                // The pick box spans one column, slightly deeper than a row, so neighbouring
                // places do not overlap.
                p.Pick = PickBox(p.Slot, new Vector3(0, 0.25f, -0.05f), new Vector3(CardPitch, 0.50f, PlacePitchZ - 0.1f));
                _byCollider[p.Pick] = p;
                _figurines[p.Item.Slot] = p;
            }
        }

        /// <summary>
        /// Makes an owned material that repeats the tile once per TileMetres. For example, the
        /// shelf floor tiles 2.06 × 3.6 times and the ledge 0.56 × 0.42 times. A normal map is
        /// added only when a texture with the _tile_n suffix exists.
        /// </summary>
        private Material ShelfMaterial(int e, Texture2D tile, float width, float depth)
        {
            var m = new Material(MaterialFactory.Get(Color.white, false)) { name = "Shelf " + EcosystemKeys[e] };
            m.SetTexture("_BaseMap", tile);
            m.SetTextureScale("_BaseMap", new Vector2(width / TileMetres, depth / TileMetres));
            var normal = Resources.Load<Texture2D>("Collection/shelves/" + EcosystemKeys[e] + "_tile_n");
            if (normal != null)
            {
                m.SetTexture("_BumpMap", normal);
                m.EnableKeyword("_NORMALMAP");
            }
            m.SetFloat("_Smoothness", ShelfSmoothness[e]);
            m.SetFloat("_Metallic", 0f);
            _owned.Add(m);
            return m;
        }

        /// <summary>
        /// Makes an owned, mostly matte material that shows the backdrop picture.
        /// </summary>
        private Material BackdropMaterial(int e, Texture2D picture)
        {
            var m = new Material(MaterialFactory.Get(Color.white, false)) { name = "Backdrop " + EcosystemKeys[e] };
            m.SetTexture("_BaseMap", picture);
            m.SetFloat("_Smoothness", 0.1f);
            m.SetFloat("_Metallic", 0f);
            _owned.Add(m);
            return m;
        }

        /// <summary>
        /// Four bars, one per grade, centred on the given point at x offsets −0.15, −0.05, 0.05 and
        /// 0.15. They start at the empty height until ShowBars resizes them.
        /// </summary>
        private void AddBars(Place p, Vector3 at)
        {
            for (int g = 0; g < 4; g++)
            {
                var bar = Visuals.Primitive(PrimitiveType.Cube, p.Slot, at + new Vector3((g - 1.5f) * BarGap, 0.006f, 0),
                                            new Vector3(BarW, BarEmpty, BarD), MaterialFactory.Get(EmptyBar, false), "Bar " + GradeNames[g]);
                p.Bars[g] = bar.transform;
                p.BarRenderers[g] = bar.GetComponent<Renderer>();
            }
        }

        private GameObject FuseMark(Transform parent, Vector3 at)
        {
            // A diamond standing on its point, shown while a fusion is possible.
            var mark = Visuals.Primitive(PrimitiveType.Cube, parent, at, new Vector3(0.07f, 0.07f, 0.07f),
                                         MaterialFactory.Get(Mark, false), "FuseMark");
            // Turned 45° on two axes so the cube reads as a diamond; it stays hidden until
            // ShowBars finds a possible fusion.
            mark.transform.localRotation = Quaternion.Euler(45, 0, 45);
            mark.SetActive(false);
            return mark;
        }

        /// <summary>
        /// The collider is a trigger, so it blocks no physics; Pick finds it only because its
        /// raycast includes triggers.
        /// </summary>
        private static Collider PickBox(Transform parent, Vector3 centre, Vector3 size)
        {
            var box = new GameObject("Pick");
            box.transform.SetParent(parent, false);
            var collider = box.AddComponent<BoxCollider>();
            collider.center = centre;
            collider.size = size;
            collider.isTrigger = true;
            return collider;
        }

        /// <summary>
        /// A world-space TextMeshPro label tilted back about x by tilt degrees. Wrapping is off and
        /// overflow is allowed, so long text spills past its 2 × 0.5 box instead of wrapping.
        /// </summary>
        private static TMP_Text Label(Transform parent, string name, string text, Vector3 at, float size, Color color, float tilt)
        {
            var o = new GameObject(name);
            o.transform.SetParent(parent, false);
            o.transform.localPosition = at;
            o.transform.localRotation = Quaternion.Euler(tilt, 0, 0);
            var label = o.AddComponent<TextMeshPro>();
            label.text = text;
            label.fontSize = size;
            label.alignment = TextAlignmentOptions.Center;
            label.color = color;
            label.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            label.rectTransform.sizeDelta = new Vector2(2.0f, 0.5f);
            var r = label.GetComponent<Renderer>();
            if (r != null) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return label;
        }

        /// <summary>
        /// Hearts and diamonds are red; every other suit, jokers included, gets black.
        /// </summary>
        private static Color SuitColor(Suit suit) { return suit == Suit.Hearts || suit == Suit.Diamonds ? RedSuit : BlackSuit; }
        // Black ink would vanish on the dark floor, so black suits get a light title there.
        private static Color OnFloor(Suit suit) { return SuitColor(suit) == BlackSuit ? new Color(0.85f, 0.87f, 0.95f) : SuitColor(suit); }

        // Figurines are respawned only where a case's grade changed.
        public void Show(CollectionSnapshot snapshot)
        {
            // A null snapshot is shown as an empty book, which turns every card face down and
            // empties every case.
            _shown = snapshot;
            var book = snapshot?.Book ?? new CollectionBook();
            foreach (var p in _cards)
            {
                // A card's material is its best owned grade; unowned cards fall back to Wood and
                // are turned to show their back.
                p.Held = book.CopiesOf(p.Item) > 0;
                p.Flip.localRotation = p.Held ? Quaternion.identity : Quaternion.Euler(0, Yaw, 0);
                if (p.Card != null) p.Card.SetMaterial(p.Held ? (MaterialGrade)BestGrade(book, p.Item) : MaterialGrade.Wood);
                ShowBars(p, book);
            }
            foreach (var p in _figurines)
            {
                p.Held = book.CopiesOf(p.Item) > 0;
                int grade = p.Held ? BestGrade(book, p.Item) : -1;
                // The spawned grade is kept in FigurineGrade, so a Show that changes nothing
                // destroys and spawns no figurines.
                if (grade != p.FigurineGrade)
                {
                    if (p.Figurine != null) Object.Destroy(p.Figurine.gameObject);
                    p.Figurine = grade < 0 ? null : FigurineLibrary.Spawn(p.Item.Ecosystem, p.Item.Number, (MaterialGrade)grade,
                                                                          p.Stand, Vector3.zero, FigurineScale);
                    if (p.Figurine != null) p.Figurine.transform.localRotation = FacingCamera;
                    p.FigurineGrade = grade;
                }
                p.EmptyLabel.SetActive(!p.Held);
                ShowBars(p, book);
            }
            // Decorations use the same best-grade rule, and ShowDecoration also skips respawning
            // when nothing changed.
            foreach (var d in _decorations)
                if (d != null) ShowDecoration(d, BestGrade(book, d.Item));
            // Re-running Select rebuilds the turntable display and marker with the new snapshot's
            // grades.
            Select(_selected);
        }

        /// <summary>
        /// Respawns the decoration only when the grade changed or no view exists. If the spawn
        /// returns null, the grade is still recorded, but the next call tries the spawn again
        /// because View is null.
        /// </summary>
        private void ShowDecoration(Decoration d, int best)
        {
            if (d.Grade == best && d.View != null) return;
            if (d.View != null) Object.Destroy(d.View.gameObject);
            // An unowned decoration is shown as a silhouette.
            d.View = FigurineLibrary.Spawn(d.Item.Ecosystem, d.Item.Number,
                                           best < 0 ? MaterialGrade.Wood : (MaterialGrade)best,
                                           _content, d.Position, DecorationScale);
            d.Grade = best;
            if (d.View == null) return;
            d.View.name = "Decoration " + EcosystemNames[(int)d.Item.Ecosystem];
            d.View.transform.localRotation = FacingCamera;
            if (best < 0) Silhouette(d.View);
        }

        /// <summary>
        /// Sizes each grade bar from its copy count and lights the fuse mark if any grade can fuse.
        /// </summary>
        private void ShowBars(Place p, CollectionBook book)
        {
            bool fuse = false;
            for (int g = 0; g < 4; g++)
            {
                int copies = book.CopiesOf(p.Item, (MaterialGrade)g);
                // For example, 0 copies gives 0.012, 3 copies give 0.03 + 0.075 = 0.105, and 12
                // copies are capped at 8, giving 0.23.
                float height = copies == 0 ? BarEmpty : BarBase + BarUnit * Mathf.Min(copies, BarMaxCopies);
                var bar = p.Bars[g];
                bar.localScale = new Vector3(BarW, height, BarD);
                // Centring at half the height keeps each bar's foot on the slot as its height
                // changes.
                bar.localPosition = new Vector3(bar.localPosition.x, height / 2, bar.localPosition.z);
                p.BarRenderers[g].sharedMaterial = MaterialFactory.Get(copies > 0 ? GradeColors[g] : EmptyBar, false);
                if (Fusion.CanFuse(book, p.Item, (MaterialGrade)g)) fuse = true;
            }
            p.FuseMark.SetActive(fuse);
        }

        // The best owned grade of an item, or -1 when none is owned.
        public static int BestGrade(CollectionBook book, CollectionItem item)
        {
            // Checks from the Crystal grade down to 0 and returns the first grade with copies, so
            // the highest owned grade wins.
            for (int g = (int)MaterialGrade.Crystal; g >= 0; g--)
                if (book.CopiesOf(item, (MaterialGrade)g) > 0) return g;
            return -1;
        }

        /// <summary>
        /// Clears the previous marker and display on every call, including with null. It then
        /// highlights the item's place and puts a magnified copy on the turntable. Items whose slot
        /// is out of range select nothing visible but stay recorded in Selected.
        /// </summary>
        public void Select(CollectionItem? item)
        {
            _selected = item;
            _cardFrame.gameObject.SetActive(false);
            _placeRing.gameObject.SetActive(false);
            if (_display != null) { Object.Destroy(_display); _display = null; }
            if (item == null) return;
            var p = PlaceOf(item.Value);
            if (p == null) return;
            var book = _shown?.Book ?? new CollectionBook();

            if (item.Value.Kind == CollectionKind.Card)
            {
                // The frame is parented to the card's Lean transform, so it tilts with the card
                // but does not flip. It sits just past the card's back at +z.
                _cardFrame.SetParent(p.Flip.parent, false);
                _cardFrame.localPosition = new Vector3(0, CardH / 2, CardT + 0.004f);
                _cardFrame.localRotation = Quaternion.identity;
                _cardFrame.gameObject.SetActive(true);
                var holder = new GameObject("Display " + item.Value.Code).transform;
                holder.SetParent(_spinner, false);
                var flip = new GameObject("Flip").transform;   // face down while the card is not owned
                flip.SetParent(holder, false);
                // The display copies the wall's face-down state for unowned cards.
                if (!p.Held) flip.localRotation = Quaternion.Euler(0, Yaw, 0);
                var magnified = BuildCardModel(item.Value.Card, flip, TurntableCardScale);
                // Primitive cards return null here and keep their built-in colours.
                if (magnified != null && p.Held) magnified.SetMaterial((MaterialGrade)BestGrade(book, item.Value));
                _display = holder.gameObject;
            }
            else
            {
                _placeRing.SetParent(p.Slot, false);
                _placeRing.localPosition = new Vector3(0, 0.005f, 0);
                _placeRing.gameObject.SetActive(true);
                // Unowned figurines are spawned in Wood and then darkened to a silhouette.
                int grade = BestGrade(book, item.Value);
                var view = FigurineLibrary.Spawn(item.Value.Ecosystem, item.Value.Number,
                                                 grade < 0 ? MaterialGrade.Wood : (MaterialGrade)grade,
                                                 _spinner, Vector3.zero, TurntableFigurineScale);
                if (view != null)
                {
                    view.transform.localRotation = FacingCamera;
                    if (grade < 0) Silhouette(view);
                    _display = view.gameObject;
                }
            }
            // Each new display starts at the same angle before Tick turns it.
            _spinner.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// The item last passed to Select, kept across Show calls.
        /// </summary>
        public CollectionItem? Selected { get { return _selected; } }

        // An unowned figurine reads as a uniform dark tone.
        private static void Silhouette(FigurineView view)
        {
            // A property block darkens every renderer under the figurine without changing its
            // shared materials.
            var block = new MaterialPropertyBlock();
            block.SetColor("_BaseColor", new Color(0.05f, 0.05f, 0.07f, 1f));
            block.SetFloat("_Smoothness", 0.2f);
            foreach (var r in view.GetComponentsInChildren<Renderer>()) r.SetPropertyBlock(block);
        }

        /// <summary>
        /// Returns null when the item's slot is outside its table.
        /// </summary>
        private Place PlaceOf(CollectionItem item)
        {
            var group = item.Kind == CollectionKind.Card ? _cards : _figurines;
            // Cards index _cards and all other kinds index _figurines.
            return item.Slot < 0 || item.Slot >= group.Length ? null : group[item.Slot];
        }

        /// <summary>
        /// Returns the nearest hit whose collider belongs to a place. Other colliders on the ray
        /// are skipped rather than blocking, so room geometry in front of a pick box does not hide
        /// it.
        /// </summary>
        public bool Pick(Ray ray, out CollectionItem item)
        {
            item = default(CollectionItem);
            // Triggers must be included, because every pick box is a trigger.
            var hits = Physics.RaycastAll(ray, 200f, ~0, QueryTriggerInteraction.Collide);
            float best = float.MaxValue;
            Place found = null;
            foreach (var hit in hits)
                if (hit.distance < best && _byCollider.TryGetValue(hit.collider, out var p)) { best = hit.distance; found = p; }
            if (found == null) return false;
            item = found.Item;
            return true;
        }

        /// <summary>
        /// Call once per frame while the room is open.
        /// </summary>
        public void Tick(float deltaTime)
        {
            // At 30°/s the turntable makes a full turn every 12 seconds.
            _spinner.Rotate(0, TurntableSpeed * deltaTime, 0, Space.Self);
            // The countdown only runs once a snapshot has been shown, because of short-circuit
            // evaluation. The probe renders on the tenth such tick and never again, since the
            // counter then stays at 0.
            if (_probeDelay > 0 && _shown != null && _probe != null && --_probeDelay == 0) _probe.RenderProbe();
            RefreshTitles();
        }

        // Shelf titles follow the locale; they are rewritten only when its revision changes.
        private void RefreshTitles()
        {
            // Called from the constructor and every Tick, so titles follow locale changes within a
            // frame.
            if (_titlesRevision == Locale.Revision) return;
            _titlesRevision = Locale.Revision;
            for (int i = 0; i < _shelfTitles.Length; i++)
                if (_shelfTitles[i] != null)
                    _shelfTitles[i].text = Card.SuitSymbol((Suit)i) + " " + Locale.L("eco." + EcosystemKeys[i]);
        }

        // Verification: the text a shelf's title shows now.
        public string ShelfTitle(Suit ecosystem)
        {
            // Returns null for a shelf whose title was never built.
            return _shelfTitles[(int)ecosystem] != null ? _shelfTitles[(int)ecosystem].text : null;
        }

        // Verification: whether the reflection probe's first render has landed.
        public bool ProbeRendered { get { return _probeDelay == 0 && _probe != null && _probe.texture != null; } }

        // Verification: what is standing in the case now.
        public bool CardFaceUp(Card card) { return _cards[card.Index].Held; }

        /// <summary>
        /// Returns -1 for an empty case; otherwise the grade Show last spawned.
        /// </summary>
        public int FigurineShownGrade(Suit ecosystem, int number)
        {
            // Uses the same slot computation as BuildShelf, so it finds the same place.
            return _figurines[CollectionItem.ForFigurine(ecosystem, number).Slot].FigurineGrade;
        }

        /// <summary>
        /// Returns -2 if the decoration has never been spawned.
        /// </summary>
        public int DecorationShownGrade(Suit ecosystem) { return _decorations[(int)ecosystem]?.Grade ?? -2; }
        /// <summary>
        /// The figurine number standing on the suit's ledge.
        /// </summary>
        public int DecorationNumberOf(Suit ecosystem) { return DecorationNumber[(int)ecosystem]; }

        /// <summary>
        /// Returns the current bar heights by grade, or all zeros when the item has no place.
        /// </summary>
        public float[] BarHeights(CollectionItem item)
        {
            var p = PlaceOf(item);
            var heights = new float[4];
            if (p != null) for (int g = 0; g < 4; g++) heights[g] = p.Bars[g].localScale.y;
            return heights;
        }

        /// <summary>
        /// Returns the world point at the centre height of the place's pick box, or Root's position
        /// when the item has no place.
        /// </summary>
        public Vector3 PlacePosition(CollectionItem item)
        {
            var p = PlaceOf(item);
            return p == null ? Root.position : p.Slot.position + Vector3.up * (item.Kind == CollectionKind.Card ? 0.31f : 0.25f);
        }

        /// <summary>
        /// Bar colours by grade index 0 to 3 for grades with copies.
        /// </summary>
        public static readonly Color[] GradeColors =
        {
            new Color(0.62f, 0.43f, 0.25f), new Color(0.78f, 0.82f, 0.9f), new Color(1.00f, 0.78f, 0.30f), new Color(0.55f, 0.88f, 1.00f)
        };
        /// <summary>
        /// Grade names by index; AddBars uses them to name bar objects.
        /// </summary>
        public static readonly string[] GradeNames = { "wood", "silver", "gold", "crystal" };
    }
}
