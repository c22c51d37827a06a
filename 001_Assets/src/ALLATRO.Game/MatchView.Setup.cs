/*
 * Builds and swaps the 3D view of a match. The constructor checks the clients, takes the match
 * from the first client or from a lobby backdrop, makes the per-seat materials, sound, weather and
 * recorder, and then calls BuildBoard. BuildBoard creates the board transform, floor, cells and
 * players for the current Match and then fits or glides the camera. RebuildBoard switches to the
 * first client's new match. When the old and new boards are different cards, it keeps the old
 * board as a ghost offset by a seam shift and carries a door swing across. _seamShift and
 * _comingInBy are set only around that one BuildBoard call.
 */
using System;
using System.Collections.Generic;
using ALLATRO.Sim;
using ALLATRO.Sim.Collection;
using ALLATRO.Sim.Transport;
using UnityEngine;

namespace ALLATRO.Game
{
    public sealed partial class MatchView
    {
        /// <summary>
        /// Length of one simulation step in seconds; 1/60 gives 60 steps per second.
        /// </summary>
        const float FixedStep = 1f / 60f;
        const float MaxFrameDelta = 0.1f;      // don't spiral if a frame hitches
        const int MaxCatchUpTicksPerStep = 1200;
        const int SendAheadSlack = 2;
        const float BoardBannerSeconds = 1.6f;

        public bool ShowHiddenTraps;

        /// <summary>
        /// Only index 0 supplies the Match, seat, generation and camera setup. UpdateDoorCharge is
        /// the only code here that walks every client.
        /// </summary>
        readonly MatchClient[] _clients;
        /// <summary>
        /// When this is null, the constructor clears the match's event queue.
        /// </summary>
        readonly MatchHost _host;
        bool _restartRequested;
        readonly Transform _root;
        Transform _board;
        CellVisual[,] _cells;
        readonly KeyBindings[] _bindings;
        PlayerCommand[] _pending;
        /// <summary>
        /// Copied from the first client's Generation on every BuildBoard.
        /// </summary>
        int _generation;
        string _boardBanner;
        float _boardBannerUntil;
        float _accumulator;

        GUIStyle _hud;
        GUIStyle _hudAlert;
        GUIStyle _banner;
        GUIStyle _bannerSmall;
        Material _crateMat;
        Material _collectibleMat;
        /// <summary>
        /// Set together with _boardCard and _boardEpoch by parsing the map name in BuildBoard. When
        /// parsing fails, BoardCard falls back to the ace of hearts.
        /// </summary>
        bool _boardHasCard;
        Card _boardCard;
        int _boardEpoch;

        MapStylePack _style;

        const float GlassFigurineScale = 0.7f;
        const float LootFigurineScale = 0.6f;
        const float GlassFigurineLift = 0.14f;
        const float GlassInnerLift = 0.5f;
        const float TargetBodyLift = 0.45f;
        const float TargetCardScale = 0.85f;
        const float TargetCardLift = 0.08f;
        const float LootCardScale = 0.6f;

        bool _cards;
        MaterialGrade _targetCardGrade;
        Material _trapKitMat;
        Material _authorTrapMat;
        Material _authorGrateMat;
        Material _disarmedTrapMat;
        Material[] _seatMats;         // coloured body, by seat
        Material[] _seatIndicatorMats; // low-alpha transparent shell, by seat
        Transform[,] _floorTiles;
        string _entranceSummary;

        public const float FloorSmoothness = 0.1f;
        MaterialPropertyBlock _tintBlock;
        SfxPlayer _sfx;

        const float SinkDepth = 0.55f;
        const float BombSize = 0.72f;
        WeatherRig _weather;
        readonly RoundRecorder _recorder;
        public string BoardLabel;
        SceneryRig _scenery;
        /// <summary>
        /// Non-null only while RebuildBoard's BuildBoard call runs for a board change. BuildBoard
        /// reads it to glide the camera and to fade the theme.
        /// </summary>
        Vector3? _seamShift;
        /// <summary>
        /// Previous board, moved by the seam shift and kept in view after a crossing. _ghostSince
        /// records when it was kept.
        /// </summary>
        Transform _ghost;
        float _ghostSince;
        const float GhostMaxSeconds = 1.5f;
        const float SeamGap = 1f;
        string _seamNote;
        /// <summary>
        /// Reset to false on every BuildBoard. RebuildBoard reads it first, and when it is set the
        /// "door_go" sound is skipped.
        /// </summary>
        bool _localExtractHeard;
        const float SeamArriveMinSeconds = 0.2f;
        const float ChargePitchLow = 0.8f;
        const float ChargePitchHigh = 1.5f;
        MatchClient _collectionClient;
        /// <summary>
        /// Last achievement flags observed. It starts null, so the first observation never counts
        /// as new.
        /// </summary>
        Achievement? _stampedSeen;

