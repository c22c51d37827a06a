/*
 * Shows a full-screen splash on player builds before the first scene loads, built from a picture
 * and an optional title texture loaded from Resources. A persistent overlay canvas holds the
 * picture, fitted to cover the screen, with the title anchored on top of it and faded in. Update
 * holds the splash until a key or click or until HoldSeconds pass, then fades it out and destroys
 * it. OnDestroy unloads both textures, and Covering tells other code whether the splash still
 * hides the screen.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ALLATRO.Game
{
    /// <summary>S1, the first picture a player sees (G34.2, G32.2.9).</summary>
    public sealed class LaunchSplash : MonoBehaviour
    {
        public const string PicturePath = "Splash/s1_picture";
        public const string TitlePath = "Splash/s1_title";
        public const float HoldSeconds = 1.5f;
        public const float TitleFadeSeconds = 0.3f;
        public const float FadeOutSeconds = 0.3f;
        /// <summary>
        /// Caps how far the clock moves in one frame, so a long stall such as a 0.4 s first frame
        /// advances it only 0.05 s and the fades are not skipped.
        /// </summary>
        const float LongestStep = 0.05f;

        static readonly Vector2 TitleMin = new Vector2(0.695f, 0.628f);
        static readonly Vector2 TitleMax = new Vector2(0.948f, 0.996f);

        static LaunchSplash _current;
        Texture2D _picture;
        Texture2D _title;
        CanvasGroup _group;
        RawImage _titleImage;
        /// <summary>
        /// -1 means no frame has run yet: the first Update sets it to 0 and returns, so timing
        /// starts from the first drawn frame rather than from load.
        /// </summary>
        float _clock = -1f;
        float _leftAt;
        bool _leaving;
        int _leftFrame;

        /// <summary>
        /// Stays true on the frame the splash starts leaving, so the press that dismissed it still
        /// counts as covered on that frame.
        /// </summary>
        public static bool Covering => _current != null
                                      && (!_current._leaving || Time.frameCount == _current._leftFrame);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetSession() => _current = null;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // The editor never shows the splash, and without the picture no splash object is made
            // at all.
            if (Application.isEditor) return;
            var picture = Resources.Load<Texture2D>(PicturePath);
            if (picture == null) return;
            var host = new GameObject("LaunchSplash");
            Object.DontDestroyOnLoad(host);
            var canvas = host.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The highest sorting order a canvas accepts, so the splash draws over other overlay
            // canvases.
            canvas.sortingOrder = short.MaxValue;
            host.AddComponent<GraphicRaycaster>();
            var splash = host.AddComponent<LaunchSplash>();
            splash._group = host.AddComponent<CanvasGroup>();
            splash._picture = picture;
            var image = Picture(host.transform, "Picture", picture, blocksClicks: true);
            var pictureFit = image.gameObject.AddComponent<AspectRatioFitter>();
            pictureFit.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            pictureFit.aspectRatio = picture.width / (float)picture.height;
            splash._title = Resources.Load<Texture2D>(TitlePath);
            if (splash._title != null)
            {
                splash._titleImage = Picture(image.transform, "Title", splash._title, blocksClicks: false);
                var titleRect = splash._titleImage.rectTransform;
                titleRect.anchorMin = TitleMin;
                titleRect.anchorMax = TitleMax;
                // Zero offsets make the title fill exactly its anchor box, which is given in
                // fractions of the picture.
                titleRect.offsetMin = titleRect.offsetMax = Vector2.zero;
                splash._titleImage.color = new Color(1f, 1f, 1f, 0f);
            }
            _current = splash;
        }

        static RawImage Picture(Transform parent, string name, Texture texture, bool blocksClicks)
        {
            var host = new GameObject(name, typeof(RectTransform));
            host.transform.SetParent(parent, false);
            var image = host.AddComponent<RawImage>();
            image.texture = texture;
            image.raycastTarget = blocksClicks;
            return image;
        }

        void Update()
        {
            _clock = _clock < 0f ? 0f : _clock + Mathf.Min(Time.unscaledDeltaTime, LongestStep);
            bool simple = UiMotion.Simple;
            if (_titleImage != null)
            {
                float linear = Mathf.Clamp01(_clock / (simple ? 0.08f : TitleFadeSeconds));
                // Ease-out: alpha is 1 - (1 - t)^2, so halfway through the fade it is 0.75; simple
                // motion shortens the fade from 0.3 s to 0.08 s.
                _titleImage.color = new Color(1f, 1f, 1f, 1f - (1f - linear) * (1f - linear));
            }
            if (!_leaving)
            {
                // Leaves on a press or once 1.5 s have passed, but never on the frame where the
                // clock is still 0.
                if (_clock <= 0f || (_clock < HoldSeconds && !Pressed())) return;
                _leaving = true;
                _leftFrame = Time.frameCount;
                _leftAt = _clock;
                // Clicks pass through to the scene below while the splash fades out.
                _group.blocksRaycasts = false;
            }
            // Fade-out alpha is 1 - t^2, so at 0.15 s of 0.3 s it is 0.75; simple motion removes
            // the splash at once.
            float left = simple ? 1f : Mathf.Clamp01((_clock - _leftAt) / FadeOutSeconds);
            _group.alpha = 1f - left * left;
            if (left >= 1f) Destroy(gameObject);
        }

        static bool Pressed()
        {
            var keyboard = Keyboard.current;
            var mouse = Mouse.current;
            return (keyboard != null && keyboard.anyKey.wasPressedThisFrame)
                   || (mouse != null && (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame));
        }

        void OnDestroy()
        {
            // Another splash may already be current, so only this one's own entry is cleared.
            if (_current == this) _current = null;
            if (_picture != null) Resources.UnloadAsset(_picture);
            if (_title != null) Resources.UnloadAsset(_title);
        }
    }
}
