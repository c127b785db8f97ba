using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace ShadowThrottle
{
    /// <summary>
    /// Caches the sun's shadow cascades: the sun renders on demand, and each cascade is requested when
    /// its frame interval has passed, when the camera has moved its limit since its last request, every
    /// frame while the camera moves (the nearest cascades) or the ship lands or takes off, and all
    /// together when the sun has turned. Cascade count, shadow distance and splits can be overridden
    /// through a global volume, and the resolution lowered. Off() hands the sun back as it was.
    /// </summary>
    internal static class SunCache
    {
        public static bool On;
        private static Light _sun;
        private static HDAdditionalLightData _hd;
        private static ShadowUpdateMode _origMode;
        private static bool _origUseOverride;
        private static int _origOverride;
        private static GameObject _volume;
        private static float _nextSearch;
        private static Vector3 _lastCamPos, _sunForward;
        private static readonly int[] LastFrame = new int[4];
        private static readonly Vector3[] LastPos = new Vector3[4];
        private static string _intervalsText, _movesText;
        private static float[] _intervals, _moves;

        /// <summary>A scene load brings a new sun: hand the old one back and look at once.</summary>
        public static void Rescan()
        {
            Off();
            _nextSearch = 0;
        }

        public static void Tick(Camera cam, int frame)
        {
            if (!On) { Off(); return; }
            // "is null": held at all, even when destroyed since
            if (!(_hd is null) && (_hd == null || _sun == null || !_sun.isActiveAndEnabled)) Off();
            Vector3 camPos = cam.transform.position;
            if (_hd is null && !Take(camPos, frame)) return;

            int count = Plugin.SunCascadeCount.Value;
            int n = count >= 1 && count <= 4 ? count : 4;
            // the lists are parsed again only when their text changes
            if (Plugin.SunCascadeIntervals.Value != _intervalsText) _intervals = Parse(_intervalsText = Plugin.SunCascadeIntervals.Value);
            if (Plugin.SunCascadeMoveLimits.Value != _movesText) _moves = Parse(_movesText = Plugin.SunCascadeMoveLimits.Value);
            bool camMoved = camPos != _lastCamPos;
            _lastCamPos = camPos;
            var sor = StartOfRound.Instance;
            bool shipMoves = Plugin.SunShipRefresh.Value && sor != null && !sor.inShipPhase && (!sor.shipHasLanded || sor.shipIsLeaving);
            Vector3 forward = _sun.transform.forward;
            bool turned = Vector3.Angle(forward, _sunForward) > Plugin.SunAngleRefresh.Value;

            int refreshed = 0;
            for (int i = 0; i < n; i++)
            {
                bool due = turned || shipMoves || (camMoved && i < Plugin.SunBoostCascades.Value)
                           || frame - LastFrame[i] >= Pick(_intervals, i, 1f)
                           || Vector3.Distance(camPos, LastPos[i]) >= Pick(_moves, i, float.MaxValue);
                if (!due) continue;
                _hd.RequestSubShadowMapRendering(i);
                LastFrame[i] = frame;
                LastPos[i] = camPos;
                refreshed++;
            }
            // the sun's turn counts from the last time all cascades were refreshed together
            if (refreshed == n) _sunForward = forward;
        }

        /// <summary>Takes the first active directional light with shadows that renders every frame; looks at most once a second.</summary>
        private static bool Take(Vector3 camPos, int frame)
        {
            float now = Time.unscaledTime;
            if (now < _nextSearch) return false;
            _nextSearch = now + 1f;
            foreach (var light in UnityEngine.Object.FindObjectsOfType<Light>())
            {
                if (light.type != LightType.Directional || !light.isActiveAndEnabled || light.shadows == LightShadows.None) continue;
                var hd = light.GetComponent<HDAdditionalLightData>();
                if (hd == null || hd.shadowUpdateMode != ShadowUpdateMode.EveryFrame) continue;   // a sun on demand is the game's own

                _sun = light;
                _hd = hd;
                _origMode = hd.shadowUpdateMode;
                _origUseOverride = hd.shadowResolution.useOverride;
                _origOverride = hd.shadowResolution.@override;
                int res = Plugin.SunResolution.Value;
                if (res > 0 && res < AtlasSetup.EffectiveDirectionalResolution(hd))   // only ever lowers
                {
                    hd.SetShadowResolutionOverride(true);
                    hd.SetShadowResolution(res);
                }
                hd.shadowUpdateMode = ShadowUpdateMode.OnDemand;
                hd.RequestShadowMapRendering();
                _sunForward = light.transform.forward;
                _lastCamPos = camPos;
                for (int i = 0; i < 4; i++) { LastFrame[i] = frame; LastPos[i] = camPos; }
                AddVolume();
                return true;
            }
            return false;
        }

        /// <summary>Puts the configured cascade count, shadow distance and splits on HDRP's shadow settings.</summary>
        private static void AddVolume()
        {
            int count = Plugin.SunCascadeCount.Value;
            float distance = Plugin.SunMaxShadowDistance.Value;
            var splits = Parse(Plugin.SunCascadeSplits.Value);
            bool countSet = count >= 1 && count <= 4;
            if (!countSet && distance <= 0 && splits.Length == 0) return;

            _volume = new GameObject("ShadowThrottle sun") { hideFlags = HideFlags.HideAndDontSave };
            var volume = _volume.AddComponent<Volume>();
            volume.isGlobal = true;
            volume.priority = 1000f;
            volume.profile = ScriptableObject.CreateInstance<VolumeProfile>();
            var shadows = volume.profile.Add<HDShadowSettings>();
            if (countSet) shadows.cascadeShadowSplitCount.Override(count);
            if (distance > 0) shadows.maxShadowDistance.Override(distance);
            var split = new[] { shadows.cascadeShadowSplit0, shadows.cascadeShadowSplit1, shadows.cascadeShadowSplit2 };
            for (int i = 0; i < splits.Length && i < split.Length; i++) split[i].Override(splits[i]);
        }

        /// <summary>Hands the sun back as it was and removes the volume; nothing to do when no sun is held.</summary>
        public static void Off()
        {
            if (_hd is null) return;
            if (_hd != null)
            {
                _hd.shadowUpdateMode = _origMode;
                _hd.SetShadowResolutionOverride(_origUseOverride);
                _hd.SetShadowResolution(_origOverride);
            }
            if (_volume != null) UnityEngine.Object.Destroy(_volume);
            _volume = null;
            _sun = null;
            _hd = null;
        }

        /// <summary>A comma list of numbers, read with the invariant culture.</summary>
        private static float[] Parse(string text)
        {
            var list = new List<float>();
            foreach (var part in (text ?? "").Split(','))
                if (float.TryParse(part.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) list.Add(v);
            return list.ToArray();
        }

        /// <summary>The i-th value; past the end the last one, and the fallback for an empty list.</summary>
        private static float Pick(float[] values, int i, float fallback)
        {
            return values.Length == 0 ? fallback : values[Math.Min(i, values.Length - 1)];
        }
    }
}