        public Direction? ScriptedMove;
        public bool ScriptedBomb;

        VisualLibrary _library;
        Visuals _visuals;

        const float DoorFadeAlpha = 0.2f;
        const float DoorFadeSeconds = 0.15f;
        const float DoorFadeThresholdPx = 12f;

        const int SilhouetteSteps = 32;

        const float SwingSeconds = 1.4f;
        const float ChargeLean = 14f;
        const float SwingRimHold = 0.6f;
        const float RiderTurnSeconds = 0.2f;
        MaterialPropertyBlock _swingBlock;

        public const float CheckerShade = 0.92f;
        public const int AccentCellCount = 6;
        public const int AccentSalt = 1633903409;
        public const int BoxSalt = 1651472433;

        const float AmbientFadeSeconds = 0.6f;
        Color _ambientFrom;
        Color _ambientTo;
        static SceneEnvironment? _sceneEnvironment;
        Color _ambientNow;
        bool _ambientThemed;

        public const string SelfBodyLayer = "SelfBody";
        public const string TeamBodyLayer = "TeamBody";
        public const string BodyLayer = "Body";

        const float LimbHaloRadius = 0.04f;
        DateTime[] _lookSentStamp;
        ulong[] _lookSentHash;
        float[] _lookSettleAt;
        int[] _lookHealedBoard;
        MatchClient[] _lookClient;
        public const float LookSettleSeconds = 3f;

        CollectionRoom _room;
        CollectionController _roomController;
        int _roomGeneration;
        const float RoomTopInset = 36f;
        const float RoomBottomInset = 28f;
        const string RoomLine = "collection room  —  I  back to the world";
        bool _bare;
        bool _roomPortrait;

        public string LinkNote;
        public string LinkNoteSub;

        Vector2 _ghostSize;
        bool _ghostFading;
        float _ghostFadeStart;
        const float GhostFadeSeconds = 0.5f;

        Vector3 _lastFollowTarget;

        public const string CrackArrayResource = "Vfx/BombCracks";
        public const string CrackMaterialResource = "Vfx/BombCrack";
        public const int CrackStages = 4;
        public const int CrackVariants = 3;
        public const float CrackFlashEmit = 2.5f;
        public const float CrackFlashSeconds = 0.18f;
        public const float CrackHeight = 0.034f;
        public const float CrackSize = 0.96f;
        static Material _crackMaterial;
        static bool _crackMaterialLoaded;
        MaterialPropertyBlock _crackBlock;
        static Mesh _crackQuad;

        public const float HitStopDeathSeconds = 0.08f;
        public const float HitStopBlastSeconds = 0.06f;
        public const int HitStopBlastCells = 3;
        public const float ShakeAmplitude = 0.15f;
        public const float ShakeFullCells = 1f;
        public const float ShakeZeroCells = 5f;
        public const float LocalDeathShake = 1.5f;
        float _hitStopLeft;

        readonly BodyShatter _shatter;

        public const float FragmentSeconds = 1.6f;
        public const float FragmentShrinkSeconds = 0.4f;
        public const float FragmentSpeed = 2.5f;
        public const float FragmentLift = 1.5f;
        public const float FragmentJitter = 0.2f;
        public const float FragmentSpin = 6f;
        public const int FragmentPoolSize = 12;
        public const int GlassFragmentPoolSize = 4;
        public const int TargetFragmentPoolSize = 1;
        public const int FragmentBuildEveryFrames = 3;
        const float BlastPushHeight = 0.5f;
        const float FragmentParkingSpacing = 3f;
        const float BlastPlaceholderSeconds = 0.5f;
        Transform _fragmentsRoot;
        int _fragmentGlassTarget;
        int _fragmentTargetTarget;
        int _fragmentBuildCooldown;

