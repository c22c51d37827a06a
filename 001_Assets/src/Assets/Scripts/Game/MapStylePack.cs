using System;
using System.Collections.Generic;
using System.Globalization;
using ALLATRO.Sim;
using Unity.Profiling;
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>
    /// A map style's data, loaded at runtime from Resources/Styles/Packs/{pack}.asset. Fields are
    /// parsed from the style source dir by the style builder; ContentHash is the pack's identity.
    /// </summary>
    public sealed class MapStylePack : ScriptableObject
    {
        /// <summary>Pack format version; MapStyles keeps a pack of a higher version out.</summary>
        public const int Spec = 1;

        public string Id;
        public string NameKey;
        public string Author;
        public string Created;
        public string DerivedFrom;

        /// <summary>SHA-256 of style.txt and every file it names, the first 8 bytes as 16 hex
        /// digits (the look hash): the pack's identity once published.</summary>
        [Tooltip("SHA-256 of style.txt and every file it names, the first 8 bytes as 16 hex digits (the look hash): the pack's identity once published.")]
        public string ContentHash;

        /// <summary>The look's format; a pack newer than Spec is not worn.</summary>
        public int SpecVersion = 1;

        /// <summary>The 360 backdrop: equirectangular. A pack without it is not usable.</summary>
        public Texture2D Sky;

        /// <summary>1-4 tiles of one style; MatchView picks one per cell by
        /// MatchView.CellHash(card, epoch, x, y).</summary>
        [Tooltip("1-4 tiles of one style; MatchView picks one per cell by MatchView.CellHash(card, epoch, x, y).")]
        public Texture2D[] Floors = Array.Empty<Texture2D>();

        /// <summary>Floors' normal maps, index for index; empty or a different count = every tile
        /// is flat.</summary>
        public Texture2D[] FloorNormals = Array.Empty<Texture2D>();

        /// <summary>0-3 accent tiles (v0.4), worn by a few open cells of a world board
        /// (MatchView.AccentCellCount), each cell's one picked by MatchView.CellPick; none without
        /// them.</summary>
        [Tooltip("0-3 accent tiles (v0.4), worn by a few open cells of a world board (MatchView.AccentCellCount), each cell's one picked by MatchView.CellPick; none without them.")]
        public Texture2D[] Accents = Array.Empty<Texture2D>();

        /// <summary>
        /// Index for index with Accents; a different count means every accent is flat
        /// (AccentNormal).
        /// </summary>
        public Texture2D[] AccentNormals = Array.Empty<Texture2D>();

        /// <summary>The ambient light colour.</summary>
        public Color Ambient = new Color(0.6f, 0.6f, 0.6f, 1f);

        /// <summary>The ground's own colour.</summary>
        public Color Box = Color.white;

        /// <summary>The keys' colour (defaults to gold).</summary>
        public Color Case = new Color32(0xC8, 0xA2, 0x4A, 0xFF);

        /// <summary>Piece overrides by VisualSlot (empty = the VisualLibrary's slot).</summary>
        [Header("Pieces (empty = the VisualLibrary's slot)")]
        public GameObject Crate;
        public GameObject CollectibleBox;
        public GameObject GlassCase;
        public GameObject TargetCase;
        public GameObject Door;
        public GameObject Trap;
        public GameObject Bomb;

        /// <summary>A box the pack replaces breaks into its own pieces; empty with the box given
        /// = no pieces (the dust only).</summary>
        [Tooltip("A box the pack replaces breaks into its own pieces; empty with the box given = no pieces (the dust only).")]
        public GameObject CrateFragments;

        /// <summary>
        /// TryPiece reports this slot as present whenever CollectibleBox is given, even with this
        /// field empty.
        /// </summary>
        [Tooltip("A box the pack replaces breaks into its own pieces; empty with the box given = no pieces (the dust only).")]
        public GameObject CollectibleBoxFragments;

        [Tooltip("A box the pack replaces breaks into its own pieces; empty with the box given = no pieces (the dust only).")]
        public GameObject GlassCaseFragments;

        [Tooltip("A box the pack replaces breaks into its own pieces; empty with the box given = no pieces (the dust only).")]
        public GameObject TargetCaseFragments;

        /// <summary>v0.4: a second crate / collectible box model with its pieces; each cell's one
        /// picked by MatchView.CellPick. Only with the first given.</summary>
        [Tooltip("v0.4: a second crate / collectible box model with its pieces; each cell's one picked by MatchView.CellPick. Only with the first given.")]
        public GameObject Crate2;
        [Tooltip("v0.4: a second crate / collectible box model with its pieces; each cell's one picked by MatchView.CellPick. Only with the first given.")]
        public GameObject Crate2Fragments;
        [Tooltip("v0.4: a second crate / collectible box model with its pieces; each cell's one picked by MatchView.CellPick. Only with the first given.")]
        public GameObject CollectibleBox2;
        [Tooltip("v0.4: a second crate / collectible box model with its pieces; each cell's one picked by MatchView.CellPick. Only with the first given.")]
        public GameObject CollectibleBox2Fragments;

        /// <summary>The looping music of this style's boards; empty = the card's own track
        /// (MusicPlayer.TrackFor).</summary>
        [Tooltip("Empty = the card's own track (MusicPlayer.TrackFor).")]
        public AudioClip Music;

        /// <summary>A quiet loop under the music and the weather in a match (part ambience
        /// &lt;track&gt;, one of Resources/Audio/ambient/); empty = none.</summary>
        [Tooltip("A quiet loop under the music and the weather in a match (part ambience <track>, one of Resources/Audio/ambient/); empty = none.")]
        public AudioClip Ambience;

        /// <summary>The board frame: a 1 m run and its corner, laid round the four sides, never
        /// above the tiles; empty = the plain skirt.</summary>
        [Tooltip("The board frame: a 1 m run and its corner, laid round the four sides, never above the tiles; empty = the plain skirt.")]
        public GameObject FrameEdge;
        [Tooltip("The board frame: a 1 m run and its corner, laid round the four sides, never above the tiles; empty = the plain skirt.")]
        public GameObject FrameCorner;

        /// <summary>The air around the places (part air; no material = none).</summary>
        public SceneryAir Air;

        /// <summary>The ground ring the board sits in (part ledge); no top material = none.</summary>
        [Tooltip("The ground ring the board sits in (part ledge); no top material = none.")]
        public SceneryLedgeStyle Ledge;

        /// <summary>A look's visible weather row, null for a kind the style had no part of.</summary>
        public WeatherLook WeatherFor(Weather kind)
        {
            // A null array or null rows are passed over. With two rows of one kind, the first
            // wins.
            if (Weather != null)
                foreach (WeatherLook look in Weather)
                    if (look != null && look.Kind == kind)
                        return look;
            // Null means the kind is drawn in the default look.
            return null;
        }

        /// <summary>True = the board is drawn in a look of its own.</summary>
        public bool HasRenderLook => Render != null && Render.Kind != RenderLookKind.None;

        /// <summary>
        /// A ledge with no top material counts as none.
        /// </summary>
        public bool HasLedge => Ledge != null && Ledge.Top != null;

        /// <summary>
        /// True if any one of scenery pieces, a frame, air with a material, events or a ledge is
        /// present.
        /// </summary>
        public bool HasScenery => (Scenery != null && Scenery.Length != 0)
                                  || FrameEdge != null || (Air != null && Air.Material != null)
                                  || (Events != null && Events.Length != 0) || HasLedge;

        public string DisplayName => Locale.LOr(NameKey, Id);

        /// <summary>Case as a tint over the neutral brass the bundled pieces are coloured in.</summary>
        public Color CaseTint => new Color(Case.r / ThemeTable.NeutralBrass.r,
            Case.g / ThemeTable.NeutralBrass.g,
            Case.b / ThemeTable.NeutralBrass.b, 1f);

        /// <summary>True = a spec this client reads, a first floor tile and a sky.</summary>
        public bool Usable => SpecVersion <= Spec && Floors != null
                              && Floors.Length != 0 && Floors[0] != null && Sky != null;

        /// <summary>Floor tile i (mod Floors.Length).</summary>
        public Texture2D Floor(int i) => Floors[((i % Floors.Length) + Floors.Length) % Floors.Length];

        /// <summary>Floor(i)'s Normal, null when the pack names none or a different count.</summary>
        public Texture2D FloorNormal(int i)
            => FloorNormals != null && FloorNormals.Length == Floors.Length
                ? FloorNormals[((i % Floors.Length) + Floors.Length) % Floors.Length]
                : null;

        /// <summary>
        /// Checks the first accent only. A later empty entry is still returned by Accent for the
        /// indices that hit it.
        /// </summary>
        public bool HasAccent => Accents != null && Accents.Length != 0 && Accents[0] != null;

        /// <summary>
        /// Same wrap as Floor. For i = -1 and three accents: ((-1 % 3) + 3) % 3 = 2. HasAccent
        /// guards the zero length, which would otherwise divide by zero.
        /// </summary>
        public Texture2D Accent(int i)
            => HasAccent ? Accents[((i % Accents.Length) + Accents.Length) % Accents.Length] : null;

        /// <summary>
        /// Normals are used only when the count matches Accents, index for index; any other count
        /// makes every accent flat.
        /// </summary>
        public Texture2D AccentNormal(int i)
            => HasAccent && AccentNormals != null && AccentNormals.Length == Accents.Length
                ? AccentNormals[((i % Accents.Length) + Accents.Length) % Accents.Length]
                : null;

        /// <summary>How many options this piece slot has (1, or 2 with a second model given).</summary>
        public int Variants(VisualSlot slot)
        {
            // A box and its fragments count the same, so one variant index picks a matching model
            // and pieces. Two only when both the first and second models are given; a second model
            // alone is never worn.
            switch (slot)
            {
                case VisualSlot.Crate:
                case VisualSlot.CrateFragments:
                    return Crate != null && Crate2 != null ? 2 : 1;
                case VisualSlot.CollectibleBox:
                case VisualSlot.CollectibleBoxFragments:
                    return CollectibleBox != null && CollectibleBox2 != null ? 2 : 1;
                default:
                    return 1;
            }
        }

        /// <summary>This pack's prefab for a piece slot (variant: Variants(slot) options, 0 = the
        /// first); false = none, the slot's is worn.</summary>
        public bool TryPiece(VisualSlot slot, out GameObject prefab, int variant = 0)
        {
            // Every false return leaves prefab null.
            prefab = null;
            // Variants is 1 unless both models are given, and any variant mod 1 is 0, so a pack
            // with one model always takes the first-model path below. With two models, odd
            // variants pick the second. A negative odd variant gives -1 in C#, so it also falls
            // through to the first.
            if (variant % Variants(slot) == 1)
                switch (slot)
                {
                    case VisualSlot.Crate:
                        prefab = Crate2;
                        return true;
                    case VisualSlot.CrateFragments:
                        prefab = Crate2Fragments;
                        return true;
                    case VisualSlot.CollectibleBox:
                        prefab = CollectibleBox2;
                        return true;
                    case VisualSlot.CollectibleBoxFragments:
                        prefab = CollectibleBox2Fragments;
                        return true;
                }

            // Slots with no second model, and variant 0, land here.
            switch (slot)
            {
                case VisualSlot.Crate:
                    prefab = Crate;
                    return Crate != null;
                case VisualSlot.CollectibleBox:
                    prefab = CollectibleBox;
                    return CollectibleBox != null;
                case VisualSlot.GlassCase:
                    prefab = GlassCase;
                    return GlassCase != null;
                case VisualSlot.TargetCase:
                    prefab = TargetCase;
                    return TargetCase != null;
                case VisualSlot.Door:
                    prefab = Door;
                    return Door != null;
                case VisualSlot.Trap:
                    prefab = Trap;
                    return Trap != null;
                case VisualSlot.Bomb:
                    prefab = Bomb;
                    return Bomb != null;
                // The fragment slots report true whenever their box is given, even with no
                // fragment prefab set: a true with a null prefab means the replaced box breaks
                // into no pieces (the dust only). It does not mean the slot's default pieces.
                case VisualSlot.CrateFragments:
                    prefab = CrateFragments;
                    return Crate != null;
                case VisualSlot.CollectibleBoxFragments:
                    prefab = CollectibleBoxFragments;
                    return CollectibleBox != null;
                case VisualSlot.GlassCaseFragments:
                    prefab = GlassCaseFragments;
                    return GlassCase != null;
                case VisualSlot.TargetCaseFragments:
                    prefab = TargetCaseFragments;
                    return TargetCase != null;
                default:
                    return false;
            }
        }

        /// <summary>A blast's untinted layers (empty = the effect's own colours).</summary>
        [Header("A blast's untinted layers (empty = the effect's own colours)")]
        [Tooltip("Colour over the fire puffs' life, birth to death, spread evenly.")]
        public Color[] Fire = Array.Empty<Color>();

        [Tooltip("Colour over the smoke puffs' life.")]
        public Color[] Smoke = Array.Empty<Color>();

        /// <summary>Scenery around the board (empty = none).</summary>
        [Header("Scenery around the board (empty = none)")]
        public SceneryPiece[] Scenery = Array.Empty<SceneryPiece>();

        public SceneryEvent[] Events = Array.Empty<SceneryEvent>();

        [Tooltip("The sky backdrop's lower half fades to this near the horizon (alpha 0 = no fade): part sky_floor, else the panorama's mean just above its horizon.")]
        public Color SkyFloor = new Color(0, 0, 0, 0);

        /// <summary>The world's weather in this skin (a kind not here = the default look).
        /// WeatherFor finds a kind's row.</summary>
        [Header("The world's weather in this skin (a kind not here = the default look)")]
        public WeatherLook[] Weather = Array.Empty<WeatherLook>();

        /// <summary>The first floor tile's mean colour in linear light (the builder measures it):
        /// what falls over the cells is kept faint against it.</summary>
        [Tooltip("The first floor tile's mean colour in linear light (the builder measures it): what falls over the cells is kept faint against it.")]
        public Color FloorMean = new Color(0.2f, 0.2f, 0.2f, 1f);

        /// <summary>How the board is drawn (None = as it always was).</summary>
        [Header("How the board is drawn (None = as it always was)")]
        public RenderLookStyle Render = new RenderLookStyle();
    }

    /// <summary>
    /// The map style registry: the pack index (IndexResource), the per-card defaults
    /// (DefaultsResource) and the loaded packs.
    /// </summary>
    public static class MapStyles
    {
        /// <summary>Pack file path under the Resources folder (Resources/Styles/Packs/&lt;id&gt;.asset).</summary>
        public const string PackFolder = "Styles/Packs/";

        /// <summary>The pack index under the Resources folder.</summary>
        public const string IndexResource = "Styles/styles";

        /// <summary>Format version of defaults.txt.</summary>
        public const int FormatVersion = 1;

        /// <summary>A row of the pack index.</summary>
        public sealed class Entry
        {
            /// <summary>Pack id.</summary>
            public string Id;
            /// <summary>"map"; other kinds are never listed.</summary>
            public string Kind;
            /// <summary>Loc key of the display name; null falls to Id.</summary>
            public string NameKey;
            /// <summary>The pack's identity (style.txt and every file it names); null = never built.</summary>
            public string Hash;
            /// <summary>Format version of the pack's own .asset.</summary>
            public int Spec;
            /// <summary>The pack's self-check passed.</summary>
            public bool Passed;
            /// <summary>Listed only when the showcase shelf owns it (ShowcaseShelf).</summary>
            public bool Showcase;

            public string DisplayName => Locale.LOr(NameKey, Id);
            /// <summary>A passed map pack, a showcase one only when owned.</summary>
            public bool Listed
                => Kind == "map" && Passed && (!Showcase || ShowcaseShelf.OwnsPack(Id));
        }

        /// <summary>Process-wide force: a pack id worn on every board.</summary>
        public static string Override;

        /// <summary>
        /// Holds nulls for ids that failed, so ContainsKey means "tried", not "usable".
        /// </summary>
        static readonly Dictionary<string, MapStylePack> Loaded = new Dictionary<string, MapStylePack>();

        /// <summary>Packs loading in the background (Resources.LoadAsync), keyed by id, consumed
        /// by Load when taken (Prewarm).</summary>
        static readonly Dictionary<string, ResourceRequest> Pending = new Dictionary<string, ResourceRequest>();
        /// <summary>
        /// One warning per id until Reload.
        /// </summary>
        static readonly HashSet<string> Warned = new HashSet<string>();

        /// <summary>Profiler marker round a pack load.</summary>
        static readonly ProfilerMarker LoadMarker = new ProfilerMarker("G2.MapStyles.Load");

        static List<Entry> _index;

        /// <summary>Every pack the index lists, in the index's order.</summary>
        public static IReadOnlyList<Entry> Index
        {
            get { EnsureIndex(); return _index; }
        }

        /// <summary>The listed packs: the pick screen's lines.</summary>
        public static List<Entry> Listed()
        {
            List<Entry> list = new List<Entry>();
            foreach (Entry e in Index)
                if (e.Listed) list.Add(e);
            return list;
        }

        /// <summary>True = the index lists this pack as wearable.</summary>
        public static bool IsListed(string id)
        {
            // The first entry with this id decides; later duplicates are never seen here.
            if (string.IsNullOrEmpty(id)) return false;
            foreach (Entry e in Index)
                if (e.Id == id) return e.Listed;
            return false;
        }

        /// <summary>Until defaults.txt answers: every card the bundled skin.</summary>
        static string[] _defaults;

        /// <summary>The card's default pack from defaults.txt, else the fallback.</summary>
        public static string DefaultIdFor(Card card)
        {
            EnsureDefaults();
            // card.Index must lie in 0..Card.DeckSize-1, the size of _defaults.
            return _defaults[card.Index] ?? FallbackPack;
        }

        /// <summary>The pack one card's cells wear: Override, else the player's pick, else the
        /// card's default.</summary>
        public static string IdFor(Card card)
        {
            // An empty Override counts as unset, the same as null.
            return string.IsNullOrEmpty(Override) ? PickFor(card) ?? DefaultIdFor(card) : Override;
        }

        /// <summary>The player's pick for a card (StyleChoices): a listed pack id, or null for the
        /// card's default.</summary>
        public static string PickFor(Card card)
            => StyleChoices.Read().Cards.TryGetValue(card.Index, out string id) && IsListed(id) ? id : null;

        /// <summary>The pack a card wears, falling back to its default and the fallback pack.</summary>
        public static MapStylePack For(Card card) => First(IdFor(card), DefaultIdFor(card), FallbackPack);

        /// <summary>The pack of a board by its map name: a card's board wears that card's pack;
        /// any other name wears Override or the fallback pack.</summary>
        public static MapStylePack ForBoard(string mapName)
        {
            if (WorldTopology.TryParseBoardName(mapName, out Card card, out _))
                return For(card);

            // With Override null, Load returns null and FallbackPack is tried. The trailing null
            // makes the result null when the fallback itself fails.
            return First(Override, FallbackPack, null);
        }

        /// <summary>The first pack that loads, in preference order.</summary>
        static MapStylePack First(string a, string b, string c) => Load(a) ?? Load(b) ?? Load(c);

        /// <summary>Worn when the defaults have nothing for a card.</summary>
        public const string FallbackPack = "spades_low";
        public const string DefaultsResource = "Styles/defaults";

        static void EnsureDefaults()
        {
            if (_defaults != null) return;
            // Allocated before the file is read, so a missing or empty defaults.txt leaves every
            // card null, which resolves to FallbackPack. The file is not looked for again until
            // Reload.
            _defaults = new string[Card.DeckSize];
            // Assets/Resources/Styles/defaults.txt
            TextAsset asset = Resources.Load<TextAsset>(DefaultsResource);
            if (asset == null)
            {
                Debug.LogWarning("[Styles] Resources/Styles/defaults.txt not found; every card wears spades_low");
                return;
            }

            foreach (string why in ParseDefaults(asset.text, _defaults))
                Debug.LogWarning("[Styles] Styles/defaults.txt: " + why);
        }

        /// <summary>The defaults format's reader: card -> style filled in byCard (cards the text
        /// gives none keep null = the fallback). Returns the problems found, each its own reason
        /// ("line 3: ..."); a bad line is left out, the rest kept.</summary>
        public static List<string> ParseDefaults(string text, string[] byCard)
        {
            List<string> problems = new List<string>();
            int line = 0;
            // Null text is read as one empty line: no problems, and byCard is left untouched.
            foreach (string raw in (text ?? "").Split('\n'))
            {
                // Counted before the blank and comment check, so the reported line numbers match
                // the file's own, comment lines included.
                line++;
                string[] t = Tokens(raw);
                if (t.Length == 0) continue;
                // Only the version line matching FormatVersion is skipped. Any other version line,
                // e.g. "version 2", is reported as a bad line and the rest of the file is still
                // read.
                if (t[0] == "version" && t.Length == 2
                    && t[1] == FormatVersion.ToString(CultureInfo.InvariantCulture))
                    continue;

                if (t[0] == "card" && t.Length == 3 && Card.TryParse(t[1], out Card card))
                {
                    if (byCard[card.Index] != null)
                        problems.Add("line " + line + ": a second line for " + t[1]);
                    // A repeated card line is reported, but the later line still overwrites, so
                    // the last one in the file wins. The pack id is not checked against the index
                    // here; a default naming an unbuilt pack only shows up when Load rejects it.
                    byCard[card.Index] = t[2];
                    continue;
                }

                problems.Add("line " + line + ": '" + raw.Trim() + "' is not 'card <card> <pack>'");
            }

            return problems;
        }

        static void EnsureIndex()
        {
            if (_index != null) return;
            _index = new List<Entry>();
            TextAsset asset = Resources.Load<TextAsset>(IndexResource);
            // A missing index leaves an empty list that stays cached, so no pack is listed until
            // Reload.
            if (asset == null) return;
            foreach (string raw in asset.text.Split('\n'))
            {
                string[] t = Tokens(raw);
                // Lines with fewer than two tokens, or not starting with "style", are skipped
                // without a warning.
                if (t.Length < 2 || t[0] != "style") continue;
                Entry e = new Entry { Id = t[1] };
                for (int i = 2; i < t.Length; i++)
                {
                    int eq = t[i].IndexOf('=');
                    // A token with no '=' or with an empty key (eq 0) is ignored. Unknown keys are
                    // ignored too, and a key given twice keeps its last value.
                    if (eq <= 0) continue;
                    string key = t[i].Substring(0, eq), value = t[i].Substring(eq + 1);
                    switch (key)
                    {
                        case "kind": e.Kind = value; break;
                        case "name": e.NameKey = value; break;
                        case "hash": e.Hash = value; break;
                        // An unparsable spec leaves Spec 0, since TryParse writes 0 on failure.
                        case "spec": int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out e.Spec); break;
                        // Only the exact values "pass" and "1" count; any other value is false. An
                        // entry with no kind= keeps Kind null and is never listed.
                        case "check": e.Passed = value == "pass"; break;
                        case "showcase": e.Showcase = value == "1"; break;
                    }
                }

                // Duplicate ids are all kept; IsListed answers from the first one.
                _index.Add(e);
            }
        }

        /// <summary>A styles-format line's tokens ('#' starts a comment).</summary>
        static string[] Tokens(string raw)
        {
            // '#' anywhere ends the line, so no id or value can contain '#'.
            int hash = raw.IndexOf('#');
            if (hash >= 0) raw = raw.Substring(0, hash);
            // '\r' is a separator so that files with CRLF line ends read the same as LF.
            return raw.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>Clears Override and every cache on play-mode entry, for when the domain
        /// reload is off.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // With domain reload off, statics survive between play sessions. SubsystemRegistration
            // runs before the first scene loads, so no board sees a stale Override or cache.
            Override = null;
            Reload();
        }

        /// <summary>Empties every cache: loaded and pending packs, warnings, defaults and the
        /// index; each is read again on its next use.</summary>
        public static void Reload()
        {
            // Dropping Pending does not cancel the requests in flight; the next Load of those ids
            // reads them synchronously instead.
            Loaded.Clear();
            Pending.Clear();
            Warned.Clear();
            _defaults = null;
            _index = null;
        }

        /// <summary>The named pack's asset, cached; null when that id does not load.</summary>
        public static MapStylePack Load(string id)
        {
            // Null and empty ids return null without being cached or warned about.
            if (string.IsNullOrEmpty(id)) return null;
            // The cached value may be null: an id that failed before.
            if (Loaded.TryGetValue(id, out MapStylePack cached)) return cached;
            MapStylePack pack;
            using (LoadMarker.Auto())
            {
                // Resources.Load blocks the caller while the pack reads in; a pack Prewarm
                // started in the background is taken from there instead.
                if (Pending.TryGetValue(id, out ResourceRequest request))
                {
                    Pending.Remove(id);
                    // Reading asset on a request still in flight blocks until it finishes, so a
                    // pack Prewarm started too late still loads here, just not in the background.
                    pack = request.asset as MapStylePack;
                }
                else pack = Resources.Load<MapStylePack>(PackFolder + id);
            }

            // The spec check comes before Usable, though Usable also tests the spec, so a newer
            // pack gets its own reason in the warning rather than "no floor or no sky".
            string replace = pack == null ? "not built (Resources/" + PackFolder + id + ")"
                : pack.SpecVersion > MapStylePack.Spec ? "spec " + pack.SpecVersion + " is newer than this client's " + MapStylePack.Spec
                : !pack.Usable ? "no floor or no sky" : null;
            if (replace != null)
            {
                // A pack missing or out of step with this build: the next pack in line is worn.
                if (Warned.Add(id))
                    Debug.LogWarning("[Styles] map style pack '" + id + "': " + replace + "; the next pack in line is worn");
                pack = null;
            }

            // A rejected or missing id is cached as null, so later calls return null at once: no
            // second load and no second warning until Reload.
            Loaded[id] = pack;
            return pack;
        }

        /// <summary>Starts loading the packs of the four neighbouring cards in the background.</summary>
        public static void Prewarm(Card card)
        {
            for (int d = 0; d < 4; d++)
            {
                // Only the id the neighbour would wear first is prewarmed; its default and
                // FallbackPack still load synchronously if that id fails.
                string id = IdFor(WorldTopology.Exit(card, d).To);
                // One request per id: ids already loaded or already pending are skipped. A request
                // is only consumed when Load asks for that id; if it fails to load, Load then
                // caches it as null like any other failure.
                if (!Loaded.ContainsKey(id) && !Pending.ContainsKey(id)) Pending[id] = Resources.LoadAsync<MapStylePack>(PackFolder + id);
            }
        }
    }// MapStyles
}// G2.Game
