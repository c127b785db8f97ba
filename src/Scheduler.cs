using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace ShadowThrottle;

/// Moves point and spot lights that render their shadows every frame into HDRP's cached
/// shadow atlas and requests their shadow maps on demand:
/// - distance: the farther away, the less often (interval counted in frames); very far
///   lights are refreshed on a time interval instead;
/// - orientation: only lights in the camera frustum are requested, and a light that has
///   just entered the frustum is requested at once;
/// - resolution: near lights keep their own, mid and far lights may get a smaller one;
/// - moving lights, lights out of view for 2 s and lights the atlas cannot place go back
///   to per-frame shadows; promotions happen every 10 frames, farthest first, up to the
///   configured limit and the measured atlas capacity.
internal class Scheduler : MonoBehaviour
{
    /// <summary>
    /// Filled by OnLightEnabled and drained at most once per LateUpdate while the mod is on. While
    /// it is off, the list keeps growing until it is switched back on. Entries may be destroyed
    /// before the drain, so nulls are skipped there.
    /// </summary>
    internal static readonly List<HDAdditionalLightData> Pending = new();
    /// <summary>
    /// When set, the full rescan runs every 3 s instead of on the configured interval.
    /// </summary>
    internal static bool NoHook;

    private class Entry
    {
        public HDAdditionalLightData Hd;
        public Light Light;
        public Transform T;
        /// <summary>
        /// Offset into the frame-interval count, so lights sharing an interval do not all render on
        /// the same frame.
        /// </summary>
        public int Phase;
        public float LastMoved = -999f;
        public float BlockedUntil;
        public float LastRequest;
        public float LastVisible = -999f;
        public bool Visible;      // currently in the camera frustum
        public bool WasVisible;   // was in the previous sweep
        public bool Moving;
        public bool Active;
        /// <summary>
        /// Clamped at 0. Example: a camera 30 m away from a lamp with range 20 gives 30 - 10 = 20
        /// m.
        /// </summary>
        public float Distance;    // camera distance minus half the range
        public bool Cached;
        public bool Placed;       // HDRP reported the light as placed in the cached atlas
        public int UnplacedFrames;
        // Shadow resolution exactly as before us: restored on demotion, so we do not leave
        // a lamp on a shadow resolution that was not its own.
        public bool OrigUseOverride;
        public int OrigOverride;
        public int OrigRes;
        public int CurRes;
    }

    private readonly Dictionary<HDAdditionalLightData, Entry> _entries = new();
    private readonly List<Entry> _list = new();
    private readonly List<Entry> _candidates = new();
    private readonly Plane[] _planes = new Plane[6];
    private bool _fullScanQueued = true;
    private bool _lastRuntimeOn = true;
    private float _nextScan;
    private int _frame;
    /// <summary>
    /// Must always equal the number of entries with Cached set. Promote adds one, and Demote and
    /// the dead-entry removal in Rescan subtract one. Demote must therefore only be called on
    /// cached entries.
    /// </summary>
    private int _cachedCount;
    // Cached atlas capacity measured when a promoted light could not be placed; lifted
    // again after a retry delay. HDRP does not tell the capacity directly.
    private int _capacity = int.MaxValue;
    private float _capacityRetryAt;

    internal static void OnLightEnabled(HDAdditionalLightData __instance)
    {
        Pending.Add(__instance);
    }

    private void Awake()
    {
        // After a scene load, rescan everything at once.
        UnityEngine.SceneManagement.SceneManager.sceneLoaded += (_, _) =>
        {
            _fullScanQueued = true;
            SunCache.Rescan();
            CasterCuller.Rescan();
        };
    }

