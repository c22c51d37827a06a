/*
 * Builds and dresses a match board's floor and keeps its theme lighting and door swings moving
 * frame by frame. Floor tiles, box variants and accent cells all pick their look from CellHash
 * over the board card, epoch and cell, so the same board always looks the same.
 * ApplyThemeEnvironment saves the scene's RenderSettings once, before the first themed board, and
 * RestoreSceneEnvironment puts them back; UpdateAmbientFade carries any fade it starts. SwingOut
 * starts a door swing carrying a copy of the leaving player, CarryAcross moves that copy onto the
 * next board's door, and UpdateDoorSwings animates each swing until DropRider destroys the copy.
 */
using System.Collections.Generic;
using ALLATRO.Sim;
using UnityEngine;
using UnityEngine.Rendering;

namespace ALLATRO.Game
{
    // The board's floor, its theme environment, the door swings and the per-cell picks.
    public sealed partial class MatchView
    {
        /// <summary>The style pack the board is dressed in; null for the plain board.</summary>
        public MapStylePack BoardStyle => _style;

        /// <summary>A card line as signs read it: the red suits in red, null stays null.</summary>
        public static string SignText(string text)
        {
            // Null and empty come back unchanged. Every heart and diamond glyph is wrapped in its
            // own colour tag, so the black suits and the rest of the line keep the sign's own
            // colour.
            if (string.IsNullOrEmpty(text)) return text;
            return text.Replace("♥", "<color=#D8313A>♥</color>").Replace("♦", "<color=#D8313A>♦</color>");
        }

        /// <summary>A stable per-cell hash (FNV-1a over card, epoch, cell and salt, then mixed).</summary>
        public static uint CellHash(int card, int epoch, int x, int y, int salt)
        {
            // Unchecked lets the uint products wrap modulo 2^32 instead of throwing in a checked
            // build.
            unchecked
            {
                // Each input is folded in with the FNV-1a step: xor it in, then multiply by the
                // FNV prime. A negative int is folded in through its two's-complement bits.
                uint h = 2166136261;
                h = (h ^ (uint)card) * 16777619;
                h = (h ^ (uint)epoch) * 16777619;
                h = (h ^ (uint)x) * 16777619;
                h = (h ^ (uint)y) * 16777619;
                h = (h ^ (uint)salt) * 16777619;
                // These xor-shift and multiply rounds spread the bits, so cells next to each other
                // get unrelated low bits. Callers rely on those low bits when they take the hash
                // modulo a variant count.
                h ^= h >> 15; h *= 0x2C1B3C6D; h ^= h >> 12; h *= 0x297A2D39; h ^= h >> 15;
                return h;
            }
        }

        /// <summary>A floor tile's material: the pack's tile (or accent) picked by the cell's hash,
        /// checkered by <see cref="CheckerShade"/>; the plain checker without a pack.</summary>
        public static Material FloorTile(MapStylePack pack, int card, int epoch, int x, int y, bool accent, bool entrance)
        {
            // Cells whose x plus y is odd are dark: (0,0) is light and (1,0) and (0,1) are dark,
            // which gives the checker.
            bool dark = ((x + y) & 1) == 1;
            if (pack == null || !pack.Usable)
                return MaterialFactory.Get(entrance ? Palette.Entrance : dark ? Palette.FloorB : Palette.FloorA);
            // The accent salt gives accent tiles a different pick than plain floor tiles on the
            // same cell.
            uint h = CellHash(card, epoch, x, y, accent ? AccentSalt : 0);
            // A pack tile is not swapped for a dark one. It is darkened by multiplying its tint by
            // CheckerShade, and entrances are also multiplied by EntranceTint.
            float s = dark ? CheckerShade : 1f;
            Color tint = entrance ? EntranceTint * s : new Color(s, s, s, 1f);
            tint.a = 1f;
            // Shifting right by one clears the top bit, so the cast to int is never negative and
            // is safe to use as an index. Accent cells fall back to the floor tiles when the pack
            // has no accent set.
            return accent && pack.HasAccent
                ? MaterialFactory.ThemeFloor(pack.Accent((int)(h >> 1)), pack.AccentNormal((int)(h >> 1)), tint, FloorSmoothness)
                : MaterialFactory.ThemeFloor(pack.Floor((int)(h >> 1)), pack.FloorNormal((int)(h >> 1)), tint, FloorSmoothness);
        }

