/*
 * Adds a copy of the city editor's Tile Edit row directly below it, with two buttons that cycle
 * one tile's land value and density. Build clones the row, trims it to two buttons, wires the
 * clicks to Step, and then makes room with Place and Grow. It chains keyboard navigation to the
 * copy with Link. OnSelect and Show keep the labels and enabled state matched to the tile in
 * shown; Step and StepTile change that tile, and ReportSaved checks against it when saving. The
 * static fields keep the single row and its parts between these calls.
 */
using System;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Object = UnityEngine.Object;

namespace SoDCityDensity
{
    // A row copied from the city editor's "Tile Edit" row and placed right below it, with two
    // buttons that cycle the selected tile's land value and density.
    internal static class TileEdit
    {
        /// <summary>
        /// Indexed by the tile's density as an integer, 0 to 3. Values outside that range are
        /// clamped before lookup.
        /// </summary>
        internal static readonly string[] DNames = { "Low", "Medium", "High", "Very High" };
        /// <summary>
        /// Indexed by land value, 0 to 4. Step wraps from the last entry back to the first.
        /// </summary>
        internal static readonly string[] LNames = { "Very Low", "Low", "Medium", "High", "Very High" };

        /// <summary>
        /// Unscaled time of the last accepted press; -1 means no earlier press blocks the next one.
        /// </summary>
        private static float lastPress = -1f;

        /// <summary>
        /// The single added row. While it is alive Build adds nothing more, and Report and OnSelect
        /// do nothing without it.
        /// </summary>
        private static GameObject row;
        private static ButtonController lBtn;
        private static ButtonController dBtn;
        private static TextMeshProUGUI lText;
        private static TextMeshProUGUI dText;
        /// <summary>
        /// Tile the row shows and the buttons change; null until a tile is selected.
        /// </summary>
        private static CityTile shown;
        /// <summary>
        /// Makes Report run only once, on the first selection of a live tile.
        /// </summary>
        private static bool reported;

        /// <summary>
        /// An object counts as usable only when the reference is non-null and the Il2Cpp object
        /// behind the wrapper has not been collected.
        /// </summary>
        private static bool Alive(Object o) => o != null && !o.WasCollected;

