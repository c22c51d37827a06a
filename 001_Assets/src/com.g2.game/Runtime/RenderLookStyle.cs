using System;
using UnityEngine;

namespace ALLATRO.Game
{
    /// <summary>One render look's knobs: the toon line and bands, the ink paper, the paint brush.</summary>
    [Serializable]
    public sealed class RenderLookStyle
    {
        public RenderLookKind Kind;
        [Tooltip("Toon: outline width in pixels at 1080p.")] public float Line = 2f;
        [Tooltip("Toon: scenery pieces whose names start with one of these get no outline.")] public string[] NoLine = new string[0];
        public Color Ink = new Color(0.08f, 0.07f, 0.1f, 1f);
        [Tooltip("Toon: how far a body's outline takes its seat colour.")] public float Seat = 0.5f;
        public Color Shade = new Color(0.55f, 0.5f, 0.62f, 1f);
        public float Bands = 3f;
        public Color Paper = new Color(0.96f, 0.93f, 0.86f, 1f);
        [Tooltip("Ink: how much of the scene's colour shows through.")] public float Colour = 0.35f;
        [Tooltip("Ink: edge detection strength.")] public float Edge = 1f;
        [Tooltip("Paint: brush radius in pixels.")] public float Radius = 3f;
        [Tooltip("Paint: how much of the board keeps its own look.")] public float Board = 0.5f;
        [Tooltip("Ink / paint: the post pass's strength.")] public float Strength = 1f;

        /// <summary>A family's look with its default knobs.</summary>
        public static RenderLookStyle Default(RenderLookKind kind) => new RenderLookStyle { Kind = kind };

        /// <summary>The family's name, as locale keys ("look." + name) spell it.</summary>
        public static string Name(RenderLookKind kind) => kind.ToString().ToLowerInvariant();
    }

    /// <summary>The looks renderer's feature asset: the ink and paint pass, and the shader variants
    /// to compile ahead. <see cref="Active"/> is the one the pipeline holds.</summary>
    public sealed class RenderLookFeature : ScriptableObject
    {
        public static RenderLookFeature Active { get; private set; }
        /// <summary>The index of the pipeline renderer carrying this feature.</summary>
        public int RendererIndex = -1;
        public ShaderVariantCollection variants;

        void OnEnable() => Active = this;
        void OnDisable() { if (Active == this) Active = null; }
    }

    public static partial class RenderLooks
    {
        /// <summary>The looks renderer's index in the pipeline, -1 when the pipeline has none.</summary>
        static int LooksRendererIndex() => RenderLookFeature.Active != null ? RenderLookFeature.Active.RendererIndex : -1;
    }
}
