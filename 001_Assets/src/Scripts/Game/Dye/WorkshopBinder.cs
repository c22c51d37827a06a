/*
 * Builds the workshop panel from a prefab and keeps it in step with a WorkshopController. Create
 * instantiates the prefab. The private constructor then finds nodes by path, clones template
 * buttons for swatches, reward colours, roles, finishes, stamps and bodies, and wires clicks,
 * submits and slider changes to calls on the controller. The controller holds the editing state;
 * the binder keeps only fold flags, the last screen size, the preset count and a cache of owned
 * looks. Apply polls the controller and pushes selection, visibility, text and tints onto the
 * nodes, then resizes the grids. The style page and the create flow are handed to their own
 * binders, and Dispose passes the root to UiMotion.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ALLATRO.Sim.Transport;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace ALLATRO.Game.Dye
{
    /// <summary>
    /// Drives the Workshop View from Workshop.prefab.
    ///
    /// The prefab's <c>Panel</c> is anchored to <see cref="WorkshopController.PanelArea"/>.
    ///
    /// Level 1 is a short menu; level 2 holds the collapsible tool groups, and
    /// "Back" returns to level 1.
    /// </summary>
    public sealed class WorkshopBinder
    {
        /// <summary>
        /// Scroll-content path prefixes for the two levels. In the group loop, L2Content plus a
        /// group name plus "/" gives each group's base path, e.g.
        /// "Panel/L2/Scroll/Viewport/Content/Colour/".
        /// </summary>
        private const string L1Content = "Panel/L1/Scroll/Viewport/Content/";
        private const string L2Content = "Panel/L2/Scroll/Viewport/Content/";

        /// <summary>
        /// The controller the wired buttons, sliders and fields call into; Apply reads its state
        /// back each time.
        /// </summary>
        private readonly WorkshopController _c;
        /// <summary>
        /// The instantiated prefab. The hover check in Apply tests IsChildOf against it, and
        /// Dispose hands it to UiMotion.
        /// </summary>
        private readonly GameObject _root;
        /// <summary>
        /// Re-anchored to the controller's PanelArea by ApplyLayout whenever the screen size
        /// changes.
        /// </summary>
        private readonly RectTransform _panel;
        /// <summary>
        /// Apply shows at most one of level 1, level 2 and the Choose picker, and hides all three
        /// while Style or Create owns the panel.
        /// </summary>
        private readonly GameObject _l1;
        private readonly GameObject _l2;
        /// <summary>
        /// Built from the canvas at the end of the constructor and refreshed at the top of each
        /// Apply.
        /// </summary>
        private readonly UiNodes.KeyLabels _keyLabels;
        private readonly GameObject _choose;
        private readonly TMP_Text _sizeLabel;
        private readonly TMP_Text _hardnessLabel;
        /// <summary>
        /// Footer line on level 2. It shows the hovered card's line when that card belongs to this
        /// panel, and the controller's HoverText otherwise.
        /// </summary>
        private readonly TMP_Text _hover;
        private readonly TMP_Text _angleLabel;
        /// <summary>
        /// Set to the controller's CurrentColor on each level-2 refresh.
        /// </summary>
        private readonly Image _chip;
        private readonly Button _eyedropper;
        private readonly Button _preview;
        private readonly Button _turntable;
        /// <summary>
        /// Apply writes these sliders back with SetValueWithoutNotify, so a refresh does not fire
        /// OnChange and call SetHsv again.
        /// </summary>
        private readonly Slider _hue;
        private readonly Slider _sat;
        private readonly Slider _val;
        private readonly Slider _hardness;
        private readonly Slider _angle;
        /// <summary>
        /// Visible only while the Stamp tool is current; the stamp cells are refreshed only then.
        /// </summary>
        private readonly GameObject _stampPanel;
        private readonly GameObject _hardnessRow;
        /// <summary>
        /// Template that Rebuild clones once per preset; it is deactivated after cloning.
        /// </summary>
        private readonly Transform _presetTemplate;
        private readonly Button _tabDraletro;
        private readonly Button _tabStyle;
        /// <summary>
        /// Handed the same finder and controller; Apply defers to both before drawing the levels.
        /// </summary>
        private readonly StylePageBinder _style;
        private readonly CreateBinder _create;
        private readonly Button _publish;
        private readonly Button _publishConfirm;
        /// <summary>
        /// Modal dialog that ApplyPublish shows and fills while the controller reports PublishOpen
        /// on the Draletro page.
        /// </summary>
        private readonly GameObject _publishDialog;
        private readonly GameObject _owned;
        private readonly TMP_InputField _publishName;
        private readonly TMP_Text _publishNote;
        private readonly TMP_Text _ownedNote;
        /// <summary>
        /// Template for one owned-look card; ApplyOwned clones it per item when the owned list
        /// changes.
        /// </summary>
        private readonly Transform _ownedTemplate;
        private readonly Button _browse;
        private readonly Button _random;
        private readonly Button _randomAll;
        /// <summary>
        /// Badge on level 1's Random button showing how many randomizations RandomQuota has left.
        /// </summary>
        private readonly RectTransform _randomBadge;
        private readonly TMP_Text _randomBadgeText;
        /// <summary>
        /// Owned-look grid. ApplyOwned fits it to two columns and derives its cell height from the
        /// cell width.
        /// </summary>
        private readonly GridLayoutGroup _ownedGrid;

        /// <summary>
        /// Taken from the finder's Missing list after Report, so it covers lookups made by the
        /// style and create binders as well as this constructor's own.
        /// </summary>
        public IReadOnlyList<string> MissingNodes { get; }

        public GameObject Root => _root;

        /// <summary>Folds or unfolds a level-2 group.</summary>
        public void SetFolded(int group, bool folded)
        {
            // The uint cast turns a negative index into a huge value, so one comparison rejects
            // both -1 and anything at or above GroupNames.Length (6). Out-of-range groups are
            // ignored without error.
            if ((uint)group < _folded.Length) _folded[group] = folded;
        }

        /// <summary>
        /// Returns null when either argument is null, so callers must check before using the
        /// binder. Otherwise it clones the prefab, renames it and binds it.
        /// </summary>
        public static WorkshopBinder Create(GameObject prefab, WorkshopController controller)
        {
            if (prefab == null || controller == null) return null;

            GameObject root = Object.Instantiate(prefab);
            root.name = "WorkshopPanel";
            return new WorkshopBinder(root, controller);
        }

        /// <summary>
        /// _flows holds FlowGrid wrappers updated at the end of Apply; _fixed pairs grids with the
        /// column count FitColumns forces on them. Null grids are never registered.
        /// </summary>
        private readonly List<UiNodes.FlowGrid> _flows = new List<UiNodes.FlowGrid>();
        private readonly List<(GridLayoutGroup Grid, int Columns)> _fixed = new List<(GridLayoutGroup, int)>();
        /// <summary>
        /// _paint is parallel to PaintTools, and _sizes holds the S, M and L buttons at indexes 0,
        /// 1 and 2, matching the controller's BrushSize.
        /// </summary>
        private readonly Button[] _paint = new Button[PaintTools.Length];
        private readonly Button[] _sizes = new Button[3];
        /// <summary>
        /// One ring per SwatchColors entry, in the same order; Apply indexes SwatchColors with the
        /// ring's index.
        /// </summary>
        private readonly List<Image> _swatches = new List<Image>();
        private readonly List<Image> _roles = new List<Image>();
        private readonly List<Button> _tiers = new List<Button>();
        private readonly List<Button> _presets = new List<Button>();
        private readonly List<Button> _bodies = new List<Button>();
        /// <summary>
        /// One cell per cloned reward swatch; Apply pairs cell i with RewardColours[i].
        /// </summary>
        private readonly List<RewardCell> _rewards = new List<RewardCell>();
        private readonly List<StampCell> _stamps = new List<StampCell>();

        /// <summary>
        /// These three arrays run parallel to GroupNames: index 0 is Colour and index 5 is File.
        /// _folded starts all false, so every group starts unfolded.
        /// </summary>
        private readonly GameObject[] _groupItems = new GameObject[GroupNames.Length];
        private readonly TMP_Text[] _chevrons = new TMP_Text[GroupNames.Length];
        private readonly bool[] _folded = new bool[GroupNames.Length];

        /// <summary>
        /// Each name is also the node name under L2Content, so renaming a group here also changes
        /// the path it is looked up by.
        /// </summary>
        private static readonly string[] GroupNames =
            { "Colour", "Finish", "Tools", "Presets", "Bodies", "File" };

        /// <summary>
        /// Order matters. The constructor pairs these with paintNames by index, and Apply marks
        /// _paint[i] as chosen when CurrentTool equals PaintTools[i].
        /// </summary>
        private static readonly WorkshopController.Tool[] PaintTools =
        {
            WorkshopController.Tool.ZoneFill,
            WorkshopController.Tool.Brush,
            WorkshopController.Tool.Bucket,
            WorkshopController.Tool.Stamp,
        };

        // Price choices in the publish dialog.
        private readonly Button[] _prices = new Button[6];

        // Tints for locked choices and for a held tool.
        private static readonly Color LockedFill = new Color32(0x26, 0x28, 0x30, 0xff);
        private static readonly Color LockedText = new Color(0.62f, 0.64f, 0.70f);
        private static readonly Color LockedChip = new Color32(0x46, 0x48, 0x50, 0xff);
        /// <summary>
        /// HeldFill replaces the Slate fill in Held while the eyedropper is the current tool.
        /// </summary>
        private static readonly Color HeldFill = new Color32(0x10, 0x11, 0x16, 0xff);

        /// <summary>
        /// Handles into one cloned reward swatch: the selection ring, the colour image (Gap/Color,
        /// or the ring itself), the lock icon, and the name and note texts.
        /// </summary>
        private sealed class RewardCell
        {
            public Image Ring, Colour, Lock;
            public TMP_Text Name, Note;
        }

        /// <summary>
        /// Handles into one cloned stamp button: its icon, whose texture is set once at
        /// construction, its lock overlay and its note.
        /// </summary>
        private sealed class StampCell
        {
            public Button Button;
            public RawImage Icon;
            public Image Lock;
            public TMP_Text Note;
        }

        /// <summary>
        /// One entry per owned-look card: the button, its thumbnail image and the look's hash. The
        /// hash is used to request the thumbnail from the studio.
        /// </summary>
        private readonly List<(Button, RawImage, ulong)> _ownedCells = new List<(Button, RawImage, ulong)>();
        private List<ShowcaseShelf.Item> _ownedItems = new List<ShowcaseShelf.Item>();
        /// <summary>
        /// Starts at negative infinity, so unscaledTime minus it is infinite and the first
        /// ApplyOwned reads the list at once.
        /// </summary>
        private float _ownedReadAt = float.NegativeInfinity;
        /// <summary>
        /// Fingerprint of the last list the cards were built from. A change in any hash, any name
        /// or their order produces a different string and triggers a rebuild.
        /// </summary>
        private string _ownedKey = "";

        /// <summary>
        /// The -1 starting values cannot equal a real screen size or list count, so the first Apply
        /// lays out the panel and the first SyncPresets builds the presets.
        /// </summary>
        private int _layoutW = -1, _layoutH = -1;
        private int _presetCount = -1;

        /// <summary>
        /// Height of the text rows under a look's square thumbnail.
        /// </summary>
        private const float OwnedTextH = 76f;

        /// <summary>
        /// Binds the header, level 1, the Choose picker, the publish dialog and the level-2 groups
        /// in that order, then builds the style and create binders and reports missing nodes.
        /// </summary>
        private WorkshopBinder(GameObject root, WorkshopController c)
        {
            _root = root;
            _c = c;

            Transform canvas = root.transform;
            // Lookups go through one finder so the paths it fails to find can be reported together
            // at the end.
            var f = new UiNodes.Finder(canvas, "Workshop.prefab");

            _panel = f.Rect("Panel");

            _l1 = f.Node("Panel/L1")?.gameObject;
            _l2 = f.Node("Panel/L2")?.gameObject;

            // ---- Header (shared) ------------------------------------------
            _tabDraletro = f.Button("Panel/Tabs/Draletro");
            _tabStyle = f.Button("Panel/Tabs/Style");
            // The tabs only set the page on the controller; Apply reads CurrentPage back to mark
            // the active tab and choose what to show.
            UiNodes.OnClick(_tabDraletro, () => _c.SetPage(WorkshopController.Page.Draletro));
            UiNodes.OnClick(_tabStyle, () => _c.SetPage(WorkshopController.Page.Style));
            UiNodes.OnClick(f.Button("Panel/Tabs/Help"), () => _c.OpenHelp(false));

            // ---- Level 1 --------------------------------------------------
            _random = f.Button("Panel/L1/Scroll/Viewport/Content/Random");
            UiNodes.OnClick(_random, _c.RandomizeAll);
            _randomBadge = f.Rect("Panel/L1/Scroll/Viewport/Content/Random/Badge");
            _randomBadgeText = f.Text("Panel/L1/Scroll/Viewport/Content/Random/Badge/Text");

            UiNodes.OnClick(f.Button("Panel/L1/Scroll/Viewport/Content/Create"), _c.OpenChoose);
            Button done = f.Button("Panel/L1/Footer/Done");
            UiNodes.OnClick(done, _c.Done);
            // Done is shown or hidden once here from HasExit; Apply does not revisit it.
            UiNodes.Show(done, _c.HasExit);

            // --- Publish (L1) -------------------------------------------
            _publish = f.Button("Panel/L1/Scroll/Viewport/Content/Publish");
            UiNodes.OnClick(_publish, _c.OpenPublish);

            // ---- Owned looks (L1) -----------------------------------------
            // Looks owned from the showcase. Picking one wears it.
            _owned = f.Node("Panel/L1/Scroll/Viewport/Content/Owned")?.gameObject;
            _ownedTemplate = f.Node("Panel/L1/Scroll/Viewport/Content/Owned/Items/List/Look");
            _ownedNote = f.Text("Panel/L1/Scroll/Viewport/Content/Owned/Items/Note");
            _browse = f.Button("Panel/L1/Scroll/Viewport/Content/Owned/Items/Browse");
            // Invoked with ?., so a click does nothing while OpenShowcase is null. ApplyOwned
            // hides Browse in that case.
            UiNodes.OnClick(_browse, () => _c.OpenShowcase?.Invoke(WorkKind.Draletro));

            // ---- Choose (source for the main board) -----------------------
            _choose = f.Node("Panel/Choose")?.gameObject;
            UiNodes.OnClick(f.Button("Panel/Choose/Header/Back"), _c.GoBack);
            UiNodes.OnClick(f.Button("Panel/Choose/Scroll/Viewport/Content/Hand"), _c.OpenHand);
            UiNodes.OnClick(f.Button("Panel/Choose/Scroll/Viewport/Content/Factory"), _c.OpenFactory);

            // ---- Level 2: one sub-panel per category ----------------------
            UiNodes.OnClick(f.Button("Panel/L2/Header/Back"), _c.GoBack);
            _ownedGrid = f.Get<GridLayoutGroup>("Panel/L1/Scroll/Viewport/Content/Owned/Items/List");

            // ---- Publish dialog -------------------------------------------
            _publishDialog = f.Node("Panel/Publish")?.gameObject;
            _publishName = f.Get<TMP_InputField>("Panel/Publish/Name");
            // Pressing submit in the name field confirms with the field's text. Enter outside the
            // field is handled in ApplyPublish.
            if (_publishName != null)
                _publishName.onSubmit.AddListener(text => _c.ConfirmPublish(text));

            // Bounded by both the six button slots and the price count. The per-iteration copy in
            // price gives each button its own value rather than the loop variable.
            var prices = ShowcaseRules.Prices;
            for (int q = 0; q < _prices.Length && q < prices.Count; q++)
            {
                int price = prices[q];
                _prices[q] = f.Button("Panel/Publish/Prices/P" + q);
                UiNodes.OnClick(_prices[q], () => _c.SetPublishPrice(price));
            }
            // Prices are laid out in rows of three.
            Fixed(f.Get<GridLayoutGroup>("Panel/Publish/Prices"), 3);
            _publishNote = f.Text("Panel/Publish/Note");
            _publishConfirm = f.Button("Panel/Publish/Row/Confirm");
            // Reads the field at click time, so it sends what the user typed, and falls back to
            // the controller's PublishName when the field is absent.
            UiNodes.OnClick(_publishConfirm, () => _c.ConfirmPublish(_publishName != null
                ? _publishName.text : _c.PublishName));
            UiNodes.OnClick(f.Button("Panel/Publish/Row/Cancel"), _c.ClosePublish);

            _hover = f.Text("Panel/L2/Footer/Hover");

            // Collapsible groups; each head toggles its items.
            for (int gIdx = 0; gIdx < GroupNames.Length; gIdx++)
            {
                // A for-loop variable is shared across iterations, so lambdas capturing gIdx would
                // all see 6 after the loop and index past _folded. The copy fixes each head to its
                // own group.
                int group = gIdx;
                string h = L2Content + GroupNames[gIdx] + "/";
                // The click only flips the flag; the next Apply shows or hides the items and swaps
                // the chevron.
                UiNodes.OnClick(f.Button(h + "Head"), () => _folded[group] = !_folded[group]);
                _chevrons[gIdx] = f.Text(h + "Head/Chevron");
                _groupItems[gIdx] = f.Node(h + "Items")?.gameObject;
            }

            const string k = "Panel/L2/Scroll/Viewport/Content/Colour/Items/";

            // ---- Colour ---------------------------------------------------
            _chip = f.Image(k + "Current/Chip");
            _eyedropper = f.Button(k + "Current/Eyedropper");
            UiNodes.OnClick(_eyedropper, _c.ToggleEyedropper);

            // The loop stops at once if the template is not found, leaving _swatches empty.
            Transform swatch = f.Node(k + "Swatches/Swatch");
            var colours = WorkshopController.SwatchColors;
            for (int i = 0; i < colours.Count && swatch != null; i++)
            {
                Color32 colour = colours[i];
                // colour is copied per iteration so each swatch sets its own colour. The ring is
                // the button's Image, and its inner Gap/Color image is painted with the swatch
                // colour.
                Image ring = CloneSwatch(swatch, i, () => _c.SetColor(colour));
                SwatchColour(ring).color = colour;
                _swatches.Add(ring);
            }
            // Swatches in rows of eight; rewards below in rows of four.
            Fixed(f.Get<GridLayoutGroup>(k + "Swatches"), 8);

            // Reward colours with their names and notes.
            Transform reward = f.Node(k + "Rewards/Reward");
            var rewards = _c.RewardColours;
            for (int r = 0; r < rewards.Count && reward != null; r++)
            {
                int index = r;
                // index is copied per iteration so each cell picks its own reward colour.
                Image ring = CloneSwatch(reward, r, () => _c.PickRewardColour(index));
                // A clone without a Button yields a null ring, and that reward is left without a
                // cell.
                if (ring == null) continue;
                Transform rt = ring.transform;
                _rewards.Add(new RewardCell
                {
                    Ring = ring,
                    Colour = SwatchColour(ring),
                    Name = UiNodes.Text(rt, "Gap/Color/Name"),
                    Lock = UiNodes.Img(rt, "Gap/Lock"),
                    Note = UiNodes.Text(rt, "Note"),
                });
            }
            Fixed(f.Get<GridLayoutGroup>(k + "Rewards"), 4);

            // ---- Roles ----------------------------------------------------
            Transform role = f.Node(k + "Roles/Swatch");
            // Five role swatches cast to DyeRole 0 to 4. The click asks RoleColor at click time,
            // so it uses the role's colour as it is then, and Apply repaints the chips each
            // refresh.
            for (int i = 0; i < 5 && role != null; i++)
            {
                var r = (DyeRole)i;
                _roles.Add(CloneSwatch(role, i, () => _c.SetColor(_c.RoleColor(r))));
            }
            Fixed(f.Get<GridLayoutGroup>(k + "Roles"), 5);

            _hue = f.Get<Slider>(k + "Hue/Slider");
            _sat = f.Get<Slider>(k + "Saturation/Slider");
            _val = f.Get<Slider>(k + "Value/Slider");
            // Each slider supplies one component and reads the other two from the controller.
            // Moving Hue to 0.5 with Saturation 0.8 and Value 0.6 calls SetHsv(0.5, 0.8, 0.6).
            UiNodes.OnChange(_hue, v => _c.SetHsv(v, _c.Saturation, _c.Value));
            UiNodes.OnChange(_sat, v => _c.SetHsv(_c.Hue, v, _c.Value));
            UiNodes.OnChange(_val, v => _c.SetHsv(_c.Hue, _c.Saturation, v));

            // ---- Finish and tools -----------------------------------------
            const string m = "Panel/L2/Scroll/Viewport/Content/Finish/Items/";
            Transform tier = f.Node(m + "Tiers/Tier");
            var finishes = DyeFinishes.Offered;
            var table = UiIconLibrary.Shared;
            // One picture card per offered finish, in DyeFinishes.Offered order. Apply relies on
            // that order when it compares finishes[i] to CurrentFinish. Without a shared icon
            // library, cards show the finish label as text.
            for (int i = 0; i < finishes.Length && tier != null; i++)
            {
                DyeFinish finish = finishes[i];
                Button b = CloneButton(tier, i, () => _c.PickFinish(finish));
                Pictured(b, table != null ? table.Finish(finish) : null, () =>
                    WorkshopController.FinishLabel(finish));
                _tiers.Add(b);
            }
            Flow(f.Get<GridLayoutGroup>(m + "Tiers"), 5);

            const string t = "Panel/L2/Scroll/Viewport/Content/Tools/Items/";

            // Names of the paint buttons, in the same order as PaintTools.
            string[] paintNames = { "Fill", "Brush", "Bucket", "Stamp" };
            for (int i = 0; i < PaintTools.Length; i++)
            {
                WorkshopController.Tool tool = PaintTools[i];
                _paint[i] = f.Button(t + "Paint/" + paintNames[i]);
                UiNodes.OnClick(_paint[i], () => _c.SetTool(tool));
            }
            Flow(f.Get<GridLayoutGroup>(t + "Paint"), 2);

            // Stamp catalogue and angle - only while Stamp is held.
            _stampPanel = f.Node(t + "Stamp")?.gameObject;
            Transform stampClone = f.Node(t + "Stamp/Strip/Stamp");
            // One clone per stamp the controller reports. The thumbnail is assigned once here, and
            // Apply only tints it.
            for (int i = 0; i < _c.StampCount && stampClone != null; i++)
            {
                int index = i;
                Button b = CloneButton(stampClone, i, () => _c.SelectStamp(index));
                if (b == null) continue;
                var cell = new StampCell
                {
                    Button = b,
                    Icon = b.transform.Find("Icon")?.GetComponent<RawImage>(),
                    Lock = UiNodes.Img(b.transform, "Lock"),
                    Note = UiNodes.Text(b.transform, "Note"),
                };
                if (cell.Icon != null) cell.Icon.texture = _c.StampThumbnail(i);
                _stamps.Add(cell);
            }
            Fixed(f.Get<GridLayoutGroup>(t + "Stamp/Strip"), 6);
            _angleLabel = f.Text(t + "Stamp/Angle/Label");
            // The buttons rotate the stamp by a step of 15 either way; the slider sets the angle
            // directly.
            UiNodes.OnClick(f.Button(t + "Stamp/Angle/Minus"),
                () => _c.RotateStamp(-15f));
            UiNodes.OnClick(f.Button(t + "Stamp/Angle/Plus"),
                () => _c.RotateStamp(15f));
            _angle = f.Get<Slider>(t + "Stamp/Angle/Slider");
            UiNodes.OnChange(_angle, v => _c.SetStampAngle(v));

            _sizeLabel = f.Text(t + "Size/Label");
            string[] sizes = { "S", "M", "L" };
            // Index 0, 1 and 2 map to S, M and L. The same buttons size the stamp while stamping,
            // as the label switch in Apply shows.
            for (int i = 0; i < 3; i++)
            {
                int size = i;
                _sizes[i] = f.Button(t + "Size/Sizes/" + sizes[i]);
                UiNodes.OnClick(_sizes[i], () => _c.SetBrushSize(size));
            }

            // Hardness shows only for the brush.
            _hardnessRow = f.Node(t + "Hardness")?.gameObject;
            _hardnessLabel = f.Text(t + "Hardness/Label");
            _hardness = f.Get<Slider>(t + "Hardness/Slider");
            UiNodes.OnChange(_hardness, v => _c.SetHardness(v));

            UiNodes.OnClick(f.Button(t + "History/Undo"), _c.Undo);
            UiNodes.OnClick(f.Button(t + "History/Redo"), _c.Redo);
            UiNodes.OnClick(f.Button(t + "History/Clear"), _c.ClearStrokes);
            Flow(f.Get<GridLayoutGroup>(t + "History"), 2);

            // ---- Presets and bodies ---------------------------------------
            const string u = "Panel/L2/Scroll/Viewport/Content/Presets/Items/";
            // Preset buttons are not cloned here but in SyncPresets, because the preset count can
            // change after construction.
            Flow(f.Get<GridLayoutGroup>(u + "List"), 3);

            _randomAll = f.Button(u + "Random/All");
            UiNodes.OnClick(_randomAll, _c.RandomizeAll);
            UiNodes.OnClick(f.Button(u + "Random/Palette"), _c.Randomize);
            Flow(f.Get<GridLayoutGroup>(u + "Random"), 2);

            _presetTemplate = f.Node(u + "List/Preset");

            const string w = "Panel/L2/Scroll/Viewport/Content/Bodies/Items/";
            // Five body cards, bound before their grid is registered.
            BodyButtons(f.Node(w + "List/Body"), _bodies);
            Flow(f.Get<GridLayoutGroup>(w + "List"), 3);

            // ---- File -----------------------------------------------------
            const string x = "Panel/L2/Scroll/Viewport/Content/File/Items/Row/";
            UiNodes.OnClick(f.Button(x + "Reset"), _c.ResetToDefault);

            // Preview plays the next reaction; its tooltip names it while playing.
            // Turntable toggles.
            _preview = f.Button(x + "Preview");
            _turntable = f.Button(x + "Turntable");
            UiNodes.OnClick(_preview, _c.PreviewNext);

            // Name is a function, so the tooltip is worked out each time it is read. It switches
            // to the playing line while Previewing is true.
            var pv = _preview != null ? _preview.GetComponent<UiHover>() : null;
            if (pv != null)
                pv.Name = () => _c.Previewing
                    ? Locale.L("workshop.playing", WorkshopController.ReactionLabel(_c.CurrentReaction))
                    : Locale.L("workshop.preview");

            UiNodes.OnClick(_turntable, _c.ToggleTurntable);
            UiNodes.OnClick(f.Button(x + "Zones"), _c.ShowZoneDebug);
            Flow(f.Get<GridLayoutGroup>("Panel/L2/Scroll/Viewport/Content/File/Items/Row"), 4);

            // The style page and the create flow have their own binders.
            _style = new StylePageBinder(f, c);

            _create = new CreateBinder(f, c);

            // Report is called only after every binder has done its lookups; then the finder's
            // list is exposed as MissingNodes.
            f.Report();
            MissingNodes = f.Missing;

            _keyLabels = new UiNodes.KeyLabels(canvas);

            UiNodes.EnsureEventSystem();
        }

        /// <summary>
        /// FlowGrid gets the fallback column count and 28f. Grids not found are skipped.
        /// </summary>
        private void Flow(GridLayoutGroup grid, int fallback)
        {
            if (grid != null) _flows.Add(new UiNodes.FlowGrid(grid, fallback, 28f));
        }

        /// <summary>
        /// Registers a grid for FitColumns at the end of each full Apply.
        /// </summary>
        private void Fixed(GridLayoutGroup grid, int columns)
        {
            if (grid != null) _fixed.Add((grid, columns));
        }

        /// <summary>Clone a template button as a sibling and hide the template.</summary>
        private static Button CloneButton(Transform template, int index, Action click)
        {
            // The clone goes under the template's parent with worldPositionStays false and is
            // named template name plus index, e.g. "Swatch3". The template is hidden after each
            // clone, so only clones show.
            GameObject go = Object.Instantiate(template.gameObject, template.parent, false);
            go.name = template.name + index;
            go.SetActive(true);
            template.gameObject.SetActive(false);
            var button = go.GetComponent<Button>();
            UiNodes.OnClick(button, click);
            return button;
        }

        /// <summary>A clone whose root image is the selection ring.</summary>
        private static Image CloneSwatch(Transform template, int index, Action click)
        {
            // Swatch templates carry the ring Image on the same object as the Button, so the ring
            // comes from the clone's root.
            Button button = CloneButton(template, index, click);
            return button != null ? button.GetComponent<Image>() : null;
        }

        /// <summary>The image inside the ring that shows the colour; the ring itself if there is none.</summary>
        private static Image SwatchColour(Image ring)
        {
            // The colour lives in the "Gap/Color" child; a swatch without one is painted on its
            // ring.
            Transform gap = ring != null ? ring.transform.Find("Gap/Color") : null;
            return gap != null ? gap.GetComponent<Image>() : ring;
        }

        private void BodyButtons(Transform template, List<Button> into)
        {
            // Bodies 0 to 4; body is copied per iteration so each card calls SetBody with its own
            // index.
            UiIconLibrary icons = UiIconLibrary.Shared;
            for (int i = 0; i < 5 && template != null; i++)
            {
                int body = i;
                Button b = CloneButton(template, i, () => _c.SetBody(body, true));
                Pictured(b, icons != null ? icons.Body(body) : null,
                         () => WorkshopController.BodyLabel(body));
                into.Add(b);
            }
        }

        /// <summary>
        /// Fill a card's picture, and keep the card's name as its tooltip and as its
        /// text — which shows only while a picture is missing.
        /// </summary>
        private static void Pictured(Button b, Sprite picture, Func<string> name)
        {
            // With a picture, the icon shows and the method returns. Without one, a text fallback
            // is found or created under the card.
            if (b == null) return;

            Image icon = UiNodes.Img(b.transform, "Icon");
            if (icon != null) icon.sprite = picture;
            UiNodes.Show(icon, picture != null);

            var hover = b.GetComponent<UiHover>();
            if (hover != null) hover.Name = name;

            if (picture != null) return;

            // Without a picture the name shows as text, in the canvas's font.
            TMP_Text fallback = UiNodes.Text(b.transform, "Fallback");
            if (fallback == null)
            {
                // The generated text stretches over the whole card with zero offsets. It is
                // centred at size 22 and does not take raycasts, so clicks still reach the button.
                var go = new GameObject("Fallback", typeof(RectTransform), typeof(TextMeshProUGUI));
                go.transform.SetParent(b.transform, false);
                var fr = (RectTransform)go.transform;
                fr.anchorMin = Vector2.zero;
                fr.anchorMax = Vector2.one;
                fr.offsetMin = fr.offsetMax = Vector2.zero;
                fallback = go.GetComponent<TextMeshProUGUI>();
                fallback.alignment = TextAlignmentOptions.Center;
                fallback.fontSize = 22f;
                fallback.raycastTarget = false;

                // Borrows font and material from the first TMP_Text in the enclosing canvas,
                // inactive ones included, so the fallback matches the panel's type.
                TMP_Text like = b.GetComponentInParent<Canvas>()?.GetComponentInChildren<TMP_Text>(true);
                if (like != null)
                {
                    fallback.font = like.font;
                    fallback.fontSharedMaterial = like.fontSharedMaterial;
                }
            }
            // name() is evaluated when Pictured runs.
            fallback.text = name();
        }

        /// <summary>
        /// Marks a picture choice; with <paramref name="tintPicture"/> its icon turns dark
        /// while selected and light otherwise.
        /// </summary>
        private static void PictureChoice(Button b, bool selected, bool tintPicture)
        {
            if (b == null) return;
            // The button is marked as chosen or not; bodies also tint their icon.
            UiNodes.SetChoice(b, selected);
            if (!tintPicture) return;

            Image icon = UiNodes.Img(b.transform, "Icon");
            // Selected icons turn LabelDark and others LabelLight; the colour is written only when
            // it differs.
            Color c = selected ? UiNodes.LabelDark : UiNodes.LabelLight;
            if (icon != null && icon.color != c) icon.color = c;
        }

        // ---- Refresh --------------------------------------------------------

        private void SyncPresets()
        {
            // Rebuilds only when the count changes. With the same count the old buttons stay, and
            // Apply relabels them and redraws their lock state each refresh.
            IReadOnlyList<DyePalette> presets = _c.Presets;
            if (presets.Count == _presetCount) return;

            _presetCount = presets.Count;
            Rebuild(_presetTemplate, _presets, presets.Count);
        }

        private void Rebuild(Transform template, List<Button> list, int count)
        {
            // Destroys the old clones and clears the list, then clones the template count times.
            // Each button applies the preset at its own index.
            foreach (Button b in list)
                if (b != null) Object.Destroy(b.gameObject);
            list.Clear();

            for (int i = 0; i < count && template != null; i++)
            {
                int index = i;
                list.Add(CloneButton(template, i, () => _c.ApplyPreset(index)));
            }
        }

        private static void Label(Button b, string text)
        {
            if (b == null) return;
            // Writes the button's first TMP_Text, searching inactive children too.
            UiNodes.SetText(b.GetComponentInChildren<TMP_Text>(true), text);
        }

        private static void Ring(Image ring, bool selected)
        {
            if (ring == null) return;
            // Selected rings are opaque white; others are white at 0.18 alpha. Colours are written
            // only on change, which avoids re-dirtying graphics on each refresh.
            Color c = selected ? Color.white : new Color(1f, 1f, 1f, 0.18f);
            if (ring.color != c) ring.color = c;

            // The gap darkens when the ring is selected.
            Transform gap = ring.transform.Find("Gap");
            if (gap != null)
            {
                var fill = gap.GetComponent<Image>();
                // The gap is opaque black behind a selected ring and fully transparent otherwise.
                Color f = selected ? Color.black : new Color(0f, 0f, 0f, 0f);
                if (fill != null && fill.color != f) fill.color = f;
            }
        }

        /// <summary>
        /// Compares red, green and blue only. (255,0,0,255) and (255,0,0,128) count as the same
        /// colour, so alpha never affects selection rings.
        /// </summary>
        private static bool Same(Color32 a, Color32 b) => a.r == b.r && a.g == b.g && a.b == b.b;

        /// <summary>
        /// Unlocked buttons get the normal chosen state. Locked ones get LockedFill and LockedText,
        /// a plain font style and no edge, whatever selected says.
        /// </summary>
        internal static void Choice(Button b, bool selected, bool locked)
        {
            if (!locked)
            {
                UiNodes.SetChoice(b, selected);
                return;
            }
            if (b == null) return;

            // Locked: a dim fill and plain, dim text.
            var fill = (b as Selectable)?.targetGraphic as Image;
            if (fill != null && fill.color != LockedFill) fill.color = LockedFill;

            TMP_Text text = b.GetComponentInChildren<TMP_Text>(true);
            if (text != null)
            {
                if (text.color != LockedText) text.color = LockedText;
                if (text.fontStyle != FontStyles.Normal) text.fontStyle = FontStyles.Normal;
            }

            UiNodes.SetEdge(fill, false);
        }

        private static void Tint(Graphic g, Color c)
        {
            if (g != null && g.color != c) g.color = c;
        }

        /// <summary>
        /// A held button gets a dark fill, a gold Glyph and an edge. A released one returns to
        /// Slate with a light glyph and no edge.
        /// </summary>
        private static void Held(Button b, bool down)
        {
            if (b == null) return;
            var fill = (b as Selectable)?.targetGraphic as Image;
            Tint(fill, down ? HeldFill : UiNodes.Slate);
            Tint(UiNodes.Text(b.transform, "Glyph"), down ? UiNodes.Gold : UiNodes.LabelLight);
            UiNodes.SetEdge(fill, down);
        }

        public void Apply()
        {
            if (_root == null) return;
            // Key labels and presets are brought up to date before anything reads them.
            _keyLabels.Refresh();
            SyncPresets();

            // Screen size can change after construction (window resize, resolution switch).
            if (Screen.width != _layoutW || Screen.height != _layoutH)
                ApplyLayout();

            // The tabs are marked from the page on every call, even when Style or Create then
            // hides the levels.
            bool style = _c.CurrentPage == WorkshopController.Page.Style;
            UiNodes.SetChoice(_tabDraletro, !style);
            UiNodes.SetChoice(_tabStyle, style);

            // Create's Apply reports whether it has taken the panel. The style binder is told
            // whether its page is current, and the publish dialog opens only on the Draletro page.
            bool create = _create.Apply();
            _style.Apply(style);
            ApplyPublish(!style && _c.PublishOpen);

            // Style and Create take over the whole panel.
            if (style || create)
            {
                UiNodes.Show(_l1, false);
                UiNodes.Show(_l2, false);
                UiNodes.Show(_choose, false);
                return;
            }

            // Choosing counts only below level 2. With Level 2 and Choosing true, deep is true and
            // choosing false, so level 2 shows and the picker is hidden.
            bool deep = _c.Level >= 2;
            bool choosing = !deep && _c.Choosing;

            // The main menu, hidden while a level or the source picker is open.
            UiNodes.Show(_l1, !deep && !choosing);
            UiNodes.Show(_choose, choosing);
            UiNodes.Show(_l2, deep);

            IReadOnlyList<DyePalette> presets = _c.Presets;
            int preset = _c.CurrentPresetIndex;

            // Read once; it feeds the level-1 badge and both Random buttons, which are usable only
            // while it is above zero.
            int left = RandomQuota.Left;

            if (!deep && !choosing)
            {
                UiNodes.Show(_randomBadge, true);
                // Invariant culture keeps the badge digits independent of the user's locale.
                UiNodes.SetText(_randomBadgeText, left.ToString(CultureInfo.InvariantCulture));
                UiNodes.SetUsable(_random, left > 0);

                UiNodes.Show(_publish, _c.CanPublish);

                ApplyOwned();
            }

            else if (deep)
            {
                // ---- Level 2 ----------------------------------------------
                UiNodes.SetUsable(_randomAll, left > 0);

                // Each group's items show when unfolded; the chevron shows ▶ when folded and ▼
                // when open.
                for (int i = 0; i < GroupNames.Length; i++)
                {
                    UiNodes.Show(_groupItems[i], !_folded[i]);
                    UiNodes.SetText(_chevrons[i], _folded[i] ? "▶" : "▼");
                }

                Color32 current = _c.CurrentColor;
                if (_chip != null) _chip.color = current;

                // The eyedropper shows as held while it is the tool.
                Held(_eyedropper, _c.CurrentTool == WorkshopController.Tool.Eyedropper);

                var colours = WorkshopController.SwatchColors;
                // Ring i is compared against SwatchColors[i], relying on one ring per colour in
                // that order.
                for (int i = 0; i < _swatches.Count; i++)
                    Ring(_swatches[i], Same(colours[i], current));

                var rewards = _c.RewardColours;
                for (int i = 0; i < _rewards.Count && i < rewards.Count; i++)
                {
                    RewardCell cell = _rewards[i];
                    WorkshopController.RewardState state = _c.RewardColourState(i);
                    Color32 c = WorkshopController.RewardColour(rewards[i]);

                    // A locked reward shows a neutral chip; a wrong finish dims it.
                    Color chipColour = state == WorkshopController.RewardState.Locked
                        ? LockedChip
                        : (Color)c;
                    if (state == WorkshopController.RewardState.WrongFinish)
                        chipColour.a = 0.35f;
                    Tint(cell.Colour, chipColour);

                    UiNodes.SetText(cell.Name, WorkshopController.RewardName(rewards[i]));
                    // Name tint by state: WrongFinish is a dark semi-transparent grey, Locked is
                    // LockedText, and anything else is LabelDark.
                    Tint(cell.Name,
                        state == WorkshopController.RewardState.WrongFinish ? new Color(0.07f, 0.07f, 0.09f, 0.45f) :
                        state == WorkshopController.RewardState.Locked ? LockedText : UiNodes.LabelDark);
                    UiNodes.Show(cell.Lock, state == WorkshopController.RewardState.Locked);

                    // Selected only when it applies and matches the current colour.
                    bool exactly = state == WorkshopController.RewardState.Ready && Same(c, current);
                    UiNodes.SetText(cell.Note, _c.RewardColourNote(i));
                    Tint(cell.Note, exactly ? UiNodes.LabelDark : UiNodes.HintColor);
                    Ring(cell.Ring, exactly);
                }

                for (int i = 0; i < _roles.Count; i++)
                {
                    // Role colours are reread and repainted each refresh, since they can change
                    // while the panel is open.
                    Color32 c = _c.RoleColor((DyeRole)i);
                    Image gap = SwatchColour(_roles[i]);
                    if (gap != null) gap.color = c;
                    Ring(_roles[i], Same(c, current));
                }

                if (_hue != null) _hue.SetValueWithoutNotify(_c.Hue);
                if (_sat != null) _sat.SetValueWithoutNotify(_c.Saturation);
                if (_val != null) _val.SetValueWithoutNotify(_c.Value);

                var finishes = DyeFinishes.Offered;
                // tiers[i] pairs with finishes[i], the order they were cloned in.
                for (int i = 0; i < _tiers.Count; i++)
                    PictureChoice(_tiers[i], finishes[i] == _c.CurrentFinish, false);

                bool stamping = _c.CurrentTool == WorkshopController.Tool.Stamp;
                for (int i = 0; i < _paint.Length; i++)
                    UiNodes.SetChoice(_paint[i], _c.CurrentTool == PaintTools[i]);

                UiNodes.Show(_stampPanel, stamping);
                // The hardness row is only for the Brush; the stamp panel is only for Stamp.
                UiNodes.Show(_hardnessRow, _c.CurrentTool == WorkshopController.Tool.Brush);

                if (stamping)
                {
                    for (int i = 0; i < _stamps.Count; i++)
                    {
                        StampCell cell = _stamps[i];
                        bool locked = _c.IsStampLocked(i);
                        // A locked stamp is never shown as chosen, even when it is the
                        // controller's StampIndex.
                        bool choice = !locked && i == _c.StampIndex;
                        Choice(cell.Button, choice, locked);

                        // Dark on the selected stamp, faded while locked.
                        Tint(cell.Icon, locked ? new Color(1f, 1f, 1f, 0.28f) :
                                        choice ? UiNodes.LabelDark : Color.white);
                        UiNodes.Show(cell.Lock, locked);
                        UiNodes.SetText(cell.Note, _c.StampNote(i));
                    }

                    UiNodes.SetText(_angleLabel, _c.StampAngleText);
                    if (_angle != null) _angle.SetValueWithoutNotify(_c.StampAngle);
                }

                // The three size buttons are shared; only the label switches between stamp size
                // and brush size.
                UiNodes.SetText(_sizeLabel, Locale.L(stamping ? "workshop.stamp_size" : "workshop.brush_size"));
                for (int i = 0; i < 3; i++)
                    UiNodes.SetChoice(_sizes[i], _c.BrushSize == i);
                UiNodes.SetText(_hardnessLabel, Locale.L("workshop.hardness"));
                if (_hardness != null) _hardness.SetValueWithoutNotify(_c.Hardness);

                for (int i = 0; i < _presets.Count; i++)
                {
                    bool locked = _c.IsPresetLocked(i);
                    string name = WorkshopController.PresetLabel(presets[i].Name);
                    // A locked preset adds its unlock condition on a second, smaller line, e.g. a
                    // name, a line break, then "<size=20>" plus the condition and "</size>".
                    Label(_presets[i], locked
                        ? name + "\n<size=" + 20f + ">" + _c.PresetCondition(i) + "</size>"
                        : name);
                    Choice(_presets[i], i == preset, locked);
                    // The lock overlay shows only on locked presets.
                    UiNodes.Show(UiNodes.Img(_presets[i].transform, "Lock"), locked);
                }

                for (int i = 0; i < _bodies.Count; i++)
                    PictureChoice(_bodies[i], i == _c.CurrentBody, true);

                UiNodes.SetChoice(_preview, _c.Previewing);
                UiNodes.SetChoice(_turntable, _c.TurntableOn);

                // Hover only claims cards inside the panel — this binder's own.
                string hover = UiHover.Current != null &&
                               UiHover.Current.transform.IsChildOf(_root.transform)
                    ? UiHover.Current.Line : null;

                UiNodes.SetText(_hover, hover != null ? Locale.L("workshop.hover", hover) : _c.HoverText);
            }

            // Grids are resized last, after visibility and contents have changed this pass.
            foreach (UiNodes.FlowGrid g in _flows) g.Update();
            foreach ((GridLayoutGroup g, int cols) in _fixed) FitColumns(g, cols);
        }

        /// <summary>
        /// Remembers whether the dialog was open on the last call, so ApplyPublish can tell the
        /// frame it opens.
        /// </summary>
        private bool _publishWasOpen;

        /// <summary>
        /// The modal publish dialog — the name field, the prices, and the live note.
        /// </summary>
        private void ApplyPublish(bool open)
        {
            UiNodes.Show(_publishDialog, open);
            // Closing clears the flag, so the next opening seeds the name again.
            if (!open) { _publishWasOpen = false; return; }

            // Seed once, on opening, so a dismissed dialog does not keep stale text.
            if (!_publishWasOpen && _publishName != null)
            {
                // The name is seeded and focused only on the opening frame. After that the field
                // keeps what the user types instead of being overwritten each refresh.
                _publishName.text = _c.PublishName;
                _publishName.ActivateInputField();
            }
            _publishWasOpen = true;

            var prices = ShowcaseRules.Prices;
            // Price labels and the chosen mark are refreshed each call; the chosen one equals the
            // controller's PublishPrice.
            for (int i = 0; i < _prices.Length && i < prices.Count; i++)
            {
                Label(_prices[i], ShowcaseController.PriceText(prices[i]));
                UiNodes.SetChoice(_prices[i], prices[i] == _c.PublishPrice);
            }

            UiNodes.SetText(_publishNote, _c.PublishNote ?? "");
            if (_publishNote != null)
                _publishNote.color = _c.PublishNoteBad ? UiNodes.Bad : UiNodes.HintColor;

            if (_publishConfirm != null)
                _publishConfirm.interactable = !_c.PublishBusy;

            // Enter confirms; while the name field has focus, its own submit does.
            var kb = Keyboard.current;
            // Keyboard.current is null with no keyboard attached. While the name field is focused,
            // Enter is left to its onSubmit so one press does not confirm twice.
            if (kb != null && (kb.enterKey.wasPressedThisFrame ||
                               kb.numpadEnterKey.wasPressedThisFrame)
                && (_publishName == null || !_publishName.isFocused))
            {
                _c.ConfirmPublish(_publishName != null ? _publishName.text : _c.PublishName);
            }
        }

        private void ApplyOwned()
        {
            // Without the Owned node, no owned cards are built or refreshed.
            if (_owned == null) return;

            // Reread the owned looks at most once a second; rebuild the cells when they change.
            if (Time.unscaledTime - _ownedReadAt > 1f)
            {
                _ownedReadAt = Time.unscaledTime;
                _ownedItems = _c.OwnedLooks;

                var key = new StringBuilder();
                // The key joins hash, name and ';' per item: looks (7, "A") and (9, "B") give
                // "7A;9B;". A change in any of these rebuilds every card.
                foreach (var it in _ownedItems) key.Append(it.Hash).Append(it.Name).Append(';');
                if (key.ToString() != _ownedKey)
                {
                    _ownedKey = key.ToString();
                    foreach (var (b, _, _) in _ownedCells)
                        if (b != null) Object.Destroy(b.gameObject);
                    _ownedCells.Clear();

                    for (int i = 0; i < _ownedItems.Count && _ownedTemplate != null; i++)
                    {
                        ulong hash = _ownedItems[i].Hash;
                        // hash is copied per iteration so each card wears its own look.
                        Button b = CloneButton(_ownedTemplate, i, () => _c.WearOwned(hash));
                        UiNodes.SetText(UiNodes.Text(b.transform, "Name"), _ownedItems[i].Name);
                        // The author's name and avatar, when there is an author.
                        string author = _ownedItems[i].Author ?? "";
                        UiNodes.SetText(UiNodes.Text(b.transform, "Author"), author);
                        var drawer = b != null
                            ? b.transform.Find("AuthorAvatar")?.GetComponent<AvatarImage>()
                            : null;
                        if (drawer != null)
                        {
                            // The avatar is shown only when there is an author name, using an id
                            // built from it and the controller's link if any. Otherwise it is
                            // cleared, so a reused node keeps no old face.
                            if (author.Length > 0) drawer.Show(AvatarId.Of(author, 0), _c.Link?.Invoke());
                            else drawer.Clear();
                        }

                        RawImage thumb = b != null ? b.transform.Find("Frame/Thumb")?.GetComponent<RawImage>() : null;
                        _ownedCells.Add((b, thumb, hash));
                    }
                }
            }

            // Browse shows only when there is a showcase to open.
            UiNodes.Show(_browse, _c.OpenShowcase != null);

            // The owned section shows only while the controller has a Link.
            UiNodes.Show(_owned, _c.Link != null);
            if (_ownedGrid != null)
            {
                FitColumns(_ownedGrid, 2);

                // Cell height: the square plus the text rows.
                float want = _ownedGrid.cellSize.x - 10f + OwnedTextH + 5f;
                // Skipped while the width is not yet laid out (1 or less); written only when it
                // differs, so the grid is not dirtied every frame.
                if (_ownedGrid.cellSize.x > 1f && !Mathf.Approximately(_ownedGrid.cellSize.y, want))
                    _ownedGrid.cellSize = new Vector2(_ownedGrid.cellSize.x, want);
            }
            // The empty-list note is passed text only when there are no owned looks, and null
            // otherwise.
            UiNodes.Set(_ownedNote, _ownedItems.Count == 0 ? Locale.L("showcase.owned_empty") : null);

            // Thumbnails come from the shared studio; a missing one is fetched there
            // and picked up once it arrives.
            bool fetching = false;
            // The studio is looked up only when there are cards to fill.
            var studio = _ownedCells.Count > 0 ? ShowcaseStudio.Shared : null;
            for (int i = 0; i < _ownedCells.Count; i++)
            {
                var (_, raw, hash) = _ownedCells[i];
                if (raw == null) continue;

                Texture t = studio.Thumb(hash);
                if (raw.texture != t) raw.texture = t;
                // Until the thumbnail arrives the image is tinted fully transparent, so no blank
                // square shows.
                Tint(raw, t != null ? Color.white : new Color(1f, 1f, 1f, 0f));
                FitThumb(raw);

                // A look still needs fetching when its thumbnail is missing and the studio has not
                // marked it failed. Failed ones stop the pumping.
                fetching |= t == null && !studio.Failed(hash);
            }

            // Only when a thumbnail is still owed.
            if (fetching)
            {
                // The studio's link is filled only when empty. Pump runs only while some thumbnail
                // is owed.
                if (studio.Link == null) studio.Link = _c.Link;
                studio.Pump();
            }
        }

        /// Fits the thumbnail inside its parent, centred and keeping its aspect ratio.
        private static void FitThumb(RawImage raw)
        {
            var rt = raw.rectTransform;
            var area = rt.parent as RectTransform;
            if (area == null) return;

            // r is width over height, and 1 when there is no texture or its height is zero. A box
            // of 1 or less on either side is not laid out yet, so nothing is changed.
            float r = raw.texture != null && raw.texture.height > 0
                ? (float)raw.texture.width / raw.texture.height : 1f;
            Vector2 box = area.rect.size;
            if (box.x <= 1f || box.y <= 1f) return;

            // The fit is height-bound when the box is wider than the image. A square texture in a
            // 200×100 box gives 100×100; a 400×200 texture in a 150×150 box gives 150×75.
            Vector2 fit = box.x / box.y > r
                ? new Vector2(box.y * r, box.y)
                : new Vector2(box.x, box.x / r);
            var centre = new Vector2(0.5f, 0.5f);
            // Anchors and pivot are centred only when they are not already, so the thumbnail sits
            // in the middle of its parent.
            if (rt.anchorMin != centre || rt.anchorMax != centre)
            {
                rt.anchorMin = rt.anchorMax = rt.pivot = centre;
                rt.anchoredPosition = Vector2.zero;
            }
            if (rt.sizeDelta != fit) rt.sizeDelta = fit;
        }

        /// Columns sized off the grid's own width.
        /// The cell width is written only when it changes, so the grid is not re-laid-out every frame.
        private static void FitColumns(GridLayoutGroup grid, int columns)
        {
            if (grid == null) return;
            // A width of 1 or less means the grid is not laid out yet, so it is left alone until a
            // later call.
            float w = ((RectTransform)grid.transform).rect.width;
            if (w <= 1f) return;

            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = columns;

            // Spacing between columns is taken out before dividing. Width 500, spacing 10 and 3
            // columns give floor((500 - 20) / 3) = 160.
            float sized = Mathf.Floor((w - grid.spacing.x * (columns - 1)) / columns);
            if (!Mathf.Approximately(grid.cellSize.x, sized))
                grid.cellSize = new Vector2(sized, grid.cellSize.y);
        }

        // ---- Geometry -------------------------------------------------------

        private void ApplyLayout()
        {
            // The size is recorded before the null check, so a missing panel does not make every
            // Apply retry the layout.
            _layoutW = Screen.width;
            _layoutH = Screen.height;

            if (_panel == null) return;

            // PanelArea becomes the panel's anchors relative to its parent. With zero offsets, the
            // panel fills exactly that part, e.g. 0.6 to 1 across on the right.
            Rect a = _c.PanelArea;
            _panel.anchorMin = new Vector2(a.xMin, a.yMin);
            _panel.anchorMax = new Vector2(a.xMax, a.yMax);
            _panel.offsetMin = _panel.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Ends the panel through UiMotion.Dismiss on the root rather than calling Destroy on it
        /// directly.
        /// </summary>
        public void Dispose()
        {
            // Dismissed through UiMotion rather than destroyed outright.
            UiMotion.Dismiss(_root, null);
        }
    }
}