        /// <summary>Which of a box slot's variants a cell wears; the box and its fragments agree.</summary>
        private int BoxVariant(VisualSlot slot, int x, int y)
        {
            // A slot with one variant, or none, always gets 0. With three variants the hash modulo
            // 3 gives 0, 1 or 2. The box and its fragments pass the same card, epoch, cell and
            // salt, so they land on the same variant.
            int n = _visuals.Variants(slot);
            return n > 1 ? (int)(CellHash(_boardHasCard ? _boardCard.Index : 0, _boardEpoch, x, y, BoxSalt) % (uint)n) : 0;
        }

        /// <summary>A figurine's suit and number on this board.</summary>
        private void FigurineIdentity(int modelId, out Suit suit, out int rank)
        {
            WorldRules.FigurineOf(BoardCard, modelId, out suit, out rank);
        }

        /// <summary>Tint a piece's opaque materials; transparent ones and white leave it as it is.</summary>
        private static void TintPiece(GameObject piece, Color tint)
        {
            // White would tint to the same colour, so it is skipped and no tinted copies are made.
            if (piece == null || tint == Color.white) return;
            foreach (Renderer r in piece.GetComponentsInChildren<Renderer>(true))
            {
                // The array from sharedMaterials is changed in place and assigned back only when
                // at least one slot was tinted.
                Material[] mats = r.sharedMaterials;
                bool any = false;
                for (int i = 0; i < mats.Length; i++)
                    if (mats[i] != null && mats[i].renderQueue <= 2500) { mats[i] = MaterialFactory.Tinted(mats[i], tint); any = true; }
                if (any) r.sharedMaterials = mats;
            }
        }

        /// <summary>Turn a vented piece about the vertical so its outer face leads the flight.</summary>
        private static void OrientFragmentSeam(Transform piece, Vector3 dir)
        {
            if (piece.parent == null) return;
            // The piece's offset from its parent, turned into world space, is the direction its
            // outer face points.
            Vector3 outward = piece.parent.TransformDirection(piece.localPosition);
            // Both vectors are flattened onto the ground plane, so the turn below happens only
            // about the vertical axis.
            outward.y = 0f; dir.y = 0f;
            // A piece at its parent's origin, or a flight with no horizontal part, has no
            // direction to align, so the piece is left as it is.
            if (outward.sqrMagnitude < 1e-6f || dir.sqrMagnitude < 1e-6f) return;
            // Multiplying on the left applies the turn in world space on top of the rotation the
            // piece already has.
            piece.rotation = Quaternion.FromToRotation(outward.normalized, dir.normalized) * piece.rotation;
        }

        // ---------------- floor ----------------

        private void BuildFloor()
        {
            // Boards without a card use card 0, the same as BoxVariant, so the hashes stay
            // defined.
            int w = Match.Map.Width, h = Match.Map.Height;
            int card = _boardHasCard ? _boardCard.Index : 0;
            Transform floor = new GameObject("Floor").transform;
            floor.SetParent(_board, false);
            // _floorTiles keeps each tile's transform, indexed by cell, so other code can reach it
            // later.
            _floorTiles = new Transform[w, h];
            HashSet<GridPos> accents = AccentCells(card);
            for (int x = 0; x < w; x++)
                for (int y = 0; y < h; y++)
                {
                    GameObject tile = new GameObject($"tile_{x}_{y}");
                    tile.transform.SetParent(floor, false);
                    // Tiles sit just below y = 0 with their centres on whole-number cell
                    // coordinates.
                    tile.transform.localPosition = new Vector3(x, -0.05f, y);
                    tile.AddComponent<MeshFilter>().sharedMesh = MaterialFactory.FloorTileMesh();
                    MeshRenderer r = tile.AddComponent<MeshRenderer>();
                    r.sharedMaterial = FloorTile(_style, card, _boardEpoch, x, y,
                        accents.Contains(new GridPos(x, y)), Match.Map.Cells[x, y].IsEntrance);
                    r.shadowCastingMode = ShadowCastingMode.Off;
                    _floorTiles[x, y] = tile.transform;
                }
            // The skirt is centred under the tiles and is 0.1 wider and deeper than the board.
            // With w = 8 it is centred at x = 3.5 and spans -0.55 to 7.55, which covers the tiles
            // from -0.5 to 7.5.
            Visuals.Primitive(PrimitiveType.Cube, floor, new Vector3((w - 1) * 0.5f, -0.4f, (h - 1) * 0.5f),
                new Vector3(w + 0.1f, 0.6f, h + 0.1f), MaterialFactory.Get(new Color(0.11f, 0.11f, 0.14f)), "skirt");
            BuildDoors(floor);
            // Doors are built before the scenery, and the scenery is given the map's door
            // positions.
            _scenery = SceneryRig.Build(_board, _style, w, h, SceneryDoors(Match.Map), ScenerySeed(), TickOf(Match), false);
            // The shade is added only for a styled board whose scenery shows no ledge.
            if (_style != null && !SceneryRig.ShowsLedge(_style))
                SkyBackdrop.AddShade(floor, w, h);
        }

