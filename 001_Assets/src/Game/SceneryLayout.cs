/*
 * Plans decor placements around a board of w by h cells. Every placement comes from a seed built
 * from the map hash, card and epoch, so the same inputs give the same result. Plan draws all of
 * its random choices from one Rng, which keeps the order of steps part of the outcome. It first
 * places far and edge pieces from a sorted list of instances, then perched pieces on free-standing
 * hosts, then ledge rim pieces, and each group is tested against what is already in the result. A
 * candidate must clear the board, the door bands and earlier pieces. It must also not hide any of
 * the board from the probe cameras that Probes builds once per call; this is tested by projecting
 * the piece's motion envelope onto the deck and checking the projected hull against the board
 * rectangle.
 */
using System;
using System.Collections.Generic;
using ALLATRO.Sim;
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>The one decor placement algorithm.</summary>
    /// <remarks>
    /// Both scenes share the board coordinate system, so they call identical code and a room looks
    /// the same inside the world and inside the board. Nothing that decides position may consult a
    /// clock, a frame rate, or anything that differs between a player's machine and the author's.
    /// The seed is the map's content hash, its card and the board epoch, so the only way a decor
    /// arrangement changes is that the board itself changes.
    /// </remarks>
    public static class SceneryLayout
    {
        /// <summary>
        /// Floor of the reach band, in units beyond the board edge, in which EdgeCandidate samples
        /// an edge piece when there is no ledge; EdgeBandMax below is the band's minimum outer
        /// limit.
        /// </summary>
        public const float EdgeBandMin = 0.5f;
        public const float EdgeBandMax = 3f;
        /// <summary>
        /// Gap kept between a piece's radius and the board rectangle, used by both Fits branches
        /// and by EdgeCandidate's inner reach.
        /// </summary>
        public const float FrameClear = 0.3f;
        /// <summary>
        /// Half-width, in cells, of the band along a door's side that InDoorBand keeps clear,
        /// before the piece radius is added.
        /// </summary>
        public const float DoorClearCells = 1.5f;
        /// <summary>
        /// Extra gap added in Fits to the sum of two free-standing pieces' radii.
        /// </summary>
        public const float Spacing = 0.2f;
        /// <summary>
        /// Horizontal growth Envelope gives a piece with DriftSeconds above zero.
        /// </summary>
        public const float DriftRadius = 0.3f;
        /// <summary>
        /// Stops the far/edge loop and the perched loop once the result holds this many placements;
        /// rim placements are limited by MaxRim instead, so the result can grow beyond this.
        /// </summary>
        public const int MaxPieces = 60;

        /// <summary>
        /// Upper bound on ledge-rim instances regardless of how long the lip is.
        /// </summary>
        public const int MaxRim = 120;

        /// <summary>
        /// Margin kept inside the ledge lip for edge pieces; it is also added to spacing whenever a
        /// shuttling piece is involved.
        /// </summary>
        public const float LedgeLipClear = 0.1f;
        /// <summary>
        /// Divisor for the edge-count multiplier in Plan; for example, a 20 by 24 board gives 2 *
        /// 44 / 44 = 2, so edge counts double, while any board with w + h at or under 22 keeps the
        /// multiplier at its floor of 1.
        /// </summary>
        public const float CountPerimeter = 44f;

        public const float FarScreenX = 0.5f;

        /// <summary>
        /// The lowest a far piece may float.
        /// </summary>
        public const float FarLowest = -12f;

        /// <summary>
        /// Serves twice: it is the ray-march step in FarCandidate and the extra bob Envelope adds
        /// for reacting edge pieces.
        /// </summary>
        public const float KickHeight = 0.25f;
        /// <summary>
        /// Tilt of a reacting edge piece; Envelope turns it into a horizontal reach of sin(12°) ≈
        /// 0.21 times the piece's height.
        /// </summary>
        public const float KickDeg = 12f;

        public const float MaxWind = 1.5f;

        /// <summary>
        /// Chance that EdgeCandidate samples near a ledge bulge; PlanRim also uses it as the share
        /// of a rim piece's radius counted against a free-standing neighbour.
        /// </summary>
        const float BulgeShare = 0.6f;
        /// <summary>
        /// Number of candidates tried per edge instance before that piece index is given up.
        /// </summary>
        const int Tries = 60;
        /// <summary>
        /// Number of candidates tried per far instance; every try may be scored, and the
        /// best-scoring one wins.
        /// </summary>
        const int FarTries = 48;

        /// <summary>
        /// Maps an inward direction to a side index 0–3; any value other than Up, Right or Down
        /// yields 3.
        /// </summary>
        public static int SideOf(Direction inward)
        {
            switch (inward)
            {
                case Direction.Up: return 0;
                case Direction.Right: return 1;
                case Direction.Down: return 2;
                default: return 3;
            }
        }

        /// <summary>
        /// Joins the three parts with '|' so that shifting text between them changes the string.
        /// Each UTF-16 char is then folded in by xor and then multiply, with ulong arithmetic
        /// wrapping modulo 2^64. No clock or machine state is read, so equal inputs give equal
        /// seeds everywhere.
        /// </summary>
        public static ulong Seed(string contentHash, string card, int epoch)
        {
            ulong hash = 14695981039346656037UL;
            string text = contentHash + "|" + card + "|" + epoch;

            for (int i = 0; i < text.Length; i++)
            {
                hash = (hash ^ text[i]) * 1099511628211UL;
            }

            return hash;
        }

        /// <summary>
        /// The lip for a given map, or null where the pack has none.
        /// </summary>
        public static SceneryLedge Ledge(MapStylePack pack, int w, int h, IList<Door> doors, ulong seed)
        {
            // Without a pack, or with a pack that has no ledge, the plan treats the board as
            // having no lip.
            if (pack == null || !pack.HasLedge) return null;

            return new SceneryLedge(pack.Ledge, w, h, doors, seed);
        }

        /// <summary>
        /// Where everything goes.
        /// </summary>
        public static List<Placement> Plan(MapStylePack pack, int w, int h, IList<Door> doors, ulong seed)
        {
            // The ledge is built from the same seed the plan's Rng starts from, so a caller that
            // builds the ledge itself must pass an equal seed to get the same layout.
            return Plan(pack, w, h, doors, seed, Ledge(pack, w, h, doors, seed));
        }

        public static List<Placement> Plan(MapStylePack pack, int w, int h, IList<Door> doors, ulong seed,
            SceneryLedge ledge)
        {
            List<Placement> result = new List<Placement>();
            // A missing pack or scenery list yields an empty plan rather than an error.
            if (pack == null || pack.Scenery == null) return result;

            Rng rng = new Rng(seed);
            // Probe poses and the follow-view cache live only for this call and are shared by
            // every occlusion test in it.
            Probes probes = new Probes(w, h);
            // Holds one entry per instance to place, each entry being an index into pack.Scenery.
            List<int> order = new List<int>();

            // Edge counts scale with the board's half perimeter; the floor of 1 keeps small boards
            // from losing edge pieces.
            float border = Mathf.Max(1f, 2f * (w + h) / CountPerimeter);

            for (int i = 0; i < pack.Scenery.Length; i++)
            {
                var piece = pack.Scenery[i];
                if (piece == null || piece.Prefab == null) continue;
                // Near pieces are never placed here, and perching pieces wait for the second pass,
                // when their hosts exist.
                if (piece.Zone == SceneryZone.Near || piece.Perches) continue;

                // The int Range excludes its upper end, hence the +1 to make CountMax inclusive;
                // if CountMax is below CountMin, Range returns CountMin without drawing.
                int count = rng.Range(piece.CountMin, piece.CountMax + 1);

                // For example, a count of 3 with a border of 1.5 rounds to 4 (RoundToInt rounds
                // 4.5 to the even 4, and 4.5 is not reached here).
                if (piece.Zone == SceneryZone.Edge) count = Mathf.RoundToInt(count * border);

                for (int n = 0; n < count; n++)
                {
                    order.Add(i);
                }
            }

            // One bit per entry in probes.Views, so with four views the full mask is 15.
            int seenBits = 0;

            // Far pieces go first, then by descending weight.
            order.Sort((a, b) =>
            {
                var pa = pack.Scenery[a];
                var pb = pack.Scenery[b];
                int z = pa.Zone.CompareTo(pb.Zone);
                if (z != 0) return z;
                int s = pb.Weight.CompareTo(pa.Weight);
                // Equal zone and weight fall back to the scenery index, so the order does not
                // depend on List.Sort, which is not stable.
                return s != 0 ? s : a.CompareTo(b);
            });

            // Edge piece indices whose tries all failed; their remaining copies are skipped
            // instead of repeating the same failing search.
            HashSet<int> gave = new HashSet<int>();

            foreach (int index in order)
            {
                if (result.Count >= MaxPieces) break;
                if (gave.Contains(index)) continue;
                var piece = pack.Scenery[index];
                Placement found = null;
                int best = 0;
                int foundBits = 0;

                // Far pieces get fewer tries because each try is also scored for view coverage.
                int tries = piece.Zone == SceneryZone.Far ? FarTries : Tries;

                for (int t = 0; t < tries; t++)
                {
                    // A null candidate (no point found along the far ray, or a lip too narrow for
                    // the piece) still uses up a try.
                    Placement candidate = piece.Zone == SceneryZone.Far
                        ? FarCandidate(piece, w, h, rng, probes, seenBits)
                        : EdgeCandidate(piece, w, h, rng, ledge);
                    if (candidate == null) continue;
                    candidate.Piece = index;
                    // Phase is drawn before any fit test, so each try consumes the same number of
                    // draws whether or not it is kept.
                    candidate.Phase = rng.Value();

                    // Shuttle sets the segment endpoints and yaw; Fits then tests the whole
                    // segment.
                    if (piece.Shuttles && !Shuttle(candidate, piece, w, h, rng)) continue;

                    if (!Fits(pack, candidate, piece, result, w, h, doors, probes, ledge)) continue;

                    // Edge pieces take the first fit.
                    if (piece.Zone != SceneryZone.Far)
                    {
                        found = candidate;
                        break;
                    }

                    // Coverage is measured on the resting envelope without extra bob, against the
                    // same probe views the candidate was aimed at.
                    int covered = Seen(Envelope(piece, candidate.Position, candidate.Yaw, candidate.Scale, 0f),
                        probes, ledge);

                    // New views count four times as much as views the batch already has.
                    int score = 4 * Bits(covered & ~seenBits) + Bits(covered);

                    // The test is strictly greater, so a candidate seen by no view (score 0) is
                    // never chosen, and on ties the earlier try is kept.
                    if (score > best)
                    {
                        found = candidate;
                        best = score;
                        foundBits = covered;
                    }

                    // With four views, a candidate framed by all four has the highest possible
                    // score, so the remaining tries are skipped.
                    if (Bits(covered) == 4 && (covered & ~seenBits) == (15 & ~seenBits)) break;
                }

                if (found == null)
                {
                    // Far indices are not given up, because their next copy aims at views that are
                    // still unseen and may succeed.
                    if (piece.Zone != SceneryZone.Far) gave.Add(index);
                    continue;
                }

                // Later far candidates favour views this one did not cover.
                seenBits |= foundBits;
                result.Add(found);
            }

            // Perched pieces follow every free-standing one, so the hosting test sees where the
            // things it may stand on actually went.
            for (int p = 0; p < pack.Scenery.Length; p++)
            {
                // Perching pieces are handled in scenery order, and each one sees hosts taken by
                // earlier perchers.
                var piece = pack.Scenery[p];
                if (piece == null || piece.Prefab == null || !piece.Perches) continue;

                int count = rng.Range(piece.CountMin, piece.CountMax + 1);
                List<int> hosts = new List<int>();

                for (int i = 0; i < result.Count; i++)
                {
                    // Only free-standing placements can host; rim entries are not in the result
                    // yet at this point.
                    if (result[i].Host >= 0) continue;
                    var hostPiece = pack.Scenery[result[i].Piece];

                    foreach (string perch in piece.Perch)
                    {
                        // Perch holds name prefixes compared ordinally. A host that already
                        // carries a perched piece is excluded, so each host carries at most one.
                        if (hostPiece.Name.StartsWith(perch, StringComparison.Ordinal) && !Perched(result, i))
                        {
                            hosts.Add(i);
                            break;
                        }
                    }
                }

                // Stops at the drawn count, when hosts run out, or at MaxPieces.
                for (int n = 0; n < count && hosts.Count > 0 && result.Count < MaxPieces; n++)
                {
                    int pick = rng.Range(0, hosts.Count);
                    int hostIndex = hosts[pick];
                    // Hosts are drawn without replacement, so a host whose candidate was rejected
                    // is not tried again by this piece.
                    hosts.RemoveAt(pick);
                    var host = result[hostIndex];
                    var hostPiece = pack.Scenery[host.Piece];
                    // A PerchTop at or above zero overrides the host box top; both are in the
                    // host's local units, which WorldOf later scales by the host's scale.
                    float top = piece.PerchTop >= 0f ? piece.PerchTop : hostPiece.Centre.y + hostPiece.Size.y * 0.5f;
                    float scale = rng.Range(piece.ScaleMin, piece.ScaleMax);

                    var candidate = new Placement
                    {
                        Piece = p,
                        Host = hostIndex,
                        Position = new Vector3(0f, top, 0f),
                        Yaw = rng.Range(0f, 360f),
                        Scale = scale,
                        Phase = rng.Value(),
                    };

                    // The test uses the world position and the combined scale, and adds the host's
                    // bob, because a perched piece rides its host's motion.
                    if (Occludes(Envelope(piece, WorldOf(result, candidate, pack), candidate.Yaw,
                        candidate.Scale * HostScale(result, candidate), hostPiece.BobAmp), w, h, probes)) continue;

                    result.Add(candidate);
                }
            }

            // Rim placement comes last, so it checks against every far, edge and perched
            // placement.
            if (ledge != null) PlanRim(pack, result, w, h, doors, probes, ledge, rng);

            return result;
        }

        /// <summary>
        /// The ledge's part of the plan: scattered pieces down the lip's outer arc.
        /// </summary>
        static void PlanRim(MapStylePack pack, List<Placement> result, int w, int h,
            IList<Door> doors, Probes probes, SceneryLedge ledge, Rng rng)
        {
            SceneryRim[] rim = pack.Ledge.Rim;
            if (rim == null || rim.Length == 0) return;

            // LipLength sets how many pieces each entry gets, while positions along the lip are
            // measured in ledge.Perimeter units.
            float perimeter = ledge.LipLength();

            int made = 0;

            // Placements at indices below this came from Plan; those above are rim entries added
            // by this loop.
            int existing = result.Count;

            for (int k = 0; k < rim.Length; k++)
            {
                SceneryRim entry = rim[k];
                if (entry == null || entry.Prefab == null) continue;

                // For example, Per10m of 3 on a 40-unit lip gives 12 pieces.
                int count = Mathf.RoundToInt(entry.Per10m * perimeter / 10f);
                // One random phase per entry shifts all of its segments together.
                float phase = rng.Value();

                for (int n = 0; n < count && made < MaxRim; n++)
                {
                    // One sample per segment rather than one around the whole arc.
                    float along = (n + phase + rng.Range(-0.3f, 0.3f)) / count * ledge.Perimeter;
                    float scale = rng.Range(entry.ScaleMin, entry.ScaleMax);
                    float r = RimRadius(entry) * scale;

                    // Pieces sit near the lip's outer edge, pulled in by 0.4 of their radius, but
                    // never closer to the board than 0.4.
                    float reach = Mathf.Max(0.4f, ledge.Width(along) - 0.4f * r);

                    Vector3 outward;
                    Vector3 pos = ledge.Point(along, reach, out outward);

                    // Rim pieces rest on the lip surface, at the ledge's drop below the deck.
                    pos.y = -ledge.Drop;

                    // Each piece faces outward from the lip, turned up to 25° either way.
                    float yaw = Quaternion.LookRotation(outward).eulerAngles.y + rng.Range(-25f, 25f);

                    if (InDoorBand(pos, r, w, h, doors)) continue;

                    bool clear = true;
                    for (int m = 0; m < result.Count && clear; m++)
                    {
                        var placed = result[m];
                        // Perched positions are host-local, so they are not comparable here.
                        if (placed.Host >= 0) continue;

                        // Two rim pieces may overlap, since their bound is only 0.45 of their
                        // summed radii; against a free-standing piece, only BulgeShare of the rim
                        // radius counts.
                        float bound = placed.Rim >= 0
                            ? 0.45f * (r + RimRadius(rim[placed.Rim]) * placed.Scale)
                            : r * BulgeShare + Radius(pack.Scenery[placed.Piece]) * placed.Scale;

                        // Rim entries carry Piece -1, so the index test must come first to keep
                        // pack.Scenery from being read at -1; a shuttling piece is measured
                        // against its whole segment.
                        if (m < existing && pack.Scenery[placed.Piece].Shuttles)
                        {
                            if (SegmentDistance(pos, placed.ShuttleA, placed.ShuttleB) <
                                bound + LedgeLipClear) clear = false;
                        }
                        else if (Flat(pos - placed.Position).magnitude < bound) clear = false;
                    }
                    if (!clear) continue;
                    if (Occludes(RimEnvelope(entry, pos, yaw, scale), w, h, probes)) continue;

                    // Piece -1 marks a rim entry; Rim indexes pack.Ledge.Rim.
                    result.Add(new Placement { Piece = -1, Rim = k, Position = pos, Yaw = yaw, Scale = scale,
                        Phase = rng.Value() });
                    made++;
                }
            }
        }

        /// <summary>
        /// Half the larger horizontal side plus the horizontal offset of the box centre from the
        /// pivot; for example, Size (2,1,1) and Centre (0.3,0,0.4) give 1 + 0.5 = 1.5.
        /// </summary>
        public static float RimRadius(SceneryRim p)
        {
            return 0.5f * Mathf.Max(p.Size.x, p.Size.z)
                + new Vector2(p.Centre.x, p.Centre.z).magnitude;
        }

        /// <summary>
        /// Gives the world-axis box around a yawed, scaled rim box, like Envelope's non-turning
        /// branch but without any motion growth.
        /// </summary>
        public static Bounds RimEnvelope(SceneryRim p, Vector3 pos, float yaw, float scale)
        {
            var basis = Quaternion.Euler(0f, yaw, 0f);
            // The box starts as a point at the rotated centre, so Encapsulate grows it from the
            // corners alone.
            Bounds b = new Bounds(pos + basis * (p.Centre * scale), Vector3.zero);

            Vector3 half = p.Size * 0.5f * scale;

            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i pick the sign of x, y and z, giving all eight corners.
                Vector3 corner = new Vector3((i & 1) == 0 ? -half.x : half.x,
                    (i & 2) == 0 ? -half.y : half.y,
                    (i & 4) == 0 ? -half.z : half.z);

                b.Encapsulate(pos + basis * (p.Centre * scale + corner));
            }

            return b;
        }

        static int Bits(int mask)
        {
            int count = 0;

            // Each step clears the lowest set bit; for example, 0b1011 takes three steps.
            for (; mask != 0; mask &= mask - 1)
            {
                count++;
            }

            return count;
        }

        /// <summary>
        /// Which of the probe views frame the box's centre, one bit per view.
        /// </summary>
        public static int Seen(Bounds b, Probes probes, SceneryLedge ledge)
        {
            int bits = 0;
            // The first camera preset's vertical half-angle; Probes and FarCandidate use the same
            // value, so aim and check agree.
            float tan = Mathf.Tan(CameraRig.Presets[0].Fov * 0.5f * Mathf.Deg2Rad);
            Vector3 centre = b.center;

            for (int v = 0; v < probes.Views.Count; v++)
            {
                var (eye, rot) = probes.Views[v];
                Vector3 local = Quaternion.Inverse(rot) * (centre - eye);
                // A centre behind the camera, or within one unit in front of it, counts as not
                // framed.
                if (local.z <= 1f) continue;

                // Normalised screen coordinates, where ±1 is the frame edge, with width scaled by
                // the first probe aspect.
                float sx = local.x / (local.z * tan * ProbeAspects[0]);
                float sy = local.y / (local.z * tan);
                // A view counts only when the centre falls in a side band (|sx| from 0.4 to 0.92,
                // |sy| up to 0.9), away from the frame's middle strip and its borders.
                if (Mathf.Abs(sx) > 0.92f || Mathf.Abs(sy) > 0.9f || Mathf.Abs(sx) < 0.4f) continue;

                float floor = ledge != null ? -ledge.Drop : 0f;

                // A centre below the floor is visible only if the sight line reaches it past the
                // deck. The line is cut at the floor plane, and a crossing on the board or inside
                // the ledge means the view is blocked.
                if (centre.y < floor)
                {
                    Vector3 hit = eye + (centre - eye) * ((eye.y - floor) / (eye.y - centre.y));
                    if (DistanceToBoard(hit, probes.W, probes.H) <= 0f || (ledge != null && ledge.Contains(hit, 0f))) continue;
                }

                // Bit v matches index v of probes.Views, the same index FarCandidate aims at.
                bits |= 1 << v;
            }

            return bits;
        }

        static bool Perched(List<Placement> list, int host)
        {
            foreach (var placed in list)
            {
                if (placed.Host == host) return true;
            }

            return false;
        }

        static float HostScale(List<Placement> list, Placement p)
        {
            // Deck placements scale by 1.
            return p.Host < 0 ? 1f : list[p.Host].Scale;
        }

        /// <summary>
        /// The host-local offset is scaled by the host's scale, turned by its yaw and added to its
        /// position; for example, a host at (5,0,2) with scale 2 and local (0,1,0) gives (5,2,2).
        /// </summary>
        public static Vector3 WorldOf(List<Placement> list, Placement p, MapStylePack pack)
        {
            if (p.Host < 0) return p.Position;

            var host = list[p.Host];
            return host.Position + Quaternion.Euler(0f, host.Yaw, 0f) * (p.Position * host.Scale);
        }

        static Placement FarCandidate(SceneryPiece piece, int w, int h, Rng rng, Probes probes, int seen)
        {
            // Views not yet covered by any placed far piece; when all are covered, any view may be
            // picked.
            List<int> open = new List<int>();

            for (int k = 0; k < probes.Views.Count; k++)
            {
                if ((seen & (1 << k)) == 0) open.Add(k);
            }

            int view = open.Count > 0 ? open[rng.Range(0, open.Count)] : rng.Range(0, probes.Views.Count);
            var (eye, rot) = probes.Views[view];
            float tan = Mathf.Tan(CameraRig.Presets[0].Fov * 0.5f * Mathf.Deg2Rad);
            // The screen target lies inside the side band that Seen accepts, so a point on this
            // ray is usually framed by the chosen view.
            float sx = (rng.Value() < 0.5f ? -1f : 1f) * rng.Range(0.5f, 0.85f);
            float sy = rng.Range(-0.6f, 0.85f);
            // The screen point is turned into a camera-space ray with depth 1, then rotated into
            // world space.
            Vector3 dir = (rot * new Vector3(sx * tan * ProbeAspects[0], sy * tan, 1f)).normalized;
            float dist = rng.Range(piece.DistMin, piece.DistMax);

            // Marches the ray from 1 to 120 units in KickHeight steps and takes the first point
            // that is low enough and at least dist from the board.
            for (float m = 1f; m < 120f; m += KickHeight)
            {
                Vector3 p = eye + dir * m;
                // A ray that dips below FarLowest before it qualifies yields no candidate.
                if (p.y < FarLowest) return null;

                if (p.y <= piece.HeightMax && DistanceToBoard(p, w, h) >= dist)
                {
                    // Piece and Phase are left for Plan to fill in.
                    return new Placement
                    {
                        Position = p,
                        Yaw = rng.Range(0f, 360f),
                        Scale = rng.Range(piece.ScaleMin, piece.ScaleMax),
                    };
                }
            }

            return null;
        }

        static Placement EdgeCandidate(SceneryPiece piece, int w, int h, Rng rng, SceneryLedge ledge)
        {
            float scale = rng.Range(piece.ScaleMin, piece.ScaleMax);
            float r = Radius(piece) * scale;
            float top = Top(piece) * scale;
            // For example, radius 0.4 and top 1.2 at scale 1 give inner max(0.5, 0.7) = 0.7 and
            // outer max(3, 2.1) = 3.
            float inner = Mathf.Max(EdgeBandMin, FrameClear + r);
            // The outer reach is at least top + r, the distance Fits needs for a piece's height;
            // without a ledge, the inner reach is not raised to match, so short reaches for tall
            // pieces fail Fits.
            float outer = Mathf.Max(EdgeBandMax, top + r + 0.5f);
            Vector3 pos;

            if (ledge != null)
            {
                // With BulgeShare probability, and when bulges exist, samples within ±2.56 of a
                // random bulge position; otherwise anywhere along the perimeter.
                float along = ledge.Bulges.Count > 0 && rng.Value() < BulgeShare
                    ? ledge.Bulges[rng.Range(0, ledge.Bulges.Count)] + rng.Range(-2f, 2f) * 1.6f * 0.8f
                    : rng.Range(0f, ledge.Perimeter);

                inner = Mathf.Max(inner, top + r);
                // The lip's width here, minus the radius and margin, limits how far out the piece
                // may stand.
                outer = ledge.Width(along) - r - LedgeLipClear;
                // A lip too narrow for the piece at this point rejects the try.
                if (outer < inner) return null;

                pos = ledge.Point(along, rng.Range(inner, outer), out _);
                pos.y = -ledge.Drop;
            }
            else
            {
                float reach = rng.Range(inner, outer);
                // PerimeterPoint lies on the board edge; pushing it outward by the reach places
                // the piece in the band.
                pos = PerimeterPoint(w, h, rng, reach, out Vector3 outward) + outward * reach;
            }

            // Yaw turns the piece to face the board centre; for example, w = 10 and h = 6 put the
            // centre at (4.5, 0, 2.5).
            Vector3 toCentre = new Vector3((w - 1) * 0.5f, 0f, (h - 1) * 0.5f) - pos;
            toCentre.y = 0f;

            return new Placement
            {
                Position = pos,
                Yaw = Quaternion.LookRotation(toCentre).eulerAngles.y,
                Scale = scale,
            };
        }

        static Vector3 PerimeterPoint(int w, int h, Rng rng, float reach, out Vector3 outward)
        {
            // Each side is lengthened by the reach so that samples also fall past the corners.
            float longW = w + reach;
            float longH = h + reach;
            // t is uniform over the total length of all four lengthened sides; the chain below
            // peels off one side at a time.
            float t = rng.Range(0f, 2f * (longW + longH));
            int side;

            if (t < longW)
            {
                side = 0;
            }
            else if ((t -= longW) < longH)
            {
                side = 1;
            }
            else if ((t -= longH) < longW)
            {
                side = 2;
            }
            else
            {
                t -= longW;
                side = 3;
            }

            // The side is centred on the edge; for example, w = 10 and reach 2 give along from
            // -1.5 to 10.5, one unit beyond each end of the edge at -0.5 and 9.5.
            float along = t - reach * 0.5f - 0.5f;

            switch (side)
            {
                case 0:
                    outward = Vector3.back;
                    return new Vector3(along, 0f, -0.5f);
                case 1:
                    outward = Vector3.right;
                    return new Vector3(w - 0.5f, 0f, along);
                case 2:
                    outward = Vector3.forward;
                    return new Vector3(along, 0f, h - 0.5f);
                default:
                    outward = Vector3.left;
                    return new Vector3(-0.5f, 0f, along);
            }
        }

        static bool Shuttle(Placement c, SceneryPiece piece, int w, int h, Rng rng)
        {
            float length = rng.Range(piece.ShuttleMin, piece.ShuttleMax);
            Vector3 centre = c.Position;
            // How far the centre lies outside the board on each axis; a negative value means
            // inside on that axis.
            float outX = Mathf.Max(-0.5f - centre.x, centre.x - (w - 0.5f));
            float outZ = Mathf.Max(-0.5f - centre.z, centre.z - (h - 0.5f));
            // A piece past the x edges moves along z, and otherwise along x, so the segment runs
            // parallel to the nearer side.
            Vector3 axis = outX > outZ ? Vector3.forward : Vector3.right;

            c.ShuttleA = centre - axis * (length * 0.5f);
            c.ShuttleB = centre + axis * (length * 0.5f);
            c.Yaw = Quaternion.LookRotation(axis).eulerAngles.y;
            return true;
        }

        static bool Fits(MapStylePack pack, Placement c, SceneryPiece piece, List<Placement> placed, int w, int h,
            IList<Door> doors, Probes probes, SceneryLedge ledge)
        {
            // Samples at most 0.5 apart, with both endpoints included and at least two samples;
            // for example, a segment of length 2 gives 5 samples.
            int steps = piece.Shuttles
                ? Mathf.Max(2, Mathf.CeilToInt(Vector3.Distance(c.ShuttleA, c.ShuttleB) / 0.5f) + 1)
                : 1;

            for (int s = 0; s < steps; s++)
            {
                Vector3 p = piece.Shuttles
                    ? Vector3.Lerp(c.ShuttleA, c.ShuttleB, steps == 1 ? 0.5f : (float)s / (steps - 1))
                    : c.Position;
                // The radius is the same for every sample, since scale does not change along the
                // segment.
                float r = Radius(piece) * c.Scale;

                if (piece.Zone == SceneryZone.Edge)
                {
                    // The piece's footprint plus FrameClear must stay off the board.
                    if (DistanceToBoard(p, w, h) < r + FrameClear) return false;
                    if (InDoorBand(p, r, w, h, doors)) return false;
                    // A piece must stand at least as far beyond its radius as it is tall; for
                    // example, top 1.2 and radius 0.4 need a distance of 1.6.
                    if (Top(piece) * c.Scale > DistanceToBoard(p, w, h) - r) return false;
                    // Edge pieces must pass the ledge containment test with a margin of radius
                    // plus LedgeLipClear; far pieces below must fail it with the negated
                    // radius-plus-FrameClear margin.
                    if (ledge != null && !ledge.Contains(p, r + LedgeLipClear)) return false;
                }
                else
                {
                    if (DistanceToBoard(p, w, h) < r + FrameClear) return false;
                    if (ledge != null && ledge.Contains(p, -(r + FrameClear))) return false;
                }

                foreach (var other in placed)
                {
                    // Perched placements hold host-local positions and are not spaced here.
                    if (other.Host >= 0) continue;

                    var otherPiece = pack.Scenery[other.Piece];
                    float bound = r + Radius(otherPiece) * other.Scale + Spacing;
                    // Shuttling on either side adds LedgeLipClear to the bound.
                    if (otherPiece.Shuttles || piece.Shuttles) bound += LedgeLipClear;

                    if (Flat(p - other.Position).magnitude < bound) return false;
                    // Against a shuttling neighbour, the whole segment of its path counts, not
                    // just its centre.
                    if (otherPiece.Shuttles && SegmentDistance(p, other.ShuttleA, other.ShuttleB) < bound) return false;
                }

                // Every sample along the segment is tested for occlusion, not only the resting
                // point.
                if (Occludes(Envelope(piece, p, c.Yaw, c.Scale, 0f), w, h, probes)) return false;
            }

            return true;
        }

        static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v;
        }

        static float SegmentDistance(Vector3 p, Vector3 a, Vector3 b)
        {
            // The math is in the xz plane; a segment shorter than 1e-3 is treated as its start
            // point.
            Vector3 ab = Flat(b - a);
            float t = ab.sqrMagnitude > 1e-6f
                ? Mathf.Clamp01(Vector3.Dot(Flat(p - a), ab) / ab.sqrMagnitude)
                : 0f;
            return Flat(p - (a + ab * t)).magnitude;
        }

        /// <summary>
        /// Precomputed cameras for one board size. Whole holds the positions for 4 yaws × 4 aspects
        /// (16), and Views holds the 4 first-aspect poses with their rotations, so Seen's bit masks
        /// have 4 bits.
        /// </summary>
        public sealed class Probes
        {
            public readonly int W;
            public readonly int H;
            public readonly List<Vector3> Whole = new List<Vector3>();
            public readonly List<(Vector3 pos, Quaternion rot)> Views = new List<(Vector3, Quaternion)>();

            public Probes(int w, int h)
            {
                W = w;
                H = h;

                for (int yaw = 0; yaw < 360; yaw += 90)
                {
                    foreach (float aspect in ProbeAspects)
                    {
                        Vector3 pos = CameraRig.ProbePose(w, h, yaw, true, aspect, 1080,
                            Vector3.zero, out Quaternion rot);
                        Whole.Add(pos);
                        if (aspect == ProbeAspects[0]) Views.Add((pos, rot));
                    }
                }
            }

            /// <summary>
            /// Follow-view arrays keyed by cell; they live as long as this Probes instance, which
            /// is one Plan call.
            /// </summary>
            readonly Dictionary<int, Vector3[]> _follow = new Dictionary<int, Vector3[]>();

            /// <summary>
            /// The follow-mode views for a target cell — yaw x aspect x height.
            /// </summary>
            /// <remarks>
            /// Cached per target cell.
            /// </remarks>
            public Vector3[] Follow(Vector3 target)
            {
                // The key is unique for cells with 0 ≤ z < 4096; NearestCell clamps targets into
                // the board before they reach here.
                int key = Mathf.RoundToInt(target.x) * 4096 + Mathf.RoundToInt(target.z);
                if (_follow.TryGetValue(key, out var views)) return views;

                // There are at most 4 yaws × 4 aspects × 2 heights × 2 poses = 64 entries before
                // duplicates are dropped.
                var list = new List<Vector3>(64);

                for (int yaw = 0; yaw < 360; yaw += 90)
                {
                    foreach (float aspect in ProbeAspects)
                    {
                        foreach (int height in ProbeHeights)
                        {
                            Append(list, CameraRig.ProbePose(W, H, yaw, false, aspect, height,
                                target, 0f, out _));
                            Append(list, CameraRig.ProbePose(W, H, yaw, false, aspect, height,
                                target, 1f, out _));
                        }
                    }
                }

                // The cached array is returned to every caller for that cell, so callers must not
                // change it.
                _follow[key] = views = list.ToArray();
                return views;
            }

            static void Append(List<Vector3> list, Vector3 p)
            {
                // Poses within 1e-3 of one already listed are dropped, so identical cameras are
                // tested once.
                foreach (var q in list) if ((q - p).sqrMagnitude < 1e-6f) return;

                list.Add(p);
            }
        }

        public sealed class Rng
        {
            /// <summary>
            /// The whole generator state; two Rng built from one seed give the same sequence.
            /// </summary>
            ulong _s;
            public Rng(ulong seed) { _s = seed; }

            public ulong Next()
            {
                // splitmix64.
                ulong z = _s += 0x9E3779B97F4A7C15UL;
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                return z ^ (z >> 31);
            }

            /// <summary>[0, 1)</summary>
            public float Value() => (Next() >> 40) / (float)(1UL << 24);
            /// <summary>
            /// Returns a value in [a, b); with a above b the range runs downward.
            /// </summary>
            public float Range(float a, float b) => a + (b - a) * Value();
            /// <summary>
            /// The upper end is excluded, and b ≤ a returns a without drawing, which leaves the
            /// sequence unshifted for later calls.
            /// </summary>
            public int Range(int a, int b) => b <= a ? a : a + (int)(Next() % (ulong)(b - a));
        }

        /// <summary>
        /// Index 0 (16:9) is the aspect used for Probes.Views and for the screen scaling in Seen
        /// and FarCandidate.
        /// </summary>
        public static readonly float[] ProbeAspects = { 16f / 9f, 21f / 9f, 4f / 3f, 9f / 16f };

        /// <summary>
        /// Screen heights used for follow-mode probe poses.
        /// </summary>
        public static readonly int[] ProbeHeights = { 720, 1080 };

        /// <summary>
        /// One staging pose. Far pieces use <see cref="Position"/>/<see cref="Yaw"/> and stand alone;
        /// edge pieces may stage a shuttle (<see cref="ShuttleA"/>/<see cref="ShuttleB"/>) about
        /// <see cref="Position"/>.
        /// </summary>
        public sealed class Placement
        {
            /// <summary>Index into <see cref="MapStylePack.Scenery"/>; -1 for a rim entry.</summary>
            public int Piece;

            /// <summary>Index into <see cref="MapStylePack.Ledge"/>'s Rim when Piece is -1.</summary>
            public int Rim = -1;
            /// <summary>
            /// World position for deck and rim placements; host-local for perched ones.
            /// </summary>
            public Vector3 Position;
            public float Yaw;
            /// <summary>
            /// A value in [0, 1) drawn from the plan's Rng.
            /// </summary>
            public float Phase;
            /// <summary>
            /// Set by Shuttle, and only for shuttling pieces; the ends of the path the piece moves
            /// along.
            /// </summary>
            public Vector3 ShuttleA;
            public Vector3 ShuttleB;
            public float Scale = 1f;

            /// <summary>
            /// Index into Plan's result for a perched piece's host, or -1 standing on the deck.
            /// For a perched placement <see cref="Position"/> is the host-local position and
            /// <see cref="Yaw"/> / <see cref="Scale"/> stay local.
            /// </summary>
            public int Host = -1;
        }

        /// <summary>
        /// X and Y are cell coordinates, with Y read as z; Side picks the board edge as InDoorBand
        /// numbers it.
        /// </summary>
        public struct Door { public int X, Y, Side; }
        #region placement

        /// <summary>
        /// Distance from a point to the board's rectangle of cells, footprints ignored.
        /// </summary>
        public static float DistanceToBoard(Vector3 p, int w, int h)
        {
            // The board spans cell centres 0 to w - 1 with half a cell around them. For example, p
            // = (-2, 0, 3) on a 10 by 6 board gives dx 1.5 and dz 0, so 1.5, and any point inside
            // gives 0.
            float dx = Mathf.Max(-0.5f - p.x, 0f, p.x - (w - 0.5f));
            float dz = Mathf.Max(-0.5f - p.z, 0f, p.z - (h - 0.5f));
            return Mathf.Sqrt((dx * dx) + (dz * dz));
        }

        /// <summary>True when a circle of this radius about the point would reach a door's band.</summary>
        public static bool InDoorBand(Vector3 p, float r, int w, int h, IList<Door> doors)
        {
            if (doors == null) return false;

            foreach (var d in doors)
            {
                switch (d.Side)
                {
                    case 0:
                        // Side 0 is the z = -0.5 edge; the circle must cross that edge and lie
                        // within DoorClearCells + r of the door's column.
                        if (p.z - r < -0.5f && Mathf.Abs(p.x - d.X) < DoorClearCells + r) return true;
                        break;
                    case 1:
                        if (p.x + r > w - 0.5f && Mathf.Abs(p.z - d.Y) < DoorClearCells + r) return true;
                        break;
                    case 2:
                        if (p.z + r > h - 0.5f && Mathf.Abs(p.x - d.X) < DoorClearCells + r) return true;
                        break;
                    default:
                        if (p.x - r < -0.5f && Mathf.Abs(p.z - d.Y) < DoorClearCells + r) return true;
                        break;
                }
            }

            return false;
        }

        /// <summary>Horizontal reach of a piece.</summary>
        public static float Radius(SceneryPiece p)
        {
            // Half the larger horizontal side plus the centre's horizontal offset from the pivot.
            return 0.5f * Mathf.Max(p.Size.x, p.Size.z)
                + new Vector2(p.Centre.x, p.Centre.z).magnitude;
        }

        public static float Top(SceneryPiece p)
        {
            return p.Centre.y + (p.Size.y * 0.5f);
        }

        static bool Turns(SceneryPiece p)
        {
            // && binds tighter than ||, so spinning counts as turning only when SpinAxis is 1.
            return p.RollSeconds > 0f
                || p.TwistSeconds > 0f
                || p.SpinSeconds > 0f && p.SpinAxis == 1;
        }

        /// <summary>
        /// Everything a piece's mesh can occupy for its whole motion, about its resting position.
        /// </summary>
        /// <remarks>
        /// Anything that turns about its own centre moves every corner of its box, so such a piece
        /// is bounded by the sphere through a corner.
        /// </remarks>
        public static Bounds Envelope(SceneryPiece p, Vector3 pos, float yaw, float scale, float extraBob)
        {
            Bounds b;

            // Turning pieces, and spinning far pieces, get a cube around the pivot whose half-size
            // is |Centre| plus half the box diagonal; for example, Centre (0,1,0) and Size (2,2,2)
            // give r ≈ 1 + 1.73 = 2.73.
            if (Turns(p) || (p.SpinSeconds > 0f && p.Zone == SceneryZone.Far))
            {
                float r = (p.Centre.magnitude + (p.Size.magnitude * 0.5f)) * scale;
                b = new Bounds(pos, new Vector3(2f * r, 2f * r, 2f * r));
            }
            else
            {
                var basis = Quaternion.Euler(0f, yaw, 0f);
                b = new Bounds(pos + basis * (p.Centre * scale), Vector3.zero);

                Vector3 half = p.Size * 0.5f * scale;

                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3((i & 1) == 0 ? -half.x : half.x,
                        (i & 2) == 0 ? -half.y : half.y,
                        (i & 4) == 0 ? -half.z : half.z);

                    b.Encapsulate(pos + basis * (p.Centre * scale + corner));
                }
            }

            // extraBob carries a host's bob into a perched piece's envelope.
            float bob = p.BobAmp + extraBob;
            float freeDrift = p.DriftSeconds > 0f ? DriftRadius : 0f;

            // Height of the envelope top above the pivot, which is the lever arm for tipping.
            float high = Mathf.Max(0f, b.max.y - pos.y);

            // A tip swings the column through an arc, so sin(tip) times the height is its
            // horizontal reach.
            float swing = 0f;
            if (p.WobblePeriod > 0f)
            {
                // The tip angle is 1.5 × WobbleDeg, capped at 60°; for example, WobbleDeg 10 gives
                // sin 15° ≈ 0.26.
                swing += Mathf.Sin(Mathf.Min(60f, p.WobbleDeg * 1.5f) * Mathf.Deg2Rad);
            }

            if (p.Zone == SceneryZone.Edge && p.React != "none")
            {
                swing += Mathf.Sin(KickDeg * Mathf.Deg2Rad);
                bob += KickHeight;
            }

            if (p.HopPeriod > 0f) bob += p.HopHeight;

            // For example, height 2 with a wobble swing of 0.26 and drift 0.3 gives 0.3 + 0.52 =
            // 0.82.
            float horizontal = freeDrift + (high * swing);

            // Expand adds to the full size, so doubling grows each side by the computed reach.
            b.Expand(new Vector3(2f * horizontal, 2f * bob, 2f * horizontal));

            // Grows each side by half of BreatheAmp times the current size, after all the other
            // growth.
            if (p.BreatheAmp > 0f) b.Expand(b.size * p.BreatheAmp);

            return b;
        }

        /// <summary>
        /// The cell a follow probe answers for: the box's centre, snapped and clamped to the board.
        /// </summary>
        public static Vector3 NearestCell(Bounds b, int w, int h)
        {
            // Follow probes are cached per cell, so nearby boxes share one set of views.
            return new Vector3(Mathf.Clamp(Mathf.Round(b.center.x), 0f, w - 1f), 0f, Mathf.Clamp(Mathf.Round(b.center.z), 0f, h - 1f));
        }

        /// <summary>
        /// True if the box hides part of the board from any probe camera.
        /// </summary>
        public static bool Occludes(Bounds b, int w, int h, Probes probes)
        {
            // Entirely beneath the deck.
            if (b.max.y <= 0f) return false;

            // Horizontal gap between the box and the board rectangle on each axis, zero where they
            // overlap.
            float dx = Mathf.Max(new[] { -0.5f - b.max.x, 0f, b.min.x - (w - 0.5f) });
            float dz = Mathf.Max(new[] { -0.5f - b.max.z, 0f, b.min.z - (h - 0.5f) });
            // A box whose top stays under a 20° slope rising from the board edge is taken as
            // unable to hide the board; for example, a gap of 3 allows a height of about 1.09.
            if (b.max.y <= SafeSlope * Mathf.Sqrt((dx * dx) + (dz * dz))) return false;

            // Whole-board poses are tested first; the cell-specific follow poses are built and
            // cached only when those pass.
            for (int v = 0; v < probes.Whole.Count; v++)
            {
                if (Covers(probes.Whole[v], b, w, h)) return true;
            }

            var near = probes.Follow(NearestCell(b, w, h));

            for (int v = 0; v < near.Length; v++)
            {
                if (Covers(near[v], b, w, h)) return true;
            }

            return false;
        }

        /// <summary>
        /// True if, seen from <paramref name="cam"/>, the box hides part of the board.
        /// </summary>
        public static bool Covers(Vector3 cam, Bounds b, int w, int h)
        {
            // Only the part above the deck can hide it, so the box bottom is clamped to 0.
            float low = Mathf.Max(b.min.y, 0f);
            float high = b.max.y;
            if (high <= 0f) return false;

            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minZ = float.MaxValue;
            float maxZ = float.MinValue;

            for (int i = 0; i < 8; i++)
            {
                Vector3 c = new Vector3((i & 1) == 0 ? b.min.x : b.max.x,
                    (i & 2) == 0 ? low : high,
                    (i & 4) == 0 ? b.min.z : b.max.z);

                // A corner at or above the camera cannot be projected downward, so it counts as
                // covering.
                if (c.y >= cam.y - 0.01f) return true;

                // Projects from the camera through the corner onto y = 0; for example, a camera at
                // height 10 and a corner at height 2 give f = 1.25, so the shadow lands 25% beyond
                // the corner.
                float f = cam.y / (cam.y - c.y);
                Vector3 t = cam + ((c - cam) * f);
                // _pts, _hull and _sorted are static buffers shared by all calls, so calls must
                // not overlap.
                _pts[i] = new Vector2(t.x, t.z);
                minX = Mathf.Min(minX, t.x);
                maxX = Mathf.Max(maxX, t.x);
                minZ = Mathf.Min(minZ, t.z);
                maxZ = Mathf.Max(maxZ, t.z);
            }

            // A shadow whose bounds stay outside the board, within 0.01, is rejected before the
            // hull is built.
            if (maxX <= -0.5f + 0.01f || minX >= w - 0.5f - 0.01f
                || maxZ <= -0.5f + 0.01f || minZ >= h - 0.5f - 0.01f) return false;

            Hull(_pts, _hull);
            return Overlaps(_hull, -0.5f, -0.5f, w - 0.5f, h - 0.5f);
        }

        /// <summary>
        /// Convex hull of up to eight points.
        /// </summary>
        static void Hull(Vector2[] pts, List<Vector2> hull)
        {
            // Monotone chain: points are sorted by x then y, the lower chain is built left to
            // right, and the upper chain right to left.
            Array.Copy(pts, _sorted, pts.Length);
            var sorted = _sorted;
            Array.Sort(sorted, ByXY);
            hull.Clear();

            for (int side = 0; side < 2; side++)
            {
                int start = hull.Count;

                for (int j = 0; j < sorted.Length; j++)
                {
                    var p = sorted[side == 0 ? j : sorted.Length - 1 - j];

                    // Pops points that make a right turn or lie on a line with their neighbours,
                    // so the hull keeps only strict corners.
                    while (hull.Count >= start + 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0f)
                    {
                        hull.RemoveAt(hull.Count - 1);
                    }

                    hull.Add(p);
                }

                // Each chain's last point is the next chain's first, so it is dropped to avoid a
                // duplicate.
                hull.RemoveAt(hull.Count - 1);
            }
        }

        static float Cross(Vector2 o, Vector2 a, Vector2 b)
        {
            // The z component of (a - o) × (b - o); it is positive when o, a, b turn left.
            return ((a.x - o.x) * (b.y - o.y)) - ((a.y - o.y) * (b.x - o.x));
        }

        /// <summary>Separating axis over the hull's edge normals and the tile's two.</summary>
        static bool Overlaps(List<Vector2> poly, float x0, float y0, float x1, float y1)
        {
            // An empty hull covers nothing.
            if (poly.Count == 0) return false;

            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minY = float.MaxValue;
            float maxY = float.MinValue;

            foreach (var v in poly)
            {
                minX = Mathf.Min(minX, v.x);
                maxX = Mathf.Max(maxX, v.x);
                minY = Mathf.Min(minY, v.y);
                maxY = Mathf.Max(maxY, v.y);
            }

            // The board's own two axes, tested as a bounds comparison with the same 0.01
            // tolerance.
            if (maxX <= x0 + 0.01f || minX >= x1 - 0.01f || maxY <= y0 + 0.01f || minY >= y1 - 0.01f) return false;

            for (int i = 0; i < poly.Count; i++)
            {
                var a = poly[i];
                var b = poly[(i + 1) % poly.Count];

                // Left normal of the edge; hulls arrive in either winding, and a projection interval
                // compares the same in both.
                var axis = new Vector2(b.y - a.y, a.x - b.x);
                // Edges between coincident points give no axis.
                if (axis.sqrMagnitude < 1e-10f) continue;

                float lo = float.MaxValue;
                float hi = float.MinValue;

                foreach (var v in poly)
                {
                    float d = Vector2.Dot(axis, v);
                    lo = Mathf.Min(lo, d);
                    hi = Mathf.Max(hi, d);
                }

                float tLo = float.MaxValue;
                float tHi = float.MinValue;

                for (int j = 0; j < 4; j++)
                {
                    float d = Vector2.Dot(axis, new Vector2((j & 1) == 0 ? x0 : x1,
                        (j & 2) == 0 ? y0 : y1));
                    tLo = Mathf.Min(tLo, d);
                    tHi = Mathf.Max(tHi, d);
                }

                // Touching edges are not coverage.
                float tol = 0.01f * axis.magnitude;
                if (hi <= tLo + tol || tHi <= lo + tol) return false;
            }

            // No separating axis was found, so the hull and the board overlap.
            return true;
        }
        #endregion
        #region shared
        /// <summary>
        /// tan 20° ≈ 0.364, the slope used by Occludes' early exit.
        /// </summary>
        static readonly float SafeSlope = Mathf.Tan(20f * Mathf.Deg2Rad);

        static readonly Vector2[] _pts = new Vector2[8];
        static readonly List<Vector2> _hull = new List<Vector2>(16);
        static readonly Vector2[] _sorted = new Vector2[8];

        /// <summary>
        /// Orders points by x, then by y, as the monotone chain needs.
        /// </summary>
        static readonly Comparison<Vector2> ByXY = (a, b) =>
            (a.x != b.x) ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y);
        #endregion
    }
}
