/*
 * Resamples a DyeDocument's canvas into CPU buffers for two 1024×1024 atlases: a sphere atlas made
 * of six face tiles and a limb atlas. Each atlas gets colour, finish, normal and two two-channel
 * share layers, all mapped through DyeLayout's per-region conversions. The public constructor also
 * creates ten textures, subscribes to the document's Changed event, composes everything and
 * uploads once. Each later change refreshes the canvas-space share buffers for a padded rectangle,
 * then recomposes only the faces and limb regions that rectangle touches; those passes read the
 * refreshed shares, so RefreshShares must run first. Composing only writes arrays and sets dirty
 * flags, and nothing reaches the GPU until Upload runs. Normal tiles and the gap-texel remap are
 * cached in static fields shared by every composer, and the static ApplyTo and ClearFrom bind or
 * clear textures on a body's renderers.
 */
using System;
using UnityEngine;

namespace ALLATRO.Game.Dye
{
    /// <summary>
    /// Composes a <see cref="DyeDocument"/> into the body's dye textures:
    /// the sphere (six cube-sphere faces) and the limbs, each with colour,
    /// finish, normal, translucency and glow/pearl layers. Edits re-compose
    /// only the changed canvas rectangle; <see cref="Upload"/> pushes the
    /// dirty textures to the GPU.
    /// </summary>
    public sealed class DyeComposer : IDisposable
    {
        /// <summary>
        /// Edge length in texels of the canvas, both atlases and every texture; each buffer below
        /// holds Size*Size entries, indexed y*Size+x.
        /// </summary>
        private const int Size = 1024;
        // Neighbourhood, in texels, searched for a zoned texel when a gap texel
        // borrows its shares.
        private const int IdBleed = 3;

        public readonly DyeDocument Document;
        private readonly bool _mipmaps;
        private bool _sphereDirty;
        private bool _limbsDirty;

        /// <summary>
        /// Static cache of the last remap table built by IdSource, with the zone map it was built
        /// for. It is shared by all composers and keyed only by reference.
        /// </summary>
        private static int[] _idSource;
        private static DyeZoneMap _idSourceFor;

        /// <summary>
        /// All ten textures stay null on a composer made by ComposeOffline, and Dispose sets them
        /// back to null.
        /// </summary>
        public Texture2D SphereTexture { get; private set; }
        public Texture2D LimbTexture { get; private set; }
        public Texture2D SphereFinishTexture { get; private set; }
        public Texture2D LimbFinishTexture { get; private set; }
        public Texture2D SphereNormalTexture { get; private set; }
        public Texture2D LimbNormalTexture { get; private set; }
        public Texture2D SphereTranslucencyTexture { get; private set; }
        public Texture2D LimbTranslucencyTexture { get; private set; }
        public Texture2D SphereGlowPearlTexture { get; private set; }
        public Texture2D LimbGlowPearlTexture { get; private set; }

        /// <summary>
        /// CPU copies of the atlas layers. Composition writes here, and Upload copies whole arrays
        /// into the matching textures.
        /// </summary>
        private readonly Color32[] _sphere = new Color32[Size * Size];
        private readonly Color32[] _limbs = new Color32[Size * Size];
        private readonly Color32[] _sphereFinish = new Color32[Size * Size];
        private readonly Color32[] _limbsFinish = new Color32[Size * Size];
        private readonly Color32[] _sphereNormal = new Color32[Size * Size];
        private readonly Color32[] _limbsNormal = new Color32[Size * Size];
        /// <summary>
        /// Two bytes per texel, matching the two 8-bit channels of RG16. See buffers hold see in
        /// the first byte and jelly in the second. Shine buffers hold glow then pearl. The _canvas*
        /// pair is in canvas space and is sampled by the compose passes.
        /// </summary>
        private readonly byte[] _sphereSee = new byte[Size * Size * 2];
        private readonly byte[] _limbsSee = new byte[Size * Size * 2];
        private readonly byte[] _canvasSee = new byte[Size * Size * 2];
        private readonly byte[] _sphereShine = new byte[Size * Size * 2];
        private readonly byte[] _limbsShine = new byte[Size * Size * 2];
        private readonly byte[] _canvasShine = new byte[Size * Size * 2];

        // Per finish tier and region: the normal tile resampled to that
        // region's texel density.
        private readonly Color32[][] _regionTiles = new Color32[10 * DyeLayout.Regions.Length][];
        /// <summary>
        /// Tile edge length p for each slot, valid only where _regionTiles holds a tile.
        /// </summary>
        private readonly int[] _regionPeriods = new int[10 * DyeLayout.Regions.Length];
        /// <summary>
        /// Marks a slot as tried, so a tier whose tile is missing is looked up only once and then
        /// stays flat.
        /// </summary>
        private readonly bool[] _regionTileBuilt = new bool[10 * DyeLayout.Regions.Length];

        /// <summary>
        /// Tangent-space up vector (0,0,1) encoded as (v+1)/2 per channel; ResampleNormalTile's
        /// zero-length fallback encodes to the same colour.
        /// </summary>
        private static readonly Color32 FlatNormal = new Color32(128, 128, 255, 255);

        // Source normal tiles, loaded once and shared by every composer.
        private static readonly System.Collections.Generic.Dictionary<string,
            (Color32[] px, int size)> SourceTiles =
            new System.Collections.Generic.Dictionary<string, (Color32[], int)>();

        /// <summary>
        /// Property ids are resolved once and reused by every ApplyTo call.
        /// </summary>
        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        private static readonly int MetallicGlossMapId = Shader.PropertyToID("_MetallicGlossMap");
        private static readonly int SmoothnessId = Shader.PropertyToID("_Smoothness");
        private static readonly int BumpMapId = Shader.PropertyToID("_BumpMap");
        private static readonly int FinishMapId = Shader.PropertyToID("_FinishMap");
        private static readonly int GlowPearlMapId = Shader.PropertyToID("_GlowPearlMap");

