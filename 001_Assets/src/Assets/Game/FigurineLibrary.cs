/*
 * Maps an ecosystem and number to a figurine prefab through a catalog parsed from Resources on
 * first use. A lookup finds the catalog entry, loads the prefab from the path the entry names and
 * caches it by that path. Spawn instantiates the prefab under a parent, sets its local pose, makes
 * sure it has a FigurineView with renderers, and applies the material grade. Reload drops the
 * catalog and the prefab cache together.
 */
using System.Collections.Generic;
using ALLATRO.Sim;
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>
    /// Turns a catalogue number into the figurine it names: the catalog text in Resources
    /// names each prefab. A number the catalog does not name has no figurine.
    /// </summary>
    public static class FigurineLibrary
    {
        /// <summary>The shipped world: the catalog Resources text file.</summary>
        public const string CatalogResource = "Figurines/catalog";

        static FigurineCatalog _catalog;
        static bool _loaded;

        public static FigurineCatalog Catalog
        {
            get
            {
                if (!_loaded)
                {
                    // The flag is set before loading, so a missing asset leaves the catalog null
                    // without a retry on each access; only Reload brings another attempt.
                    _loaded = true;
                    var asset = Resources.Load<TextAsset>(CatalogResource);
                    // Parse collects the lines it refuses here, and each one is logged as a
                    // warning.
                    var rejected = new List<string>();
                    _catalog = asset != null ? FigurineCatalog.Parse(asset.text, rejected) : null;
                    foreach (var line in rejected)
                        Debug.LogWarning("[Figurines] " + line);
                }
                return _catalog;
            }
        }

        /// <summary>Forget the loaded catalog, so the next lookup parses the text again.</summary>
        public static void Reload()
        {
            _loaded = false;
            _catalog = null;
            // The prefab cache is cleared too, because a reparsed catalog may name different
            // paths.
            _prefabs.Clear();
        }

        static readonly Dictionary<string, GameObject> _prefabs =
            new Dictionary<string, GameObject>();

        public static bool Has(Suit ecosystem, int number)
        {
            return Catalog != null && Catalog.Contains(ecosystem, number);
        }

        public static bool TryGetPrefab(Suit ecosystem, int number, out GameObject prefab)
        {
            prefab = null;
            var catalog = Catalog;
            FigurineCatalog.Entry entry;
            if (catalog == null || !catalog.TryGet(ecosystem, number, out entry))
                return false;
            // The catalogue names the prefab; Resources is where it lives.
            if (!_prefabs.TryGetValue(entry.PrefabPath, out prefab))
            {
                prefab = Resources.Load<GameObject>(entry.PrefabPath);
                // A null result is cached as well, so a missing prefab logs its warning once and
                // is not loaded again.
                _prefabs[entry.PrefabPath] = prefab;
                if (prefab == null)
                    Debug.LogWarning("[Figurines] catalog names " + entry.PrefabPath +
                        " but Resources has no such prefab");
            }
            return prefab != null;
        }

        public static FigurineView Spawn(Suit ecosystem, int number, MaterialGrade grade,
                                         Transform parent, Vector3 localPosition, float scale)
        {
            GameObject prefab;
            if (!TryGetPrefab(ecosystem, number, out prefab))
                return null;
            // Passing false means the local position, rotation and scale set next are taken
            // relative to the parent.
            var go = Object.Instantiate(prefab, parent, false);
            go.transform.localPosition = localPosition;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = Vector3.one * scale;
            var view = go.GetComponent<FigurineView>();
            if (view == null)
                view = go.AddComponent<FigurineView>();
            // Renderers are gathered from the children only when the prefab left the list empty,
            // because SetMaterial goes through this list.
            if (view.Renderers == null || view.Renderers.Length == 0)
                view.Renderers = go.GetComponentsInChildren<Renderer>();
            view.SetMaterial(grade);
            return view;
        }
    }
}
