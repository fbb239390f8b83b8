/*
 * Changes the grime of materials made while a fresh, unplanned city is generated, according to the
 * configured cleanliness level. A prefix on city generation stores the constructor and clears the
 * count, the material-key postfix applies the level only during that generation, and a postfix on
 * the post-save finalize step logs the count and clears it. Without the generation prefix the
 * stored constructor stays null and no key is changed.
 */
using System;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace SoDCityDensity;

internal static class Cleanliness
{
    /// <summary>
    /// A level's position in this array is its index; index 2, Normal, leaves values as made.
    /// </summary>
    internal static readonly string[] Levels = { "Spotless", "Clean", "Normal", "Grimy", "Filthy" };

    internal static int Index => Math.Max(0, Array.IndexOf(Levels, Plugin.CleanLevel.Value));

    internal static float Apply(float g)
    {
        switch (Index)
        {
            case 0: return 0f;
            case 1: return g * 0.5f;
            case 3: return Mathf.Clamp01(g + 0.25f);
            case 4: return Mathf.Clamp01(g + 0.5f);
            default: return g;
        }
    }

    private static int changed;
    private static CityConstructor cc;
    private static bool planned;

    internal static void OnGenerate()
    {
        try
        {
            cc = UnityEngine.Object.FindObjectOfType<CityConstructor>();
            changed = 0;
            planned = PlannerCheck.PlannedCity();
        }
        catch { cc = null; }
    }

    /// <summary>Only a newly generated city that is not a planned city is changed.</summary>
    internal static bool Generating()
    {
        // WasCollected is true when the native object behind the stored constructor is gone.
        if (cc == null || cc.WasCollected || planned) return false;
        return cc.generateNew && (int)cc.loadState < 19;
    }

    internal static void Reset()
    {
        if (changed > 0) Plugin.Find(string.Format("Cleanliness {0}: {1} surfaces changed in the last city", Plugin.CleanLevel.Value, changed));
        changed = 0;
    }

    internal static void Count() => changed++;
}

/// <summary>Adjusts the grubiness of material keys made while a new city is generated, by the chosen cleanliness level.</summary>
[HarmonyPatch(typeof(MaterialsController), nameof(MaterialsController.GenerateMaterialKey))]
internal static class CleanlinessKey
{
    private static void Postfix(MaterialKey __result, bool useGrubiness)
    {
        try
        {
            // Keys made without grubiness, and the Normal level, are left as they are; the
            // returned key is changed in place.
            if (__result == null || !useGrubiness || Cleanliness.Index == 2) return;
            if (!Cleanliness.Generating()) return;
            __result.grubiness = Cleanliness.Apply(__result.grubiness);
            Cleanliness.Count();
        }
        catch { }
    }
}

[HarmonyPatch(typeof(CityConstructor), nameof(CityConstructor.GenerateNewCity))]
internal static class CleanlinessOnGenerate
{
    private static void Prefix() => Cleanliness.OnGenerate();
}

[HarmonyPatch(typeof(CityConstructor), nameof(CityConstructor.FinalizePostSave))]
internal static class CleanlinessReport
{
    private static void Postfix() { try { Cleanliness.Reset(); } catch { } }
}