        /// <summary>
        /// Textures are created before ComposeAll, and Upload(true) then fills them and builds
        /// mipmaps when mipmaps is true.
        /// </summary>
        public DyeComposer(DyeDocument document, bool mipmaps)
        {
            Document = document ?? throw new ArgumentNullException(nameof(document));
            _mipmaps = mipmaps;
            // The colour atlases are created with linear set to false (sRGB). Finish, normal and
            // share data are created linear, so their bytes reach the shader unchanged.
            SphereTexture = CreateTexture("DyeSphere", TextureFormat.RGBA32, mipmaps, false);
            LimbTexture = CreateTexture("DyeLimbs", TextureFormat.RGBA32, mipmaps, false);
            SphereFinishTexture = CreateTexture("DyeSphereFinish", TextureFormat.RGBA32, mipmaps, true);
            LimbFinishTexture = CreateTexture("DyeLimbsFinish", TextureFormat.RGBA32, mipmaps, true);
            SphereNormalTexture = CreateTexture("DyeSphereNormal", TextureFormat.RGBA32, mipmaps, true);
            LimbNormalTexture = CreateTexture("DyeLimbsNormal", TextureFormat.RGBA32, mipmaps, true);
            // RG16 is two 8-bit channels, which is why the share buffers hold two bytes per texel
            // and go through SetPixelData instead of SetPixels32.
            SphereTranslucencyTexture = CreateTexture("DyeSphereTranslucency", TextureFormat.RG16, mipmaps, true);
            LimbTranslucencyTexture = CreateTexture("DyeLimbsTranslucency", TextureFormat.RG16, mipmaps, true);
            SphereGlowPearlTexture = CreateTexture("DyeSphereGlowPearl", TextureFormat.RG16, mipmaps, true);
            LimbGlowPearlTexture = CreateTexture("DyeLimbsGlowPearl", TextureFormat.RG16, mipmaps, true);
            // Subscribing before the first compose means any later document change reaches
            // OnChanged. Dispose removes this handler.
            Document.Changed += OnChanged;
            ComposeAll();
            Upload(true);
        }

        /// <summary>Compose the document into CPU buffers only: no textures,
        /// no change subscription.</summary>
        public static DyeComposer ComposeOffline(DyeDocument document)
            => new DyeComposer(document);

        /// <summary>
        /// Offline composition creates no textures and does not subscribe. Results are reached only
        /// through Buffers, and _mipmaps is false.
        /// </summary>
        private DyeComposer(DyeDocument document)
        {
            Document = document ?? throw new ArgumentNullException(nameof(document));
            _mipmaps = false;
            ComposeAll();
        }

