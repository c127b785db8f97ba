using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using Xunit;
using static ShadowThrottle.Tests.Level;

namespace ShadowThrottle.Tests;

/// <summary>One test a job of shared/JOBS.md, each followed by the branches it rests on.</summary>
public class JobTests
{
    [Fact]
    public void Load_reads_the_cfg_hooks_OnEnable_and_the_scheduler_survives_a_scene_load()
    {
        // MaxCachedLights = 1 caps promotion, so exactly one of the two equal spot lamps below may
        // be cached.
        Load("[General]\nPreset = Custom\nMaxCachedLights = 1");
        Frames(1);
        var a = Lamp(LightType.Spot, 45, -2);
        var b = Lamp(LightType.Spot, 45, 2);
        // Twenty frames are far short of a rescan, so caching either lamp shows that enabling a
        // light registers it directly.
        Frames(20);   // a full rescan is due only after 30 s: the OnEnable hook brought them
        Assert.Contains("ShadowThrottle loaded", Log.ToString());
        Assert.Equal(1, new[] { a, b }.Count(Cached));

        SceneManager.LoadScene("next");
        // Exactly one Scheduler after the scene change means the scheduler neither died with the
        // old scene nor was created a second time.
        Assert.Single(Object.FindObjectsOfType<Scheduler>());
    }

    [Fact]
    public void Presets_overwrite_the_detailed_settings_at_load_and_on_change_but_Custom_keeps_them()
    {
        // The Potato preset overrides the explicit FarInterval = 3 at load, giving 20; switching
        // the preset at runtime to Quality rewrites it to 4.
        Load("[General]\nPreset = Potato\n[Schedule]\nFarInterval = 3");
        Assert.Equal(20, Plugin.FarInterval.Value);
        Plugin.PresetEntry.Value = Plugin.Preset.Quality;
        Assert.Equal(4, Plugin.FarInterval.Value);

        Load("[General]\nPreset = Custom\n[Schedule]\nFarInterval = 3");
        Assert.Equal(3, Plugin.FarInterval.Value);
    }

    [Fact]
    public void Atlas_grows_and_the_pipeline_is_rebuilt_unless_size_0_or_no_asset()
    {
        Load();
        // The pipeline is only rebuilt once a frame has run, so it is still null straight after
        // Load.
        Assert.Null(RenderPipelineManager.currentPipeline);
        Frames(1);
        Assert.Equal(4096, Atlas);

        Load("[General]\nPreset = Custom\n[Atlas]\nCachedAtlasSize = 0");
        Frames(1);
        // CachedAtlasSize = 0 leaves the atlas at 1024 instead of growing it to the preset's 4096.
        Assert.Equal(1024, Atlas);

        // With atlas 0 no HDRP asset is found: the plugin logs that and still reports itself
        // loaded.
        Load(atlas: 0);
        Assert.Contains("HDRP asset not found", Log.ToString());
        Assert.Contains("ShadowThrottle loaded", Log.ToString());
    }

    [Fact]
    public void Lamps_of_a_new_level_are_picked_up_but_not_a_directional_or_one_already_on_demand()
    {
        // The sun feature is off here, so the directional light must stay EveryFrame and get no
        // requests.
        Load("[Features]\nSun = false");
        Frames(1);
        SceneManager.LoadScene("next");
        Build();
        var lamp = Lamp(LightType.Point, 45);
        var sun = Sun();
        var onDemand = Lamp(LightType.Spot, 40);
        onDemand.shadowUpdateMode = ShadowUpdateMode.OnDemand;
        Frames(20);
        Assert.True(Cached(lamp));
        Assert.Equal(ShadowUpdateMode.EveryFrame, sun.shadowUpdateMode);
        Assert.Equal(0, sun.requests + onDemand.requests);
        // A lamp already set to OnDemand is left alone and keeps its own 512 resolution.
        Assert.Equal(512, Res(onDemand));
    }

    [Fact]
    public void Still_visible_lamps_go_on_demand_and_are_requested_by_distance()
    {
        Load();
        var far = Lamp(LightType.Spot, 45);
        var veryFar = Lamp(LightType.Point, 100);
        Frames(10);
        Assert.True(Cached(far));
        // At distance 45 the far tier gives a 128 map.
        Assert.Equal(128, Res(far));
        Frames(1);   // the first sweep after the promotion requests it at once
        far.requests = veryFar.requests = 0;
        Frames(80);
        // 80 frames at one request per 8 frames give exactly 10.
        Assert.Equal(10, far.requests);              // FarInterval 8
        // The very-far lamp is timed in seconds rather than frames, so 80 frames can hold one or
        // two of its 1 s intervals.
        Assert.InRange(veryFar.requests, 1, 2);      // VeryFarSeconds 1

        // Moving the camera to z = 20 brings the lamp at 45 to a distance of 25.
        Cam.transform.position = new Vector3(0, 0, 20);   // the far lamp is now mid: its map grows to 256
        Frames(1);
        Assert.Equal(256, Res(far));
    }

