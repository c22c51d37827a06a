// Stand-in for Unity (Resources, ResourceRequest, AsyncOperation): not Unity's code; only what ALLATRO's scripts call.
//
// Resources.Load<T>(path) reads <resources folder>/<path>.<ext> (the folder StandIn.Host.Init names):
//   TextAsset   <path>.txt, <path>.bytes, or any other <path>.* file (not .png/.view/.asset)
//   Texture2D   <path>.png
//   GameObject  <path>.view   a prefab (Load<SomeComponent> gives that component on its root); Object.Instantiate copies it
//   any other   <path>.asset  a ScriptableObject (or another Object type with a parameterless constructor)
// A missing resource is null. Results are cached per path and type.
//
// .view, one node per line:   node/path Component Component ... key=value key=value ...
//   '#' starts a comment line; blank lines are skipped. The path is relative to the view's root (named after the file);
//   `.` is the root itself; missing parents are made on the way. A node gets a RectTransform if its line names RectTransform
//   or its parent has one. Components are named by type name (simple or full), looked up in the game's assemblies and
//   UnityEngine; one already on the node is reused. key=value sets a field or property (public or not) on the first
//   component of the node that has it (`Type.key=value` names the component; `a.b=value` goes into a member);
//   `active=false`, `tag=...`, `layer=...` set the GameObject's. A node may appear on several lines.
//   Example:   Panel/Tabs/Style RectTransform Image Button
//              Panel/Tabs/Style/Label RectTransform TextMeshProUGUI text="Style" fontSize=24
// .asset:  first line `type <FullTypeName>`, then one `Field value` per line ('#' comments).
//   `Field + value` appends an element to a list or array field; for an element of a [Serializable] class the value is
//   `key=value key=value ...`. `A.B value` goes into a member.
//   Example:   type ALLATRO.Game.VisualLibrary
//              HudPrefab @UI/Hud
//              Bodies + Archetype=1 Prefab=@Bodies/tall
// Values (both formats): numbers and bools as written; enums by name (`A|B` for flags); strings bare or "quoted"
//   (\" \\ \n escapes); vectors, colours, rects as comma lists `1,2,3` (colours also #RRGGBB / #RRGGBBAA); `null`;
//   `@Some/Path` another resource (loaded as the member's type); in a view `&node/path` a node of the same view
//   (the GameObject, or its component of the member's type); list and array values separated by `;`.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public partial class AsyncOperation { }

    public partial class ResourceRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public static partial class Resources
    {
        static readonly Dictionary<string, Object> Cache = new Dictionary<string, Object>();
        static readonly string[] NotText = { ".png", ".view", ".asset", ".meta" };

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static ResourceRequest LoadAsync<T>(string path) where T : Object => new ResourceRequest { asset = Load<T>(path) };
        public static void UnloadAsset(Object assetToUnload) { foreach (var k in Cache.Where(kv => kv.Value == assetToUnload).Select(kv => kv.Key).ToList()) Cache.Remove(k); }

        public static Object Load(string path, Type type)
        {
            if (string.IsNullOrEmpty(path) || StandIn.Host.ResourcesFolder == null) return null;
            string key = path + "|" + type.FullName;
            if (Cache.TryGetValue(key, out var hit) && hit != null) return hit;
            Object result = null;
            try { result = Read(path, type); }
            catch (Exception e) { Debug.LogError("Resources: " + path + ": " + e.Message); }
            if (result != null) Cache[key] = result;
            return result;
        }

        static Object Read(string path, Type type)
        {
            var full = Path.Combine(StandIn.Host.ResourcesFolder, path);
            var dir = Path.GetDirectoryName(full);
            if (!Directory.Exists(dir)) return null;
            var name = Path.GetFileName(full);
            var files = Directory.GetFiles(dir, name + ".*").Where(f => Path.GetFileNameWithoutExtension(f) == name).ToList();
            string Ext(string e) => files.FirstOrDefault(f => Path.GetExtension(f).Equals(e, StringComparison.OrdinalIgnoreCase));

            bool any = type == typeof(Object);
            if ((any || type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type)) && Ext(".view") is { } view)
            {
                var go = StandIn.ViewReader.Read(view, name);
                return type == typeof(GameObject) || any ? go : go.GetComponent(type);
            }
            if ((any || typeof(Texture2D).IsAssignableFrom(type) || type == typeof(Texture)) && Ext(".png") is { } png)
            {
                var tex = new Texture2D(2, 2) { name = name };
                tex.LoadImage(File.ReadAllBytes(png));
                return tex;
            }
            if (Ext(".asset") is { } asset && StandIn.ViewReader.ReadAsset(asset, name) is { } a && type.IsInstanceOfType(a)) return a;
            if ((any || type == typeof(TextAsset)) && files.FirstOrDefault(f => !NotText.Contains(Path.GetExtension(f).ToLowerInvariant())) is { } text)
                return new TextAsset(File.ReadAllBytes(text)) { name = name };
            return null;
        }
    }
}