        internal static void Build(PrototypeDebugPanel panel, Transform col)
        {
            try
            {
                // Returns at once while the row exists, so repeated calls add at most one row.
                if (!Plugin.EditorTileRows.Value || Alive(row)) return;
                // The Tile Edit row is taken to be the parent of the panel's tile edit button, and
                // the box holding the rows is that row's parent.
                var top = panel.tileEditModeButton;
                var tileRow = top != null ? top.transform.parent : null;
                var box = tileRow != null ? tileRow.parent : null;
                if (tileRow == null || box == null)
                {
                    Plugin.Find("City Editor tile row: the Tile Edit row was not found, not added");
                    return;
                }
                Plugin.Find("City Editor tile row: Tile Edit row '" + tileRow.name + "' in " + Chain(box, panel.transform));
                // With EditorBuildingLook on, BuildingLook.Build receives the original Tile Edit
                // row, and no land/density row is made.
                if (Plugin.EditorBuildingLook.Value)
                {
                    BuildingLook.Build(panel, tileRow, box, tileRow.gameObject);
                    return;
                }
                var go = RowLayout.Clone(tileRow.gameObject, box, "TileValuesRow", null);
                var buttons = go.GetComponentsInChildren<ButtonController>(true);
                if (buttons.Length < 2)
                {
                    Object.Destroy(go);
                    Plugin.Find(string.Format("City Editor tile row: the copied row has {0} buttons, not added", buttons.Length));
                    return;
                }
                // Only the first two buttons are kept. The rest are deactivated immediately
                // because Object.Destroy takes effect later in the frame.
                for (int k = 2; k < buttons.Length; k++)
                {
                    buttons[k].gameObject.SetActive(false);
                    Object.Destroy(buttons[k].gameObject);
                }
                // Pulsing copied from the source row is switched off. A failure on one controller
                // is ignored so the others are still cleared.
                foreach (var juice in go.GetComponentsInChildren<JuiceController>(true))
                {
                    try
                    {
                        juice.pulsateActive = false;
                        juice.pulsateOnStart = false;
                        juice.enabled = false;
                    }
                    catch { }
                }
                // Every CanvasGroup in the copy is made opaque and clickable, whatever state the
                // source row was in.
                foreach (var group in go.GetComponentsInChildren<CanvasGroup>(true))
                {
                    group.alpha = 1f;
                    group.interactable = true;
                    group.blocksRaycasts = true;
                }
                go.transform.localScale = Vector3.one;
                lBtn = Setup(buttons[0], "TileLandValueButton", true, out lText);
                dBtn = Setup(buttons[1], "TileDensityButton", false, out dText);
                // Sibling order places the copy right after the Tile Edit row, which is what a
                // layout group on the box follows.
                go.transform.SetSiblingIndex(tileRow.GetSiblingIndex() + 1);
                // row is set before Show and Report, because both need it alive.
                row = go;
                Link(tileRow.GetComponentsInChildren<ButtonController>(true));
                // Added height is the rect height, replaced by a positive preferredHeight, plus
                // the box's vertical spacing. For example, a 40 px row with 4 px spacing adds 44.
                float height = go.GetComponent<RectTransform>().rect.height;
                var element = go.GetComponent<LayoutElement>();
                if (element != null && element.preferredHeight > 0f) height = element.preferredHeight;
                float spacing = box.GetComponent<VerticalLayoutGroup>()?.spacing ?? 0f;
                Place(box, tileRow, go, height + spacing);
                Grow(box, panel.transform, height + spacing);
                Plugin.Find(string.Format("City Editor tile row: {0:0} px added, now ", height + spacing) + Chain(box, panel.transform));
                // Both labels start as "-" and both buttons are disabled until a tile is selected.
                Show(null);
                Report("added");
                // BuildingLook.Build is given the new row, so whatever it adds goes below this
                // one.
                BuildingLook.Build(panel, tileRow, box, go);
            }
            catch (Exception e) { Plugin.Find("City Editor tile row could not be added: " + e.GetType().Name + " " + e.Message); }
        }

        // Without a layout group the rows below are moved down by hand and the new row takes the place under "above".
        internal static void Place(Transform box, Transform above, GameObject go, float add)
        {
            // A layout group on the box positions the children itself, so nothing is moved by
            // hand.
            if (box.GetComponent<LayoutGroup>() != null) return;
            var aboveRect = above.GetComponent<RectTransform>();
            var rect = go.GetComponent<RectTransform>();
            if (aboveRect == null || rect == null) return;
            float y = aboveRect.anchoredPosition.y;
            for (int i = 0; i < box.childCount; i++)
            {
                var child = box.GetChild(i);
                // Pointer compares the underlying native objects, so the new row and "above" are
                // skipped even when reached through different wrappers.
                if (child.Pointer == go.transform.Pointer || child.Pointer == above.Pointer) continue;
                var childRect = child.GetComponent<RectTransform>();
                // Only rows lower than "above" by more than half a unit move. With above at y -100
                // and add 44, a row at -144 moves to -188, and the new row takes -144.
                if (childRect != null && childRect.anchoredPosition.y < y - 0.5f)
                    childRect.anchoredPosition -= new Vector2(0f, add);
            }
            rect.anchoredPosition = aboveRect.anchoredPosition - new Vector2(0f, add);
        }

