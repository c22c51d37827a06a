#nullable enable
using System.Collections.Generic;
using ALLATRO.Sim;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace ALLATRO.Game
{
    public static class MaterialFactory
    {
        // URP Lit when a render pipeline is active and the shader is present; the built-in
        // Standard shader is the fallback, reading the same colors/maps.
        private static Shader? _lit;
        private static bool _urp;

        /// <summary>
        /// Resolves the shader once and sets _urp as a side effect. MakeTransparent reads _urp, so
        /// Lit() has to have run before a material is made transparent.
        /// </summary>
        private static Shader? Lit()
        {
            if (_lit != null) return _lit;
            _urp = GraphicsSettings.currentRenderPipeline != null;
            _lit = _urp ? Shader.Find("Universal Render Pipeline/Lit") : null;
            // Without the URP Lit shader, _urp is reset so that transparency uses the Standard
            // shader's _Mode and keywords instead of URP's _Surface.
            if (_lit == null) { _urp = false; _lit = Shader.Find("Standard"); }
            return _lit;
        }
        // Keyed by colour, not identity name, so adding names never silently recolours a cue.
        private static readonly Dictionary<(Color, bool), Material> Cache = new();
        public static Material Get(Color color, bool transparent = false)
        {
            var key = (color, transparent);
            // The null check goes through Unity's overloaded equality, so a cached material that
            // has been destroyed is rebuilt rather than returned.
            if (Cache.TryGetValue(key, out var cached) && cached != null) return cached;

            var m = new Material(Lit()!) { name = "G2_" + ColorUtility.ToHtmlStringRGBA(color) + (transparent ? "_T" : "") };
            m.color = color;
            if (transparent) MakeTransparent(m);
            Cache[key] = m;
            return m;
        }

        // A transparent copy of a material, for fading it out.
        public static Material FadingCopy(Material source)
        {
            var m = new Material(source) { name = source.name + "_fade" };
            MakeTransparent(m);
            return m;
        }

        private static readonly Dictionary<(Texture?, Texture?, Color), Material> FloorCache = new();

        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        // The Standard fallback reads _MainTex/_Color, so maps and tints are set on both.
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        // The theme floor: albedo * tint with a real normal map, one lit material per theme.
        public static Material ThemeFloor(Texture2D? albedo, Texture2D? normal, Color tint, float smoothness)
        {
            // Textures are keyed by reference, so two different textures with the same name get
            // separate materials.
            var key = ((Texture?)albedo, (Texture?)normal, tint);
            if (FloorCache.TryGetValue(key, out var cached) && cached != null) return cached;
            var m = new Material(Lit()!) { name = "G2_Floor_" + (albedo != null ? albedo.name : "none") + "_" + ColorUtility.ToHtmlStringRGB(tint) };
            ConfigureThemeFloor(m, albedo, normal, tint, smoothness);
            FloorCache[key] = m;
            return m;
        }

        public static void ConfigureThemeFloor(Material m, Texture2D? albedo, Texture2D? normal, Color tint, float smoothness)
        {
            // Both property sets are written so the result matches whichever shader Lit() chose.
            m.SetTexture(BaseMapId, albedo); m.SetColor(BaseColorId, tint);
            m.SetTexture(MainTexId, albedo); m.SetColor(ColorId, tint);
            m.SetTexture("_BumpMap", normal); m.SetFloat("_BumpScale", 1f);
            // The keyword has to follow the map, because without it the shader ignores _BumpMap.
            if (normal != null) m.EnableKeyword("_NORMALMAP"); else m.DisableKeyword("_NORMALMAP");
            m.SetFloat("_Metallic", 0f); m.SetFloat("_Smoothness", smoothness);
        }

        // The theme sky: the panorama behind everything.
        private static readonly Dictionary<Texture, Material> SkyCache = new();

        // Only ThemeSky caches theme skies, so "is this a theme sky" needs no name convention.
        public static bool IsThemeSky(Material? m)
        {
            if (m == null) return false;
            // This is a linear scan over every cached sky, and the cache grows by one per distinct
            // panorama.
            foreach (var pair in SkyCache) if (pair.Value == m) return true;
            return false;
        }

        public static Material? ThemeSky(Texture2D? panorama)
        {
            if (panorama == null) return null;
            if (SkyCache.TryGetValue(panorama, out var cached) && cached != null) return cached;
            var shader = Shader.Find("Skybox/Panoramic");
            // A missing shader returns null without caching anything, so the lookup is tried again
            // on the next call.
            if (shader == null) return null;
            var m = new Material(shader) { name = "G2_Sky_" + panorama.name };
            ConfigureSky(m, panorama);
            SkyCache[panorama] = m;
            return m;
        }

        // The 2:1 paintings in the scenes are latitude/longitude: a plain skybox cube unwraps
        // them into mirrored vertical stripes.
        public static void ConfigureSky(Material m, Texture2D panorama)
        {
            m.SetTexture(MainTexId, panorama);
            m.SetFloat("_Mapping", 1f); // latitude longitude
            m.DisableKeyword("_MAPPING_6_FRAMES_LAYOUT");
            m.SetFloat("_ImageType", 0f); // 360 degree
            m.SetFloat("_MirrorOnBack", 0f);
            m.SetFloat("_Layout", 0f);
            m.SetFloat("_Exposure", 1f);
            m.SetFloat("_Rotation", 0f);
            // Mid-grey is this shader's neutral tint and leaves the panorama's colours as painted.
            m.SetColor("_Tint", new Color(.5f, .5f, .5f, .5f));
        }

        // Shared base -> recoloured material: this keeps repeated tinting from growing the
        // material list without bound.
        private static readonly Dictionary<(Material, Color), Material> TintCache = new();

        public static Material Tinted(Material source, Color tint)
        {
            // White multiplies to the same colour, so the source itself is returned and no copy is
            // made. A null source comes back as null.
            if (source == null || tint == Color.white) return source;
            var key = (source, tint);
            if (TintCache.TryGetValue(key, out var cached) && cached != null) return cached;
            var m = new Material(source) { name = source.name + "_" + ColorUtility.ToHtmlStringRGB(tint) };
            // Keep the source's own colour and fold the tint on top.
            if (m.HasProperty(BaseColorId)) m.SetColor(BaseColorId, source.GetColor(BaseColorId) * tint);
            if (m.HasProperty(ColorId)) m.SetColor(ColorId, source.GetColor(ColorId) * tint);
            TintCache[key] = m;
            return m;
        }

        // The floor plate: a 1x1 low box, its top face mapping the 0-1 square to the whole image.
        private static Mesh? _floorTile;
        /// <summary>
        /// Built once and shared. It is a 1-unit square, 0.1 thick with y from -0.05 to 0.05, with
        /// a top and four sides and no bottom.
        /// </summary>
        public static Mesh FloorTileMesh()
        {
            if (_floorTile != null) return _floorTile;
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var t = new List<int>();
            void Face(Vector3 bl, Vector3 br, Vector3 tr, Vector3 tl, Vector2 uvBl, Vector2 uvTr)
            {
                // Each face gets its own four vertices, so RecalculateNormals gives flat normals
                // per face instead of averaging them across the edges.
                int i = v.Count;
                v.Add(bl); v.Add(br); v.Add(tr); v.Add(tl);
                uv.Add(uvBl); uv.Add(new Vector2(uvTr.x, uvBl.y)); uv.Add(uvTr); uv.Add(new Vector2(uvBl.x, uvTr.y));
                // The indices run backwards so the corners wind clockwise as seen from outside,
                // which Unity treats as the front face.
                t.Add(i + 3); t.Add(i + 2); t.Add(i + 1); t.Add(i + 3); t.Add(i + 1); t.Add(i);
            }
            Face(new Vector3(-.5f, .05f, -.5f), new Vector3(.5f, .05f, -.5f), new Vector3(.5f, .05f, .5f), new Vector3(-.5f, .05f, .5f), Vector2.zero, Vector2.one);
            // The four sides sample a thin strip of the image.
            var sideBl = Vector2.zero;
            // Each side shows only the bottom 2% of the image (v from 0 to 0.02) stretched across
            // it, so the edges carry the image's bottom-edge colours rather than a squashed copy.
            var sideTr = new Vector2(1f, 0.02f);
            Face(new Vector3(-.5f, -.05f, -.5f), new Vector3(.5f, -.05f, -.5f), new Vector3(.5f, .05f, -.5f), new Vector3(-.5f, .05f, -.5f), sideBl, sideTr);
            Face(new Vector3(.5f, -.05f, .5f), new Vector3(-.5f, -.05f, .5f), new Vector3(-.5f, .05f, .5f), new Vector3(.5f, .05f, .5f), sideBl, sideTr);
            Face(new Vector3(.5f, -.05f, -.5f), new Vector3(.5f, -.05f, .5f), new Vector3(.5f, .05f, .5f), new Vector3(.5f, .05f, -.5f), sideBl, sideTr);
            Face(new Vector3(-.5f, -.05f, .5f), new Vector3(-.5f, -.05f, -.5f), new Vector3(-.5f, .05f, -.5f), new Vector3(-.5f, .05f, .5f), sideBl, sideTr);
            _floorTile = new Mesh { name = "G2_ThemeFloorTile" };
            _floorTile.SetVertices(v);
            _floorTile.SetUVs(0, uv);
            _floorTile.SetTriangles(t, 0);
            _floorTile.RecalculateNormals();
            // Tangents are computed from normals and UVs, so this must come after
            // RecalculateNormals. The theme floor's normal map needs them.
            _floorTile.RecalculateTangents();
            _floorTile.RecalculateBounds();
            return _floorTile;
        }

        /// <summary>
        /// Sets the blend state read by both shaders, then the pipeline-specific switches chosen by
        /// _urp.
        /// </summary>
        private static void MakeTransparent(Material m)
        {
            m.SetOverrideTag("RenderType", "Transparent");
            m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            m.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
            m.SetFloat("_ZWrite", 0f);
            // Queue 3000 draws after opaque geometry, and alpha blending relies on that order.
            m.renderQueue = (int)RenderQueue.Transparent;
            if (_urp)
            {
                m.SetFloat("_Surface", 1f); // Transparent
                m.SetFloat("_Blend", 0f);
                m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            }
            else
            {
                m.SetFloat("_Mode", 3f); // Transparent
                m.DisableKeyword("_ALPHATEST_ON");
                m.EnableKeyword("_ALPHABLEND_ON");
                m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            }
        }
    }
}
