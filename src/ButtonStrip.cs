/*
 * Replaces a game dropdown, or an on/off switch, with a row of cloned buttons and keeps the chosen
 * button highlighted. Each strip adds to a shared list a repaint callback that reads the current
 * value afresh. A button press applies the choice, then repaints every strip at once. Tick, called
 * repeatedly, repaints them all at most every half second, so changes made elsewhere also show up.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SoDCityDensity;

// A dropdown replaced by a row of buttons, one per option, the current one pink.
// CityOptions.SetList does the picking.
internal static class ButtonStrip
{
    /// <summary>
    /// Entries are only ever added, so each callback has to cope with its texts or switch having
    /// been destroyed.
    /// </summary>
    private static readonly List<System.Action> refresh = new();
    private static float nextTick;

    internal static void RefreshAll()
    {
        // Each callback runs in its own try block, so one failing strip doesn't stop the rest from
        // updating.
        foreach (var f in refresh) { try { f(); } catch { } }
    }

    // Whether the options' labels are short enough to sit side by side as buttons
    internal static bool Fits(string[] o, int maxChars = 24)
    {
        // A strip must have between 2 and 10 options, each short label at most 12 characters, and
        // the labels together within maxChars. For example, "50%", "100%" and "150%" shorten to 2
        // + 3 + 3 = 8 characters, which fits.
        if (o.Length < 2 || o.Length > 10) return false;
        int sum = 0;
        foreach (var s in o)
        {
            if (Label(s, o).Length > 12) return false;
            sum += Label(s, o).Length;
        }
        return sum <= maxChars;
    }

    private static string Label(string s, string[] o = null)
    {
        if (o == null) return s;
        // "Normal" is shown as "0" when the list also has "+1"; when every option ends in "%", the
        // sign is dropped.
        if (s == "Normal" && System.Array.IndexOf(o, "+1") >= 0) return "0";
        if (System.Array.TrueForAll(o, x => x.EndsWith("%"))) return s.TrimEnd('%');
        return s;
    }

    // twoRowsExtra, when above zero, grows the row by that much and lays the
    // buttons out in two rows.
    internal static void Make(DropdownController dc, GameObject buttonTpl, System.Func<string[]> options, System.Func<string> current, float twoRowsExtra = 0f)
    {
        try
        {
            var dd = dc.dropdown;
            if (dd == null) return;
            var rt = dd.GetComponent<RectTransform>();
            var stripOwner = dc.gameObject;
            var stripLbl = stripOwner.transform.Find("LabelText")?.GetComponent<TextMeshProUGUI>();
            RowLayout.Watch(stripOwner, stripLbl);
            var strip = new GameObject("ButtonStrip");
            strip.transform.SetParent(dd.transform.parent, false);
            var srt = strip.AddComponent<RectTransform>();
            // The strip copies the dropdown's rect and is placed just after it among its siblings,
            // so it takes the dropdown's place.
            RowLayout.CopyRect(rt, srt);
            strip.transform.SetSiblingIndex(dd.transform.GetSiblingIndex() + 1);
            bool wide = twoRowsExtra > 0f;
            if (wide)
            {
                // Grow only this row's cell.
                var owner = dd.transform.parent.gameObject;
                var le = owner.GetComponent<LayoutElement>() ?? owner.AddComponent<LayoutElement>();
                float baseH = le.preferredHeight > 0f ? le.preferredHeight : owner.GetComponent<RectTransform>().rect.height;
                // Both the preferred and the minimum height are raised, and sizeDelta too, so the
                // row is taller whatever sizes it. For example, a base height of 60 with 40 extra
                // gives 100.
                le.preferredHeight = baseH + twoRowsExtra;
                le.minHeight = baseH + twoRowsExtra;
                var ort = owner.GetComponent<RectTransform>();
                ort.sizeDelta = new Vector2(ort.sizeDelta.x, baseH + twoRowsExtra);
                // extend the strip to the row's full height, to hold the upper row
                srt.anchorMin = new Vector2(rt.anchorMin.x, 0f);
                srt.anchorMax = new Vector2(rt.anchorMax.x, 1f);
                srt.offsetMin = new Vector2(rt.offsetMin.x, 4);
                srt.offsetMax = new Vector2(rt.offsetMax.x, -4);
            }
            dd.gameObject.SetActive(false);
            Pad.HideArrows(dc);
            var opts = options();
            // In two rows, the column count is half the options rounded up; for example, 5 options
            // give 3 columns. Two-row strips keep the full option text, while single rows use the
            // shortened labels.
            int cols = wide ? (opts.Length + 1) / 2 : opts.Length;
            var texts = new TextMeshProUGUI[opts.Length];
            for (int k = 0; k < opts.Length; k++)
            {
                int k2 = k;
                var b = RowLayout.CloneButton(buttonTpl, strip.transform, "Pick" + k, wide ? opts[k] : Label(opts[k], opts));
                RowLayout.Slot(b.GetComponent<RectTransform>(), k, cols, wide ? 2 : 1);
                var bc = b.GetComponent<ButtonController>();
                try { if (bc != null) bc.SetInteractable(true); } catch { }
                texts[k2] = b.GetComponentInChildren<TextMeshProUGUI>(true);
                var btn = bc != null ? bc.button : b.GetComponent<Button>();
                if (btn == null) continue;
                btn.onClick = new Button.ButtonClickedEvent();
                btn.interactable = true;
                float last = -1;
                // Each button ignores a second press within 0.25 s of its last accepted press,
                // using its own captured time.
                btn.onClick.AddListener((System.Action)(() =>
                {
                    float t = Time.unscaledTime;
                    if (last >= 0 && t - last < 0.25f) return;
                    last = t;
                    try
                    {
                        // The options are read again at press time, and the choice is looked up by
                        // the button's index.
                        var oo = options();
                        CityOptions.SetList(dc, oo, oo[k2]);
                        CityOptions.ListPicked(dc);
                        RefreshAll();
                    }
                    catch (System.Exception e) { Plugin.Find($"button row press failed: {e.GetType().Name} {e.Message}"); }
                }));
            }
            // The pick is matched to the current value by exact string comparison; if nothing
            // matches, no button is highlighted.
            refresh.Add(() =>
            {   // the current option pink, bold and underlined
                var oo = options();
                string cur = current();
                for (int k = 0; k < texts.Length && k < oo.Length; k++)
                {
                    bool now = oo[k] == cur;
                    var t = texts[k];
                    if (t == null || t.WasCollected) continue;
                    t.color = now ? new Color(1f, 0.55f, 0.55f) : new Color(0.75f, 0.75f, 0.80f);
                    t.fontStyle = now ? FontStyles.Bold | FontStyles.Underline : FontStyles.Normal;
                }
            });
            // The new callback runs once straight away, so the strip shows the current choice
            // before any Tick.
            refresh[refresh.Count - 1]();
        }
        catch (System.Exception e) { Plugin.Find($"button row could not be made: {e.GetType().Name} {e.Message}"); }
    }

    // Refreshes every strip at most twice a second.
    internal static void Tick()
    {
        if (Time.unscaledTime < nextTick) return;
        nextTick = Time.unscaledTime + 0.5f;
        RefreshAll();
    }

    // On and Off are already two buttons, so this is the same row as the dropdowns.
    internal static void MakeToggle(ToggleController t, GameObject buttonTpl)
    {
        try
        {
            if (t == null || t.onButton == null || t.offButton == null) return;
            var row = t.gameObject;
            // A row that already has a ToggleStrip is left unchanged, so calling this twice makes
            // no second strip.
            if (row.transform.Find("ToggleStrip") != null) return;
            var holder = new GameObject("ToggleStrip");
            holder.transform.SetParent(row.transform, false);
            var holderRt = holder.AddComponent<RectTransform>();
            // The holder takes its vertical extent from the original On button and spans the same
            // right side as the dropdown strips.
            var (vLo, vHi) = RowLayout.VerticalSpan(row, t.onButton.gameObject);
            RowLayout.Span(holderRt, 0.42f, 0.99f, vLo, vHi);
            var texts = new TextMeshProUGUI[2];
            string[] labels = { "On", "Off" };
            for (int i = 0; i < 2; i++)
            {
                int k = i;
                var b = RowLayout.CloneButton(buttonTpl, holder.transform, "Pick" + k, labels[i]);
                RowLayout.Slot(b.GetComponent<RectTransform>(), k, 2, 1);
                var bc = b.GetComponent<ButtonController>();
                try { if (bc != null) bc.SetInteractable(true); } catch { }
                texts[k] = b.GetComponentInChildren<TextMeshProUGUI>(true);
                var btn = bc != null ? bc.button : b.GetComponent<Button>();
                if (btn == null) continue;
                btn.onClick = new Button.ButtonClickedEvent();
                btn.interactable = true;
                float last = -1;
                btn.onClick.AddListener((System.Action)(() =>
                {
                    float now = Time.unscaledTime;
                    if (last >= 0 && now - last < 0.25f) return;
                    last = now;
                    try
                    {
                        if (k == 0) t.SetOn(); else t.SetOff();
                        RefreshAll();
                    }
                    catch (System.Exception e) { Plugin.Find($"{row.name} press failed: {e.GetType().Name} {e.Message}"); }
                }));
            }
            // The original buttons are hidden only after the clones exist.
            t.onButton.gameObject.SetActive(false);
            t.offButton.gameObject.SetActive(false);
            refresh.Add(() =>
            {
                // Once the switch itself is destroyed, the whole callback does nothing.
                if (t == null || t.WasCollected) return;   // the switch has been destroyed
                for (int k = 0; k < 2; k++)
                {
                    var c = texts[k];
                    if (c == null || c.WasCollected) continue;
                    // The On button (k = 0) is highlighted when isOn is true, and the Off button
                    // when it is false.
                    bool now = (k == 0) == t.isOn;
                    c.color = now ? new Color(1f, 0.55f, 0.55f) : new Color(0.75f, 0.75f, 0.80f);
                    c.fontStyle = now ? FontStyles.Bold | FontStyles.Underline : FontStyles.Normal;
                }
            });
            refresh[refresh.Count - 1]();
            RowLayout.Watch(row, row.transform.Find("LabelText")?.GetComponent<TextMeshProUGUI>());
        }
        catch (System.Exception e) { Plugin.Find($"switch buttons could not be made for {t?.gameObject.name}: {e.GetType().Name} {e.Message}"); }
    }
}