        private static Texture2D CreateTexture(string name, TextureFormat format,
            bool mipmaps, bool linear)
        {
            // Clamp wrapping stops bilinear filtering at an atlas edge from pulling texels in from
            // the opposite side.
            return new Texture2D(Size, Size, format, mipmaps, linear)
            {
                name = name,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
        }

        /// <summary>Load every finish's normal tile ahead of the first compose.</summary>
        public static void WarmTiles()
        {
            // Tiers 0–9 are the same range NormalTexel clamps ids into. Tiers without a tile name
            // are skipped. A failed load is cached too, so its warning is not logged again on the
            // first compose.
            for (int tier = 0; tier < 10; tier++)
            {
                string tile = DyeFinishes.NormalTile((DyeFinish)tier);
                if (tile != null)
                    SourceTile(tile, out _, out _);
            }
        }

        /// <summary>
        /// Hands out the live arrays themselves, not copies, so callers see every later compose and
        /// must not resize them.
        /// </summary>
        internal void Buffers(out Color32[] sphere, out Color32[] limbs,
            out Color32[] sphereFinish, out Color32[] limbsFinish,
            out Color32[] sphereNormal, out Color32[] limbsNormal,
            out byte[] sphereSee, out byte[] limbsSee,
            out byte[] sphereShine, out byte[] limbsShine)
        {
            sphere = _sphere;
            limbs = _limbs;
            sphereFinish = _sphereFinish;
            limbsFinish = _limbsFinish;
            sphereNormal = _sphereNormal;
            limbsNormal = _limbsNormal;
            sphereSee = _sphereSee;
            limbsSee = _limbsSee;
            sphereShine = _sphereShine;
            limbsShine = _limbsShine;
        }

        public void Dispose()
        {
            // Unsubscribing first stops document edits from recomposing into buffers whose
            // textures are being destroyed.
            Document.Changed -= OnChanged;
            DestroyTexture(SphereTexture);
            DestroyTexture(LimbTexture);
            DestroyTexture(SphereFinishTexture);
            DestroyTexture(LimbFinishTexture);
            DestroyTexture(SphereNormalTexture);
            DestroyTexture(LimbNormalTexture);
            DestroyTexture(SphereTranslucencyTexture);
            DestroyTexture(LimbTranslucencyTexture);
            DestroyTexture(SphereGlowPearlTexture);
            DestroyTexture(LimbGlowPearlTexture);
            SphereTexture = null;
            LimbTexture = null;
            SphereFinishTexture = null;
            LimbFinishTexture = null;
            SphereNormalTexture = null;
            LimbNormalTexture = null;
            SphereTranslucencyTexture = null;
            LimbTranslucencyTexture = null;
            SphereGlowPearlTexture = null;
            LimbGlowPearlTexture = null;
        }

        private static void DestroyTexture(Texture2D texture)
        {
            // Object.Destroy is deferred to the end of the frame. The null check covers an offline
            // composer and a second Dispose.
            if (texture != null)
                UnityEngine.Object.Destroy(texture);
        }

        private void OnChanged(RectInt canvasRect)
        {
            // A change covering at least the full canvas in both directions is treated as a full
            // rebuild, which also resets unmapped limb texels to the base zone.
            if (canvasRect.width >= Size && canvasRect.height >= Size)
            {
                ComposeAll();
                return;
            }

            // Gap texels borrow shares from up to IdBleed texels away, and the
            // bilinear taps reach one more.
            const int pad = IdBleed + 1;
            // Shares must be refreshed before the region loop, because ComposeFace and ComposeLimb
            // sample _canvasSee and _canvasShine.
            RefreshShares(new RectInt(canvasRect.xMin - pad, canvasRect.yMin - pad,
                canvasRect.width + 2 * pad, canvasRect.height + 2 * pad));

            // Each region's canvas cell is clipped to the change. Regions the change misses do no
            // work. The unpadded rectangle is passed, and each compose adds its own texel margin.
            for (int region = 0; region < DyeLayout.Regions.Length; region++)
            {
                RectInt hit = Intersect(DyeLayout.CanvasPixels(region), canvasRect);
                if (hit.width <= 0 || hit.height <= 0)
                    continue;
                // Sphere regions use the region index as the face index, and the face indices 0–5
                // used by ComposeAll are read as regions in the same way.
                if (DyeLayout.Regions[region].Part == DyePart.Sphere)
                    ComposeFace(region, hit);
                else
                    ComposeLimb(region, hit);
            }
        }

        /// <summary>Push the dirty buffers to their textures; mipmaps are
        /// rebuilt only when asked for and the composer was built with them.</summary>
        public void Upload(bool mipmaps)
        {
            // The constructor is the only caller shown that passes true. A composer built without
            // mipmaps never builds them, whatever is passed here.
            bool buildMips = mipmaps && _mipmaps;
            // The sphere and limb groups upload independently, so an edit that touches only one
            // part uploads just its five textures.
            if (_sphereDirty)
            {
                SphereTexture.SetPixels32(_sphere);
                // Passing false for the second Apply argument keeps the CPU copy readable, which
                // later SetPixels32 and SetPixelData calls on the same texture need.
                SphereTexture.Apply(buildMips, false);
                SphereFinishTexture.SetPixels32(_sphereFinish);
                SphereFinishTexture.Apply(buildMips, false);
                SphereNormalTexture.SetPixels32(_sphereNormal);
                SphereNormalTexture.Apply(buildMips, false);
                // Mip level 0 at offset 0; the byte array's length, Size*Size*2, matches one RG16
                // level exactly.
                SphereTranslucencyTexture.SetPixelData(_sphereSee, 0, 0);
                SphereTranslucencyTexture.Apply(buildMips, false);
                SphereGlowPearlTexture.SetPixelData(_sphereShine, 0, 0);
                SphereGlowPearlTexture.Apply(buildMips, false);
                _sphereDirty = false;
            }
            if (_limbsDirty)
            {
                LimbTexture.SetPixels32(_limbs);
                LimbTexture.Apply(buildMips, false);
                LimbFinishTexture.SetPixels32(_limbsFinish);
                LimbFinishTexture.Apply(buildMips, false);
                LimbNormalTexture.SetPixels32(_limbsNormal);
                LimbNormalTexture.Apply(buildMips, false);
                LimbTranslucencyTexture.SetPixelData(_limbsSee, 0, 0);
                LimbTranslucencyTexture.Apply(buildMips, false);
                LimbGlowPearlTexture.SetPixelData(_limbsShine, 0, 0);
                LimbGlowPearlTexture.Apply(buildMips, false);
                _limbsDirty = false;
            }
        }

        /// <summary>
        /// True after any compose until the next Upload. Callers can poll it to upload once per
        /// frame rather than once per edit.
        /// </summary>
        public bool NeedsUpload => _sphereDirty || _limbsDirty;

        public void ComposeAll()
        {
            // The whole canvas's shares are rebuilt first, because every face and limb pass below
            // samples them.
            RefreshShares(new RectInt(0, 0, Size, Size));

            // Faces cover the sphere atlas tile by tile, so the sphere needs no clearing first.
            // Texels outside all six tiles are left as they are.
            for (int face = 0; face < 6; face++)
                ComposeFace(face, DyeLayout.CanvasPixels(face));

            // Limb texels outside every region keep the base zone's look.
            Color32 baseColor = Document.ZoneColors[1];
            // Zone 1's finish also stands in for unzoned texels in RefreshShares.
            byte baseTier = Document.ZoneFinish[1];
            Color32 baseFinish = DyeFinishes.Value(baseTier);
            Shares(baseTier, out byte see, out byte jelly, out byte glow, out byte pearl);
            // Limb texels not covered by any region's source rectangle keep these base values,
            // while ComposeLimb overwrites the covered ones below.
            for (int i = 0; i < _limbs.Length; i++)
            {
                _limbs[i] = baseColor;
                _limbsFinish[i] = baseFinish;
                _limbsNormal[i] = FlatNormal;
                _limbsSee[2 * i] = see;
                _limbsSee[2 * i + 1] = jelly;
                _limbsShine[2 * i] = glow;
                _limbsShine[2 * i + 1] = pearl;
            }

            // Limb regions start at index 6, after the six sphere faces.
            for (int region = 6; region < DyeLayout.Regions.Length; region++)
                ComposeLimb(region, DyeLayout.CanvasPixels(region));
        }

        private static void Shares(byte tier, out byte see, out byte jelly,
            out byte glow, out byte pearl)
        {
            // Each share is all or nothing per tier: 255 or 0. Partial values come only from the
            // zone-weight and brush blends in RefreshShares and from bilinear sampling.
            see = DyeFinishes.IsTranslucent(tier) ? (byte)255 : (byte)0;
            // Tiers 7, 8 and 9 each set one channel (jelly, glow and pearl). Every other tier
            // leaves those three at 0.
            jelly = tier == 7 ? (byte)255 : (byte)0;
            glow = tier == 8 ? (byte)255 : (byte)0;
            pearl = tier == 9 ? (byte)255 : (byte)0;
        }

        private void RefreshShares(RectInt rect)
        {
            // The rectangle is clipped to the canvas, so OnChanged's padding can extend past the
            // edges without bounds errors.
            int xMin = Mathf.Max(0, rect.xMin);
            int xMax = Mathf.Min(Size, rect.xMax);
            int yMin = Mathf.Max(0, rect.yMin);
            int yMax = Mathf.Min(Size, rect.yMax);
            DyeZoneMap zones = Document.Zones;
            byte[] zoneFinish = Document.ZoneFinish;
            Color32[] brush = Document.Brush;
            byte[] brushFinish = Document.BrushFinish;

            for (int y = yMin; y < yMax; y++)
            {
                for (int x = xMin; x < xMax; x++)
                {
                    // ZoneA, ZoneB, WeightA, Brush and BrushFinish are read at this same canvas
                    // index, so all must be Size*Size arrays.
                    int index = y * Size + x;
                    int zoneA = zones.ZoneA[index];
                    int zoneB = zones.ZoneB[index];
                    int weightA = zones.WeightA[index];

                    // A texel whose zone A is 0 takes zone 1's finish, the same base zone
                    // ComposeAll uses for empty limb texels.
                    Shares(zoneFinish[zoneA == 0 ? 1 : zoneA],
                        out byte seeA, out byte jellyA, out byte glowA, out byte pearlA);
                    int see = seeA, jelly = jellyA, glow = glowA, pearl = pearlA;

                    // Zones are blended only when both are set and A has less than full weight.
                    // Mix gives weight weightA to A and 255 − weightA to B.
                    if (zoneA != 0 && zoneB != 0 && weightA < 255)
                    {
                        Shares(zoneFinish[zoneB],
                            out byte seeB, out byte jellyB, out byte glowB, out byte pearlB);
                        see = Mix(seeA, seeB, weightA);
                        jelly = Mix(jellyA, jellyB, weightA);
                        glow = Mix(glowA, glowB, weightA);
                        pearl = Mix(pearlA, pearlB, weightA);
                    }

                    // The brush layers over the zone result with its alpha as weight. Example:
                    // zone A tier 8 at weight 200 over tier 0 gives glow 200, and a tier 9 brush
                    // at alpha 64 then gives pearl 64 and glow Mix(0,200,64) = 150.
                    int brushAlpha = brush[index].a;
                    if (brushAlpha > 0)
                    {
                        Shares(brushFinish[index],
                            out byte seeP, out byte jellyP, out byte glowP, out byte pearlP);
                        see = Mix(seeP, see, brushAlpha);
                        jelly = Mix(jellyP, jelly, brushAlpha);
                        glow = Mix(glowP, glow, brushAlpha);
                        pearl = Mix(pearlP, pearl, brushAlpha);
                    }

                    // These canvas-space values are only read later by SampleShares. The atlas
                    // buffers change only when a compose pass runs.
                    _canvasSee[2 * index] = (byte)see;
                    _canvasSee[2 * index + 1] = (byte)jelly;
                    _canvasShine[2 * index] = (byte)glow;
                    _canvasShine[2 * index + 1] = (byte)pearl;
                }
            }
        }

        /// <summary>
        /// Rounded integer blend in 0–255. Example: Mix(255,0,128) = (32640+127)/255 = 128. A
        /// weight of 255 returns a and a weight of 0 returns b exactly, since the +127 never
        /// reaches another multiple of 255.
        /// </summary>
        private static int Mix(int a, int b, int w)
            => (a * w + b * (255 - w) + 127) / 255;

        private static void SampleShares(byte[] source, float px, float py,
            int[] remap, byte[] destination, int index)
        {
            // Both channels share one set of taps and weights, so they stay consistent with each
            // other.
            BilinearTaps(px, py, out int i00, out int i10, out int i01, out int i11,
                out float w00, out float w10, out float w01, out float w11);
            // The remap is applied after tap selection, so each of the four taps is replaced on
            // its own by its zoned neighbour from IdSource. Faces pass null and read taps
            // directly.
            if (remap != null)
            {
                i00 = remap[i00];
                i10 = remap[i10];
                i01 = remap[i01];
                i11 = remap[i11];
            }
            // The weights sum to 1 and each source byte is at most 255, so the rounded sum stays
            // within a byte.
            destination[2 * index] = (byte)Mathf.RoundToInt(
                source[2 * i00] * w00 + source[2 * i10] * w10 +
                source[2 * i01] * w01 + source[2 * i11] * w11);
            destination[2 * index + 1] = (byte)Mathf.RoundToInt(
                source[2 * i00 + 1] * w00 + source[2 * i10 + 1] * w10 +
                source[2 * i01 + 1] * w01 + source[2 * i11 + 1] * w11);
        }

        private static bool SourceTile(string name, out Color32[] px, out int size)
        {
            // A cached null entry returns false without reloading, so a missing, non-square or
            // unreadable tile warns once until DropTileCache.
            if (SourceTiles.TryGetValue(name, out var cached))
            {
                px = cached.px;
                size = cached.size;
                return px != null;
            }

            px = null;
            size = 0;
            // Loaded through Resources, so the tile has to be in a Resources folder under this
            // path.
            var texture = Resources.Load<Texture2D>("Workshop/finish_normals/" + name);
            if (texture == null)
            {
                Debug.LogWarning("[Dye] finish normal tile missing: Resources/Workshop/finish_normals/"
                    + name + ".png — run ALLATRO/Setup/Build Finish Normal Tiles; the tier composes flat");
            }
            else if (texture.width != texture.height)
            {
                Debug.LogWarning("[Dye] finish normal tile " + name + " is not square ("
                    + texture.width + "×" + texture.height + "); the tier composes flat");
            }
            else
            {
                // GetPixels32 throws a UnityException when the texture's CPU copy is not readable.
                // That failure is cached as null, the same as a missing tile.
                try
                {
                    px = texture.GetPixels32();
                    size = texture.width;
                }
                catch (UnityException e)
                {
                    Debug.LogWarning("[Dye] finish normal tile " + name + " not readable: " + e.Message);
                    px = null;
                }
            }

            // Every outcome is cached, whether success or failure, so repeat lookups never hit
            // Resources again.
            SourceTiles[name] = (px, size);
            return px != null;
        }

        public static void DropTileCache()
        {
            // Only the source cache is cleared. Tiles a composer has already resampled stay in its
            // _regionTiles, and the static IdSource cache is untouched.
            SourceTiles.Clear();
        }

        private Color32 NormalTexel(byte id, int region, int x, int y)
        {
            // Finish ids pick the tier; out-of-range ids are clamped to 0–9 instead of indexing
            // past the slot table.
            int tier = Mathf.Clamp(id, 0, 9);
            // Slots are grouped by tier, then by region, matching the 10 * Regions.Length array
            // sizes.
            int slot = tier * DyeLayout.Regions.Length + region;
            if (!_regionTileBuilt[slot])
            {
                // The slot is marked built before loading, so a tier with no tile or a failed load
                // is not retried and composes flat.
                _regionTileBuilt[slot] = true;
                string tile = DyeFinishes.NormalTile((DyeFinish)tier);
                if (tile != null && SourceTile(tile, out Color32[] source, out int sourceSize))
                {
                    // Period in atlas texels for one tile repeat, clamped to 4–Size. Example: if a
                    // region held 200 texels per metre and a tile covered 0.1 metres, p would be
                    // 20.
                    int period = Mathf.Clamp(
                        Mathf.RoundToInt(DyeLayout.AtlasTexelsPerMetre(region) * DyeFinishes.TileWorldMetres), 4, Size);
                    _regionTiles[slot] = ResampleNormalTile(source, sourceSize, period);
                    _regionPeriods[slot] = period;
                }
            }

            Color32[] tilePixels = _regionTiles[slot];
            if (tilePixels == null)
                return FlatNormal;
            int p = _regionPeriods[slot];
            // Tiling follows the atlas texel position rather than the canvas position. With p =
            // 20, texel (45,7) reads tile entry 7*20 + 5. Both x and y are non-negative, so %
            // never goes negative.
            return tilePixels[(y % p) * p + (x % p)];
        }

        /// <summary>Resample an n×n tangent-space normal tile to p×p: a box
        /// filter when shrinking, wrapped bilinear when enlarging, each result
        /// renormalised.</summary>
        private static Color32[] ResampleNormalTile(Color32[] src, int n, int p)
        {
            var result = new Color32[p * p];
            for (int y = 0; y < p; y++)
            {
                for (int x = 0; x < p; x++)
                {
                    float nx = 0f, ny = 0f, nz = 0f;

                    // Shrinking path: each output texel sums a box of source texels. Example
                    // n=256, p=100: x=0 covers source 0–1 and x=1 covers 2–4. Max keeps every box
                    // at least one texel wide, and the sum needs no division because the vector is
                    // renormalised below.
                    if (p < n)
                    {
                        int x0 = x * n / p;
                        int x1 = Mathf.Max(x0 + 1, (x + 1) * n / p);
                        int y0 = y * n / p;
                        int y1 = Mathf.Max(y0 + 1, (y + 1) * n / p);
                        for (int sy = y0; sy < y1; sy++)
                        {
                            for (int sx = x0; sx < x1; sx++)
                            {
                                Color32 c = src[(sy % n) * n + (sx % n)];
                                // Decodes each byte to [-1,1]: 255 gives 1, 0 gives −1.
                                nx += c.r / 127.5f - 1f;
                                ny += c.g / 127.5f - 1f;
                                nz += c.b / 127.5f - 1f;
                            }
                        }
                    }
                    else
                    {
                        // Enlarging or equal sizes go through this path. Texel centres are mapped
                        // so that p == n gives tx = ty = 0, an exact copy. Example n=64, p=128,
                        // x=0: fx=−0.25, so bx=−1 wraps to texel 63 with weight 0.25 and texel 0
                        // gets 0.75.
                        float fx = (x + 0.5f) * n / p - 0.5f;
                        float fy = (y + 0.5f) * n / p - 0.5f;
                        int bx = Mathf.FloorToInt(fx);
                        int by = Mathf.FloorToInt(fy);
                        float tx = fx - bx;
                        float ty = fy - by;
                        for (int tap = 0; tap < 4; tap++)
                        {
                            // Adding n before the second % wraps negative indices, so the tile
                            // repeats seamlessly across its edges.
                            int sx = ((bx + (tap & 1)) % n + n) % n;
                            int sy = ((by + (tap >> 1)) % n + n) % n;
                            float weight = ((tap & 1) == 0 ? 1f - tx : tx)
                                         * ((tap >> 1) == 0 ? 1f - ty : ty);
                            Color32 c = src[sy * n + sx];
                            nx += (c.r / 127.5f - 1f) * weight;
                            ny += (c.g / 127.5f - 1f) * weight;
                            nz += (c.b / 127.5f - 1f) * weight;
                        }
                    }

                    float length = Mathf.Sqrt(nx * nx + ny * ny + nz * nz);
                    // Opposing normals can cancel to a near-zero vector; those fall back to
                    // straight up, which encodes to FlatNormal.
                    if (length < 1e-05f)
                    {
                        nx = 0f;
                        ny = 0f;
                        nz = 1f;
                    }
                    else
                    {
                        nx /= length;
                        ny /= length;
                        nz /= length;
                    }

                    // Re-encodes with (v+1)/2 × 255, clamped so rounding cannot leave the byte
                    // range.
                    result[y * p + x] = new Color32(
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(nx * 0.5f + 0.5f) * 255f),
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(ny * 0.5f + 0.5f) * 255f),
                        (byte)Mathf.RoundToInt(Mathf.Clamp01(nz * 0.5f + 0.5f) * 255f),
                        255);
                }
            }
            return result;
        }

