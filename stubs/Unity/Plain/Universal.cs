// Stand-in for Unity's URP (UnityEngine.Rendering.Universal) and GraphicsSettings: not its code; only what ALLATRO's scripts call. Keeps values.
namespace UnityEngine.Rendering
{
    public partial class RenderPipelineAsset : Object { }

    public static partial class GraphicsSettings
    {
        // No render pipeline asset: the built-in path.
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum CameraOverrideOption { Off, On, UsePipelineSettings }
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing, TemporalAntiAliasing }

    public partial class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderShadows = true, renderPostProcessing;
        public CameraOverrideOption requiresDepthOption = CameraOverrideOption.UsePipelineSettings, requiresColorOption = CameraOverrideOption.UsePipelineSettings;
        public AntialiasingMode antialiasing;
        public int RendererIndex { get; private set; } = -1;
        public void SetRenderer(int index) => RendererIndex = index;
    }

    public static partial class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var d = camera.GetComponent<UniversalAdditionalCameraData>();
            return d != null ? d : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }
}
