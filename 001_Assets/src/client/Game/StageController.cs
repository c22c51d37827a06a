using System;
using System.Collections.Generic;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using ALLATRO.Sim;
using ALLATRO.Sim.Transport;
using ALLATRO.Game.Dye;

namespace ALLATRO.Game
{
    /// <summary>
    /// The stage (3): the name screen and the first visit's show, then the workshop or
    /// the run into the world.
    /// </summary>
    [RequireComponent(typeof(TitleController))]
    public sealed class StageController : MonoBehaviour, TitleController.IStage
    {
        public StageCrowd Crowd;
        public StageBombs Bombs;
        public CinemachineCamera MenuCamera;

        [Header("First visit (3d)")]
        [Tooltip("The first visit's camera: a spline dolly driven from here " +
                 "(0 = the close-up, 1 = in front of the podium).")]
        public CinemachineCamera IntroCamera;
        public CinemachineSplineDolly IntroDolly;
        [Tooltip("What the first visit's camera looks at (moved here every frame).")]
        public Transform IntroLook;
        [Tooltip("Where the Draletro stands for its close-up, facing the camera.")]
        public Transform IntroStart;
        public Transform Podium;
        [Tooltip("The workshop's reaction controller (Animations/Workshop.controller) for the podium's body.")]
        public RuntimeAnimatorController WorkshopReactions;
        [Header("Into the world (3e)")]
        public StageCardDoors Doors;

        // The beats.
        public float CloseUpSeconds = 0.8f;   // the close-up alone, everything else cut away
        public float CheerSeconds = 1.1f;     // the Draletro cheers where it stands
        public float HopSeconds = 0.5f;       // the one-step hop up onto the podium
        public float HopHeight = 0.55f;
        public float SpinSeconds = 1.3f;      // the camera moves round it, then the workshop
        [Tooltip("The runs (to the podium, to the card) as a share of the body's own running " +
                 "stride (DraletroGait), so the feet keep to the floor.")]
        [Range(0.3f, 1.2f)]
        public float RunPace = 0.7f;
        [Tooltip("Share of the intro track the camera pulls back along during the cheer; the run is " +
                 "then followed from behind.")]
        [Range(0f, 1f)]
        public float CheerPullBack = 0.2f;
        [Tooltip("Metres the close-up looks to the Draletro's right, so it stands left of the naming box.")]
        public float CloseUpOffset = 0.7f;
        public float LookHeight = 1.15f;      // metres above the Draletro's feet the cameras look at
        [Tooltip("Where the naming box's centre sits across the screen on the stage.")]
        [Range(0.3f, 0.8f)]
        public float NameBoxX = 0.7f;
        [Tooltip("The crowd keeps this far from the running Draletro; no bomb lands this close to it.")]
        public float RunnerClearance = 1.2f;
        [Tooltip("Margin, metres, of the ground kept clear between the first visit's camera and " +
                 "the Draletro, so nobody walks through the shot.")]
        public float CameraClearance = 1.4f;
        [Tooltip("The crowd keeps this far from the running Draletro; no bomb lands this close to it.")]
        public float RunnerBombClearance = 4f;
        [Tooltip("Seconds the camera glides from the end of the run into the workshop's framing.")]
        public float WorkshopBlendSeconds = 0.9f;
        int _runnerObstacle = -1;

        // 3 (3e): the world is the card the Draletro walked to, entered through that card.
        public float DropSeconds = 0.25f;     // the fall off the turn table
        public float DropHeight = 0.3f;
        [Tooltip("The run into the card as a share of the body's own running stride (DraletroGait).")]
        [Range(0.3f, 1.4f)]
        public float DashPace = 1.25f;
        [Tooltip("Seconds of the card's half turn through: it carries the Draletro round behind it as " +
                 "its face comes round, filling the screen.")]
        public float CarrySeconds = 0.75f;
        [Tooltip("Seconds the card the Draletro runs to takes to turn its back to the plaza, from " +
                 "the click (the destination goes on its face unseen, once the seat is known).")]
        public float TurnAwaySeconds = 0.35f;
        [Tooltip("Seconds, once the face is round, the camera takes to push in from the whole " +
                 "face to the face covering the screen; then the world.")]
        public float FaceHoldSeconds = 0.15f;
        [Tooltip("Light on the card's face from the camera as it closes in (the doors face the " +
                 "podium, their backs to the key light, so the face filling the screen read " +
                 "grey). Illuminance on the face, as a directional light's intensity; 0 = none. " +
                 "Nothing but the card is lit: the light sits at the camera and casts no shadow, " +
                 "and its cone is the card.")]
        [Range(0f, 3f)]
        public float FaceLight = 1.2f;
        [Tooltip("Seconds the Draletro waits at the card (its back turned) for a seat before the " +
                 "world's connecting screen takes over the link.")]
        public float SeatWaitSeconds = 2.5f;
        [Tooltip("The chase camera: metres behind and above the running Draletro at the start and " +
                 "as it reaches the card.")]
        public Vector2 ChaseBackFromTo = new Vector2(5f, 4f);
        [Tooltip("The chase camera: metres behind and above the running Draletro at the start and " +
                 "as it reaches the card.")]
        public Vector2 ChaseHeightFromTo = new Vector2(3.1f, 2.7f);
        [Tooltip("Metres ahead of the runner the chase looks at first (then onto the goal as it nears).")]
        public float ChaseLookAhead = 2.5f;
        [Tooltip("Seconds the camera takes from where it stood to the chase (round the runner).")]
        public float ChaseBlendSeconds = 0.8f;

        public enum Phase { Menu, Naming, CloseUp, Cheer, Run, Hop, Spin, Workshop, Drop, Dash, Through }
        public Phase Current { get; private set; } = Phase.Menu;
        public WorkshopController Workshop => _workshop;
        public
 float LastVisitSeconds { get; private set; }  // the intro's length, for the diagnostics
        public bool LastVisitSkipped { get; private set; }