        /// <summary>The open cells of a world board that wear the pack's accent tiles.</summary>
        private HashSet<GridPos> AccentCells(int card)
        {
            var picked = new HashSet<GridPos>();
            // Accents need a pack with accent tiles and a board card. Without them the set is
            // empty and every tile uses the plain floor.
            if (_style == null || !_style.HasAccent || !_boardHasCard) return picked;
            var open = new List<(uint, GridPos)>();
            for (int x = 0; x < Match.Map.Width; x++)
                for (int y = 0; y < Match.Map.Height; y++)
                    if (Match.Map.Cells[x, y].Content == CellContent.None && !Match.Map.Cells[x, y].IsEntrance)
                        open.Add((CellHash(card, _boardEpoch, x, y, AccentSalt), new GridPos(x, y)));
            // Sorting by hash and taking the lowest AccentCellCount gives a fixed choice for each
            // card and epoch. A board with fewer open cells gets all of them.
            open.Sort((a, b) => a.Item1.CompareTo(b.Item1));
            for (int i = 0; i < open.Count && i < AccentCellCount; i++) picked.Add(open[i].Item2);
            return picked;
        }

        // ---------------- environment ----------------

        /// <summary>Wear the pack's sky and ambient light; a seam crossing fades the ambient over.</summary>
        private void ApplyThemeEnvironment(bool seamFade)
        {
            // A board with no pack puts the scene's own environment back instead.
            if (_style == null) { RestoreSceneEnvironment(); return; }
            // The snapshot is taken only when none is held. Moving from one themed board to
            // another keeps the scene's original settings, not the previous theme's.
            if (_sceneEnvironment == null)
                _sceneEnvironment = new SceneEnvironment
                {
                    Skybox = RenderSettings.skybox, Mode = RenderSettings.ambientMode,
                    Intensity = RenderSettings.ambientIntensity, Light = RenderSettings.ambientLight,
                    Sky = RenderSettings.ambientSkyColor, Equator = RenderSettings.ambientEquatorColor,
                    Ground = RenderSettings.ambientGroundColor, Reflection = RenderSettings.defaultReflectionMode,
                    ReflectionIntensity = RenderSettings.reflectionIntensity,
                };
            Material sky = MaterialFactory.ThemeSky(_style.Sky);
            // If the pack yields no sky material, the current skybox and reflection source stay as
            // they are.
            if (sky != null)
            {
                RenderSettings.skybox = sky;
                RenderSettings.defaultReflectionMode = DefaultReflectionMode.Skybox;
            }
            Color target = _style.Ambient * ThemeAmbientIntensity;
            target.a = 1f;
            RenderSettings.ambientMode = AmbientMode.Flat;
            // A seam crossing fades only when the ambient is already themed. It starts from the
            // colour currently shown, so a fade that is still running continues smoothly.
            // Otherwise the colour is set at once, and -1 marks that no fade is running.
            if (seamFade && _ambientThemed)
            {
                _ambientFrom = _ambientNow;
                _ambientTo = target;
                _ambientFadeStart = Time.time;
            }
            else
            {
                _ambientFrom = _ambientTo = _ambientNow = target;
                _ambientFadeStart = -1f;
                RenderSettings.ambientLight = target;
            }
            _ambientThemed = true;
            Camera cam = Camera.main;
            if (cam != null && _style.Sky != null) SkyBackdrop.On(cam, _style.Sky, seamFade, _style.SkyFloor);
            // DynamicGI.UpdateEnvironment updates the ambient lighting to match the new sky and
            // light settings.
            DynamicGI.UpdateEnvironment();
        }

        private void UpdateAmbientFade()
        {
            // The fade runs only while a start time is set and the ambient is themed.
            if (_ambientFadeStart < 0f || !_ambientThemed) return;
            // The elapsed share is clamped to 0..1 and eased with SmoothStep. Halfway through, k =
            // 0.5 still gives 0.5, but the start and end are eased.
            float k = Mathf.Clamp01((Time.time - _ambientFadeStart) / AmbientFadeSeconds);
            _ambientNow = Color.Lerp(_ambientFrom, _ambientTo, Mathf.SmoothStep(0f, 1f, k));
            RenderSettings.ambientLight = _ambientNow;
            // When k reaches 1 the final colour has been written, and the fade stops.
            if (k >= 1f) _ambientFadeStart = -1f;
        }

