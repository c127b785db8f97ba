using System.Collections.Generic;
using UnityEngine;

namespace ShadowThrottle;

/// <summary>
/// Turns off the own lights of items lying in the ship room, except flashlights.
/// Once a second, lights whose item has left the ship or been destroyed are turned
/// back on; everything is restored when the feature is switched off.
/// </summary>
internal static class ShipItemLights
{
    public static bool On;
    public static int Count => Disabled.Count;

    /// <summary>
    /// Maps each light this class turned off to its item. Only these are turned back on, so lights
    /// that were already off stay off.
    /// </summary>
    private static readonly Dictionary<Light, GrabbableObject> Disabled = new();
    private static readonly List<Light> Buffer = new();
    private static readonly List<Light> ToRestore = new();
    private static float _next;

    public static void Tick()
    {
        if (!On)
        {
            Off();
            return;
        }
        float t = Time.unscaledTime;
        if (t < _next)
        {
            return;
        }
        // The scan runs at most once a second.
        _next = t + 1f;

        // Restore lights whose item has left the ship or has been destroyed
        ToRestore.Clear();
        foreach (var kv in Disabled)
        {
            // A destroyed light or item compares equal to null but is still a valid key, so Remove
            // below still finds it.
            if (kv.Key == null || kv.Value == null || !kv.Value.isInShipRoom)
            {
                ToRestore.Add(kv.Key);
            }
        }
        foreach (var l in ToRestore)
        {
            if (l != null)
            {
                l.enabled = true;
            }
            Disabled.Remove(l);
        }

        foreach (var g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
        {
            if (!g.isInShipRoom || g is FlashlightItem)
            {
                continue; // flashlights keep their light
            }
            Buffer.Clear();
            // Lights on inactive children are skipped.
            g.GetComponentsInChildren(false, Buffer);
            foreach (var l in Buffer)
            {
                // Already disabled lights are not recorded, so restoring never turns on a light
                // the game had off.
                if (l.enabled && !Disabled.ContainsKey(l))
                {
                    l.enabled = false;
                    Disabled[l] = g;
                }
            }
        }
    }

    /// <summary>Restore all lights we have turned off immediately.</summary>
    public static void Off()
    {
        if (Disabled.Count == 0)
        {
            return;
        }
        foreach (var l in Disabled.Keys)
        {
            if (l != null)
            {
                l.enabled = true;
            }
        }
        Disabled.Clear();
    }
}