        TitleController _title;
        WorkshopController _workshop;
        /// <summary>
        /// The light on the card's face for the walk into the card, built in code; null
        /// until first needed.
        /// </summary>
        [NonSerialized] Light _faceLight;
        WorkshopExit _exit;
        float _phaseAt, _visitAt;
        int _door = -1;
        float _faceAt = -1f;
        float _waitAt = -1f;
        Vector3 _hopFrom;
        Vector3 _approach;
        bool _nameBoxPlaced;
        float _runSpeed, _runLength, _orbitAt;
        Vector3 _runFrom, _orbitFrom, _orbitTo, _orbitLookFrom;
        Quaternion _orbitFromRot, _orbitToRot;
        Vector3 _lastLook;                      // the run's last look target, for the orbit to continue from
        float _cheerAt;
        MatchClient _link;          // the world link, made at the door; connects while the Draletro runs
        Vector3 _dropFrom, _dropTo, _entry;
        /// <summary>
        /// The world link, once the card has been clicked (null before, and after the
        /// world's screen takes it over).
        /// </summary>
        public MatchClient WorldLink => _link;
        Vector3 _through, _doorFoot;
        Vector3 _camFrom, _carryFrom, _carryLast;
        Quaternion _camFromRot, _carryFromRot;
        float _enterAt, _chaseAt, _dashLength, _dashSpeed;
        bool _leaving, _presented;
        /// <summary>
        /// True when the player skipped the run to the card. Diagnostics.
        /// </summary>
        public bool LastEnterSkipped { get; private set; }

        public TitleController Title => _title != null ? _title : (_title = GetComponent<TitleController>());

        void Awake()
        {
            Title.Stage = this;
            // The turn table carries the crowd's body scale (the Draletro parents under it
            // where it stands).
            var table = Title.Turntable;
            // The body later parented under the table takes on its scale. ToTurntable divides by
            // it to keep the body's world size.
            if (table != null && Crowd != null) table.localScale = Vector3.one * Crowd.BodyScale;
            if (MenuCamera != null) MenuCamera.Prioritize();
            // Two obstacle slots for the run: the runner's own, and the camera's clearance.
            if (Crowd != null)
            {
                var obs = new List<StageCrowd.Obstacle>(Crowd.Obstacles);
                // The runner's slot index is the count before the two appends. SetRunner relies on
                // the camera's slot being the next one.
                _runnerObstacle = obs.Count;
                // Both slots start switched off and parked at (0, 500), so the crowd ignores them
                // until SetRunner places them.
                obs.Add(new StageCrowd.Obstacle { Centre = new Vector2(0f, 500f), Radius = RunnerClearance, Off = true });
                obs.Add(new StageCrowd.Obstacle { Centre = new Vector2(0f, 500f), Radius = CameraClearance, Off = true });
                Crowd.Obstacles = obs.ToArray();
            }
        }

        /// <summary>
        /// First launch of the game: the Draletro stands in the close-up seat while the
        /// player types its name.
        /// </summary>
        public void Naming()
        {
            PlaceNameBox();
            if (Title.Menu != null) Title.Menu.NameDim = false;  // the field is the job here
            // The close-up hero is a fresh body, not whatever the stage holds.
            Title.RespawnBody(plain: true);
            ToStart(Title.Body);
            Enter(Phase.Naming);
            IntroShot(0f);
        }

        /// <summary>
        /// First visit: the close-up (skipped after the name screen), the cheer and the
        /// run, then the workshop.
        /// </summary>
        public void FirstVisit(WorkshopExit exit)
        {
            _exit = exit;
            SetBrain(true);                         // the intro is a camera show
            Title.Menu?.Show(null, dim: true);    // the main menu is wall scenery here
            Title.Suspended = true;                 // and stays off under the workshop
            // The hint goes in the name box.
            if (Title.Menu != null)
            {
                Title.Menu.NameDim = true;
                Title.Menu.SetHint(Locale.L("stage.skip"));
            }
            ToStart(Title.Body);
            _visitAt = Time.time;
            LastVisitSkipped = false;
            // This is read before Enter changes Current. Coming from the name screen the close-up
            // has already been shown, so the show starts at the cheer.
            Enter(Current == Phase.Naming ? Phase.Cheer : Phase.CloseUp);
            IntroShot(0f);
        }

        /// <summary>
        /// Straight into the workshop, carrying the exit intent over.
        /// </summary>
        public void OpenWorkshop(WorkshopExit exit, bool first)
        {
            BeginWorkshop(exit, first, 0f);
        }

        /// <summary>
        /// Back to the main menu: the Draletro on the turn table, the menu camera live.
        /// </summary>
        public void Menu()
        {
            // While the workshop is up, the menu call does nothing; closing the workshop leads
            // back to the plaza.
            if (_workshop != null) return;         // the workshop goes out to the plaza, not here
            if (Title.Menu != null)
            {
                Title.Menu.NameDim = true;
                Title.Menu.SetHint(null);
            }
            Title.Suspended = false;
            ToTurntable(Title.Body);    // the table is the seat
            SetRunner(false, Vector2.zero);
            if (MenuCamera != null) MenuCamera.Prioritize();
            Enter(Phase.Menu);
        }

        /// <summary>
        /// Sets the phase clock and runs each phase's one-time setup. Spin's setup runs after the
        /// switch.
        /// </summary>
        void Enter(Phase phase)
        {
            Current = phase;
            _phaseAt = Time.time;
            var body = Title.Body;
            var driver = body != null ? body.GetComponent<DraletroAnimatorDriver>() : null;

            switch (phase)
            {
                case Phase.Naming:      // the seat until a name is submitted: just stand
                case Phase.CloseUp:     // the hero alone for the close-up beat
                    break;
                case Phase.Cheer:
                    if (driver != null) { driver.SetMood(DraletroAnimatorDriver.MoodHappy); driver.Trigger("Victory"); }  // the stage's cheer, not a loss
                    _approach = Approach();
                    _cheerAt = Time.time;   // the camera pull-back rides the cheer's own length
                    break;
                case Phase.Run:
                    _runSpeed = RunSpeedOf(body);
                    _runFrom = Flat(body.transform.position);
                    // The 0.1 m floor keeps the progress division in Chase finite when the body
                    // already stands at the podium's rim.
                    _runLength = Mathf.Max(0.1f, Vector3.Distance(_runFrom, _approach));
                    // The brain is turned off before the pose is read. With it on, Cinemachine
                    // would keep writing the camera's transform over what Chase sets.
                    SetBrain(false);            // the run's camera is held and moved by us
                    HoldCameraPose();
                    break;
                case Phase.Hop:
                    _hopFrom = body.transform.position;
                    BeginOrbit();
                    break;
                case Phase.Spin:
                    break;
                case Phase.Drop:
                    if (driver != null) driver.SetMood(DraletroAnimatorDriver.MoodHappy);
                    break;
                case Phase.Through:
                    HoldCameraPose();           // the camera starts from here for the half turn
                    _carryFrom = body.transform.position;
                    _carryFromRot = body.transform.rotation;
                    _carryLast = Flat(_carryFrom);
                    if (Doors != null && _door >= 0) Doors.CarryFrom(_door, _carryFrom, CarrySeconds);
                    break;
                case Phase.Dash:
                    break;
                case Phase.Workshop:    // the scene takes over
                    break;
            }
            // The spin: the Draletro back on the table, standing, the table squared.
            if (phase == Phase.Spin)
            {
                if (driver != null) driver.SetMood(DraletroAnimatorDriver.MoodNormal);
                Title.Turntable.localRotation = Quaternion.identity;
                ToTurntable(body);      // back on the table
                SetRunner(false, Vector2.zero);
            }
        }