        [NonSerialized] HashSet<GridPos> _blastCellsThisBatch;
        [NonSerialized] Dictionary<GridPos, int> _blastCentresThisBatch;

        /// <summary>
        /// Indices of the fragment pools. BoxKinds sizes _fragmentBoxTargets.
        /// </summary>
        const int BoxPool = 0, GlassPool = 1, TargetPool = 2, BoxKinds = 4;

        const float CrystalGlowSaturation = 0.5f;
        const float CrystalGlowIntensity = 0.75f;
        const float CrystalHueHz = 0.08f;

        const float CardRevealLift = 0.22f;
        const float CardLiftRate = 7f;
        const float CardBob = 0.025f;
        const float CardBobHz = 0.5f;
        const float CardFlightSeconds = 0.5f;
        const float CardFlightArc = 0.7f;
        const float CardFlightShrinkFrom = 0.45f;
        const float CaseGrowSeconds = 0.4f;
        const float CaseGrowWidthFrom = 0.8f;
        float _cardLift;
        CardView _liftCard;
        const float MeltLagSeconds = 0.35f;

        GUIStyle _hudSmall;
        GUIStyle _restock;
        int _shuffleTicks;
        [NonSerialized] MatchClient _shuffleClient;
        GUIStyle _indicator;
        GUIStyle _indicatorDim;
        const float CentreMarkGapPx = 6f;
        [NonSerialized] Component _markCard;
        [NonSerialized] GameObject _markGlass;
        [NonSerialized] Renderer[] _markCardRenderers;
        [NonSerialized] Renderer[] _markGlassRenderers;
        string _doorTargetsFor;
        string[] _doorTargets;

        public Match Match { get; private set; }

        Card BoardCard => _boardHasCard ? _boardCard : new Card(Suit.Hearts, 1);

        /// <summary>
        /// A non-negative owner picks a seat material modulo the palette size, so with 4 colours
        /// owner 5 uses seat 1. A negative owner uses the author trap material.
        /// </summary>
        Material OwnerMat(int owner) => owner >= 0
            ? _seatMats[owner % _seatMats.Length]
            : _authorTrapMat;
        Material OwnerGlassMat(int owner) => owner >= 0
            ? _seatIndicatorMats[owner % _seatIndicatorMats.Length]
            : _authorGrateMat;
        static Color OwnerColor(int owner) => owner >= 0
            ? Palette.Players[owner % Palette.Players.Length]
            : Palette.AuthorTrap;

        /// <summary>
        /// Local seats use the locally stored body; other seats use the body the client reports.
        /// </summary>
        int ArchetypeOf(int seat) => IsLocalSeat(seat) ? ALLATRO.Game.Dye.DyeStore.LocalBody : (int)Client.BodyOf(seat);

        public float BodyScale { get; private set; }

        readonly List<PlayerVisual> _players = new List<PlayerVisual>();
        readonly List<DoorVisual> _doors = new List<DoorVisual>();
        readonly List<GridPos> _scratch = new List<GridPos>();
        float _boxHeight = 1f;
        int _targetCardCopy = -1;
        readonly Dictionary<GridPos, int> _footprintOwner = new Dictionary<GridPos, int>();
        readonly Dictionary<GridPos, BombState> _footprintBomb = new Dictionary<GridPos, BombState>();
        readonly HashSet<GridPos> _trembling = new HashSet<GridPos>();
        readonly List<GridPos> _tremblingScratch = new List<GridPos>();
        /// <summary>
        /// Seat that the current board was built for. RebuildBoard reads it to find the leaving
        /// player's state in the old match.
        /// </summary>
        int _seatShown = -1;
        /// <summary>
        /// Entrance index the local player last stood on, or -1. ArrivalBy uses it when the player
        /// is absent from the new match.
        /// </summary>
        int _doorStoodOn = -1;
        /// <summary>
        /// Arrival entrance when a crossing brings in a local player who is not present in the new
        /// match; -1 otherwise.
        /// </summary>
        int _comingInBy = -1;
        /// <summary>
        /// Time the seam_leave sound played; -1 when no arrival sound is pending.
        /// </summary>
        float _seamLeftAt = -1f;
        int _collectionSeen = -1;
        readonly List<Vector4> _localBalls = new List<Vector4>();
        readonly Vector2[] _silhouette = new Vector2[SilhouetteSteps];
        readonly Vector2[] _partCorners = new Vector2[8];
        readonly Vector2[] _partHull = new Vector2[16];
        readonly List<DoorSwing> _doorSwings = new List<DoorSwing>();
        float _ambientFadeStart = -1f;
        int _lookCheckedBoards = -1;
        public bool RoomWanted = true;
        readonly List<Material> _ghostMaterials = new List<Material>();
        readonly List<float> _ghostAlphas = new List<float>();
        readonly List<FragmentSet> _fragmentsFlying = new List<FragmentSet>();
        readonly List<FragmentSet> _fragmentsFree = new List<FragmentSet>();
        readonly bool[] _fragmentParkingTaken = new bool[17];
        readonly int[] _fragmentBoxTargets = new int[BoxKinds];
        readonly List<CardFlight> _cardFlights = new List<CardFlight>();
        float _caseGrow = 1f;
        /// <summary>
        /// Holds 10 entries at first and is grown in BuildBoard when there are more players.
        /// </summary>
        float[] _meltHintUntil = new float[10];
        [NonSerialized] float _meltPressedAt = float.NegativeInfinity;
        bool _showKeys = true;
        int _shuffleGeneration = -1;
        public readonly HudModel Hud = new HudModel();
        public bool DrawDebug = true;

