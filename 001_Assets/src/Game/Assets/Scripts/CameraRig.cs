using System;
using ALLATRO.Sim;
using Unity.Cinemachine;
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>
    /// Auto-framing fixed geometry on a <see cref="CinemachineCamera"/>.
    /// <para>
    /// The camera direction changes only with the board yaw. The lens <i>parameters</i>
    /// (orthographic size, or FOV/distance) and the <i>aim offset</i> come from ONE solve:
    /// the fixed-height body plane must stay on screen while the framed cells fit. The smallest
    /// parameters that satisfy both the width fit and the height fit win.
    /// </para>
    /// <para>A board that fits inside the window is framed whole and centred. A larger board is
    /// followed, with the aim clamped inside the board.</para>
    /// </summary>
    public static class CameraRig
    {
        /// <summary>Cells of floor kept in view beyond the framed cells on each side.</summary>
        public const float SideMargin       = 0.4f;
        /// <summary>Height of the body plane above the floor that must stay on screen.</summary>
        public const float BodyHeight       = 1.4f;
        public const int   MinWindow        = 5;
        public const int   MaxWindow        = 25;
        public const float MinCellPx        = 48f;

        /// <summary>
        /// Lookahead, seconds: the position composer aims ahead along the movement by this much.
        /// 0 disables it. See <see cref="Follow"/>.
        /// </summary>
        public static float LookaheadTime = 0f;

        /// <summary>Reference edge reveal, in cells.</summary>
        public const float DefaultEdgeReveal = 1f;

        /// <summary>
        /// Edge reveal, in cells: how far the aim may push past the board envelope when the
        /// target is near a board edge. 0 disables the push.
        /// </summary>
        public static float EdgeReveal;

        /// <summary>Ramp length, in cells from the board edge, over which the reveal push fades out.</summary>
        public const float RevealRamp = 3f;

        /// <summary>
        /// UI chrome heights, in pixels, at the top and the bottom of the screen. The solve frames
        /// the band between them instead of the whole screen. Zero = whole screen.
        /// </summary>
        public static float TopInsetPx;
        public static float BottomInsetPx;

        static int      _framedPixelWidth;
        static int      _framedPixelHeight;
        static float    _framedTopInset;
        static float    _framedBottomInset;
        static Override _framedForced;

        static CinemachineBrain             _brain;
        static CinemachineCamera            _vcam;
        static CinemachinePositionComposer  _composer;
        static Transform                    _anchor;
        static Vector2 _aimLo, _aimHi;
        static Vector2 _boardLo, _boardHi;

        const float SettleSeconds    = 0.5f;
        const int   SettleFrames     = 5;
        const float GlideSettleSpeed = 0.02f;
        const float GlideMaxSeconds  = 2.5f;

        static bool    _gliding;
        static float   _glideStart;
        static float   _yawFrom;
        static float   _yawTo;
        static Vector3 _glideLastPos;

        public const int ProbeWindowW = 11;
        public const int ProbeWindowH = 7;
        const float ProbeBias  = 0.25f;
        const float ProbeSlack = 0.6f;

        static Framing _f;
        static float   _vPoint;

        // ---- state -----------------------------------------------------------------

        public static int         Current { get; private set; }
        public static string      CurrentName => Presets[Current].Name;

        /// <summary>The board's world yaw, in degrees.</summary>
        public static float       Yaw     { get; private set; }

        public static void        SetYaw(Camera cam, float yaw)
        {
            if (InRoom) return; // the room's heading is fixed
            // While gliding, only retarget the glide's final heading.
            if (_gliding) { _yawTo = Mathf.Repeat(yaw, 360f); return; }
            Yaw      = Mathf.Repeat(yaw, 360f);
            _snapNext = true;
            Frame(cam);
        }


        static Quaternion YawRotation => Quaternion.Euler(0f, Yaw, 0f);

        /// <summary>
        /// Set the window dimensions in cells, clamped to <see cref="MinWindow"/>..<see cref="MaxWindow"/>.
        /// The next <see cref="Refit"/> re-frames.
        /// </summary>
        public static void SetWindow(int w, int h)
        {
            WindowW = Mathf.Clamp(w, MinWindow, MaxWindow);
            WindowH = Mathf.Clamp(h, MinWindow, MaxWindow);
            _framedPixelWidth = -1; // next Refit re-frames whether or not the aspect changed
        }

        public static CameraMode  Mode    { get; private set; }

        /// <summary>Grow or shrink the window by <paramref name="cells"/> in each axis and re-frame.</summary>
        public static void  ZoomWindow(Camera cam, int cells) { SetWindow(WindowW + cells, WindowH + cells); Frame(cam); }

        /// <summary>Force the camera policy; Auto for play.</summary>
        public static Override Forced { get; set; }

        public static bool Following   { get; private set; }

        /// <summary>
        /// The board has been swapped for a collection room: framing covers the room whole until
        /// <see cref="Fit"/> or <see cref="Glide"/> hands it back.
        /// </summary>
        public static bool InRoom { get; private set; }

        /// <summary>Screen pixels per world unit.</summary>
        public static float        CellPx        { get; private set; }

        /// <summary>Far/near floor extents along the forward axis, relative to the aim point, and the visible half-width.</summary>
        public static float        VisibleNear   => _f.Near;
        public static float        VisibleFar    => _f.Far;
        public static float        VisibleHalfWidth => _f.HalfWidth;


        // ---- public API ------------------------------------------------------------

        public static CinemachineCamera VirtualCamera => _vcam;
        public static Transform         Anchor        => _anchor;

        public static void Apply(Camera cam)                          => Apply(cam, Current);
        public static void Apply(Camera cam, int preset) { Current = (preset + Presets.Length) % Presets.Length; Frame(cam); }
        public static void Next(Camera cam) => Apply(cam, Current + 1);

        /// <summary>Cycle <see cref="Forced"/> and re-frame.</summary>
        public static void NextOverride(Camera cam) { Forced = (Override)(((int)Forced + 1) % 3); Frame(cam); }

        /// <summary>Reframe for a board size and camera mode, keeping the current yaw.</summary>
        public static void Fit(Camera cam, int width, int height, CameraMode mode) { Fit(cam, width, height, mode, Yaw); }

        public static void Fit(Camera cam, int width, int height, CameraMode mode, float yaw)
        {
            _gliding  = false;
            InRoom    = false;
            BoardWidth = Mathf.Max(1, width);
            BoardHeight = Mathf.Max(1, height);
            Mode       = mode;
            Yaw        = Mathf.Repeat(yaw, 360f);
            _snapNext  = true;
            Frame(cam);
        }

        /// <summary>
        /// A collection room enters: <see cref="BoardWidth"/> × <see cref="BoardHeight"/> become the
        /// room's rect and the room is framed whole.
        /// </summary>
        public static void FitRoom(Camera cam, int width, int height, float yaw)
        {
            _gliding   = false;
            InRoom     = true;
            BoardWidth = Mathf.Max(1, width);
            BoardHeight = Mathf.Max(1, height);
            Yaw        = Mathf.Repeat(yaw, 360f);
            _snapNext  = true;
            Frame(cam);
        }

        /// <summary>Recompute the parameters from the current board size, window and preset.</summary>
        public static void Reframe(Camera cam) => Frame(cam);

        /// <summary>
        /// Per-frame update: advances a glide, gates the shake, and refits only on a resize,
        /// an inset change or a camera-override change.
        /// </summary>
        public static void Refit(Camera cam)
        {
            if (_gliding) { TickGlide(cam); }
            GateShake();
            bool asPolicy = Forced != _framedForced || !Mathf.Approximately(TopInsetPx, _framedTopInset) || !Mathf.Approximately(BottomInsetPx, _framedBottomInset);
            if (cam.pixelWidth == _framedPixelWidth && cam.pixelHeight == _framedPixelHeight && !asPolicy) return;
            bool bySize = cam.pixelWidth != _framedPixelWidth || cam.pixelHeight != _framedPixelHeight;
            Frame(cam);
            // A resize, or a refit right after a cut, re-seats the follow camera.
            bool recut = bySize || Time.unscaledTime - _cutAt < SettleSeconds || Time.frameCount - _cutFrame <= SettleFrames;
            if (Following && !_gliding && recut) _snapNext = true;
        }

        /// <summary>Re-frame now and snap while following. Never while gliding.</summary>
        public static void Settle(Camera cam)
        {
            if (cam == null || _gliding || _vcam == null) return;
            Frame(cam);
            if (Following) Snap();
        }

        public static bool Gliding => _gliding;

        /// <summary>
        /// Turn to a new yaw and let the virtual camera drift from its current pose to the new frame.
        /// A turn larger than <see cref="GlideMaxTurn"/> is a plain <see cref="Fit"/>.
        /// </summary>
        public static void Glide(Camera cam, int width, int height, CameraMode mode, float yaw, Vector3 ghostShift)
        {
            if (cam == null) return;
            if (Mathf.Abs(Mathf.DeltaAngle(Yaw, yaw)) > GlideMaxTurn) { Fit(cam, width, height, mode, yaw); return; }
            InRoom   = false;
            EnsureRig(cam);
            Vector3    pos   = cam.transform.position + ghostShift;
            Quaternion rot   = cam.transform.rotation;
            _glideLastPos    = pos;
            BoardWidth = Mathf.Max(1, width);
            BoardHeight = Mathf.Max(1, height);
            Mode         = mode;
            _yawFrom = Yaw;
            _yawTo   = Mathf.Repeat(yaw, 360f);
            _gliding = true;
            _glideStart = Time.time;
            _snapNext = false;
            Frame(cam);
            _vcam.ForceCameraPosition(pos, rot); // the drift starts from the current pose
        }

        /// <summary>
        /// Each frame while gliding: ease the yaw toward the target, then end the glide once the
        /// camera has settled or the glide has run too long.
        /// </summary>
        static void TickGlide(Camera cam)
        {
            float turn = GlideTurnSeconds > 0f ? Mathf.Clamp01((Time.time - _glideStart) / GlideTurnSeconds) : 1f;
            bool  turning = !Mathf.Approximately(Mathf.DeltaAngle(_yawFrom, _yawTo), 0f) && turn < 1f;
            if (turning)
            {
                Yaw = Mathf.Repeat(Mathf.LerpAngle(_yawFrom, _yawTo, Mathf.SmoothStep(0f, 1f, turn)), 360f);
                Frame(cam);
            }
            else if (!Mathf.Approximately(Yaw, _yawTo))
            {
                Yaw = _yawTo; // the exact target
                Frame(cam);
            }
            Vector3 pos   = _vcam.transform.position;
            float   drift = (pos - _glideLastPos).magnitude;
            _glideLastPos = pos;
            // End only once the yaw has arrived and a minimum time has elapsed.
            if (!turning && Time.time - _glideStart > 0.2f)
                if (drift < GlideSettleSpeed || Time.time - _glideStart > GlideMaxSeconds)
                { _gliding = false; Frame(cam); }
        }

        /// <summary>Called every frame while playing: moves the anchor to the target, pushed by the edge reveal and clamped to the aim bounds.</summary>
        public static void Follow(Camera cam, Vector3 target, float dt)
        {
            if (!Following || _anchor == null) return;
            _anchor.position = ClampAim(target + RevealPush(target, EdgeReveal, _right, _forward, _boardLo, _boardHi));
            if (_snapNext) Snap();
        }

        /// <summary>
        /// Push the aim point outward, independently per axis, when the target is near the board
        /// envelope: the full reveal at the edge, tapering off over <see cref="RevealRamp"/> cells.
        /// </summary>
        static Vector3 RevealPush(Vector3 target, float reveal, Vector3 right, Vector3 forward, Vector2 lo, Vector2 hi)
        {
            if (reveal <= 0f) return Vector3.zero;
            float a = Vector3.Dot(target, right), b = Vector3.Dot(target, forward);
            float dRight   = reveal * (Ramp(hi.x - a) - Ramp(a - lo.x));
            float dForward = reveal * (Ramp(hi.y - b) - Ramp(b - lo.y));
            return right * dRight + forward * dForward;
        }

        static float Ramp(float fromEdge)
        {
            return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(1f - (fromEdge - 0.5f) / RevealRamp));
        }
        static Vector3 ClampAim(Vector3 v)
        {
            float r = Mathf.Clamp(Vector3.Dot(v, _right),   _aimLo.x, _aimHi.x);
            float f = Mathf.Clamp(Vector3.Dot(v, _forward), _aimLo.y, _aimHi.y);
            Vector3 clamped = _right * r + _forward * f; clamped.y = 0f;
            return clamped;
        }

        // ---- solver ----------------------------------------------------------------

        /// <summary>
        /// Fraction of the visible width that a board of <paramref name="width"/> cells takes up
        /// for the given screen size, insets and preset.
        /// </summary>
        public static float WidthFraction(int width, int height, float topInsetPx, float bottomInsetPx, int pixelW, int pixelH, int preset)
        {
            Preset    p = Presets[(preset + Presets.Length) % Presets.Length];
            float aspect = pixelH > 0 ? (float)pixelW / pixelH : 16f / 9f;
            Band(topInsetPx, bottomInsetPx, pixelH, out float vTop, out float vBot);
            Framing f = Forced == Override.ForceFixed
                ? Compute(p, width, height, aspect, vTop, vBot, pixelH, false)
                : Compute(p, WindowW, WindowH, aspect, vTop, vBot, pixelH, true);
            return Mathf.Clamp01((width * 0.5f + SideMargin) / f.HalfWidth);
        }

        static void Band(float topInsetPx, float bottomInsetPx, int pixelH, out float vTop, out float vBot)
        {
            float h   = Mathf.Max(1, pixelH);
            float top = Mathf.Clamp(topInsetPx    / h, 0f, 0.35f);
            float bot = Mathf.Clamp(bottomInsetPx / h, 0f, 0.35f);
            vTop =  1f - 2f * top; // viewport Y of the framed top edge, -1..1
            vBot = -(1f - 2f * bot);
        }

        static Framing Compute(Preset p, int cellsW, int cellsH, float aspect, float vTop, float vBot, int pixelH, bool capCells)
            => Compute(p, cellsW, cellsH, aspect, vTop, vBot, pixelH, capCells, ScreenBias);

        /// <summary>
        /// Solve the lens size, camera distance and visible floor extents for a framed area of
        /// <paramref name="cellsW"/> × <paramref name="cellsH"/> cells.
        /// </summary>
        static Framing Compute(Preset p, int cellsW, int cellsH, float aspect, float vTop, float vBot, int pixelH, bool capCells, float bias)
        {
            float pitch = p.Pitch * Mathf.Deg2Rad;
            float sinP = Mathf.Sin(pitch), cosP = Mathf.Cos(pitch);

            float vHeight = cellsH + 2f * p.Margin;   // floor depth to frame
            float halfW   = cellsW * 0.5f + SideMargin;
            float vPoint  = Mathf.Clamp(0.5f * (vTop + vBot) - 2f * bias, vBot + 0.1f, vTop - 0.1f);

            Framing f = default;
            if (p.Orthographic)
            {
                float size = Mathf.Max((vHeight * sinP + BodyHeight * cosP) / (vTop - vBot), halfW / aspect);
                if (capCells) size = Mathf.Min(size, pixelH / (2f * MinCellPx));
                f.Height   = size;
                f.Distance = 20f + BoardHeight; // any finite value; the orthographic size fixes the framing
                f.Far      = ((vTop - vPoint) * size - BodyHeight * cosP) / sinP;
                f.Near     = (vBot - vPoint) * size / sinP;
                f.HalfWidth = size * aspect;
                f.CellPx   = pixelH / (2f * size);
            }
            else
            {
                float tanF = Mathf.Tan(p.Fov * 0.5f * Mathf.Deg2Rad);
                float alphaTop = Mathf.Max(8f * Mathf.Deg2Rad, (pitch - Mathf.Atan(vTop * tanF))); // the top ray must still hit the floor
                float alphaBot = (pitch - Mathf.Atan(vBot * tanF));
                float alphaPt  = (pitch - Mathf.Atan(vPoint * tanF)); // where the aim point sits
                float cotTop = 1f / Mathf.Tan(alphaTop), cotBot = 1f / Mathf.Tan(alphaBot), cotPt = 1f / Mathf.Tan(alphaPt);

                // Camera height from the depth fit and from the width fit; the larger wins.
                float r  = sinP + cotPt * cosP;
                float a  = (vHeight + BodyHeight * cotTop) / Mathf.Max(0.01f, cotTop - cotBot);
                float hH = halfW / (r * tanF * aspect);
                float height = Mathf.Max(a, hH);
                if (capCells) height = Mathf.Min(height, pixelH / (2f * MinCellPx * tanF) / r);

                f.Height    = height;
                f.AimCot    = cotPt;
                f.Distance  = height * r;
                f.Far       = (height - BodyHeight) * cotTop - height * cotPt;
                f.Near      = height * cotBot        - height * cotPt;
                f.HalfWidth = height * r * tanF * aspect;
                f.CellPx    = pixelH / (2f * height * r * tanF);
            }
            return f;
        }

        /// <summary>
        /// The camera pose for a board of <paramref name="w"/> × <paramref name="h"/> at
        /// <paramref name="yaw"/> with the first preset: <paramref name="whole"/> frames the whole
        /// board centred, otherwise a probe window follows <paramref name="target"/>.
        /// </summary>
        public static Vector3 ProbePose(int w, int h, float yaw, bool whole, float aspect, int pixelH, Vector3 target,
                                        out Quaternion rotation)
            => ProbePose(w, h, yaw, whole, aspect, pixelH, target, 0f, out rotation);

        public static Vector3 ProbePose(int w, int h, float yaw, bool whole, float aspect, int pixelH, Vector3 target, float reveal,
                                        out Quaternion rotation)
        {
            Preset p  = Presets[0];
            float cotDir = Mathf.Clamp(-0.5f, -0.9f, 0.9f);
            Framing f = Compute(p, whole ? w : ProbeWindowW, whole ? h : ProbeWindowH, aspect, 1f, -1f, pixelH, !whole, ProbeBias);
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
            Vector3 right = rot * Vector3.right, forward = rot * Vector3.forward;

            float minR = float.MaxValue, maxR = float.MinValue, minF = float.MaxValue, maxF = float.MinValue;
            for (int k = 0; k < 4; k++)
            {
                Vector3 c = new Vector3((k & 1) == 0 ? -0.5f : w - 0.5f, 0f, (k & 2) == 0 ? -0.5f : h - 0.5f);
                float pr = Vector3.Dot(c, right), pf = Vector3.Dot(c, forward);
                minR = Mathf.Min(minR, pr); maxR = Mathf.Max(maxR, pr); minF = Mathf.Min(minF, pf); maxF = Mathf.Max(maxF, pf);
            }

            Vector3 boardMid = new Vector3((w - 1) * 0.5f, 0f, (h - 1) * 0.5f);
            Vector3 aimPt    = boardMid - forward * (0.5f * (f.Far + f.Near));     // centred when whole

            if (!whole)
            {
                float aimLoR  = minR - SideMargin + (1f - ProbeSlack) * f.HalfWidth;
                float aimHiR  = maxR + SideMargin - (1f - ProbeSlack) * f.HalfWidth;
                float aimLoFw = minF + (1f - ProbeSlack) * -f.Near, aimHiFw = maxF - (1f - ProbeSlack) * f.Far;
                if (aimLoR > aimHiR) { aimLoR = aimHiR = Vector3.Dot(boardMid, right); }
                if (aimLoFw > aimHiFw) { aimLoFw = aimHiFw = Vector3.Dot(aimPt, forward); }
                reveal = Mathf.Max(0f, reveal);
                aimLoR  -= reveal; aimHiR  += reveal; aimLoFw -= reveal; aimHiFw += reveal;
                Vector3 overT = target + RevealPush(target, reveal, right, forward, new Vector2(minR, minF), new Vector2(maxR, maxF));
                float r  = Mathf.Clamp(Vector3.Dot(overT, right),   aimLoR,  aimHiR);
                float fw = Mathf.Clamp(Vector3.Dot(overT, forward), aimLoFw, aimHiFw);
                aimPt = right * r + forward * fw; aimPt.y = 0f;
            }

            float t = p.Pitch * Mathf.Deg2Rad;
            float sinP = Mathf.Sin(t), cosP = Mathf.Cos(t);
            Vector3 toCamUp    = rot * new Vector3(0f, sinP, -cosP); // toward camera: up, behind
            Vector3 toCamLevel = rot * new Vector3(0f, cosP, sinP);
            float vPoint = -cotDir * f.Distance * Mathf.Tan(p.Fov * 0.5f * Mathf.Deg2Rad);

            rotation = Quaternion.Euler(p.Pitch, yaw, 0f);
            return aimPt + toCamUp * f.Distance + toCamLevel * vPoint;
        }

        static void EnsureRig(Camera cam)
        {
            // One brain per camera: rebind when the camera changes.
            if (_brain == null || _brain.gameObject != cam.gameObject)
            {
                _brain = cam.GetComponent<CinemachineBrain>();
                if (_brain == null) _brain = cam.gameObject.AddComponent<CinemachineBrain>();
                var lensOverride = _brain.LensModeOverride;
                lensOverride.Enabled     = true;
                lensOverride.DefaultMode = LensSettings.OverrideModes.Perspective;
                _brain.LensModeOverride  = lensOverride;
            }
            // Follow target first: the virtual camera needs it.
            if (_anchor == null) _anchor = new GameObject("CameraAnchor").transform;
            if (_vcam == null)
            {
                var go = new GameObject("FollowCamera");
                _vcam = go.AddComponent<CinemachineCamera>();
                _composer = go.AddComponent<CinemachinePositionComposer>();
                _vcam.Follow = _anchor;
            }
            EnsureShake();
        }

        // ---- camera shake ------------------------------------------------------------

        /// <summary>
        /// One impulse = one bump: a decaying wobble of <see cref="ShakeSeconds"/> on
        /// <see cref="ShakeChannel"/>, applied in camera space by a listener on the virtual camera.
        /// No shake is started while gliding, and the listener's gain is zero during a glide.
        /// </summary>
        public const float ShakeSeconds = 0.25f;
        const int ShakeChannel = 1;
        static CinemachineImpulseListener _listener;
        static CinemachineImpulseSource _impulse;

        static void EnsureShake()
        {
            if (_vcam == null || !ShakeEnabled) return;
            if (_listener == null)
            {
                _listener = _vcam.gameObject.AddComponent<CinemachineImpulseListener>();
                _listener.ApplyAfter            = CinemachineCore.Stage.Noise;
                _listener.ChannelMask           = ShakeChannel;
                _listener.Gain                  = 1f;
                _listener.Use2DDistance         = false;
                _listener.UseCameraSpace        = true;
                _listener.SignalCombinationMode = CinemachineImpulseListener.SignalCombinationModes.Additive;
                _listener.ReactionSettings      = new CinemachineImpulseListener.ImpulseReaction { AmplitudeGain = 0f, FrequencyGain = 1f, Duration = 0f };
            }
            if (_impulse == null)
            {
                _impulse = _vcam.gameObject.AddComponent<CinemachineImpulseSource>();
                _impulse.ImpulseDefinition = new CinemachineImpulseDefinition
                {
                    ImpulseChannel     = ShakeChannel,
                    ImpulseType        = CinemachineImpulseDefinition.ImpulseTypes.Uniform,
                    ImpulseShape       = CinemachineImpulseDefinition.ImpulseShapes.Custom,
                    CustomImpulseShape = ShakeShape(),
                    ImpulseDuration    = ShakeSeconds
                };
            }
        }

        /// <summary>Map an on-screen direction to the world direction under the current yaw, in quarter turns.</summary>
        public static Direction ToWorld(Direction onScreen)
        {
            int k = Mathf.RoundToInt(Yaw / 90f) & 3;
            Direction r = onScreen;
            for (int i = 0; i < k; i++) r = r.TurnRight();
            return r;
        }

        static AnimationCurve ShakeShape() => new AnimationCurve(
            new Keyframe(0f, 0f), new Keyframe(0.08f, 1f), new Keyframe(0.25f, -0.65f),
            new Keyframe(0.45f, 0.4f), new Keyframe(0.65f, -0.2f), new Keyframe(0.85f, 0.07f), new Keyframe(1f, 0f));

        public static void Shake(float amplitude)
        {
            if (!ShakeEnabled || _gliding || _impulse == null || amplitude <= 0f) return;
            float a = UnityEngine.Random.value * Mathf.PI * 2f; // random direction in the screen plane
            _impulse.GenerateImpulseAtPositionWithVelocity(_impulse.transform.position, new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f) * amplitude);
        }

        static void GateShake() { EnsureShake(); if (_listener != null) _listener.Gain = ShakeEnabled && !_gliding ? 1f : 0f; } // no shake during a glide

        static void Frame(Camera cam)
        {
            if (cam == null) return;
            EnsureRig(cam);
            Preset p = Presets[Current];
            int W = Mathf.Max(1, cam.pixelWidth), H = Mathf.Max(1, cam.pixelHeight);
            float aspect = (float)W / H;
            Band(TopInsetPx, BottomInsetPx, H, out float vTop, out float vBot);

            _vPoint = Mathf.Clamp(0.5f * (vTop + vBot) - 2f * ScreenBias, vBot + 0.1f, vTop - 0.1f);
            const string REASON_WIDE = "whole board in ";
            bool fits = BoardWidth <= WindowW && BoardHeight <= WindowH;
            string window = "window " + WindowW + "x" + WindowH;

            if (InRoom)                                          { Following = false; _f = Compute(p, BoardWidth, BoardHeight, aspect, vTop, vBot, H, false); Reason = "collection room"; }
            else if (Forced == Override.ForceFixed)              { Following = false; _f = Compute(p, BoardWidth, BoardHeight, aspect, vTop, vBot, H, false); Reason = "whole board (forced)"; }
            else { _f = Compute(p, WindowW, WindowH, aspect, vTop, vBot, H, true);
                   if (Forced == Override.ForceFollow) { Following = true; Reason = "follow (forced), " + window; }
                   else if (fits)                     { Following = false; Reason = REASON_WIDE + window; }
                   else                               { Following = true; Reason = "follow, " + window; } // board larger than the window
            }


            CellPx = _f.CellPx;

            _vcam.transform.rotation = Quaternion.Euler(p.Pitch, Yaw, 0f);
            LensSettings lens = _vcam.Lens; lens.NearClipPlane = 0.1f; lens.FarClipPlane = 200f;
            lens.FieldOfView = p.Fov; lens.OrthographicSize = _f.Height;
            lens.ModeOverride = p.Orthographic ? LensSettings.OverrideModes.Orthographic : LensSettings.OverrideModes.Perspective;
            _vcam.Lens = lens;

            cam.orthographic = p.Orthographic;
            cam.clearFlags = SkyBackdrop.IsOn(cam) ? CameraClearFlags.Skybox : CameraClearFlags.SolidColor;
            cam.backgroundColor = new Color(0.09f, 0.10f, 0.13f);



            ScreenComposerSettings comp = _composer.Composition;
            comp.ScreenPosition   = new Vector2(0f, -_vPoint * 0.5f); // composer screen space is -0.5..0.5; _vPoint is -1..1
            comp.DeadZone.Enabled = Following && DeadZone > 0f;
            comp.DeadZone.Size    = new Vector2(DeadZone * 2f, DeadZone * 2f);
            comp.HardLimits.Enabled = false;
            _composer.Composition   = comp;
            _composer.CameraDistance = _f.Distance;
            _composer.DeadZoneDepth = 0f;
            float damp = _gliding ? GlideDamping : (Following ? Damping : 0f);
            _composer.Damping = new Vector3(damp, damp, 0f);
            // Lookahead aims ahead of the target while following; the fit above is unchanged.
            LookaheadSettings look = _composer.Lookahead;
            look.Enabled    = Following && LookaheadTime > 0f;
            look.Time       = LookaheadTime;
            look.Smoothing  = 10f;
            look.IgnoreY    = true;  // height changes do not move the aim
            _composer.Lookahead = look;
            _composer.CenterOnActivate = true;

            // Aim bounds in the yawed right/forward axes.
            _right = YawRotation * Vector3.right; _forward = YawRotation * Vector3.forward;
            ProjectBoard(out float minR, out float maxR, out float minF, out float maxF);
            Vector3 boardMid = new Vector3((BoardWidth - 1) * 0.5f, 0f, (BoardHeight - 1) * 0.5f);
            Vector3 aimPt    = boardMid - _forward * (0.5f * (_f.Far + _f.Near)); // centred aim point
            if (Following)
            {
                float aimLoR  = minR - SideMargin + (1f - EdgeSlack) * _f.HalfWidth;
                float aimHiR  = maxR + SideMargin - (1f - EdgeSlack) * _f.HalfWidth;
                float aimLoFw = minF + (1f - EdgeSlack) * -_f.Near, aimHiFw = maxF - (1f - EdgeSlack) * _f.Far;
                if (aimLoR > aimHiR)   { aimLoR = aimHiR = Vector3.Dot(boardMid, _right); }
                if (aimLoFw > aimHiFw) { aimLoFw = aimHiFw = Vector3.Dot(aimPt, _forward); }
                float rev = Mathf.Max(0f, EdgeReveal);
                _aimLo = new Vector2(aimLoR - rev, aimLoFw - rev); _aimHi = new Vector2(aimHiR + rev, aimHiFw + rev);
                _boardLo = new Vector2(minR, minF); _boardHi = new Vector2(maxR, maxF);
                _anchor.position = ClampAim(_snapNext ? aimPt : _anchor.position);
            }
            else
            {
                // whole: the aim is pinned to the centred point
                _aimLo = _aimHi = new Vector2(Vector3.Dot(aimPt, _right), Vector3.Dot(aimPt, _forward));
                _anchor.position = aimPt;
                if (!_gliding) Snap();
            }


            _framedPixelWidth  = cam.pixelWidth;
            _framedPixelHeight = cam.pixelHeight;
            _framedTopInset    = TopInsetPx;
            _framedBottomInset = BottomInsetPx;
            _framedForced      = Forced;
        }

        /// <summary>
        /// The camera's offset from the aim point for the current solve, including the vertical
        /// screen-point shift.
        /// </summary>
        static Vector3 CameraOffset(Preset p)
        {
            float t = p.Pitch * Mathf.Deg2Rad, sinP = Mathf.Sin(t), cosP = Mathf.Cos(t);
            Vector3 toCamUp    = YawRotation * new Vector3(0f, sinP, -cosP);
            Vector3 toCamLevel = YawRotation * new Vector3(0f, cosP, sinP);
            float vPoint = p.Orthographic
                ? -_vPoint * _f.Height
                : -_vPoint * _f.Distance * Mathf.Tan(p.Fov * 0.5f * Mathf.Deg2Rad);
            return toCamUp * _f.Distance + toCamLevel * vPoint;
        }

        static void Snap()
        {
            if (_vcam == null || _anchor == null) return;
            Preset p = Presets[Current];
            _vcam.ForceCameraPosition(_anchor.position + CameraOffset(p), Quaternion.Euler(p.Pitch, Yaw, 0f));
            _vcam.PreviousStateIsValid = false;
            _snapNext = false;
            _cutAt    = Time.unscaledTime;
            _cutFrame = Time.frameCount;
        }

        static void ProjectBoard(out float minR, out float maxR, out float minF, out float maxF)
        {
            minR = minF = float.MaxValue; maxR = maxF = float.MinValue;
            for (int k = 0; k < 4; k++)
            {
                Vector3 c = new Vector3((k & 1) == 0 ? -0.5f : BoardWidth - 0.5f, 0f, (k & 2) == 0 ? -0.5f : BoardHeight - 0.5f);
                float r = Vector3.Dot(c, _right), f = Vector3.Dot(c, _forward);
                minR = Mathf.Min(minR, r); maxR = Mathf.Max(maxR, r); minF = Mathf.Min(minF, f); maxF = Mathf.Max(maxF, f);
            }
        }


        // ---- data ------------------------------------------------------------------

        /// <summary>
        /// View preset: pitch, projection, field of view and the floor margin kept in view.
        /// </summary>
        public struct Preset
        {
            public string Name;
            public float  Pitch;       // degrees above horizontal
            public bool   Orthographic;
            public float  Fov;         // perspective only
            public float  Margin;      // cells, each way
        }

        public static readonly Preset[] Presets = {
            new Preset() { Name = "3/4 45 persp", Pitch = 45f,    Orthographic = false, Fov = 32f, Margin = 0.5f },
            new Preset() { Name = "3/4 52 persp", Pitch = 52f,    Orthographic = false, Fov = 32f, Margin = 0.45f },
            new Preset() { Name = "low 38 persp", Pitch = 38f,    Orthographic = false, Fov = 30f, Margin = 0.6f },
            new Preset() { Name = "top 60 ortho", Pitch = 60f,    Orthographic = true,              Margin = 0.3f }
        };

        /// <summary>The window: how many cells the camera holds at once while following.</summary>
        public static int WindowW { get; private set; } = ProbeWindowW;
        public static int WindowH { get; private set; } = ProbeWindowH;

        /// <summary>Position composer tuning: follow damping, dead zone size and the slack of the aim bounds.</summary>
        public static float Damping      = 0.4f;
        public static float DeadZone     = 0.06f;
        public static float EdgeSlack    = 0.6f;
        /// <summary>Vertical shift of the aim point on screen.</summary>
        public static float ScreenBias   = 0.25f;

        public static bool BehindOnSpawn = true;

        public static int  BoardWidth   { get; private set; } = 11;
        public static int  BoardHeight  { get; private set; } = 11;
        public static string Reason     { get; private set; } = "fixed";

        // ---- state -----------------------------------------------------------------

        static bool _snapNext = true;
        static Vector3 _right = Vector3.right, _forward = Vector3.forward;
        static float _cutAt = -1f; static int _cutFrame = -100; // time and frame of the last cut
        public static float GlideTurnSeconds = 0.4f; // duration of the yaw turn
        public static float GlideDamping    = 0.4f; // composer damping while gliding
        public static float GlideMaxTurn    = 100f; // larger turns cut instead of gliding
        public static bool  ShakeEnabled    = true;
        struct Framing
        {
            public float Height, AimCot, Distance, Near, Far, HalfWidth, CellPx;
        }
        public enum Override { Auto, ForceFixed, ForceFollow }
    }
}
