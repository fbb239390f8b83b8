/*
 * Clones the game's switch row and Size list row into the new-city panel, the city editor panel
 * and the load city panel, one row per city-generation setting, and ties each row to a plugin
 * setting. Attach and AttachEditor build the rows through BuildRows and hand most of them to an
 * options page; the Load City screen gets a single Flooded Basements switch placed by PlaceBelow.
 * A row's object name is its key: Changed and ListPicked write a setting from a row through
 * SetToggle or the ListPicked switch, and Sync writes every row back from the settings through
 * GetToggle and GetList. PollLoadRow links the load row into controller navigation through
 * LinkLoadRow and Fix each time it appears, and ApplyWater shows or hides the basement water to
 * match the Flooded Basements setting.
 */
using System;
using System.Collections.Generic;
using HarmonyX = HarmonyLib.Harmony;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Events;

namespace SoDCityDensity;

/// <summary>
/// Extra option rows on the new city screen and in the city editor. The switches are clones
/// of the game's CityEditorToggle row and the lists are clones of its Size list row, so they
/// look and work like the game's own. The Load City panel gets its own cloned Flooded
/// Basements row below the city list.
/// </summary>
static class CityOptions
{
    /// <summary>
    /// Every cloned switch and list row from both screens. Sync, ListPicked and Changed use it to
    /// tell our rows from the game's, and rows whose native object has been collected are pruned
    /// before each build and sync.
    /// </summary>
    static readonly List<Component> rowsAll = new();
    /// <summary>
    /// The new-city panel's Flooded Basements switch, looked up by name after the rows are built.
    /// While it is set, Attach returns at once, so the menu rows are built only once.
    /// </summary>
    static ToggleController floodRow;
    /// <summary>
    /// The Load City screen's clone. Changed treats it as Flooded Basements whatever its name, and
    /// Fix changes nothing while it is not in the active hierarchy.
    /// </summary>
    private static ToggleController floodLoadRow;
    static GameObject toggleTemplate;

    // A step as the lists show it: Normal, or a signed number.
    static string Step(int v) => v == 0 ? "Normal" : (v > 0 ? "+" : "") + v;
    /// <summary>
    /// The inverse of Step: Step(2) gives "+2" and Unstep("+2") gives 2, since int.TryParse accepts
    /// a leading plus sign. "Normal" and any text that does not parse both give 0.
    /// </summary>
    static int Unstep(string s) => s == "Normal" ? 0 : (int.TryParse(s, out var v) ? v : 0);
    /// <summary>
    /// These are exactly the strings Step makes for -3..3 and -4..4, so SetList can find the
    /// current value by plain string match. A setting outside the range makes a string that is not
    /// in the list, and SetList then shows the first entry.
    /// </summary>
    internal static readonly string[] Steps3 = { "-3", "-2", "-1", "Normal", "+1", "+2", "+3" };
    internal static readonly string[] Steps4 = { "-4", "-3", "-2", "-1", "Normal", "+1", "+2", "+3", "+4" };
    /// <summary>
    /// The editor screen shows every switch as a two-entry list with these values.
    /// </summary>
    internal static readonly string[] OnOff = { "On", "Off" };

    // The navigation given to each part of the load city row and the list above it.
    internal static readonly Dictionary<IntPtr, (Selectable s, Navigation nav)> wanted = new();
    /// <summary>
    /// Rows with these names are taken out of the options page and placed straight under the Size
    /// list.
    /// </summary>
    static readonly HashSet<string> FirstPage = new() { "PopulationDropdown" };

    /// <summary>
    /// Rebuilt by each LinkLoadRow call: the city list's dropdown and its prev and next buttons, in
    /// that order.
    /// </summary>
    static readonly List<Selectable> listParts = new();
    /// <summary>
    /// The load row's active, interactable buttons, sorted left to right by LinkLoadRow.
    /// </summary>
    static readonly List<Selectable> rowParts = new();
    /// <summary>
    /// ApplyWater writes this level when the water is off. Any level at or below NoWater + 1 is not
    /// taken as a real game level.
    /// </summary>
    const float NoWater = -9999f;

    // -9999 is the empty value; the game's own level is kept so it can be put back.
    static bool haveLevel;
    /// <summary>
    /// Captured once, the first time a real level is seen. From then on it is the base for every
    /// later ApplyWater call.
    /// </summary>
    static float gameLevel;
    static Selectable belowList;   // where the row's down goes, once known
    /// <summary>
    /// Lets PollLoadRow link the row only when it changes from hidden to shown.
    /// </summary>
    static bool rowWasShown;
    /// <summary>
    /// Unscaled time before which PollLoadRow does nothing.
    /// </summary>
    static float nextPoll;
    /// <summary>
    /// Native pointer of the last selection Trace saw, so that only changes of selection are
    /// logged.
    /// </summary>
    static IntPtr lastSel;
    /// <summary>
    /// Counts Trace's log lines, which stop at 40.
    /// </summary>
    static int traced;

