/*
 * After a dropdown list opens under one of our rows, the active entries are sorted by screen
 * height and each gets explicit up and down links to its neighbours. Entries at the ends link to
 * nothing in that direction, so pad movement stops there instead of wrapping. Notes go through
 * SizeNav.Note and share its log cap.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SoDCityDensity;

/// Explicit up and down links across an opened list of ours, in screen order,
/// so a pad moves through it entry by entry. Side to side keeps the game's
/// links.
[HarmonyPatch(typeof(TMP_Dropdown), nameof(TMP_Dropdown.Show))]
internal static class OpenListLinks
{
    private static void Postfix(TMP_Dropdown __instance)
    {
        try
        {
            if (!SizeNav.Ours(__instance.transform)) return;
            List<Toggle> items = new();
            // With false, only active toggles are collected, so hidden entries are not linked.
            foreach (Toggle tg in __instance.GetComponentsInChildren<Toggle>(false))
                items.Add(tg);
            // Sort by position, top first.
            items.Sort((a, b) => b.transform.position.y.CompareTo(a.transform.position.y));
            for (int i = 0; i < items.Count; i++)
            {
                Toggle t = items[i];
                Navigation nav = new Navigation { mode = Navigation.Mode.Explicit };
                // The first entry has no up target and the last has no down target.
                nav.selectOnUp = i > 0 ? items[i - 1] : null;
                nav.selectOnDown = i < items.Count - 1 ? items[i + 1] : null;
                t.navigation = nav;
            }
            SizeNav.Note($"open list {__instance.transform.parent?.name}/{__instance.name}: {items.Count} entries linked up and down only");
        }
        catch (System.Exception e)
        {
            SizeNav.Note($"open list links failed: {e.GetType().Name} {e.Message}");
        }
    }
}