        void Update()
        {
            // This keeps trying each frame until the menu exists; it is placed once after that.
            if (!_nameBoxPlaced && Title.Menu != null) PlaceNameBox();  // as soon as the screen is up
            // The world link talks to the server all through the run into the world, so
            // the world's connection starts early.
            if (_link != null) _link.Pump(1200);
            if (Current == Phase.Drop || Current == Phase.Dash || Current == Phase.Through)
            {
                UpdateEnter();
                return;
            }
            if (Current == Phase.Menu || Current == Phase.Workshop) return;
            var body = Title.Body;
            if (body == null) { Menu(); return; }
            float t = Time.time - _phaseAt;

            // A click or key skips the show straight to its end. The name screen doesn't
            // skip: keys are for the keyboard.
            if (Current != Phase.Naming && Time.time - _visitAt > 0.25f && AnyKey())
            {
                Skip();
                return;
            }

            var tr = body.transform;
            var driver = body.GetComponent<DraletroAnimatorDriver>();
            switch (Current)
            {
                case Phase.CloseUp:
                    if (t >= CloseUpSeconds) Enter(Phase.Cheer);
                    break;
                case Phase.Cheer:
                    if (t >= CheerSeconds) Enter(Phase.Run);
                    break;
                case Phase.Run:
                    Vector3 to = _approach - Flat(tr.position);
                    tr.rotation = Quaternion.RotateTowards(tr.rotation, Quaternion.LookRotation(to, Vector3.up), 540f * Time.deltaTime);
                    // The run slows while the body is turned off its line. Facing straight gives
                    // 1, at 90° off it gives 0.15, and facing away it gives 0, so it turns on the
                    // spot before moving.
                    float alignedScale = Mathf.Clamp01(0.15f + 0.85f * Vector3.Dot(tr.forward, to.normalized));
                    // Starts at 30% of run speed and reaches full speed after 0.245 s (0.3 +
                    // t/0.35 = 1).
                    float pace = _runSpeed * Mathf.Clamp01(0.3f + t / 0.35f) * alignedScale;   // pulls off from standing
                    float step = pace * Time.deltaTime;
                    // When this frame's step would reach or pass the goal, the body lands exactly
                    // on _approach. Only then does the hop start.
                    if (to.magnitude <= step)
                    {
                        tr.position = _approach;
                        Enter(Phase.Hop);
                    }
                    else
                    {
                        tr.position += to.normalized * step;
                        if (driver != null) driver.SetGroundSpeed(pace);   // uses this clip's own stride
                        Vector3 pos = Flat(tr.position);
                        Chase(pos, (_approach - _runFrom).normalized,
                              1f - (to.magnitude - step) / _runLength,
                              Title.Turntable.position + Vector3.up * LookHeight);
                    }
                    break;
                case Phase.Hop:
                    float hop = Mathf.Clamp01(t / Mathf.Max(0.05f, HopSeconds));
                    Vector3 top = Title.Turntable.position;     // the turn table is the seat now
                    // Straight line from the stand to the table plus a parabola 4·h·p·(1−p). That
                    // parabola is 0 at both ends and peaks at HopHeight halfway: 4 × 0.55 × 0.25 =
                    // 0.55 m.
                    tr.position = Vector3.Lerp(_hopFrom, top, hop) + Vector3.up * (4f * HopHeight * hop * (1f - hop));
                    if (driver != null && hop < 1f)
                        driver.SetGroundSpeed(Flat(top - _hopFrom).magnitude / Mathf.Max(0.05f, HopSeconds));
                    Vector3 seatTo = Flat(top - _hopFrom);
                    if (seatTo.sqrMagnitude > 0.0001f)
                        tr.rotation = Quaternion.RotateTowards(tr.rotation, Quaternion.LookRotation(seatTo, Vector3.up), 540f * Time.deltaTime);
                    // The orbit runs on its own clock from the start of the hop, across Hop and
                    // Spin (1.8 s with the defaults), so it carries on through the phase change.
                    Orbit(Mathf.Clamp01((Time.time - _orbitAt) / (HopSeconds + SpinSeconds)));
                    if (hop >= 1f) Enter(Phase.Spin);
                    break;
                case Phase.Spin:
                    // The table turns once on an eased curve while the camera keeps on
                    // round to the straight-on close-up.
                    float yawP = Mathf.Clamp01(t / Mathf.Max(0.05f, SpinSeconds));
                    float yaw = yawP * yawP * (3f - 2f * yawP);
                    // One full eased turn. It ends at 360°, the same as the identity set on
                    // entering Spin, so the workshop starts from a squared table.
                    Title.Turntable.localRotation = Quaternion.Euler(0f, 360f * yaw, 0f);
                    Orbit(Mathf.Clamp01((Time.time - _orbitAt) / (HopSeconds + SpinSeconds)));
                    if (yawP >= 1f)
                    {
                        LastVisitSeconds = Time.time - _visitAt;
                        BeginWorkshop(_exit, true, WorkshopBlendSeconds);
                        return;
                    }
                    break;
            }

            // Outside the run (where the chase marks it), the Draletro is an obstacle to
            // the crowd where it stands.
            if (Current != Phase.Spin)
            {
                // During the run, Chase places the runner's slot; in Spin it has already been
                // cleared.
                if (Current != Phase.Run) SetRunner(true, new Vector2(tr.position.x, tr.position.z));
                if (Current == Phase.Naming || Current == Phase.CloseUp)
                    IntroShot(0f);
                else if (Current == Phase.Cheer)
                    IntroShot(CheerPullBack * Mathf.Clamp01((Time.time - _cheerAt) / Mathf.Max(0.1f, CheerSeconds)));
            }
        }

