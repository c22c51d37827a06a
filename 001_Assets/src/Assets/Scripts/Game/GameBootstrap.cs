/*
 * Builds and runs a playable session in one of two ways: practice hosts the model and its bots in
 * this process behind local transports, and online mirrors a remote server over WebSocket. Start
 * applies the launch settings, copies inspector values into static presentation rigs, creates the
 * HUD, music and menus, and then either loads a board or begins connecting. Each Update pumps a
 * pending join, watches and resumes a live link, handles keys and steps the view; LateUpdate then
 * syncs audio, HUD, toasts and panels. A non-null _host marks practice, so online-only paths test
 * _host == null. TearDown must run before any new view is built, so the old view, pending clients
 * and social panel are disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ALLATRO.Game.Dye;
using ALLATRO.Sim;
using ALLATRO.Sim.Transport;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ALLATRO.Game
{
    /// <summary>
    /// Wires the headless model into a playable scene: reads the P0 map from Resources (or generates
    /// a level of the world table), builds the model and its bots, and installs the presentation
    /// components. Two operating modes:
    ///
    /// <para>practice: model and bots in this process, a <see cref="LocalTransport"/>, no connection;</para>
    /// <para>online: connects to a <c>G2.Server</c> over WebSocket; the boards are built when the
    /// client's mirror has arrived, and a lost link is resumed with the seat's token.</para>
    /// </summary>
    public sealed class GameBootstrap : MonoBehaviour
    {
        /// <summary>
        /// Resource paths loaded through Resources.Load. LoadMap wraps its index into this array,
        /// and RoomBackdrop always reads entry 0 with no check, so the collection room needs that
        /// first entry to load.
        /// </summary>
        [SerializeField]
        private string[] mapResources = new[] { "Maps/p0_map_01", "Maps/p0_map_02", "Maps/p0_map_03" };

        /// <summary>
        /// The fixed map's index. LoadMap wraps it, so one step past either end comes round: with
        /// three maps, index 3 becomes 0 and index -1 becomes 2.
        /// </summary>
        [SerializeField]
        private int mapIndex;

        /// <summary>
        /// Chooses Reload's path: a negative value loads the fixed map at mapIndex, and 0 or more
        /// generates a board through LoadLevel. LoadMap sets it back to -1, and LoadLevel stores
        /// its normalised index here.
        /// </summary>
        [Tooltip("-1 = the P0 map above; 0..14 = a level of the world table (A .. K, little joker, big joker), generated for 'epoch'. L / K keys step through them.")]
        [SerializeField, Range(-1, 14)]
        private int level = -1;

        /// <summary>
        /// Passed to MapGenerator together with the level's card. LoadLevel clamps it to at least
        /// 0, and a practice launch from the title sets it to 0.
        /// </summary>
        [SerializeField, Min(0)]
        private int epoch;

        /// <summary>
        /// The second local seat is always named Red, fires a Line blast and uses arrow keys. This
        /// count is also taken from the level's bot fill. A launch from the title forces it to 1.
        /// </summary>
        [SerializeField, Range(1, 2)]
        private int localPlayers = 1;

        /// <summary>
        /// The requested bot count. LoadMapText clamps it to the free seats, and LoadLevel
        /// overwrites it with the level's fill unless a bot count is passed in.
        /// </summary>
        [SerializeField, Range(0, 8)]
        private int bots;

        /// <summary>
        /// Seeds the draw of bot names and skills and, offset by seat, each bot's own generator, so
        /// the same seed and setup give the same bots.
        /// </summary>
        [SerializeField]
        private int botSeed = 12345;

        /// <summary>
        /// Passed into every new MatchView; the H debug key flips it and pushes the new value to
        /// the live view.
        /// </summary>
        [SerializeField]
        private bool showHiddenTraps;

        [Header("Camera and pieces (one zoom on every level)")]
        [Tooltip("The zoom window in cells: what the screen shows of a big board; a board that fits is shown whole at the same zoom. [ ] keys at runtime.")]
        [SerializeField, Range(5, 25)]
        private int viewCellsW = 11;

        [SerializeField, Range(5, 25)]
        private int viewCellsH = 7;

        [Tooltip("Uniform scale of the shared body prefab (1 = as authored, 1.25 cells tall).")]
        [SerializeField, Range(0.8f, 1.6f)]
        private float bodyScale = 1.15f;

        [Tooltip("Follow feel (Cinemachine): damping seconds, dead zone half size in screen units (0.5 = whole screen), look-ahead seconds (0 = off), and how much of the view may run past the board's edge (0 = never, 1 = follow freely). Live in Play mode.")]
        [SerializeField, Range(0f, 2f)]
        private float followDamping = 0.4f;

        [SerializeField, Range(0f, 0.25f)]
        private float followDeadZone = 0.06f;

        [SerializeField, Range(0f, 1f)]
        private float followLookahead;

        [SerializeField, Range(0f, 1f)]
        private float edgeSlack = 0.6f;

        [Tooltip("Following, the camera shows about one more cell past the board's edge when the player walks up to it — the ledge, the sky and the events out there. F4 in debug builds.")]
        [SerializeField]
        private bool cameraEdgeReveal;

        [Tooltip("Where the player sits in the HUD-free band: screen heights below its centre (0 = centre, 0.25 = lower third with ~1.5 rows behind the player). Clamped so the player never goes under the bottom HUD.")]
        [SerializeField, Range(-0.3f, 0.45f)]
        private float followScreenBias = 0.25f;

        [Tooltip("At every spawn of the local player (round start, respawn, join, new board) the camera turns to stand behind them, looking the way they face; the orientation then stays fixed. Off = north is always up.")]
        [SerializeField]
        private bool cameraBehindOnSpawn = true;

        [Header("HUD")]
        [Tooltip("Show the uGUI HUD (VisualLibrary.HudPrefab, bound by HudBinder). Off, or no prefab: the OnGUI debug HUD. F2 at runtime toggles the debug HUD over it.")]
        [SerializeField]
        private bool uguiHud = true;

        [Header("Sound")]
        [Tooltip("Background music volume (0..1); one track per ecosystem, the lobby's in the collection room. M mutes music and effects together.")]
        [SerializeField, Range(0f, 1f)]
        private float musicVolume = 0.25f;

        [Header("Dye")]
        [Tooltip("Paint the local player's body with the dye saved in the workshop (Scenes/Workshop.unity, S key). Off = the builder's default look.")]
        [SerializeField]
        private bool applyLocalDye = true;

        [Tooltip("Every other seat wears its dye — the look it uploaded, else a whole look rolled from its name. Off = the builder's default look.")]
        [SerializeField]
        private bool applyOtherLooks = true;

        [Header("Game feel (live in Play)")]
        [Tooltip("Bodies lean into a step taken from standing and squash on stopping, on sinking into a trap and on popping out; a death flings the body off the board.")]
        [SerializeField]
        private bool bodyJuice = true;

        [Tooltip("Blasts shake the camera (full within a cell of the local player, none from 5 cells), a local death once more at 1.5x.")]
        [SerializeField]
        private bool cameraShake = true;

        [Tooltip("A local death, or a local bomb reaching 3+ cells with a person or a box, holds every body's animation for a few frames. Presentation only: the simulation keeps stepping.")]
        [SerializeField]
        private bool hitStop = true;

        [Tooltip("A destroyed box shatters into its ten pre-fractured pieces, which fly from the blast, land and shrink away after 1.6 s. Off = the BoxBreak particles or the six small cubes.")]
        [SerializeField]
        private bool boxFragments = true;

        [Tooltip("A flung body (Body juice on) bursts near the top of its arc into its own pieces — shell shards of the ball, segments of the limbs, in its own dye and finish — which tumble, land and shrink away. Off = the whole body flies off and turns into seat-coloured cubes at the board's edge.")]
        [SerializeField]
        private bool bodyShatter = true;

        [Tooltip("The skin's scenery round the board (frame, far and edge pieces, air, events, the near-camera ring). Taken when a board is built; off = the plain slab.")]
        [SerializeField]
        private bool scenery = true;
        [SerializeField] private bool sceneryFrame = true;
        [SerializeField] private bool sceneryFar = true;
        [SerializeField] private bool sceneryEdge = true;
        [SerializeField] private bool sceneryAir = true;
        [SerializeField] private bool sceneryEvents = true;
        [SerializeField] private bool sceneryNear = true;

        [Tooltip("The world's weather (the same everywhere at the same moment; the skin decides its look). Off = always clear. F5 in debug builds forces each kind in turn.")]
        [SerializeField]
        private bool weather = true;

        [Tooltip("While a bomb's fuse burns, every cell it will hit cracks open in four stages, the cracks lit in the owner's colour, with a flash as it goes off. Off = the owner-coloured cells alone.")]
        [SerializeField]
        private bool bombCracks = true;

        [Tooltip("The centre case glows by the grade of the copy it holds, shatters when blown open while the card rises, the card flies into whoever takes it, and the case grows back on restock. Off = the old flashes at the centre.")]
        [SerializeField]
        private bool centreJuice = true;

        [SerializeField]
        private string serverUrl = "ws://127.0.0.1:7777/";

        [SerializeField]
        private string playerName = "Blue";

        [Header("Online (mirror a G2.Server instead of hosting locally)")]
        [SerializeField]
        private bool online;

        /// <summary>
        /// The bot count chosen in the inspector or by the 3 and 4 keys. LoadMap restores bots from
        /// it, because LoadLevel may have replaced bots with a level's fill. It stays -1 until
        /// Start.
        /// </summary>
        private int _chosenBots = -1;
        /// <summary>
        /// With _cachedClient, lets CacheAchievements save only when the client or its
        /// CollectionUpdates counter changes, not on every frame.
        /// </summary>
        [NonSerialized] private int _cachedUpdates = -1;
        /// <summary>
        /// Unscaled time at which a practice round was first seen ended; -1 while no ended round is
        /// being timed.
        /// </summary>
        private float _roundEndedAt = -1f;
        /// <summary>
        /// The Locale.Revision the board label was last built for; -1 forces RefreshLevelLabel to
        /// rebuild it.
        /// </summary>
        private int _levelLabelRevision = -1;

        /// <summary>The HUD's toast dock stands lower on a match, to clear the round clock.</summary>
        private const float ToastTopMatch = 240f;
        private const float ToastTopDefault = 24f;
        [NonSerialized] private MatchToasts _matchToastsCache;
        /// <summary>
        /// Created lazily on first use; the backing field is NonSerialized, so Unity keeps no copy
        /// of it.
        /// </summary>
        private MatchToasts _matchToasts => _matchToastsCache ?? (_matchToastsCache = new Game.MatchToasts());
        private MusicPlayer _music;
        private bool _muted;
        private bool _debugHud;

        /// <summary>
        /// Non-null only while practising; set to null by TearDown and never set when online.
        /// </summary>
        private MatchHost _host;
        /// <summary>
        /// The client of a join still in progress. Update hands it to a new view as soon as it
        /// holds a match or stands in the lobby with a room request, then clears it.
        /// </summary>
        private MatchClient _connecting;
        [NonSerialized] private WorldConfig _world;

        /// <summary>
        /// The watched link's standing; it stays Fine when offline, and TearDown returns it to
        /// Fine.
        /// </summary>
        private LinkPhase _link;
        /// <summary>
        /// The client of the current resume attempt; null between attempts, while waiting for
        /// _nextResume.
        /// </summary>
        private MatchClient _resuming;
        /// <summary>
        /// This value, _lostMap and _lostSeat are captured when the link drops, and FinishResume
        /// compares them with the new client to choose between an in-place resume and a rebuild.
        /// </summary>
        private string _lostToken;
        private string _lostMap;
        private int _lostSeat;
        private float _linkLostAt;
        /// <summary>
        /// Unscaled time before which no new resume attempt starts; set to 0 at loss, so the first
        /// attempt begins in the same frame.
        /// </summary>
        private float _nextResume;
        private int _resumeAttempts;
        private string _lastResumeFailure;
        private const float ResumeRetrySeconds = 2f;
        private const float ResumeGiveUpSeconds = 60f;
        /// <summary>
        /// The tick budget passed to Pump on each frame of a resume, so a long catch-up is spread
        /// over several frames.
        /// </summary>
        private const int ResumeCatchUpTicksPerFrame = 2400;

        /// <summary>
        /// Makes sure EnterWorld is sent only once for a connecting client that lands in the lobby
        /// without a room request.
        /// </summary>
        private bool _connectingEntered;
        /// <summary>
        /// Makes the unseen-help check run once per component, on the first frame in the world.
        /// </summary>
        private bool _helpChecked;
        /// <summary>
        /// Set when the room is opened from the lobby; keeps the connecting panel up until the view
        /// is in the collection room or 10 seconds have passed.
        /// </summary>
        private bool _roomPending;
        private float _roomAskedAt;
        /// <summary>
        /// A help-only menu, created on the first Tab press when there is no main menu, and then
        /// kept.
        /// </summary>
        private MenuBinder _helpMenu;

        private SocialController _socialController;
        private SocialBinder _socialPanel;
        /// <summary>
        /// A social panel request waiting for the client to reach the lobby. _socialBackToWorld
        /// records that it was asked for from a board.
        /// </summary>
        private bool _socialWanted;
        private bool _socialBackToWorld;

        [NonSerialized] private MatchClient _cachedClient;
        private CollectionBinder _collectionPanel;
        /// <summary>
        /// Set after one failed panel creation, so LateUpdate stops trying again on every frame.
        /// </summary>
        private bool _collectionPanelMissing;

        /// <summary>The world table, loaded once.</summary>
        public WorldConfig World => _world ?? (_world = LoadWorldConfig());

        /// <summary>The read-only world table at Resources/World/world; the built-in table if it is
        /// missing or rejected.</summary>
        private const string WorldConfigResource = "World/world";

        /// <summary>
        /// Any missing resource, parse exception or failed validation is logged with its cause, and
        /// in each of those cases WorldConfig.Default() is returned.
        /// </summary>
        public static WorldConfig LoadWorldConfig()
        {
            var text = Resources.Load<TextAsset>(WorldConfigResource);
            WorldConfig config = null;
            if (text != null)
            {
                try
                {
                    config = WorldConfig.Parse(text.text);
                    if (!config.Validate(out var problem))
                    {
                        Debug.LogWarning("[G2] " + WorldConfigResource + " rejected (" + problem + "); using the built-in table");
                        // Clearing the parsed table lets the final ?? fall back to the built-in
                        // one.
                        config = null;
                    }
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[G2] " + WorldConfigResource + " unreadable (" + ex.Message + "); using the built-in table");
                }
            }
            else
                Debug.LogWarning("[G2] " + WorldConfigResource + " not found in Resources; using the built-in table");
            return config ?? WorldConfig.Default();
        }

        /// <summary>Level -> card: 0..12 are A..K of clubs, 13 the * joker, 14 the ** joker.</summary>
        public static Card CardOfLevel(int levelIndex)
        {
            // The double modulo maps any integer, negatives included, into 0..14. For example, -1
            // gives (−1 + 15) % 15 = 14, the ** joker, and 16 gives 1, the 2 of clubs.
            levelIndex = (levelIndex % 15 + 15) % 15;
            return levelIndex >= 13 ? new Card(Suit.Joker, levelIndex == 13 ? 1 : 2) : new Card(Suit.Clubs, levelIndex + 1);
        }

        /// <summary>The match view (null before the model is built, offline or online).</summary>
        public MatchView View => _view;
        /// <summary>The match host (null online).</summary>
        public MatchHost Host => _host;
        public bool Online => online;
        public bool CameraEdgeReveal { get { return cameraEdgeReveal; } set { cameraEdgeReveal = value; } }
        public int Level => level;
        public int Epoch => epoch;

        private MatchView _view;
        private HudBinder _hud;

        private void Start()
        {
            Application.runInBackground = true;
            // Runs first, because it may overwrite online, level, epoch, serverUrl, playerName and
            // the audio settings that everything below reads.
            ReadLaunchIntent();
            // The && short-circuits, so the room request is taken from LaunchIntent only in world
            // mode and left in place otherwise.
            RoomFromLobby = InWorld && LaunchIntent.TakeRoomRequest();
            // Remembers the inspector's bot count before any LoadLevel replaces bots with a
            // level's fill.
            _chosenBots = bots;
            MatchView.ApplyLocalDye = applyLocalDye;
            MatchView.ApplyOtherLooks = applyOtherLooks;
            ApplyGameFeel();
            // The window is set before CameraRig.Apply, so the camera starts with the inspector's
            // zoom.
            CameraRig.SetWindow(viewCellsW, viewCellsH);
            ApplyFollowFeel();
            var cam = Camera.main;
            if (cam != null) CameraRig.Apply(cam);
            if (uguiHud)
            {
                var library = VisualLibrary.LoadOrNull();
                // HudBinder.Create gets a null prefab when no VisualLibrary loads; a null result
                // leaves _hud empty.
                _hud = HudBinder.Create(library != null ? library.HudPrefab : null, transform);
                if (_hud == null)
                    Debug.Log("[G2] No HUD prefab in VisualLibrary.HudPrefab: using the OnGUI debug HUD");
            }
            // The OnGUI debug HUD starts on only when there is no uGUI HUD, so some HUD is always
            // drawn.
            _debugHud = _hud == null;
            _music = MusicPlayer.Create(transform);
            // Menus exist only when launched from the title. Without them UpdateMenus never runs
            // and OnGUI shows the plain connection text.
            if (LaunchIntent.FromTitle) SetUpMenus();
            if (online)
            {
                ConnectOnline();
                return;
            }
            Reload();
        }

        /// <summary>The link's standing, in one word.</summary>
        public string LinkStatus
        {
            get
            {
                // Builds the status text. For example, 7 seconds after a loss on the third try
                // with a refused attempt, it gives "resuming 7 s, attempt 3 (last: Closed
                // (reason))".
                switch (_link)
                {
                    case LinkPhase.Resuming:
                        return "resuming " + Mathf.FloorToInt(Time.unscaledTime - _linkLostAt) + " s, attempt " + _resumeAttempts
                            + (_lastResumeFailure != null ? " (last: " + _lastResumeFailure + ")" : "")
                            + (_resuming != null && _resuming.Match != null ? ", replaying " + _resuming.FramesApplied + " frames" : "");
                    case LinkPhase.Replaced:
                        return "replaced";
                    case LinkPhase.Kicked:
                        return "kicked";
                    default:
                        return "fine";
                }
            }
        }

        /// <summary>How the recoveries went.</summary>
        public int ResumesInPlace { get; private set; }
        public int ResumesAsNewSeat { get; private set; }
        public int ResumesIntoLobby { get; private set; }

        /// <summary>The link goes down the way a dropped wire does: the transport aborts and no
        /// goodbye reaches the host.</summary>
        public void DropLink()
        {
            // Acts only online: a view must exist, there must be no host, and the client's
            // transport must be a WebSocketTransport. The abort is then handled by WatchLink in
            // later frames like any other closed link.
            var transport = _view != null && _host == null ? _view.Client.Transport as WebSocketTransport : null;
            if (transport == null)
            {
                Debug.LogWarning("[G2] DropLink: no online link to drop");
                return;
            }
            Debug.Log("[G2] DropLink: aborting the link without a goodbye (seat " + _view.Client.Seat
                + " on '" + _view.Match.Map.Name + "', token " + Short(_view.Client.ResumeToken) + ")");
            transport.Abort();
        }

        private static string Short(string token)
        {
            if (string.IsNullOrEmpty(token)) return "-";
            // Shortens tokens for the logs: null or empty gives "-", and anything longer than 8
            // characters keeps its first 8 plus an ellipsis.
            return token.Length <= 8 ? token : token.Substring(0, 8) + "…";
        }

        /// <summary>
        /// Watches the online link: kicked (another device signed the player in, no retry),
        /// replaced (no retry either), or lost (retried with the resume token while the board holds).
        /// </summary>
        private void WatchLink()
        {
            // Called from Update only while online. A loss is detected only in Fine; Replaced and
            // Kicked do nothing here, so neither retries.
            IMatchTransport t = _view.Client.Transport;
            switch (_link)
            {
                case LinkPhase.Fine:
                    // Nothing happens until the transport reports Closed or Rejected.
                    if (t.State != TransportState.Closed && t.State != TransportState.Rejected) return;
                    // The kick is checked before the close reason, so a sign-in elsewhere always
                    // ends in the kicked panel with no retry.
                    if (_view.Client.KickedElsewhere)
                    {
                        SignedInElsewhere();
                        return;
                    }
                    // Matched by substring on the close reason. A reconnect would take the seat
                    // back from the session that replaced it, so none is tried.
                    if (t.CloseReason != null && t.CloseReason.Contains("replaced"))
                    {
                        _link = LinkPhase.Replaced;
                        _view.LinkNote = Locale.L("link.replaced");
                        _view.LinkNoteSub = Locale.L(DebugTools.Text("link.replaced_sub"), new object[] { t.CloseReason });
                        Debug.LogWarning("[G2] Link replaced: " + t.CloseReason + " — not reconnecting (it would take the seat straight back)");
                        return;
                    }
                    // The loss is recorded from the last client's own token, map and seat, and the
                    // attempt counters are reset before the first StepResume.
                    _link = LinkPhase.Resuming;
                    _lostToken = _view.Client.ResumeToken;
                    _lostMap = t.Setup != null ? t.Setup.MapName : null;
                    _lostSeat = _view.Client.Seat;
                    _linkLostAt = Time.unscaledTime;
                    _nextResume = 0f;
                    _resumeAttempts = 0;
                    _lastResumeFailure = null;
                    Debug.LogWarning("[G2] Link lost (" + t.State + ": " + t.CloseReason + ") on '" + _lostMap + "' seat " + _lostSeat
                        + " — holding the board; presenting the resume token " + Short(_lostToken) + " every " + ResumeRetrySeconds + " s for up to " + ResumeGiveUpSeconds + " s");
                    // With _nextResume at 0, this call starts the first attempt in the same frame
                    // the loss was seen.
                    StepResume();
                    break;
                case LinkPhase.Resuming:
                    StepResume();
                    break;
            }
        }

        private void StepResume()
        {
            float elapsed = Time.unscaledTime - _linkLostAt;
            // The branch with no attempt in flight: give up after the limit, refresh the note, and
            // start a new attempt once the retry time is reached.
            if (_resuming == null)
            {
                // The give-up time is checked only between attempts, so an attempt still running
                // at 60 seconds is allowed to finish.
                if (elapsed >= ResumeGiveUpSeconds)
                {
                    GiveUpResume();
                    return;
                }
                _view.LinkNote = Locale.L("link.reconnecting", new object[] { Mathf.FloorToInt(elapsed) });
                // The attempt shown counts the one about to start when it is due. For example,
                // with 2 attempts made and the retry time reached it shows 3, and the Max keeps
                // the first frame from showing 0.
                _view.LinkNoteSub = Locale.L(DebugTools.Text("link.reconnecting_sub"), new object[] {
                    Mathf.Max(1, _resumeAttempts + (Time.unscaledTime >= _nextResume ? 1 : 0)),
                    _lastResumeFailure != null ? "   " + Locale.L("link.last_answer", new object[] { _lastResumeFailure }) : "" });
                if (Time.unscaledTime < _nextResume) return;
                _resumeAttempts++;
                // Each attempt gets a new transport and presents the same body, account key, lost
                // token and room flag as the first connect.
                _resuming = new MatchClient(new WebSocketTransport(serverUrl), 3);
                _resuming.Body = BodyArchetypes.Sanitize(DyeStore.LocalBody);
                AccountKeyStore.Prepare(_resuming, playerName, serverUrl);
                _resuming.Connect(playerName, _lostToken, RoomFromLobby);
                return;
            }
            // Finished once the mirror has reached its join tick and a frame used less than the
            // whole budget. For example, 5000 ticks behind: 2400, then 2400, then 200, and the
            // third frame completes the resume.
            int applied = _resuming.Pump(ResumeCatchUpTicksPerFrame);
            if (_resuming.Match != null)
            {
                // The catch-up runs a budget of ticks a frame until the mirror reaches the tick it joined at.
                if (applied < ResumeCatchUpTicksPerFrame && _resuming.Match.TickCount >= _resuming.Transport.TickCountAtJoin)
                {
                    FinishResume();
                }
                else
                {
                    _view.LinkNote = Locale.L("link.replaying", new object[] { _resuming.FramesApplied });
                }
            }
            else if (_resuming.InLobby)
            {
                // The attempt came back without a match but in the lobby: the recovery ends in the
                // collection room.
                FinishResumeIntoLobby();
            }
            else
            {
                TransportState rs = _resuming.Transport.State;
                // A kick during a resume stops all retrying, the same as on the first loss.
                if (_resuming.KickedElsewhere)
                {
                    _resuming.Dispose();
                    _resuming = null;
                    SignedInElsewhere();
                    return;
                }
                // A closed or refused attempt records its reason, is disposed, and the next one is
                // scheduled 2 seconds later; any other state is left to pump on later frames.
                if (rs == TransportState.Closed || rs == TransportState.Rejected)
                {
                    _lastResumeFailure = rs + (_resuming.Transport.CloseReason != null ? " (" + _resuming.Transport.CloseReason + ")" : "");
                    Debug.Log("[G2] Resume attempt " + _resumeAttempts + " did not seat us: " + _lastResumeFailure + " — again in " + ResumeRetrySeconds + " s");
                    _resuming.Dispose();
                    _resuming = null;
                    _nextResume = Time.unscaledTime + ResumeRetrySeconds;
                }
            }
        }

        private void FinishResume()
        {
            // The current view is kept and only handed the new client when both the token and the
            // map and seat match; otherwise it is replaced by a fresh one-seat view without a
            // host.
            MatchClient resumed = _resuming;
            _resuming = null;
            _link = LinkPhase.Fine;
            float lost = Time.unscaledTime - _linkLostAt;
            bool sameToken = resumed.ResumeToken == _lostToken;
            // A missing setup counts as a different position, so such a resume always rebuilds.
            bool samePosition = resumed.Transport.Setup != null && resumed.Transport.Setup.MapName == _lostMap && resumed.Seat == _lostSeat;
            if (sameToken && samePosition)
            {
                _view.ResumeWith(resumed);
                ResumesInPlace++;
                Debug.Log("[G2] Resumed in place after " + lost.ToString("0.0") + " s (attempt " + _resumeAttempts + "): same token, seat " + resumed.Seat
                    + " on '" + _lostMap + "', mirror at tick " + resumed.Match.TickCount + " — no cut, no rebuild");
                _view.ShowBanner(Locale.L("banner.link_recovered"),
                    Locale.L("banner.link_recovered_note", new object[] { MatchView.PrettyBoardName(_lostMap), resumed.Seat + 1, lost.ToString("0") }), 4f);
            }
            else
            {
                // A new seat: the presentation starts clean on the arrived mirror.
                _view.Dispose();
                _view = new MatchView(new[] { resumed }, null, transform, new[] { FirstBindings },
                    showHiddenTraps, ScaleTrial.BodyScale(bodyScale), null);
                ResumesAsNewSeat++;
                string boardName = resumed.Transport.Setup != null ? MatchView.PrettyBoardName(resumed.Transport.Setup.MapName) : "?";
                Debug.Log("[G2] Back after " + lost.ToString("0.0") + " s (attempt " + _resumeAttempts + ") but seated afresh: "
                    + (sameToken ? "same token" : "new token") + ", seat " + resumed.Seat + " on '" + (resumed.Transport.Setup != null ? resumed.Transport.Setup.MapName : "?")
                    + "' (was seat " + _lostSeat + " on '" + _lostMap + "') — rebuilt as a new join");
                _view.ShowBanner(
                    Locale.L("banner.seated_again", new object[] { boardName }),
                    Locale.L(sameToken ? "banner.seated_again_same" : "banner.seated_again_new", new object[] { resumed.Seat + 1 }),
                    5f);
            }
        }

        /// <summary>
        /// The recovery landed in the collection room without a seat.
        /// </summary>
        private void FinishResumeIntoLobby()
        {
            // The view is kept and told to switch to the lobby with the recovered client; this
            // counts as one ResumesIntoLobby.
            MatchClient resumed = _resuming;
            _resuming = null;
            _link = LinkPhase.Fine;
            float lost = Time.unscaledTime - _linkLostAt;
            _view.ResumeIntoLobby(resumed);
            ResumesIntoLobby++;
            Debug.Log("[G2] Resumed into the collection room after " + lost.ToString("0.0") + " s (attempt " + _resumeAttempts + "): "
                + (resumed.ResumeToken == _lostToken ? "same token" : "new token") + ", no seat until Enter the world");
            _view.ShowBanner(Locale.L("banner.link_recovered"),
                Locale.L("banner.back_in_room", new object[] { lost.ToString("0") }), 4f);
        }

        /// <summary>No seat came back in time: in the world the failure goes to the menu, otherwise back to single-player.</summary>
        private void GiveUpResume()
        {
            Debug.LogWarning("[G2] No seat back after " + ResumeGiveUpSeconds + " s (" + _resumeAttempts + " attempts" + (_lastResumeFailure != null ? ", last: " + _lastResumeFailure : "")
                + ") — back to single-player");
            // In world mode, the board is torn down and ConnectFailed gets the last failure, or
            // "link lost" when none was recorded. Otherwise the session drops to offline practice
            // and a banner reports the attempts.
            string reason = _lastResumeFailure;
            int attempts = _resumeAttempts;
            _link = LinkPhase.Fine;
            if (InWorld)
            {
                TearDown();
                ConnectFailed(reason ?? "link lost");
                return;
            }
            online = false;
            // Clearing the wait time means a later connect starts a new wait count.
            _waitingSince = 0f;
            Reload();
            _view?.ShowBanner(Locale.L("banner.link_lost"), Locale.L("banner.link_lost_note", new object[] { ResumeGiveUpSeconds, attempts,
                reason != null ? Locale.L("banner.last_attempt", new object[] { reason }) : "" }), 8f);
        }

        private void SetUpMenus()
        {
            // Creation may fail, in which case no buttons are wired and _menu stays null, so
            // UpdateMenus never runs.
            _menu = MenuBinder.Create(transform);
            if (_menu == null) return;
            _menu.SetPauseNote(Locale.L(InWorld ? "pause.world_note" : "pause.practice_note"));
            UiNodes.OnClick(_menu.PauseSettings, new Action(OpenSettings));
            // Help's back action returns to the pause page; the debug text is passed as a
            // function, so it is built at open time for the current view.
            UiNodes.OnClick(_menu.PauseHelp, new Action(() => _menu.OpenHelp(HelpScene, new Action(ShowPause), false, new Func<string>(DebugHelpText))));
            UiNodes.OnClick(_menu.PracticeBack, new Action(ShowPause));
            // Picking a practice level hides the menu and generates that level at epoch 0.
            _menu.SetLevels(MenuBinder.PracticeLabels(World), new Action<int>(i =>
            {
                _menu.Show(null, true);
                LoadLevel(i, 0);
            }));
            // The title exits all call LeaveGame first, so the view, clients and input suppression
            // are cleared before LaunchIntent.ToTitle.
            UiNodes.OnClick(_menu.PauseToTitle, new Action(() =>
            {
                LeaveGame();
                LaunchIntent.ToTitle(null, false);
            }));
            UiNodes.OnClick(_menu.ConnectingCancel, new Action(() =>
            {
                LeaveGame();
                LaunchIntent.ToTitle(null, false);
            }));
            UiNodes.OnClick(_menu.FailedRetry, new Action(ConnectOnline));
            UiNodes.OnClick(_menu.FailedBack, new Action(() =>
            {
                LeaveGame();
                LaunchIntent.ToTitle(null, false);
            }));
        }

        private void ShowPause()
        {
            _menu.Show("Pause", true);
        }

        private MenuBinder.HelpScene HelpScene
        {
            get
            {
                // The collection room and bare lobby use the room page; otherwise no host means
                // the world page, and a host means practice.
                if (_view != null && (_view.InCollectionRoom || _view.InBareLobby)) return MenuBinder.HelpScene.Room;
                return _host == null ? MenuBinder.HelpScene.World : MenuBinder.HelpScene.Practice;
            }
        }

        private string DebugHelpText()
        {
            if (_view == null) return null;
            if (_view.InCollectionRoom || _view.InBareLobby) return Locale.L("help.debug.room");
            // The key list depends on whether this is an online mirror (no host) or a local
            // practice host.
            return HudBinder.DebugKeys(_view.Match, _view, _host == null);
        }

        /// <summary>Tab held shows the help page; letting go closes it.</summary>
        private void UpdateHelpHold()
        {
            // Uses the main menu when there is one, otherwise the help-only menu. While Tab-held
            // help is open, letting go closes it, and the help-only menu is refreshed each frame.
            var keyboard = Keyboard.current;
            bool held = keyboard != null && keyboard.tabKey.isPressed;
            MenuBinder menu = _menu ?? _helpMenu;
            if (menu != null && menu.Current == "Help" && menu.HelpHeld)
            {
                if (!held)
                {
                    menu.CloseHelp();
                    return;
                }
                if (menu == _helpMenu) menu.Refresh();
                return;
            }
            // Help opens only on the frame Tab goes down, with a view present, the main menu
            // hidden and no social or showcase panel open or pending.
            if (!held || !keyboard.tabKey.wasPressedThisFrame || _view == null || (_menu != null && _menu.Visible)) return;
            if (_socialPanel != null || _socialWanted || _showcasePanel != null || _showcaseWanted) return;
            if (menu == null) menu = _helpMenu = MenuBinder.Create(transform);
            if (menu == null) return;
            // Held help's back action hides the menu; the true argument marks it as held, which
            // UpdateMenus uses to keep input live.
            menu.OpenHelp(HelpScene, new Action(() => menu.Show(null, true)), true, new Func<string>(DebugHelpText));
        }

        /// <summary>The showcase panel (null while closed).</summary>
        public ShowcaseBinder ShowcasePanel => _showcasePanel;

        /// <summary>
        /// The seat asks for its showcase: from the collection room the case opens at once; from a
        /// board the seat leaves to the lobby first and the case opens when it gets there.
        /// </summary>
        public void OpenShowcase()
        {
            _menu?.Show(null, true);
            // Only an online client can open the showcase. From a board, the seat is left and the
            // request waits for UpdateShowcase to see the lobby, with RoomWanted cleared until
            // UpdateSocial sets it back.
            var client = _view != null && _host == null ? _view.Client : null;
            if (client == null) return;
            if (client.InPlay)
            {
                _showcaseBackToWorld = true;
                _showcaseWanted = true;
                _view.RoomWanted = false;
                Debug.Log("[G2] To the showcase: leaving seat " + client.Seat + " on '" + client.Match.Map.Name + "' (the bag is banked)");
                client.LeaveToMenu();
                return;
            }
            if (client.InLobby)
            {
                _showcaseBackToWorld = false;
                ShowShowcasePanel(null);
            }
        }

        /// <summary>
        /// The controller reads the client through a lambda, so it always sees the view's current
        /// client. If the panel cannot be created the controller is dropped too. An author name
        /// opens that author's page; otherwise the home page opens with the default kind.
        /// </summary>
        private void ShowShowcasePanel(string author = null)
        {
            if (_showcasePanel != null) return;
            _showcaseController = new ShowcaseController(() => _view != null ? _view.Client : null);
            _showcasePanel = ShowcaseBinder.Create(transform, _showcaseController);
            if (_showcasePanel == null)
            {
                _showcaseController = null;
                return;
            }
            _showcaseController.Closed = new Action(CloseShowcase);
            if (author != null)
            {
                _showcaseController.OpenAuthorDirect(author);
                return;
            }
            _showcaseController.OpenHome(default(WorkKind));
        }

        /// <summary>Carried while the seat leaves a board for the showcase; consumed when it stands in the lobby.</summary>
        private bool _showcaseWanted;

        /// <summary>The showcase was opened from a board: closing it goes back into the world.</summary>
        private bool _showcaseBackToWorld;

        /// <summary>The showcase was opened from the social panel: closing it goes back there.</summary>
        private bool _showcaseFromSocial;

        private ShowcaseController _showcaseController;
        private ShowcaseBinder _showcasePanel;

        /// <summary>
        /// Closing returns to the social panel when it was opened from there. If it was opened from
        /// a board, ToggleCollectionRoom sends the lobby client back toward the world.
        /// </summary>
        public void CloseShowcase()
        {
            DropShowcasePanel();
            if (_showcaseFromSocial)
            {
                _showcaseFromSocial = false;
                ShowSocialPanel();
                return;
            }
            if (_showcaseBackToWorld)
                ToggleCollectionRoom();
        }

        /// <summary>
        /// The social panel's return target carries over to the showcase, so closing the showcase
        /// and then the social panel still ends back in the world.
        /// </summary>
        private void OpenPlayerPanel(string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            bool backToWorld = _socialBackToWorld;
            DropSocialPanel();
            _showcaseFromSocial = true;
            _showcaseBackToWorld = backToWorld;
            ShowShowcasePanel(name);
        }

        private void DropShowcasePanel()
        {
            // Clears the pending request too, so a closed showcase is not reopened when the client
            // later reaches the lobby.
            _showcasePanel?.Destroy();
            _showcasePanel = null;
            _showcaseController = null;
            _showcaseWanted = false;
        }

        private void UpdateShowcase()
        {
            var client = _view != null ? _view.Client : null;
            // Drops the panel when there is no client, or when the client is out of the lobby
            // while the panel is open or the transport is not Joined. A pending request therefore
            // survives while a Joined client is leaving its seat.
            if (client == null || (!client.InLobby && (_showcasePanel != null || client.Transport.State != TransportState.Joined)))
            {
                if (_showcasePanel != null || _showcaseWanted) DropShowcasePanel();
                return;
            }
            if (_showcaseWanted && client.InLobby)
            {
                _showcaseWanted = false;
                ShowShowcasePanel(null);
            }
        }

        /// <summary>The leaderboards and friends panel (null while closed).</summary>
        public SocialBinder SocialPanel => _socialPanel;

        public void OpenSocial()
        {
            _menu?.Show(null, true);
            // Mirrors OpenShowcase: only online, and from a board the seat is left first and the
            // panel opens from UpdateSocial once the client stands in the lobby.
            var client = _view != null && _host == null ? _view.Client : null;
            if (client == null) return;
            if (client.InPlay)
            {
                _socialBackToWorld = true;
                _socialWanted = true;
                _view.RoomWanted = false;
                Debug.Log("[G2] To leaderboards and friends: leaving seat " + client.Seat + " on '" + client.Match.Map.Name + "' (the bag is banked)");
                client.LeaveToMenu();
                return;
            }
            if (client.InLobby)
            {
                _socialBackToWorld = false;
                ShowSocialPanel();
            }
        }

        private void ShowSocialPanel()
        {
            if (_socialPanel != null) return;
            // Unlike the showcase, the social controller is kept between openings and only its
            // panel is rebuilt. SetBackdrop is told whether the panel was opened from a board.
            if (_socialController == null)
                _socialController = new SocialController(() => _view != null ? _view.Client : null);
            _socialPanel = SocialBinder.Create(transform, _socialController);
            if (_socialPanel == null) return;
            _socialPanel.Back = new Action(CloseSocial);
            _socialPanel.NameClicked = new Action<string>(OpenPlayerPanel);
            _socialPanel.SetBackdrop(_socialBackToWorld);
            _socialController.Open(SocialController.Page.Board);
        }

        public void CloseSocial()
        {
            // When opened from a board, closing goes through ToggleCollectionRoom, which asks the
            // lobby client to enter the world.
            DropSocialPanel();
            if (_socialBackToWorld)
                ToggleCollectionRoom();
        }

        private void DropSocialPanel()
        {
            _socialPanel?.Dispose();
            _socialPanel = null;
            _socialWanted = false;
        }

        private void UpdateSocial()
        {
            var client = _view != null ? _view.Client : null;
            // With nothing open or pending, RoomWanted is restored whenever the client is absent
            // or out of the lobby; OpenSocial and OpenShowcase clear it while they wait.
            if (_view != null && !_view.RoomWanted && _socialPanel == null && !_socialWanted && _showcasePanel == null && !_showcaseWanted)
            {
                if (client == null || !client.InLobby) _view.RoomWanted = true;
            }
            // The same drop-and-open rules as UpdateShowcase, applied to the social panel.
            if (client == null || (!client.InLobby && (_socialPanel != null || client.Transport.State != TransportState.Joined)))
            {
                if (_socialPanel != null || _socialWanted) DropSocialPanel();
                return;
            }
            if (_socialWanted && client.InLobby)
            {
                _socialWanted = false;
                ShowSocialPanel();
            }
        }

        private void OpenSettings()
        {
            _menu.OpenSettings(InWorld, new Action(ShowPause));
        }

        private void LeaveGame()
        {
            // Setting online to false stops Update from auto-connecting again, and unsuppressing
            // input leaves the keyboard free for whatever comes next.
            TearDown();
            online = false;
            LocalInput.Suppressed = false;
        }

        private void UpdateMenus()
        {
            _menu.Refresh();
            // Escape is read once per frame. An open or pending side panel is offered it first,
            // and while one is present game input stays suppressed and the menu logic below is
            // skipped.
            bool escape = LocalInput.PressedAlways(Key.Escape);
            UpdateSocial();
            UpdateShowcase();
            if (_socialPanel != null || _socialWanted || _showcasePanel != null || _showcaseWanted)
            {
                if (escape && _socialPanel != null) _socialPanel.Escape();
                else if (escape && _showcasePanel != null) _showcasePanel.Escape();
                LocalInput.Suppressed = true;
                return;
            }
            if (_view == null)
            {
                bool joined = _connecting != null && _connecting.Match != null;
                // Without a view, an online session that has neither failed nor joined keeps the
                // connecting panel up, unless Settings is open.
                if (online && !_failed && !joined && _menu.Current != "Settings") _menu.ShowConnecting(null, null);
                // Escape on the connecting or failure panel leaves for the title, but not while
                // the kicked question is showing.
                if (escape && !Kicked && (_menu.Current == "Connecting" || _menu.Current == "Failed"))
                {
                    LeaveGame();
                    LaunchIntent.ToTitle(null, false);
                    return;
                }
            }
            else
            {
                // The pending room ends once the view is in the collection room or after 10
                // seconds, so the connecting panel cannot stay forever.
                if (_roomPending && (_view.InCollectionRoom || Time.unscaledTime - _roomAskedAt > 10f))
                    _roomPending = false;
                if (_roomPending && _menu.Current != "Connecting")
                    _menu.ShowConnecting(null, null);
                else if (!_roomPending && (_menu.Current == "Connecting" || _menu.Current == "Failed"))
                    _menu.Show(null, true);
                // On the first frame in the world, help opens once if the player has never seen
                // it.
                if (InWorld && !_helpChecked)
                {
                    _helpChecked = true;
                    if (!GameSettings.HelpSeen)
                        _menu.OpenHelp(MenuBinder.HelpScene.World, new Action(() => _menu.Show(null, true)), false, new Func<string>(DebugHelpText));
                }
                if (escape && !Kicked)
                {
                    // If the menu does not consume Escape itself, the practice page goes back to
                    // pause and any other page hides. With the menu hidden, Escape opens pause
                    // unless the room controller has a selection.
                    if (_menu.Visible)
                    {
                        if (!_menu.Escape())
                        {
                            if (_menu.Current == "Practice") ShowPause();
                            else _menu.Show(null, true);
                        }
                    }
                    else if (_view.RoomController == null || !_view.RoomController.Selected.HasValue)
                        ShowPause();
                }
            }
            // Game input is suppressed while the menu is visible, except during Tab-held help.
            LocalInput.Suppressed = _menu.Visible && !_menu.HelpHeld;
        }

        /// <summary>
        /// Built by LoadLevel and called again by RefreshLevelLabel whenever the locale revision
        /// changes, so the label follows a language switch.
        /// </summary>
        private System.Func<string> _levelLabel;

        /// <summary>
        /// Entering the world failed: a kick or a refused name goes back to the title with its
        /// line; anything else shows the menu's failure panel.
        /// </summary>
        private void ConnectFailed(string reason)
        {
            // Clearing the Enter timestamp stops the first-frame timing log from firing on a later
            // join.
            LaunchIntent.EnterClickedAt = 0f;
            Debug.Log("[G2] Could not enter the world: " + (reason ?? ""));
            reason = reason ?? "";
            // The checks run in order: kick, refused name, name already in the world, then the
            // generic failure panel. The first three never show the failure panel.
            if (reason == "kicked:elsewhere")
            {
                SignedInElsewhere();
                return;
            }
            if (PlayerNames.TryParseReject(reason, out var rejectCode))
            {
                LeaveGame();
                LaunchIntent.ToTitle(AccountKeyStore.RejectText(rejectCode, playerName), false);
                return;
            }
            if (reason.Contains("already in the world"))
            {
                LeaveGame();
                LaunchIntent.ToTitle(MenuBinder.NameErrorText("in_use"), false);
                return;
            }
            // _failed stops Update's auto-retry and UpdateMenus' connecting panel until
            // ConnectOnline clears it.
            _failed = true;
            if (_menu != null)
            {
                // A protocol mismatch gets its own text and passes false where the generic failure
                // passes true.
                if (reason.Contains("protocol version"))
                    _menu.ShowFailed(Locale.L("connect.version_title"), Locale.L("connect.version_detail"), false);
                else
                    _menu.ShowFailed(Locale.L("connect.failed_title"), Locale.L("connect.failed_detail"), true);
            }
        }

        private MenuBinder _menu;

        /// <summary>The network menu (null offline).</summary>
        public MenuBinder Menu => _menu;

        private bool InWorld => LaunchIntent.FromTitle && LaunchIntent.Mode == LaunchMode.World;

        /// <summary>Coming from the main menu, the connection opens on the collection room without a seat.</summary>
        public bool RoomFromLobby { get; private set; }

        /// <summary>Game rule: seconds before practice restarts a finished round.</summary>
        public const int PracticeNextRoundSeconds = 5;
        private const float ScaleBannerSeconds = 2f;

        private const float RetrySeconds = 2f;
        private float _nextRetry;
        /// <summary>
        /// Unscaled time the current wait began; 0 means no wait is being timed. The logs and the
        /// OnGUI text report the seconds since then.
        /// </summary>
        private float _waitingSince;
        private bool _failed;
        private void StartConnecting()
        {
            // Set only when no client exists and no wait is already being timed, so retries keep
            // the first start time.
            if (_connecting == null && _waitingSince <= 0f) _waitingSince = Time.unscaledTime;
            _connectingEntered = false;
            // In world mode, a link already opened before this scene is taken over. It is disposed
            // when a room was requested, so the fresh connection below carries the room flag.
            var pending = InWorld ? LaunchIntent.TakeLink() : null;
            if (pending != null && RoomFromLobby) { pending.Dispose(); pending = null; }
            if (pending != null)
            {
                _connecting = pending;
                return;
            }
            _connecting = new MatchClient(new WebSocketTransport(serverUrl), 3);
            _connecting.Body = BodyArchetypes.Sanitize(DyeStore.LocalBody);
            AccountKeyStore.Prepare(_connecting, playerName, serverUrl);
            _connecting.Connect(playerName, null, RoomFromLobby);
        }

        /// <summary>
        /// The collection room's scene backdrop: the first P0 map with one vacant seat.
        /// </summary>
        private Match RoomBackdrop()
        {
            // Builds a throwaway local host on the first fixed map, with one vacant nameless seat
            // and default rules, and returns only its Match; the host itself is not kept.
            var text = Resources.Load<TextAsset>(mapResources[0]);
            var seats = new List<PlayerSetup>
            {
                new PlayerSetup { Name = "", Vacant = true }
            };
            return new MatchHost(new MatchSetup { MapName = "room_backdrop", MapText = text.text, Rules = RuleSet.Default, Seats = seats }).Match;
        }

        /// <summary>Back to the single-player mode; the boards are rebuilt before the next frame renders.</summary>
        public void Disconnect()
        {
            // Reload's LoadMapText tears down the online view and clients before building the
            // practice board.
            online = false;
            Reload();
        }

        private void SignedInElsewhere()
        {
            // Marks the link as kicked and the session as failed, which stops both resume and
            // auto-retry. Without a menu nothing more happens.
            _link = LinkPhase.Kicked;
            _failed = true;
            Debug.Log("[G2] Signed in elsewhere (kicked:elsewhere) — not reconnecting");
            if (_view != null)
            {
                _view.LinkNote = Locale.L("kicked.title");
                _view.LinkNoteSub = null;
            }
            if (_menu == null) return;
            DropSocialPanel();
            Kicked = true;
            _menu.Ask(Locale.L("kicked.title"), Locale.L("kicked.body", new object[] { playerName }),
                Locale.L("kicked.again"), Locale.L("kicked.switch"), Locale.L("kicked.quit"),
                new Action<int>(choice =>
                {
                    // Choice 0 connects again, 1 leaves for the title with true, and anything else
                    // leaves and quits.
                    Kicked = false;
                    if (choice == 0)
                    {
                        ConnectOnline();
                    }
                    else if (choice == 1)
                    {
                        LeaveGame();
                        LaunchIntent.ToTitle(null, true);
                    }
                    else
                    {
                        LeaveGame();
                        LaunchIntent.Quit();
                    }
                }));
        }

        /// <summary>True while the panel offers "Sign in again" after another device took the name.</summary>
        public bool Kicked { get; private set; }

        private void ReadLaunchIntent()
        {
            // The profile is activated before any other setting is read. A direct scene launch
            // stops here and keeps its serialized values.
            Profiles.Activate(LaunchIntent.FromTitle && GameSettings.HasName ? GameSettings.PlayerName : playerName);
            if (!LaunchIntent.FromTitle) return;
            GameSettings.Apply();
            musicVolume = GameSettings.MusicVolume;
            _muted = GameSettings.Muted;
            localPlayers = 1;
            // World mode goes online with the configured server and saved name. Practice clamps
            // the level to 0..14 and starts at epoch 0. Any other mode keeps the serialized level
            // and connection settings.
            if (LaunchIntent.Mode == LaunchMode.World)
            {
                online = true;
                serverUrl = ServerConfig.Url;
                playerName = GameSettings.PlayerName;
                return;
            }
            if (LaunchIntent.Mode == LaunchMode.Practice)
            {
                online = false;
                level = Mathf.Clamp(LaunchIntent.Level, 0, 14);
                epoch = 0;
            }
        }

        /// <summary>
        /// A direct scene launch names the local seat "Blue", not playerName.
        /// </summary>
        private string LocalSeatName => LaunchIntent.FromTitle && GameSettings.HasName ? GameSettings.PlayerName : "Blue";

        /// <summary>
        /// A single local player from the title gets both WASD and arrows; otherwise WASD only,
        /// leaving the arrows for a second seat.
        /// </summary>
        private KeyBindings FirstBindings => LaunchIntent.FromTitle && localPlayers == 1 ? KeyBindings.WasdAndArrows : KeyBindings.Wasd;

        private bool Practising => LaunchIntent.FromTitle && LaunchIntent.Mode == LaunchMode.Practice;

        public HudBinder Hud => _hud;

        public MusicPlayer Music => _music;

        public bool Muted
        {
            get { return _muted; }
            set
            {
                // From the title, ApplyAudio reads Muted back from GameSettings on every call, so
                // the value must be written there to stick.
                _muted = value;
                if (LaunchIntent.FromTitle) GameSettings.Muted = value;
                ApplyAudio();
            }
        }

        private void ApplyAudio()
        {
            // Runs every frame from LateUpdate and on joining, and re-reading GameSettings each
            // time picks up changes made in the settings page.
            if (LaunchIntent.FromTitle)
            {
                musicVolume = GameSettings.MusicVolume;
                _muted = GameSettings.Muted;
            }
            if (_view != null) _view.Muted = _muted;
            WeatherRig.MusicVolume = musicVolume;
            if (_music == null) return;
            _music.Volume = musicVolume;
            _music.Muted = _muted;
            // Weather ducking applies only while a board view exists; the track and clip come from
            // the view.
            _music.Duck = _view != null ? WeatherRig.MusicDuck : 1f;
            if (_view != null) _music.Play(_view.MusicTrack, _view.MusicClip);
        }

        private void LateUpdate()
        {
            ApplyAudio();
            // With no view, the collection panel is disposed and toasts go back to the top inset.
            if (_view == null)
            {
                DisposeCollectionPanel();
                Toast.TopInset = ToastTopDefault;
                return;
            }
            _view.DrawDebug = _debugHud;
            CacheAchievements();
            RefreshLevelLabel();
            // The collection room and bare lobby hide the uGUI HUD and reset the match toasts, so
            // a later board starts with none pending.
            bool inRoom = _view.InCollectionRoom || _view.InBareLobby;
            if (_hud != null)
            {
                _hud.SetVisible(!inRoom);
                if (!inRoom) _hud.Apply(_view.Hud, _view);
            }
            Toast.TopInset = inRoom ? ToastTopDefault : ToastTopMatch;
            if (inRoom) _matchToasts.Reset();
            else _matchToasts.Observe(_view.Hud, _view.BoardsBuilt, _view);
            var room = _view.RoomController;
            // The panel is rebuilt when the room controller is replaced, because a panel stays
            // bound to the controller it was created with.
            if (room == null || (_collectionPanel != null && _collectionPanel.Controller != room))
                DisposeCollectionPanel();
            if (room != null && _collectionPanel == null && uguiHud && !_collectionPanelMissing)
            {
                var library = VisualLibrary.LoadOrNull();
                _collectionPanel = CollectionBinder.Create(library != null ? library.CollectionPanel : null, transform, room);
                if (_collectionPanel == null)
                {
                    _collectionPanelMissing = true;
                    Debug.Log("[G2] No collection panel prefab in VisualLibrary.CollectionPanel: the room's OnGUI panel stays");
                }
                else if (RoomFromLobby)
                    _collectionPanel.ToLobby = new Action(BackToLobby);
            }
            // The room's own OnGUI panel is drawn when no uGUI panel exists or while the debug HUD
            // is on.
            if (room != null) room.DebugGui = _collectionPanel == null || _debugHud;
            if (_collectionPanel != null) _collectionPanel.Apply(_view.Hud);
            _socialPanel?.Apply();
            _showcasePanel?.Apply();
        }

        private void CacheAchievements()
        {
            var client = _view.Client;
            if (client == null || client.Collection == null) return;
            // Saves the achievements only when the client or its update counter has changed since
            // the last save.
            if (client == _cachedClient && client.CollectionUpdates == _cachedUpdates) return;
            _cachedClient = client;
            _cachedUpdates = client.CollectionUpdates;
            AchievementCache.Save(client.Collection.Achievements);
        }

        public CollectionBinder CollectionPanel => _collectionPanel;

        private void DisposeCollectionPanel()
        {
            _collectionPanel?.Dispose();
            _collectionPanel = null;
        }

        public void ToggleCollectionRoom()
        {
            if (_view == null) return;
            // Practice has no collection room, so only a hint toast appears.
            if (_host != null)
            {
                Toast.Hint(ToastKind.Info, "toast.key.room_offline", Array.Empty<object>());
                return;
            }
            var client = _view.Client;
            // From a board the seat is left. In the lobby, a room that came from the title menu
            // returns to the title, a room controller asks to enter the world, and otherwise the
            // client enters directly. A client in neither state is left alone.
            if (client.InPlay)
            {
                Debug.Log("[G2] To the collection room: leaving seat " + client.Seat + " on '" + client.Match.Map.Name + "' (the bag is banked)");
                client.LeaveToMenu();
                return;
            }
            if (client.InLobby)
            {
                if (RoomFromLobby && _view.InCollectionRoom)
                {
                    BackToLobby();
                    return;
                }
                if (_view.RoomController != null)
                {
                    _view.RoomController.RequestEnterWorld();
                    return;
                }
                client.EnterWorld();
            }
        }

        private void BackToLobby()
        {
            LeaveGame();
            LaunchIntent.ToTitle(null, false);
        }

        private void ApplyGameFeel()
        {
            // Runs every frame, so inspector toggles act live. Box height always follows the
            // current scale trial, and the view's body scale and box height are refreshed after
            // it.
            MatchView.JuiceEnabled = bodyJuice;
            MatchView.HitStopEnabled = hitStop;
            MatchView.FragmentsEnabled = boxFragments;
            MatchView.CracksEnabled = bombCracks;
            MatchView.CentreEnabled = centreJuice;
            MatchView.ShatterEnabled = bodyShatter;
            CameraRig.ShakeEnabled = cameraShake;
            SceneryRig.Enabled = scenery;
            SceneryRig.Frame = sceneryFrame;
            SceneryRig.Far = sceneryFar;
            SceneryRig.Edge = sceneryEdge;
            SceneryRig.Air = sceneryAir;
            SceneryRig.Events = sceneryEvents;
            SceneryNear.Enabled = sceneryNear;
            WeatherRig.Enabled = weather;
            MatchView.BoxHeight = ScaleTrial.Now.Box;
            if (_view == null) return;
            _view.SetBodyScale(ScaleTrial.BodyScale(bodyScale));
            _view.SyncBoxHeight();
        }

        private void ApplyFollowFeel()
        {
            var cam = Camera.main;
            // Acts only on a change of the behind-on-spawn flag: turning it off resets yaw to 0
            // when a camera exists; otherwise the view re-orients behind the local player.
            if (CameraRig.BehindOnSpawn != cameraBehindOnSpawn)
            {
                CameraRig.BehindOnSpawn = cameraBehindOnSpawn;
                if (cam != null && !cameraBehindOnSpawn) CameraRig.SetYaw(cam, 0f);
                else if (_view != null) _view.OrientBehindLocalPlayer();
            }
            float reveal = cameraEdgeReveal ? CameraRig.DefaultEdgeReveal : 0f;
            if (Mathf.Approximately(CameraRig.Damping, followDamping)
                && Mathf.Approximately(CameraRig.DeadZone, followDeadZone)
                && Mathf.Approximately(CameraRig.LookaheadTime, followLookahead)
                && Mathf.Approximately(CameraRig.EdgeSlack, edgeSlack)
                && Mathf.Approximately(CameraRig.ScreenBias, followScreenBias)
                && Mathf.Approximately(CameraRig.EdgeReveal, reveal))
                return;
            CameraRig.Damping = followDamping;
            CameraRig.DeadZone = followDeadZone;
            CameraRig.LookaheadTime = followLookahead;
            CameraRig.EdgeSlack = edgeSlack;
            CameraRig.ScreenBias = followScreenBias;
            CameraRig.EdgeReveal = reveal;
            // The reframe runs only when a camera and a view exist; the new values are kept in the
            // rig either way.
            if (cam != null && _view != null) CameraRig.Reframe(cam);
        }

        public void NextScale()
        {
            if (_view == null) return;
            // The camera is re-applied only when the new trial names a different camera preset;
            // ApplyGameFeel then pushes the trial's body and box sizes to the view.
            ScaleTrial.Next();
            var cam = Camera.main;
            if (cam != null && CameraRig.Current != ScaleTrial.Now.Camera) CameraRig.Apply(cam, ScaleTrial.Now.Camera);
            ApplyGameFeel();
            _view.ShowBanner(ScaleTrial.Describe(bodyScale), null, ScaleBannerSeconds);
        }

        public void Reload()
        {
            // Both paths rebuild through LoadMapText, which tears down the current view first.
            if (level >= 0)
            {
                LoadLevel(level, epoch);
                return;
            }
            LoadMap(mapIndex);
        }

        private void ReloadKeepingBots()
        {
            if (level >= 0)
            {
                // Passing the current bots stops LoadLevel from replacing the count chosen by the
                // 3 or 4 key with the level's fill.
                LoadLevel(level, epoch, bots);
                return;
            }
            LoadMap(mapIndex);
        }

        public void LoadMap(int index)
        {
            // An empty list or a missing resource is logged and the current board stays as it is.
            if (mapResources == null || mapResources.Length == 0)
            {
                Debug.LogError("[G2] No map resources configured.");
                return;
            }
            mapIndex = (index + mapResources.Length) % mapResources.Length;
            var text = Resources.Load<TextAsset>(mapResources[mapIndex]);
            if (text == null)
            {
                Debug.LogError("[G2] Map resource not found: " + mapResources[mapIndex]);
                return;
            }
            level = -1;
            // Restores the chosen count that a generated level may have replaced with its fill.
            // The board name is the path's last part, for example "Maps/p0_map_02" gives
            // "p0_map_02".
            if (_chosenBots >= 0) bots = _chosenBots;
            LoadMapText(text.text, Path.GetFileName(mapResources[mapIndex]));
        }

        public void LoadLevel(int levelIndex, int epochIndex)
        {
            LoadLevel(levelIndex, epochIndex, -1);
        }

        public void LoadLevel(int levelIndex, int epochIndex, int botCount)
        {
            var world = World;
            // Normalised the same way as CardOfLevel, so L and K wrap between 14 and 0.
            levelIndex = (levelIndex % 15 + 15) % 15;
            epochIndex = Mathf.Max(0, epochIndex);
            LevelSpec spec = world.Levels[levelIndex];
            Card card = CardOfLevel(levelIndex);
            GeneratedMap generated;
            try
            {
                // A generation failure is logged and returns before any field changes, so the
                // running board stays as it is.
                generated = MapGenerator.Generate(card, epochIndex, world);
            }
            catch (Exception ex)
            {
                Debug.LogError("[G2] Could not generate " + card + " epoch " + epochIndex + ": " + ex.Message);
                return;
            }
            level = levelIndex;
            epoch = epochIndex;
            // An explicit count wins. Otherwise, with bot fill on, the bots fill the level's
            // seats; for example, 4 players and 1 local player give 3 bots. With fill off there
            // are none.
            bots = botCount >= 0 ? botCount : world.BotFill ? Mathf.Max(0, spec.Players - localPlayers) : 0;
            LoadMapText(generated.Text, generated.Map.Name, world.Rules.Clone(), spec);
            // Practice shows a fixed label. Other levels show the name, card and player count,
            // plus the team count when the level has teams.
            if (Practising)
                _levelLabel = () => Locale.L("practice.hud");
            else
                _levelLabel = () => Locale.L("hud.level", new object[] { spec.Name, card, spec.Players })
                    + (spec.Teams > 0 ? " " + Locale.L("hud.level_teams", new object[] { spec.Teams }) : "");
            _levelLabelRevision = -1;
            RefreshLevelLabel();
        }

        private void RefreshLevelLabel()
        {
            // Only boards generated from a level on a local host get a label, and it is rebuilt
            // only when the locale revision has moved on.
            if (_view == null || _levelLabel == null || level < 0 || _host == null || _levelLabelRevision == Locale.Revision) return;
            _levelLabelRevision = Locale.Revision;
            _view.BoardLabel = _levelLabel();
        }

        public void LoadMapText(string mapText, string mapName)
        {
            LoadMapText(mapText, mapName, null, null);
        }

        public void LoadMapText(string mapText, string mapName, RuleSet rules, LevelSpec spec)
        {
            MapDefinition map;
            try
            {
                // A parse failure is logged and returns before TearDown, so the running board
                // survives a bad map.
                map = MapDefinition.Parse(mapText, mapName);
            }
            catch (Exception ex)
            {
                Debug.LogError("[G2] Failed to parse map: " + ex.Message);
                return;
            }
            rules = rules ?? RuleSet.Default;
            // The budget check only logs its verdict; a map that fails it is still played.
            if (!MapAnalyzer.IsWithinBudget(map, rules, out var budget))
                Debug.LogWarning("[G2] Map '" + map.Name + "' would not pass the publish check: " + budget);
            else
                Debug.Log("[G2] Map '" + map.Name + "' publish check: " + budget);

            var seats = new List<PlayerSetup>
            {
                new PlayerSetup { Name = LocalSeatName, Shape = BlastShape.Cross, Body = BodyArchetypes.Sanitize(DyeStore.LocalBody) }
            };
            var bindings = new List<KeyBindings> { FirstBindings };
            if (localPlayers >= 2)
            {
                seats.Add(new PlayerSetup { Name = "Red", Shape = BlastShape.Line });
                bindings.Add(KeyBindings.Arrows);
            }
            // Bots fill the seats left after the local players. For example, with a palette of at
            // least 8 colours, 1 local player and 9 bots requested, 7 bots are seated.
            int botCount = Mathf.Clamp(bots, 0, Mathf.Min(8, Palette.Players.Length) - seats.Count);
            var rng = new System.Random(botSeed);
            var botNames = new List<string>();
            var skills = new List<BotSkill>();
            for (int b = 0; b < botCount; b++)
            {
                // Each name is drawn excluding the seat names and the names drawn so far, so names
                // are not repeated among the seats.
                var taken = new List<string>(botNames);
                foreach (var seat in seats) taken.Add(seat.Name);
                botNames.Add(BotNames.Draw(rng, taken));
                // Levels draw each bot's skill from their spec; fixed maps get perfect bots.
                skills.Add(spec != null ? spec.DrawBotSkill(rng) : BotSkill.Perfect);
                seats.Add(new PlayerSetup { Name = botNames[b], Shape = BlastShape.Presets[b % BlastShape.Presets.Length] });
            }
            if (spec != null && spec.Teams > 0)
            {
                // Teams are dealt round the seats: with 2 teams, seats 0, 1, 2 and 3 get teams 1,
                // 2, 1 and 2.
                for (int s = 0; s < seats.Count; s++) seats[s].Team = s % spec.Teams + 1;
            }

            // Teardown happens only after parsing and seat building have succeeded, and just
            // before the new host is made.
            TearDown();
            online = false;
            var setup = new MatchSetup
            {
                MapName = mapName,
                MapText = mapText,
                Rules = rules,
                Seats = seats,
                Camera = spec != null ? spec.Camera : default(CameraMode)
            };
            _host = new MatchHost(setup);
            for (int b = 0; b < botCount; b++)
            {
                // Bots sit in the last seats: with 5 seats and 3 bots they take seats 2, 3 and 4.
                // Each bot's seed is botSeed offset by seat times 7919.
                int seat = seats.Count - botCount + b;
                _host.SetBot(seat, new SimpleBot(_host.Match, seat, botSeed + seat * 7919, skills[b]));
            }
            var clients = new MatchClient[bindings.Count];
            for (int c = 0; c < clients.Length; c++)
            {
                // There is one local client per binding, so one per local seat, named after that
                // seat. Pumping without a limit brings each one fully up to the host's state
                // before the view is built.
                clients[c] = new MatchClient(new LocalTransport(_host), 0);
                clients[c].Connect(seats[c].Name);
                clients[c].Pump(int.MaxValue);
            }
            _view = new MatchView(clients, _host, transform, bindings.ToArray(), showHiddenTraps, ScaleTrial.BodyScale(bodyScale), null);
        }

        private void TearDown()
        {
            // Drops the social panel but not the showcase panel, which UpdateShowcase drops once
            // it finds no client.
            DropSocialPanel();
            _view?.Dispose();
            _view = null;
            _connecting?.Dispose();
            _connecting = null;
            _resuming?.Dispose();
            _resuming = null;
            _link = LinkPhase.Fine;
            _host = null;
            if (_hud != null) _hud.SetVisible(false);
        }

        /// <summary>Online path: the boards follow the server's frames.</summary>
        public void ConnectOnline()
        {
            TearDown();
            online = true;
            _failed = false;
            _nextRetry = 0f;
            // The local-server event fires only for a local URL outside the title flow.
            if (IsLocalUrl(serverUrl) && !LaunchIntent.FromTitle)
                LocalServerWanted?.Invoke(serverUrl);
            StartConnecting();
        }

        /// <summary>
        /// Raised with the server URL when an online session outside the title flow aims at a
        /// server on this machine.
        /// </summary>
        public static event Action<string> LocalServerWanted;

        private static bool IsLocalUrl(string url)
            => url != null && (url.Contains("127.0.0.1") || url.Contains("localhost"));

        enum LinkPhase { Fine, Resuming, Replaced, Kicked }

        private void Update()
        {
            if (_menu != null) UpdateMenus();
            UpdateHelpHold();
            // With no view, Update only works on connecting. It tries a new join when due, pumps a
            // pending one, and turns it into a view or a failure.
            if (_view == null)
            {
                if (_connecting == null)
                {
                    if (DebugKey(Key.O))
                    {
                        online = false;
                        _waitingSince = 0f;
                        Reload();
                        return;
                    }
                    // Auto-retry needs online on, no failure, and the retry time reached.
                    if (online && !_failed && Time.unscaledTime >= _nextRetry) StartConnecting();
                }
                else
                {
                    // The initial join catches up with a budget of 1200 ticks a frame.
                    _connecting.Pump(1200);
                    // Once the mirror has a match, a one-seat view is built without a host. It is
                    // set up and stepped in the same frame, and the HUD is applied, laid out with
                    // ForceUpdateCanvases and applied again before the camera settles.
                    if (_connecting.Match != null)
                    {
                        Debug.Log("[G2] Joined seat " + _connecting.Seat + " at server tick " + _connecting.Transport.TickCountAtJoin
                            + " on '" + _connecting.Match.Map.Name + "'" + (_waitingSince > 0f ? " after " + Mathf.RoundToInt(Time.unscaledTime - _waitingSince) + " s" : ""));
                        _waitingSince = 0f;
                        _view = new MatchView(new[] { _connecting }, null, transform, new[] { FirstBindings },
                            showHiddenTraps, ScaleTrial.BodyScale(bodyScale), null);
                        _connecting = null;
                        if (LaunchIntent.EnterClickedAt > 0f)
                        {
                            Debug.Log("[G2] World: first frame " + (Time.realtimeSinceStartup - LaunchIntent.EnterClickedAt).ToString("0.00") + " s after Enter the world");
                            LaunchIntent.EnterClickedAt = 0f;
                        }
                        ApplyFollowFeel();
                        ApplyAudio();
                        ApplyGameFeel();
                        _view.Update(Time.deltaTime);
                        if (_hud != null && !_view.InCollectionRoom && !_view.InBareLobby)
                        {
                            _hud.SetVisible(true);
                            _hud.Apply(_view.Hud, _view);
                            Canvas.ForceUpdateCanvases();
                            _hud.Apply(_view.Hud, _view);
                            CameraRig.Settle(Camera.main);
                        }
                        return;
                    }
                    else if (_connecting.InLobby && RoomFromLobby)
                    {
                        Debug.Log("[G2] Collection room from the main menu: in the lobby without a seat"
                            + (_waitingSince > 0f ? " after " + Mathf.RoundToInt(Time.unscaledTime - _waitingSince) + " s" : ""));
                        _waitingSince = 0f;
                        _view = new MatchView(new[] { _connecting }, null, transform, new[] { FirstBindings },
                            showHiddenTraps, ScaleTrial.BodyScale(bodyScale), RoomBackdrop());
                        _connecting = null;
                        _roomPending = true;
                        _roomAskedAt = Time.unscaledTime;
                        ApplyAudio();
                        _view.Update(Time.deltaTime);
                        return;
                    }
                    else if (_connecting.InLobby)
                    {
                        if (!_connectingEntered)
                        {
                            _connectingEntered = true;
                            Debug.Log("[G2] Took over a session in the lobby: entering the world");
                            _connecting.EnterWorld();
                        }
                    }
                    else if (InWorld && (_connecting.Transport.State == TransportState.Closed || _connecting.Transport.State == TransportState.Rejected))
                    {
                        string reason = _connecting.Transport.CloseReason;
                        _connecting.Dispose();
                        _connecting = null;
                        ConnectFailed(reason);
                        return;
                    }
                    else if (_connecting.Transport.State == TransportState.Closed || _connecting.Transport.State == TransportState.Rejected)
                    {
                        bool closed = _connecting.Transport.State == TransportState.Closed;
                        if (!closed) Debug.LogWarning("[G2] Could not join: " + (_connecting.Transport.State + " " + _connecting.Transport.CloseReason));
                        _connecting.Dispose();
                        _connecting = null;
                        _nextRetry = Time.unscaledTime + RetrySeconds;
                        if (!closed) { online = false; _waitingSince = 0f; }
                    }
                }
                // The O key abandons a pending join; Reload's teardown disposes the pending
                // client.
                if (_connecting != null && DebugKey(Key.O))
                {
                    online = false;
                    _waitingSince = 0f;
                    Reload();
                }
                return;
            }

            if (DebugKey(Key.O))
            {
                // O swaps modes: practice goes online, and online drops back to a practice board.
                if (_host != null) ConnectOnline(); else Disconnect();
                return;
            }
            if (_host == null)
            {
                WatchLink();
                // WatchLink can tear the view down when a resume gives up in world mode, so the
                // view is checked again.
                if (_view == null) return;
            }

            if (LocalInput.Pressed(Key.I)) ToggleCollectionRoom();

            // The debug keys that change rules or the board act only on a local host, since an
            // online mirror follows the server.
            bool modelLocal = _host != null;
            if (DebugKey(Key.R) && modelLocal) _view.RequestRestart();
            if (DebugKey(Key.N) && modelLocal) LoadMap(mapIndex + 1);
            if (DebugKey(Key.H))
            {
                showHiddenTraps = !showHiddenTraps;
                _view.ShowHiddenTraps = showHiddenTraps;
            }

            if (DebugKey(Key.X) && modelLocal)
                _view.DebugSetShape(0, BlastShape.Next(_host.Match.Players[0].Shape));
            if (DebugKey(Key.F) && modelLocal)
            {
                var r = _host.Match.Rules;
                // Cycles the shape assignment through its four values and restarts the round so
                // the change takes effect.
                r.Shapes = (ShapeAssignment)(((int)r.Shapes + 1) % 4);
                _view.RequestRestart();
            }

            if (DebugKey(Key.T) && modelLocal) _host.Match.Rules.StruggleEnabled = !_host.Match.Rules.StruggleEnabled;
            if (LocalInput.Pressed(Key.M)) Muted = !Muted;
            if (DebugKey(Key.P) && modelLocal) _host.Match.Rules.ProximityHintEnabled = !_host.Match.Rules.ProximityHintEnabled;
            if (DebugKey(Key.G) && modelLocal)
            {
                var r = _host.Match.Rules;
                // Trap rearm toggles between off (0) and 6 seconds.
                r.TrapRearmSeconds = r.TrapRearmSeconds > 0f ? 0f : 6f;
            }
            if (DebugKey(Key.Digit2) && modelLocal)
            {
                localPlayers = localPlayers == 1 ? 2 : 1;
                Reload();
            }
            if (DebugKey(Key.Digit3) && modelLocal)
            {
                // Toggles between no bots and enough to fill four seats; the 4 key asks for nine
                // seats, which LoadMapText clamps to the free seats.
                bots = _chosenBots = bots > 0 ? 0 : 4 - localPlayers;
                ReloadKeepingBots();
            }
            if (DebugKey(Key.Digit4) && modelLocal)
            {
                bots = _chosenBots = bots > 0 ? 0 : 9 - localPlayers;
                ReloadKeepingBots();
            }
            if (DebugKey(Key.L) && modelLocal) LoadLevel(level + 1, epoch);
            // From a fixed map (level -1), K goes to level 14 and L goes to level 0.
            if (DebugKey(Key.K) && modelLocal) LoadLevel(level < 0 ? 14 : level - 1, epoch);
            if (DebugKey(Key.V))
            {
                var cam = Camera.main;
                if (cam != null) CameraRig.Next(cam);
            }
            if (DebugKey(Key.F3)) NextScale();
            if (DebugKey(Key.F4))
            {
                cameraEdgeReveal = !cameraEdgeReveal;
                _view.ShowBanner(Locale.L("camera.reveal", new object[] {
                    1f.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
                    Locale.L(cameraEdgeReveal ? "common.on" : "common.off") }), null, 2f);
            }
            if (DebugKey(Key.F5))
            {
                WeatherRig.ForceNext();
                _view.ShowBanner(Locale.L("weather.forced", new object[] { WeatherRig.NameOf(WeatherRig.Forced) }), null, 2f);
            }
            if (DebugKey(Key.F6)) NextSkin();
            if (DebugKey(Key.F7)) NextLook();
            if (DebugKey(Key.C))
            {
                var cam = Camera.main;
                if (cam != null) CameraRig.NextOverride(cam);
            }
            if (DebugKey(Key.F2) && _hud != null) _debugHud = !_debugHud;
            if (DebugKey(Key.B)) cameraBehindOnSpawn = !cameraBehindOnSpawn;
            if (DebugKey(Key.LeftBracket) || DebugKey(Key.RightBracket))
            {
                var cam = Camera.main;
                // Each bracket press changes the zoom window by 2 cells, and the fields take the
                // rig's result so the inspector shows it.
                if (cam != null) CameraRig.ZoomWindow(cam, DebugKey(Key.LeftBracket) ? -2 : 2);
                viewCellsW = CameraRig.WindowW;
                viewCellsH = CameraRig.WindowH;
            }

            // In practice, an ended round is timed from the first frame it is seen ended and
            // restarts after PracticeNextRoundSeconds; any other phase clears the timer.
            if (Practising && modelLocal && _host.Match.Phase == MatchPhase.Ended)
            {
                if (_roundEndedAt < 0f) _roundEndedAt = Time.unscaledTime;
                else if (Time.unscaledTime - _roundEndedAt >= PracticeNextRoundSeconds)
                {
                    _roundEndedAt = -1f;
                    _view.RequestRestart();
                }
            }
            else _roundEndedAt = -1f;

            // Settings are pushed before the view steps, so the step sees this frame's values.
            ApplyFollowFeel();
            ApplyAudio();
            ApplyGameFeel();
            _view.Update(Time.deltaTime);
        }

        private void OnGUI()
        {
            // With no view, the menu draws its own panels; without a menu, a plain label shows the
            // join state or the wait count until the next retry.
            if (_view == null)
            {
                if (_menu != null) return;
                if (_connecting != null)
                    GUI.Label(new Rect(12, 8, Screen.width - 24, 24), Locale.L("net.connecting", new object[] {
                        serverUrl, playerName, _connecting.Transport.State,
                        _connecting.Transport.State == TransportState.Joined ? "   " + Locale.L("net.replaying", new object[] { _connecting.FramesApplied }) : "" }));
                else if (online)
                {
                    int waited = _waitingSince > 0f ? Mathf.RoundToInt(Time.unscaledTime - _waitingSince) : 0;
                    GUI.Label(new Rect(12, 8, Screen.width - 24, 48), Locale.L("net.waiting", new object[] {
                        serverUrl, waited, RetrySeconds,
                        Locale.L(IsLocalUrl(serverUrl) ? "net.waiting_local" : "net.waiting_remote") + " " }));
                }
                return;
            }
            // The board HUD is hidden while the menu is visible, except during Tab-held help.
            if (_menu != null && _menu.Visible && !_menu.HelpHeld) return;
            _view.DrawHud();
        }

        private void OnDestroy()
        {
            // Input suppression is lifted first, then panels and menus are disposed, then the
            // view, clients, collection panel and HUD.
            LocalInput.Suppressed = false;
            DropShowcasePanel();
            _menu?.Dispose();
            _menu = null;
            _helpMenu?.Dispose();
            _helpMenu = null;
            TearDown();
            DisposeCollectionPanel();
            if (_hud != null)
            {
                _hud.Dispose();
                _hud = null;
            }
        }

        /// <summary>Debug keys listen only while <see cref="DebugTools.On"/>.</summary>
        private static bool DebugKey(Key key)
        {
            // Debug keys need both the debug switch and the same press check that game keys use.
            return DebugTools.On && LocalInput.Pressed(key);
        }

        /// <summary>Forces the next board skin in turn (plain skins first, then showcase ones), then back to following the card.</summary>
        public void NextSkin()
        {
            // The ring lists map skins, plain ones first and showcase ones after. Stepping past
            // the last entry clears the override and goes back to the card's skin. The banner's
            // position is one-based: moving to ring[2] shows "3 / n".
            var ring = new List<string>();
            foreach (var showcase in new[] { false, true })
                foreach (var e in MapStyles.Index)
                    if (e.Kind == "map" && e.Showcase == showcase) ring.Add(e.Id);
            int here = ring.IndexOf(MapStyles.Override ?? "");
            MapStyles.Override = here + 1 < ring.Count ? ring[here + 1] : null;
            if (_view == null) return;
            _view.RestyleBoard();
            string boardName = MapStyles.Override == null ? Locale.L("skin.follow")
                : (_view.BoardStyle != null ? _view.BoardStyle.DisplayName : MapStyles.Override);
            string detail = MapStyles.Override != null ? (here + 2) + " / " + ring.Count + "   " + MapStyles.Override : null;
            _view.ShowBanner(Locale.L("skin.forced", new object[] { boardName }), detail, 2f);
        }

        public void NextLook()
        {
            RenderLooks.CycleForced();
            // With nothing forced the banner shows the follow text; otherwise it shows the forced
            // look's localized name.
            var name = !RenderLooks.Forced.HasValue ? Locale.L("look.follow") : Locale.L("look." + RenderLookStyle.Name(RenderLooks.Forced.Value));
            _view?.ShowBanner(Locale.L("look.forced", new object[] { name }), null, 2f);
        }
    }
}
