// Stand-in for Unity's render pipeline API and URP (UnityEngine.Rendering, UnityEngine.Rendering.Universal):
// camera events, the pipeline asset, renderer features and volumes with their overrides. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering.Universal;

namespace UnityEngine
{
    public struct LayerMask
    {
        public int value;
    }
}

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        // The main camera as it was when last rendered: position, rotation, field of view.
        internal static (Vector3 pos, Quaternion rot, float fov) lastMain;

        internal static void RenderCameras()
        {
            foreach (var cam in Camera.allCameras.OrderBy(c => c.depth))
            {
                beginCameraRendering?.Invoke(default, cam);
                if (cam.tag == "MainCamera") lastMain = (cam.transform.position, cam.transform.rotation, cam.fieldOfView);
                endCameraRendering?.Invoke(default, cam);
            }
            AsyncGPUReadback.Complete();
        }
    }

    public class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline { get; internal set; }
    }

    public class VolumeParameter<T>
    {
        public T value;
        public bool overrideState;
        public void Override(T v) { overrideState = true; value = v; }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        internal IEnumerable<string> Overrides() =>
            GetType().GetFields().Where(f => f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(VolumeParameter<>))
                .Select(f => (f.Name, p: f.GetValue(this)))
                .Where(x => (bool)x.p.GetType().GetField("overrideState").GetValue(x.p))
                .Select(x => x.Name + "=" + x.p.GetType().GetField("value").GetValue(x.p));
    }

    public class VolumeProfile : ScriptableObject
    {
        public readonly List<VolumeComponent> components = new();
        /// <summary>
        /// The overrides argument is ignored here, while Unity sets overrideState on every
        /// parameter of the new component when it is true.
        /// </summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            var c = CreateInstance<T>();
            c.name = typeof(T).Name;
            components.Add(c);
            return c;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
    }

    [Flags] public enum ScriptableRenderPassInput { None = 0, Depth = 1, Normal = 2, Color = 4, Motion = 8 }
}

namespace UnityEngine.Rendering.Universal
{
    public enum UpscalingFilterSelection { Auto, Linear, Point, FSR, STP }
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing, TemporalAntiAliasing }
    public enum DepthOfFieldMode { Off, Gaussian, Bokeh }
    public enum FilmGrainLookup { Thin1, Thin2, Medium1, Medium2, Medium3, Medium4, Medium5, Medium6, Large01, Large02, Custom }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale = 1f;
        public UpscalingFilterSelection upscalingFilter = UpscalingFilterSelection.Auto;
        ScriptableRendererData[] m_RendererDataList = new ScriptableRendererData[0];
        int m_DefaultRendererIndex;

        internal UniversalRenderPipelineAsset(params ScriptableRendererData[] renderers) { m_RendererDataList = renderers; }
        internal ScriptableRendererData[] renderers => m_RendererDataList;
    }

    public static class UniversalRenderPipeline
    {
        public static UniversalRenderPipelineAsset asset => GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
    }

    public class ScriptableRendererFeature : ScriptableObject
    {
        public bool isActive { get; private set; } = true;
        public void SetActive(bool on) { isActive = on; }
    }

    public class ScriptableRendererData : ScriptableObject
    {
        public List<ScriptableRendererFeature> rendererFeatures = new();
        internal int dirtyCount;
        void SetDirty() { dirtyCount++; }
    }

    public class FullScreenPassRendererFeature : ScriptableRendererFeature
    {
        public enum InjectionPoint { BeforeRenderingTransparents, BeforeRenderingPostProcessing, AfterRenderingPostProcessing }
        public Material passMaterial;
        public int passIndex;
        public InjectionPoint injectionPoint;
        public bool fetchColorBuffer;
        public ScriptableRenderPassInput requirements;
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing;
        public bool renderShadows = true;
        public AntialiasingMode antialiasing;
        public LayerMask volumeLayerMask = new LayerMask { value = 1 };
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera cam) =>
            cam.GetComponent<UniversalAdditionalCameraData>() ?? cam.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }

    public class DepthOfField : VolumeComponent
    {
        public VolumeParameter<DepthOfFieldMode> mode = new();
        public VolumeParameter<float> gaussianStart = new(), gaussianEnd = new(), gaussianMaxRadius = new();
        public VolumeParameter<bool> highQualitySampling = new();
    }

    public class ChromaticAberration : VolumeComponent
    {
        public VolumeParameter<float> intensity = new();
    }

    public class LensDistortion : VolumeComponent
    {
        public VolumeParameter<float> intensity = new(), scale = new();
    }

    public class ColorAdjustments : VolumeComponent
    {
        public VolumeParameter<float> postExposure = new(), contrast = new(), hueShift = new(), saturation = new();
        public VolumeParameter<Color> colorFilter = new();
    }

    public class FilmGrain : VolumeComponent
    {
        public VolumeParameter<FilmGrainLookup> type = new();
        public VolumeParameter<float> intensity = new();
    }

    public class Vignette : VolumeComponent
    {
        public VolumeParameter<Color> color = new();
        public VolumeParameter<float> intensity = new(), smoothness = new();
    }

    public class ChannelMixer : VolumeComponent
    {
        public VolumeParameter<float> redOutRedIn = new(), redOutGreenIn = new(), redOutBlueIn = new(),
            greenOutRedIn = new(), greenOutGreenIn = new(), greenOutBlueIn = new(),
            blueOutRedIn = new(), blueOutGreenIn = new(), blueOutBlueIn = new();
    }
}
