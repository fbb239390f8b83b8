/*
 * Prefixes on the dropdown arrow buttons that wrap the Width and Height rows at their ends. A
 * prefix returning false skips the game's method, so the game's button runs except when Wrap has
 * already moved the value. Rows are recognised by the GameObject names that Picker.Copy gives
 * them, so both places must use the same names.
 */
using HarmonyLib;
using UnityEngine;

namespace SoDCityDensity;

/// The copied size rows wrap at their ends with the < > arrows: past the last
/// entry comes the first and back. Other dropdowns are untouched.
[HarmonyPatch(typeof(DropdownController), "OnNextButton")]
internal static class SizeWrapNext
{
    private static bool Prefix(DropdownController __instance) =>
        !SizeWrap.Wrap(__instance, next: true);
}

[HarmonyPatch(typeof(DropdownController), "OnPreviousButton")]
internal static class SizeWrapPrev
{
    private static bool Prefix(DropdownController __instance) =>
        !SizeWrap.Wrap(__instance, next: false);
}

internal static class SizeWrap
{
    /// <summary>
    /// These match the names given in Picker.Attach; changing one without the other stops wrapping.
    /// </summary>
    internal const string WidthName = "CityWidthDropdown";
    internal const string HeightName = "CityHeightDropdown";

    /// Only ours, and only when that direction runs out: the new value goes
    /// through the dropdown's own change path.
    internal static bool Wrap(DropdownController dc, bool next)
    {
        try
        {
            if (dc.gameObject.name is not (WidthName or HeightName))
                return false;
            var td = dc.dropdown;
            if (td == null || td.options == null) return false;
            int last = td.options.Count - 1;
            // A list needs at least two entries for wrapping to mean anything.
            if (last < 1) return false;
            int to;
            // Only the ends wrap. For example, with 39 entries, next at index 38 goes to 0 and
            // previous at 0 goes to 38; any other position leaves the game's button to run.
            if (next && td.value >= last) to = 0;
            else if (!next && td.value <= 0) to = last;
            else return false;
            // The value is set without notify, then OnValueChange is called directly, so the
            // change runs through the controller's handler and the SizePick postfix once.
            td.SetValueWithoutNotify(to);
            dc.OnValueChange();
            return true;
        }
        catch (System.Exception e)
        {
            Plugin.Find($"size wrap failed, the game's button runs: {e.GetType().Name} {e.Message}");
            // Returning false lets the game's own button handler run after a failure.
            return false;
        }
    }
}
