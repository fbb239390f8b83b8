/*
 * Builds extra rows on the new-city menu by cloning an existing game row and its switch buttons,
 * then rewires the cloned buttons to call this mod's handlers instead of the game's setting. Each
 * row that must show state adds a repaint action to a shared list, and after any press Lights runs
 * every action, so highlights and labels follow the config values. Presses change Plugin config
 * entries, push them to the game through CityOptions.Sync and ask Picker to refresh; Poll then
 * rewrites the summary text. Build must run once the menu's rows exist, because it finds the size,
 * population and City Editor rows by name or label.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SoDCityDensity
{
    internal static class MainScreen
    {
        /// <summary>
        /// The order matters: the preset row passes these as button labels, so a button's index is
        /// also its index here, and Apply and the lit test read the name back by that index.
        /// Plugin.Preset is compared with these strings, so a stored value that matches no name
        /// lights no button.
        /// </summary>
        internal static readonly string[] Presets = { "Vanilla", "Sparse", "Dense Core", "Towers", "Harbour", "My preset" };
        /// <summary>
        /// Unscaled time before which Poll skips its work unless forced; each run moves it 0.5 s
        /// ahead.
        /// </summary>
        private static float nextPoll;

        // The copied row keeps the game's on/off switch: on clears Skip Character Creator, off sets it.
        private static GameObject CreatorRow(GameObject src, Transform parent, int index)
        {
            try
            {
                GameObject row = RowLayout.Clone(src, parent, "EnableCreatorRow", "Enable Character Creator");
                var tc = row.GetComponent<ToggleController>();
                // Without both game buttons there is nothing to rewire, so no row is returned.
                if (tc == null || tc.onButton == null || tc.offButton == null)
                {
                    Plugin.Find("Enable Character Creator row: the copied row has no game switch");
                    return null;
                }
                // With an empty prefs ID and the controller disabled on the next line, the switch
                // only displays; its state is set from CreatorSkip by refreshCreatorRow.
                tc.playerPrefsID = "";
                tc.enabled = false;                       // stop it writing the game's own setting
                // k 0 wires the On button and k 1 the Off button; kk copies k so each listener
                // keeps its own index rather than the loop's final value.
                for (int k = 0; k < 2; k++)
                {
                    int kk = k;
                    ButtonController b = k == 0 ? tc.onButton : tc.offButton;
                    Button button = b.button ?? b.GetComponent<Button>();
                    if (button == null) continue;
                    // A fresh click event drops every listener the clone carried over, including
                    // the game's own handler.
                    button.onClick = new Button.ButtonClickedEvent();
                    button.interactable = true;
                    // Per-button time of the last accepted click, starting at -1 so the first
                    // click always passes; a click within 0.25 s of the last accepted one is
                    // ignored, so clicks at 3.00 and 3.10 s run once.
                    float last = -1f;
                    button.onClick.AddListener(() =>
                    {
                        float now = Time.unscaledTime;
                        if (last >= 0f && now - last < 0.25f) return;
                        last = now;
                        // On (kk 0) clears the skip flag and Off (kk 1) sets it, so the switch
                        // reads as the inverse of Skip Character Creator.
                        CreatorSkip.Set(kk == 1);
                        // A sync failure is ignored so the switch still repaints and the log line
                        // is still written.
                        try { CityOptions.Sync("character creator"); } catch { }
                        refreshCreatorRow();
                        Plugin.Find("Character Creator " + (kk == 0 ? "on" : "off")
                            + " (Skip Character Creator " + (kk == 1 ? "on" : "off") + "), switch shows "
                            + (tc.isOn ? "On" : "Off"));
                    });
                }
                void refreshCreatorRow()
                {
                    try
                    {
                        // Shows On when skipping is off, without firing the switch's own events,
                        // then redraws its buttons.
                        tc.SetIsOnWithoutNotify(!CreatorSkip.Value);
                        tc.ButtonsVisualUpdate();
                    }
                    catch { }
                }
                // Registered so every Lights call repaints this switch from the current flag, not
                // only presses on this row.
                lights.Add(refreshCreatorRow);
                refreshCreatorRow();

                // Clamped to the last valid sibling position, so an index past the end puts the
                // row at the bottom.
                row.transform.SetSiblingIndex(Math.Min(index, parent.childCount - 1));
                RowLayout.FitLabel(row);
                return row;
            }
            catch (Exception ex) { Plugin.Find("Enable Character Creator row could not be added: " + ex.GetType().Name + " " + ex.Message); return null; }
        }

        /// <summary>
        /// Clones tpl into a row titled title with one button per label; each button calls press
        /// with its index, and on every Lights call it is painted lit or unlit by lit(index).
        /// Buttons sit side by side in a holder from the horizontal fraction from to 0.99, or, with
        /// samePlace and exactly two labels, exactly where the row's own On and Off buttons were.
        /// Logs and returns null if building throws.
        /// </summary>
        internal static GameObject ActionRow(GameObject tpl, Transform parent, string name, string title, string[] labels, Action<int> press,
            Func<int, bool> lit, int index, float from = 0.42f, bool samePlace = false)
        {
            try
            {
                GameObject row = RowLayout.Clone(tpl, parent, name, title);
                var tc = row.GetComponent<ToggleController>();
                GameObject src = tc?.offButton?.gameObject;
                // samePlace is dropped unless the row has an On button and there are exactly two
                // labels, since only two stock slots exist to take over.
                samePlace = samePlace && tc?.onButton != null && labels.Length == 2;
                // Stop the copied switch writing the game's own setting.
                if (tc != null) { tc.playerPrefsID = ""; tc.enabled = false; }
                // Background colours for lit and unlit buttons; until haveCols is true the
                // backgrounds keep their cloned colour.
                var onCol = Color.white; var offCol = Color.white; bool haveCols = false;
                try
                {
                    var onImg = tc?.onButton?.GetComponent<Image>();
                    var offImg = tc?.offButton?.GetComponent<Image>();
                    if (samePlace && onImg != null && offImg != null)
                    {
                        onCol = onImg.color; offCol = offImg.color; haveCols = true;
                    }
                }
                catch { }
                // The template row's switch, used for its colours when the buttons take the switch's place.
                ToggleController srcTc = samePlace ? tpl.GetComponent<ToggleController>() : null;
                var bgs = new List<Image>();
                // Without an Off button to clone from, the row comes back titled but with no
                // buttons and no repaint action.
                if (src == null) return row;                 // no game row to copy from

                RectTransform holder;
                if (samePlace)
                {
                    holder = null;
                }
                else
                {
                    // The holder ignores the row's layout so the layout group leaves its anchors
                    // alone; with from at 0.42 the buttons cover the right 57% of the row's width,
                    // at the vertical extent VerticalSpan measures.
                    holder = new GameObject("Buttons").AddComponent<RectTransform>();
                    holder.SetParent(row.transform, false);
                    holder.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                    var (fromY, toY) = RowLayout.VerticalSpan(row, src);
                    RowLayout.Span(holder, from, 0.99f, fromY, toY);
                }
                var texts = new TextMeshProUGUI[labels.Length];
                for (int k = 0; k < labels.Length; k++)
                {
                    int kk = k;
                    // With samePlace, button 0 takes the On button's place and button 1 the Off
                    // button's; without it, every button goes in the holder.
                    ButtonController stockButton = samePlace ? (k == 0 ? tc.onButton : k == 1 ? tc.offButton : null) : null;
                    Transform slot = stockButton != null ? stockButton.transform.parent : holder;
                    GameObject btn = RowLayout.CloneButton(src, slot, "Act" + k, labels[k]);
                    RectTransform r = btn.GetComponent<RectTransform>();
                    if (stockButton != null)
                    {
                        (btn.GetComponent<LayoutElement>() ?? btn.AddComponent<LayoutElement>()).ignoreLayout = true;
                        // The copy ignores layout and takes the stock button's rect, so it
                        // overlays the hidden original exactly.
                        RowLayout.CopyRect(stockButton.GetComponent<RectTransform>(), r);
                    }
                    else RowLayout.Slot(r, k, labels.Length, 1);
                    var button = btn.GetComponent<ButtonController>();
                    // A failure here is ignored; the button is still wired below.
                    try { if (button != null) { button.useAutomaticText = false; button.SetInteractable(true); } } catch { }
                    // bgs and texts get an entry for every button, even one with no Button to
                    // wire, so paintButtons can index both by k.
                    bgs.Add(btn.GetComponent<Image>());
                    texts[k] = btn.GetComponentInChildren<TextMeshProUGUI>(true);
                    var b = button != null ? button.button : btn.GetComponent<Button>();
                    if (b == null) continue;
                    b.onClick = new Button.ButtonClickedEvent();
                    b.interactable = true;
                    float last = -1f;
                    b.onClick.AddListener(() =>
                    {
                        float now = Time.unscaledTime;
                        if (last >= 0f && now - last < 0.25f) return;
                        last = now;
                        // Lights runs after every press so all rows, not just this one, show the
                        // new state; an exception from press skips Lights and is logged under the
                        // row name.
                        try { press(kk); Lights(); }
                        catch (Exception ex) { Plugin.Find(name + " press failed: " + ex.GetType().Name + " " + ex.Message); }
                    });
                }
                // The new buttons replace the stock switch.
                if (tc?.onButton != null) tc.onButton.gameObject.SetActive(false);
                if (tc?.offButton != null) tc.offButton.gameObject.SetActive(false);

                void paintButtons()
                {
                    try
                    {
                        // Colours are read again on each repaint from the template row's live
                        // switch, so changes to it carry over; WasCollected skips a switch whose
                        // native object is gone.
                        if (srcTc != null && !srcTc.WasCollected && srcTc.onButton != null && srcTc.offButton != null)
                        {
                            Color a = srcTc.onButton.GetComponent<Image>().color;
                            Color b = srcTc.offButton.GetComponent<Image>().color;
                            // Decide which is the red by its red-blue difference, so the blue/red meaning survives any theme.
                            if (a != b)
                            {
                                // Example: a = (0.8, 0.2, 0.3) gives 0.5 and b = (0.2, 0.3, 0.8)
                                // gives -0.6, so a becomes the lit colour and b the unlit one.
                                bool aRed = (a.r - a.b) > (b.r - b.b);
                                onCol = aRed ? a : b;
                                offCol = aRed ? b : a;
                                haveCols = true;
                            }
                            // Both buttons show the same colour, leaving no red to copy.
                            // Keep the last pair found if there was one.
                            else if (!haveCols || onCol == offCol)
                            {
                                // The unlit colour follows the switch and the lit one takes a
                                // fixed colour, so lit and unlit buttons still differ.
                                offCol = b;
                                onCol = new Color(0.55f, 0.10f, 0.20f, 1f);
                                haveCols = true;
                            }
                        }
                    }
                    catch { }
                    for (int k = 0; k < texts.Length; k++)
                    {
                        // Lit buttons get bold underlined text and the lit background, others
                        // plain text and the unlit background; backgrounds change only once
                        // haveCols is true.
                        bool on = lit(k);
                        var t = texts[k];
                        if (t != null && !t.WasCollected)
                        {
                            t.color = on ? new Color(1f, 0.55f, 0.55f) : new Color(0.85f, 0.85f, 0.9f);
                            t.fontStyle = on ? FontStyles.Bold | FontStyles.Underline : FontStyles.Normal;
                        }
                        if (haveCols && k < bgs.Count && bgs[k] != null && !bgs[k].WasCollected)
                            bgs[k].color = on ? onCol : offCol;
                    }
                }
                lights.Add(paintButtons);
                paintButtons();

                row.transform.SetSiblingIndex(Math.Min(index, parent.childCount - 1));
                RowLayout.FitLabel(row);
                return row;
            }
            catch (Exception ex)
            {
                Plugin.Find(name + " row could not be added: " + ex.GetType().Name + " " + ex.Message);
                return null;
            }
        }

        private static readonly List<Action> lights = new List<Action>();
        internal static void Lights()
        {
            // Each action's exception is swallowed, so one failing row doesn't stop the rest from
            // repainting.
            foreach (var f in lights) { try { f(); } catch { } }
            ButtonStrip.RefreshAll();
        }

        // Adds a strip of small buttons over part of an existing row.
        private static void Buttons(GameObject row, GameObject rowTpl, GameObject btnTpl, string[] labels, float x0, float x1, Action<int> press)
        {
            // The holder spans x0 to x1 of the row's width, takes its vertical extent from the
            // template row and button, and ignores the row's layout so the game's layout doesn't
            // move it.
            var holder = new GameObject("StepButtons");
            holder.transform.SetParent(row.transform, false);
            var span = holder.AddComponent<RectTransform>();
            var (fromY, toY) = RowLayout.VerticalSpan(rowTpl, btnTpl);
            RowLayout.Span(span, x0, x1, fromY, toY);
            holder.AddComponent<LayoutElement>().ignoreLayout = true;
            RowLayout.Watch(row, null);
            for (int k = 0; k < labels.Length; k++)
            {
                int kk = k;
                var btn = RowLayout.CloneButton(btnTpl, holder.transform, "Step" + k, labels[k]);
                RowLayout.Slot(btn.GetComponent<RectTransform>(), k, labels.Length, 1);
                var button = btn.GetComponent<ButtonController>();
                try { if (button != null) { button.useAutomaticText = false; button.SetInteractable(true); } } catch { }
                var t = btn.GetComponentInChildren<TextMeshProUGUI>(true);
                // These step buttons never light, so they get the unlit text look once and no
                // repaint action.
                if (t != null) { t.color = new Color(0.85f, 0.85f, 0.9f); t.fontStyle = FontStyles.Normal; }
                var b = button != null ? button.button : btn.GetComponent<Button>();
                if (b == null) continue;
                b.onClick = new Button.ButtonClickedEvent();
                b.interactable = true;
                float last = -1f;
                b.onClick.AddListener(() =>
                {
                    float now = Time.unscaledTime;
                    // A press runs Poll(true) so the summary updates at once; unlike ActionRow it
                    // does not call Lights.
                    if (last >= 0f && now - last < 0.2f) return;
                    last = now;
                    try { press(kk); Poll(true); }
                    catch (Exception ex) { Plugin.Find(row.name + " button failed: " + ex.GetType().Name + " " + ex.Message); }
                });
            }
        }

        /// <summary>
        /// Adds the extra rows under parent, using tpl, a game row with a switch, as the clone
        /// source. Returns how many rows ActionRow and CreatorRow added; the step and Fit to safe
        /// buttons are not counted.
        /// </summary>
        internal static int Build(GameObject tpl, Transform parent)
        {
            int made = 0;
            // The preset buttons go at the top.
            if (ActionRow(tpl, parent, "PresetsRow", "", Presets, Apply, k => Plugin.Preset.Value == Presets[k], 0, 0.01f) != null) made++;
            // The template's Off button is the source for every small button; without it only the
            // preset row is built.
            var btnTpl = tpl.GetComponent<ToggleController>()?.offButton?.gameObject;
            if (btnTpl == null) return made;
            // City size row: the game has a dropdown per axis; add - and + beside each.
            var wDrop = parent.Find("CityWidthDropdown");
            var hDrop = parent.Find("CityHeightDropdown");
            // - passes -1 and + passes +1 on the width axis; the height row does the same on the
            // second argument.
            if (wDrop != null) Buttons(wDrop.gameObject, tpl, btnTpl, new[] { "-", "+" }, 0.78f, 0.99f, k => { Picker.Nudge(k == 0 ? -1 : 1, 0); });
            if (hDrop != null) Buttons(hDrop.gameObject, tpl, btnTpl, new[] { "-", "+" }, 0.78f, 0.99f, k => { Picker.Nudge(0, k == 0 ? -1 : 1); });
            // The row after the height dropdown gets a Fit to safe button, with its label moved aside to make room.
            var lastRow = hDrop != null && hDrop.GetSiblingIndex() + 1 < parent.childCount
                ? parent.GetChild(hDrop.GetSiblingIndex() + 1) : null;
            if (lastRow != null)
            {
                // Fit to safe fills the left part of that row, from 0.01 to 0.20 of its width.
                Buttons(lastRow.gameObject, tpl, btnTpl, new[] { "Fit to safe" }, 0.01f, 0.20f, _ => Picker.FitSafe());
                var sizeLabel = lastRow.Find("LabelText")?.GetComponent<RectTransform>();
                // The label's left anchor moves to 0.21, just past the button's right edge, plus 6
                // px so the text doesn't touch it.
                if (sizeLabel != null) { sizeLabel.anchorMin = new Vector2(0.21f, sizeLabel.anchorMin.y); sizeLabel.offsetMin = new Vector2(6f, sizeLabel.offsetMin.y); }
            }
            // Enable Character Creator goes directly after the City Editor row.
            if (CreatorSkip.Entry() != null && parent.Find("EnableCreatorRow") == null)
            {
                // at becomes the index just after the first row whose label contains City Editor;
                // that row is also the clone source, so the new switch matches its look.
                int at = -1;
                for (int i = 0; i < parent.childCount; i++)
                {
                    var l = parent.GetChild(i).Find("LabelText")?.GetComponent<TextMeshProUGUI>();
                    if (l != null && l.text != null && l.text.Contains("City Editor")) { at = i + 1; break; }
                }
                if (at < 0) Plugin.Find("Enable Character Creator row: Enable City Editor row not found");
                else if (CreatorRow(parent.GetChild(at - 1).gameObject, parent, at) != null) made++;
            }
            // The exact people row goes after the game's population row, found by name or else by its label.
            var pop = parent.Find("PopulationDropdown") ?? FindByLabel(parent, "Population");
            // The name check keeps a second Build from adding the row twice.
            if (pop != null && parent.Find("TargetPeopleRow") == null)
            {
                // Only Off can light, and only when no exact target is set; the step buttons act
                // at once and never stay lit.
                var row = ActionRow(tpl, parent, "TargetPeopleRow", "Exact people", new[] { "Off", "-500", "-100", "+100", "+500" }, TargetStep,
                    i => i == 0 ? Plugin.TargetPeople.Value <= 0 : false, pop.GetSiblingIndex() + 1);
                if (row != null)
                {
                    made++;
                    // The row's own label is kept so TargetText can rewrite it with the current
                    // estimate on every Lights call.
                    targetLabel = row.transform.Find("LabelText")?.GetComponent<TextMeshProUGUI>();
                    lights.Add(TargetText);
                    TargetText();
                }
            }
            Poll(true);                // shows the summary straight away
            return made;
        }

        // Finds a row by its label text.
        private static Transform FindByLabel(Transform parent, string text)
        {
            // Returns the first row whose trimmed label equals text; a label that only contains it
            // does not count.
            for (int i = 0; i < parent.childCount; i++)
            {
                var l = parent.GetChild(i).Find("LabelText")?.GetComponent<TextMeshProUGUI>();
                if (l != null && l.text != null && l.text.Trim() == text) return parent.GetChild(i);
            }
            return null;
        }

        private static bool inTarget;
        private static void TargetStep(int i)
        {
            // Steps are measured from the estimate at normal density for the current tiles, not
            // from the previous target, so pressing +100 twice gives the same value.
            int tiles = Population.Tiles();
            int minimum = Picker.Estimate(tiles, 0.05f);
            int exactNormal = Picker.Estimate(tiles, 1f);
            int[] delta = { 0, -500, -100, 100, 500 };
            if (i == 0) Plugin.TargetPeople.Value = 0;
            else
            {
                // Clamped from below to the larger of 100 and the 5% estimate. Example: normal
                // 2,000 with +500 gives 2,500; normal 300 with -500 gives -200, raised to 100, or
                // to the minimum if that is higher.
                int next = Math.Max(exactNormal + delta[i], Math.Max(100, minimum));
                Plugin.TargetPeople.Value = next;
                // The population level becomes the one LevelFor picks for the target, and both are
                // then pushed to the game.
                Plugin.PopulationLevel.Value = Population.LevelFor(next);
                try { CityOptions.Sync("exact people"); } catch { }
            }
            // Runs for Off too, so the log and the label show the cleared target.
            PeopleChanged(i == 0 ? "Exact people off" : "Exact people step " + delta[i]);
            Picker.Refresh();
        }

        /// <summary>
        /// Logs the current estimate and settings with the reason given, then rewrites the Exact
        /// people label; any exception is swallowed so callers never fail here.
        /// </summary>
        internal static void PeopleChanged(string why)
        {
            try
            {
                int tiles = Population.Tiles();
                Plugin.Find($"[PEOPLE] {why}: {Picker.Estimate(tiles, null):0} people at {Population.Factor() * 100f:0}% (Exact people {(Plugin.TargetPeople.Value > 0 ? Plugin.TargetPeople.Value.ToString() : "off")}, Population {Plugin.PopulationLevel.Value}), {tiles} tiles, no upper cap");
                TargetText();
            }
            catch { }
        }

        private static TextMeshProUGUI targetLabel;
        private static void TargetText()
        {
            // Does nothing before the target row is built or once its label is gone.
            if (targetLabel == null || targetLabel.WasCollected) return;
            int people = Picker.Estimate(Population.Tiles(), null);
            // Example: 12345 people at factor 0.8 reads Exact people 12,345 (about 80% of normal)
            // in a culture that groups digits with commas.
            targetLabel.text = $"Exact people {people:#,0} (about {Population.Factor() * 100f:0}% of normal)";
        }

        // A preset sets whatever it owns and leaves everything else alone. The city size is part of it when the preset owns one.
        private static void Apply(int i)
        {
            // i is the preset row's button index, which matches Presets.
            string n = Presets[i];
            if (n == "My preset")
            {
                // Pressed while selected, or with nothing saved, it saves the current settings; otherwise it applies the saved ones.
                if (Plugin.Preset.Value == n || Plugin.MyPreset.Value.Length == 0)
                {
                    // Saving stores the snapshot and marks My preset selected; no setting changes,
                    // so nothing is synced.
                    Plugin.MyPreset.Value = Snapshot();
                    Plugin.Preset.Value = n;
                    Plugin.Find("My preset saved: " + Plugin.MyPreset.Value);
                    return;
                }
                // Restore applies the saved values through Set, then Done pushes them to the game
                // and repaints.
                Restore(Plugin.MyPreset.Value);
                Plugin.Preset.Value = n;
                Plugin.Find("My preset applied: " + Plugin.MyPreset.Value);
                Done();
                return;
            }
            switch (n)
            {
                // The arguments are width, height, density shift, land shift, population level,
                // height gradient, rich centre and landmark mode; Vanilla's width of 0 keeps the
                // current city size.
                case "Vanilla":    Set(0, 0, 0, 0, "100%", false, false, "Game"); break;
                case "Sparse":     Set(8, 8, -1, 0, "75%", false, false, "Spread"); break;
                case "Dense Core": Set(10, 10, +1, 0, "125%", true, true, "Centre"); break;
                case "Towers":     Set(8, 8, +2, +1, "150%", true, false, "Centre"); break;
                case "Harbour":    Set(10, 8, 0, -1, "100%", false, false, "Random"); break;
            }
            Plugin.Preset.Value = n;
            Plugin.Find("preset " + n + " applied");
            Done();
        }

        // A width of 0 leaves the city size alone.
        private static void Set(int w, int h, int shift, int land, string pop, bool hg, bool rc, string lm)
        {
            // h is only used when w is above 0, so a snapshot with width 0 or an unreadable width
            // restores every setting but the size.
            if (w > 0) Picker.SetSize(w, h);
            Plugin.Shift.Value = shift;
            Plugin.LandShift.Value = land;
            Plugin.PopulationLevel.Value = pop;
            Plugin.HeightGradient.Value = hg;
            Plugin.RichCentre.Value = rc;
            Plugin.LandmarkMode.Value = lm;
        }

        /// <summary>
        /// Eight fields joined by semicolons in Set's argument order, such as
        /// 10;8;1;0;125%;True;False;Centre; booleans print as True or False, which Restore compares
        /// against.
        /// </summary>
        private static string Snapshot()
        {
            var (w, h) = Picker.MenuSize();
            return string.Join(";", new object[] { w, h, Plugin.Shift.Value, Plugin.LandShift.Value, Plugin.PopulationLevel.Value, Plugin.HeightGradient.Value, Plugin.RichCentre.Value, Plugin.LandmarkMode.Value });
        }

        private static void Restore(string s)
        {
            var p = s.Split(';');
            // A string with fewer than eight parts is ignored and leaves every setting as it was;
            // a number that won't parse becomes 0.
            if (p.Length < 8) return;
            int.TryParse(p[0], out int w);
            int.TryParse(p[1], out int h);
            int.TryParse(p[2], out int shift);
            int.TryParse(p[3], out int land);
            Set(w, h, shift, land, p[4], p[5] == "True", p[6] == "True", p[7]);
        }

        private static void Done()
        {
            // Syncs the game's options, refreshes the picker, repaints the rows, then updates the
            // summary; a sync failure doesn't stop the rest.
            try { CityOptions.Sync("preset"); } catch { }
            Picker.Refresh();
            Lights();
            Poll(true);
        }

        // A short list of the settings that differ from their defaults, for the Mod Menu row.
        internal static string Summary()
        {
            // Entries are added in a fixed order and only when a setting differs from its default,
            // so the first three shown always follow that order.
            var parts = new List<string>();
            if (Plugin.Shift.Value != 0) parts.Add($"Density {(Plugin.Shift.Value > 0 ? "+" : "")}{Plugin.Shift.Value}");
            if (Plugin.LandShift.Value != 0) parts.Add($"Land {(Plugin.LandShift.Value > 0 ? "+" : "")}{Plugin.LandShift.Value}");
            if (Plugin.LandmarkMode.Value != "Game") parts.Add("Landmarks " + Plugin.LandmarkMode.Value);
            // def is the entry's default; an entry that is on by default is listed as its name
            // plus off once turned off.
            void on(ConfigEntry<bool> e, string n, bool def = false) { if (e.Value != def) parts.Add(def ? n + " off" : n); }
            on(Plugin.HeightGradient, "Height Gradient");
            on(Plugin.RichCentre, "Rich Centre");
            on(Plugin.CentralPlaza, "Plaza");
            on(Plugin.VariedNeighbours, "Varied");
            on(Plugin.FaceCentre, "Face Centre");
            on(Plugin.RandomBuildings, "Random Buildings");
            on(Plugin.Echelons, "Echelons", true);  // on by default, so off is the change
            if (Plugin.EchelonStart.Value != 0) parts.Add($"Echelon Start {(Plugin.EchelonStart.Value > 0 ? "+" : "")}{Plugin.EchelonStart.Value}");
            // Both Normal and 0 count as no change for basements.
            if (Plugin.BasementExtra.Value != "Normal" && Plugin.BasementExtra.Value != "0") parts.Add("Basements " + Plugin.BasementExtra.Value);
            if (Plugin.CleanLevel.Value != "Normal") parts.Add(Plugin.CleanLevel.Value);
            // Empty when nothing differs; with more than three parts it shows the first three and
            // a count, so five parts read as A, B, C +2 more.
            return parts.Count == 0 ? "" : parts.Count > 3 ? string.Join(", ", parts.GetRange(0, 3)) + $" +{parts.Count - 3} more" : string.Join(", ", parts);
        }

        /// <summary>
        /// Runs at most once per 0.5 s of unscaled time unless now is true; presses pass true so
        /// the summary follows at once.
        /// </summary>
        internal static void Poll(bool now = false)
        {
            if (!now && Time.unscaledTime < nextPoll) return;
            nextPoll = Time.unscaledTime + 0.5f;
            // Any failure to set the summary is ignored.
            try { OptionsPage.Menu.SetSummary(Summary()); } catch { }
        }
    }
}
