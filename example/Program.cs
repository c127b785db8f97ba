// The start: plays the host's part in the stand-in (stubs/). It sets the HDRP asset, builds a small
// level, loads the plug-in as BepInEx does, runs frames, presses the toggle key and prints what
// each part of the plug-in did. Every figure comes from the run.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using ShadowThrottle;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

Paths.ConfigPath = "BepInEx/config";   // shadowthrottle.cfg there, if any; else the defaults (preset Balanced)
GraphicsSettings.defaultRenderPipeline = new HDRenderPipelineAsset(1024);
StandIn.Frame();
var pipelineBefore = RenderPipelineManager.currentPipeline;

// the level: a camera at the ship looking along +z, lamps, a sun, props and items in the ship
new GameObject("HUD").AddComponent<HUDManager>();
var round = new GameObject("Round").AddComponent<StartOfRound>();
round.shipHasLanded = true;
var cam = new GameObject("Camera").AddComponent<Camera>();
cam.transform.position = new Vector3(0, 1, 0);
round.activeCamera = cam;

var lamps = new List<HDAdditionalLightData>
{
    Lamp("near spot", LightType.Spot, 0, 8),
    Lamp("mid point", LightType.Point, 3, 25),
    Lamp("far spot", LightType.Spot, -4, 45),
    Lamp("very far point", LightType.Point, 0, 90),
    Lamp("spot behind", LightType.Spot, 0, -30),
};
var late = Lamp("late spot", LightType.Spot, 2, 40);
late.gameObject.SetActive(false);
lamps.Add(late);

var sun = Lamp("sun", LightType.Directional, 0, 0);
sun.transform.forward = new Vector3(0.3f, -1f, 0.5f);
sun.SetShadowResolution(2048);
sun.SetShadowResolutionOverride(true);

var props = new[] { Prop("crate, near", 0.5f, 5), Prop("bottle, far", 0.5f, 40), Prop("barrel, near", 4, 20), Prop("barrel, far", 4, 70),
                    Prop("building, far", 20, 70) };
var items = new[] { Item<GrabbableObject>("lamp item"), Item<FlashlightItem>("flashlight") };

// BepInEx loads the plug-in; after its first frame one more lamp is switched on
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
bool rebuilt = RenderPipelineManager.currentPipeline == null;
StandIn.Frame();
late.gameObject.SetActive(true);

Run("after 3 s with ShadowThrottle on", 180);
Keyboard.current.Press(Key.F4);
Run("after F4 (ShadowThrottle off)", 60);
Keyboard.current.Press(Key.F4);
Run("after F4 again (on)", 60);

void Run(string title, int frames)
{
    StandIn.Frame(frames);
    var pipeline = (HDRenderPipeline)RenderPipelineManager.currentPipeline;
    Console.WriteLine($"\n== {title}; shadow map requests since the last report ==");
    Console.WriteLine($"cached shadow atlas {pipeline.cachedShadowAtlas} (was {((HDRenderPipeline)pipelineBefore).cachedShadowAtlas}), pipeline rebuilt at load: {rebuilt}");
    foreach (var hd in lamps)
        Console.WriteLine($"lamp {hd.name,-15} {hd.shadowUpdateMode,-10} res {AtlasSetup.EffectiveResolution(hd),4}  requests {hd.requests}");
    Console.WriteLine($"sun {sun.shadowUpdateMode}, res {AtlasSetup.EffectiveDirectionalResolution(sun)}, whole-map requests {sun.requests}, " +
                      $"cascade requests [{string.Join(", ", sun.cascadeRequests)}]");
    var culled = props.Where(r => r.shadowCastingMode == ShadowCastingMode.Off).Select(r => r.name);
    Console.WriteLine($"no shadow cast by: {string.Join("; ", culled.DefaultIfEmpty("none"))} (of {props.Length} props)");
    var off = items.Where(l => !l.enabled).Select(l => l.name);
    Console.WriteLine($"ship item lights off: {string.Join(", ", off.DefaultIfEmpty("none"))} (of {items.Length})");
    Console.WriteLine($"HUD tip: {HUDManager.Instance.tip ?? "none"}");
    foreach (var hd in lamps.Append(sun))
    {
        hd.requests = 0;
        Array.Clear(hd.cascadeRequests, 0, 4);
    }
}

HDAdditionalLightData Lamp(string name, LightType type, float x, float z)
{
    var go = new GameObject(name);
    go.transform.position = new Vector3(x, 2, z);
    var light = go.AddComponent<Light>();
    light.type = type;
    light.shadows = LightShadows.Soft;
    return go.AddComponent<HDAdditionalLightData>();
}

Renderer Prop(string name, float size, float z)
{
    var r = new GameObject(name).AddComponent<MeshRenderer>();
    r.bounds = new Bounds(new Vector3(2, size / 2, z), new Vector3(size, size, size) * 0.6f);
    return r;
}

Light Item<T>(string name) where T : GrabbableObject
{
    var item = new GameObject(name).AddComponent<T>();
    item.isInShipRoom = true;
    var bulb = new GameObject(name);
    bulb.transform.parent = item.transform;
    return bulb.AddComponent<Light>();
}