        /// <summary>
        /// Copies any row src the same way Build does. It returns null, with b0 and b1 both null,
        /// when src has fewer than two buttons. Otherwise the copy follows "after" in sibling order
        /// and position. This method neither grows the parents nor sets click handlers.
        /// </summary>
        internal static GameObject CopyRow(Transform src, Transform box, GameObject after, string name, out ButtonController b0, out ButtonController b1)
        {
            b0 = b1 = null;
            var go = RowLayout.Clone(src.gameObject, box, name, null);
            var buttons = go.GetComponentsInChildren<ButtonController>(true);
            if (buttons.Length < 2)
            {
                Object.Destroy(go);
                Plugin.Find(string.Format("City Editor: copied row has {0} buttons, not added", buttons.Length));
                return null;
            }
            for (int k = 2; k < buttons.Length; k++)
            {
                buttons[k].gameObject.SetActive(false);
                Object.Destroy(buttons[k].gameObject);
            }
            foreach (var juice in go.GetComponentsInChildren<JuiceController>(true))
            {
                try
                {
                    juice.pulsateActive = false;
                    juice.pulsateOnStart = false;
                    juice.enabled = false;
                }
                catch { }
            }
            foreach (var group in go.GetComponentsInChildren<CanvasGroup>(true))
            {
                group.alpha = 1f;
                group.interactable = true;
                group.blocksRaycasts = true;
            }
            go.transform.localScale = Vector3.one;
            go.transform.SetSiblingIndex(after.transform.GetSiblingIndex() + 1);
            Place(box, after.transform, go, RowHeight(go, box));
            b0 = buttons[0];
            b1 = buttons[1];
            return go;
        }

        /// <summary>
        /// Uses the same height rule as Build: a positive preferredHeight replaces the rect height,
        /// and any VerticalLayoutGroup spacing on the box is added.
        /// </summary>
        internal static float RowHeight(GameObject go, Transform box)
        {
            float height = go.GetComponent<RectTransform>().rect.height;
            var element = go.GetComponent<LayoutElement>();
            if (element != null && element.preferredHeight > 0f) height = element.preferredHeight;
            return height + (box.GetComponent<VerticalLayoutGroup>()?.spacing ?? 0f);
        }

        internal static string Where(GameObject go)
        {
            var rect = go.GetComponent<RectTransform>();
            var parent = go.transform.parent;
            int index = go.transform.GetSiblingIndex();
            return string.Format("{0:0},{1:0} size {2:0}x{3:0}, after '{4}'",
                rect.anchoredPosition.x, rect.anchoredPosition.y, rect.rect.width, rect.rect.height,
                index > 0 ? parent.GetChild(index - 1).name : "-");
        }

