using System;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

// The plug-in keeps static state, as in a game process: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShadowThrottle.Tests;

/// <summary>A fresh level in the stand-in, with the plug-in loaded into it as BepInEx loads it.</summary>
internal static class Level
{
    public static StringWriter Log;
    public static Camera Cam;

    /// <summary>New process and scene, the cfg file's text, an HDRP asset with this cached atlas (0: no asset),
    /// one frame of the game, then the level and the plug-in.</summary>
    public static void Load(string cfg = "", int atlas = 1024)
    {
        StandIn.Reset();
        Console.SetOut(Log = new StringWriter());
        Paths.ConfigPath = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "shadowthrottle-tests")).FullName;
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "shadowthrottle.cfg"), cfg);
        if (atlas > 0) GraphicsSettings.defaultRenderPipeline = new HDRenderPipelineAsset(atlas);
        StandIn.Frame();
        Build();
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
    }

    /// <summary>The HUD, and the round whose active camera stands at the origin looking along +z.</summary>
    public static void Build()
    {
        new GameObject("HUD").AddComponent<HUDManager>();
        var round = new GameObject("Round").AddComponent<StartOfRound>();
        round.shipHasLanded = true;
        round.activeCamera = Cam = new GameObject("Camera").AddComponent<Camera>();
    }

    public static HDAdditionalLightData Lamp(LightType type, float z, float x = 0)
    {
        var go = new GameObject(type + " lamp");
        go.transform.position = new Vector3(x, 0, z);
        var light = go.AddComponent<Light>();
        light.type = type;
        light.shadows = LightShadows.Soft;
        return go.AddComponent<HDAdditionalLightData>();
    }

    /// <summary>A directional light whose shadow resolution is overridden to this value.</summary>
    public static HDAdditionalLightData Sun(int resolution = 2048)
    {
        var sun = Lamp(LightType.Directional, 0);
        sun.transform.forward = new Vector3(0, -1, 1);
        sun.SetShadowResolutionOverride(true);
        sun.SetShadowResolution(resolution);
        return sun;
    }

    public static Renderer Prop(float size, float z)
    {
        var r = new GameObject("prop").AddComponent<MeshRenderer>();
        r.bounds = new Bounds(new Vector3(0, 0, z), new Vector3(size, size, size));
        return r;
    }

    /// <summary>An item in the ship with a light on a child object.</summary>
    public static Light Item<T>() where T : GrabbableObject
    {
        var item = new GameObject("item").AddComponent<T>();
        item.isInShipRoom = true;
        var bulb = new GameObject("bulb");
        bulb.transform.parent = item.transform;
        return bulb.AddComponent<Light>();
    }

    public static void Frames(int count) => StandIn.Frame(count);

    public static bool Cached(HDAdditionalLightData hd) => hd.shadowUpdateMode == ShadowUpdateMode.OnDemand;

    /// <summary>The resolution the light renders at: its override when used, else its level's.</summary>
    public static int Res(HDAdditionalLightData hd) => AtlasSetup.EffectiveResolution(hd);

    public static int Atlas => ((HDRenderPipeline)RenderPipelineManager.currentPipeline).cachedShadowAtlas;
}
