/*
 * Replaces a screen's single city size dropdown with cloned Width and Height rows plus an info
 * row, and keeps the game's cityX and cityY in step with them. Attach builds the rows, hides the
 * game's dropdown and registers the picker in a shared static list. Every later change reaches
 * Apply, through Picked, SetSize, Reapply or Show, which writes each side plus 2 for the outer
 * ring and refreshes the cost text via ShowInfo. The static helpers for size, safe limits and
 * fitting act only on the new city menu's picker. Entry builds each option's text and Read parses
 * it back, so the two must keep the same format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SoDCityDensity;

/// The game's own dropdown, copied so sides go beyond 16: Width and Height.
/// Each copy is the game's DropdownController, so the list, labels and sounds
/// are the game's. The copies go before the game's size dropdown, which stays
/// hidden, while the mod drives RestartSafeController.cityX and cityY.
internal sealed class Picker
{
    /// <summary>
    /// Every attached picker across both screens. Entries whose Unity objects were destroyed are
    /// pruned in Attach and RefreshInfo, and lookups by screen take the first match.
    /// </summary>
    private static readonly List<Picker> all = new List<Picker>();
    /// <summary>
    /// Set the first time the new city menu applies a start size, so later openings in the same run
    /// keep the game's current cityX and cityY.
    /// </summary>
    private static bool startApplied;
    private readonly string screen;          // "new city menu" or "city editor"
    /// <summary>
    /// The game's dropdown, kept but hidden; its native Pointer is how a repeated Attach for the
    /// same dropdown is spotted.
    /// </summary>
    private readonly DropdownController original;
    private readonly DropdownController width, height;
    private TextMeshProUGUI info;
    /// The last size cost shown.
    internal static CityCost.Result? Last;
    /// Last level we summarised to the log, so it writes only on a change.
    private static CityCost.Level? lastLevel;
    /// <summary>
    /// Makes FastScroll write its game-speed versus our-speed log line only once per run.
    /// </summary>
    private static bool logged;

    // Side range and safe size search.
    internal const int MinSide = 2;
    /// <summary>
    /// Per-axis cap: the axis setting when positive, otherwise the shared MaxSide, and never below
    /// 2. For example, MaxWidth 0 and MaxSide 40 give 40.
    /// </summary>
    private static int MaxW => Math.Max(MinSide, Plugin.MaxWidth.Value > 0 ? Plugin.MaxWidth.Value : Plugin.MaxSide.Value);
    private static int MaxH => Math.Max(MinSide, Plugin.MaxHeight.Value > 0 ? Plugin.MaxHeight.Value : Plugin.MaxSide.Value);
    /// <summary>
    /// Both lists get the same entries up to the larger of the two caps; the per-axis caps are
    /// applied only where sizes are set in code.
    /// </summary>
    private static int Max => Math.Max(MaxW, MaxH);

    /// <summary>
    /// Option text is the side, then the side with its ring in brackets, so 20 becomes "20 (22)
    /// Experimental". SelectFromStaticOption matches this exact text and Read parses the leading
    /// number.
    /// </summary>
    private static string Entry(int side) =>
        side <= 16 ? $"{side} ({side + 2})" : $"{side} ({side + 2}) Experimental";

    private Picker(string screen, DropdownController original,
                   DropdownController width, DropdownController height)
    {
        this.screen = screen; this.original = original;
        this.width = width; this.height = height;
    }

    /// Called when a screen's size dropdown is ready.
    internal static void Attach(DropdownController original, string screen)
    {
        try
        {
            // Unity's null check is true for destroyed objects, so pickers from closed scenes are
            // dropped before the duplicate check.
            all.RemoveAll(p => p.original == null || p.width == null);

            // The editor's OnEnable can run many times for the same dropdown; matching native
            // pointers keeps it to one set of rows.
            if (original == null || all.Any(p => p.original.Pointer == original.Pointer))
                return;

            // Current city size (sides are city tiles; the ring is added in code).
            RestartSafeController ui = RestartSafeController.Instance;
            // cityX and cityY include the outer ring, so 2 is taken off. Without a controller the
            // side is 5, and both are then clamped into range.
            int curW = Math.Clamp(ui != null ? ui.cityX - 2 : 5, MinSide, MaxW);
            int curH = Math.Clamp(ui != null ? ui.cityY - 2 : 5, MinSide, MaxH);

            // Edge length applied once when the menu opens (remembered size over
            // the fixed start size).
            if (screen == "new city menu" && !startApplied && StartSize(out int sw, out int sh))
            {
                // Done once per run, so only the first opening of the new city menu uses the start
                // or remembered size.
                startApplied = true; curW = sw; curH = sh;
            }

            Il2CppSystem.Collections.Generic.List<string> options =
                new Il2CppSystem.Collections.Generic.List<string>();
            // One entry per side from MinSide to Max; for example, Max 40 gives 39 entries.
            for (int s = MinSide; s <= Max; s++) options.Add(Entry(s));

            GameObject srcGo = original.gameObject;
            // Width is inserted at the original's slot, Height after it and the info row after
            // that, so the hidden original ends up below all three.
            int loc = srcGo.transform.GetSiblingIndex();

            // Width then Height, then an info row.
            DropdownController w = Copy(srcGo, "CityWidthDropdown", "Width", options, curW, loc);
            DropdownController h = Copy(srcGo, "CityHeightDropdown", "Height", options, curH, loc + 1);
            TextMeshProUGUI note = InfoRow(srcGo, loc + 2);
            // The hidden original's controls are disabled as well, so selection and pad navigation
            // cannot reach them.
            foreach (Selectable sel in srcGo.GetComponentsInChildren<Selectable>(true))
                sel.interactable = false;
            srcGo.SetActive(false);   // the game's keeps the setting, hidden

            // The info label is set through the initializer because the constructor does not take
            // it.
            Picker p = new Picker(screen, original, w, h) { info = note };
            all.Add(p);

            // Grow the panel for the extra rows so nothing on it is cut off.
            Layout.Grow(srcGo.transform.parent,
                        srcGo.GetComponent<RectTransform>(), 2, screen);
            p.ShowInfo();

            // Apply writes the rows' sides plus 2 into cityX and cityY, and logs only if they
            // differed.
            p.Apply("screen opened");     // set cityX/cityY for the game
            p.ShowInfo();
            Plugin.Find($"size picker added to the {screen}: Width and Height, {MinSide} to {Max} per side");
        }
        catch (Exception e)
        {
            // The error is logged rather than rethrown, so the game's Start or OnEnable carries on
            // after it.
            Plugin.Find($"size picker could not be added to the {screen}, the game's size list stays: {e.GetType().Name} {e.Message}");
        }
    }

    /// A dropdown row without a prefab: clone the game's, keep its label and
    /// structure, give it our options and choice. Its settings key is blanked
    /// so it cannot collide with the game's size.
    private static DropdownController Copy(GameObject original, string name,
                                           string title, Il2CppSystem.Collections.Generic.List<string> options,
                                           int pick, int index)
    {
        GameObject go = RowLayout.Clone(original, original.transform.parent, name, title);
        DropdownController dc = go.GetComponent<DropdownController>();
        dc.playerPrefsID = "";            // never collides with the game's size
        FastScroll(dc);
        // The clone still holds the game's size options, so they are cleared before ours are
        // added.
        if (dc.dropdown != null) dc.dropdown.ClearOptions();
        dc.AddOptions(options, false, null);
        // Selection goes by label text, so the pick has to go through Entry to match an option.
        dc.SelectFromStaticOption(Entry(pick));
        go.transform.SetSiblingIndex(index);
        RowLayout.FitLabel(go);
        return dc;
    }

    /// The info row below both size rows: the same row shape, our own text,
    /// no setting.
    private static TextMeshProUGUI InfoRow(GameObject original, int index)
    {
        GameObject go = RowLayout.Clone(original, original.transform.parent, "CitySizeInfo", null);
        // The row only shows text, so nothing in it can be selected or changed.
        foreach (Selectable s in go.GetComponentsInChildren<Selectable>(true))
            s.interactable = false;
        DropdownController dc = go.GetComponent<DropdownController>();
        // The cloned controller is disabled so it does not react; its key is blanked like the size
        // rows'.
        if (dc != null) { dc.playerPrefsID = ""; dc.enabled = false; }

        TextMeshProUGUI label = null;
        // Only the LabelText child is kept; every other child, such as arrows and the list, is
        // hidden.
        for (int i = 0; i < go.transform.childCount; i++)
        {
            Transform t = go.transform.GetChild(i);
            if (t.name == "LabelText")
                label = t.GetComponent<TextMeshProUGUI>();
            else
                t.gameObject.SetActive(false);
        }
        // Let our text take the whole row width.
        if (label != null)
        {
            RectTransform rt = label.GetComponent<RectTransform>();
            // Anchors are stretched across the full row width with no right inset, so long text is
            // not clipped at the old label width.
            rt.anchorMin = new Vector2(0f, rt.anchorMin.y);
            rt.anchorMax = new Vector2(1f, rt.anchorMax.y);
            rt.offsetMax = new Vector2(0f, rt.offsetMax.y);
        }
        go.transform.SetSiblingIndex(index);
        return label;
    }

    private void ShowInfo()
    {
        if (info == null) return;
        // Auto-sizing is set up once: the current size becomes the maximum and 55% of it, but at
        // least 10, the minimum. For example, 24 gives a range from 13.2 to 24.
        if (!info.enableAutoSizing)
        {
            info.fontSizeMax = info.fontSize;
            info.fontSizeMin = Math.Max(10f, info.fontSize * 0.55f);
            info.enableAutoSizing = true;
        }
        int w = Read(width, 5), h = Read(height, 5);
        int tiles = w * h;
        // people uses the current population setting; full uses factor 1, and both go to
        // CityCost.Of.
        int people = Estimate(tiles);
        int full = Estimate(tiles, 1f);
        CityCost.Result cost = CityCost.Of(tiles, people, full);
        // Last is shared across pickers and holds whichever picker refreshed most recently.
        Last = cost;
        info.text = $"Size {w}x{h} ({w + 2}x{h + 2}) = {tiles} tiles, about {people} people{SafeNote(w, h)}\n" +
                    CityCost.Lines(cost);
        // lastLevel is static, so the log line is written only when the level changes, whichever
        // picker caused it.
        if (lastLevel != cost.Level)
        {
            lastLevel = cost.Level;
            Plugin.Find(CityCost.LogLine(cost));
        }
    }

    // The open new city menu's picker. Null when no menu is open.
    private static Picker MenuPicker() =>
        all.FirstOrDefault(p => p.screen == "new city menu" && p.width != null && !p.width.WasCollected);

    internal static bool HasMenu => MenuPicker() != null;

    /// <summary>
    /// When no menu is open the size is 5x5.
    /// </summary>
    internal static (int w, int h) MenuSize() =>
        MenuPicker() is { } p ? (Read(p.width, 5), Read(p.height, 5)) : (5, 5);

    internal static void SetSize(int w, int h)
    {
        if (MenuPicker() is not { } p) return;
        // Each side is clamped to its own axis cap before it is selected.
        w = Math.Clamp(w, MinSide, MaxW); h = Math.Clamp(h, MinSide, MaxH);
        p.width.SelectFromStaticOption(Entry(w));
        p.height.SelectFromStaticOption(Entry(h));
        Picked(p.width);   // shows the new size and cost
    }

    /// Moves the menu's size by the given steps per side.
    internal static void Nudge(int dw, int dh)
    {
        (int w, int h) = MenuSize();
        // Steps are added to the current sides and SetSize clamps the result. For example, 10x10
        // nudged by (1, -1) becomes 11x9.
        SetSize(w + dw, h + dh);
    }

    /// Biggest square side this PC handles comfortably, with its estimated
    /// people. 0 means even the smallest side does not fit.
    internal static (int side, int people) SafeSize()
    {
        // Sides are tried from smallest upward. The first side that is not Fine ends the
        // scan, so larger sides are never checked.
        int best = 0;
        for (int side = MinSide; side <= Max; side++)
        {
            CityCost.Result r = CityCost.Of(side * side, Estimate(side * side),
                                            Estimate(side * side, 1f));
            // If Installed is not positive at any side reached, the result is 0 at once.
            if (r.Installed <= 0) return (0, 0);
            if (r.Level != CityCost.Level.Fine) break;
            best = side;
        }
        return (best, best > 0 ? Estimate(best * best) : 0);
    }

    /// Most people this PC handles comfortably at this size, up to 400000,
    /// to a step of 10. 0 means not even 100 people fit.
    internal static int SafePeople(int tiles)
    {
        int full = Estimate(tiles, 1f);
        // If even 100 people give a non-positive Installed, 0 is returned without searching.
        if (CityCost.Of(tiles, 100, full).Installed <= 0) return 0;
        const int maxPeople = 400000;
        int lo = 0, hi = maxPeople;
        while (lo < hi)
        {
            // Binary search for the largest Fine count in 0 to 400000. Rounding mid up
            // means lo = mid always moves the range, so the loop ends.
            int mid = (lo + hi + 1) / 2;
            if (CityCost.Of(tiles, mid, full).Level == CityCost.Level.Fine)
                lo = mid; else hi = mid - 1;
        }
        // The result is rounded down to a multiple of 10, so 12345 becomes 12340.
        return lo / 10 * 10;
    }

    /// Shrinks the menu's size to the safe area, keeping its shape.
    internal static void FitSafe()
    {
        int side = SafeSize().side;
        (int w, int h) = MenuSize();
        // When there is no safe side, or the area is already within the safe square, the size is
        // left alone and only logged.
        if (side <= 0 || w * h <= side * side)
        {
            Plugin.Find($"Fit to safe: {w}x{h} already fits (safe up to {side}x{side})");
            return;
        }
        // Scale by area so a long one keeps its shape (400x20 -> 200x10,
        // not a 20x20 square).
        double f = Math.Sqrt((double)side * side / (w * h));
        int nw = Math.Max(MinSide, (int)(w * f)), nh = Math.Max(MinSide, (int)(h * f));
        Plugin.Find($"Fit to safe: {w}x{h} -> {nw}x{nh} (safe up to {side}x{side})");
        SetSize(nw, nh);
    }

    /// Re-shows the menu's info row.
    internal static void Refresh()
    {
        Picker p = MenuPicker();
        if (p != null) p.ShowInfo();
    }

    /// <summary>
    /// Builds the text added after the tile and people counts on the first info line.
    /// </summary>
    private string SafeNote(int w, int h)
    {
        // Over 16x16 the game has no size of its own.
        string big = w > 16 || h > 16
            ? "\n<color=#E8A05A>Above 16x16 is experimental: long builds and possible save or load trouble</color>"
            : "";
        // In the editor only the experimental warning is shown; the safe-size search runs only for
        // the new city menu.
        if (screen != "new city menu") return big;
        (int side, _) = SafeSize();
        int safePeople = SafePeople(w * h);
        int people = Estimate(w * h);
        string suffix = big;
        if (safePeople > 0)
            suffix = (people > safePeople
                ? $"\n<color=#E8C15A>{people:#,0} people is more than this PC handles well at {w}x{h} (safe up to about {safePeople:#,0})</color>"
                : $"\nThis PC handles up to about {safePeople:#,0} people at {w}x{h}")
                + big;
        // When there is a suffix, it comes after a highlighted "safe up to" note, or alone when no
        // side is safe.
        if (suffix.Length > 0 && side <= 0) return suffix;
        if (suffix.Length > 0) return (side <= 0 ? "" : $", <color=#E8C15A>safe up to {side}x{side}</color>") + suffix;
        // With no suffix, the safe note is highlighted only when the area is larger than the safe
        // square. For example, 12x12 is 144 tiles against 100 for a safe side of 10.
        if (side > 0) return w * h <= side * side
            ? $", safe up to {side}x{side}"
            : $", <color=#E8C15A>safe up to {side}x{side}</color>";
        return "";
    }

    /// About how many people a city of this many tiles gets; a null factor
    /// uses the current population setting.
    internal static int Estimate(int tiles, float? factor = null)
    {
        // People per tile grows with city size; the density options raise it.
        float baseN = tiles <= 4 ? 11f : (tiles <= 9 ? 20f : 27f);
        // Example: 100 tiles gives base 27. With density on, Shift 2, DowntownBoost 3 and
        // BigCityTiles at most 100, mult = 1.5 and people = 4050. Factor 1 then gives 405 tens, or
        // 4050, unless MinPeople is higher.
        double mult = 1.0;
        if (Plugin.DensityOn.Value)
        {
            mult += CityCost.DensityPerStep * Plugin.Shift.Value;
            if (tiles >= Plugin.BigCityTiles.Value) mult += CityCost.DowntownPerStep * Plugin.DowntownBoost.Value;
        }
        // The multiplier is floored at 0.3, so a large negative shift cannot zero the estimate or
        // make it negative.
        mult = Math.Max(0.3, mult);
        double people = tiles * baseN * mult;
        // The estimate is rounded to tens with Math.Round's default round-half-to-even, then
        // raised to MinPeople, with negative settings treated as 0.
        return Math.Max((int)Math.Round(people * (factor ?? Population.Factor()) / 10d) * 10,
                        Math.Max(0, Plugin.MinPeople.Value));
    }

    /// <summary>
    /// Scroll speed is set on the list template, so every list later opened from this dropdown
    /// scrolls at the configured speed. Any error leaves the game's speed in place.
    /// </summary>
    internal static void FastScroll(DropdownController dc)
    {
        try
        {
            RectTransform template = dc.dropdown != null ? dc.dropdown.template : null;
            if (template == null) return;
            foreach (ScrollRect sr in template.GetComponentsInChildren<ScrollRect>(true))
            {
                if (!logged)
                {
                    logged = true;
                    Plugin.Find($"list scrolling: game speed {sr.scrollSensitivity:0.#}, ours {Plugin.ListScroll.Value:0.#}");
                }
                sr.scrollSensitivity = Plugin.ListScroll.Value;
            }
        }
        catch { }
    }

    /// Re-shows every live picker's info row.
    internal static void RefreshInfo()
    {
        // Each picker has its own try, so one broken picker does not stop the others from
        // refreshing.
        all.RemoveAll(p => p.original == null || p.width == null);
        foreach (Picker p in all)
        {
            try { p.ShowInfo(); }
            catch { }
        }
    }

    /// Leading number of the dropdown's text, or the fallback.
    private static int Read(DropdownController dc, int fallback)
    {
        // "20 (22) Experimental" gives "20". Null or unparsable text gives the fallback, and the
        // result is clamped to the shared range.
        string text = dc.GetCurrentSelectedStaticOption() ?? "";
        int space = text.IndexOf(' ');
        if (!int.TryParse(space > 0 ? text.Substring(0, space) : text, out int v))
            return fallback;
        return Math.Clamp(v, MinSide, Max);
    }

    private void Apply(string why)
    {
        RestartSafeController ui = RestartSafeController.Instance;
        // With no controller, nothing is applied and the info row is not refreshed here.
        if (ui == null) return;
        int sideW = Read(width, 5), sideH = Read(height, 5);
        ShowInfo();
        // The game's values are written only when they differ, so repeated calls are cheap and
        // each change is logged once.
        if (ui.cityX == sideW + 2 && ui.cityY == sideH + 2) return;
        ui.cityX = sideW + 2; ui.cityY = sideH + 2;
        Plugin.Find($"{screen}: size {sideW}x{sideH} ({sideW + 2}x{sideH + 2} with the outer ring, {sideW * sideH} tiles), {why}");
    }

    /// Picker for a screen, if its rows are in the open (active) panel.
    private static Picker Active(string screen) =>
        all.FirstOrDefault(p => p.screen == screen && p.width != null && p.width.gameObject.activeInHierarchy);

    /// A copied dropdown changed; apply only if it is one of ours.
    internal static void Picked(DropdownController dc)
    {
        // This runs for every DropdownController change, so dropdowns that are not ours match
        // nothing and fall through.
        foreach (Picker p in all)
        {
            if (p.width == null) continue;
            if (p.width.Pointer == dc.Pointer || p.height.Pointer == dc.Pointer)
            {
                p.Apply("picked");
                if (p.screen == "new city menu" && Plugin.RememberSize.Value)
                {
                    string cur = $"{Read(p.width, MinSide)}x{Read(p.height, MinSide)}";
                    // The setting is written only on a change, so picking the same size again does
                    // not rewrite the config.
                    if (cur != Plugin.LastSize.Value) Plugin.LastSize.Value = cur;
                }
                return;
            }
        }
    }

    /// Start size for the new city menu, in sides without the outer ring: the
    /// remembered size when on and set, else the fixed start side; none when
    /// that is unset.
    private static bool StartSize(out int w, out int h)
    {
        w = h = 0;
        if (Plugin.RememberSize.Value)
        {
            // Only an exact "WxH" of digits counts; anything else falls through to the fixed start
            // side.
            var m = System.Text.RegularExpressions.Regex.Match(Plugin.LastSize.Value ?? "", @"^(\d+)x(\d+)$");
            if (m.Success)
            {
                w = Math.Clamp(int.Parse(m.Groups[1].Value), MinSide, MaxW);
                h = Math.Clamp(int.Parse(m.Groups[2].Value), MinSide, MaxH);
                return true;
            }
        }
        if (Plugin.StartSide.Value <= 0) return false;   // Unset
        // The fixed start side makes a square clamped to the shared Max, not to each axis cap.
        w = h = Math.Clamp(Plugin.StartSide.Value, MinSide, Max);
        return true;
    }

    /// The start size setting changed: apply it to the new city menu's pickers.
    internal static void ResetStart()
    {
        if (!StartSize(out int w, out int h)) return;   // Unset
        foreach (Picker p in all)
        {
            if (p.screen != "new city menu" || p.width == null || p.height == null) continue;
            p.width.SelectFromStaticOption(Entry(w));
            p.height.SelectFromStaticOption(Entry(h));
            // The text only decides which reason is logged; the size comes from StartSize.
            p.Apply(Plugin.RememberSize.Value && Plugin.LastSize.Value.Length > 0
                ? "screen opened, last size" : "screen opened, start size");
        }
    }

    /// A generation option changed: re-apply the shown size to the game.
    internal static void Reapply(string screen)
    {
        Picker p = Active(screen);
        p?.Apply("option changed");
    }

    /// A share code was pasted: show its size in the rows and apply it.
    internal static void Show(string screen)
    {
        Picker p = Active(screen);
        RestartSafeController ui = RestartSafeController.Instance;
        if (p == null || ui == null) return;
        // The paste has just set cityX and cityY, so they are read back without the ring and
        // clamped. Apply then writes the clamped sides, which can differ from the code's size when
        // it is over the caps.
        p.width.SelectFromStaticOption(Entry(Math.Clamp(ui.cityX - 2, MinSide, MaxW)));
        p.height.SelectFromStaticOption(Entry(Math.Clamp(ui.cityY - 2, MinSide, MaxH)));
        p.Apply("from the share code");
    }
}
