using ALLATRO.Game.Dye;
using ALLATRO.Sim;
using ALLATRO.Sim.Transport;
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>
    /// The title scene: the player's body on a rotating turntable, the soundtrack, and
    /// the main menu. The Room phase reuses the same scene through <see cref="IStage"/>.
    /// </summary>
    public sealed partial class TitleController : MonoBehaviour
    {
        /// <summary>What the Room does in place of the title's own routing while it is attached.</summary>
        public interface IStage
        {
            /// <summary>No name yet — the name panel is opening.</summary>
            void Naming();
            /// <summary>First visit: the workshop opens before anything else.</summary>
            void FirstVisit(WorkshopExit exit);
            void OpenWorkshop(WorkshopExit exit, bool first);
            void Menu();
            void EnterWorld();
        }

        private enum Want
        {
            None,
            Social,
            Showcase,
        }

        [Tooltip("Degrees per second.")]
        public float SpinSpeed = 18f;

        /// <summary>The spun model.</summary>
        public GameObject Body => _body;

        private GameObject _body;
        private MusicPlayer _music;
        private MenuBinder _menu;

        /// <summary>The Room attaches itself here so <see cref="ShowMenu"/> and the play
        /// entries hand the control over to it.</summary>
        public IStage Stage;

        /// <summary>The Room has its own controls while it owns them.</summary>
        public bool Suspended;
        public Camera Cam;
        public Transform Turntable;

        /// <summary>The menu, so the Room phase — which reuses this scene's UI — can
        /// drive the same panels.</summary>
        public MenuBinder Menu => _menu;

        private MatchClient _social;
        private bool _socialLeaving;
        private Want _want;
        private SocialController _socialController;
        private SocialBinder _socialPanel;
        private ShowcaseController _showcaseController;
        private ShowcaseBinder _showcasePanel;
        private bool _showcaseFromSocial;
        private const float RelinkSeconds = 3f;
        private int _showcaseClosedFrame = -1;
        private float _relinkAt = -1f;

        /// <summary>
        /// The connection behind Leaderboards, Friends and the showcase, or null while none
        /// of them is open.
        /// </summary>
        public MatchClient SocialClient => _social;

        /// <summary>The friends and leaderboards panel while it is open, null otherwise.</summary>
        public SocialBinder SocialPanel => _socialPanel;

        /// <summary>The showcase while it is open, null otherwise.</summary>
        public ShowcaseBinder ShowcasePanel => _showcasePanel;

        /// <summary>True while the showcase is open, and on the frame it closed.</summary>
        public bool ShowcaseOpen => _showcasePanel != null || _showcaseClosedFrame == Time.frameCount;

        private void Start()
        {
            Application.runInBackground = true;
            LaunchIntent.MarkTitle();
            GameSettings.Apply();
            bool heldElsewhere = GameSettings.HasName && Profiles.HeldElsewhere(GameSettings.PlayerName);
            if (GameSettings.HasName && !heldElsewhere) Profiles.Activate(GameSettings.PlayerName);
            SpawnBody();
            _music = MusicPlayer.Create(transform);
            _music.Play("lobby");
            _menu = MenuBinder.Create(transform);
            if (_menu == null) return;

            UiNodes.OnClick(_menu.TitleWorld, EnterWorld);
            UiNodes.OnClick(_menu.TitlePractice, OpenPractice);
            UiNodes.OnClick(_menu.TitleWorkshop, () => OpenWorkshop(WorkshopExit.Title, false));
            UiNodes.OnClick(_menu.TitleRoom, EnterRoom);
            UiNodes.OnClick(_menu.TitleShowcase, () => OpenShowcase(WorkKind.Draletro));
            UiNodes.OnClick(_menu.TitleMyPanel, () =>
            {
                if (GameSettings.HasName) OpenShowcase(WorkKind.Draletro, GameSettings.PlayerName, false);
            });
            UiNodes.OnClick(_menu.TitleSocial, OpenSocial);
            UiNodes.OnClick(_menu.ConnectingCancel, () =>
            {
                if (_transfer != null) { CloseTransfer(); return; }
                CloseSocial();
            });
            UiNodes.OnClick(_menu.FailedRetry, () =>
            {
                if (_retryTransfer) { OpenTransfer(); return; }
                StartSocial();
            });
            UiNodes.OnClick(_menu.FailedBack, () =>
            {
                if (_retryTransfer) { CloseTransfer(); return; }
                CloseSocial();
            });
            UiNodes.OnClick(_menu.NameTransfer, OpenTransfer);
            UiNodes.OnClick(_menu.TransferAgain, OpenTransfer);
            UiNodes.OnClick(_menu.TransferBack, CloseTransfer);
            UiNodes.OnClick(_menu.TitleSettings, OpenSettings);
            UiNodes.OnClick(_menu.TitleHelp, () => _menu.OpenHelp(MenuBinder.HelpScene.Lobby, ShowMenu, false, null));
            UiNodes.OnClick(_menu.TitleQuit, LaunchIntent.Quit);
            UiNodes.OnClick(_menu.TitleSwitch, () => SwitchAccount(ShowMenu));
            UiNodes.OnClick(_menu.PracticeBack, ShowMenu);
            _menu.SetLevels(MenuBinder.PracticeLabels(GameBootstrap.LoadWorldConfig()), LaunchIntent.Practice);

            string nameProblem = LaunchIntent.NameProblem;
            bool renameRequested = LaunchIntent.RenameRequested;
            LaunchIntent.ClearNameRequest();
            bool workshopRequested = LaunchIntent.TakeWorkshopRequest();

            // The world refused the name: ask for another, then go straight back in.
            if (nameProblem != null)
            {
                _menu.OpenName(nameProblem, name =>
                {
                    UseName(name);
                    EnterWorld();
                }, ShowMenu);
                return;
            }
            if (renameRequested)
            {
                SwitchAccount(ShowMenu);
                return;
            }
            if (workshopRequested && Stage != null && GameSettings.HasName && !heldElsewhere)
            {
                Stage.OpenWorkshop(LaunchIntent.Workshop, LaunchIntent.FirstWorkshop);
                return;
            }
            if (!GameSettings.HasName)
            {
                Stage?.Naming();
                _menu.OpenName(null, FirstName, null);
                return;
            }
            // The saved name is held by another profile: sign in through the name panel.
            if (heldElsewhere)
            {
                _menu.OpenName(null, Switched, null);
                _menu.SubmitName(GameSettings.PlayerName);
                return;
            }
            ShowMenu();
        }

        /// <summary>
        /// The lobby link, started when there is none yet. Null while there is no name.
        /// </summary>
        public MatchClient LobbyLink()
        {
            if (!GameSettings.HasName) return null;             // naming is the deliberate gate — no speculative connection
            if (_social == null) StartLink();
            return _social;
        }

        public void OpenSocial()
        {
            if (!GameSettings.HasName)
            {
                // No name, no account to ask a lobby about: put one in first, then come
                // back here.
                _menu.OpenName(null, name =>
                {
                    UseName(name);
                    OpenSocial();
                }, ShowMenu);
                return;
            }
            _want = Want.Social;
            if (_social == null) StartLink();
            if (_social.InLobby) ShowSocialPanel();
            else _menu.ShowConnecting(ConnectingDetail, Locale.L("social.connecting"));
        }

        private void StartSocial()
        {
            DropSocialLink();
            OpenSocial();
        }

        private void StartLink()
        {
            _social?.Dispose();
            _social = new MatchClient(new WebSocketTransport(ServerConfig.Url), 3);
            _social.Body = BodyArchetypes.Sanitize(DyeStore.LocalBody);
            _socialLeaving = false;
            _relinkAt = -1f;
            AccountKeyStore.Prepare(_social, GameSettings.PlayerName, ServerConfig.Url);
            _social.Connect(GameSettings.PlayerName);
        }

        /// <summary>The detail line under the connecting spinner — none.</summary>
        private string ConnectingDetail => null;

        private void ShowSocialPanel()
        {
            // Hide the panels first, then build the social panel: the leaderboard page in,
            // a tap on a name straight onto that player's showcase.
            _menu.Show(null, true);
            _socialController = new SocialController(() => _social);
            _socialPanel = SocialBinder.Create(transform, _socialController);
            if (_socialPanel == null) { CloseSocial(); return; }   // panel assets not built — quiet back
            _socialPanel.Back = CloseSocial;
            _socialPanel.NameClicked = name =>
            {
                // Swap the social panel for the showcase; its close comes back here.
                CloseSocialPanel();
                OpenShowcase(WorkKind.Draletro, name, fromSocial: true);
            };
            _socialController.Open(SocialController.Page.Board);
        }

        private void CloseSocialPanel()
        {
            _socialPanel?.Dispose();
            _socialPanel = null;
            _socialController = null;
        }

        public void CloseSocial()
        {
            _want = Want.None;
            CloseSocialPanel();
            if (!Suspended) DropLink();     // the Room keeps the link while it owns the scene
            ShowMenu();
        }

        /// <summary>
        /// The showcase, opened on its home page for the given kind.
        /// </summary>
        public void OpenShowcase(WorkKind kind) => OpenShowcase(kind, null, false);

        // fromSocial: the panel was reached through Social and closes back to it.
        private void OpenShowcase(WorkKind kind, string author, bool fromSocial)
        {
            if (!GameSettings.HasName)
            {
                _menu.OpenName(null, name =>
                {
                    UseName(name);
                    OpenShowcase(kind, author, fromSocial);
                }, ShowMenu);
                return;
            }
            _want = Want.Showcase;
            _showcaseFromSocial = fromSocial;
            if (_social == null) StartLink();              // shared link: Social also uses it
            if (_showcasePanel == null)
            {
                _showcaseController = new ShowcaseController(() => _social);
                _showcasePanel = ShowcaseBinder.Create(transform, _showcaseController);
                if (_showcasePanel == null) { _showcaseController = null; _want = Want.None; return; }
                _showcaseController.Closed = CloseShowcase;
            }
            // The title's own panels make way; CloseShowcase is what puts them back.
            if (!Suspended) _menu.Show(null, true);
            if (author != null) _showcaseController.OpenAuthorDirect(author);
            else _showcaseController.OpenHome(kind);
        }

        /// <summary>
        /// Tears the showcase down and remembers the frame it closed on.
        /// </summary>
        private void CloseShowcasePanel()
        {
            if (_showcasePanel != null) _showcaseClosedFrame = Time.frameCount;
            _showcasePanel?.Destroy();
            _showcasePanel = null;
            _showcaseController = null;
        }

        private void CloseShowcase()
        {
            bool fromSocial = _showcaseFromSocial;
            _showcaseFromSocial = false;
            CloseShowcasePanel();
            _want = Want.None;
            if (fromSocial) { OpenSocial(); return; }
            if (Suspended) return;
            DropLink();
            ShowMenu();
        }

        /// <summary>The Room is entering: let go of the shared link.</summary>
        public void ReleaseSocialLink() => DropSocialLink();

        private void DropSocialLink()
        {
            _want = Want.None;
            CloseSocialPanel();
            CloseShowcasePanel();
            DropLink();
        }

        private void DropLink()
        {
            _social?.Dispose();
            _social = null;
            _relinkAt = -1f;
        }

        private void UpdateLink()
        {
            if (_social == null)
            {
                // The showcase asked for a relink and the wait is over.
                if (_want == Want.Showcase && _relinkAt >= 0f && Time.unscaledTime >= _relinkAt)
                    StartLink();
            }
            else
            {
                _social.Pump();
                if (_social.InPlay)
                {
                    // The link was put into play: it has to give the seat back and return
                    // to the lobby.
                    if (!_socialLeaving)
                    {
                        _socialLeaving = true;
                        Debug.Log("[G2] Lobby link: took over a seat — back to the lobby");
                        _social.LeaveToMenu();
                    }
                }
                else
                {
                    var state = _social.Transport.State;
                    if (state == TransportState.Closed || state == TransportState.Rejected)
                    {
                        LinkEnded(_social.Transport.CloseReason);
                        return;
                    }
                    if (_want == Want.Social && _socialPanel == null)
                    {
                        if (_social.InLobby) ShowSocialPanel();
                        else if (_menu.Current == "Connecting")
                            _menu.ShowConnecting(ConnectingDetail, Locale.L("social.connecting"));
                    }
                }
            }
            _socialPanel?.Apply();
            _showcasePanel?.Apply();
        }

        private void LinkEnded(string reason)
        {
            reason ??= "";
            if (_want == Want.Social)
            {
                SocialFailed(reason);
                return;
            }
            Debug.Log($"[G2] Lobby link ended: {reason}");
            DropLink();
            if (_want != Want.Showcase || _showcaseController == null) return;
            // Kicked, a rejected name or a version mismatch close the showcase and go
            // through the same refusal pages as Social; anything else retries after a wait.
            if (reason == "kicked:elsewhere" || PlayerNames.TryParseReject(reason, out _)
                || reason.Contains("protocol version"))
            {
                CloseShowcasePanel();
                _want = Want.None;
                if (!Suspended) SocialFailed(reason);
                return;
            }
            _showcaseController.SetNote(Locale.L("showcase.link_lost"), true);
            _relinkAt = Time.unscaledTime + RelinkSeconds;
        }

        private void SocialFailed(string reason)
        {
            reason ??= "";
            Debug.Log($"[G2] Leaderboards and friends: the link ended: {reason}");
            DropSocialLink();
            if (reason == "kicked:elsewhere") { SignedInElsewhere(); return; }
            // The server would not take the name: the name panel comes back with the
            // reason, then Social opens again with the new name.
            if (PlayerNames.TryParseReject(reason, out string reject))
                _menu.OpenName(AccountKeyStore.RejectText(reject, GameSettings.PlayerName), name =>
                {
                    UseName(name);
                    OpenSocial();
                }, ShowMenu);
            else if (reason.Contains("already in the world"))
                _menu.OpenName(MenuBinder.NameErrorText("in_use"), name =>
                {
                    UseName(name);
                    OpenSocial();
                }, ShowMenu);
            else if (reason.Contains("protocol version"))
                _menu.ShowFailed(Locale.L("connect.version_title"), Locale.L("connect.version_detail"), canRetry: false);
            else
                _menu.ShowFailed(Locale.L("connect.failed_title"), Locale.L("connect.failed_detail"));
        }

        /// <summary>True while the signed-in-elsewhere question is waiting for an answer.</summary>
        public bool Kicked { get; private set; }

        private void SignedInElsewhere()
        {
            Kicked = true;
            _menu.Ask(Locale.L("kicked.title"),
                Locale.L("kicked.body", GameSettings.PlayerName),
                Locale.L("kicked.again"), Locale.L("kicked.switch"), Locale.L("kicked.quit"),
                choice =>
                {
                    Kicked = false;
                    if (choice == 0) OpenSocial();
                    else if (choice == 1) SwitchAccount(ShowMenu);
                    else LaunchIntent.Quit();
                });
        }

        /// <summary>
        /// Other player — the account switcher: drops the lobby link and opens the name
        /// panel; <paramref name="back"/> runs when it is cancelled.
        /// </summary>
        public void SwitchAccount(System.Action back)
        {
            DropSocialLink();
            _menu.OpenName(null, Switched, back);
        }

        /// <summary>An account with no body of its own yet goes to the workshop first,
        /// same as a first visit.</summary>
        private void Switched(string name)
        {
            UseName(name);
            if (!DyeStore.HasLocal) { FirstVisit(WorkshopExit.Title); return; }
            ShowMenu();
        }

        /// <summary>Remembers the name and redraws the spinning display.</summary>
        private void UseName(string name)
        {
            GameSettings.PlayerName = name;
            RespawnBody();
        }

        /// <summary>Destroys and re-spawns the display so it picks up body and colours
        /// again. The plain form shows the bare default body — no dye, no outfit.</summary>
        public void RespawnBody() => RespawnBody(false);

        public void RespawnBody(bool plain)
        {
            if (_body != null) Destroy(_body);
            _body = null;
            SpawnBody(plain);
        }

        /// <summary>Put the main menu back (from Practice or Help).</summary>
        public void ShowMenu()
        {
            _menu.Show("Title", false);
            Stage?.Menu();     // back to the Room's menu, if this came from there
        }

        /// <summary>Save the first name; with no body yet the workshop opens first, on its
        /// way to the world.</summary>
        private void FirstName(string name)
        {
            UseName(name);
            if (!DyeStore.HasLocal) { FirstVisit(WorkshopExit.World); return; }
            ShowMenu();
        }

        /// <summary>Through the Room when it is attached, otherwise through a scene load.</summary>
        private void FirstVisit(WorkshopExit exit)
        {
            if (Stage != null) Stage.FirstVisit(exit);
            else LaunchIntent.OpenWorkshop(exit, first: true);
        }

        private void OpenWorkshop(WorkshopExit exit, bool first)
        {
            if (Stage != null) Stage.OpenWorkshop(exit, first);
            else LaunchIntent.OpenWorkshop(exit, first);
        }

        public void EnterWorld()
        {
            if (!GameSettings.HasName) { _menu.OpenName(null, FirstName, ShowMenu); return; }
            if (!DyeStore.HasLocal) { FirstVisit(WorkshopExit.World); return; }
            if (Stage != null) Stage.EnterWorld();
            else LaunchIntent.EnterWorld();
        }

        /// <summary>Leaves the title for the Room, after naming and the first workshop if needed.</summary>
        public void EnterRoom()
        {
            if (!GameSettings.HasName) { _menu.OpenName(null, FirstName, ShowMenu); return; }
            if (!DyeStore.HasLocal) { FirstVisit(WorkshopExit.Title); return; }
            // The lobby connection lets go of its seat first, so the Room's own link takes
            // a seat that is free.
            DropSocialLink();
            LaunchIntent.EnterRoom();
        }

        private void OpenPractice()
        {
            _menu.SetLevels(MenuBinder.PracticeLabels(GameBootstrap.LoadWorldConfig()), LaunchIntent.Practice);   // in the language now chosen
            _menu.Show("Practice");
        }

        private void Update()
        {
            if (_music != null)
            {
                _music.Volume = GameSettings.MusicVolume;
                _music.Muted = GameSettings.Muted;
            }
            if (_menu == null) return;
            UpdateLink();
            // The showcase's own Escape wins over anything else this scene's Escape would do.
            if (_showcasePanel != null && !Kicked && LocalInput.PressedAlways(UnityEngine.InputSystem.Key.Escape))
            {
                _showcasePanel.Escape();
                return;
            }
            if (Suspended) return;
            if (Turntable != null)
                Turntable.Rotate(0f, SpinSpeed * Time.deltaTime, 0f, Space.World);

            _menu.Refresh();
            UpdateTransfer();

            // M mutes the soundtrack, except while the name box or the social panel is open.
            bool nameOpen = _menu.Current == "Name" || _socialPanel != null;
            if (LocalInput.PressedAlways(UnityEngine.InputSystem.Key.M) && !nameOpen)
                GameSettings.Muted = !GameSettings.Muted;

            // Escape backs out of whichever menu panel is open.
            if (!LocalInput.PressedAlways(UnityEngine.InputSystem.Key.Escape) || Kicked) return;
            if (_socialPanel != null) { _socialPanel.Escape(); return; }
            if (_menu.Current == "Transfer" || _transfer != null || (_retryTransfer && _menu.Current == "Failed")) { CloseTransfer(); return; }
            // Waiting on or failed at the social link: Escape backs out of Social.
            if (_social != null && _want == Want.Social && (_menu.Current == "Connecting" || _menu.Current == "Failed")) { CloseSocial(); return; }
            if (_menu.Current == "Failed") { ShowMenu(); return; }
            if (_menu.Escape()) return;                   // a sub-panel takes the key
            if (_menu.Current == "Practice") ShowMenu();
        }
    }
}