        public MatchView(MatchClient[] clients, MatchHost localHost, Transform parent,
            KeyBindings[] bindings, bool showHiddenTraps, float bodyScale = 1f,
            Match backdrop = null)
        {
            // Throws when there are no clients, or when the first client has no match, unless it
            // is in the lobby and a backdrop is given.
            if (clients == null || clients.Length == 0 || (clients[0].Match == null && (backdrop == null || !clients[0].InLobby)))
                throw new ArgumentException("A joined client with a mirror (or one in the lobby and a backdrop) is required", nameof(clients));

            _clients = clients;
            _host = localHost;
            Match = clients[0].Match ?? backdrop;
            // Without a local host, any events already queued on the match are discarded.
            if (_host == null)
                Match.Events.Clear();

            _bindings = bindings;
            ShowHiddenTraps = showHiddenTraps;
            // Body scale is kept within 0.5–2, so 3 becomes 2.
            BodyScale = Mathf.Clamp(bodyScale, 0.5f, 2f);

            _root = new GameObject("MatchView").transform;
            _root.SetParent(parent, false);

            _library = VisualLibrary.LoadOrNull();
            _visuals = new Visuals(_library);
            _shatter = new BodyShatter(_library, _root);

            // Each seat gets an opaque body material and a transparent indicator at alpha 0.45,
            // both from that seat's palette colour.
            _seatMats = new Material[Palette.Players.Length];
            _seatIndicatorMats = new Material[Palette.Players.Length];
            for (int s = 0; s < Palette.Players.Length; s++)
            {
                Color c = Palette.Players[s];
                _seatMats[s] = MaterialFactory.Get(c);
                _seatIndicatorMats[s] = MaterialFactory.Get(new Color(c.r, c.g, c.b, 0.45f), transparent: true);
            }
            _authorTrapMat = MaterialFactory.Get(Palette.AuthorTrap);
            _authorGrateMat = MaterialFactory.Get(new Color(Palette.AuthorTrap.r, Palette.AuthorTrap.g, Palette.AuthorTrap.b, 0.28f), transparent: true);
            _disarmedTrapMat = MaterialFactory.Get(Palette.TrapDisarmed);

            _sfx = SfxPlayer.Create(_root, _library);
            _weather = new WeatherRig(_root, GameBootstrap.LoadWorldConfig());
            // The weather reads board data through callbacks into this view. Ledge returns null
            // until scenery exists.
            _weather.Board.Cells = WeatherCell;
            _weather.Board.Boxes = WeatherBox;
            _weather.Board.Dry = WeatherDry;
            _weather.Board.Ledge = () => _scenery != null ? _scenery.LedgeShape : null;
            // The recorder reads BoardLabel through a lambda, so it always sees the current label.
            _recorder = new RoundRecorder(IsBot, () => BoardLabel);
            // Runs last, after every material, sound and weather object it relies on exists.
            BuildBoard();
        }