    [Fact]
    public void A_lamp_that_moves_is_disabled_or_is_out_of_view_for_2_s_goes_back_with_its_own_resolution()
    {
        Load();
        var moving = Lamp(LightType.Spot, 45, -4);
        var disabled = Lamp(LightType.Spot, 45);
        var hidden = Lamp(LightType.Spot, 45, 4);
        Frames(10);
        Assert.True(Cached(moving) && Cached(disabled) && Cached(hidden));

        moving.transform.position = new Vector3(-4, 0, 46);
        disabled.GetComponent<Light>().enabled = false;
        // Turning the camera round puts every lamp behind it, yet the hidden lamp stays cached
        // until it has been out of view for 2 s.
        Cam.transform.forward = new Vector3(0, 0, -1);
        Frames(1);
        Assert.False(Cached(moving) || Cached(disabled));
        // A lamp that goes back gets its 512 resolution back, not the 128 it had while cached.
        Assert.Equal(512, Res(moving));
        Assert.True(Cached(hidden));
        Frames(120);
        Assert.False(Cached(hidden));
        Assert.Equal(512, Res(hidden));
    }

    [Fact]
    public void With_a_small_atlas_an_unplaced_lamp_goes_back_and_no_more_lamps_than_fit_are_cached()
    {
        // A 256 atlas holds 256² / 128² = 4 maps of 128, one fewer than the five lamps.
        Load("[General]\nPreset = Custom\n[Atlas]\nCachedAtlasSize = 0", atlas: 256);   // room for four 128 maps
        var lamps = Enumerable.Range(0, 5).Select(i => Lamp(LightType.Spot, 45, i * 3 - 6)).ToArray();
        Frames(10);
        Assert.Equal(5, lamps.Count(Cached));
        // All five are promoted first; the fifth fails to find a place in the atlas and is
        // returned.
        Frames(21);
        Assert.Equal(4, lamps.Count(Cached));
        Assert.Equal(512, Res(lamps.Single(l => !Cached(l))));
        // The returned lamp's block ends after 10 s, but the learned capacity of four still holds
        // for 30 s, so it is not promoted again.
        Frames(615);  // past the unplaced lamp's 10 s block, within the 30 s of the learned capacity
        Assert.Equal(4, lamps.Count(Cached));
    }

    [Fact]
    public void F4_hands_everything_back_and_resumes_it()
    {
        Load();
        var lamp = Lamp(LightType.Spot, 45);
        var prop = Prop(0.5f, 40);
        var bulb = Item<GrabbableObject>();
        Frames(70);
        // Seventy frames let the item lights in the ship be switched off as well.
        Assert.True(Cached(lamp) && prop.shadowCastingMode == ShadowCastingMode.Off && !bulb.enabled);

        Keyboard.current.Press(Key.F4);
        Frames(1);
        // One press of F4 restores every lamp, prop and item light within a single frame.
        Assert.False(Cached(lamp) || prop.shadowCastingMode == ShadowCastingMode.Off || !bulb.enabled);
        Assert.Equal("ShadowThrottle: OFF", HUDManager.Instance.tip);

        Keyboard.current.Press(Key.F4);
        Frames(70);
        Assert.True(Cached(lamp) && prop.shadowCastingMode == ShadowCastingMode.Off && !bulb.enabled);
        Assert.Equal("ShadowThrottle: ON", HUDManager.Instance.tip);
    }

    [Fact]
    public void The_sun_goes_on_demand_and_each_cascade_is_requested_at_its_interval()
    {
        Load();
        var sun = Sun();
        Frames(1);
        Assert.True(Cached(sun));
        Assert.Equal(1, sun.requests);
        Frames(60);
        // Over 60 frames, intervals of 1, 2, 8 and 30 frames give 60, 30, 60 / 8 = 7 after
        // rounding down, and 2 requests.
        Assert.Equal(new[] { 60, 30, 7, 2 }, sun.cascadeRequests);   // CascadeIntervals2 1,2,8,30
    }

    [Fact]
    public void A_moving_camera_refreshes_the_near_cascades_and_a_turn_of_the_sun_or_the_ship_taking_off_all()
    {
        Load();
        var sun = Sun();
        Frames(1);
        for (int i = 1; i <= 10; i++)
        {
            Cam.transform.position = new Vector3(0, 0, i * 0.01f);
            Frames(1);
        }
        // Camera motion refreshes cascades 0 and 1 in every one of the 10 frames; cascade 2 still
        // follows its 8-frame interval (once), and cascade 3 its 30-frame one (never).
        Assert.Equal(new[] { 10, 10, 1, 0 }, sun.cascadeRequests);

        System.Array.Clear(sun.cascadeRequests);
        sun.transform.forward = new Vector3(0, -1, 1.03f);   // about 0.85 degrees
        Frames(1);
        Assert.Equal(new[] { 1, 1, 1, 1 }, sun.cascadeRequests);
        Frames(1);   // the turn counts again from that refresh of all
        // The turn is measured from the direction at the last full refresh, so the same direction
        // does not trigger again.
        Assert.Equal(1, sun.cascadeRequests[3]);
        StartOfRound.Instance.shipHasLanded = false;   // taking off
        Frames(1);
        // Taking off (shipHasLanded false) forces another refresh of all cascades.
        Assert.Equal(2, sun.cascadeRequests[3]);
    }