        /// <summary>
        /// The run pace that keeps this body's feet on the floor: its own DraletroGait at
        /// the body's scale, times RunPace.
        /// </summary>
        float RunSpeedOf(GameObject body)
        {
            var gait = DraletroGait.For((int)BodyArchetypes.Sanitize(DyeStore.LocalBody), body.transform.lossyScale.y);
            return gait.Natural(run: true, 1f) * RunPace;
        }

        /// <summary>Podium horizontal half-extent from its mesh bounds.</summary>
        float PodiumRadius()
        {
            if (Podium == null) return 1.1f;
            var r = Podium.GetComponentInChildren<Renderer>();
            // Without a renderer, half the podium's x scale stands in. Without a podium at all,
            // 1.1 m.
            return r != null ? Mathf.Max(r.bounds.extents.x, r.bounds.extents.z) : Podium.lossyScale.x * 0.5f;
        }

        /// <summary>
        /// Remember the camera's current pose as the start of the next blend.
        /// </summary>
        void HoldCameraPose()
        {
            var cam = Title.Cam;
            if (cam == null) return;
            _camFrom = cam.transform.position;
            _camFromRot = cam.transform.rotation;
            _chaseAt = Time.time;
        }

        /// <summary>Camera counter-orbit from the intro seat to straight-on, taken from the current pose.</summary>
        void BeginOrbit()
        {
            _orbitAt = Time.time;
            var cam = Title.Cam;
            if (cam == null) return;
            _orbitFrom = cam.transform.position;
            _orbitFromRot = cam.transform.rotation;
            _orbitLookFrom = _lastLook;
            Vector3 look = Title.Turntable.position + Vector3.up * LookHeight;
            _orbitTo = _orbitFrom;
            _orbitToRot = Quaternion.LookRotation(look - _orbitFrom, Vector3.up);
            if (IntroCamera != null && IntroDolly != null && IntroLook != null)
            {
                IntroLook.position = look;
                IntroDolly.CameraPosition = 1f;
                // The intro camera's end pose is read without blending to it: the look target is
                // put on the table and the dolly at 1, then the camera's state is evaluated. This
                // end pose becomes the orbit's goal.
                IntroCamera.InternalUpdateCameraState(Vector3.up, -1f);
                _orbitTo = IntroCamera.State.GetFinalPosition();
                _orbitToRot = IntroCamera.State.GetFinalOrientation();
            }
        }

        /// <summary>Camera counter-orbit setter (p in [0,1]).</summary>
        void Orbit(float p)
        {
            var cam = Title.Cam;
            if (cam == null) return;
            float k = p * p * (3f - 2f * p);
            Vector3 o = Title.Turntable.position;
            var fa = _orbitFrom - o;
            var ta = _orbitTo - o;
            // The camera is interpolated around the table in yaw, radius and height separately. It
            // swings round the table instead of cutting across it, and LerpAngle takes the shorter
            // way round.
            float yaw = Mathf.LerpAngle(Mathf.Atan2(fa.x, fa.z) * Mathf.Rad2Deg,
                                        Mathf.Atan2(ta.x, ta.z) * Mathf.Rad2Deg, k);
            float ra = Mathf.Lerp(new Vector2(fa.x, fa.z).magnitude, new Vector2(ta.x, ta.z).magnitude, k);
            Vector3 pos = o + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * ra +
                          Vector3.up * Mathf.Lerp(fa.y, ta.y, k);
            // The look target moves from where the run last looked to the table, arriving at two
            // thirds of the way (k = 2/3).
            Vector3 look = Vector3.Lerp(_orbitLookFrom, o + Vector3.up * LookHeight, Mathf.Clamp01(k * 1.5f));
            cam.transform.position = pos;
            // Weighting by k² keeps the look-at framing early on and lands exactly on the intro
            // camera's end orientation at p = 1.
            cam.transform.rotation = Quaternion.Slerp(Quaternion.LookRotation(look - pos, Vector3.up),
                _orbitToRot, k * k);
        }

        /// <summary>The first visit's camera: along its dolly track, and sideways within it.</summary>
        void IntroShot(float progress)
        {
            if (IntroCamera == null) return;
            if (!IntroCamera.IsLive) IntroCamera.Prioritize();
            // Ease in and out, like the other stage camera moves.
            float t = progress * progress * (3f - 2f * progress);
            if (IntroDolly != null) IntroDolly.CameraPosition = t;
            var body = Title.Body;
            if (IntroLook == null || body == null) return;
            var right = IntroCamera.transform.right;
            // Flattened so the sideways offset stays level even when the camera is pitched.
            right.y = 0f;
            // The framing looks off to the Draletro's right at the close-up, easing to dead
            // centre as the dolly pulls back.
            float offset = CloseUpOffset * (1f - Mathf.Clamp01(t * 1.6f));
            IntroLook.position = body.transform.position + Vector3.up * LookHeight + right.normalized * offset;
        }

        /// <summary>Skip the rest of the intro: into the workshop from wherever the Draletro stands.</summary>
        public void Skip()
        {
            // Skip does nothing on the menu, on the name screen and in the workshop.
            if (Current == Phase.Menu || Current == Phase.Naming || Current == Phase.Workshop) return;
            LastVisitSkipped = true;
            LastVisitSeconds = Time.time - _visitAt;
            // Wherever the intro had the Draletro standing, it goes onto the table first
            // and stops cheering.
            var driver = Title.Body != null ? Title.Body.GetComponent<DraletroAnimatorDriver>() : null;
            if (driver != null) driver.SetMood(DraletroAnimatorDriver.MoodNormal);
            ToTurntable(Title.Body);
            // Squared before the workshop, as at the end of a full spin.
            Title.Turntable.localRotation = Quaternion.identity;
            BeginWorkshop(_exit, true, 0f);
        }

        static bool AnyKey()
        {
            var kb = Keyboard.current;
            var mouse = Mouse.current;
            return (kb != null && kb.anyKey.wasPressedThisFrame) ||
                   (mouse != null && (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame));
        }