        public WeatherRig Weather => _weather;
        public RoundRecorder Recorder => _recorder;

        public int BoardsBuilt { get; private set; }

        /// <summary>
        /// Falls back to Follow when the transport has no setup.
        /// </summary>
        public CameraMode CameraMode => _clients[0].Transport.Setup?.Camera ?? CameraMode.Follow;

        void BuildBoard()
        {
            _board = new GameObject("Board").transform;
            _board.SetParent(_root, false);
            ALLATRO.Game.Dye.DyeLooks.BoardBuilt();
            // Cells are sized to the map, and pending commands get one slot per player.
            _cells = new CellVisual[Match.Map.Width, Match.Map.Height];
            _pending = new PlayerCommand[Match.Players.Count];
            // The hint array only grows and is never shrunk.
            if (_meltHintUntil.Length < Match.Players.Count)
                _meltHintUntil = new float[Match.Players.Count];
            _footprintOwner.Clear();
            _trembling.Clear();
            _tremblingScratch.Clear();
            // Parses the map name into a card and epoch. On failure _boardHasCard is false and
            // BoardCard uses its fallback.
            _boardHasCard = WorldTopology.TryParseBoardName(Match.Map.Name, out _boardCard, out _boardEpoch);

            using (BuildMarker.Auto())
            {
                // Style and theme environment are applied before the floor, cells and players are
                // built.
                _style = MapStyles.ForBoard(Match.Map.Name);
                _visuals.UseStyle(_style);
                ApplyThemeEnvironment(seamFade: _seamShift != null);
                // Reading the property through a discard only triggers its getter, which loads the
                // crack material before the cells are built.
                if (CracksEnabled)
                    _ = CrackMaterial;
                BuildFloor();
                BuildCells();
                BuildPlayers();
            }

            if (_boardHasCard && Match.WorldMode)
                MapStyles.Prewarm(_boardCard);
            PlanFragmentPool();
            // Prewarms 25 shatter pieces per player, so 4 players give 100.
            _shatter.Prewarm(Match.Players.Count * 25);
            _localExtractHeard = false;
            _doorStoodOn = -1;
            // Remembers which generation and seat this board shows, so later code can compare
            // them.
            _generation = _clients[0].Generation;
            _seatShown = _clients[0].Seat;
            BoardsBuilt++;

            // The camera follow starts at the arrival entrance when coming in by a door, otherwise
            // at the board centre. A 10-wide board gives x = 4.5.
            _lastFollowTarget = _comingInBy >= 0
                ? World(Match.Map.Entrances[_comingInBy])
                : new Vector3((Match.Map.Width - 1) * 0.5f, 0f, (Match.Map.Height - 1) * 0.5f);

            Camera cam = Camera.main;
            // With no main camera, the camera fit, scenery and look adoption are all skipped.
            if (cam == null)
                return;
            // During a crossing the camera glides by the seam shift; otherwise it fits straight to
            // the new board.
            if (_seamShift != null)
                CameraRig.Glide(cam, Match.Map.Width, Match.Map.Height, CameraMode,
                    SpawnYaw(), _seamShift.Value);
            else
                CameraRig.Fit(cam, Match.Map.Width, Match.Map.Height, CameraMode, SpawnYaw());
            SceneryNear.Show(cam, _style, ScenerySeed());
            RenderLooks.Adopt(_board);
        }

        /// <summary>
        /// The seed mixes the style hash with the card text and epoch, or with the map name and 0
        /// when the name is not a card.
        /// </summary>
        ulong ScenerySeed() => SceneryLayout.Seed(_style != null ? _style.ContentHash : "",
            _boardHasCard ? _boardCard.ToString() : Match.Map.Name,
            _boardHasCard ? _boardEpoch : 0);

        /// <summary>
        /// The closure reads TickCount on each call, so it always returns the live tick.
        /// </summary>
        static Func<int> TickOf(Match m) => () => m.TickCount;

        /// <summary>
        /// One scenery door per entrance, with the side taken from that entrance's inward
        /// direction.
        /// </summary>
        public static List<SceneryLayout.Door> SceneryDoors(MapDefinition map)
        {
            var doors = new List<SceneryLayout.Door>();
            for (int i = 0; i < map.Entrances.Count; i++)
                doors.Add(new SceneryLayout.Door
                {
                    X = map.Entrances[i].X,
                    Y = map.Entrances[i].Y,
                    Side = SceneryLayout.SideOf(map.InwardDirection(i))
                });
            return doors;
        }