    private void LateUpdate()
    {
        var kb = UnityEngine.InputSystem.Keyboard.current;
        var toggleKey = Plugin.ToggleKey.Value;
        if (kb != null && toggleKey != UnityEngine.InputSystem.Key.None && kb[toggleKey].wasPressedThisFrame)
        {
            Plugin.RuntimeOn = !Plugin.RuntimeOn;
            Plugin.ApplySwitches();
            Plugin.Log.LogInfo("ShadowThrottle " + (Plugin.RuntimeOn ? "ON" : "OFF"));

            // Visible confirmation on the HUD.
            try { ShowTip(Plugin.RuntimeOn ? "ON" : "OFF"); }
            catch { }
        }

        float now = Time.unscaledTime;
        _frame++;

        // Catches RuntimeOn changed from elsewhere. After the key toggle above this runs
        // ApplySwitches a second time.
        if (Plugin.RuntimeOn != _lastRuntimeOn)
        {
            _lastRuntimeOn = Plugin.RuntimeOn;
            Plugin.ApplySwitches();
        }

        if (!Plugin.RuntimeOn)
        {
            // Hand the cached lights back to per-frame shadows and undo the other parts.
            if (_cachedCount > 0)
            {
                foreach (var e in _list)
                {
                    if (e.Cached)
                    {
                        Demote(e, "mod off");
                    }
                }
            }
            SunCache.Off();
            CasterCuller.Off();
            ShipItemLights.Off();
            return;
        }

        if (Pending.Count > 0)
        {
            foreach (var hd in Pending)
            {
                if (hd != null)
                {
                    Register(hd);
                }
            }
            Pending.Clear();
        }

        // _nextScan starts at 0, so the first frame scans even without the queued flag.
        if (_fullScanQueued || now >= _nextScan)
        {
            _fullScanQueued = false;
            _nextScan = now + (NoHook ? 3f : Plugin.RescanSeconds.Value);
            Rescan();
        }

        // Lifting the cap lets promotions test the atlas again. If it is still full, the unplaced
        // check below measures the capacity anew.
        if (_capacity != int.MaxValue && now >= _capacityRetryAt)
        {
            _capacity = int.MaxValue; // Retry the full capacity after a while.
        }

        var cam = GetCamera();
        if (cam == null)
        {
            return;
        }

        // A throwing feature only clears its own On flag. The rest of this frame still runs.
        if (Plugin.New05) try
        {
            SunCache.Tick(cam, _frame);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"SunCache: {ex}");
            SunCache.On = false;
        }
        else SunCache.Off();

