using System.Collections.Generic;
using ALLATRO.Game.Dye;
using ALLATRO.Sim;
using ALLATRO.Sim.Transport;
using ALLATRO.Game.Outfits;
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>
    /// Poses a look on a body or, failing that, a skin onto a sample card.
    /// One per app, not per window.  Renders off-screen, far from everything else in the
    /// scene.  Everything it makes is its own GameObject tree and RenderTextures.
    /// </summary>
    public sealed class ShowcaseStudio
    {
        /// <summary>Clears the singleton at start-up, so no play-mode run reuses the last one.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { _shared = null; }

        /// <summary>The match client looks are fetched from, if there is one.</summary>
        public System.Func<MatchClient> Link;

        /// <summary>Far from everything else in the scene.</summary>
        public static readonly Vector3 Origin = new Vector3(-1000f, 0f, -1000f);
        static readonly Vector3 TurntableOffset = new Vector3(20f, 0f, 0f);

        /// <summary>The square every thumbnail renders at.</summary>
        const int ThumbSize = 256;
        const float SpinDegreesPerSecond = 24f;
        /// <summary>How long a body is held facing front before the turntable spins.</summary>
        const float FrontSeconds = 1.5f;

        const float BodyScale = 1.15f;

        readonly GameObject _root;
        readonly Camera _thumbCam;
        readonly Camera _viewCam;
        readonly Transform _pivot;
        readonly Dictionary<ulong, RenderTexture> _thumbs = new Dictionary<ulong, RenderTexture>();
        readonly HashSet<ulong> _failed = new HashSet<ulong>();
        readonly List<ulong> _wanted = new List<ulong>();
        int _pumpedFrame = -1;
        int _viewFrame = -1;

        /// <summary>When the spin may resume after a body is held facing front.</summary>
        float _turnFrom;

        public void FaceFront()
        {
            Yaw = 0f;
            _turnFrom = Time.unscaledTime + FrontSeconds;
            if (_pivot != null)
                _pivot.localRotation = Quaternion.identity;
        }

        RenderTexture _view;
        GameObject _viewBody;
        ulong _viewHash;
        bool _viewBodyDressed;
        StylePreview _skin;
        float _viewTop;
        float _viewReach;

        /// <summary>Whether a look's outfit is view-only, remembered per hash once its bytes were read.</summary>
        readonly Dictionary<ulong, bool> _viewOnly = new Dictionary<ulong, bool>();

        public bool IsViewOnly(ulong hash)
        {
            if (_viewOnly.TryGetValue(hash, out var known)) return known;
            if (!ShowcaseShelf.TryLook(hash, out var blob))
            {
                var linkGone = Link?.Invoke();
                if (linkGone == null || !linkGone.TryGetLook(hash, out blob)) return false;
            }
            var outfit = LookCodec.OutfitOf(blob);
            var gone = OutfitCatalog.IsViewOnly(outfit);
            _viewOnly[hash] = gone;
            return gone;
        }

        /// <summary>The body archetype a look's text names; 0 for a look that names none.</summary>
        public static int BodyOf(byte[] blob)
        {
            if (blob == null || !LookCodec.TryUnpack(blob, out var parts, out _)) return 0;
            foreach (var line in (parts.Text ?? "").Split('\n'))
            {
                var t = line.Trim();
                if (t.StartsWith("body ") && BodyArchetypes.TryParse(t.Substring(5).Trim(), out var archetype))
                    return archetype;
            }
            return 0;
        }

        public Texture Thumb(ulong hash)
        {
            if (_thumbs.TryGetValue(hash, out var texture) && texture != null) return texture;

            if (!_failed.Contains(hash) && !_wanted.Contains(hash)) _wanted.Add(hash);
            return null;
        }

        public bool Failed(ulong hash) => _failed.Contains(hash);

        /// <summary>Finish any thumbnail whose textures have decoded.  Idempotent per frame.</summary>
        public void Pump()
        {
            if (_pumpedFrame == Time.frameCount || _root == null) return;
            _pumpedFrame = Time.frameCount;

            DyeLooks.Pump();

            // Remove-in-place below, so the count is LIVE.
            // ONE render per frame, so a page full of thumbnails does not hitch.
            for (var index = 0; index < _wanted.Count && !SkinShown; index++)
            {
                var hash = _wanted[index];
                if (!TryBytes(hash, out var work)) continue;

                if (!DyeLooks.TryUploaded(hash, work, out var look, out var failed))
                {
                    // A hash nothing can make a look of stays failed.
                    if (failed)
                    {
                        _failed.Add(hash);
                        _wanted.RemoveAt(index);
                        index--;
                    }
                    continue;
                }
                _wanted.RemoveAt(index);
                RenderThumb(hash, work, look);
                break;
            }

            if (_viewBody != null)
            {
                // A look may decode after its body was made, so the body is dressed once it is ready.
                if (!_viewBodyDressed && TryBytes(_viewHash, out var blob)
                    && DyeLooks.TryUploaded(_viewHash, blob, out var bodyLook, out _))
                {
                    bodyLook.ApplyTo(_viewBody);
                    OutfitRig.Dress(_viewBody, bodyLook.Outfit, BodyOf(blob), OutfitContext.Display);
                    _viewBodyDressed = true;
                }
                if (!Dragging && Time.unscaledTime >= _turnFrom)
                    Yaw += SpinDegreesPerSecond * Time.unscaledDeltaTime;
                _pivot.localRotation = Quaternion.Euler(0f, Yaw, 0f);
            }
            // Not drawn this frame means the panel closed: let the view go so nothing
            // keeps a studio camera going.
            if (_viewFrame != Time.frameCount - 1 && _viewFrame != Time.frameCount) HideView();
        }

        /// <summary>One look's BYTES if this device has them: the shelf's own stored file, else the match client's copy.</summary>
        bool TryBytes(ulong hash, out byte[] blob)
        {
            if (ShowcaseShelf.TryLook(hash, out blob)) return true;
            var link = Link?.Invoke();
            if (link == null) return false;
            if (link.TryGetLook(hash, out blob)) return true;
            // Ask only where a look can arrive: in the lobby or in play.
            if (link.InLobby || link.InPlay) link.RequestLook(hash);
            return false;
        }

        static GameObject MakeBody(int archetype, Transform parent)
        {
            var library = VisualLibrary.LoadOrNull();
            var prefab = library != null ? library.GetBody(archetype) : null;
            if (prefab == null) return null;
            var body = Object.Instantiate(prefab, parent, false);
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            body.transform.localScale *= BodyScale;
            return body;
        }

        void RenderThumb(ulong hash, byte[] blob, DyeLooks.Look look)
        {
            var archetype = BodyOf(blob);
            var body = MakeBody(archetype, _root.transform);
            if (body == null) { _failed.Add(hash); return; }
            body.transform.localRotation = Quaternion.Euler(0f, 160f, 0f);
            look.ApplyTo(body);
            OutfitRig.Dress(body, look.Outfit, archetype, OutfitContext.Display);

            // A fresh prefab has not been posed yet: step its animators once so the
            // bounds are the posed body's.
            foreach (var animator in body.GetComponentsInChildren<Animator>())
                animator.Update(0f);

            var target = new RenderTexture(ThumbSize, ThumbSize, 24, RenderTextureFormat.ARGB32)
                { name = "thumb_" + Looks.ToHex(hash), antiAliasing = 4 };
            float top = 0f, reach = 0f;
            Frame(_thumbCam, body, ref top, ref reach, 1f);

            _thumbCam.targetTexture = target;
            _thumbCam.Render();
            _thumbCam.targetTexture = null;

            // Hidden at once: Destroy only takes effect at the end of the frame.
            body.SetActive(false);
            Object.Destroy(body);

            _thumbs[hash] = target;
        }

        /// <summary>Frames the camera on the body's renderer bounds; `top` and `reach` only grow, so a turning body keeps one framing.</summary>
        static void Frame(Camera cam, GameObject body, ref float top, ref float reach, float aspect)
        {
            var rootAt = body.transform.position;
            var box = new Bounds(rootAt, Vector3.zero);
            var any = false;
            foreach (var r in body.GetComponentsInChildren<Renderer>(false))
            {
                if (!r.enabled || r is ParticleSystemRenderer) continue;
                if (!any) { box = r.bounds; any = true; }
                else box.Encapsulate(r.bounds);
            }

            var ground = rootAt.y;
            top = Mathf.Max(new[] { any ? box.max.y : ground + 1.7f, ground + 1f, top });
            // Renderer bounds are world boxes, so the reach is each extent measured FROM the
            // body's own axis.
            if (any)
                reach = Mathf.Max(new[] { reach, box.max.x - rootAt.x, rootAt.x - box.min.x,
                                                 box.max.z - rootAt.z, rootAt.z - box.min.z });
            var span = top - ground;
            var focus = new Vector3(rootAt.x, ground + span * 0.5f, rootAt.z);

            var tan = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad);
            var distance = Mathf.Max(span * 0.66f / tan, reach * 1.25f / (tan * Mathf.Max(0.2f, aspect)));
            var offset = Quaternion.Euler(12f, 0f, 0f) * Vector3.back;

            cam.transform.position = focus + offset * distance;
            cam.transform.LookAt(focus);
        }

        public bool Dragging;
        public float Yaw;
        string _viewName;

        /// <summary>A look by its hash on the turntable; null until its bytes are here.</summary>
        public Texture DraletroView(ulong hash, Vector2Int size)
        {
            _viewFrame = Time.frameCount;
            if (SkinShown) _skin.Hide(_viewCam);

            if (_viewHash != hash || _viewBody == null)
            {
                if (_viewBody != null) Object.Destroy(_viewBody);
                _viewBody = null;
                _viewBodyDressed = false;
                _viewHash = hash;
                if (!TryBytes(hash, out var blob)) return null;
                _viewBody = MakeBody(BodyOf(blob), _pivot);
                if (_viewBody == null) return null;
                FaceFront();
                foreach (var animator in _viewBody.GetComponentsInChildren<Animator>())
                    animator.Update(0f);

                _viewTop = _viewReach = 0f;
            }

            Frame(_viewCam, _viewBody, ref _viewTop, ref _viewReach, (float)size.x / Mathf.Max(1, size.y));
            _viewCam.clearFlags = CameraClearFlags.SolidColor;
            Target(size);
            return _view;
        }

        /// <summary>A player's look on the turntable: a hash that has not failed poses its own look, otherwise the name's rolled look is shown.</summary>
        public Texture PlayerView(string name, ulong hash, Vector2Int size)
        {
            if (hash != 0 && !_failed.Contains(hash)) { _viewName = null; return DraletroView(hash, size); }

            _viewFrame = Time.frameCount;
            if (SkinShown) _skin.Hide(_viewCam);

            if (_viewName != name || _viewBody == null || _viewHash != 0)
            {
                if (_viewBody != null) Object.Destroy(_viewBody);
                _viewHash = 0;
                _viewName = name;
                _viewBodyDressed = false;
                var rolled = DyeLooks.Roller;
                var rollArchetype = rolled != null ? rolled.RollFor(name).Body : 0;
                _viewBody = MakeBody(rollArchetype, _pivot);
                if (_viewBody == null) return null;
                FaceFront();
                foreach (var animator in _viewBody.GetComponentsInChildren<Animator>())
                    animator.Update(0f);

                _viewTop = _viewReach = 0f;
            }
            // Dressed once its whole roll has decoded.
            if (!_viewBodyDressed && DyeLooks.TryRolled(name, out var rollLook))
            {
                rollLook.ApplyTo(_viewBody);
                _viewBodyDressed = true;
            }

            Frame(_viewCam, _viewBody, ref _viewTop, ref _viewReach, (float)size.x / Mathf.Max(1, size.y));
            _viewCam.clearFlags = CameraClearFlags.SolidColor;
            Target(size);
            return _view;
        }

        /// <summary>A pack's skin on the studio's sample card, framed by the preview itself.</summary>
        public Texture SkinView(string packId, Vector2Int size)
        {
            _viewFrame = Time.frameCount;
            if (_viewBody != null)
            {
                Object.Destroy(_viewBody);
                _viewBody = null;
                _viewHash = 0;
            }

            _skin ??= new StylePreview(PreviewBody);
            _skin.Show(packId, SampleCard);
            _viewCam.clearFlags = CameraClearFlags.Skybox;
            _viewCam.farClipPlane = 200f;

            Target(size);
            _skin.PlaceCamera(_viewCam, 0f);
            return _view;
        }

        // The player's own body, dressed in his own textures and outfit, for the skin preview.
        static GameObject PreviewBody()
        {
            var live = (int)ALLATRO.Sim.BodyArchetypes.Sanitize(DyeStore.LocalBody);
            var stage = MakeBody(live, null);
            if (stage == null) return null;
            stage.transform.localScale /= BodyScale;
            if (DyeStore.TryGetLocalTextures(out var body, out var eye, out var cloth, out var pants,
                out var skin, out var logo, out var animation, out var technique, out var secondary, out var secondaryBack))
            {
                DyeComposer.ApplyTo(stage, body, eye, cloth, pants, skin, logo, animation, technique, secondary, secondaryBack);
                OutfitRig.Dress(stage, DyeStore.LocalOutfit, live, OutfitContext.Play);
            }
            return stage;
        }

        void Target(Vector2Int size)
        {
            size.x = Mathf.Clamp(size.x, 64, 1600);
            size.y = Mathf.Clamp(size.y, 64, 1600);
            if (_view == null || _view.width != size.x || _view.height != size.y)
            {
                if (_view != null)
                {
                    _viewCam.targetTexture = null;
                    _view.Release();
                    Object.Destroy(_view);
                }
                _view = new RenderTexture(size.x, size.y, 24, RenderTextureFormat.ARGB32)
                    { name = "showcase_view", antiAliasing = 4 };
            }
            _viewCam.targetTexture = _view;
            _viewCam.enabled = true;
        }

        public void HideView()
        {
            if (SkinShown) _skin.Hide(_viewCam);
            if (_viewBody != null) Object.Destroy(_viewBody);
            _viewBody = null;
            _viewHash = 0;
            _viewName = null;
            if (_viewCam != null)
            {
                _viewCam.enabled = false;
                _viewCam.farClipPlane = 60f; // SkinView's clip ends with its view
            }
        }

        /// <summary>True while `SkinView` is posing the card.</summary>
        public bool SkinShown => _skin != null && _skin.Shown;

        /// <summary>The card the skin preview is shown on.</summary>
        static readonly Card SampleCard = new Card(Suit.Spades, 7);

        /// <summary>Backdrop behind every body, so a thumbnail survives a dark theme.</summary>
        static readonly Color Backdrop = new Color32(44, 48, 58, 255);

        Camera MakeCamera(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_root.transform, false);
            var cam = go.AddComponent<Camera>();
            cam.clearFlags = CameraClearFlags.SolidColor;
            cam.backgroundColor = Backdrop;
            cam.fieldOfView = 26f;
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = 60f;
            return cam;
        }

        /// <summary>One light at each stage: the thumbnail stage at the root and the turntable beside it.</summary>
        void AddLight(string name, Vector3 at, float intensity, Color colour)
        {
            foreach (var stage in new[] { Vector3.zero, TurntableOffset })
            {
                var go = new GameObject(name);
                go.transform.SetParent(_root.transform, false);
                go.transform.localPosition = stage + at;
                var light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.range = 9f;
                light.intensity = intensity * 4f;
                light.color = colour;
                light.shadows = LightShadows.None;
            }
        }

        public static ShowcaseStudio Shared
        {
            get
            {
                // A studio whose root is gone (a reloaded scene) is made afresh.
                if (_shared == null || _shared._root == null) return _shared = new ShowcaseStudio();
                return _shared;
            }
        }
        static ShowcaseStudio _shared;

        private ShowcaseStudio()
        {
            _root = new GameObject("ShowcaseStudio");
            _root.transform.position = Origin;

            // A warm key, a blue fill and a rim, all point lights.
            AddLight("Key", new Vector3(1.6f, 3f, -2.2f), 1.35f, new Color(1f, 0.96f, 0.9f));
            AddLight("Fill", new Vector3(-2.2f, 1.6f, -1.2f), 0.6f, new Color(0.85f, 0.9f, 1f));
            AddLight("Rim", new Vector3(0f, 2.4f, 2.2f), 0.7f, Color.white);

            _thumbCam = MakeCamera("ThumbCamera");
            _thumbCam.enabled = false;

            _viewCam = MakeCamera("ViewCamera");
            _viewCam.enabled = false;

            _pivot = new GameObject("Turntable").transform;
            _pivot.SetParent(_root.transform, false);
            _pivot.localPosition = TurntableOffset;
        }

        public void Dispose()
        {
            HideView();
            foreach (var texture in _thumbs.Values)
            {
                if (texture == null) continue;
                texture.Release();
                Object.Destroy(texture);
            }
            _thumbs.Clear();
            if (_view != null)
            {
                _view.Release();
                Object.Destroy(_view);
                _view = null;
            }
            if (_root != null) Object.Destroy(_root);
            if (_shared == this) _shared = null;
        }
    }
}
