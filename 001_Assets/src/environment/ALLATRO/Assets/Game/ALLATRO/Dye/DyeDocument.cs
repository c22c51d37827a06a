using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ALLATRO.Game.Outfits;
using UnityEngine;

namespace ALLATRO.Game.Dye
{
    /// <summary>
    /// One design on the atlas, made of TWO layers. The zone fills are the ground: one colour
    /// and one finish per zone. Strokes go down on the brush layer (Brush) over them and
    /// composite under their own opacity:
    ///     Overlay(c) = Over(Brush_rgb, Fill_Z_rgb, Brush_a)
    /// A zone repaint recomposites its own texels and leaves the brush pixels as they are.
    /// </summary>
    public sealed class DyeDocument
    {
        public const int Size = 1024;

        public readonly DyeZoneMap Zones;
        public readonly DyePresets Presets;
        public readonly Color32[] ZoneColors = new Color32[18];
        /// <summary>One finish id per ZONE (<see cref="DyeFinish"/>).</summary>
        public readonly byte[] ZoneFinish = new byte[18];
        /// <summary>The brush layer. rgb the stroke colour, a its opacity.</summary>
        public readonly Color32[] Brush = new Color32[Size * Size];
        /// <summary>The finish id of each brush pixel (<see cref="DyeFinish"/>).</summary>
        public readonly byte[] BrushFinish = new byte[Size * Size];
        /// <summary>The composite: brush over zone. What the viewport and the atlas show.</summary>
        public readonly Color32[] Overlay = new Color32[Size * Size];
        /// <summary>Per-texel RESOLVED finish parameters, R and A carrying the values (G/B are
        /// zeroed where a stroke mixes in). Composited under the SAME opacity as
        /// <see cref="Overlay"/>: a low-opacity stroke blends its finish in exactly as it blends
        /// its colour.</summary>
        public readonly Color32[] FinishOverlay = new Color32[Size * Size];
        /// <summary>The finish id each texel resolves to: a stroke pixel of opacity >= 128 names
        /// its own finish, every other texel its dominant zone's.</summary>
        public readonly byte[] FinishIds = new byte[Size * Size];
        public string PresetName = "custom";
        public string Scheme = "dark";
        public int Body;
        /// <summary>The outfit this design belongs to, written as "outfit &lt;id&gt;" in the
        /// saved sidecar.</summary>
        public string Outfit = "";
        public event Action<RectInt> Changed;
        public event Action ZonesChanged;
        public int Revision { get; private set; }

        public DyeDocument(DyeZoneMap zones, DyePresets presets)
        {
            Zones = zones ?? throw new ArgumentNullException(nameof(zones));
            Presets = presets ?? throw new ArgumentNullException(nameof(presets));
            for (var z = 0; z < ZoneColors.Length; z++) ZoneColors[z] = new Color32(10, 10, 11, 255);
            // Finish values are cached before RecomputeAll, since Composite reads them.
            RefreshZoneFinishValues();
            RecomputeAll();
        }

        public void ApplyPalette(DyePalette palette, bool clearStrokes = true)
        {
            var colors = Presets.ZoneColors(palette);
            // Zone 0 carries zone 1's finish.
            var finishes = (byte[])palette.ZoneFinish.Clone();
            finishes[0] = finishes[1];
            var composite = new CompositeOp();
            // A palette is a complete design change: the strokes are cleared in the same
            // undoable step, so one undo restores both the strokes and the old zones.
            if (clearStrokes && HasStrokes) composite.Ops.Add(ClearStrokesNow());
            // ZoneOp records the current zones as its before-state when constructed, so it must be
            // built before it is applied.
            var zone = new ZoneOp(this, colors, finishes, palette.Name);
            // ClearStrokesNow has already changed the pixels, so the zone half is applied
            // directly. The composite is then pushed without being replayed.
            zone.Redo(this);
            composite.Ops.Add(zone);
            Push(composite, apply: false);
        }

        /// <summary>Recolour one zone, keeping the zone's CURRENT finish
        /// (see <see cref="SetZone"/>).</summary>
        public void SetZoneColor(DyeZone zone, Color32 color)
        {
            if (zone == DyeZone.None) return;
            SetZone(zone, color, (DyeFinish)ZoneFinish[(int)zone]);
        }

        /// <summary>Recolour AND restage one zone's surface in one undoable push. A retired
        /// zone takes the repaint on its replacement (<see cref="DyeZones"/>).</summary>
        public void SetZone(DyeZone zone, Color32 color, DyeFinish finish)
        {
            if (zone == DyeZone.None) return;
            // A retired zone redirects to its replacement before the arrays are edited.
            zone = DyeZones.Replacement(zone);
            var colors = (Color32[])ZoneColors.Clone();
            var finishes = (byte[])ZoneFinish.Clone();
            // Zone colours are stored opaque whatever alpha the caller passes.
            color.a = 255;
            colors[(int)zone] = color;
            finishes[(int)zone] = (byte)finish;
            // Zone 0 mirrors the body, so repainting the body repaints it too.
            if (zone == DyeZone.body)
            {
                colors[(int)DyeZone.None] = color;
                finishes[(int)DyeZone.None] = (byte)finish;
            }
            Push(new ZoneOp(this, colors, finishes, "custom"));
        }

        /// <summary>Replace every zone colour in one undoable push; the finishes stay.</summary>
        public void SetAllZoneColors(Color32[] colors, string presetName)
        {
            // Expects all 18 zones (see ApplyZones). Alpha is forced opaque and zone 0 copies zone
            // 1 before the push.
            var all = (Color32[])colors.Clone();
            for (var z = 0; z < all.Length; z++) all[z].a = 255;
            all[0] = all[1];
            Push(new ZoneOp(this, all, (byte[])ZoneFinish.Clone(), presetName));
        }

        /// <summary>Adopt a whole design in ONE undoable step — the import path. The zones and
        /// the strokes of <paramref name="other"/> both come over; one undo restores the
        /// previous design.</summary>
        public void Adopt(DyeDocument other)
        {
            if (other == null) return;
            // A live stroke's before-image sits in the snapshot buffer. Closing it first keeps
            // Snapshot below from overwriting it.
            if (_inStroke) EndStroke();
            Snapshot();
            var composite = new CompositeOp();
            var zone = new ZoneOp(this, other.ZoneColors, other.ZoneFinish, other.PresetName);
            // Applied here and pushed with apply: false. Pushing with apply would run the ZoneOp a
            // second time and also replay the pixel op.
            zone.Redo(this);
            composite.Ops.Add(zone);
            // The strokes come over WITH the design, recorded as one pixel op against the
            // snapshot taken above.
            for (var i = 0; i < other.Brush.Length; i++)
            {
                Brush[i] = other.Brush[i];
                BrushFinish[i] = other.BrushFinish[i];
            }
            // Recomposited only after both the zones and the brush layer have been replaced, so
            // each texel is computed once against the final state.
            for (var i = 0; i < Overlay.Length; i++) Composite(i);
            var whole = new RectInt(0, 0, Size, Size);
            composite.Ops.Add(PixelOp.FromSnapshot(this, whole, _strokeSnapshot, _strokeFinishSnapshot));
            Push(composite, apply: false);
            PresetName = other.PresetName;
            Scheme = other.Scheme;
            Body = other.Body;
            Outfit = other.Outfit ?? "";
            Revision++;
            ZonesChanged?.Invoke();
            Changed?.Invoke(whole);
        }