        /// <summary>The face's tile of the sphere texture: a 3×2 grid.</summary>
        private static RectInt FaceTile(int face)
        {
            // Faces 0–2 fill the bottom row and 3–5 the top. Integer division splits 1024 into
            // column widths 341, 341 and 342 with no gaps, for example face 1 spans x 341–682.
            int column = face % 3;
            int row = face / 3;
            int xMin = column * Size / 3;
            int xMax = (column + 1) * Size / 3;
            int yMin = row * Size / 2;
            int yMax = (row + 1) * Size / 2;
            return new RectInt(xMin, yMin, xMax - xMin, yMax - yMin);
        }

        private void ComposeFace(int face, RectInt canvasRect)
        {
            // FaceCell is this face's rectangle in the canvas as fractions of Size. FaceRect is
            // where the face sits in the sphere atlas, and FaceTile bounds what this pass may
            // write.
            Rect cell = DyeLayout.FaceCell(face);
            float cellX = cell.x * Size;
            float cellY = cell.y * Size;
            float cellW = cell.width * Size;
            float cellH = cell.height * Size;
            Rect faceRect = CubeSphere.FaceRect(face);
            RectInt tile = FaceTile(face);

            // The changed canvas rectangle in the face's [-1, 1] coordinates.
            float u0 = (canvasRect.xMin - cellX) / cellW * 2f - 1f;
            float u1 = (canvasRect.xMax - cellX) / cellW * 2f - 1f;
            float v0 = (canvasRect.yMin - cellY) / cellH * 2f - 1f;
            float v1 = (canvasRect.yMax - cellY) / cellH * 2f - 1f;

            // The changed canvas rectangle is mapped through the face's u,v into the atlas and
            // widened by 2 texels, so bilinear neighbours of changed texels are rewritten too.
            int xMin = Mathf.FloorToInt((faceRect.x + faceRect.width * (u0 + 1f) * 0.5f) * Size) - 2;
            int xMax = Mathf.CeilToInt((faceRect.x + faceRect.width * (u1 + 1f) * 0.5f) * Size) + 2;
            int yMin = Mathf.FloorToInt((faceRect.y + faceRect.height * (v0 + 1f) * 0.5f) * Size) - 2;
            int yMax = Mathf.CeilToInt((faceRect.y + faceRect.height * (v1 + 1f) * 0.5f) * Size) + 2;

            // Near the cell's border, cover the tile out to its edge.
            float marginU = 3f / cellW;
            float marginV = 3f / cellH;
            // Texels between faceRect and the tile edge clamp to the face border below. When the
            // change comes within 3 canvas texels of the cell border, the pass reaches out to the
            // tile edge, so those outer texels repeat the new border values.
            if (u0 <= -1f + marginU) xMin = tile.xMin;
            if (u1 >= 1f - marginU) xMax = tile.xMax;
            if (v0 <= -1f + marginV) yMin = tile.yMin;
            if (v1 >= 1f - marginV) yMax = tile.yMax;

            // Clipping to the tile keeps one face from writing into a neighbour's tile; nothing
            // left means no work and no dirty flag.
            xMin = Mathf.Max(xMin, tile.xMin);
            xMax = Mathf.Min(xMax, tile.xMax);
            yMin = Mathf.Max(yMin, tile.yMin);
            yMax = Mathf.Min(yMax, tile.yMax);
            if (xMax <= xMin || yMax <= yMin)
                return;

            // Sample positions stay half a texel inside the cell, so a sample's centre never sits
            // outside the cell's outermost texel centres.
            float minX = cellX + 0.5f;
            float maxX = cellX + cellW - 0.5f;
            float minY = cellY + 0.5f;
            float maxY = cellY + cellH - 0.5f;
            Color32[] overlay = Document.Overlay;
            Color32[] finishOverlay = Document.FinishOverlay;
            byte[] finishIds = Document.FinishIds;

            for (int y = yMin; y < yMax; y++)
            {
                // Inverse mapping from atlas texel centre to face v; clamping to [-1,1] is what
                // extends the border into texels outside faceRect.
                float v = Mathf.Clamp(((y + 0.5f) / Size - faceRect.y) / faceRect.height * 2f - 1f, -1f, 1f);
                float canvasY = Mathf.Clamp(cellY + (v + 1f) * 0.5f * cellH, minY, maxY);
                // Finish ids are categorical, so they are read by truncating to the nearest canvas
                // texel rather than blended. The row offset is computed once per atlas row.
                int idRow = Mathf.Clamp((int)canvasY, 0, Size - 1) * Size;
                for (int x = xMin; x < xMax; x++)
                {
                    float u = Mathf.Clamp(((x + 0.5f) / Size - faceRect.x) / faceRect.width * 2f - 1f, -1f, 1f);
                    float canvasX = Mathf.Clamp(cellX + (u + 1f) * 0.5f * cellW, minX, maxX);
                    int index = y * Size + x;
                    // Colour and finish are bilinear in canvas space, giving smooth transitions
                    // across cell pixels.
                    _sphere[index] = Bilinear(overlay, canvasX, canvasY);
                    _sphereFinish[index] = BilinearFinish(finishOverlay, canvasX, canvasY);
                    // The id comes from canvas space, but NormalTexel tiles by atlas position x,y
                    // with this face's resampled tile.
                    _sphereNormal[index] = NormalTexel(
                        finishIds[idRow + Mathf.Clamp((int)canvasX, 0, Size - 1)], face, x, y);
                    // Faces read shares with no remap, so gap texels near a face edge blend in
                    // their own shares.
                    SampleShares(_canvasSee, canvasX, canvasY, null, _sphereSee, index);
                    SampleShares(_canvasShine, canvasX, canvasY, null, _sphereShine, index);
                }
            }
            // Set even when only part of a face changed, because Upload always sends the whole
            // sphere group.
            _sphereDirty = true;
        }

