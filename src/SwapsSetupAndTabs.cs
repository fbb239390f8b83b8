/*
 * Steers the city generator and rebuilds its new-city option menu. A Harmony prefix runs before
 * the game sets up each new building and may swap in a different preset, and a postfix reports the
 * placed preset. Tabs takes an options panel's rows and gives each one a tab, following Plan. Rows
 * that Plan does not name go on the first tab, and tabs left empty get a note. It adds a tab bar
 * as the first child and a footer as the last, then sizes the rows so the fullest tab fits. Show
 * hides the other tabs' rows and resizes the panel, and Poll switches tabs from key presses and
 * refreshes the footer count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SoDCityDensity
{
    /// <summary>
    /// The prefix runs before every NewBuilding.Setup. newpreset is passed by ref, so a preset
    /// chosen here replaces the one the game picked. Every step is wrapped in try/catch, so a
    /// failure here never stops the game's own setup.
    /// </summary>
    [HarmonyPatch(typeof(NewBuilding), nameof(NewBuilding.Setup))]
    internal static class SwapsSetup
    {
        static void Prefix(CityTile newGroundmap, ref BuildingPreset newpreset, bool setupExistingBuilding)
        {
            // Buildings that are being set up again as existing buildings are left alone; only new
            // placements are changed.
            if (setupExistingBuilding) return;
            try { PickStart.FirstBuilding(); } catch { }
            bool locked = false;
            // A true result from Locks.Force means this tile's preset is already decided, so the
            // swap step below is skipped.
            try { locked = Locks.Force(newGroundmap, ref newpreset); }
            catch (Exception e) { Plugin.Find("lock failed: " + e.Message); }
            if (!locked) { try { Swaps.Choose(newGroundmap, ref newpreset); } catch (Exception e) { Plugin.Find("swap failed: " + e.GetType().Name + " " + e.Message); } }
        }
        /// <summary>
        /// The postfix runs after the prefix, so newpreset here is the preset the building was
        /// actually built with.
        /// </summary>
        static void Postfix(CityTile newGroundmap, BuildingPreset newpreset, bool setupExistingBuilding)
        {
            if (setupExistingBuilding) return;
            try { Swaps.Placed(newGroundmap, newpreset); } catch { }
            try { Locks.Look(newGroundmap); } catch { }
        }
    }

    /// <summary>
    /// Reports whether any loaded BuildingPreset has "ShoppingPlaza" in its name, with case
    /// ignored.
    /// </summary>
    internal static class PlazaType
    {
        /// <summary>
        /// Only a found result is cached. A miss is not stored, so a later call scans again and can
        /// see presets that load after the first call.
        /// </summary>
        private static bool? loaded;
        internal static bool Loaded()
        {
            if (loaded.HasValue) return loaded.Value;
            bool found = false;
            try { foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<BuildingPreset>()))
                if (o != null && o.name.IndexOf("ShoppingPlaza", StringComparison.OrdinalIgnoreCase) >= 0) { found = true; break; } }
            catch { }
            if (found) loaded = true;
            return found;
        }
    }

    /// <summary>
    /// One instance per options panel, each with its own tab index, rows and footer; All keeps the
    /// live instances for Poll.
    /// </summary>
    internal sealed class Tabs
    {
        /// <summary>
        /// A tab's index here is the number used in Plan, in Empty and in members.
        /// </summary>
        internal static readonly string[] Names = { "Layout", "People", "Businesses", "Names", "Checks", "Menu" };
        internal bool Visible => panel != null && !panel.WasCollected && panel.gameObject.activeInHierarchy;
        private readonly RectTransform panel;
        private readonly string screen;
        /// <summary>
        /// One list per tab of the objects shown together, which holds headers, option rows and
        /// notes. Only the option rows map to a setting.
        /// </summary>
        private readonly List<GameObject>[] members = new List<GameObject>[Names.Length];
        private readonly TextMeshProUGUI[] tabTexts = new TextMeshProUGUI[Names.Length];
        private TextMeshProUGUI footer;
        /// <summary>
        /// cellH is the row height set in Setup. sp and pad are the grid's vertical spacing and top
        /// padding, and Show uses all three to size the panel.
        /// </summary>
        private float cellH, sp, pad;
        private int tab;
        /// <summary>
        /// Static, so the half-second footer refresh is shared by every instance and only the
        /// visible one is counted.
        /// </summary>
        private static float nextCount;

        // Which setting a row edits, by the row's name.
        static ConfigEntryBase Entry(string key)
        {
            // Rows with no case here, such as RandomizeBuildingsButton and SkipCreatorToggle,
            // return null. The footer count and Reset tab then skip them.
            switch (key)
            {
                case "LandmarksDropdown": return Plugin.LandmarkMode;
                case "RandomBuildingsToggle": return Plugin.RandomBuildings;
                case "CentralPlazaToggle": return Plugin.CentralPlaza;
                case "NightlifeStreetToggle": return Plugin.NightlifeStreet;
                case "SpreadSameToggle": return Plugin.SpreadSame;
                case "AllTypesToggle": return Plugin.AllTypes;
                case "PlazaSwapToggle": return Plugin.PlazaSwap;
                case "PlazaSwapIndustryToggle": return Plugin.PlazaSwapIndustry;
                case "PlazaSwapTownhouseToggle": return Plugin.PlazaSwapTownhouse;
                case "VariedNeighboursToggle": return Plugin.VariedNeighbours;
                case "FaceCentreToggle": return Plugin.FaceCentre;
                case "DensityShiftDropdown": return Plugin.Shift;
                case "LandValueShiftDropdown": return Plugin.LandShift;
                case "HeightGradientToggle": return Plugin.HeightGradient;
                case "RichCentreToggle": return Plugin.RichCentre;
                case "AlleysToggle": return Plugin.Alleys;
                case "FloodedBasementsToggle": return Plugin.Flooded;
                case "BasementDepthDropdown": return Plugin.BasementExtra;
                case "EchelonFloorsToggle": return Plugin.Echelons;
                case "EchelonStartDropdown": return Plugin.EchelonStart;
                case "ExtraCityHallsToggle": return Plugin.ExtraCityHalls;
                case "HomelessDropdown": return Plugin.Homeless;
                case "PopulationDropdown": return Plugin.PopulationLevel;
                case "WealthByAreaToggle": return Plugin.AreaWealth;
                case "CleanlinessDropdown": return Plugin.CleanLevel;
                case "CleanRichStreetsToggle": return Plugin.CleanRichStreets;
                default: return null;
            }
        }

        /// <summary>
        /// Entries are in display order. A header is inserted above its row only when that row
        /// exists on the panel, so a missing row also drops its heading.
        /// </summary>
        private static readonly (int Tab, string Header, string Row)[] Plan =
        {
            (0, "Placement", "LandmarksDropdown"),
            (0, null, "RandomizeBuildingsButton"),
            (0, null, "RandomBuildingsToggle"),
            (0, null, "CentralPlazaToggle"),
            (0, null, "SpreadSameToggle"),
            (0, null, "AllTypesToggle"),
            (0, null, "PlazaSwapToggle"),
            (0, null, "PlazaSwapIndustryToggle"),
            (0, null, "PlazaSwapTownhouseToggle"),
            (0, null, "VariedNeighboursToggle"),
            (0, null, "FaceCentreToggle"),
            (0, "Height and wealth", "DensityShiftDropdown"),
            (0, null, "LandValueShiftDropdown"),
            (0, null, "HeightGradientToggle"),
            (0, null, "RichCentreToggle"),
            (1, "Streets and buildings", "AlleysToggle"),
            (1, null, "FloodedBasementsToggle"),
            (1, null, "BasementDepthDropdown"),
            (1, null, "EchelonFloorsToggle"),
            (1, null, "EchelonStartDropdown"),
            (1, "Residents", "HomelessDropdown"),
            (1, null, "PopulationDropdown"),
            (1, "Homes", "WealthByAreaToggle"),
            (1, null, "CleanlinessDropdown"),
            (1, null, "CleanRichStreetsToggle"),
            (5, "Game start", "SkipCreatorToggle"),
        };
        /// <summary>
        /// Note text for a tab that ends up with no rows, by tab index. An empty string means no
        /// note is added.
        /// </summary>
        private static readonly string[] Empty =
        {
            "",
            "",
            "Shop and business counts per type (1 per N people) come in a later version.",
            "District and street names come in a later version.",
            "After a city is built, the finds log lists every option and whether it worked. A city report screen comes in a later version.",
            ""
        };
        internal static readonly List<Tabs> All = new List<Tabs>();

        private Tabs(RectTransform panel, string screen)
        {
            this.panel = panel;
            this.screen = screen;
            for (int i = 0; i < members.Length; i++) members[i] = new List<GameObject>();
        }

        /// <summary>
        /// Removes every "Editor" in the name, so a row named "AlleysToggleEditor" matches the key
        /// "AlleysToggle".
        /// </summary>
        private static string Key(GameObject g) => g.name.Replace("Editor", "");

        /// <summary>
        /// Returns null after logging if anything throws. Child order follows the at counter: the
        /// bar is at index 0, planned rows and their headers come next, then leftover rows and
        /// notes, and the footer is last.
        /// </summary>
        internal static Tabs Setup(RectTransform panel, List<GameObject> rows, GameObject buttonTpl, GameObject labelSource, string screen)
        {
            try
            {
                Tabs t = new Tabs(panel, screen);
                GridLayoutGroup grid = panel.GetComponent<GridLayoutGroup>();
                t.sp = grid.spacing.y; t.pad = grid.padding.top;
                TextMeshProUGUI label = labelSource.transform.Find("LabelText")?.GetComponent<TextMeshProUGUI>()
                                        ?? labelSource.GetComponentInChildren<TextMeshProUGUI>(true);
                t.Bar(buttonTpl, labelSource).transform.SetSiblingIndex(0);
                int at = 1;
                // Rows are tracked by their native Pointer, so the leftover pass below sees the
                // same object even through a different managed wrapper.
                HashSet<IntPtr> done = new HashSet<IntPtr>();
                foreach ((int tb, string header, string row) in Plan)
                {
                    // Only the first row with a matching key is used, and a row that is not found
                    // is skipped quietly.
                    GameObject g = rows.Find(x => x != null && Key(x) == row);
                    if (g == null) continue;
                    if (header != null)
                    {
                        GameObject h = Text(panel, "Header " + header, header, label, true);
                        h.transform.SetSiblingIndex(at++);
                        t.members[tb].Add(h);
                    }
                    g.transform.SetSiblingIndex(at++);
                    t.members[tb].Add(g);
                    done.Add(g.Pointer);
                }
                // Rows that Plan does not name are kept rather than lost, and go at the end of the
                // first tab.
                foreach (GameObject g in rows)
                {
                    if (g != null && !done.Contains(g.Pointer)) { g.transform.SetSiblingIndex(at++); t.members[0].Add(g); }
                }
                // With Plan as it stands, only Businesses, Names and Checks can get a note, since
                // the other tabs have empty note text.
                for (int i = 0; i < Names.Length; i++)
                    if (t.members[i].Count == 0 && Empty[i].Length > 0)
                    {
                        GameObject n = Text(panel, "Note " + Names[i], Empty[i], label, false);
                        n.transform.SetSiblingIndex(at++);
                        t.members[i].Add(n);
                    }
                t.Footer(buttonTpl, labelSource, label).transform.SetAsLastSibling();
                // Space the rows so the fullest tab, with its bar and footer, fills the panel.
                int most = 0;
                foreach (List<GameObject> m in t.members) most = Math.Max(most, m.Count);
                float avail = panel.parent.GetComponent<RectTransform>().rect.height;
                // The two extra slots are the bar and the footer. For example, with a parent 1000
                // high, pad 10, spacing 4 and a fullest tab of 16: (860 − 20) / 18 − 4 ≈ 42.7. The
                // height is capped at 56.
                t.cellH = Math.Min(56f, (avail * 0.86f - 2f * t.pad) / (most + 2) - t.sp);
                grid.cellSize = new Vector2(grid.cellSize.x, t.cellH);
                Uniform(panel, grid.cellSize.x, t.cellH, screen);
                // Drops instances whose panel the game has destroyed, so Poll never checks a dead
                // panel.
                All.RemoveAll(x => x.panel == null || x.panel.WasCollected);
                All.Add(t);
                // Showing the first tab also sets the panel height and fills the footer for the
                // first time.
                t.Show(0);
                Plugin.Find($"tabs ({screen}): {string.Join(", ", Enumerable.Range(0, Names.Length).Select(i => Names[i] + " " + t.members[i].Count))}, row height {t.cellH:0}");
                return t;
            }
            catch (Exception e) { Plugin.Find("tabs (" + screen + ") could not be made: " + e.GetType().Name + " " + e.Message); return null; }
        }

        // Every row label on the panel gets the same point size, the largest at which the
        // longest one still fits its column. Wrapping is switched off so the labels keep one line.
        private static void Uniform(RectTransform panel, float rowW, float rowH, string screen)
        {
            try
            {
                // Header objects are left out, so headings keep their own autosized style.
                List<TextMeshProUGUI> rs = new List<TextMeshProUGUI>();
                foreach (TextMeshProUGUI t in panel.GetComponentsInChildren<TextMeshProUGUI>(true))
                    if (t != null && t.gameObject.name == "LabelText" && !string.IsNullOrWhiteSpace(t.text) && t.transform.parent?.name.StartsWith("Header") != true)
                        rs.Add(t);
                // Labels are held to about 38% of the row width, less 10 px.
                float col = rowW * 0.38f - 10f;
                float want = Math.Min(UiText.Max, rowH * 0.55f);
                string worst = "";
                foreach (TextMeshProUGUI t in rs)
                {
                    // Text width grows in step with point size. Measuring once at 20 pt gives the
                    // size that fits: a 400 px label in a 200 px column fits at 20 × 200 / 400 =
                    // 10 pt.
                    t.enableAutoSizing = false; t.fontSize = 20f;
                    float w = t.GetPreferredValues(t.text, 99999f, 99999f).x;
                    if (w > 0 && 20f * col / w < want) { want = 20f * col / w; worst = t.text; }
                }
                // Rounded down so the longest label still fits, and never below 10 pt.
                want = Math.Max(10f, (float)Math.Floor(want));
                foreach (TextMeshProUGUI t in rs)
                {
                    t.enableAutoSizing = false; t.fontSize = want;
                    t.enableWordWrapping = false; t.overflowMode = TextOverflowModes.Overflow;
                }
                // Help lines take the row size, capped at 15 pt.
                int helps = 0;
                // Finds help lines as text whose parent is named HelpText.
                foreach (TextMeshProUGUI t in panel.GetComponentsInChildren<TextMeshProUGUI>(true))
                    if (t != null && t.transform.parent?.name == "HelpText")
                    {
                        t.enableAutoSizing = false;
                        t.fontSize = Math.Min(want, 15f);
                        helps++;
                    }
                Plugin.Find($"[LABELS] ({screen}): {rs.Count} labels at {want:0} pt (longest '{worst}', {col:0} px column), {helps} help lines at {Math.Min(want, 15f):0} pt");
            }
            catch (Exception e) { Plugin.Find("[LABELS] uniform size failed: " + e.Message); }
        }

        /// <summary>
        /// Builds a plain text object under parent. The font and material are copied from like when
        /// it is given, so the added text matches the menu.
        /// </summary>
        private static GameObject Text(Transform parent, string name, string text, TextMeshProUGUI like, bool header)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.AddComponent<RectTransform>();
            TextMeshProUGUI t = g.AddComponent<TextMeshProUGUI>();
            if (like != null) { t.font = like.font; t.fontSharedMaterial = like.fontSharedMaterial; }
            t.text = header ? text.ToUpperInvariant() : text;
            // Headings at ~80% and note lines at ~75% of the largest row text, so the screen reads
            // in levels.
            t.enableAutoSizing = true; t.fontSizeMax = header ? UiText.Max * 0.8f : UiText.Max * 0.75f; t.fontSizeMin = 10f;
            // Headers sit at the bottom of their cell, so a heading stays close to the row it
            // introduces.
            t.alignment = header ? TextAlignmentOptions.BottomLeft : TextAlignmentOptions.Left;
            t.color = header ? new Color(0.95f, 0.45f, 0.5f) : new Color(0.8f, 0.78f, 0.86f);
            t.characterSpacing = header ? 6f : 0f;
            t.raycastTarget = false;
            return g;
        }

        /// <summary>
        /// The cloned template's onClick is replaced with a new event, so no listeners carried over
        /// from the template fire. Only press runs, behind a 0.25 s repeat guard, and its errors
        /// are logged.
        /// </summary>
        private static GameObject Button(GameObject tpl, Transform parent, string name, string text, Action press)
        {
            GameObject g = RowLayout.CloneButton(tpl, parent, name, text);
            ButtonController bc = g.GetComponent<ButtonController>();
            try { if (bc != null) bc.SetInteractable(true); } catch { }
            TextMeshProUGUI lt = g.GetComponentInChildren<TextMeshProUGUI>(true);
            if (lt != null) lt.fontStyle = FontStyles.Normal;
            Button b = bc != null ? bc.button : g.GetComponent<Button>();
            if (b != null)
            {
                b.onClick = new Button.ButtonClickedEvent();
                b.interactable = true;
                // Each button captures its own last, so the repeat guard of one button does not
                // block another.
                float last = -1f;
                b.onClick.AddListener((UnityAction)new Action(() =>
                {
                    // The menu can hand this one click to two routes at once and it ran twice,
                    // stepping the phase forward twice. A repeat inside a quarter of a second of
                    // one that ran is ignored.
                    float now = Time.unscaledTime;
                    if (last >= 0f && now - last < 0.25f) return;
                    last = now;
                    try { press(); } catch (Exception e) { Plugin.Find(name + " failed: " + e.GetType().Name + " " + e.Message); }
                }));
            }
            return g;
        }

        /// <summary>
        /// The Buttons child spans the bar's full width, and each of the six buttons gets slot i of
        /// six. tabTexts keeps the labels so Show can mark the chosen tab.
        /// </summary>
        private GameObject Bar(GameObject tpl, GameObject labelSource)
        {
            GameObject bar = new GameObject("TabBar");
            bar.transform.SetParent(panel, false);
            bar.AddComponent<RectTransform>();
            RectTransform buttons = new GameObject("Buttons").AddComponent<RectTransform>();
            buttons.SetParent(bar.transform, false);
            // The tabs share the whole row width, at the height of a row's label.
            (float barTop, float barH) = RowLayout.VerticalSpan(labelSource, tpl);
            RowLayout.Span(buttons, 0f, 1f, barTop, barH);
            for (int i = 0; i < Names.Length; i++)
            {
                // The copy is needed because every lambda would otherwise capture the same loop
                // variable and show the value left after the loop. That value is six, which Show
                // would clamp to the last tab.
                int k = i;
                GameObject b = Button(tpl, buttons, "Tab" + Names[i], Names[i], () => Show(k));
                RowLayout.Slot(b.GetComponent<RectTransform>(), i, Names.Length, 1);
                tabTexts[i] = b.GetComponentInChildren<TextMeshProUGUI>(true);
            }
            RowLayout.Watch(bar, null);
            return bar;
        }

        /// <summary>
        /// The count text takes the left 65% of the row and the Reset tab button takes 67% to 99%.
        /// footer is set here, and Count needs it set before it writes anything.
        /// </summary>
        private GameObject Footer(GameObject tpl, GameObject labelSource, TextMeshProUGUI like)
        {
            GameObject row = new GameObject("TabFooter");
            row.transform.SetParent(panel, false);
            row.AddComponent<RectTransform>();
            (float top, float height) = RowLayout.VerticalSpan(labelSource, tpl);
            GameObject c = Text(row.transform, "Changed", "", like, false);
            RowLayout.Span(c.GetComponent<RectTransform>(), 0f, 0.65f, top, height);
            footer = c.GetComponent<TextMeshProUGUI>();
            RowLayout.Span(Button(tpl, row.transform, "ResetTab", "Reset tab", ResetTab).GetComponent<RectTransform>(), 0.67f, 0.99f, top, height);
            RowLayout.Watch(row, footer);
            return row;
        }

        // Shows the current tab again.
        internal void Reshow() => Show(tab);

        /// <summary>
        /// The index is clamped, so an index out of range shows the first or last tab. The panel
        /// height is sized to the visible objects plus the bar and footer: 10 visible objects,
        /// cellH 40, spacing 4 and pad 10 give 12 × 40 + 11 × 4 + 20 = 544.
        /// </summary>
        internal void Show(int k)
        {
            tab = Math.Clamp(k, 0, Names.Length - 1);
            int visible = 0;
            for (int i = 0; i < members.Length; i++)
                foreach (GameObject g in members[i])
                    if (g != null && !g.WasCollected)
                    {
                        g.SetActive(i == tab);
                        if (i == tab) visible++;
                    }
            for (int i = 0; i < tabTexts.Length; i++)
            {
                TextMeshProUGUI t = tabTexts[i];
                if (t == null) continue;
                t.color = i == tab ? new Color(1f, 0.55f, 0.55f) : new Color(0.8f, 0.8f, 0.86f);
                t.fontStyle = i == tab ? FontStyles.Bold | FontStyles.Underline : FontStyles.Normal;
            }
            int rows = visible + 2;
            panel.sizeDelta = new Vector2(panel.sizeDelta.x, rows * cellH + (rows - 1) * sp + 2f * pad);
            Count();
        }

        /// <summary>
        /// Counts only the current tab's rows that map to a setting and whose value differs from
        /// its default. The boxed values are compared with object.Equals.
        /// </summary>
        internal void Count()
        {
            if (footer == null || footer.WasCollected) return;
            int changed = 0;
            foreach (GameObject g in members[tab])
            {
                ConfigEntryBase e = g != null ? Entry(Key(g)) : null;
                if (e != null && !Equals(e.BoxedValue, e.DefaultValue)) changed++;
            }
            footer.text = changed == 0 ? $"Everything here is Vanilla" : $"Changed from Vanilla: {changed}";
        }

        /// <summary>
        /// Values are written first, then CityOptions.Sync and ButtonStrip.RefreshAll run, then
        /// Count. This way the recount sees the defaults just restored.
        /// </summary>
        private void ResetTab()
        {
            int done = 0;
            foreach (GameObject g in members[tab])
            {
                ConfigEntryBase e = g != null ? Entry(Key(g)) : null;
                if (e != null && !Equals(e.BoxedValue, e.DefaultValue)) { e.BoxedValue = e.DefaultValue; done++; }
            }
            CityOptions.Sync(screen + ", reset tab " + Names[tab]);
            ButtonStrip.RefreshAll();
            Count();
            Plugin.Find($"Reset tab {Names[tab]} ({screen}): {done} options back to Vanilla");
        }

        /// <summary>
        /// Acts only on the first visible instance in All. Q or the left shoulder steps back and E
        /// or the right shoulder steps forward. If both are pressed in the same frame, forward
        /// wins.
        /// </summary>
        internal static void Poll()
        {
            if (All.Count == 0) return;
            Tabs shown = null;
            foreach (Tabs x in All) if (x.Visible) { shown = x; break; }
            if (shown == null) return;
            try
            {
                int step = 0;
                if (Input.GetKeyDown(KeyCode.JoystickButton4) || Input.GetKeyDown(KeyCode.Q)) step = -1;
                if (Input.GetKeyDown(KeyCode.JoystickButton5) || Input.GetKeyDown(KeyCode.E)) step = 1;
                // Adding Names.Length keeps the value positive so it wraps: from tab 0 a step of
                // −1 gives (0 − 1 + 6) % 6 = 5.
                if (step != 0) shown.Show((shown.tab + step + Names.Length) % Names.Length);
            }
            catch { }
            // The footer is recounted at most twice a second of unscaled time, so changes made on
            // the rows show up without a count every frame.
            if (Time.unscaledTime >= nextCount) { nextCount = Time.unscaledTime + 0.5f; shown.Count(); }
        }
    }
}
