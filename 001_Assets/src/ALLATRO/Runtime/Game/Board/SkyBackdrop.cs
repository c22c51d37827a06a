using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ALLATRO.Game
{
    /// <summary>
    /// A per-camera sky backdrop: one material instance per camera, drawn as that camera's
    /// skybox, its texture a two-slot CROSSFADE over <see cref="FadeSeconds"/>. The material is
    /// lifted, dimmed and desaturated by the static knobs below. Only the camera registered as
    /// <see cref="WeatherCamera"/> also takes the weather tint, dim and bump. <see cref="Off"/>
    /// restores the camera's prior clear mode and skybox. <see cref="AddShade"/> builds the
    /// translucent frame pad around a board.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class SkyBackdrop : MonoBehaviour
    {
        /// <summary>The sky material and the board shade's material, both under Resources.</summary>
        public const string SkyResource = "Sky/SkyBackdrop";
        public const string ShadeResource = "Sky/BoardShade";
        public const float DefaultLift = 34f;
        public const float DefaultDim = 0.75f;
        public const float DefaultSaturation = 0.85f;
        public const float DefaultShadeAlpha = 0.55f;
        /// <summary>How far the shade pad reaches past the board on every side.</summary>
        public const float ShadeMargin = 1.6f;
        public const float FadeSeconds = 0.6f;
        /// <summary>Settings' live knobs: the sky lift in degrees, the dim and the saturation.</summary>
        public static float Lift = DefaultLift;
        public static float Dim = DefaultDim;
        public static float Saturation = DefaultSaturation;
        /// <summary>Whether <see cref="AddShade"/> builds a pad, and its alpha.</summary>
        public static bool BoardShade = true;
        public static float ShadeAlpha = DefaultShadeAlpha;
        // the weather's live state, applied only on WeatherCamera
        public static Color WeatherTint = Color.white;
        public static Color WeatherToward = new Color(1f, 1f, 1f, 0f);
        public static float WeatherDim = 1f;
        public static float WeatherSat = 1f;
        /// <summary>A momentary brightening over the dim on <see cref="WeatherCamera"/>; zero when
        /// none is in flight.</summary>
        public static float WeatherBump = 0f;

        /// <summary>The one camera the weather layers apply to; null for none.</summary>
        public static Camera WeatherCamera;
        private static Material _skyTemplate;
        private static Material _shadeTemplate;
        private static bool _loaded;

        [NonSerialized] private Camera _cam;
        [NonSerialized] private Skybox _skybox;
        [NonSerialized] private Material _mat;
        [NonSerialized] private Texture _from;
        [NonSerialized] private Texture _to;
        [NonSerialized] private Color _fromFloor;
        [NonSerialized] private Color _toFloor;
        [NonSerialized] private CameraClearFlags _savedClear;
        [NonSerialized] private bool _hadSkybox;
        [NonSerialized] private Material _savedSkyboxMaterial;
        [NonSerialized] private float _fadeStart = -1f;
        private static Mesh _quad;

        private static readonly int SkyAId = Shader.PropertyToID("_SkyA");
        private static readonly int SkyBId = Shader.PropertyToID("_SkyB");
        private static readonly int BlendId = Shader.PropertyToID("_Blend");
        private static readonly int FloorAId = Shader.PropertyToID("_FloorA");
        private static readonly int FloorBId = Shader.PropertyToID("_FloorB");
        private static readonly int LiftId = Shader.PropertyToID("_Lift");
        private static readonly int DimId = Shader.PropertyToID("_Dim");
        private static readonly int SatId = Shader.PropertyToID("_Sat");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int InnerId = Shader.PropertyToID("_Inner");
        private static readonly int TintId = Shader.PropertyToID("_Tint");
        private static readonly int TowardId = Shader.PropertyToID("_Toward");
        private static readonly Dictionary<(int, int, float), Material> ShadeCache =
            new Dictionary<(int, int, float), Material>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Lift = DefaultLift;
            Dim = DefaultDim;
            Saturation = DefaultSaturation;
            BoardShade = true;
            ShadeAlpha = DefaultShadeAlpha;
            WeatherTint = Color.white;
            WeatherToward = new Color(1f, 1f, 1f, 0f);
            WeatherDim = 1f;
            WeatherSat = 1f;
            WeatherBump = 0f;
            WeatherCamera = null;
            _shadeTemplate = null;
            _skyTemplate = null;
            _loaded = false;
        }

        private static void Load()
        {
            // The load runs once even when it fails, so a missing material warns only once.
            // ResetStatics re-arms it.
            if (_loaded)
            {
                return;
            }
            _loaded = true;
            _skyTemplate = Resources.Load<Material>(SkyResource);
            _shadeTemplate = Resources.Load<Material>(ShadeResource);
            if (_skyTemplate == null)
            {
                Debug.LogWarning("[ALLATRO] SkyBackdrop: " + SkyResource +
                                 " missing (ALLATRO/Setup/Build Sky Backdrop); boards keep the plain background.");
            }
        }

        /// <summary>The texture shown, or being faded to.</summary>
        public Texture Sky => _to;

        public bool Fading => _fadeStart >= 0f;

        /// <summary>True when <paramref name="cam"/> wears an active backdrop.</summary>
        public static bool IsOn(Camera cam)
            => cam != null && cam.TryGetComponent<SkyBackdrop>(out var backdrop) && backdrop.enabled && backdrop._mat != null;

        /// <summary>Wrap <paramref name="cam"/> with its backdrop, showing <paramref name="sky"/>.
        /// Returns false with the scene untouched when there is nothing to wrap with: no
        /// camera/texture, or no template material.</summary>
        public static bool On(Camera cam, Texture sky, bool fade)
            => On(cam, sky, fade, default);

        /// <summary>As above, with the floor colour handed to the material beside the sky.</summary>
        public static bool On(Camera cam, Texture sky, bool fade, Color floor)
        {
            if (cam == null || sky == null)
            {
                return false;
            }
            Load();
            if (_skyTemplate == null)
            {
                return false;
            }
            if (!cam.TryGetComponent<SkyBackdrop>(out var backdrop))
            {
                backdrop = cam.gameObject.AddComponent<SkyBackdrop>();
            }
            backdrop.Show(cam, sky, fade, floor);
            return true;
        }

        /// <summary>Strip <paramref name="cam"/>'s backdrop, restoring its prior clear
        /// mode and skybox. Idempotent.</summary>
        public static void Off(Camera cam)
        {
            if (cam != null && cam.TryGetComponent<SkyBackdrop>(out var backdrop))
            {
                backdrop.Hide();
            }
        }

        /// <summary>
        /// The first call on a camera builds its own material copy and records the clear mode that
        /// Hide restores. Both slots start empty so the first sky snaps in instead of fading from
        /// an old texture.
        /// </summary>
        private void Show(Camera cam, Texture sky, bool fade, Color floor)
        {
            if (_mat == null)
            {
                _cam = cam;
                _savedClear = cam.clearFlags;
                _mat = new Material(_skyTemplate)
                {
                    name = "SkyBackdrop (" + cam.name + ")",
                    hideFlags = HideFlags.DontSave
                };
                _from = _to = null;                              // a blank plate, never a stale one
            }
            // The backdrop is already on this camera, so only the clear mode is put back. The
            // saved clear mode and skybox material must not be overwritten with this backdrop's
            // own values.
            if (enabled && _skybox != null && _skybox.enabled && _skybox.material == _mat)
            {
                if (cam.clearFlags != CameraClearFlags.Skybox)
                {
                    cam.clearFlags = CameraClearFlags.Skybox;
                }
            }
            else
            {
                if (!enabled)
                {
                    // Coming back after Hide, the clear mode is captured again, because the camera
                    // may have changed it since.
                    _savedClear = cam.clearFlags;
                }
                if (_skybox == null)                             // the cached component survives an off/on toggle
                {
                    _hadSkybox = cam.TryGetComponent(out _skybox);
                    if (!_hadSkybox)
                    {
                        _skybox = cam.gameObject.AddComponent<Skybox>();
                    }
                }
                // The camera's earlier skybox material is kept only for a Skybox the camera
                // already had, and never this backdrop's own material. Hide would otherwise put
                // this backdrop's material back.
                if (_hadSkybox && _skybox.material != _mat)
                {
                    _savedSkyboxMaterial = _skybox.material;
                }
                _skybox.material = _mat;
                _skybox.enabled = true;
                enabled = true;
                cam.clearFlags = CameraClearFlags.Skybox;
            }
            // The same texture and floor is a no-op, so a repeated call never restarts a fade that
            // is running.
            if (sky.Equals(_to) && floor == _toFloor)
            {
                return;
            }
            // A fade needs something already showing. The first sky, or the first after Hide,
            // always snaps in.
            if (fade && _to != null)
            {
                // When a fade is retargeted before its halfway point, the old source stays as the
                // source. From halfway on, the outgoing target becomes the source. For example, at
                // progress 0.3 the source is kept; at 0.7 it is replaced.
                _from = Fading && _fadeProgress < .5f ? _from : _to;
                _fromFloor = Fading && _fadeProgress < .5f ? _fromFloor : _toFloor;
                _to = sky;
                _toFloor = floor;
                _fadeStart = Time.time;
            }
            else
            {
                // A snap fills both slots with the same texture, so the blend value has no effect.
                _from = _to = sky;
                _fromFloor = _toFloor = floor;
                _fadeStart = -1f;
            }
            Push();
        }

        private void Hide()
        {
            // Returning early here is what makes Off safe to call twice.
            if (!enabled)
            {
                return;
            }
            enabled = false;
            _fadeStart = -1f;
            // Clearing both slots makes the next On snap instead of crossfading from the hidden
            // sky.
            _from = _to = null;
            if (_skybox != null)
            {
                // A Skybox the camera already had gets its old material back. A Skybox this class
                // added is only disabled.
                if (_hadSkybox)
                {
                    _skybox.material = _savedSkyboxMaterial;
                }
                else
                {
                    _skybox.enabled = false;
                }
            }
            if (_cam != null)
            {
                _cam.clearFlags = _savedClear;
            }
        }

        /// <summary>
        /// Progress is 1 when no fade is running. Otherwise it is the elapsed share of FadeSeconds,
        /// clamped. For example, 0.3 s into a 0.6 s fade gives 0.5.
        /// </summary>
        private float _fadeProgress => _fadeStart < 0f ? 1f : Mathf.Clamp01((Time.time - _fadeStart) / FadeSeconds);

        /// <summary>Finish a completed crossfade and push the knobs, every frame.</summary>
        private void LateUpdate()
        {
            if (_mat == null)
            {
                return;
            }
            // A finished fade collapses to one texture, which ends the Fading state.
            if (Fading && _fadeProgress >= 1f)
            {
                _from = _to;
                _fadeStart = -1f;
            }
            Push();
        }

        private void Push()
        {
            if (_mat == null)
            {
                return;
            }
            _mat.SetTexture(SkyAId, _from);
            _mat.SetTexture(SkyBId, _to);
            _mat.SetColor(FloorAId, _fromFloor);
            _mat.SetColor(FloorBId, _toFloor);
            // Blend 1 shows only slot B. SmoothStep eases both ends, and its value at 0.5 is still
            // 0.5.
            _mat.SetFloat(BlendId, Fading ? Mathf.SmoothStep(0f, 1f, _fadeProgress) : 1f);
            // Lift is set in degrees and passed on in radians; the default 34 becomes about 0.593.
            _mat.SetFloat(LiftId, Lift * Mathf.Deg2Rad);
            // the weather layers ride only the registered WeatherCamera; every other camera keeps
            // the settled grade
            bool gameCam = _cam != null && _cam == WeatherCamera;
            // For example, Dim 0.75, WeatherDim 0.8 and WeatherBump 0.25 give 0.75 × 0.8 × 1.25 =
            // 0.75.
            _mat.SetFloat(DimId, gameCam ? Dim * WeatherDim * (1f + WeatherBump) : Dim);
            // Only the weather product is clamped. For example, 0.85 × 1.2 = 1.02 becomes 1.
            _mat.SetFloat(SatId, gameCam ? Mathf.Clamp01(Saturation * WeatherSat) : Saturation);
            _mat.SetColor(TintId, gameCam ? WeatherTint : Color.white);
            _mat.SetColor(TowardId, gameCam ? WeatherToward : new Color(1f, 1f, 1f, 0f));
        }

        private void OnDestroy()
        {
            if (_mat != null)
            {
                Destroy(_mat);
            }
        }

        /// <summary>The board-shade quad under <paramref name="parent"/>: a translucent pad
        /// reaching <see cref="ShadeMargin"/> past the board, hollow over the board itself. One
        /// material is shared per size and strength. None is built when <see cref="BoardShade"/>
        /// is off or the shade material is missing.</summary>
        /// <param name="y">Local height of the shade.</param>
        public static GameObject AddShade(Transform parent, int width, int height, float y = -0.14f)
        {
            if (!BoardShade)
            {
                return null;
            }
            Load();
            if (_shadeTemplate == null)
            {
                return null;
            }
            // The pad is the board plus 0.1 on each side plus the margin. For example, width 8
            // gives 8 + 0.2 + 3.2 = 11.4, with the hollow 8.2 wide.
            float outer = width + 0.2f + 2f * ShadeMargin;
            float innerX = width + 0.2f;
            float depth = height + 0.2f + 2f * ShadeMargin;
            var go = new GameObject("board_shade");
            go.transform.SetParent(parent, false);
            // Cells sit at 0 to width−1, so the centre is (width−1)/2. For example, width 8 gives
            // 3.5.
            go.transform.localPosition = new Vector3((width - 1) * 0.5f, y, (height - 1) * 0.5f);
            go.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);   // quad (+Z normal) -> up (+Y)
            // After the 90° tilt, the quad's local Y runs along the board's depth, so depth goes
            // in the Y scale.
            go.transform.localScale = new Vector3(outer, depth, 1f);
            go.AddComponent<MeshFilter>().sharedMesh = Quad();
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            // ShadeAlpha is part of the key, so a new alpha builds a new material and pads already
            // built keep the old one.
            var key = (width, height, ShadeAlpha);
            // An entry whose material was destroyed compares equal to null, and is rebuilt.
            if (!ShadeCache.TryGetValue(key, out var shared) || shared == null)
            {
                shared = PlayScoped.Track(new Material(_shadeTemplate)
                {
                    name = "BoardShade " + width + "x" + height,
                    hideFlags = HideFlags.DontSave
                });
                shared.SetColor(BaseColorId, new Color(0f, 0f, 0f, ShadeAlpha));
                // The hollow is a fraction of the quad. For example, 8.2 / 11.4 ≈ 0.719 across.
                shared.SetVector(InnerId, new Vector4(innerX / outer, (height + 0.2f) / depth, 0f, 0f));
                ShadeCache[key] = shared;
            }
            renderer.sharedMaterial = shared;
            return go;
        }

        /// <summary>One shared unit quad, built once.</summary>
        private static Mesh Quad()
        {
            if (_quad != null)
            {
                return _quad;
            }
            _quad = PlayScoped.Track(new Mesh { name = "BoardShadeQuad", hideFlags = HideFlags.DontSave });
            _quad.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f), new Vector3(0.5f, 0.5f, 0f)
            };
            _quad.uv = new[]
            {
                new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f)
            };
            // This winding gives a −Z normal, which AddShade's 90° X tilt turns to point up (+Y).
            _quad.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            _quad.RecalculateNormals();
            _quad.RecalculateBounds();
            return _quad;
        }
    }
}