        private void ComposeLimb(int region, RectInt canvasRect)
        {
            // Source is this region's rectangle in the limb atlas, as fractions of Size; writes
            // never leave it.
            DyeRegion info = DyeLayout.Regions[region];
            RectInt cell = DyeLayout.CanvasPixels(region);
            // The changed rectangle's corners are taken into limb space. The bounds below then
            // widen it by one texel each way and clip it to Source and to the atlas.
            Vector2 lo = DyeLayout.CanvasToLimb(region, canvasRect.xMin, canvasRect.yMin);
            Vector2 hi = DyeLayout.CanvasToLimb(region, canvasRect.xMax, canvasRect.yMax);

            int xMin = Mathf.Max(Mathf.FloorToInt(info.Source.xMin * Size), Mathf.FloorToInt(lo.x * Size) - 1);
            int xMax = Mathf.Min(Mathf.CeilToInt(info.Source.xMax * Size), Mathf.CeilToInt(hi.x * Size) + 1);
            int yMin = Mathf.Max(Mathf.FloorToInt(info.Source.yMin * Size), Mathf.FloorToInt(lo.y * Size) - 1);
            int yMax = Mathf.Min(Mathf.CeilToInt(info.Source.yMax * Size), Mathf.CeilToInt(hi.y * Size) + 1);
            xMin = Mathf.Clamp(xMin, 0, Size);
            xMax = Mathf.Clamp(xMax, 0, Size);
            yMin = Mathf.Clamp(yMin, 0, Size);
            yMax = Mathf.Clamp(yMax, 0, Size);
            if (xMax <= xMin || yMax <= yMin)
                return;

            // Limb samples are clamped half a texel inside the region's canvas cell, the same
            // margin faces use.
            float minX = cell.xMin + 0.5f;
            float maxX = cell.xMax - 0.5f;
            float minY = cell.yMin + 0.5f;
            float maxY = cell.yMax - 0.5f;
            Color32[] overlay = Document.Overlay;
            Color32[] finishOverlay = Document.FinishOverlay;
            byte[] finishIds = Document.FinishIds;
            // Gap canvas texels get their shares from the nearest zoned texel, so limb texels next
            // to a gap carry the zone's look instead of blending it out.
            int[] idSource = IdSource(Document.Zones);

            for (int y = yMin; y < yMax; y++)
            {
                for (int x = xMin; x < xMax; x++)
                {
                    // Each limb texel centre is mapped back to the canvas through the region's own
                    // transform, so the pass is an inverse lookup with no holes.
                    Vector2 canvas = DyeLayout.LimbToCanvas(region,
                        new Vector2((x + 0.5f) / Size, (y + 0.5f) / Size));
                    float canvasX = Mathf.Clamp(canvas.x, minX, maxX);
                    float canvasY = Mathf.Clamp(canvas.y, minY, maxY);
                    int index = y * Size + x;
                    _limbs[index] = Bilinear(overlay, canvasX, canvasY);
                    _limbsFinish[index] = BilinearFinish(finishOverlay, canvasX, canvasY);
                    // Same nearest-texel id lookup as for faces, built from one clamped row and
                    // column; the normal then tiles in limb-atlas space for this region.
                    _limbsNormal[index] = NormalTexel(
                        finishIds[Mathf.Clamp((int)canvasY, 0, Size - 1) * Size + Mathf.Clamp((int)canvasX, 0, Size - 1)],
                        region, x, y);
                    // Share taps pass through the remap table, unlike the face pass.
                    SampleShares(_canvasSee, canvasX, canvasY, idSource, _limbsSee, index);
                    SampleShares(_canvasShine, canvasX, canvasY, idSource, _limbsShine, index);
                }
            }
            // Texels written by an earlier ComposeAll outside this pass's rectangle keep their
            // values.
            _limbsDirty = true;
        }

