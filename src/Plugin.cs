/*
 * Plugin entry point. Awake binds every setting, applies the chosen preset, computes the runtime
 * feature flags, optionally grows HDRP's cached atlas, patches light registration with Harmony,
 * and creates a persistent object carrying the Scheduler component. Settings live in static
 * ConfigEntry fields that the other classes read directly; for example, CasterCuller reads the
 * Casters entries on every Tick. ApplyPreset and ApplySwitches are also wired to SettingChanged,
 * so changing the preset or a feature toggle in game takes effect without a restart. All entries
 * must be bound before ApplyPreset first runs, because it writes into them.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;

namespace ShadowThrottle
{
    /// <summary>
    /// ShadowThrottle: throttled shadow updates for HDRP.
    ///
    /// Grows HDRP's cached shadow atlas, hooks every light's registration (HDAdditionalLightData.OnEnable)
    /// for the scheduler, caches the sun's shadow cascades and culls shadows of small distant objects.
    /// </summary>
    [BepInPlugin("shadowthrottle", "ShadowThrottle", "0.6.0")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Custom is the only value ApplyPreset ignores. Every other value overwrites the detailed
        /// entries.
        /// </summary>
        public enum Preset
        {
            Quality = 0,
            Balanced = 1,
            Potato = 2,
            Custom = 3
        }

        internal static ManualLogSource Log;

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<Key> ToggleKey;
        internal static ConfigEntry<int> MaxCachedLights;
        internal static ConfigEntry<float> NearDistance;
        internal static ConfigEntry<float> MidDistance;
        internal static ConfigEntry<int> NearInterval;
        internal static ConfigEntry<int> MidInterval;
        internal static ConfigEntry<int> FarInterval;
        internal static ConfigEntry<bool> MovingEveryFrame;
        internal static ConfigEntry<float> RescanSeconds;
        internal static ConfigEntry<bool> DebugLog;
        internal static ConfigEntry<int> CachedAtlasSize;
        internal static ConfigEntry<int> MidResolution;
        internal static ConfigEntry<int> FarResolution;
        internal static ConfigEntry<bool> LampsEnabled;
        internal static ConfigEntry<bool> SunEnabled;
        internal static ConfigEntry<bool> CastersEnabled;
        internal static ConfigEntry<float> VeryFarDistance;
        internal static ConfigEntry<float> VeryFarSeconds;
        internal static ConfigEntry<string> SunCascadeIntervals;
        internal static ConfigEntry<string> SunCascadeMoveLimits;
        internal static ConfigEntry<float> SunAngleRefresh;
        internal static ConfigEntry<float> SunMaxShadowDistance;
        internal static ConfigEntry<int> SunBoostCascades;
        internal static ConfigEntry<int> SunCascadeCount;
        internal static ConfigEntry<bool> SunShipRefresh;
        internal static ConfigEntry<string> SunCascadeSplits;
        internal static ConfigEntry<int> SunResolution;
        internal static ConfigEntry<Preset> PresetEntry;

        /// <summary>Writes the preset's values into the active settings (does not save to the cfg file).
        /// Any change of the preset entry (config manager, or every startup when a preset is chosen)
        /// overwrites the detailed settings, which is why this only touches them for Quality/Balanced/Potato.</summary>
        internal static void ApplyPreset()
        {
            var p = PresetEntry.Value;
            if (p == Preset.Custom) return;
            // q picks one of three values by preset, and any preset other than Quality or Potato,
            // that is Balanced, takes the middle argument. For example, under Potato, q(1, 2, 1)
            // for NearInterval gives 1 and q(2, 4, 6) for MidInterval gives 6.
            T q<T>(T quality, T balanced, T potato) { return p == Preset.Quality ? quality : p == Preset.Potato ? potato : balanced; }

            // Each assignment raises that entry's SettingChanged. ApplyPreset writes none of the
            // four feature entries that have handlers, so it never re-runs ApplySwitches.
            CachedAtlasSize.Value = q(4096, 4096, 4096);
            MaxCachedLights.Value = q(128, 128, 128);
            NearDistance.Value = q(12f, 12f, 6f);
            NearInterval.Value = q(1, 2, 1);
            MidDistance.Value = q(30f, 30f, 15f);
            MidInterval.Value = q(2, 4, 6);
            FarInterval.Value = q(4, 8, 20);
            MidResolution.Value = q(256, 256, 128);
            FarResolution.Value = q(256, 128, 64);
            VeryFarDistance.Value = q(80f, 60f, 40f);
            VeryFarSeconds.Value = q(0.5f, 1f, 1f);
            SunCascadeIntervals.Value = q("1,1,4,15", "1,2,8,30", "1,2,8,45");
            SunCascadeMoveLimits.Value = q("0.3,1,4,10", "0.5,1.5,6,15", "0.5,1.5,6,15");
            SunBoostCascades.Value = q(2, 2, 2);
            // Zero and empty values mean "keep the game's own", as the entries' descriptions say.
            // Only Potato changes the sun resolution, capping it at 512.
            SunCascadeCount.Value = q(0, 0, 0);
            SunMaxShadowDistance.Value = q(0f, 0f, 0f);
            SunCascadeSplits.Value = q("", "", "");
            SunResolution.Value = q(0, 0, 512);
            SmallSize.Value = q(2f, 2f, 2f);
            SmallDistance.Value = q(40f, 25f, 15f);
            MediumSize.Value = q(8f, 8f, 8f);
            MediumDistance.Value = q(80f, 50f, 30f);
            Log.LogInfo($"Preset {p} applied");
        }
        internal static ConfigEntry<bool> ShipLightsEnabled;

        /// <summary>
        /// RuntimeOn is the live master switch. It is seeded from Enabled in Awake and combined
        /// with each feature entry by ApplySwitches.
        /// </summary>
        internal static bool RuntimeOn;

        /// <summary>RuntimeOn && LampsEnabled.Value, kept in a static so per-light hooks don't read the config entry.</summary>
        public static bool LampsOn;

        /// <summary>Computes the on/off flags from the config. Called on every toggle of a relevant key:
        /// the hooks and per-frame paths then only read statics.</summary>
        internal static void ApplySwitches()
        {
            // Each flag needs both the live switch and its feature entry, so RuntimeOn false turns
            // all four off whatever the entries say. A change to RuntimeOn reaches the flags only
            // when ApplySwitches runs again.
            LampsOn = RuntimeOn && LampsEnabled.Value;
            SunCache.On = RuntimeOn && SunEnabled.Value;
            // Setting this false makes the next CasterCuller.Tick restore every culled shadow
            // through Off.
            CasterCuller.On = RuntimeOn && CastersEnabled.Value;
            ShipItemLights.On = RuntimeOn && ShipLightsEnabled.Value;
        }

        /// <summary>Which HDRP API generation to use; Scheduler and SunCache branch on this flag.</summary>
        public static bool New05 = true;

        /// <summary>Distance-based shadow culling of small and medium objects.</summary>
        internal static ConfigEntry<float> SmallSize, MediumSize, SmallDistance, MediumDistance, CasterRescanSeconds;
        internal static ConfigEntry<int> CastersPerFrame;

        private void Awake()
        {
            Log = Logger;
            Enabled = Config.Bind("General", "Enabled", true, "Master switch (the in-game toggle key does not change this).");
            ToggleKey = Config.Bind("General", "ToggleKey", Key.F4, "Turn the mod on/off in game for A/B comparison. None = no key.");
            // The default of 32 matters only under Custom. Any other preset replaces it with 128,
            // because ApplyPreset runs after binding.
            MaxCachedLights = Config.Bind("General", "MaxCachedLights", 32,
                "At most this many lights use cached shadows at once. The mod also learns the real atlas capacity and stays below it.");
            NearDistance = Config.Bind("Schedule", "NearDistance", 12f, "Lights closer than this (m) to the camera are 'near'.");
            NearInterval = Config.Bind("Schedule", "NearInterval", 2, "Near lights refresh their shadow every N frames.");
            MidDistance = Config.Bind("Schedule", "MidDistance", 30f, "Lights closer than this (m) are 'mid', farther ones are 'far'.");
            MidInterval = Config.Bind("Schedule", "MidInterval", 4, "Mid lights refresh every N frames.");
            FarInterval = Config.Bind("Schedule", "FarInterval", 8, "Far lights refresh every N frames.");
            MovingEveryFrame = Config.Bind("Schedule", "MovingLightsVanilla", true,
                "Lights that move (held flashlights, vehicle headlights...) are left vanilla (every frame).");
            RescanSeconds = Config.Bind("Advanced", "FullRescanSeconds", 30f,
                "Safety full scan for lights (FindObjectsOfType costs a few ms). New lights are normally picked up instantly via OnEnable.");
            // Every preset sets this to 4096 before AtlasSetup.Apply reads it. The 2048 default
            // therefore reaches HDRP only under Custom.
            CachedAtlasSize = Config.Bind("Atlas", "CachedAtlasSize", 2048,
                "Size of HDRP's cached shadow atlas (more space = more lights can be cached). 2048 = 16 MB of VRAM. 0 = don't touch.");
            MidResolution = Config.Bind("Atlas", "MidResolution", 256,
                "Max shadow resolution for cached 'mid' lights (smaller = more lights fit). 0 = keep the light's own.");
            FarResolution = Config.Bind("Atlas", "FarResolution", 128,
                "Max shadow resolution for cached 'far' lights. 0 = keep the light's own.");
            DebugLog = Config.Bind("Advanced", "DebugLog", false, "Log every promote/demote.");
            LampsEnabled = Config.Bind("Features", "Lamps", true, "Cache and throttle spot/point light shadows.");
            SunEnabled = Config.Bind("Features", "Sun", true, "Cache the sun's shadow cascades and refresh far cascades rarely.");
            CastersEnabled = Config.Bind("Features", "DistanceCasterCulling", true,
                "Small/medium objects far away stop casting shadows.");
            ShipLightsEnabled = Config.Bind("Features", "ShipItemLightsOff", true,
                "Lights of scrap lying in the ship are switched off (flashlights excluded).");
            VeryFarDistance = Config.Bind("Schedule", "VeryFarDistance", 60f,
                "Lamps farther than this (m) are refreshed by time instead of by frames.");
            VeryFarSeconds = Config.Bind("Schedule", "VeryFarSeconds", 1f,
                "Very far lamps refresh their shadow every N seconds.");
            SunCascadeIntervals = Config.Bind("Sun", "CascadeIntervals2", "1,2,8,30",
                "Refresh every N frames, per cascade from near to far (comma separated).");
            SunCascadeMoveLimits = Config.Bind("Sun", "CascadeMoveLimits2", "0.5,1.5,6,15",
                "A cascade is refreshed early once the camera moved this many metres since its last refresh.");
            SunBoostCascades = Config.Bind("Sun", "BoostCascadesWhileMoving", 2,
                "While the camera moves (walking, jumping, driving) this many nearest cascades refresh every frame.");
            SunShipRefresh = Config.Bind("Sun", "RefreshAllWhileShipMoves", true, "All cascades refresh every frame while the ship lands / takes off.");
            SunCascadeCount = Config.Bind("Sun", "CascadeCount", 0, "Override the number of sun cascades (1-4). 0 = keep the game's.");
            SunMaxShadowDistance = Config.Bind("Sun", "MaxShadowDistance", 0f, "Override how far sun shadows reach (m). 0 = keep the game's.");
            SunCascadeSplits = Config.Bind("Sun", "CascadeSplits", "", "Override where cascades end, as fractions of MaxShadowDistance, e.g. '0.05,0.15,0.4'. Empty = keep the game's.");
            SunResolution = Config.Bind("Sun", "ShadowResolution", 0, "Max resolution of the sun's shadow map (e.g. 1024, 512). Only ever lowers it. 0 = keep the game's.");
            SunAngleRefresh = Config.Bind("Sun", "SunAngleRefresh", 0.5f, "Refresh all cascades when the sun rotated more than this many degrees.");
            SmallSize = Config.Bind("Casters", "SmallSize", 2f, "Objects smaller than this (bounding box diagonal, m) are 'small'.");
            SmallDistance = Config.Bind("Casters", "SmallDistance", 25f, "Small objects stop casting shadows beyond this distance (m).");
            MediumSize = Config.Bind("Casters", "MediumSize", 8f, "Objects smaller than this are 'medium'. Bigger ones always cast shadows.");
            MediumDistance = Config.Bind("Casters", "MediumDistance", 50f, "Medium objects stop casting shadows beyond this distance (m).");
            // CasterCuller caps this at its list length each frame. A value of 0 or below stops
            // the distance checks but not the rescans.
            CastersPerFrame = Config.Bind("Casters", "CheckedPerFrame", 300, "How many objects are re-checked per frame (spreads the cost).");
            CasterRescanSeconds = Config.Bind("Casters", "RescanSeconds", 15f, "How often new objects are picked up (also on every level load).");
            PresetEntry = Config.Bind("General", "Preset", Preset.Balanced,
                "Quality = gentle, Balanced = default, Potato = everything turned down for very weak PCs. " +
                "Any preset except Custom OVERWRITES the detailed settings below every time the game starts; pick Custom to tune them yourself.");
            // These handlers are attached before the first ApplyPreset call. They cannot trigger
            // each other, because neither ApplyPreset nor ApplySwitches writes the entries being
            // watched.
            PresetEntry.SettingChanged += (s, e) => ApplyPreset();
            LampsEnabled.SettingChanged += (s, e) => ApplySwitches();
            SunEnabled.SettingChanged += (s, e) => ApplySwitches();
            CastersEnabled.SettingChanged += (s, e) => ApplySwitches();
            ShipLightsEnabled.SettingChanged += (s, e) => ApplySwitches();
            // Runs after every entry is bound. Under any preset but Custom, this startup call
            // overwrites whatever the cfg file held for the detailed settings.
            ApplyPreset();

            // RuntimeOn must be set before ApplySwitches, since every flag is derived from it.
            // With Enabled false, all feature flags end up false until the switch changes.
            RuntimeOn = Enabled.Value;
            ApplySwitches();

            // The atlas grows only at startup and only when Enabled is true. Any exception is
            // logged so the hook and component setup below still run.
            if (Enabled.Value)
            {
                try { AtlasSetup.Apply(CachedAtlasSize.Value); }
                catch (Exception e) { Log.LogError($"Atlas setup failed: {e}"); }
            }

            // scheduling hook on every light's registration in HDRP
            var onEnable = AccessTools.Method(typeof(HDAdditionalLightData), "OnEnable");
            // A missing OnEnable method or a failed patch sets Scheduler.NoHook. As the warning
            // says, lights are then found only by periodic scans.
            if (onEnable != null)
            {
                try
                {
                    // The postfix is named through nameof, so OnLightEnabled must stay a static
                    // method on Scheduler with a signature Harmony accepts as a postfix.
                    new Harmony("shadowthrottle").Patch(onEnable, postfix: new HarmonyMethod(typeof(Scheduler), nameof(Scheduler.OnLightEnabled)));
                }
                catch (Exception e) { Log.LogWarning("OnEnable hook failed, falling back to periodic scans: " + e.Message); Scheduler.NoHook = true; }
            }
            else Scheduler.NoHook = true;

            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes.
            // DontDestroyOnLoad keeps the Scheduler component alive across scene loads.
            var go = new GameObject("ShadowThrottle") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            go.AddComponent<Scheduler>();
            // The reported state is RuntimeOn, which at this point is the Enabled entry as read at
            // startup.
            Log.LogInfo($"ShadowThrottle loaded ({(RuntimeOn ? "enabled" : "disabled")}, toggle: {ToggleKey.Value})");
        }
    }
}
