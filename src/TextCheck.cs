/*
 * Once a second, while no game has started and the city editor is closed, this looks at the
 * TextMeshPro labels under the active "CityOptionsLeftPanel" whose direct parent is named "Pick…",
 * and groups them by the row name Row finds. Labels in rows ending "Toggle" are the switch labels,
 * and the first label in a "Landmarks" row is the reference. The first pass logs both labels
 * through Plugin.Find with Desc and Above. Every pass copies each differing font, material, alpha,
 * culling, size, rect and masking setting from the reference onto all switch labels. next
 * throttles the passes, and told limits the detailed report to the first complete pass.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace SoDCityDensity
{
    // Diagnostics, no copying: why is the new switch's text invisible while its box drags.
    // Every text on the switch buttons is compared with the Landmarks one, which shows,
    // and whatever differs is printed once and forced to the same.
    internal static class TextCheck
    {
        /// <summary>
        /// Earliest unscaled time of the next pass. It starts at zero so the first call runs, then
        /// moves one second ahead per pass, or sixty seconds after a failure.
        /// </summary>
        private static float next;
        /// <summary>
        /// Stays false until a pass finds both kinds of label. Until then the description lines are
        /// written, and a pass with nothing to change still logs.
        /// </summary>
        private static bool told;

        internal static void Poll()
        {
            // Unscaled time keeps the throttle running even when the time scale is zero.
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 1f;
            try
            {
                var s = SessionData.Instance;
                if (s != null && (s.startedGame || s.isCityEdit)) return;
                var root = GameObject.Find("CityOptionsLeftPanel");
                if (root == null || !root.activeInHierarchy) return;
                TextMeshProUGUI good = null;
                var mine = new List<TextMeshProUGUI>();
                // The false argument leaves out labels on inactive objects.
                foreach (var t in root.GetComponentsInChildren<TextMeshProUGUI>(false))
                {
                    if (t == null) continue;
                    var p = ((TMP_Text)t).transform.parent;
                    if (p == null || !p.name.StartsWith("Pick")) continue;
                    var row = Row(((TMP_Text)t).transform);
                    // Row returns the first ancestor ending in "Toggle" or "Dropdown", so the
                    // reference must be a "Landmarks…" row that does not end in "Toggle". Only the
                    // first such label is kept.
                    if (row.EndsWith("Toggle")) mine.Add(t); else if (good == null && row.StartsWith("Landmarks")) good = t;
                }
                if (good == null || mine.Count == 0) return;
                // Only the first switch label is described in the log; the others are changed but
                // not listed one by one.
                var m = mine[0];
                if (!told)
                {
                    Plugin.Find("[TEXTCHECK] switch   " + Row(((TMP_Text)m).transform) + ": " + Desc(m));
                    Plugin.Find("[TEXTCHECK] landmark " + Row(((TMP_Text)good).transform) + ": " + Desc(good));
                    Plugin.Find("[TEXTCHECK] switch above: " + Above(((TMP_Text)m).transform));
                    Plugin.Find("[TEXTCHECK] landmark above: " + Above(((TMP_Text)good).transform));
                }
                var forced = new List<string>();
                foreach (var x in mine)
                {
                    // Font and material are copied only when the reference has one, so a null on
                    // the reference never clears the switch label's.
                    if (((TMP_Text)x).font != ((TMP_Text)good).font && ((TMP_Text)good).font != null) { ((TMP_Text)x).font = ((TMP_Text)good).font; Add(forced, "font"); }
                    if (((TMP_Text)x).fontSharedMaterial != ((TMP_Text)good).fontSharedMaterial && ((TMP_Text)good).fontSharedMaterial != null) { ((TMP_Text)x).fontSharedMaterial = ((TMP_Text)good).fontSharedMaterial; Add(forced, "material"); }
                    // The three alpha checks cover the vertex colour, the text's own alpha and the
                    // CanvasRenderer alpha. Any one below 0.05 is raised to fully opaque on its
                    // own, without touching the others.
                    if (((Graphic)x).color.a < 0.05f) { var c = ((Graphic)x).color; c.a = 1f; ((Graphic)x).color = c; Add(forced, "colour alpha"); }
                    if (((TMP_Text)x).alpha < 0.05f) { ((TMP_Text)x).alpha = 1f; Add(forced, "text alpha"); }
                    if (x.canvasRenderer.GetAlpha() < 0.05f) { x.canvasRenderer.SetAlpha(1f); Add(forced, "renderer alpha"); }
                    if (x.canvasRenderer.cull) { x.canvasRenderer.cull = false; Add(forced, "renderer cull"); }
                    if (!((Behaviour)x).enabled) { ((Behaviour)x).enabled = true; Add(forced, "text enabled"); }
                    // A font size or upper auto-size bound under 4 copies all four sizing settings
                    // together, so auto sizing and its range stay consistent with each other.
                    if (((TMP_Text)x).fontSize < 4f || ((TMP_Text)x).fontSizeMax < 4f)
                    {
                        ((TMP_Text)x).enableAutoSizing = ((TMP_Text)good).enableAutoSizing;
                        ((TMP_Text)x).fontSizeMin = ((TMP_Text)good).fontSizeMin;
                        ((TMP_Text)x).fontSizeMax = ((TMP_Text)good).fontSizeMax;
                        ((TMP_Text)x).fontSize = ((TMP_Text)good).fontSize;
                        Add(forced, "font size");
                    }
                    var r = ((TMP_Text)x).rectTransform.rect;
                    var g = ((TMP_Text)good).rectTransform.rect;
                    // A rect narrower or lower than 4 units is stretched to fill its parent:
                    // anchors span 0,0 to 1,1 with zero offsets.
                    if (r.width < 4f || r.height < 4f)
                    {
                        ((TMP_Text)x).rectTransform.anchorMin = Vector2.zero;
                        ((TMP_Text)x).rectTransform.anchorMax = Vector2.one;
                        ((TMP_Text)x).rectTransform.offsetMin = ((TMP_Text)x).rectTransform.offsetMax = Vector2.zero;
                        Add(forced, "text rect size");
                    }
                    if (((TMP_Text)x).overflowMode != ((TMP_Text)good).overflowMode) { ((TMP_Text)x).overflowMode = ((TMP_Text)good).overflowMode; Add(forced, "overflow mode"); }
                    if (((MaskableGraphic)x).maskable != ((MaskableGraphic)good).maskable) { ((MaskableGraphic)x).maskable = ((MaskableGraphic)good).maskable; Add(forced, "maskable"); }
                }
                // After the first pass, a line is written only when something had to be forced
                // again. The first pass always writes one, pointing at the Above lines when
                // nothing differed.
                if (!told || forced.Count > 0)
                    Plugin.Find(forced.Count > 0
                        ? string.Format("[TEXTCHECK] switch texts set like Landmarks on {0} buttons: {1}; after: {2}", mine.Count, string.Join(", ", forced), Desc(m))
                        : string.Format("[TEXTCHECK] no property differs on the text itself ({0} switch buttons); see the 'above' lines", mine.Count));
                told = true;
            }
            catch (Exception e)
            {
                // A failure waits sixty seconds before retrying and leaves told unchanged.
                next = Time.unscaledTime + 60f;
                Plugin.Find("[TEXTCHECK] failed: " + e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Keeps each property name once, so a change applied to many labels is listed a single
        /// time.
        /// </summary>
        private static void Add(List<string> l, string s) { if (!l.Contains(s)) l.Add(s); }

        /// <summary>
        /// Starts at the label itself and climbs through its parents. Returns "?" when no
        /// ancestor's name ends in "Toggle" or "Dropdown".
        /// </summary>
        private static string Row(Transform t)
        {
            for (var a = t; a != null; a = a.parent)
                if (a.name.EndsWith("Toggle") || a.name.EndsWith("Dropdown")) return a.name;
            return "?";
        }

        /// <summary>
        /// One log line with the text and every property Poll compares or forces. Font and material
        /// print as "none" when missing, and the count prints as -1 when textInfo is null.
        /// </summary>
        private static string Desc(TextMeshProUGUI t)
        {
            var rect = ((TMP_Text)t).rectTransform.rect;
            return string.Format(
                "'{0}' colour {1} alpha {2:0.##} font {3} material {4} size {5:0.#} (auto {6} {7:0}-{8:0}) enabled {9} active {10} rect {11:0}x{12:0} renderer alpha {13:0.##} cull {14} maskable {15} overflow {16} verts {17} chars",
                ((TMP_Text)t).text, ((Graphic)t).color, ((TMP_Text)t).alpha,
                ((TMP_Text)t).font != null ? ((TMP_Text)t).font.name : "none",
                ((TMP_Text)t).fontSharedMaterial != null ? ((TMP_Text)t).fontSharedMaterial.name : "none",
                ((TMP_Text)t).fontSize, ((TMP_Text)t).enableAutoSizing, ((TMP_Text)t).fontSizeMin, ((TMP_Text)t).fontSizeMax,
                ((Behaviour)t).enabled, ((Component)t).gameObject.activeInHierarchy,
                rect.width, rect.height, t.canvasRenderer.GetAlpha(), t.canvasRenderer.cull, ((MaskableGraphic)t).maskable,
                ((TMP_Text)t).overflowMode, ((TMP_Text)t).textInfo != null ? ((TMP_Text)t).textInfo.characterCount : -1);
        }

        // what sits between the switch and the panel, bottom first: a mask or a fade hides
        private static string Above(Transform t)
        {
            var bits = new List<string>();
            // Starts at the parent and climbs at most eight levels. The loop also ends right after
            // including the first object whose name ends in "Panel".
            for (var a = t.parent; a != null && bits.Count < 8; a = a.parent)
            {
                var b = new List<string>();
                // For each level, records any CanvasGroup alpha, RectMask2D, Mask and Canvas
                // sorting order, plus the rect size and horizontal scale, in name[...] form.
                var cg = ((Component)a).GetComponent<CanvasGroup>();
                if (cg != null) b.Add(string.Format("group alpha {0:0.##}", cg.alpha));
                if (((Component)a).GetComponent<RectMask2D>() != null) b.Add("rect mask");
                if (((Component)a).GetComponent<Mask>() != null) b.Add("mask");
                var c = ((Component)a).GetComponent<Canvas>();
                if (c != null) b.Add(string.Format("canvas order {0}", c.sortingOrder));
                var rt = ((Component)a).GetComponent<RectTransform>();
                if (rt != null) b.Add(string.Format("{0:0}x{1:0} scale {2:0.##}", rt.rect.width, rt.rect.height, a.localScale.x));
                bits.Add(a.name + "[" + string.Join(" ", b) + "]");
                if (a.name.EndsWith("Panel")) break;
            }
            return string.Join(" < ", bits);
        }
    }
}