        if (Plugin.New05) try
        {
            CasterCuller.Tick(cam);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"CasterCuller: {ex}");
            CasterCuller.On = false;
        }
        else CasterCuller.Off();

        if (Plugin.New05) try
        {
            ShipItemLights.Tick();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"ShipItemLights: {ex}");
            ShipItemLights.On = false;
        }
        else ShipItemLights.Off();

        if (!Plugin.LampsOn)
        {
            // Lamp throttling off: return the cached lamps to per-frame shadows.
            if (_cachedCount > 0)
            {
                foreach (var e in _list)
                {
                    if (e.Cached)
                    {
                        Demote(e, "lamps off");
                    }
                }
            }
            return;
        }

        GeometryUtility.CalculateFrustumPlanes(cam, _planes);
        Vector3 camPos = cam.transform.position;

        float near = Plugin.NearDistance.Value;
        float mid = Plugin.MidDistance.Value;
        int nearInterval = Mathf.Max(1, Plugin.NearInterval.Value);
        int midInterval = Mathf.Max(1, Plugin.MidInterval.Value);
        int farInterval = Mathf.Max(1, Plugin.FarInterval.Value);
        bool moveEveryFrame = Plugin.MovingEveryFrame.Value;

        for (int i = 0; i < _list.Count; i++)
        {
            var e = _list[i];
            // A destroyed light stays in the list, and still counts in _cachedCount if cached,
            // until the next Rescan removes it.
            if (e.Hd == null || e.Light == null)
            {
                e.Active = false;
                continue;
            }

            e.Active = e.Light.isActiveAndEnabled && e.Light.shadows != LightShadows.None;
            if (!e.Active)
            {
                if (e.Cached)
                {
                    Demote(e, "disabled");
                }
                e.WasVisible = false;
                continue;
            }

            // Cleared here so the next frame only sees new transform changes.
            if (e.T.hasChanged)
            {
                e.T.hasChanged = false;
                e.LastMoved = now;
            }
            // A light counts as moving for 1 s after its last transform change, and only when
            // MovingEveryFrame is set.
            e.Moving = moveEveryFrame && now - e.LastMoved < 1f;

            Vector3 p = e.T.position;
            float range = e.Light.range;
            // A cube of side 2 × range, which encloses the whole lit sphere.
            e.Visible = GeometryUtility.TestPlanesAABB(_planes, new Bounds(p, new Vector3(range, range, range) * 2f));
            e.Distance = Mathf.Max(0f, Vector3.Distance(camPos, p) - range * 0.5f);
            if (e.Visible)
            {
                e.LastVisible = now;
            }

            if (!e.Cached)
            {
                e.WasVisible = e.Visible;
                continue; // not cached: nothing to schedule
            }

            if (e.Moving)
            {
                Demote(e, "moving");
                continue;
            }

            // LastVisible was set in this sweep whenever the light is visible, so this only fires
            // after 2 s fully outside the frustum.
            if (now - e.LastVisible > 2f)
            {
                Demote(e, "out of view");
                continue;
            }

            // HDRP may fail to place a promoted light in the cached atlas. After 20 frames
            // unplaced, the number of placed cached lights becomes the capacity for a while
            // and this light goes back to per-frame shadows.
            if (!e.Placed)
            {
                if (HDCachedShadowManager.instance.LightHasBeenPlacedInAtlas(e.Hd))
                {
                    e.Placed = true;
                }
                else if (++e.UnplacedFrames > 20)
                {
                    int cached = 0;
                    foreach (var f in _list)
                    {
                        if (f.Cached && f.Placed)
                        {
                            cached++;
                        }
                    }
                    // At least 1, so promotion is never shut off completely. Example: 12 placed
                    // lights give a capacity of 12 for the next 30 s.
                    _capacity = Mathf.Max(1, cached);
                    _capacityRetryAt = now + 30f;
                    // This keeps the light out of the promotion candidates for 10 s.
                    e.BlockedUntil = now + 10f;    // we don't even test a rejected light right away
                    Demote(e, "atlas full");
                    Plugin.Log.LogInfo($"Cached shadow atlas full: capacity now {_capacity} lights");
                    continue;
                }
            }

            // Do not refresh shadow maps outside the camera frustum.
            if (!e.Visible)
            {
                e.WasVisible = false;
                continue;
            }
            // An unplaced light is requested every frame until HDRP places it.
            bool justAppeared = !e.WasVisible || !e.Placed;
            e.WasVisible = true;

            // distance: the farther away, the less often; interval in frames
            int interval = e.Distance < near ? nearInterval : e.Distance < mid ? midInterval : farInterval;

            // resolution: the own one when near, possibly smaller further away; raising it
            // again re-renders the shadow map at once
            int wanted = WantedRes(e, near, mid);
            // Only increases are applied while cached. A smaller wanted size takes effect at the
            // next promotion.
            if (wanted > e.CurRes)
            {
                ApplyRes(e, wanted);
                justAppeared = true;
                // The larger map needs placing again. If it does not fit, the unplaced check
                // demotes the light after 20 frames.
                e.Placed = false;
                e.UnplacedFrames = 0;
            }

            bool due;
            if (Plugin.New05 && e.Distance >= Plugin.VeryFarDistance.Value)
            {
                // Very far: refresh on a time interval instead of a frame interval.
                due = now - e.LastRequest >= Plugin.VeryFarSeconds.Value;
            }
            else
            {
                // Example: interval 4 and Phase 7 give requests on frames 1, 5, 9 and so on.
                due = interval == 1 || (_frame + e.Phase) % interval == 0;
            }

            if (justAppeared || due)
            {
                e.Hd.RequestShadowMapRendering();
                e.LastRequest = now;
            }
        }

        // Every 10 frames, promote visible, still lights into the cache, farthest first,
        // up to the configured limit and the measured atlas capacity.
        if (_frame % 10 == 0)
        {
            // Example: limit 16, capacity 10 and 8 cached give 2 promotions this round.
            int allowed = Mathf.Min(Plugin.MaxCachedLights.Value, _capacity) - _cachedCount;
            if (allowed > 0)
            {
                _candidates.Clear();
                foreach (var e in _list)
                {
                    // The mode is checked again because it may have changed since Register.
                    if (e.Active && !e.Cached && e.Visible && !e.Moving && now >= e.BlockedUntil
                        && e.Hd.shadowUpdateMode == ShadowUpdateMode.EveryFrame)
                    {
                        _candidates.Add(e);
                    }
                }
                // When the limit cuts the list, the nearest lights are the ones left on per-frame
                // shadows.
                _candidates.Sort((a, b) => b.Distance.CompareTo(a.Distance)); // farthest first
                int n = Mathf.Min(allowed, _candidates.Count);
                for (int i = 0; i < n; i++)
                {
                    Promote(_candidates[i]);
                }
            }
        }
    }

    /// <summary>Resolution for the distance bracket, never above the original; 0 or less keeps the original.</summary>
    private int WantedRes(Entry e, float near, float mid)
    {
        // Example: OrigRes 1024 with MidResolution 512 gives 512. With 2048 it gives 1024, and
        // with 0 it gives 1024.
        int s = e.Distance < near ? 0 : e.Distance < mid ? Plugin.MidResolution.Value : Plugin.FarResolution.Value;
        return s <= 0 ? e.OrigRes : Math.Min(e.OrigRes, s);
    }

    private static void ApplyRes(Entry e, int res)
    {
        e.CurRes = res;
        // The original override flag and value are restored as they were, not forced to an
        // override of OrigRes.
        if (res == e.OrigRes)
        {
            e.Hd.SetShadowResolutionOverride(e.OrigUseOverride);
            e.Hd.SetShadowResolution(e.OrigOverride);
        }
        else
        {
            e.Hd.SetShadowResolutionOverride(true);
            e.Hd.SetShadowResolution(res);
        }
    }

    private void Promote(Entry e)
    {
        // Remember the resolution and override status exactly as before, so a demotion
        // returns precisely the former value.
        var sr = e.Hd.shadowResolution;
        e.OrigUseOverride = sr.useOverride;
        e.OrigOverride = sr.@override;
        // The effective resolution, which differs from the override value when the override is not
        // in use.
        e.OrigRes = AtlasSetup.EffectiveResolution(e.Hd);
        e.CurRes = e.OrigRes;
        int wanted = WantedRes(e, Plugin.NearDistance.Value, Plugin.MidDistance.Value);
        if (wanted != e.OrigRes)
        {
            ApplyRes(e, wanted);
        }

        // Switched only after the resolution is set, so the first on-demand render already uses
        // it.
        e.Hd.shadowUpdateMode = ShadowUpdateMode.OnDemand;
        e.Cached = true;
        e.Placed = false;
        e.UnplacedFrames = 0;
        // With Placed and WasVisible cleared, the first sweep after promotion requests a render.
        e.WasVisible = false;
        _cachedCount++;

        // Render it once right away.
        e.Hd.RequestShadowMapRendering();
        if (Plugin.DebugLog.Value)
        {
            Plugin.Log.LogInfo($"cache + {e.Light.name} ({e.Distance:F0} m, res {e.CurRes}/{e.OrigRes}), cached={_cachedCount}");
        }
    }

    private void Demote(Entry e, string why)
    {
        // A destroyed light still gets its count and flags reset, so _cachedCount stays exact.
        if (e.Hd != null)
        {
            e.Hd.shadowUpdateMode = ShadowUpdateMode.EveryFrame;
            if (e.CurRes != e.OrigRes)
            {
                ApplyRes(e, e.OrigRes);
            }
        }
        e.Cached = false;
        e.Placed = false;
        _cachedCount--;
        if (Plugin.DebugLog.Value && e.Light != null)
        {
            Plugin.Log.LogInfo($"cache - {e.Light.name} ({why}), cached={_cachedCount}");
        }
    }

    // NoInlining: the HUDManager type must be loaded only from here, so a load failure
    // stays inside this method.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void ShowTip(string body)
    {
        if (HUDManager.Instance != null)
        {
            HUDManager.Instance.DisplayTip("ShadowThrottle", body, false, false, "LC_Tip1");
        }
    }

    /// <summary>
    /// The game's active camera while it is enabled, otherwise Camera.main.
    /// </summary>
    private static Camera GetCamera()
    {
        var sor = StartOfRound.Instance;
        if (sor != null && sor.activeCamera != null && sor.activeCamera.isActiveAndEnabled)
        {
            return sor.activeCamera;
        }
        return Camera.main;
    }

    private void Rescan()
    {
        // Remove dead
        for (int i = _list.Count - 1; i >= 0; i--)
        {
            var e = _list[i];
            if (e.Hd == null)
            {
                if (e.Cached)
                {
                    e.Cached = false;
                    _cachedCount--;
                }
                _list.RemoveAt(i);
            }
        }
        // Destroyed objects stay usable as dictionary keys, so the map is rebuilt from the list to
        // drop them.
        if (_entries.Count != _list.Count)
        {
            _entries.Clear();
            foreach (var e in _list)
            {
                _entries[e.Hd] = e;
            }
        }

        // Only finds active objects. Lights enabled later arrive through Pending or a later
        // rescan.
        foreach (var hd in UnityEngine.Object.FindObjectsOfType<HDAdditionalLightData>())
        {
            Register(hd);
        }
    }

    private void Register(HDAdditionalLightData hd)
    {
        if (_entries.ContainsKey(hd))
        {
            return;
        }

        var light = hd.GetComponent<Light>();
        if (light == null || (light.type != LightType.Point && light.type != LightType.Spot))
        {
            return;
        }
        // Only lights that render their shadows every frame
        if (hd.shadowUpdateMode != ShadowUpdateMode.EveryFrame)
        {
            return;
        }

        var e = new Entry
        {
            Hd = hd,
            Light = light,
            T = hd.transform,
            Phase = _list.Count * 7 // spread rendering rounds
        };
        // Clears the flag so the light's initial placement is not read as movement.
        hd.transform.hasChanged = false;
        _entries[hd] = e;
        _list.Add(e);
    }
}
