using System;
using System.Collections.Generic;
using System.IO;
using ALLATRO.Sim;
using UnityEngine;
using UnityEngine.UI;

namespace ALLATRO.Game
{
    /// <summary>Preview shots of the catalogue's map style packs, rendered from the real meshes
    /// (StylePreview) by one hidden camera into a <see cref="Width"/>x<see cref="Height"/> texture.
    ///
    /// Renders happen LAZILY, one per LateUpdate at most: <see cref="Get"/> queues a request, the
    /// queue is drained in LateUpdate, and each result is cached as a PNG under
    /// DATA/cache/skin_shots/ (named by the pack's content hash) before <see cref="Get"/> hands it
    /// out. A pack that cannot be loaded or rendered is remembered as failed and not retried.</summary>
    public static class SkinShots
    {
        /// <summary>The cache's format; part of every cache file's name.</summary>
        public const int ShotVersion = 3;
        private const float TopRoom = 0.22f;
        public const int Width = 512;
        public const int Height = 384;
        public static int Rendered { get; private set; }
        public static int LoadedFromCache { get; private set; }

        /// <summary>Forget every shot, failure and pending request on a fresh start.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Shots.Clear();
            ShotTextures.Clear();
            Failed.Clear();
            Wanted.Clear();
            _runner = null;
            _pruned = false;
            Rendered = LoadedFromCache = 0;
        }

        /// <summary>The active-boards strip: a horizontal band of the shot.</summary>
        public static readonly Rect StripBand = new Rect(0f, 0.10f, 1f, 0.24f);
        private static readonly Vector3 Origin = new Vector3(2000f, 0f, 2000f);
        private static readonly Card ShotCard = new Card(Suit.Spades, 7);

        private sealed class Runner : MonoBehaviour
        {
            [NonSerialized] private Camera _cam;
            [NonSerialized] private RenderTexture _rt;
            [NonSerialized] private StylePreview _preview;

            private void LateUpdate()
            {
                Pump();
            }

            /// <summary>Show that pack on the stage, render it, read it back, put the stage away.
            /// A failure is logged; the result is null when no texture was made.</summary>
            public Texture2D Render(string packId)
            {
                if (_cam == null)
                {
                    var go = new GameObject("SkinShotCamera");
                    go.transform.SetParent(transform, false);
                    _cam = go.AddComponent<Camera>();
                    _cam.enabled = false;                        // only ever renders by hand
                    _cam.nearClipPlane = 0.1f;
                    _cam.farClipPlane = 200f;
                    _cam.clearFlags = CameraClearFlags.SolidColor;
                    _cam.backgroundColor = new Color(0.09f, 0.10f, 0.13f);
                }
                if (_rt == null)
                {
                    _rt = new RenderTexture(Width, Height, 24, RenderTextureFormat.ARGB32)
                    {
                        name = "skin_shot",
                        antiAliasing = 4
                    };
                }
                _preview ??= new StylePreview(MakeBody, Origin) { Still = true };
                Texture2D tex = null;
                try
                {
                    _preview.Show(packId, ShotCard);
                    _preview.PlaceCamera(_cam, TopRoom);
                    _cam.targetTexture = _rt;
                    _cam.Render();
                    _cam.targetTexture = null;
                    var restore = RenderTexture.active;
                    RenderTexture.active = _rt;
                    tex = new Texture2D(Width, Height, TextureFormat.RGBA32, false)
                    {
                        name = "skin_shot_" + packId,
                        wrapMode = TextureWrapMode.Clamp
                    };
                    tex.ReadPixels(new Rect(0, 0, Width, Height), 0, 0, false);
                    tex.Apply(false, false);
                    RenderTexture.active = restore;
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[SkinShots] " + packId + ": " + e.Message);
                }
                finally
                {
                    _preview.Hide(_cam);
                }
                return tex;
            }

            private static GameObject MakeBody()
            {
                var library = VisualLibrary.LoadOrNull();
                var source = library != null ? library.GetBody(0) : null;
                if (source == null)
                {
                    return null;
                }
                var go = UnityEngine.Object.Instantiate(source);
                // settle every animator once, so the still does not catch a stray pose
                foreach (var anim in go.GetComponentsInChildren<Animator>())
                {
                    anim.Update(0f);
                }
                return go;
            }

            private void OnDestroy()
            {
                if (_rt != null)
                {
                    _rt.Release();
                    UnityEngine.Object.Destroy(_rt);
                }
            }
        }

        private static readonly Dictionary<string, Texture2D> Shots = new Dictionary<string, Texture2D>();
        private static readonly HashSet<Texture> ShotTextures = new HashSet<Texture>();
        private static readonly HashSet<string> Failed = new HashSet<string>();
        private static readonly List<string> Wanted = new List<string>();
        private static Runner _runner;
        private static bool _pruned;

        /// <summary>The pack's shot, or null - the render is queued unless it already failed.</summary>
        public static Texture Get(string packId)
        {
            if (string.IsNullOrEmpty(packId))
            {
                return null;
            }
            if (Shots.TryGetValue(packId, out var cached) && cached != null)
            {
                return cached;
            }
            if (!Failed.Contains(packId) && !Wanted.Contains(packId))
            {
                Wanted.Add(packId);
                EnsureRunner();
            }
            return null;
        }

