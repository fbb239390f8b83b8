/*
 * Checks one full load of the plug-in: no setting group failed, values from the config file were
 * bound, the start line reached the finds log and the loader's manager object got the plug-in's
 * components. It then arms a finished city and runs one frame, so that both components act.
 */
using System.Reflection;
using SoDCityDensity;
using UnityEngine;
using Xunit;

namespace Tests;

public class LoadTests
{
    public LoadTests() => Loaded.Ensure();

    [Fact]
    public void LoadBindsSettingsAppliesEveryGroupAndRunsTheComponents()
    {
        Assert.Empty(Plugin.Failed);
        // -250 is the value written into the config file before Load, so a match shows the file
        // was read rather than the default used.
        Assert.Equal(-250f, Plugin.DeepLimit.Value);
        Assert.Contains("1.0.0 loaded. Size picker on", Loaded.Log());
        var manager = GameObject.Find("BepInEx_Manager");
        var view = manager.GetComponent<BasementView>();
        Assert.NotNull(manager.GetComponent<Watcher>());
        // Watcher's tally runs once an armed city is past waitForPreFinalized; BasementView
        // schedules its next look half a second on.
        var cc = new GameObject("cc").AddComponent<CityConstructor>();
        cc.loadState = CityConstructor.LoadState.done;
        Watcher.Arm(cc, null, 3, 4);
        Engine.RunFrame();
        Assert.Contains("buildings in 3x4: 0 ()", Loaded.Log());
        var next = typeof(BasementView).GetField("next", BindingFlags.NonPublic | BindingFlags.Instance);
        Assert.True((float)next.GetValue(view) > Time.unscaledTime);
        Object.Destroy(cc.gameObject);
    }
}