        /// <summary>For every canvas texel, the texel its shares are read from:
        /// itself when zoned, else the nearest zoned texel within
        /// <see cref="IdBleed"/>. Cached for the last zone map.</summary>
        private static int[] IdSource(DyeZoneMap zones)
        {
            // Reuse needs the very same zone map object; a different map object causes a full
            // rebuild over all Size*Size texels.
            if (_idSource != null && ReferenceEquals(_idSourceFor, zones))
                return _idSource;

            // Starts as the identity: zoned texels, and gap texels with no zoned neighbour in
            // range, read from themselves.
            var source = new int[Size * Size];
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    int index = y * Size + x;
                    source[index] = index;
                    if (zones.ZoneA[index] != 0)
                        continue;

                    // Searches a 7×7 window. The strict < keeps the first hit in scan order on
                    // ties. Example: a gap at (10,10) with zoned texels at (12,10), distance 4,
                    // and (9,9), distance 2, reads from (9,9).
                    int nearest = -1;
                    int nearestDistance = int.MaxValue;
                    for (int dy = -IdBleed; dy <= IdBleed; dy++)
                    {
                        int ny = y + dy;
                        if (ny < 0 || ny >= Size)
                            continue;
                        for (int dx = -IdBleed; dx <= IdBleed; dx++)
                        {
                            int nx = x + dx;
                            if (nx < 0 || nx >= Size)
                                continue;
                            int candidate = ny * Size + nx;
                            int distance = dx * dx + dy * dy;
                            if (zones.ZoneA[candidate] != 0 && distance < nearestDistance)
                            {
                                nearestDistance = distance;
                                nearest = candidate;
                            }
                        }
                    }
                    // With no zoned texel within IdBleed, the gap keeps its own index and so its
                    // own, zone-1-based, shares.
                    if (nearest >= 0)
                        source[index] = nearest;
                }
            }

            // Replacing the static cache here discards the previous map's table, so composers
            // working on different zone maps rebuild it in turn.
            _idSource = source;
            _idSourceFor = zones;
            return source;
        }

        private static void BilinearTaps(float px, float py,
            out int i00, out int i10, out int i01, out int i11,
            out float w00, out float w10, out float w01, out float w11)
        {
            // Texel centres sit at integer + 0.5. Example: px = 10.5 gives tx = 0, all weight on
            // texel 10, while px = 11.0 splits evenly between texels 10 and 11.
            float fx = px - 0.5f;
            float fy = py - 0.5f;
            int x0 = Mathf.FloorToInt(fx);
            int y0 = Mathf.FloorToInt(fy);
            float tx = fx - x0;
            float ty = fy - y0;
            // Taps are clamped after the fractions are taken. Near an edge, px = 0.2 gives x0 =
            // −1, and both taps land on texel 0, which clamps the sample to the edge.
            int x1 = Mathf.Clamp(x0 + 1, 0, Size - 1);
            int y1 = Mathf.Clamp(y0 + 1, 0, Size - 1);
            x0 = Mathf.Clamp(x0, 0, Size - 1);
            y0 = Mathf.Clamp(y0, 0, Size - 1);
            i00 = y0 * Size + x0;
            i10 = y0 * Size + x1;
            i01 = y1 * Size + x0;
            i11 = y1 * Size + x1;
            // The four weights always sum to 1.
            w00 = (1f - tx) * (1f - ty);
            w10 = tx * (1f - ty);
            w01 = (1f - tx) * ty;
            w11 = tx * ty;
        }

        private static Color32 Bilinear(Color32[] src, float px, float py)
        {
            BilinearTaps(px, py, out int i00, out int i10, out int i01, out int i11,
                out float w00, out float w10, out float w01, out float w11);
            Color32 c00 = src[i00];
            Color32 c10 = src[i10];
            Color32 c01 = src[i01];
            Color32 c11 = src[i11];
            // Alpha is forced to 255 whatever the overlay's alpha is, so the colour atlas is
            // always opaque.
            return new Color32(
                (byte)Mathf.RoundToInt(c00.r * w00 + c10.r * w10 + c01.r * w01 + c11.r * w11),
                (byte)Mathf.RoundToInt(c00.g * w00 + c10.g * w10 + c01.g * w01 + c11.g * w11),
                (byte)Mathf.RoundToInt(c00.b * w00 + c10.b * w10 + c01.b * w01 + c11.b * w11),
                255);
        }

        /// <summary>Bilinear sample of the finish overlay: metallic in r,
        /// smoothness in a; g and b are zero.</summary>
        private static Color32 BilinearFinish(Color32[] src, float px, float py)
        {
            BilinearTaps(px, py, out int i00, out int i10, out int i01, out int i11,
                out float w00, out float w10, out float w01, out float w11);
            Color32 c00 = src[i00];
            Color32 c10 = src[i10];
            Color32 c01 = src[i01];
            Color32 c11 = src[i11];
            // Only r and a are blended and g and b are written as 0, the layout the finish overlay
            // uses.
            return new Color32(
                (byte)Mathf.RoundToInt(c00.r * w00 + c10.r * w10 + c01.r * w01 + c11.r * w11),
                0,
                0,
                (byte)Mathf.RoundToInt(c00.a * w00 + c10.a * w10 + c01.a * w01 + c11.a * w11));
        }

        private static RectInt Intersect(RectInt a, RectInt b)
        {
            int xMin = Mathf.Max(a.xMin, b.xMin);
            int yMin = Mathf.Max(a.yMin, b.yMin);
            int xMax = Mathf.Min(a.xMax, b.xMax);
            int yMax = Mathf.Min(a.yMax, b.yMax);
            // The strict test means touching edges count as no overlap.
            if (xMax > xMin && yMax > yMin)
                return new RectInt(xMin, yMin, xMax - xMin, yMax - yMin);
            // An empty rectangle signals no overlap, and OnChanged skips a region on zero width or
            // height.
            return new RectInt(0, 0, 0, 0);
        }

        /// <summary>
        /// Bind the dye textures on a character body's "Body" (sphere) and
        /// "ARMS"/"LEGS" (limbs) renderers through their property blocks.
        /// A null colour texture leaves the renderer untouched; any other null
        /// texture is simply not bound.
        /// </summary>
        public static void ApplyTo(GameObject bodyRoot,
            Texture sphere, Texture limbs,
            Texture sphereFinish, Texture limbsFinish,
            Texture sphereNormal, Texture limbsNormal,
            Texture sphereTranslucency, Texture limbsTranslucency,
            Texture sphereGlowPearl, Texture limbsGlowPearl)
        {
            // A null root does nothing. Otherwise every renderer under it is visited, including
            // inactive ones.
            if (bodyRoot == null) return;
            var pmb = new MaterialPropertyBlock();
            foreach (var r in bodyRoot.GetComponentsInChildren<Renderer>(true))
            {
                bool isSphere = r.name == "Body";
                bool isLimbs = r.name == "ARMS" || r.name == "LEGS";
                // Renderers are chosen only by exact name; every other renderer is left alone.
                if (!isSphere && !isLimbs) continue;
                var t = isSphere ? sphere : limbs;
                var f = isSphere ? sphereFinish : limbsFinish;
                var n = isSphere ? sphereNormal : limbsNormal;
                var tr = isSphere ? sphereTranslucency : limbsTranslucency;
                var gp = isSphere ? sphereGlowPearl : limbsGlowPearl;
                // Without a colour texture the renderer's block is not read or written, so a
                // partial set never binds finish or normals alone.
                if (t == null) continue;
                // The renderer's existing block is read into the shared pmb first, so properties
                // set elsewhere are kept and only the ones below change.
                r.GetPropertyBlock(pmb);
                pmb.SetTexture(BaseMapId, t);
                if (f != null)
                {
                    pmb.SetTexture(MetallicGlossMapId, f);
                    // _Smoothness is set to 1 whenever a finish map is bound.
                    pmb.SetFloat(SmoothnessId, 1f);
                }
                if (n != null)
                    pmb.SetTexture(BumpMapId, n);
                if (tr != null)
                    pmb.SetTexture(FinishMapId, tr);
                if (gp != null)
                    pmb.SetTexture(GlowPearlMapId, gp);
                // Properties that were not bound are not removed, so an earlier call's textures
                // stay bound unless ClearFrom runs.
                r.SetPropertyBlock(pmb);
            }
        }

        /// <summary>
        /// Passes null glow/pearl textures, so any glow/pearl map already on the block stays bound.
        /// </summary>
        public static void ApplyTo(GameObject bodyRoot,
            Texture sphere, Texture limbs, Texture sphereFinish,
            Texture limbsFinish, Texture sphereNormal, Texture limbsNormal,
            Texture sphereTranslucency, Texture limbsTranslucency)
            => ApplyTo(bodyRoot, sphere, limbs, sphereFinish, limbsFinish,
                sphereNormal, limbsNormal,
                sphereTranslucency, limbsTranslucency, null, null);

        /// <summary>
        /// Binds only colour, finish and normal textures; the other properties are left as they
        /// were.
        /// </summary>
        public static void ApplyTo(GameObject bodyRoot,
            Texture sphere, Texture limbs, Texture sphereFinish,
            Texture limbsFinish, Texture sphereNormal, Texture limbsNormal)
            => ApplyTo(bodyRoot, sphere, limbs, sphereFinish, limbsFinish,
                sphereNormal, limbsNormal, null, null, null, null);

        /// <summary>
        /// Binds colour and finish textures only.
        /// </summary>
        public static void ApplyTo(GameObject bodyRoot,
            Texture sphere, Texture limbs, Texture sphereFinish,
            Texture limbsFinish)
            => ApplyTo(bodyRoot, sphere, limbs, sphereFinish, limbsFinish,
                null, null, null, null, null, null);

        /// <summary>The bare colour body: no finish, normal, translucency or
        /// glow/pearl textures.</summary>
        public static void ApplyTo(GameObject bodyRoot,
            Texture sphere, Texture limbs)
            => ApplyTo(bodyRoot, sphere, limbs, null, null, null, null,
                null, null, null, null);

        /// <summary>Apply the live composed textures.</summary>
        public void ApplyTo(GameObject bodyRoot)
            => ApplyTo(bodyRoot, SphereTexture, LimbTexture,
                SphereFinishTexture, LimbFinishTexture,
                SphereNormalTexture, LimbNormalTexture,
                SphereTranslucencyTexture, LimbTranslucencyTexture,
                SphereGlowPearlTexture, LimbGlowPearlTexture);

        /// <summary>Clear the dye from a character body: property block
        /// cleared on "Body"/"ARMS"/"LEGS" only. Every other renderer keeps
        /// its material.</summary>
        public static void ClearFrom(GameObject bodyRoot)
        {
            // Null roots are ignored, as in ApplyTo.
            if (bodyRoot == null) return;
            // SetPropertyBlock(null) drops the whole block on these three renderers, including
            // properties set by code other than ApplyTo.
            foreach (var r in bodyRoot.GetComponentsInChildren<Renderer>(true))
                if (r.name == "Body" || r.name == "ARMS" || r.name == "LEGS")
                    r.SetPropertyBlock(null);
        }
    }
}
