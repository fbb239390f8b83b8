/*
 * A MonoBehaviour whose Update drives the add-on's per-frame polling of its menus, panels and
 * helpers. Once DensityPass has armed it with a city, Update checks every half second whether
 * loading has passed waitForPreFinalized. It then logs how many buildings of each preset name were
 * placed, excluding boundary pieces, adds the Landmarks report and calls Reset, so the tally is
 * logged once per city. The city fields are static and are set through Arm and Reset, while only
 * the timer belongs to the instance.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace SoDCityDensity;

public class Watcher(nint ptr) : MonoBehaviour(ptr)
{
    private float next;
    private static CityConstructor cc;
    private static CityBuildings cb;
    private static int w, h;
    internal static void Arm(CityConstructor c, CityBuildings b, int width, int height) { cc = c; cb = b; w = width; h = height; }
    internal static void Reset() { cc = null; cb = null; }

    private void Update()
    {
        CityOptions.PollLoadRow();
        EchelonSwitch.Restore(false);
        SizeNav.Poll();
        MainScreen.Poll(false);
        Tabs.Poll();
        Pad.Poll();
        Swaps.Poll();
        Results.Poll();
        Randomizer.Poll();
        BuildingLook.Poll();
        RowLayout.Poll();
        if (Plugin.DiagnosticLog.Value) { MapFloors.Poll(); HazeProbe.Poll(); TextCheck.Poll(); HazeTest.Poll(); }
        EditorFog.Poll();
        ScreenFit.Poll();
        ButtonStrip.Tick();
        Ship.Poll();
        EditorAir.PollCamera();
        OptionsPage.AutoClose();
        // Either nothing is armed or the half-second wait is still running.
        if (cc == null || Time.unscaledTime < next) return;
        next = Time.unscaledTime + 0.5f;
        try
        {
            // Returning here skips Reset, so the tally is tried again on a later tick. A failure
            // goes to the catch and then to Reset, so it is not tried again.
            if (cc.loadState <= CityConstructor.LoadState.waitForPreFinalized) return; // still working
            var perPreset = new Dictionary<string, int>(); int placed = 0;
            if (cb != null && cb.buildingDirectory != null)
                foreach (NewBuilding bld in cb.buildingDirectory)
                {
                    if (bld == null || bld.preset == null || bld.preset.boundary || bld.preset.boundaryCorner) continue;
                    perPreset.TryGetValue(bld.preset.name, out int c);
                    perPreset[bld.preset.name] = c + 1; placed++;
                }
            // Names are sorted by count, highest first, with ties in alphabetical order.
            Plugin.Find($"buildings in {w}x{h}: {placed} ({string.Join(", ", perPreset.OrderByDescending(k => k.Value).ThenBy(k => k.Key).Select(k => k.Key + " " + k.Value))})");
            if (cb != null && cb.buildingDirectory != null)
            {
                var bl = new List<NewBuilding>();
                foreach (NewBuilding x in cb.buildingDirectory) bl.Add(x);
                Plugin.Find(Landmarks.Where(bl));
            }
        }
        catch (Exception e) { Plugin.Find("tally failed: " + e.GetType().Name + " " + e.Message); }
        Reset();
    }
}
