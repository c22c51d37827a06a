using System;
using ALLATRO.Sim;
using ALLATRO.Sim.Transport;
using LitMotion;
using LitMotion.Extensions;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ALLATRO.Game
{
    public sealed partial class MatchView
    {
        private void BuildCells()
        {
            _cards = CardLibrary.Available;
            _targetCardCopy = -1;
            var cells = new GameObject("Cells").transform;
            cells.SetParent(_board, false);
            var box = MaterialFactory.Get(Palette.Box);
            var glass = MaterialFactory.Get(Palette.Glass, transparent: true);
            var targetGlass = MaterialFactory.Get(Palette.TargetGlass, transparent: true);
            var target = MaterialFactory.Get(Palette.Target);
            var itemGlass = MaterialFactory.Get(Palette.Collectible);
            _collectibleMat = itemGlass;
            _crateMat = MaterialFactory.Get(Palette.Crate);
            var kit = MaterialFactory.Get(Palette.Trap);
            _trapKitMat = kit;
            var bomb = MaterialFactory.Get(Palette.Bomb);
            var ring = MaterialFactory.Get(Palette.Indicator, transparent: true);
            for (int x = 0; x < Match.Map.Width; x++)
            for (int y = 0; y < Match.Map.Height; y++)
            {
                var node = new GameObject($"cell_{x}_{y}").transform;
                node.SetParent(cells, false);
                node.localPosition = new Vector3(x, 0f, y);
                // Filler and trap-box squares stand on a crate. Every other square stands on a
                // collectible box.
                var stand = Match.Map.Cells[x, y].ModelId is MapDefinition.FillerModelId or MapDefinition.TrapBoxModelId ? VisualSlot.Crate : VisualSlot.CollectibleBox;
                var visual = new CellVisual
                {
                    Box = _visuals.Piece(stand, PrimitiveType.Cube, node, BoxCentre, BoxScale, box, "box",
                        variant: BoxVariant(stand, x, y)),
                    Glass = Piece(VisualSlot.GlassCase, PrimitiveType.Cube, node, BoxCentre, BoxScale, glass, "glass"),
                    GlassInner = Primitive(PrimitiveType.Cube, node, new Vector3(0f, GlassInnerLift, 0f),
                        GlassInnerScale, itemGlass, "decoy_in_glass"),
                    TargetGlass = Piece(VisualSlot.TargetCase, PrimitiveType.Cube, node, BoxCentre, BoxScale, targetGlass,
                        "target_glass"),
                    TargetBody = Primitive(PrimitiveType.Capsule, node, new Vector3(0f, TargetBodyLift, 0f),
                        TargetBodyScale, target, "target"),
                    Loot = Primitive(PrimitiveType.Cube, node, new Vector3(0f, CardRevealLift, 0f),
                        new Vector3(0.45f, 0.45f, 0.45f), itemGlass, "loot"),
                    Trap = Piece(VisualSlot.Trap, PrimitiveType.Cylinder, node, new Vector3(0f, 0.03f, 0f),
                        new Vector3(0.7f, 0.03f, 0.7f), kit, "trap"),
                    Grate = Primitive(PrimitiveType.Cube, node, new Vector3(0f, 0f, 0f), new Vector3(CrackSize, 0.02f, CrackSize), glass, "grate"),
                    Bomb = Piece(VisualSlot.Bomb, PrimitiveType.Sphere, node,
                        new Vector3(0f, 0.39600003f, 0f),
                        Vector3.one * BombSize, bomb, "bomb"),
                    BombRing = Primitive(PrimitiveType.Cylinder, node, new Vector3(0f, 0.03f, 0f),
                        new Vector3(0.84f, 0.03f, 0.84f), bomb, "bomb_owner_ring"),
                    Indicator = Primitive(PrimitiveType.Cube, node, new Vector3(0f, 0.02f, 0f),
                        new Vector3(0.9f, 0.02f, 0.9f), ring, "indicator"),
                };
                visual.GlassInnerRenderer = visual.GlassInner.GetComponent<Renderer>();
                visual.LootRenderer = visual.Loot.GetComponent<Renderer>();
                // When a visual is supplied for the trap slot, the trap is tinted through TintNode
                // on its transform instead of through a single Renderer.
                visual.TrapRenderer = _visuals.Has(VisualSlot.Trap)
                    ? null : visual.Trap.GetComponent<Renderer>();
                if (visual.TrapRenderer == null)
                {
                    visual.TrapTint = TintNode(visual.Trap.transform);
                }
                visual.GrateRenderer = visual.Grate.GetComponent<Renderer>();
                visual.BombRingRenderer = visual.BombRing.GetComponent<Renderer>();
                visual.IndicatorRenderer = visual.Indicator.GetComponent<Renderer>();
                if (_style != null)
                {
                    TintPiece(visual.Box, _style.Box);
                    TintPiece(visual.Glass, _style.CaseTint);
                    TintPiece(visual.TargetGlass, _style.CaseTint);
                }
                // The full-height transforms are recorded here, before SyncBoxHeight touches them,
                // because StandTall always scales from these and never from the current transform.
                // The indexes are fixed: 0 is the box, 1 the glass case and 2 the target case, and
                // SyncBoxHeight reads them in that order.
                visual.StandPos = new[]
                {
                    visual.Box.transform.localPosition, visual.Glass.transform.localPosition,
                    visual.TargetGlass.transform.localPosition,
                };
                visual.StandScale = new[]
                {
                    visual.Box.transform.localScale, visual.Glass.transform.localScale,
                    visual.TargetGlass.transform.localScale,
                };
                _cells[x, y] = visual;
            }
            // Seeding 1 makes SyncBoxHeight treat the freshly built full-height pieces as already
            // at 1. A BoxHeight that clamps to 1 then changes nothing, and any other height
            // rescales from the recorded stand.
            _boxHeight = 1f;
            SyncBoxHeight();
            RefreshCells();
        }

        /// <summary>Whether rain may fall on the square, and the top of its stand where it has one.</summary>
        private bool WeatherCell(int x, int y, out float top)
        {
            top = 0f;
            if (_cells == null || Match == null || x < 0 || y < 0 ||
                x >= _cells.GetLength(0) || y >= _cells.GetLength(1)) { return false; }
            var visual = _cells[x, y];
            if (visual == null) { return false; }
            // Anything shown on the square keeps it dry.
            if (visual.Bomb.activeSelf || visual.BombRing.activeSelf || visual.Indicator.activeSelf ||
                visual.Trap.activeSelf || visual.Grate.activeSelf || visual.TargetGlass.activeSelf ||
                visual.TargetBody.activeSelf || visual.Loot.activeSelf ||
                (visual.LootCard != null && visual.LootCard.gameObject.activeSelf) ||
                (visual.LootFigurine != null && visual.LootFigurine.activeSelf)) { return false; }
            if (Match.Map.Cells[x, y].IsEntrance) { return false; }
            // On a board with floor tiles, a square without a visible tile stays dry.
            if (_floorTiles != null && (_floorTiles[x, y] == null || !_floorTiles[x, y].gameObject.activeSelf))
            {
                return false;
            }
            // A living figure keeps both the square it is on and the one it came from dry, so rain
            // does not fall through a figure mid-step.
            foreach (var occupant in Match.Players)
            {
                if (occupant.Present && occupant.Alive &&
                    ((occupant.Pos.X == x && occupant.Pos.Y == y) ||
                     (occupant.PrevPos.X == x && occupant.PrevPos.Y == y)))
                {
                    return false;
                }
            }
            // A square without a stand still takes rain, with top left at 0 for the floor.
            if (WeatherBox(x, y, out var stand, out _)) { top = stand; }
            return true;
        }

        /// <summary>A cell the rain must not reach however empty it looks: carrying something shown on
        /// it, the entrance, or a square without a visible floor tile. A square outside the grid counts
        /// as dry.</summary>
        private bool WeatherDry(int x, int y)
        {
            // This mirrors the checks in WeatherCell, except that figures are not considered.
            // Out-of-grid or unbuilt squares count as dry here, just as WeatherCell refuses them,
            // so the two must change together.
            if (_cells == null || Match == null || x < 0 || y < 0 ||
                x >= _cells.GetLength(0) || y >= _cells.GetLength(1)) { return true; }
            var visual = _cells[x, y];
            if (visual == null) { return true; }
            if (visual.Bomb.activeSelf || visual.BombRing.activeSelf || visual.Indicator.activeSelf ||
                visual.Trap.activeSelf || visual.Grate.activeSelf || visual.TargetGlass.activeSelf ||
                visual.TargetBody.activeSelf || visual.Loot.activeSelf ||
                (visual.LootCard != null && visual.LootCard.gameObject.activeSelf) ||
                (visual.LootFigurine != null && visual.LootFigurine.activeSelf)) { return true; }
            if (Match.Map.Cells[x, y].IsEntrance) { return true; }
            return _floorTiles != null &&
                   (_floorTiles[x, y] == null || !_floorTiles[x, y].gameObject.activeSelf);
        }

        /// <summary>Where the square's stand tops out and how wide it is, read off the renderers of its
        /// box or glass case and mapped into the board's own frame. The reading is cached until the box
        /// height or the piece changes.</summary>
        private bool WeatherBox(int x, int y, out float top, out float size)
        {
            top = 0f;
            size = 0f;
            if (_cells == null || _board == null || x < 0 || y < 0 ||
                x >= _cells.GetLength(0) || y >= _cells.GetLength(1)) { return false; }
            var visual = _cells[x, y];
            if (visual == null) { return false; }
            // The box takes precedence over the glass case. A square with neither has no stand to
            // rain on.
            var piece = visual.Box.activeSelf ? visual.Box : visual.Glass.activeSelf ? visual.Glass : null;
            if (piece == null) { return false; }
            // The reading is kept until the box height or the piece changes.
            if (Mathf.Approximately(visual.WeatherAt, _boxHeight) && visual.WeatherPiece == piece)
            {
                top = visual.WeatherTop;
                size = visual.WeatherSize;
                return true;
            }
            var world = default(Bounds);
            var any = false;
            foreach (var renderer in piece.GetComponentsInChildren<Renderer>())
            {
                // The first renderer seeds the bounds. Encapsulating into default(Bounds) would
                // also pull in the world origin.
                if (!any)
                {
                    world = renderer.bounds;
                    any = true;
                }
                else
                {
                    world.Encapsulate(renderer.bounds);
                }
            }
            if (!any) { return false; }
            var lo = _board.InverseTransformPoint(world.min);
            var hi = _board.InverseTransformPoint(world.max);
            // The higher of the two mapped corners is taken, because the board's rotation or scale
            // can swap which world corner lands on top.
            visual.WeatherTop = Mathf.Max(lo.y, hi.y);
            // The size is the narrower horizontal span less the limb radius, held to 0.3–1. For
            // example, a span of 1.0 by 0.8 with a radius of 0.1 gives 0.7.
            visual.WeatherSize = Mathf.Clamp(Mathf.Min(Mathf.Abs(hi.x - lo.x), Mathf.Abs(hi.z - lo.z)) -
                                             LimbHaloRadius, 0.3f, 1f);
            visual.WeatherAt = _boxHeight;
            visual.WeatherPiece = piece;
            top = visual.WeatherTop;
            size = visual.WeatherSize;
            return true;
        }

        /// <summary>
        /// Carries the box height setting onto the boxes on stage.
        /// Each piece re-stands off the transform it had at full height, so a box can be
        /// lowered and raised again; the figures in the cases re-stand too.
        /// </summary>
        public void SyncBoxHeight()
        {
            // The height is held to 0.3–1.5. A stand at local y 0.5 with y scale 1 becomes y 0.25
            // and scale 0.5 at height 0.5.
            var height = Mathf.Clamp(BoxHeight, 0.3f, 1.5f);
            if (_cells == null || Mathf.Approximately(height, _boxHeight)) { return; }
            _boxHeight = height;
            var cells = _cells;
            for (int x = cells.GetLowerBound(0); x <= cells.GetUpperBound(0); x++)
            for (int y = cells.GetLowerBound(1); y <= cells.GetUpperBound(1); y++)
            {
                var visual = cells[x, y];
                if (visual == null) { continue; }
                StandTall(visual.Box, visual.StandPos[0], visual.StandScale[0], height);
                StandTall(visual.Glass, visual.StandPos[1], visual.StandScale[1], height);
                StandTall(visual.TargetGlass, visual.StandPos[2], visual.StandScale[2], height);
                InCase(visual.GlassInner, GlassInnerLift, GlassInnerScale, height);
                InCase(visual.TargetBody, TargetBodyLift, TargetBodyScale, height);
                InCase(visual.GlassFigurine, GlassFigurineLift, Vector3.one * GlassFigurineScale, height);
                InCase(visual.TargetCard == null ? null : visual.TargetCard.gameObject,
                    TargetCardLift, Vector3.one * TargetCardScale, height);
            }
        }

        /// <summary>A stack piece at the current height: the rest position along where its lift was set, the
        /// thickness along where its scale was.</summary>
        private static void StandTall(GameObject piece, Vector3 pos, Vector3 scale, float h)
        {
            if (piece == null) { return; }
            // Only the vertical is scaled, so the footprint keeps its width.
            piece.transform.localPosition = new Vector3(pos.x, pos.y * h, pos.z);
            piece.transform.localScale = new Vector3(scale.x, scale.y * h, scale.z);
        }

        /// <summary>A figure viewed through its case: it moves with the inside of it.</summary>
        private static void InCase(GameObject piece, float lift, Vector3 scale, float h)
        {
            if (piece == null) { return; }
            // The figure is centred on the square and scaled uniformly, so it shrinks with its
            // case instead of being squashed.
            piece.transform.localPosition = new Vector3(0f, lift * h, 0f);
            piece.transform.localScale = scale * h;
        }

        private void BuildPlayers()
        {
            var players = new GameObject("Players").transform;
            players.SetParent(_board, false);
            for (int seat = 0; seat < Match.Players.Count; seat++)
            {
                _players.Add(BuildPlayer(seat, players));
            }
        }

        /// <summary>
        /// Rebuilds one seat's figure when its archetype no longer matches the body on it, keeping the
        /// figure's last position.
        /// </summary>
        private void RefreshArchetype(int seat)
        {
            if (seat < 0 || seat >= _players.Count) { return; }
            var current = _players[seat];
            var archetype = ArchetypeOf(seat);
            if (current.Archetype == archetype || current.Root == null) { return; }
            // The new figure is built under the same parent before the old one is destroyed.
            // LastPos is carried over so the figure does not jump.
            var rebuilt = BuildPlayer(seat, current.Root.parent);
            rebuilt.LastPos = current.LastPos;
            UnityEngine.Object.Destroy(current.Root.gameObject);
            _players[seat] = rebuilt;
        }

        /// <summary>
        /// Marks the whole body for the players-only outline pass. Every renderer joins the seat's
        /// layer, so self, teammate and opponent are told apart by who the seat is. Outfit pieces
        /// stay on the plain body layer.
        /// </summary>
        private static void MarkBody(GameObject body, Color seatColor, bool local, bool teammate)
        {
            // If the named layer is missing, NameToLayer gives -1. Layers are then left alone, but
            // the property block is still written.
            var layer = LayerMask.NameToLayer(local ? SelfBodyLayer : teammate ? TeamBodyLayer : BodyLayer);
            var body_ = LayerMask.NameToLayer(BodyLayer);
            var block = new MaterialPropertyBlock();
            foreach (var renderer in body.GetComponentsInChildren<Renderer>(true))
            {
                if (layer >= 0)
                {
                    renderer.gameObject.layer = body_ >= 0 && Outfits.OutfitPieceTag.IsInside(renderer) ? body_ : layer;
                }
                // Reading the current block first keeps values set earlier, such as dye, instead
                // of wiping them. A property block leaves the shared material unchanged.
                renderer.GetPropertyBlock(block);
                block.SetColor(SeatColorId, seatColor);
                block.SetFloat(SelfId, local ? 1f : 0f);
                // A skinned renderer takes the limb radius; any other the smallest extent of its bounds.
                var extents = renderer.bounds.extents;
                // A skinned mesh's bounds cover the whole pose, so it takes the fixed limb radius.
                // Any other renderer takes its thinnest half-extent, never less than that radius.
                // For example, extents of (0.2, 0.05, 0.3) give max(radius, 0.05).
                block.SetFloat(BodyRadiusId, renderer is SkinnedMeshRenderer
                    ? LimbHaloRadius
                    : Mathf.Max(LimbHaloRadius, Mathf.Min(extents.x, Mathf.Min(extents.y, extents.z))));
                var material = renderer.sharedMaterial;
                // A texture already in the block, such as a dye map, takes precedence over the
                // material's base map.
                var baseMap = block.GetTexture(BodyBaseMapId);
                if (baseMap == null && material != null && material.HasProperty(BodyBaseMapId))
                {
                    baseMap = material.GetTexture(BodyBaseMapId);
                }
                // Texture and its scale/offset, so the outline samples the same surface the body renders from.
                if (baseMap != null) { block.SetTexture(BodyMapId, baseMap); }
                // Without the property, the identity scale/offset (1, 1, 0, 0) is used.
                block.SetVector(BodyMapStId, material != null && material.HasProperty(BodyBaseMapStId)
                    ? material.GetVector(BodyBaseMapStId) : new Vector4(1, 1, 0, 0));
                // The tint the mesh renders with.
                block.SetColor(BodyTintId, material != null && material.HasProperty(BaseColorId)
                    ? material.GetColor(BaseColorId) : Color.white);
                renderer.SetPropertyBlock(block);
            }
        }

        /// <summary>Whether the seat is on the team of one of this process's clients.</summary>
        private bool IsTeammate(int seat)
        {
            if (seat < 0 || seat >= Match.Players.Count || IsLocalSeat(seat)) { return false; }
            var team = Match.Players[seat].Team;
            // Team 0 or below means no team, so such a seat is nobody's teammate. Local seats are
            // excluded before the team check.
            if (team <= 0) { return false; }
            for (int mine = 0; mine < _clients.Length; mine++)
            {
                var own = _clients[mine].Seat;
                // A client seat outside the player list is ignored.
                if (own >= 0 && own < Match.Players.Count && Match.Players[own].Team == team) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Re-marks each body whose local or teammate status has changed.
        /// </summary>
        private void RefreshBodyMarks()
        {
            for (int seat = 0; seat < _players.Count && seat < Match.Players.Count; seat++)
            {
                var visual = _players[seat];
                // Figures with a nose are the primitive fallback and carry no marks.
                if (visual.Nose != null || visual.Body == null) { continue; }
                var local = IsLocalSeat(seat);
                var teammate = IsTeammate(seat);
                // MarkBody walks every renderer, so it runs only when the seat's status has
                // changed.
                if (visual.Local == local && visual.Teammate == teammate) { continue; }
                visual.Local = local;
                visual.Teammate = teammate;
                MarkBody(visual.Body.gameObject, Palette.Players[seat % Palette.Players.Length], local, teammate);
            }
        }

        /// <summary>Scales every built figure from its prefab scale and marks its body again.
        /// </summary>
        public void SetBodyScale(float scale)
        {
            scale = Mathf.Clamp(scale, 0.5f, 2f);
            if (Mathf.Approximately(scale, BodyScale)) { return; }
            BodyScale = scale;
            for (int seat = 0; seat < _players.Count; seat++)
            {
                var visual = _players[seat];
                if (visual.Nose != null || visual.Body == null) { continue; }
                // Scaling is from the prefab scale, so repeated calls never compound.
                var target = visual.PrefabScale * scale;
                // When BodyJuice is present, it owns the base scale, so writing the transform
                // directly would be overwritten.
                if (visual.Juice != null) { visual.Juice.SetBaseScale(target); }
                else { visual.Body.localScale = target; }
                if (seat < Match.Players.Count)
                {
                    // Renderer bounds change with scale, so the body radius in the marks is
                    // recomputed.
                    MarkBody(visual.Body.gameObject, Palette.Players[seat % Palette.Players.Length],
                        visual.Local, visual.Teammate);
                }
            }
        }

        private PlayerVisual BuildPlayer(int i, Transform playersRoot)
        {
            var stunned = MaterialFactory.Get(Palette.Stunned);
            var color = Palette.Players[i % Palette.Players.Length];
            var normal = MaterialFactory.Get(color);
            var player = new GameObject($"player_{i}").transform;
            player.SetParent(playersRoot, false);
            GameObject body;
            GameObject nose = null;
            DraletroAnimatorDriver driver = null;
            MeshFilter deadBall = null;
            BodyJuice juice = null;
            Animator animator = null;
            var local = false;
            var teammate = false;
            var prefabScale = Vector3.one;
            var archetype = ArchetypeOf(i);
            var prefab = _library != null ? _library.GetBody(archetype) : null;
            if (prefab != null)
            {
                body = UnityEngine.Object.Instantiate(prefab, player, worldPositionStays: false);
                body.name = "body";
                body.transform.localPosition = Vector3.zero;
                prefabScale = body.transform.localScale;
                body.transform.localScale = prefabScale * BodyScale;
                driver = body.GetComponentInChildren<DraletroAnimatorDriver>();
                animator = body.GetComponentInChildren<Animator>(true);
                if (ApplyLocalDye && IsLocalSeat(i))
                {
                    // Dressing comes before Warm and MarkBody, so outfit pieces are warmed and put
                    // on their layer too.
                    Outfits.OutfitRig.Dress(body, Dye.DyeStore.LocalOutfit, archetype, Outfits.OutfitContext.Play);
                }
                BodyShatter.Warm(body);
                // Meshes spring from the rest pose.
                juice = new BodyJuice(body.transform);
                juice.Sync(Match.Players[i]);
                foreach (var renderer in body.GetComponentsInChildren<MeshRenderer>(true))
                {
                    // The first mesh renderer named like the body layer becomes the ball. The
                    // search stops there.
                    if (renderer.name == BodyLayer)
                    {
                        deadBall = renderer.GetComponent<MeshFilter>();
                        break;
                    }
                }
                // The saved local dye textures, where there are any.
                if (ApplyLocalDye && IsLocalSeat(i) && Dye.DyeStore.TryGetLocalTextures(
                        out var dyeBaseMap, out var dyeBaseMapSt, out var dyeStrokeMap, out var dyeStrokeMapSt,
                        out var dyeStyleMap, out var dyeStyleMapSt, out var dyeEmissionMap, out var dyeEmissionMapSt,
                        out var dyeMask, out var dyeMaskSt))
                {
                    Dye.DyeComposer.ApplyTo(body, dyeBaseMap, dyeBaseMapSt, dyeStrokeMap, dyeStrokeMapSt,
                        dyeStyleMap, dyeStyleMapSt, dyeEmissionMap, dyeEmissionMapSt, dyeMask, dyeMaskSt);
                }
                // Marking comes after dressing and dye, so it reads the renderers in their final
                // state.
                local = IsLocalSeat(i);
                teammate = IsTeammate(i);
                MarkBody(body, color, local, teammate);
            }
            else
            {
                body = Primitive(PrimitiveType.Capsule, player, new Vector3(0f, 0.4f, 0f), new Vector3(0.6f, 0.4f, 0.6f), normal, "body");
                nose = Primitive(PrimitiveType.Cube, player, new Vector3(0f, SinkDepth, 0.32f), new Vector3(0.16f, 0.16f, 0.28f),
                    normal, "nose");
            }
            var visual = new PlayerVisual
            {
                Root = player,
                Body = body.transform,
                Nose = nose == null ? null : nose.transform,
                Driver = driver,
                BodyRenderer = nose == null ? null : body.GetComponent<Renderer>(),
                Ball = deadBall,
                Normal = normal,
                Stunned = stunned,
                Archetype = archetype,
                Juice = juice,
                Animator = animator,
                WasInPlay = Match.Players[i].InPlay,
                Local = local,
                Teammate = teammate,
                PrefabScale = prefabScale,
            };
            // SyncSeatLook returns at once for local seats and primitive bodies.
            SyncSeatLook(i, visual);
            return visual;
        }

        /// <summary>
        /// Puts another seat's look onto their figure: the exact look behind the hash the server
        /// published for the seat, or one rolled from the seat's name when there is no hash or the
        /// exact look could not be rebuilt.
        /// </summary>
        private void SyncSeatLook(int seat, PlayerVisual v)
        {
            if (!ApplyOtherLooks || v == null || v.Nose != null || v.Body == null
                || IsLocalSeat(seat) || seat >= Match.Players.Count) { return; }
            var opponent = Match.Players[seat];
            if (!opponent.Present) { return; }
            Dye.DyeLooks.Look look = null;
            var hash = Client.LookHashOf(seat);
            bool unavailable;
            // A hash of 0 means the server published none for the seat.
            if (hash != 0)
            {
                if (!Client.TryGetLook(hash, out var bytes)) { return; } // the bytes have not arrived yet
                Dye.DyeLooks.TryUploaded(hash, bytes, out look, out unavailable);
            }
            else
            {
                unavailable = true; // no hash for the seat: roll the look from the name
            }
            if (unavailable) { Dye.DyeLooks.TryRolled(opponent.Name, out look); }
            // An unchanged look is not applied again. A missing look leaves the figure as it is,
            // and a later SyncLooks call tries again.
            if (look == null || look == v.Look) { return; }
            var body = v.Body.gameObject;
            look.ApplyTo(body);
            // Dressing happens after the look is applied, and marking happens last, so new outfit
            // renderers get the seat's layer and colours.
            Outfits.OutfitRig.Dress(body, look.Outfit, v.Archetype, Outfits.OutfitContext.Play);
            BodyShatter.Warm(body);
            v.Look = look;
            MarkBody(body, Palette.Players[seat % Palette.Players.Length], v.Local, v.Teammate);
        }

        /// <summary>Puts the other seats' looks onto their figures and uploads the local look.</summary>
        private void SyncLooks()
        {
            Dye.DyeLooks.Pump();
            for (int i = 0; i < _players.Count; i++)
            {
                SyncSeatLook(i, _players[i]);
            }
            UploadLocalLook();
        }

        /// <summary>How many times the local look was uploaded again because the server showed a
        /// different hash for the seat.</summary>
        public int LookReuploads { get; private set; }

        private void UploadLocalLook()
        {
            // Only clients upload. A host returns at once.
            if (_host != null) { return; }
            // The per-client arrays are made on first use. A healed board of -1 means no board has
            // been healed yet.
            if (_lookSentStamp == null)
            {
                _lookSentStamp = new DateTime[_clients.Length];
                _lookSentHash = new ulong[_clients.Length];
                _lookSettleAt = new float[_clients.Length];
                _lookHealedBoard = new int[_clients.Length];
                _lookClient = new MatchClient[_clients.Length];
                for (int healed = 0; healed < _clients.Length; healed++) { _lookHealedBoard[healed] = -1; }
            }
            // This is computed once before the loop and stored only after it, so every client sees
            // the same board change in the same frame.
            var boardChanged = _lookCheckedBoards != BoardsBuilt;
            var now = Time.unscaledTime;
            // Every client of this process, each with its own stamps.
            for (int i = 0; i < _clients.Length; i++)
            {
                var client = _clients[i];
                // A client not in play uploads nothing.
                if (!client.InPlay) { continue; }
                // A new client, or a new board, restarts the settle window.
                if (client != _lookClient[i])
                {
                    _lookHealedBoard[i] = -1;
                    _lookSettleAt[i] = now + LookSettleSeconds;
                }
                else if (boardChanged) { _lookSettleAt[i] = now + LookSettleSeconds; }
                _lookClient[i] = client;
                // The settle window and client are tracked even when there is no local look to
                // send.
                if (!Dye.DyeStore.HasLocal) { continue; }
                // A new board re-reads the file stamp. The look is sent again only if the file was
                // written since the last send. A failed send leaves the stamp unrecorded, so the
                // next frame tries again.
                if (_lookSentStamp[i] == default || boardChanged)
                {
                    var stamp = System.IO.File.GetLastWriteTimeUtc(Dye.DyeStore.LocalTextPath);
                    if (stamp != _lookSentStamp[i] && SendLook(i, "uploaded the local dye"))
                    {
                        _lookSentStamp[i] = stamp;
                        continue;
                    }
                }
                // Once the settle window has passed, a seat whose served hash still differs from the
                // one sent gets the look uploaded again, once per client per board.
                if (_lookSentHash[i] != 0 && now >= _lookSettleAt[i] && _lookHealedBoard[i] != BoardsBuilt)
                {
                    var served = client.LookHashOf(client.Seat);
                    if (served != _lookSentHash[i])
                    {
                        _lookHealedBoard[i] = BoardsBuilt;
                        if (SendLook(i, $"the board shows {Looks.ToHex(served)} for our seat, uploaded again")) { LookReuploads++; }
                    }
                }
            }
            _lookCheckedBoards = BoardsBuilt;
        }

        /// <summary>Packs the local look, remembers its hash as sent, and restarts the settle
        /// window; false when there is nothing to pack.</summary>
        private bool SendLook(int i, string what)
        {
            var look = Dye.LookCodec.PackLocal(true);
            if (look == null) { return false; }
            _clients[i].SetLook(look);
            // The hash kept here is what the heal check compares against the server's. The settle
            // window restarts so the server has time to show it.
            _lookSentHash[i] = Looks.HashOf(look);
            _lookSettleAt[i] = Time.unscaledTime + LookSettleSeconds;
            // The size is in KiB, rounded down. For example, 5000 bytes logs as 4.
            UnityEngine.Debug.Log($"[Look] {what}: {look.Length >> 10} KiB, hash {Looks.ToHex(_lookSentHash[i])}");
            return true;
        }

        /// <summary>Whether this seat is played by the host's bot. Always false on a client.
        /// </summary>
        public bool IsBot(int seat) => _host != null && seat >= 0 && seat < _host.Seats && _host.IsBot(seat);

        public bool IsLocalSeat(int seat)
        {
            for (int i = 0; i < _clients.Length; i++)
            {
                // Any client of this process counts as local.
                if (_clients[i].Seat == seat) { return true; }
            }
            return false;
        }

        /// <summary>The player's own client.</summary>
        public MatchClient Client => _clients[0];

        /// <summary>The match host, or null for a client.</summary>
        public MatchHost Host => _host;

        /// <summary>
        /// True while the collection room occupies the stage in place of the board.
        /// </summary>
        public bool InCollectionRoom => _room != null;

        /// <summary>True in the lobby view with the collection room hidden.</summary>
        public bool InBareLobby => _bare;

        /// <summary>Either lobby view, room or no room.</summary>
        private bool InLobbyView => _room != null || _bare;

        public CollectionRoom Room => _room;

        /// <summary>The room's controller while the room is up; null otherwise.</summary>
        public CollectionController RoomController => _roomController;

        /// <summary>
        /// Raises the collection room once the seat is settled in the lobby: the board's live parts are
        /// cleared, the scene environment restored, the board hidden and the room built.
        /// </summary>
        private void EnterRoom()
        {
            // The generation is recorded so that UpdateLobby leaves only for a newer match.
            _roomGeneration = _clients[0].Generation;
            DropGhost();
            ParkAllFragments();
            ClearCentre();
            _seamLeftAt = -1f;
            RestoreSceneEnvironment();
            // The board is hidden only after the scene environment is restored and before the room
            // is built.
            if (_board != null) { _board.gameObject.SetActive(false); }
            BuildRoom();
            _sfx.Play("room_in");
            var snap = _clients[0].Collection;
            Debug.Log("[G2] Collection room: the seat is settled, the board hidden; " +
                      (snap != null ? snap.ToProgress().Describe() : "no collection received yet"));
        }

        /// <summary>Portrait is simply a screen taller than it is wide.</summary>
        private static bool PortraitScreen => Screen.height > Screen.width;

        private void BuildRoom()
        {
            _roomPortrait = PortraitScreen;
            // In landscape the room gets extra width for the share of the window the panel takes.
            var trail = 0;
            if (!_roomPortrait)
            {
                // share is the fraction of the window width the panel and fade margin take. The
                // width is floored at 1.
                var share = (CollectionController.PanelWidth + DoorFadeThresholdPx) / Mathf.Max(1, Screen.width);
                // The room widens by 11 × share / (1 − share), rounded up and held to 1–11. For
                // example, a share of 0.25 gives 3.67, which becomes 4, for a room of 15. The 0.2
                // floor keeps a near-full share from dividing by almost zero.
                trail = Mathf.Clamp(Mathf.CeilToInt(11 * share / Mathf.Max(0.2f, 1f - share)), 1, 11);
            }
            _room = new CollectionRoom(_root, _library, 11 + trail);
            _roomController = _room.Root.gameObject.AddComponent<CollectionController>();
            _roomController.View = this;
            _roomController.Room = _room;
            SetRoomInsets();
            var cam = Camera.main;
            if (cam != null) { CameraRig.FitRoom(cam, _room.FrameWidth, CollectionRoom.Height, CollectionRoom.Yaw); }
        }

        /// <summary>Rebuilds the room for its new orientation, keeping the selection.</summary>
        private void RebuildRoom()
        {
            // The selection is read before Dispose, because the old room is gone afterwards.
            var kept = _room.Selected;
            _room.Dispose();
            BuildRoom();
            _room.Select(kept);
        }

        /// <summary>
        /// Sets the camera's screen insets for the room; in portrait the bottom inset also reserves
        /// the panel's share of the screen height.
        /// </summary>
        private void SetRoomInsets()
        {
            CameraRig.TopInsetPx = RoomTopInset;
            // In portrait, a screen 1920 tall reserves 864 pixels for the panel on top of the
            // inset.
            CameraRig.BottomInsetPx = _roomPortrait
                ? Screen.height * 0.45f + RoomBottomInset
                : RoomBottomInset;
        }

        /// <summary>
        /// Clears the room and shows the board again.
        /// </summary>
        private void LeaveRoom()
        {
            _room.Dispose();
            _room = null;
            _roomController = null;
            if (_board != null) { _board.gameObject.SetActive(true); }
            _sfx.Play("room_out");
            Debug.Log($"[G2] Collection room left for {PrettyBoardName(Match.Map.Name)}");
        }

        /// <summary>
        /// Enters the lobby without the room: the board's live parts are cleared and the board hidden.
        /// </summary>
        private void EnterBare()
        {
            _roomGeneration = _clients[0].Generation;
            _bare = true;
            DropGhost();
            ParkAllFragments();
            ClearCentre();
            _seamLeftAt = -1f;
            if (_board != null) { _board.gameObject.SetActive(false); }
            Debug.Log("[G2] Lobby without the room: the seat is settled, the board hidden");
        }

        /// <summary>
        /// Leaves the lobby view without a room and shows the board again.
        /// </summary>
        private void LeaveBare()
        {
            _bare = false;
            if (_board != null) { _board.gameObject.SetActive(true); }
            Debug.Log($"[G2] Lobby left for {PrettyBoardName(Match.Map.Name)}");
        }

        /// <summary>
        /// Reconciles the lobby view with the client's state every frame: entering the lobby raises
        /// the room or the bare view, a new match leaves it, the room being wanted in the bare view
        /// raises it, and a change of orientation rebuilds the room.
        /// </summary>
        private void UpdateLobby()
        {
            var client = _clients[0];
            if (_bare)
            {
                // A new match has taken the client: leave the lobby view.
                if (!client.InLobby && client.Match != null && client.Generation != _roomGeneration)
                {
                    LeaveBare();
                    return;
                }
                if (client.InLobby && RoomWanted)
                {
                    // The bare flag is cleared first so that, from the next frame on, the room
                    // branch runs.
                    _bare = false;
                    EnterRoom();
                    return;
                }
            }
            else if (_room == null)
            {
                if (client.InLobby)
                {
                    if (RoomWanted) { EnterRoom(); }
                    else { EnterBare(); }
                    return;
                }
            }
            else
            {
                if (!client.InLobby && client.Match != null && client.Generation != _roomGeneration)
                {
                    LeaveRoom();
                    return;
                }
                // The room is rebuilt when the screen turns between portrait and landscape.
                if (PortraitScreen != _roomPortrait) { RebuildRoom(); }
            }
        }

        /// <summary>
        /// Hands a client that is already in the lobby to this view in place of the current one,
        /// disposing the old client.
        /// </summary>
        public void ResumeIntoLobby(MatchClient fresh)
        {
            // Only a client already in the lobby is accepted. A null client or one not in the
            // lobby throws before anything is swapped.
            if (fresh == null || !fresh.InLobby) { throw new ArgumentException("A client in the lobby is required", nameof(fresh)); }
            var old = _clients[0];
            // The new client is installed before the old one is disposed, so nothing reads a
            // disposed client through _clients[0].
            _clients[0] = fresh;
            // Reset the generations so the next frame raises the lobby view for the new client.
            _generation = -1;
            _roomGeneration = -1;
            LinkNote = LinkNoteSub = null;
            old.Dispose();
        }
    }
}