        /// <summary>
        /// Up maps to +z, Down to -z, Left to -x, and any other value to +x.
        /// </summary>
        static Vector3 DirVec(Direction d)
        {
            switch (d)
            {
                case Direction.Up:
                    return Vector3.forward;
                case Direction.Down:
                    return Vector3.back;
                case Direction.Left:
                    return Vector3.left;
                default:
                    return Vector3.right;
            }
        }

        /// <summary>
        /// Gives null unless both matches exist, differ, and both map names parse to different
        /// cards. Arrival comes from the local player's entrance, or from ArrivalBy when the player
        /// is absent. Exit is the first old entrance whose inward direction is the reverse of
        /// arrival's. The result moves the old exit to two units outside the arrival door. For
        /// example, with inward Right it lands at arrival world minus (2,0,0).
        /// </summary>
        Vector3? SeamShift(Match old, Match now, out int exit, out int arrival)
        {
            exit = arrival = -1;
            if (old == null || now == null || ReferenceEquals(old, now))
                return null;
            if (!WorldTopology.TryParseBoardName(old.Map.Name, out Card fromCard, out int fromEpoch)
                || !WorldTopology.TryParseBoardName(now.Map.Name, out Card toCard, out int toEpoch)
                || fromCard == toCard)
                return null;

            int me = _clients[0].Seat;
            bool seated = me >= 0 && me < now.Players.Count && now.Players[me].Present;
            arrival = seated ? now.Map.Entrances.IndexOf(now.Players[me].Pos) : ArrivalBy(fromCard, toCard, now);
            if (arrival < 0)
                return null;

            Direction inward = now.Map.InwardDirection(arrival);
            // Two right turns reverse the direction.
            Direction outward = DirectionExt.TurnRight(DirectionExt.TurnRight(inward));
            for (int i = 0; i < old.Map.Entrances.Count; i++)
            {
                if (old.Map.InwardDirection(i) == outward)
                {
                    exit = i;
                    break;
                }
            }
            if (exit < 0)
                return null;

            return World(now.Map.Entrances[arrival]) - DirVec(inward) * 2f - World(old.Map.Entrances[exit]);
        }

        /// <summary>
        /// Only doors 0–3 are looked up. The passage counts only if it leads to the new card and
        /// its door exists on the new map.
        /// </summary>
        int ArrivalBy(Card fromCard, Card toCard, Match now)
        {
            if (_doorStoodOn < 0 || _doorStoodOn >= 4)
                return -1;
            Passage passage = WorldTopology.Exit(fromCard, _doorStoodOn);
            if (passage.To != toCard || passage.Door >= now.Map.Entrances.Count)
                return -1;
            return passage.Door;
        }

        /// <summary>
        /// Gives -1 when the local player stands on no entrance. It leaves the value unchanged when
        /// the player is absent.
        /// </summary>
        void NoteDoorStoodOn()
        {
            int me = _clients[0].Seat;
            if (Match == null || me < 0 || me >= Match.Players.Count || !Match.Players[me].Present)
                return;
            _doorStoodOn = Match.Map.Entrances.IndexOf(Match.Players[me].Pos);
        }

        /// <summary>
        /// Gives 0 when behind-on-spawn is off. An absent player gets the current yaw, or the
        /// arrival door's inward yaw. A present player gets the yaw of their facing.
        /// </summary>
        float SpawnYaw()
        {
            if (!CameraRig.BehindOnSpawn)
                return 0f;
            int me = _clients[0].Seat;
            if (me < 0 || me >= Match.Players.Count || !Match.Players[me].Present)
                return _comingInBy < 0 ? CameraRig.Yaw : Yaw(Match.Map.InwardDirection(_comingInBy));
            return Yaw(Match.Players[me].Facing);
        }

        public void OrientBehindLocalPlayer()
        {
            if (!CameraRig.BehindOnSpawn)
                return;
            Camera cam = Camera.main;
            if (cam == null)
                return;
            float yaw = SpawnYaw();
            // The yaw is set only when it differs from the current one.
            if (!Mathf.Approximately(yaw, CameraRig.Yaw))
                CameraRig.SetYaw(cam, yaw);
        }

