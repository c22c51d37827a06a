// Stand-in for Unity (Canvas, CanvasGroup, Font and the text/render enums): not Unity's code; only what ALLATRO's scripts call.
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    /// <summary>A canvas at a fixed 1:1 scale (the screen is a fixed size).</summary>
    public sealed partial class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public float scaleFactor { get; set; } = 1f;

        /// <summary>Runs the layouts marked for rebuild.</summary>
        public static void ForceUpdateCanvases() => LayoutRebuilder.RebuildPending();
    }

    public sealed partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public sealed partial class Font : Object { }

    /// <summary>Keeps its values; nothing is culled (nothing is drawn).</summary>
    public sealed partial class CanvasRenderer : Component
    {
        public bool cull { get; set; }
    }
}

namespace UnityEngine.UI
{
    public partial class GraphicRaycaster : EventSystems.UIBehaviour { }
}
