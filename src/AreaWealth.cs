/*
 * A Harmony postfix on NewAddress.CalculateLandValue replaces each address's normalizedLandValue
 * with one built from the land value level of its building's city tile. A postfix on
 * CityConstructor.FinalizePostSave reports how many addresses were changed. The two share the
 * changed counter, which grows while a city is generated and is reset by the report. Both
 * postfixes swallow any exception, so the game's own method always runs to completion.
 */
using HarmonyLib;
using UnityEngine;

namespace SoDCityDensity;

/// <summary>
/// Wealth by Area: after the game works out an address's land value while a city is generated,
/// the value is set from the land value of the tile its building stands on, kept within the
/// address type's own range.
/// </summary>
[HarmonyPatch(typeof(NewAddress), nameof(NewAddress.CalculateLandValue))]
internal static class AreaWealthPatch
{
    private static void Postfix(NewAddress __instance)
    {
        try { AreaWealth.Apply(__instance); } catch { }
    }
}

[HarmonyPatch(typeof(CityConstructor), nameof(CityConstructor.FinalizePostSave))]
internal static class AreaWealthReport
{
    private static void Postfix()
    {
        try { AreaWealth.Report(); } catch { }
    }
}

internal static class AreaWealth
{
    /// <summary>
    /// How much of the game's own 0 to 1 value is added on top of the tile level's base.
    /// </summary>
    private const float Spread = 0.22f;
    /// <summary>the base value for each tile land value level, 0 to 4</summary>
    private static readonly float[] Base = { 0.04f, 0.18f, 0.33f, 0.48f, 0.64f };

    internal static int changed;

    internal static void Apply(NewAddress a)
    {
        // Only acts while the setting is on and Cleanliness.Generating() is true. Otherwise the
        // game's value stays.
        if (!Plugin.AreaWealth.Value || !Cleanliness.Generating()) return;
        // addresses without a building tile keep the game's value
        var tile = a.building?.cityTile;
        if (tile == null) return;
        // The tile's land value is cast and clamped to 0 to 4 so it always indexes Base.
        int area = Mathf.Clamp((int)tile.landValue, 0, 4);
        // the tile's level plus a share of the game's own value
        float want = Base[area] + Mathf.Clamp01(a.normalizedLandValue) * Spread;
        if (a.addressPreset != null)
            // each address type keeps its own wealth span
            want = Mathf.Clamp(want, a.addressPreset.minimumLandValue, a.addressPreset.maximumLandValue);
        // Example: a level 2 tile with a game value of 0.5 gives 0.33 + 0.5 × 0.22 = 0.44, then
        // clamped into the address type's minimum and maximum.
        a.normalizedLandValue = want;
        changed++;
    }

    /// <summary>logged once per generated city</summary>
    internal static void Report()
    {
        if (Plugin.AreaWealth.Value)
            Results.Add("Wealth by Area", changed > 0,
                changed > 0 ? $"{changed} homes and businesses took their wealth from their area"
                            : "no home or business worked out its wealth while this city was made", isLate: true);
        // The counter is reset even when the setting is off, so the next city starts from zero.
        changed = 0;
    }
}
