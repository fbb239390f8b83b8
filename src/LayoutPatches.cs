/*
 * Supplies the layout helpers for the mod's option screens, plus two small patch classes whose
 * bodies call into landmark, facing and result code. Layout enlarges a column and its parent panel
 * after rows are added, UiText reads the game's label size once and caps every option text at it,
 * and LeftPanel builds the separate left-hand panel, lays its rows out by fixed fractions and
 * wires controller focus into it. LeftPanel.Make creates the panel hidden; rows are then added and
 * fitted with Fit, and Focus runs once the panel's controls are active.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SoDCityDensity;

internal static class LandmarksAfterPick
{
    internal static void Postfix()
    {
        // Any exception, including a missing CityBoundaryAndTiles, is swallowed so the postfix can
        // never break the patched method.
        try { Landmarks.After(Object.FindObjectOfType<CityBoundaryAndTiles>()); } catch { }
    }
}

[HarmonyPatch(typeof(CityConstructor), nameof(CityConstructor.FinalizePostSave))]
internal static class LandmarksRestore
{
    /// <summary>
    /// Harmony runs this before FinalizePostSave, so the landmark restore happens first, then the
    /// report and the result notice, in that order.
    /// </summary>
    static void Prefix()
    {
        Landmarks.Restore("city saved");
        Facing.Report();
        Results.CitySaved();
    }
}

// Grow a cramped panel after its rows have been added. Generic so the same
// arithmetic fits the option panel and the result panel alike.
internal static class Layout
{
    /// <summary>
    /// The added height is the row count times one row plus spacing, taken from the sample row. For
    /// example, 3 rows of height 40 with spacing 4 add 3 × 44 = 132 px. Zero or negative rows
    /// change nothing, and any exception is logged rather than thrown.
    /// </summary>
    internal static void Grow(Transform column, RectTransform sampleRow, int rows, string screen)
    {
        try
        {
            if (rows <= 0) return;
            float spacing = column.GetComponent<VerticalLayoutGroup>()?.spacing ?? 0f;
            float rowHeight = sampleRow.rect.height;
            var le = sampleRow.GetComponent<LayoutElement>();
            // A preferred height set on the row's LayoutElement overrides its current rect height,
            // which may not be final yet.
            if (le != null && le.preferredHeight > 0f) rowHeight = le.preferredHeight;
            float extra = rows * (rowHeight + spacing);

            var colRt = column.GetComponent<RectTransform>();
            var panelRt = column.parent != null ? column.parent.GetComponent<RectTransform>() : null;
            string before = "column " + Desc(colRt) + ", panel " + Desc(panelRt);

            // Only a transform whose vertical anchors meet takes its height from
            // sizeDelta.y; one stretched between anchors is left as it is.
            if (colRt != null && Mathf.Approximately(colRt.anchorMin.y, colRt.anchorMax.y))
                colRt.sizeDelta += new Vector2(0f, extra);
            // The panel is the column's direct parent; it gets the same extra height under the
            // same anchor rule.
            if (panelRt != null && Mathf.Approximately(panelRt.anchorMin.y, panelRt.anchorMax.y))
                panelRt.sizeDelta += new Vector2(0f, extra);

            Plugin.Find($"{screen} layout: {rows} rows added ({extra:0} px, row {rowHeight:0}, spacing {spacing:0}). " +
                $"Before: {before}. After: column {Desc(colRt)}, panel {Desc(panelRt)}");
        }
        catch (System.Exception e) { Plugin.Find($"{screen} layout could not be grown: {e.GetType().Name} {e.Message}"); }
    }

    /// <summary>
    /// Does the same as Grow but with a pixel amount the caller has already worked out; zero or
    /// less does nothing.
    /// </summary>
    internal static void GrowPx(Transform column, float extra, string screen)
    {
        try
        {
            if (extra <= 0f) return;
            var colRt = column.GetComponent<RectTransform>();
            var panelRt = column.parent != null ? column.parent.GetComponent<RectTransform>() : null;
            string before = "column " + Desc(colRt) + ", panel " + Desc(panelRt);

            if (colRt != null && Mathf.Approximately(colRt.anchorMin.y, colRt.anchorMax.y))
                colRt.sizeDelta += new Vector2(0f, extra);
            if (panelRt != null && Mathf.Approximately(panelRt.anchorMin.y, panelRt.anchorMax.y))
                panelRt.sizeDelta += new Vector2(0f, extra);
            Plugin.Find($"{screen} layout: {extra:0} px added. Before: {before}. After: column {Desc(colRt)}, panel {Desc(panelRt)}");
        }
        catch (System.Exception e) { Plugin.Find($"{screen} layout could not be grown: {e.GetType().Name} {e.Message}"); }
    }

    /// <summary>
    /// Gives "none" for a missing transform, so the log lines still read correctly when there is no
    /// parent panel.
    /// </summary>
    private static string Desc(RectTransform r) =>
        r == null ? "none" : $"{r.name} size {r.rect.width:0}x{r.rect.height:0} anchors y {r.anchorMin.y:0.##}-{r.anchorMax.y:0.##} pivot y {r.pivot.y:0.##}";
}

internal static class UiText
{
    /// <summary>
    /// Stays at 24 until From finds a usable game label.
    /// </summary>
    internal static float Max = 24;
    private static bool set;

    internal static void From(GameObject row)
    {
        // Only the first row that has a usable label sets Max; every later call returns straight
        // away.
        if (set) return;
        var sample = row.transform.Find("LabelText")?.GetComponent<TextMeshProUGUI>();
        // Labels of 8 or smaller are ignored and the next row gets a chance instead.
        if (sample != null && sample.fontSize > 8)
        {
            // For an auto-sized label, the larger of its upper limit and its current size is used.
            // For example, an auto-size maximum of 30 with a current size of 26 gives 30.
            Max = sample.enableAutoSizing ? System.Math.Max(sample.fontSizeMax, sample.fontSize) : sample.fontSize;
            set = true;
            Plugin.Find($"text size: game row labels are {Max:0}, used as the most for every option text");
        }
    }

    internal static void Fit(TextMeshProUGUI t, float min = 10)
    {   // auto-sizes between min and the game's own label size
        if (t == null) return;
        t.enableAutoSizing = true;
        t.fontSizeMax = Max;
        // The minimum is clamped so it never exceeds Max, which keeps the auto-size range valid.
        t.fontSizeMin = System.Math.Min(min, Max);
        // The start size is the top of the range, so the text only shrinks when it doesn't fit.
        t.fontSize = Max;
    }

    internal static void FitAll(GameObject row)
    {   // not the text inside the help text box
        // Passing true includes inactive children, so text that is shown later is also fitted.
        foreach (var t in row.GetComponentsInChildren<TextMeshProUGUI>(true))
        {
            if (t.gameObject.name == "Text" && t.transform.parent?.name == "HelpText") continue;
            Fit(t);
        }
    }
}

// The 'with more buildings' options sit in their own panel to the left of the list,
// in one column.
internal static class LeftPanel
{
    private static Color bgColour = new(0.06f, 0.05f, 0.10f, 0.92f);
    private static Sprite bg;

    // The panel's controls get automatic navigation, the first one is selected, and
    // the back button's Left leads to it.
    internal static void Focus(RectTransform panel, Selectable back)
    {
        try
        {
            Selectable first = null;
            // Only active, interactable controls are used; the first in hierarchy order becomes
            // the one selected.
            foreach (var s in panel.GetComponentsInChildren<Selectable>(false))
            {
                if (s == null || !s.interactable || !s.isActiveAndEnabled) continue;
                s.navigation = new Navigation { mode = Navigation.Mode.Automatic };
                first ??= s;
                // Each linked control's pointer is taken out of CityOptions.wanted, and a failure
                // there is ignored.
                ForgetWanted(s);
            }
            var es = UnityEngine.EventSystems.EventSystem.current;
            if (es != null && first != null) es.SetSelectedGameObject(first.gameObject);
            if (back != null && first != null)
            {
                var nav = back.navigation;
                // The back button is relinked only when it uses explicit navigation; under any
                // other mode its Left is left alone.
                if (nav.mode == Navigation.Mode.Explicit) { nav.selectOnLeft = first; back.navigation = nav; }
            }
        }
        catch (System.Exception e) { Plugin.Find("left panel controller links: " + e.GetType().Name + " " + e.Message); }
    }

    // Rows inside the panel are laid out by hand, not by the column's own layout group.
    internal static void Fit(GameObject r)
    {
        try
        {
            // The row's own layout groups are switched off first; otherwise they would override
            // the anchors set below.
            foreach (var h in r.GetComponents<HorizontalOrVerticalLayoutGroup>()) h.enabled = false;
            var label = r.transform.Find("LabelText")?.GetComponent<RectTransform>();
            if (label != null)
            {
                // The label ends at 0.40 of the row's width, leaving a gap before the controls,
                // which start at 0.42.
                RowLayout.Span(label, 0.02f, 0.40f, 0.08f, 0.92f);
                UiText.Fit(label.GetComponent<TextMeshProUGUI>());
            }
            var tog = r.GetComponent<ToggleController>();
            if (tog != null && tog.onButton != null && tog.offButton != null)
            {
                // On and Off split the right side into two halves, 0.42–0.70 and 0.71–0.99.
                Place(r, tog.onButton.GetComponent<RectTransform>(), 0.42f, 0.70f);
                Place(r, tog.offButton.GetComponent<RectTransform>(), 0.71f, 0.99f);
            }
            var dd = r.GetComponent<DropdownController>();
            if (dd != null && dd.dropdown != null) Place(r, dd.dropdown.GetComponent<RectTransform>(), 0.42f, 0.99f);
            RowLayout.FitLabel(r);
        }
        catch (System.Exception e) { Plugin.Find($"left panel row {r.name} could not be fitted: {e.GetType().Name} {e.Message}"); }
    }

    // Spans a control from x0 to x1 of the row; a control inside its own area is
    // placed within that area, which itself spans the right side of the row.
    private static void Place(GameObject row, RectTransform rt, float x0, float x1)
    {
        var ctl = rt.parent;
        // The comparison uses native pointers because two managed wrappers of one transform need
        // not be equal. When the control's parent isn't the row, the control sits in an area of
        // its own.
        if (ctl != null && ctl.Pointer != row.transform.Pointer)   // control area
        {
            var area = ctl.GetComponent<RectTransform>();
            if (area != null) RowLayout.Span(area, 0.42f, 0.99f, 0.08f, 0.92f);
            foreach (var h in ctl.GetComponents<HorizontalOrVerticalLayoutGroup>()) h.enabled = false;
            // Row fractions are mapped into the area, which spans 0.42–0.99 and so is 0.57 wide.
            // For example, On at 0.42–0.70 becomes 0–0.49 of the area, and Off at 0.71–0.99
            // becomes 0.51–1.
            RowLayout.Span(rt, (x0 - 0.42f) / 0.57f, (x1 - 0.42f) / 0.57f, 0.08f, 0.92f);
        }
        else RowLayout.Span(rt, x0, x1, 0.08f, 0.92f);
    }

    private static void ForgetWanted(UnityEngine.UI.Selectable s)
    {
        try { CityOptions.wanted.Remove(s.Pointer); } catch { }
    }

    /// <summary>
    /// Returns null when no canvas is found or when building fails. The panel is parented to the
    /// root canvas, anchored to the left middle with a 24 px inset, and left inactive for the
    /// caller to show.
    /// </summary>
    internal static RectTransform Make(Transform near, string name, float cellW, float cellH, int rows)
    {
        try
        {
            var canvas = near.GetComponentInParent<Canvas>();
            if (canvas == null) return null;
            var parent = canvas.rootCanvas.transform;
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(24, 0);
            go.AddComponent<Image>().color = new Color(0.07f, 0.06f, 0.12f, 1f);
            var screen = parent.GetComponent<RectTransform>().rect;
            float screenH = screen.height;
            int cols = 1;
            // rows are at least a third of the screen wide, and short enough that
            // all of them fit in most of the screen's height.
            cellW = System.Math.Max(System.Math.Min(cellW, System.Math.Max(480, screen.width * 0.28f)), screen.width * 0.34f);
            // The row count is treated as at least 1. On a 1080-high screen with 10 rows the
            // height limit is (928.8 − 24) / 10 − 4 ≈ 86.5.
            cellH = System.Math.Min(cellH, (screenH * 0.86f - 24) / System.Math.Max(1, rows) - 4);
            var grid = go.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(cellW, cellH);
            grid.spacing = new Vector2(4, 4);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = cols;
            grid.startAxis = GridLayoutGroup.Axis.Vertical;
            grid.padding = new RectOffset { top = 12, bottom = 12, left = 12, right = 12 };
            // This is rows divided by columns, rounded up; with one column it equals rows.
            int lines = (rows + cols - 1) / cols;
            // The size is the cells, plus 4 px gaps between them, plus 12 px of padding on each
            // side.
            rt.sizeDelta = new Vector2(cols * cellW + (cols - 1) * 4 + 24, lines * cellH + (lines - 1) * 4 + 24);
            go.SetActive(false);
            Plugin.Find($"left panel {name}: {rows} rows in {cols} column(s), row {cellW:0}x{cellH:0}, panel {rt.sizeDelta.x:0}x{rt.sizeDelta.y:0} on a {screen.width:0}x{screen.height:0} screen");
            return rt;
        }
        catch (System.Exception e) { Plugin.Find($"left panel {name} could not be made: {e.GetType().Name} {e.Message}"); return null; }
    }
}