        void RebuildBoard()
        {
            Match old = Match;
            string oldName = old != null ? BannerBoardName(old.Map.Name) : "?";
            // State of the leaving player in the old match, used later for the seam note.
            PlayerState leaver = old != null && _seatShown >= 0 && _seatShown < old.Players.Count ? old.Players[_seatShown] : null;
            Match = _clients[0].Match;
            Vector3? shift = SeamShift(old, Match, out int exit, out int arrival);
            // A shift in lobby view still makes a ghost board but skips the door swing and sounds.
            bool crossing = shift != null && !InLobbyView;
            // Captured before BuildBoard resets the flag to false.
            bool heard = _localExtractHeard;
            _sfx.SetLoop(null, 1f);
            int seat = _seatShown;

            DoorVisual exitDoor = null;
            if (crossing)
            {
                // Finds the visual of the exit door; if several match, the last one wins.
                foreach (DoorVisual door in _doors)
                    if (door.Door == exit)
                        exitDoor = door;
            }
            foreach (DoorSwing s in _doorSwings)
                s.HideSeat = -1;
            DoorSwing leaving = crossing ? SwingOut(exitDoor, seat) : null;

            // Clears transient visuals that belong to the old board before it is destroyed or kept
            // as a ghost.
            DropGhost();
            ResetDoorFades();
            ParkAllFragments();
            ClearCentre();

            if (_board != null)
            {
                // Player roots are destroyed, but the board stays as a ghost moved by the shift.
                // The retired scenery rect is the new board's footprint in the old board's
                // coordinates.
                if (shift != null)
                {
                    foreach (PlayerVisual p in _players)
                        if (p.Root != null)
                            UnityEngine.Object.Destroy(p.Root.gameObject);
                    _board.name = "Ghost " + old.Map.Name;
                    if (_scenery != null)
                        _scenery.Retire(new Rect(-0.5f - shift.Value.x, -0.5f - shift.Value.z, Match.Map.Width, Match.Map.Height));
                    _board.position += shift.Value;
                    _ghost = _board;
                    _ghostSince = Time.time;
                    _ghostSize = new Vector2(old.Map.Width, old.Map.Height);
                }
                else
                {
                    UnityEngine.Object.Destroy(_board.gameObject);
                }
                _board = null;
            }
            _players.Clear();
            BoardLabel = WorldBoardLabel();

            _seamShift = shift;
            int me = _clients[0].Seat;
            // Set only for a crossing whose local player is absent from the new match. It is
            // cleared right after the build.
            _comingInBy = crossing && (me < 0 || me >= Match.Players.Count || !Match.Players[me].Present) ? arrival : -1;
            BuildBoard();
            _seamShift = null;
            _comingInBy = -1;

            string newName = BannerBoardName(Match.Map.Name);
            // It counts as a shuffle when the banner names match, the map names differ and no seam
            // shift applies.
            bool shuffled = old != null && shift == null && oldName == newName && old.Map.Name != Match.Map.Name;
            _boardBanner = shuffled ? Locale.L("banner.shuffled") : oldName + "  →  " + newName;
            _boardBannerUntil = Time.time + BoardBannerSeconds;
            // The seam note appears only when a seam shift applies.
            _seamNote = shift != null ? SeamNote(leaver) : null;

            if (!crossing)
                return;
            // door_go plays only if it was not already heard before the rebuild.
            if (!heard)
                _sfx.Play("door_go", 1f);
            _sfx.Play("seam_leave", 1f);
            _seamLeftAt = Time.time;
            // The arrival swing continues from the leaving swing's angle and start time, or starts
            // from 0 now.
            float from = leaving != null ? leaving.From : 0f;
            float start = leaving != null ? leaving.Start : Time.time;
            DoorSwing arriving = null;
            foreach (DoorVisual door in _doors)
                if (door.Door == arrival)
                    arriving = SwingDoor(door, _clients[0].Seat, from, 360f, start);
            // Hands the rider from the exit swing to the arrival swing at the same angle. It drops
            // at 180°, and the local seat stays hidden until then.
            if (leaving != null && leaving.Rider != null && arriving != null && arriving.Rider == null)
            {
                arriving.Angle = leaving.Angle;
                arriving.Spin.localRotation = Quaternion.Euler(0f, arriving.Angle, 0f);
                CarryAcross(leaving, arriving);
                arriving.DropAngle = 180f;
                arriving.HideSeat = _clients[0].Seat;
                arriving.HideUntil = 180f;
            }
        }