        // Fixed-height parents up to "stop" (or the first canvas) are made taller by "add", then their layouts rebuilt.
        internal static void Grow(Transform box, Transform stop, float add)
        {
            // Climbs from box and stops before the first object with a Canvas, or after stop. Only
            // rects whose lower and upper y anchors are equal have a fixed height, so only those
            // grow; stretched ones follow their parent.
            for (var t = box; t != null; t = t.parent)
            {
                if (t.GetComponent<Canvas>() != null) break;
                var rect = t.GetComponent<RectTransform>();
                if (rect != null && Mathf.Approximately(rect.anchorMin.y, rect.anchorMax.y))
                    rect.sizeDelta += new Vector2(0f, add);
                if (t.Pointer == stop.Pointer) break;
            }
            try
            {
                // Layouts are rebuilt from box upward, so each parent measures children that are
                // already rebuilt. A failure here keeps the size changes already made.
                for (var t = box; t != null && t.GetComponent<Canvas>() == null; t = t.parent)
                {
                    LayoutRebuilder.ForceRebuildLayoutImmediate(t.GetComponent<RectTransform>());
                    if (t.Pointer == stop.Pointer) break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Log text for each object from "from" up to stop, or up to the root if stop is never met.
        /// Each entry gives the size, vertical anchors and layout group type, joined by " &lt; ".
        /// </summary>
        private static string Chain(Transform from, Transform stop)
        {
            var sb = new StringBuilder();
            for (var t = from; t != null; t = t.parent)
            {
                var rect = t.GetComponent<RectTransform>();
                var layout = t.GetComponent<LayoutGroup>();
                sb.Append(t.name)
                  .Append(rect != null ? string.Format(" {0:0}x{1:0} anchors y {2:0.##}-{3:0.##}", rect.rect.width, rect.rect.height, rect.anchorMin.y, rect.anchorMax.y) : "")
                  .Append(layout != null ? " (" + layout.GetIl2CppType().Name + ")" : "");
                if (t.Pointer == stop.Pointer) break;
                sb.Append(" < ");
            }
            return sb.ToString();
        }

        // The Tile Edit buttons lead down to the new ones, which lead on to where Tile Edit led before.
        private static void Link(ButtonController[] top)
        {
            try
            {
                // Needs both Tile Edit buttons and both new buttons; otherwise navigation stays as
                // it was.
                if (top.Length < 2 || lBtn?.button == null || dBtn?.button == null) return;
                var up0 = top[0].button;
                var up1 = top[1].button;
                if (up0 == null || up1 == null) return;
                // Navigation is a struct, so these copies are edited and then written back to the
                // buttons for the change to apply.
                var nav0 = up0.navigation;
                var nav1 = up1.navigation;
                Plugin.Find(string.Format("City Editor tile row: Tile Edit links {0}, down {1}", nav0.mode, nav0.selectOnDown?.name ?? "-"));
                // When Tile Edit does not use explicit links, the new buttons get automatic
                // navigation and the Tile Edit buttons are left alone.
                if (nav0.mode != Navigation.Mode.Explicit)
                {
                    lBtn.button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
                    dBtn.button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
                    return;
                }
                // Each new button points up to the Tile Edit button above it and down to that
                // button's old target. Density falls back to the left button's target when its own
                // is null, and the two new buttons point at each other sideways.
                lBtn.button.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = up0, selectOnDown = nav0.selectOnDown, selectOnRight = dBtn.button };
                dBtn.button.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = up1, selectOnDown = nav1.selectOnDown ?? nav0.selectOnDown, selectOnLeft = lBtn.button };
                // The Tile Edit down links are redirected only after their old targets were copied
                // above.
                nav0.selectOnDown = lBtn.button;
                up0.navigation = nav0;
                nav1.selectOnDown = dBtn.button;
                up1.navigation = nav1;
            }
            catch (Exception e) { Plugin.Find("City Editor tile row links: " + e.GetType().Name + " " + e.Message); }
        }

        private static ButtonController Setup(ButtonController b, string name, bool land, out TextMeshProUGUI text)
        {
            b.gameObject.name = name;
            b.gameObject.SetActive(true);
            b.transform.localScale = Vector3.one;
            text = RowLayout.ButtonText(b.gameObject, land ? "Land: -" : "Density: -");
            if (b.button != null)
            {
                // A fresh click event drops any listeners on the copied button, so a click only
                // runs Step for this button's kind.
                b.button.onClick = new Button.ButtonClickedEvent();
                b.button.onClick.AddListener((UnityEngine.Events.UnityAction)new Action(() => Step(land)));
                b.button.interactable = true;
                try { b.SetInteractable(true); } catch { }
            }
            return b;
        }

        /// <summary>
        /// Logs the row's position between its siblings, plus the world position and size of the
        /// row and both buttons. Does nothing once the row is gone.
        /// </summary>
        private static void Report(string why)
        {
            if (!Alive(row)) return;
            var parent = row.transform.parent;
            int index = row.transform.GetSiblingIndex();
            string before = index > 0 ? parent.GetChild(index - 1).name : "-";
            string after = index + 1 < parent.childCount ? parent.GetChild(index + 1).name : "-";
            Plugin.Find("City Editor tile row " + why + ": row " + Describe(row.transform) + " between '" + before + "' and '" + after + "'; Land button " + Describe(lBtn) + ", Density button " + Describe(dBtn));
        }

        internal static void Show(CityTile tile)
        {
            shown = tile;
            bool has = tile != null && !tile.WasCollected;
            // The value's integer is clamped into the name table; with no tile the label reads
            // "-".
            if (lText != null && Alive(lText)) lText.text = "Land: " + (has ? LNames[Math.Clamp((int)tile.landValue, 0, LNames.Length - 1)] : "-");
            if (dText != null && Alive(dText)) dText.text = "Density: " + (has ? DNames[Math.Clamp((int)tile.density, 0, DNames.Length - 1)] : "-");
            // Buttons are enabled only while a live tile is shown.
            foreach (var button in new[] { lBtn, dBtn })
            {
                if (button != null && Alive(button) && button.button != null)
                {
                    button.button.interactable = has;
                    try { button.SetInteractable(has); } catch { }
                }
            }
            if (has && !reported) { reported = true; Report("on first selection"); }
        }

        internal static void OnSelect(CityTile tile)
        {
            try { if (Alive(row)) Show(tile); } catch { }
        }

        internal static void StepTile(CityTile t, bool land)
        {
            // The given tile becomes the shown one, so later button clicks also act on it.
            shown = t;
            lastPress = -1f; // a keyboard press is a distinct action and is never swallowed as a double
            Step(land);
        }

        private static void Step(bool land)
        {
            try
            {
                float now = Time.unscaledTime;
                // For example, presses at 10.00 and 10.10 count once, while a press at 10.30
                // counts again.
                if (lastPress >= 0f && now - lastPress < 0.25f) return; // focus moves between buttons fire twice
                lastPress = now;
                // A click acts on whatever tile Show or StepTile last set.
                var t = shown;
                if (t == null || t.WasCollected) return;
                if (land)
                {
                    // The value is clamped into range, then advanced by one with wrap-around. Land
                    // Very High (4) becomes (4+1)%5 = 0, Very Low; an out-of-range 9 is first
                    // clamped to 4.
                    int v = Math.Clamp((int)t.landValue, 0, LNames.Length - 1), next = (v + 1) % LNames.Length;
                    t.SetLandVlaue((BuildingPreset.LandValue)next);
                    // The log ends with the value read back from the tile after it was set.
                    Plugin.Find($"City Editor: tile {t.cityCoord.x},{t.cityCoord.y} land value {LNames[v]} -> {LNames[next]} (now {t.landValue})");
                }
                else
                {
                    // Density wraps the same way over four names: High (2) becomes Very High (3),
                    // and Very High becomes Low (0).
                    int v = Math.Clamp((int)t.density, 0, DNames.Length - 1), next = (v + 1) % DNames.Length;
                    t.SetDensity((BuildingPreset.Density)next);
                    Plugin.Find($"City Editor: tile {t.cityCoord.x},{t.cityCoord.y} density {DNames[v]} -> {DNames[next]} (now {t.density})");
                }
                Show(t);
            }
            catch (Exception e) { Plugin.Find("Tile value could not be set: " + e.GetType().Name + " " + e.Message); }
        }

        // Logged when the tile shown in the row is written to the save.
        internal static void ReportSaved(CityTile t, CitySaveData.CityTileCitySave data)
        {
            // Logs only when the saved tile is the one currently shown, compared by native
            // Pointer, and save data is present.
            if (shown == null || shown.WasCollected || t.Pointer != shown.Pointer || data == null) return;
            Plugin.Find($"City Editor: tile {t.cityCoord.x},{t.cityCoord.y} saved with land value {data.landValue}, density {data.density}");
        }

        /// <summary>
        /// Log text with the component's world position and rect size, or "?" when there is no
        /// component or RectTransform.
        /// </summary>
        internal static string Describe(Component c)
        {
            var rect = c != null ? c.GetComponent<RectTransform>() : null;
            if (rect == null) return "?";
            return string.Format("pos {0:0},{1:0} size {2:0}x{3:0}", rect.position.x, rect.position.y, rect.rect.width, rect.rect.height);
        }
    }
}
