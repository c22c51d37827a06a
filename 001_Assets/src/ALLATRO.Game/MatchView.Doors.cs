using System.Collections.Generic;
using System.Globalization;
using ALLATRO.Sim;
using ALLATRO.Sim.Transport;
using UnityEngine;
using UnityEngine.UI;

namespace ALLATRO.Game
{
    public sealed partial class MatchView
    {
        /// <summary>The headline of a resolved exit — keep your earnings, lose what
        /// you spent getting out.</summary>
        private string SeamNote(PlayerState before)
        {
            // Only the first client's seat is reported.
            int seat = _clients[0].Seat;
            // No note without a snapshot or for a seat out of range.
            if (before == null || seat < 0 || seat >= Match.Players.Count) return null;
            PlayerState after = Match.Players[seat];
            var parts = new List<string>();
            // Treasure is counted from the snapshot; the wood note shows only when there is no
            // treasure.
            if (before.TreasureCount > 0)
                parts.Add(UiIcons.Sprite("collection") + " +" + before.TreasureCount.ToString(CultureInfo.InvariantCulture));
            else if (before.Haul.Count > 0)
                parts.Add(Locale.L("seam.wood_left"));
            if (after.Bombs != before.Bombs)
                parts.Add(UiIcons.Sprite("bomb") + " " + before.Bombs.ToString(CultureInfo.InvariantCulture)
                    + " → " + after.Bombs.ToString(CultureInfo.InvariantCulture));
            // Shapes are compared by name.
            if (after.Shape.Name != before.Shape.Name)
                parts.Add(UiIcons.Sprite(UiIcons.ShapeSpriteName(after.Shape.Name)));
            // Null when nothing changed, so callers can skip the headline.
            return parts.Count == 0 ? null : string.Join("      ", parts);
        }

        /// <summary>World run line, rendered with in-game card icons instead of raw `u_c`.</summary>
        private static string BannerBoardName(string mapName)
        {
            Card u; int d;
            // A name that is not a world board shows as it is.
            if (!WorldTopology.TryParseBoardName(mapName, out u, out d)) return mapName;
            return UiIcons.CardSprite(u);
        }

        public static string PrettyBoardName(string mapName)
        {
            if (string.IsNullOrEmpty(mapName)) return mapName;
            // Everything before the last "_e" must parse as a Card, and the rest is appended after
            // " e". A parse exception returns the raw name.
            int sep = mapName.LastIndexOf("_e", System.StringComparison.Ordinal);
            // A separator at 0 would leave nothing to parse as a card.
            if (sep <= 0) return mapName;
            try
            {
                Card u = Card.Parse(mapName.Substring(0, sep));
                return SignText(u.ToString()) + " e" + mapName.Substring(sep + 2);
            }
            catch (System.Exception)
            {
                return mapName;
            }
        }

        private string WorldBoardLabel()
        {
            if (Match == null || !Match.Rules.WorldMode) return null;
            MatchSetup setup = _clients[0].Transport.Setup;
            return PrettyBoardName(Match.Map.Name) + "  " + Match.Players.Count + " seats"
                + (setup != null && setup.ConfigVersion > 0 ? "  cfg v" + setup.ConfigVersion : "");
        }
        /// <summary>
        /// What the scene's <see cref="VisualLibrary"/> actually provides, for the
        /// View menu to report.
        /// </summary>
        public string LibraryStatus
        {
            get
            {
                if (_library == null) return "no VisualLibrary asset";
                int pieces = 0;
                foreach (VisualSlot s in System.Enum.GetValues(typeof(VisualSlot)))
                    if (_library.GetPrefab(s) != null) pieces++;
                int fx = 0;
                foreach (VfxSlot s in System.Enum.GetValues(typeof(VfxSlot)))
                    if (_library.GetVfx(s) != null) fx++;
                return "library prefabs " + pieces + "/" + System.Enum.GetValues(typeof(VisualSlot)).Length
                    + " vfx " + fx + "/" + System.Enum.GetValues(typeof(VfxSlot)).Length;
            }
        }

        /// <summary>Mute the seat's cues.</summary>
        public bool Muted
        {
            get { return _sfx != null && _sfx.Muted; }
            set { if (_sfx != null) _sfx.Muted = value; }
        }

