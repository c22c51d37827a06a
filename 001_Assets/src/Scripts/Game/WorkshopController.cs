/*
 * Runs a paint workshop around one character body. It frames the body with a fixed-pitch orbit
 * camera whose distance is found by bisection, routes mouse and keyboard input through DyePainter
 * into a DyeDocument that DyeComposer uploads to the body, and plays timed reactions that turn and
 * animate the body after edits. Update gives input to one layer per frame in a fixed order:
 * overlay, publish dialog, create screen, help, menu, Style page, then painting. Every early exit
 * still advances the reaction. Reward unlocks gate presets, stamps and reward colours, and the
 * showcase code publishes or fetches looks by polling a MatchClient.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ALLATRO.Game.Dye;
using ALLATRO.Game.Outfits;
using ALLATRO.Sim;
using ALLATRO.Sim.Collection;
using ALLATRO.Sim.Transport;
using UnityEngine;
using UnityEngine.InputSystem;
using Random = System.Random;

namespace ALLATRO.Game
{
    /// <summary>
    /// The Draletro workshop: orbit one body, paint it, and leave with a saved look. Two levels:
    /// the quick one (random, save, detail) and the detail one with the full tool set — zone
    /// colours, finishes, brush / bucket / stamp, presets, body archetypes and the file actions.
    /// The debug panel is drawn by this controller's OnGUI when the scene has no panel binder.
    /// Dye reactions (the dyed part presented and animated) play on the quick level only; the
    /// greeting, the save and the preview play on both.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class WorkshopController : MonoBehaviour
    {
        /// <summary>
        /// Falls back to Camera.main in Start. Its viewport rect is narrowed beside or below the
        /// panel by ApplyLayout and the entry glide, and OnDestroy restores it to the full screen.
        /// </summary>
        public Camera Cam;
        /// <summary>
        /// The live body root. SetBody destroys this object and puts a new instance here, so
        /// callers should read the field again rather than keep a reference. Start disables the
        /// controller when it is empty.
        /// </summary>
        public GameObject Body;
        /// <summary>
        /// Only FitDistance reads this: the bounds of its first child renderer are added to the box
        /// the camera must frame. The turntable spin itself rotates Body, not this transform.
        /// </summary>
        public Transform Turntable;

        [Header("Hosted (the lobby stage's workshop mode)")]
        [Tooltip("The reaction controller (Animations/Workshop.controller) for a body that came with the game's; empty = the body already carries it (the workshop scene).")]
        public RuntimeAnimatorController ReactionController;
        [Tooltip("The archetype of the Body given (BodyArchetypes id); the saved look's body replaces it when it differs.")]
        public int BodyArchetype;
        [Tooltip("Seconds the camera glides from where it stood to the workshop's framing (0 = a cut).")]
        public float EntryBlendSeconds;

        /// <summary>
        /// Hooks filled in by a hosting scene. SharedMenu is used instead of creating an own menu
        /// and is not disposed here. BackToStage and ToWorld replace the scene changes in Leave.
        /// </summary>
        [NonSerialized] public MenuBinder SharedMenu;
        [NonSerialized] public Action BackToStage;
        [NonSerialized] public Action ToWorld;
        /// <summary>
        /// Polled by the showcase code each frame while work is outstanding. A null result counts
        /// as a lost link. Only the delegate's presence is checked for CanPublish.
        /// </summary>
        [NonSerialized] public Func<MatchClient> Link;
        /// <summary>
        /// Only read in RandomizeAll, where it chooses between the online and offline wording of
        /// the quota refusal.
        /// </summary>
        [NonSerialized] public Action<WorkKind> OpenShowcase;
        /// <summary>
        /// While this returns true, Update ends any stroke, hides the cursor ring and only advances
        /// the reaction, and LateUpdate hides the Style backdrop.
        /// </summary>
        [NonSerialized] public Func<bool> Overlaid;

        /// <summary>
        /// Animator state names. A reaction crossfades to one only when the animator's base layer
        /// has a state with that name, so a controller without them just skips the clip while the
        /// body still turns.
        /// </summary>
        public const string StateIdle = "Idle";
        public const string StateSpin = "Spin";
        public const string StateWaveL = "WaveL";
        public const string StateWaveR = "WaveR";
        public const string StateWalk = "Walk";
        public const string StateHappy = "Happy";
        public const string StateTalk = "Talk";

        /// <summary>
        /// StateOf maps each reaction to an animator state and HoldOf to a duration in seconds.
        /// ShowBack has no state of its own and falls back to Idle, so it only turns the body.
        /// </summary>
        public enum Reaction
        {
            None,
            /// <summary>Full turn that ends facing the current way (used for the body zone).</summary>
            Spin,
            WaveL,
            WaveR,
            Walk,
            Happy,
            Talk,
            /// <summary>Presents the back (the sparkle zone).</summary>
            ShowBack,
        }

        /// <summary>
        /// Brush acts over a drag. The others act once per click through ApplyClickTool. Eyedropper
        /// is temporary: SetTool remembers the tool it replaced so CancelEyedropper can return to
        /// it.
        /// </summary>
        public enum Tool
        {
            Brush,
            ZoneFill,
            Bucket,
            Eyedropper,
            /// <summary>A left click places the current stamp mask on the ball, in the current colour and finish.</summary>
            Stamp,
        }

        public enum Page
        {
            Draletro,
            /// <summary>The Style page: the style picks beside a preview of the look.</summary>
            Style,
        }

        /// <summary>
        /// Result of RewardColourState. Locked covers both an index out of range and a colour not
        /// yet unlocked. WrongFinish means the reward names a finish other than the current one.
        /// </summary>
        public enum RewardState
        {
            Ready,
            Locked,
            WrongFinish,
        }

        /// <summary>A finish's name + the two numbers behind it.</summary>
        [Serializable] public struct FinishTier { public string Name; [Range(0f, 1f)] public float Metallic; [Range(0f, 1f)] public float Smoothness; }

        /// <summary>
        /// Outfit id at Start or at the last save. Dirty compares it, along with revision and body,
        /// against the document.
        /// </summary>
        [NonSerialized] string _savedOutfit = "";
        [Tooltip("Off = the host plays the lobby music (the stage's title does).")]
        public bool OwnMusic = true;

        [Header("Layout")]
        [Tooltip("Fraction of the window the tool panel takes on the right (at least 360 px, at most 45 % of a narrow window); the camera renders the body in the rest, centred.")]
        [Range(0.2f, 0.5f)] public float PanelFraction = 0.34f;

        [Header("Brush")]
        public float[] BrushRadii = { 0.015f, 0.035f, 0.07f };
        /// <summary>
        /// Passed to DyePainter.Paint for every dab. SetHardness and the debug slider both cap it
        /// at 0.98.
        /// </summary>
        [Range(0f, 0.98f)] public float Hardness = 0.65f;
        [Range(0.05f, 1f)] public float Flow = 1f;
        /// <summary>
        /// Passed as the colour tolerance of DyeDocument.Flood when the bucket is used.
        /// </summary>
        [Range(0f, 128f)] public int BucketTolerance = 24;

        [Header("Finish tiers")]
        [Tooltip("Metallic / smoothness of the finish tiers (matte, gloss, metal; the satin row is retired and composes as gloss), live in Play. They are the shared table in DyeFinishes, so tuned values go back into code to reach the match too.")]
        public FinishTier[] FinishTiers = DefaultTiers();

        [Header("Camera")]
        [Tooltip("Fixed pitch of the orbit camera (degrees down from horizontal).")]
        public float Pitch = 8f;
        [Tooltip("Headroom above the idle body when the fixed distance is fitted at start, as a fraction of the body's height (20 %).")]
        [Range(0f, 1f)] public float Headroom = 0.2f;
        [Tooltip("Distance used when the body cannot be measured (the fit at start replaces it).")]
        public float FallbackDistance = 3.7f;
        [Tooltip("Yaw speed of the A / D keys, degrees per second.")]
        public float KeyYawSpeed = 90f;

        [Header("Reactions")]
        [Tooltip("Dye reactions (the dyed part presented and animated): on for the quick level, off for the detail level — SetLevel sets it. The greeting, the save and the Space preview are not dye reactions and play either way.")]
        public bool ReactionsOn = true;
        [Tooltip("Degrees per second the body turns to present a dyed part to the camera, and back.")]
        public float PresentTurnSpeed = 540f;

        public Tool CurrentTool { get; private set; } = Tool.ZoneFill;
        public int BrushSize { get; private set; } = 1;
        /// <summary>
        /// SetColor and SetHsv force alpha to 255. The _h, _s and _v fields mirror this colour for
        /// the sliders and are set in Start from this initial value.
        /// </summary>
        public Color32 CurrentColor { get; private set; } = new Color32(250, 194, 26, 255);
        /// <summary>
        /// 1 is the quick level and 2 the detail level. Only SetLevel changes it, clamping to that
        /// range, and Start begins on level 1.
        /// </summary>
        public int Level { get; private set; } = 1;
        /// <summary>
        /// Stays -1 until the first RandomizeAll. LastRandomText returns null while it is negative.
        /// </summary>
        public int LastRandomBody { get; private set; } = -1;
        public string LastRandom { get; private set; }

        const string LevelPrefKey = "ALLATRO.Workshop.Level";
        /// <summary>
        /// Camera yaw restored by ResetView. It equals _yaw's initial value, so the first frame and
        /// a reset view the body from the same side.
        /// </summary>
        const float DefaultYaw = 200f;
        const Reaction GreetReaction = Reaction.WaveR;
        const Reaction SaveReaction = Reaction.Happy;
        /// <summary>
        /// Seconds after Start before Update plays the greeting wave through Showcase.
        /// </summary>
        const float GreetDelay = 0.4f;

        /// <summary>
        /// Orbit yaw in degrees around Centre. Right-drag and A / D change it without wrapping.
        /// PlaceCamera reads it each LateUpdate.
        /// </summary>
        [NonSerialized] float _yaw = 200f;
        [NonSerialized] float _distance = 3.7f;
        /// <summary>
        /// Height of the body bounds' centre above the body root, set by MeasureBody. Centre adds
        /// it so the camera aims at the middle of the body, not its feet.
        /// </summary>
        [NonSerialized] float _centreY = 0.62f;
        /// <summary>
        /// Kept as a function so Status rebuilds the text from Locale on each read instead of
        /// caching a string.
        /// </summary>
        [NonSerialized] Func<string> _status;
        [NonSerialized] DyeRandomPool.PaletteEntry _lastPaletteEntry;
        [NonSerialized] string _lastPaletteName;
        [NonSerialized] bool _showHelp = true;
        [NonSerialized] float _h;
        [NonSerialized] float _s = 0.8f;
        [NonSerialized] float _v = 0.9f;
        /// <summary>
        /// Time.time when the current reaction began, or -1 when none runs. KeepLayout and
        /// ResetView wait while it is set.
        /// </summary>
        [NonSerialized] float _reactStart = -1f;
        /// <summary>
        /// -1 once the greeting has played or when none is scheduled.
        /// </summary>
        [NonSerialized] float _greetAt = -1f;
        /// <summary>
        /// -1 when no entry glide runs. Blending reports it, and the Style page clears it.
        /// </summary>
        [NonSerialized] float _blendStart = -1f;
        /// <summary>
        /// The tool to return to when the eyedropper is cancelled. SetTool records it only when
        /// switching into the eyedropper from another tool.
        /// </summary>
        [NonSerialized] Tool _beforeEyedropper = Tool.ZoneFill;
        [NonSerialized] StylePage _stylePage;
        [NonSerialized] StylePreview _stylePreview;
        /// <summary>The create kinds' in-progress drafts — one per kind, kept between openings.</summary>
        [NonSerialized] System.Collections.Generic.Dictionary<CreateKind, CreateDraft> _drafts;

        DyeDocument _doc;
        DyeComposer _composer;
        DyePainter _painter;
        Animator _animator;
        Random _rng;
        [NonSerialized] DyeRandomPool _pool;
        /// <summary>
        /// Built on first use in RandomizeAll and rebuilt when _pool is a different object than the
        /// one it was built with.
        /// </summary>
        [NonSerialized] DyeLookRoller _roller;
        /// <summary>
        /// True between a brush press and its release. Every path that takes input away from
        /// painting ends the document stroke and clears this flag.
        /// </summary>
        [NonSerialized] bool _stroking;
        [NonSerialized] bool _orbiting;
        [NonSerialized] LineRenderer _ring;
        /// <summary>
        /// The paint ray's hit under the cursor this frame. It is default (invalid) over the UI,
        /// off the body, or on the quick level.
        /// </summary>
        [NonSerialized] DyeHit _hover;
        /// <summary>
        /// Last zone other than None that the current brush stroke passed over. The reaction at
        /// release uses it.
        /// </summary>
        [NonSerialized] DyeZone _strokeZone;
        /// <summary>
        /// Together with _rawNote and _freshPreset, this is read by Note to describe how the look
        /// was loaded.
        /// </summary>
        [NonSerialized] bool _loadedNote;
        [NonSerialized] string _rawNote;
        [NonSerialized] string _freshPreset;
        [NonSerialized] WorkshopBinder _binder;
        [NonSerialized] SfxPlayer _sfx;
        [NonSerialized] MusicPlayer _music;
        [NonSerialized] bool _muted;
        [NonSerialized] MenuBinder _menu;
        /// <summary>
        /// Document revision at the last save. Dirty compares it with the live revision.
        /// </summary>
        [NonSerialized] int _savedRevision;
        [NonSerialized] int _savedBody;
        /// <summary>
        /// Seconds the current reaction holds, from HoldOf. UpdateReaction starts returning to rest
        /// after it.
        /// </summary>
        [NonSerialized] float _reactHold;
        /// <summary>
        /// Body yaw that points the dyed part at the camera during a reaction's hold.
        /// </summary>
        [NonSerialized] float _presentYaw;
        /// <summary>
        /// Yaw the body returns to after a reaction. The turntable, SetBody and ResetView move it.
        /// </summary>
        [NonSerialized] float _restYaw;
        /// <summary>
        /// Yaw the code last wrote to the body. MoveTowardsAngle steps it toward _presentYaw or
        /// _restYaw.
        /// </summary>
        [NonSerialized] float _bodyYaw;
        /// <summary>
        /// Set when the reaction is a full turn. UpdateReaction then drives the yaw along a 360°
        /// ease instead of turning to face.
        /// </summary>
        [NonSerialized] bool _spin360;
        /// <summary>
        /// Makes the Idle crossfade after a reaction's hold fire only once while the body turns
        /// back.
        /// </summary>
        [NonSerialized] bool _idleQueued;
        /// <summary>
        /// Set by PreviewNext after Perform, because Perform clears it. Previewing also requires a
        /// reaction to be running.
        /// </summary>
        [NonSerialized] bool _previewing;
        /// <summary>
        /// Next index into PreviewClips, kept in 0..4 by the modulo in PreviewNext.
        /// </summary>
        [NonSerialized] int _previewNext;
        /// <summary>
        /// Filled by MeasureBody. It is set to null whenever the body or outfit changes, and
        /// MeasureBody is called right after to rebuild it.
        /// </summary>
        [NonSerialized] Renderer[] _bodyRenderers;
        /// <summary>
        /// With _blendFromRot and _blendFromRect, this is the camera pose captured in Start that
        /// the entry glide starts from.
        /// </summary>
        [NonSerialized] Vector3 _blendFrom;
        [NonSerialized] Quaternion _blendFromRot;
        [NonSerialized] Rect _blendFromRect;
        /// <summary>
        /// Controller given to each body SetBody creates: ReactionController if set, else the first
        /// body's own controller.
        /// </summary>
        [NonSerialized] RuntimeAnimatorController _workshopController;
        /// <summary>
        /// Created by OpenHelp only when there is no _menu, and disposed in OnDestroy.
        /// </summary>
        [NonSerialized] MenuBinder _helpMenu;

        /// <summary>
        /// SelectStamp also picks the reward colour with the id below when this mask is chosen and
        /// that colour is unlocked.
        /// </summary>
        const string GoldStampMask = "stamp_vt_gold";
        const string GoldColourId = "colour_gold";
        /// <summary>
        /// Multiplies the brush radius into the stamp's half size. See StampHalfSize.
        /// </summary>
        public const float StampScale = 3f;
        const int StampThumbSize = 96;
        [NonSerialized] RewardTable _rewards;
        [NonSerialized] ALLATRO.Sim.Collection.Achievement _earned;
        /// <summary>
        /// Keys of the form kind name, colon, id, one for each reward that the earned achievements
        /// unlock. ReloadRewards rebuilds the set.
        /// </summary>
        [NonSerialized] HashSet<string> _unlocked;
        /// <summary>
        /// Every colour-kind reward in table order, locked or not. The panel's reward-colour
        /// indices refer to this list.
        /// </summary>
        [NonSerialized] List<Reward> _rewardColours;
        [NonSerialized] DyeStamp[] _stamps;
        [NonSerialized] Texture2D[] _stampThumbs;
        /// <summary>
        /// Static, so the preset-versus-reward check and its warnings run once per loaded domain,
        /// not once per controller.
        /// </summary>
        static bool _presetDriftWarned;

        /// <summary>
        /// Lets SaveQuietly suppress the save toast while Save runs.
        /// </summary>
        [NonSerialized] bool _quietSave;
        /// <summary>
        /// Set by ConfirmPublish. PumpShowcase sends the look once the link is in the lobby and
        /// then clears it.
        /// </summary>
        [NonSerialized] bool _publishPending;
        /// <summary>
        /// Id returned by PublishLook, or 0 when no publish awaits an answer. OnShowcaseAnswer
        /// ignores replies with any other id.
        /// </summary>
        [NonSerialized] uint _publishAsk;
        /// <summary>
        /// Packed look kept between ConfirmPublish and the send in PumpShowcase. ClosePublish drops
        /// it.
        /// </summary>
        [NonSerialized] byte[] _publishBlob;
        /// <summary>
        /// The link whose ShowcaseAnswered event is subscribed. PumpShowcase swaps it when Link
        /// returns another object, and OnDestroy unsubscribes.
        /// </summary>
        [NonSerialized] MatchClient _boundLink;
        /// <summary>
        /// Hash of a bought look being fetched, or 0 when none. With _wearName and _wearSince it
        /// drives the fetch in PumpShowcase.
        /// </summary>
        [NonSerialized] ulong _wearHash;
        [NonSerialized] string _wearName;
        [NonSerialized] float _wearSince;
        /// <summary>
        /// A fetch not answered within this many unscaled seconds is reported as failed.
        /// </summary>
        const float WearFetchSeconds = 15f;

        /// <summary>
        /// One-pixel white texture, created on first use and shared by every instance. DrawSolid
        /// tints it through GUI.color.
        /// </summary>
        static Texture2D _white;
        const float PanelPad = 12f;
        /// <summary>
        /// Width held back for the scroll view's scrollbar when sizing the debug panel's column.
        /// </summary>
        const float ScrollbarRoom = 18f;
        /// <summary>
        /// Shown at the end of the detail debug panel while _showHelp is on.
        /// </summary>
        const string HelpText = "left click / drag: the tool   alt+click: eyedropper (colour + finish)\nright-drag or A / D: turn around the body   C: reset the view\nSpace: preview a clip   1–6: presets   0: reset   R: random all   [ ]: brush / stamp size\nZ: undo   shift+Z / Y: redo   ⌫: clear strokes   S: save\nX: zone colours   T: turntable   M: mute   H: hide this help";
        [NonSerialized] PanelStyles _styles;

        /// <summary>
        /// Sixteen fixed swatches. The debug panel lays them out eight per row through SwatchGrid.
        /// </summary>
        static readonly Color32[] Swatches =
        {
            new Color32(10, 10, 11, 255), new Color32(245, 245, 242, 255), new Color32(250, 194, 26, 255),
            new Color32(212, 42, 59, 255), new Color32(255, 122, 26, 255), new Color32(22, 33, 62, 255),
            new Color32(44, 74, 122, 255), new Color32(159, 225, 203, 255), new Color32(255, 107, 107, 255),
            new Color32(61, 30, 109, 255), new Color32(200, 255, 62, 255), new Color32(255, 79, 163, 255),
            new Color32(18, 59, 54, 255), new Color32(120, 120, 128, 255), new Color32(240, 200, 160, 255),
            new Color32(0, 160, 200, 255),
        };
        /// <summary>
        /// PreviewNext cycles through these in order and wraps after the fifth.
        /// </summary>
        static readonly Reaction[] PreviewClips = { Reaction.WaveR, Reaction.Walk, Reaction.Talk, Reaction.Happy, Reaction.WaveL };
        /// <summary>
        /// Buffer for the eight box corners in Excursion. Being static, it is shared by every
        /// controller.
        /// </summary>
        static readonly Vector3[] CornerScratch = new Vector3[8];
        static readonly string[] StampMasks = DyeLookRoller.StampMasks;
        /// <summary>
        /// Parallel to StampMasks by index: entry i names the decal reward that unlocks stamp i.
        /// IsStampLocked counts any index past this array's end as locked.
        /// </summary>
        static readonly string[] StampRewards = { "stamp_suits", "stamp_suits", "stamp_suits", "stamp_suits", "stamp_run", "stamp_vt_gold" };
        static readonly Color32 PanelBg = new Color32(28, 30, 36, 255);
        static readonly Color32 Divider = new Color32(62, 66, 78, 255);
        static readonly Color32 Accent = new Color32(250, 194, 26, 255);
        static readonly Color TitleColor = new Color(0.98f, 0.76f, 0.1f);
        static readonly Color HintColor = new Color(0.68f, 0.7f, 0.76f);
        static readonly Color SelectedText = new Color(0.07f, 0.07f, 0.09f);
        /// <summary>
        /// Parallel to PaintToolNames. ToolGroup maps a clicked grid index back to a tool through
        /// this array.
        /// </summary>
        static readonly Tool[] PaintTools = { Tool.ZoneFill, Tool.Brush, Tool.Bucket, Tool.Stamp };
        static readonly string[] PaintToolNames = { "Zone fill (F)", "Brush (B)", "Bucket (G)", "Stamp (K)" };
        static readonly string[] BrushSizeNames = { "S", "M", "L" };

        /// <summary>
        /// GUI styles for one font size. Styles builds a new set only when the computed size
        /// changes.
        /// </summary>
        sealed class PanelStyles
        {
            public int Size;
            public float Row;
            public GUIStyle Text;
            public GUIStyle Middle;
            public GUIStyle Hint;
            public GUIStyle Title;
            public GUIStyle Button;
            public GUIStyle Selected;
        }

        /// <summary>
        /// Returns an empty string when there is no document or no outfit, never null, so callers
        /// can compare and test Length directly.
        /// </summary>
        public string CurrentOutfit => _doc == null ? "" : _doc.Outfit ?? "";
        public bool OutfitViewOnly => OutfitCatalog.IsViewOnly(CurrentOutfit);

        /// <summary>Put the costume on (or take it off) the body — the collection piece fit
        /// to the live archetype, or cleared.</summary>
        void DressOutfit()
        {
            // Dressing changes which renderers exist, so the cached renderer list is dropped, the
            // body re-measured and the orbit distance refitted to the new bounds.
            if (_doc == null || Body == null) return;
            OutfitRig.Dress(Body, _doc.Outfit, CurrentBody, OutfitContext.Display);
            _bodyRenderers = null;
            MeasureBody();
            _distance = FitDistance();
        }

        /// <summary>A costume belongs to its own body archetype — switching archetype drops a
        /// costume of another archetype, then dresses what's left.</summary>
        void OutfitAfterBodySwap(int archetype)
        {
            if (_doc == null) return;
            // A negative BodyOf result keeps the outfit on any archetype. A non-negative one keeps
            // it only on its own archetype.
            int costumeBody = OutfitCatalog.BodyOf(_doc.Outfit);
            if (costumeBody >= 0 && costumeBody != archetype) _doc.Outfit = "";
            DressOutfit();
        }

        /// <summary>Take the collected piece off the body (the bare Draletro).</summary>
        bool TakeOffOutfit()
        {
            // Returns false and changes nothing when no outfit is worn. Callers use it to strip a
            // costume before a palette change.
            if (_doc == null || string.IsNullOrEmpty(_doc.Outfit)) return false;
            _doc.Outfit = "";
            DressOutfit();
            return true;
        }

        void WornNote(string name)
        {
            // The status line and a success toast carry the same worn name.
            SetStatus(() => Locale.L("showcase.worn", name));
            Toast.Show(ToastKind.Success, "showcase.worn", name);
        }
        public DyeFinish CurrentFinish { get; private set; }

        public DyeDocument Document => _doc;
        public DyeComposer Composer => _composer;
        public DyePainter Painter => _painter;

        /// <summary>
        /// Returns an empty string until some action has set a status.
        /// </summary>
        public string Status => _status == null ? "" : _status();

        void SetStatus(Func<string> text) => _status = text;

        /// <summary>A refusal that says itself — the same Status text rides along as the toast.</summary>
        void Refuse(Func<string> text, string sub = null)
        {
            // The status keeps the function and re-evaluates it on each read, while the toast gets
            // the text evaluated once, now.
            SetStatus(text);
            Toast.ShowText(ToastKind.Warning, text(), sub);
        }

        /// <summary>A locked row's refusal — the locked item's name in the toast, the achievement
        /// that unlocks it and its condition as the sub-line.</summary>
        void RefuseLocked(string name, ALLATRO.Sim.Collection.Achievement achievement) =>
            Refuse(() => Locale.L("workshop.toast.locked", name),
                Locale.L("workshop.toast.locked_sub", AchievementLabel(achievement), AchievementCondition(achievement)));

        public int LastSavedBytes { get; private set; }
        public bool TurntableOn { get; private set; }
        public DyeZone HoverZone { get; private set; }
        public Reaction CurrentReaction { get; private set; }
        /// <summary>
        /// True only while a clip started by PreviewNext still plays. Any other Perform clears
        /// _previewing first.
        /// </summary>
        public bool Previewing => _previewing && CurrentReaction != Reaction.None;
        public float BodyYaw => Body != null ? Body.transform.eulerAngles.y : 0f;
        public float CameraDistance => _distance;
        public float CameraYaw => _yaw;
        public string LastRandomPalette { get; private set; }
        public DyeFinish LastRandomBodyFinish { get; private set; }
        public DyeFinish LastRandomLimbFinish { get; private set; }
        public DyeRandomPool Pool => _pool;
        public Page CurrentPage { get; private set; }
        /// <summary>
        /// Created lazily on first read, so the Style state exists even before the page is opened.
        /// </summary>
        public StylePage StylePicks => _stylePage ??= new StylePage();

        /// <summary>The shared Style backdrop.</summary>
        public StylePreview StylePreview => _stylePreview;

        public CreateDraft Creating { get; private set; }

        /// <summary>Opens the create screen for a kind; the draft of that kind is kept between
        /// openings.</summary>
        public void OpenCreate(CreateKind kind)
        {
            // Drafts are created once per kind and kept, so leaving and reopening the screen keeps
            // what was written.
            _drafts ??= new Dictionary<CreateKind, CreateDraft>();
            if (!_drafts.TryGetValue(kind, out var d)) _drafts[kind] = d = new CreateDraft(kind);
            // Each opening starts the draft on the writing step, even if it was left on the
            // result.
            d.Current = CreateDraft.Step.Write;
            // A stroke in progress ends here, so nothing carries onto the body while the screen is up.
            if (_stroking) { _stroking = false; _doc?.EndStroke(); }
            // The body's reaction stops and the brush ring hides, so neither shows behind the
            // create screen.
            StopReaction();
            if (_ring != null) _ring.enabled = false;
            Creating = d;
        }
        /// <summary>Back on the create screen: cancels a pick, returns from the result to the
        /// writing step, or closes the screen.</summary>
        public void CreateBack()
        {
            // Steps back one layer per call. With a pick open, the first call cancels the pick,
            // the second returns from the result to writing, and the third closes the screen.
            if (Creating == null) return;
            if (Creating.Picking) { Creating.CancelPick(); return; }
            if (Creating.Current == CreateDraft.Step.Result) { Creating.Current = CreateDraft.Step.Write; return; }
            // Closing a Draletro draft sets Choosing, so the workshop returns to the choose screen
            // rather than the plain painting view.
            bool returnFactory = Creating.Kind == CreateKind.Draletro;
            CloseCreate();
            if (returnFactory) Choosing = true;
        }
        public bool Choosing { get; private set; }
        /// <summary>
        /// The choose screen belongs to the quick level, so it drops to level 1 first.
        /// </summary>
        public void OpenChoose() { if (Level != 1) SetLevel(1); Choosing = true; }
        public void OpenHand() { Choosing = false; SetLevel(2); }
        public void OpenFactory() { Choosing = false; OpenCreate(CreateKind.Draletro); }
        /// <summary>
        /// Unwinds one layer per call, innermost first: the eyedropper, the create screen, a Style
        /// sub-level, the Style page, the detail level (back to choose), the choose screen, and
        /// finally Back, which may leave the workshop.
        /// </summary>
        public void GoBack()
        {
            if (CurrentTool == Tool.Eyedropper) { CancelEyedropper(); return; }
            if (Creating != null) { CreateBack(); return; }
            if (CurrentPage == Page.Style)
            {
                if (StylePicks.Current != StylePage.Level.Cards) { StylePicks.Cancel(); return; }
                Back();
                return;
            }
            if (Level >= 2) { SetLevel(1); Choosing = true; return; }
            if (Choosing) { Choosing = false; return; }
            Back();
        }
        /// <summary>
        /// Any open pick on the draft is cancelled before the reference is dropped. The draft
        /// itself stays in _drafts.
        /// </summary>
        public void CloseCreate() { Creating?.CancelPick(); Creating = null; }

        public void SetPage(Page page)
        {
            // Map drafts belong to the Style page and other kinds to the Draletro page. Example: a
            // Map draft is open and SetPage(Draletro) runs while already on Draletro: (true) !=
            // (false), so the draft closes even though the page does not change.
            if (Creating != null && (page != CurrentPage || (Creating.Kind == CreateKind.Map) != (page == Page.Style)))
                CloseCreate();
            // Setting the page that is already current changes nothing past the draft check above.
            if (page == CurrentPage) return;
            if (CurrentTool == Tool.Eyedropper) CancelEyedropper();
            // The Style page is told it is being left before CurrentPage changes.
            if (CurrentPage == Page.Style) StylePicks.Leave();
            CurrentPage = page;
            if (page == Page.Style)
            {
                // The Style page edits nothing: whatever the Draletro page was doing winds down.
                if (_stroking) { _stroking = false; _doc?.EndStroke(); }
                StopReaction();
                if (_ring != null) _ring.enabled = false;
                _hover = default;
                // The backdrop is built on the first visit and reused. It builds its subject
                // through PreviewBody.
                _stylePreview ??= new StylePreview(PreviewBody);
            }
            else _stylePreview?.Hide(Cam);
        }

        /// <summary>The backdrop's subject: a copy of the current body archetype with the current
        /// look and outfit on it.</summary>
        GameObject PreviewBody()
        {
            // Returns null when the visual library or the archetype's prefab is missing. The clone
            // is dressed in the Play context, while the workshop body uses Display.
            var lib = VisualLibrary.LoadOrNull();
            var prefab = lib != null ? lib.GetBody(CurrentBody) : null;
            if (prefab == null) return null;
            var clone = UnityEngine.Object.Instantiate(prefab);
            _composer?.ApplyTo(clone);
            OutfitRig.Dress(clone, CurrentOutfit, CurrentBody, OutfitContext.Play);
            return clone;
        }

        /// <summary>
        /// Orbit target: the body root moved up by _centreY. Vector3.zero when there is no body.
        /// </summary>
        Vector3 Centre => Body != null
            ? new Vector3(Body.transform.position.x, Body.transform.position.y + _centreY, Body.transform.position.z)
            : Vector3.zero;

        /// <summary>
        /// Builds the ten inspector rows from the DyeFinishes tables. Indices that DyeFinishes
        /// reports as retired get a suffix in their name.
        /// </summary>
        static FinishTier[] DefaultTiers()
        {
            var tiers = new FinishTier[10];
            for (int i = 0; i < tiers.Length; i++)
            {
                tiers[i] = new FinishTier
                {
                    Name = DyeFinishes.Name((DyeFinish)i) + (DyeFinishes.IsRetired(i) ? " (retired)" : ""),
                    Metallic = DyeFinishes.Metallic[i],
                    Smoothness = DyeFinishes.Smoothness[i],
                };
            }
            return tiers;
        }

        void Start()
        {
            // Keeps the workshop updating while the window is unfocused.
            Application.runInBackground = true;
            if (Cam == null) Cam = Camera.main;
            if (Body == null)
            {
                UnityEngine.Debug.LogError("Workshop: no body assigned");
                enabled = false;
                return;
            }
            // Seeded from the tick count, so random palettes and looks differ between runs.
            _rng = new Random(Environment.TickCount);
            // Runs before the document is loaded, so only the shared table is updated here and the
            // document notification is skipped.
            SyncFinishTiers();
            _pool = DyeRandomPool.LoadOrNull();
            // Runs before the document exists. SetLevel's _doc?.EndStroke tolerates that, and it
            // sets ReactionsOn for the quick level.
            SetLevel(1);
            _doc = DyeStore.LoadLocalOrDefault(out bool loaded, out string note);
            // Without a document the note becomes the status and the controller is disabled, so
            // Update and LateUpdate stop running.
            if (_doc == null)
            {
                SetStatus(() => note);
                enabled = false;
                return;
            }
            _loadedNote = loaded;
            _rawNote = note;
            _freshPreset = _doc.PresetName;
            // Stamps and rewards load before the composer is built, so unlock state is ready when
            // the first frame draws.
            LoadStamps();
            ReloadRewards();
            // A failure building the composer or attaching the painter is logged, shown as a
            // status, and disables the controller rather than leaving it half set up.
            try
            {
                _composer = new DyeComposer(_doc, false);
                _composer.ApplyTo(Body);
                _painter = DyePainter.Attach(Body);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogException(e);
                string why = e.GetType().Name + " " + e.Message;
                SetStatus(() => Locale.L("workshop.status.setup_failed", why));
                enabled = false;
                return;
            }
            var library = VisualLibrary.LoadOrNull();
            _binder = WorkshopBinder.Create(library != null ? library.WorkshopPanel : null, this);
            // The OnGUI debug panel is on only when no panel binder could be created.
            DebugGui = _binder == null;
            _sfx = SfxPlayer.Create(transform, library);
            // The workshop starts its own lobby music only when OwnMusic is on. Otherwise _music
            // stays null and Muted falls back to _muted.
            if (OwnMusic)
            {
                _music = MusicPlayer.Create(transform);
                _music.Play("lobby");
            }
            // Coming from the title screen, the saved settings are applied and the music volume
            // and mute state follow them.
            if (LaunchIntent.FromTitle)
            {
                GameSettings.Apply();
                if (_music != null) _music.Volume = GameSettings.MusicVolume;
                Muted = GameSettings.Muted;
            }
            // An exit menu exists only when there is somewhere to leave to. It is the host's
            // SharedMenu when given, else an own one.
            if (HasExit) _menu = SharedMenu ?? MenuBinder.Create(transform);
            // Snapshots for Dirty are taken from the look as loaded. The outfit snapshot follows
            // after DressOutfit below.
            _savedRevision = _doc.Revision;
            _savedBody = _doc.Body;
            _animator = Body.GetComponentInChildren<Animator>();
            // A given ReactionController wins. Otherwise the body's existing controller is kept
            // for bodies created later by SetBody.
            _workshopController = ReactionController != null ? ReactionController
                : _animator != null ? _animator.runtimeAnimatorController : null;
            if (ReactionController != null && _animator != null) _animator.runtimeAnimatorController = ReactionController;
            // The viewport rect is applied before fitting, because the fit projects through the
            // camera and so depends on its narrowed aspect.
            MeasureBody();
            ApplyLayout();
            _distance = FitDistance();
            // The window size is cached so KeepLayout does not refit on the first frame.
            _layoutW = UnityEngine.Screen.width;
            _layoutH = UnityEngine.Screen.height;
            Color.RGBToHSV(CurrentColor, out _h, out _s, out _v);
            BuildRing();
            // Swapping to the saved archetype happens without a reaction. The greeting below is
            // the first animation shown.
            if (_doc.Body != BodyArchetype) SetBody(_doc.Body, false);
            DressOutfit();
            _savedOutfit = _doc.Outfit ?? "";
            // The body starts facing yaw 0, which is also where reactions return.
            _bodyYaw = _restYaw = 0f;
            // The glide starts from wherever the camera stood and from the full-screen rect.
            if (EntryBlendSeconds > 0f && Cam != null)
            {
                _blendFrom = Cam.transform.position;
                _blendFromRot = Cam.transform.rotation;
                _blendFromRect = new Rect(0f, 0f, 1f, 1f);
                _blendStart = Time.time;
            }
            // The greeting plays GreetDelay seconds later from Update, not here.
            _greetAt = Time.time + GreetDelay;
        }

        public bool Blending => _blendStart >= 0f;

        public int CurrentBody => _doc == null ? 0 : _doc.Body;

        public void SetBody(int archetype, bool react = true)
        {
            if (_doc == null || Body == null) return;
            // Archetype ids are clamped to 0..4, so a request for 7 loads archetype 4.
            archetype = Mathf.Clamp(archetype, 0, 4);
            var library = VisualLibrary.LoadOrNull();
            var prefab = library != null ? library.GetBody(archetype) : null;
            if (prefab == null)
            {
                SetStatus(() => Locale.L("workshop.status.no_body"));
                return;
            }
            // Archetype 0 needs only a prefab. Any other archetype must also be reported present
            // by HasBody.
            if (archetype != 0 && !library.HasBody(archetype))
            {
                SetStatus(() => Locale.L("workshop.status.no_archetype", BodyLabel(archetype)));
                return;
            }
            GameObject old = Body;
            // The new body is instantiated under the old one's parent and copies its local
            // position, rotation and scale, so it stands exactly where the old one stood.
            GameObject body = UnityEngine.Object.Instantiate(prefab, old.transform.parent, false);
            body.transform.SetLocalPositionAndRotation(old.transform.localPosition, old.transform.localRotation);
            body.transform.localScale = old.transform.localScale;
            body.name = "Draletro";
            Animator animator = body.GetComponentInChildren<Animator>();
            // The reaction controller chosen in Start goes onto every new body.
            if (animator != null && _workshopController != null) animator.runtimeAnimatorController = _workshopController;
            // Unity destroys the old object at the end of the frame. Everything below already
            // works on the new body.
            UnityEngine.Object.Destroy(old);
            Body = body;
            _animator = animator;
            // The composer's textures and the painter are attached again to the new body's
            // renderers, so the paint carries over.
            _composer.ApplyTo(Body);
            _painter = DyePainter.Attach(Body);
            // The document's body changes before the outfit check, which compares the costume's
            // archetype with this new value.
            _doc.Body = archetype;
            OutfitAfterBodySwap(archetype);
            _bodyRenderers = null;
            MeasureBody();
            _distance = FitDistance();
            // The new animator starts without a running clip, so all reaction state is cleared
            // instead of finishing an old turn.
            _reactStart = -1f;
            CurrentReaction = Reaction.None;
            _spin360 = false;
            _previewing = false;
            // Rest and current yaw become the new body's own heading.
            _bodyYaw = _restYaw = Body.transform.eulerAngles.y;
            SetStatus(() => Locale.L("workshop.status.body", BodyLabel(archetype)));
            if (react) ReactWholeBody();
        }

        void SyncFinishTiers()
        {
            // An array of the wrong length is replaced by the defaults taken from DyeFinishes, so
            // nothing is pushed that frame.
            if (FinishTiers == null || FinishTiers.Length != 10)
            {
                FinishTiers = DefaultTiers();
                return;
            }
            bool changed = false;
            for (int i = 0; i < FinishTiers.Length; i++)
                changed |= DyeFinishes.Set(i, FinishTiers[i].Metallic, FinishTiers[i].Smoothness);
            // The document is told about a changed finish table, so edits made in the Inspector
            // during Play show on the body.
            if (changed && _doc != null) _doc.FinishTableChanged();
        }

        void OnDestroy()
        {
            // Drafts are disposed here because they live for the controller's whole lifetime.
            if (_drafts != null)
                foreach (var draft in _drafts.Values) draft.Dispose();
            _drafts = null;
            Creating = null;
            _stylePreview?.Hide(Cam);
            if (_boundLink != null) _boundLink.ShowcaseAnswered -= OnShowcaseAnswer;
            _boundLink = null;
            _composer?.Dispose();
            _binder?.Dispose();
            _binder = null;
            // A menu supplied by the host is left for the host to dispose.
            if (_menu != SharedMenu) _menu?.Dispose();
            _menu = null;
            _helpMenu?.Dispose();
            _helpMenu = null;
            // The camera gets its full-screen rect back, so a host scene using it is not left with
            // the workshop's narrowed viewport.
            if (Cam != null) Cam.rect = new Rect(0f, 0f, 1f, 1f);
        }

        public void OpenHelp(bool held = false)
        {
            // Uses the exit menu if there is one, else an own help menu created on first use. It
            // returns when neither can be obtained.
            MenuBinder menu = _menu ?? _helpMenu ?? (_helpMenu = MenuBinder.Create(transform));
            if (menu == null) return;
            if (_stroking) { _stroking = false; _doc?.EndStroke(); }
            // The Style page shows the map help. Otherwise the detail or quick workshop help
            // shows, by level.
            var scene = CurrentPage == Page.Style ? MenuBinder.HelpScene.Maps
                : Level >= 2 ? MenuBinder.HelpScene.WorkshopDetail : MenuBinder.HelpScene.Workshop;
            // Passes a callback that shows the menu again. The help text goes through Locale.
            menu.OpenHelp(scene, () => menu.Show(null, true), held, () => Locale.L("help.debug.workshop"));
        }

        void MeasureBody()
        {
            // Only renderers named Body, ARMS or LEGS, or tagged as outfit pieces, count toward
            // the bounds. Particle renderers are skipped so effects do not inflate the frame.
            var renderers = new List<Renderer>();
            foreach (Renderer r in Body.GetComponentsInChildren<Renderer>())
            {
                if (r.name != "Body" && r.name != "ARMS" && r.name != "LEGS" && !OutfitPieceTag.IsPiece(r)) continue;
                if (r is ParticleSystemRenderer) continue;
                renderers.Add(r);
                // Unity updates a skinned renderer's bounds every frame when this is set, so the
                // framing follows the animated pose.
                if (r is SkinnedMeshRenderer skinned) skinned.updateWhenOffscreen = true;
            }
            _bodyRenderers = renderers.ToArray();
            // The centre height is stored relative to the body root, so Centre stays correct when
            // the body moves or turns.
            if (BodyBounds(out UnityEngine.Bounds box)) _centreY = box.center.y - Body.transform.position.y;
        }

        bool BodyBounds(out UnityEngine.Bounds bounds)
        {
            // Returns false when there is no cache or every cached renderer is destroyed.
            // Destroyed entries compare equal to null in Unity and are skipped.
            bounds = default;
            if (_bodyRenderers == null) return false;
            bool any = false;
            foreach (Renderer r in _bodyRenderers)
            {
                if (r == null) continue;
                if (!any) { bounds = r.bounds; any = true; }
                else bounds.Encapsulate(r.bounds);
            }
            return any;
        }

        /// <summary>The orbit distance at which the body (plus headroom and the turntable) just
        /// fits the camera's view, found by bisection.</summary>
        float FitDistance()
        {
            // Returns the fallback when there is no camera or nothing to measure. The height is
            // read before the turntable is added, so headroom scales with the body alone.
            if (Cam == null || !BodyBounds(out UnityEngine.Bounds box)) return FallbackDistance;
            float height = box.size.y;
            Renderer stand = Turntable != null ? Turntable.GetComponentInChildren<Renderer>() : null;
            if (stand != null) box.Encapsulate(stand.bounds);
            // A point above the top of the bounds grows the box upward only.
            box.Encapsulate(new Vector3(box.center.x, box.max.y + Headroom * height, box.center.z));
            // The search moves the real camera, so its pose is kept here and restored after the
            // loop.
            Vector3 keepPos = Cam.transform.position;
            Quaternion keepRot = Cam.transform.rotation;
            // Bisection over 0.5..20 units. Twenty-four halvings narrow the 19.5-unit range to
            // about a millionth of a unit.
            float near = 0.5f, far = 20f;
            for (int i = 0; i < 24; i++)
            {
                float mid = 0.5f * (near + far);
                PlaceCamera(mid);
                // When the box fits at mid, the answer is at mid or closer, so far moves in.
                // Otherwise near moves out.
                if (Excursion(box, 0f, out _, out _) <= 1f) far = mid;
                else near = mid;
            }
            Cam.transform.SetPositionAndRotation(keepPos, keepRot);
            // far is the nearest distance found to fit. If the box never fits, it stays at 20.
            return far;
        }

        /// <summary>
        /// Reports the viewport-space bounds of the body box's corners that lie in front of the
        /// camera in its current pose. Returns false without a camera or a measurable body.
        /// </summary>
        public bool BodyViewportExtents(out Vector2 min, out Vector2 max)
        {
            min = max = Vector2.zero;
            if (Cam == null || !BodyBounds(out UnityEngine.Bounds box)) return false;
            Excursion(box, 0f, out min, out max);
            return true;
        }

        float Excursion(UnityEngine.Bounds box, float margin, out Vector2 min, out Vector2 max)
        {
            // Half-width of the allowed viewport area around the centre. With margin 0 it is 0.5,
            // the whole viewport. The 0.05 floor keeps a large margin from dividing by zero.
            float half = Mathf.Max(0.05f, 0.5f - margin);
            // Starting at 1 makes the result exactly 1 whenever every corner lies inside. Callers
            // can only test for fitting, not measure the slack.
            float worst = 1f;
            min = new Vector2(float.MaxValue, float.MaxValue);
            max = new Vector2(float.MinValue, float.MinValue);
            Vector3 c = box.center;
            Vector3 e = box.extents;
            // Bits 0, 1 and 2 of i choose the minus or plus extent on x, y and z, so 0..7 cover
            // all eight corners.
            for (int i = 0; i < 8; i++)
            {
                CornerScratch[i] = new Vector3(
                    c.x + ((i & 1) == 0 ? -e.x : e.x),
                    c.y + ((i & 2) == 0 ? -e.y : e.y),
                    c.z + ((i & 4) == 0 ? -e.z : e.z));
            }
            for (int i = 0; i < 8; i++)
            {
                Vector3 v = Cam.WorldToViewportPoint(CornerScratch[i]);
                // A corner behind the camera counts as 2, a clear miss, and is left out of the min
                // and max.
                if (v.z <= 0f)
                {
                    worst = Mathf.Max(worst, 2f);
                    continue;
                }
                min = Vector2.Min(min, new Vector2(v.x, v.y));
                max = Vector2.Max(max, new Vector2(v.x, v.y));
                // Distance from the viewport centre in units of half. Example: a corner at x = 0.9
                // scores 0.4 / 0.5 = 0.8 and fits, while x = 1.1 scores 1.2 and does not.
                worst = Mathf.Max(worst, Mathf.Abs(v.x - 0.5f) / half, Mathf.Abs(v.y - 0.5f) / half);
            }
            return worst;
        }

        Vector2 _panelScroll;
        int _layoutW, _layoutH;
        /// <summary>
        /// Without a camera nothing is laid out. KeepLayout and Start call this before refitting
        /// the distance.
        /// </summary>
        void ApplyLayout()
        {
            if (Cam == null) return;
            Cam.rect = CameraRect;
        }

        /// <summary>The camera's viewport: beside the panel in landscape, below it in portrait.</summary>
        Rect CameraRect
        {
            get
            {
                var bar = PanelArea;
                // Portrait: the camera takes the full width and the part of the height outside the
                // panel's 0.45 share, from the panel's yMax to 1.
                if (Portrait) return new Rect(0f, bar.yMax, 1f, 1f - bar.yMax);
                // Landscape: the camera spans from the left edge to where the panel starts. With a
                // 1920 px window and a 652.8 px panel, that is 0..0.66 of the width.
                return new Rect(0f, 0f, Mathf.Clamp01(bar.xMin), 1f);
            }
        }

        const float MinPanelPixels = 360f, MaxPanelShare = 0.45f;
        public const float PortraitPanelShare = 0.45f;

        /// <summary>
        /// The panel is at least 360 px and at most 45 % of the window. At 1920 px and 0.34 it is
        /// 652.8 px. At 600 px the 360 px minimum loses to the 270 px cap.
        /// </summary>
        float PanelWidth => Mathf.Min(Mathf.Max(MinPanelPixels, UnityEngine.Screen.width * PanelFraction),
            UnityEngine.Screen.width * MaxPanelShare);
        float PanelX => UnityEngine.Screen.width - PanelWidth;

        /// <summary>True when the panel renders across the top (portrait), false at the side.</summary>
        public bool Portrait => _binder != null && UnityEngine.Screen.height > UnityEngine.Screen.width;

        /// <summary>The panel's screen area as a 0..1 viewport rect in the current orientation.</summary>
        public Rect PanelArea
        {
            get
            {
                if (!Portrait)
                {
                    // Pixel sizes become 0..1 fractions. The width is floored at 1 so a zero-size
                    // window does not divide by zero.
                    float width = PanelWidth / Mathf.Max(1f, UnityEngine.Screen.width);
                    return new Rect(PanelX / Mathf.Max(1f, UnityEngine.Screen.width), 0, width, 1);
                }
                return new Rect(0, 0, 1, PortraitPanelShare);
            }
        }

        public ALLATRO.Game.Dye.WorkshopBinder Panel => _binder;

        /// <summary>Whether this controller's own OnGUI debug panel is drawn.</summary>
        public bool DebugGui { get; set; }

        /// <summary>
        /// Read and written by the panel binder so its scroll position survives between frames.
        /// </summary>
        public Vector2 PanelScroll { get => _panelScroll; set => _panelScroll = value; }

        void KeepLayout()
        {
            // The refit runs only when the window size actually changed.
            if (UnityEngine.Screen.width == _layoutW && UnityEngine.Screen.height == _layoutH) return;
            // Wait for a running reaction to finish before refitting.
            if (_reactStart >= 0) return;
            // The cached size updates only after the reaction check, so a resize during a reaction
            // is picked up on the first frame after it ends.
            _layoutW = UnityEngine.Screen.width;
            _layoutH = UnityEngine.Screen.height;
            ApplyLayout();
            _distance = FitDistance();
        }

        void BuildRing()
        {
            // A world-space looped line under this controller, used as the brush circle or the
            // stamp square. It starts hidden until UpdateRing shows it.
            var ringGo = new GameObject("BrushRing");
            ringGo.transform.SetParent(transform, false);
            _ring = ringGo.AddComponent<LineRenderer>();
            _ring.useWorldSpace = true;
            _ring.loop = true;
            // 40 points for the circle. UpdateRing switches between 4 and 40 as the tool changes.
            _ring.positionCount = 40;
            _ring.startWidth = _ring.endWidth = 0.004f;
            _ring.material = MaterialFactory.Get(new Color(1f, 1f, 1f, 0.9f), true);
            _ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _ring.enabled = false;
        }

        // ---- per-frame ---------------------------------------------------------------

        void Update()
        {
            // Nothing runs until Start has built the document, painter and composer. A failed
            // Start leaves at least one of them null.
            if (_doc == null || _painter == null || _composer == null) return;
            // Runs every frame, so changing the finish tiers in the Inspector during Play updates
            // the body live.
            SyncFinishTiers();
            // The greeting goes through Showcase, which ignores ReactionsOn and turns the body
            // only on level 1, so it plays on both levels.
            if (_greetAt >= 0f && Time.time >= _greetAt) { _greetAt = -1f; Showcase(Reaction.WaveR); }
            Keyboard kb = Keyboard.current;
            Mouse mouse = Mouse.current;

            // The showcase is pumped before the overlay checks, so publishes and fetches go on
            // while any screen covers the workshop.
            PumpShowcase();
            // Each early exit below ends any stroke or hides the ring, then still advances the
            // reaction, so a running clip and turn finish under the screen.
            if (Overlaid != null && Overlaid())
            {
                if (_stroking) { _stroking = false; _doc.EndStroke(); }
                if (_ring != null) _ring.enabled = false;
                UpdateReaction();
                return;
            }

            // While the publish dialog is open, Escape closes it and nothing else reacts to keys
            // or the mouse.
            if (PublishOpen)
            {
                if (kb != null && kb.escapeKey.wasPressedThisFrame) ClosePublish();
                if (_ring != null) _ring.enabled = false;
                UpdateReaction();
                return;
            }
            // The create screen gets its per-frame pump, and Escape steps back through it one
            // layer at a time.
            if (Creating != null)
            {
                Creating.Pump();
                if (kb != null && kb.escapeKey.wasPressedThisFrame) CreateBack();
                if (_ring != null) _ring.enabled = false;
                UpdateReaction();
                return;
            }

            // The help screen: held with Tab, or opened on its own and left with ESC.
            MenuBinder help = _menu ?? _helpMenu;
            // Help is handled here only when it was held open with Tab or is this controller's own
            // help menu. Help opened on the shared menu is left to the menu branch below.
            if (help != null && help.Current == "Help")
            {
                if (help.HelpHeld || help == _helpMenu)
                {
                    help.Refresh();
                    // Held help closes as soon as Tab is released or the keyboard is gone.
                    // Standalone help closes on Escape.
                    if (help.HelpHeld ? (kb == null || !kb.tabKey.isPressed) : (kb != null && kb.escapeKey.wasPressedThisFrame)) help.CloseHelp();
                    if (_ring != null) _ring.enabled = false;
                    UpdateReaction();
                    return;
                }
            }
            // Tab opens held help only when no menu is visible. The frame ends so the same press
            // is not read again below.
            if (kb != null && kb.tabKey.wasPressedThisFrame && (_menu == null || !_menu.Visible))
            {
                OpenHelp(true);
                return;
            }
            // While the menu is visible it takes Escape and blocks painting. With the menu hidden,
            // Escape walks back through GoBack.
            if (_menu != null)
            {
                _menu.Refresh();
                if (_menu.Visible)
                {
                    if (kb != null && kb.escapeKey.wasPressedThisFrame) _menu.Escape();
                    if (_ring != null) _ring.enabled = false;
                    UpdateReaction();
                    return;
                }
                if (kb != null && kb.escapeKey.wasPressedThisFrame)
                {
                    GoBack();
                    return;
                }
            }
            // The Style page edits nothing on the body, so only mute and the debug toggle are read
            // here.
            if (CurrentPage == Page.Style)
            {
                if (kb != null && kb.mKey.wasPressedThisFrame) Muted = !Muted;
                if (kb != null && kb.f2Key.wasPressedThisFrame && _binder != null && DebugTools.On) DebugGui = !DebugGui;
                UpdateReaction();
                return;
            }

            var shift = kb != null && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed);
            var alt = kb != null && (kb.leftAltKey.isPressed || kb.rightAltKey.isPressed);
            bool detail = Level >= 2;
            // Tool, history, preset and preview keys work only on the detail level. The keys
            // further down work on both levels.
            if (kb != null)
            {
                if (detail)
                {
                    if (kb.bKey.wasPressedThisFrame) SetTool(Tool.Brush);
                    if (kb.fKey.wasPressedThisFrame) SetTool(Tool.ZoneFill);
                    if (kb.gKey.wasPressedThisFrame) SetTool(Tool.Bucket);
                    if (kb.iKey.wasPressedThisFrame) ToggleEyedropper();
                    if (kb.kKey.wasPressedThisFrame) SetTool(Tool.Stamp);
                    // Brush size steps are clamped by SetBrushSize, so [ at size 0 stays at 0.
                    if (kb.leftBracketKey.wasPressedThisFrame) SetBrushSize(BrushSize - 1);
                    if (kb.rightBracketKey.wasPressedThisFrame) SetBrushSize(BrushSize + 1);
                    // Shift+Z redoes and plain Z undoes. Y also redoes.
                    if (kb.zKey.wasPressedThisFrame)
                    {
                        if (shift) Redo();
                        else Undo();
                    }
                    if (kb.yKey.wasPressedThisFrame) Redo();
                    if (kb.xKey.wasPressedThisFrame && DebugTools.On) ShowZoneDebug();
                    // Backspace and Delete both clear the painted strokes.
                    if (kb.backspaceKey.wasPressedThisFrame || kb.deleteKey.wasPressedThisFrame) ClearStrokes();
                    // 0 resets to the first preset. 1–6 apply presets 0–5, and ApplyPreset ignores
                    // indices past the end of the list.
                    if (kb.digit0Key.wasPressedThisFrame) ResetToDefault();
                    if (kb.digit1Key.wasPressedThisFrame) ApplyPreset(0);
                    if (kb.digit2Key.wasPressedThisFrame) ApplyPreset(1);
                    if (kb.digit3Key.wasPressedThisFrame) ApplyPreset(2);
                    if (kb.digit4Key.wasPressedThisFrame) ApplyPreset(3);
                    if (kb.digit5Key.wasPressedThisFrame) ApplyPreset(4);
                    if (kb.digit6Key.wasPressedThisFrame) ApplyPreset(5);
                    if (kb.spaceKey.wasPressedThisFrame) PreviewNext();
                }
                // R is ignored silently when no random draws are left, while the panel button goes
                // through RandomizeAll, which shows a refusal.
                if (kb.rKey.wasPressedThisFrame && RandomQuota.Left > 0) RandomizeAll();
                if (kb.sKey.wasPressedThisFrame) Save();
                if (kb.tKey.wasPressedThisFrame) ToggleTurntable();
                if (kb.hKey.wasPressedThisFrame) ShowHelp = !ShowHelp;
                if (kb.mKey.wasPressedThisFrame) Muted = !Muted;
                if (kb.cKey.wasPressedThisFrame) ResetView();
                if (kb.f2Key.wasPressedThisFrame && _binder != null && DebugTools.On) DebugGui = !DebugGui;
                // Both keys may be held, and their turns cancel out.
                if (kb.aKey.isPressed) _yaw -= KeyYawSpeed * Time.deltaTime;
                if (kb.dKey.isPressed) _yaw += KeyYawSpeed * Time.deltaTime;
            }

            if (mouse != null)
            {
                Vector2 screen = mouse.position.ReadValue();
                // The pointer counts as over the UI when the binder says so, or when the debug
                // panel is drawn and the pointer is inside its strip.
                bool overUi = (_binder != null && UiNodes.PointerOverUi)
                    || (DebugGui && screen.x >= PanelX);

                // Right-drag orbits the camera; a right-click cancels eyedropper.
                if (mouse.rightButton.wasPressedThisFrame && CurrentTool == Tool.Eyedropper)
                    CancelEyedropper();
                // Each pixel of horizontal drag turns the camera 0.3°. _orbiting blocks a
                // left-click from painting during the drag.
                if (mouse.rightButton.isPressed)
                {
                    Vector2 d = mouse.delta.ReadValue();
                    _yaw += d.x * 0.3f;
                    _orbiting = true;
                }
                else _orbiting = false;

                // The paint ray reaches 50 units. It is cast only on the detail level and off the
                // UI, so the quick level never shows hover or the ring.
                var nextHover = Cam != null && !overUi && detail
                    ? _painter.Cast(Cam.ScreenPointToRay(screen), 50f)
                    : default(DyeHit);
                _hover = nextHover;
                // The zone comes from the canvas pixel the hit lands on, floored to integer
                // coordinates.
                HoverZone = _hover.Valid
                    ? _doc.ZoneAt(Mathf.FloorToInt(_hover.CanvasPx.x), Mathf.FloorToInt(_hover.CanvasPx.y))
                    : DyeZone.None;
                UpdateRing();

                // Holding Alt turns any click into an eyedropper pick without changing the
                // selected tool.
                Tool effective = alt ? Tool.Eyedropper : CurrentTool;
                // A press starts a tool action only off the UI, outside a right-drag, and on the
                // detail level.
                if (mouse.leftButton.wasPressedThisFrame && !overUi && !_orbiting && detail)
                {
                    switch (effective)
                    {
                        // The document and the painter both begin a stroke, and the first dab goes
                        // down on the press frame if the cursor is on the body.
                        case Tool.Brush:
                            _doc.BeginStroke();
                            _painter.BeginStroke();
                            _stroking = true;
                            // The stroke's zone starts as the one under the press and is updated
                            // while dragging, ignoring frames over no zone.
                            _strokeZone = HoverZone;
                            if (_hover.Valid)
                                _painter.Paint(_doc, _hover, BrushRadii[BrushSize],
                                    CurrentColor, CurrentFinish, Flow, Hardness);
                            break;
                        case Tool.ZoneFill:
                        case Tool.Bucket:
                        case Tool.Eyedropper:
                        case Tool.Stamp:
                            ApplyClickTool(effective, _hover);
                            break;
                    }
                }
                else if (mouse.leftButton.isPressed && _stroking && _hover.Valid)
                {
                    // Dabs continue only while the cursor is over the body. Leaving it pauses
                    // painting without ending the stroke.
                    _painter.Paint(_doc, _hover, BrushRadii[BrushSize],
                        CurrentColor, CurrentFinish, Flow, Hardness);
                    if (HoverZone != DyeZone.None) _strokeZone = HoverZone;
                }

                // Release ends the document stroke, then plays the reaction for the last zone the
                // stroke crossed.
                if (mouse.leftButton.wasReleasedThisFrame && _stroking)
                {
                    _stroking = false;
                    _doc.EndStroke();
                    React(_strokeZone);
                }
            }

            // Runs after input, so a reaction started this frame starts turning the body this
            // frame.
            UpdateReaction();

            // Turntable: slow idle spin.
            if (TurntableOn && Body != null)
            {
                // 24° per second, a full turn every 15 seconds. Rest and current yaw follow it, so
                // reactions return to the heading the spin reached.
                Body.transform.Rotate(0f, 24f * Time.deltaTime, 0f, Space.World);
                _bodyYaw = _restYaw = Body.transform.eulerAngles.y;
            }
        }

        void LateUpdate()
        {
            // Mipmaps are built only when no stroke is active.
            if (_composer != null && _composer.NeedsUpload)
                _composer.Upload(mipmaps: !_stroking);
            // The panel binder applies its state once per frame after Update's input.
            _binder?.Apply();
            if (Cam == null) return;
            // Layout runs in LateUpdate, after reactions have moved the body this frame.
            KeepLayout();
            // The Style page: the shared backdrop frames itself, no orbit framing runs.
            if (CurrentPage == Page.Style && _stylePreview != null && Overlaid != null && Overlaid())
            {
                _stylePreview.Hide(Cam);
            }
            else if (CurrentPage == Page.Style && _stylePreview != null)
            {
                // The Style page cancels any entry glide and gives the camera to the backdrop. No
                // orbit framing runs.
                _blendStart = -1f;
                Cam.rect = CameraRect;
                _stylePreview.Show(StylePicks.PreviewPack, StylePicks.PreviewCard);
                _stylePreview.PlaceCamera(Cam, 0f);
                return;
            }
            // Places the camera on the orbit first. The glide below blends from its start pose
            // toward this pose.
            PlaceCamera(_distance);
            // The entry glide: from where the camera stood to the workshop's framing over EntryBlendSeconds.
            if (_blendStart >= 0f)
            {
                // u runs 0→1 over EntryBlendSeconds. The 0.01 floor guards against dividing by a
                // tiny value.
                float u = Mathf.Clamp01((Time.time - _blendStart) / Mathf.Max(0.01f, EntryBlendSeconds));
                var target = CameraRect;
                // At the end the glide clears itself and leaves the camera on the orbit with the
                // final rect.
                if (u >= 1f) { _blendStart = -1f; Cam.rect = target; return; }
                // Smoothstep: u = 0.25 gives 0.15625 and u = 0.5 gives 0.5, so the glide starts
                // and ends slowly.
                float s = u * u * (3f - 2f * u); // ease in-out
                Cam.rect = new Rect(
                    Mathf.Lerp(_blendFromRect.x, target.x, s), Mathf.Lerp(_blendFromRect.y, target.y, s),
                    Mathf.Lerp(_blendFromRect.width, target.width, s), Mathf.Lerp(_blendFromRect.height, target.height, s));
                // The orbit pose was just set, so lerping from the captured pose toward the
                // current one blends between them without a separate target.
                Cam.transform.SetPositionAndRotation(
                    Vector3.Lerp(_blendFrom, Cam.transform.position, s),
                    Quaternion.Slerp(_blendFromRot, Cam.transform.rotation, s));
            }
        }

        void PlaceCamera(float distance)
        {
            // The camera sits distance units behind Centre along the orbit rotation and looks back
            // at Centre.
            Quaternion rot = Quaternion.Euler(Pitch, _yaw, 0f);
            Vector3 centre = Centre;
            Cam.transform.position = centre + rot * new Vector3(0f, 0f, -distance);
            Cam.transform.LookAt(centre);
        }

        /// <summary>The cursor outline: a circle of the brush radius, or the stamp's square.</summary>
        void UpdateRing()
        {
            if (_ring == null) return;
            // The stamp square shows only for an unlocked stamp over the ball part, because
            // stamping elsewhere is refused.
            bool stampRing = CurrentTool == Tool.Stamp && !IsStampLocked(StampIndex) && _hover.Part == DyePart.Sphere;
            // The ring hides during a right-drag orbit and for tools without an outline.
            bool show = _hover.Valid && (CurrentTool == Tool.Brush || stampRing) && !_orbiting;
            _ring.enabled = show;
            if (!show) return;
            Vector3 normal = _hover.WorldNormal;
            // The outline is lifted 0.003 units along the surface normal so it draws above the
            // painted surface.
            Vector3 centre = _hover.WorldPoint + normal * 0.003f;
            if (stampRing)
            {
                // The square uses the same frame as the stamp itself, built from the hit, the
                // camera's up and the stamp angle, so the outline matches what will be placed.
                DyePainter.StampFrame(_hover, Cam != null ? Cam.transform.up : Vector3.up, StampAngle,
                    out Vector3 right, out Vector3 up);
                float half = StampHalfSize;
                // The four corners go counter-clockwise, and the looped line closes the square.
                if (_ring.positionCount != 4) _ring.positionCount = 4;
                _ring.SetPosition(0, centre + (-right - up) * half);
                _ring.SetPosition(1, centre + (right - up) * half);
                _ring.SetPosition(2, centre + (right + up) * half);
                _ring.SetPosition(3, centre + (-right + up) * half);
                return;
            }
            if (_ring.positionCount != 40) _ring.positionCount = 40;
            float radius = BrushRadii[BrushSize];
            // Crossing with world up, or with right when the normal is near vertical, avoids a
            // zero-length tangent when the normal is parallel to up.
            Vector3 tangent = Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            Vector3 bitangent = Vector3.Cross(normal, tangent);
            for (int i = 0; i < _ring.positionCount; i++)
            {
                // 40 points evenly spaced around the circle, 9° apart.
                float angle = i * Mathf.PI * 2f / _ring.positionCount;
                _ring.SetPosition(i, centre + (tangent * Mathf.Cos(angle) + bitangent * Mathf.Sin(angle)) * radius);
            }
        }

        void ApplyClickTool(Tool tool, DyeHit hit)
        {
            // A miss does nothing. Canvas coordinates are floored to the pixel the hit falls on.
            if (!hit.Valid) return;
            int x = Mathf.FloorToInt(hit.CanvasPx.x);
            int y = Mathf.FloorToInt(hit.CanvasPx.y);
            switch (tool)
            {
                case Tool.ZoneFill:
                    FillZoneAt(x, y, CurrentColor);
                    return;
                case Tool.Bucket:
                    BucketAt(x, y, CurrentColor);
                    return;
                case Tool.Stamp:
                    StampAt(hit);
                    return;
                case Tool.Eyedropper:
                    // The eyedropper takes both the colour and the finish under the cursor.
                    // SetFinish maps retired finishes to their replacements.
                    SetColor(_doc.Sample(x, y));
                    SetFinish(_doc.FinishAt(x, y));
                    string picked = DyePresets.ToHex(CurrentColor);
                    DyeFinish pickedFinish = CurrentFinish;
                    // The hex and finish are copied into locals so the status keeps showing this
                    // pick after the current colour changes.
                    SetStatus(() => Locale.L("workshop.status.picked", picked, FinishLabel(pickedFinish)));
                    return;
            }
        }

        public static Reaction ReactionFor(DyeZone zone, out Vector3 present)
        {
            // present is the body-local direction of the part to show the camera. Forward means
            // face the camera as is.
            present = Vector3.forward;
            switch (zone)
            {
                case DyeZone.body:
                    // A zero present vector tells Perform to spin a full turn instead of facing a
                    // side.
                    present = Vector3.zero;
                    return Reaction.Spin;
                case DyeZone.logoBase:
                case DyeZone.logoStroke:
                    return Reaction.Talk;
                case DyeZone.sparkle:
                    present = Vector3.back;
                    return Reaction.ShowBack;
                case DyeZone.armL:
                case DyeZone.gloveL:
                    present = Vector3.left;
                    return Reaction.WaveL;
                case DyeZone.armR:
                case DyeZone.gloveR:
                    present = Vector3.right;
                    return Reaction.WaveR;
                case DyeZone.legL:
                    present = Vector3.left;
                    return Reaction.Walk;
                case DyeZone.legR:
                    present = Vector3.right;
                    return Reaction.Walk;
                case DyeZone.shoeUpper:
                case DyeZone.sole:
                case DyeZone.laces:
                case DyeZone.tongueHeel:
                case DyeZone.sockCuff:
                    return Reaction.Walk;
                default:
                    return Reaction.None;
            }
        }

        /// <summary>
        /// Spin, the waves, Walk, Happy and Talk map to their states. ShowBack and None fall to
        /// Idle.
        /// </summary>
        static string StateOf(Reaction r)
        {
            switch (r)
            {
                case Reaction.Spin: return StateSpin;
                case Reaction.WaveL: return StateWaveL;
                case Reaction.WaveR: return StateWaveR;
                case Reaction.Walk: return StateWalk;
                case Reaction.Happy: return StateHappy;
                case Reaction.Talk: return StateTalk;
                default: return StateIdle;
            }
        }

        /// <summary>
        /// Seconds each reaction holds before the body returns to rest. None holds 0.
        /// </summary>
        static float HoldOf(Reaction r)
        {
            switch (r)
            {
                case Reaction.Spin: return 1.6f;
                case Reaction.WaveL:
                case Reaction.WaveR: return 1.5f;
                case Reaction.Walk: return 1f;
                case Reaction.Happy: return 2f;
                case Reaction.Talk: return 2f;
                case Reaction.ShowBack: return 1.4f;
                default: return 0f;
            }
        }

        /// <summary>
        /// Zones with no reaction, including None, play nothing.
        /// </summary>
        public void React(DyeZone zone)
        {
            Reaction reaction = ReactionFor(zone, out Vector3 present);
            if (reaction != Reaction.None) Play(reaction, present);
        }

        public void ReactWholeBody() => Play(Reaction.Happy, Vector3.forward);

        /// <summary>
        /// Dye reactions are dropped while ReactionsOn is off, which SetLevel does on the detail
        /// level.
        /// </summary>
        public void Play(Reaction reaction, Vector3 present)
        {
            if (!ReactionsOn) return;
            Perform(reaction, present, true);
        }

        /// <summary>
        /// The greeting and save reactions bypass ReactionsOn. On the detail level they play in
        /// place without turning the body.
        /// </summary>
        void Showcase(Reaction reaction) => Perform(reaction, Vector3.forward, Level == 1);

        public void PreviewNext()
        {
            if (Body == null) return;
            // The clip comes from the cycle before the index advances. Example: after three
            // previews the next plays PreviewClips[3], Happy.
            Reaction r = PreviewClips[_previewNext % PreviewClips.Length];
            _previewNext = (_previewNext + 1) % PreviewClips.Length;
            Perform(r, Vector3.forward, false);
            // Set after Perform, because Perform clears _previewing for every new reaction.
            _previewing = true;
            SetStatus(() => Locale.L("workshop.status.preview", ReactionLabel(r)));
        }

        /// <summary>
        /// Does nothing when no reaction runs. Otherwise it clears the reaction and crossfades back
        /// to Idle, leaving the body to ease back to rest in UpdateReaction.
        /// </summary>
        void StopReaction()
        {
            if (_reactStart < 0f) return;
            _reactStart = -1f;
            CurrentReaction = Reaction.None;
            _spin360 = false;
            _previewing = false;
            if (_animator != null && _animator.runtimeAnimatorController != null
                && _animator.HasState(0, Animator.StringToHash(StateIdle)))
                _animator.CrossFadeInFixedTime(StateIdle, 0.25f, 0, 0f);
        }

        void Perform(Reaction reaction, Vector3 present, bool turn)
        {
            // Starting a new reaction replaces any running one and restarts its hold timer.
            if (Body == null || reaction == Reaction.None) return;
            _previewing = false;
            CurrentReaction = reaction;
            _reactStart = Time.time;
            _reactHold = HoldOf(reaction);
            _idleQueued = false;
            // A full spin is chosen only when turning is allowed and the part direction is zero.
            _spin360 = turn && present == Vector3.zero;
            // Without a turn, during a spin or with the turntable on, the body keeps its rest
            // heading while the clip plays.
            if (!turn || _spin360 || TurntableOn)
            {
                _presentYaw = _restYaw;
            }
            else
            {
                // Flattened to the ground plane. When the camera is right above the body, forward
                // stands in.
                Vector3 toCam = Cam != null ? Cam.transform.position - Body.transform.position : Vector3.forward;
                toCam.y = 0f;
                if (toCam.sqrMagnitude < 0.0001f) toCam = Vector3.forward;
                float camYaw = Mathf.Atan2(toCam.x, toCam.z) * Mathf.Rad2Deg;
                float partYaw = Mathf.Atan2(present.x, present.z) * Mathf.Rad2Deg;
                // Example: camera straight along +z from the body gives camYaw 0, and a left part
                // (-1,0,0) gives partYaw -90. The body turns to 90°, which puts its left side
                // toward the camera.
                _presentYaw = camYaw - partYaw;
            }
            string state = StateOf(reaction);
            // A short 0.12 s crossfade into the clip's state, skipped when the controller has no
            // such state.
            if (_animator != null && _animator.runtimeAnimatorController != null
                && _animator.HasState(0, Animator.StringToHash(state)))
                _animator.CrossFadeInFixedTime(state, 0.12f, 0, 0f);
        }

        void UpdateReaction()
        {
            if (Body == null) return;
            // With no reaction running and the turntable off, the body keeps easing back to rest.
            // This also finishes a turn that StopReaction cut short.
            if (_reactStart < 0f)
            {
                if (!TurntableOn && !Mathf.Approximately(Mathf.DeltaAngle(_bodyYaw, _restYaw), 0f))
                {
                    _bodyYaw = Mathf.MoveTowardsAngle(_bodyYaw, _restYaw, PresentTurnSpeed * Time.deltaTime);
                    Body.transform.rotation = Quaternion.Euler(0f, _bodyYaw, 0f);
                }
                return;
            }
            float t = Time.time - _reactStart;
            if (t < _reactHold)
            {
                // With the turntable on, the clip plays without turning, and the turntable keeps
                // spinning the body.
                if (TurntableOn) return;
                if (_spin360)
                {
                    // The spin fills the hold minus 0.2 s with a smoothstep ease. For Spin's 1.6 s
                    // hold, the full turn takes 1.4 s, and at t = 0.7 the body has turned 180°.
                    float u = Mathf.Clamp01(t / Mathf.Max(0.1f, _reactHold - 0.2f));
                    _bodyYaw = _restYaw + 360f * (u * u * (3f - 2f * u));
                }
                else
                {
                    _bodyYaw = Mathf.MoveTowardsAngle(_bodyYaw, _presentYaw, PresentTurnSpeed * Time.deltaTime);
                }
                Body.transform.rotation = Quaternion.Euler(0f, _bodyYaw, 0f);
                return;
            }
            // Idle is queued once when the hold ends, while the body may still be turning back.
            if (!_idleQueued)
            {
                _idleQueued = true;
                if (_animator != null && _animator.runtimeAnimatorController != null
                    && _animator.HasState(0, Animator.StringToHash(StateIdle)))
                    _animator.CrossFadeInFixedTime(StateIdle, 0.25f, 0, 0f);
            }
            // Under the turntable the reaction just ends. The spin, not this code, owns the
            // heading.
            if (TurntableOn)
            {
                _reactStart = -1f;
                CurrentReaction = Reaction.None;
                return;
            }
            // A spin ends at rest + 360°, so DeltaAngle is already 0 and the reaction ends on the
            // first frame after the hold.
            _bodyYaw = Mathf.MoveTowardsAngle(_bodyYaw, _restYaw, PresentTurnSpeed * Time.deltaTime);
            Body.transform.rotation = Quaternion.Euler(0f, _bodyYaw, 0f);
            if (Mathf.Approximately(Mathf.DeltaAngle(_bodyYaw, _restYaw), 0f))
            {
                _reactStart = -1f;
                CurrentReaction = Reaction.None;
            }
        }

        public void SetTool(Tool tool)
        {
            // The previous tool is recorded only when entering the eyedropper from another tool,
            // so choosing the eyedropper twice keeps the first remembered tool.
            if (tool == Tool.Eyedropper && CurrentTool != Tool.Eyedropper) _beforeEyedropper = CurrentTool;
            CurrentTool = tool;
            // Choosing the stamp tool on a locked stamp moves to the first unlocked one.
            if (tool == Tool.Stamp && IsStampLocked(StampIndex)) StampIndex = FirstUnlockedStamp(StampIndex);
            SetStatus(() => ToolLabel(tool));
        }

        public void ToggleEyedropper()
        {
            if (CurrentTool == Tool.Eyedropper) { CancelEyedropper(); return; }
            SetTool(Tool.Eyedropper);
        }

        public void CancelEyedropper()
        {
            if (CurrentTool != Tool.Eyedropper) return;
            // If the remembered tool is the eyedropper itself, zone fill is used instead.
            SetTool(_beforeEyedropper == Tool.Eyedropper ? Tool.ZoneFill : _beforeEyedropper);
        }

        public void SetBrushSize(int size)
        {
            // Clamped to 0..2 for the three radii. The status shows it counted from 1.
            BrushSize = Mathf.Clamp(size, 0, BrushRadii.Length - 1);
            int n = BrushSize + 1;
            SetStatus(() => Locale.L("workshop.status.brush", n));
        }

        public void SetColor(Color32 c)
        {
            // Alpha is forced opaque, and the HSV mirror is recomputed so the sliders jump to the
            // new colour.
            c.a = 255;
            CurrentColor = c;
            Color.RGBToHSV(c, out _h, out _s, out _v);
        }

        public void SetFinish(DyeFinish finish)
        {
            // Out-of-range values are clamped to the table before Replacement maps a retired
            // finish to the one that takes its place.
            CurrentFinish = DyeFinishes.Replacement((DyeFinish)Mathf.Clamp((int)finish, 0, DyeFinishes.Count - 1));
        }

        /// <summary>The picked finish becomes the current one for the next fill or stroke.</summary>
        public void PickFinish(DyeFinish finish)
        {
            SetFinish(finish);
            var f = CurrentFinish;
            SetStatus(() => Locale.L("workshop.status.finish", FinishLabel(f)));
        }

        public float Hue => _h;
        public float Saturation => _s;
        public float Value => _v;

        public void SetHsv(float h, float s, float v)
        {
            // Each channel is clamped to 0..1. CurrentColor is set directly, without going through
            // SetColor, so the HSV values are kept as given rather than recomputed.
            _h = Mathf.Clamp01(h);
            _s = Mathf.Clamp01(s);
            _v = Mathf.Clamp01(v);
            Color32 c = Color.HSVToRGB(_h, _s, _v);
            c.a = 255;
            CurrentColor = c;
        }

        public void SetHardness(float hardness) => Hardness = Mathf.Clamp(hardness, 0f, 0.98f);

        public static IReadOnlyList<Color32> SwatchColors => Swatches;

        /// <summary>
        /// Shows a role's colour by reading its first zone. Without a document it returns opaque
        /// black.
        /// </summary>
        public Color32 RoleColor(DyeRole role)
        {
            if (_doc == null) return new Color32(0, 0, 0, 255);
            return _doc.ZoneColors[(int)FirstZoneOfRole(role)];
        }

        public void SetTurntable(bool on) => TurntableOn = on;
        public void ToggleTurntable() => TurntableOn = !TurntableOn;

        public bool ShowHelp { get => _showHelp; set => _showHelp = value; }

        public bool Muted
        {
            // With own music the music player's state is the truth. Otherwise _muted.
            get => _music != null ? _music.Muted : _muted;
            set
            {
                // The setter reaches music, effects and, when launched from the title, the saved
                // settings.
                _muted = value;
                if (_music != null) _music.Muted = value;
                if (_sfx != null) _sfx.Muted = value;
                if (LaunchIntent.FromTitle) GameSettings.Muted = value;
            }
        }

        /// <summary>
        /// There is an exit only when launched from the title with a workshop exit other than None.
        /// </summary>
        public bool HasExit => LaunchIntent.FromTitle && LaunchIntent.Workshop != WorkshopExit.None;

        /// <summary>
        /// Unsaved when the revision, body archetype or outfit differs from the last save. A null
        /// outfit counts as empty.
        /// </summary>
        public bool Dirty =>
            _doc != null && (_doc.Revision != _savedRevision || _doc.Body != _savedBody
                || (_doc.Outfit ?? "") != _savedOutfit);

        public MenuBinder Menu => _menu;

        public void Done()
        {
            // Saves unconditionally before leaving, even when nothing changed.
            if (!HasExit) return;
            Save();
            Leave();
        }

        public void Back()
        {
            if (!HasExit) return;
            // With nothing unsaved, or no menu to ask with, Back leaves straight away.
            if (!Dirty || _menu == null)
            {
                Leave();
                return;
            }
            _menu.Ask(Locale.L("workshop.leave.title"), null, Locale.L("workshop.leave.save"),
                Locale.L("workshop.leave.discard"), null, choice =>
                {
                    // Choice 0 saves and leaves, 1 leaves without saving. Any other answer shows
                    // the menu again and stays.
                    if (choice == 0) { Done(); return; }
                    if (choice == 1) { Leave(); return; }
                    _menu.Show(null, true);
                });
        }

        void Leave()
        {
            // The page returns to Draletro first, so the Style backdrop is hidden before the scene
            // changes.
            SetPage(Page.Draletro);
            // Going to the world requires a saved local look. Otherwise the exit falls back to the
            // stage or the title.
            if (LaunchIntent.Workshop == WorkshopExit.World && DyeStore.HasLocal)
            {
                if (ToWorld != null) { ToWorld(); return; }
                LaunchIntent.EnterWorld();
                return;
            }
            if (BackToStage != null) { BackToStage(); return; }
            LaunchIntent.ToTitle(null, false);
        }

        public SfxPlayer Sfx => _sfx;
        public MusicPlayer Music => _music;

        public void ResetView()
        {
            // The camera yaw resets right away. The body is set straight only when no reaction is
            // turning it.
            _yaw = DefaultYaw;
            if (Body != null && _reactStart < 0f)
            {
                _bodyYaw = _restYaw = 0f;
                Body.transform.rotation = Quaternion.identity;
            }
        }

        /// <summary>
        /// An empty list when there is no document, so callers can iterate without a null check.
        /// </summary>
        public IReadOnlyList<DyePalette> Presets =>
            _doc == null ? (IReadOnlyList<DyePalette>)Array.Empty<DyePalette>() : _doc.Presets.Presets;

        public int CurrentPresetIndex
        {
            get
            {
                // Matched by name ignoring case. -1 when there is no document or the current look
                // is no listed preset.
                if (_doc == null) return -1;
                var presets = _doc.Presets.Presets;
                for (int i = 0; i < presets.Count; i++)
                    if (string.Equals(presets[i].Name, _doc.PresetName, StringComparison.OrdinalIgnoreCase)) return i;
                return -1;
            }
        }

        // ---- rewards -----------------------------------------------------------------

        public ALLATRO.Sim.Collection.Achievement Earned => _earned;
        /// <summary>
        /// Falls back to the shared cache before ReloadRewards has run.
        /// </summary>
        public RewardTable Rewards => _rewards ?? AchievementCache.Rewards;

        public void ReloadRewards()
        {
            // Reads the shared reward table and the earned achievements again, so unlocks earned
            // elsewhere show after a call.
            _rewards = AchievementCache.Rewards;
            _earned = AchievementCache.Load();
            _unlocked = new HashSet<string>();
            // Only rewards the earned set unlocks are recorded. A reward with no row is never in
            // this set.
            foreach (Reward r in _rewards.UnlockedBy(_earned)) _unlocked.Add(RewardKey(r.Kind, r.Id));
            _rewardColours = new List<Reward>();
            foreach (Reward r in _rewards.Rewards)
                if (r.Kind == RewardKind.Colour) _rewardColours.Add(r);
            // The preset drift check runs here, once per domain, with the table just loaded.
            CheckPresetRequires();
            // A stamp that became or stayed locked is swapped for the first unlocked one.
            if (IsStampLocked(StampIndex)) StampIndex = FirstUnlockedStamp(StampIndex);
        }

        /// <summary>
        /// Example: a decal reward with id stamp_run becomes the decal kind's name, a colon, then
        /// stamp_run.
        /// </summary>
        static string RewardKey(RewardKind kind, string id) => RewardTable.KindName(kind) + ":" + id;

        bool Locked(RewardKind kind, string id, out Reward reward)
        {
            if (_rewards == null) ReloadRewards();
            // Locked means the table has a row for the item and it is not unlocked. Items with no
            // row are free.
            return _rewards.TryFind(kind, id, out reward) && !_unlocked.Contains(RewardKey(kind, id));
        }

        bool IsUnlocked(RewardKind kind, string id)
        {
            if (_rewards == null) ReloadRewards();
            // True only for items a row unlocks, so free items with no row report false here.
            return _unlocked.Contains(RewardKey(kind, id));
        }

        /// <summary>Warns once when a preset's own requirement disagrees with the reward table.</summary>
        void CheckPresetRequires()
        {
            // The flag is set before looping, so even a failed check is not repeated.
            if (_presetDriftWarned || _doc == null) return;
            _presetDriftWarned = true;
            foreach (DyePalette palette in _doc.Presets.Presets)
            {
                bool found = _rewards.TryFind(RewardKind.Preset, palette.Name, out Reward reward);
                ALLATRO.Sim.Collection.Achievement needed = found ? reward.Achievement : default(ALLATRO.Sim.Collection.Achievement);
                // An item with no row compares against the default achievement, so a preset that
                // requires nothing and has no row passes.
                if (needed != palette.Requires)
                {
                    UnityEngine.Debug.LogWarning("[ALLATRO] presets.txt: preset " + palette.Name + " says requires "
                        + (palette.Requires == default(ALLATRO.Sim.Collection.Achievement) ? "nothing" : palette.Requires.ToString())
                        + ", rewards.txt " + (found ? "unlocks it with " + needed : "has no row for it (free)")
                        + " — the reward table wins");
                }
            }
        }

        /// <summary>
        /// Localization key from the achievement name in lower case, prefixed with ach.
        /// </summary>
        public static string AchievementLabel(ALLATRO.Sim.Collection.Achievement bit) =>
            Locale.L("ach." + bit.ToString().ToLowerInvariant());

        public static string AchievementCondition(ALLATRO.Sim.Collection.Achievement bit) =>
            Locale.L("ach." + bit.ToString().ToLowerInvariant() + ".cond");

        /// <summary>
        /// Falls back to the raw reward id when no localized name exists.
        /// </summary>
        public static string RewardName(Reward r) => Locale.LOr("reward." + r.Id, r.Id);

        static string TierLabel(string tier) => Locale.LOr("finish." + tier, tier);

        public bool IsPresetLocked(int index) => PresetLocked(index, out _);

        /// <summary>
        /// Out-of-range indices are reported as not locked, with a default reward.
        /// </summary>
        bool PresetLocked(int index, out Reward reward)
        {
            reward = default;
            var presets = Presets;
            return index >= 0 && index < presets.Count && Locked(RewardKind.Preset, presets[index].Name, out reward);
        }

        public string PresetCondition(int index) =>
            PresetLocked(index, out var reward) ? AchievementLabel(reward.Achievement) : "";

        /// <summary>
        /// One rich-text square per palette role, each tinted with that role's hex colour.
        /// </summary>
        public static string ColourBar(DyePalette palette)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < palette.Roles.Length; i++)
                sb.Append("<color=#").Append(DyePresets.ToHex(palette.Roles[i])).Append(">■</color>");
            return sb.ToString();
        }

        public IReadOnlyList<Reward> RewardColours
        {
            get
            {
                if (_rewards == null) ReloadRewards();
                return _rewardColours;
            }
        }

        public static Color32 RewardColour(Reward r)
        {
            // A missing or unparsable hex gives mid grey instead of failing.
            if (r.Hex == null || !DyePresets.TryParseHex(r.Hex, out Color32 c)) return new Color32(128, 128, 128, 255);
            return c;
        }

        public RewardState RewardColourState(int i)
        {
            var rewards = RewardColours;
            // Out-of-range indices read as Locked, so callers need no separate bounds check.
            if (i < 0 || i >= rewards.Count) return RewardState.Locked;
            Reward r = rewards[i];
            if (!IsUnlocked(r.Kind, r.Id)) return RewardState.Locked;
            // A reward's finish is compared after Replacement, so a reward naming a retired finish
            // matches the finish that replaced it.
            if (r.Finish != null && DyeFinishes.TryParse(r.Finish, out DyeFinish finish)
                && DyeFinishes.Replacement(finish) != CurrentFinish)
                return RewardState.WrongFinish;
            return RewardState.Ready;
        }

        public string RewardColourNote(int i)
        {
            var rewards = RewardColours;
            if (i < 0 || i >= rewards.Count) return "";
            Reward r = rewards[i];
            // Locked shows the achievement, WrongFinish the finish needed, and Ready notes the
            // finish only when the reward has one.
            switch (RewardColourState(i))
            {
                case RewardState.Locked:
                    return AchievementLabel(r.Achievement);
                case RewardState.WrongFinish:
                    return Locale.L("workshop.reward.needs_finish", TierLabel(r.Finish));
                default:
                    return r.Finish == null ? "" : Locale.L("workshop.reward.finish_only", TierLabel(r.Finish));
            }
        }

        public void PickRewardColour(int i)
        {
            var rewards = RewardColours;
            if (i < 0 || i >= rewards.Count) return;
            Reward r = rewards[i];
            // Only a Ready colour is taken. The other states refuse with a toast, and the finish
            // is left for the player to change.
            switch (RewardColourState(i))
            {
                case RewardState.Locked:
                    RefuseLocked(RewardName(r), r.Achievement);
                    return;
                case RewardState.WrongFinish:
                    Refuse(() => Locale.L("workshop.status.needs_finish", RewardName(r), TierLabel(r.Finish)));
                    return;
                default:
                    SetColor(RewardColour(r));
                    SetStatus(() => Locale.L("workshop.status.reward_colour", RewardName(r), r.Hex));
                    return;
            }
        }

        // ---- stamps ------------------------------------------------------------------

        void LoadStamps()
        {
            // One slot per mask. A mask that fails to load leaves a null stamp and a null
            // thumbnail.
            _stamps = new DyeStamp[StampMasks.Length];
            _stampThumbs = new Texture2D[StampMasks.Length];
            for (int i = 0; i < StampMasks.Length; i++)
            {
                _stamps[i] = DyeStamp.LoadOrNull(StampMasks[i]);
                _stampThumbs[i] = _stamps[i] != null ? _stamps[i].Thumbnail(StampThumbSize) : null;
            }
        }

        public int StampCount => StampMasks.Length;
        public int StampIndex { get; private set; }
        public float StampAngle { get; private set; }

        public DyeStamp CurrentStamp
        {
            get
            {
                // Loads on first access in case Start has not run yet.
                if (_stamps == null) LoadStamps();
                if (StampIndex < 0 || StampIndex >= _stamps.Length) return null;
                return _stamps[StampIndex];
            }
        }

        public Texture2D StampThumbnail(int i)
        {
            if (_stampThumbs == null) LoadStamps();
            if (i < 0 || i >= _stampThumbs.Length) return null;
            return _stampThumbs[i];
        }

        /// <summary>
        /// Out-of-range indices and indices past the reward list count as locked.
        /// </summary>
        public bool IsStampLocked(int i) =>
            i < 0 || i >= StampRewards.Length || Locked(RewardKind.Decal, StampRewards[i], out _);

        public static string StampLabel(int i)
        {
            if (i < 0 || i >= StampMasks.Length) return "";
            return Locale.L("workshop.stamp." + StampMasks[i]);
        }

        public string StampNote(int i)
        {
            // An unlocked or unknown stamp shows its own label, and a locked one shows the
            // achievement that unlocks it.
            if (i < 0 || i >= StampRewards.Length || !Locked(RewardKind.Decal, StampRewards[i], out var reward))
                return StampLabel(i);
            return AchievementLabel(reward.Achievement);
        }

        /// <summary>
        /// The brush radius times 3: 0.045, 0.105 or 0.21 for S, M and L.
        /// </summary>
        public float StampHalfSize => BrushRadii[BrushSize] * StampScale;

        public string StampAngleText => Locale.L("workshop.stamp_angle", Mathf.RoundToInt(StampAngle));

        int FirstUnlockedStamp(int fallback)
        {
            // Falls back to the clamped given index when every stamp is locked, so the index stays
            // in range.
            for (int i = 0; i < StampMasks.Length; i++)
                if (!IsStampLocked(i)) return i;
            return Mathf.Clamp(fallback, 0, StampMasks.Length - 1);
        }

        public void SelectStamp(int i)
        {
            // Out-of-range indices are ignored, and locked stamps refuse with the unlocking
            // achievement.
            if (i < 0 || i >= StampMasks.Length) return;
            if (Locked(RewardKind.Decal, StampRewards[i], out var reward))
            {
                RefuseLocked(StampLabel(i), reward.Achievement);
                return;
            }
            StampIndex = i;
            // The tool is set directly, not through SetTool, so the eyedropper memory is untouched
            // and the status comes from below.
            CurrentTool = Tool.Stamp;
            // Choosing the gold stamp also picks the gold reward colour, but only once that colour
            // is unlocked.
            if (StampMasks[i] == GoldStampMask && IsUnlocked(RewardKind.Colour, GoldColourId)
                && _rewards.TryFind(RewardKind.Colour, GoldColourId, out Reward gold))
                SetColor(RewardColour(gold));
            SetStatus(() => Locale.L("workshop.status.stamp", StampLabel(i)));
        }

        /// <summary>
        /// Rounded to whole degrees and clamped to −180..180.
        /// </summary>
        public void SetStampAngle(float degrees) => StampAngle = Mathf.Clamp(Mathf.Round(degrees), -180f, 180f);

        /// <summary>
        /// Wraps into −180..180: 170 + 15 gives Repeat(365, 360) − 180 = −175.
        /// </summary>
        public void RotateStamp(float degrees) => StampAngle = Mathf.Repeat(StampAngle + degrees + 180f, 360f) - 180f;

        public bool StampAt(DyeHit hit)
        {
            // Each refusal returns false. The lock is checked again here because scripted clicks
            // bypass SelectStamp.
            if (!hit.Valid || _doc == null || _painter == null) return false;
            int i = StampIndex;
            if (Locked(RewardKind.Decal, StampRewards[i], out var reward))
            {
                RefuseLocked(StampLabel(i), reward.Achievement);
                return false;
            }
            // Stamps go only on the ball part. Other parts refuse with a toast.
            if (hit.Part != DyePart.Sphere)
            {
                Refuse(() => Locale.L("workshop.status.stamp_ball_only"));
                return false;
            }
            DyeStamp stamp = CurrentStamp;
            if (stamp == null) return false;
            // The stamp is bracketed as a document stroke, the way the brush is.
            _doc.BeginStroke();
            bool stamped = _painter.Stamp(_doc, hit, StampHalfSize, StampAngle,
                Cam != null ? Cam.transform.up : Vector3.up, stamp, CurrentColor, CurrentFinish);
            _doc.EndStroke();
            string hex = DyePresets.ToHex(CurrentColor);
            DyeFinish fin = CurrentFinish;
            if (stamped) SetStatus(() => Locale.L("workshop.status.stamped", StampLabel(i), hex, FinishLabel(fin)));
            return stamped;
        }

        // ---- labels ------------------------------------------------------------------

        public static string ToolLabel(Tool tool)
        {
            switch (tool)
            {
                case Tool.Brush: return Locale.L("workshop.tool.brush");
                case Tool.Bucket: return Locale.L("workshop.tool.bucket");
                case Tool.Eyedropper: return Locale.L("workshop.tool.eyedropper");
                case Tool.Stamp: return Locale.L("workshop.tool.stamp");
                default: return Locale.L("workshop.tool.fill");
            }
        }

        /// <summary>
        /// Localization key from the finish's table name.
        /// </summary>
        public static string FinishLabel(DyeFinish finish) => Locale.L("finish." + DyeFinishes.Name(finish));

        public static string BodyLabel(int archetype) => Locale.L("body." + BodyArchetypes.Key(archetype));

        public static string ZoneLabel(DyeZone zone)
        {
            if (zone == DyeZone.None) return "-";
            // Zones are looked up under their replacement's name. If there is no text, the zone's
            // own name shows.
            return Locale.LOr("zone." + DyeZones.Name(DyeZones.Replacement(zone)).ToLowerInvariant(), DyeZones.Name(zone));
        }

        public static string ReactionLabel(Reaction reaction) =>
            Locale.LOr("reaction." + reaction.ToString().ToLowerInvariant(), reaction.ToString());

        public static string PresetLabel(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            // Keys are lower-cased with hyphens turned into underscores: a preset named Night-Sky
            // looks up preset.night_sky.
            return Locale.LOr("preset." + name.ToLowerInvariant().Replace('-', '_'), name);
        }

        public static string PaletteLabel(DyeRandomPool.PaletteEntry entry, string fallbackName)
        {
            // A null entry falls back to the plain preset name. Preset entries are labelled as
            // such, and the others by their harmony.
            if (entry == null) return PresetLabel(fallbackName);
            if (entry.IsPreset) return Locale.L("harmony.preset", PresetLabel(entry.Preset));
            string harmony = Locale.L("harmony." + DyeRandomPool.HarmonyKey(entry.Harmony));
            // Dark wins when LightMax is at most 0.5, so a range of exactly 0.5..0.5 reads as
            // dark.
            if (entry.LightMax <= 0.5f) return Locale.L("harmony.with_tone", harmony, Locale.L("harmony.dark"));
            if (entry.LightMin >= 0.5f) return Locale.L("harmony.with_tone", harmony, Locale.L("harmony.light"));
            return harmony;
        }

        public string Note
        {
            get
            {
                // A loaded look shows the loaded note. Otherwise the raw load note, or a
                // fresh-look note naming the starting preset.
                if (_loadedNote) return Locale.L("workshop.note.loaded");
                return _rawNote ?? Locale.L("workshop.note.fresh", PresetLabel(_freshPreset));
            }
        }

        /// <summary>
        /// Null until RandomizeAll has run once.
        /// </summary>
        public string LastRandomText => LastRandomBody >= 0
            ? Locale.L("workshop.draw", BodyLabel(LastRandomBody), PaletteLabel(_lastPaletteEntry, _lastPaletteName),
                FinishLabel(LastRandomBodyFinish), FinishLabel(LastRandomLimbFinish))
            : null;

        /// <summary>
        /// Counts the pool's bodies, palettes and finish pairs, or a missing notice.
        /// </summary>
        public string PoolText => _pool == null
            ? Locale.L("workshop.pool_missing")
            : Locale.L("workshop.pool", _pool.Bodies.Count, _pool.Palettes.Count, _pool.Finishes.Count);

        public string HoverText
        {
            get
            {
                // Shows a dash when nothing is hovered. The finish is read at the hovered canvas
                // pixel and mapped through Replacement.
                if (!_hover.Valid || _doc == null) return Locale.L("workshop.hover", "-");
                DyeFinish finish = DyeFinishes.Replacement(_doc.FinishAt(
                    Mathf.FloorToInt(_hover.CanvasPx.x), Mathf.FloorToInt(_hover.CanvasPx.y)));
                return Locale.L("workshop.hover", ZoneLabel(HoverZone) + " · " + FinishLabel(finish));
            }
        }

        public string HistoryText
        {
            get
            {
                if (_doc == null) return "";
                // Sizes show in whole kilobytes by integer division, so a 1500-byte save reads as
                // 1 KB.
                string text = Locale.L("workshop.history", _doc.UndoDepth, _doc.RedoDepth, _doc.Revision);
                if (LastSavedBytes > 0) text += "  ·  " + Locale.L("workshop.saved_kb", LastSavedBytes / 1024);
                if (CurrentReaction != Reaction.None)
                    text += "   " + Locale.L(Previewing ? "workshop.playing_now" : "workshop.playing", ReactionLabel(CurrentReaction));
                return text;
            }
        }

        // ---- actions -----------------------------------------------------------------

        /// <summary>Fill the zone under a canvas point.</summary>
        public void FillZoneAt(int canvasX, int canvasY, Color32 color)
        {
            // Clicking on no zone does nothing.
            DyeZone zone = _doc.ZoneAt(canvasX, canvasY);
            if (zone == DyeZone.None) return;
            FillZone(zone, color);
        }

        /// <summary>Fill a zone with a colour in the current finish.</summary>
        public void FillZone(DyeZone zone, Color32 color) => FillZone(zone, color, CurrentFinish);

        /// <summary>Fill a zone with an explicit colour and finish.</summary>
        public void FillZone(DyeZone zone, Color32 color, DyeFinish finish)
        {
            // Sets the whole zone, reports it, and plays that zone's reaction.
            _doc.SetZone(zone, color, finish);
            SetStatus(() => Locale.L("workshop.status.filled",
                ZoneLabel(zone), DyePresets.ToHex(color), FinishLabel(finish)));
            React(zone);
        }

        /// <summary>Flood-fill the contiguous region under a point.</summary>
        public void BucketAt(int canvasX, int canvasY, Color32 color)
        {
            // The zone is read before the flood so the reaction names the zone that was clicked.
            DyeZone before = _doc.ZoneAt(canvasX, canvasY);
            bool filled = _doc.Flood(canvasX, canvasY, color, CurrentFinish, BucketTolerance);
            var bucketFinish = CurrentFinish;
            if (filled) SetStatus(() => Locale.L("workshop.status.bucket", DyePresets.ToHex(color),
                FinishLabel(bucketFinish)));
            else Refuse(() => Locale.L("workshop.status.bucket_none"));
            // A refused flood plays no reaction.
            if (filled) React(before);
        }

        public void ApplyPreset(int index)
        {
            // Out-of-range indices are ignored. Locked presets refuse with the achievement that
            // unlocks them.
            var presets = _doc.Presets.Presets;
            if (index < 0 || index >= presets.Count) return;
            if (PresetLocked(index, out var lockedReward))
            {
                var preset = presets[index];
                RefuseLocked(PresetLabel(preset.Name), lockedReward.Achievement);
                return;
            }
            // Any costume comes off first, so the bare body shows the preset.
            TakeOffOutfit();
            _doc.ApplyPalette(presets[index], true);
            string name = presets[index].Name;
            SetStatus(() => Locale.L("workshop.status.preset", PresetLabel(name)));
            ReactWholeBody();
        }

        /// <summary>A random palette on the current body.</summary>
        public void Randomize()
        {
            // A random palette on the current body. Unlike RandomizeAll it uses no quota and does
            // not consult locks.
            DyePalette palette = DyePresets.Random(_rng, null);
            _doc.ApplyPalette(palette, true);
            string name = palette.Name;
            string hexes = string.Join(" ", Array.ConvertAll(palette.Roles, DyePresets.ToHex));
            SetStatus(() => Locale.L("workshop.status.palette", PresetLabel(name), hexes));
            ReactWholeBody();
        }

        /// <summary>
        /// One-button random look: body, palette and a body / limb finish pair rolled from the
        /// random pool, limited by the random quota; locked presets and missing bodies are left out.
        /// </summary>
        public void RandomizeAll()
        {
            if (_doc == null) return;
            // A refused quota changes nothing. The message passes 3 as its number.
            if (!RandomQuota.TryUse())
            {
                Refuse(() => Locale.L(OpenShowcase != null ? "workshop.status.random_out" : "workshop.status.random_out_offline", 3));
                return;
            }
            if (_pool == null) _pool = DyeRandomPool.LoadOrNull();
            // The roller keeps the pool it was built with, so a reloaded pool needs a new roller.
            if (_roller == null || _roller.Pool != _pool) _roller = new DyeLookRoller(_pool, _doc.Presets, Rewards);
            var library = VisualLibrary.LoadOrNull();
            // Bodies are limited to 0 or ones the library has, and presets to those not locked.
            DyeLookRoller.Roll roll = _roller.RollWorkshop(_rng,
                body => body == 0 || (library != null && library.HasBody(body)),
                name => Locked(RewardKind.Preset, name, out _));
            int rolledBody = roll.Body;
            DyePalette palette = roll.Palette;
            string paletteLabel = roll.PaletteLabel;
            DyeFinish bodyFinish = roll.BodyFinish;
            DyeFinish limbFinish = roll.LimbFinish;
            // The costume comes off before the rolled body is applied.
            TakeOffOutfit();
            // The body changes only when the roll picked a different archetype, and without its
            // own reaction. The whole-body reaction plays once below.
            if (rolledBody != CurrentBody) SetBody(rolledBody, false);
            _doc.ApplyPalette(palette, true);
            LastRandomBody = rolledBody;
            LastRandomPalette = paletteLabel;
            LastRandomBodyFinish = bodyFinish;
            LastRandomLimbFinish = limbFinish;
            _lastPaletteEntry = roll.Entry;
            _lastPaletteName = palette.Name;
            // A fixed English summary for the debug panel. LastRandomText is the localized one.
            LastRandom = "body " + BodyArchetypes.Key(rolledBody) + "  ·  palette " + paletteLabel
                + "  ·  finish " + DyeFinishes.Name(bodyFinish) + " / " + DyeFinishes.Name(limbFinish);
            SetStatus(() => Locale.L("workshop.status.random", LastRandomText));
            if (_sfx != null) _sfx.Play("workshop_random", 1f);
            ReactWholeBody();
        }

        public void SetLevel(int level)
        {
            // Levels outside 1..2 are clamped, and the result is written to PlayerPrefs.
            Level = Mathf.Clamp(level, 1, 2);
            PlayerPrefs.SetInt(LevelPrefKey, Level);
            // Dye reactions play on the quick level only.
            ReactionsOn = Level == 1;
            // Leaving the detail level ends any brush stroke. Entering it stops the running
            // reaction, since dye reactions play only on level 1.
            if (Level == 1)
            {
                _stroking = false;
                _doc?.EndStroke();
            }
            else
            {
                StopReaction();
            }
        }

        public void ResetToDefault()
        {
            // With no presets nothing happens. Otherwise the first preset is the default.
            var presets = _doc.Presets.Presets;
            if (presets.Count == 0) return;
            TakeOffOutfit();
            _doc.ApplyPalette(presets[0], true);
            string name = presets[0].Name;
            SetStatus(() => Locale.L("workshop.status.reset", PresetLabel(name)));
            Toast.Show(ToastKind.Info, "workshop.status.reset", PresetLabel(name));
            ReactWholeBody();
        }

        public void ClearStrokes()
        {
            // Removes the brushed paint from the document and reports it.
            _doc.ClearStrokes();
            SetStatus(() => Locale.L("workshop.status.cleared"));
        }

        /// <summary>Paints every zone a distinct colour so the zone map can be checked.</summary>
        public void ShowZoneDebug()
        {
            // Index 0 stays default. Zones 1–17 get hues 0.618034 apart, which spreads them around
            // the wheel: zone 1 hue 0, zone 2 0.618, zone 3 0.236. Saturation drops on every third
            // zone and value rises on every even one.
            var colors = new Color32[18];
            for (int i = 1; i < 18; i++)
                colors[i] = Color.HSVToRGB((i - 1) * 0.618034f % 1f, i % 3 == 0 ? 0.45f : 0.85f, i % 2 == 0 ? 0.95f : 0.7f);
            _doc.SetAllZoneColors(colors, "zone-debug");
            SetStatus(() => Locale.L("workshop.status.zone_debug"));
        }

        public void Undo()
        {
            // The status shows how many undo steps remain after this one.
            _doc.Undo();
            int left = _doc.UndoDepth;
            SetStatus(() => Locale.L("workshop.status.undo", left));
        }

        public void Redo()
        {
            _doc.Redo();
            SetStatus(() => Locale.L("workshop.status.redo"));
        }

        public void Save()
        {
            // Writes the look under the name local and records its size in bytes.
            LastSavedBytes = _doc.Save(DyeStore.Directory, "local");
            // The store's cached copy is dropped, so later reads see the file just written.
            DyeStore.DropCache();
            // The snapshots move to the saved state, clearing Dirty.
            _savedRevision = _doc.Revision;
            _savedBody = _doc.Body;
            _savedOutfit = _doc.Outfit ?? "";
            int kb = LastSavedBytes / 1024;
            string dir = DyeStore.Directory;
            SetStatus(() => Locale.L("workshop.status.saved", kb, dir));
            if (!_quietSave) Toast.Show(ToastKind.Success, "toast.workshop.saved");
            if (_sfx != null) _sfx.Play("workshop_save", 1f);
            // The save reaction goes through Showcase, so it plays on both levels.
            Showcase(SaveReaction);
        }

        void SaveQuietly()
        {
            // The flag is restored in finally, so a failing save does not leave later saves quiet.
            _quietSave = true;
            try { Save(); }
            finally { _quietSave = false; }
        }

        // ---- showcase ----------------------------------------------------------------

        public bool PublishOpen { get; private set; }
        public string PublishName { get; private set; }
        public int PublishPrice { get; private set; }
        public string PublishNote { get; private set; }
        public bool PublishNoteBad { get; private set; }
        /// <summary>
        /// Busy while waiting to send or waiting for an answer. The price cannot change while busy.
        /// </summary>
        public bool PublishBusy => _publishPending || _publishAsk != 0u;
        public bool CanPublish => Link != null;
        public List<ShowcaseShelf.Item> OwnedLooks => ShowcaseShelf.Of(WorkKind.Draletro, null);

        public void OpenPublish()
        {
            // Opens only with a link delegate. A stroke in progress ends, and an unsaved or
            // missing local look is saved first.
            if (!CanPublish) return;
            if (_stroking) { _stroking = false; _doc.EndStroke(); }
            if (!DyeStore.HasLocal || Dirty) Save();
            PublishOpen = true;
            PublishName = DefaultWorkName(GameSettings.PlayerName);
            PublishPrice = 0;
            PublishNote = null;
            PublishNoteBad = false;
            // Outfits are not part of a published look, and the note says so when one is worn.
            if (CurrentOutfit.Length > 0) PublishNote = Locale.L("showcase.publish.outfit_left_out");
        }

        public void ClosePublish()
        {
            // Closing also forgets any pending or awaited publish, so a late answer finds
            // _publishAsk at 0 and is ignored.
            PublishOpen = false;
            _publishPending = false;
            _publishAsk = 0u;
            _publishBlob = null;
        }

        public void SetPublishPrice(int price)
        {
            // Prices the showcase rules reject are ignored.
            if (ShowcaseRules.IsPrice(price) && !PublishBusy) PublishPrice = price;
        }

        public static string DefaultWorkName(string player)
        {
            // The template's length with an empty name is taken from 12, at least 1, and the
            // player name is cut to that room. A 5-character template leaves 7, so a 10-character
            // name keeps its first 7, trimmed. If normalizing fails, the raw name is returned.
            player = player ?? "";
            string empty = Locale.L("showcase.publish.default_name", "");
            int room = Mathf.Max(1, 12 - empty.Length);
            string shortName = player.Length > room ? player.Substring(0, room).TrimEnd() : player;
            if (!PlayerNames.TryNormalize(Locale.L("showcase.publish.default_name", shortName), out string normalized, out _))
                return player;
            return normalized;
        }

        public void ConfirmPublish(string name)
        {
            // Ignored while closed or busy. A name that does not normalize shows an error and
            // keeps the dialog open.
            if (!PublishOpen || PublishBusy) return;
            if (!PlayerNames.TryNormalize(name, out string normalized, out _))
            {
                SetPublishNote(Locale.L("showcase.error.publish_bad_name"), true);
                return;
            }
            PublishName = normalized;
            // Publishing needs the saved look to match the live one.
            if (Dirty)
            {
                SetPublishNote(Locale.L("showcase.publish.save_first"), true);
                return;
            }
            // The saved local look is packed, and a null result is reported as needing a save.
            _publishBlob = LookCodec.PackLocal(false);
            if (_publishBlob == null)
            {
                SetPublishNote(Locale.L("showcase.publish.save_first"), true);
                return;
            }
            // The link must exist now. The send itself waits in PumpShowcase until it is in the
            // lobby.
            if (Link?.Invoke() == null)
            {
                SetPublishNote(Locale.L("showcase.link_lost"), true);
                return;
            }
            _publishPending = true;
            SetPublishNote(Locale.L("showcase.publish.sending"), false);
        }

        void SetPublishNote(string text, bool bad)
        {
            PublishNote = text;
            PublishNoteBad = bad;
        }

        public void WearOwned(ulong hash)
        {
            // The name comes from the owned list. The last match wins, and it is empty when none
            // matches.
            string name = "";
            foreach (ShowcaseShelf.Item item in OwnedLooks)
                if (item.Hash == hash) name = item.Name;
            // A look already on the shelf is worn at once. Otherwise it is fetched over the link.
            if (ShowcaseShelf.TryLook(hash, out byte[] blob))
            {
                Wear(blob, name);
                return;
            }
            if (Link == null)
            {
                WearFailed();
                return;
            }
            // The fetch is handed to PumpShowcase, which asks the link and times out after
            // WearFetchSeconds.
            _wearHash = hash;
            _wearName = name;
            _wearSince = Time.unscaledTime;
            SetStatus(() => Locale.L("showcase.wear_fetching"));
        }

        void WearFailed()
        {
            SetStatus(() => Locale.L("showcase.wear_failed"));
            Toast.Show(ToastKind.Warning, "showcase.wear_failed");
        }

        void Wear(byte[] blob, string name)
        {
            // Any stroke ends before the document is replaced.
            if (_stroking) { _stroking = false; _doc.EndStroke(); }
            // Unpack, layer decode and text read each must succeed. Any failure is logged and
            // reported, and the current look is kept.
            if (!LookCodec.TryUnpack(blob, out LookCodec.Parts parts, out string error)
                || !DyeDocument.DecodeLayers(parts.BrushPng, parts.FinishPng, out Color32[] colors, out byte[] finishes, out error)
                || !DyeDocument.TryRead(parts.Text, colors, finishes, DyeStore.Zones, DyeStore.Presets, out DyeDocument worn, out error))
            {
                UnityEngine.Debug.LogWarning("[Workshop] A bought look could not be read: " + error);
                WearFailed();
                return;
            }
            int bodyBefore = CurrentBody;
            // The outfit comes from the packed parts, not the text.
            worn.Outfit = parts.Outfit;
            _doc.Adopt(worn);
            // The body swaps only when the worn look uses another archetype, and dressing follows
            // so the outfit fits.
            if (worn.Body != bodyBefore) SetBody(worn.Body, false);
            DressOutfit();
            // Saved without a toast, because WornNote shows its own.
            SaveQuietly();
            WornNote(name);
        }

        void PumpShowcase()
        {
            // Returns at once when nothing is pending, so the link is only polled and rebound
            // while showcase work is outstanding.
            if (!_publishPending && _publishAsk == 0u && _wearHash == 0ul) return;
            MatchClient link = Link?.Invoke();
            // A new link object gets the subscription. An awaited publish answer would come on the
            // old link, so it is reported as lost.
            if (link != _boundLink)
            {
                if (_boundLink != null) _boundLink.ShowcaseAnswered -= OnShowcaseAnswer;
                _boundLink = link;
                if (link != null) link.ShowcaseAnswered += OnShowcaseAnswer;
                if (_publishAsk != 0u)
                {
                    _publishAsk = 0u;
                    SetPublishNote(Locale.L("showcase.link_lost"), true);
                }
            }
            // Without a link, a pending publish and a fetch both fail at once.
            if (link == null)
            {
                if (_publishPending)
                {
                    _publishPending = false;
                    SetPublishNote(Locale.L("showcase.link_lost"), true);
                }
                if (_wearHash != 0ul)
                {
                    _wearHash = 0ul;
                    WearFailed();
                }
                return;
            }
            // Sends only in the lobby. The look is set on the link before the publish request,
            // which is keyed by its hash.
            if (_publishPending && link.InLobby)
            {
                _publishPending = false;
                link.SetLook(_publishBlob);
                _publishAsk = link.PublishLook(Looks.HashOf(_publishBlob), PublishName, PublishPrice);
            }
            if (_wearHash != 0ul)
            {
                // A look the link already holds is stored on the shelf and worn. The hash is
                // cleared first, so Wear's work does not re-enter the fetch.
                if (link.TryGetLook(_wearHash, out byte[] blob))
                {
                    ulong hash = _wearHash;
                    string name = _wearName;
                    _wearHash = 0ul;
                    ShowcaseShelf.StoreLook(hash, blob);
                    Wear(blob, name);
                }
                else if (link.InLobby)
                {
                    // While the look is missing and the link is in the lobby, the request goes out
                    // again on each call.
                    link.RequestLook(_wearHash);
                }
                // Unscaled time is used, so the timeout also runs while the game is paused.
                if (_wearHash != 0ul && Time.unscaledTime - _wearSince > WearFetchSeconds)
                {
                    _wearHash = 0ul;
                    WearFailed();
                }
            }
        }

        void OnShowcaseAnswer(ShowcaseReply reply)
        {
            // Only the awaited request's reply counts. Replies to earlier or unknown ids are
            // ignored.
            if (reply.Id != _publishAsk || _publishAsk == 0u) return;
            _publishAsk = 0u;
            if (!reply.Ok)
            {
                SetPublishNote(ShowcaseController.CodeText(reply.Code), true);
                Toast.ShowText(ToastKind.Warning, PublishNote, null);
                return;
            }
            // The name and price are read before ClosePublish clears the dialog state.
            string name = PublishName;
            string price = ShowcaseController.PriceText(PublishPrice);
            ClosePublish();
            SetStatus(() => Locale.L("showcase.publish.done", name, price));
            Toast.Show(ToastKind.Success, "showcase.publish.done", name, price);
            if (_sfx != null) _sfx.Play("workshop_save", 1f);
        }

        // ---- scripted input ----------------------------------------------------------

        public DyeHit CastScreen(Vector2 screenPos) => _painter.Cast(Cam.ScreenPointToRay(screenPos), 50f);

        public bool ScriptedStroke(Vector2 fromScreen, Vector2 toScreen, int steps = 24)
        {
            // Paints a straight screen-space line in one stroke without mouse input. With steps =
            // 24 it casts 25 evenly spaced points, both ends included.
            _doc.BeginStroke();
            _painter.BeginStroke();
            bool painted = false;
            DyeZone zone = DyeZone.None;
            // Points off the body are skipped. The reaction uses the last zone crossed, and plays
            // only if something was painted.
            for (int i = 0; i <= steps; i++)
            {
                DyeHit hit = CastScreen(Vector2.Lerp(fromScreen, toScreen, (float)i / steps));
                if (!hit.Valid) continue;
                _painter.Paint(_doc, hit, BrushRadii[BrushSize], CurrentColor, CurrentFinish, Flow, Hardness);
                painted = true;
                DyeZone at = _doc.ZoneAt(Mathf.FloorToInt(hit.CanvasPx.x), Mathf.FloorToInt(hit.CanvasPx.y));
                if (at != DyeZone.None) zone = at;
            }
            _doc.EndStroke();
            if (painted) React(zone);
            return painted;
        }

        public bool ScriptedClick(Vector2 screenPos, Tool tool)
        {
            // Misses return false without using the tool. Otherwise the tool runs as a real click
            // would.
            DyeHit hit = CastScreen(screenPos);
            if (!hit.Valid) return false;
            ApplyClickTool(tool, hit);
            return true;
        }

        /// <summary>
        /// Sets the orbit yaw directly. PlaceCamera uses it on the next LateUpdate.
        /// </summary>
        public void SetYaw(float yaw) => _yaw = yaw;

        // ---- debug panel (OnGUI) -----------------------------------------------------

        PanelStyles Styles(float panelWidth)
        {
            // The font size is the panel width / 30, clamped to 12..18: a 652 px panel rounds 21.7
            // to 22 and is held at 18, with a row height of round(37.8) = 38.
            int size = Mathf.Clamp(Mathf.RoundToInt(panelWidth / 30f), 12, 18);
            if (_styles != null && _styles.Size == size) return _styles;
            // The row height is at least 28 px, and otherwise 2.1 times the font size.
            var st = new PanelStyles { Size = size, Row = Mathf.Max(28f, Mathf.Round(size * 2.1f)) };
            st.Text = new GUIStyle(GUI.skin.label) { fontSize = size, richText = true, wordWrap = true };
            st.Text.normal.textColor = Color.white;
            st.Middle = new GUIStyle(st.Text) { alignment = TextAnchor.MiddleLeft, wordWrap = false, clipping = TextClipping.Clip };
            st.Hint = new GUIStyle(st.Text);
            st.Hint.normal.textColor = HintColor;
            st.Title = new GUIStyle(st.Text) { fontSize = size + 2, fontStyle = FontStyle.Bold, wordWrap = false, alignment = TextAnchor.LowerLeft };
            st.Title.normal.textColor = TitleColor;
            st.Button = new GUIStyle(GUI.skin.button) { fontSize = size, wordWrap = false, clipping = TextClipping.Clip, alignment = TextAnchor.MiddleCenter };
            // The selected style copies the button's padding, so selected and unselected labels
            // line up.
            st.Selected = new GUIStyle(GUI.skin.label)
            {
                fontSize = size, fontStyle = FontStyle.Bold, wordWrap = false, clipping = TextClipping.Clip,
                alignment = TextAnchor.MiddleCenter, padding = st.Button.padding,
            };
            st.Selected.normal.textColor = st.Selected.hover.textColor
                = st.Selected.active.textColor = st.Selected.focused.textColor = SelectedText;
            _styles = st;
            return st;
        }

        void OnGUI()
        {
            // Drawn only while DebugGui is on, which Start sets when there is no panel binder.
            if (!DebugGui) return;
            float px = PanelX;
            float pw = UnityEngine.Screen.width - px;
            DrawSolid(new Rect(px, 0f, pw, UnityEngine.Screen.height), PanelBg);
            PanelStyles st = Styles(pw);
            // Without a document only the status shows, which carries the load or setup error.
            if (_doc == null)
            {
                GUI.Label(new Rect(px + PanelPad, 10f, pw - 24f, 60f), "Workshop: " + Status, st.Text);
                return;
            }
            // Level 1 gets the simple quick layout, and level 2 the full grouped panel.
            if (Level < 2)
            {
                DrawQuickLevel(px + 14f, 14f, pw - 28f, st.Text);
                return;
            }
            DrawDetailLevel(px, pw, st);
        }

        void DrawDetailLevel(float px, float pw, PanelStyles st)
        {
            // The content is inset by PanelPad on the left and 12 px on the right, so the width
            // loses 24 px.
            float x = px + PanelPad;
            float w = pw - 24f;
            var back = new Rect(x, 10f, Mathf.Max(90f, w * 0.26f), st.Row);
            // The top Back button drops to the quick level and stops drawing this pass.
            if (GUI.Button(back, "‹ Back", st.Button))
            {
                SetLevel(1);
                return;
            }
            GUI.Label(new Rect(back.xMax + 10f, back.y, w - back.width - 10f, st.Row),
                "<b>Workshop · detail</b>   " + _doc.PresetName, st.Middle);
            // The footer holds four lines of text at the style's font size plus spacing.
            float footerHeight = 4f * (st.Size + 5f);
            var footer = new Rect(x, UnityEngine.Screen.height - footerHeight - 6f, w, footerHeight);
            DrawSolid(new Rect(px, footer.y - 5f, pw, 1f), Divider);
            GUI.Label(footer, FooterText(), st.Hint);
            float top = back.yMax + 8f;
            DrawSolid(new Rect(px, top - 4f, pw, 1f), Divider);
            // The File group's Back sets this instead of changing level right away. It runs only
            // after every layout group below is closed.
            Action deferred = null;
            GUILayout.BeginArea(new Rect(px, top, pw, Mathf.Max(40f, footer.y - 10f - top)));
            _panelScroll = GUILayout.BeginScrollView(_panelScroll, false, false);
            // The column is narrowed by the scrollbar room so the scroll view's bar does not cover
            // it.
            float inner = w - ScrollbarRoom;
            GUILayout.BeginHorizontal();
            GUILayout.Space(PanelPad);
            GUILayout.BeginVertical(GUILayout.Width(inner));
            ColourGroup(inner, st);
            FinishGroup(inner, st);
            ToolGroup(inner, st);
            PresetGroup(inner, st);
            BodyGroup(inner, st);
            FileGroup(inner, st, ref deferred);
            if (_showHelp)
            {
                GUILayout.Space(st.Size);
                GUILayout.Label(HelpText, st.Hint, GUILayout.Width(inner));
            }
            GUILayout.Space(st.Size);
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            GUILayout.EndScrollView();
            GUILayout.EndArea();
            deferred?.Invoke();
        }

        void ColourGroup(float w, PanelStyles st)
        {
            GroupTitle("颜色  Colour", w, st);
            Rect row = Row(w, st.Row);
            var swatch = new Rect(row.x, row.y, st.Row * 1.5f, row.height);
            DrawSolid(swatch, CurrentColor);
            DrawFrame(swatch, Color.white, 1f);
            // The eyedropper button is at least 40 % of the row, or wider when its label needs it.
            float pickWidth = Mathf.Max(w * 0.4f, st.Button.CalcSize(new GUIContent("Eyedropper (I)")).x + 8f);
            var pick = new Rect(row.xMax - pickWidth, row.y, pickWidth, row.height);
            GUI.Label(new Rect(swatch.xMax + 8f, row.y, pick.x - swatch.xMax - 12f, row.height),
                "#" + DyePresets.ToHex(CurrentColor), st.Middle);
            if (Choice(pick, "Eyedropper (I)", CurrentTool == Tool.Eyedropper, st)) SetTool(Tool.Eyedropper);
            SwatchGrid(Swatches, 8, w, st.Row);

            var rewards = RewardColours;
            var labels = new string[rewards.Count];
            for (int i = 0; i < labels.Length; i++)
            {
                string suffix;
                switch (RewardColourState(i))
                {
                    case RewardState.WrongFinish: suffix = " (" + rewards[i].Finish + ")"; break;
                    case RewardState.Locked: suffix = " (locked)"; break;
                    default: suffix = ""; break;
                }
                // Labels drop the colour_ prefix and show the needed finish, or that the colour is
                // locked.
                labels[i] = rewards[i].Id.Replace("colour_", "") + suffix;
            }
            Color32 cc = CurrentColor;
            // A reward colour shows as selected only when it is Ready and matches the current RGB.
            int picked = Grid(labels, i =>
            {
                Color32 t = RewardColour(rewards[i]);
                return RewardColourState(i) == RewardState.Ready && t.r == cc.r && t.g == cc.g && t.b == cc.b;
            }, 2, w, st);
            if (picked >= 0) PickRewardColour(picked);

            GUILayout.Label("this look's palette: primary · secondary · accent · bright · base", st.Hint, GUILayout.Width(w));
            // One swatch per role 0..4, each the colour of that role's first zone.
            var roles = new Color32[5];
            for (int i = 0; i < 5; i++) roles[i] = _doc.ZoneColors[(int)FirstZoneOfRole((DyeRole)i)];
            SwatchGrid(roles, 5, w, st.Row);
            float h = HsvSlider("H", _h, w, st);
            float s = HsvSlider("S", _s, w, st);
            float v = HsvSlider("V", _v, w, st);
            // Sliders write the colour only when one moved. HSVToRGB gives alpha 1, which converts
            // to 255.
            if (h != _h || s != _s || v != _v)
            {
                _h = h;
                _s = s;
                _v = v;
                CurrentColor = Color.HSVToRGB(h, s, v);
            }
        }

        void FinishGroup(float w, PanelStyles st)
        {
            GroupTitle("质感  Finish", w, st);
            // Only the offered finishes are listed. The current one highlights only when it is
            // among them, since IndexOf returns -1 otherwise.
            DyeFinish[] offered = DyeFinishes.Offered;
            var names = new string[offered.Length];
            for (int i = 0; i < offered.Length; i++) names[i] = DyeFinishes.Name(offered[i]);
            int current = Array.IndexOf(offered, CurrentFinish);
            int picked = Grid(names, i => i == current, 5, w, st);
            if (picked >= 0 && picked != current) PickFinish(offered[picked]);
            int f = (int)CurrentFinish;
            GUILayout.Label("<b>" + DyeFinishes.Name(CurrentFinish) + "</b>  metallic " + DyeFinishes.Metallic[f].ToString("0.00")
                + " · smooth " + DyeFinishes.Smoothness[f].ToString("0.00")
                + " — pick it before you fill or brush: it travels with the colour", st.Hint, GUILayout.Width(w));
        }

        void ToolGroup(float w, PanelStyles st)
        {
            GroupTitle("工具  Tools", w, st);
            // Picks go through SetTool, so a locked stamp is skipped and the status is set.
            int tool = Grid(PaintToolNames, i => PaintTools[i] == CurrentTool, 2, w, st);
            if (tool >= 0) SetTool(PaintTools[tool]);
            float labelWidth = w * 0.38f;
            Rect row;
            if (CurrentTool == Tool.Stamp)
            {
                var stamps = new string[StampCount];
                // Stamp names drop the stamp_ prefix and mark locked entries.
                for (int i = 0; i < stamps.Length; i++)
                    stamps[i] = StampMasks[i].Replace("stamp_", "") + (IsStampLocked(i) ? " (locked)" : "");
                int stamp = Grid(stamps, i => i == StampIndex, 3, w, st);
                if (stamp >= 0) SelectStamp(stamp);
                row = Row(w, st.Row);
                GUI.Label(new Rect(row.x, row.y, labelWidth, row.height), "angle " + Mathf.RoundToInt(StampAngle) + "°", st.Middle);
                float buttonWidth = row.height * 1.6f;
                if (GUI.Button(new Rect(row.x + labelWidth, row.y, buttonWidth, row.height), "-15°", st.Button)) RotateStamp(-15f);
                if (GUI.Button(new Rect(row.xMax - buttonWidth, row.y, buttonWidth, row.height), "+15°", st.Button)) RotateStamp(15f);
                float angle = GUI.HorizontalSlider(new Rect(row.x + labelWidth + buttonWidth + 8f, row.y + row.height * 0.5f - 6f,
                    row.width - labelWidth - 2f * buttonWidth - 16f, 12f), StampAngle, -180f, 180f);
                // The angle is written back only when the slider moved, which avoids snapping a
                // value that is already whole.
                if (!Mathf.Approximately(angle, StampAngle)) SetStampAngle(angle);
            }
            row = Row(w, st.Row);
            GUI.Label(new Rect(row.x, row.y, labelWidth, row.height),
                CurrentTool == Tool.Stamp ? "stamp size  [ ]" : "brush size  [ ]", st.Middle);
            var sizes = new Rect(row.x + labelWidth, row.y, row.width - labelWidth, row.height);
            for (int i = 0; i < BrushSizeNames.Length; i++)
                if (Choice(Cell(sizes, i, BrushSizeNames.Length), BrushSizeNames[i], i == BrushSize, st)) SetBrushSize(i);
            row = Row(w, st.Row);
            GUI.Label(new Rect(row.x, row.y, labelWidth, row.height), "hardness " + Hardness.ToString("0.00"), st.Middle);
            // The hardness slider writes the field directly, using the same 0..0.98 range as
            // SetHardness.
            Hardness = GUI.HorizontalSlider(new Rect(row.x + labelWidth, row.y + row.height * 0.5f - 6f, row.width - labelWidth, 12f),
                Hardness, 0f, 0.98f);
            // No button is highlighted in this grid. The clicked index picks undo, redo or clear.
            int action = Grid(new[] { "Undo (Z)", "Redo (Y)", "Clear strokes (⌫)" }, null, 2, w, st);
            if (action == 0) Undo();
            else if (action == 1) Redo();
            else if (action == 2) ClearStrokes();
        }

        void PresetGroup(float w, PanelStyles st)
        {
            GroupTitle("预设与随机  Presets & random", w, st);
            // Numbers shown from 1 match the 1–6 keys. The current preset is matched by name,
            // ignoring case.
            var presets = _doc.Presets.Presets;
            var labels = new string[presets.Count];
            int current = -1;
            for (int i = 0; i < labels.Length; i++)
            {
                labels[i] = (i + 1) + "  " + presets[i].Name + (IsPresetLocked(i) ? " (locked)" : "");
                if (string.Equals(presets[i].Name, _doc.PresetName, StringComparison.OrdinalIgnoreCase)) current = i;
            }
            int picked = Grid(labels, i => i == current, 3, w, st);
            if (picked >= 0) ApplyPreset(picked);
            // Random all uses the quota. Palette only does not.
            int random = Grid(new[] { "Random all (R)", "Palette only" }, null, 2, w, st);
            if (random == 0) RandomizeAll();
            else if (random == 1) Randomize();
        }

        void BodyGroup(float w, PanelStyles st)
        {
            GroupTitle("体型  Body", w, st);
            // Five archetypes, 0..4, as SetBody clamps them. Choosing the current one does
            // nothing.
            var names = new string[5];
            for (int i = 0; i < names.Length; i++) names[i] = BodyArchetypes.ShortName(i);
            int picked = Grid(names, i => i == CurrentBody, 3, w, st);
            if (picked >= 0 && picked != CurrentBody) SetBody(picked, true);
            GUILayout.Label(BodyArchetypes.Name(CurrentBody) + " — the paint stays when the body changes", st.Hint, GUILayout.Width(w));
        }

        void FileGroup(float w, PanelStyles st, ref Action deferred)
        {
            GroupTitle("文件  File", w, st);
            // Save and reset run at once. Back is deferred to after the layout closes.
            int picked = Grid(new[] { "Save (S)", "Reset (0)", "‹ Back" }, null, 3, w, st);
            if (picked == 0) Save();
            else if (picked == 1) ResetToDefault();
            else if (picked == 2) deferred = () => SetLevel(1);
            bool previewing = Previewing;
            // While a preview plays, its button shows the clip and stays lit. The turntable button
            // lights while it spins.
            picked = Grid(new[]
            {
                previewing ? "▶ " + CurrentReaction + " (Space)" : "Preview (Space)",
                "Turntable (T)",
                "Zones (X)",
            }, i => (i == 0 && previewing) || (i == 1 && TurntableOn), 3, w, st);
            if (picked == 0) PreviewNext();
            else if (picked == 1) TurntableOn = !TurntableOn;
            else if (picked == 2) ShowZoneDebug();
        }

        string FooterText()
        {
            // The hovered region's name is added only on the limbs part.
            string hover = "-";
            if (_hover.Valid)
            {
                string finish = DyeFinishes.Name(DyeFinishes.Replacement(_doc.FinishAt(
                    Mathf.FloorToInt(_hover.CanvasPx.x), Mathf.FloorToInt(_hover.CanvasPx.y))));
                hover = (HoverZone == DyeZone.None ? "-" : DyeZones.Name(HoverZone)) + " " + finish + "  " + _hover.Part
                    + (_hover.Part == DyePart.Limbs ? " " + DyeLayout.Regions[_hover.Region].Name : "");
            }
            string playing = Previewing ? "   ▶ playing " + CurrentReaction
                : CurrentReaction != Reaction.None ? "   ▶ " + CurrentReaction : "";
            return "hover: " + hover + "\nundo " + _doc.UndoDepth + " · redo " + _doc.RedoDepth + " · rev " + _doc.Revision
                + (LastSavedBytes > 0 ? " · saved " + LastSavedBytes / 1024 + " KB" : "") + playing + "\n" + Status;
        }

        void GroupTitle(string title, float w, PanelStyles st)
        {
            // Reserves a fixed-height rect for the title, with a divider along its bottom edge.
            GUILayout.Space(st.Size * 0.8f);
            Rect r = GUILayoutUtility.GetRect(w, st.Size + 12f, GUILayout.Width(w), GUILayout.Height(st.Size + 12f));
            GUI.Label(r, title, st.Title);
            DrawSolid(new Rect(r.x, r.yMax - 1f, w, 1f), Divider);
            GUILayout.Space(6f);
        }

        static Rect Row(float w, float h)
        {
            // Reserves a layout rect of exactly w by h, followed by 4 px of space.
            Rect r = GUILayoutUtility.GetRect(w, h, GUILayout.Width(w), GUILayout.Height(h));
            GUILayout.Space(4f);
            return r;
        }

        static Rect Cell(Rect row, int i, int n, float gap = 4f)
        {
            // n cells share the row with gaps between them: 300 px, 3 cells and a 4 px gap give
            // cells (300 − 8) / 3 ≈ 97.3 px wide, starting 101.3 px apart.
            float width = (row.width - gap * (n - 1)) / n;
            return new Rect(row.x + i * (width + gap), row.y, width, row.height);
        }

        static bool Choice(Rect r, string label, bool selected, PanelStyles st)
        {
            // Selected cells get an accent fill and a white frame, and are drawn with the
            // dark-text style so the label reads on the fill.
            if (!selected) return GUI.Button(r, label, st.Button);
            DrawSolid(r, Accent);
            DrawFrame(r, Color.white, 2f);
            return GUI.Button(r, label, st.Selected);
        }

        /// <summary>A grid of buttons: one row when all fit, else <paramref name="fallback"/> per row.
        /// Returns the clicked index or -1.</summary>
        static int Grid(string[] labels, Func<int, bool> on, int fallback, float w, PanelStyles st)
        {
            float widest = 0f;
            foreach (string label in labels) widest = Mathf.Max(widest, st.Button.CalcSize(new GUIContent(label)).x);
            // One row when every label fits at the widest label's width plus 4 px. With 3 labels,
            // a 90 px widest fits a 300 px panel (282 px), while a 100 px widest (312 px) falls
            // back.
            int columns = (widest + 4f) * labels.Length <= w ? labels.Length : Mathf.Min(fallback, labels.Length);
            int clicked = -1;
            // Every button is drawn each pass. The last clicked index wins, though one event
            // clicks at most one button.
            for (int start = 0; start < labels.Length; start += columns)
            {
                Rect row = Row(w, st.Row);
                for (int i = 0; i < columns && start + i < labels.Length; i++)
                {
                    if (Choice(Cell(row, i, columns), labels[start + i], on != null && on(start + i), st))
                        clicked = start + i;
                }
            }
            return clicked;
        }

        void SwatchGrid(Color32[] colors, int columns, float w, float h)
        {
            // The current colour is matched by RGB only, ignoring alpha, and framed white and
            // black.
            for (int start = 0; start < colors.Length; start += columns)
            {
                Rect row = Row(w, h);
                for (int i = 0; i < columns && start + i < colors.Length; i++)
                {
                    Rect cell = Cell(row, i, columns, 3f);
                    Color32 c = colors[start + i];
                    DrawSolid(cell, c);
                    if (c.r == CurrentColor.r && c.g == CurrentColor.g && c.b == CurrentColor.b)
                    {
                        DrawFrame(cell, Color.white, 2f);
                        DrawFrame(new Rect(cell.x + 2f, cell.y + 2f, cell.width - 4f, cell.height - 4f), Color.black, 1f);
                    }
                    else
                    {
                        DrawFrame(cell, new Color(1f, 1f, 1f, 0.18f), 1f);
                    }
                    // An invisible button over each swatch takes the click and sets the colour.
                    if (GUI.Button(cell, GUIContent.none, GUIStyle.none)) SetColor(c);
                }
            }
        }

        static float HsvSlider(string label, float value, float w, PanelStyles st)
        {
            // A 22 px label, then a 0..1 slider over the rest of the row.
            Rect row = Row(w, st.Size + 10f);
            GUI.Label(new Rect(row.x, row.y, 22f, row.height), label, st.Middle);
            return GUI.HorizontalSlider(new Rect(row.x + 26f, row.y + row.height * 0.5f - 6f, row.width - 26f, 12f), value, 0f, 1f);
        }

        static void DrawFrame(Rect r, Color c, float t)
        {
            // Four solid strips of thickness t along the edges, inside the rect.
            DrawSolid(new Rect(r.x, r.y, r.width, t), c);
            DrawSolid(new Rect(r.x, r.yMax - t, r.width, t), c);
            DrawSolid(new Rect(r.x, r.y, t, r.height), c);
            DrawSolid(new Rect(r.xMax - t, r.y, t, r.height), c);
        }

        void DrawQuickLevel(float x, float y, float w, GUIStyle style)
        {
            // Font sizes scale with the panel width, clamped so narrow and wide panels stay
            // readable.
            var big = new GUIStyle(GUI.skin.button) { fontSize = Mathf.Clamp(Mathf.RoundToInt(w / 9f), 13, 24), fontStyle = FontStyle.Bold };
            var small = new GUIStyle(GUI.skin.button) { fontSize = Mathf.Clamp(Mathf.RoundToInt(w / 13f), 11, 16) };
            float line = style.fontSize + 7f;
            GUI.Label(new Rect(x, y, w, line), "<b>Workshop</b>   " + Note, style);
            y += line + 10f;
            if (GUI.Button(new Rect(x, y, w, 72f), "随机  Random  (R)", big)) RandomizeAll();
            y += 78f;
            // Shows the last draw's summary, or before any draw the pool's counts.
            GUI.Label(new Rect(x, y, w, line * 3f), LastRandom != null
                ? "<b>this draw</b>\n" + LastRandom
                : "one press: a body, a palette and a finish pair from the pool\n("
                    + (_pool != null
                        ? _pool.Bodies.Count + " bodies · " + _pool.Palettes.Count + " palettes · " + _pool.Finishes.Count + " finish pairs"
                        : "pool missing") + ")", style);
            y += line * 3f + 6f;
            if (GUI.Button(new Rect(x, y, w, 44f), "保存  Save  (S)", small)) Save();
            y += 50f;
            if (GUI.Button(new Rect(x, y, w, 44f), "详细  Detail  ›", small)) SetLevel(2);
            y += 56f;
            GUI.Label(new Rect(x, y, w, line * 3f), "body " + BodyArchetypes.Name(CurrentBody) + "   preset " + _doc.PresetName
                + (LastSavedBytes > 0 ? "   saved " + LastSavedBytes / 1024 + " KB" : "")
                + (CurrentReaction != Reaction.None ? "   " + CurrentReaction : "") + "\n" + Status, style);
            y += line * 3f + 6f;
            if (_showHelp)
                GUI.Label(new Rect(x, y, w, line * 3f),
                    "right-drag or A / D: turn around the body   C reset view\nR random   S save   T turntable   M mute   H hide help", style);
        }

        DyeZone FirstZoneOfRole(DyeRole role)
        {
            // Zones 1–17 are searched in order for the role. If none has it, the body zone is
            // used.
            for (int i = 1; i < 18; i++)
                if (_doc.Presets.ZoneRole[i] == role) return (DyeZone)i;
            return DyeZone.body;
        }

        static void DrawSolid(Rect r, Color32 c)
        {
            // The texture is created on the first draw and reused from then on.
            if (_white == null)
            {
                _white = new Texture2D(1, 1);
                _white.SetPixel(0, 0, Color.white);
                _white.Apply();
            }
            // GUI.color is restored after drawing, so later GUI calls are not tinted.
            Color keep = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, _white);
            GUI.color = keep;
        }
    }
}
