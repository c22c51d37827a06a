namespace ALLATRO.Game.Outfits
{
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>The look ids the client knows, with enough about each to list them without
/// loading a single mesh.</summary>
public static class OutfitCatalog
{
    public const string Folder = "Looks";
    public const string IndexResource = Folder + "/index";
    public const int IndexFormat = 1;
    public const int MaxIdLength = 48;

    public sealed class Entry
    {
        public string Id;
        public string Name;
        public int Body;
        public bool Wearable;
        public int Price;
        public int Pieces;
    }

    static readonly Dictionary<string, OutfitAsset> Loaded = new Dictionary<string, OutfitAsset>();
    static readonly HashSet<string> Reported = new HashSet<string>();
    static Dictionary<string, Entry> _index;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        Reload();
    }

    public static void Reload()
    {
        _index = null;
        Loaded.Clear();
        Reported.Clear();
    }

    /// <summary>A look's name on disk: the lower-case letters, digits and underscore that its
    /// stable id is made of. This is the whole path-safety rule; nothing else is allowed in
    /// a name that ends up in a Resources path.</summary>
    public static bool IsValidId(string id)
    {
        if (string.IsNullOrEmpty(id) || id.Length > MaxIdLength) return false;
        foreach (var c in id)
        {
            if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_')) return false;
        }
        return true;
    }

    /// <summary>The trimmed id if it is well formed, else <see cref="string.Empty"/>, so a
    /// caller never holds anything <see cref="Get"/> must refuse.</summary>
    public static string Clean(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return "";
        id = id.Trim();
        return IsValidId(id) ? id : "";
    }

    public static IReadOnlyDictionary<string, Entry> Index => _index ?? (_index = ReadIndex());

    public static bool TryEntry(string id, out Entry entry)
    {
        entry = null;
        id = Clean(id);
        return id.Length > 0 && Index.TryGetValue(id, out entry);
    }

    public static bool IsWearable(string id)
    {
        return TryEntry(id, out var e) && e.Wearable;
    }

    public static bool IsViewOnly(string id)
    {
        return TryEntry(id, out var e) && !e.Wearable;
    }

    public static int BodyOf(string id)
    {
        return TryEntry(id, out var e) ? e.Body : -1;
    }

    /// <summary>The look's asset, or null if this client does not have it; the body then
    /// shows its dye alone rather than failing.</summary>
    public static OutfitAsset Get(string id)
    {
        id = Clean(id);
        if (id.Length == 0) return null;
        if (Loaded.TryGetValue(id, out var cached) && cached != null) return cached;
        var asset = Resources.Load<OutfitAsset>(Folder + "/" + id);
        if (asset == null)
        {
            if (Reported.Add(id)) Debug.LogWarning("[Outfit] no look '" + id + "' in Resources/" + Folder + " (an older client, or G2/Setup/Build Looks has not run): the body wears its dye alone");
            return null;
        }
        Loaded[id] = asset;
        return asset;
    }

    static Dictionary<string, Entry> ReadIndex()
    {
        var text = Resources.Load<TextAsset>(IndexResource);
        return text != null ? Parse(text.text) : new Dictionary<string, Entry>();
    }

    /// <summary>The rows: <c>outfit &lt;id&gt; body=&lt;archetype&gt;
    /// wearable=&lt;1|0&gt; price=&lt;int&gt; pieces=&lt;int&gt; [name=&lt;display name&gt;]</c>, the name last because it
    /// is the only value with a space in it. Unknown keys and malformed rows are skipped.</summary>
    public static Dictionary<string, Entry> Parse(string text)
    {
        var catalog = new Dictionary<string, Entry>(System.StringComparer.Ordinal);
        foreach (var raw in (text ?? "").Split('\n'))
        {
            var line = raw;
            var comment = line.IndexOf('#');
            if (comment >= 0) line = line.Substring(0, comment);
            line = line.Trim();
            if (!line.StartsWith("outfit ", System.StringComparison.Ordinal)) continue;
            string name = null;
            var nameAt = line.IndexOf(" name=", System.StringComparison.Ordinal);
            if (nameAt >= 0) { name = line.Substring(nameAt + 6).Trim(); line = line.Substring(0, nameAt); }
            var parts = line.Split(new[] { ' ', '\t', '\r' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 || !IsValidId(parts[1])) continue;
            var entry = new Entry { Id = parts[1], Name = name ?? parts[1] };
            for (var i = 2; i < parts.Length; i++)
            {
                var eq = parts[i].IndexOf('=');
                if (eq <= 0) continue;
                var key = parts[i].Substring(0, eq);
                var value = parts[i].Substring(eq + 1);
                switch (key)
                {
                    case "body": if (BodyArchetypes.TryParse(value, out var archetype)) entry.Body = archetype; break;
                    case "wearable": entry.Wearable = value == "1" || value == "yes"; break;
                    case "price": int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out entry.Price); break;
                    case "pieces": int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out entry.Pieces); break;
                }
            }
            catalog[entry.Id] = entry;
        }
        return catalog;
    }
}
}