        Vector3 Approach()
        {
            var podium = Podium != null ? Podium.position : Vector3.zero;
            float r = PodiumRadius();
            var from = Flat(Title.Body.transform.position - podium);
            // When the body stands on the podium's centre there is no direction to go out along,
            // so it leaves towards −z.
            if (from.sqrMagnitude < 1e-4f) from = Vector3.back;
            // The approach point is 0.35 m outside the podium's rim, on the body's side.
            return Flat(podium) + from.normalized * (r + 0.35f);
        }

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        /// <summary>
        /// The Draletro into the close-up seat, under the stage, keeping its world scale.
        /// </summary>
        void ToStart(GameObject body)
        {
            if (body == null || IntroStart == null) return;
            var scale = body.transform.lossyScale;
            // The world scale is read before reparenting and written back as local scale
            // afterwards.
            body.transform.SetParent(transform, worldPositionStays: true);
            body.transform.SetPositionAndRotation(IntroStart.position, IntroStart.rotation);
            body.transform.localScale = scale;
        }

        /// <summary>
        /// The Draletro into the turn-table seat: parented under the table, at its centre,
        /// standing, keeping its world scale.
        /// </summary>
        void ToTurntable(GameObject body)
        {
            var table = Title.Turntable;
            if (body == null || table == null) return;
            if (body.transform.parent != table)
            {
                var scale = body.transform.lossyScale;
                body.transform.SetParent(table, worldPositionStays: false);
                var parentScale = table.lossyScale;
                // Dividing by the table's world scale keeps the body's size in the world. A body
                // of world scale 1 under a table at 0.8 ends up with local scale 1.25.
                body.transform.localScale = new Vector3(scale.x / parentScale.x, scale.y / parentScale.y,
                                                        scale.z / parentScale.z);
            }
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
        }

        /// <summary>
        /// Mark the Draletro as traffic the crowd should keep off (or not). Its two obstacle
        /// slots: the runner where it is, and the ground between it and the camera.
        /// </summary>
        void SetRunner(bool on, Vector2 at)
        {
            SetRunner(on, at, Title.Cam != null ? Title.Cam.transform.position : Vector3.zero);
        }

        void SetRunner(bool on, Vector2 at, Vector3 cam3)
        {
            // The camera's clearance sits halfway between them, sized to the gap (capped).
            if (Crowd != null && _runnerObstacle >= 0 && _runnerObstacle + 1 < Crowd.Obstacles.Length)
            {
                var cam2 = new Vector2(cam3.x, cam3.z);
                Crowd.Obstacles[_runnerObstacle].Off = !on;
                // Switched-off slots are parked at (0, 500), as in Awake, so they sit away from
                // the crowd.
                Crowd.Obstacles[_runnerObstacle].Centre = on ? at : new Vector2(0f, 500f);
                Crowd.Obstacles[_runnerObstacle + 1].Off = !on;
                Crowd.Obstacles[_runnerObstacle + 1].Centre = on ? (cam2 + at) * 0.5f : new Vector2(0f, 500f);
                Crowd.Obstacles[_runnerObstacle + 1].Radius =
                    Mathf.Min(3.5f, (cam2 - at).magnitude * 0.5f + CameraClearance * 0.5f);
            }
            // And the bombs: no bomb lands near the runner.
            if (Bombs != null)
            {
                Bombs.SpareAt = at;
                // A radius of 0 lets bombs land anywhere again; SpareAt is still written.
                Bombs.SpareRadius = on ? RunnerBombClearance : 0f;
            }
        }

        /// <summary>
        /// The naming box at its place across the screen, once the menu is up.
        /// </summary>
        void PlaceNameBox()
        {
            if (Title.Menu == null) return;
            Title.Menu.PlaceNameBox(NameBoxX);
            _nameBoxPlaced = true;
        }

        /// <summary>
        /// Enter (3e): the world link starts connecting, the nearest card turns its back
        /// to the plaza, and the Draletro drops off the turn table and runs to it; the
        /// world takes over once it is through (or when the wait runs out).
        /// </summary>
        public void EnterWorld()
        {
            // A second click while leaving or already on the way to the card does nothing.
            if (_leaving || Current == Phase.Drop || Current == Phase.Dash || Current == Phase.Through) return;
            // The click moment the connect measurement is judged from (LaunchIntent).
            LaunchIntent.EnterClickedAt = Time.realtimeSinceStartup;
            var title = Title;
            title.ReleaseSocialLink();
            // Any earlier door link is disposed before a fresh one replaces it.
            _link?.Dispose();
            // The door's own client, handed over to the world once the Draletro is through.
            _link = new MatchClient(
                new WebSocketTransport(ServerConfig.Url),
                3);
            _link.Body = BodyArchetypes.Sanitize(DyeStore.LocalBody);
            AccountKeyStore.Prepare(_link, GameSettings.PlayerName, ServerConfig.Url);
            _link.Connect(GameSettings.PlayerName);
            LastEnterSkipped = false;
            LastEnterCard = null;
            _presented = false;
            _faceAt = _waitAt = -1f;
            title.Suspended = true;                     // the Draletro is the show now
            title.Menu?.Show(null, dim: true);        // the plaza behind the card stays wall, not menu
            title.Menu?.SetHint(Locale.L("stage.skip"));
            if (title.Body == null) title.RespawnBody();
            // The doors: the nearest card for the run, or leave at once if there are no
            // cards.
            var body = title.Body;
            if (Doors == null) Doors = FindAnyObjectByType<StageCardDoors>();
            _door = Doors != null && body != null ? Doors.Nearest(body.transform.position) : -1;
            // With no card to run to, the world takes over straight away, with the link already
            // connecting.
            if (_door < 0) { GoToWorld(); return; }
            Doors.Reserve(_door);                       // these doors are the destination; no other card's
            Doors.TurnAway(_door, body.transform.position, TurnAwaySeconds);  // its back to the plaza
            // From here the camera is ours to move for the run and the half turn.
            SetBrain(false);
            var cam = title.Cam;
            // The viewport is reset to the whole screen before the camera is moved.
            if (cam != null) cam.rect = new Rect(0f, 0f, 1f, 1f);   // the card is drawn to fit the whole screen
            HoldCameraPose();
            // Off the table, keeping its world scale, then out to the podium's rim and on
            // to the card.
            if (body != null)
            {
                var trScale = body.transform.lossyScale;
                // Off the table without changing the body's world size, so the drop starts from
                // where it stands.
                body.transform.SetParent(transform, worldPositionStays: true);
                body.transform.localScale = trScale;
            }
            _dropFrom = body != null ? body.transform.position : Vector3.zero;
            var podium = Podium != null ? Flat(Podium.position) : Vector3.zero;
            float pr = PodiumRadius();
            _entry = Doors.Entry(_door, _dropFrom, out _through, out _doorFoot);
            Vector3 outward = Flat(_entry - podium);
            // The drop lands 0.35 m outside the podium's rim on the side facing the card's entry.
            // If the entry is over the podium's centre, it lands towards +z.
            _dropTo = podium + (outward.sqrMagnitude > 1e-4f ? outward.normalized : Vector3.forward) * (pr + 0.35f);
            // The 0.1 m floor keeps the dash's progress division finite.
            _dashLength = Mathf.Max(0.1f, Vector3.Distance(_dropTo, _entry));
            // RunSpeedOf already includes RunPace, so it is divided out before DashPace is
            // applied. With the defaults the dash is 1.25 × the natural running stride.
            _dashSpeed = RunSpeedOf(body) / RunPace * DashPace;
            _enterAt = Time.time;
            Enter(Phase.Drop);
        }

