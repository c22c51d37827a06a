using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ALLATRO.Game
{
    /// <summary>The mini-board under the open style ring: the chosen pack's whole look — its
    /// appearance and its light/sky atmosphere — on a 7x5 stage far from any board.
    ///
    /// <para>Hide() is the leave path: after it nothing remains, and the prior camera field
    /// of view, fog, sky and environment lighting are restored.</para></summary>
    public sealed partial class StylePreview
    {
        /// <summary>Far from any board: the preview's own little scene (the default origin).</summary>
        public static readonly Vector3 Origin = new Vector3(1000f, 0f, 1000f);

        private const int W = 7, H = 5;
        private const float Pitch = 45f, Fov = 32f, Margin = 0.05f;
        private const float BodyScale = 1.15f;
        private const float BombSize = 0.72f;
        private const float KeyIntensity = 1.2f;
        private const float ShadowStrength = 0.6f;
        private static readonly Vector3 BoxScale = new Vector3(0.94f, 1f, 0.94f);
        private static readonly Vector3 BoxCentre = new Vector3(0f, 0.5f, 0f);
        private static readonly Color EntranceTint = new Color(0.7f, 1f, 0.8f);
        private const float DoorHeight = 2f;
        private static readonly Vector3 KeyRotation = new Vector3(35f, 155f, 0f);
        private static readonly Color KeyColor = new Color(1f, 0.96f, 0.9f);
        private static readonly int FillId = Shader.PropertyToID("_Fill");
        private static readonly Vector2Int Door = new Vector2Int(3, 4);
        private static readonly Vector2Int Centre = new Vector2Int(3, 2);
        private static readonly Vector2Int Player = new Vector2Int(2, 1);
        private static readonly Vector2Int[] Crates =
        {
            new Vector2Int(0, 4), new Vector2Int(1, 4), new Vector2Int(5, 4),
            new Vector2Int(6, 4), new Vector2Int(0, 3), new Vector2Int(6, 0),
        };

        private static readonly Vector2Int[] Collectibles = { new Vector2Int(2, 4), new Vector2Int(6, 3) };
        private static readonly Vector2Int Glass = new Vector2Int(4, 4);
        private static readonly Vector2Int Bomb = new Vector2Int(1, 2);
        private static readonly Vector2Int Trap = new Vector2Int(5, 1);
        private static readonly Vector2Int[] Accents = { new Vector2Int(4, 1), new Vector2Int(1, 0), new Vector2Int(3, 0) };

        private readonly System.Func<GameObject> _makeBody;
        private readonly Vector3 _origin;
        private GameObject _root, _board;
        private GameObject _body;
        private Texture2D _sky;
        private Color _skyFloor;
        private Light _key;
        private Environment _saved;
        private float _savedFov;
        private bool _shown;
        private string _packId;
        public bool Still;
        private readonly List<Light> _dimmed = new List<Light>();
        private int _card = -1;

        public StylePreview(System.Func<GameObject> makeBody, Vector3? origin = null)
        {
            _makeBody = makeBody;
            _origin = origin ?? Origin;
        }

        /// <summary>The ring is up and the stage built.</summary>
        public bool Shown => _shown;

        /// <summary>The active pack's scenery rig while shown.</summary>
        public SceneryRig Scenery { get; private set; }

        /// <summary>The pack the stage is currently showing (null before the first pack and after Hide).</summary>
        public string PackId => _packId;

        /// <summary>Frame the mini-board with a side margin, skirt included — and when
        /// <paramref name="topRoom"/> is given (a 0-1 height fraction kept clear at the top of
        /// the screen), lift the board down until its front corners sit on the bottom margin,
        /// below that room. Re-fit from scratch every call by bisecting the camera distance.</summary>
        public void PlaceCamera(UnityEngine.Camera cam, float topRoom = 0f)
        {
            if (!_shown || cam == null)
            {
                return;
            }
            if (_sky != null)
            {
                SkyBackdrop.On(cam, _sky, false, _skyFloor);
            }
            else
            {
                SkyBackdrop.Off(cam); // no pack sky: the default scene's sky shows again.
            }

            cam.fieldOfView = Fov;
            Quaternion rot = Quaternion.Euler(Pitch, 0f, 0f);
            Vector3 lookAt = _origin + new Vector3((W - 1) * 0.5f, 0.4f, (H - 1) * 0.5f);
            Vector3 min = _origin + new Vector3(-0.5f, 0f, -0.5f);
            Vector3 max = _origin + new Vector3(W - 0.5f, 2f, H - 0.5f);
            float lo = 2f, hi = 60f;
            for (int i = 0; i < 22; i++)
            {
                float mid = 0.5f * (lo + hi);
                Aim(cam, lookAt, rot, mid, min, max, topRoom);
                if (Fits(cam, min, max, topRoom))
                {
                    hi = mid;
                }
                else
                {
                    lo = mid;
                }
            }
            Aim(cam, lookAt, rot, hi, min, max, topRoom);
        }

        private static void Aim(UnityEngine.Camera cam, Vector3 look, Quaternion rot, float distance, Vector3 min, Vector3 max, float topRoom)
        {
            cam.transform.SetPositionAndRotation(look + rot * new Vector3(0f, 0f, -distance), rot);
            if (topRoom <= 0f)
            {
                return;
            }
            Vector3 trans = new Vector3(1f, 1f, distance);
            for (int corner = 0; corner < 4; corner++)
            {
                Vector3 v = cam.WorldToViewportPoint(new Vector3((corner & 1) == 0 ? min.x : max.x, 0f, (corner & 2) == 0 ? min.z : max.z));
                if (v.y < trans.y) trans = v;
            }
            float height = 2f * trans.z * Mathf.Tan(Fov * 0.5f * Mathf.Deg2Rad);
            cam.transform.position += cam.transform.up * ((trans.y - Margin) * height);
        }

        /// <summary>The board box's corners, bar the top front ones, must lie in front of the
        /// camera, inside the side margin and below the room kept clear at the top.</summary>
        private static bool Fits(UnityEngine.Camera cam, Vector3 min, Vector3 max, float topRoom = 0f)
        {
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 point = new Vector3((corner & 1) == 0 ? min.x : max.x,
                                            (corner & 2) == 0 ? min.y : max.y,
                                            (corner & 4) == 0 ? min.z : max.z);
                if ((corner & 2) != 0 && (corner & 4) == 0)
                {
                    continue; // top front corners are not checked
                }
                Vector3 v = cam.WorldToViewportPoint(point);
                if (v.z <= 0f || v.x < Margin || v.x > 1f - Margin || v.y < 0.049f || v.y > 1f - Margin - topRoom)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Take the stage and its environment down (menu leave / AFK / pack swap).
        /// Idempotent.</summary>
        public void Hide(UnityEngine.Camera cam)
        {
            if (!_shown)
            {
                return;
            }
            _shown = false;
            SkyBackdrop.Off(cam);
            if (_root != null)
            {
                _root.SetActive(false);
                Object.Destroy(_root);
            }
            _root = null; _board = null; _body = null; _sky = null; _key = null; _packId = null; _card = -1;
            foreach (Light light in _dimmed)
            {
                if (light != null)
                {
                    light.enabled = true;
                }
            }
            _dimmed.Clear();
            Environment saved = _saved;
            RenderSettings.skybox = saved.Skybox;
            RenderSettings.ambientMode = saved.Mode;
            RenderSettings.ambientIntensity = saved.Intensity;
            RenderSettings.ambientLight = saved.Light;
            RenderSettings.ambientSkyColor = saved.Sky;
            RenderSettings.ambientEquatorColor = saved.Equator;
            RenderSettings.ambientGroundColor = saved.Ground;
            RenderSettings.defaultReflectionMode = saved.Reflection;
            RenderSettings.reflectionIntensity = saved.ReflectionIntensity;
            RenderSettings.fog = saved.Fog;
            RenderSettings.sun = saved.Sun;
            DynamicGI.UpdateEnvironment();
            if (cam != null)
            {
                cam.fieldOfView = _savedFov;
            }
        }
        private static void ApplyEnvironment(MapStylePack pack)
        {
            // The pack's sky material; with none, the scene's skybox stays.
            Material sky = pack != null ? MaterialFactory.ThemeSky(pack.Sky) : null;
            if (sky != null)
            {
                RenderSettings.skybox = sky;
                // Skybox-only reflections.
                RenderSettings.defaultReflectionMode = DefaultReflectionMode.Skybox;
            }
            Color ambient = (pack != null ? pack.Ambient : Color.gray) * MatchView.ThemeAmbientIntensity;
            ambient.a = 1f;
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = ambient;
            DynamicGI.UpdateEnvironment();
        }

        /// <summary>Build the stage: floor tiles, six crates and two collectibles tinted in the
        /// pack's colours, a glass case, the centre case with the card spinning inside, a bomb,
        /// a trap and, when the pack ships one, the door.</summary>
        private static GameObject Build(MapStylePack pack, Sim.Card card)
        {
            GameObject board = new GameObject("Board");
            Visuals vis = new Visuals(VisualLibrary.LoadOrNull());
            vis.UseStyle(pack);

            Transform floor = new GameObject("Floor").transform;
            floor.SetParent(board.transform, false);
            for (int x = 0; x < W; x++)
            {
                for (int z = 0; z < H; z++)
                {
                    GameObject tile = new GameObject($"tile_{x}_{z}");
                    tile.transform.SetParent(floor, false);
                    tile.transform.localPosition = new Vector3(x, -0.05f, z);
                    tile.AddComponent<MeshFilter>().sharedMesh = MaterialFactory.FloorTileMesh();
                    MeshRenderer renderer = tile.AddComponent<MeshRenderer>();
                    renderer.sharedMaterial = FloorMaterial(pack, card, x, z);
                    renderer.shadowCastingMode = ShadowCastingMode.Off;
                }
            }

            // The almost-black slab the tiles sit on — every edge shows a few centimetres
            // beyond the lip, so no background can ever appear between the tiles.
            Material skirt = MaterialFactory.Get(new Color(0.11f, 0.11f, 0.14f), false);
            float boardX = (W - 1) * 0.5f, boardZ = (H - 1) * 0.5f;
            Visuals.Primitive(PrimitiveType.Cube, floor,
                new Vector3(boardX, -0.4f, boardZ), new Vector3(W + 0.1f, 0.6f, H + 0.1f), skirt, "skirt");
            // Where the pack shows no ledge, a shade under the board's edge.
            if (pack != null && !SceneryRig.ShowsLedge(pack))
            {
                SkyBackdrop.AddShade(floor, W, H, -0.14f);
            }

            for (int i = 0; i < Crates.Length; i++)
            {
                Tint(vis.Piece(VisualSlot.Crate, PrimitiveType.Cube, Cell(board, Crates[i]), BoxCentre, BoxScale,
                    MaterialFactory.Get(Palette.Box), "crate", i % vis.Variants(VisualSlot.Crate)), pack != null ? pack.Box : Color.white);
            }

            for (int i = 0; i < Collectibles.Length; i++)
            {
                Tint(vis.Piece(VisualSlot.CollectibleBox, PrimitiveType.Cube, Cell(board, Collectibles[i]), BoxCentre, BoxScale,
                    MaterialFactory.Get(Palette.Box), "collectible", i % vis.Variants(VisualSlot.CollectibleBox)), pack != null ? pack.Box : Color.white);
            }

            Tint(vis.Piece(VisualSlot.GlassCase, PrimitiveType.Cube, Cell(board, Glass), BoxCentre, BoxScale,
                MaterialFactory.Get(Palette.Glass, true), "glass", 0), pack != null ? pack.CaseTint : Color.white);
            Transform centreCell = Cell(board, Centre);
            Tint(vis.Piece(VisualSlot.TargetCase, PrimitiveType.Cube, centreCell, BoxCentre, BoxScale,
                MaterialFactory.Get(Palette.TargetGlass, true), "target_case", 0), pack != null ? pack.CaseTint : Color.white);
            // The card previews inside the centre case.
            CardView contents = CardLibrary.Spawn(card, centreCell, Sim.MaterialGrade.Wood);
            if (contents != null)
            {
                contents.transform.localPosition = new Vector3(0f, 0.08f, 0f);
                contents.transform.localScale = Vector3.one * 0.85f;
                contents.Spin(true);
            }

            vis.Piece(VisualSlot.Bomb, PrimitiveType.Sphere, Cell(board, Bomb),
                new Vector3(0f, 0.396f, 0f), Vector3.one * BombSize, MaterialFactory.Get(Palette.Bomb), "bomb", 0);
            vis.Piece(VisualSlot.Trap, PrimitiveType.Cylinder, Cell(board, Trap),
                new Vector3(0f, 0.03f, 0f), new Vector3(0.7f, 0.03f, 0.7f), MaterialFactory.Get(Palette.Trap), "trap", 0);
            if (vis.Has(VisualSlot.Door))
            {
                GameObject door = vis.Piece(VisualSlot.Door, PrimitiveType.Cube, Cell(board, Door),
                    Vector3.zero, Vector3.one, null, "door", 0);
                door.transform.localRotation = Quaternion.LookRotation(Vector3.back, Vector3.up);
                // Hand the door the card the preview is styling.
                CardView vessel = door.GetComponentInChildren<CardView>(true);
                if (vessel != null)
                {
                    vessel.SetCard(card, CardLibrary.Face(card));
                }
                // Hide the lock and the card label/face, and empty the charge bar.
                foreach (Transform part in door.GetComponentsInChildren<Transform>(true))
                {
                    switch (part.name)
                    {
                        case "Locked":
                            part.gameObject.SetActive(false);
                            break;
                        case "CardLabel":
                        case "CardFace":
                            part.gameObject.SetActive(false);
                            break;
                        case "Charge":
                            Renderer bar = part.GetComponent<Renderer>();
                            if (bar != null && bar.sharedMaterial != null && bar.sharedMaterial.HasProperty(FillId))
                            {
                                MaterialPropertyBlock block = new MaterialPropertyBlock();
                                block.SetFloat(FillId, 0f);
                                bar.SetPropertyBlock(block);
                            }
                            break;
                    }
                }
            }

            return board;
        }

        private static Transform Cell(GameObject root, Vector2Int c)
        {
            Transform t = new GameObject($"cell_{c.x}_{c.y}").transform;
            t.SetParent(root.transform, false);
            t.localPosition = new Vector3(c.x, 0f, c.y);
            return t;
        }

        /// <summary>Tint a piece's opaque materials (render queue up to 2500); transparent ones
        /// keep their colour, and white leaves the piece as it is.</summary>
        private static void Tint(GameObject piece, Color tint)
        {
            if (piece == null || tint == Color.white)
            {
                return;
            }
            foreach (Renderer renderer in piece.GetComponentsInChildren<Renderer>(true))
            {
                Material[] mats = renderer.sharedMaterials;
                bool any = false;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (mats[i] != null && mats[i].renderQueue <= 2500)
                    {
                        mats[i] = MaterialFactory.Tinted(mats[i], tint);
                        any = true;
                    }
                }
                if (any)
                {
                    renderer.sharedMaterials = mats;
                }
            }
        }
        private struct Environment
        {
            public Material Skybox;
            public AmbientMode Mode;
            public float Intensity;
            public float ReflectionIntensity;
            public Color Light, Sky, Equator, Ground;
            public DefaultReflectionMode Reflection;
            public bool Fog;
            public Light Sun;
        }
    }
}