        /// <summary>Any pixel on the brush layer with non-zero opacity.</summary>
        public bool HasStrokes
        {
            // Scans all 1024² texels and stops at the first non-zero opacity.
            get { for (var i = 0; i < Brush.Length; i++) if (Brush[i].a != 0) return true; return false; }
        }

        public void ClearStrokes()
        {
            if (_inStroke) EndStroke();
            if (!HasStrokes) return;
            Push(ClearStrokesNow(), apply: false);
            ZonesChanged?.Invoke();
        }

        /// <summary>The brush-layer clear as ONE undoable op: the strokes are captured as a
        /// pixel diff over their bounding rect, so undo rebuilds them exactly (finish channel
        /// included). The caller owns pushing.</summary>
        private PixelOp ClearStrokesNow()
        {
            // The bounds start inverted so the first stroked texel sets all four.
            var minX = Size;
            var minY = Size;
            var maxX = -1;
            var maxY = -1;
            for (var i = 0; i < Brush.Length; i++) if (Brush[i].a != 0) {
                var x = i % Size;
                var y = i / Size;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }
            var bounds = new RectInt(minX, minY, maxX - minX + 1, maxY - minY + 1);
            Snapshot();
            for (var y = bounds.yMin; y < bounds.yMax; y++)
                for (var x = bounds.xMin; x < bounds.xMax; x++)
                {
                    var i = y * Size + x;
                    // Only stroked texels are cleared and recomposited; unstroked ones in the rect
                    // are left alone.
                    if (Brush[i].a == 0) continue;
                    Brush[i] = new Color32(0, 0, 0, 0);
                    BrushFinish[i] = 0;
                    Composite(i);
                }
            Revision++;
            Changed?.Invoke(bounds);
            return PixelOp.FromSnapshot(this, bounds, _strokeSnapshot, _strokeFinishSnapshot);
        }

        /// <summary>Drop both stacks WITHOUT touching the pixel layers.</summary>
        public void ClearHistory() { _undo.Clear(); _redo.Clear(); }

        void ApplyZones(Color32[] colors, byte[] finishes, string presetName)
        {
            var changedZones = new List<int>();
            // Starts at 1 because zone 0 is overwritten with zone 1's values below. Changes are
            // detected before the copy, against the current values.
            for (var z = 1; z < 18; z++)
            {
                if (!Same(colors[z], ZoneColors[z]) || finishes[z] != ZoneFinish[z])
                    changedZones.Add(z);
            }
            // colors and finishes must hold all 18 zones. The loop above reads index 17, and more
            // than 18 would overflow the copy.
            Array.Copy(colors, ZoneColors, colors.Length);
            Array.Copy(finishes, ZoneFinish, finishes.Length);
            // Zone 0 always carries zone 1's values.
            ZoneColors[0] = ZoneColors[1];
            ZoneFinish[0] = ZoneFinish[1];
            DyeZones.MirrorRetired(ZoneColors, ZoneFinish);
            // Must follow the copy, because Composite reads the cached finish values.
            RefreshZoneFinishValues();
            PresetName = presetName;
            // Only zones whose value changed recomposite, and only their own texels.
            var dirty = Empty;
            foreach (var z in changedZones)
            {
                foreach (var i in Zones.Texels((DyeZone)z)) Composite(i);
                dirty = Union(dirty, Zones.Bounds((DyeZone)z));
            }
            Revision++;
            ZonesChanged?.Invoke();
            if (dirty.width > 0) Changed?.Invoke(dirty);
        }

        void RefreshZoneFinishValues()
        {
            for (var z = 0; z < 18; z++) _zoneFinishValue[z] = DyeFinishes.Value(ZoneFinish[z]);
        }

        /// <summary>Recomposite every texel.</summary>
        void RecomputeAll()
        {
            for (var i = 0; i < Overlay.Length; i++) Composite(i);
            Revision++;
            Changed?.Invoke(new RectInt(0, 0, Size, Size));
        }

        public void FinishTableChanged()
        {
            // The same order as the constructor: the finish cache first, then the composite that
            // reads it.
            RefreshZoneFinishValues();
            RecomputeAll();
        }

        void Composite(int i)
        {
            var b = Brush[i];
            Overlay[i] = Over(b, Zones.FillColor(i, ZoneColors));
            var zoneFinish = Zones.FillFinish(i, _zoneFinishValue);
            // A fully transparent brush texel passes the zone's finish values through unchanged.
            // Only R and A are blended; G and B come out zero (see MixFinish).
            FinishOverlay[i] = b.a == 0 ? zoneFinish : MixFinish(zoneFinish, DyeFinishes.Value(BrushFinish[i]), b.a);
            // 128 is the half-opacity line. A texel takes its stroke's finish id once the stroke
            // covers at least half of it, and otherwise that of its dominant zone.
            FinishIds[i] = b.a >= 128 ? BrushFinish[i] : ZoneFinish[(int)Zones.Dominant(i)];
        }

        /// <summary>Snapshot the brush layer for a pixel diff + zero the dirty accumulator.
        /// The zone layer never moves during a stroke — undo of a stroke is a pixel restore.</summary>
        public void BeginStroke()
        {
            if (_inStroke) EndStroke();
            Snapshot();
            _strokeRect = Empty;
            _inStroke = true;
        }

        public void EndStroke()
        {
            if (!_inStroke) return;
            _inStroke = false;
            // A stroke that painted nothing pushes no undo step.
            if (_strokeRect.width <= 0 || _strokeRect.height <= 0) return;
            Push(PixelOp.FromSnapshot(this, _strokeRect, _strokeSnapshot, _strokeFinishSnapshot), apply: false);
            PresetName = "custom";
            ZonesChanged?.Invoke();
        }

        /// <summary>
        /// The one snapshot buffer serves strokes, fills, stroke clears and Adopt, so only one
        /// before-image is live at a time. Whoever calls this must turn it into a PixelOp before
        /// anything else snapshots. The buffers are allocated on first use and then reused.
        /// </summary>
        void Snapshot()
        {
            if (_strokeSnapshot == null)
            {
                _strokeSnapshot = new Color32[Size * Size];
                _strokeFinishSnapshot = new byte[Size * Size];
            }
            Array.Copy(Brush, _strokeSnapshot, Brush.Length);
            Array.Copy(BrushFinish, _strokeFinishSnapshot, BrushFinish.Length);
        }

        // ---------------- rasterizers ---------------------------------------------