    /// <summary>
    /// Builds the new-city rows. BuildRows inserts them from sibling index at; the first-page rows
    /// are then moved to at, at+1 and so on; MainScreen adds its rows after those; and the options
    /// page gets the remaining rows, starting past both groups. h begins as the panel's height and
    /// gains one row height for each row that stays visible in the column.
    /// </summary>
    internal static
    void Attach(MainMenuController menu)
    {
        // Any failure is logged and the game's menu is left as it is.
        try
        {
            if (floodRow != null)
                return;
            // The column that holds the game's Size list and its switch row.
            var panel = menu.citySizeDropdown != null ? menu.citySizeDropdown.transform.parent : null;
            var switchRow = panel?.Find("CityEditorToggle");
            if (panel == null || switchRow == null)
            {
                Plugin.Find("switch rows: the game's toggle row was not found, use the config instead");
                return;
            }

            int at = menu.citySizeDropdown.transform.GetSiblingIndex() + 3;  // under the Size list
            // Grown below by every row kept in the column. The options page receives it as the
            // panel's height.
            float h = panel.GetComponent<RectTransform>().rect.height;
            // Drops rows left over from a screen whose objects have since been collected.
            rowsAll.RemoveAll(r => r == null || r.WasCollected);
            toggleTemplate = switchRow.gameObject;
            UiText.From(switchRow.gameObject);
            // With an empty suffix, switches become real switch rows and lists become list rows.
            var top = BuildRows(panel, switchRow.gameObject, menu.citySizeDropdown.gameObject, at, "");
            floodRow = panel.Find("FloodedBasementsToggle")?.GetComponent<ToggleController>();
            // The rows named in FirstPage are split off here. The rest, held in top, go to the
            // options page.
            var firstPage = top.FindAll(r => FirstPage.Contains(r.name));
            top.RemoveAll(r => FirstPage.Contains(r.name));
            // One row's height plus the layout spacing. For example, a 60-unit row with 4 spacing
            // gives 64, so two first-page rows grow the panel by 128.
            float rowH = switchRow.GetComponent<RectTransform>().rect.height
                         + (panel.GetComponent<VerticalLayoutGroup>()?.spacing ?? 0);
            for (int i = 0; i < firstPage.Count; i++)
            {
                firstPage[i].SetActive(true);
                firstPage[i].transform.SetSiblingIndex(at + i);
                UiText.FitAll(firstPage[i]);
                var row = firstPage[i].GetComponent<DropdownController>();
                // The game row's On button serves as the model for each button of the strip.
                var gameToggle = switchRow.GetComponent<ToggleController>();
                if (row != null && gameToggle?.onButton != null)
                {
                    var opts = OptionsOf(row);
                    if (opts != null && ButtonStrip.Fits(opts, 40))
                    {
                        // More than six buttons need a second line.
                        float extra = opts.Length > 6 ? rowH * 0.7f : 0f;
                        // The strip reads its options and current value through delegates, so it
                        // follows later changes to the setting. It falls back to the options
                        // captured now if the key yields none.
                        ButtonStrip.Make(row, gameToggle.onButton.gameObject, () => OptionsOf(row) ?? opts,
                                         () => CurrentOf(row), extra);
                        if (extra > 0f)
                        {
                            h += extra;
                            Layout.GrowPx(panel, extra, "two-line " + firstPage[i].name);
                        }
                    }
                }
                // Counted whether or not a button strip was made.
                h += rowH;
            }
            // A single grow for all first-page rows. The two-line extras were already added one by
            // one above.
            if (firstPage.Count > 0)
                Layout.GrowPx(panel, firstPage.Count * rowH, "first page rows");
            // The number of rows MainScreen.Build placed in the column; each grows the panel by
            // one row height.
            int left = MainScreen.Build(switchRow.gameObject, panel);
            if (left > 0) { h += left * rowH; Layout.GrowPx(panel, left * rowH, "presets row"); }
            // The options page starts after the first-page rows and the MainScreen rows.
            OptionsPage.Menu.Build(panel, switchRow.gameObject, at + firstPage.Count + left, h, top);
            Plugin.Find("switch rows added: Flooded Basements " + (Plugin.Flooded.Value ? "on" : "off")
                        + ", Alley Dead Ends " + (Plugin.Alleys.Value ? "on" : "off"));

            // Runs only after the new-city rows are built, reusing the same switch row as its
            // template.
            AttachLoad(menu, switchRow.gameObject);
        }
        catch (Exception e)
        {
            Plugin.Find("switch rows could not be added, use the config instead: "
                        + e.GetType().Name + " " + e.Message);
        }
    }

    // The Load City panel: its only switch is the greyed "flooded" one, off for every save,
    // and no lists at all. A cloned switch row below the city list keeps the layout.
    static void AttachLoad(MainMenuController menu, GameObject template)
    {
        // A failure here is logged on its own and leaves the new-city rows in place.
        try
        {
            var list = menu.selectCityDropdown;
            var panel = list != null ? list.transform.parent : null;
            if (panel == null)
            {
                Plugin.Find("load city screen: city list not found, Flooded Basements row not added there");
                return;
            }

            // Only the sibling order; PlaceBelow then sets the actual position and size.
            int at = list.transform.GetSiblingIndex() + 1;
            floodLoadRow = Row(template, panel, "FloodedBasementsLoadToggle", "Flooded Basements",
                               Plugin.Flooded.Value, at);
            PlaceBelow(floodLoadRow.GetComponent<RectTransform>(), list.GetComponent<RectTransform>(),
                       template.GetComponent<RectTransform>());
            Plugin.Find("Flooded Basements row added to the load city screen");
        }
        catch (Exception e)
        {
            Plugin.Find("load city screen row could not be added: " + e.GetType().Name + " " + e.Message);
        }
    }

    // The row needs its own height (copying the city list's square box left it huge), keeps
    // the list's own anchors, which on that screen decide whether the list is in line with
    // everything else, and fits in the room below the list. Where the list fills its panel
    // the row fills it too, from y=0 upwards. A fixed-width list keeps its sides and gap.
    static void PlaceBelow(RectTransform row, RectTransform list, RectTransform template)
    {
        // Falls back to 64 when the template has no measured height yet (1 or less).
        float h = template.rect.height > 1f ? template.rect.height : 64f;
        row.anchorMin = list.anchorMin;
        row.anchorMax = list.anchorMax;
        // With a pivot y of 0, anchoredPosition.y is the row's bottom edge, which is what the y
        // computed below gives.
        row.pivot = new Vector2(list.pivot.x, 0f);
        // Anchors that differ in x mean the list stretches with its panel. sizeDelta.x is then a
        // size offset rather than a width, and the row copies it.
        bool filling = list.anchorMax.x - list.anchorMin.x > 0.001f;
        float w = filling ? list.sizeDelta.x
                  : (template.rect.width > 1f ? template.rect.width : list.sizeDelta.x);
        // The list's bottom edge in anchored space, taking sizeDelta.y as its height. For example,
        // y -100, pivot 0.5 and height 200 give -200.
        float listBottom = list.anchoredPosition.y - list.pivot.y * list.sizeDelta.y;
        const float gap = 4f;
        // When there are more than 24 units between y 0 and the gap under the list, the height is
        // capped to fit there. For example, listBottom 50 leaves 46, so a 64-high row becomes 46
        // and sits at y 0. With 24 units or less, the full height is kept and y can go below 0.
        if (listBottom - gap > 24f) h = Math.Min(h, listBottom - gap);
        float y = listBottom - gap - h;
        if (listBottom - gap > 24f && y < 0f) y = 0f;
        // For a fixed-width list, this centres the row under the list. With pivot x 0, a 400-wide
        // list and a 300-wide row, x is the list's x plus 200 minus 150, that is 50 in.
        float x = filling ? list.anchoredPosition.x
                  : list.anchoredPosition.x + (0.5f - list.pivot.x) * list.sizeDelta.x
                                            - (0.5f - list.pivot.x) * w;
        row.sizeDelta = new Vector2(w, h);
        row.anchoredPosition = new Vector2(x, y);
        Plugin.Find($"load city row placed under the city list: list at {list.anchoredPosition.x:0},"
                    + $"{list.anchoredPosition.y:0} size {list.sizeDelta.x:0}x{list.sizeDelta.y:0}"
                    + $" anchors {list.anchorMin}-{list.anchorMax} pivot {list.pivot}; row {w:0}x{h:0}"
                    + $" at {x:0},{y:0}");
    }