namespace UnityEngine.StandIn
{
    /// <summary>Reads the plain .view and .asset formats described at the top of this file.</summary>
    static class ViewReader
    {
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static GameObject Read(string file, string name)
        {
            var nodes = new Dictionary<string, GameObject>();
            var sets = new List<(GameObject go, List<Component> comps, string key, string value)>();
            GameObject root;
            using (Host.AssetScope())
            {
                root = new GameObject(name);
                nodes["."] = root;
                foreach (var raw in File.ReadAllLines(file))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    var tokens = Tokenize(line);
                    bool rect = tokens.Contains("RectTransform");
                    var go = Node(nodes, tokens[0].Trim('/'), rect);
                    var comps = new List<Component>();
                    foreach (var t in tokens.Skip(1))
                    {
                        int eq = t.IndexOf('=');
                        if (eq > 0) { sets.Add((go, comps, t.Substring(0, eq), t.Substring(eq + 1))); continue; }
                        var type = FindType(t, typeof(Component));
                        if (type == null) { Debug.LogWarning("view " + name + ": no component type " + t); continue; }
                        comps.Add(go.GetComponent(type) is { } have && have.GetType() == type ? have : go.AddComponent(type));
                    }
                }
                foreach (var (go, comps, key, value) in sets)
                {
                    try { SetOnNode(go, comps, key, value, nodes); }
                    catch (Exception e) { Debug.LogWarning("view " + name + ": " + Host.PathOf(go) + " " + key + ": " + e.Message); }
                }
            }
            return root;
        }

        static GameObject Node(Dictionary<string, GameObject> nodes, string path, bool rect)
        {
            if (path == "" || path == ".") { if (rect) nodes["."].AddComponent<RectTransform>(); return nodes["."]; }
            if (nodes.TryGetValue(path, out var go)) { if (rect) go.AddComponent<RectTransform>(); return go; }
            int slash = path.LastIndexOf('/');
            var parent = slash < 0 ? nodes["."] : Node(nodes, path.Substring(0, slash), false);
            go = new GameObject(path.Substring(slash + 1), rect || parent.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.transform.SetParent(parent.transform, false);
            return nodes[path] = go;
        }

        static void SetOnNode(GameObject go, List<Component> comps, string key, string value, Dictionary<string, GameObject> nodes)
        {
            Func<string, Type, object> refs = (p, t) =>
            {
                if (!nodes.TryGetValue(p.Trim('/'), out var n)) throw new Exception("no node " + p);
                return t.IsInstanceOfType(n) ? n : n.GetComponent(t);
            };
            switch (key)
            {
                case "active": go.SetActive(bool.Parse(value)); return;
                case "tag": go.tag = value; return;
                case "layer": go.layer = int.Parse(value); return;
            }
            int dot = key.IndexOf('.');
            if (dot > 0 && FindType(key.Substring(0, dot), typeof(Component)) is { } ct && go.GetComponent(ct) is { } named)
            {
                SetMember(named, key.Substring(dot + 1), value, refs);
                return;
            }
            var first = dot > 0 ? key.Substring(0, dot) : key;
            foreach (var c in comps.Concat(go.GetComponents<Component>()))
                if (Member(c.GetType(), first) != null) { SetMember(c, key, value, refs); return; }
            throw new Exception("no component with a member " + first);
        }

        internal static Object ReadAsset(string file, string name)
        {
            var lines = File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0 && l[0] != '#').ToList();
            if (lines.Count == 0 || !lines[0].StartsWith("type ")) { Debug.LogWarning("asset " + name + ": first line is not `type <TypeName>`"); return null; }
            var type = FindType(lines[0].Substring(5).Trim(), typeof(Object));
            if (type == null) { Debug.LogWarning("asset " + name + ": no type " + lines[0].Substring(5)); return null; }
            var obj = (Object)Make(type);
            obj.name = name;
            foreach (var line in lines.Skip(1))
            {
                var tokens = Tokenize(line);
                try
                {
                    if (tokens.Count > 1 && tokens[1] == "+") Append(obj, tokens[0], tokens.Skip(2).ToList());
                    else SetMember(obj, tokens[0], string.Join(" ", tokens.Skip(1)), null);
                }
                catch (Exception e) { Debug.LogWarning("asset " + name + ": " + tokens[0] + ": " + e.Message); }
            }
            return obj;
        }

