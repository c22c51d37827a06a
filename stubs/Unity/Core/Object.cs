// Stand-in for Unity (UnityEngine.Object): not Unity's code; only what ALLATRO's scripts call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public partial class Object
    {
        static int _nextId;
        readonly int _id = ++_nextId;
        internal bool _destroyed, _destroyQueued;

        string _name;
        public string name
        {
            get => this is Component c && c.gameObject != null ? c.gameObject.name : _name;
            set { if (this is Component c && c.gameObject != null) c.gameObject.name = value; else _name = value; }
        }
        public HideFlags hideFlags { get; set; }
        public override string ToString() => (name ?? "") + " (" + GetType().FullName + ")";

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o._destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, null) || a._destroyed ? ReferenceEquals(b, null) || b._destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && this == null;
        public override int GetHashCode() => _id;

        public static void Destroy(Object obj) => StandIn.Host.QueueDestroy(obj);
        public static void Destroy(Object obj, float t) { if (t <= 0f) Destroy(obj); else StandIn.Host.QueueDestroy(obj, t); }
        public static void DestroyImmediate(Object obj) => StandIn.Host.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target) => StandIn.Host.KeepOnLoad(target);

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude).FirstOrDefault();
        /// <summary>
        /// The sortMode argument is ignored in this stub, so results come in the host's object
        /// order, with each object's components after it; Unity sorts by instance ID when given
        /// FindObjectsSortMode.InstanceID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode = FindObjectsSortMode.None) where T : Object
        {
            var found = new List<T>();
            foreach (var go in StandIn.Host.AllObjects())
            {
                if (inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (var c in go._components) if (c is T t && !c._destroyed) found.Add(t);
            }
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = Instantiate(original, null, false);
            var t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null) t.SetPositionAndRotation(position, rotation);
            return copy;
        }
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return (T)(Object)StandIn.Cloner.CloneTree(go, null, parent, worldPositionStays);
            if (original is Component c)
            {
                var map = new Dictionary<Object, Object>();
                StandIn.Cloner.CloneTree(c.gameObject, map, parent, worldPositionStays);
                return (T)map[c];
            }
            if (original is ScriptableObject so) { var copy = (T)(Object)StandIn.Cloner.CloneObject(so); copy.name = so.name + "(Clone)"; return copy; }
            // An Object that is not a GameObject, Component or ScriptableObject keeps the
            // original's name here, since CloneObject copies it unchanged; Unity appends (Clone)
            // to the name of every instantiated object.
            return (T)StandIn.Cloner.CloneObject(original);
        }
    }

    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }
}

namespace UnityEngine.StandIn
{
    /// <summary>Instantiate's copy: the tree is rebuilt, each component gets its fields copied; references into the copied tree are remapped.</summary>
    static class Cloner
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, Transform parent, bool worldPositionStays)
        {
            map ??= new Dictionary<Object, Object>();
            var pairs = new List<(Component from, Component to)>();
            GameObject copy;
            using (Host.Suspend())
            {
                copy = Build(src, map, pairs);
                copy.name = src.name + "(Clone)";
                foreach (var (from, to) in pairs) CopyFields(from, to, map, from.GetType(), 0);
            }
            copy.transform.SetParent(parent, worldPositionStays);
            Host.Adopt(copy);
            return copy;
        }

        static GameObject Build(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go._activeSelf = src._activeSelf; go.tag = src.tag; go.layer = src.layer; go.hideFlags = src.hideFlags;
            map[src] = go;
            foreach (var c in src._components)
            {
                if (c._destroyed) continue;
                if (c is Transform t) { go.transform.CopyFrom(t); map[c] = go.transform; continue; }
                var n = go.AddRaw(c.GetType());
                if (c is Behaviour b) ((Behaviour)n)._enabled = b._enabled;
                map[c] = n;
                pairs.Add((c, n));
            }
            foreach (Transform child in src.transform) Build(child.gameObject, map, pairs).transform.SetParent(go.transform, false);
            return go;
        }

        internal static object CloneObject(Object src)
        {
            var copy = (Object)Activator.CreateInstance(src.GetType(), true);
            CopyFields(src, copy, new Dictionary<Object, Object> { [src] = copy }, src.GetType(), 0);
            copy.name = src.name;
            return copy;
        }

        static void CopyFields(object from, object to, Dictionary<Object, Object> map, Type type, int depth)
        {
            bool stand = false;
            for (var t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            {
                stand = t.Assembly == typeof(Object).Assembly;
                foreach (var f in t.GetFields(Fields))
                {
                    if (f.IsInitOnly && !stand || f.IsLiteral || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (!stand && (f.IsDefined(typeof(NonSerializedAttribute)) || !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null)) continue;
                    if (Copy(f.GetValue(from), f.GetValue(to), map, depth, stand, out var v)) f.SetValue(to, v);
                }
            }
        }

        static bool Copy(object v, object fresh, Dictionary<Object, Object> map, int depth, bool stand, out object result)
        {
            result = v;
            if (v == null || v is string || v.GetType().IsValueType) return true;
            if (v is Object o) { if (map.TryGetValue(o, out var m)) result = m; return true; }
            if (depth > 8) return false;
            var type = v.GetType();
            if (v is Array a)
            {
                var arr = Array.CreateInstance(type.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) if (Copy(a.GetValue(i), null, map, depth + 1, stand, out var e)) arr.SetValue(e, i);
                result = arr; return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)v) list.Add(Copy(item, null, map, depth + 1, stand, out var e) ? e : null);
                result = list; return true;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && type.Assembly != typeof(object).Assembly || stand && type.Assembly == typeof(Object).Assembly)
            {
                if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) == null) return true;
                var n = Activator.CreateInstance(type, true);
                CopyFields(v, n, map, type, depth + 1);
                result = n; return true;
            }
            return fresh == null && stand;
        }
    }
}
