/*
 * Tracks mesh and skinned mesh renderers that cast shadows. A fixed batch per frame, in
 * round-robin order, switches shadow casting off for small or medium ones far from the camera and
 * restores it when they come back in range. Tick drives everything: it rescans the scene on a
 * timer, then walks the list from a cursor kept between frames. Casters, Known and CulledCount are
 * shared by Tick, Scan, Uncull and Off. CulledCount must always equal the number of entries whose
 * Culled flag is set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ShadowThrottle
{
    /// <summary>
    /// Small and medium objects far from the camera stop casting shadows (shadowCastingMode = Off).
    /// The object stays visible, it just loses its shadow at distance, and gets its original mode
    /// back when the camera comes close again. Destroyed renderers are dropped on the next scan.
    /// </summary>
    internal static class CasterCuller
    {
        public static bool On;
        private static readonly List<Caster> Casters = new List<Caster>();
        /// <summary>
        /// Known mirrors the renderers in Casters so a rescan adds each renderer only once. A
        /// renderer skipped for not casting is never added, so a later scan can still pick it up.
        /// </summary>
        private static readonly HashSet<Renderer> Known = new HashSet<Renderer>();
        /// <summary>
        /// Orig is the mode to restore. It is set again at the moment of culling, so a mode the
        /// game changed after the scan is kept.
        /// </summary>
        private class Caster { public Renderer R; public ShadowCastingMode Orig; public bool Culled; }
        /// <summary>
        /// The cursor persists so each Tick continues where the last batch stopped. It wraps inside
        /// the loop, so a list that shrank during a scan is handled.
        /// </summary>
        private static int _cursor;
        private static float _nextScan;
        public static int CulledCount;

        /// <summary>
        /// Zeroing the time makes the next Tick scan at once.
        /// </summary>
        public static void Rescan() { _nextScan = 0; }

        public static void Tick(Camera cam)
        {
            // When the feature is off, Off restores every culled shadow. Its early return on a
            // zero count keeps the repeated per-frame calls cheap.
            if (!On) { Off(); return; }
            float now = Time.unscaledTime;
            if (now >= _nextScan) { _nextScan = now + Plugin.CasterRescanSeconds.Value; Scan(); }
            if (Casters.Count == 0) return;

            Vector3 camPos = cam.transform.position;
            float small = Plugin.SmallSize.Value, medium = Plugin.MediumSize.Value;
            float smallDist = Plugin.SmallDistance.Value, mediumDist = Plugin.MediumDistance.Value;
            // The batch is capped at the list length, so one frame never checks an entry twice. A
            // CastersPerFrame of 0 or below checks nothing, but scans still run.
            int batch = Mathf.Min(Plugin.CastersPerFrame.Value, Casters.Count);
            for (int i = 0; i < batch; i++)
            {
                if (_cursor >= Casters.Count) _cursor = 0;
                var c = Casters[_cursor++];
                if (c.R == null) continue;
                var b = c.R.bounds;
                float size = b.size.magnitude;
                // Size is the bounds diagonal. With SmallSize 2 and MediumSize 8, a 1.5 m object
                // uses SmallDistance and a 5 m object uses MediumDistance. Anything 8 m or larger
                // gets -1 and is never culled.
                float limit = size < small ? smallDist : size < medium ? mediumDist : -1;
                if (limit < 0)
                {
                    if (c.Culled) Uncull(c);
                    continue;
                }
                // This is the squared distance to the nearest point of the bounds, so the limits
                // are squared too. A camera inside the bounds gives 0.
                float dist = b.SqrDistance(camPos);
                // The two thresholds form a band. With SmallDistance 25, an object loses its
                // shadow beyond 27.5 m and gets it back below 25 m, so it does not flicker at the
                // edge.
                if (!c.Culled && dist > limit * limit * 1.21f)          // hide 10% past the limit
                {
                    var cur = c.R.shadowCastingMode;
                    // A renderer the game already set to Off is left alone and not counted, so it
                    // is never restored later.
                    if (cur != ShadowCastingMode.Off) { c.Orig = cur; c.R.shadowCastingMode = ShadowCastingMode.Off; c.Culled = true; CulledCount++; }
                }
                else if (c.Culled && dist < limit * limit)               // show again
                    Uncull(c);
            }
        }

        /// <summary>
        /// Uncull always clears Culled and decrements CulledCount, even when the game's own mode is
        /// kept. Callers must therefore pass only entries whose Culled flag is set.
        /// </summary>
        private static void Uncull(Caster c)
        {
            // the game may have turned shadows off on its own in the meantime, don't push that over
            if (c.R.shadowCastingMode == ShadowCastingMode.Off) c.R.shadowCastingMode = c.Orig;
            c.Culled = false; CulledCount--;
        }

        private static void Scan()
        {
            // Destroyed renderers compare equal to null. Dropping one that was culled decrements
            // CulledCount, so the counter stays in step with the list.
            Casters.RemoveAll(c => { if (c.R != null) return false; if (c.Culled) CulledCount--; return true; });
            Known.RemoveWhere(r => r == null);
            foreach (var r in UnityEngine.Object.FindObjectsOfType<Renderer>())
            {
                if (Known.Contains(r)) continue;
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                if (r.shadowCastingMode == ShadowCastingMode.Off) continue;   // don't track what doesn't cast
                Known.Add(r);
                Casters.Add(new Caster { R = r, Orig = r.shadowCastingMode });
            }
        }

        public static void Off()
        {
            if (CulledCount == 0) return;
            foreach (var c in Casters)
                if (c.Culled && c.R != null) Uncull(c);
            // Resetting to 0 also covers culled entries whose renderer was destroyed and so were
            // skipped above.
            CulledCount = 0;
        }
    }
}