        /// <summary>The destination the server sent for the Draletro to run to (diagnostics).</summary>
        public Card? LastEnterCard { get; private set; }

        /// <summary>
        /// Each frame of the exit (3e): the fall, the run to the card and the wait there,
        /// then the walk into the card; a skip, a dropped link or a wait past
        /// SeatWaitSeconds hands over to the world at once.
        /// </summary>
        void UpdateEnter()
        {
            // Any key is a skip: straight over to the world.
            if (Time.time - _enterAt > 0.25f && AnyKey())
            {
                LastEnterSkipped = true;
                GoToWorld();
                return;
            }
            var link = _link;
            var linkState = link != null ? link.Transport.State : TransportState.Closed;
            // A link that has closed or been refused leaves at once; the world's screen deals with
            // it.
            if (linkState == TransportState.Closed || linkState == TransportState.Rejected) { GoToWorld(); return; }
            var body = Title.Body;
            // Only the carry through the card can go on without a body. The other phases move it,
            // so they leave for the world instead.
            if (body == null && Current != Phase.Through) { GoToWorld(); return; }
            float t = Time.time - _phaseAt;
            var driver = body != null ? body.GetComponent<DraletroAnimatorDriver>() : null;
            // This is called every frame but presents the destination once. It keeps trying until
            // the match has arrived.
            PresentDestination();

            float redo = 0f;
            switch (Current)
            {
                case Phase.Drop:
                {
                    float f1 = Mathf.Clamp01(t / Mathf.Max(0.05f, DropSeconds));
                    body.transform.position = Vector3.Lerp(_dropFrom, _dropTo, f1) +
                                              Vector3.up * (4f * DropHeight * f1 * (1f - f1));
                    if (driver != null && f1 < 1f)
                        driver.SetGroundSpeed(Flat(_dropTo - _dropFrom).magnitude / Mathf.Max(0.05f, DropSeconds));
                    Face(body.transform, _entry - _dropTo);
                    if (f1 >= 1f) Enter(Phase.Dash);
                    break;
                }
                case Phase.Dash:
                {
                    var tr = body.transform;
                    var d1 = _entry - Flat(tr.position);
                    Face(tr, d1);
                    float align = Mathf.Clamp01(0.15f + 0.85f * Vector3.Dot(tr.forward, d1.normalized));
                    // The dash pace has three factors. It starts at 30% and reaches full speed
                    // after 0.21 s. It eases off within about 0.9 m of the door (d/1.2 + 0.25 <
                    // 1), for example to half speed at 0.3 m. It is held down while the body still
                    // faces away from the door.
                    float pace = _dashSpeed * Mathf.Clamp01(0.3f + t / 0.3f) * Mathf.Clamp01(d1.magnitude / 1.2f + 0.25f) * align;
                    float step = pace * Time.deltaTime;
                    if (driver != null) driver.SetGroundSpeed(pace);
                    if (d1.magnitude <= step)
                    {
                        tr.position = _entry;      // at the threshold: its back still turned
                        // At the threshold the body goes through only when the card has finished
                        // turning its back and shows the destination. Otherwise it stands at
                        // _entry, and the wait clock starts on the first frame it arrives.
                        if (Doors.TurnDone(_door) >= 1f && Doors.Presented(_door))
                        {   // the card has turned and shows the destination: straight through
                            Enter(Phase.Through);
                            return;
                        }
                        // Otherwise it waits here until the card is ready, or until the
                        // wait runs out.
                        if (_waitAt < 0f) _waitAt = Time.time;
                        else if (Time.time - _waitAt >= SeatWaitSeconds)
                        {
                            // A wait of SeatWaitSeconds with no seat hands the link to the world's
                            // own connecting screen.
                            GoToWorld();
                            return;
                        }
                    }
                    else
                        tr.position += d1.normalized * step;
                    // This is the share of the dash covered. It reaches 1 on arrival and drives
                    // the chase's distance, height and look.
                    redo = 1f - Mathf.Max(0f, d1.magnitude - step) / _dashLength;
                    break;
                }
                case Phase.Through:
                    UpdateThrough(body, driver);
                    return;         // the camera is moved there
            }

            // The chase follows the run to the card.
            Chase(Flat(body.transform.position), Flat(_entry - _dropTo).normalized,
                  redo, _doorFoot + Vector3.up * 2f);
        }

        /// <summary>
        /// The destination's face, once the link has a match: its board goes on the
        /// card, once.
        /// </summary>
        void PresentDestination()
        {
            if (_presented || _link == null || _link.Match == null || Doors == null || _door < 0) return;
            // Only a board name that parses as a card is shown. Until one does, nothing is marked
            // presented and the next frame tries again.
            if (!WorldTopology.TryParseBoardName(_link.Match.Map.Name, out var card, out _)) return;
            _presented = true;
            LastEnterCard = card;
            Doors.Present(_door, card);
        }