    /// <summary>
    /// Compares native pointers, so a match does not depend on which managed wrapper of the object
    /// is held. A null never matches.
    /// </summary>
    static bool IsIn(List<Selectable> l, Selectable s) =>
        s != null && l.Exists(x => x != null && x.Pointer == s.Pointer);

    /// <summary>
    /// Applies the navigation and records it in wanted under the part's pointer.
    /// </summary>
    static void Set(Selectable sel, Navigation nav)
    { sel.navigation = nav; wanted[sel.Pointer] = (sel, nav); }

    // Links the load city row into the controller's navigation: the city list goes down to
    // the row, the row goes up to the list and down to what was below it.
    internal static void LinkLoadRow(MainMenuController menu, string why)
    {
        // The order matters. List parts are fixed first, so the list's old down target is saved in
        // belowList before the row is fixed. Then row parts are fixed, and last every other part
        // whose up pointed at the list.
        try
        {
            if (floodLoadRow == null || menu.selectCityDropdown == null)
            { Plugin.Find($"load city row not linked ({why}): row or city list missing"); return; }
            var list = menu.selectCityDropdown;
            listParts.Clear();
            // If all three list parts exist, Fix uses the third one, the next button, as the row's
            // up target.
            if (list.dropdown != null) listParts.Add(list.dropdown);
            if (list.prevButton != null && list.prevButton.button != null) listParts.Add(list.prevButton.button);
            if (list.nextButton != null && list.nextButton.button != null) listParts.Add(list.nextButton.button);
            rowParts.Clear();
            // With false, inactive children are skipped, and greyed buttons are left out as well.
            foreach (var sel in floodLoadRow.GetComponentsInChildren<Selectable>(false))
                if (sel.interactable) rowParts.Add(sel);
            if (rowParts.Count == 0 || listParts.Count == 0)
            {
                Plugin.Find($"load city row not linked ({why}): {rowParts.Count} row buttons, "
                            + $"{listParts.Count} list parts");
                return;
            }
            // Sorted by world x so that left and right on the controller follow the screen order.
            rowParts.Sort((x, y) => x.transform.position.x.CompareTo(y.transform.position.x));
            // The whole link is rebuilt from scratch each time, so the old record goes.
            wanted.Clear();
            foreach (var sel in listParts)  // list first, so what lay below it is known before the row
                Fix(sel);
            foreach (var sel in rowParts)
                Fix(sel);
            int redirected = 0;  // parts whose up went to the list now go up to the row
            // Scans every active selectable under the row's root canvas. Parts whose up led to any
            // list part are redirected to the row, and redirected counts them for the log.
            foreach (var sel in floodLoadRow.transform.root.GetComponentsInChildren<Selectable>(false))
                if (!IsIn(listParts, sel) && !IsIn(rowParts, sel) && IsIn(listParts, sel.navigation.selectOnUp))
                { Fix(sel); redirected++; }
            Plugin.Find($"load city row linked for the controller ({why}): list parts "
                        + $"{string.Join("/", listParts.ConvertAll(x => x.name))} down -> {rowParts[0].name}, "
                        + $"row down -> {(belowList != null ? belowList.name : "nothing yet")}, {redirected} parts now go up to the row");
        }
        catch (Exception e)
        {
            Plugin.Find("load city row could not be linked for the controller: " + e.GetType().Name + " " + e.Message);
        }
    }

