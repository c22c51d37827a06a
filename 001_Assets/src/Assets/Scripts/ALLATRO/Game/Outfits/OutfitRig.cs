namespace ALLATRO.Game.Outfits
{
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>Marks a piece's root, so a pass can find it among the body's renderers without
/// going by name.</summary>
[DisallowMultipleComponent]
public sealed class OutfitPieceTag : MonoBehaviour
{
    public string Look;
    public string Piece;
    public OutfitSlot Slot;
    public bool Transparent;

    public static bool IsPiece(Renderer r)
    {
        return r != null && r.GetComponentInParent<OutfitPieceTag>(true) != null;
    }

    /// <summary>Whether the renderer belongs to a piece in the Inside slot.</summary>
    public static bool IsInside(Renderer r)
    {
        var p = r != null ? r.GetComponentInParent<OutfitPieceTag>(true) : null;
        return p != null && p.Slot == OutfitSlot.Inside;
    }
}

/// <summary>A look worn by a body: its pieces rebuilt against this body from the one stored
/// asset per look.
///
/// A piece moves with its bone: skinned pieces carry bind poses, and the rest are children of
/// one. Meshes are shared, so a skinned one is redirected through a rebound copy; the geometry
/// itself is never written. Chains are rebuilt from the asset and driven by
/// <see cref="OutfitChainSpring"/>.</summary>
[DisallowMultipleComponent]
public sealed class OutfitRig : MonoBehaviour
{
    [System.NonSerialized] string _look = "";

    [System.NonSerialized] OutfitContext _context;
    [System.NonSerialized] int _expected;
    [System.NonSerialized] readonly List<GameObject> _pieces = new List<GameObject>();
    [System.NonSerialized] readonly List<GameObject> _chains = new List<GameObject>();

    public string LookId => _look;
    public OutfitContext Context => _context;
    public int PieceCount => _pieces.Count;
    public IReadOnlyList<GameObject> Pieces => _pieces;

    // A look's meshes are shared; the rebound copies carry the look's bind poses.
    static readonly Dictionary<Mesh, Mesh> Rebound = new Dictionary<Mesh, Mesh>();
    static readonly HashSet<string> Warned = new HashSet<string>();

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        Rebound.Clear();
        Warned.Clear();
    }

    /// <summary>Dress a body with a look, or strip it: an empty id, or an id this client does
    /// not have. Safe to call every time the look changes.</summary>
    public static OutfitRig Dress(GameObject body, string lookId, int archetype, OutfitContext context)
    {
        if (body == null) return null;
        lookId = OutfitCatalog.Clean(lookId);
        var rig = body.GetComponent<OutfitRig>();
        if (lookId.Length == 0)
        {
            if (rig != null) rig.Clear();
            return rig;
        }
        if (rig == null) rig = body.AddComponent<OutfitRig>();
        if (rig._look == lookId && rig._context == context && rig.Intact) return rig;
        rig.Clear();
        rig._look = lookId;
        rig._context = context;
        var asset = OutfitCatalog.Get(lookId);
        if (asset == null) return rig;   // not this client's: the body wears its dye alone
        if (asset.Body != archetype)
        {
            if (Warned.Add(lookId + "/" + archetype)) Debug.LogWarning("[Outfit] '" + lookId + "' is fitted to the " + BodyArchetypes.Key(asset.Body) + " body, not " + BodyArchetypes.Key(archetype) + ": its pieces stay off");
            return rig;
        }
        if (context == OutfitContext.Play && !asset.Wearable) return rig;
        rig.Build(asset);
        return rig;
    }

    public static void Undress(GameObject body)
    {
        var rig = body != null ? body.GetComponent<OutfitRig>() : null;
        if (rig != null) rig.Clear();
    }

    /// <summary>Whether every piece this look should have is still standing. A piece destroyed
    /// from outside leaves a hole, and a rig with a hole in it is not intact, so re-asking
    /// rebuilds it whole.</summary>
    bool Intact
    {
        get
        {
            if (_pieces.Count != _expected) return false;
            foreach (var piece in _pieces) if (piece == null) return false;
            return true;
        }
    }

    /// <summary>Take the look off: destroy the pieces and chains that were made.</summary>
    public void Clear()
    {
        foreach (var piece in _pieces) Drop(piece);
        foreach (var chain in _chains) Drop(chain);
        _pieces.Clear();
        _chains.Clear();
        _expected = 0;
        _look = "";
    }

    static void Drop(GameObject go)
    {
        if (go == null) return;
        go.SetActive(false);
        go.transform.SetParent(null, false);
        if (Application.isPlaying) Object.Destroy(go);
        else Object.DestroyImmediate(go);
    }

    // --- build -----------------------------------------------------------

    void Build(OutfitAsset asset)
    {
        var bones = BoneMap(transform);
        var bodyLayer = BodyLayer();
        foreach (var chain in asset.Chains) MakeChain(chain, bones);   // before the pieces, which may hang from one
        foreach (var piece in asset.Pieces)
        {
            if (piece == null || piece.Prefab == null) continue;
            _expected++;
            var parent = Find(bones, piece.Bone) ?? transform;
            var go = Object.Instantiate(piece.Prefab, parent, false);
            go.name = piece.Prefab.name;
            go.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
            go.transform.localScale = Vector3.one;
            foreach (var skin in go.GetComponentsInChildren<OutfitSkinBinding>(true)) Bind(skin, bones, parent);
            foreach (var tr in go.GetComponentsInChildren<Transform>(true)) tr.gameObject.layer = bodyLayer;
            _pieces.Add(go);
        }
    }

    /// <summary>The layer the body's own geometry lives on, sampled from it rather than
    /// written down.</summary>
    int BodyLayer()
    {
        foreach (var r in GetComponentsInChildren<Renderer>(true))
        {
            if (r.name == "Body" || r.name == "ARMS" || r.name == "LEGS") return r.gameObject.layer;
        }
        return gameObject.layer;
    }

    // A chain's joints are rebuilt from the asset's rest poses, under the bone its root hangs from.
    void MakeChain(OutfitChain chain, Dictionary<string, Transform> bones)
    {
        if (chain == null || chain.Bones == null || chain.Bones.Length == 0) return;
        var parent = Find(bones, chain.Parent);
        if (parent == null) return;
        var joints = new Transform[chain.Bones.Length];
        var at = parent;
        for (var i = 0; i < chain.Bones.Length; i++)
        {
            var go = new GameObject(chain.Bones[i]);
            var t = go.transform;
            t.SetParent(at, false);
            t.SetLocalPositionAndRotation(At(chain.Positions, i, Vector3.zero), At(chain.Rotations, i, Quaternion.identity));
            t.localScale = At(chain.Scales, i, Vector3.one);
            go.layer = at.gameObject.layer;
            bones[chain.Bones[i]] = t;     // so a piece may hang from the chain
            joints[i] = t;
            at = t;
        }
        _chains.Add(joints[0].gameObject);
        joints[0].gameObject.AddComponent<OutfitChainSpring>().Bind(joints);
    }

    static T At<T>(T[] values, int i, T fallback) { return values != null && i < values.Length ? values[i] : fallback; }

    static void Bind(OutfitSkinBinding binding, Dictionary<string, Transform> bones, Transform fallback)
    {
        var skin = binding.GetComponent<SkinnedMeshRenderer>();
        if (skin == null || skin.sharedMesh == null) return;
        var map = new Transform[binding.Bones.Length];
        for (var i = 0; i < map.Length; i++) map[i] = Find(bones, binding.Bones[i]) ?? fallback;   // a bone the body does not have binds to the piece's parent
        skin.sharedMesh = Rebind(skin.sharedMesh, binding.Bindposes);
        skin.bones = map;
        skin.rootBone = Find(bones, binding.RootBone) ?? fallback;
        skin.localBounds = binding.LocalBounds;
        skin.updateWhenOffscreen = false;
        skin.enabled = true;
    }

    // The source mesh is shared, so the bind poses go on a copy that is reused for every
    // piece using the same source.
    static Mesh Rebind(Mesh source, Matrix4x4[] bindposes)
    {
        if (Rebound.TryGetValue(source, out var copy) && copy != null) return copy;
        if (Rebound.ContainsValue(source)) return source;      // already a rebound copy
        if (bindposes == null || bindposes.Length != source.bindposeCount)
        {
            Debug.LogWarning("[Outfit] " + source.name + ": " + (bindposes != null ? bindposes.Length : 0) + " bind poses for " + source.bindposeCount + " bones; the FBX's own are kept");
            return source;
        }
        copy = Object.Instantiate(source);
        copy.name = source.name + " (outfit)";
        copy.bindposes = bindposes;
        Rebound[source] = copy;
        return copy;
    }

    static Dictionary<string, Transform> BoneMap(Transform root)
    {
        var map = new Dictionary<string, Transform>(System.StringComparer.Ordinal);
        foreach (var tr in root.GetComponentsInChildren<Transform>(true))
        {
            if (!map.ContainsKey(tr.name)) map[tr.name] = tr;
        }
        return map;
    }

    /// <summary>A bone by its exact name, or else with underscores read as spaces.</summary>
    static Transform Find(Dictionary<string, Transform> bones, string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        if (bones.TryGetValue(name, out var t)) return t;
        if (name.IndexOf('_') >= 0 && bones.TryGetValue(name.Replace('_', ' '), out t)) return t;
        return null;
    }
}
}
