using ALLATRO.Sim;
using ALLATRO.Sim.Transport;
using UnityEngine;
using Unity.Profiling;

namespace ALLATRO.Game
{
    /// <summary>The HUD model and the hand-rolled IMGUI. The HUD data lives in a
    /// HudModel; the IMGUI here only paints it, and only with the developer layer on.</summary>
    public sealed partial class MatchView
    {
        public void DrawHud()
        {
            // Built once, on the first draw. _restock copies _banner, so it must be built after
            // it.
            if (_hud == null)
            {
                _hud = new GUIStyle(GUI.skin.label) { fontSize = 15 };
                _hud.normal.textColor = Color.white;
                _hudSmall = new GUIStyle(_hud) { fontSize = 13 };
                _hudAlert = new GUIStyle(_hud);
                _hudAlert.normal.textColor = new Color(1f, 0.35f, 0.3f);
                _banner = new GUIStyle(GUI.skin.label) { fontSize = 44, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
                _banner.normal.textColor = Color.white;
                _bannerSmall = new GUIStyle(GUI.skin.label) { fontSize = 20, alignment = TextAnchor.MiddleCenter };
                _bannerSmall.normal.textColor = Color.white;
                _restock = new GUIStyle(_banner) { fontSize = 30 };
                _restock.normal.textColor = Palette.Target;
            }

            var m = Match;
            var c0 = _clients[0];
            var cam = Camera.main;

            // ---- Fill the model ----
            var hud = Hud;
            hud.BeginFrame();

            // The collection room draws a different strip — and paints none of the
            // game's: no board, clock, timetable, or board keys.
            if (InLobbyView)
            {
                // The collection room returns before any board field, strip or key line is
                // touched.
                FillLobbyHud(hud, m, c0);
                return;
            }

            hud.Lobby = false;
            hud.BoardLabel = BoardLabel;
            hud.BoardName = PrettyBoardName(m.Map.Name);
            hud.BoardWidth = m.Map.Width;
            hud.BoardHeight = m.Map.Height;
            hud.WorldMode = m.Rules.WorldMode;
            hud.Phase = m.Phase;
            hud.RoundNumber = m.RoundNumber;
            // An ended round shows no time left in the phase.
            hud.PhaseSeconds = m.Phase == MatchPhase.Ended ? 0f : RuleSet.ToSeconds(m.PhaseTicks);
            hud.RestockSeconds = RuleSet.ToSeconds(m.RestockTicks);
            hud.GatesSummary = _entranceSummary;
            hud.MinBombsToCentre = m.MinBombsToTarget;
            hud.Boxes = m.Map.BoxCount;
            hud.Collectibles = m.Map.CollectibleCount;
            hud.Traps = m.Map.TrapCount;
            hud.LibraryCount = m.LibraryBanked.Count;
            hud.LocalSeat = c0.Seat;

            if (m.Rules.WorldMode)
            {
                // The world's timetable: "shuffle in" counts down from the host's
                // setup line, and after that there is no clock at all. If the setup
                // line is late or missing, show no countdown rather than a wrong
                // one — the timetable stays what the host said it is.
                var setup = c0.Transport.Setup;
                // The cached countdown belongs to one client and one generation. A new client or a
                // new generation makes it stale until a setup line arrives.
                bool stale = c0 != _shuffleClient || c0.Generation != _shuffleGeneration;
                if (stale && setup != null)
                {
                    _shuffleClient = c0;
                    _shuffleGeneration = c0.Generation;
                    _shuffleTicks = setup.ShuffleInTicks;
                }
                // When the cache is stale and there is no setup line, the result is 0, which shows
                // as no countdown. Otherwise it counts from the join: with ShuffleInTicks 600 and
                // 200 ticks since JoinTick, 400 ticks remain.
                int shuffleTicks = _shuffleTicks <= 0 || (stale && setup == null)
                    ? 0 : _shuffleTicks - (m.TickCount - c0.JoinTick);
                // -1 is the "no countdown" value. The clock then reads "world".
                hud.ShuffleInSeconds = shuffleTicks > 0 ? RuleSet.ToSeconds(shuffleTicks) : -1f;
                hud.ClockText = hud.ShuffleInSeconds > 0
                    ? "shuffle in " + FormatTime(hud.ShuffleInSeconds)
                    : "world";
            }
            else
            {
                hud.ShuffleInSeconds = -1f;
                string phase = m.Phase == MatchPhase.Countdown ? "READY" : m.Phase == MatchPhase.Playing ? "PLAYING" : "ENDED";
                hud.ClockText = "round " + m.RoundNumber + "   " + phase + " " +
                                FormatTime(m.Phase == MatchPhase.Playing ? RuleSet.ToSeconds(m.PhaseTicks) : m.Rules.RoundTime);
            }

            // The seat labels below index hud.Seats[i], so row i must be player i.
            for (int i = 0; i < m.Players.Count; i++) hud.Seats.Add(BuildSeatRow(m, i));

            // The info strip. Everything that matters about the read lives here as
            // text, not paint.
            Label(new Rect(12, 8, Screen.width - 24, 24),
                  (hud.BoardLabel != null ? hud.BoardLabel + "   " : "") + m.Map.Name + " " + hud.BoardWidth + "x" + hud.BoardHeight +
                  "   " + hud.ClockText + "   gates " + hud.GatesSummary +
                  "   bombs to centre " + hud.MinBombsToCentre +
                  "   boxes " + hud.Boxes + " (" + hud.Collectibles + " coll)   traps " + hud.Traps + "   Library +" + hud.LibraryCount, _hud);

            // Top margin: the info strip, or — key-help on (a toggle) — the strip
            // PLUS the controls line. One number, pushed to the camera: the board
            // must fit under it at the minimum camera height.
            int stripTop = _showKeys ? 48 : 0;
            int boardTopPx = 38;
            float boardW = CameraRig.WidthFraction(m.Map.Width, m.Map.Height,
                               boardTopPx, 30 + stripTop, Screen.width, Screen.height, CameraRig.Current);
            // Each side rail is half the width the board leaves free, minus 16 px. A board
            // fraction of 0.6 on a 1920 px window gives 0.2 * 1920 - 16 = 368 px.
            float railW = (1f - boardW) * 0.5f * Screen.width - 16f;

            // The follow rig's seat rows sit in a band above the footer.
            int frRows = 0;
            float frFooterY = _showKeys ? Screen.height - 54 : Screen.height - 6;

            if (CameraRig.Following)
            {
                // Counts how many 230 px cells fit across, between 1 and the player count. At a
                // width of 1000, (1000 - 24) / 230 = 4 columns, and 6 players then need 2 rows.
                int cols = Mathf.Clamp((Screen.width - 24) / 230, 1, Mathf.Max(1, m.Players.Count));
                frRows = (m.Players.Count + cols - 1) / cols;
                // The band sits 4 px above the footer, with 20 px per row.
                float bandTop = frFooterY - 4f - frRows * 20;
                for (int i = 0; i < m.Players.Count; i++)
                    Label(new Rect(12 + (i % cols) * 230, bandTop + (i / cols) * 20, 222, 22),
                          SeatLine(hud.Seats[i], true), _hudSmall);
                // The camera insets are pushed only while the developer layer paints the strips
                // that need them.
                if (DrawDebug) CameraRig.TopInsetPx = boardTopPx;
            }
            else
            {
                // ---- A margin beside the board, when the window has one ----
                // On a wide window the seats take a column beside the board instead
                // of a band on top.
                bool useMargins = !CameraRig.Following
                    && Screen.width >= Screen.height * 1.5f
                    && railW >= 280f;
                if (useMargins)
                {
                    // One column, at most 360 px wide.
                    float colWidth = Mathf.Min(360f, railW);
                    for (int i = 0; i < m.Players.Count; i++)
                        Label(new Rect(12, 36 + i * 20, colWidth, 22), SeatLine(hud.Seats[i], true), _hudSmall);
                    if (DrawDebug) CameraRig.TopInsetPx = boardTopPx;
                }
                else
                {
                    // More than four players gives two columns, filled column-first. With 6
                    // players there are 3 rows: seats 0 to 2 go on the left and 3 to 5 on the
                    // right.
                    int cols = m.Players.Count > 4 ? 2 : 1;
                    int rows = (m.Players.Count + cols - 1) / cols;

                    float colW = (Screen.width - 24f) / cols;
                    for (int i = 0; i < m.Players.Count; i++)
                        Label(new Rect(12 + (i / rows) * colW, 32 + (i % rows) * 22, colW, 24),
                              SeatLine(hud.Seats[i], cols > 1), _hud);

                    // The board's top inset clears the seat rows: 3 rows gives 32 + 66 + 6 = 104
                    // px.
                    if (DrawDebug) CameraRig.TopInsetPx = 32 + rows * 22 + 6;
                }
            }

            bool promptInBand = DrawDebug && _host == null;
            // The prompt stacks upward from the footer: past the follow band (if any), then 24 px
            // for the sync line, then 22 px more when the link line is shown under it.
            float promptY = frFooterY - (frRows > 0 ? 4 + frRows * 20 + 2 : 0) - 24 - (promptInBand ? 22 : 0);
            // The bottom inset covers everything from the prompt down, plus 6 px.
            int frBottomPx = Mathf.RoundToInt(Screen.height - promptY) + 6;
            if (DrawDebug) CameraRig.BottomInsetPx = frBottomPx;

            // ---- Door fading and the off-screen arrows ----
            var playpen = new Rect(76, boardTopPx + 22, Screen.width - 152, Screen.height - boardTopPx - frBottomPx - 44);
            // This must run before DrawEdgeIndicators, which reads the door rows and the centre
            // position filled here.
            FillDoors(m, cam, playpen);

            // The door-fade pass per frame, under its own profiler marker.
            using (DoorsMarker.Auto()) UpdateDoors();

            if (CameraRig.Following && cam != null) DrawEdgeIndicators(m, cam, playpen);

            // The restock countdown over the centre cell.
            if (m.RestockTicks > 0 && cam != null)
            {
                var sp = cam.WorldToScreenPoint(World(m.Map.Target) + Vector3.up * 0.4f);
                // A point with z <= 0 is behind the camera. Screen y is flipped into GUI y.
                if (sp.z > 0) Label(new Rect(sp.x - 60, Screen.height - sp.y - 22, 120, 44),
                                    Mathf.CeilToInt(hud.RestockSeconds).ToString(), _restock);
            }

            // This fills SyncLine and LinkNote, which the labels below and the centre check read.
            FillLink(hud, m, c0);
            Label(new Rect(12, promptY, Screen.width - 24, 24), hud.SyncLine, hud.Desync ? _hudAlert : _hud);
            if (promptInBand && hud.LinkDescribe != null)
                Label(new Rect(12, promptY + 22, Screen.width - 24, 22), "link  " + hud.LinkDescribe, hud.LinkBars <= 1 ? _hudAlert : _hud);

            hud.KeysShown = _showKeys;
            hud.Keys1 = "P1  WASD move   Space bomb   Q trap   LeftShift melt   E extract at a gate      " +
                        "P2  Arrows move   RightCtrl bomb   RightShift trap   RightAlt melt   Enter extract      hold Tab how to play";
            hud.Keys2 = "R next round   N next map   H show hidden traps   X cycle P1 shape   " +
                        "F cycle shape rule (" + m.Rules.Shapes + ")   T struggle " + (m.Rules.StruggleEnabled ? "on" : "off") +
                        "   G trap re-arm " + (m.Rules.TrapRearmSeconds > 0 ? m.Rules.TrapRearmSeconds.ToString("0") + "s" : "off") +
                        "   P proximity hint " + (m.Rules.ProximityHintEnabled ? "on" : "off") +
                        "   M mute " + (Muted ? "on" : "off") +
                        "   2 second player   3 fill 4 seats   4 fill 8 seats   L / K level   V camera preset   C framing " +
                        CameraRig.Forced.ToString().ToLowerInvariant() +
                        "   [ ] zoom window " + CameraRig.WindowW + "x" + CameraRig.WindowH +
                        "   B behind on spawn " + (CameraRig.BehindOnSpawn ? "on" : "off") +
                        " (yaw " + Mathf.RoundToInt(CameraRig.Yaw) + "°)" +
                        "   F3 scale " + (ScaleTrial.Current + 1) +
                        "   F4 edge reveal " + (CameraRig.EdgeReveal > 0 ? "on" : "off") +
                        "   F5 weather " + (WeatherRig.Forced.HasValue ? WeatherTable.KeyOf(WeatherRig.Forced.Value) : "schedule") +
                        (_host == null ? "   I collection room" : "");
            if (_showKeys)
            {
                Label(new Rect(12, Screen.height - 54, Screen.width - 24, 24), hud.Keys1, _hud);
                Label(new Rect(12, Screen.height - 30, Screen.width - 24, 24), hud.Keys2, _hud);
            }

            // The banner shows only until its expiry time.
            if (Time.time < _boardBannerUntil && _boardBanner != null)
            {
                hud.Banner = _boardBanner;
                hud.BannerNote = _seamNote;
                hud.BannerSecondsLeft = _boardBannerUntil - Time.time;
                Label(new Rect(0, Screen.height * 0.18f, Screen.width, 40), hud.Banner, _bannerSmall);
                if (hud.BannerNote != null) Label(new Rect(0, Screen.height * 0.18f + 34, Screen.width, 30), hud.BannerNote, _hud);
            }

            // The link's own notes take the centre over the round's own words.
            if (hud.LinkNote != null)
            {
                hud.Centre = hud.LinkNote;
                hud.CentreSub = hud.LinkNoteSub;
                Label(new Rect(0, Screen.height * 0.35f, Screen.width, 80), hud.Centre, _banner);
                if (hud.CentreSub != null)
                    Label(new Rect(0, Screen.height * 0.35f + 80, Screen.width, 70), hud.CentreSub, _bannerSmall);
                return;
            }

            if (m.Phase == MatchPhase.Countdown)
            {
                // Rounds up, so 2.1 s left shows "3" and the count never shows 0 while counting
                // down.
                hud.Centre = Mathf.CeilToInt(hud.PhaseSeconds).ToString();
                Label(new Rect(0, Screen.height * 0.35f, Screen.width, 80), hud.Centre, _banner);
            }
            else if (m.Phase == MatchPhase.Ended)
            {
                switch (m.Outcome)
                {
                    case RoundOutcome.Captured: hud.Centre = "P" + (m.WinnerId + 1) + " captured the author's model"; break;
                    case RoundOutcome.AllOut: hud.Centre = "Everyone is out"; break;
                    case RoundOutcome.TimeUp: hud.Centre = "Time is up"; break;
                    default: hud.Centre = "Round over"; break;
                }
                hud.CentreSub = "R  next round      L / K  next / previous level\n" +
                                "O  enter the world — no round end there, walk out a door to move on";
                Label(new Rect(0, Screen.height * 0.35f, Screen.width, 80), hud.Centre, _banner);
                Label(new Rect(0, Screen.height * 0.35f + 80, Screen.width, 70), hud.CentreSub, _bannerSmall);
            }
        }

        // ----------------------------------------------------------------
        // The collection room's strip — apart from DrawHud so the two cannot paint
        // into one sentence. No board, no clock, no timetable, no board keys; the
        // link, the banner, and the hooks all continue.
        private void FillLobbyHud(HudModel hud, Match m, MatchClient c0)
        {
            hud.Lobby = true;
            hud.BoardLabel = null;
            hud.BoardName = "collection room";
            hud.BoardWidth = hud.BoardHeight = 0;
            hud.WorldMode = false;
            hud.ShuffleInSeconds = -1f;
            hud.ClockText = null;
            hud.LocalSeat = c0.Seat;
            // The room line shows only when a room exists.
            hud.Centre = _room != null ? RoomLine : null;
            FillLink(hud, m, c0);
            hud.KeysShown = false;

            if (Time.time < _boardBannerUntil && _boardBanner != null)
            {
                hud.Banner = _boardBanner;
                hud.BannerNote = _seamNote;
                hud.BannerSecondsLeft = _boardBannerUntil - Time.time;
            }

            if (_room != null) SetRoomInsets();
        }

        /// <summary>The link prose's one home: the link figures and the sync line.</summary>
        private void FillLink(HudModel hud, Match m, MatchClient c0)
        {
            hud.Tick = m.TickCount;
            hud.ServerTick = c0.ServerTick;
            hud.BehindTicks = c0.ServerTick - m.TickCount;
            hud.InputDelayTicks = c0.InputDelayTicks;
            hud.Online = _host == null;
            hud.DesyncTick = c0.DesyncTick;
            // A negative DesyncTick means no desync has been seen.
            hud.Desync = c0.DesyncTick >= 0;
            hud.ConnectionState = c0.Transport.State.ToString();
            hud.CloseReason = c0.Transport.CloseReason;
            hud.LinkNote = LinkNote;
            hud.LinkNoteSub = LinkNoteSub;
            // The link summary: the host's own world is never behind (bars showing
            // three), a client shows its measured bars and figures.
            var link = c0.Link;
            // The host's own world reports three bars and an RTT of -1. The -1 shows as "? ms" in
            // the sync line.
            hud.LinkBars = _host != null ? 3 : link.Bars;
            // Ticks held in the render buffer are not counted as behind. The result is floored at
            // 0.
            hud.LinkBehind = Mathf.Max(0, c0.Behind - c0.RenderBufferTicks);
            hud.LinkRttMs = _host != null ? -1f : (float)link.RttEstimateMs;
            hud.LinkJitterMs = _host != null ? 0f : (float)link.JitterMs;
            hud.LinkBarsText = BarsText(hud.LinkBars);
            hud.LinkDescribe = _host != null ? null : link.Describe();

            // The sync line — plain text, checkable by eye: the tick, sync or
            // DESYNC, the link's bars and figures, the online state and link note,
            // and the camera's own line: where the camera chose to stand, and why.
            string sync = hud.Desync ? "DESYNC at tick " + hud.DesyncTick : "in sync";
            string linkText = _host != null
                ? "local host   " + _host.DescribeSeats()
                : hud.LinkBarsText + " " + (hud.LinkRttMs < 0f ? "? ms" : Mathf.RoundToInt(hud.LinkRttMs) + " ms") +
                  " · delay " + hud.InputDelayTicks + " · behind " + hud.LinkBehind +
                  "   online " + hud.ConnectionState + "   server tick " + hud.ServerTick +
                  (hud.CloseReason != null ? "   (" + hud.CloseReason + ")" : "") +
                  (hud.LinkNote != null ? "   " + hud.LinkNote : "");
            hud.CameraLine = "camera " + CameraRig.CurrentName + ", " + CameraRig.Reason + ", " + Mathf.RoundToInt(CameraRig.CellPx) + " px/cell";
            hud.SyncLine = "tick " + hud.Tick + "   " + sync + "   " + linkText + "   " + hud.CameraLine + "   [" + LibraryStatus + "]";
        }

        private static string FormatTime(float seconds)
        {
            // Negative input shows as 0:00. 61.2 s rounds up to 62 and shows "1:02".
            int s = Mathf.Max(0, Mathf.CeilToInt(seconds));
            return (s / 60) + ":" + (s % 60).ToString("00");
        }

        private static string BarsText(int bars)
        {
            // Always three glyphs. With 2 bars, two of the first glyph are followed by one of the
            // second.
            bars = Mathf.Clamp(bars, 0, 3);
            return new string('\u25A0', bars) + new string('\u25A1', 3 - bars);
        }

        // ---- The doors: a door's confirmation line is plain text — which way it ----
        // points, and the board it carries you to.
        private string DoorTarget(Match m, int door)
        {
            // Targets are worked out once per board name and cached until the name changes.
            if (m.Map.Name != _doorTargetsFor)
            {
                _doorTargetsFor = m.Map.Name;
                _doorTargets = null;
                if (WorldTopology.TryParseBoardName(m.Map.Name, out var at, out _))
                {
                    _doorTargets = new string[4];
                    for (int d = 0; d < 4; d++) _doorTargets[d] = WorldTopology.Exit(at, d).To.ToString();
                }
            }
            // Returns null when the board name does not parse or the door is outside 0 to 3.
            return _doorTargets != null && door >= 0 && door < _doorTargets.Length ? _doorTargets[door] : null;
        }

        // Every debug Label/Texture passes this gate.
        private void Label(Rect r, string text, GUIStyle style) { if (DrawDebug) GUI.Label(r, text, style); }

        private void DrawTexture(Rect r, Texture t, ScaleMode mode, bool alpha, float aspect, Color color, float border, float radius)
        {
            if (DrawDebug) GUI.DrawTexture(r, t, mode, alpha, aspect, color, border, radius);
        }

        // While the follow rig is on, every door row that is NOT on screen gets an arrow + its
        // confirmation text — clamped to the playpen rect. Each door's text is its destination
        // or its side; the one glyph is the arrowhead steering you there.
        private void DrawEdgeIndicators(Match m, Camera cam, Rect band)
        {
            if (_indicator == null)
            {
                _indicator = new GUIStyle(GUI.skin.label) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                _indicator.normal.textColor = Color.white;
                _indicatorDim = new GUIStyle(_indicator);
                _indicatorDim.normal.textColor = new Color(0.6f, 0.6f, 0.65f);
            }
            int seat = _clients[0].Seat;
            // No arrows are drawn unless the local seat is in range and in play.
            if (seat < 0 || seat >= m.Players.Count || !m.Players[seat].InPlay) return;
            var me = m.Players[seat];
            Vector2 from = ToGui(cam.WorldToScreenPoint(World(me.Pos) + Vector3.up * 0.5f));
            // Every row: doors first, then the centre as the last one.
            for (int i = 0; i <= Hud.Doors.Count; i++)
            {
                bool centre = i == Hud.Doors.Count;
                var row = centre ? null : Hud.Doors[i];
                // Vector2.zero means "no screen position": FillDoors leaves ScreenPos unset, and
                // CentreMarkScreen returns zero, for points behind the camera. Rows that are on
                // screen, or that have no position, get no arrow.
                if (centre ? (Hud.CentreOnScreen || Hud.CentreScreenPos == Vector2.zero) : (row.OnScreen || row.ScreenPos == Vector2.zero)) continue;
                Vector2 onEdge = centre ? Hud.CentreScreenPos : row.ScreenPos;
                Vector2 tip = ClampToRect(from, onEdge, band);
                Vector2 d = onEdge - from;
                // The arrow follows the larger axis of the offset. GUI y grows downward, so a
                // positive d.y points down.
                string arrow = Mathf.Abs(d.x) > Mathf.Abs(d.y) ? (d.x > 0 ? "\u2192" : "\u2190") : (d.y > 0 ? "\u2193" : "\u2191");
                int cells = centre ? Hud.CentreWalkCells : row.WalkCells;
                bool usable = centre || row.Usable;
                string text = centre
                    ? "\u25CF centre " + cells
                    : arrow + " " + (row.Target != null && usable ? row.Target + " " : row.Side + (usable ? " door " : " locked ")) + cells;
                var style = usable ? _indicator : _indicatorDim;
                if (centre) style = _restock;
                Label(new Rect(tip.x - 70, tip.y - 14, 140, 28), text, style);
            }
        }
        private static Vector2 ToGui(Vector3 screen) => new Vector2(screen.x, Screen.height - screen.y);

        /// <summary>
        /// Walks from the player toward the target and stops where the segment leaves the rect.
        /// From (50,50) to (150,50) in a rect spanning x 0 to 100 gives t = (100 - 50) / 100 = 0.5,
        /// so the tip is (100,50). When the target is already inside, t stays 1 and the target
        /// comes back unchanged.
        /// </summary>
        private static Vector2 ClampToRect(Vector2 from, Vector2 to, Rect r)
        {
            // A player outside the rect is first pulled onto its edge, so the tip always lands
            // inside the rect.
            if (!r.Contains(from)) from = new Vector2(Mathf.Clamp(from.x, r.xMin, r.xMax), Mathf.Clamp(from.y, r.yMin, r.yMax));
            var d = to - from;
            float t = 1f;
            if (d.x > 0) t = Mathf.Min(t, (r.xMax - from.x) / d.x); else if (d.x < 0) t = Mathf.Min(t, (r.xMin - from.x) / d.x);
            if (d.y > 0) t = Mathf.Min(t, (r.yMax - from.y) / d.y); else if (d.y < 0) t = Mathf.Min(t, (r.yMin - from.y) / d.y);
            // Clamp01 keeps the tip between the player and the target, and never past either.
            return from + d * Mathf.Clamp01(t);
        }

        private void FillDoors(Match m, Camera cam, Rect band)
        {
            int seat = _clients[0].Seat;
            var me = seat >= 0 && seat < m.Players.Count && m.Players[seat].Present ? m.Players[seat] : null;
            for (int door = 0; door < m.Map.Entrances.Count; door++)
            {
                GridPos at = m.Map.Entrances[door];
                var row = new HudModel.DoorRow
                {
                    Door = door, Side = DoorNames[Mathf.Min(door, DoorNames.Length - 1)],
                    Cell = at, Target = SignText(DoorTarget(m, door)), Usable = me == null || me.HasDoor(door),
                    Gate = (m.DwellDoorMask & (1 << door)) != 0, DwellSeconds = m.WorldMode ? RuleSet.ToSeconds(m.DwellTicksFor(door)) : 0f,
                    WalkCells = me != null && me.InPlay ? Mathf.Abs(at.X - me.Pos.X) + Mathf.Abs(at.Y - me.Pos.Y) : -1,
                };
                if (m.WorldMode)
                    for (int i = 0; i < m.Players.Count; i++)
                    {
                        var p = m.Players[i];
                        // Only a player in play, standing on the door, who has that door and is
                        // dwelling there counts. The first such player in seat order fills the
                        // row.
                        if (!p.InPlay || p.Pos != at || p.DoorDwell <= 0 || !p.HasDoor(door)) continue;
                        row.DwellerName = p.Name; row.LocalDwelling = i == seat;
                        row.DwellFraction = Mathf.Clamp01((float)p.DoorDwell / m.DwellTicksFor(door));
                        break;
                    }
                if (cam != null)
                {
                    var sp = cam.WorldToScreenPoint(World(at) + Vector3.up * 0.5f);
                    if (sp.z > 0) { row.ScreenPos = ToGui(sp); row.OnScreen = band.Contains(row.ScreenPos); }
                }
                Hud.Doors.Add(row);
            }
            Hud.CentreWalkCells = me != null && me.InPlay
                ? Mathf.Abs(m.Map.Target.X - me.Pos.X) + Mathf.Abs(m.Map.Target.Y - me.Pos.Y) : -1;
            // The capture lock shows only in world mode, only while no restock is running, and
            // only while the lock tick is still ahead.
            Hud.CentreLockSeconds = m.WorldMode && me != null && m.RestockTicks <= 0 && me.CaptureLockUntil > m.TickCount
                ? RuleSet.ToSeconds(me.CaptureLockUntil - m.TickCount) : 0f;
            if (cam != null)
            {
                var sp = cam.WorldToScreenPoint(World(m.Map.Target) + Vector3.up * 0.5f);
                if (sp.z > 0) { Hud.CentreScreenPos = ToGui(sp); Hud.CentreOnScreen = band.Contains(Hud.CentreScreenPos); }
                Hud.CentreMarkPos = CentreMarkScreen(m, cam);
            }
        }

        /// <summary>The screen point just above the centre cell's card: the top of its
        /// renderers' bounds, or of a unit box at the cell when it has none.</summary>
        private Vector2 CentreMarkScreen(Match m, Camera cam)
        {
            // The solid's renderers when it has one, the glass's when it is active.
            var c = m.Map.Target;
            // The target cell is read only when it lies inside the built cell grid.
            bool inGrid = _cells != null && c.X >= 0 && c.Y >= 0 && c.X < _cells.GetLength(0) && c.Y < _cells.GetLength(1);
            var solid = inGrid ? _cells[c.X, c.Y].TargetCard : null;
            var glass = inGrid ? _cells[c.X, c.Y].TargetGlass : null;
            // GetComponentsInChildren allocates every call, so the renderers are
            // looked up again only when the card or the glass changes.
            if (solid != null && solid != _markCard)
            {
                _markCard = solid;
                _markCardRenderers = solid.GetComponentsInChildren<Renderer>();
            }
            if (glass != null && glass != _markGlass)
            {
                _markGlass = glass;
                _markGlassRenderers = glass.GetComponentsInChildren<Renderer>();
            }
            // The union of the enabled, active renderers; the cell may not have a
            // card at all, and then a unit box at the cell stands in.
            bool any = false;
            // The any flag lets the first renderer seed the bounds. Encapsulating into a default
            // Bounds would always pull in the world origin.
            Bounds bounds = default;
            if (solid != null) Encapsulate(_markCardRenderers, ref bounds, ref any);
            if (glass != null && glass.activeInHierarchy) Encapsulate(_markGlassRenderers, ref bounds, ref any);
            if (!any) bounds = new Bounds(World(c) + Vector3.up * 0.5f, Vector3.one);
            var centre = cam.WorldToScreenPoint(bounds.center);
            // A centre behind the camera returns the "no position" value.
            if (centre.z <= 0) return Vector2.zero;
            float topY = float.MaxValue;
            // Bits 0, 1 and 2 of i choose min or max on x, y and z, so the loop visits all eight
            // corners.
            for (int i = 0; i < 8; i++) // GUI y grows downward, so "top" is the min
            {
                var corner = new Vector3(
                    (i & 1) == 0 ? bounds.min.x : bounds.max.x,
                    (i & 2) == 0 ? bounds.min.y : bounds.max.y,
                    (i & 4) == 0 ? bounds.min.z : bounds.max.z);
                var p = cam.WorldToScreenPoint(corner);
                if (p.z > 0) topY = Mathf.Min(topY, Screen.height - p.y);
            }
            // The mark sits 6 px above the highest on-screen corner.
            return new Vector2(centre.x, topY - 6);
        }

        private static void Encapsulate(Renderer[] renderers, ref Bounds bounds, ref bool any)
        {
            if (renderers == null) return;
            foreach (var r in renderers)
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (!any) { bounds = r.bounds; any = true; }
                else bounds.Encapsulate(r.bounds);
            }
        }
    }
}