        /// <summary>
        /// Door fades are reset before the root is destroyed, so the throwaway material copies are
        /// destroyed too.
        /// </summary>
        public void Dispose()
        {
            for (int c = 0; c < _clients.Length; c++) _clients[c].Dispose();
            if (_room != null) { _room.Dispose(); _room = null; _roomController = null; }
            _bare = false;
            ResetDoorFades();
            DropGhost();
            _shatter.Dispose();
            ClearFragments();
            RestoreSceneEnvironment();
            SceneryNear.Clear();
            RenderLooks.Clear();
            if (_weather != null) { _weather.Dispose(); _weather = null; }
            if (_root != null) Object.Destroy(_root.gameObject);
        }

        private static Vector3 World(GridPos p)
        {
            // Grid Y maps to world Z, at floor height 0.
            return new Vector3(p.X, 0f, p.Y);
        }

        /// <summary>
        /// A stand-in until VisualLibrary prefabs are assigned. Hosts the primitive,
        /// not a generically named holder, so Renderer queries on the result cover
        /// exactly what this member drew.
        /// </summary>
        private static GameObject Primitive(
            PrimitiveType type, Transform parent, Vector3 localPos, Vector3 scale, Material mat,
            string name)
        {
            return Visuals.Primitive(type, parent, localPos, scale, mat, name);
        }

        /// <summary>
        /// Place this seat's slot: its prefab stand-in when library+context are
        /// set, otherwise the primitive fallback.
        /// </summary>
        private GameObject Piece(
            VisualSlot slot, PrimitiveType fallback, Transform parent, Vector3 localPos,
            Vector3 scale, Material mat, string name)
        {
            return _visuals.Piece(slot, fallback, parent, localPos, scale, mat, name, 0);
        }


        /// <summary>One Door slot + one direction-bound label per entrance.</summary>
        private void BuildDoors(Transform floor)
        {
            // Faded doors get their shared materials back before the list is cleared, or their
            // copies would be lost.
            ResetDoorFades();
            _doors.Clear();
            Hud.Doors.Clear();
            // Without a door prefab no doors are built, and the fade and update passes do nothing.
            if (_library == null || !_visuals.Has(VisualSlot.Door))
                return;
            for (int e = 0; e < Match.Map.Entrances.Count; e++)
            {
                GridPos cell = Match.Map.Entrances[e];
                GameObject obj = _visuals.Piece(VisualSlot.Door, PrimitiveType.Cube,
                    floor, World(cell), Vector3.one, null, "door_" + DoorNames[Mathf.Min(e, DoorNames.Length - 1)], 0);
                Direction inward = Match.Map.InwardDirection(e);
                // LookRotation aims the door's +Z. An inward Left faces +X, Down faces -Z, Up
                // faces +Z, and any other direction faces -X.
                Vector3 facing = inward == Direction.Left ? Vector3.right
                    : inward == Direction.Down ? Vector3.back
                    : inward == Direction.Up ? Vector3.forward
                    : Vector3.left;
                obj.transform.localRotation = Quaternion.LookRotation(facing, Vector3.up);
                var v = new DoorVisual
                {
                    Door = e,
                    Root = obj.transform,
                    Block = new MaterialPropertyBlock(),
                    Card = obj.GetComponentInChildren<CardView>(true),
                };
                // Children are matched by exact name; if names repeat, the last one visited wins.
                foreach (Transform t in obj.GetComponentsInChildren<Transform>(true))
                    switch (t.name)
                    {
                        case "CardLabel": v.CardLabel = t.GetComponent<TMPro.TMP_Text>(); break;
                        case "CardFace": v.CardFace = t.GetComponent<Renderer>(); break;
                        case "Charge": v.Charge = t; v.ChargeRenderer = t.GetComponent<Renderer>(); break;
                        case "Locked": v.Locked = t.gameObject; break;
                    }
                // Runs before BuildDoorSpin: the split reads Charge's local position and scale
                // while it still sits under its authored parent.
                BuildDoorOccluder(v);
                BuildDoorSpin(v);
                // The charge renderer is kept only if its material takes the fill property.
                // Otherwise UpdateDoors scales the Charge transform instead.
                if (v.ChargeRenderer != null
                    && (v.ChargeRenderer.sharedMaterial == null || !v.ChargeRenderer.sharedMaterial.HasProperty(FillId)))
                    v.ChargeRenderer = null;                         // prefab without the dwell plane
                _doors.Add(v);
            }
        }

