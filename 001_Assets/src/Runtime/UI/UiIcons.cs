using System;
using System.Collections.Generic;
using System.Globalization;
using ALLATRO.Game.Dye;
using ALLATRO.Sim;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ALLATRO.Game
{
    /// <summary>Inline icons for TMP text: sprite-asset tags and icon-font glyphs.</summary>
    public static class UiIcons
    {
        /// <summary>The icon font's face name, as the TMP font asset is called.</summary>
        public const string IconFont = "Icons";

        public static string Sprite(string name) => "<sprite name=\"" + name + "\">";

        public static string CardSprite(Card card) => Sprite("card_" + card.Code.ToLowerInvariant());

        public static string ShapeSpriteName(string shape) => "shape_" + (shape ?? "").ToLowerInvariant();

        public static string Glyph(int codepoint) => "<font=\"" + IconFont + "\">" + char.ConvertFromUtf32(codepoint) + "</font>";

        public static string Like(bool liked) => liked ? "♥" : "♡";

        public static string Tribits(int amount) => Sprite("tribit") + "\u2009" + amount.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The UI's picture table: card portraits, shape icons, body and finish swatches.</summary>
    public sealed class UiIconLibrary : ScriptableObject
    {
        public const string Resource = "UiIconLibrary";

        [Serializable] public sealed class Entry { public string Key; public Sprite Sprite; }

        [Tooltip("By card code (SA, H10, JB...).")] public List<Entry> Cards = new List<Entry>();
        [Tooltip("By shape name.")] public List<Entry> Shapes = new List<Entry>();
        [Tooltip("By DyeFinish name.")] public List<Entry> Finishes = new List<Entry>();
        [Tooltip("By body archetype id.")] public Sprite[] Bodies = new Sprite[0];

        static UiIconLibrary _shared;
        static bool _loaded;

        /// <summary>The library under Resources; null when none ships.</summary>
        public static UiIconLibrary Shared
        {
            get
            {
                if (!_loaded) { _loaded = true; _shared = Resources.Load<UiIconLibrary>(Resource); }
                return _shared;
            }
        }

        public Sprite CardOf(Card card) => Find(Cards, card.Code);
        public Sprite Shape(string shape) => Find(Shapes, shape);
        public Sprite Finish(DyeFinish finish) => Find(Finishes, finish.ToString());
        public Sprite Body(int body) => Bodies != null && body >= 0 && body < Bodies.Length ? Bodies[body] : null;

        static Sprite Find(List<Entry> entries, string key)
        {
            if (entries == null || key == null) return null;
            foreach (Entry e in entries)
                if (e != null && string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase)) return e.Sprite;
            return null;
        }
    }

    /// <summary>A UI element's hover word: the element under the pointer is <see cref="Current"/>,
    /// and its <see cref="Line"/> is what the panel's hover line shows.</summary>
    public sealed class UiHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public static UiHover Current { get; private set; }

        /// <summary>The word, asked each time it shows.</summary>
        public Func<string> Name;

        public string Line => Name != null ? Name() : null;

        public void OnPointerEnter(PointerEventData eventData) => Current = this;

        public void OnPointerExit(PointerEventData eventData) { if (Current == this) Current = null; }

        void OnDisable() { if (Current == this) Current = null; }
    }
}
