/*
 * Builds the help notes that sit beside menu setting rows and the "Help: On/Off" and Close buttons
 * on menu panels. Add creates a note for a row and registers it. Panel registers a panel with its
 * starting width and adds the buttons. Toggle flips Plugin.ShowHelp. Apply then shows or hides
 * every registered note, widens or restores every registered panel and relabels every help button.
 * The three lists are pruned of destroyed objects on each Apply, so menus that are rebuilt or
 * closed leave no stale entries behind.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SoDCityDensity
{
    // Help notes beside menu settings, shown while help is switched on. A new setting only needs
    // an entry in the table below, keyed by its row's name - no code needed.
    internal static class Help
    {
        /// <summary>
        /// Width of the space a note takes beside a panel. A note is drawn Width - 34 wide, and a
        /// panel grows by Width + 12 while help is on.
        /// </summary>
        internal const float Width = 400f;

        /// <summary>
        /// Unity's overloaded null check catches destroyed objects. WasCollected also catches
        /// Il2CppInterop wrappers whose il2cpp object is already gone, which the null check alone
        /// can miss.
        /// </summary>
        private static bool Alive(UnityEngine.Object o)
        {
            return o != null && !o.WasCollected;
        }

        /// <summary>
        /// With no text given, the note comes from Texts, looked up by the row's name with every
        /// "Editor" removed, so a row named "AlleysToggleEditor" finds "AlleysToggle". Rows with no
        /// entry get no note. Text passed in is used as is and skips the table.
        /// </summary>
        internal static void Add(GameObject row, string text = null, float width = Width)
        {
            try
            {
                if (text == null && !Texts.TryGetValue(row.name.Replace("Editor", ""), out text)) return;
                if (text == null) return;
                // The note borrows this label's font and material so it matches the menu. Inactive
                // children count too, in case the row is still hidden.
                var label = row.transform.Find("LabelText")?.GetComponent<TextMeshProUGUI>()
                    ?? row.GetComponentInChildren<TextMeshProUGUI>(true);
                var holder = new GameObject("HelpText");
                holder.transform.SetParent(row.transform, false);
                var holderRect = holder.AddComponent<RectTransform>();
                // Anchored to the row's right edge with a left pivot, so the note starts 10 units
                // past the row. With the default width it is 366 wide, which fits inside the 412
                // the panel gains while help is on.
                holderRect.anchorMin = new Vector2(1f, 0f);
                holderRect.anchorMax = new Vector2(1f, 1f);
                holderRect.pivot = new Vector2(0f, 0.5f);
                holderRect.anchoredPosition = new Vector2(10f, 0f);
                // Anchors span the row's full height, so the 12 added here makes the note 12
                // taller than its row, 6 above and 6 below.
                holderRect.sizeDelta = new Vector2(width - 34f, 12f);
                // Without ignoreLayout, a layout group on the row would pull the note into the
                // row's own layout.
                holder.AddComponent<LayoutElement>().ignoreLayout = true;
                var box = holder.AddComponent<Image>();
                box.color = new Color(0.05f, 0.04f, 0.09f, 0.85f);
                // The background also lies over the row, so it must not catch clicks either.
                box.raycastTarget = false;

                var textObject = new GameObject("Text");
                textObject.transform.SetParent(holder.transform, false);
                var textRect = textObject.AddComponent<RectTransform>();
                textRect.anchorMin = Vector2.zero;
                textRect.anchorMax = Vector2.one;
                // Insets the text 8 units from the sides and 2 from the top and bottom of the box.
                textRect.offsetMin = new Vector2(8f, 2f);
                textRect.offsetMax = new Vector2(-8f, -2f);
                var tmp = textObject.AddComponent<TextMeshProUGUI>();
                if (label != null)
                {
                    tmp.font = label.font;
                    tmp.fontSharedMaterial = label.fontSharedMaterial;
                }
                tmp.text = text;
                // Long notes shrink down to size 10. Below that, Overflow lets the text run past
                // the box rather than be cut off.
                tmp.enableAutoSizing = true;
                tmp.fontSizeMax = Math.Min(UiText.Max, 17f);
                tmp.fontSizeMin = 10f;
                tmp.enableWordWrapping = true;
                tmp.overflowMode = TextOverflowModes.Overflow;
                tmp.alignment = TextAlignmentOptions.Left;
                tmp.color = new Color(0.85f, 0.82f, 0.9f);
                // It is drawn on top of the row, so clicks must pass through it to the toggle.
                tmp.raycastTarget = false;
                // Starts out matching the current help setting, so notes made while help is off
                // stay hidden until Apply shows them.
                holder.SetActive(Plugin.ShowHelp.Value);
                lines.Add(holder);
            }
            catch (Exception e) { Plugin.Find("help line for " + row.name + " could not be added: " + e.GetType().Name + " " + e.Message); }
        }

        /// <summary>
        /// Row name, with "Editor" removed, mapped to its note. Only Add looks entries up here.
        /// </summary>
        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>
        {
            { "SkipCreatorToggle", "Start a new game without going through the character creator." },
            { "FloodedBasementsToggle", "The lowest basements stand under water." },
            { "AlleysToggle", "Some streets become narrow alleys that end in a dead end." },
            { "EchelonFloorsToggle", "On: the tallest towers get their Echelon floors as in the game (luxury floors behind a laser screen). Off: built as ordinary floors." },
            { "HomelessDropdown", "How many homeless people live on the streets, compared with the game." },
            { "EchelonStartDropdown", "+ starts Echelon floors higher up the tower, - lower down." },
            { "CleanlinessDropdown", "How clean or dirty homes and businesses are across the city." },
            { "CleanRichStreetsToggle", "No litter or rubbish bags on the streets of wealthy areas." },
            { "WealthByAreaToggle", "Homes and shops are as rich or poor as the area they stand in." },
            { "LandmarksDropdown", "Where the important buildings go: as the game does, in the middle, spread out, or anywhere." },
            { "RandomBuildingsToggle", "Mixes up which buildings go where, so every city looks different." },
            { "ExtraCityHallsToggle", "Bigger cities get more than one city hall." },
            { "HeightGradientToggle", "Tall buildings in the middle, lower ones towards the edge." },
            { "RichCentreToggle", "Wealthier homes and shops near the middle of the city, poorer ones at the edge." },
            { "CentralPlazaToggle", "A park or open plaza in the very middle of the city." },
            { "PlazaSwapToggle", "Only the parks the game requires stay parks (both kinds counted); extras become shopping plazas, up to 10, then other buildings." },
            { "PlazaSwapIndustryToggle", "With Extra Parks to Plazas: extra Mixed Industrial buildings become plazas too. Fewer jobs." },
            { "PlazaSwapTownhouseToggle", "With Extra Parks to Plazas: extra Townhouses become plazas too. Fewer homes." },
            { "SpreadSameToggle", "Shops and buildings of the same kind keep apart instead of bunching up." },
            { "AllTypesToggle", "Every kind of building appears at least once, if the city is big enough. For test cities." },
            { "NightlifeStreetToggle", "Bars, clubs and diners gather along one street." },
            { "VariedNeighboursToggle", "Two of the same kind of building rarely stand side by side." },
            { "FaceCentreToggle", "Building entrances turn towards the middle of the city where they can." },
            { "PopulationDropdown", "How many people live in the city." },
            { "BasementDepthDropdown", "Adds more basement floors under every building." },
            { "DensityShiftDropdown", "+ picks bigger, taller building types more often, - smaller ones." },
            { "LandValueShiftDropdown", "+ makes buildings, homes and shops richer, - poorer." },
            { "RandomizeBuildingsButton", "Builds the city again with a new random layout." }
        };

        /// <summary>
        /// Add never reads these. They become notes only when a caller passes one in as the text.
        /// </summary>
        internal static readonly string[] LookTexts = new string[]
        {
            "How rich this tile is: picks richer or poorer building types.",
            "Favours bigger, taller building types on this tile.",
            "Rolls a new random outside look for this building.",
            "The building's outside style.",
            "The building's colours.",
            "The material of the outside walls.",
            "The style of the rooms inside (shows when the city is played).",
            "New random rooms inside. The editor has no interiors, so it shows when the city is played.",
            "Walls of the lobby and halls.",
            "Floor of the lobby and halls.",
            "Ceiling of the lobby and halls.",
            "How dirty the lobby and halls are."
        };

        /// <summary>
        /// Every note made so far, so Apply can show or hide them all together.
        /// </summary>
        private static readonly List<GameObject> lines = new List<GameObject>();
        /// <summary>
        /// Each panel with its width as first registered. Apply always works from that stored
        /// width, so switching help on and off repeatedly never makes the panel keep growing.
        /// </summary>
        private static readonly List<(RectTransform panel, float baseWidth)> panels = new List<(RectTransform, float)>();
        private static readonly List<TextMeshProUGUI> buttons = new List<TextMeshProUGUI>();
        /// <summary>
        /// Shared by all help buttons, so the quarter-second guard in Toggle applies across panels,
        /// not per button.
        /// </summary>
        private static float lastPress = -1f;

        // Adds a help switch to a panel, copied from the given button, and a Close button when a close action is given.
        internal static void Panel(RectTransform panel, GameObject buttonTpl, Action close = null)
        {
            try
            {
                // The width is recorded before Apply runs below, so it is still the panel's own
                // width.
                panels.Add((panel, panel.sizeDelta.x));
                if (close != null) CloseButton(panel, buttonTpl, close);
                // A copy of the game's button keeps the menu's look. It is switched on and its
                // scale reset because the template may be hidden or scaled.
                var holder = UnityEngine.Object.Instantiate(buttonTpl, panel, false);
                holder.name = "HelpButton";
                holder.SetActive(true);
                holder.transform.localScale = Vector3.one;
                // The auto-text components and useAutomaticText are turned off, so the label text
                // comes only from Apply.
                foreach (var auto in holder.GetComponentsInChildren<MenuAutoTextController>(true)) auto.enabled = false;
                (holder.GetComponent<LayoutElement>() ?? holder.AddComponent<LayoutElement>()).ignoreLayout = true;
                var rect = holder.GetComponent<RectTransform>();
                // Anchored at the panel's top-right with a bottom-right pivot, so the button's
                // lower edge sits 4 units above the panel's top edge, flush right.
                rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
                rect.pivot = new Vector2(1f, 0f);
                rect.sizeDelta = new Vector2(170f, 42f);
                // Just above the panel, on the right.
                rect.anchoredPosition = new Vector2(0f, 4f);
                var controller = holder.GetComponent<ButtonController>();
                // A failure while setting up the controller is ignored, so the click wiring below
                // still happens.
                try { if (controller != null) { controller.useAutomaticText = false; controller.SetInteractable(true); } } catch { }
                var text = holder.GetComponentInChildren<TextMeshProUGUI>(true);
                if (text != null)
                {
                    UiText.Fit(text, 10f);
                    buttons.Add(text);
                }
                var button = controller != null ? controller.button : holder.GetComponent<Button>();
                if (button != null)
                {
                    // A fresh event drops any listeners copied from the template, so a click only
                    // toggles help.
                    button.onClick = new Button.ButtonClickedEvent();
                    button.interactable = true;
                    button.onClick.AddListener((UnityEngine.Events.UnityAction)new Action(() => Toggle()));
                }
                // Gives the new button its On/Off label right away and widens this panel if help
                // is already on.
                Apply();
            }
            catch (Exception e) { Plugin.Find("Help button could not be added: " + e.GetType().Name + " " + e.Message); }
        }

        // A Close button just above the panel, on the left, copied from the same button.
        private static void CloseButton(RectTransform panel, GameObject buttonTpl, Action close)
        {
            var holder = UnityEngine.Object.Instantiate(buttonTpl, panel, false);
            holder.name = "ClosePanelButton";
            holder.SetActive(true);
            holder.transform.localScale = Vector3.one;
            foreach (var auto in holder.GetComponentsInChildren<MenuAutoTextController>(true)) auto.enabled = false;
            (holder.GetComponent<LayoutElement>() ?? holder.AddComponent<LayoutElement>()).ignoreLayout = true;
            var rect = holder.GetComponent<RectTransform>();
            // Mirrors the help button: anchored top-left with a bottom-left pivot, 4 units above
            // the panel.
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 0f);
            rect.sizeDelta = new Vector2(170f, 42f);
            rect.anchoredPosition = new Vector2(0f, 4f);
            var controller = holder.GetComponent<ButtonController>();
            try { if (controller != null) { controller.useAutomaticText = false; controller.SetInteractable(true); } } catch { }
            var text = holder.GetComponentInChildren<TextMeshProUGUI>(true);
            // The Close button is never added to the buttons list, so Apply never renames it.
            if (text != null) { text.text = "Close"; UiText.Fit(text, 10f); }
            var button = controller != null ? controller.button : holder.GetComponent<Button>();
            if (button == null) return;
            button.onClick = new Button.ButtonClickedEvent();
            button.interactable = true;
            // A second click within a quarter of a second of the last one is ignored.
            float last = -1f;
            button.onClick.AddListener((UnityEngine.Events.UnityAction)new Action(() =>
            {
                float now = UnityEngine.Time.unscaledTime;
                if (last >= 0f && now - last < 0.25f) return;
                last = now;
                // An error in the close action is reported rather than thrown back into the UI
                // event.
                try { close(); }
                catch (Exception e) { Plugin.Find("Close failed: " + e.GetType().Name + " " + e.Message); }
            }));
        }

        /// <summary>
        /// Flips the saved help setting and applies it everywhere. Unscaled time keeps the guard
        /// working while the game is paused: presses at 10.0 and 10.1 count once, a press at 10.3
        /// counts again.
        /// </summary>
        private static void Toggle()
        {
            float now = UnityEngine.Time.unscaledTime;
            if (lastPress >= 0f && now - lastPress < 0.25f) return;
            lastPress = now;
            Plugin.ShowHelp.Value = !Plugin.ShowHelp.Value;
            Apply();
            Plugin.Find("Help text " + (Plugin.ShowHelp.Value ? "on" : "off"));
        }

        private static void Apply()
        {
            bool on = Plugin.ShowHelp.Value;
            lines.RemoveAll(l => !Alive(l));
            foreach (var l in lines) l.SetActive(on);
            // On: the panel is widened, so the notes open on their right instead of running under the rows.
            // Off: back to the game's own width.
            panels.RemoveAll(p => !Alive(p.panel));
            // For example, a panel first registered 600 wide becomes 600 + 412 = 1012 while help
            // is on. Its height is left unchanged.
            foreach (var (panel, baseWidth) in panels) panel.sizeDelta = new Vector2(baseWidth + (on ? Width + 12f : 0f), panel.sizeDelta.y);
            buttons.RemoveAll(b => !Alive(b));
            foreach (var b in buttons) b.text = on ? "Help: On" : "Help: Off";
        }
    }
}