        /// <summary>
        /// The walk into the card (3e): the card carries the Draletro round behind it as
        /// its face comes round, the camera pushes in until the face fills the screen,
        /// and after FaceHoldSeconds the world takes over.
        /// </summary>
        void UpdateThrough(GameObject body, DraletroAnimatorDriver driver)
        {
            float turn = Doors.TurnDone(_door);
            // The Draletro is carried by its card from this frame on.
            if (body != null && body.activeSelf)
            {
                Vector3 carried = Doors.Carried(_door, _carryFrom, out var carriedRot, out float carriedAngle);
                // Past 150° of carry the body is out of sight behind the card. From then on it is
                // deactivated and no longer moved; the activeSelf check keeps it that way.
                if (carriedAngle >= 150f) body.SetActive(false);    // out of sight behind the card
                else
                {
                    body.transform.SetPositionAndRotation(carried, carriedRot * _carryFromRot);
                    var flat = Flat(carried);
                    if (driver != null && Time.deltaTime > 0f)
                        driver.SetGroundSpeed(Vector3.Distance(flat, _carryLast) / Time.deltaTime);   // its carried path's own ground speed
                    _carryLast = flat;
                }
            }
            var cam = Title.Cam;
            if (cam != null)
            {
                // From the whole face in view to the face covering the screen.
                Vector3 face = Doors.FaceCentre(_door);
                Vector2 cardSize = Doors.CardSize;
                float halfV = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
                float halfH = halfV * cam.aspect;
                // distFill is the distance at which the whole card fits, the tighter of width and
                // height, plus an 8% margin. distClose is where the card's narrower fit fills the
                // screen, less 4%, so the face over-fills. With a 60° field of view (halfV ≈
                // 0.577), aspect 16:9 (halfH ≈ 1.026) and a 1 × 1.5 card: width fits at 0.487 and
                // height at 1.299, so distFill ≈ 1.40 and distClose ≈ 0.47.
                float distFill = Mathf.Max(cardSize.x / (2f * halfH), cardSize.y / (2f * halfV)) * 1.08f;
                float distClose = Mathf.Min(cardSize.x / (2f * halfH), cardSize.y / (2f * halfV)) * 0.96f;
                // Dead on, eased.
                float push = _faceAt < 0f ? 0f
                    : Mathf.Clamp01((Time.time - _faceAt) / Mathf.Max(0.05f, FaceHoldSeconds));
                push = push * push * (3f - 2f * push);
                Vector3 camTo = face - _through * Mathf.Lerp(distFill, distClose, push);
                Quaternion camRot = Quaternion.LookRotation(_through, Vector3.up);
                // The camera finishes its move when the card's turn is 85% done, so it is already
                // square to the face before the face completes its turn.
                float ease = Mathf.Clamp01(turn / 0.85f);
                ease = ease * ease * (3f - 2f * ease);
                cam.transform.position = Vector3.Lerp(_camFrom, camTo, ease);
                cam.transform.rotation = Quaternion.Slerp(_camFromRot, camRot, ease);
                LightFace(cam.transform.position, face, cardSize, ease);
            }
            SetRunner(true, new Vector2(_entry.x, _entry.z),
                      cam != null ? cam.transform.position : _entry);
            if (turn < 1f) return;

            if (_faceAt < 0f) _faceAt = Time.time;
            // The world takes over FaceHoldSeconds after the turn completes. The push has reached
            // 1 by then, so the face covers the screen at the handover.
            if (Time.time - _faceAt >= FaceHoldSeconds) GoToWorld();
        }

        /// <summary>
        /// The chase camera: behind and above the runner, blended round it from where
        /// the camera stood, looking ahead first and onto the goal as it nears.
        /// </summary>
        void Chase(Vector3 at, Vector3 dir, float along, Vector3 lookEnd)
        {
            var cam = Title.Cam;
            if (cam == null) return;
            float back = Mathf.Lerp(ChaseBackFromTo.x, ChaseBackFromTo.y, along);
            float height = Mathf.Lerp(ChaseHeightFromTo.x, ChaseHeightFromTo.y, along);
            Vector3 seat = at - dir * back + Vector3.up * height;
            // The look starts ChaseLookAhead metres ahead of the runner at 0.9 m height and slides
            // onto lookEnd as the run progresses.
            Vector3 look = Vector3.Lerp(at + Vector3.up * 0.9f + dir * ChaseLookAhead, lookEnd, along);
            float blend = Mathf.Clamp01((Time.time - _chaseAt) / Mathf.Max(0.05f, ChaseBlendSeconds));
            blend = blend * blend * (3f - 2f * blend);
            var fa = _camFrom - at;
            var ta = seat - at;
            // As in Orbit, the blend goes round the runner in yaw, radius and height from the pose
            // held at the phase start, rather than in a straight line.
            float yaw = Mathf.LerpAngle(Mathf.Atan2(fa.x, fa.z) * Mathf.Rad2Deg,
                                        Mathf.Atan2(ta.x, ta.z) * Mathf.Rad2Deg, blend);
            float ra = Mathf.Lerp(new Vector2(fa.x, fa.z).magnitude, new Vector2(ta.x, ta.z).magnitude, blend);
            Vector3 camTo = at + Quaternion.Euler(0f, yaw, 0f) * Vector3.forward * ra +
                            Vector3.up * Mathf.Lerp(fa.y, ta.y, blend);
            cam.transform.position = camTo;
            cam.transform.rotation = Quaternion.Slerp(_camFromRot, Quaternion.LookRotation(look - camTo, Vector3.up), blend);
            // Kept so the orbit after the run continues from the run's last look target.
            _lastLook = look;
            SetRunner(true, new Vector2(at.x, at.z), camTo);
        }