        /// <summary>Current rendered opacity of one door's members — 1 solid, 0.2 out of the way.</summary>
        public float DoorAlpha(int door)
        {
            // An unknown door reads as solid, not occluding, with infinite clearance.
            foreach (DoorVisual v in _doors) if (v.Door == door) return v.Alpha;
            return 1f;
        }
        /// <summary>Whether one door's members are currently faded — what the validator waits on.</summary>
        public bool DoorOccluding(int door)
        {
            foreach (DoorVisual v in _doors) if (v.Door == door) return v.Occluding;
            return false;
        }
        /// <summary>Current door↔puck clearance (+ on the near side, − buried, +∞ unknown) — the gate's result.</summary>
        public float DoorClearance(int door)
        {
            foreach (DoorVisual v in _doors) if (v.Door == door) return v.Clearance;
            return float.PositiveInfinity;
        }

        /// <summary>
        /// The corners of everything a door shows — the renderers excluding the dwell
        /// telegraph, whose fill lies INSIDE the card face — in the door's own object
        /// space, so the boxes hold wherever the door sits.
        /// </summary>
        private static void BuildDoorOccluder(DoorVisual v)
        {
            // Renderers under Charge or CardLabel are neither faded nor measured.
            var rs = new List<Renderer>();
            bool any = false;
            Bounds all;
            all = new Bounds();
            foreach (Renderer r in v.Root.GetComponentsInChildren<Renderer>(true))
            {
                if (v.Charge != null && r.transform.IsChildOf(v.Charge)) continue;   // the fill, inside the card face
                if (v.CardLabel != null && r.transform.IsChildOf(v.CardLabel.transform)) continue;  // the fallback label, copied whenever a card shows
                rs.Add(r);
                // The card face and the Locked renderers still fade, but they add no corners to
                // the boxes.
                MeshFilter mf = r != v.CardFace && !(v.Locked != null && r.transform.IsChildOf(v.Locked.transform))
                    ? r.GetComponent<MeshFilter>() : null;
                if (mf == null || mf.sharedMesh == null) continue;
                Bounds mb = mf.sharedMesh.bounds;
                // Bit 0 picks min or max x, bit 1 y, bit 2 z; this is the same corner order as
                // Box.
                for (int c = 0; c < 8; c++)
                {
                    Vector3 corner = mb.center + Vector3.Scale(mb.extents, new Vector3(
                        (c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                    // Mapped through the renderer's own transform into root space, so the box
                    // holds wherever the door sits.
                    Vector3 p = v.Root.InverseTransformPoint(r.transform.TransformPoint(corner));
                    if (!any) { all = new Bounds(p, Vector3.zero); any = true; }
                    else all.Encapsulate(p);
                }
            }
            v.FadeRenderers = rs.ToArray();
            // Nothing measured leaves Parts empty, so DoorGap returns +∞ and the door never fades.
            if (!any) { v.Parts = new Vector3[0]; return; }
            var lo = all.min;
            var hi = all.max;
            if (v.Charge == null || v.Card != null)          // a door carries one card face ever — the boxes hold over it
            {
                v.Parts = Box(lo, hi);
                return;
            }
            // A blank door splits at the dwell fill's full width: the fill grows upward
            // under an UNMOVING lower face, so the whole-door hull would grow with it and
            // the puck approaching from either side would meet that growth first; the
            // two sides and the band above the fill do not grow at all, and the fill
            // itself keeps its face and its full width as it goes.
            float cx = v.Charge.localPosition.x;
            // Half width and top edge of the fill. Example: Charge at x 0 with scale x 0.6 gives
            // sides at -0.3 and +0.3; the side boxes end there, and the third box spans the gap
            // above the fill.
            float half = Mathf.Abs(v.Charge.localScale.x) * 0.5f;
            float top = v.Charge.localPosition.y + Mathf.Abs(v.Charge.localScale.y) * 0.5f;
            // Three boxes of 8 corners; DoorGap walks Parts in groups of 8.
            var split = new List<Vector3>(24);
            split.AddRange(Box(lo, new Vector3(cx - half, hi.y, hi.z)));
            split.AddRange(Box(new Vector3(cx + half, lo.y, lo.z), hi));
            split.AddRange(Box(new Vector3(cx - half, top, lo.z), new Vector3(cx + half, hi.y, hi.z)));
            v.Parts = split.ToArray();
        }

        private static Vector3[] Box(Vector3 lo, Vector3 hi)
        {
            var p = new Vector3[8];
            for (int c = 0; c < 8; c++)
                p[c] = new Vector3((c & 1) == 0 ? lo.x : hi.x, (c & 2) == 0 ? lo.y : hi.y,
                    (c & 4) == 0 ? lo.z : hi.z);
            return p;
        }

        /// <summary>Feed scenery's near layer each frame: the viewport rects of the puck and every door label/card.</summary>
        private void NearAvoid(Camera cam)
        {
            // Shown only outside the lobby; in the lobby the list is left empty.
            SceneryNear.SetVisible(!InLobbyView);
            List<Rect> near = SceneryNear.Avoid;
            if (near == null || cam == null) return;
            near.Clear();
            if (InLobbyView) return;
            foreach (Vector4 ball in _localBalls)
                near.Add(ViewportRect(cam, new Vector3(ball.x, ball.y, ball.z), Mathf.Max(0.5f, ball.w * 1.6f)));
            foreach (DoorVisual v in _doors)
                if (v.Root != null) near.Add(ViewportRect(cam, v.Root.position + Vector3.up, 1f));
        }

        /// <summary>A world sphere's screen-space bounding rectangle, in viewport coords — a small circle under perspective, exact under orthographic.</summary>
        private static Rect ViewportRect(Camera cam, Vector3 centre, float radius)
        {
            Vector3 o = cam.WorldToViewportPoint(centre);
            Vector3 e = cam.WorldToViewportPoint(centre + cam.transform.right * radius + cam.transform.up * radius);
            // Half sizes come from one diagonal offset, so the rect is 2hx by 2hy centred on the
            // point.
            float hx = Mathf.Abs(e.x - o.x), hy = Mathf.Abs(e.y - o.y);
            return new Rect(o.x - hx, o.y - hy, 2f * hx, 2f * hy);
        }

        /// <summary>
        /// The occluder gate, enforced BY the projection: a door whose every visible part
        /// is buried under a body (a negative gap means the silhouettes overlap) fades
        /// down to 0.2, and back to solid once clear.
        /// </summary>
        private void FadeDoors(Camera cam, float dt)
        {
            if (_doors.Count == 0) return;
            _localBalls.Clear();
            if (cam != null && !InLobbyView)
                for (int i = 0; i < _clients.Length; i++)
                {
                    int seat = _clients[i].Seat;
                    // Seats out of range, without a body, or not in play add no ball.
                    if (seat < 0 || seat >= Match.Players.Count || seat >= _players.Count
                        || !Match.Players[seat].InPlay) continue;
                    PlayerVisual body = _players[seat];
                    if (body.Ball != null && body.Ball.sharedMesh != null)
                    {
                        // The puck is a STYLED primitive — a sphere under Dynamic, a disc
                        // of snow — whose smallest silhouette is its thickness: outlined by
                        // that sphere's radius, a cone whose tip lies deep in front of the
                        // disc occludes it from NO eye position. The outline must hug the
                        // actual bounds (the gate only asks "does this door cross the
                        // shape", never how that shape is drawn), so it is the mesh's
                        // bounding box mapped to world space, enclosed in a sphere.
                        Bounds lb = body.Ball.sharedMesh.bounds;
                        Vector3 ls = body.Ball.transform.lossyScale;
                        // The largest world-scaled half extent. Example: extents (0.5, 0.1, 0.5)
                        // at scale 2 give 1.
                        float ext = Mathf.Max(lb.extents.x * Mathf.Abs(ls.x),
                            Mathf.Max(lb.extents.y * Mathf.Abs(ls.y), lb.extents.z * Mathf.Abs(ls.z)));
                        Vector3 wc = body.Ball.transform.TransformPoint(lb.center);
                        _localBalls.Add(new Vector4(wc.x, wc.y, wc.z, ext));
                    }
                    else if (body.BodyRenderer != null)   // a skin stand-in: no collider bounds
                    {
                        Bounds wb = body.BodyRenderer.bounds;
                        _localBalls.Add(new Vector4(wb.center.x, wb.center.y, wb.center.z,
                            Mathf.Max(wb.extents.x, Mathf.Max(wb.extents.y, wb.extents.z))));
                    }
                }
            for (int i = 0; i < _doors.Count; i++)
            {
                DoorVisual v = _doors[i];
                if (v.Root == null) continue;
                // With no balls worst stays +∞, so the door counts as clear and fades back to
                // solid.
                float worst = float.PositiveInfinity;
                for (int k = 0; k < _localBalls.Count; k++)
                    worst = Mathf.Min(worst, DoorGap(cam, v, _localBalls[k]));
                v.Clearance = worst;
                // The gap is in screen pixels (WorldToScreenPoint), so a door fades only once it
                // overlaps a puck by more than 12 pixels.
                v.Occluding = worst < -12f;
                float target = v.Occluding ? 0.2f : 1f;
                // Keeps stepping while short of the target, and once more at full alpha while
                // copies remain, so ApplyDoorAlpha can put the shared materials back.
                if (!Mathf.Approximately(v.Alpha, target) || (target >= 1f && v.FadeCopies != null))
                {
                    // The step is 0.8 / 0.15 per second, so a full 1 → 0.2 fade takes 0.15 s.
                    v.Alpha = Mathf.MoveTowards(v.Alpha, target, dt * 0.8f / 0.15f);
                    ApplyDoorAlpha(v);
                }
            }
        }

        /// <summary>
        /// A door's on-screen extent relative to one puck — + = apart on screen,
        /// − = that much BURIED, +∞ = no part lies in front of the puck.
        /// The ball is spread at its SCREEN radius and each box of the door is compared
        /// through its projected hull.
        /// </summary>
        private float DoorGap(Camera cam, DoorVisual v, Vector4 ball)
        {
            float gap = float.PositiveInfinity;
            if (v.Parts == null || v.Parts.Length == 0) return gap;
            Transform ct = cam.transform;
            Vector3 eye = ct.position;
            Vector3 view = ct.forward;
            Vector3 centre = new Vector3(ball.x, ball.y, ball.z);
            float radius = ball.w;
            float dc = Vector3.Dot(centre - eye, view);
            // A ball that reaches the eye plane has no defined silhouette, so it is treated as
            // clear.
            if (dc <= radius) return gap;
            // Ball spread: perspective widens it ANGULARLY (nearer grows, farther shrinks);
            // an orthographic camera sees it the same at any depth.
            Vector3 axis, pivot;
            float half;
            // Orthographic: the rim is the great circle facing the view direction.
            if (cam.orthographic) { axis = view; pivot = centre; half = radius; }
            else
            {
                Vector3 o = centre - eye;
                float d2 = o.sqrMagnitude;
                axis = o / Mathf.Sqrt(d2);
                // Perspective: the visible rim is the small circle where sight lines touch the
                // sphere. Example: r 1 at distance 2 moves the pivot 0.5 toward the eye and gives
                // a rim radius of about 0.866.
                pivot = centre - o * (radius * radius / d2);
                half = radius * Mathf.Sqrt(Mathf.Max(0f, 1f - radius * radius / d2));
            }
            Vector3 u = Vector3.Cross(axis, Vector3.up);
            // A near-vertical axis makes the cross with up degenerate, so right is used instead.
            if (u.sqrMagnitude < 1e-6f) u = Vector3.Cross(axis, Vector3.right);
            u.Normalize();
            Vector3 vk = Vector3.Cross(axis, u);
            for (int k = 0; k < SilhouetteSteps; k++)
            {
                float a = k * (2f * Mathf.PI / SilhouetteSteps);
                Vector3 rim = cam.WorldToScreenPoint(pivot + half * (Mathf.Cos(a) * u + Mathf.Sin(a) * vk));
                _silhouette[k] = new Vector2(rim.x, rim.y);
            }
            // Parts is read in groups of 8; a trailing partial group is ignored.
            for (int i = 0; i + 8 <= v.Parts.Length; i += 8)
            {
                float mean = 0f;
                bool near = false;
                for (int k = 0; k < 8; k++)
                {
                    Vector3 w = v.Root.TransformPoint(v.Parts[i + k]);
                    float d = Vector3.Dot(w - eye, view);
                    if (d <= cam.nearClipPlane) { near = true; break; }   // behind / through the lens
                    mean += d * 0.125f;
                    Vector3 sp = cam.WorldToScreenPoint(w);
                    _partCorners[k] = new Vector2(sp.x, sp.y);
                }
                if (near || mean >= dc) continue;          // the puck lies in front of it: not occluded
                // ConvexHull sorts _partCorners in place.
                int hn = ConvexHull(_partCorners, _partHull);
                gap = Mathf.Min(gap, ConvexGap(_partHull, hn, _silhouette, SilhouetteSteps));
            }
            return gap;
        }

        /// <summary>The convex hull of a point set (Andrew's monotone chain) into hull[], returning its length.</summary>
        private static int ConvexHull(Vector2[] pts, Vector2[] hull)
        {
            // Insertion sort by x, then y, in place; with 8 points it stays cheap.
            for (int i = 1; i < pts.Length; i++)
            {
                Vector2 v = pts[i];
                int j = i - 1;
                while (j >= 0 && (pts[j].x > v.x || (pts[j].x == v.x && pts[j].y > v.y)))
                { pts[j + 1] = pts[j]; j--; }
                pts[j + 1] = v;
            }
            int n = 0;
            for (int i = 0; i < pts.Length; i++)
            {
                while (n >= 2 && Cross(hull[n - 2], hull[n - 1], pts[i]) <= 0f) n--;
                hull[n++] = pts[i];
            }
            // t = n + 1 stops the upper chain from popping into the lower chain.
            for (int i = pts.Length - 2, t = n + 1; i >= 0; i--)
            {
                while (n >= t && Cross(hull[n - 2], hull[n - 1], pts[i]) <= 0f) n--;
                hull[n++] = pts[i];
            }
            // The last point written repeats the first, so it is dropped. hull needs room for
            // pts.Length + 1 entries.
            return n - 1;
        }

        /// <summary>
        /// Positive when o → a → b turns counter-clockwise.
        /// </summary>
        private static float Cross(Vector2 o, Vector2 a, Vector2 b)
        {
            return (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);
        }

        /// <summary>
        /// Separating-axis distance between two convex polygons — positive when
        /// apart, negative when the depenetration distance of an overlap. +∞ when either
        /// polygon has fewer than three points.
        /// </summary>
        private static float ConvexGap(Vector2[] p, int pn, Vector2[] q, int qn)
        {
            if (pn < 3 || qn < 3) return float.PositiveInfinity;
            float best = float.NegativeInfinity;
            for (int side = 0; side < 2; side++)
            {
                Vector2[] poly = side == 0 ? p : q;
                int n = side == 0 ? pn : qn;
                for (int i = 0; i < n; i++)
                {
                    Vector2 e = poly[(i + 1) % n] - poly[i];
                    float el = e.magnitude;
                    if (el < 1e-4f) continue;
                    // Unit normal of each edge; edges shorter than 1e-4 are skipped.
                    Vector2 axis = new Vector2(-e.y / el, e.x / el);
                    float p0 = float.MaxValue, p1 = float.MinValue;
                    float q0 = float.MaxValue, q1 = float.MinValue;
                    for (int k = 0; k < pn; k++)
                    {
                        float d = Vector2.Dot(p[k], axis);
                        p0 = Mathf.Min(p0, d);
                        p1 = Mathf.Max(p1, d);
                    }
                    for (int k = 0; k < qn; k++)
                    {
                        float d = Vector2.Dot(q[k], axis);
                        q0 = Mathf.Min(q0, d);
                        q1 = Mathf.Max(q1, d);
                    }
                    // The widest separation over every axis. Example: spans [0, 10] and [12, 20]
                    // give 2; overlapping spans give the negative of the smallest overlap.
                    best = Mathf.Max(best, Mathf.Max(q0 - p1, p0 - q1));
                }
            }
            return best;
        }

        /// <summary>Fades a door's renderers to its current alpha through throwaway material copies.</summary>
        private static void ApplyDoorAlpha(DoorVisual v)
        {
            if (v.FadeRenderers == null) return;
            // Reaching full alpha puts the shared materials back and destroys the copies, so a
            // solid door draws with shared materials.
            if (v.Alpha >= 1f) { RestoreDoor(v); return; }
            // Copies are made once when a fade starts and reused every frame after.
            if (v.FadeCopies == null)
            {
                int n = v.FadeRenderers.Length;
                v.FadeShared = new Material[n][];
                v.FadeCopies = new Material[n][];
                v.FadeBaseAlpha = new float[n][];
                for (int i = 0; i < n; i++)
                {
                    Renderer r = v.FadeRenderers[i];
                    if (r == null) continue;
                    Material[] shared = r.sharedMaterials;
                    var copies = new Material[shared.Length];
                    var bases = new float[shared.Length];
                    for (int m = 0; m < shared.Length; m++)
                    {
                        if (shared[m] == null) continue;
                        copies[m] = MaterialFactory.FadingCopy(shared[m]);
                        // The authored alpha is kept, so fading scales it rather than replacing
                        // it: base 0.5 at Alpha 0.2 gives 0.1.
                        bases[m] = shared[m].HasProperty(BaseColorId) ? shared[m].color.a : 1f;
                    }
                    v.FadeShared[i] = shared;
                    v.FadeCopies[i] = copies;
                    v.FadeBaseAlpha[i] = bases;
                    // Only this renderer switches to the copies; the shared materials themselves
                    // are never changed.
                    r.sharedMaterials = copies;
                }
            }
            for (int i = 0; i < v.FadeCopies.Length; i++)
            {
                Material[] mats = v.FadeCopies[i];
                if (mats == null) continue;
                for (int m = 0; m < mats.Length; m++)
                {
                    // Materials without BaseColorId are left unfaded.
                    if (mats[m] == null || !mats[m].HasProperty(BaseColorId)) continue;
                    Color c = mats[m].color;
                    c.a = v.FadeBaseAlpha[i][m] * v.Alpha;
                    mats[m].color = c;
                }
            }
        }

        /// <summary>Puts a door's shared materials back and drops its throwaway copies.</summary>
        private static void RestoreDoor(DoorVisual v)
        {
            if (v.FadeCopies == null) return;
            for (int i = 0; i < v.FadeCopies.Length; i++)
            {
                if (v.FadeRenderers[i] != null && v.FadeShared[i] != null)
                    v.FadeRenderers[i].sharedMaterials = v.FadeShared[i];
                Material[] copies = v.FadeCopies[i];
                if (copies != null)
                    for (int m = 0; m < copies.Length; m++)
                        if (copies[m] != null) Object.Destroy(copies[m]);
            }
            // Cleared so the next fade builds fresh copies.
            v.FadeShared = null;
            v.FadeCopies = null;
            v.FadeBaseAlpha = null;
        }

        /// <summary>Solid, with nothing left anywhere — the occluder state is rebuilt before the next frame's stroke.</summary>
        private void ResetDoorFades()
        {
            foreach (DoorVisual v in _doors)
            {
                RestoreDoor(v);
                v.Alpha = 1f;
                v.Occluding = false;
                v.Clearance = float.PositiveInfinity;
            }
        }
        private void UpdateDoors()
        {
            for (int i = 0; i < _doors.Count; i++)
            {
                DoorVisual v = _doors[i];
                // Doors with no HUD row are skipped.
                if (v.Root == null || v.Door >= Hud.Doors.Count)
                    continue;
                HudModel.DoorRow row = Hud.Doors[v.Door];
                string label = row.Target ?? "";
                // The card, the face and the label are only touched when the target text changes.
                if (label != v.LabelShown)
                {
                    v.LabelShown = label;
                    if (v.Card != null)
                        ShowDoorCard(v);
                    // A real successor board's geometry where one exists — a plain
                    // face under the card otherwise.
                    Texture2D board = v.CardFace != null ? _library.GetCardFace(DoorTarget(Match, v.Door)) : null;
                    if (v.CardFace != null)
                    {
                        v.CardFace.GetPropertyBlock(v.Block);
                        // With no board the whole block is cleared, so the face falls back to its
                        // material's own values.
                        if (board != null) v.Block.SetTexture(DoorBaseMapId, board);
                        else v.Block.Clear();
                        v.CardFace.SetPropertyBlock(v.Block);
                    }
                    if (v.CardLabel != null)
                    {
                        v.CardLabel.text = label;
                        // The text label shows only when there is no board texture.
                        v.CardLabel.gameObject.SetActive(board == null);
                    }
                }
                bool locked = !row.Usable;
                // A negative FillShown forces the lock state out even when it has not changed.
                if (locked != v.LockedShown || v.FillShown < 0f)
                {
                    v.LockedShown = locked;
                    if (v.Locked != null) v.Locked.SetActive(locked);
                }
                float f = row.DwellFraction;
                if (!Mathf.Approximately(f, v.FillShown))
                {
                    v.FillShown = f;
                    if (v.ChargeRenderer != null)
                    {
                        v.ChargeRenderer.GetPropertyBlock(v.Block);
                        v.Block.SetFloat(FillId, f);
                        // The dweller colour is set only while filling.
                        if (f > 0f) v.Block.SetColor(ChargeColorId, DwellerColor(v.Door));
                        v.ChargeRenderer.SetPropertyBlock(v.Block);
                    }
                    else if (v.Charge != null)           // prefab authors drive the bar themselves
                    {
                        Vector3 s = v.Charge.localScale;
                        // A Y scale floor of 0.001 avoids a zero scale; at 0 the bar is hidden
                        // instead.
                        v.Charge.localScale = new Vector3(s.x, Mathf.Max(0.001f, f), s.z);
                        v.Charge.gameObject.SetActive(f > 0f);
                    }
                }
            }
        }

        /// <summary>Puts the card a door leads toward on its card view.</summary>
        private void ShowDoorCard(DoorVisual v)
        {
            RestoreDoor(v);                            // a card changes the text the crossing test measures
            Card target;
            if (TryDoorCard(Match, v.Door, out target))
                v.Card.SetCard(target, CardLibrary.Face(target));
            else
                v.Card.SetCard(v.Card.Card, null);     // endless gate — no successor topology, no face
            // Reapplies the current fade on top of the materials RestoreDoor just put back.
            ApplyDoorAlpha(v);
        }

        /// <summary>
        /// The successor card a door leads toward — straight off WorldTopology; a door
        /// out of range, or a map that is not a world card, yields none.
        /// </summary>
        private static bool TryDoorCard(Match m, int door, out Card target)
        {
            target = default(Card);
            Card here; int depth;
            // Only doors 0..3 have exits.
            if (door < 0 || door >= 4 || !WorldTopology.TryParseBoardName(m.Map.Name, out here, out depth))
                return false;
            target = WorldTopology.Exit(here, door).To;
            return true;
        }

        public int DoorSwings { get { return _doorSwings.Count; } }
        public float DoorAngle(int door)
        {
            // Doors without a spin, and unknown doors, report 0.
            foreach (DoorVisual v in _doors) if (v.Door == door && v.Spin != null) return v.Spin.localEulerAngles.y;
            return 0f;
        }

        /// <summary>
        /// Carries the card face and its dwell plane on a Spin child over the card's
        /// position at floor height, so a swing rotates what it shows and nothing else.
        /// </summary>
        private static void BuildDoorSpin(DoorVisual v)
        {
            if (v.Card == null) return;
            Transform card = v.Card.transform;
            Transform spin = new GameObject("Spin").transform;
            spin.SetParent(v.Root, false);
            Vector3 pos = v.Root.InverseTransformPoint(card.position);
            // Height 0 in root space keeps the pivot on the floor under the card.
            spin.localPosition = new Vector3(pos.x, 0f, pos.z);
            // World position is kept, so the card and the charge do not move when reparented.
            card.SetParent(spin, true);
            if (v.Charge != null) v.Charge.SetParent(spin, true);
            v.Spin = spin;
        }

        private DoorSwing SwingOf(DoorVisual v)
        {
            foreach (DoorSwing s in _doorSwings) if (s.Door == v) return s;
            return null;
        }

        /// <summary>Nothing on a locked door and nothing while one is already mid-swing — it goes to its current target first.</summary>
        private DoorSwing SwingDoor(DoorVisual v, int seat, float from, float to, float start)
        {
            // Doors that are locked or have no spin get no swing.
            if (v == null || v.Spin == null || v.LockedShown) return null;
            DoorSwing open = SwingOf(v);
            // A swing already running is returned unchanged, and the new from and to are ignored.
            if (open != null) return open;
            var ds = new DoorSwing
            {
                Door = v,
                Spin = v.Spin,
                Rim = v.ChargeRenderer,
                Start = start,
                From = from,
                To = to,
                Angle = from,
                Seconds = SwingSeconds * Mathf.Abs(to - from) / 360f,
                Colour = Palette.Players[Mathf.Max(0, seat) % Palette.Players.Length],
            };
            // The starting angle is set at once, before the swing first updates.
            v.Spin.localRotation = Quaternion.Euler(0f, from, 0f);
            _doorSwings.Add(ds);
            return ds;
        }
    }
}