        // A type without a parameterless constructor (Material) is made with default arguments.
        static object Make(Type type) => type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null ? Activator.CreateInstance(type, true)
            : type.GetConstructors().OrderBy(c => c.GetParameters().Length).Select(c =>
            {
                try { return c.Invoke(c.GetParameters().Select(p => p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray()); }
                catch (Exception) { return null; }
            }).FirstOrDefault(o => o != null) ?? throw new Exception("can't make a " + type.Name);

        static void Append(object target, string field, List<string> rest)
        {
            var m = Member(target.GetType(), field) ?? throw new Exception("no member " + field);
            var type = TypeOf(m);
            var elemType = type.IsArray ? type.GetElementType() : type.GetGenericArguments().FirstOrDefault() ?? throw new Exception("not a list");
            object elem;
            if (elemType.IsClass && elemType != typeof(string) && !typeof(Object).IsAssignableFrom(elemType) || elemType.IsValueType && rest.Any(r => r.Contains('=')))
            {
                elem = Activator.CreateInstance(elemType, true);
                foreach (var kv in rest) { int eq = kv.IndexOf('='); elem = SetMember(elem, kv.Substring(0, eq), kv.Substring(eq + 1), null); }
            }
            else elem = Convert(string.Join(" ", rest), elemType, null);
            var current = Get(m, target);
            if (type.IsArray)
            {
                var old = (Array)current ?? Array.CreateInstance(elemType, 0);
                var arr = Array.CreateInstance(elemType, old.Length + 1);
                old.CopyTo(arr, 0); arr.SetValue(elem, old.Length);
                Set(m, target, arr);
            }
            else
            {
                if (current == null) Set(m, target, current = Activator.CreateInstance(type));
                ((IList)current).Add(elem);
            }
        }

        /// <summary>Sets a (dotted) member path on target; returns target (a struct comes back changed).</summary>
        static object SetMember(object target, string path, string value, Func<string, Type, object> refs)
        {
            int dot = path.IndexOf('.');
            var m = Member(target.GetType(), dot < 0 ? path : path.Substring(0, dot)) ?? throw new Exception("no member " + path);
            if (dot < 0) Set(m, target, Convert(value, TypeOf(m), refs));
            else
            {
                var inner = Get(m, target) ?? Activator.CreateInstance(TypeOf(m), true);
                Set(m, target, SetMember(inner, path.Substring(dot + 1), value, refs));
            }
            return target;
        }

        static MemberInfo Member(Type type, string name)
        {
            foreach (var ignoreCase in new[] { false, true })
                for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    var cmp = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                    var p = t.GetProperties(Members).FirstOrDefault(x => x.Name.Equals(name, cmp) && x.CanWrite && x.GetIndexParameters().Length == 0);
                    if (p != null) return p;
                    var f = t.GetFields(Members).FirstOrDefault(x => x.Name.Equals(name, cmp) && !x.IsLiteral);
                    if (f != null) return f;
                }
            return null;
        }
        static Type TypeOf(MemberInfo m) => m is FieldInfo f ? f.FieldType : ((PropertyInfo)m).PropertyType;
        static object Get(MemberInfo m, object o) => m is FieldInfo f ? f.GetValue(o) : ((PropertyInfo)m).GetValue(o);
        static void Set(MemberInfo m, object o, object v) { if (m is FieldInfo f) f.SetValue(o, v); else ((PropertyInfo)m).SetValue(o, v); }

