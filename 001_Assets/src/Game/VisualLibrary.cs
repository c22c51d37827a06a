using System;
using System.Collections.Generic;
using ALLATRO.Sim;
using UnityEngine;

namespace ALLATRO.Game
{
    // The game's visual slots - stable names the renderers ask for, mapped to any prefab the artist has made.
    // Any slot left empty keeps the built-in procedural piece.
    [CreateAssetMenu(menuName = "G2/Visual Library", fileName = "VisualLibrary")]
    public sealed class VisualLibrary : ScriptableObject
    {
        public const string ResourceName = "VisualLibrary";

        [Serializable] public sealed class PrefabEntry
        {
            public VisualSlot Slot;
            public GameObject Prefab;
        }

        [Serializable] public sealed class VfxEntry
        {
            public VfxSlot Slot;
            public GameObject Prefab;
        }

        [Serializable] public sealed class SfxEntry
        {
            public SimEventType Event;
            public AudioClip Clip;
            [Range(0f, 1f)] public float Volume = 0.8f;
        }

        [Serializable] public sealed class NamedSfxEntry
        {
            public string Name;
            public AudioClip Clip;
            [Range(0f, 1f)] public float Volume = 1f;
        }

        [Serializable] public sealed class CardFaceEntry
        {
            public string Card;
            public Texture2D Face;
        }

        [Serializable] public sealed class BodyEntry
        {
            public int Archetype;
            public GameObject Prefab;
        }

        public List<PrefabEntry> Prefabs = new List<PrefabEntry>();
        public List<VfxEntry> Vfx = new List<VfxEntry>();
        public List<SfxEntry> Sfx = new List<SfxEntry>();
        public List<NamedSfxEntry> NamedSfx = new List<NamedSfxEntry>();
        public List<BodyEntry> Bodies = new List<BodyEntry>();
        public List<CardFaceEntry> CardFaces = new List<CardFaceEntry>();
        public float VfxLifetime = 2f;

        // UI panels and fonts the game's interface can pick up from the library.
        public GameObject HudPrefab;
        public GameObject WorkshopPanel;
        public GameObject CollectionPanel;
        public GameObject MenuPanel;
        public GameObject SocialPanel;
        public GameObject ShowcasePanel;
        public UnityEngine.GameObject ToastPanel;
        public TMPro.TMP_FontAsset UiFont;
        public Font UiFallbackFont;

        private const string UiFontPath = "Assets/G2/UI/Fonts/UI_SC.asset";
        private const string UiFallbackFontPath = "Assets/G2/UI/Fonts/NotoSansSC-Regular.otf";

        public Texture2D GetCardFace(string card)
        {
            if (string.IsNullOrEmpty(card)) return null;
            for (int i = 0; i < CardFaces.Count; i++)
                if (CardFaces[i].Card == card && CardFaces[i].Face != null) return CardFaces[i].Face;
            return null;
        }

        public GameObject GetPrefab(VisualSlot slot)
        {
            for (int i = 0; i < Prefabs.Count; i++)
                if (Prefabs[i].Slot == slot && Prefabs[i].Prefab != null) return Prefabs[i].Prefab;
            return null;
        }

        // A player's body - the prefab their archetype wears, falling back to the base player body.
        public GameObject GetBody(int archetype)
        {
            if (archetype != 0)
                for (int i = 0; i < Bodies.Count; i++)
                    if (Bodies[i].Archetype == archetype && Bodies[i].Prefab != null) return Bodies[i].Prefab;
            return GetPrefab(VisualSlot.Player);
        }

        public bool HasBody(int archetype)
        {
            if (archetype == 0) return GetPrefab(VisualSlot.Player) != null;
            for (int i = 0; i < Bodies.Count; i++)
                if (Bodies[i].Archetype == archetype && Bodies[i].Prefab != null) return true;
            return false;
        }