        public void DabSphere(Vector3 dir, float angle, Color32 color, byte finish, float flow, float hardness)
        {
            dir.Normalize();
            angle = Mathf.Clamp(angle, 0.002f, 1.2f);
            // Compares straight-line distance between unit vectors instead of angles. Two
            // directions angle apart are 2·sin(angle/2) apart, so no acos is needed per texel.
            // Example: the 1.2 maximum gives a chord of about 1.129.
            var chord = 2f * Mathf.Sin(angle * 0.5f);
            var chord2 = chord * chord;
            var dirty = Empty;
            for (var f = 0; f < 6; f++)
            {
                if (!CapTexels(f, dir, angle, out var x0, out var x1, out var y0, out var y1)) continue;
                FaceFrame(f, out var px, out var py, out var pw, out var ph);
                var any = false;
                for (var y = y0; y <= y1; y++)
                {
                    var v = (y + 0.5f - py) / ph * 2f - 1f;
                    for (var x = x0; x <= x1; x++)
                    {
                        var u = (x + 0.5f - px) / pw * 2f - 1f;
                        var d = (CubeSphere.Direction(f, u, v) - dir).sqrMagnitude;
                        if (d > chord2) continue;
                        // Fraction of the chord, not of the angle, so the falloff profile is
                        // measured in chord distance.
                        var t = Mathf.Sqrt(d / chord2);                  // chord fraction, 0 centre .. 1 rim
                        var alpha = flow * Falloff(t, hardness);
                        if (alpha <= 0.002f) continue;
                        Dab(y * Size + x, color, finish, alpha);
                        any = true;
                    }
                }
                if (any) dirty = Union(dirty, new RectInt(x0, y0, x1 - x0 + 1, y1 - y0 + 1));
            }
            Commit(dirty);
        }

        // The rectangle the atlas gives a cube face, in pixels.
        static void FaceFrame(int f, out float cx, out float cy, out float cw, out float ch)
        {
            var c = DyeLayout.FaceCell(f);
            cx = c.x * Size;
            cy = c.y * Size;
            cw = c.width * Size;
            ch = c.height * Size;
        }

