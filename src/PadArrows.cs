/*
 * Pad.Poll, throttled to once every 0.15 s and active only while a page's Open row is showing,
 * selects the first interactive, navigable selectable under that screen's root. It acts when the
 * current selection is hidden, or when nothing is selected and joystick button 0 to 7 is held.
 * Poll has to be called repeatedly to keep working. HideArrows runs after the game's
 * OnControlModeChange and hides a dropdown's previous and next buttons and their rect whenever the
 * dropdown object itself is inactive.
 */
using HarmonyLib;
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SoDCityDensity;

/// <summary>
/// Keeps a controller selection alive on our screens, and hides the arrows of a dropdown whose
/// dropdown itself is not shown.
/// </summary>
internal static class Pad
{
    // When the selection is hidden, or nothing is selected while a controller button is held, the
    // first usable selectable on the showing screen is selected. Checked a few times a second.
    private static float next;
    internal static void Poll()
    {
        if (Time.unscaledTime < next) return;
        // The next check is scheduled before the try block, so a failing check still waits 0.15 s.
        next = Time.unscaledTime + 0.15f;
        try
        {
            // Only while one of our pages is showing.
            Transform root = OptionsPage.Menu.Showing ?? OptionsPage.Editor.Showing;
            if (root == null) return;

            EventSystem es = EventSystem.current;
            if (es == null) return;
            GameObject cur = es.currentSelectedGameObject;
            bool dead = cur != null && !cur.activeInHierarchy;

            // With nothing selected, only act when a controller button is down.
            bool key = false;
            // JoystickButton0 + i covers buttons 0 to 7, and they are read only when nothing is
            // selected.
            if (cur == null) for (int i = 0; i < 8 && !key; i++) key = Input.GetKey(KeyCode.JoystickButton0 + i);
            if (!dead && !key) return;

            Selectable best = null;
            // The first match in FindObjectsOfType's order is taken, not the nearest or the
            // topmost one.
            foreach (Selectable s in UnityEngine.Object.FindObjectsOfType<Selectable>())
            {
                if (s == null || !s.isActiveAndEnabled || !s.interactable
                    || s.transform.root.Pointer != root.Pointer || s.navigation.mode == Navigation.Mode.None) continue;
                best = s;
                break;
            }
            if (best == null) return;

            es.SetSelectedGameObject(best.gameObject);
            Plugin.Find($"pad: selection moved to {best.name} ({(dead ? "the old one was hidden" : "nothing was selected")})");
        }
        catch {}
    }

    internal static void HideArrows(DropdownController dc)
    {
        try
        {
            // An active dropdown keeps its arrows.
            if (dc.dropdown == null || dc.dropdown.gameObject.activeSelf) return;
            if (dc.prevButton != null) dc.prevButton.gameObject.SetActive(false);
            if (dc.nextButton != null) dc.nextButton.gameObject.SetActive(false);
            if (dc.buttonsRect != null) dc.buttonsRect.gameObject.SetActive(false);
        }
        catch { }
    }
}

[HarmonyPatch(typeof(DropdownController), nameof(DropdownController.OnControlModeChange))]
internal static class PadArrows
{
    private static void Postfix(DropdownController __instance) { Pad.HideArrows(__instance); }
}
