/*
 * Start and Poll share panel, armedAt and tries. An armedAt below zero means idle, and Watcher
 * calls Poll every frame.
 */
using System;
using UnityEngine;

namespace SoDCityDensity;

// The "Randomize Buildings" button: generates, then waits until the old
// buildings are gone (up to ten looks half a second apart) and generates again.
internal static class Randomizer
{
    private static PrototypeDebugPanel panel;
    private static float armedAt = -1f;
    private static int tries;

    private static int Buildings()
    {
        var cb = GameObject.FindObjectOfType<CityBuildings>();
        return cb != null && cb.buildingDirectory != null ? cb.buildingDirectory.Count : 0;
    }

    internal static void Start(PrototypeDebugPanel p)
    {
        panel = p;
        int n = Buildings();
        // An empty map needs only one generate call, so no timer is armed.
        if (n > 0)
        {
            Plugin.Find($"Randomize Buildings: clearing {n} buildings first");
            p.OnGenerateBuildingsButton();
            armedAt = UnityEngine.Time.unscaledTime + 0.5f;
            tries = 0;
        }
        else
        {
            Plugin.Find("Randomize Buildings: map is empty, generating");
            p.OnGenerateBuildingsButton();
        }
    }

    internal static void Poll()
    {
        if (armedAt < 0f || UnityEngine.Time.unscaledTime < armedAt) return;
        try
        {
            // If the panel object was collected, the wait is dropped without generating.
            if (panel == null || panel.WasCollected) { armedAt = -1f; return; }
            int left = Buildings();
            // After ten rechecks, about five seconds, generation goes ahead even if buildings are
            // still listed.
            if (left > 0 && tries < 10) { tries++; armedAt = UnityEngine.Time.unscaledTime + 0.5f; return; }
            armedAt = -1f;
            Plugin.Find("Randomize Buildings: generating again" + (left > 0 ? $" ({left} buildings still listed)" : ""));
            panel.OnGenerateBuildingsButton();
        }
        catch (Exception e) { armedAt = -1f; Plugin.Find("Randomize Buildings: generate failed: " + e.GetType().Name + " " + e.Message); }
    }
}
