// Stand-in for Unity (cameras, lights, renderers, materials, shaders, meshes): not Unity's code; only what ALLATRO's scripts call.
// Keeps values and draws nothing; a camera's projection math (world/viewport/screen, rays) is real.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum LineAlignment { View, TransformZ }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    public partial class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsByType<Camera>(FindObjectsInactive.Exclude))
                    if (c.enabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool allowHDR { get; set; } = true;
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public RenderTexture targetTexture { get; set; }
        public int pixelWidth => (int)(rect.width * (targetTexture != null ? targetTexture.width : Screen.width));
        public int pixelHeight => (int)(rect.height * (targetTexture != null ? targetTexture.height : Screen.height));
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;
        public void Render() { }

        // Half the view height at distance z.
        float HalfHeight(float z) => orthographic ? orthographicSize : MathF.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * z;
        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float h = HalfHeight(l.z);
            if (h == 0) return new Vector3(0.5f, 0.5f, l.z);
            return new Vector3(l.x / (h * aspect) * 0.5f + 0.5f, l.y / h * 0.5f + 0.5f, l.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 v)
        {
            float h = HalfHeight(v.z);
            var l = new Vector3((v.x - 0.5f) * 2f * h * aspect, (v.y - 0.5f) * 2f * h, v.z);
            return transform.position + transform.rotation * l;
        }
        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            var v = WorldToViewportPoint(p);
            return new Vector3(v.x * pixelWidth + rect.x * Screen.width, v.y * pixelHeight + rect.y * Screen.height, v.z);
        }
        public Ray ViewportPointToRay(Vector3 v)
        {
            var near = ViewportToWorldPoint(new Vector3(v.x, v.y, nearClipPlane));
            return new Ray(near, orthographic ? transform.rotation * Vector3.forward : near - transform.position);
        }
        public Ray ScreenPointToRay(Vector3 p) => ViewportPointToRay(new Vector3(
            pixelWidth > 0 ? (p.x - rect.x * Screen.width) / pixelWidth : 0, pixelHeight > 0 ? (p.y - rect.y * Screen.height) / pixelHeight : 0, 0));
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
    }

    public partial class ReflectionProbe : Behaviour
    {
        public ReflectionProbeMode mode { get; set; }
        public ReflectionProbeRefreshMode refreshMode { get; set; }
        public ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; }
        public ReflectionProbeClearFlags clearFlags { get; set; } = ReflectionProbeClearFlags.Skybox;
        public Vector3 size { get; set; } = new Vector3(10, 10, 10);
        public int resolution { get; set; } = 128;
        public int importance { get; set; } = 1;
        public int cullingMask { get; set; } = -1;
        public bool boxProjection { get; set; }
        public Texture texture { get; private set; }
        /// <summary>
        /// Returns 0 and renders nothing, so texture stays null; in Unity it starts a render and
        /// returns an id to poll.
        /// </summary>
        public int RenderProbe() => 0;
    }

    public partial class Skybox : Behaviour
    {
        public Material material { get; set; }
    }

    public static partial class RenderSettings
    {
        public static Light sun { get; set; }
        public static Material skybox { get; set; }
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f);
        public static Color ambientSkyColor { get => ambientLight; set => ambientLight = value; }
        public static Color ambientEquatorColor { get; set; } = new Color(0.11f, 0.13f, 0.13f);
        public static Color ambientGroundColor { get; set; } = new Color(0.05f, 0.04f, 0.03f);
        public static float ambientIntensity { get; set; } = 1f;
        public static float reflectionIntensity { get; set; } = 1f;
        public static DefaultReflectionMode defaultReflectionMode { get; set; }
        public static bool fog { get; set; }
    }

    public static partial class StaticBatchingUtility
    {
        public static void Combine(GameObject root) { }
    }

    public static partial class DynamicGI
    {
        public static void UpdateEnvironment() { }
    }

    public static partial class LayerMask
    {
        // No layers are named in this stand-in's project settings.
        public static int NameToLayer(string layerName) => -1;
    }

    public partial class Shader : Object
    {
        static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();
        internal static readonly Dictionary<int, object> Globals = new Dictionary<int, object>();
        /// <summary>
        /// Ids are handed out as 1, 2, 3 in order of first request, so a name's id depends on call
        /// order and matches none of Unity's ids.
        /// </summary>
        public static int PropertyToID(string name)
        {
            lock (Ids) { if (!Ids.TryGetValue(name, out var id)) Ids[name] = id = Ids.Count + 1; return id; }
        }
        /// <summary>
        /// Any name yields a shader, created and cached on first request, whereas Unity's
        /// Shader.Find returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!Found.TryGetValue(name, out var s)) Found[name] = s = new Shader { name = name };
            return s;
        }
        public static void SetGlobalFloat(int id, float v) => Globals[id] = v;
        public static void SetGlobalColor(int id, Color v) => Globals[id] = v;
    }

    public partial class ShaderVariantCollection : Object
    {
        public bool isWarmedUp { get; private set; }
        public void WarmUp() => isWarmedUp = true;
    }

    // Property values by id, shared by Material and MaterialPropertyBlock.
    public partial class MaterialProps
    {
        internal readonly Dictionary<int, object> Values = new Dictionary<int, object>();
        internal T Get<T>(int id, T fallback) => Values.TryGetValue(id, out var v) && v is T t ? t : fallback;
    }

    public partial class Material : Object
    {
        static readonly int ColorId = Shader.PropertyToID("_Color"), MainTexId = Shader.PropertyToID("_MainTex");
        readonly MaterialProps _p = new MaterialProps();
        readonly HashSet<string> _keywords = new HashSet<string>();
        readonly Dictionary<string, string> _tags = new Dictionary<string, string>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public bool enableInstancing { get; set; }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue; enableInstancing = source.enableInstancing;
            globalIlluminationFlags = source.globalIlluminationFlags;
            foreach (var kv in source._p.Values) _p.Values[kv.Key] = kv.Value;
            _keywords.UnionWith(source._keywords);
            foreach (var kv in source._tags) _tags[kv.Key] = kv.Value;
        }
        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
        public Texture mainTexture { get => GetTexture(MainTexId); set => SetTexture(MainTexId, value); }
        // A property is known once it holds a value (no shader source to read it from).
        public bool HasProperty(int id) => _p.Values.ContainsKey(id);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void SetFloat(int id, float v) => _p.Values[id] = v;
        public void SetFloat(string name, float v) => SetFloat(Shader.PropertyToID(name), v);
        public float GetFloat(int id) => _p.Get(id, 0f);
        public void SetColor(int id, Color v) => _p.Values[id] = v;
        public void SetColor(string name, Color v) => SetColor(Shader.PropertyToID(name), v);
        public Color GetColor(int id) => _p.Get(id, Color.white);
        public void SetVector(int id, Vector4 v) => _p.Values[id] = v;
        public void SetVector(string name, Vector4 v) => SetVector(Shader.PropertyToID(name), v);
        public Vector4 GetVector(int id) => _p.Get(id, Vector4.zero);
        public void SetTexture(int id, Texture v) => _p.Values[id] = v;
        public void SetTexture(string name, Texture v) => SetTexture(Shader.PropertyToID(name), v);
        public Texture GetTexture(int id) => _p.Get<Texture>(id, null);
        /// <summary>
        /// Writes the whole name_ST vector with the scale in x and y and zero in z and w, so an
        /// offset stored there is lost; Unity changes only the scale. For example, scale (2, 3)
        /// stores (2, 3, 0, 0).
        /// </summary>
        public void SetTextureScale(string name, Vector2 scale) => _p.Values[Shader.PropertyToID(name + "_ST")] = (Vector4)scale;
        public void EnableKeyword(string k) => _keywords.Add(k);
        public void DisableKeyword(string k) => _keywords.Remove(k);
        public bool IsKeywordEnabled(string k) => _keywords.Contains(k);
        public void SetOverrideTag(string tag, string value) => _tags[tag] = value;
    }

    public partial class MaterialPropertyBlock
    {
        readonly MaterialProps _p = new MaterialProps();
        internal void CopyFrom(MaterialPropertyBlock o) { _p.Values.Clear(); foreach (var kv in o._p.Values) _p.Values[kv.Key] = kv.Value; }
        public void Clear() => _p.Values.Clear();
        public bool HasFloat(int id) => _p.Values.TryGetValue(id, out var v) && v is float;
        public void SetFloat(int id, float v) => _p.Values[id] = v;
        public void SetFloat(string name, float v) => SetFloat(Shader.PropertyToID(name), v);
        public float GetFloat(int id) => _p.Get(id, 0f);
        public void SetColor(int id, Color v) => _p.Values[id] = v;
        public void SetColor(string name, Color v) => SetColor(Shader.PropertyToID(name), v);
        public void SetVector(int id, Vector4 v) => _p.Values[id] = v;
        public void SetVector(string name, Vector4 v) => SetVector(Shader.PropertyToID(name), v);
        public void SetTexture(int id, Texture v) => _p.Values[id] = v;
        public Texture GetTexture(int id) => _p.Get<Texture>(id, null);
    }

    public partial struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public partial class Mesh : Object
    {
        Vector3[] _vertices = new Vector3[0], _normals = new Vector3[0];
        Vector4[] _tangents = new Vector4[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        int[][] _subs = { new int[0] };
        public int subMeshCount { get => _subs.Length; set => Array.Resize(ref _subs, Math.Max(1, value)); }
        // All submeshes' triangles, in order.
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (var t in _subs) if (t != null) all.AddRange(t); return all.ToArray(); }
            set => _subs = new[] { (int[])value.Clone() };
        }
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public int bindposeCount => bindposes.Length;
        public Bounds bounds { get; set; }
        public bool isReadable { get; internal set; } = true;
        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])value.Clone(); }
        public Vector4[] tangents { get => (Vector4[])_tangents.Clone(); set => _tangents = (Vector4[])value.Clone(); }
        public void SetVertices(IList<Vector3> v) { _vertices = new Vector3[v.Count]; v.CopyTo(_vertices, 0); RecalculateBounds(); }
        public void SetNormals(IList<Vector3> v) { _normals = new Vector3[v.Count]; v.CopyTo(_normals, 0); }
        public void SetTangents(IList<Vector4> v) { _tangents = new Vector4[v.Count]; v.CopyTo(_tangents, 0); }
        /// <summary>
        /// Only channel 0 is kept; other channels are dropped, whereas Unity stores UVs for each
        /// channel.
        /// </summary>
        public void SetUVs(int channel, IList<Vector2> v) { if (channel == 0) { var a = new Vector2[v.Count]; v.CopyTo(a, 0); uv = a; } }
        public void SetTriangles(IList<int> t, int submesh, bool calculateBounds = true)
        {
            var a = new int[t.Count]; t.CopyTo(a, 0);
            // A submesh index past the end grows subMeshCount to fit, with any skipped submeshes
            // left null; Unity rejects an out-of-range submesh instead.
            if (submesh >= _subs.Length) subMeshCount = submesh + 1;
            _subs[submesh] = a;
            if (calculateBounds) RecalculateBounds();
        }
        public void GetVertices(List<Vector3> into) { into.Clear(); into.AddRange(_vertices); }
        public void GetNormals(List<Vector3> into) { into.Clear(); into.AddRange(_normals); }
        public void GetTangents(List<Vector4> into) { into.Clear(); into.AddRange(_tangents); }
        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { bounds = default; return; }
            Vector3 mn = _vertices[0], mx = _vertices[0];
            foreach (var v in _vertices) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
            bounds = new Bounds((mn + mx) * 0.5f, mx - mn);
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            var t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                var f = Vector3.Cross(_vertices[t[i + 1]] - _vertices[t[i]], _vertices[t[i + 2]] - _vertices[t[i]]);
                n[t[i]] += f; n[t[i + 1]] += f; n[t[i + 2]] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            _normals = n;
        }
        /// <summary>
        /// Only resizes the tangent array to the vertex count, with zero tangents; an array of the
        /// right length is kept unchanged. Unity computes tangents from normals and UVs.
        /// </summary>
        public void RecalculateTangents() { if (_tangents.Length != _vertices.Length) _tangents = new Vector4[_vertices.Length]; }
        internal void CopyTo(Mesh m)
        {
            m._vertices = (Vector3[])_vertices.Clone(); m._normals = (Vector3[])_normals.Clone(); m._tangents = (Vector4[])_tangents.Clone();
            m.uv = (Vector2[])uv.Clone(); m._subs = (int[][])_subs.Clone(); m.bounds = bounds;
        }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class Renderer : Component
    {
        Material[] _materials = new Material[0];
        MaterialPropertyBlock _block;
        public bool enabled { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public uint renderingLayerMask { get; set; } = 1;
        public int sortingOrder { get; set; }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = value != null ? (Material[])value.Clone() : new Material[0]; }
        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; }
        }
        // Unity's .material gives this renderer its own copy of the first material.
        public Material material
        {
            get { var m = sharedMaterial; if (m != null && !_owned) { m = new Material(m); sharedMaterial = m; _owned = true; } return m; }
            set { sharedMaterial = value; _owned = true; }
        }
        bool _owned;
        public void GetSharedMaterials(List<Material> into) { into.Clear(); into.AddRange(_materials); }
        public void SetPropertyBlock(MaterialPropertyBlock block) { if (block == null) _block = null; else { _block ??= new MaterialPropertyBlock(); _block.CopyFrom(block); } }
        public void SetPropertyBlock(MaterialPropertyBlock block, int materialIndex)
        {
            _slotBlocks ??= new Dictionary<int, MaterialPropertyBlock>();
            if (block == null) _slotBlocks.Remove(materialIndex);
            else { var b = new MaterialPropertyBlock(); b.CopyFrom(block); _slotBlocks[materialIndex] = b; }
        }
        Dictionary<int, MaterialPropertyBlock> _slotBlocks;
        public void GetPropertyBlock(MaterialPropertyBlock into) { if (_block != null) into.CopyFrom(_block); else into.Clear(); }
        // World bounds: the mesh's bounds through the transform (a zero box at the position when no mesh).
        public virtual Bounds bounds
        {
            get
            {
                var mesh = LocalMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                var b = mesh.bounds;
                var w = new Bounds(transform.TransformPoint(b.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    w.Encapsulate(transform.TransformPoint(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return w;
            }
        }
        internal virtual Mesh LocalMesh { get { var f = GetComponent<MeshFilter>(); return f != null ? f.sharedMesh : null; } }
    }

    public partial class MeshRenderer : Renderer
    {
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
        /// <summary>
        /// Bounds then come from the shared mesh's bind-pose bounds through this transform; Unity
        /// bases a skinned renderer's bounds on its root bone and localBounds.
        /// </summary>
        internal override Mesh LocalMesh => sharedMesh;
        // No skinning here: the bake is the mesh in its bind pose.
        public void BakeMesh(Mesh mesh, bool useScale = false) { if (sharedMesh != null && mesh != null) sharedMesh.CopyTo(mesh); }
    }

    public partial class LineRenderer : Renderer
    {
        Vector3[] _positions = new Vector3[0];
        public int positionCount { get => _positions.Length; set => Array.Resize(ref _positions, Math.Max(0, value)); }
        public void SetPosition(int i, Vector3 p) => _positions[i] = p;
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public int numCapVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
    }

    public sealed partial class GameObject
    {
        static readonly Dictionary<PrimitiveType, Mesh> Primitives = new Dictionary<PrimitiveType, Mesh>();
        // A primitive: its mesh (bounds only, as no mesh data ships), a MeshRenderer and the collider Unity gives it.
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            if (!Primitives.TryGetValue(type, out var mesh))
            {
                var size = type == PrimitiveType.Plane ? new Vector3(10, 0, 10) : type == PrimitiveType.Quad ? new Vector3(1, 1, 0)
                    : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1, 2, 1) : Vector3.one;
                Primitives[type] = mesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
            }
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                // Plane and Quad get a MeshCollider on a mesh with no triangles, so rays never hit
                // them, while in Unity they can.
                default: go.AddComponent<MeshCollider>().sharedMesh = mesh; break;
            }
            return go;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume = 4, CustomProvided = 8 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum ReflectionProbeMode { Baked, Realtime, Custom }
    public enum ReflectionProbeRefreshMode { OnAwake, EveryFrame, ViaScripting }
    public enum ReflectionProbeTimeSlicingMode { AllFacesAtOnce, IndividualFaces, NoTimeSlicing }
    public enum ReflectionProbeClearFlags { Skybox = 1, SolidColor = 2 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum DefaultReflectionMode { Skybox, Custom }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
}
