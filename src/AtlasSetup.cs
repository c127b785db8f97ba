/*
 * Reads HDRP's shadow setup parameters from the active pipeline asset by reflection, stores the
 * resolution limits and per-level resolutions in statics, and can raise the cached punctual atlas
 * size. Apply must run before the Effective*Resolution helpers can give level-aware, clamped
 * results. Until then the level arrays are empty and both maxima are 0, so the helpers return
 * their defaults unclamped. When the atlas grows, the edited settings struct is written back into
 * the asset and the current pipeline is torn down so HDRP builds it again from the new values.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace ShadowThrottle
{
    /// <summary>
    /// HDRP builds its shadow atlases in HDRenderPipelineAsset.EnsureInit() from the asset's
    /// hdShadowInitParams. Apply() runs once at mod init, reads the shadow resolution limits and
    /// levels, and if the cached punctual atlas is smaller than wanted it grows it and rebuilds the
    /// pipeline with CleanupRenderPipeline() so the new size is picked up.
    /// </summary>
    internal static class AtlasSetup
    {
        // The HDRP asset in use: the quality level's override, else the default pipeline asset.
        private static HDRenderPipelineAsset Asset
        {
            // The cast yields null when the active asset is not an HDRP asset, and Apply treats
            // that the same as a missing asset.
            get { return (QualitySettingsPipeline() ?? GraphicsSettings.defaultRenderPipeline) as HDRenderPipelineAsset; }
        }

        // QualitySettings.renderPipeline can be missing or throw; null then falls back to the default asset.
        private static RenderPipelineAsset QualitySettingsPipeline()
        {
            try { return QualitySettings.renderPipeline; } catch { return null; }
        }

        // 0 when the mod never read the asset (asset missing): the resolution helpers then don't clamp.
        public static int MaxPunctualRes;
        public static int MaxDirectionalRes;
        private static int[] _dirLevels = new int[0];
        private static int[] _levels = new int[0];

        public static void Apply(int wantedCachedAtlas)
        {
            var asset = Asset;
            if (asset == null) { Plugin.Log.LogWarning("HDRP asset not found, atlas setup skipped"); return; }

            // The settings live in a non-public field reached by name. If the lookup fails, Apply
            // logs a warning and stops without reading or changing anything.
            var field = AccessTools.Field(typeof(HDRenderPipelineAsset), "m_RenderPipelineSettings");
            if (field == null) { Plugin.Log.LogWarning("m_RenderPipelineSettings not found"); return; }

            // RenderPipelineSettings and its hdShadowInitParams are structs, so these are copies.
            // Edits to shadowParams reach the asset only through the two assignments and the
            // SetValue call further down.
            var settings = (RenderPipelineSettings)field.GetValue(asset);
            var shadowParams = settings.hdShadowInitParams;
            MaxPunctualRes = shadowParams.maxPunctualShadowMapResolution;
            MaxDirectionalRes = shadowParams.maxDirectionalShadowMapResolution;
            // There are four slots, one per quality level. A level whose read throws is stored as
            // 0, which the resolution helper later turns into its 2048 default.
            _dirLevels = new int[4];
            for (int l = 0; l < 4; l++)
            {
                try { _dirLevels[l] = shadowParams.shadowResolutionDirectional[l]; } catch { _dirLevels[l] = 0; }
            }
            Plugin.Log.LogInfo($"HDRP sun shadows: max directional res {MaxDirectionalRes}, directional levels [{string.Join(",", _dirLevels)}]");
            _levels = new int[4];
            for (int l = 0; l < 4; l++)
            {
                try { _levels[l] = shadowParams.shadowResolutionPunctual[l]; } catch { _levels[l] = 0; }
            }
            Plugin.Log.LogInfo($"HDRP shadows: atlas {shadowParams.punctualLightShadowAtlas.shadowAtlasResolution}, cached atlas {shadowParams.cachedPunctualLightShadowAtlas}, " +
                               $"max punctual res {MaxPunctualRes}, punctual levels [{string.Join(",", _levels)}]");

            // The atlas only ever grows. Apply returns here when the wanted size is 0 or below, or
            // when the atlas is already at least that big. For example, current 4096 and wanted
            // 2048 returns. The limits and levels read above stay recorded in both cases.
            if (wantedCachedAtlas <= 0 || shadowParams.cachedPunctualLightShadowAtlas >= wantedCachedAtlas)
                return;

            shadowParams.cachedPunctualLightShadowAtlas = wantedCachedAtlas;
            settings.hdShadowInitParams = shadowParams;
            // SetValue stores the modified struct back into the asset. Without it, the new size
            // would exist only in the local copy.
            field.SetValue(asset, settings);

            // With no current pipeline there is nothing to tear down, so only the new size is
            // logged.
            if (RenderPipelineManager.currentPipeline != null)
            {
                // The lookup includes both public and non-public static methods, so the method is
                // found whatever its access level. An exception during the rebuild is logged and
                // not rethrown.
                var clean = typeof(RenderPipelineManager).GetMethod("CleanupRenderPipeline",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                if (clean != null)
                {
                    try { clean.Invoke(null, null); Plugin.Log.LogInfo($"Cached shadow atlas -> {wantedCachedAtlas}, HDRP pipeline recreated"); }
                    catch (Exception e) { Plugin.Log.LogError($"Pipeline rebuild failed: {e}"); }
                }
                else
                    Plugin.Log.LogWarning("CleanupRenderPipeline not found: new atlas size applies after the pipeline is recreated");
            }
            else
                Plugin.Log.LogInfo($"Cached shadow atlas -> {wantedCachedAtlas} (pipeline not created yet)");
        }

        // Resolution HDRP renders a directional light's shadow at: per-light override, else the level max,
        // else 2048, clamped to the asset's max.
        public static int EffectiveDirectionalResolution(HDAdditionalLightData hd)
        {
            var s = hd.shadowResolution;
            // Example: no override, level 2, _dirLevels [512,1024,2048,4096] gives 2048. With
            // MaxDirectionalRes 1024 the result is then 1024. A level outside the array, or any
            // level before Apply ran, reads as 0.
            int res = s.useOverride ? s.@override : (s.level >= 0 && s.level < _dirLevels.Length ? _dirLevels[s.level] : 0);
            // A non-positive override or level value also falls back here, so the method always
            // returns a positive resolution.
            if (res <= 0) res = 2048;
            if (MaxDirectionalRes > 0) res = Math.Min(res, MaxDirectionalRes);
            return res;
        }

        // Resolution HDRP renders a light's shadow at: per-light override, else the level max,
        // else 512, clamped to the asset's max.
        public static int EffectiveResolution(HDAdditionalLightData hd)
        {
            var s = hd.shadowResolution;
            // This is the same lookup as the directional helper, but with the punctual table and a
            // 512 default. For example, level 5 reads 0, becomes 512, and is then clamped by
            // MaxPunctualRes when that is set.
            int res = s.useOverride ? s.@override : (s.level >= 0 && s.level < _levels.Length ? _levels[s.level] : 0);
            if (res <= 0) res = 512;
            if (MaxPunctualRes > 0) res = Math.Min(res, MaxPunctualRes);
            return res;
        }
    }
}