        /// <summary>
        /// Rebuilds the same match with the current style: it clears transient visuals like
        /// RebuildBoard but makes no ghost. It does nothing in lobby views or before a board
        /// exists.
        /// </summary>
        public void RestyleBoard()
        {
            if (Match == null || _board == null || InLobbyView || InBareLobby)
                return;
            DropGhost();
            ResetDoorFades();
            ParkAllFragments();
            ClearCentre();
            foreach (DoorSwing s in _doorSwings)
                s.HideSeat = -1;
            UnityEngine.Object.Destroy(_board.gameObject);
            _board = null;
            _players.Clear();
            BuildBoard();
        }

        /// <summary>
        /// Waits while the camera glides or for the first 0.2 s, but stops waiting after 1.5 s. A
        /// glide still running at 1.6 s plays the sound anyway.
        /// </summary>
        void UpdateSeamArrival()
        {
            if (_seamLeftAt < 0f)
                return;
            float elapsed = Time.time - _seamLeftAt;
            if ((CameraRig.Gliding || elapsed < SeamArriveMinSeconds) && elapsed <= GhostMaxSeconds)
                return;
            _seamLeftAt = -1f;
            _sfx.Play("seam_arrive", 1f);
        }

        /// <summary>
        /// The first client, in order, whose player is in play and dwelling on an entrance it has a
        /// door for sets the charge. Dwell 30 of 60 ticks gives 0.5 and a pitch of 1.15. With no
        /// such player the loop stops.
        /// </summary>
        void UpdateDoorCharge()
        {
            float charge = -1f;
            if (!InLobbyView && Match.WorldMode)
            {
                for (int i = 0; i < _clients.Length && charge < 0f; i++)
                {
                    int seat = _clients[i].Seat;
                    if (seat < 0 || seat >= Match.Players.Count)
                        continue;
                    PlayerState p = Match.Players[seat];
                    if (!p.InPlay || p.DoorDwell <= 0)
                        continue;
                    int door = Match.Map.Entrances.IndexOf(p.Pos);
                    if (door >= 0 && p.HasDoor(door))
                        charge = Mathf.Clamp01((float)p.DoorDwell / Match.DwellTicksFor(door));
                }
            }
            if (charge < 0f)
            {
                _sfx.SetLoop(null, 1f);
                return;
            }
            _sfx.SetLoop("door_charge", Mathf.Lerp(ChargePitchLow, ChargePitchHigh, charge));
        }

        /// <summary>
        /// Lobby view uses the lobby track; otherwise the style's music clip, marked with "clip:",
        /// or the track chosen for the map name.
        /// </summary>
        public string MusicTrack => InLobbyView
            ? "lobby"
            : MusicClip != null ? "clip:" + MusicClip.name : MusicPlayer.TrackFor(Match.Map.Name);
        public AudioClip MusicClip => !InLobbyView && _style != null ? _style.Music : null;
        public SfxPlayer Sfx => _sfx;

        /// <summary>
        /// Resets the seen counter when the first client changes. Achievements are observed only
        /// when CollectionUpdates differs from the last value handled.
        /// </summary>
        void WatchAchievements()
        {
            MatchClient c = _clients[0];
            if (c != _collectionClient)
            {
                _collectionClient = c;
                _collectionSeen = -1;
            }
            if (c.CollectionUpdates == _collectionSeen)
                return;
            _collectionSeen = c.CollectionUpdates;
            if (c.Collection != null)
                ObserveAchievements(c.Collection.Achievements);
        }

        /// <summary>
        /// True when some flag is newly set. For example, 0b0101 going to 0b0111 leaves 0b0010 and
        /// plays the sound. Cleared flags alone, and the first call, give false.
        /// </summary>
        public bool ObserveAchievements(Achievement stamped)
        {
            bool stampRound = _stampedSeen is { } was && ((int)stamped & ~(int)was) != 0;
            _stampedSeen = stamped;
            if (stampRound)
                _sfx.Play("achievement");
            return stampRound;
        }
    }
}
