using System.Collections.Generic;
using UnityEngine;
using ALLATRO.Sim;
using ALLATRO.Sim.Transport;

namespace ALLATRO.Game {
	public sealed partial class MatchView {
		/// <summary>A glowing copy of a case material for the given grade, cached per source and grade.
		/// Transparent materials and materials without an emission colour are returned unchanged.</summary>
		static Material CaseGlow(Material source, MaterialGrade grade) {
			// Render queues above 2500 are past the opaque range in Unity. Such materials, and
			// materials with no emission colour, are handed back as they are.
			if (source == null || source.renderQueue > 2500 || !source.HasProperty(EmissionColorId)) return source;
			var key = (source, grade);
			// This is Unity's null check: a cached material that has been destroyed is rebuilt.
			if (CaseGlowCache.TryGetValue(key, out Material cached) && cached != null) return cached;
			Material glow = new Material(source) { name = source.name + "_" + grade };
			if (grade == MaterialGrade.Wood) {
				glow.SetColor(EmissionColorId, Color.black);
				glow.DisableKeyword("_EMISSION");
				glow.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
			} else {
				// For crystal this is only the starting colour; TendCentre overwrites it every
				// frame.
				Color glowColour = grade == MaterialGrade.Gold ? GoldGlow : grade == MaterialGrade.Silver ? SilverGlow : CrystalGlow();
				glow.SetColor(EmissionColorId, glowColour);
				glow.EnableKeyword("_EMISSION");
				glow.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
				// Crystal glow cycles its hue every frame (see TendCentre).
				if (grade == MaterialGrade.Crystal) CrystalGlowMats.Add(glow);
			}
			CaseGlowCache[key] = glow;
			return glow;
		}

		static Color CrystalGlow() {
			return Color.HSVToRGB(CrystalHue(), CrystalGlowSaturation, 1f) * CrystalGlowIntensity;
		}

		/// <summary>Swap the target case's materials to the glow of the current target grade, or back
		/// to the authored materials when the centre presentation is off.</summary>
		void GlowCase(CellVisual v) {
			// -1 stands for the authored materials. Renderers are touched only when this differs
			// from the grade last applied.
			int grade = CentreEnabled ? (int)TargetGrade() : -1;
			if (grade == v.CaseGrade) return;
			// The authored materials are captured once, before any swap, so CaseBase always holds
			// the originals to restore.
			if (v.CaseRenderers == null) {
				v.CaseRenderers = v.TargetGlass.GetComponentsInChildren<Renderer>(true);
				v.CaseBase = new Material[v.CaseRenderers.Length][];
				for (int i = 0; i < v.CaseRenderers.Length; i++) v.CaseBase[i] = v.CaseRenderers[i].sharedMaterials;
			}
			for (int i = 0; i < v.CaseRenderers.Length; i++) {
				Material[] baseMats = v.CaseBase[i];
				if (grade < 0) {
					v.CaseRenderers[i].sharedMaterials = baseMats;
				} else {
					// A fresh array each time, so the stored authored array is never overwritten.
					Material[] glowing = new Material[baseMats.Length];
					for (int j = 0; j < baseMats.Length; j++) glowing[j] = CaseGlow(baseMats[j], (MaterialGrade)grade);
					v.CaseRenderers[i].sharedMaterials = glowing;
				}
			}
			v.CaseGrade = grade;
		}

		/// <summary>Detach the hero card standing on the captured case and start its flight to the
		/// capturing seat. False when there is no card or no live seat to fly to.</summary>
		bool StartCardFlight(SimEvent e) {
			if (_cells == null || _board == null || e.Pos.X < 0 || e.Pos.Y < 0 || e.Pos.X >= _cells.GetLength(0) || e.Pos.Y >= _cells.GetLength(1)) return false;
			CellVisual cell = _cells[e.Pos.X, e.Pos.Y];
			if (cell.TargetCard == null || e.PlayerId < 0 || e.PlayerId >= _players.Count || _players[e.PlayerId].Root == null) return false;
			CardView card = cell.TargetCard;
			// Clearing the slot stops TendCentre from positioning this card; its lift then resets
			// on the next frame.
			cell.TargetCard = null;
			// World position is kept, so From and Scale describe the card as it stands when
			// detached.
			card.transform.SetParent(_board, true);
			_cardFlights.Add(new CardFlight {
				Card = card, From = card.transform.position, Scale = card.transform.localScale,
				Seat = e.PlayerId, Flash = GradeColour(card.Grade),
			});
			return true;
		}