        /// <summary>Put back the scene's own sky and light, as before the first themed board.</summary>
        private void RestoreSceneEnvironment()
        {
            _ambientThemed = false;
            _ambientFadeStart = -1f;
            Camera cam = Camera.main;
            // The backdrop is switched off even when no snapshot exists.
            if (cam != null) SkyBackdrop.Off(cam);
            // With no snapshot, the scene's settings were never changed, so there is nothing to
            // put back. Clearing the snapshot lets the next themed board take a fresh one.
            if (_sceneEnvironment is not { } saved) return;
            _sceneEnvironment = null;
            RenderSettings.skybox = saved.Skybox;
            RenderSettings.ambientMode = saved.Mode;
            RenderSettings.ambientIntensity = saved.Intensity;
            RenderSettings.ambientLight = saved.Light;
            RenderSettings.ambientSkyColor = saved.Sky;
            RenderSettings.ambientEquatorColor = saved.Equator;
            RenderSettings.ambientGroundColor = saved.Ground;
            RenderSettings.defaultReflectionMode = saved.Reflection;
            RenderSettings.reflectionIntensity = saved.ReflectionIntensity;
            DynamicGI.UpdateEnvironment();
        }

        // ---------------- doors ----------------

        private DoorVisual DoorAt(GridPos cell)
        {
            // A door's number is the cell's place in the map's entrance list, and IndexOf gives -1
            // for a cell that is not an entrance. The method returns null when no door visual has
            // that number.
            int door = Match.Map.Entrances.IndexOf(cell);
            foreach (DoorVisual v in _doors) if (v.Door == door) return v;
            return null;
        }

        /// <summary>The colour of whoever dwells on a door, the indicator's when nobody does.</summary>
        private Color DwellerColor(int door)
        {
            GridPos at = Match.Map.Entrances[door];
            // Players are checked in seat order, and the first one in play standing on the door
            // with a positive dwell decides the colour.
            for (int i = 0; i < Match.Players.Count; i++)
            {
                PlayerState p = Match.Players[i];
                // The seat number wraps around the palette, so seats beyond its length reuse its
                // colours.
                if (p.InPlay && p.Pos == at && p.DoorDwell > 0) return Palette.Players[i % Palette.Players.Length];
            }
            return Palette.Indicator;
        }

        /// <summary>A seat a swinging door still hides.</summary>
        private bool HiddenByDoor(int seat)
        {
            // A seat stays hidden while its swing's angle is still below HideUntil. SwingOut sets
            // that to infinity, so the seat stays hidden until the swing ends and is removed.
            foreach (DoorSwing s in _doorSwings)
                if (s.HideSeat == seat && s.Angle < s.HideUntil) return true;
            return false;
        }

        /// <summary>The door swings half round for a leaving seat, its body riding the door out.</summary>
        private DoorSwing SwingOut(DoorVisual v, int seat)
        {
            DoorSwing s = SwingDoor(v, seat, 0f, 180f, Time.time);
            // The swing comes back without a rider when it could not start, already has one, or
            // the seat has no player body to copy.
            if (s == null || s.Rider != null || seat < 0 || seat >= _players.Count || _players[seat].Root == null) return s;
            PlayerVisual p = _players[seat];
            // The copy keeps its world pose as it becomes a child of the door's spin, so it turns
            // with the door from where the player stood.
            Transform rider = Object.Instantiate(p.Root.gameObject, s.Spin, true).transform;
            rider.name = "Rider";
            // The copy is switched on because the player object it was made from may be inactive.
            rider.gameObject.SetActive(true);
            s.Rider = rider;
            // The body is found in the copy by the original body's name. It is null if the player
            // has no body.
            s.RiderBody = p.Body != null ? rider.Find(p.Body.name) : null;
            s.RiderWalk = rider.GetComponentInChildren<DraletroAnimatorDriver>(true);
            // The starting facing is saved so UpdateDoorSwings can turn the rider from it.
            s.RiderFacing = rider.localRotation;
            s.RiderSince = Time.time;
            s.RiderFromAngle = s.Angle;
            s.HideSeat = seat;
            s.HideUntil = float.PositiveInfinity;
            return s;
        }