    [Fact]
    public void Sun_overrides_lower_the_resolution_set_a_volume_and_are_undone_by_F4()
    {
        const string cfg = "[General]\nPreset = Custom\n[Sun]\nShadowResolution = 512\nCascadeCount = 2\nMaxShadowDistance = 150\nCascadeSplits = 0.1,0.3";
        Load(cfg);
        var sun = Sun(2048);
        Frames(31);
        Assert.Equal(512, sun.shadowResolution.@override);
        // With CascadeCount = 2, cascades 2 and 3 are never requested.
        Assert.Equal(0, sun.cascadeRequests[2] + sun.cascadeRequests[3]);
        var volume = Assert.Single(Object.FindObjectsOfType<Volume>());
        var shadows = (HDShadowSettings)Assert.Single(volume.profile.components);
        Assert.True(volume.isGlobal);
        // Only two splits are configured, so the third split's override is left off in the global
        // volume.
        Assert.Equal((2, 150f, 0.1f, 0.3f, false), (shadows.cascadeShadowSplitCount.value, shadows.maxShadowDistance.value,
            shadows.cascadeShadowSplit0.value, shadows.cascadeShadowSplit1.value, shadows.cascadeShadowSplit2.overrideState));

        Keyboard.current.Press(Key.F4);
        Frames(1);
        Assert.Equal(ShadowUpdateMode.EveryFrame, sun.shadowUpdateMode);
        // F4 puts back the sun's EveryFrame mode and its own 2048 resolution, and removes the
        // volume.
        Assert.Equal(2048, sun.shadowResolution.@override);
        Assert.Empty(Object.FindObjectsOfType<Volume>());

        Load(cfg);
        var small = Sun(256);
        Frames(1);
        Assert.True(Cached(small));
        // The 512 override only lowers resolution, so a 256 sun keeps 256.
        Assert.Equal(256, small.shadowResolution.@override);
    }

    [Fact]
    public void Far_small_and_medium_props_stop_casting_until_the_camera_comes_near()
    {
        Load();
        var near = Prop(0.5f, 5);
        var small = Prop(0.5f, 40);
        var medium = Prop(4, 70);
        var large = Prop(20, 70);
        Frames(1);
        // The first Prop argument is the size: the size-0.5 prop at distance 5 and the size-20
        // prop at 70 keep casting, while the size-0.5 prop at 40 and the size-4 prop at 70 stop.
        Assert.Equal(new[] { ShadowCastingMode.On, ShadowCastingMode.Off, ShadowCastingMode.Off, ShadowCastingMode.On },
            new[] { near, small, medium, large }.Select(r => r.shadowCastingMode));

        // From z = 40 the small prop is at distance 0 and the medium one at 30, close enough for
        // both to cast again.
        Cam.transform.position = new Vector3(0, 0, 40);
        Frames(1);
        Assert.Equal(ShadowCastingMode.On, small.shadowCastingMode);
        Assert.Equal(ShadowCastingMode.On, medium.shadowCastingMode);
    }

    [Fact]
    public void Lights_of_items_in_the_ship_go_off_but_a_flashlights_and_come_back_when_the_item_leaves()
    {
        Load();
        var bulb = Item<GrabbableObject>();
        var flashlight = Item<FlashlightItem>();
        Frames(70);
        Assert.False(bulb.enabled);
        // A flashlight is exempt even inside the ship.
        Assert.True(flashlight.enabled);

        bulb.transform.parent.GetComponent<GrabbableObject>().isInShipRoom = false;
        Frames(70);
        Assert.True(bulb.enabled);
    }

    [Fact]
    public void Switches_hold_at_load_and_take_effect_while_running()
    {
        Load("[General]\nEnabled = false");
        var lamp = Lamp(LightType.Spot, 45);
        Frames(20);
        // With Enabled = false at load, the atlas stays at 1024 and no lamp is cached.
        Assert.Equal(1024, Atlas);
        Assert.False(Cached(lamp));

        Load();
        lamp = Lamp(LightType.Spot, 45);
        var prop = Prop(0.5f, 40);
        Frames(20);
        Assert.True(Cached(lamp) && prop.shadowCastingMode == ShadowCastingMode.Off);
        // The switches are read every frame, so turning one off takes effect after a single frame.
        Plugin.CastersEnabled.Value = false;
        Frames(1);
        Assert.Equal(ShadowCastingMode.On, prop.shadowCastingMode);
        Plugin.LampsEnabled.Value = false;
        Frames(1);
        Assert.False(Cached(lamp));
    }
}