        static object Convert(string s, Type type, Func<string, Type, object> refs)
        {
            if (s == "null") return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (type == typeof(string)) return s;
            if (type.IsEnum)
            {
                long bits = 0;
                foreach (var part in s.Split('|')) bits |= System.Convert.ToInt64(Enum.Parse(type, part.Trim(), true));
                return Enum.ToObject(type, bits);
            }
            if (type.IsPrimitive) return System.Convert.ChangeType(s, type, CultureInfo.InvariantCulture);
            if (typeof(Object).IsAssignableFrom(type))
            {
                if (s.StartsWith("@")) return Resources.Load(s.Substring(1), type);
                if (s.StartsWith("&") && refs != null) return refs(s.Substring(1), type);
                throw new Exception("a reference is @Resource/Path" + (refs != null ? " or &node/path" : "") + ": " + s);
            }
            if (type.IsArray || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var et = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = s.Length == 0 ? new object[0] : s.Split(';').Select(x => Convert(x.Trim(), et, refs)).ToArray();
                if (type.IsArray) { var a = Array.CreateInstance(et, items.Length); for (int i = 0; i < items.Length; i++) a.SetValue(items[i], i); return a; }
                var list = (IList)Activator.CreateInstance(type);
                foreach (var i in items) list.Add(i);
                return list;
            }
            if (type.IsValueType)
            {
                var nums = s.StartsWith("#") ? Hex(s, type.Name == "Color32") : s.Split(',').Select(x => double.Parse(x.Trim(), CultureInfo.InvariantCulture)).ToArray();
                var ctor = type.GetConstructors().FirstOrDefault(c => c.GetParameters().Length == nums.Length && c.GetParameters().All(p => p.ParameterType.IsPrimitive));
                if (ctor == null) throw new Exception("no way to make a " + type.Name + " from " + s);
                return ctor.Invoke(ctor.GetParameters().Select((p, i) => System.Convert.ChangeType(nums[i], p.ParameterType, CultureInfo.InvariantCulture)).ToArray());
            }
            throw new Exception("can't read a " + type.Name);
        }

        static double[] Hex(string s, bool bytes)
        {
            var h = s.Substring(1);
            if (h.Length == 6) h += "FF";
            return Enumerable.Range(0, 4).Select(i => int.Parse(h.Substring(i * 2, 2), NumberStyles.HexNumber) / (bytes ? 1.0 : 255.0)).ToArray();
        }

        static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>();
        static Type FindType(string name, Type baseType)
        {
            if (Types.TryGetValue(name, out var hit)) return hit;
            var all = Host.GameAssemblies.Append(typeof(Object).Assembly).SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
                .Where(t => baseType.IsAssignableFrom(t) && !t.IsAbstract);
            return Types[name] = all.FirstOrDefault(t => t.FullName == name) ?? all.FirstOrDefault(t => t.Name == name);
        }

        /// <summary>Splits on spaces outside double quotes; quotes are removed and \" \\ \n unescaped.</summary>
        static List<string> Tokenize(string line)
        {
            var tokens = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false, any = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (quoted && c == '\\' && i + 1 < line.Length) { char n = line[++i]; sb.Append(n == 'n' ? '\n' : n); }
                else if (c == '"') { quoted = !quoted; any = true; }
                else if (!quoted && char.IsWhiteSpace(c)) { if (sb.Length > 0 || any) tokens.Add(sb.ToString()); sb.Clear(); any = false; }
                else sb.Append(c);
            }
            if (sb.Length > 0 || any) tokens.Add(sb.ToString());
            return tokens;
        }
    }
}
