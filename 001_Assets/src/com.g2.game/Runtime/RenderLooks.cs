/*
 * Restyles the lit opaque scene renderers under a root: their URP Lit and Simple Lit materials are
 * swapped for cached copies on one stylized shader, and look bits are added to their rendering
 * layer masks. Tend is called repeatedly with a map's style pack. When the chosen style object
 * changes, it restores every recorded renderer, sets the shader globals and rescans; otherwise it
 * rescans on a timer. Recs holds each renderer's own materials and mask so Restore can put them
 * back. Clear also destroys the copies, and UseRenderer moves the active camera onto a looks
 * renderer and back to its default renderer.
 */
using System;
using System.Collections.Generic;
using ALLATRO.Game.Outfits;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace ALLATRO.Game
{
    /// <summary>Render looks: line drawing, richer light bands, paint, ink.</summary>
    public static partial class RenderLooks
    {
        /// <summary>
        /// Bits owned by this class: Wear strips all three from the recorded mask and adds back
        /// only those the current look calls for, so none of them outlives a look change.
        /// </summary>
        public const uint OutlineBit = 1u << 12;
        public const uint ProtectBit = 1u << 13;
        public const uint BoardBit = 1u << 14;
        public const uint AllBits = OutlineBit | ProtectBit | BoardBit;
        /// <summary>
        /// Mask of Unity layers 8, 9 and 10; Classify tests 1 &lt;&lt; layer against it, so a
        /// renderer on layer 9 gives 512, which is nonzero here.
        /// </summary>
        public const int BodyLayers = (1 << 8) | (1 << 9) | (1 << 10);
        public const string RendererName = "G2_Renderer_Looks";
        public const string SurfaceShaderName = "ALLATRO/Style/Stylized";
        public const float ScanSeconds = 0.25f;
        public const float MobilePaintScale = 0.6f;

        /// <summary>
        /// Per renderer, the materials and mask it had before any look touched it; Restore writes
        /// these back and then empties the map.
        /// </summary>
        static readonly Dictionary<Renderer, Rec> Recs = new Dictionary<Renderer, Rec>();
        /// <summary>
        /// Keyed by source material and weak flag, so one source yields at most two copies, one per
        /// board setting.
        /// </summary>
        static readonly Dictionary<(Material, bool), Material> Made = new Dictionary<(Material, bool), Material>();
        /// <summary>
        /// Every copy this class built, so a material found on a renderer can be told apart from
        /// one another system assigned.
        /// </summary>
        static readonly HashSet<Material> Mine = new HashSet<Material>();
        static readonly List<Renderer> Scratch = new List<Renderer>();
        static readonly List<Material> CurrentMats = new List<Material>();
        static readonly List<Renderer> Dead = new List<Renderer>();
        /// <summary>
        /// -2 means the looks renderer index has not been looked up yet; a negative lookup result
        /// leaves cameras on their default renderer (-1).
        /// </summary>
        static int _rendererIndex = -2;

        static readonly int StyleMode = Shader.PropertyToID("_G2StyleMode");
        static readonly int BodyStyle = Shader.PropertyToID("_G2BodyStyle");
        static readonly int OutlinePx = Shader.PropertyToID("_G2OutlinePx");
        static readonly int OutlineInk = Shader.PropertyToID("_G2OutlineInk");
        static readonly int OutlineSeat = Shader.PropertyToID("_G2OutlineSeat");
        static readonly int ToonShade = Shader.PropertyToID("_G2ToonShade");
        static readonly int ToonBands = Shader.PropertyToID("_G2ToonBands");
        static readonly int InkPaper = Shader.PropertyToID("_G2InkPaper");
        static readonly int InkColour = Shader.PropertyToID("_G2InkColour");
        static readonly int InkEdge = Shader.PropertyToID("_G2InkEdge");
        static readonly int PaintRadius = Shader.PropertyToID("_G2PaintRadius");
        static readonly int BoardKeep = Shader.PropertyToID("_G2BoardKeep");
        static readonly int PostStrength = Shader.PropertyToID("_G2PostStrength");
        static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        static readonly int BaseMapStId = Shader.PropertyToID("_BaseMap_ST");
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
        static readonly int EmissionMapId = Shader.PropertyToID("_EmissionMap");
        static readonly int CullId = Shader.PropertyToID("_Cull");
        static readonly int BoardId = Shader.PropertyToID("_StyleBoard");
        static readonly Dictionary<RenderLookKind, RenderLookStyle> Defaults = new Dictionary<RenderLookKind, RenderLookStyle>();

        static RenderLookStyle _style;
        static float _nextScan;
        static Shader _surface;
        static Camera _camera;
        /// <summary>
        /// Renderer index last set on _camera; -1 is the camera's default.
        /// </summary>
        static int _applied = -1;
        static bool _warmed;
        /// <summary>
        /// Scratch list of transform names collected while Classify walks up from a renderer.
        /// </summary>
        static readonly List<string> Path = new List<string>();

        public static bool Outline { get; private set; }
        public static RenderLookKind Post { get; private set; }
        public static RenderLookKind Current =>
            _style == null ? RenderLookKind.None : _style.Kind;
        public static RenderLookStyle Style => _style;
        public static RenderLookKind? Forced { get; private set; }

        sealed class Rec
        {
            public Material[] Mats;
            public uint Layer;
            public Kind Kind;
            public bool Ground;
            public string[] Piece;
        }
        enum Kind { Skip, Protect, Floor, Board, Scenery, Piece }

        // -------------------------------------------------------------------

        /// <summary>Debug palette tap: none -> toon -> paint -> ink -> none.</summary>
        public static void CycleForced()
        {
            // Steps through kinds by enum value; after Paint it returns to null, which means no
            // override.
            if (Forced == null) Forced = RenderLookKind.None;
            else if (Forced == RenderLookKind.Paint) Forced = null;
            else Forced = Forced.Value + 1;
        }

        public static void ForceForCheck(RenderLookKind? look) => Forced = look;

        /// <summary>
        /// Statics keep their values between play sessions when domain reload is off, so everything
        /// is reset here; removing the handler before adding it keeps exactly one subscription.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            Forced = null;
            Recs.Clear();
            _style = null;
            Outline = false;
            Post = RenderLookKind.None;
            _camera = null;
            _applied = -1;
            _rendererIndex = -2;
            _warmed = false;
            Made.Clear();
            Mine.Clear();
            SetGlobals(null);
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;
        }

        /// <summary>
        /// Unloading a scene drops the look so recorded renderers are restored and the copies
        /// destroyed.
        /// </summary>
        static void OnSceneUnloaded(Scene _) { if (_style != null) Clear(); }

        // -------------------------------------------------------------------
        // Per-frame tend

        public static void Tend(Transform root, MapStylePack pack, Camera cam)
        {
            var want = Effective(pack);
            if (!Same(want, _style))
            {
                // Restore has to run before _style changes so Recs is emptied and the next Scan
                // records original materials, not copies.
                if (_style != null) Restore();
                _style = want;
                if (_style != null)
                {
                    SetGlobals(_style);
                    Prewarm();
                    Scan(root, cam);
                }
                else SetGlobals(null);
            }
            else if (_style != null)
            {
                // Globals are written again each call while the look is unchanged.
                SetGlobals(_style);
                if (Time.unscaledTime >= _nextScan) Scan(root, cam);
            }
            // Outline is only set for Toon; Post is Ink or Paint unless simple effects are on.
            Outline = _style != null && _style.Kind == RenderLookKind.Toon;
            Post = _style != null && (_style.Kind == RenderLookKind.Ink || _style.Kind == RenderLookKind.Paint)
                 && !GameSettings.SimpleEffects ? _style.Kind : RenderLookKind.None;
            if (_style != null)
                Shader.SetGlobalFloat(OutlinePx, Mathf.Max(1.5f, _style.Line * Screen.height / 1080f));
            UseRenderer(cam, _style != null);
        }

        public static void Clear()
        {
            if (_style != null) Restore();
            _style = null;
            Outline = false;
            Post = RenderLookKind.None;
            SetGlobals(null);
            UseRenderer(_camera, false);
            _camera = null;
            // Copies are destroyed only here, and the cache is emptied, so the next look builds
            // fresh ones.
            foreach (var m in Made.Values) if (m != null) UnityEngine.Object.Destroy(m);
            Made.Clear();
            Mine.Clear();
        }

        /// <summary>Applies the current look to a rig outside the scanned tree.</summary>
        public static void Adopt(Transform t)
        {
            // Uses the rig's top transform as the classification root, so the upward name walk
            // covers the rig's whole chain.
            if (_style == null || t == null) return;
            t.GetComponentsInChildren(true, Scratch);
            var root = t.root;
            foreach (var r in Scratch) Wear(r, root);
        }

        /// <summary>
        /// No pack means no look. A forced None also gives none. Another forced kind uses the
        /// pack's own style when it has that kind, otherwise a shared default.
        /// </summary>
        static RenderLookStyle Effective(MapStylePack pack)
        {
            if (pack == null) return null;
            if (Forced != null)
            {
                if (Forced.Value == RenderLookKind.None) return null;
                return pack.HasRenderLook && pack.Render.Kind == Forced.Value
                    ? pack.Render : DefaultOf(Forced.Value);
            }
            return pack.HasRenderLook ? pack.Render : null;
        }

        /// <summary>
        /// Defaults are built once per kind, so the same object comes back each call; Same compares
        /// references, so a fresh default each call would restart the look on every Tend.
        /// </summary>
        static RenderLookStyle DefaultOf(RenderLookKind kind)
        {
            if (!Defaults.TryGetValue(kind, out var s)) Defaults[kind] = s = RenderLookStyle.Default(kind);
            return s;
        }

        /// <summary>
        /// Reference equality: editing a style object in place does not restart the look, and only
        /// a different instance does.
        /// </summary>
        static bool Same(RenderLookStyle a, RenderLookStyle b) => ReferenceEquals(a, b);

        static void SetGlobals(RenderLookStyle s)
        {
            // The kind's numeric value drives both mode globals; no style writes 0.
            int mode = s != null ? (int)s.Kind : 0;
            Shader.SetGlobalFloat(StyleMode, mode);
            Shader.SetGlobalFloat(BodyStyle, mode);
            // All three families' colours; a family the style is not falls back to its default.
            var toon = s ?? DefaultOf(RenderLookKind.Toon);
            var ink = s != null && s.Kind == RenderLookKind.Ink ? s : DefaultOf(RenderLookKind.Ink);
            // Any non-Toon style feeds the paint globals, so an Ink style supplies its own Radius,
            // Board and Strength rather than the Paint defaults.
            var paint = s != null && s.Kind != RenderLookKind.Toon ? s : DefaultOf(RenderLookKind.Paint);
            Shader.SetGlobalColor(OutlineInk, toon.Ink);
            Shader.SetGlobalFloat(OutlineSeat, toon.Seat);
            Shader.SetGlobalColor(ToonShade, toon.Shade);
            Shader.SetGlobalFloat(ToonBands, toon.Bands);
            Shader.SetGlobalColor(InkPaper, ink.Paper);
            Shader.SetGlobalFloat(InkColour, ink.Colour);
            Shader.SetGlobalFloat(InkEdge, ink.Edge);
            var radius = paint.Radius;
            // On mobile the radius shrinks: a radius of 5 becomes 3.
            if (Application.isMobilePlatform) radius *= MobilePaintScale;
            Shader.SetGlobalFloat(PaintRadius, radius);
            Shader.SetGlobalFloat(BoardKeep, paint.Board);
            Shader.SetGlobalFloat(PostStrength, paint.Strength);
        }

        static void UseRenderer(Camera cam, bool looks)
        {
            // Switching off with no camera on the looks renderer has nothing to undo.
            if (cam == null || (!looks && _camera == null)) return;
            if (_rendererIndex == -2)
                _rendererIndex = LooksRendererIndex();
            // Looks on and an index found selects it; every other case asks for the default (-1).
            int want = looks && _rendererIndex >= 0 ? _rendererIndex : -1;
            if (_camera == cam && _applied == want) return;
            // When the camera changes, the previous one is put back on its default renderer first.
            if (_camera != null && _camera != cam)
                _camera.GetUniversalAdditionalCameraData().SetRenderer(-1);
            cam.GetUniversalAdditionalCameraData().SetRenderer(want);
            _applied = want;
            // A camera is remembered only while it holds the looks renderer.
            _camera = want >= 0 ? cam : null;
        }

        /// <summary>Compile every family variant once, so a painter stroke does not stall
        /// the first frames it appears.</summary>
        static void Prewarm()
        {
            // Skipped in the editor and done once per Boot, even if the feature was not yet active
            // on that call.
            if (_warmed || Application.isEditor) return;
            _warmed = true;
            var f = RenderLookFeature.Active;
            if (f != null && f.variants != null && !f.variants.isWarmedUp)
                f.variants.WarmUp();
        }

        // -------------------------------------------------------------------

        static void Scan(Transform root, Camera cam)
        {
            // The next scan is due 0.25 s of unscaled time later. Destroyed renderers compare
            // equal to null and are removed before the walk.
            _nextScan = Time.unscaledTime + ScanSeconds;
            Dead.Clear();
            foreach (var kv in Recs) if (kv.Key == null) Dead.Add(kv.Key);
            foreach (var r in Dead) Recs.Remove(r);
            if (root != null)
                foreach (Transform child in root)
                {
                    // Ghosts are left as they are.
                    if (child.name.StartsWith("Ghost ", StringComparison.Ordinal)) continue;
                    // Each direct child of root is walked separately so children named with the
                    // ghost prefix can be skipped whole.
                    child.GetComponentsInChildren(true, Scratch);
                    foreach (var r in Scratch) Wear(r, root);
                }
            // A SceneryNear child of the camera is scanned with itself as root, which Classify
            // treats as scenery.
            var near = cam != null ? cam.transform.Find("SceneryNear") : null;
            if (near != null)
            {
                near.GetComponentsInChildren(true, Scratch);
                foreach (var r in Scratch) Wear(r, near);
            }
        }

        static void Wear(Renderer r, Transform root)
        {
            // First sight: classify, then record the materials and the mask with this class's bits
            // removed.
            if (!Recs.TryGetValue(r, out var rec))
            {
                var kind = Classify(r, root, out var ground, out var piece);
                if (kind == Kind.Skip) return;
                r.GetSharedMaterials(CurrentMats);
                rec = new Rec { Mats = CurrentMats.ToArray(), Layer = r.renderingLayerMask & ~AllBits,
                                Kind = kind, Ground = ground, Piece = piece };
                Recs[r] = rec;
            }
            else
            {
                r.GetSharedMaterials(CurrentMats);
                bool changed = false;
                // A material that is not a copy and not in the record was set by someone else. If
                // it already uses the stylized shader, the renderer is left alone entirely;
                // otherwise the record takes the new set as the originals.
                foreach (var m in CurrentMats)
                    if (m != null && !Mine.Contains(m) && Array.IndexOf(rec.Mats, m) < 0)
                    {
                        if (m.shader == Surface) return;
                        changed = true;
                    }
                if (changed) rec.Mats = CurrentMats.ToArray();
            }

            // Back to the renderer's own materials first, so a disabled bit undoes itself.
            var mats = rec.Mats;
            uint bits = 0;
            bool any = false;
            // Outfit pieces get full-strength copies in every look and never get a bit.
            if (rec.Kind == Kind.Piece)
                mats = Swap(rec.Mats, false, out _);
            else if (_style.Kind == RenderLookKind.Toon)
            {
                // Floors get the weak copy. Outline needs at least one swapped material, a
                // non-ground renderer and no matching no-line prefix in its path.
                mats = Swap(rec.Mats, rec.Kind == Kind.Floor, out any);
                if (any && !rec.Ground && !NoLine(rec.Piece)) bits |= OutlineBit;
            }
            else if (rec.Kind == Kind.Protect)
                bits |= ProtectBit;
            else
            {
                bool board = rec.Kind == Kind.Floor || rec.Kind == Kind.Board;
                mats = Swap(rec.Mats, board, out _);
                if (board) bits |= BoardBit;
            }
            // Assigning only on a difference avoids rewriting the materials every scan.
            if (!SameMaterials(CurrentMats, mats)) r.sharedMaterials = mats;
            uint want = rec.Layer | bits;
            if (r.renderingLayerMask != want) r.renderingLayerMask = want;
        }

        /// <summary>
        /// Originals go back unless the renderer now holds a foreign stylized-shader material; the
        /// mask is restored in every case.
        /// </summary>
        static void Restore()
        {
            foreach (var kv in Recs)
            {
                var r = kv.Key;
                if (r == null) continue;
                r.GetSharedMaterials(CurrentMats);
                bool touched = false;
                foreach (var m in CurrentMats)
                    if (m != null && !Mine.Contains(m) && Array.IndexOf(kv.Value.Mats, m) < 0 && m.shader == Surface)
                        touched = true;
                if (!touched && !SameMaterials(CurrentMats, kv.Value.Mats)) r.sharedMaterials = kv.Value.Mats;
                r.renderingLayerMask = kv.Value.Layer;
            }
            Recs.Clear();
        }

        static bool NoLine(string[] piece)
        {
            if (piece == null || _style.NoLine == null) return false;
            foreach (var guard in _style.NoLine)
            {
                // An empty prefix would match every name, so it is ignored.
                if (guard.Length == 0) continue;
                foreach (var name in piece)
                    if (name.StartsWith(guard, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// Checks run in order: renderer type, character layers, card or figurine parents, then
        /// names from the renderer up to root (root excluded). "Frame" returns Board at once even
        /// if "Floor" was seen lower down.
        /// </summary>
        static Kind Classify(Renderer r, Transform root, out bool ground, out string[] piece)
        {
            ground = false;
            piece = null;
            if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) return Kind.Skip;
            // Character layers: only outfit pieces take the look.
            if ((1 << r.gameObject.layer & BodyLayers) != 0)
                return r.GetComponentInParent<OutfitPieceTag>(true) != null ? Kind.Piece : Kind.Skip;
            if (r.GetComponentInParent<CardView>(true) != null || r.GetComponentInParent<FigurineView>(true) != null)
                return Kind.Protect;

            bool board = false, floor = false, scenery = false;
            Path.Clear();
            for (var t = r.transform; t != null && t != root; t = t.parent)
            {
                var nm = t.name;
                if (Array.IndexOf(MatchView.RenderLookProtected, nm) >= 0) return Kind.Protect;
                foreach (var p in MatchView.RenderLookProtectedPrefixes)
                    if (nm.StartsWith(p, StringComparison.Ordinal)) return Kind.Protect;
                if (nm == "Floor") floor = true;
                if (nm == "Frame") return Kind.Board;
                // The floor's coping counts as ground.
                if (nm == "Ledge") ground = true;
                if (nm == "Scenery" || nm == "SceneryNear")
                {
                    // piece holds the names below the first Scenery node, nearest first: Rock
                    // under Props under Scenery gives [Rock, Props].
                    if (!scenery) { scenery = true; piece = Path.ToArray(); }
                }
                if (nm == "Board") board = true;
                Path.Add(nm);
            }
            // Under a SceneryNear root the whole walked path becomes the piece.
            if (root.name == "SceneryNear") { scenery = true; piece = Path.ToArray(); }
            if (floor) { ground = true; return Kind.Floor; }
            // Scenery wins over Board, and a renderer with neither flag also counts as scenery.
            return scenery ? Kind.Scenery : board ? Kind.Board : Kind.Scenery;
        }

        // -------------------------------------------------------------------

        static Shader Surface => _surface != null ? _surface : _surface = Shader.Find(SurfaceShaderName);

        static bool IsLitOpaque(Material m)
        {
            // Only queues below AlphaTest (2450) with no alpha-test keyword qualify, and only on
            // the two URP lit shaders.
            if (m == null || m.renderQueue >= (int)RenderQueue.AlphaTest) return false;
            if (m.IsKeywordEnabled("_ALPHATEST_ON")) return false;
            var name = m.shader.name;
            return name == "Universal Render Pipeline/Lit" || name == "Universal Render Pipeline/Simple Lit";
        }

        static Material[] Swap(Material[] src, bool weak, out bool any)
        {
            any = false;
            Material[] made = null;
            for (int i = 0; i < src.Length; i++)
            {
                if (!IsLitOpaque(src[i])) continue;
                // The array is cloned on the first swap so the recorded originals are never
                // changed; with no swap, src itself comes back.
                if (made == null) made = (Material[])src.Clone();
                made[i] = StylizedCopy(src[i], weak);
                any = true;
            }
            return made ?? src;
        }

        static Material StylizedCopy(Material orig, bool weak)
        {
            var key = (orig, weak);
            // The null check catches a cached copy that was destroyed, which is then rebuilt.
            if (Made.TryGetValue(key, out var hit) && hit != null) return hit;

            var m = new Material(Surface) { name = orig.name + " [look]" };
            m.SetTexture(BaseMapId, orig.HasProperty(BaseMapId) ? orig.GetTexture(BaseMapId) : null);
            m.SetVector(BaseMapStId, orig.HasProperty(BaseMapStId) ? orig.GetVector(BaseMapStId) : new Vector4(1, 1, 0, 0));
            m.SetColor(BaseColorId, orig.HasProperty(BaseColorId) ? orig.GetColor(BaseColorId) : Color.white);
            // Emission is carried over only when the source has it switched on; otherwise it is
            // black.
            bool emissive = orig.IsKeywordEnabled("_EMISSION") && orig.HasProperty(EmissionColorId);
            m.SetColor(EmissionColorId, emissive ? orig.GetColor(EmissionColorId) : Color.black);
            if (emissive && orig.HasProperty(EmissionMapId) && orig.GetTexture(EmissionMapId) != null)
                m.SetTexture(EmissionMapId, orig.GetTexture(EmissionMapId));
            if (orig.HasProperty(CullId)) m.SetFloat(CullId, orig.GetFloat(CullId));
            // _StyleBoard is 1 for the weak floor and board copies.
            m.SetFloat(BoardId, weak ? 1f : 0f);
            m.enableInstancing = orig.enableInstancing;
            Made[key] = m;
            Mine.Add(m);
            return m;
        }

        static bool SameMaterials(List<Material> a, Material[] b)
        {
            // Compares slot by slot, so the same materials in another order count as different.
            if (a.Count != b.Length) return false;
            for (int i = 0; i < b.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }
    }
}