        public GameObject GetVfx(VfxSlot slot)
        {
            for (int i = 0; i < Vfx.Count; i++)
                if (Vfx[i].Slot == slot && Vfx[i].Prefab != null) return Vfx[i].Prefab;
            return null;
        }

        public bool TryGetClip(SimEventType type, out AudioClip clip, out float volume)
        {
            for (int i = 0; i < Sfx.Count; i++)
                if (Sfx[i].Event == type && Sfx[i].Clip != null)
                {
                    clip = Sfx[i].Clip;
                    volume = Sfx[i].Volume;
                    return true;
                }
            clip = null;
            volume = 0f;
            return false;
        }

        // The event's configured volume whether or not a clip has been assigned.
        public bool TryGetVolume(SimEventType type, out float volume)
        {
            for (int i = 0; i < Sfx.Count; i++)
                if (Sfx[i].Event == type) { volume = Sfx[i].Volume; return true; }
            volume = 0f;
            return false;
        }

        public bool TryGetNamed(string name, out NamedSfxEntry entry)
        {
            for (int i = 0; i < NamedSfx.Count; i++)
                if (NamedSfx[i].Name == name) { entry = NamedSfx[i]; return true; }
            entry = null;
            return false;
        }

        // Add any slot that isn't there yet, so the file carries the complete catalogue for the artist to fill in -
        // existing entries keep their prefabs. Also drops SFX entries that have no clip and aren't one of the game's
        // voiced sounds.
        public void EnsureAllSlots()
        {
            foreach (VisualSlot slot in (VisualSlot[])Enum.GetValues(typeof(VisualSlot)))
                if (!Prefabs.Exists(e => e.Slot == slot)) Prefabs.Add(new PrefabEntry { Slot = slot });
            foreach (VfxSlot slot in (VfxSlot[])Enum.GetValues(typeof(VfxSlot)))
                if (!Vfx.Exists(e => e.Slot == slot)) Vfx.Add(new VfxEntry { Slot = slot });

            var voiced = new HashSet<SimEventType>(SfxPlayer.DefaultCueEvents);
            Sfx.RemoveAll(e => e.Clip == null && !voiced.Contains(e.Event));
            foreach (SimEventType type in voiced)
                if (!Sfx.Exists(e => e.Event == type))
                    Sfx.Add(new SfxEntry { Event = type, Volume = SfxPlayer.DefaultVolume(type) });

            // One named entry per runtime cue, keyed by its stable name; a null-clip entry is kept so the file
            // carries the complete catalogue.
            foreach ((string cueName, float volume) in SfxPlayer.NamedCues)
                if (!NamedSfx.Exists(e => e.Name == cueName))
                    NamedSfx.Add(new NamedSfxEntry { Name = cueName, Volume = volume });

            // A body slot per player archetype (1..4); archetype zero keeps the base `player` body.
            for (int archetype = 1; archetype < 5; archetype++)
                if (!Bodies.Exists(e => e.Archetype == archetype)) Bodies.Add(new BodyEntry { Archetype = archetype });
        }

        // The project's authored instance, or null when none is in Resources.
        public static VisualLibrary LoadOrNull()
        {
            return Resources.Load<VisualLibrary>(ResourceName);
        }
    }

    // The one object the rendering layer holds: the authored library first, then its own procedural defaults.
    // Pure presentation helper - never touches sim state.
    public sealed class Visuals
    {
        private readonly VisualLibrary _library;
        private MapStylePack _style;    // the run's mood override, null outside one

        public Visuals(VisualLibrary library) { _library = library; }

        // Overlay a mood style; a slot the style leaves out keeps the library's piece.
        public void UseStyle(MapStylePack style)
        {
            if (style == _style) return;
            _style = style;
            _blastColours.Clear();       // styled blast colours are per-style; rebuild on the next cast
        }

