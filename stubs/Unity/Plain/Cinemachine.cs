// Stand-in for Unity's Cinemachine 3 package: not its code; only what ALLATRO's scripts call. Keeps values, drives no camera.
using UnityEngine;

namespace Unity.Cinemachine
{
    public partial struct LensSettings
    {
        public enum OverrideModes { None, Orthographic, Perspective, Physical }
        public float FieldOfView, OrthographicSize, NearClipPlane, FarClipPlane;
        public OverrideModes ModeOverride;
    }

    public partial struct CameraState
    {
        internal Vector3 Position;
        internal Quaternion Orientation;
        public Vector3 GetFinalPosition() => Position;
        public Quaternion GetFinalOrientation() => Orientation;
    }

    public static partial class CinemachineCore
    {
        public enum Stage { Body, Aim, Noise, Finalize }
    }

    public partial class CinemachineCamera : MonoBehaviour
    {
        static CinemachineCamera _live;
        public LensSettings Lens = new LensSettings { FieldOfView = 60f, OrthographicSize = 5f, NearClipPlane = 0.1f, FarClipPlane = 5000f };
        public Transform Follow;
        public bool PreviousStateIsValid { get; set; }
        public CameraState State { get; private set; }
        public bool IsLive => _live == this;
        /// <summary>
        /// The last camera to call this is the only live one; in Cinemachine the brain picks the
        /// live camera by priority.
        /// </summary>
        public void Prioritize() => _live = this;
        public void ForceCameraPosition(Vector3 pos, Quaternion rot) { transform.position = pos; transform.rotation = rot; }
        /// <summary>
        /// State only copies the transform; unlike Cinemachine, no follow, composer or noise stage
        /// moves the camera.
        /// </summary>
        public void InternalUpdateCameraState(Vector3 worldUp, float deltaTime)
            => State = new CameraState { Position = transform.position, Orientation = transform.rotation };
    }

    public partial class CinemachineBrain : MonoBehaviour
    {
        public partial struct LensModeOverrideSettings { public bool Enabled; public LensSettings.OverrideModes DefaultMode; }
        public LensModeOverrideSettings LensModeOverride;
    }

    public partial struct ScreenComposerSettings
    {
        public partial struct DeadZoneSettings { public bool Enabled; public Vector2 Size; }
        public partial struct HardLimitSettings { public bool Enabled; }
        public Vector2 ScreenPosition;
        public DeadZoneSettings DeadZone;
        public HardLimitSettings HardLimits;
    }

    public partial struct LookaheadSettings { public bool Enabled, IgnoreY; public float Time, Smoothing; }

    public partial class CinemachinePositionComposer : MonoBehaviour
    {
        public ScreenComposerSettings Composition;
        public LookaheadSettings Lookahead;
        public float CameraDistance = 10f, DeadZoneDepth;
        public Vector3 Damping = Vector3.one;
        public bool CenterOnActivate = true;
    }

    public partial class CinemachineSplineDolly : MonoBehaviour
    {
        public float CameraPosition;
    }

    public partial class CinemachineImpulseDefinition
    {
        public enum ImpulseTypes { Uniform, Dissipating, Propagating, Legacy }
        public enum ImpulseShapes { Custom, Recoil, Bump, Explosion, Rumble }
        public int ImpulseChannel = 1;
        public ImpulseTypes ImpulseType;
        public ImpulseShapes ImpulseShape;
        public AnimationCurve CustomImpulseShape;
        public float ImpulseDuration = 0.2f;
    }

    public partial class CinemachineImpulseSource : MonoBehaviour
    {
        public CinemachineImpulseDefinition ImpulseDefinition = new CinemachineImpulseDefinition();
        /// <summary>
        /// Empty: no impulse reaches any listener, unlike Cinemachine, which emits a shake signal.
        /// </summary>
        public void GenerateImpulseAtPositionWithVelocity(Vector3 position, Vector3 velocity) { }
    }

    public partial class CinemachineImpulseListener : MonoBehaviour
    {
        public enum SignalCombinationModes { Additive, UseLargest }
        public partial struct ImpulseReaction { public float AmplitudeGain, FrequencyGain, Duration; }
        public CinemachineCore.Stage ApplyAfter = CinemachineCore.Stage.Aim;
        public int ChannelMask = 1;
        public float Gain = 1f;
        public bool Use2DDistance, UseCameraSpace = true;
        public SignalCombinationModes SignalCombinationMode;
        public ImpulseReaction ReactionSettings;
    }
}
