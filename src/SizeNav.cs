/*
 * Two helpers share this file. SizeNav recognises our rows by walking up to eight ancestors, and
 * logs pad selection changes found by polling; Note and Poll share one counter that stops logging
 * after 60 notes. SizeTag gives non-game sizes a "-WxH" suffix on the seed just before generation.
 * A postfix on share code parsing reads the suffix back and sets the parsed size, with the outer
 * ring added.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SoDCityDensity;

/// Troubleshooting notes: where the pad selection lands on our rows, found by
/// polling. Up to 60 notes go to the log.
internal static class SizeNav
{
    /// <summary>
    /// Row names of ours; editor rows match after "Editor" is removed from their name.
    /// </summary>
    private static readonly string[] Names =
    {
        "CityWidthDropdown", "CityHeightDropdown", "CleanlinessDropdown",
        "PopulationDropdown", "BasementDepthDropdown", "DensityShiftDropdown",
        "LandValueShiftDropdown",
    };
    private static int notes;
    /// <summary>
    /// Native pointer of the last selection seen, so Poll acts only when the selection changes.
    /// </summary>
    private static IntPtr last;
    private static bool lastOurs;
    private static string lastName = "";

    internal static bool Ours(Transform t)
    {
        // The walk is bounded at eight levels, so entries nested inside an opened list still match
        // their row.
        for (int i = 0; t != null && i < 8; i++, t = t.parent)
            if (Array.IndexOf(Names, t.name.Replace("Editor", "")) >= 0 ||
                t.name.EndsWith("ToggleEditor"))
                return true;   // ours
        return false;
    }

    internal static void Note(string s)
    {
        // The counter goes up on every call, including ones that are not logged, and it also stops
        // Poll.
        if (notes++ < 60) Plugin.Find(s);
    }

    /// Polled from the game's update: pads move the selection without going
    /// through Selectable.Select.
    internal static void Poll()
    {
        if (notes >= 60) return;
        try
        {
            EventSystem es = EventSystem.current;
            GameObject go = es != null ? es.currentSelectedGameObject : null;
            IntPtr ptr = go != null ? go.Pointer : IntPtr.Zero;
            // The selection is unchanged, so there is nothing to note.
            if (ptr == last) return;
            bool ours = go != null && Ours(go.transform);
            string name = go == null ? "nothing" :
                $"{go.transform.parent?.name}/{go.name}";
            // Moves into, within or out of our rows are logged; moves elsewhere in the game are
            // ignored.
            if (ours || lastOurs)
                Note($"pad selection: {lastName} -> {name}");
            last = ptr; lastName = name; lastOurs = ours;
        }
        catch { }
    }
}

/// Share code size tag: a city size the game does not have is added to the
/// seed as -WxH, and read back from it.
internal static class SizeTag
{
    /// The game's own sizes need no tag.
    internal static bool Vanilla(int x, int y)
    {
        try
        {
            CityControls c = CityControls.Instance;
            // Sizes are compared including the ring, as stored in cityX and cityY. A missing table
            // or an error counts as vanilla, so no tag is added.
            if (c == null || c.citySizes == null) return true;
            foreach (var cs in c.citySizes)
                if ((int)cs.v2.x == x && (int)cs.v2.y == y) return true;
        }
        catch { return true; }
        return false;
    }

    /// Writes the size tag into the seed just before generating; an old tag
    /// is replaced, the game's own sizes get none.
    internal static void OnGenerate()
    {
        try
        {
            RestartSafeController ui = RestartSafeController.Instance;
            if (ui == null || ui.seed == null) return;
            int w = ui.cityX - 2, h = ui.cityY - 2;
            // Any old tag is removed first, so tags never stack. For example, "abc-20x10" at 20x10
            // gives "abc" and then "abc-20x10" again, which is unchanged and returns early.
            string bare = Tag.Replace(ui.seed, "");
            string tagged = Vanilla(ui.cityX, ui.cityY) ? bare : $"{bare}-{w}x{h}";
            if (tagged == ui.seed) return;
            Plugin.Find($"share code size tag: seed '{ui.seed}' -> '{tagged}'");
            ui.seed = tagged;
        }
        catch (Exception e) { Plugin.Find($"share code size tag failed: {e.GetType().Name} {e.Message}"); }
    }

    /// Reads a -WxH tag off the end of a seed.
    internal static bool FromSeed(string seed, out int w, out int h)
    {
        w = h = 0;
        if (string.IsNullOrEmpty(seed)) return false;
        var m = Tag.Match(seed);
        // Sides below 2 are rejected even when the tag itself matches.
        return m.Success && int.TryParse(m.Groups[1].Value, out w) &&
               int.TryParse(m.Groups[2].Value, out h) && w >= Picker.MinSide && h >= Picker.MinSide;
    }

    /// <summary>
    /// A tag matches only at the very end of the seed and only with one- or two-digit sides.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Tag =
        new System.Text.RegularExpressions.Regex(@"-(\d{1,2})x(\d{1,2})$");
}

/// Set the tag just before the city builds.
[HarmonyPatch(typeof(CityConstructor), "GenerateNewCity")]
internal static class SizeTagOnGenerate
{
    /// <summary>
    /// Priority.First runs this before other prefixes on GenerateNewCity, so they already see the
    /// tagged seed.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix() => SizeTag.OnGenerate();
}

/// Parsing a share code: a tagged seed sets its size.
[HarmonyPatch(typeof(Toolbox), "ParseShareCode")]
internal static class SizeTagOnParse
{
    /// <summary>
    /// The by-ref parameters replace the parsed size; 2 is added to each side to restore the outer
    /// ring.
    /// </summary>
    private static void Postfix(ref int citySizeX, ref int citySizeY, ref string seed)
    {
        try
        {
            if (!SizeTag.FromSeed(seed, out int w, out int h)) return;
            citySizeX = w + 2;
            citySizeY = h + 2;
            Plugin.Find($"share code: size {w}x{h} read from the seed");
        }
        catch { }
    }
}
