/*
 * Harmony hooks that attach the size rows when the new city menu starts and whenever the editor
 * panel is enabled, and pass every dropdown change to Picker.Picked and CityOptions.ListPicked.
 * After each generation option change, the shown size is applied again. Pasting a share code
 * raises a shared flag from prefix to postfix so that this reapply is skipped mid-paste, then
 * Picker.Show moves the loaded size into the rows.
 */
using HarmonyLib;

namespace SoDCityDensity;

/// New city menu: the game's size list becomes two (width and height) lists
/// that can go beyond 16.
[HarmonyPatch(typeof(MainMenuController), "Start")]
internal static class SizeMenu
{
    private static void Postfix(MainMenuController __instance) =>
        Picker.Attach(__instance.citySizeDropdown, "new city menu");
}

/// City editor: same size rows.
[HarmonyPatch(typeof(PrototypeDebugPanel), "OnEnable")]
internal static class SizeEditor
{
    private static void Postfix(PrototypeDebugPanel __instance)
    {
        Picker.Attach(__instance.citySizeDropdownController, "city editor");
        // City options rows.
        CityOptions.AttachEditor(__instance);
    }
}

/// A copied width or height dropdown changed: apply the size and refresh the
/// info row; the city options rows take their pick too.
[HarmonyPatch(typeof(DropdownController), "OnValueChange")]
internal static class SizePick
{
    /// <summary>
    /// All dropdown changes pass through here; errors are swallowed so a game dropdown never fails
    /// because of these hooks.
    /// </summary>
    private static void Postfix(DropdownController __instance)
    {
        try
        {
            Picker.Picked(__instance);
            CityOptions.ListPicked(__instance);
        }
        catch
        {
        }
    }
}

/// A generation option changed: re-apply the picked size after, so it stays.
[HarmonyPatch(typeof(MainMenuController), "OnChangeCityGenerationOption")]
internal static class SizeMenuKeep
{
    // Set while a share code is pasted; its size is shown after.
    internal static bool pasting;

    private static void Postfix()
    {
        // During a paste the rows still show the old size, so applying them would overwrite the
        // size the share code just set.
        if (pasting) return;
        try { Picker.Reapply("new city menu"); }
        catch { }
    }
}

[HarmonyPatch(typeof(PrototypeDebugPanel), "OnChangeCityGenerationOption")]
internal static class SizeEditorKeep
{
    private static void Postfix()
    {
        try { Picker.Reapply("city editor"); }
        catch { }
    }
}

/// Pasting a share code: switch the size rows to the size just loaded, so
/// they never show a stale value.
[HarmonyPatch(typeof(MainMenuController), "PasteShareCode")]
internal static class SizeMenuPaste
{
    /// <summary>
    /// Raised before the game parses the code and cleared in the postfix, before the rows are
    /// updated.
    /// </summary>
    private static void Prefix() => SizeMenuKeep.pasting = true;
    private static void Postfix()
    {
        SizeMenuKeep.pasting = false;
        try { Picker.Show("new city menu"); }
        catch { }
    }
}