		/// <summary>The seat's intake point: the centre of its ball's renderer when it has one,
		/// otherwise a point above its body (or root).</summary>
		Vector3 IntakePoint(int seat) {
			PlayerVisual p = _players[seat];
			if (p.Ball != null) {
				Renderer r = p.Ball.GetComponent<Renderer>();
				if (r != null) return r.bounds.center;
			}
			// With no ball renderer, the intake point is 0.9 above the body, or above the root
			// when there is no body.
			return (p.Body != null ? p.Body.position : p.Root.position) + Vector3.up * 0.9f;
		}

		/// <summary>Advance the presentation-only centre transitions every frame: the crystal glow,
		/// the hero card's lift and bob over an open case, the case growing back in after a capture,
		/// and the card flights to their stealers.</summary>
		void TendCentre(float dt) {
			if (_cells == null || InLobbyView) return;
			// Skip the whole pass only when nothing is animating: centre off, no flights, case at
			// full size and no lifted card.
			if (!CentreEnabled && _cardFlights.Count == 0 && _caseGrow >= 1f && _liftCard == null) return;
			using (CentreMarker.Auto()) {
				// Turning the centre off cuts any grow short at full size.
				if (!CentreEnabled) _caseGrow = 1f;
				if (CrystalGlowMats.Count > 0) {
					Color crystal = CrystalGlow();
					// The loop runs backwards so RemoveAt does not skip entries. Destroyed
					// materials compare equal to null and are dropped.
					for (int i = CrystalGlowMats.Count - 1; i >= 0; i--) {
						if (CrystalGlowMats[i] == null) CrystalGlowMats.RemoveAt(i);
						else CrystalGlowMats[i].SetColor(EmissionColorId, crystal);
					}
				}
				GridPos target = Match.Map.Target;
				if (target.X >= 0 && target.Y >= 0 && target.X < _cells.GetLength(0) && target.Y < _cells.GetLength(1)) {
					CellVisual v = _cells[target.X, target.Y];
					CellContent content = Match.Grid[target.X, target.Y].Content;
					// A different card instance, or none, restarts the lift from zero.
					if (v.TargetCard != _liftCard) {
						_liftCard = v.TargetCard;
						_cardLift = 0f;
					}
					if (!CentreEnabled) {
						if (v.TargetCard != null) v.TargetCard.transform.localPosition = new Vector3(0f, TargetCardLift * _boxHeight, 0f);
						_cardLift = 0f;
						_liftCard = null;
					} else if (v.TargetCard != null) {
						float goal = content == CellContent.TargetRevealed ? CardRevealLift : 0f;
						// Frame-rate independent smoothing: each frame covers the fraction 1 -
						// e^(-rate·dt) of the remaining gap, whatever dt is.
						_cardLift = Mathf.Lerp(_cardLift, goal, 1f - Mathf.Exp(-CardLiftRate * dt));
						// The bob is scaled by how far the card has lifted, so it is zero at rest
						// and full at CardRevealLift. CardRevealLift must be non-zero.
						float bob = CardBob * (_cardLift / CardRevealLift) * Mathf.Sin(Time.time * CardBobHz * 2f * Mathf.PI);
						v.TargetCard.transform.localPosition = new Vector3(0f, TargetCardLift * _boxHeight + _cardLift + bob, 0f);
					}
					// While the centre is off, this runs every frame with _caseGrow pinned at 1.
					// The case and card are held at their authored size.
					if (_caseGrow < 1f || !CentreEnabled) {
						_caseGrow = Mathf.Min(1f, _caseGrow + dt / CaseGrowSeconds);
						float eased = _caseGrow < 1f ? EaseOutBack(_caseGrow) : 1f;
						// Height never reaches zero: at _caseGrow = 0 the case is 0.001 tall, so
						// its transform never gets a zero scale.
						float height = Mathf.Max(0.001f, eased);
						// Unclamped, so the width follows the ease's overshoot too.
						float width = Mathf.LerpUnclamped(CaseGrowWidthFrom, 1f, eased);
						Vector3 standPos = v.StandPos[2];
						Vector3 standScale = v.StandScale[2];
						v.TargetGlass.transform.localPosition = new Vector3(standPos.x, standPos.y * _boxHeight * height, standPos.z);
						v.TargetGlass.transform.localScale = new Vector3(standScale.x * width, standScale.y * _boxHeight * height, standScale.z * width);
						if (v.TargetCard != null) v.TargetCard.transform.localScale = Vector3.one * TargetCardScale * _boxHeight * height;
					}
				}
				for (int i = _cardFlights.Count - 1; i >= 0; i--) {
					CardFlight flight = _cardFlights[i];
					// The card is dropped as soon as its seat is gone, so no flight outlives its
					// target.
					if (flight.Card == null || flight.Seat >= _players.Count || _players[flight.Seat].Root == null) {
						if (flight.Card != null) Object.Destroy(flight.Card.gameObject);
						_cardFlights.RemoveAt(i);
						continue;
					}
					flight.T = Mathf.Min(1f, flight.T + dt / CardFlightSeconds);
					// Recomputed every frame so the card chases a seat that moves during the
					// flight.
					Vector3 intake = IntakePoint(flight.Seat);
					// Smoothstep 3t²-2t³ eases in and out; t = 0.5 gives 0.5.
					float s = flight.T * flight.T * (3f - 2f * flight.T);
					Transform ct = flight.Card.transform;
					// The arc adds 2.8·t·(1-t) of height. It is 0 at both ends and peaks at 0.7
					// when t = 0.5.
					ct.position = Vector3.Lerp(flight.From, intake, s) + Vector3.up * (2.8f * flight.T * (1f - flight.T));
					// Full size until T reaches CardFlightShrinkFrom, then it shrinks smoothly to
					// zero at T = 1.
					ct.localScale = flight.Scale * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(CardFlightShrinkFrom, 1f, flight.T)));
					if (flight.T >= 1f) {
						Object.Destroy(flight.Card.gameObject);
						_cardFlights.RemoveAt(i);
						if (!_visuals.TryVfx(VfxSlot.TargetCapture, intake, flight.Flash))
							TransientVfx.Spawn(PrimitiveType.Sphere, intake, Vector3.one * 0.3f, Vector3.one * 1.6f,
								MaterialFactory.Get(Palette.TargetGlass, transparent: true), 0.5f, fade: true);
					}
				}
			}
		}

		static float EaseOutBack(float x) {
			// Back-out easing with overshoot constant 1.70158. It gives 0 at x = 0 and 1 at x = 1,
			// but peaks above 1 in between: x = 0.8 gives about 1.047. The case therefore briefly
			// grows past full size.
			return 1f + 2.70158f * Mathf.Pow(x - 1f, 3f) + 1.70158f * Mathf.Pow(x - 1f, 2f);
		}

		void ClearCentre() {
			for (int i = 0; i < _cardFlights.Count; i++) {
				if (_cardFlights[i].Card != null) Object.Destroy(_cardFlights[i].Card.gameObject);
			}
			_cardFlights.Clear();
			_caseGrow = 1f;
			_cardLift = 0f;
			_liftCard = null;
		}

		/// <summary>Ticks a client may step this frame: the full budget once caught up, otherwise no
		/// more than the remaining backlog up to its join tick.</summary>
		static int CatchUpBudget(MatchClient c) {
			int joinTick = c.JoinTick;
			// Stepping is capped so a client never steps past its join tick within one frame.
			// Example: join tick 100, tick count 95, budget 8 gives 5.
			if (c.Match == null || c.Match.TickCount >= joinTick) return MaxCatchUpTicksPerStep;
			return Mathf.Min(MaxCatchUpTicksPerStep, joinTick - c.Match.TickCount);
		}

		void DrainEvents() {
			List<SimEvent> evts = Match.Events;
			// Startup catch-up: events up to the join tick are applied but not presented.
			bool catchingUp = Match.TickCount <= _clients[0].JoinTick;
			GridPos? lastBlast = null;  // the latest blast centre of this batch, for the fling direction
			// One burst per blast cell per batch; the first Blast event per centre names its source seat.
			if (_blastCellsThisBatch == null) _blastCellsThisBatch = new HashSet<GridPos>();
			_blastCellsThisBatch.Clear();
			if (_blastCentresThisBatch == null) _blastCentresThisBatch = new Dictionary<GridPos, int>();
			_blastCentresThisBatch.Clear();
			// First pass: collect every blast centre of the batch before any burst plays. A cell
			// reached by an earlier blast can then still be recognised as the centre of a later
			// one.
			for (int ci = 0; ci < evts.Count; ci++) {
				if (evts[ci].Type != SimEventType.BombExploded) continue;
				if (!_blastCentresThisBatch.ContainsKey(evts[ci].Pos))
					_blastCentresThisBatch.Add(evts[ci].Pos, evts[ci].PlayerId); // first source per centre
			}
			for (int i = 0; i < evts.Count; i++) {
				SimEvent e = evts[i];
				// Archetype styling: recolour and show the body badges on this seat's body.
				if (e.Type == SimEventType.PlayerJoined) { RefreshArchetype(e.PlayerId); RefreshBodyMarks(); }
				// Local extraction ends the match for this machine.
				if (e.Type == SimEventType.PlayerExtracted && IsLocalSeat(e.PlayerId)) { _localExtractHeard = true; _sfx.SetLoop(null, 1f); }

				if (!catchingUp) { if (e.Type != SimEventType.PlayerMoved || !Match.WorldMode) _sfx.Play(e); }          // world-mode moves are silent
				DriveBodyAnimation(e);
				_recorder.Observe(Match, e);
				// && binds tighter than ||. RoundStarted always re-orients the camera. Respawn and
				// join re-orient it only for the first client's seat.
				if (e.Type == SimEventType.RoundStarted || (e.Type == SimEventType.PlayerRespawned || e.Type == SimEventType.PlayerJoined) && e.PlayerId == _clients[0].Seat) OrientBehindLocalPlayer();
				if (!catchingUp) {
				if (_scenery != null) _scenery.React(e);
				switch (e.Type) {
					case SimEventType.BombExploded:
						// Cells already claimed by an earlier blast event this batch spend no second burst.
						if (e.Cells != null) {
							// Negative ids are clamped to 0 before taking the palette index.
							Color burst = Palette.Players[Mathf.Max(0, e.PlayerId) % Palette.Players.Length];
							Material flash = MaterialFactory.Get(Palette.Blast, transparent: true);
							for (int k = 0; k < e.Cells.Count; k++) {
								GridPos bc = e.Cells[k];
								// HashSet.Add returns false for a cell already burst in this
								// batch.
								if (!_blastCellsThisBatch.Add(bc)) continue;
								// A cell that is itself a blast centre takes its source seat's colour.
								bool hasSource = _blastCentresThisBatch.TryGetValue(bc, out int src);
								Color tint = hasSource ? Palette.Players[Mathf.Max(0, src) % Palette.Players.Length] : burst;
								// A centre cell skips the ExplosionArm slot and goes straight to
								// Explosion. Other cells try Arm, then Explosion, then the
								// placeholder cube.
								if (hasSource || !_visuals.TryVfx(VfxSlot.ExplosionArm, World(bc), tint))
									if (!_visuals.TryVfx(VfxSlot.Explosion, World(bc), tint))
										TransientVfx.Spawn(PrimitiveType.Cube, World(e.Cells[k]) + Vector3.up * 0.3f, BlastPlaceholderSize, new Vector3(0.2f, 0.05f, 0.2f), flash, 0.5f, fade: true);
							}
						}
						// Set after this blast's cells are handled. A PlayerDied later in the same
						// batch flings away from it; one earlier in the batch gets null.
						lastBlast = e.Pos;
						using (SeasonMarker.Auto()) { ShakeForBlast(e.Pos); if (HitStopEnabled && IsLocalSeat(e.PlayerId) && BlastHits(evts, i) >= HitStopBlastCells) HitStop(HitStopBlastSeconds); }
						break;
					case SimEventType.BoxDestroyed: {
						bool splitHolder = FragmentsEnabled && TryBoxFragments(e.Pos, FragmentSlotFor(e), BlastPointFor(evts, i, e.Pos));
						// The single | is deliberate: the BoxBreak effect is always tried, even
						// when the fragments already split. Placeholder fragments spawn only when
						// both fail.
						if (!(_visuals.TryVfx(VfxSlot.BoxBreak, World(e.Pos), Palette.Box) | splitHolder)) SpawnFragments(World(e.Pos) + Vector3.up * 0.5f, MaterialFactory.Get(Palette.Box), 6);
						}
						break;
					case SimEventType.TargetRevealed: {
						// The burst takes the target's grade colour when the centre presentation is on.
						Color stealBurst = Palette.Target;
						if (CentreEnabled) {
							stealBurst = GradeColour(TargetGrade());
							using (CentreMarker.Auto()) TryBoxFragments(e.Pos, VisualSlot.TargetCaseFragments, BlastPointFor(evts, i, e.Pos));
						}
						if (!_visuals.TryVfx(VfxSlot.TargetReveal, World(e.Pos), stealBurst))
							TransientVfx.Spawn(PrimitiveType.Sphere, World(e.Pos) + Vector3.up * 0.5f,
								Vector3.one * 0.5f, Vector3.one * 2.4f,
								MaterialFactory.Get(Palette.TargetGlass, transparent: true), 0.6f, fade: true);
						}
						break;
					case SimEventType.TargetRestocked: {
						// A new case grows in from the floor (see TendCentre).
						if (!CentreEnabled) break;
						_caseGrow = 0f;
						break;
					}
					case SimEventType.PlayerExtracted:
						// The door swings open for the extracting player.
						SwingOut(DoorAt(e.Pos), e.PlayerId);
						break;
					case SimEventType.PlayerJoined: {
						// A remote seat's door swings and hides that seat while it does.
						if (IsLocalSeat(e.PlayerId)) break;
						DoorSwing open = SwingDoor(DoorAt(e.Pos), e.PlayerId, 180f, 360f, Time.time);
						if (open != null) {
							open.HideSeat = e.PlayerId; open.HideUntil = 270f;
						}
						break;
					}
					case SimEventType.TrapPlaced:
						if (!_visuals.TryVfx(VfxSlot.TrapPlace, World(e.Pos), Palette.Players[Mathf.Max(0, e.PlayerId) % Palette.Players.Length])) TransientVfx.Spawn(PrimitiveType.Cylinder, World(e.Pos) + Vector3.up * 0.05f, new Vector3(0.3f, 0.02f, 0.3f), new Vector3(1.0f, 0.02f, 1.0f), _trapKitMat, 0.4f, fade: true);
						break;
					case SimEventType.LootCollected:
						if (!_visuals.TryVfx(VfxSlot.LootCollect, World(e.Pos), Palette.Players[Mathf.Max(0, e.PlayerId) % Palette.Players.Length])) TransientVfx.Spawn(PrimitiveType.Cube, World(e.Pos) + Vector3.up * 0.3f, Vector3.one * 0.4f, new Vector3(0.1f, 1.6f, 0.1f), MaterialFactory.Get(Palette.Collectible, transparent: true), 0.3f, fade: true);
						break;
					// Every cue below is presentation only: no simulation value is changed and nothing
					// waits on an effect.
					case SimEventType.LootDestroyed:
						if (!_visuals.TryVfx(VfxSlot.LootDestroyed, World(e.Pos), Palette.Collectible)) SpawnFragments(World(e.Pos) + Vector3.up * 0.3f, MaterialFactory.Get(e.ModelId == MapDefinition.FillerModelId ? Palette.Crate : Palette.Collectible), 4);
						break;
					case SimEventType.ModelBurned:
						if (!_visuals.TryVfx(VfxSlot.Melt, World(e.Pos), Palette.Melt)) TransientVfx.Spawn(PrimitiveType.Sphere, World(e.Pos) + Vector3.up * 0.9f, Vector3.one * 0.5f, new Vector3(0.05f, 0.9f, 0.05f), MaterialFactory.Get(Palette.Melt, transparent: true), 0.45f, fade: true);
						break;
					case SimEventType.BombPlaced:
						if (!_visuals.TryVfx(VfxSlot.TrapPlace, World(e.Pos), Palette.Players[Mathf.Max(0, e.PlayerId) % Palette.Players.Length])) TransientVfx.Spawn(PrimitiveType.Cylinder, World(e.Pos) + Vector3.up * 0.05f, new Vector3(0.9f, 0.02f, 0.9f), new Vector3(0.3f, 0.02f, 0.3f), _seatIndicatorMats[Mathf.Max(0, e.PlayerId) % _seatIndicatorMats.Length], 0.6f, fade: true);
						break;
					case SimEventType.TrapTriggered:
						if (!_visuals.TryVfx(VfxSlot.TrapSink, World(e.Pos), OwnerColor(e.OwnerId))) TransientVfx.Spawn(PrimitiveType.Cylinder, World(e.Pos) + Vector3.up * 0.05f, new Vector3(0.3f, 0.02f, 0.3f), new Vector3(1.6f, 0.02f, 1.6f), OwnerGlassMat(e.OwnerId), 0.5f, fade: true);
						break;
					case SimEventType.TrapReleased:
						// A capture release bursts wider than any other release.
						if (!_visuals.TryVfx(VfxSlot.TrapRise, World(e.Pos), OwnerColor(e.OwnerId))) TransientVfx.Spawn(PrimitiveType.Sphere, World(e.Pos) + Vector3.up * 0.3f, Vector3.one * 0.3f, Vector3.one * (e.Cause == ReleaseCause.Blast ? 2.2f : 1.4f), OwnerGlassMat(e.OwnerId), 0.5f, fade: true);
						break;
					case SimEventType.TrapRearmed:
						if (!_visuals.TryVfx(VfxSlot.TrapRearm, World(e.Pos), OwnerColor(e.OwnerId))) TransientVfx.Spawn(PrimitiveType.Cylinder, World(e.Pos) + Vector3.up * 0.05f, new Vector3(0.9f, 0.02f, 0.9f), new Vector3(0.4f, 0.02f, 0.4f), OwnerGlassMat(e.OwnerId), 0.4f, fade: true);
						break;
					case SimEventType.PlayerDied: {
						Color seatCol = Palette.Players[e.PlayerId % Palette.Players.Length];
						// The defeated body is flung away from the latest blast of this batch.
						bool juiced = JuiceEnabled && StartFling(e, lastBlast, seatCol);
						// Fragments spawn only when neither the PlayerOut effect nor the fling
						// played.
						if (!_visuals.TryVfx(VfxSlot.PlayerOut, World(e.Pos), seatCol) && !juiced) SpawnFragments(World(e.Pos) + Vector3.up * 0.4f, MaterialFactory.Get(seatCol), 8);
						if (IsLocalSeat(e.PlayerId)) { if (CameraRig.ShakeEnabled) CameraRig.Shake(0.225f); HitStop(HitStopDeathSeconds); }
						break;
					}
					case SimEventType.TargetCaptured:
						// The hero card flies to the stealer when the centre presentation accepts it;
						// otherwise the capture flourish plays at the case.
						if (!CentreEnabled || !StartCardFlight(e)) {
							if (!_visuals.TryVfx(VfxSlot.TargetCapture, World(e.Pos), Palette.Target))
							TransientVfx.Spawn(PrimitiveType.Sphere, World(e.Pos) + Vector3.up * 0.5f,
								Vector3.one * 0.3f, Vector3.one * 4f,
								MaterialFactory.Get(Palette.TargetGlass, transparent: true), 0.9f, fade: true);
						}
						break;
				}
				}
			}
			// The batch is consumed here, so every event is handled exactly once, including those
			// applied during catch-up.
			evts.Clear();
		}

		/// <summary>
		/// Drive a seat's body animation through its DraletroAnimatorDriver: PlaceBomb on placing, Rise
		/// out of a released trap, KnockedOut on the seat that is out, Wave on extraction, Victory on
		/// capturing the target, and Dejected on every other seat still in play when a seat wins.
		/// </summary>
		void DriveBodyAnimation(SimEvent e) {
			if (e.Type == SimEventType.RoundEnded) {
				for (int i = 0; i < _players.Count; i++) {
					// The winning seat and seats without a driver are skipped; only seats still in
					// play look dejected.
					if (_players[i].Driver == null || i == e.PlayerId) continue;
					if (Match.Players[i].InPlay) _players[i].Driver.Trigger("Dejected");
				}
				return;
			}
			if (e.PlayerId < 0 || e.PlayerId >= _players.Count) return;
			DraletroAnimatorDriver d = _players[e.PlayerId].Driver;
			if (d == null) return;
			switch (e.Type) {
				case SimEventType.BombPlaced: d.Trigger("PlaceBomb"); break;
				case SimEventType.TrapReleased: d.SetSunk(false); d.Trigger("Rise"); break;
				case SimEventType.PlayerDied: d.Trigger("KnockedOut"); break;
				case SimEventType.TargetCaptured: d.Trigger("Victory"); break;
				case SimEventType.PlayerExtracted: d.Trigger("Wave"); break;
				case SimEventType.TrapRearmed:
					break;
			}
		}

		/// <summary>Spawn a small burst of chunky fragments for a break effect.</summary>
		static void SpawnFragments(Vector3 origin, Material mat, int count) {
			for (int i = 0; i < count; i++) {
				GameObject frag = TransientVfx.Spawn(PrimitiveType.Cube, origin + Random.insideUnitSphere * 0.2f, Vector3.one * 0.22f, Vector3.one * 0.02f, mat, 1.1f, false, true);
				Rigidbody rb = frag.AddComponent<Rigidbody>();
				rb.mass = 0.2f;
				// The point from insideUnitSphere has y ≥ -1, so adding 1.2 up keeps y ≥ 0.2.
				// Every fragment is thrown upward.
				Vector3 dir = (Random.insideUnitSphere + Vector3.up * 1.2f).normalized;
				rb.AddForce(dir * Random.Range(0.8f, 1.6f), ForceMode.Impulse);
				rb.AddTorque(Random.insideUnitSphere * 0.4f, ForceMode.Impulse);
			}
		}

		HudModel.SeatRow BuildSeatRow(Match m, int i) {
			PlayerState ps = m.Players[i];
			var row = new HudModel.SeatRow {
				Seat = i, Present = ps.Present, Local = IsLocalSeat(i), Bot = IsBot(i),
				Name = ps.Name, Color = OwnerColor(i),
			};
			// An empty seat returns with every other field left at its default. Seat numbers are
			// shown 1-based.
			if (!ps.Present) { row.Line = "seat " + (i + 1) + " empty"; row.StateText = ""; return row; }
			row.Team = ps.Team;
			row.Bombs = ps.Bombs; row.Traps = ps.Traps;
			row.BagCount = ps.Haul.Count; row.Treasure = ps.TreasureCount;
			row.Shape = ps.Shape.Name;
			row.Alive = ps.Alive; row.Stunned = ps.Stunned; row.Shielded = ps.Invulnerable;
			row.Extracted = ps.Extracted; row.Captured = ps.CapturedTarget;
			// -2 means not stunned. StateText reads any negative holder as "author".
			row.StunnedBy = ps.Stunned ? ps.StunnedBy : -2;
			// Respawn time when dead, remaining stun time when stunned, and otherwise 0.
			row.StateSeconds = !ps.Alive ? RuleSet.ToSeconds(ps.RespawnTicks) : (ps.Stunned ? RuleSet.ToSeconds(ps.StunRemaining) : 0f);
			// No-bombs is flagged only while the bag holds something that can be melted.
			row.NoBombs = ps.Bombs == 0 && ps.Haul.Count > 0;
			row.MeltUrgent = row.NoBombs && i < _meltHintUntil.Length && Time.time < _meltHintUntil[i];
			// Each local seat shows its own melt key (the second local client's seat uses Right Alt).
			row.MeltKey = row.Local ? (_clients.Length > 1 && _clients[1].Seat == i ? "RightAlt" : "LeftShift") : "melt key";
			// The HUD names what the next melt turns into, as item names only.
			int nextMelt = ps.SuggestedMeltIndex;
			// A negative index means no suggestion; a haul entry of 0 is crate wood.
			row.MeltNext = nextMelt < 0 ? null : (ps.Haul[nextMelt] == 0 ? "crate wood" : "treasure #" + ps.Haul[nextMelt]);
			row.StateText = StateText(m, row, compact: false);
			row.Line = SeatLine(row, compact: false);
			return row;
		}

		/// <summary>
		/// The state phrase per seat: alive and unhindered = nothing, stunned = who holds them and
		/// for how long, respawn = the remaining seconds, no bombs = how to melt one.
		/// </summary>
		static string StateText(Match m, HudModel.SeatRow r, bool compact) {
			if (r.Alive) {
				// The checks run in priority order: extracted, then trapped, then shielded, then
				// out of bombs.
				if (r.Extracted) return compact ? "OUT" : "EXTRACTED";
				if (r.Stunned) return compact
				? "TRAPPED " + r.StateSeconds.ToString("0.0") + "s"
				: "TRAPPED by " + (r.StunnedBy < 0 ? "author" : "P" + (r.StunnedBy + 1)) + " " + r.StateSeconds.ToString("0.0") + "s (tap to struggle, bomb to blast out)";
				if (r.Shielded) return compact ? "SHIELD" : "SPAWN SHIELD";
				if (r.NoBombs) return compact ? "NO BOMBS: " + r.MeltKey + " melts" : (r.MeltUrgent ? "NO BOMBS! " : "NO BOMBS — ") + r.MeltKey + " melts a bag item into a bomb (crate wood first)";
				if (r.Bombs == 0 && r.BagCount == 0) return compact ? "NO BOMBS" : "NO BOMBS, EMPTY BAG — pick up crate wood or leave by a door";
				return "";  // alive and not in recovery phase: the bar is SILENT
			}
			// Outside world mode there is no respawn, so no timer is shown.
			if (!m.Rules.WorldMode) return "DEAD";
			return (compact ? "RESPAWN " : "RESPAWNING ") + r.StateSeconds.ToString("0.0") + "s";
		}

		/// <summary>
		/// One line for a seat row; <paramref name="compact"/> is the single-line short rendering of
		/// the same states.
		/// </summary>
		string SeatLine(HudModel.SeatRow r, bool compact) {
			if (!r.Present) return r.Line;
			// The stored StateText is the long form, so the compact form is rebuilt here.
			string state = compact ? StateText(Match, r, compact: true) : r.StateText;
			// Next-melt glance: item names only.
			string meltGlance = r.MeltNext == null ? "" : compact ? "  melt→" + (r.MeltNext == "crate wood" ? "wood" : r.MeltNext.Replace("treasure ", "")) : "   melt next: " + r.MeltNext;
			// The team is shown only when it is above 0.
			string who = (r.Bot ? "BOT" : "P" + (r.Seat + 1)) + " " + r.Name + (r.Team > 0 ? (compact ? " t" + r.Team : " [team " + r.Team + "]") : "");
			if (compact) return who + "  b" + r.Bombs + " t" + r.Traps + "  bag " + r.BagCount + "/" + r.Treasure + meltGlance + "  " + r.Shape + (state.Length > 0 ? "  " + state : "");
			return who
				+ "   bombs " + r.Bombs + "   traps " + r.Traps
				+ "   bag " + r.BagCount + " (" + r.Treasure + " treasure)" + meltGlance
				+ "   shape " + r.Shape
				+ "   " + state;
		}
	}
}
