using System;
using System.Collections.Generic;
using System.Globalization;
using ALLATRO.Sim;
using ALLATRO.Sim.Transport;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ALLATRO.Game
{
    /// <summary>
    /// The HUD as a prefab: the whole screen is one object with named children,
    /// instantiated once with the Canvas inside it. A designer resizes or
    /// reanchors any piece in the prefab; this script fills in the text,
    /// shows or hides, and clones only the seat chip template.
    /// </summary>
    public sealed class HudBinder
    {
        private readonly GameObject _root;
        private readonly Canvas _canvas;
        private readonly TMP_Text _board;
        private readonly TMP_Text _clock;
        private readonly TMP_Text _bombs;
        private readonly TMP_Text _traps;
        private readonly TMP_Text _bag;
        private readonly TMP_Text _library;
        private readonly TMP_Text _big;
        private readonly TMP_Text _sub;
        private readonly TMP_Text _bannerTitle;
        private readonly TMP_Text _bannerNote;
        private readonly TMP_Text _sync;
        private readonly TMP_Text _hoverLine;
        private readonly TMP_Text _bombIcon;
        private readonly TMP_Text _edgeArrow;
        private readonly TMP_Text _edgeValue;
        private readonly TMP_Text _markLock;
        private readonly TMP_Text _markValue;
        private readonly Image _card;
        private readonly Image _shapeIcon;
        private readonly Image _stateBar;
        private readonly AvatarImage _winner;
        private LitMotion.MotionHandle _digitPunch;
        private LitMotion.MotionHandle _bombPunch;
        private readonly RectTransform _top;
        private readonly RectTransform _bottom;
        private readonly RectTransform _status;
        private readonly RectTransform _left;
        private readonly RectTransform _right;
        private readonly RectTransform _banner;
        private readonly RectTransform _centre;
        private readonly RectTransform _libraryRow;
        private readonly RectTransform _centreEdge;
        private readonly RectTransform _centreMark;
        private readonly GameObject _seatTemplate;
        private readonly Transform _seatsParent;
        private readonly Color _syncColor;
        private string _shapeShown;
        private float _bombFlashUntil;
        private const float BombFlashSeconds = 0.6f;
        private const float EdgeMargin = 96f;
        private readonly UiNodes.KeyLabels _keyLabels;

        public GameObject Root { get { return _root; } }
        public IReadOnlyList<string> MissingNodes { get; }

        /// <summary>
        /// Instantiate the HUD prefab under `parent` (a Presentation root, so
        /// Scene.Reset tears it down between games). Returns null when no
        /// prefab is assigned.
        /// </summary>
        public static HudBinder Create(GameObject prefab, Transform parent)
        {
            if (prefab == null) return null;
            var go = UnityEngine.Object.Instantiate(prefab, parent, false);
            go.name = "Hud";
            return new HudBinder(go);
        }

        // The one fixed panel is never rebuilt; only the seat row is a
        // template, cloned while the row has fewer chips than players.
        private readonly List<GameObject> _seatChips = new List<GameObject>();
        // Pooled backing list for Apply's seat row, reused every call.
        private readonly List<HudModel.SeatRow> _others = new List<HudModel.SeatRow>();
        private int _lastBombs = -1;

        private HudBinder(GameObject root)
        {
            _root = root;
            _canvas = root.GetComponentInChildren<Canvas>(true);
            var cr = _canvas != null ? _canvas.transform : root.transform;
            var f = new UiNodes.Finder(cr, "Hud.prefab");
            _card = f.Image("Top/Card");
            _board = f.Text("Top/Lines/Board");
            _clock = f.Text("Top/Lines/Clock");
            _bombs = f.Text("Left/Local/Bombs/Value");
            _traps = f.Text("Left/Local/Traps/Value");
            _bag = f.Text("Left/Local/Bag/Value");
            _shapeIcon = f.Image("Left/Local/Shape/Icon");
            _stateBar = f.Image("Left/Local/StateBar");
            _bombIcon = f.Text("Left/Local/Bombs/Icon");
            _hoverLine = f.Text("Left/Hover");
            // The shape hover reads as its name, not the raw key it maps to.
            var shapeHover = _shapeIcon != null ? _shapeIcon.GetComponent<UiHover>() : null;
            if (shapeHover != null) shapeHover.Name = () => L("hud.name.shape", ShapeLabel(_shapeShown));
            _centreEdge = f.Rect("CentreEdge");
            _edgeArrow = f.Text("CentreEdge/Arrow");
            _edgeValue = f.Text("CentreEdge/Value");
            _centreMark = f.Rect("CentreMark");
            _markLock = f.Text("CentreMark/Lock");
            _markValue = f.Text("CentreMark/Value");
            _libraryRow = f.Rect("Right/Library");
            _library = f.Text("Right/Library/Value");
            _big = f.Text("Centre/Big");
            _sub = f.Text("Centre/Sub");
            _winner = f.Get<AvatarImage>("Centre/Avatar");
            _bannerTitle = f.Text("Banner/Title");
            _bannerNote = f.Text("Banner/Note");
            _sync = f.Text("Status/Sync");
            _top = f.Rect("Top");
            _bottom = f.Rect("Bottom");
            _status = f.Rect("Status");
            _left = f.Rect("Left");
            _right = f.Rect("Right");
            _banner = f.Rect("Banner");
            _centre = f.Rect("Centre");
            _seatsParent = f.Node("Bottom/Seats");
            _seatTemplate = f.Node("Bottom/Seats/SeatChip")?.gameObject;
            f.Report();
            MissingNodes = f.Missing;
            // A missing seat template just shows no chips at all.
            if (_seatTemplate != null) _seatTemplate.SetActive(false);
            _syncColor = _sync != null ? _sync.color : Color.white;
            _keyLabels = new UiNodes.KeyLabels(cr);
        }

        public void SetVisible(bool on)
        {
            if (_root != null && _root.activeSelf != on) _root.SetActive(on);
        }

        private static string L(string key) { return Locale.L(key); }
        private static string L(string key, params object[] args) { return Locale.L(key, args); }

        private static string Secs(float s)
        {
            return s.ToString("0.0", CultureInfo.InvariantCulture);
        }

        public static string ShapeLabel(string shape)
        {
            return string.IsNullOrEmpty(shape) ? "" : Locale.LOr("shape." + shape.ToLowerInvariant(), shape);
        }

        // Own team first, then the other teams by number, then seats with no team.
        private static int TeamOrder(int team, int mine)
        {
            if (team == mine) return 0;
            return team > 0 ? team : 99;
        }

        private static string SeatName(Match m, int seat)
        {
            if (m != null && seat >= 0 && seat < m.Players.Count && !string.IsNullOrEmpty(m.Players[seat].Name))
                return m.Players[seat].Name;
            return "P" + (seat + 1);
        }

        // The short word a chip shows in place of the state dot.
        private static string StateShort(HudModel.SeatRow r, bool world)
        {
            if (!r.Present) return "";
            if (!r.Alive)
                return world ? L("hud.chip_respawn", Secs(r.StateSeconds)) : L("hud.chip_dead");
            if (r.Extracted) return L("hud.chip_out");
            if (r.Stunned) return L("hud.chip_trapped", Secs(r.StateSeconds));
            if (r.Shielded) return L("hud.chip_shield");
            if (r.NoBombs) return L("hud.chip_nobombs");
            if (r.Captured) return L("hud.chip_captured");
            return "";
        }

        private static AvatarId SeatAvatar(HudModel.SeatRow r, MatchClient link)
        {
            ulong look = link != null ? link.LookHashOf(r.Seat) : 0;
            int body = link != null ? (int)link.BodyOf(r.Seat) : -1;
            return AvatarId.Seat(r.Name, look, body);
        }

        public void Apply(HudModel h, MatchView view)
        {
            if (_root == null || h == null) return;
            _keyLabels.Refresh();
            Match m = view != null ? view.Match : null;
            Card card = default;
            UiIconLibrary icons = UiIconLibrary.Shared;

            // The portrait card, looked up by the symbol parsed from the
            // name -- names stay domain text with no markup (CardNames.Display), so a pack
            // can rename a card without losing the picture; null for anything
            // unparseable, like a fallback world's, so that board stays text.
            bool cardKnown = m != null
                && WorldTopology.TryParseBoardName(m.Map.Name, out card, out int cardCopy);
            Sprite cardSprite = cardKnown && icons != null ? icons.CardOf(card) : null;
            if (_card != null)
            {
                if (_card.sprite != cardSprite) _card.sprite = cardSprite;
                UiNodes.Show(_card, cardSprite != null);
            }
            string cardWord = cardKnown ? CardNames.Short(card) : h.BoardName;
            // A fixed board's own label wins outside world mode; otherwise the
            // card picture stands alone, or the card word when there is none.
            string boardLine = h.BoardLabel != null && !h.WorldMode
                ? h.BoardLabel
                : cardSprite != null ? "" : L("hud.board", cardWord);
            // A forced skin is named loudly: it's comparison state, never a
            // quiet default. The Kenney default line stays unlabelled.
            if (!string.IsNullOrEmpty(MapStyles.Override)
                && view != null && view.BoardStyle != null)
                boardLine += (boardLine.Length > 0 ? "   " : "")
                    + L("skin.hud", view.BoardStyle.DisplayName);
            UiNodes.Set(_board, MatchView.SignText(boardLine));
            string clock;
            if (h.WorldMode)
                clock = h.ShuffleInSeconds > 0f
                    ? UiIcons.Sprite("shuffle") + "\u2009" + UiNodes.Clock(h.ShuffleInSeconds)
                    : L("hud.clock_world");
            else
            {
                string ph = h.Phase == MatchPhase.Countdown ? L("hud.phase_ready")
                    : h.Phase == MatchPhase.Playing ? L("hud.phase_playing") : L("hud.phase_ended");
                float limit = h.Phase == MatchPhase.Playing
                    ? h.PhaseSeconds : (m != null ? m.Rules.RoundTime : 0f);
                clock = L("hud.clock_round", h.RoundNumber, ph, UiNodes.Clock(limit));
            }
            UiNodes.Set(_clock, clock);

            HudModel.SeatRow local = null;
            for (int i = 0; i < h.Seats.Count; i++)
                if (h.Seats[i].Seat == h.LocalSeat) { local = h.Seats[i]; break; }
            UiNodes.Show(_left, local != null && local.Present);
            if (local != null && local.Present)
            {
                UiNodes.SetText(_bombs, local.Bombs.ToString(CultureInfo.InvariantCulture));
                if (local.Bombs == 0 && _lastBombs > 0 && local.Alive)
                {
                    _bombFlashUntil = Time.unscaledTime + BombFlashSeconds;
                    // One macro beat on the icon that runs out -- the colour
                    // alone is easy to miss while you're reading the board.
                    if (_bombIcon != null)
                        UiMotion.Punch(_bombIcon.transform, ref _bombPunch);
                }
                _lastBombs = local.Bombs;
                if (_bombIcon != null)
                {
                    var want = Time.unscaledTime < _bombFlashUntil ? UiNodes.Bad : Color.white;
                    if (_bombIcon.color != want) _bombIcon.color = want;
                }
                _shapeShown = local.Shape;
                UiNodes.SetText(_traps, local.Traps.ToString(CultureInfo.InvariantCulture));
                UiNodes.SetText(_bag, local.BagCount.ToString(CultureInfo.InvariantCulture));
                var shape = icons != null ? icons.Shape(local.Shape) : null;
                if (_shapeIcon != null)
                {
                    if (_shapeIcon.sprite != shape) _shapeIcon.sprite = shape;
                    UiNodes.Show(_shapeIcon, shape != null);
                }
                if (_stateBar != null)
                {
                    // Stun time fills the bar out of a 4 s window; the shield
                    // and a respawn in progress show it full.
                    float fill = 0f; bool show = false;
                    if (!local.Alive && local.StateSeconds > 0f) { show = true; fill = 1f; }
                    else if (local.Stunned)
                    { show = true; fill = Mathf.Clamp01(local.StateSeconds / 4f); }
                    else if (local.Shielded)
                    { show = true; fill = 1f; }
                    UiNodes.Show(_stateBar, show);
                    _stateBar.fillAmount = fill;
                    _stateBar.color = local.Stunned
                        ? new Color(1f, 0.45f, 0.3f)
                        : local.Shielded ? new Color(0.5f, 0.85f, 1f)
                        : new Color(0.9f, 0.9f, 0.9f);
                }
            }

            // The pooled hover word (shape icon / bomb / trap / pickup /
            // extraction). Left's own hover always shows regardless of panel
            // visibility -- those words are about the world, not the panel.
            string word = UiHover.Current != null
                && UiHover.Current.transform.IsChildOf(_root.transform)
                ? UiHover.Current.Line : null;
            UiNodes.Set(_hoverLine, word);

            bool restocking = h.WorldMode && h.RestockSeconds > 0f;
            bool showLibrary = h.LibraryCount > 0;
            UiNodes.Show(_libraryRow, showLibrary);
            if (showLibrary)
                UiNodes.SetText(_library, h.LibraryCount.ToString(CultureInfo.InvariantCulture));
            // Right's own liveness keys off the library count it holds.
            UiNodes.Show(_right, showLibrary);
            PlaceCentreEdge(restocking && !h.CentreOnScreen && h.CentreScreenPos != Vector2.zero, h);
            PlaceCentreMark(h);

            // -- The seat strip ---------------------------------------------
            var friends = view != null && view.Client != null ? view.Client.Friends : null;
            _others.Clear();
            HudModel.SeatRow me = null;
            bool teamed = false;
            foreach (var r in h.Seats)
            {
                if (!r.Present) continue;
                teamed |= r.Team > 0;
                if (r.Local && r.Seat == h.LocalSeat) me = r;
                else _others.Add(r);
            }
            int myTeam = me != null ? me.Team : 0;
            // Team partners first, then the other teams, then seats with no
            // team, each group in seat order. No team assigned keeps plain
            // seat order.
            if (teamed)
                _others.Sort((a, b) =>
                {
                    int orderA = TeamOrder(a.Team, myTeam);
                    int orderB = TeamOrder(b.Team, myTeam);
                    return orderA == orderB ? a.Seat.CompareTo(b.Seat) : orderA.CompareTo(orderB);
                });
            if (me != null) _others.Insert(0, me);
            // The strip shows only when there is someone besides you in it:
            // solo practice stays bare.
            UiNodes.Show(_bottom, _others.Count > (me != null ? 1 : 0));

            // Idle chips are clones of the inactive SeatChip template, grown
            // on demand.
            if (_seatTemplate != null && _seatsParent != null)
            {
                while (_seatChips.Count < _others.Count)
                {
                    var chip = UnityEngine.Object.Instantiate(_seatTemplate, _seatsParent, false);
                    chip.name = "Seat" + _seatChips.Count;
                    _seatChips.Add(chip);
                }
                var link = view != null ? view.Client : null;
                for (int i = 0; i < _seatChips.Count; i++)
                {
                    var chip = _seatChips[i];
                    bool show = i < _others.Count;
                    if (chip.activeSelf != show) chip.SetActive(show);
                    if (!show) continue;
                    var r = _others[i];
                    bool mine = r == me;
                    UiNodes.SetEdge(chip.GetComponent<Image>(), mine);

                    // Team bar: a thin band in the team's colour along the chip's
                    // lower edge, hidden when the match has no teams or when this
                    // seat carries no team.
                    var bar = chip.transform.Find("TeamBar") as RectTransform;
                    if (bar != null)
                    {
                        bool teamSeat = teamed && r.Team > 0;
                        UiNodes.Show(bar.gameObject, teamSeat);
                        if (teamSeat)
                        {
                            var img = bar.GetComponent<Image>();
                            Color col = TeamColours[(r.Team - 1) % TeamColours.Length];
                            if (img != null && img.color != col) img.color = col;
                            // Extend 6 px at each edge shared with a teammate so
                            // neighbouring marks meet into one continuous band;
                            // the row's end marks stop flush.
                            bool extendL = i > 0 && _others[i - 1].Team == r.Team;
                            bool extendR = i + 1 < _others.Count && _others[i + 1].Team == r.Team;
                            var wantMin = new Vector2(extendL ? -6f : 0f, bar.offsetMin.y);
                            var wantMax = new Vector2(extendR ? 6f : 0f, bar.offsetMax.y);
                            if (bar.offsetMin != wantMin) bar.offsetMin = wantMin;
                            if (bar.offsetMax != wantMax) bar.offsetMax = wantMax;
                        }
                    }

                    // Avatar mark, where the chip prefab has one: this seat's own
                    // body and look (the host's authoritative pick for remote
                    // seats), its personal colour as the ring. A dead or
                    // extracted seat is desaturated.
                    var avatar = chip.transform.Find("Avatar")?.GetComponent<AvatarImage>();
                    if (avatar != null)
                    {
                        avatar.Show(SeatAvatar(r, link), link);
                        avatar.SetRing(r.Color);
                        avatar.SetGrey(!r.Alive || r.Extracted);
                        var badge = avatar.transform.Find("Badge");
                        UiNodes.Show(badge != null ? badge.gameObject : null, r.BagCount > 0);
                        if (r.BagCount > 0 && badge != null)
                            UiNodes.SetText(UiNodes.Text(badge, "Text"), r.BagCount.ToString(CultureInfo.InvariantCulture));
                    }
                    UiNodes.Set(UiNodes.Text(chip.transform, "Name"),
                        r.Present
                            ? (r.Local ? "<b>" + r.Name + "</b>" : r.Name) + (!r.Local && friends != null && friends.TryFind(r.Name, out _) ? " " + L("hud.chip_friend") : "")
                            : L("hud.chip_empty", r.Seat + 1));
                    UiNodes.Set(UiNodes.Text(chip.transform, "State"),
                        StateShort(r, h.WorldMode));
                }
            }

            // -- Centre + banner + sync -------------------------------------
            string big = null, sub = null;
            int winnerSeat = -1;
            if (h.LinkNote != null)
            {
                big = h.LinkNote;
                sub = h.LinkNoteSub;
            }
            else if (h.Phase != MatchPhase.Ended || m == null || m.Outcome != RoundOutcome.None)
            {
                if (h.Centre != null && h.Phase == MatchPhase.Ended && m != null)
                {
                    switch (m.Outcome)
                    {
                        case RoundOutcome.Captured:
                            big = WorldTopology.TryParseBoardName(m.Map.Name, out var winCard, out _)
                                ? L("hud.outcome_captured", SeatName(m, m.WinnerId), UiIcons.CardSprite(winCard))
                                : L("hud.outcome_captured_plain", SeatName(m, m.WinnerId));
                            winnerSeat = m.WinnerId;
                            break;
                        case RoundOutcome.AllOut: big = L("hud.outcome_allout"); break;
                        case RoundOutcome.TimeUp: big = L("hud.outcome_timeup"); break;
                        default: big = L("hud.outcome_over"); break;
                    }
                    sub = LaunchIntent.FromTitle && LaunchIntent.Mode == LaunchMode.Practice
                        ? L("practice.ended_hint", 5)
                        : L("hud.ended_hint");
                }
                else if (h.Centre != null) { big = h.Centre; sub = h.CentreSub; }
            }

            // The setup digit retypes with a punch; the countdown flip "3.." →
            // "2.." is the same motion, the sentence being timed.
            if (big != null && h.LinkNote == null && h.Phase != MatchPhase.Ended
                && _big != null && _big.gameObject.activeInHierarchy && big != _big.text)
                UiMotion.Punch(_big.transform, ref _digitPunch);
            UiNodes.Show(_centre, big != null);
            UiNodes.Set(_big, big);
            UiNodes.Set(_sub, sub);

            // A round's winner portrait beside the outcome text.
            if (_winner != null)
            {
                bool won = big != null && winnerSeat >= 0 && m != null && winnerSeat < m.Players.Count;
                UiNodes.Show(_winner.gameObject, won);
                if (won)
                {
                    var seatRow = new HudModel.SeatRow
                        { Seat = winnerSeat, Name = m.Players[winnerSeat].Name };
                    var link = view != null ? view.Client : null;
                    _winner.Show(SeatAvatar(seatRow, link), link);
                    // Hung off the start of the outcome text's own row.
                    // Parent-relative, so it tracks the safe-area assignment
                    // with the rest of the panel.
                    float halfWidth = _big != null
                        ? Mathf.Min(_big.GetPreferredValues(big).x, _centre.rect.width) * 0.5f
                        : 200f;
                    var rt = (RectTransform)_winner.transform;
                    var want = new Vector2(-halfWidth - rt.sizeDelta.x * 0.5f - 14f,
                        _centre.rect.height * 0.25f);
                    if (rt.anchoredPosition != want) rt.anchoredPosition = want;
                }
            }

            UiNodes.Show(_banner, h.Banner != null);
            UiNodes.Set(_bannerTitle, h.Banner);
            UiNodes.Set(_bannerNote, h.BannerNote);
            // Desync trouble shows always; the full sync word is an operator
            // reading, so the player build shows the bare trouble line (a
            // link drop still says "reconnecting" via the centre line).
            if (_sync != null)
            {
                UiNodes.Set(_sync, DebugTools.On ? SyncText(h) : PlayerSyncText(h));
                _sync.color = h.Desync ? UiNodes.Bad : _syncColor;
            }

            // -- CameraRig band from the panels' own screen edges ------------
            float topInset = 0f, bottomInset = 0f;
            topInset = Mathf.Max(topInset, BottomEdgePx(_top));
            bottomInset = Mathf.Max(bottomInset,
                Screen.height - TopEdgePx(_status),
                Screen.height - TopEdgePx(_bottom, true));
            if (topInset > 0f) CameraRig.TopInsetPx = topInset;
            if (bottomInset > 0f) CameraRig.BottomInsetPx = Mathf.Clamp(bottomInset, 0f, Screen.height * 0.45f);
        }

        // While the centre restocks off screen: an arrow pointing its way,
        // clamped inside the screen's edge margin, with the restock countdown.
        private void PlaceCentreEdge(bool on, HudModel h)
        {
            if (_centreEdge == null) return;
            UiNodes.Show(_centreEdge.gameObject, on);
            if (!on) return;

            UiNodes.SetText(_edgeValue, UiNodes.Clock(h.RestockSeconds));

            float cf = _canvas != null && _canvas.scaleFactor > 0f ? _canvas.scaleFactor : 1f;
            var canvasSize = new Vector2(Screen.width, Screen.height) / cf;
            var marker = new Vector2(h.CentreScreenPos.x, Screen.height - h.CentreScreenPos.y) / cf;
            var center = canvasSize * 0.5f;
            var dir = marker - center;
            if (dir.sqrMagnitude < 1f) dir = Vector2.up;

            var half = new Vector2(Mathf.Max(1f, center.x - EdgeMargin - _centreEdge.sizeDelta.x * 0.5f),
                Mathf.Max(1f, center.y - EdgeMargin));
            float t = Mathf.Min(half.x / Mathf.Max(0.001f, Mathf.Abs(dir.x)),
                half.y / Mathf.Max(0.001f, Mathf.Abs(dir.y)));
            var clampedPt = center + dir * Mathf.Min(1f, t);
            if (_centreEdge.anchoredPosition != clampedPt) _centreEdge.anchoredPosition = clampedPt;
            if (_edgeArrow != null) _edgeArrow.transform.localRotation =
                Quaternion.Euler(0, 0, Mathf.Atan2(dir.y, dir.x) * 57.2957795f);
        }

        // The centre's own marker while it restocks or stays locked and is on
        // screen: sits over its real projection, never edge-clamped, unlike
        // the arrow.
        private void PlaceCentreMark(HudModel h)
        {
            if (_centreMark == null) return;
            bool regrowing = h.WorldMode && h.RestockSeconds > 0f;
            bool locked = h.WorldMode && h.CentreLockSeconds > 0f;
            bool show = (regrowing || locked) && h.CentreOnScreen && h.CentreMarkPos != Vector2.zero;
            UiNodes.Show(_centreMark.gameObject, show);
            if (!show) return;

            // Lock glyph and lock time while only the lock runs; the restock
            // time in gold while regrowing.
            UiNodes.Show(_markLock, !regrowing);
            UiNodes.SetText(_markValue, UiNodes.Clock(regrowing ? h.RestockSeconds : h.CentreLockSeconds));
            Color want = regrowing ? RestockGold : Color.white;
            if (_markValue != null && _markValue.color != want) _markValue.color = want;

            float cf = _canvas != null && _canvas.scaleFactor > 0f ? _canvas.scaleFactor : 1f;
            var at = new Vector2(h.CentreMarkPos.x, Screen.height - h.CentreMarkPos.y) / cf;
            if (_centreMark.anchoredPosition != at) _centreMark.anchoredPosition = at;
        }

        public static string SyncText(HudModel h)
        {
            if (h.Desync) return L("hud.sync_desync", h.DesyncTick);
            if (!h.Online) return L("hud.sync_local");
            string rtt = h.LinkRttMs < 0f ? "? ms" : Mathf.RoundToInt(h.LinkRttMs) + " ms";
            return L("hud.sync_online", h.LinkBarsText, rtt, h.InputDelayTicks, h.LinkBehind);
        }

        public static string PlayerSyncText(HudModel h)
        {
            return h.Online ? L("hud.sync_player", h.LinkBarsText) : "";
        }

        // Debug-only key list for the centre panel. `view` supplies the live
        // presentation overrides; null is an editor review with no view.
        public static string DebugKeys(Match m, MatchView view, bool online)
        {
            if (m == null) return L("hud.keys1");
            var rules = m.Rules;
            string on = L("common.on"), off = L("common.off");
            string g1 = L("hud.keys2", rules.Shapes,
                rules.StruggleEnabled ? on : off,
                rules.TrapRearmSeconds > 0f
                    ? L("hud.rearm_seconds", rules.TrapRearmSeconds.ToString("0", CultureInfo.InvariantCulture))
                    : off,
                rules.ProximityHintEnabled ? on : off,
                view != null && view.Muted ? on : off,
                CameraRig.Forced.ToString().ToLowerInvariant(),
                CameraRig.WindowW, CameraRig.WindowH,
                CameraRig.BehindOnSpawn ? on : off,
                ScaleTrial.Current + 1,
                CameraRig.EdgeReveal > 0f ? on : off,
                WeatherRig.Label,
                string.IsNullOrEmpty(MapStyles.Override) ? L("skin.follow")
                    : view != null && view.BoardStyle != null ? view.BoardStyle.DisplayName : MapStyles.Override);
            return L("hud.keys1") + "\n" + (online ? g1 + "   " + L("hud.keys2_room") : g1);
        }

        // Pixels from the screen top down to the panel's lowest corner;
        // 0 for a missing or hidden panel.
        private float BottomEdgePx(RectTransform panel)
        {
            if (panel == null || !panel.gameObject.activeInHierarchy) return 0f;
            var corners = new Vector3[4];
            panel.GetWorldCorners(corners);
            float minY = Mathf.Min(corners[0].y, corners[1].y, corners[2].y, corners[3].y);
            return Mathf.Clamp(Screen.height - minY, 0f, Screen.height);
        }

        // The panel's highest corner in screen pixels; the screen height for
        // a missing panel, or for a hidden one unless evenHidden is set.
        private float TopEdgePx(RectTransform panel, bool evenHidden = false)
        {
            if (panel == null || (!evenHidden && !panel.gameObject.activeInHierarchy)) return Screen.height;
            var corners = new Vector3[4];
            panel.GetWorldCorners(corners);
            float maxY = Mathf.Max(corners[0].y, corners[1].y, corners[2].y, corners[3].y);
            return Mathf.Clamp(maxY, 0f, Screen.height);
        }

        public void Dispose()
        {
            if (_root != null) UnityEngine.Object.Destroy(_root);
        }

        private static readonly Color[] TeamColours =
        {
            new Color32(242, 85, 90, 255),
            new Color32(76, 157, 255, 255),
            new Color32(69, 209, 122, 255),
            new Color32(245, 184, 61, 255),
        };

        private static readonly Color RestockGold = new Color32(255, 214, 76, 255);
    }
}
