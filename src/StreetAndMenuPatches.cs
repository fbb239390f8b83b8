/*
 * NoAlleys turns each alley into a backstreet while the Alleys setting is off and counts the turns
 * in turned, which the construction prefixes zero and report. MenuScreenOpened cancels a switch
 * from the pause menu to other screens while our column page is open and closes the page instead.
 * After a switch it relinks the load row, or resets the picker and our page and syncs the options.
 * KeepLoadRowLinks calls CityOptions.Fix after every navigation refresh.
 */
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using BepInEx.Unity.IL2CPP.Utils;
using HarmonyLib;
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace SoDCityDensity
{
    // With alleys switched off, a road about to become an alley is made a backstreet instead.
    //
    // The count is reported when the new game starts. If the backstreet cannot be made, the road is
    // kept as an alley.
    [HarmonyPatch(typeof(StreetController), nameof(StreetController.SetAsAlley))]
    internal static class NoAlleys
    {
        internal static int turned;

        private static bool Prefix(StreetController __instance)
        {
            // With alleys allowed the game's SetAsAlley runs untouched.
            if (Plugin.Alleys.Value) return true;
            try
            {
                __instance.SetAsBackstreet();
                turned++;
                // False skips the game's SetAsAlley; on an exception, returning true lets it run.
                return false;
            }
            catch (Exception e)
            {
                Plugin.Find("alley could not be made a backstreet, kept as alley: " + e.GetType().Name + " " + e.Message);
                return true;
            }
        }
    }

    // Leaving the pause menu for another screen while our page is open goes back to page one instead.
    [HarmonyPatch(typeof(MainMenuController), nameof(MainMenuController.SetMenuComponent),
                  new System.Type[] { typeof(MainMenuController.Component) })]
    internal static class MenuScreenOpened
    {
        private static bool Prefix(MainMenuController __instance, MainMenuController.Component newComponent)
        {
            try
            {
                if (!OptionsPage.Menu.IsOpen) return true;
                // Only a switch away from the pause menu is intercepted; PauseMenu, Regimes and
                // NewCity go through.
                if (__instance.currentComponent?.component != MainMenuController.Component.PauseMenu) return true;
                if (newComponent == MainMenuController.Component.PauseMenu
                    || newComponent == MainMenuController.Component.Regimes
                    || newComponent == MainMenuController.Component.NewCity) return true;

                OptionsPage.Menu.Show(false, "back");
                // Returning false cancels the game's switch, so the screen stays put.
                return false;
            }
            catch { return true; }
        }

        // Relinks the load row on city settings, and resets our page when the pause menu opens.
        private static void Postfix(MainMenuController __instance,
                                    MainMenuController.Component newComponent)
        {
            try
            {
                if (newComponent == MainMenuController.Component.CitySettings)
                {
                    CityOptions.LinkLoadRow(__instance, "screen opened");
                    return;
                }

                if (newComponent == MainMenuController.Component.PauseMenu)
                {
                    // The picker is reset and our page closed before the options are synced.
                    Picker.ResetStart();
                    OptionsPage.Menu.Show(false, "screen opened");
                    CityOptions.Sync("screen opened");
                }
            }
            catch { }
        }
    }

    // The game rebuilds its navigation links on every refresh, so ours are fixed up after it.
    [HarmonyPatch(typeof(ButtonController), nameof(ButtonController.RefreshAutomaticNavigation),
                  new System.Type[] { typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool) })]
    internal static class KeepLoadRowLinks
    {
        private static void Postfix(ButtonController __instance)
        {
            try { if (__instance.button != null) CityOptions.Fix(__instance.button); }
            catch { }
        }
    }
}
