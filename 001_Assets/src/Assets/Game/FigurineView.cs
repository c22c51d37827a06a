using ALLATRO.Sim;
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>
    /// One figurine: its renderers and the materials of its grades. A grade the prefab
    /// carries no material for is drawn by tinting the opaque material with a property block.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class FigurineView : MonoBehaviour
    {
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int MetallicGlossMapId = Shader.PropertyToID("_MetallicGlossMap");
        static readonly int SmoothnessId = Shader.PropertyToID("_Smoothness");

        static Texture2D _metalMap;

        /// <summary>
        /// One small metallic+smoothness map (metallic in red, smoothness in alpha). Sharing
        /// one texture lets every metalled figure BATCH together; per-figure colour comes
        /// from the tint, not from the map.
        /// </summary>
        static Texture2D MetalMap
        {
            get
            {
                if (_metalMap == null)
                {
                    _metalMap = PlayScoped.Track(new Texture2D(4, 4, TextureFormat.RGBA32, false, true)
                    {
                        name = "FigurineMetalTier",
                        hideFlags = HideFlags.DontSave,
                    });
                    var pixels = new Color32[16];
                    for (int i = 0; i < pixels.Length; i++)
                        pixels[i] = new Color32(230, 0, 0, 217);
                    _metalMap.SetPixels32(pixels);
                    _metalMap.Apply(false, true);
                }
                return _metalMap;
            }
        }

        public Suit Ecosystem;
        public int Number;
        public string FigurineName;

        public UnityEngine.Material Opaque;
        public UnityEngine.Material Crystal;
        public UnityEngine.Material Silver;
        public UnityEngine.Material Gold;

        /// <summary>The material tier the figure is currently wearing.</summary>
        public MaterialGrade Grade { get; private set; }

        /// <summary>True when the prefab carries its own silver and gold materials.</summary>
        public bool HasMetalTiers { get { return Silver != null && Gold != null; } }

        public UnityEngine.Material MaterialFor(MaterialGrade grade)
        {
            switch (grade)
            {
                case MaterialGrade.Silver:  return Silver;
                case MaterialGrade.Gold:    return Gold;
                case MaterialGrade.Crystal: return Crystal;
                default:                    return Opaque;
            }
        }

        public void SetMaterial(MaterialGrade grade)
        {
            Grade = grade;
            UnityEngine.Material mat = MaterialFor(grade);
            UnityEngine.Material target = mat != null ? mat : Opaque;
            MaterialPropertyBlock block = null;
            if (mat == null)
            {
                switch (grade)
                {
                    case MaterialGrade.Silver:
                        block = new MaterialPropertyBlock();
                        block.SetColor(BaseColorId, new Color(0.78f, 0.82f, 0.9f));
                        block.SetTexture(MetallicGlossMapId, MetalMap);
                        block.SetFloat(SmoothnessId, 1f);  // gloss comes from the map's alpha
                        break;
                    case MaterialGrade.Gold:
                        block = new MaterialPropertyBlock();
                        block.SetColor(BaseColorId, new Color(1f, 0.8f, 0.35f));
                        block.SetTexture(MetallicGlossMapId, MetalMap);
                        block.SetFloat(SmoothnessId, 1f);
                        break;
                    case MaterialGrade.Crystal:
                        block = new MaterialPropertyBlock();
                        block.SetColor(BaseColorId, new Color(0.7f, 0.9f, 1.0f));
                        block.SetFloat(SmoothnessId, 1f);
                        break;
                }
            }
            foreach (var r in Renderers)
            {
                if (r == null)
                    continue;
                r.SetPropertyBlock(null);
                // Every renderer wears the same material.
                if (target != null)
                    Wear(r, target);
                if (block != null)
                    r.SetPropertyBlock(block);
            }
        }

        /// <summary>
        /// Put one material on every slot of a renderer, so a mesh with several submeshes
        /// keeps no leftover material; the repeated slots batch together.
        /// </summary>
        static void Wear(Renderer r, UnityEngine.Material mat)
        {
            var shared = r.sharedMaterials;
            if (shared.Length <= 1)
            {
                r.sharedMaterial = mat;
                return;
            }
            for (int i = 0; i < shared.Length; i++)
                shared[i] = mat;
            r.sharedMaterials = shared;
        }

        public Renderer[] Renderers = new Renderer[0];
    }
}
