/*
 * Drives a prefab of menu screens from code. The constructor finds each node by path under the
 * instantiated root, wires buttons and input fields to handlers, and records any path it could not
 * find in MissingNodes. Show makes at most one screen active, sets the dim backdrop and calls
 * Refresh, which recomputes labels, deferred focus, settings values and help text for whichever
 * screen is current. The name, settings, help and confirm dialogs each keep a callback from when
 * they were opened. Closing a dialog takes that callback and clears it before invoking it, or
 * hides all menus with Show(null) when there is none. Create builds the binder from the library
 * prefab, and Dispose destroys that root.
 */
using System.Collections.Generic;
using ALLATRO.Sim;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ALLATRO.Game
{
    public sealed class MenuBinder
    {
        /// <summary>
        /// These names are also the node paths of the screens under the root. The constructor looks
        /// each one up by this name, and Show and Escape compare Current against them.
        /// </summary>
        public const string TitleScreen = "Title";
        public const string NameScreen = "Name";
        public const string ConnectingScreen = "Connecting";
        public const string FailedScreen = "Failed";
        public const string PauseScreen = "Pause";
        public const string PracticeScreen = "Practice";
        public const string SettingsScreen = "Settings";
        public const string HelpScreen = "Help";
        public const string ConfirmScreen = "Confirm";
        public const string TransferScreen = "Transfer";
        /// <summary>
        /// A screen whose node is not found never enters _screens, so Show cannot toggle it.
        /// </summary>
        static readonly string[] Screens = { TitleScreen, NameScreen, ConnectingScreen, FailedScreen, PauseScreen, PracticeScreen, SettingsScreen, HelpScreen, ConfirmScreen, TransferScreen };
        /// <summary>
        /// Each name is appended to HelpContent to find its node. OpenHelp treats "Debug"
        /// differently from the rest.
        /// </summary>
        static readonly string[] HelpSections = { "Rules", "Match", "Practice", "Workshop", "Detail", "Map", "Room", "Debug" };

        // ===== Setup =====

        GameObject _root;
        /// <summary>
        /// Backdrop behind a shown screen when Show is called with dim true. The constructor also
        /// makes it a button that dismisses only the Pause screen.
        /// </summary>
        GameObject _dim;
        UiNodes.KeyLabels _keyLabels;
        TMP_Text _version, _hint;
        /// <summary>
        /// Maps a screen name to its root object. It is filled once in the constructor and holds
        /// only the screens that were found.
        /// </summary>
        readonly Dictionary<string, GameObject> _screens = new();

        // Title
        public Button TitleWorld, TitlePractice, TitleWorkshop, TitleRoom, TitleShowcase, TitleSocial, TitleSettings, TitleQuit, TitleSwitch, TitleHelp;
        TMP_Text _titlePlayer;
        GameObject _switchTip;
        AvatarImage _titleAvatar;
        public Button TitleMyPanel;

        // Pause
        public Button PauseSettings, PauseHelp, PauseToTitle;
        TMP_Text _pauseNote;

        // Connecting / Failed
        public Button ConnectingCancel, FailedRetry, FailedBack, PracticeBack;
        TMP_Text _connectingTitle, _connectingDetail, _failedTitle, _failedDetail;

        // Practice
        Transform _levelTemplate;
        /// <summary>
        /// Rows cloned from _levelTemplate. The list only grows: when fewer labels arrive later,
        /// the extra rows are hidden, not destroyed.
        /// </summary>
        readonly List<Button> _levels = new();

        // Name
        TMP_InputField _nameInput;
        TMP_Text _nameTitle;
        TMP_Text _nameError, _nameHeld;
        Button _nameOk, _nameBack, _nameAnyway;
        Transform _pickTemplate;
        /// <summary>
        /// _picks only grows. _pickNames is rebuilt by every SetKnownNames, so a row's fixed index
        /// always reads the name it currently shows.
        /// </summary>
        readonly List<Button> _picks = new();
        readonly List<string> _pickNames = new();
        /// <summary>
        /// Normalized name that Profiles reports as held elsewhere. While it is non-null, the
        /// Anyway button is offered and FinishName can use it without checking it again.
        /// </summary>
        string _heldName;
        /// <summary>
        /// _focusName is set by Show for the Name screen and used up by the first Refresh that can
        /// focus. _nameCreates is true when no profiles are known, and it picks the create heading
        /// over the switch heading.
        /// </summary>
        bool _focusName, _nameCreates;
        /// <summary>
        /// Gets the final normalized name. A null _nameCancel hides the Back button, and Escape
        /// then does nothing on the Name screen.
        /// </summary>
        System.Action<string> _nameDone;
        System.Action _nameCancel;
        GameObject _codeRow;
        TMP_InputField _codeInput;
        public Button NameTransfer;

        // Transfer
        TMP_Text _transferBody, _transferCode, _transferLeft;
        public Button TransferAgain, TransferBack;

        // Settings
        Slider _music, _sfx;
        TMP_Text _musicValue, _sfxValue, _settingsNote, _resValue, _settingsVersion;
        Button _mute, _zh, _en, _display, _effectsFull, _effectsSimple;
        /// <summary>
        /// Distinct width and height pairs, in the order Screen.resolutions lists them. The list is
        /// rebuilt on each OpenSettings and walked by StepResolution.
        /// </summary>
        readonly List<Vector2Int> _resolutions = new();
        System.Action _settingsClosed;

        // Help
        const string HelpContent = "Help/Box/Scroll/Viewport/Content/";
        RectTransform _helpContent;
        LayoutElement _helpScroll;
        ScrollRect _helpScrollRect;
        /// <summary>
        /// Upper limit for the help scroll height. It is read from the prefab's preferred height,
        /// or is 640 when there is no LayoutElement.
        /// </summary>
        float _helpMaxHeight;
        TMP_Text _helpDebug;
        Button _helpClose;
        /// <summary>
        /// Supplies the debug section text. It is kept only while DebugTools.On is true, and it is
        /// read again on every Refresh of the Help screen.
        /// </summary>
        System.Func<string> _helpDebugText;
        System.Action _helpClosed;
        readonly Dictionary<string, GameObject> _helpSections = new();
        public bool HelpHeld { get; private set; }
        public HelpScene HelpShownFor { get; private set; }

        // Confirm
        TMP_Text _confirmTitle, _confirmBody;
        Button _yes, _no, _cancel;
        /// <summary>
        /// _answer gets 0 for yes, 1 for no and 2 for cancel. _pickLevel gets the index of the
        /// clicked level row.
        /// </summary>
        System.Action<int> _answer;
        System.Action<int> _pickLevel;

        /// <summary>
        /// Null while no screen is shown, which is what Visible checks.
        /// </summary>
        public string Current { get; private set; }
        /// <summary>
        /// Paths the constructor failed to resolve, as collected by the Finder.
        /// </summary>
        public IReadOnlyList<string> MissingNodes { get; }
        public GameObject Root => _root;
        /// <summary>
        /// OpenName passes this as Show's dim flag.
        /// </summary>
        public bool NameDim = true;
        public const int KnownNamesShown = 5;

        /// <summary>
        /// Requested horizontal anchor, as a fraction of the panel width. The initial -1 means no
        /// placement was requested, and the box then keeps its prefab anchor.
        /// </summary>
        float _nameBoxX = -1f;
        /// <summary>
        /// Gap, in panel units, kept between the box edge and the panel edge.
        /// </summary>
        const float NameBoxMargin = 24f;

        /// <summary>
        /// Only Create calls this, after instantiating the prefab. A lookup that fails leaves its
        /// field null, so most later uses check for null first.
        /// </summary>
        MenuBinder(GameObject root)
        {
            _root = root;
            var tr = root.transform;
            var f = new UiNodes.Finder(tr, "Menus.prefab");

            _dim = f.Node("Dim")?.gameObject;
            _version = f.Text("Version");
            _hint = f.Text("Hint");
            // The hint starts hidden until SetHint gets non-empty text.
            SetHint(null);
            foreach (var name in Screens)
            {
                var screen = f.Node(name);
                if (screen != null) _screens[name] = screen.gameObject;
            }

            TitleWorld = f.Button("Title/Panel/World");
            TitlePractice = f.Button("Title/Panel/Practice");
            TitleWorkshop = f.Button("Title/Panel/Workshop");
            TitleRoom = f.Button("Title/Panel/Room");
            TitleShowcase = f.Button("Title/Panel/Showcase");
            TitleSocial = f.Button("Title/Panel/Social");
            TitleSettings = f.Button("Title/Panel/Settings");
            TitleQuit = f.Button("Title/Panel/Quit");
            TitleSwitch = f.Button("Title/Panel/Account/Switch");
            TitleHelp = f.Button("Title/Panel/Help");
            _switchTip = f.Node("Title/Panel/Account/Switch/Tip")?.gameObject;
            _titlePlayer = f.Text("Title/Panel/Account/Player");
            _titleAvatar = f.Get<AvatarImage>("Title/Panel/Account/Avatar");
            TitleMyPanel = f.Button("Title/Panel/Account/Avatar");

            PauseSettings = f.Button("Pause/Box/Settings");
            PauseHelp = f.Button("Pause/Box/Help");
            PauseToTitle = f.Button("Pause/Box/ToTitle");
            _pauseNote = f.Text("Pause/Box/Note");
            // Clicking the backdrop closes Pause only. On any other screen the click is ignored.
            UiNodes.OnClick(f.Button("Dim"), () => { if (Current == PauseScreen) Show(null); });

            ConnectingCancel = f.Button("Connecting/Box/Cancel");
            _connectingDetail = f.Text("Connecting/Box/Detail");
            FailedRetry = f.Button("Failed/Box/Row/Retry");
            FailedBack = f.Button("Failed/Box/Row/Back");
            _failedTitle = f.Text("Failed/Box/Title");
            _failedDetail = f.Text("Failed/Box/Detail");

            PracticeBack = f.Button("Practice/Box/Head/Back");
            _levelTemplate = f.Node("Practice/Box/Scroll/Viewport/Content/Level");
            // The template is hidden so it never shows as a row itself. SetLevels activates each
            // clone it makes.
            if (_levelTemplate != null) _levelTemplate.gameObject.SetActive(false);

            _connectingTitle = f.Text("Connecting/Box/Title");
            _nameTitle = f.Text("Name/Box/Title");
            _nameInput = f.Get<TMP_InputField>("Name/Box/Input");
            _nameError = f.Text("Name/Box/Error");
            _nameOk = f.Button("Name/Box/Row/Ok");
            _nameBack = f.Button("Name/Box/Row/Back");
            _nameAnyway = f.Button("Name/Box/Row/Anyway");
            _nameHeld = f.Text("Name/Box/Held");
            _pickTemplate = f.Node("Name/Box/Names/Pick");
            if (_pickTemplate != null) _pickTemplate.gameObject.SetActive(false);
            // Anyway reuses the held name as it is, with no new validation or held check.
            UiNodes.OnClick(_nameAnyway, () => { if (_heldName != null) FinishName(_heldName); });
            UiNodes.OnClick(_nameOk, SubmitName);
            UiNodes.OnClick(_nameBack, () => _nameCancel?.Invoke());
            if (_nameInput != null)
            {
                // Pressing Enter in the name field submits, the same as Ok.
                _nameInput.onSubmit.AddListener(_ => SubmitName());
                // Refuses characters as they are typed, so invalid text never reaches the field.
                _nameInput.onValidateInput = RefuseNameChar;
            }
            _codeRow = f.Node("Name/Box/Code")?.gameObject;
            _codeInput = f.Get<TMP_InputField>("Name/Box/Code/Input");
            if (_codeInput != null)
            {
                _codeInput.onSubmit.AddListener(_ => SubmitName());
                // Accepts ASCII digits, full-width digits, space and hyphen. Any other character
                // maps to '\0', which the input field drops.
                _codeInput.onValidateInput = (text, index, c) =>
                    c >= '0' && c <= '9'
                    || c >= '\uff10' && c <= '\uff19'
                    || c == ' ' || c == '-'
                        ? c : '\0';
                // The limit counts separators too, so spaces and hyphens use up part of the 12
                // characters.
                _codeInput.characterLimit = 12;
            }
            NameTransfer = f.Button("Name/Box/Transfer");

            _transferBody = f.Text("Transfer/Box/Body");
            _transferCode = f.Text("Transfer/Box/Code");
            _transferLeft = f.Text("Transfer/Box/Left");
            TransferAgain = f.Button("Transfer/Box/Row/Again");
            TransferBack = f.Button("Transfer/Box/Row/Back");

            _settingsNote = f.Text("Settings/Box/Note");
            _music = f.Get<Slider>("Settings/Box/Music/Slider");
            _musicValue = f.Text("Settings/Box/Music/Value");
            _sfx = f.Get<Slider>("Settings/Box/Sfx/Slider");
            _sfxValue = f.Text("Settings/Box/Sfx/Value");
            _mute = f.Button("Settings/Box/Mute/Toggle");
            _zh = f.Button("Settings/Box/Language/Zh");
            _en = f.Button("Settings/Box/Language/En");
            _display = f.Button("Settings/Box/Display/Mode");
            _effectsFull = f.Button("Settings/Box/Effects/Full");
            _effectsSimple = f.Button("Settings/Box/Effects/Simple");
            _resValue = f.Text("Settings/Box/Resolution/Value");
            _settingsVersion = f.Text("Settings/Box/Version");
            // Slider moves write straight into GameSettings. RefreshSettings reads the values back
            // for the percent labels.
            UiNodes.OnChange(_music, v => GameSettings.MusicVolume = v);
            UiNodes.OnChange(_sfx, v => GameSettings.SfxVolume = v);
            UiNodes.OnClick(_mute, () => GameSettings.Muted = !GameSettings.Muted);
            UiNodes.OnClick(_zh, () => Locale.Set("zh"));
            UiNodes.OnClick(_en, () => Locale.Set("en"));
            UiNodes.OnClick(_display, ToggleFullScreen);
            UiNodes.OnClick(_effectsFull, () => GameSettings.SimpleEffects = false);
            UiNodes.OnClick(_effectsSimple, () => GameSettings.SimpleEffects = true);
            // Prev and Next walk _resolutions and do not wrap around at either end.
            UiNodes.OnClick(f.Button("Settings/Box/Resolution/Prev"), () => StepResolution(-1));
            UiNodes.OnClick(f.Button("Settings/Box/Resolution/Next"), () => StepResolution(1));
            UiNodes.OnClick(f.Button("Settings/Box/Close"), CloseSettings);

            _helpClose = f.Button("Help/Box/Close");
            UiNodes.OnClick(_helpClose, CloseHelp);
            foreach (var s in HelpSections)
            {
                var node = f.Node(HelpContent + s);
                if (node != null) _helpSections[s] = node.gameObject;
            }
            _helpDebug = f.Text("Help/Box/Scroll/Viewport/Content/Debug/Body");
            _helpContent = f.Rect("Help/Box/Scroll/Viewport/Content");
            _helpScroll = f.Get<LayoutElement>("Help/Box/Scroll");
            _helpScrollRect = f.Get<ScrollRect>("Help/Box/Scroll");
            // The height found here is the cap that FitHelp shrinks the help box below.
            _helpMaxHeight = _helpScroll != null ? _helpScroll.preferredHeight : 640f;

            _confirmTitle = f.Text("Confirm/Box/Title");
            _confirmBody = f.Text("Confirm/Box/Body");
            _yes = f.Button("Confirm/Box/Row/Yes");
            _no = f.Button("Confirm/Box/Row/No");
            _cancel = f.Button("Confirm/Box/Row/Cancel");
            UiNodes.OnClick(_yes, () => Answer(0));
            UiNodes.OnClick(_no, () => Answer(1));
            UiNodes.OnClick(_cancel, () => Answer(2));

            // Reports the misses first, then exposes the same list through MissingNodes.
            f.Report();
            MissingNodes = f.Missing;
            // Built after every other lookup and refreshed on each Refresh.
            _keyLabels = new UiNodes.KeyLabels(tr);
            UiNodes.EnsureEventSystem();
            // Starts with every screen and the backdrop hidden.
            Show(null);
        }

        /// <summary>
        /// The dim flag has no effect when screen is null, because the backdrop then hides anyway.
        /// </summary>
        public void Show(string screen, bool dim = true)
        {
            Current = screen;
            // Leaving Help clears the held flag, so a held Help cannot survive a switch to another
            // screen.
            if (screen != HelpScreen) HelpHeld = false;
            // Activates the matching screen and deactivates all others. A null or unknown name
            // leaves every screen hidden.
            foreach (var kv in _screens) UiNodes.Show(kv.Value, kv.Key == screen);
            UiNodes.Show(_dim, screen != null && dim);
            _focusName = screen == NameScreen;   // focus once the name rows have settled
            Refresh();
        }

        public bool Visible => Current != null;

        /// <summary>
        /// Safe to call repeatedly. Apart from the one-time name focus, each pass works every label
        /// out again from current state.
        /// </summary>
        public void Refresh()
        {
            // Focus waits while LaunchSplash.Covering is true. The flag stays set, so a later
            // Refresh focuses the field and puts the caret after the existing text.
            if (_focusName && !LaunchSplash.Covering)
            {
                _focusName = false;
                if (Current == NameScreen && _nameInput != null)
                {
                    _nameInput.ActivateInputField();
                    _nameInput.caretPosition = _nameInput.text.Length;
                }
            }
            _keyLabels.Refresh();
            string lookCheck = null;
            // In debug mode on the title screen, this starts DyeLookCheck and shows its code on a
            // line above the version.
            if (DebugTools.On && Current == TitleScreen)
            {
                ALLATRO.Game.Dye.DyeLookCheck.Start();
                lookCheck = ALLATRO.Game.Dye.DyeLookCheck.Code;
            }
            UiNodes.Set(_version,
                (lookCheck != null ? Locale.L("title.look_check", lookCheck) + "\n" : "")
                + Application.version);
            UiNodes.Show(_version, Current == TitleScreen);
            UiNodes.Set(_titlePlayer, GameSettings.HasName ? GameSettings.PlayerName : "");
            if (_titleAvatar != null)
            {
                UiNodes.Show(_titleAvatar.gameObject, GameSettings.HasName);
                if (GameSettings.HasName) _titleAvatar.Show(AvatarId.Account(GameSettings.PlayerName), null);
            }
            // The switch tooltip shows only while the mouse is over the Switch button on the title
            // screen.
            UiNodes.Show(_switchTip, Current == TitleScreen && PointerOver(TitleSwitch));
            if (Current == NameScreen)
            {
                // KeepNameBoxOnScreen runs on every Refresh of the Name screen. If the panel had
                // no size yet at PlaceNameBox time, a later pass places the box.
                UiNodes.SetText(_nameTitle, Locale.L(_nameCreates ? "name.title_create" : "name.title_switch"));
                KeepNameBoxOnScreen();
            }
            if (Current == SettingsScreen) RefreshSettings();
            if (Current == HelpScreen && _helpDebugText != null) UiNodes.Set(_helpDebug, _helpDebugText());
        }

        /// <summary>
        /// Returns false when there is no mouse, no component, or the component is inactive in the
        /// hierarchy.
        /// </summary>
        static bool PointerOver(Component c)
        {
            var mouse = Mouse.current;
            if (c == null || mouse == null || !c.gameObject.activeInHierarchy) return false;
            return RectTransformUtility.RectangleContainsScreenPoint((RectTransform)c.transform, mouse.position.ReadValue());
        }

        public void SetPauseNote(string note) => UiNodes.Set(_pauseNote, note);
        public void SetHint(string text)
        {
            UiNodes.Set(_hint, text ?? "");
            UiNodes.Show(_hint, !string.IsNullOrEmpty(text));
        }
        /// <summary>
        /// Null while the hint is hidden, not the stale text it last held.
        /// </summary>
        public string Hint => _hint != null && _hint.gameObject.activeSelf ? _hint.text : null;

        // ----- Connecting / Failed -----

        public void ShowConnecting(string detail, string title = null)
        {
            UiNodes.SetText(_connectingTitle, title ?? Locale.L("connect.title"));
            UiNodes.Set(_connectingDetail, detail);
            // Calls Show only when arriving on the screen. Repeated progress updates change the
            // texts without a full Show.
            if (Current != ConnectingScreen) Show(ConnectingScreen);
        }

        public void ShowFailed(string title, string detail, bool canRetry = true)
        {
            UiNodes.Set(_failedTitle, title);
            UiNodes.Set(_failedDetail, detail);
            // Hides Retry when canRetry is false, leaving only Back.
            UiNodes.Show(FailedRetry, canRetry);
            Show(FailedScreen);
        }

        // ----- Practice levels (rows cloned from the template) -----

        public void SetLevels(IList<string> labels, System.Action<int> pick)
        {
            // Adds clones until there is one per label, named Level00, Level01 and so on. Each
            // click handler holds its own fixed index but calls the current _pickLevel, so a later
            // call with a new pick redirects the existing rows as well.
            if (_levelTemplate == null) return;
            while (_levels.Count < labels.Count)
            {
                int index = _levels.Count;
                var clone = Object.Instantiate(_levelTemplate.gameObject, _levelTemplate.parent, false);
                clone.name = "Level" + index.ToString("00", System.Globalization.CultureInfo.InvariantCulture);
                clone.SetActive(true);
                var button = clone.GetComponent<Button>();
                UiNodes.OnClick(button, () => _pickLevel?.Invoke(index));
                _levels.Add(button);
            }
            _pickLevel = pick;
            for (int i = 0; i < _levels.Count; i++)
            {
                UiNodes.Show(_levels[i], i < labels.Count);
                if (i >= labels.Count) continue;
                UiNodes.SetText(_levels[i].GetComponentInChildren<TMP_Text>(true), labels[i]);
                // The icon comes from the shared UiIconLibrary sprite for the level's card when
                // one exists. Otherwise it falls back to CardLibrary's face texture.
                var icon = _levels[i].transform.Find("Icon")?.GetComponent<RawImage>();
                if (icon != null)
                {
                    var card = GameBootstrap.CardOfLevel(i);
                    var sprite = UiIconLibrary.Shared != null ? UiIconLibrary.Shared.CardOf(card) : null;
                    icon.texture = sprite != null ? sprite.texture : CardLibrary.Face(card);
                }
            }
        }

        /// <summary>
        /// Builds one label per configured level. A level with Teams above 0 uses the teams text
        /// with the player and team counts, exactly 2 players with no teams reads as duo, and any
        /// other level gives the player count. For example, 4 players in 2 teams uses
        /// "practice.teams" with 4 and 2.
        /// </summary>
        public static List<string> PracticeLabels(WorldConfig config)
        {
            var labels = new List<string>();
            for (int i = 0; i < config.Levels.Length; i++)
            {
                var spec = config.Levels[i];
                var size = spec.Teams > 0 ? Locale.L("practice.teams", spec.Players, spec.Teams)
                         : spec.Players == 2 ? Locale.L("practice.duo")
                         : Locale.L("practice.players", spec.Players);
                labels.Add(Locale.L("practice.level", CardNames.Short(GameBootstrap.CardOfLevel(i)), size));
            }
            return labels;
        }

        public IReadOnlyList<Button> LevelButtons => _levels;

        // ----- Name dialog -----

        // problem = why we are asking ("" for the first time, or the reason the
        // name was wrong); cancel = null when there is nowhere to go back to.
        public void OpenName(string problem, System.Action<string> done, System.Action cancel)
        {
            // Fills the field with the current player name. A locked name from AccountKeyStore
            // replaces it, and the code row is shown only in that locked case.
            _nameDone = done;
            _nameCancel = cancel;
            if (_nameInput != null) _nameInput.text = GameSettings.PlayerName;
            UiNodes.Set(_nameError, problem ?? "");
            UiNodes.Show(_nameBack, cancel != null);
            ClearHeld();
            var known = Profiles.Known();
            // An empty profile list means the player is creating a first name, not switching.
            _nameCreates = known.Count == 0;
            SetKnownNames(known);
            bool sealed_ = AccountKeyStore.LockedName != null;
            if (sealed_ && _nameInput != null) _nameInput.text = AccountKeyStore.LockedName;
            if (_codeInput != null) _codeInput.text = "";
            UiNodes.Show(_codeRow, sealed_);
            // Transfer is offered only when no name is locked, a name is set, and a key is stored
            // for that name and ServerConfig.Url. It also needs a cancel path, so that the player
            // can come back from the transfer page.
            bool canTransfer = !sealed_ && GameSettings.HasName
                && AccountKeyStore.Load(GameSettings.PlayerName, ServerConfig.Url) != null;
            UiNodes.Show(NameTransfer, canTransfer && cancel != null);
            if (canTransfer) UiNodes.SetText(NameTransfer?.GetComponentInChildren<TMP_Text>(true),
                Locale.L("transfer.button", GameSettings.PlayerName));
            Show(NameScreen, NameDim);
        }

        public bool CodeShown => _codeRow != null && _codeRow.activeSelf;
        public void TypeCode(string code) { if (_codeInput != null) _codeInput.text = code; }            // automation and tests
        public bool NameCreates => _nameCreates;            // the heading's reading, for tests

        public void PlaceNameBox(float x) { _nameBoxX = x; KeepNameBoxOnScreen(); }

        /// <summary>
        /// Clamps the requested anchor so the box plus margin stays inside the panel. With a
        /// 400-wide box in a 1920-wide panel, half = (200 + 24) / 1920 ≈ 0.117, so a request of
        /// 0.05 becomes 0.117. A box too wide for the panel has half ≥ 0.5 and is centred.
        /// </summary>
        void KeepNameBoxOnScreen()
        {
            if (_nameBoxX < 0f) return;
            if (!_screens.TryGetValue(NameScreen, out var screen)) return;
            var box = screen.transform.Find("Box") as RectTransform;
            var panel = screen.transform as RectTransform;
            // A width of 1 or less means the panel has not been laid out yet. The method leaves
            // the anchors alone so a later Refresh can try again.
            if (box == null || panel == null || panel.rect.width <= 1f) return;
            // Half the (capped) width plus margin, as a fraction of the panel.
            float half = (box.rect.width * 0.5f + NameBoxMargin) / panel.rect.width;
            float x = half >= 0.5f ? 0.5f : Mathf.Clamp(_nameBoxX, half, 1f - half);
            // Skips the write when the anchor already matches, so repeated Refresh calls do not
            // dirty the layout.
            if (Mathf.Approximately(box.anchorMin.x, x)) return;
            box.anchorMin = new Vector2(x, box.anchorMin.y);
            box.anchorMax = new Vector2(x, box.anchorMax.y);
        }

        /// <summary>
        /// Shows at most KnownNamesShown rows. With 7 known names, the first 5 in list order get
        /// rows.
        /// </summary>
        void SetKnownNames(List<string> names)
        {
            if (_pickTemplate == null) return;
            int rows = Mathf.Min(names.Count, KnownNamesShown);
            while (_picks.Count < rows)
            {
                int index = _picks.Count;
                var clone = Object.Instantiate(_pickTemplate.gameObject, _pickTemplate.parent, false);
                clone.name = "Pick" + index.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
                var button = clone.GetComponent<Button>();
                // The guard protects hidden rows left from an earlier, longer list. A pick goes
                // through the same validation as typing.
                UiNodes.OnClick(button, () => { if (index < _pickNames.Count) SubmitName(_pickNames[index]); });
                _picks.Add(button);
            }
            _pickNames.Clear();
            for (int i = 0; i < _picks.Count; i++)
            {
                UiNodes.Show(_picks[i], i < rows);
                if (i < rows)
                {
                    _pickNames.Add(names[i]);
                    UiNodes.SetText(_picks[i].GetComponentInChildren<TMP_Text>(true), names[i]);
                    // The portrait before the name: whose name it is.
                    var face = _picks[i].transform.Find("Avatar")?.GetComponent<AvatarImage>();
                    if (face != null) face.Show(AvatarId.Account(names[i]), null);
                }
            }
            var panelNode = (RectTransform)_pickTemplate.parent;
            // Hides the list panel when there are no names, and marks it for rebuild so its size
            // follows the row count.
            panelNode.gameObject.SetActive(rows > 0);
            LayoutRebuilder.MarkLayoutForRebuild(panelNode);
        }

        public IReadOnlyList<Button> KnownNameButtons => _picks;
        public bool NameHeld => _heldName != null;

        void ClearHeld()
        {
            _heldName = null;
            UiNodes.Set(_nameHeld, "");
            UiNodes.Show(_nameAnyway, false);
        }

        public void SubmitName(string raw)
        {
            if (_nameInput != null) _nameInput.text = raw;
            SubmitName();
        }

        public string NameError => _nameError != null && _nameError.gameObject.activeSelf ? _nameError.text : null;
        public string NameText => _nameInput != null ? _nameInput.text : null;

        void SubmitName()
        {
            // On failure, shows the localized problem and stops. On success, the field is
            // overwritten with the normalized form.
            if (!PlayerNames.TryNormalize(_nameInput != null ? _nameInput.text : "", out string name, out var problem))
            {
                UiNodes.Set(_nameError, NameErrorText(problem));
                return;
            }
            if (_nameInput != null) _nameInput.text = name;
            // A code is read only while the code row is visible. A non-empty code that
            // TransferCodes cannot normalize stops submission with the code_format error.
            var code = CodeShown && _codeInput != null ? _codeInput.text.Trim() : "";
            if (code.Length > 0 && ALLATRO.Sim.Transport.TransferCodes.Normalize(code) == null)
            {
                UiNodes.Set(_nameError, NameErrorText("code_format"));
                return;
            }
            UiNodes.Set(_nameError, "");
            // A name held elsewhere is not finished here. It is stored, explained, and left for
            // Anyway or SignInAnyway to confirm.
            if (Profiles.HeldElsewhere(name)) { _heldName = name; UiNodes.Set(_nameHeld, Locale.L("name.held", name)); UiNodes.Show(_nameAnyway, true); return; }
            FinishName(name);
        }

        /// <summary>
        /// Returning '\0' drops the character. The error stays visible until a later submit clears
        /// or replaces it.
        /// </summary>
        char RefuseNameChar(string text, int index, char c)
        {
            if (PlayerNames.IsAllowed(c)) return c;
            UiNodes.Set(_nameError, NameErrorText("bad_char"));
            return '\0';
        }

        /// <summary>
        /// Stores the code text as typed, or null when the row is hidden. It then clears the lock
        /// and hides the row before handing the name to the done callback, so that callback sees
        /// the cleaned-up state.
        /// </summary>
        void FinishName(string name)
        {
            ClearHeld();
            AccountKeyStore.SetTransferCode(name, CodeShown && _codeInput != null ? _codeInput.text : null);
            AccountKeyStore.ClearLocked();
            UiNodes.Show(_codeRow, false);
            _nameDone?.Invoke(name);
        }

        public void SignInAnyway() { if (_heldName != null) FinishName(_heldName); }

        public static string NameErrorText(string code)
            => Locale.LOr("name.error." + code, Locale.L("name.error.other", code));

        // ----- Settings -----

        public void OpenSettings(bool inWorld, System.Action closed)
        {
            _settingsClosed = closed;
            UiNodes.Set(_settingsNote, inWorld ? Locale.L("settings.world_note") : "");
            // SetValueWithoutNotify seeds the sliders without firing OnChange, so opening settings
            // writes nothing back to GameSettings.
            if (_music != null) _music.SetValueWithoutNotify(GameSettings.MusicVolume);
            if (_sfx != null) _sfx.SetValueWithoutNotify(GameSettings.SfxVolume);
            _resolutions.Clear();
            foreach (var r in Screen.resolutions)
            {
                var v = new Vector2Int(r.width, r.height);
                if (!_resolutions.Contains(v)) _resolutions.Add(v);
            }
            Show(SettingsScreen);
        }

        public void CloseSettings()
        {
            // The callback is cleared before it is invoked. A callback that reopens settings
            // therefore keeps its new callback instead of having it wiped afterwards.
            var callback = _settingsClosed;
            _settingsClosed = null;
            if (callback != null) callback();
            else Show(null);
        }

        void RefreshSettings()
        {
            UiNodes.SetText(_musicValue, Mathf.RoundToInt(GameSettings.MusicVolume * 100f) + "%");
            UiNodes.SetText(_sfxValue, Mathf.RoundToInt(GameSettings.SfxVolume * 100f) + "%");
            UiNodes.SetText(_mute != null ? _mute.GetComponentInChildren<TMP_Text>(true) : null, Locale.L(GameSettings.Muted ? "common.on" : "common.off"));
            UiNodes.SetChoice(_mute, GameSettings.Muted);
            UiNodes.SetChoice(_zh, Locale.Current == "zh");
            UiNodes.SetChoice(_en, Locale.Current == "en");
            UiNodes.SetChoice(_effectsFull, !GameSettings.SimpleEffects);
            UiNodes.SetChoice(_effectsSimple, GameSettings.SimpleEffects);
            // Any mode other than Windowed counts as full screen for both the label and
            // ToggleFullScreen.
            bool full = Screen.fullScreenMode != FullScreenMode.Windowed;
            UiNodes.SetText(_display != null ? _display.GetComponentInChildren<TMP_Text>(true) : null, Locale.L(full ? "settings.fullscreen" : "settings.windowed"));
            UiNodes.SetText(_resValue, Screen.width + " x " + Screen.height);
            UiNodes.Set(_settingsVersion, Locale.L("settings.version", Application.version, 14));
        }

        /// <summary>
        /// Leaving full screen gives a window three quarters of the current size, but at least
        /// 960×540. For example, 1920×1080 becomes 1440×810, and 1280×720 becomes 960×540. Entering
        /// full screen uses the current native resolution in FullScreenWindow mode.
        /// </summary>
        static void ToggleFullScreen()
        {
            if (Screen.fullScreenMode != FullScreenMode.Windowed)
            {
                Screen.SetResolution(Mathf.Max(960, Screen.width * 3 / 4), Mathf.Max(540, Screen.height * 3 / 4), FullScreenMode.Windowed);
                return;
            }
            var native = Screen.currentResolution;
            Screen.SetResolution(native.width, native.height, FullScreenMode.FullScreenWindow);
        }

        /// <summary>
        /// Does nothing when no resolutions were gathered, for example before OpenSettings has run.
        /// </summary>
        void StepResolution(int step)
        {
            if (_resolutions.Count == 0) return;
            int at = _resolutions.IndexOf(new Vector2Int(Screen.width, Screen.height));
            // If the current size is not in the list, Next jumps to the first entry and Prev to
            // the last. Otherwise the index is clamped, so with 3 entries, Next at index 2 stays
            // at 2.
            at = at < 0 ? (step > 0 ? 0 : _resolutions.Count - 1) : Mathf.Clamp(at + step, 0, _resolutions.Count - 1);
            var r = _resolutions[at];
            Screen.SetResolution(r.x, r.y, Screen.fullScreenMode);
        }

        // ----- Help -----

        // The section matching where you opened Help from goes first.
        public enum HelpScene { Lobby, World, Practice, Workshop, WorkshopDetail, Maps, Room }
        /// <summary>
        /// Held help has no close button and no backdrop, and it is closed only through CloseHelp,
        /// Escape, or Show to another screen.
        /// </summary>
        public void OpenHelp(HelpScene scene, System.Action closed, bool held = false,
            System.Func<string> debug = null)
        {
            _helpClosed = closed;
            HelpHeld = held;
            HelpShownFor = scene;
            _helpDebugText = DebugTools.On ? debug : null;
            // The Debug section is visible only when a debug source was kept. Every other section
            // follows HelpShows for the scene.
            foreach (var kv in _helpSections)
                UiNodes.Show(kv.Value, kv.Key == "Debug" ? _helpDebugText != null : HelpShows(scene, kv.Key));
            // Puts the scene's own section on top: "Practice" (the same string as PracticeScreen)
            // for Practice, "Match" for any other non-lobby scene. The Lobby scene, or a missing
            // section, puts Rules first instead.
            if (scene != HelpScene.Lobby
                && _helpSections.TryGetValue(scene == HelpScene.Practice ? PracticeScreen : "Match", out var front))
                front.transform.SetAsFirstSibling();       // your section first, above Rules
            else if (_helpSections.TryGetValue("Rules", out var rules))
                rules.transform.SetAsFirstSibling();
            if (_helpSections.TryGetValue("Debug", out var debugSection))
                debugSection.transform.SetAsLastSibling();  // the one free extra, on top
            if (_helpDebugText != null) UiNodes.Set(_helpDebug, _helpDebugText());
            UiNodes.Show(_helpClose, !held);
            Show(HelpScreen, !held);
            FitHelp();
        }

        /// <summary>
        /// Maps each scene to the sections it shows. A scene not listed shows none.
        /// </summary>
        static bool HelpShows(HelpScene scene, string section)
        {
            switch (scene)
            {
            case HelpScene.Lobby:
            case HelpScene.World:
                return section == "Rules" || section == "Match";
            case HelpScene.Practice:
                return section == "Rules" || section == "Practice";
            case HelpScene.Workshop:
                return section == "Workshop";
            case HelpScene.WorkshopDetail:
                return section == "Workshop" || section == "Detail";
            case HelpScene.Maps:
                return section == "Map";
            case HelpScene.Room:
                return section == "Room";
            }
            return false;
        }

        /// <summary>
        /// Forces an immediate rebuild so the preferred height reflects the sections just toggled.
        /// The box height is the content height capped at _helpMaxHeight and never below minHeight,
        /// and a normalized position of 1 scrolls to the top.
        /// </summary>
        void FitHelp()
        {
            if (_helpContent == null || _helpScroll == null) return;
            LayoutRebuilder.ForceRebuildLayoutImmediate(_helpContent);
            float want = Mathf.Min(_helpMaxHeight, LayoutUtility.GetPreferredHeight(_helpContent));
            _helpScroll.preferredHeight = Mathf.Max(_helpScroll.minHeight, want);
            if (_helpScrollRect != null) _helpScrollRect.verticalNormalizedPosition = 1f;
        }

        public void CloseHelp()
        {
            GameSettings.HelpSeen = true;   // the nudge (if any) is gone for good
            HelpHeld = false;
            // Takes and clears the callback before invoking it, as CloseSettings does, and drops
            // the debug source so Refresh stops polling it.
            var callback = _helpClosed;
            _helpClosed = null;
            _helpDebugText = null;
            if (callback != null) callback();
            else Show(null);
        }

        // ----- Confirmation -----

        public void Ask(string title, string body, string yes, string no, string cancel, System.Action<int> answer)
        {
            // The stored callback replaces any earlier unanswered one, which then never fires.
            _answer = answer;
            UiNodes.Set(_confirmTitle, title);
            UiNodes.Set(_confirmBody, body);
            SetLabel(_yes, yes);
            SetLabel(_no, no);
            SetLabel(_cancel, cancel);
            Show(ConfirmScreen);
        }

        /// <summary>
        /// Escape answers with 2. With no callback stored, answering just hides the menus.
        /// </summary>
        public void Answer(int choice)
        {
            var callback = _answer;
            _answer = null;
            if (callback != null) callback(choice);
            else Show(null);
        }

        /// <summary>
        /// An empty or null label hides the button. For example, Ask with an empty cancel label
        /// shows a two-button dialog.
        /// </summary>
        static void SetLabel(Button b, string label)
        {
            if (b == null) return;
            UiNodes.Show(b, !string.IsNullOrEmpty(label));
            UiNodes.SetText(b.GetComponentInChildren<TMP_Text>(true), label);
        }

        // ----- Transfer code page -----

        public void ShowTransfer(string name, string code)
        {
            UiNodes.Set(_transferBody, Locale.L("transfer.body", name));
            UiNodes.Set(_transferCode, ALLATRO.Sim.Transport.TransferCodes.Format(code));
            Show(TransferScreen);
        }

        public void SetTransferLeft(int seconds)
        {
            // For example, 125 seconds gives 2 and "05". Zero or negative seconds switch the text
            // to the expired message.
            UiNodes.Set(_transferLeft, seconds > 0
                ? Locale.L("transfer.left", seconds / 60, (seconds % 60).ToString("00", System.Globalization.CultureInfo.InvariantCulture))
                : Locale.L("transfer.expired"));
            // The digits go DIM the instant the clock runs out, so everything
            // that reads the screen - humans glancing at it AND the verification
            // tests - sees the code stop being current rather than having to
            // take the time on faith
            if (_transferCode != null) _transferCode.color = seconds > 0 ? UiNodes.TitleGold : UiNodes.HintColor;
        }

        public string TransferCodeText => _transferCode != null ? _transferCode.text : null;
        public string TransferLeftText => _transferLeft != null ? _transferLeft.text : null;

        // "Go back" anywhere in the game: Esc closes the dialog you are in,
        // never the thing behind it nor a neighbouring menu's.
        public bool Escape()
        {
            // Returns true when a dialog took the key. Other screens, and no screen at all, return
            // false for the caller to handle. On the Name screen it returns true even when there
            // is no cancel callback.
            switch (Current)
            {
                case SettingsScreen: CloseSettings(); return true;
                case HelpScreen: CloseHelp(); return true;
                case ConfirmScreen: Answer(2); return true;   // "No, go back"
                case NameScreen: _nameCancel?.Invoke(); return true;
            }
            return false;
        }

        /// <summary>
        /// Destroys the prefab instance. Fields still referring to its nodes then refer to
        /// destroyed objects.
        /// </summary>
        public void Dispose()
        {
            if (_root != null) Object.Destroy(_root);
        }

        public static MenuBinder Create(Transform parent)
        {
            // Returns null, with a warning, when the visual library or its menu prefab is missing.
            // Callers must check for null before use.
            var lib = VisualLibrary.LoadOrNull();
            var prefab = lib != null ? lib.MenuPanel : null;
            if (prefab == null) { Debug.LogWarning("[G2] No menu prefab in VisualLibrary.MenuPanel (G2/Setup/Build UI Panels)"); return null; }
            var root = Object.Instantiate(prefab, parent, false);
            root.name = "Menus";
            return new MenuBinder(root);
        }
    }
}