        /// <summary>
        /// The light on the card's face from where the camera sits, on the walk in only.
        /// Weighted by how close the camera is to its screen pose, and sized by the
        /// card's own size and distance so the face reads the same through any card: a
        /// shadowless spot at the camera whose cone just covers the card.
        /// </summary>
        void LightFace(Vector3 from, Vector3 centre, Vector2 size, float weight)
        {
            if (FaceLight <= 0f || weight <= 0f)
            {
                if (_faceLight != null) _faceLight.enabled = false;
                return;
            }
            if (_faceLight == null)
            {
                var child = new GameObject("FaceLight");
                child.transform.SetParent(transform, false);
                _faceLight = child.AddComponent<Light>();
                _faceLight.type = LightType.Spot;
                _faceLight.shadows = LightShadows.None;   // it must not cast the card's own silhouette on the face
                _faceLight.color = Color.white;           // the doors' colours stay untouched; only their lighting changes
            }
            var toCard = centre - from;
            // The 0.5 m floor keeps the cone angle and intensity finite when the camera is almost
            // on the face.
            float dist = Mathf.Max(0.5f, toCard.magnitude);
            _faceLight.transform.SetPositionAndRotation(from, Quaternion.LookRotation(toCard, Vector3.up));
            // The face's bounding circle with a little past it, capped.
            float span = Mathf.Min(170f, 2f * Mathf.Atan(0.55f * size.magnitude / dist) * Mathf.Rad2Deg);
            _faceLight.spotAngle = span;
            _faceLight.innerSpotAngle = span * 0.85f;
            // Twice the distance, so the range reaches past the card and the face sits well inside
            // it.
            _faceLight.range = dist * 2f;
            // Intensity grows with distance squared to offset the light's falloff, so the face
            // gets about FaceLight whatever the distance. At 2 m with FaceLight 1.2 and full
            // weight this is 1.2 × 4 = 4.8.
            _faceLight.intensity = FaceLight * weight * dist * dist;   // about FaceLight at the face
            _faceLight.enabled = true;
        }

        static void Face(Transform tr, Vector3 to)
        {
            to.y = 0f;
            if (to.sqrMagnitude > 1e-4f)
                tr.rotation = Quaternion.RotateTowards(tr.rotation, Quaternion.LookRotation(to, Vector3.up), 720f * Time.deltaTime);
        }

        void GoToWorld()
        {
            // This leaves once only; later calls from skips, closed links or timeouts do nothing.
            if (_leaving) return;
            _leaving = true;
            Title.Menu?.SetHint(null);                      // nothing left over the world's screen to skip
            SetRunner(false, Vector2.zero);
            var link = _link;
            // _link is cleared before the handover, so OnDestroy and a later EnterWorld do not
            // dispose the client the world now holds.
            _link = null;
            if (link != null) LaunchIntent.HandOver(link);  // carried to the world whole
            LaunchIntent.EnterWorld();
        }

        /// <summary>
        /// From the workshop straight into the world: the workshop goes, the stage body
        /// comes back, and it runs to the card as from the stage.
        /// </summary>
        void WorkshopToWorld()
        {
            if (_workshop != null)
            {
                var body = _workshop.Body;
                Destroy(_workshop.gameObject);
                _workshop = null;
                // The workshop's body is destroyed only when it is not the stage's body, which
                // RespawnBody then replaces.
                if (body != null && body != Title.Body) Destroy(body);
            }
            Title.RespawnBody();
            // This leaves the Workshop phase before EnterWorld moves on to Drop.
            Current = Phase.Menu;
            EnterWorld();
        }

        void OnDestroy()
        {
            _link?.Dispose();   // a connect still in progress
            _link = null;
        }

        /// <summary>
        /// The workshop, over the opening scene: the Draletro on the turn table, squared,
        /// and the workshop's own camera taking over.
        /// </summary>
        void BeginWorkshop(WorkshopExit exit, bool first, float blend)
        {
            // Only one workshop at a time; the exit and blend of a second call are dropped.
            if (_workshop != null) return;
            SetRunner(false, Vector2.zero);
            Title.Menu?.SetHint(null);
            LaunchIntent.SetWorkshop(exit, first);
            var title = Title;
            title.Suspended = true;                         // the stage scenery leaves; the workshop owns the screen
            title.Menu?.Show(null, dim: true);
            if (title.Body == null) title.RespawnBody();
            var body = title.Body;
            // Without a body nothing is built, and Current stays in the phase it was in.
            if (body == null) { Debug.LogWarning("[Stage] no body for the workshop"); return; }

            ToTurntable(body);
            title.Turntable.localRotation = Quaternion.identity;
            body.transform.localRotation = Quaternion.identity;
            var driver = body.GetComponent<DraletroAnimatorDriver>();
            if (driver != null)
            {
                driver.SetMood(DraletroAnimatorDriver.MoodNormal);
                driver.MovingSpeed = 2f;
            }
            // Turned off so the workshop can move the camera from where it stands.
            SetBrain(false);    // the workshop's own camera takes over without a cut

            var wsGo = new GameObject("Workshop");
            wsGo.transform.SetParent(transform, false);
            _workshop = wsGo.AddComponent<WorkshopController>();
            _workshop.Cam = title.Cam;
            _workshop.Body = body;
            _workshop.Turntable = Podium;
            _workshop.ReactionController = WorkshopReactions;
            _workshop.BodyArchetype = (int)BodyArchetypes.Sanitize(DyeStore.LocalBody);
            _workshop.OwnMusic = false;
            _workshop.SharedMenu = title.Menu;
            _workshop.BackToStage = CloseWorkshop;
            _workshop.ToWorld = WorkshopToWorld;
            _workshop.Link = title.LobbyLink;
            _workshop.OpenShowcase = title.OpenShowcase;
            _workshop.Overlaid = () => title != null && title.ShowcaseOpen;
            _workshop.EntryBlendSeconds = blend;
            Enter(Phase.Workshop);
        }

        /// <summary>The workshop closes, the plaza comes back.</summary>
        public void CloseWorkshop()
        {
            if (_workshop == null) return;
            var body = _workshop.Body;
            UnityEngine.Object.Destroy(_workshop.gameObject);
            _workshop = null;
            // The body is destroyed only when it differs from the stage's own.
            if (body != null && body != Title.Body) UnityEngine.Object.Destroy(body);      // the workshop's body isn't the plaza's Draletro
            Title.RespawnBody();
            if (Title.Cam != null)
            {
                Title.Cam.rect = new Rect(0f, 0f, 1f, 1f);      // the plaza gets its whole screen back
            }
            // The brain goes back on so the menu camera frames the plaza again.
            SetBrain(true);
            Current = Phase.Menu;
            Title.ShowMenu();
        }

        void SetBrain(bool on)
        {
            var cam = Title.Cam;
            var brain = cam != null ? cam.GetComponent<CinemachineBrain>() : null;
            if (brain != null) brain.enabled = on;
        }
    }
}