    // List parts go down to the row; row parts go up to the list, down to what was below it
    // and sideways along the row; a part whose up went to the list goes up to the row instead.
    internal static void Fix(Selectable s)
    {
        // Does nothing while the row is hidden or before LinkLoadRow has gathered the row parts,
        // so calls from elsewhere at those times are harmless.
        if (s == null || floodLoadRow == null || rowParts.Count == 0 || !floodLoadRow.gameObject.activeInHierarchy) return;
        var n = s.navigation;
        var first = rowParts[0];
        if (IsIn(listParts, s))
        {
            // Read before it is overwritten, using Unity's automatic lookup when the mode is not
            // explicit. Targets that are already row or list parts, as on a second linking, are
            // not taken as what lies below.
            var down = n.mode == Navigation.Mode.Explicit ? n.selectOnDown : s.FindSelectableOnDown();
            if (down != null && !IsIn(rowParts, down) && !IsIn(listParts, down))
                belowList = down;
            // Made explicit, with up, left and right kept as they were; only down now leads to the
            // leftmost row button.
            Set(s, new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = n.mode == Navigation.Mode.Explicit ? n.selectOnUp : s.FindSelectableOnUp(),
                selectOnLeft = n.mode == Navigation.Mode.Explicit ? n.selectOnLeft : s.FindSelectableOnLeft(),
                selectOnRight = n.mode == Navigation.Mode.Explicit ? n.selectOnRight : s.FindSelectableOnRight(),
                selectOnDown = first});
            return;
        }
        if (IsIn(rowParts, s))
        {
            int i = rowParts.FindIndex(x => x.Pointer == s.Pointer);
            // The third list part when there are three; otherwise the last one. For example, with
            // only the dropdown and the next button, up goes to the next button.
            var listUp = listParts.Count > 2 ? listParts[2] : listParts[listParts.Count - 1];
            if (belowList == null)
            {
                // Used only if the list parts did not already supply a target below.
                var d = s.FindSelectableOnDown();
                if (d != null && !IsIn(rowParts, d) && !IsIn(listParts, d)) belowList = d;
            }
            Set(s, new Navigation           // the row: up to the list, down below it, sideways along the row
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = listUp,
                selectOnDown = belowList,
                selectOnLeft = i > 0 ? rowParts[i - 1] : null,
                selectOnRight = i < rowParts.Count - 1 ? rowParts[i + 1] : null});
            return;
        }
        // A part whose up went to the list: up to the row instead.
        if (IsIn(listParts, n.selectOnUp))
        {
            // The first such part is kept as belowList for later Fix calls when nothing below the
            // list was found.
            if (belowList == null) belowList = s;
            // Explicit mode makes Unity use selectOnUp rather than its own lookup.
            n.mode = Navigation.Mode.Explicit;
            n.selectOnUp = first;
            Set(s, n);
        }
    }

    // Polled every 0.1 s: the row is linked when it is shown, and the controller's
    // selection is traced while it shows.
    internal static void PollLoadRow()
    {
        // Unscaled time keeps polling going while game time is paused or slowed.
        if (floodLoadRow == null || Time.unscaledTime < nextPoll) return;
        nextPoll = Time.unscaledTime + 0.1f;
        try
        {
            bool shown = floodLoadRow.gameObject.activeInHierarchy;
            // Linking runs once for each showing, on the change from hidden to shown, and looks
            // the menu up again each time.
            if (shown && !rowWasShown)
            {
                var menu = UnityEngine.Object.FindObjectOfType<MainMenuController>();
                if (menu != null)
                    LinkLoadRow(menu, "row shown");
            }
            rowWasShown = shown;
            if (shown)
                Trace();
        }
        catch { }
    }

    static void Trace()
    {
        // At most 40 selection changes are logged in a run.
        if (traced >= 40) return;
        var es = EventSystem.current;
        var cur = es != null ? es.currentSelectedGameObject : null;
        var ptr = cur != null ? cur.Pointer : IntPtr.Zero;
        // The same selection as before logs nothing. A change to no selection updates lastSel but
        // is not counted.
        if (ptr == lastSel) return;
        lastSel = ptr;
        if (cur == null) return;
        traced++;
        var sel = cur.GetComponent<Selectable>();
        string nav = "";
        if (sel != null)
        {
            var nn = sel.navigation;
            nav = $" mode {nn.mode}, up {nn.selectOnUp?.name ?? "-"}, down {nn.selectOnDown?.name ?? "-"}";
        }
        Plugin.Find($"select city pad on {cur.transform.parent?.name}/{cur.name}" + nav);
    }

    // One row per option, in the order they show; rows with a suffix (the editor's) are all lists.
    static List<GameObject> BuildRows(Transform parent, GameObject tpl, GameObject listTpl,
                                      int at, string suffix)
    {
        // k is the next sibling index. It advances for every list attempt, since k++ runs when
        // ListRow's arguments are evaluated, even if ListRow then fails.
        var rows = new List<GameObject>();
        int k = at;
        // A list row that could not be built is skipped; ListRow has already logged why.
        void L(string name, string title, string[] o, string v)
        { var l = ListRow(listTpl, parent, name + suffix, title, o, v, k++);
          if (l == null) return; rowsAll.Add(l); rows.Add(l.gameObject); }
        void T(string name, string title, bool on)
        {
            // On the editor, a switch becomes an On/Off list named like "AlleysToggleEditor". Key
            // strips the suffix, and GetList handles the "AlleysToggle" key through its Toggle
            // branch.
            if (suffix.Length > 0) { L(name, title, OnOff, on ? "On" : "Off"); return; }  // editor rows are lists
            var t = Row(tpl, parent, name + suffix, title, on, k++);
            rowsAll.Add(t); rows.Add(t.gameObject);
        }
        // The Skip Character Creator row appears only on the new-city screen, and only when
        // CreatorSkip.Entry() returns an entry.
        if (suffix.Length == 0 && CreatorSkip.Entry() != null)
            T("SkipCreatorToggle", "Skip Character Creator", CreatorSkip.Value);  // new games only
        T("FloodedBasementsToggle", "Flooded Basements", Plugin.Flooded.Value);
        T("AlleysToggle", "Alley Dead Ends", Plugin.Alleys.Value);
        T("EchelonFloorsToggle", "Echelon Floors", Plugin.Echelons.Value);
        L("EchelonStartDropdown", "Echelon Start", Steps4, Step(Plugin.EchelonStart.Value));  // new cities
        L("CleanlinessDropdown", "Cleanliness", Cleanliness.Levels, Plugin.CleanLevel.Value);
        T("CleanRichStreetsToggle", "Clean Rich Streets", Plugin.CleanRichStreets.Value);
        T("WealthByAreaToggle", "Wealth by Area", Plugin.AreaWealth.Value);
        L("LandmarksDropdown", "Landmarks", Landmarks.Modes, Plugin.LandmarkMode.Value);
        T("RandomBuildingsToggle", "Random Buildings", Plugin.RandomBuildings.Value);  // new cities and editor
        T("HeightGradientToggle", "Height Gradient", Plugin.HeightGradient.Value);
        T("RichCentreToggle", "Rich Centre", Plugin.RichCentre.Value);
        T("CentralPlazaToggle", "Central Plaza", Plugin.CentralPlaza.Value);
        T("SpreadSameToggle", "Spread Same Type", Plugin.SpreadSame.Value);
        T("AllTypesToggle", "At least one of each", Plugin.AllTypes.Value);
        // The parks-as-plazas switches, only where the plaza type is loaded.
        if (PlazaType.Loaded())
        {
            T("PlazaSwapToggle", "Extra Parks to Plazas", Plugin.PlazaSwap.Value);
            T("PlazaSwapIndustryToggle", "Also Mixed Industrial", Plugin.PlazaSwapIndustry.Value);
            T("PlazaSwapTownhouseToggle", "Also Townhouses", Plugin.PlazaSwapTownhouse.Value);
        }
        T("VariedNeighboursToggle", "Varied Neighbours", Plugin.VariedNeighbours.Value);
        T("FaceCentreToggle", "Entrances Face Centre", Plugin.FaceCentre.Value);
        // The seed box is not added to rowsAll, so Sync never rewrites its text.
        if (suffix.Length == 0) { var s = SeedBox(parent, k++); if (s != null) rows.Add(s); }
        L("HomelessDropdown", "Homeless", Homeless.Levels, Plugin.Homeless.Value);
        // On the new-city screen, FirstPage moves this row out of the options page.
        L("PopulationDropdown", "Population", Population.Levels, Plugin.PopulationLevel.Value);  // on the first page
        L("BasementDepthDropdown", "Extra Basements", BasementDepth.Levels, Plugin.BasementExtra.Value);
        L("DensityShiftDropdown", "Density Shift", Steps3, Step(Plugin.Shift.Value));
        L("LandValueShiftDropdown", "Land Value Shift", Steps4, Step(Plugin.LandShift.Value));
        return rows;
    }

    // The city editor screen: the same rows, as lists, under its Size row.
    internal static void AttachEditor(PrototypeDebugPanel panel)
    {
        try
        {
            // Runs whether or not switch rows are enabled.
            EditorName.Add(panel);
            if (!Plugin.SwitchRows.Value) return;
            // Once built, the editor's rows are only brought in line with the settings again.
            if (OptionsPage.Editor.Built) { Sync("city editor opened"); return; }
            var dd = panel.citySizeDropdownController;
            var panel_col = dd != null ? dd.transform.parent : null;
            if (dd == null || panel_col == null)
            { Plugin.Find("city editor options: size row not found"); return; }
            int at = dd.transform.GetSiblingIndex() + 3;
            float h = panel_col.GetComponent<RectTransform>().rect.height;
            rowsAll.RemoveAll(r => r == null || r.WasCollected);
            // The Size row is both templates here, and the "Editor" suffix turns every switch into
            // a list.
            var top = BuildRows(panel_col, dd.gameObject, dd.gameObject, at, "Editor");
            // The Randomize Buildings button comes first.
            var rnd = RandomizeButton(panel, panel_col, at + top.Count);
            // It goes first in the list handed to the options page, although its sibling index
            // puts it after the rows.
            if (rnd != null) top.Insert(0, rnd);
            // ClearMap already falls back to Generate Buildings, so the tile edit button is used
            // only when that is missing as well.
            OptionsPage.Editor.BuildButton(panel_col, ClearMap(panel) ?? panel.tileEditModeButton,
                                         dd.gameObject, at, h, top);
            TileEdit.Build(panel, panel_col);
            // Brings the new rows in line with the current settings.
            Sync("city editor opened");
        }
        catch (Exception e)
        {
            Plugin.Find($"city editor options could not be added: {e.GetType().Name} {e.Message}");
        }
    }

    // "Randomize Buildings": a copy of the editor's Generate Buildings button that draws a new
    // layout seed each time it is pressed and then regenerates the map.
    static GameObject RandomizeButton(PrototypeDebugPanel panel, Transform parent, int index)
    {
        try
        {
            // The clone copies this button's look; its click listeners are replaced below.
            var src = panel.generateBuildingsButton;
            if (src == null)
            { Plugin.Find("Randomize Buildings: the editor's Generate Buildings button was not found"); return null; }
            var root = RowLayout.CloneButton(src.gameObject, parent, "RandomizeBuildingsButton",
                                             "Randomize Buildings");
            RowLayout.Watch(root, null);
            var bc = root.GetComponent<ButtonController>();
            var button = bc != null ? bc.button : root.GetComponent<Button>();
            if (button == null) { UnityEngine.Object.Destroy(root); return null; }
            button.onClick = new Button.ButtonClickedEvent();  // don't also generate
            float lastClick = -1f;  // presses within half a second count once
            button.onClick.AddListener((Action)(() =>
            {
                float clickNow = Time.unscaledTime;
                // The first press always passes. Presses at 10.0 and 10.3 count once; a press at
                // 10.6 counts again, because lastClick moves only on presses that are accepted.
                if (lastClick >= 0f && clickNow - lastClick < 0.5f) return;
                lastClick = clickNow;
                try
                {
                    // Unity's integer Random.Range excludes its maximum, so the seed is a
                    // six-digit number from 100000 to 999998.
                    Plugin.LayoutSeed.Value = UnityEngine.Random.Range(100000, 999999).ToString();
                    Plugin.Find($"Randomize Buildings: new layout seed {Plugin.LayoutSeed.Value}, "
                                + $"Landmarks {Plugin.LandmarkMode.Value}, Random Buildings "
                                + (Plugin.RandomBuildings.Value ? "on" : "off"));
                    Randomizer.Start(panel);  // regenerate now
                }
                catch (Exception e) { Plugin.Find("Randomize Buildings failed: " + e.GetType().Name + " " + e.Message); }
            }));
            // Made pressable whatever state the source button was in.
            button.interactable = true;
            // Clamped to the last child position.
            root.transform.SetSiblingIndex(Math.Min(index, parent.childCount - 1));
            return root;
        }
        catch (Exception e)
        {
            Plugin.Find($"Randomize Buildings button could not be added: {e.GetType().Name} {e.Message}");
            return null;
        }
    }

    // The editor's Clear Map button, found by its label; otherwise Generate Buildings.
    static ButtonController ClearMap(PrototypeDebugPanel panel)
    {
        // Searches inactive children too, matching the label after trimming and ignoring case. The
        // first matching label with a ButtonController among its parents wins.
        foreach (var t in panel.GetComponentsInChildren<TextMeshProUGUI>(true))
        {
            var text = t?.text;
            if (text != null && text.Trim().Equals("Clear Map", StringComparison.OrdinalIgnoreCase))
            {
                var btn = t.GetComponentInParent<ButtonController>();
                if (btn != null) return btn;
            }
        }
        return panel.generateBuildingsButton;
    }

    static GameObject Template()
    {
        // A cached template is reused unless its native object has been collected. Otherwise every
        // loaded ToggleController is searched, inactive ones included, for the game's row by name.
        if (toggleTemplate != null && !toggleTemplate.WasCollected) return toggleTemplate;
        foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<ToggleController>()))
        {
            var c = o.TryCast<ToggleController>();
            if (c != null && c.gameObject.name == "CityEditorToggle")
                return toggleTemplate = c.gameObject;
        }
        return null;
    }

    // A Layout Seed box cloned from the row of the first text box in the option column.
    // The clone keeps the copied box's style.
    static GameObject SeedBox(Transform parent, int index)
    {
        try
        {
            // The first text box in the column, inactive ones included, is taken as the source.
            TMP_InputField src = null;
            foreach (var found in parent.GetComponentsInChildren<TMP_InputField>(true))  // the editor's city seed box
            {
                src = found;
                break;
            }
            if (src == null)
            { Plugin.Find("Layout Seed box: no text box on this screen to copy, use the config instead"); return null; }
            var srcRow = src.transform;
            while (srcRow.parent != null && srcRow.parent != parent) srcRow = srcRow.parent;  // the box's row
            // Reached the top without meeting the column.
            if (srcRow.parent != parent)
            { Plugin.Find("Layout Seed box: text box is not in the option column, use the config instead"); return null; }

            var root = RowLayout.Clone(srcRow.gameObject, parent, "LayoutSeedBox", "Layout Seed");
            var box = root.GetComponentInChildren<TMP_InputField>(true);
            for (int i = 0; i < box.onEndEdit.GetPersistentEventCount(); i++)  // the copy keeps the seed box's own typing listener
                box.onEndEdit.SetPersistentListenerState(i, UnityEngine.Events.UnityEventCallState.Off);
            for (int i = 0; i < box.onValueChanged.GetPersistentEventCount(); i++)  // ...and its own per-keystroke one
                box.onValueChanged.SetPersistentListenerState(i, UnityEngine.Events.UnityEventCallState.Off);
            for (int i = 0; i < box.onSubmit.GetPersistentEventCount(); i++)  // ...and its own submit one
                box.onSubmit.SetPersistentListenerState(i, UnityEngine.Events.UnityEventCallState.Off);
            // Runtime listeners are cleared as well, so together with the persistent ones switched
            // off above, the copy keeps only the listener added below.
            box.onEndEdit.RemoveAllListeners();
            box.onValueChanged.RemoveAllListeners();
            box.onSubmit.RemoveAllListeners();
            // Shows the stored seed without firing the box's events.
            box.SetTextWithoutNotify(Plugin.LayoutSeed.Value);
            if (box.placeholder != null)
            {
                var hint = box.placeholder.TryCast<TextMeshProUGUI>();
                if (hint != null) hint.text = "Layout seed (empty = city seed)";
            }
            // The value is written only when editing ends, trimmed. An empty value is stored as
            // empty.
            box.onEndEdit.AddListener((UnityEngine.Events.UnityAction<string>)(Action<string>)(v =>
            {
                Plugin.LayoutSeed.Value = v.Trim();
                Plugin.Find($"Layout Seed '{Plugin.LayoutSeed.Value}' (Landmarks Random)");
            }));
            RowLayout.FitLabel(root);
            root.transform.SetSiblingIndex(Math.Min(index, parent.childCount - 1));
            Plugin.Find($"Layout Seed box copied from '{srcRow.name}'");
            return root;
        }
        catch (Exception e)
        {
            Plugin.Find($"Layout Seed box could not be added, use the config instead: {e.GetType().Name} {e.Message}");
            return null;
        }
    }

    static ToggleController Row(GameObject template, Transform parent, string name, string title,
                                bool on, int index)
    {
        var root = RowLayout.Clone(template, parent, name, title);
        var c = root.GetComponent<ToggleController>();
        c.playerPrefsID = "";  // our own setting drives it, not the game's plumbing
        if (c.onButton != null) RowLayout.ButtonText(c.onButton.gameObject, "On");
        if (c.offButton != null) RowLayout.ButtonText(c.offButton.gameObject, "Off");
        // Sets the state without firing change events, and the button visuals follow below.
        c.SetIsOnWithoutNotify(on);
        // A failure of the visual update is ignored; the state has already been set.
        try { c.ButtonsVisualUpdate(); } catch { }
        root.transform.SetSiblingIndex(Math.Min(index, parent.childCount - 1));
        RowLayout.FitLabel(root);
        return c;
    }

    // A list row cloned from the Size row: it keeps its own buttons and looks, only the
    // options and the current value change, behind the game's own DropdownController.
    internal static DropdownController ListRow(GameObject original, Transform parent, string name,
                                               string title, string[] options, string current, int index)
    {
        try
        {
            var root = RowLayout.Clone(original, parent, name, title);
            foreach (var sel in root.GetComponentsInChildren<Selectable>(true))  // every button of the row, greyed or not
                sel.interactable = true;
            var dc = root.GetComponent<DropdownController>();
            dc.playerPrefsID = "";
            // Switched off before the options change, so the copied Size listeners do not respond
            // to it.
            Quiet(dc, name);
            Picker.FastScroll(dc);
            // The Size options are cleared and replaced with this row's own.
            if (dc.dropdown != null) dc.dropdown.ClearOptions();
            var all = new Il2CppSystem.Collections.Generic.List<string>();
            foreach (var o in options) all.Add(o);
            dc.AddOptions(all, false, null);  // SelectFromStaticOption sets what is shown
            // Shows the current setting as soon as the row is built.
            SetList(dc, options, current);
            root.transform.SetSiblingIndex(Math.Min(index, parent.childCount - 1));
            RowLayout.FitLabel(root);
            return dc;
        }
        catch (Exception e)
        {
            Plugin.Find($"{title} row could not be added, use the config instead: {e.GetType().Name} {e.Message}");
            return null;
        }
    }

    internal static void SetList(DropdownController dc, string[] options, string current)
    {
        // An unknown current value falls back to the first option. For example, "+5" against
        // Steps4 gives index -1, then 0, so "-4" is shown.
        int idx = Math.Max(0, Array.IndexOf(options, current));
        dc.SelectFromStaticOption(options[idx]);
        if (dc.dropdown != null)
        {
            // Both the controller's static option and the dropdown's index are set, without
            // notifying listeners.
            dc.dropdown.SetValueWithoutNotify(idx);
            dc.dropdown.RefreshShownValue();
        }
    }

    // The row's key is its template's name: toggles "<Key>Toggle", lists "<Key>Dropdown".
    // Editor rows carry an "Editor" suffix, stripped so they read the same settings.
    static string Key(Component c) => c.gameObject.name.Replace("Editor", "");

    // Reset: the clones don't watch the settings, so put the toggles and lists back to match.
    internal static void Sync(string why)
    {
        try
        {
            // Collected rows are dropped before the loop, so TryCast is never called on a dead
            // object.
            rowsAll.RemoveAll(r => r == null || r.WasCollected);
            int n = 0;
            foreach (var o in rowsAll)
            {
                var c = o.TryCast<ToggleController>();
                if (c != null)
                {
                    c.SetIsOnWithoutNotify(GetToggle(Key(c)));
                    try { c.ButtonsVisualUpdate(); } catch { }
                    n++;
                    continue;
                }
                var dd = o.TryCast<DropdownController>();
                // Lists whose key GetList does not know are left as they are and not counted.
                if (dd != null && GetList(Key(dd), out var opts, out var val)) { SetList(dd, opts, val); n++; }
            }
            // The load row is not in rowsAll, so it is set here by itself.
            if (floodLoadRow != null && !floodLoadRow.WasCollected)
            {
                floodLoadRow.SetIsOnWithoutNotify(Plugin.Flooded.Value);
                try { floodLoadRow.ButtonsVisualUpdate(); } catch { }
            }
            if (n > 0)
                Plugin.Find($"option rows set from the settings ({why}): Flooded {(Plugin.Flooded.Value ? "on" : "off")}, "
                            + $"Alleys {(Plugin.Alleys.Value ? "on" : "off")}, "
                            + $"Echelon {(Plugin.Echelons.Value ? "on" : "off")}, Cleanliness "
                            + $"{Plugin.CleanLevel.Value}, Rich Streets "
                            + $"{(Plugin.CleanRichStreets.Value ? "on" : "off")}, Wealth by Area "
                            + $"{(Plugin.AreaWealth.Value ? "on" : "off")}, Population "
                            + $"{Plugin.PopulationLevel.Value}, Extra Basements {Plugin.BasementExtra.Value}, "
                            + $"Density Shift {Step(Plugin.Shift.Value)}, "
                            + $"Land Value Shift {Step(Plugin.LandShift.Value)}");
        }
        catch (Exception e)
        {
            Plugin.Find($"option rows could not be set: {e.GetType().Name} {e.Message}");
        }
        // Runs even when the sync above failed, because it sits outside the try.
        ButtonStrip.RefreshAll();
    }

    /// <summary>
    /// Keys must match exactly; any other key reads as off.
    /// </summary>
    static bool GetToggle(string key) => key switch
    {
        "FloodedBasementsToggle" => Plugin.Flooded.Value,
        "SkipCreatorToggle" => CreatorSkip.Value,
        "AlleysToggle" => Plugin.Alleys.Value,
        "EchelonFloorsToggle" => Plugin.Echelons.Value,
        "CleanRichStreetsToggle" => Plugin.CleanRichStreets.Value,
        "WealthByAreaToggle" => Plugin.AreaWealth.Value,
        "HeightGradientToggle" => Plugin.HeightGradient.Value,
        "RichCentreToggle" => Plugin.RichCentre.Value,
        "CentralPlazaToggle" => Plugin.CentralPlaza.Value,
        "NightlifeStreetToggle" => Plugin.NightlifeStreet.Value,
        "SpreadSameToggle" => Plugin.SpreadSame.Value,
        "AllTypesToggle" => Plugin.AllTypes.Value,
        "PlazaSwapToggle" => Plugin.PlazaSwap.Value,
        "PlazaSwapIndustryToggle" => Plugin.PlazaSwapIndustry.Value,
        "PlazaSwapTownhouseToggle" => Plugin.PlazaSwapTownhouse.Value,
        "VariedNeighboursToggle" => Plugin.VariedNeighbours.Value,
        "FaceCentreToggle" => Plugin.FaceCentre.Value,
        "RandomBuildingsToggle" => Plugin.RandomBuildings.Value,
        "ExtraCityHallsToggle" => Plugin.ExtraCityHalls.Value,
        _ => false,
    };

    /// <summary>
    /// null when the key is unknown, where CurrentOf gives "".
    /// </summary>
    internal static string[] OptionsOf(DropdownController dc) => GetList(Key(dc), out var o, out _) ? o : null;
    internal static string CurrentOf(DropdownController dc) => GetList(Key(dc), out _, out var v) ? v : "";

    // The value list for a dropdown row, matched to the settings it writes.
    static bool GetList(string key, out string[] options, out string value)
    {
        // Each case names the option list and the setting that ListPicked writes for the same key.
        switch (key)
        {
            case "LandmarksDropdown":
                options = Landmarks.Modes; value = Plugin.LandmarkMode.Value; return true;
            case "CleanlinessDropdown":
                options = Cleanliness.Levels; value = Plugin.CleanLevel.Value; return true;
            case "PopulationDropdown":
                options = Population.Levels; value = Plugin.PopulationLevel.Value; return true;
            case "BasementDepthDropdown":
                options = BasementDepth.Levels; value = Plugin.BasementExtra.Value; return true;
            case "DensityShiftDropdown":
                options = Steps3; value = Step(Plugin.Shift.Value); return true;
            case "LandValueShiftDropdown":
                options = Steps4; value = Step(Plugin.LandShift.Value); return true;
            case "HomelessDropdown":
                options = Homeless.Levels; value = Plugin.Homeless.Value; return true;
            case "EchelonStartDropdown":
                options = Steps4; value = Step(Plugin.EchelonStart.Value); return true;
            default:
                // Switch keys reach this branch from the editor's On/Off lists. For example,
                // "AlleysToggleEditor" becomes "AlleysToggle", which gives OnOff with the Alleys
                // setting shown as "On" or "Off".
                if (key.EndsWith("Toggle"))
                { options = OnOff; value = GetToggle(key) ? "On" : "Off"; return true; }
                options = Array.Empty<string>(); value = ""; return false;
        }
    }

    // The cloned list keeps the Size list's own onValueChanged calls; all but the game's
    // OnValueChange are switched off, ListPicked does the job.
    static void Quiet(DropdownController dc, string name)
    {
        try
        {
            // Works only on persistent listeners, those saved with the cloned row.
            var events = dc.dropdown?.onValueChanged;
            if (events == null) return;
            var switchedOff = new List<string>();
            for (int i = 0; i < events.GetPersistentEventCount(); i++)
            {
                string m = events.GetPersistentMethodName(i);
                if (m == "OnValueChange") continue;             // the game's own size change
                // Switched off rather than removed; the method names are gathered for the log.
                events.SetPersistentListenerState(i, UnityEngine.Events.UnityEventCallState.Off);
                switchedOff.Add(m);
            }
            if (switchedOff.Count > 0)
                Plugin.Find($"{name}: switched off the copied size list's calls ({string.Join(", ", switchedOff)})");
        }
        catch (Exception e)
        {
            Plugin.Find($"{name}: listeners could not be checked: {e.GetType().Name} {e.Message}");
        }
    }

    // A list value was picked: write that row's setting. Only our rows reach this.
    internal static void ListPicked(DropdownController dc)
    {
        // Lists that are not ours return here untouched.
        if (!rowsAll.Exists(r => r != null && r.Pointer == dc.Pointer)) return;
        var val = dc.GetCurrentSelectedStaticOption();
        // An empty selection writes nothing.
        if (string.IsNullOrEmpty(val)) return;
        string key = Key(dc);
        // A pick equal to the stored setting writes nothing and logs nothing.
        if (GetList(key, out _, out var cur) && cur == val) return;  // nothing new
        switch (key)
        {
            case "LandmarksDropdown":
                Plugin.LandmarkMode.Value = val;
                Plugin.Find($"Landmarks {val} (new cities)"); break;
            case "CleanlinessDropdown":
                Plugin.CleanLevel.Value = val;
                Plugin.Find($"Cleanliness {val} (new cities)"); break;
            case "PopulationDropdown":
                // "Custom" is not stored: PopulationLevel keeps its value and only the people
                // count is refreshed.
                if (val == "Custom") { MainScreen.PeopleChanged("Custom kept"); break; }
                Plugin.PopulationLevel.Value = val;
                // Choosing a named level sets TargetPeople back to 0.
                Plugin.TargetPeople.Value = 0;
                MainScreen.PeopleChanged("Population " + val);
                Picker.RefreshInfo();
                break;
            case "BasementDepthDropdown":
                Plugin.BasementExtra.Value = val;
                Plugin.Find($"Extra Basements {val} (new cities)"); break;
            case "DensityShiftDropdown":
                // For example, "-2" is stored as -2 and "Normal" as 0.
                Plugin.Shift.Value = Unstep(val);
                Plugin.Find($"Density Shift {val} (new cities)"); break;
            case "HomelessDropdown":
                Plugin.Homeless.Value = val;
                Plugin.Find($"Homeless {val} (new cities)"); break;
            case "EchelonStartDropdown":
                Plugin.EchelonStart.Value = Unstep(val);
                Plugin.Find($"Echelon Start {val} (new cities)"); break;
            case "LandValueShiftDropdown":
                Plugin.LandShift.Value = Unstep(val);
                Plugin.Find($"Land Value Shift {val} (new cities)"); break;
            default:
                // The editor's On/Off lists write their switch setting here, with "On" meaning
                // true.
                if (key.EndsWith("Toggle")) SetToggle(key, val == "On");
                break;
        }
    }

    // A switch row changed: write that row's setting, and apply the basement change at once.
    internal static void Changed(ToggleController t)
    {
        // The load city screen's row stands for Flooded Basements.
        bool loadRow = floodLoadRow != null && t.Pointer == floodLoadRow.Pointer;
        // Switches that are not ours return here untouched.
        if (!loadRow && !rowsAll.Exists(r => r != null && r.Pointer == t.Pointer)) return;
        SetToggle(loadRow ? "FloodedBasementsToggle" : Key(t), t.isOn);
    }

    // A switch changed: write that row's setting, applying the basement change at once.
    static void SetToggle(string key, bool isOn)
    {
        // Keys not matched below write nothing.
        string onOff = isOn ? "on" : "off";
        switch (key)
        {
            case "FloodedBasementsToggle":
                Plugin.Flooded.Value = isOn;
                Plugin.Find("Flooded Basements " + onOff);
                // Only this switch takes effect at once. The reason given is "switch changed", so
                // ApplyWater keeps the extra-basement shift last applied.
                ApplyWater("switch changed");
                break;
            case "SkipCreatorToggle":
                // Stored through CreatorSkip rather than a plugin setting, and MainScreen.Lights
                // is called after it.
                CreatorSkip.Set(isOn);
                MainScreen.Lights();
                Plugin.Find("Skip Character Creator " + onOff + " (character creator setting)");
                break;
            case "AlleysToggle":
                Plugin.Alleys.Value = isOn;
                Plugin.Find("Alley Dead Ends " + onOff + " (new cities)");
                break;
            case "EchelonFloorsToggle":
                Plugin.Echelons.Value = isOn;
                Plugin.Find("Echelon Floors " + onOff + " (new cities)");
                break;
            case "CleanRichStreetsToggle":
                Plugin.CleanRichStreets.Value = isOn;
                Plugin.Find("Clean Rich Streets " + onOff + " (new cities)");
                break;
            case "WealthByAreaToggle":
                Plugin.AreaWealth.Value = isOn;
                Plugin.Find("Wealth by Area " + onOff + " (new cities)");
                break;
            case "HeightGradientToggle":
                Plugin.HeightGradient.Value = isOn;
                Plugin.Find("Height Gradient " + onOff + " (new cities)");
                break;
            case "RichCentreToggle":
                Plugin.RichCentre.Value = isOn;
                Plugin.Find("Rich Centre " + onOff + " (new cities)");
                break;
            case "CentralPlazaToggle":
                Plugin.CentralPlaza.Value = isOn;
                Plugin.Find("Central Plaza " + onOff + " (new cities)");
                break;
            case "PlazaSwapToggle":
                Plugin.PlazaSwap.Value = isOn;
                Plugin.Find("Extra Parks to Plazas " + onOff + " (new cities)");
                break;
            case "PlazaSwapIndustryToggle":
                Plugin.PlazaSwapIndustry.Value = isOn;
                Plugin.Find("Plaza swap Mixed Industrial " + onOff);
                break;
            case "PlazaSwapTownhouseToggle":
                Plugin.PlazaSwapTownhouse.Value = isOn;
                Plugin.Find("Plaza swap Townhouses " + onOff);
                break;
            case "SpreadSameToggle":
                Plugin.SpreadSame.Value = isOn;
                Plugin.Find("Spread Same Type " + onOff + " (new cities)");
                break;
            case "AllTypesToggle":
                Plugin.AllTypes.Value = isOn;
                Plugin.Find("At least one of each " + onOff + " (new cities)");
                break;
            case "NightlifeStreetToggle":
                Plugin.NightlifeStreet.Value = isOn;
                Plugin.Find("Night-life Street " + onOff + " (new cities)");
                break;
            case "RandomBuildingsToggle":
                Plugin.RandomBuildings.Value = isOn;
                Plugin.Find("Random Buildings " + onOff + " (new cities and editor maps)");
                break;
            case "FaceCentreToggle":
                Plugin.FaceCentre.Value = isOn;
                Plugin.Find("Entrances Face Centre " + onOff + " (new cities)");
                break;
            case "VariedNeighboursToggle":
                Plugin.VariedNeighbours.Value = isOn;
                Plugin.Find("Varied Neighbours " + onOff + " (new cities)");
                break;
            case "ExtraCityHallsToggle":
                Plugin.ExtraCityHalls.Value = isOn;
                Plugin.Find("Extra City Halls " + onOff + " (new cities)");
                break;
        }
    }



    // Shows or hides the basement water as the Flooded Basements switch says; on a city that
    // has just loaded, the level also moves with the city's extra basement floors.
    internal static void ApplyWater(string why)
    {
        try
        {
            // Without a CityControls in the scene, nothing changes.
            var cc = UnityEngine.Object.FindObjectOfType<CityControls>();
            if (cc == null) return;
            // Only a real level is captured, never the NoWater value written when the water is
            // off.
            if (!haveLevel && cc.basementWaterLevel > NoWater + 1f)
            {
                gameLevel = cc.basementWaterLevel;
                haveLevel = true;
            }
            bool on = Plugin.Flooded.Value;
            // Each city's own shift, from its extra basement floors, on the city's own water level;
            // the switch keeps the shift last applied.
            int extra = why == "city finished loading" ? BasementDepth.CityExtra() : 0;
            float shift = why == "city finished loading" ? BasementDepth.Shift(cc, extra)
                : why == "switch changed" ? -5.5f * BasementDepth.Current : 0f;
            if (extra != 0)
                Plugin.Find($"Extra Basements: this city has {extra} extra basement floors, water and "
                            + $"lowest floor moved {-shift:0.#} m down");
            // For example, on with gameLevel -3 and shift -2 gives -5. Off gives NoWater. Before
            // any real level has been seen, the current level is the base.
            float lvl = on ? (haveLevel ? gameLevel : cc.basementWaterLevel) + shift : NoWater;
            var t = cc.basementWaterTransform;
            bool changed = false;
            // Writes and logs only when something actually differs, so repeated calls stay quiet.
            if (cc.basementWaterLevel != lvl) { cc.basementWaterLevel = lvl; changed = true; }
            // The water object is shown or hidden along with the level, compared by its own active
            // flag.
            if (t != null && t.gameObject.activeSelf != on) { t.gameObject.SetActive(on); changed = true; }
            if (changed)
                Plugin.Find($"basement water {(on ? $"back (level {lvl:0.##})" : $"off (hidden, level {lvl:0} instead of {gameLevel:0.##})")}, {why}");
        }
        catch (Exception e)
        {
            Plugin.Find($"basement water could not be changed: {e.GetType().Name} {e.Message}");
        }
    }
}