        public GameObject Prefab(VisualSlot slot, int variant = 0)
        {
            if (_style != null && _style.TryPiece(slot, out GameObject styled, variant)) return styled;
            return _library != null ? _library.GetPrefab(slot) : null;
        }

        public bool Has(VisualSlot slot) { return Prefab(slot) != null; }

        // How many distinct pieces the mood offers for a slot (1 when there is no style).
        public int Variants(VisualSlot slot) { return _style != null ? _style.Variants(slot) : 1; }

        // An authored piece if its slot is filled (placed on the floor at localPos.x/z, keeping its own scale),
        // else a primitive.
        public GameObject Piece(VisualSlot slot, PrimitiveType fallback, Transform parent, Vector3 localPos, Vector3 scale,
                                Material mat, string name, int variant = 0)
        {
            GameObject prefab = Prefab(slot, variant);
            if (prefab != null)
            {
                var piece = UnityEngine.Object.Instantiate(prefab, parent, false);
                piece.name = name;
                piece.transform.localPosition = new Vector3(localPos.x, 0f, localPos.z);
                return piece;
            }
            return Primitive(fallback, parent, localPos, scale, mat, name);
        }

        public static GameObject Primitive(PrimitiveType type, Transform parent, Vector3 localPos, Vector3 scale,
                                           Material mat, string name)
        {
            var go = GameObject.CreatePrimitive(type);
            go.name = name;
            var col = go.GetComponent<Collider>();
            if (col != null) UnityEngine.Object.Destroy(col);      // visual only - never participates in physics
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = scale;
            go.GetComponent<Renderer>().sharedMaterial = mat;
            return go;
        }

        // Spawns an effect's authored prefab at the position, tinting its particle systems. Returns false when the
        // slot has no prefab, so the caller can fall back to its procedural burst.
        public bool TryVfx(VfxSlot slot, Vector3 position, Color tint)
        {
            GameObject prefab = _library != null ? _library.GetVfx(slot) : null;
            if (prefab == null) return false;
            var piece = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            foreach (var ps in piece.GetComponentsInChildren<ParticleSystem>())
            {
                // A system whose name contains "_untinted" skips the tint and takes only the style's colours.
                if (ps.name.Contains("_untinted")) { StyleColours(ps); continue; }
                var main = ps.main;
                var start = main.startColor;
                start.color = tint;
                main.startColor = start;
            }
            if (piece.GetComponent<TransientVfx>() == null) UnityEngine.Object.Destroy(piece, _library.VfxLifetime);
            return true;
        }

        // Mood colours for a particle system (matched by its name prefix "fire" or "smoke"), applied as a colour
        // over lifetime that blends between the style's colours. No-op without a style.
        private void StyleColours(ParticleSystem ps)
        {
            if (_style == null) return;
            Color[] colours = ps.name.StartsWith("fire", StringComparison.Ordinal) ? _style.Fire
                            : ps.name.StartsWith("smoke", StringComparison.Ordinal) ? _style.Smoke : null;
            if (colours == null || colours.Length == 0) return;
            var blend = ps.colorOverLifetime;
            // One Gradient per system name, reused across casts; the keys are fixed per style.
            if (!_blastColours.TryGetValue(ps.name, out Gradient gradient))
            {
                var keys = new GradientColorKey[Mathf.Min(colours.Length, 8)];
                for (int k = 0; k < keys.Length; k++) keys[k] = new GradientColorKey(colours[k], keys.Length == 1 ? 0f : k / (float)(keys.Length - 1));
                gradient = new Gradient { mode = GradientMode.Blend };
                gradient.SetKeys(keys, blend.color.gradient != null ? blend.color.gradient.alphaKeys
                                                                    : new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) });
                _blastColours[ps.name] = gradient;
            }
            blend.enabled = true;
            blend.color = new ParticleSystem.MinMaxGradient(gradient);
        }

        private readonly Dictionary<string, Gradient> _blastColours = new Dictionary<string, Gradient>();
    }
}
