// Stand-in for Unity's render pipeline core (UnityEngine.Rendering) and HDRP
// (UnityEngine.Rendering.HighDefinition): only what ShadowThrottle calls. Nothing is rendered:
// shadow map requests are counted, and the cached shadow atlas only tells which lights fit.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public abstract class RenderPipelineAsset : ScriptableObject
    {
        internal abstract RenderPipeline CreatePipeline();
    }

    public class RenderPipeline { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
    }

    public static class RenderPipelineManager
    {
        public static RenderPipeline currentPipeline { get; internal set; }

        /// <summary>Drops the pipeline: the next frame builds it anew from the asset.</summary>
        private static void CleanupRenderPipeline() => currentPipeline = null;

        internal static void BuildIfMissing()
        {
            var asset = QualitySettings.renderPipeline ?? GraphicsSettings.defaultRenderPipeline;
            if (currentPipeline == null && asset != null) currentPipeline = asset.CreatePipeline();
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal;
        public float priority;
        public VolumeProfile profile;
    }

    public class VolumeProfile : ScriptableObject
    {
        public readonly List<VolumeComponent> components = new();

        public T Add<T>() where T : VolumeComponent
        {
            var c = CreateInstance<T>();
            components.Add(c);
            return c;
        }
    }

    public class VolumeComponent : ScriptableObject { }

    public class VolumeParameter<T>
    {
        public T value;
        public bool overrideState;

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum ShadowUpdateMode { EveryFrame, OnEnable, OnDemand }

    public class IntScalableSetting
    {
        private readonly int[] _values;
        public IntScalableSetting(params int[] values) => _values = values;
        public int this[int level] => _values[level];
    }

    public class IntScalableSettingValue
    {
        public int level;
        public bool useOverride;
        public int @override;
    }

    public struct HDShadowAtlasInitParams { public int shadowAtlasResolution; }

    public struct HDShadowInitParameters
    {
        public int maxPunctualShadowMapResolution, maxDirectionalShadowMapResolution, cachedPunctualLightShadowAtlas;
        public IntScalableSetting shadowResolutionPunctual, shadowResolutionDirectional;
        public HDShadowAtlasInitParams punctualLightShadowAtlas;
    }

    public struct RenderPipelineSettings { public HDShadowInitParameters hdShadowInitParams; }

    /// <summary>The HDRP asset: keeps its settings in a private field, and the pipeline is built from them.</summary>
    public class HDRenderPipelineAsset : RenderPipelineAsset
    {
        private RenderPipelineSettings m_RenderPipelineSettings;

        /// <summary>Stand-in only: shadow levels 256/512/1024/2048, max resolution 2048, and this cached punctual atlas.</summary>
        public HDRenderPipelineAsset(int cachedShadowAtlas)
        {
            var levels = new IntScalableSetting(256, 512, 1024, 2048);
            m_RenderPipelineSettings.hdShadowInitParams = new HDShadowInitParameters
            {
                maxPunctualShadowMapResolution = 2048,
                maxDirectionalShadowMapResolution = 2048,
                cachedPunctualLightShadowAtlas = cachedShadowAtlas,
                shadowResolutionPunctual = levels,
                shadowResolutionDirectional = levels,
                punctualLightShadowAtlas = new HDShadowAtlasInitParams { shadowAtlasResolution = 4096 }
            };
        }

        internal override RenderPipeline CreatePipeline() => new HDRenderPipeline(m_RenderPipelineSettings.hdShadowInitParams);
    }

    /// <summary>The running pipeline: takes the asset's shadow settings when it is built, as HDRP does.</summary>
    public class HDRenderPipeline : RenderPipeline
    {
        /// <summary>Stand-in only, for a run to read: the cached punctual atlas size it was built with.</summary>
        public readonly int cachedShadowAtlas;
        internal readonly IntScalableSetting punctualLevels;

        internal HDRenderPipeline(HDShadowInitParameters p)
        {
            cachedShadowAtlas = p.cachedPunctualLightShadowAtlas;
            punctualLevels = p.shadowResolutionPunctual;
        }
    }

    public class HDAdditionalLightData : MonoBehaviour
    {
        private ShadowUpdateMode _mode;
        /// <summary>Stand-in only, for a run to read: whole shadow map requests, and requests per cascade.</summary>
        public int requests;
        public readonly int[] cascadeRequests = new int[4];

        public IntScalableSettingValue shadowResolution { get; } = new() { level = 1, @override = 512 };

        public ShadowUpdateMode shadowUpdateMode
        {
            get => _mode;
            set
            {
                if (_mode == value) return;
                _mode = value;
                var onDemand = HDCachedShadowManager.instance.onDemand;
                onDemand.Remove(this);
                if (value == ShadowUpdateMode.OnDemand) onDemand.Add(this);
            }
        }

        public void SetShadowResolutionOverride(bool useOverride) => shadowResolution.useOverride = useOverride;
        public void SetShadowResolution(int resolution) => shadowResolution.@override = resolution;
        public void RequestShadowMapRendering() => requests++;
        public void RequestSubShadowMapRendering(int shadowIndex) => cascadeRequests[shadowIndex]++;

        /// <summary>Where HDRP registers the light; ShadowThrottle hooks it.</summary>
        private void OnEnable() { }
    }

    public class HDCachedShadowManager
    {
        public static HDCachedShadowManager instance { get; } = new();
        /// <summary>On-demand lights in the order they switched to on demand.</summary>
        internal readonly List<HDAdditionalLightData> onDemand = new();

        /// <summary>True while the maps of the on-demand point and spot lights, up to and including this one,
        /// fit in the current pipeline's cached atlas (a spot light takes its resolution squared, a point light six times that).</summary>
        public bool LightHasBeenPlacedInAtlas(HDAdditionalLightData lightData)
        {
            if (!(RenderPipelineManager.currentPipeline is HDRenderPipeline p)) return false;
            long used = 0, room = (long)p.cachedShadowAtlas * p.cachedShadowAtlas;
            foreach (var hd in onDemand)
            {
                var light = hd == null ? null : hd.GetComponent<Light>();
                if (light == null || light.type == LightType.Directional) continue;
                var r = hd.shadowResolution;
                long res = r.useOverride ? r.@override : p.punctualLevels[r.level];
                used += res * res * (light.type == LightType.Point ? 6 : 1);
                if (used > room) return false;
                if (hd == lightData) return true;
            }
            return false;
        }
    }

    public class HDShadowSettings : VolumeComponent
    {
        public readonly VolumeParameter<int> cascadeShadowSplitCount = new();
        public readonly VolumeParameter<float> maxShadowDistance = new(), cascadeShadowSplit0 = new(), cascadeShadowSplit1 = new(), cascadeShadowSplit2 = new();
    }
}