        /// <summary>The shot if ready, else the pack's first floor texture, else null.</summary>
        public static Texture Thumb(string packId)
        {
            var shot = Get(packId);
            if (shot != null)
            {
                return shot;
            }
            var pack = string.IsNullOrEmpty(packId) ? null : MapStyles.Load(packId);
            return pack != null && pack.Floors.Length > 0 ? pack.Floor(0) : null;
        }

        /// <summary>True for a texture <see cref="Get"/> handed out.</summary>
        public static bool IsShot(Texture t) => t != null && ShotTextures.Contains(t);

        /// <summary>Set <paramref name="raw"/>'s uvRect. A texture that is not a shot gets the full
        /// UVs. A shot gets <see cref="StripBand"/> when <paramref name="strip"/>, else the whole
        /// shot, cropped centred to the slot's own aspect so it never stretches.</summary>
        public static void Fit(RawImage raw, bool strip)
        {
            if (raw == null)
            {
                return;
            }
            var tex = raw.texture;
            if (!IsShot(tex))
            {
                // not a shot: full UVs, reset because the value persists on the slot
                if (raw.uvRect != new Rect(0f, 0f, 1f, 1f))
                {
                    raw.uvRect = new Rect(0f, 0f, 1f, 1f);
                }
                return;
            }
            var pick = strip ? StripBand : new Rect(0f, 0f, 1f, 1f);
            var size = raw.rectTransform.rect.size;
            if (size.x >= 1f && size.y >= 1f)
            {
                float shotAspect = (tex.width * pick.width) / (tex.height * pick.height);
                float slotAspect = size.x / size.y;
                if (slotAspect > shotAspect)                     // letterbox: crop V, centred
                {
                    float h = pick.height * shotAspect / slotAspect;
                    pick.y += (pick.height - h) * 0.5f;
                    pick.height = h;
                }
                else                                             // pillarbox: crop U, centred
                {
                    float w = pick.width * slotAspect / shotAspect;
                    pick.x += (pick.width - w) * 0.5f;
                    pick.width = w;
                }
            }
            if (raw.uvRect != pick)
            {
                raw.uvRect = pick;
            }
        }

        // -- Cache (DATA/cache/skin_shots; one PNG per content hash and version, bounded) --

        private static string Folder => Path.Combine(Profiles.DataPath, "cache", "skin_shots");

        private static string PathFor(MapStylePack pack)
            => Path.Combine(Folder, Safe(string.IsNullOrEmpty(pack.ContentHash) ? pack.Id : pack.ContentHash)
                                    + "_s" + ShotVersion + ".png");

        private static string Safe(string s)
        {
            var chars = s.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (!char.IsLetterOrDigit(chars[i]) && chars[i] != '_' && chars[i] != '-')
                {
                    chars[i] = '_';
                }
            }
            return new string(chars);
        }

        private static void EnsureRunner()
        {
            if (_runner != null)
            {
                return;
            }
            var go = new GameObject("SkinShots") { hideFlags = HideFlags.HideInHierarchy };
            UnityEngine.Object.DontDestroyOnLoad(go);
            _runner = go.AddComponent<Runner>();
        }

        private static void Pump()
        {
            if (Wanted.Count == 0)
            {
                return;
            }
            string id = Wanted[0];
            Wanted.RemoveAt(0);
            var pack = MapStyles.Load(id);
            if (pack == null)
            {
                Failed.Add(id);
                return;
            }
            string path = PathFor(pack);
            Texture2D tex = null;
            try
            {
                if (File.Exists(path))
                {
                    tex = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                    {
                        name = "skin_shot_" + id,
                        wrapMode = TextureWrapMode.Clamp
                    };
                    if (tex.LoadImage(File.ReadAllBytes(path), markNonReadable: true))
                    {
                        Keep(id, tex);
                        LoadedFromCache++;
                        return;
                    }
                    UnityEngine.Object.Destroy(tex);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SkinShots] reading " + path + ": " + e.Message);
            }
            tex = _runner.Render(id);
            if (tex == null)
            {
                Failed.Add(id);
                return;
            }
            Keep(id, tex);
            Rendered++;
            try
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllBytes(path, tex.EncodeToPNG());
                if (!_pruned)
                {
                    _pruned = true;
                    Prune();
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[SkinShots] writing " + path + ": " + e.Message);
            }
        }

        private static void Keep(string id, Texture2D tex)
        {
            Shots[id] = tex;
            ShotTextures.Add(tex);
        }

        private const int KeepFiles = 300;

        /// <summary>Files of any other shot version are deleted; of the current version, the
        /// newest <see cref="KeepFiles"/> stay.</summary>
        private static void Prune()
        {
            var list = new List<FileInfo>(new DirectoryInfo(Folder).GetFiles("*.png"));
            string suffix = "_s" + ShotVersion + ".png";
            list.RemoveAll(f =>
            {
                if (f.Name.EndsWith(suffix))
                {
                    return false;
                }
                f.Delete();
                return true;
            });
            if (list.Count <= KeepFiles)
            {
                return;
            }
            list.Sort((a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
            for (int i = 0; i < list.Count - KeepFiles; i++)
            {
                list[i].Delete();
            }
        }
    }
}