        /// <summary>Hand a rider from the old board's door to the new board's, same pose on the spin.</summary>
        private static void CarryAcross(DoorSwing from, DoorSwing to)
        {
            // Every rider field moves across to the new swing, including the turn's start time and
            // the starting angle.
            to.Rider = from.Rider;
            to.RiderBody = from.RiderBody;
            to.RiderWalk = from.RiderWalk;
            to.RiderFacing = from.RiderFacing;
            to.RiderSince = from.RiderSince;
            to.RiderFromAngle = from.RiderFromAngle;
            // Passing false keeps the copy's local pose, so it sits in the same place on the new
            // door's spin.
            to.Rider.SetParent(to.Spin, false);
            // Clearing the old swing's references stops its DropRider from destroying the rider
            // that now belongs to the new swing.
            from.Rider = null; from.RiderBody = null; from.RiderWalk = null;
        }

        private void UpdateDoorSwings()
        {
            // A door with no active swing leans by ChargeLean times its shown fill. A negative
            // fill, such as the -1 set when a swing ends, is treated as 0.
            float now = Time.time;
            // A charging door leans into the push before it turns.
            foreach (DoorVisual v in _doors)
                if (v.Spin != null && SwingOf(v) == null)
                    v.Spin.localRotation = Quaternion.Euler(0f, ChargeLean * Mathf.Max(0f, v.FillShown), 0f);
            // The list is walked backwards so that RemoveAt does not skip the next swing.
            for (int i = _doorSwings.Count - 1; i >= 0; i--)
            {
                DoorSwing s = _doorSwings[i];
                // A swing whose spin has been destroyed is dropped immediately, and its rider copy
                // and baked meshes go with it.
                if (s.Spin == null) { DropRider(s); _doorSwings.RemoveAt(i); continue; }
                // A swing of zero seconds gets t = 1, so it finishes on the frame it is first
                // updated.
                float t = s.Seconds > 0f ? Mathf.Clamp01((now - s.Start) / s.Seconds) : 1f;
                s.Angle = Mathf.Lerp(s.From, s.To, Mathf.SmoothStep(0f, 1f, t));
                s.Spin.localRotation = Quaternion.Euler(0f, s.Angle, 0f);
                if (s.Rider != null)
                {
                    // Over RiderTurnSeconds the rider turns from its saved facing to face 90
                    // degrees on the spin. It walks while the door moves and is dropped once the
                    // angle passes DropAngle.
                    float turn = Mathf.Clamp01((now - s.RiderSince) / RiderTurnSeconds);
                    s.Rider.localRotation = Quaternion.Slerp(s.RiderFacing, Quaternion.Euler(0f, 90f, 0f), turn);
                    if (s.RiderWalk != null) s.RiderWalk.SetGroundSpeed(t < 1f ? s.RiderWalk.MovingSpeed : 0f);
                    if (s.Angle >= s.DropAngle) DropRider(s);
                }
                if (s.Rim != null)
                {
                    if (_swingBlock == null) _swingBlock = new MaterialPropertyBlock();
                    s.Rim.GetPropertyBlock(_swingBlock);
                    // The rim stays full until t reaches SwingRimHold, then empties linearly to 0
                    // at t = 1. If SwingRimHold were 0.6, t = 0.8 would give 0.5.
                    _swingBlock.SetFloat(FillId, t < SwingRimHold ? 1f : 1f - (t - SwingRimHold) / (1f - SwingRimHold));
                    _swingBlock.SetColor(ChargeColorId, s.Colour);
                    s.Rim.SetPropertyBlock(_swingBlock);
                }
                if (t < 1f) continue;
                // The end angle is taken modulo 360, so 180 stays 180 and 360 becomes 0.
                s.Spin.localRotation = Quaternion.Euler(0f, s.To % 360f, 0f);
                s.Door.FillShown = -1f;   // the dwell bar shows again from the next refresh
                DropRider(s);
                _doorSwings.RemoveAt(i);
            }
        }

        /// <summary>
        /// The rider copy and every baked mesh belong to the swing and are destroyed with it.
        /// Calling this again does nothing, because the fields and the list are already cleared.
        /// </summary>
        private static void DropRider(DoorSwing s)
        {
            if (s.Rider != null) Object.Destroy(s.Rider.gameObject);
            s.Rider = null; s.RiderBody = null; s.RiderWalk = null;
            foreach (Mesh m in s.Baked) if (m != null) Object.Destroy(m);
            s.Baked.Clear();
        }
    }
}
