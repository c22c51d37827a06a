using UnityEngine;
using ALLATRO.Sim;

namespace ALLATRO.Game
{
    /// <summary>
    /// One card on the table. The card's body carries three material slots —
    /// face, back and edge; the emblems carry two. Silver and gold tint all of
    /// them with metal values; the crystal grade swaps in glass materials.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public sealed class CardView : MonoBehaviour
    {
        /// <summary>Renderer material slot indices (renderer order = slot order).</summary>
        public const int FaceSlot = 0, BackSlot = 1, EdgeSlot = 2;

        /// <summary>
        /// This is scaled by deltaTime. At 24 a full turn takes 15 seconds.
        /// </summary>
        public float SpinDegreesPerSecond = 24f;

        // ── Materials, assigned on the prefab ──────────────────────────────────
        /// <summary>The card's picture: body slot 0.</summary>
        public Material FaceMaterial;
        /// <summary>The back and edge: body slots 1 and 2.</summary>
        public Material BodyMaterial;
        public Material EmblemVMaterial, EmblemTMaterial;
        public Renderer Body, Emblem;

        /// <summary>The crystal grade's glass materials.</summary>
        public Material FaceCrystal, BodyCrystal, EmblemVCrystal, EmblemTCrystal;

        /// <summary>The card's face texture — set by <see cref="SetCard"/>.</summary>
        public Texture2D Face => _face;

        /// <summary>The material grade the card is painted with.</summary>
        public MaterialGrade Grade => _grade;

        public bool Spinning => _spin;

        /// <summary>Draw this card as <paramref name="card"/> dressed in <paramref name="face"/>.</summary>
        public void SetCard(Card card, Texture2D face)
        {
            _cardIndex = card.Index;
            _face = face;
            Apply();
        }

        /// <summary>Turn the spin on or off.</summary>
        public void Spin(bool on) => _spin = on;

        /// <summary>Set the material grade and repaint.</summary>
        public void SetMaterial(MaterialGrade grade)
        {
            _grade = grade;
            Apply();
        }

        /// <summary>
        /// -1 means no card is assigned. Apply still runs and paints without a face.
        /// </summary>
        [SerializeField] private int _cardIndex = -1;
        [System.NonSerialized] private bool _spin;
        /// <summary>
        /// Created lazily in Apply and never saved, so it is rebuilt after a reload.
        /// </summary>
        [System.NonSerialized] private MaterialPropertyBlock _block;
        [SerializeField] private Texture2D _face;
        [SerializeField] private MaterialGrade _grade;

        /// <summary>Is a deck face assigned?</summary>
        public bool HasCard => _cardIndex >= 0 && _cardIndex < Card.DeckSize;

        /// <summary>
        /// The index is clamped into 0–53, so an unassigned view (-1) still yields a card, index
        /// 0's. Check HasCard first.
        /// </summary>
        public Card Card => Card.FromIndex(Mathf.Clamp(_cardIndex, 0, 53));

        private const float MetalMetallic = 0.9f, MetalSmoothness = 0.8f;
        private static readonly Color SilverBody = new Color(0.78f, 0.80f, 0.86f);
        private static readonly Color GoldBody = new Color(1.0f, 0.77f, 0.32f);
        private static readonly Color SilverFace = new Color(0.88f, 0.91f, 0.97f);
        private static readonly Color GoldFace = new Color(1.00f, 0.90f, 0.66f);
        private static readonly Color MetalV = new Color(0.97f, 0.97f, 0.99f);
        private static readonly Color MetalT = new Color(1.00f, 0.8f, 0.16f);

        private const float FaceMetallic = 0.15f, FaceSmoothness = 0.65f;
        private static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        private static readonly int MetallicId = Shader.PropertyToID("_Metallic");
        private static readonly int SmoothnessId = Shader.PropertyToID("_Smoothness");

        /// <summary>
        /// Property blocks are not stored with the object, so every enable repaints. Because of
        /// ExecuteAlways, this includes edit mode.
        /// </summary>
        private void OnEnable() => Apply();

        private void Update()
        {
            // The component also runs in edit mode; spinning only happens in play mode.
            if (_spin && Application.isPlaying)
                transform.Rotate(0f, SpinDegreesPerSecond * Time.deltaTime, 0f, Space.Self);
        }

        /// <summary>Paint the body and the emblems by grade.</summary>
        private void Apply()
        {
            // Without a body renderer nothing is painted, not even the emblems.
            if (Body == null) return;

            // The crystal grade swaps in the glass materials when they are assigned.
            bool glass = _grade == MaterialGrade.Crystal && FaceCrystal != null && BodyCrystal != null;

            Show(Body, glass ? FaceCrystal : FaceMaterial,
                       glass ? BodyCrystal : BodyMaterial,
                       glass ? BodyCrystal : BodyMaterial);

            // Glass emblems also require glass on the body, so the emblems never turn glass alone.
            bool glassEmblem = glass && EmblemVCrystal != null && EmblemTCrystal != null;
            if (Emblem != null) Show(Emblem, glassEmblem ? EmblemVCrystal : EmblemVMaterial,
                                              glassEmblem ? EmblemTCrystal : EmblemTMaterial);

            if (_block == null) _block = new MaterialPropertyBlock();
            bool metal = _grade == MaterialGrade.Silver || _grade == MaterialGrade.Gold;
            bool gold = _grade == MaterialGrade.Gold;

            // Face slot: the picture, tinted on the metal grades.
            _block.Clear();
            // With no face texture, the face material's own base map shows.
            if (_face != null) _block.SetTexture(BaseMapId, _face);
            // Non-metal grades set no colour, metallic or smoothness, so the materials' own values
            // apply.
            if (metal) Surface(gold ? GoldFace : SilverFace, FaceMetallic, FaceSmoothness);
            Body.SetPropertyBlock(_block, FaceSlot);

            // Back and edge slots share one tint.
            _block.Clear();
            // Cleared above, so the face texture does not carry over to the back and edge.
            if (metal) Surface(gold ? GoldBody : SilverBody, MetalMetallic, MetalSmoothness);
            Body.SetPropertyBlock(_block, BackSlot);
            Body.SetPropertyBlock(_block, EdgeSlot);

            if (Emblem == null) return;
            _block.Clear();
            // The emblems — both marks metal on gold/silver.
            if (metal) Surface(MetalV, MetalMetallic, MetalSmoothness);
            // Slot 0 takes the V mark and slot 1 the T mark, in the order Show assigned them.
            Emblem.SetPropertyBlock(_block, 0);
            _block.Clear();
            if (metal) Surface(MetalT, MetalMetallic, MetalSmoothness);
            Emblem.SetPropertyBlock(_block, 1);
        }

        /// <summary>Set colour, metallic and smoothness on the current property block.</summary>
        private void Surface(Color colour, float metallic, float smoothness)
        {
            _block.SetColor(BaseColorId, colour);
            _block.SetFloat(MetallicId, metallic);
            _block.SetFloat(SmoothnessId, smoothness);
        }

        private static void Show(Renderer r, params Material[] materials)
        {
            var cur = r.sharedMaterials;
            // Apply runs on every enable and grade change, so materials are written only when the
            // list actually differs.
            bool same = cur.Length == materials.Length;
            for (int i = 0; same && i < materials.Length; i++) same = cur[i] == materials[i];
            if (!same) r.sharedMaterials = materials;
        }
    }
}