        /// <summary>Bounding texel rect of a spherical cap on face f: the cap's rim is
        /// sampled, projected onto the face plane and padded. False = the cap misses this
        /// face.</summary>
        static bool CapTexels(int f, Vector3 dir, float angle, out int x0, out int x1, out int y0, out int y1)
        {
            x0 = x1 = y0 = y1 = 0;
            // Early out: the face normal is too far from the cap's direction to be reached.
            var reach = Mathf.Cos(Mathf.Min(1.5607964f, angle + 0.9599f));
            var n = CubeSphere.Normal(f);
            if (Vector3.Dot(n, dir) < reach) return false;
            // An orthonormal frame around dir; the rim is p = cos(angle) dir + sin(angle)(cos phi e1 + sin phi e2).
            var e1 = Vector3.Cross(dir, Mathf.Abs(dir.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
            var e2 = Vector3.Cross(dir, e1);
            var cosA = Mathf.Cos(angle);
            var sinA = Mathf.Sin(angle);
            var right = CubeSphere.Right(f);
            var up = CubeSphere.Up(f);
            var minR = float.MaxValue;
            var maxR = float.MinValue;
            var minV = float.MaxValue;
            var maxV = float.MinValue;
            // 24 rim samples plus the centre itself.
            var oblique = false;
            for (var k = 0; k <= 24; k++)
            {
                Vector3 p;
                if (k == 24) p = dir;
                else
                {
                    var phi = k * (Mathf.PI * 2f / 24f);
                    p = cosA * dir + sinA * (Mathf.Cos(phi) * e1 + Mathf.Sin(phi) * e2);
                }
                var d = Vector3.Dot(p, n);
                // Dividing by a depth near zero would throw the projection towards infinity. Once
                // any sample gets that close to the face's horizon, the whole face is scanned
                // instead.
                if (d <= 0.02f) { oblique = true; break; }   // the rim leaves the face's hemisphere
                var u = Vector3.Dot(p, right) / d;   // normalized by depth: the point on the face plane
                var v = Vector3.Dot(p, up) / d;
                if (u < minR) minR = u;
                if (u > maxR) maxR = u;
                if (v < minV) minV = v;
                if (v > maxV) maxV = v;
            }
            if (oblique)
            {
                // The projection is unbounded: take the whole face.
                minR = minV = -1f;
                maxR = maxV = 1f;
            }
            else
            {
                // Pad in proportion to the span, so the sampled rim never misses an edge texel.
                const float pad = 0.04f;
                var span = maxR - minR + maxV - minV;
                minR -= pad * span + 0.01f;
                maxR += pad * span + 0.01f;
                minV -= pad * span + 0.01f;
                maxV += pad * span + 0.01f;
                // Entirely off the face.
                if (maxR < -1f || minR > 1f || maxV < -1f || minV > 1f) return false;
                minR = Mathf.Max(minR, -1f);
                maxR = Mathf.Min(maxR, 1f);
                minV = Mathf.Max(minV, -1f);
                maxV = Mathf.Min(maxV, 1f);
            }
            FaceFrame(f, out var fcx, out var fcy, out var fw, out var fh);
            // The ±1 margin over-reaches the true coverage by one texel.
            x0 = Mathf.Max(Mathf.FloorToInt(fcx + 0.5f),
                Mathf.FloorToInt(fcx + (minR + 1f) * 0.5f * fw) - 1);
            x1 = Mathf.Min(Mathf.CeilToInt(fcx + fw - 0.5f) - 1,
                Mathf.CeilToInt(fcx + (maxR + 1f) * 0.5f * fw) + 1);
            y0 = Mathf.Max(Mathf.FloorToInt(fcy + 0.5f),
                Mathf.FloorToInt(fcy + (minV + 1f) * 0.5f * fh) - 1);
            y1 = Mathf.Min(Mathf.CeilToInt(fcy + fh - 0.5f) - 1,
                Mathf.CeilToInt(fcy + (maxV + 1f) * 0.5f * fh) + 1);
            x0 = Mathf.Clamp(x0, 0, Size - 1);
            x1 = Mathf.Clamp(x1, 0, Size - 1);
            y0 = Mathf.Clamp(y0, 0, Size - 1);
            y1 = Mathf.Clamp(y1, 0, Size - 1);
            return true;
        }

        /// <summary>Sphere MASK stamp. The mask is laid in the cap's tangent frame (the axes
        /// projected onto the plane perpendicular to <paramref name="dir"/>), scaled by the
        /// angular distance so that <paramref name="halfAngle"/> maps to the mask's edge. A
        /// degenerate axis in the cap plane commits nothing.</summary>
        public void StampSphere(Vector3 dir, Vector3 axisX, Vector3 axisY, float halfAngle, DyeStamp mask,
                                 Color32 color, byte finish)
        {
            if (mask == null) return;
            dir.Normalize();
            halfAngle = Mathf.Clamp(halfAngle, 0.004f, 0.84f);
            var t1 = axisX - Vector3.Dot(axisX, dir) * dir;   // the cap plane's own axes
            var t2 = axisY - Vector3.Dot(axisY, dir) * dir;
            if (t1.sqrMagnitude < 1e-8f || t2.sqrMagnitude < 1e-8f) return;
            t1.Normalize();
            t2.Normalize();
            // The mask's corners lie up to √2 × halfAngle from the centre.
            var cornerAngle = Mathf.Min(1.2f, halfAngle * 1.4143f);
            var invHalf = 1f / halfAngle;
            var dirty = Empty;
            for (var f = 0; f < 6; f++)
            {
                if (!CapTexels(f, dir, cornerAngle, out var x0, out var x1, out var y0, out var y1)) continue;
                FaceFrame(f, out var px, out var py, out var pw, out var ph);
                var any = false;
                for (var y = y0; y <= y1; y++)
                {
                    var v = (y + 0.5f - py) / ph * 2f - 1f;
                    for (var x = x0; x <= x1; x++)
                    {
                        var u = (x + 0.5f - px) / pw * 2f - 1f;
                        var s = CubeSphere.Direction(f, u, v);
                        var dotc = Vector3.Dot(s, dir);
                        // Texels on the far hemisphere from dir are never stamped, so a wide mask
                        // cannot wrap round the sphere.
                        if (dotc <= 0f) continue;
                        var r = s - dotc * dir;
                        var rn = r.magnitude;
                        // Maps the texel's angular distance from the cap centre linearly onto the
                        // mask. rn is sin(angle) and dotc is cos(angle), so atan2 gives the angle
                        // and angle/rn scales r to that length. Near the centre the ratio tends to
                        // 1. Example: with halfAngle 0.2, a texel 0.1 rad off centre lands halfway
                        // to the mask edge.
                        var scale = (rn > 1e-6f ? Mathf.Atan2(rn, dotc) / rn : 1f) * invHalf;
                        var tx = Vector3.Dot(r, t1) * scale;
                        var ty = Vector3.Dot(r, t2) * scale;
                        if (tx <= -1f || tx >= 1f || ty <= -1f || ty >= 1f) continue;
                        var alpha = mask.Sample((tx + 1f) * 0.5f, (ty + 1f) * 0.5f);
                        if (alpha <= 0.002f) continue;
                        Dab(y * Size + x, color, finish, alpha);
                        any = true;
                    }
                }
                if (any) dirty = Union(dirty, new RectInt(x0, y0, x1 - x0 + 1, y1 - y0 + 1));
            }
            Commit(dirty);
        }

        /// <summary>Limb MASK stamp on a region's atlas cell. <paramref name="toMask"/> maps a
        /// canvas offset from <paramref name="centrePx"/> to mask space, row0 = (x, y),
        /// row1 = (z, w); the texels enumerated are bounded by its inverse and clipped to
        /// the region's cell.</summary>
        public void StampLimb(int region, Vector2 centrePx, Vector4 toMask, DyeStamp mask, Color32 color, byte finish)
        {
            if (mask == null || region < 6 || region >= DyeLayout.Regions.Length) return;
            var det = toMask.x * toMask.w - toMask.y * toMask.z;
            if (Mathf.Abs(det) < 1e-9f) return;
            // Per-axis reach of the unit square through the inverse matrix.
            var rangeX = Mathf.Min(512f, (Mathf.Abs(toMask.w) + Mathf.Abs(toMask.y)) / Mathf.Abs(det));
            var rangeY = Mathf.Min(512f, (Mathf.Abs(toMask.z) + Mathf.Abs(toMask.x)) / Mathf.Abs(det));
            var cell = DyeLayout.CanvasPixels(region);
            var x0 = Mathf.Max(cell.xMin, Mathf.FloorToInt(centrePx.x - rangeX) - 1);
            var x1 = Mathf.Min(cell.xMax - 1, Mathf.CeilToInt(centrePx.x + rangeX) + 1);
            var y0 = Mathf.Max(cell.yMin, Mathf.FloorToInt(centrePx.y - rangeY) - 1);
            var y1 = Mathf.Min(cell.yMax - 1, Mathf.CeilToInt(centrePx.y + rangeY) + 1);
            if (x1 < x0 || y1 < y0) return;
            var any = false;
            for (var y = y0; y <= y1; y++)
                for (var x = x0; x <= x1; x++)
                {
                    var dx = x + 0.5f - centrePx.x;
                    var dy = y + 0.5f - centrePx.y;
                    // Mask PIXEL px = M·(dx,dy): row0=(toMask.x,toMask.y), row1=(toMask.z,toMask.w).
                    var px = toMask.x * dx + toMask.y * dy;
                    var py = toMask.z * dx + toMask.w * dy;
                    if (px <= -1f || px >= 1f || py <= -1f || py >= 1f) continue;
                    var alpha = mask.Sample((px + 1f) * 0.5f, (py + 1f) * 0.5f);
                    if (alpha <= 0.002f) continue;
                    Dab(y * Size + x, color, finish, alpha);
                    any = true;
                }
            if (any) Commit(new RectInt(x0, y0, x1 - x0 + 1, y1 - y0 + 1));
        }

        /// <summary>Circular dab on a limb cell (canvas px), clipped to the region's cell.</summary>
        public void DabLimb(int region, Vector2 canvasPx, float radiusPx, Color32 color, byte finish,
                             float flow, float hardness)
        {
            if (region < 6 || region >= DyeLayout.Regions.Length) return;
            radiusPx = Mathf.Max(0.75f, radiusPx);
            var cell = DyeLayout.CanvasPixels(region);
            var x0 = Mathf.Max(cell.xMin, Mathf.FloorToInt(canvasPx.x - radiusPx) - 1);
            var x1 = Mathf.Min(cell.xMax - 1, Mathf.CeilToInt(canvasPx.x + radiusPx) + 1);
            var y0 = Mathf.Max(cell.yMin, Mathf.FloorToInt(canvasPx.y - radiusPx) - 1);
            var y1 = Mathf.Min(cell.yMax - 1, Mathf.CeilToInt(canvasPx.y + radiusPx) + 1);
            if (x1 < x0 || y1 < y0) return;
            var r2 = radiusPx * radiusPx;
            var any = false;
            for (var y = y0; y <= y1; y++)
                for (var x = x0; x <= x1; x++)
                {
                    var dx = x + 0.5f - canvasPx.x;
                    var dy = y + 0.5f - canvasPx.y;
                    var d2 = dx * dx + dy * dy;
                    if (d2 > r2) continue;
                    var alpha = flow * Falloff(Mathf.Sqrt(d2 / r2), hardness);
                    if (alpha <= 0.002f) continue;
                    Dab(y * Size + x, color, finish, alpha);
                    any = true;
                }
            if (any) Commit(new RectInt(x0, y0, x1 - x0 + 1, y1 - y0 + 1));
        }

        // ---------------- primitives (shared by both rasterizers) --------------

        void Dab(int i, Color32 color, byte finish, float alpha)
        {
            var wasEmpty = Brush[i].a == 0;
            Blend(ref Brush[i], color, alpha);
            // A faint pass over an existing stroke adds colour but keeps the older finish. The
            // finish id is replaced only on an empty texel or at alpha 0.5 and up.
            if (wasEmpty || alpha >= 0.5f) BrushFinish[i] = finish;
            Composite(i);
        }

        /// <summary>Mask shape: flat core of radius hardness, then Hermite rolloff.</summary>
        static float Falloff(float t, float hardness)
        {
            // The 0.98 cap keeps the divisor 1 - hardness at 0.02 or more. Example: hardness 0.5,
            // t 0.75 gives k 0.5 and 1 - 0.25·(3 - 1) = 0.5.
            hardness = Mathf.Clamp(hardness, 0f, 0.98f);
            if (t <= hardness) return 1f;
            var k = (t - hardness) / (1f - hardness);
            return 1f - k * k * (3f - 2f * k);
        }

        void Commit(RectInt dirty)
        {
            if (dirty.width <= 0 || dirty.height <= 0) return;
            // The design is renamed to custom only when the stroke ends (EndStroke), not on each
            // dab.
            if (_inStroke)
            {
                // Accumulate; the undo step is pushed when the stroke ends.
                _strokeRect = Union(_strokeRect, dirty);
            }
            else
            {
                // A paint outside a stroke is still a design change.
                PresetName = "custom";
            }
            Revision++;
            Changed?.Invoke(dirty);
        }

        /// <summary>Bucket fill: flood the brush layer over the pixels whose visible colour is
        /// within tolerance of the clicked one, in one undo step. The flood stays on the
        /// clicked region's cell; the sphere field wraps across cube faces.
        /// When the click lands on an unstroked texel, the bordering unstroked texels that
        /// blend the clicked zone with another are repainted with the same blend, the filled
        /// colour standing in for the clicked zone.</summary>
        public bool Flood(int x, int y, Color32 color, DyeFinish finish, int tolerance)
        {
            if (x < 0 || y < 0 || x >= Size || y >= Size) return false;
            var region = DyeLayout.RegionAt(x, y);
            if (region < 0) return false;
            // A fill is painted opaque, under the finish the user named.
            color.a = 255;
            var finishId = (byte)finish;
            var clickedOverlay = Overlay[y * Size + x];
            // Clicking a texel that already shows this colour and finish is a no-op and pushes
            // nothing.
            if (Same(clickedOverlay, color) && FinishIdAt(y * Size + x) == finishId) return false;
            // The scratch buffers are allocated once and reused. The queue can hold every texel
            // because a texel is marked visited when it is enqueued, so it enters at most once.
            if (_visited == null)
            {
                _visited = new byte[Size * Size];
                _queue = new int[Size * Size];
            }
            else Array.Clear(_visited, 0, _visited.Length);

            var sphere = DyeLayout.Regions[region].Part == DyePart.Sphere;
            // Spheres scan the whole sphere field and wrap through CubeSphere.
            var bounds = sphere ? new RectInt(0, 341, Size, 683)
                                : DyeLayout.CanvasPixels(region);
            Snapshot();

            var read = 0;
            var write = 0;
            var start = y * Size + x;
            _queue[write++] = start;
            _visited[start] = 1;
            var dirty = new RectInt(x, y, 1, 1);
            var changed = 0;
            // The zone the click landed on; a texel without a zone reads as zone 1, which
            // zone 0 mirrors.
            var startEmpty = Brush[start].a == 0;
            // room stays 0 when the click lands on a stroke. classify is then null and the edge
            // re-blend below never runs.
            int room;
            if (!startEmpty) room = 0;
            else if (Zones.ZoneA[start] != 0) room = Zones.ZoneA[start];
            else room = 1;
            var classify = startEmpty ? new List<int>() : null;
            while (read < write)
            {
                var i = _queue[read++];
                // Only rgb is compared. Overlay texels are always opaque, since Over always
                // returns alpha 255.
                if (!Similar(Overlay[i], clickedOverlay, tolerance))
                {
                    // Unstroked texels just past the flood edge are kept for the re-blend below.
                    if (classify != null && Brush[i].a == 0) classify.Add(i);
                    continue;
                }
                Brush[i] = color;
                BrushFinish[i] = finishId;
                Composite(i);
                changed++;
                var px = i % Size;
                var py = i / Size;
                dirty = Union(dirty, new RectInt(px, py, 1, 1));
                for (var n = 0; n < 4; n++)
                {
                    var dx = n < 2 ? (n == 0 ? 1 : -1) : 0;
                    var dy = n >= 2 ? (n == 2 ? 1 : -1) : 0;
                    int nx, ny;
                    if (sphere)
                    {
                        if (!SphereNeighbour(px, py, dx, dy, out nx, out ny)) continue;
                    }
                    else
                    {
                        nx = px + dx;
                        ny = py + dy;
                        if (nx < bounds.xMin || ny < bounds.yMin || nx >= bounds.xMax || ny >= bounds.yMax) continue;
                    }
                    var ni = ny * Size + nx;
                    if (_visited[ni] == 0) { _visited[ni] = 1; _queue[write++] = ni; }
                }
            }

            if (changed == 0) return false;

            if (classify != null)
                foreach (var i in classify)
                {
                    int sa = Zones.ZoneA[i] != 0 ? Zones.ZoneA[i] : 1;
                    int sb = Zones.ZoneB[i];
                    // The re-blend applies only to texels mixing two zones where one of them is
                    // the clicked zone.
                    if (sb == 0 || (sa != room && sb != room)) continue;
                    var colorA = sa == room ? color : ZoneColors[sa];
                    var colorB = sb == room ? color : ZoneColors[sb];
                    int wa = Zones.WeightA[i];
                    var wb = 255 - wa;
                    // Weights are in 0..255 with round-nearest. Example: wa 192, filled 200 and
                    // other zone 40 gives (200·192 + 40·63 + 127)/255 = 160.
                    Brush[i] = new Color32((byte)((colorA.r * wa + colorB.r * wb + 127) / 255),
                        (byte)((colorA.g * wa + colorB.g * wb + 127) / 255),
                        (byte)((colorA.b * wa + colorB.b * wb + 127) / 255),
                        255);
                    BrushFinish[i] = finishId;
                    Composite(i);
                    // The re-blended texels are added to dirty so the recorded PixelOp covers them
                    // too.
                    dirty = Union(dirty, new RectInt(i % Size, i / Size, 1, 1));
                }

            Push(PixelOp.FromSnapshot(this, dirty, _strokeSnapshot, _strokeFinishSnapshot), apply: false);
            PresetName = "custom";
            Revision++;
            ZonesChanged?.Invoke();
            Changed?.Invoke(dirty);
            return true;
        }

        /// <summary>The neighbour of a sphere texel: a plain step while it stays on the same
        /// cube face, otherwise the step is taken on the sphere and mapped back through the
        /// face it lands on. False when there is no neighbour.</summary>
        static bool SphereNeighbour(int x, int y, int dx, int dy, out int nx, out int ny)
        {
            nx = x + dx;
            ny = y + dy;
            int k0;
            float u0, v0;
            if (!DyeLayout.CanvasToFace(x + 0.5f, y + 0.5f, out k0, out u0, out v0)) return false;
            int k1;
            float u1, v1;
            if (DyeLayout.CanvasToFace(nx + 0.5f, ny + 0.5f, out k1, out u1, out v1) && k1 == k0) return true;
            // One texel's width in the face's [-1,1] coordinates. The 1.01 pushes the step just
            // past the face edge so it lands in the neighbouring face's texel.
            var step = 2f / (DyeLayout.FaceCell(k0).width * Size);
            var target = CubeSphere.Direction(k0, u0 + dx * step * 1.01f, v0 + dy * step * 1.01f);
            float fu, fv;
            var face = CubeSphere.DirectionToFace(target, out fu, out fv);
            var dest = DyeLayout.FaceToCanvas(face, fu, fv);
            nx = Mathf.Clamp(Mathf.FloorToInt(dest.x), 0, Size - 1);
            ny = Mathf.Clamp(Mathf.FloorToInt(dest.y), 0, Size - 1);
            // False when the step maps back onto the same texel, which would make the fill revisit
            // it.
            return face != k0 || nx != x || ny != y;
        }

        /// <summary>The composite colour at a texel.</summary>
        public Color32 Sample(int x, int y) => x < 0 || y < 0 || x >= Size || y >= Size ? default : Overlay[y * Size + x];
        public DyeZone ZoneAt(int x, int y) => DyeZones.Replacement(Zones.Dominant(x, y));
        /// <summary>The finish id in force here (see <see cref="FinishIds"/>).</summary>
        public DyeFinish FinishAt(int x, int y) => x < 0 || y < 0 || x >= Size || y >= Size ? DyeFinish.Matte : (DyeFinish)FinishIdAt(y * Size + x);

        byte FinishIdAt(int index) => FinishIds[index];
        /// <summary>Texel resolved finish — the same composite as <see cref="Sample"/>
        /// with the finish parameters instead of the colours.</summary>
        public Color32 SampleFinish(int x, int y) => x < 0 || y < 0 || x >= Size || y >= Size ? default : FinishOverlay[y * Size + x];

        // ---------------- history --------------------------------------------

        public bool CanUndo => _undo.Count > 0;
        public bool CanRedo => _redo.Count > 0;
        public void Undo()
        {
            if (_inStroke) EndStroke();   // close out the live edit rather than orphan it
            if (_undo.Count == 0) return;
            var op = _undo[_undo.Count - 1];
            _undo.RemoveAt(_undo.Count - 1);
            op.Undo(this);
            _redo.Add(op);
        }

        public void Redo()
        {
            if (_inStroke) EndStroke();   // closed out like Undo
            if (_redo.Count == 0) return;
            var op = _redo[_redo.Count - 1];
            _redo.RemoveAt(_redo.Count - 1);
            op.Redo(this);
            _undo.Add(op);
        }

        void Push(Op op, bool apply = true)
        {
            if (apply) op.Redo(this);
            _undo.Add(op);
            _redo.Clear();
            while (_undo.Count > MaxUndo) _undo.RemoveAt(0);
        }

        // ---------------- persistence -----------------------------------------

        /// <summary>The sidecar body — layout version, size, scheme, preset, body, outfit and
        /// the zone colours and finishes; retired zones are not written.</summary>
        public string SaveText()
        {
            var sb = new StringBuilder();
            // Version 1 is the only layout ReadText accepts.
            sb.Append("layout ").Append(1).Append('\n');
            sb.Append("size ").Append(Size).Append('\n');
            sb.Append("scheme ").Append(Scheme).Append('\n');
            sb.Append("preset ").Append(PresetName).Append('\n');
            sb.Append("body ").Append(BodyArchetypes.Key(Body)).Append('\n');
            if (!string.IsNullOrEmpty(Outfit)) sb.Append("outfit ").Append(Outfit).Append('\n');
            for (var z = 1; z < 18; z++)
                if (!DyeZones.IsRetired(z))
                    sb.Append("zone ").Append(DyeZones.Name((DyeZone)z)).Append(' ')
                        .Append(DyePresets.ToHex(ZoneColors[z])).Append('\n');
            for (var z = 1; z < 18; z++)
                if (!DyeZones.IsRetired(z))
                    sb.Append("finish ").Append(DyeZones.Name((DyeZone)z)).Append(' ')
                        .Append(DyeFinishes.Name((DyeFinish)ZoneFinish[z])).Append('\n');
            return sb.ToString();
        }

        /// <summary>Write a design named <paramref name="name"/> into <paramref name="directory"/>:
        /// &lt;name&gt;.png is the composite, &lt;name&gt;.brush.png the stroke layer,
        /// &lt;name&gt;.finish.png the stroke finish ids and &lt;name&gt;.txt the sidecar.
        /// <returns>the size of the composite png in bytes.</returns></summary>
        public int Save(string directory, string name)
        {
            Directory.CreateDirectory(directory);
            var png = Encode(Overlay);
            File.WriteAllBytes(Path.Combine(directory, name + ".png"), png);
            File.WriteAllBytes(Path.Combine(directory, name + ".brush.png"), Encode(Brush));
            File.WriteAllBytes(Path.Combine(directory, name + ".finish.png"), EncodeIds(BrushFinish));
            File.WriteAllText(Path.Combine(directory, name + ".txt"), SaveText());
            return png.Length;
        }

        /// <summary>Load a design written by <see cref="Save"/>.</summary>
        public static bool TryLoad(string directory, string name, DyeZoneMap zones, DyePresets presets,
                                    out DyeDocument doc, out string error)
        {
            doc = null;
            error = null;
            var sidecar = Path.Combine(directory, name + ".txt");
            var overlayPath = Path.Combine(directory, name + ".png");
            var brushPath = Path.Combine(directory, name + ".brush.png");
            var finishPath = Path.Combine(directory, name + ".finish.png");
            // Only the sidecar and the composite are required. The brush and finish layers are
            // optional.
            if (!File.Exists(sidecar) || !File.Exists(overlayPath)) { error = "no dye at " + Path.Combine(directory, name); return false; }
            var d = new DyeDocument(zones, presets);
            if (!d.ReadText(File.ReadAllLines(sidecar), out error)) return false;
            if (File.Exists(brushPath))
            {
                if (!Decode(File.ReadAllBytes(brushPath), d.Brush)) { error = "brush layer unreadable"; return false; }
            }
            else
            {
                // No brush layer: recover it from the composite. A pixel equal to its zone's
                // fill is no stroke; every other pixel becomes an opaque stroke.
                var overlay = new Color32[Size * Size];
                if (!Decode(File.ReadAllBytes(overlayPath), overlay)) { error = "overlay unreadable"; return false; }
                for (var i = 0; i < overlay.Length; i++)
                {
                    // A stroke recovered this way is opaque and carries the composite colour, so a
                    // partly transparent stroke loses its opacity. A stroke that exactly matches
                    // its zone's fill is dropped.
                    var zoneRef = zones.FillColor(i, d.ZoneColors);
                    d.Brush[i] = Same(overlay[i], zoneRef) ? new Color32(0, 0, 0, 0) : new Color32(overlay[i].r, overlay[i].g, overlay[i].b, 255);
                }
            }
            // Without a finish file every stroke keeps finish id 0.
            if (File.Exists(finishPath) && !DecodeIds(File.ReadAllBytes(finishPath), d.BrushFinish))
            { error = "finish layer unreadable"; return false; }
            // Zones and brush are both loaded before one full recomposite. Clearing the history
            // afterwards stops undo from stepping back into the blank document the constructor
            // built.
            d.RecomputeAll();
            d._undo.Clear();
            d._redo.Clear();
            doc = d;
            return true;
        }

        /// <summary>Build a design from sidecar text and already decoded layers — TryLoad's
        /// body without the file IO. Either layer may be null.</summary>
        public static bool TryRead(string text, Color32[] brush, byte[] brushFinish, DyeZoneMap zones, DyePresets presets,
            out DyeDocument doc, out string error)
        {
            doc = null;
            if (text == null) { error = "no text"; return false; }
            if ((brush != null && brush.Length != Size * Size)
                || (brushFinish != null && brushFinish.Length != Size * Size))
            { error = "brush layers are not " + Size + "²"; return false; }
            var d = new DyeDocument(zones, presets);
            if (!d.ReadText(text.Split('\n'), out error)) return false;
            if (brush != null) Array.Copy(brush, d.Brush, brush.Length);
            if (brushFinish != null) Array.Copy(brushFinish, d.BrushFinish, brushFinish.Length);
            d.RecomputeAll();
            d._undo.Clear();
            d._redo.Clear();
            doc = d;
            return true;
        }

        /// <summary>Decode a brush layer's two PNGs as Save writes them. Either argument may be
        /// null or empty, which leaves its output null. <returns>false when a supplied file
        /// does not decode at 1024².</returns></summary>
        public static bool DecodeLayers(byte[] brushPng, byte[] finishPng, out Color32[] brush, out byte[] brushFinish, out string error)
        {
            brush = null;
            brushFinish = null;
            error = null;
            if (brushPng != null && brushPng.Length > 0)
            {
                brush = new Color32[Size * Size];
                if (!Decode(brushPng, brush)) { brush = null; error = "brush layer unreadable"; return false; }
            }
            if (finishPng != null && finishPng.Length > 0)
            {
                brushFinish = new byte[Size * Size];
                if (!DecodeIds(finishPng, brushFinish)) { brushFinish = null; error = "finish layer unreadable"; return false; }
            }
            return true;
        }

        bool ReadText(IEnumerable<string> lines, out string error)
        {
            error = null;
            var zones = (Color32[])ZoneColors.Clone();
            // Finishes start at id 0, so a zone without a valid finish line gets id 0. Colours
            // start from the current ones, so a missing zone line keeps its colour.
            var finishes = new byte[18];
            var layout = -1;
            var scheme = Scheme;
            var preset = PresetName;
            var outfit = "";
            var body = Body;
            foreach (var raw in lines)
            {
                // Splitting on '\r' as well lets files with CRLF line ends parse.
                var line = raw.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                if (line.Length < 2) continue;
                switch (line[0])
                {
                    case "layout": int.TryParse(line[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out layout); break;
                    case "scheme": scheme = line[1]; break;
                    case "preset": preset = line[1]; break;
                    case "body":   if (BodyArchetypes.TryParse(line[1], out var a)) body = a; break;
                    case "outfit": outfit = OutfitCatalog.Clean(line[1]); break;
                    case "zone":
                        // A retired zone's colour is dropped.
                        if (line.Length >= 3 && DyeZones.TryParse(line[1], out var z)
                            && !DyeZones.IsRetired((byte)z)
                            && DyePresets.TryParseHex(line[2], out var c)) zones[(int)z] = c;
                        break;
                    case "finish":
                        // An unknown or retired entry keeps the default finish.
                        if (line.Length >= 3 && DyeZones.TryParse(line[1], out var fz)
                            && !DyeZones.IsRetired((byte)fz)
                            && DyeFinishes.TryParse(line[2], out var fid)) finishes[(int)fz] = (byte)fid;
                        break;
                }
            }
            // A missing layout line leaves -1 and is rejected. Nothing on the document changes
            // before this check passes.
            if (layout != 1) { error = "dye layout v" + layout + " is not v" + 1; return false; }
            Scheme = scheme;
            PresetName = preset;
            Body = body;
            Outfit = outfit;
            Array.Copy(zones, ZoneColors, zones.Length);
            ZoneColors[0] = ZoneColors[1];
            Array.Copy(finishes, ZoneFinish, finishes.Length);
            ZoneFinish[0] = ZoneFinish[1];
            DyeZones.MirrorRetired(ZoneColors, ZoneFinish);
            RefreshZoneFinishValues();
            return true;
        }

        /// <summary>The finish ids as a PNG: an R8 texture holding the id bytes, or a grayscale
        /// RGBA image where that does not encode.</summary>
        static byte[] EncodeIds(byte[] ids)
        {
            var nativeTex = new Texture2D(Size, Size, TextureFormat.R8, false, linear: true);
            nativeTex.SetPixelData(ids, 0);
            nativeTex.Apply(false, false);
            var native = ImageConversion.EncodeToPNG(nativeTex);
            Release(nativeTex);
            if (native != null && native.Length > 0) return native;
                var colors = new Color32[ids.Length];
                for (var i = 0; i < ids.Length; i++) colors[i] = new Color32(ids[i], ids[i], ids[i], 255);
                return Encode(colors);
        }

        // ---------------- codec --------------------------------------------------
        //
        // PNG, not JPG: flat fills with hard zone edges need a lossless format.

        static byte[] Encode(Color32[] pixels)
        {
            var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false);
            tex.SetPixels32(pixels);
            tex.Apply(false, false);
            var bytes = tex.EncodeToPNG();
            Release(tex);
            return bytes;
        }

        static bool Decode(byte[] png, Color32[] into)
        {
            // The 2×2 size is only a placeholder: LoadImage resizes the texture, and the size is
            // checked after.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            var ok = ImageConversion.LoadImage(tex, png) && tex.width == Size && tex.height == Size;
            if (ok) Array.Copy(tex.GetPixels32(), into, into.Length);
            Release(tex);
            return ok;
        }

        static void Release(Texture2D tex)
        {
            // Destroy is not allowed outside play mode, so the editor path uses DestroyImmediate.
            if (Application.isPlaying) UnityEngine.Object.Destroy(tex);
            else UnityEngine.Object.DestroyImmediate(tex);
        }

        static bool DecodeIds(byte[] png, byte[] into)
        {
            // A linear texture, so the id bytes are read back without colour-space conversion.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false, true);
            var ok = ImageConversion.LoadImage(tex, png) && tex.width == Size && tex.height == Size;
            if (ok)
            {
                // Red holds the ids, for both the R8 and the grayscale encoding.
                var px = tex.GetPixels32();
                // into must hold Size×Size entries, matching the checked texture size.
                for (var i = 0; i < into.Length; i++) into[i] = px[i].r;
            }
            Release(tex);
            return ok;
        }

        // ---------------- geometry ----------------------------------------------

        static readonly RectInt Empty = new RectInt(0, 0, 0, 0);

        public static RectInt Union(RectInt a, RectInt b)
        {
            // An empty rect is the identity, so accumulating from Empty gives the first real rect.
            if (a.width <= 0 || a.height <= 0) return b;
            if (b.width <= 0 || b.height <= 0) return a;
            var x0 = Mathf.Min(a.xMin, b.xMin);
            var y0 = Mathf.Min(a.yMin, b.yMin);
            var x1 = Mathf.Max(a.xMax, b.xMax);
            var y1 = Mathf.Max(a.yMax, b.yMax);
            return new RectInt(x0, y0, x1 - x0, y1 - y0);
        }

        /// <summary>Porter-Duff "over", straight (non-premultiplied) alpha.</summary>
        static void Blend(ref Color32 dst, Color32 src, float alpha)
        {
            // Straight-alpha over onto the brush layer. Example: alpha 0.5 onto an empty texel
            // gives the source rgb exactly, at opacity 128.
            var a = Mathf.Clamp01(alpha);
            var da = dst.a / 255f;
            var outA = a + da * (1f - a);
            if (outA <= 0f) { dst = new Color32(0, 0, 0, 0); return; }
            var ws = a / outA;
            var wd = da * (1f - a) / outA;
            dst = new Color32(
                (byte)Mathf.RoundToInt(src.r * ws + dst.r * wd),
                (byte)Mathf.RoundToInt(src.g * ws + dst.g * wd),
                (byte)Mathf.RoundToInt(src.b * ws + dst.b * wd),
                (byte)Mathf.RoundToInt(outA * 255f));
        }

        /// <summary>Integer "over" with round-nearest rounding; the result is opaque.</summary>
        public static Color32 Over(Color32 top, Color32 bottom)
        {
            var a = top.a;
            if (a == 0) return new Color32(bottom.r, bottom.g, bottom.b, 255);
            if (a == 255) return new Color32(top.r, top.g, top.b, 255);
            var b = 255 - a;
            // Adding 127 before dividing by 255 rounds to nearest. Example: 255 at alpha 128 over
            // 0 gives 32767/255 = 128.
            return new Color32((byte)((top.r * a + bottom.r * b + 127) / 255),
                (byte)((top.g * a + bottom.g * b + 127) / 255),
                (byte)((top.b * a + bottom.b * b + 127) / 255), 255);
        }

        static Color32 MixFinish(Color32 fill, Color32 brush, int alpha)
        {
            // Example: alpha 64, brush R 200, fill R 40 gives (12800 + 7640 + 127)/255 = 80.
            if (alpha >= 255) return brush;
            var zone = 255 - alpha;
            return new Color32(
                (byte)((brush.r * alpha + fill.r * zone + 127) / 255),
                0,
                0,
                (byte)((brush.a * alpha + fill.a * zone + 127) / 255));
        }

        /// <summary>
        /// Exact match on all four channels, alpha included.
        /// </summary>
        static bool Same(Color32 a, Color32 b) => a.r == b.r && a.g == b.g && a.b == b.b && a.a == b.a;
        /// <summary>
        /// Tolerance applies to each channel on its own; alpha is ignored.
        /// </summary>
        static bool Similar(Color32 a, Color32 b, int tol) =>
            Mathf.Abs(a.r - b.r) <= tol && Mathf.Abs(a.g - b.g) <= tol && Mathf.Abs(a.b - b.b) <= tol;

        // ---------------- history ops -------------------------------------------

        abstract class Op
        {
            public abstract void Undo(DyeDocument d);
            public abstract void Redo(DyeDocument d);
        }

        /// <summary>Several ops that one user action touched — applied forward in order,
        /// undone in reverse, so each child's before-state is what it restores.</summary>
        sealed class CompositeOp : Op
        {
            public readonly List<Op> Ops = new List<Op>();
            public override void Undo(DyeDocument d) { for (var i = Ops.Count - 1; i >= 0; i--) Ops[i].Undo(d); }
            public override void Redo(DyeDocument d) { for (var i = 0; i < Ops.Count; i++) Ops[i].Redo(d); }
        }

        sealed class ZoneOp : Op
        {
            readonly Color32[] _before;
            readonly Color32[] _after;
            readonly byte[] _finishBefore, _finishAfter;
            readonly string _presetBefore, _presetAfter;

            public ZoneOp(DyeDocument d, Color32[] after, byte[] finishAfter, string presetAfter)
            {
                _before = (Color32[])d.ZoneColors.Clone();
                _after = (Color32[])after.Clone();
                _finishBefore = (byte[])d.ZoneFinish.Clone();
                _finishAfter = (byte[])finishAfter.Clone();
                _presetBefore = d.PresetName;
                _presetAfter = presetAfter;
            }

            public override void Undo(DyeDocument d) => d.ApplyZones(_before, _finishBefore, _presetBefore);
            public override void Redo(DyeDocument d) => d.ApplyZones(_after, _finishAfter, _presetAfter);
        }

        sealed class PixelOp : Op
        {
            RectInt _rect;
            Color32[] _before;
            Color32[] _after;
            byte[] _finishBefore;
            byte[] _finishAfter;

            public static PixelOp FromSnapshot(DyeDocument d, RectInt rect, Color32[] snapshotBefore, byte[] finishBefore)
            {
                // The whole rect is recorded, before and after.
                var full = rect.width * rect.height;
                var op = new PixelOp
                {
                    _rect = rect,
                    _before = new Color32[full],
                    _after = new Color32[full],
                    _finishBefore = new byte[full],
                    _finishAfter = new byte[full],
                };
                for (var py = 0; py < rect.height; py++)
                    for (var px = 0; px < rect.width; px++)
                    {
                        // i indexes the whole canvas, k the rect-local copy. The rect must lie
                        // inside the Size×Size canvas.
                        var i = (rect.y + py) * Size + rect.x + px;
                        var k = py * rect.width + px;
                        op._before[k] = snapshotBefore[i];
                        op._after[k] = d.Brush[i];
                        op._finishBefore[k] = finishBefore[i];
                        op._finishAfter[k] = d.BrushFinish[i];
                    }
                return op;
            }

            void Apply(DyeDocument d, Color32[] pixels, byte[] finishes)
            {
                for (var py = 0; py < _rect.height; py++)
                    for (var px = 0; px < _rect.width; px++)
                    {
                        var i = (_rect.y + py) * Size + _rect.x + px;
                        var k = py * _rect.width + px;
                        d.Brush[i] = pixels[k];
                        d.BrushFinish[i] = finishes[k];
                        d.Composite(i);
                    }
                // Undo and redo of any pixel step both mark the design custom, even when restoring
                // a named preset's strokes.
                d.PresetName = "custom";
                d.Revision++;
                d.ZonesChanged?.Invoke();     // a fill or stroke is announced like a zone repaint
                d.Changed?.Invoke(_rect);
            }

            public override void Undo(DyeDocument d) => Apply(d, _before, _finishBefore);
            public override void Redo(DyeDocument d) => Apply(d, _after, _finishAfter);
        }

        // ---------------- fields ------------------------------------------------

        const int MaxUndo = 40;
        readonly List<Op> _undo = new List<Op>();
        readonly List<Op> _redo = new List<Op>();
        byte[] _visited;
        int[] _queue;

        public int UndoDepth => _undo.Count;
        public int RedoDepth => _redo.Count;

        readonly Color32[] _zoneFinishValue = new Color32[18];
        Color32[] _strokeSnapshot;
        byte[] _strokeFinishSnapshot;
        RectInt _strokeRect;
        bool _inStroke;
    }
}
