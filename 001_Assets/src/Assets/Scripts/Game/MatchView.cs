/*
 * Turns local input into commands, runs them through a fixed-step networking loop, and then
 * refreshes every on-screen piece of the match from the mirrored simulation state. Update first
 * merges each local client's input into the per-seat pending commands. Each fixed tick then sends
 * or holds those commands, steps the host if one exists, pumps every client, and clears one-shot
 * buttons. After that comes the per-frame presentation pass, covering cells, players, camera,
 * doors, weather and the ghost fade. Client 0 is the view's own client: its mirror is the Match
 * drawn, its seat decides which traps are visible, and only its events are kept. Crack decals
 * share one static quad mesh and are driven through material property blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALLATRO.Sim;
using ALLATRO.Sim.Transport;
using LitMotion;
using LitMotion.Extensions;
using TMPro;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace ALLATRO.Game
{
    public sealed partial class MatchView
    {
        /// <summary>
        /// Swaps the primary client for an already joined one and adopts its mirror, generation and
        /// seat. Because _generation is copied from the fresh client, the generation check in
        /// Update does not rebuild the board just because of this swap. The old client is disposed
        /// last, after no field refers to it any more.
        /// </summary>
        public void ResumeWith(MatchClient fresh)
        {
            if (fresh == null || fresh.Match == null) throw new ArgumentException("A joined client with a mirror is required", nameof(fresh));
            MatchClient old = _clients[0];
            _clients[0] = fresh;
            Match = fresh.Match;
            _generation = fresh.Generation;
            _seatShown = fresh.Seat;
            // _pending is reallocated, which loses queued presses, only when the player count
            // changes. _meltHintUntil only ever grows.
            if (_pending.Length != Match.Players.Count) _pending = new ALLATRO.Sim.PlayerCommand[Match.Players.Count];
            if (_meltHintUntil.Length < Match.Players.Count) _meltHintUntil = new float[Match.Players.Count];
            // Drops events already queued on the fresh mirror before this view starts draining it.
            Match.Events.Clear();
            LinkNote = LinkNoteSub = null;
            old.Dispose();
        }
        public void ShowBanner(string title, string note, float seconds)
        {
            // The banner lasts until Time.time plus seconds, so a call at time 10 with 3 seconds
            // shows it until 13.
            _boardBanner = title;
            _seamNote = note;
            _boardBannerUntil = Time.time + seconds;
        }
        public void RequestRestart()
        {
	        // A restart only has meaning when hosting. The flag is consumed by the next fixed
	        // step's _host.Step call.
	        if (_host != null) _restartRequested = true;
        }
        public void DebugSetShape(int seat, BlastShape shape)
        {
            // Does nothing without a host or for an out-of-range seat. The shape is written to the
            // host match and then copied straight into every client mirror that exists, so the
            // views agree without waiting for a sync.
            if (_host == null || seat < 0 || seat >= _host.Match.Players.Count) return;
            _host.Match.Players[seat].Shape = shape;
            for (int i = 0; i < _clients.Length; i++)
                if (_clients[i].Match != null) _clients[i].Match.Players[seat].Shape = shape;
        }

        public void Update(float deltaTime)
        {
            for (int i = 0; i < _clients.Length; i++)
            {
                int seat = _clients[i].Seat;
                if (seat < 0 || seat >= _pending.Length) continue;
                // Clients beyond the configured bindings read as a default command, meaning no
                // input.
                PlayerCommand nextStep = i < _bindings.Length ? LocalInput.Read(_bindings[i]) : default(PlayerCommand);
                // Movement is overwritten every frame, so the latest direction wins. Button flags
                // below are OR-merged instead, so a press made between fixed steps survives until
                // a step sends it.
                _pending[seat].HasMove = nextStep.HasMove;
                _pending[seat].Move = CameraRig.ToWorld(nextStep.Move);
                // A scripted move replaces client 0's own movement.
                if (i == 0 && ScriptedMove.HasValue)
                {
                    _pending[seat].HasMove = true;
                    _pending[seat].Move = ScriptedMove.Value;
                }
                // A scripted bomb is one-shot: it is merged as a press and cleared at once.
                if (i == 0 && ScriptedBomb) { nextStep.PlaceBomb = true; ScriptedBomb = false; }
                _pending[seat].StruggleTap |= nextStep.StruggleTap;
                _pending[seat].PlaceBomb |= nextStep.PlaceBomb;
                _pending[seat].PlaceTrap |= nextStep.PlaceTrap;
                _pending[seat].Extract |= nextStep.Extract;
                // When melt is pressed more than once before a step, the last index pressed wins.
                if (nextStep.Melt) { _pending[seat].Melt = true; _pending[seat].MeltIndex = nextStep.MeltIndex; }
                // Pressing bomb with no bombs left opens a 1.5 second melt hint window for that
                // seat.
                if (nextStep.PlaceBomb && seat < Match.Players.Count && Match.Players[seat].Bombs == 0) _meltHintUntil[seat] = Time.time + 1.5f;
                if (i == 0 && (nextStep.PlaceBomb || nextStep.PlaceTrap || nextStep.Melt || nextStep.Extract))
                {
                    // Toasts are raised only for client 0. The flag passed is true when melt is
                    // pressed now or was pressed less than MeltLagSeconds ago.
                    MatchToasts.KeyPressed(Match, seat, nextStep,
                        nextStep.Melt || Time.unscaledTime - _meltPressedAt < MeltLagSeconds);
                    if (nextStep.Melt) _meltPressedAt = Time.unscaledTime;
                }
            }
            // The frame delta is capped at MaxFrameDelta, so a long hitch adds only that much time
            // and cannot trigger an unbounded burst of catch-up steps.
            _accumulator += Mathf.Min(deltaTime, MaxFrameDelta);
            while (_accumulator >= FixedStep)
            {
                // Bit mask of seats whose command was held back this tick, with bit n standing for
                // seat n.
                int stalled = 0;
                for (int i = 0; i < _clients.Length; i++)
                {
                    MatchClient client = _clients[i];
                    if (client.Seat >= 0 && client.Match != null)
                    {
                        // Without a host, a client holds its command once it has run more than
                        // InputDelayTicks + SendAheadSlack ticks past the server. With delay 3,
                        // slack 2, last sent 110 and server 104, the gap of 6 exceeds 5, so the
                        // seat stalls.
                        if (_host == null && client.LastSentTick - client.ServerTick > client.InputDelayTicks + SendAheadSlack) stalled |= 1 << client.Seat;
                        else client.SendCommand(_pending[client.Seat]);
                    }
                }
                if (_host != null)
                {
                    // The host steps after all commands are sent. The restart flag is cleared so
                    // that only one step sees it.
                    _host.Step(_restartRequested);
                    _restartRequested = false;
                }
                for (int i = 0; i < _clients.Length; i++)
                {
                    MatchClient client = _clients[i];
                    client.Pump(CatchUpBudget(client));
                    // Events on secondary clients are discarded, so only client 0's events reach
                    // the view.
                    if (i > 0 && client.Match != null) client.Match.Events.Clear();
                }
                // A generation change on client 0's mirror means a new board, so the cell visuals
                // are rebuilt.
                if (_clients[0].Generation != _generation && _clients[0].Match != null) RebuildBoard();
                // One-shot buttons are cleared only for seats that actually sent. A stalled seat
                // keeps its presses for the next attempt. Movement is never cleared here.
                for (int i = 0; i < _pending.Length; i++)
                    if ((stalled & (1 << i)) == 0)
                    {
                        _pending[i].StruggleTap = false;
                        _pending[i].PlaceBomb = false;
                        _pending[i].PlaceTrap = false;
                        _pending[i].Extract = false;
                        _pending[i].Melt = false;
                    }
                _accumulator -= FixedStep;
                DrainEvents();
            }
            // Presentation runs once per frame, no matter how many fixed steps ran, including
            // none.
            UpdateLobby();
            WatchAchievements();
            UpdateDoorCharge();
            UpdateSeamArrival();
            RefreshCells();
            RefreshPlayers(deltaTime);
            NoteDoorStoodOn();
            TendCentre(deltaTime);
            SyncLooks();
            RefreshProximityHints();
            // Camera.main may be null. Camera fitting is then skipped, and the later calls receive
            // null.
            Camera cam = Camera.main;
            if (cam != null)
            {
                CameraRig.Refit(cam);
                if (CameraRig.Following) CameraRig.Follow(cam, FollowTarget(), deltaTime);
            }
            using (DoorsMarker.Auto())
            {
                FadeDoors(cam, deltaTime);
                UpdateDoorSwings();
            }
            NearAvoid(cam);
            // Weather gets no board in the collection room or the bare lobby, and an epoch of 0
            // when the board has no card.
            _weather?.Update(deltaTime, _clients[0], InCollectionRoom || InBareLobby ? null : _board,
                Match.Map.Width, Match.Map.Height, _style, _boardHasCard ? _boardEpoch : 0, cam, Muted);
            UpdateAmbientFade();
            if (_ghost != null)
            {
                // Once the glide ends, or the ghost is older than GhostMaxSeconds, the ghost is
                // removed outright if it is off screen and faded out if it is visible.
                if ((!CameraRig.Gliding || Time.time - _ghostSince > GhostMaxSeconds) && !_ghostFading)
                {
                    if (cam == null || !GhostOnScreen(cam)) DropGhost();
                    else StartGhostFade();
                }
                else if (_ghostFading)
                {
                    float k = (Time.time - _ghostFadeStart) / GhostFadeSeconds;
                    if (k >= 1f) DropGhost();
                    else
                    {
                        // Alpha follows 1 minus smoothstep of fade progress and is scaled by each
                        // material's original alpha. At k = 0.5, f = 0.5, so an original alpha of
                        // 0.8 becomes 0.4.
                        float f = 1f - Mathf.SmoothStep(0f, 1f, k);
                        for (int i = 0; i < _ghostMaterials.Count; i++)
                        {
                            Color kc = _ghostMaterials[i].color;
                            kc.a = f * _ghostAlphas[i];
                            _ghostMaterials[i].color = kc;
                        }
                    }
                }
            }
            RenderLooks.Tend(_root, InLobbyView || _board == null ? null : _style, cam);
        }
        /// <summary>
        /// Tests the eight corners of a box around the ghost. Bit 1 picks the x extent (-0.6 or
        /// size.x - 0.4), bit 2 picks z, and bit 4 picks height 0 or 1.2. For i = 5 the corner is
        /// (size.x - 0.4, 1.2, -0.6). A corner counts if it is in front of the camera and inside
        /// the viewport with a 0.02 margin.
        /// </summary>
        private bool GhostOnScreen(Camera cam)
        {
            Vector3 c = _ghost.position;
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = c + new Vector3((i & 1) == 0 ? -0.6f : _ghostSize.x - 0.4f, (i & 4) == 0 ? 0f : 1.2f,
                    (i & 2) == 0 ? -0.6f : _ghostSize.y - 0.4f);
                Vector3 v = cam.WorldToViewportPoint(p);
                if (v.z > 0f && v.x > -0.02f && v.x < 1.02f && v.y > -0.02f && v.y < 1.02f) return true;
            }
            return false;
        }
        /// <summary>
        /// Gives each renderer per-view fading copies of its materials and records the original
        /// alphas, so the shared assets are never changed. A renderer with any material lacking
        /// base or charge colour, or carrying a fill property, is hidden instead of faded. A
        /// renderer whose first material is missing is left as it is.
        /// </summary>
        private void StartGhostFade()
        {
            _ghostFading = true;
            _ghostFadeStart = Time.time;
            _ghostMaterials.Clear();
            _ghostAlphas.Clear();
            foreach (Renderer renderer in _ghost.GetComponentsInChildren<Renderer>())
            {
                Material[] mats = renderer.sharedMaterials;
                if (mats.Length == 0 || mats[0] == null) continue;
                bool plain = true;
                foreach (Material m in mats)
                    plain &= m != null && (m.HasProperty(BaseColorId) || m.HasProperty(ChargeColorId)) &&
                             !m.HasProperty(FillId);
                if (!plain) { renderer.enabled = false; continue; }
                Material[] faded = new Material[mats.Length];
                for (int i = 0; i < mats.Length; i++)
                {
                    faded[i] = MaterialFactory.FadingCopy(mats[i]);
                    _ghostMaterials.Add(faded[i]);
                    // The alpha is read from the original material, and the fade in Update scales
                    // from that value.
                    _ghostAlphas.Add(mats[i].color.a);
                }
                renderer.sharedMaterials = faded;
            }
        }
        /// <summary>
        /// Destroys only the fading copies this view created, resets the fade state, and then
        /// destroys the ghost object. It also works when _ghost is already null.
        /// </summary>
        private void DropGhost()
        {
            for (int i = 0; i < _ghostMaterials.Count; i++)
                UnityEngine.Object.Destroy(_ghostMaterials[i]);
            _ghostMaterials.Clear();
            _ghostAlphas.Clear();
            _ghostFading = false;
            if (_ghost != null) UnityEngine.Object.Destroy(_ghost.gameObject);
            _ghost = null;
        }
        /// <summary>
        /// Averages the ground-plane positions of the local seats still in play. Players at (2, 4)
        /// and (6, 8) in x/z give (4, 0, 6). With no one in play, the last target is kept so the
        /// camera does not jump.
        /// </summary>
        private Vector3 FollowTarget()
        {
            Vector3 sum = Vector3.zero;
            int n = 0;
            for (int i = 0; i < _clients.Length; i++)
            {
                int seat = _clients[i].Seat;
                if (seat < 0 || seat >= _players.Count || !Match.Players[seat].InPlay) continue;
                Vector3 p = _players[seat].Root.position;
                sum += new Vector3(p.x, 0f, p.z);
                n++;
            }
            if (n == 0) return _lastFollowTarget;
            _lastFollowTarget = sum / n;
            return _lastFollowTarget;
        }
        /// <summary>
        /// The previous set is copied to scratch first, so tiles that stop trembling this frame can
        /// be put back to rest.
        /// </summary>
        private void RefreshProximityHints()
        {
            _tremblingScratch.Clear();
            _tremblingScratch.AddRange(_trembling);
            _trembling.Clear();
            if (Match.Rules.ProximityHintEnabled && Match.Phase == MatchPhase.Playing)
            {
                for (int i = 0; i < _players.Count; i++)
                {
                    PlayerState ps = Match.Players[i];
                    PlayerVisual pv = _players[i];
                    // Hints need a player in play, not stunned, and standing still for at least
                    // ProximityHintDelay.
                    if (!ps.InPlay || ps.Stunned || pv.StillTime < Match.Rules.ProximityHintDelay) continue;
                    foreach (Direction d in DirectionExt.All)
                    {
                        GridPos t = ps.Pos.Step(d);
                        if (!Match.Map.InBounds(t)) continue;
                        Cell c = Match.Grid[t.X, t.Y];
                        // Only a neighbouring trap that is unsprung, unrevealed and owned by
                        // someone else makes its tile tremble.
                        if (c.Content == CellContent.Trap && c.TrappedPlayer < 0 && !c.TrapRevealed && c.TrapOwner != ps.Id)
                            _trembling.Add(t);
                    }
                }
            }
            foreach (GridPos t in _trembling)
                _floorTiles[t.X, t.Y].localPosition = new Vector3(t.X + Mathf.Sin(Time.time * 41f) * CardBob, -0.05f, t.Y + Mathf.Cos(Time.time * 37f) * CardBob);
            for (int i = 0; i < _tremblingScratch.Count; i++)
            {
                GridPos t = _tremblingScratch[i];
                // Tiles that left the set go back to their rest position at floor height -0.05.
                if (!_trembling.Contains(t)) _floorTiles[t.X, t.Y].localPosition = new Vector3(t.X, -0.05f, t.Y);
            }
        }
        private bool FigurineAvailable(int modelId)
        {
            // A figurine is shown only when the model is a figurine item and the library actually
            // holds that suit and rank. Otherwise callers fall back to the generic mesh.
            if (!WorldRules.IsFigurineItem(modelId)) return false;
            FigurineIdentity(modelId, out Suit suit, out int rank);
            return FigurineLibrary.Has(suit, rank);
        }
        private static Renderer TintNode(Transform piece)
        {
            // Searches the piece itself and all descendants, inactive ones included, and returns
            // the renderer on the first node named "Tint". Returns null when no such node exists.
            foreach (Transform t in piece.GetComponentsInChildren<Transform>(true))
                if (t.name == "Tint") return t.GetComponent<Renderer>();
            return null;
        }
        private void TintTrap(CellVisual v, Color color)
        {
            // The last colour applied is cached on the cell visual, so unchanged trap colours cost
            // no property-block work.
            if (v.TrapTintShown == color) return;
            v.TrapTintShown = color;
            if (_tintBlock == null) _tintBlock = new MaterialPropertyBlock();
            // The existing block is read first so that other per-renderer overrides survive the
            // colour write.
            v.TrapTint.GetPropertyBlock(_tintBlock);
            _tintBlock.SetColor(BaseColorId, color);
            v.TrapTint.SetPropertyBlock(_tintBlock);
        }
        private void UpdateFigurine(ref GameObject slot, ref int slotId, int modelId, Transform cellRoot,
            Vector3 localPos, float scale)
        {
            // Keeps the current figurine when the id is unchanged and either no figurine is wanted
            // or one exists. A failed spawn leaves slot null, so the same id is tried again on the
            // next call.
            if (modelId == slotId && (modelId < 0 || slot != null)) return;
            if (slot != null) { UnityEngine.Object.Destroy(slot); slot = null; }
            slotId = modelId;
            // A negative id only clears the slot.
            if (modelId < 0) return;
            FigurineIdentity(modelId, out Suit suit, out int rank);
            // The grade depends on the board card, epoch and model when the board has a card, and
            // is wood otherwise.
            MaterialGrade grade = _boardHasCard
                ? WorldRules.FigurineMaterial(_boardCard, _boardEpoch, modelId)
                : MaterialGrade.Wood;
            FigurineView view = FigurineLibrary.Spawn(suit, rank, grade, cellRoot, localPos, scale);
            slot = view != null ? view.gameObject : null;
            if (view != null) RenderLooks.Adopt(view.transform);
        }
        private void UpdateTargetCard(CellVisual v, bool show, Transform cellRoot)
        {
            if (!show)
            {
                if (v.TargetCard != null) { UnityEngine.Object.Destroy(v.TargetCard.gameObject); v.TargetCard = null; }
                return;
            }
            // Refreshes the cached grade before it is used below.
            TargetGrade();
            if (v.TargetCard == null)
            {
                // The card is spawned once and then lifted and scaled relative to the box height.
                // If spawning fails, the method returns and tries again next frame.
                v.TargetCard = CardLibrary.Spawn(BoardCard, cellRoot, _targetCardGrade);
                if (v.TargetCard == null) return;
                v.TargetCard.transform.localPosition = new Vector3(0f, TargetCardLift * _boxHeight, 0f);
                v.TargetCard.transform.localScale = Vector3.one * TargetCardScale * _boxHeight;
                v.TargetCard.Spin(true);
                RenderLooks.Adopt(v.TargetCard.transform);
            }
            else if (v.TargetCard.Grade != _targetCardGrade) v.TargetCard.SetMaterial(_targetCardGrade);
        }

        /// <summary>
        /// Recomputes the grade only when the restock count changes, and otherwise returns the
        /// cached value. A restock can therefore change the target card's material.
        /// </summary>
        private MaterialGrade TargetGrade()
        {
            if (_targetCardCopy != Match.RestockCount)
            {
                _targetCardCopy = Match.RestockCount;
                _targetCardGrade = _boardHasCard ? WorldRules.CardMaterial(_boardCard, _boardEpoch, _targetCardCopy) : MaterialGrade.Wood;
            }
            return _targetCardGrade;
        }
        private void UpdateLootCard(CellVisual v, bool show, Transform cellRoot)
        {
            if (!show)
            {
                if (v.LootCard != null) { UnityEngine.Object.Destroy(v.LootCard.gameObject); v.LootCard = null; }
                return;
            }
            // A loot card, once spawned, is never updated. It always uses wood.
            if (v.LootCard != null) return;
            v.LootCard = CardLibrary.Spawn(BoardCard, cellRoot, MaterialGrade.Wood);
            if (v.LootCard == null) return;
            Transform t = v.LootCard.transform;
            t.localScale = Vector3.one * LootCardScale;
            // LookRotation(up, forward) turns the card's front to face upward, so it lies flat,
            // raised slightly and offset toward -z in the cell.
            t.localRotation = Quaternion.LookRotation(Vector3.up, Vector3.forward);
            t.localPosition = new Vector3(0f, 0.015f, -0.27f);
            RenderLooks.Adopt(t);
        }

        private void RefreshCells()
        {
            // Builds the blast footprint maps afresh each frame. When blasts overlap, the bomb
            // earlier in Match.Bombs keeps the cell, which sets both the indicator colour and the
            // crack owner.
            _footprintOwner.Clear();
            _footprintBomb.Clear();
            for (int i = 0; i < Match.Bombs.Count; i++)
            {
                BombState placed = Match.Bombs[i];
                Match.PreviewBlast(placed, _scratch);
                for (int j = 0; j < _scratch.Count; j++)
                {
                    if (_footprintOwner.ContainsKey(_scratch[j])) continue;
                    _footprintOwner[_scratch[j]] = placed.Owner;
                    _footprintBomb[_scratch[j]] = placed;
                }
            }
            for (int x = 0; x < Match.Map.Width; x++)
                for (int y = 0; y < Match.Map.Height; y++)
                {
                    Cell c = Match.Grid[x, y];
                    CellVisual v = _cells[x, y];
                    bool boxed = c.Content == CellContent.Box;
                    bool crate = c.ModelId == MapDefinition.FillerModelId;
                    bool trapKit = c.ModelId == MapDefinition.TrapBoxModelId;
                    // Filler crates and trap boxes get their own materials. Every other item uses
                    // the collectible material.
                    Material itemMat = crate ? _crateMat : trapKit ? _trapKitMat : _collectibleMat;
                    v.Box.SetActive(boxed && !c.Transparent);
                    v.Glass.SetActive(boxed && c.Transparent);
                    bool inGlass = boxed && c.Transparent && c.ModelId >= 0;
                    // Glass cases show a real figurine when one is available, and otherwise the
                    // generic inner mesh.
                    bool glassFigurine = inGlass && FigurineAvailable(c.ModelId);
                    v.GlassInner.SetActive(inGlass && !glassFigurine);
                    if (v.GlassInner.activeSelf) v.GlassInnerRenderer.sharedMaterial = itemMat;
                    UpdateFigurine(ref v.GlassFigurine, ref v.GlassFigurineId, glassFigurine ? c.ModelId : -1,
                        v.GlassInner.transform.parent, new Vector3(0f, GlassFigurineLift * _boxHeight, 0f), GlassFigurineScale * _boxHeight);
                    v.TargetGlass.SetActive(c.Content == CellContent.TargetBoxed);
                    if (c.Content == CellContent.TargetBoxed) GlowCase(v);
                    bool target = c.Content == CellContent.TargetBoxed || c.Content == CellContent.TargetRevealed;
                    // _cards switches targets between a card model and the plain target body.
                    v.TargetBody.SetActive(target && !_cards);
                    UpdateTargetCard(v, target && _cards, v.TargetBody.transform.parent);
                    bool loot = c.Content == CellContent.Loot;
                    bool lootFigurine = loot && FigurineAvailable(c.ModelId);
                    bool lootCard = loot && _cards && WorldRules.IsCardItem(c.ModelId);
                    v.Loot.SetActive(loot && !lootFigurine && !lootCard);
                    if (v.Loot.activeSelf) v.LootRenderer.sharedMaterial = itemMat;
                    UpdateFigurine(ref v.LootFigurine, ref v.LootFigurineId, lootFigurine ? c.ModelId : -1,
                        v.Loot.transform.parent, Vector3.zero, LootFigurineScale);
                    UpdateLootCard(v, lootCard, v.Loot.transform.parent);
                    bool trap = c.Content == CellContent.Trap;
                    bool sprung = trap && c.TrappedPlayer >= 0;
                    bool disarmed = trap && c.TrapRearm > 0;
                    // An unsprung trap is visible when hidden traps are forced on, when it is
                    // revealed, or when the view's own seat owns it.
                    bool trapShown = trap && !sprung && (ShowHiddenTraps || c.TrapRevealed || (c.TrapOwner >= 0 && c.TrapOwner == _clients[0].Seat));
                    v.Trap.SetActive(trapShown);
                    // Trap pieces either swap material or, if they only expose a tint node, are
                    // recoloured through a property block.
                    if (trapShown && v.TrapRenderer != null)
                        v.TrapRenderer.sharedMaterial = disarmed ? _disarmedTrapMat : OwnerMat(c.TrapOwner);
                    else if (trapShown && v.TrapTint != null)
                        TintTrap(v, disarmed ? Palette.TrapDisarmed : OwnerColor(c.TrapOwner));
                    v.Grate.SetActive(sprung);
                    if (sprung) v.GrateRenderer.sharedMaterial = OwnerGlassMat(c.TrapOwner);
                    // The floor tile is hidden under a sprung trap, so the grate shows in its
                    // place.
                    _floorTiles[x, y].gameObject.SetActive(!sprung);
                    bool hasBomb = c.BombId >= 0;
                    v.Bomb.SetActive(hasBomb);
                    v.BombRing.SetActive(hasBomb);
                    if (hasBomb)
                    {
                        BombState bomb = Match.GetBomb(c.BombId);
                        if (bomb != null)
                        {
                            // The fuse fraction is clamped to 0–1, and Max(1, …) avoids dividing
                            // by zero. The pulse speeds up with burnt squared: at half fuse its
                            // angular speed is 6 + 0.25·40 = 16.
                            float left = Mathf.Clamp01((float)bomb.Fuse / Mathf.Max(1, Match.Rules.BombFuseTicks));
                            float burnt = 1f - left;
                            float pulse = 1f + CrackFlashSeconds * Mathf.Sin(Time.time * (6f + burnt * burnt * 40f));
                            v.Bomb.transform.localScale = (_visuals.Has(VisualSlot.Bomb) ? Vector3.one : Vector3.one * BombSize) * pulse;
                            // Seat materials are picked by owner modulo the array length, so owner
                            // ids beyond the array wrap around.
                            v.BombRingRenderer.sharedMaterial = _seatMats[bomb.Owner % _seatMats.Length];
                        }
                    }
                    bool footprint = _footprintOwner.TryGetValue(new GridPos(x, y), out int owner);
                    v.Indicator.SetActive(footprint);
                    if (footprint) v.IndicatorRenderer.sharedMaterial = _seatIndicatorMats[owner % _seatIndicatorMats.Length];
                    // The crack is updated while a footprint exists and cracks are on, and also
                    // whenever a crack object already exists, so an old crack can flash out after
                    // its bomb is gone. Without a footprint, owner is 0 and unused.
                    if (v.Crack != null || (footprint && CracksEnabled))
                    {
                        using (CrackMarker.Auto())
                            UpdateCrack(v, x, y, footprint ? _footprintBomb[new GridPos(x, y)] : null, owner);
                    }
                }
        }

        /// <summary>
        /// Radial slices come first, with fragment slices starting at FragmentPoolSize. Each
        /// variant has CrackStages slices, and stage is 1-based. With CrackStages 4, a radial
        /// variant 2 at stage 3 gives 0 + 8 + 3 - 1 = 10.
        /// </summary>
        public static int CrackSlice(bool radial, int variant, int stage)
            => (radial ? 0 : FragmentPoolSize) + variant * CrackStages + stage - 1;

        private static Material CrackMaterial
        {
            get
            {
                // The flag is set before loading, so a missing resource is looked up only once and
                // stays null afterwards.
                if (!_crackMaterialLoaded)
                {
                    _crackMaterialLoaded = true;
                    _crackMaterial = Resources.Load<Material>(CrackMaterialResource);
                }
                return _crackMaterial;
            }
        }

        private void UpdateCrack(CellVisual v, int x, int y, BombState bomb, int owner)
        {
            // With cracks off or no material, any shown crack is hidden and marked not live.
            if (!CracksEnabled || CrackMaterial == null)
            {
                if (v.Crack != null && v.Crack.enabled) v.Crack.enabled = false;
                v.CrackLive = false;
                return;
            }
            if (bomb != null)
            {
                if (v.Crack == null) v.Crack = BuildCrack(v.Indicator.transform.parent);
                // The stage grows with burnt fuse, as 1 + floor(CrackStages · burnt), clamped to
                // 1..CrackStages. With 4 stages at half fuse, that is 1 + 2 = 3.
                int stage = Mathf.Clamp(1 + (int)(CrackStages * (1f - (float)bomb.Fuse / Mathf.Max(1, Match.Rules.BombFuseTicks))), 1, CrackStages);
                // The hash depends only on board card, epoch and cell, so variant, rotation and
                // flip stay stable for a cell across frames.
                uint h = CellHash(_boardHasCard ? _boardCard.Index : 0, _boardEpoch, x, y, 0);
                int across = x - bomb.Pos.X, along = y - bomb.Pos.Y;
                bool radial = across == 0 && along == 0;
                // The bomb's own cell gets a radial crack turned by a hashed multiple of 90°.
                // Other cells point along the dominant axis away from the bomb.
                float angle = radial ? 90f * ((h >> 4) & 3)
                    : Mathf.Abs(across) >= Mathf.Abs(along)
                        ? (across > 0 ? 0f : 180f) : (along < 0 ? 90f : 270f);
                bool flip = !radial && ((h >> 8) & 1) != 0;
                v.Crack.transform.localRotation = Quaternion.Euler(0f, angle, 0f);
                v.CrackLive = true;
                SetCrack(v, CrackSlice(radial, (int)(h % CrackVariants), stage), owner,
                    CrackEmitByStage[stage - 1], CrackCoreByStage[stage - 1], 1f, flip);
                return;
            }
            // Only reached with an existing crack, since the caller passes no bomb only when
            // v.Crack is already set.
            if (!v.Crack.enabled) return;
            // The first frame after the bomb is gone starts a flash timer. The crack then fades
            // linearly from 1 to 0, keeping its last slice, owner and flip.
            if (v.CrackLive) { v.CrackLive = false; v.CrackFlash = CrackFlashSeconds; }
            v.CrackFlash -= Time.deltaTime;
            // CrackFade is reset to -1 so the next SetCrack call cannot match the cache and skip
            // its writes.
            if (v.CrackFlash <= 0f) { v.Crack.enabled = false; v.CrackFade = -1f; return; }
            SetCrack(v, v.CrackSlice, v.CrackOwner, CrackFlashEmit, CrackCoreByStage[3],
                v.CrackFlash / CrackFlashSeconds, v.CrackFlip);
        }

        private void SetCrack(CellVisual v, int slice, int owner, float emit, float core, float fade, bool flip)
        {
            if (!v.Crack.enabled) v.Crack.enabled = true;
            // When slice, owner, emit, fade and flip all match the cached values, no
            // property-block work is done.
            if (slice == v.CrackSlice && owner == v.CrackOwner && emit == v.CrackEmit && fade == v.CrackFade && flip == v.CrackFlip) return;
            v.CrackSlice = slice; v.CrackOwner = owner; v.CrackEmit = emit; v.CrackFade = fade; v.CrackFlip = flip;
            if (_crackBlock == null) _crackBlock = new MaterialPropertyBlock();
            // The block is read back first so that unrelated overrides on the renderer are kept.
            v.Crack.GetPropertyBlock(_crackBlock);
            _crackBlock.SetFloat(CrackSliceId, slice);
            _crackBlock.SetColor(CrackTintId, OwnerColor(owner));
            _crackBlock.SetFloat(CrackFlipId, flip ? 1f : 0f);
            _crackBlock.SetFloat(CrackEmitId, emit);
            _crackBlock.SetFloat(CrackCoreId, core);
            _crackBlock.SetFloat(CrackFadeId, fade);
            v.Crack.SetPropertyBlock(_crackBlock);
        }

        /// <summary>
        /// Builds one shared unit quad in the XZ plane with upward normals and keeps it for every
        /// crack. The triangle winding makes the face visible from above under Unity's clockwise
        /// front-face rule.
        /// </summary>
        private static Mesh CrackQuad()
        {
            if (_crackQuad != null) return _crackQuad;
            _crackQuad = new Mesh { name = "CrackQuad" };
            _crackQuad.SetVertices(new[]
            {
                new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, -0.5f),
                new Vector3(0.5f, 0f, 0.5f), new Vector3(-0.5f, 0f, 0.5f)
            });
            _crackQuad.SetUVs(0, new[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f)
            });
            _crackQuad.SetNormals(new[] { Vector3.up, Vector3.up, Vector3.up, Vector3.up });
            _crackQuad.SetTriangles(new[] { 0, 2, 1, 0, 3, 2 }, 0);
            _crackQuad.RecalculateBounds();
            return _crackQuad;
        }

        /// <summary>
        /// Creates the crack as a child quad at CrackHeight, scaled by CrackSize, with shadows and
        /// probes turned off.
        /// </summary>
        private static Renderer BuildCrack(Transform cell)
        {
            GameObject quad = new GameObject("crack");
            quad.transform.SetParent(cell, false);
            quad.transform.localPosition = new Vector3(0f, CrackHeight, 0f);
            quad.transform.localScale = new Vector3(CrackSize, 1f, CrackSize);
            quad.AddComponent<MeshFilter>().sharedMesh = CrackQuad();
            MeshRenderer r = quad.AddComponent<MeshRenderer>();
            r.sharedMaterial = CrackMaterial;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.lightProbeUsage = LightProbeUsage.Off;
            r.reflectionProbeUsage = ReflectionProbeUsage.Off;
            return r;
        }
    }
}
