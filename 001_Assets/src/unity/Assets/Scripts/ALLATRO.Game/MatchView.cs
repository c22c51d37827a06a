/*
 * Drives the per-frame look of a match's players and of the pooled physics debris from broken
 * cells. RefreshPlayers places each player between its previous and current cell, sinks stunned
 * players, blinks invulnerable ones, then hands off to SeasonBodies. SeasonBodies applies hit
 * stop, steps each body's juice and any shattered bodies, and then ages the debris through
 * TendFragments. Debris comes in prefab sets grouped into three pools (box wrecks, glass cases,
 * target bits), and each pool parks its idle sets in its own band of spots. TryBoxFragments takes
 * a set through TakeFragmentSet, throws it, and UpdateFragments later shrinks it and parks it back
 * in the free list. TopUpFragmentPool then builds sets, at most one at a time, toward the per-kind
 * targets that PlanFragmentPool derives from the map.
 */
using System;
using System.Collections.Generic;
using ALLATRO.Sim;
using ALLATRO.Sim.Transport;
using LitMotion;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ALLATRO.Game
{
    public sealed partial class MatchView
    {
        /// <summary>
        /// Index i pairs _players[i] with Match.Players[i], so Match.Players must hold at least as
        /// many entries as _players. A player is shown only while in play and not hidden by a door.
        /// </summary>
        private void RefreshPlayers(float deltaTime)
        {
            for (int i = 0; i < _players.Count; i++)
            {
                PlayerState player = Match.Players[i];
                PlayerVisual view = _players[i];
                bool visible = player.InPlay && !HiddenByDoor(i);
                view.Root.gameObject.SetActive(visible);

                // MoveProgress is the interpolation factor between PrevPos and Pos: at 0.5 the
                // root sits halfway between the two cells' world points.
                float moveT = player.MoveProgress;
                Vector3 walkPosition = Vector3.Lerp(World(player.PrevPos), World(player.Pos), moveT);
                // Clearing WasInPlay while hidden makes the next visible frame resume the animator
                // driver and lets SeasonBodies snap the juice with Sync instead of easing it.
                if (!visible)
                {
                    view.WasInPlay = false;
                    // A player hidden only by a door still follows the walk, so it reappears where
                    // it should be rather than at a stale spot.
                    if (player.InPlay)
                    {
                        view.Root.position = walkPosition; // keep tracking while hidden
                    }
                    continue;
                }

                // StillTime counts how long the player has stayed on one grid cell and restarts at
                // zero whenever Pos changes.
                if (player.Pos != view.LastPos)
                {
                    view.LastPos = player.Pos;
                    view.StillTime = 0f;
                }
                else
                {
                    view.StillTime += deltaTime;
                }
                // Example: moveT 0.5 gives legValue 1, the peak of the step, and both ends of the
                // move give 0.
                float legValue = Mathf.Sin(moveT * Mathf.PI); // 0 -> 1 -> 0 across the window
                float sinkTarget = player.Stunned ? 1f : 0f;
                // Sinking runs at 5 per second (full depth after 0.2 s of stun) and rising runs at
                // 7 per second (about 0.14 s back to the surface).
                view.Sink = Mathf.MoveTowards(view.Sink, sinkTarget,
                    deltaTime * (sinkTarget > view.Sink ? 5f : 7f));

                // The interpolated height is thrown away: y depends only on the sink amount, down
                // to SinkDepth when fully sunk.
                walkPosition.y = -view.Sink * SinkDepth;
                if (player.Stunned)
                {
                    // A stunned body jitters 0.03 units either side along x, about 7 times a
                    // second.
                    walkPosition.x += Mathf.Sin(Time.time * 45f) * 0.03f;
                }
                view.Root.position = walkPosition;
                view.Root.rotation = Quaternion.Euler(0f, Yaw(player.Facing), 0f);
                if (view.Driver != null)
                {
                    // Ground speed is the distance between the two cells, capped at 1.5, divided
                    // by MoveDuration/60. A one-unit move with MoveDuration 12 gives 1 / 0.2 = 5.
                    // The speed drops to 0 once the move completes or when the duration is zero.
                    float broadStep = player.MoveDuration / 60f;
                    view.Driver.SetGroundSpeed(moveT < 1f && broadStep > 0f
                        ? Mathf.Min(1.5f, Vector3.Distance(World(player.PrevPos), World(player.Pos))) / broadStep
                        : 0f);
                    view.Driver.SetSunk(player.Stunned);
                    // After the match ends, the mood shows whether the player captured the target.
                    // Before that, stun shows sad, holding treasure shows happy, and anything else
                    // shows normal.
                    int mood = Match.Phase == MatchPhase.Ended
                        ? (player.CapturedTarget ? DraletroAnimatorDriver.MoodHappy : DraletroAnimatorDriver.MoodSad)
                        : player.Stunned ? DraletroAnimatorDriver.MoodSad
                        : player.TreasureCount > 0 ? DraletroAnimatorDriver.MoodHappy
                        : DraletroAnimatorDriver.MoodNormal;
                    view.Driver.SetMood(mood);
                    if (!view.WasInPlay) view.Driver.Resume(); // unpause a resumed seat
                }
                else
                {
                    // Bodies without an animator driver bob up by at most 0.3 and stretch up to
                    // 25% taller at the peak of each step.
                    float legAmount = legValue * 0.3f;
                    view.Body.localPosition = new Vector3(0f, 0.4f + legAmount, 0f);
                    view.Nose.localPosition = new Vector3(0f, SinkDepth + legAmount, 0.32f); // mouth on the head
                    view.Body.localScale = new Vector3(0.6f, 0.4f * (1f + 0.25f * legValue), 0.6f); // squash & stretch
                    view.BodyRenderer.sharedMaterial = player.Stunned ? view.Stunned : view.Normal;
                }
                // The invulnerability blink flips 12 times a second and is off on every even
                // twelfth of a second.
                bool blink = player.Invulnerable && Mathf.FloorToInt(Time.time * 12f) % 2 == 0;
                // Driven bodies blink by disabling their renderers so the animation keeps running.
                // Plain bodies simply switch their Body object off.
                if (view.Driver != null) Blink(view, blink);
                else view.Body.gameObject.SetActive(!blink);
            }
            // Runs after the loop because it reads the WasInPlay values that the loop above has
            // just used.
            SeasonBodies(deltaTime);
        }

        /// <summary>
        /// Does nothing when the state is unchanged. Only renderers that were enabled are switched
        /// off and recorded, so any renderer that was already off stays off on restore.
        /// BlinkScratch is a shared list, so it is emptied straight after use.
        /// </summary>
        private static void Blink(PlayerVisual v, bool off)
        {
            if (off == v.BlinkedOff) return;
            v.BlinkedOff = off;
            if (off)
            {
                v.Body.GetComponentsInChildren(false, BlinkScratch);
                foreach (Renderer r in BlinkScratch)
                {
                    if (!r.enabled) continue;
                    r.enabled = false;
                    v.Blinked.Add(r);
                }
                BlinkScratch.Clear();
            }
            else
            {
                // Null checks skip renderers that were destroyed while blinked off.
                foreach (Renderer r in v.Blinked)
                    if (r != null) r.enabled = true;
                v.Blinked.Clear();
            }
        }

        /// <summary>True while a hit pause is holding gameplay time.</summary>
        public bool HitStopActive => HitStopEnabled && _hitStopLeft > 0f;

        /// <summary>Describe-only snapshot of bodies currently flying as shards.</summary>
        public int FlingsInFlight => _shatter.Flights;

        /// <summary>Describe/test seam: shatter geometry (origin, bounds) for proofs.</summary>
        public BodyShatter Shatter => _shatter;

        /// <summary>
        /// During hit stop, gameplay delta is zero, so juice and shards freeze. The hit-stop
        /// countdown and the fragments still use real deltaTime.
        /// </summary>
        private void SeasonBodies(float deltaTime)
        {
            bool hitStop = HitStopActive;
            float gameplayDeltaTime = hitStop ? 0f : deltaTime;
            using (SeasonMarker.Auto())
            {
                // Compares the match tick with the join tick of the first client, so _clients must
                // hold at least one entry here.
                bool recruited = Match.TickCount > _clients[0].JoinTick;
                for (int i = 0; i < _players.Count; i++)
                {
                    PlayerVisual view = _players[i];
                    PlayerState player = Match.Players[i];
                    if (!player.InPlay) continue;
                    // The animator speed is written only when the frozen state flips, which keeps
                    // the body's own frozen flag in step with it.
                    if (view.Driver != null) view.Driver.Held = hitStop;
                    else if (view.Animator != null && view.Frozen != hitStop)
                    {
                        view.Frozen = hitStop;
                        view.Animator.speed = hitStop ? 0f : 1f;
                    }
                    if (view.Juice != null)
                    {
                        // A player who has just come back, or whose juice is switched off, is
                        // synced to the sim state rather than stepped.
                        if (!JuiceEnabled || !view.WasInPlay)
                        {
                            view.Juice.Sync(player);
                        }
                        else view.Juice.Step(player, gameplayDeltaTime, recruited);
                    }
                    // Setting WasInPlay here, after RefreshPlayers has read it, means Resume and
                    // Sync run on one frame only.
                    view.WasInPlay = true;
                }
                if (_hitStopLeft > 0f) _hitStopLeft -= deltaTime;
            }
            if (_shatter.Flights > 0)
            {
                // Shards step on gameplay time, so they hang in the air during a hit pause.
                using (FlingMarker.Auto()) _shatter.Step(gameplayDeltaTime);
            }
            TendFragments(deltaTime);
        }

        /// <summary>
        /// Takes the larger value, so a short pause never cuts a longer one that is already
        /// running. When hit stop is disabled the request is ignored.
        /// </summary>
        private void HitStop(float seconds)
        {
            if (HitStopEnabled) _hitStopLeft = Mathf.Max(_hitStopLeft, seconds);
        }

        /// <summary>
        /// Shake strength falls off linearly with the cell distance from the blast to the nearest
        /// in-play seated body. With ShakeFullCells 2 and ShakeZeroCells 8, a distance of 5 gives 1
        /// - 3/6 = 0.5 of ShakeAmplitude. Distances beyond the zero distance give no shake.
        /// </summary>
        private void ShakeForBlast(GridPos centre)
        {
            if (!CameraRig.ShakeEnabled) return;
            // Closest seated body; with none in play, the camera's follow target.
            float bestDist = float.PositiveInfinity;
            for (int i = 0; i < _clients.Length; i++)
            {
                int seat = _clients[i].Seat;
                // Unseated clients (negative seat), out-of-range seats and players out of play are
                // left out.
                if (seat < 0 || seat >= Match.Players.Count || !Match.Players[seat].InPlay) continue;
                GridPos p = Match.Players[seat].Pos;
                bestDist = Mathf.Min(bestDist, Mathf.Sqrt(
                    (p.X - centre.X) * (p.X - centre.X) + (p.Y - centre.Y) * (p.Y - centre.Y)));
            }
            if (float.IsPositiveInfinity(bestDist))
            {
                // With no body in play, distance is measured from the last follow target, using
                // its x/z against the cell's X/Y.
                bestDist = Vector2.Distance(new Vector2(_lastFollowTarget.x, _lastFollowTarget.z),
                    new Vector2(centre.X, centre.Y));
            }
            float shake = Mathf.Clamp01(1f - (bestDist - ShakeFullCells) / (ShakeZeroCells - ShakeFullCells));
            if (shake > 0f) CameraRig.Shake(ShakeAmplitude * shake);
        }

        // A blast's tally: the distinct cells popped in the chain just before it,
        // plus the distinct cells of players hit right after it.
        private static int BlastHits(List<SimEvent> events, int index)
        {
            // One set serves both scans, so a player dying on a cell that was also popped adds no
            // second hit.
            int hits = 0;
            var counted = new HashSet<GridPos>();
            // Walks back from the blast and stops at the first event that isn't part of the pop
            // chain. Loot and trap events are passed over but not counted. Only box and target
            // pops at distinct cells add a hit.
            for (int i = index - 1; i >= 0; i--)
            {
                SimEventType type = events[i].Type;
                if (type != SimEventType.BoxDestroyed && type != SimEventType.TargetRevealed
                    && type != SimEventType.LootDestroyed && type != SimEventType.TrapDestroyed
                    && type != SimEventType.TrapReleased) break;
                if ((type == SimEventType.BoxDestroyed || type == SimEventType.TargetRevealed)
                    && counted.Add(events[i].Pos)) hits++;
            }
            // Walks forward over deaths and loot drops. For example, Box(1,1), Target(2,1), blast,
            // Died(3,1), LootDropped, Died(3,1) gives 3 hits.
            for (int i = index + 1; i < events.Count; i++)
            {
                SimEventType type = events[i].Type;
                if (type != SimEventType.PlayerDied && type != SimEventType.LootDropped) break;
                if (type == SimEventType.PlayerDied && counted.Add(events[i].Pos)) hits++;
            }
            return hits;
        }

        private bool StartFling(SimEvent e, GridPos? blast, Color seatColor)
        {
            // Returns false, launching nothing, for an unknown player, a missing board, a body
            // without an animator driver, or a body that is inactive in the hierarchy.
            if (e.PlayerId < 0 || e.PlayerId >= _players.Count || _board == null) return false;
            PlayerVisual view = _players[e.PlayerId];
            if (view.Driver == null || view.Root == null || !view.Body.gameObject.activeInHierarchy) return false;
            using (FlingMarker.Auto())
            {
                // Shards fly out from the blast's world point when a blast is known, and otherwise
                // from the body itself.
                Vector3 launchPoint = blast.HasValue ? _board.TransformPoint(World(blast.Value)) : view.Body.position;
                // The ground rectangle is Width by Height cells and starts half a cell below the
                // board origin on both axes.
                var ground = new BodyShatter.Ground(_board, 0f,
                    new Rect(-0.5f, -0.5f, Match.Map.Width, Match.Map.Height));
                return _shatter.Launch(view.Body.gameObject, launchPoint, ground, seatColor, ShatterEnabled);
            }
        }

        /// <summary>Thrown fragment sets still drifting.</summary>
        public int FragmentSetsFlying => _fragmentsFlying.Count;
        /// <summary>Pooled fragment sets waiting to be thrown.</summary>
        public int FragmentSetsFree => _fragmentsFree.Count;

        /// <summary>The piece transforms of every thrown set.</summary>
        public IEnumerable<Transform> FlyingFragmentPieces()
        {
            // Yields every piece of every thrown set, in list order.
            for (int i = 0; i < _fragmentsFlying.Count; i++)
                for (int j = 0; j < _fragmentsFlying[i].Pieces.Length; j++)
                    yield return _fragmentsFlying[i].Pieces[j];
        }

        // The point a vented set flies away from: the first later blast that
        // covers the cell, else the cell itself.
        private static Vector3 BlastPointFor(List<SimEvent> events, int from, GridPos cell)
        {
            // The search starts after index from. A blast with a null cell list counts as covering
            // every cell, and the fly-away point is raised half a unit.
            for (int i = from + 1; i < events.Count; i++) // the blast emits right after its own pops
            {
                SimEvent blast = events[i];
                if (blast.Type != SimEventType.BombExploded) continue;
                if (blast.Cells == null || blast.Cells.Contains(cell))
                    return World(blast.Pos) + Vector3.up * 0.5f;
            }
            return World(cell); // a stacked vent without a blast: at its own cell
        }

        // A pooled set is reused when one is free. Returns whether a set
        // actually vented.
        private bool TryBoxFragments(GridPos cell, VisualSlot slot, Vector3 blastPoint)
        {
            // Returns false when there is no board, the slot is unbound, the variant's prefab is
            // missing, or no set can be taken.
            if (_board == null || !_visuals.Has(slot)) return false;
            using (FragmentMarker.Auto())
            {
                // Only box-pool slots pick a per-cell variant. Glass and target sets always use
                // variant 0.
                int variant = PoolOf(slot) == BoxPool ? BoxVariant(slot, cell.X, cell.Y) : 0;
                if (_visuals.Prefab(slot, variant) == null) return false;
                FragmentSet set = TakeFragmentSet(slot, variant);
                if (set == null) return false;
                // Target sets are re-tinted on every throw so that they pick up the current grade
                // glow.
                if (PoolOf(slot) == TargetPool) TintFragmentSet(set); // tint target bits
                set.Root.localPosition = World(cell);
                set.Time = 0f;
                set.Shrinking = false;
                for (int i = 0; i < set.Pieces.Length; i++)
                {
                    Transform piece = set.Pieces[i];
                    Rigidbody body = set.Bodies[i];
                    // The piece is made kinematic first so the pose reset cannot be fought by
                    // physics. It is released again just below.
                    if (!body.isKinematic) body.isKinematic = true; // follows the parent, no self-push
                    piece.localPosition = set.RestPositions[i];
                    piece.localRotation = set.RestRotations[i];
                    set.Visuals[i].localScale = set.RestScales[i];
                    if (set.Renderers[i] != null) set.Renderers[i].enabled = true;
                    body.isKinematic = false;
                    // Each piece flies away from the blast point. A piece lying exactly on that
                    // point goes straight up instead of dividing by zero.
                    Vector3 dir = piece.position - blastPoint;
                    dir = dir.sqrMagnitude > 0.000001f ? dir.normalized : Vector3.up;
                    body.linearVelocity = dir * (FragmentSpeed * Jitter())
                        + Vector3.up * (FragmentLift * Jitter());
                    body.angularVelocity = UnityEngine.Random.onUnitSphere * (FragmentSpin * UnityEngine.Random.Range(0.4f, 1f));
                    OrientFragmentSeam(piece, dir);
                }
                // Appending keeps _fragmentsFlying in throw order, oldest first, which
                // TakeFragmentSet and TakeOldest rely on.
                _fragmentsFlying.Add(set);
                return true;
            }
        }

        /// <summary>
        /// Returns a scale factor of 1 ± FragmentJitter, uniformly random.
        /// </summary>
        private static float Jitter() => 1f + UnityEngine.Random.Range(-FragmentJitter, FragmentJitter);

        /// <summary>The fragment family for a vented cell: crates, glass cases,
        /// or solid collectible boxes.</summary>
        private VisualSlot FragmentSlotFor(SimEvent e)
        {
            // Filler and trap boxes break as crates. Other cells are chosen by the map cell's
            // Transparent flag, so e.Pos must lie inside the map.
            if (e.ModelId == MapDefinition.FillerModelId || e.ModelId == MapDefinition.TrapBoxModelId) return VisualSlot.CrateFragments;
            return Match.Map.Cells[e.Pos.X, e.Pos.Y].Transparent
                ? VisualSlot.GlassCaseFragments
                : VisualSlot.CollectibleBoxFragments;
        }

        /// <summary>Which fragment pool a slot belongs to: cube wrecks (crate
        /// and collectible box), case shards, or target bits.</summary>
        private static int PoolOf(VisualSlot slot)
        {
            // Any slot other than the target and glass fragments falls into the box pool, crates
            // and collectible boxes included.
            switch (slot)
            {
                case VisualSlot.TargetCaseFragments: return TargetPool;
                case VisualSlot.GlassCaseFragments: return GlassPool;
                default: return BoxPool;
            }
        }

        /// <summary>How many sets a pool may hold.</summary>
        private static int PoolSize(int pool)
        {
            switch (pool)
            {
                case TargetPool: return TargetFragmentPoolSize;
                case GlassPool: return GlassFragmentPoolSize;
                default: return FragmentPoolSize;
            }
        }

        /// <summary>
        /// Each pool's band starts here and spans PoolSize spots. The target band is fixed at 16,
        /// so the bands stay apart only while the box and glass pool sizes add up to 16.
        /// </summary>
        private static int PoolFirstSpot(int pool)
        {
            switch (pool)
            {
                case GlassPool: return FragmentPoolSize; // parking: wreck 0-11, case 12-15, target 16
                case BoxPool: return 0;
                default: return 16;
            }
        }

        /// <summary>
        /// Tries four sources in order. First the most recently parked free set of the exact slot
        /// and variant. Next a new build if the pool is under its cap. Then the oldest in-flight
        /// set of the same slot and variant, snatched mid-air. Last, the oldest set in the same
        /// pool (flying before free), which is destroyed and rebuilt.
        /// </summary>
        private FragmentSet TakeFragmentSet(VisualSlot slot, int variant = 0)
        {
            for (int i = _fragmentsFree.Count - 1; i >= 0; i--)
                if (_fragmentsFree[i].Slot == slot && _fragmentsFree[i].Variant == variant)
                { FragmentSet standing = _fragmentsFree[i]; _fragmentsFree.RemoveAt(i); return standing; }
            int pool = PoolOf(slot);
            // A build that fails here, with parking full or the prefab missing, returns null
            // without trying the later steps.
            if (PoolCount(pool) < PoolSize(pool)) return BuildFragmentSet(slot, variant);
            for (int i = 0; i < _fragmentsFlying.Count; i++)
                if (_fragmentsFlying[i].Slot == slot && _fragmentsFlying[i].Variant == variant)
                { FragmentSet thrown = _fragmentsFlying[i]; _fragmentsFlying.RemoveAt(i); return thrown; }
            FragmentSet victim = TakeOldest(_fragmentsFlying, pool) // recycle this family's own sets first
                ?? TakeOldest(_fragmentsFree, pool);
            if (victim == null) return null;
            // Destroying the victim frees its parking spot for the rebuild that follows.
            DestroyFragmentSet(victim);
            return BuildFragmentSet(slot, variant);
        }

        /// <summary>
        /// Counts sets in the pool whether they are flying or parked.
        /// </summary>
        private int PoolCount(int pool)
        {
            int count = 0;
            for (int i = 0; i < _fragmentsFlying.Count; i++)
                if (PoolOf(_fragmentsFlying[i].Slot) == pool) count++;
            for (int i = 0; i < _fragmentsFree.Count; i++)
                if (PoolOf(_fragmentsFree[i].Slot) == pool) count++;
            return count;
        }

        /// <summary>Removes and returns the OLDEST set of a pool, or null when
        /// the pool has none in the list.</summary>
        private static FragmentSet TakeOldest(List<FragmentSet> sets, int pool)
        {
            // The first match is the oldest one, because both lists only ever grow by appending.
            for (int i = 0; i < sets.Count; i++)
                if (PoolOf(sets[i].Slot) == pool)
                { FragmentSet oldest = sets[i]; sets.RemoveAt(i); return oldest; }
            return null;
        }

        /// <summary>
        /// Returns null when the prefab is missing or the pool's parking band is full. Otherwise it
        /// returns a parked, hidden, kinematic set that has already been tinted.
        /// </summary>
        private FragmentSet BuildFragmentSet(VisualSlot slot, int variant = 0)
        {
            GameObject prefab = _visuals.Prefab(slot, variant);
            if (prefab == null) return null;
            int slotIndex = -1;
            int pool = PoolOf(slot);
            int from = PoolFirstSpot(pool);
            int to = from + PoolSize(pool);
            for (int i = from; i < to; i++) // each family parks in its own band
                if (!_fragmentParkingTaken[i]) { slotIndex = i; break; }
            if (slotIndex < 0) return null; // every parking spot of this pool is taken
            // The shared fragments root is created on first use under _root, and ClearFragments
            // resets it to null.
            if (_fragmentsRoot == null)
            {
                _fragmentsRoot = new GameObject("Fragments").transform;
                _fragmentsRoot.SetParent(_root, false);
            }
            GameObject copy = UnityEngine.Object.Instantiate(prefab, _fragmentsRoot, false); // copies keep the prefab's piece rotations
            copy.name = slot.ToString();
            _fragmentParkingTaken[slotIndex] = true;
            copy.transform.localPosition = ParkingSpot(slotIndex);
            // Each rigidbody, inactive ones included, becomes one piece. All the per-piece arrays
            // share the same index.
            Rigidbody[] bodies = copy.GetComponentsInChildren<Rigidbody>(true);
            var set = new FragmentSet
            {
                Slot = slot, Variant = variant, Prefab = prefab, ParkingSlot = slotIndex,
                Root = copy.transform, Bodies = bodies,
                Pieces = new Transform[bodies.Length], Visuals = new Transform[bodies.Length],
                Renderers = new Renderer[bodies.Length], BaseMaterials = new Material[bodies.Length][],
                RestPositions = new Vector3[bodies.Length], RestRotations = new Quaternion[bodies.Length],
                RestScales = new Vector3[bodies.Length],
            };
            for (int i = 0; i < bodies.Length; i++)
            {
                Transform piece = bodies[i].transform;
                Renderer renderer = piece.GetComponentInChildren<Renderer>(true); // cubes skin the mesh child
                set.Pieces[i] = piece;
                set.Renderers[i] = renderer;
                // Visuals is the transform that gets scaled during the shrink: the renderer's own
                // transform when there is one, otherwise the piece itself.
                set.Visuals[i] = renderer != null ? renderer.transform : piece;
                // The untinted materials are kept so every tint starts again from the originals
                // instead of building on an earlier tint.
                set.BaseMaterials[i] = renderer != null ? renderer.sharedMaterials : null;
                set.RestPositions[i] = piece.localPosition;
                set.RestRotations[i] = piece.localRotation;
                set.RestScales[i] = set.Visuals[i].localScale;
                bodies[i].isKinematic = true; // kinematic so colliders + triggers work but no self-push
                if (renderer != null) renderer.enabled = false; // hidden while parked
            }
            TintFragmentSet(set);
            return set;
        }

        /// <summary>
        /// Spots run along +x: spot 3 lies 3 × FragmentParkingSpacing right of FragmentParking.
        /// </summary>
        private static Vector3 ParkingSpot(int slot) => FragmentParking + Vector3.right * (slot * FragmentParkingSpacing);

        /// <summary>Tints each piece's opaque materials with the family's body
        /// colour; transparent materials keep their own. Target bits also take
        /// the target's grade glow when the centre is enabled.</summary>
        private void TintFragmentSet(FragmentSet set)
        {
            // Box sets take the style's box colour and case and target sets take CaseTint; with no
            // style, everything is white.
            int pool = PoolOf(set.Slot);
            Color color = _style == null ? Color.white : pool == BoxPool ? _style.Box : _style.CaseTint;
            // Glow applies only to target sets, and only while the centre is enabled and a match
            // exists.
            bool glow = pool == TargetPool && CentreEnabled && Match != null;
            MaterialGrade pieceGrade = glow ? TargetGrade() : MaterialGrade.Wood;
            for (int p = 0; p < set.Renderers.Length; p++)
            {
                Renderer renderer = set.Renderers[p];
                if (renderer == null || set.BaseMaterials[p] == null) continue;
                Material[] saved = set.BaseMaterials[p];
                var skinned = new Material[saved.Length];
                for (int m = 0; m < saved.Length; m++)
                {
                    // A render queue of 2500 or less (Unity's opaque and alpha-test range) is
                    // treated as body skin and tinted. Materials in later queues keep their own
                    // look.
                    bool bodySkin = saved[m] != null && saved[m].renderQueue <= 2500;
                    skinned[m] = !bodySkin ? saved[m]
                        : glow ? CaseGlow(MaterialFactory.Tinted(saved[m], color), pieceGrade)
                        : MaterialFactory.Tinted(saved[m], color);
                }
                renderer.sharedMaterials = skinned;
            }
        }

        private void DestroyFragmentSet(FragmentSet set)
        {
            // Frees the parking spot and destroys the set's objects. Removing the set from its
            // list is left to the caller.
            if (set.ParkingSlot >= 0 && set.ParkingSlot < _fragmentParkingTaken.Length)
                _fragmentParkingTaken[set.ParkingSlot] = false;
            if (set.Root != null) UnityEngine.Object.Destroy(set.Root.gameObject);
        }

        /// <summary>Ages the flying sets back into the pool and builds at most
        /// one missing reservation every few frames.</summary>
        private void TendFragments(float dt)
        {
            // Skips all work with no board, in the lobby, or when nothing is flying and both
            // features are off. Sets that are still flying finish their flight even after the
            // features are turned off.
            if (_board == null || InLobbyView || (_fragmentsFlying.Count == 0 && !FragmentsEnabled && !CentreEnabled)) return;
            using (FragmentMarker.Auto())
            {
                if (_fragmentsFlying.Count > 0) UpdateFragments(dt);
                if (!FragmentsEnabled && !CentreEnabled) return;
                // After a successful top-up, the next two calls are skipped, so at most one set is
                // built or swapped every third call.
                if (_fragmentBuildCooldown > 0) { _fragmentBuildCooldown--; return; }
                if (TopUpFragmentPool()) _fragmentBuildCooldown = 2; // spread the cold build across ticks
            }
        }

        private void UpdateFragments(float dt)
        {
            // Iterates backward so that RemoveAt leaves the unvisited indices intact.
            for (int i = _fragmentsFlying.Count - 1; i >= 0; i--)
            {
                FragmentSet set = _fragmentsFlying[i];
                if (set.Root == null) { _fragmentsFlying.RemoveAt(i); continue; } // destroyed elsewhere
                set.Time += dt;
                // A set flies freely for FragmentSeconds, then freezes where it lies and shrinks
                // linearly over FragmentShrinkSeconds. With 1.5 and 0.5, a Time of 1.75 leaves a
                // scale of 0.5. At zero it is parked and moved to the free list.
                if (set.Time < FragmentSeconds) continue;
                if (!set.Shrinking)
                {
                    set.Shrinking = true;
                    for (int b = 0; b < set.Bodies.Length; b++) set.Bodies[b].isKinematic = true; // settles where it lands
                }
                float remaining = 1f - Mathf.Clamp01((set.Time - FragmentSeconds) / FragmentShrinkSeconds);
                if (remaining <= 0f)
                {
                    ParkFragmentSet(set);
                    _fragmentsFlying.RemoveAt(i);
                    _fragmentsFree.Add(set);
                }
                else
                    for (int p = 0; p < set.Visuals.Length; p++)
                        set.Visuals[p].localScale = set.RestScales[p] * remaining;
            }
        }

        /// <summary>Brings a finished set back to its parking slot and rest pose.</summary>
        private static void ParkFragmentSet(FragmentSet s)
        {
            // Root must still exist here, and both callers check that first.
            s.Root.localPosition = ParkingSpot(s.ParkingSlot);
            for (int p = 0; p < s.Pieces.Length; p++)
            {
                Transform piece = s.Pieces[p];
                Rigidbody body = s.Bodies[p];
                if (!body.isKinematic) body.isKinematic = true;
                piece.localPosition = s.RestPositions[p];
                piece.localRotation = s.RestRotations[p];
                s.Visuals[p].localScale = s.RestScales[p];
                if (s.Renderers[p] != null) s.Renderers[p].enabled = false;
            }
        }

        /// <summary>Builds at most one missing reservation toward the planned
        /// targets; at the cap, swaps out one idle surplus box set instead.
        /// Returns whether the pool changed.</summary>
        private bool TopUpFragmentPool()
        {
            // Priority order is target bits, then glass, then box kinds. Glass and box top-ups
            // also require FragmentsEnabled.
            if (CentreEnabled && PoolCount(TargetPool) < _fragmentTargetTarget
                && BuildFragmentSet(VisualSlot.TargetCaseFragments) is FragmentSet targetHold)
            {
                _fragmentsFree.Add(targetHold);
                return true;
            }
            if (!FragmentsEnabled) return false;
            if (PoolCount(GlassPool) < _fragmentGlassTarget
                && BuildFragmentSet(VisualSlot.GlassCaseFragments) is FragmentSet span)
            {
                _fragmentsFree.Add(span);
                return true;
            }
            // Cube wreck: the four box kinds, compared against their targets.
            var counts = new int[BoxKinds];
            var free = new int[BoxKinds];
            int boxTotal = 0;
            // Tallies each box kind across both lists and counts separately how many of each are
            // parked.
            for (int i = 0; i < _fragmentsFlying.Count; i++)
                { int k = BoxKind(_fragmentsFlying[i]); if (k >= 0) { counts[k]++; boxTotal++; } }
            for (int i = 0; i < _fragmentsFree.Count; i++)
                { int k = BoxKind(_fragmentsFree[i]); if (k >= 0) { counts[k]++; free[k]++; boxTotal++; } }
            int need = -1;
            int surplus = -1;
            for (int k = 0; k < BoxKinds; k++)
            {
                int deficit = _fragmentBoxTargets[k] - counts[k];
                // need is the kind with the largest deficit, with ties going to the lower index.
                // surplus is the first kind over its target that has a parked set, since in-flight
                // sets are never destroyed here.
                if (deficit > 0 && (need < 0 || deficit > _fragmentBoxTargets[need] - counts[need])) need = k;
                if (deficit < 0 && free[k] > 0 && surplus < 0) surplus = k;
            }
            if (need < 0) return false; // balanced: nothing missing
            // Once the box pool is at its cap, one parked surplus set is destroyed instead of
            // building. This frees room for the needed kind on a later call, and it still counts
            // as a change.
            if (boxTotal >= FragmentPoolSize)
            {
                if (surplus < 0) return false;
                for (int i = 0; i < _fragmentsFree.Count; i++)
                    if (BoxKind(_fragmentsFree[i]) == surplus)
                    {
                        DestroyFragmentSet(_fragmentsFree[i]);
                        _fragmentsFree.RemoveAt(i);
                        return true;
                    }
                return false;
            }
            // need % 2 gives the variant: kinds 0 and 1 are crate variants 0 and 1, and kinds 2
            // and 3 are collectible variants 0 and 1.
            FragmentSet cube = BuildFragmentSet(BoxKindSlot(need), need % 2);
            if (cube == null) return false;
            _fragmentsFree.Add(cube);
            return true;
        }

        /// <summary>Box-kind index (0..3) -> its variant's visual slot.</summary>
        private static VisualSlot BoxKindSlot(int kind)
            => kind < 2 ? VisualSlot.CrateFragments : VisualSlot.CollectibleBoxFragments;

        /// <summary>Which box-kind a set is (0..3), or -1 for a non-box set: the
        /// slot and variant are the whole identity.</summary>
        private static int BoxKind(FragmentSet s)
        {
            // Crate variant v maps to kind v and collectible variant v maps to kind 2 + v. Every
            // other slot gives -1.
            if (s.Slot == VisualSlot.CrateFragments) return s.Variant;
            return s.Slot == VisualSlot.CollectibleBoxFragments ? 2 + s.Variant : -1;
        }

        /// <summary>Parks every in-flight set at its slot with its rest pose
        /// restored.</summary>
        private void ParkAllFragments()
        {
            // Sets whose root was destroyed are dropped by the Clear below without being parked.
            for (int i = 0; i < _fragmentsFlying.Count; i++)
            {
                FragmentSet set = _fragmentsFlying[i];
                if (set.Root == null) continue;
                ParkFragmentSet(set);
                _fragmentsFree.Add(set);
            }
            _fragmentsFlying.Clear();
        }

        /// <summary>Destroys every set and its root.</summary>
        private void ClearFragments()
        {
            // The root is nulled after it is destroyed, so BuildFragmentSet creates a fresh one
            // next time.
            for (int i = 0; i < _fragmentsFlying.Count; i++) DestroyFragmentSet(_fragmentsFlying[i]);
            for (int i = 0; i < _fragmentsFree.Count; i++) DestroyFragmentSet(_fragmentsFree[i]);
            _fragmentsFlying.Clear();
            _fragmentsFree.Clear();
            if (_fragmentsRoot != null) { UnityEngine.Object.Destroy(_fragmentsRoot.gameObject); _fragmentsRoot = null; }
        }

        /// <summary>
        /// Resets every target and the build cooldown, and keeps parked sets only if their prefab
        /// is still the one bound. Kept sets are re-tinted so they pick up the current style.
        /// In-flight sets are not checked here.
        /// </summary>
        private void PlanFragmentPool()
        {
            // Per-kind pool targets: each box kind's share of the pool tracks its
            // share of the map's breakables, with at least one of each kind present.
            System.Array.Clear(_fragmentBoxTargets, 0, 4);
            _fragmentGlassTarget = 0;
            _fragmentTargetTarget = _visuals.Has(VisualSlot.TargetCaseFragments) ? 1 : 0;
            _fragmentBuildCooldown = 0;
            for (int i = _fragmentsFree.Count - 1; i >= 0; i--)
            {
                // Sets built from a prefab that is no longer bound are dropped.
                if (_fragmentsFree[i].Prefab == _visuals.Prefab(_fragmentsFree[i].Slot, _fragmentsFree[i].Variant))
                { TintFragmentSet(_fragmentsFree[i]); continue; }
                DestroyFragmentSet(_fragmentsFree[i]);
                _fragmentsFree.RemoveAt(i);
            }
            // Tallies the map's box cells: filler and trap boxes add to a crate variant,
            // transparent boxes add to the glass total, and other boxes add to a collectible
            // variant. Cells with ModelId 1000 are left out.
            MapDefinition map = Match.Map;
            var counts = new int[BoxKinds]; // 0-1 crate variants, 2-3 solid collectible variants
            int total = 0;
            for (int x = 0; x < map.Width; x++)
                for (int y = 0; y < map.Height; y++)
                {
                    Cell cell = map.Cells[x, y];
                    if (cell.Content != CellContent.Box) continue;
                    if (cell.ModelId == MapDefinition.FillerModelId || cell.ModelId == MapDefinition.TrapBoxModelId) counts[BoxVariant(VisualSlot.CrateFragments, x, y)]++;
                    else if (cell.ModelId != 1000)
                    {
                        if (cell.Transparent) total++;
                        else counts[2 + BoxVariant(VisualSlot.CollectibleBoxFragments, x, y)]++;
                    }
                }
            // A kind with no fragment prefab gets no pool share.
            for (int k = 0; k < BoxKinds; k++)
                if (_visuals.Prefab(BoxKindSlot(k), k % 2) == null) counts[k] = 0;
            // The glass target is the number of transparent boxes, capped at the glass pool size.
            if (_visuals.Has(VisualSlot.GlassCaseFragments)) _fragmentGlassTarget = Mathf.Min(GlassFragmentPoolSize, total);
            int boxTotal = 0;
            for (int k = 0; k < BoxKinds; k++) boxTotal += counts[k];
            // Up to FragmentPoolSize sets are shared out by each kind's share of the boxes, with
            // at least 1 per present kind. The sums are rounded with Unity's half-to-even
            // rounding. For counts [6,2,0,4] with cast 8, the targets come out as 4, 1 (from
            // 1.33), 0 and 3 (from 2.67).
            int cast = Mathf.Min(FragmentPoolSize, boxTotal);
            if (cast == 0) return;
            int assigned = 0;
            int largest = 0;
            for (int k = 0; k < BoxKinds; k++)
                if (counts[k] != 0)
                {
                    _fragmentBoxTargets[k] = Mathf.Max(1, Mathf.RoundToInt((float)cast * counts[k] / boxTotal));
                    assigned += _fragmentBoxTargets[k];
                    if (counts[k] > counts[largest]) largest = k;
                }
            // The leftover goes to the most common kind and can be negative. For counts [1,1,1,9]
            // with cast 8, the floors give 1,1,1 plus 6, which is 9, so kind 3 drops to 5.
            _fragmentBoxTargets[largest] += cast - assigned; // rounding correction
        }
        /// <summary>
        /// Yaw in degrees about the y axis; any direction other than Up, Right and Down turns to
        /// 270.
        /// </summary>
        private static float Yaw(Direction d) => d switch
        {
            Direction.Up => 0f, Direction.Right => 90f, Direction.Down => 180f, _ => 270f
        };
        /// <summary>Cards in flight across all boards (describe / test seam).</summary>
        public int CardFlights => _cardFlights.Count;

        /// <summary>Glow colour per material grade; the centre crystal cycles its
        /// hue over time, about 12.5 s per cycle.</summary>
        private static Color GradeColour(MaterialGrade grade)
        {
            // Silver and gold are fixed colours and crystal changes hue over time. Every other
            // grade uses the palette's target colour.
            switch (grade)
            {
                case MaterialGrade.Silver:
                    return new Color(0.8f, 0.9f, 1f);
                case MaterialGrade.Gold:
                    return new Color(1f, 0.75f, 0.35f);
                case MaterialGrade.Crystal:
                    return Color.HSVToRGB(CrystalHue(), 0.45f, 1f);
                default:
                    return Palette.Target;
            }
        }

        /// <summary>
        /// Hue wraps from 0 to 1, so one full cycle takes 1 / CrystalHueHz seconds.
        /// </summary>
        private static float CrystalHue()
            => Mathf.Repeat(Time.time * CrystalHueHz, 1f);
    }
}
