using UnityEngine;
using ALLATRO.Sim;

namespace ALLATRO.Game
{
    /// <summary>
    /// The one way the game turns card data into a card.
    ///
    /// When the prefab is missing there is nothing to instantiate, and
    /// <see cref="Spawn"/> returns null.
    /// </summary>
    public static class CardLibrary
    {
        public const string PrefabResource = "Cards/Card";
        public const string FacesResourceDir = "Cards/faces/";

        public const float Width = 0.64f;
        public const float Height = 0.9f;
        public const float Thickness = 0.03f;
        public const float EmblemRelief = 0.01f;

        private static GameObject _prefab;
        private static VisualLibrary _library;
        private static bool _libraryLoaded;
        /// <summary>
        /// Indexed by Card.Index. A null entry means the face is not loaded yet or was not found,
        /// so a missing face is looked up again on every call.
        /// </summary>
        private static readonly Texture2D[] _faces = new Texture2D[Card.DeckSize];

        public static GameObject Prefab
        {
            get
            {
                if (_prefab == null)
                {
                    _prefab = Resources.Load<GameObject>(PrefabResource);
                }
                return _prefab;
            }
        }

        public static bool Available => Prefab != null;

        /// <summary>The face art file name, without extension.</summary>
        public static string FileName(Card card)
        {
            // Jokers are told apart by rank: rank 2 takes "joker+" and any other rank takes
            // "joker-".
            if (card.IsJoker) return card.Rank == 2 ? "joker+" : "joker-";
            return card.Code;
        }

        public static Texture2D Face(Card card)
        {
            int i = card.Index;
            if (_faces[i] != null) return _faces[i];

            // The visual library's face first, the bundled face file otherwise;
            // the result is cached either way.
            if (!_libraryLoaded)
            {
                // This is set before loading, so a missing library (null) is not searched for
                // again until Reload.
                _libraryLoaded = true;
                _library = VisualLibrary.LoadOrNull();
            }
            var tex = _library != null ? _library.GetCardFace(card.ToString()) : null;
            if (tex == null) tex = Resources.Load<Texture2D>(FacesResourceDir + FileName(card));
            _faces[i] = tex;
            return tex;
        }

        /// <summary>Spawn a card as a child of <paramref name="parent"/>, drawing <paramref name="card"/> with its face.</summary>
        /// <param name="grade">The card's material grade; the prefab's own grade is the fallback.</param>
        public static CardView Spawn(Card card, Transform parent, MaterialGrade grade = MaterialGrade.Wood)
        {
            var prefab = Prefab;
            if (prefab == null) return null;
            var go = Object.Instantiate(prefab, parent, false);
            go.name = "card " + card.Code;
            var view = go.GetComponent<CardView>();
            // A prefab without a CardView is treated like a missing prefab. The instance is
            // destroyed and null is returned.
            if (view == null) { Object.Destroy(go); return null; }
            view.SetCard(card, Face(card));
            // Wood is skipped, so a Wood card keeps whatever grade the prefab was saved with.
            if (grade != MaterialGrade.Wood) view.SetMaterial(grade);
            return view;
        }

        /// <summary>Drop the cached prefab, visual library and faces — after a build regenerates the asset.</summary>
        public static void Reload()
        {
            _prefab = null;
            _library = null;
            _libraryLoaded = false;
            for (int i = 0; i < _faces.Length; i++) _faces[i] = null;
        }
    }
}
