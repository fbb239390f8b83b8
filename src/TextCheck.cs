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
                    var p = t.transform.parent;
                    if (p == null || !p.name.StartsWith("Pick")) continue;
                    var row = Row(t.transform);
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
                    Plugin.Find("[TEXTCHECK] switch   " + Row(m.transform) + ": " + Desc(m));
                    Plugin.Find("[TEXTCHECK] landmark " + Row(good.transform) + ": " + Desc(good));
                    Plugin.Find("[TEXTCHECK] switch above: " + Above(m.transform));
                    Plugin.Find("[TEXTCHECK] landmark above: " + Above(good.transform));
                }
                var forced = new List<string>();
                foreach (var x in mine)
                {
                    // Font and material are copied only when the reference has one, so a null on
                    // the reference never clears the switch label's.
                    if (x.font != good.font && good.font != null) { x.font = good.font; Add(forced, "font"); }
                    if (x.fontSharedMaterial != good.fontSharedMaterial && good.fontSharedMaterial != null) { x.fontSharedMaterial = good.fontSharedMaterial; Add(forced, "material"); }
                    // The three alpha checks cover the vertex colour, the text's own alpha and the
                    // CanvasRenderer alpha. Any one below 0.05 is raised to fully opaque on its
                    // own, without touching the others.
                    if (x.color.a < 0.05f) { var c = x.color; c.a = 1f; x.color = c; Add(forced, "colour alpha"); }
                    if (x.alpha < 0.05f) { x.alpha = 1f; Add(forced, "text alpha"); }
                    if (x.canvasRenderer.GetAlpha() < 0.05f) { x.canvasRenderer.SetAlpha(1f); Add(forced, "renderer alpha"); }
                    if (x.canvasRenderer.cull) { x.canvasRenderer.cull = false; Add(forced, "renderer cull"); }
                    if (!x.enabled) { x.enabled = true; Add(forced, "text enabled"); }
                    // A font size or upper auto-size bound under 4 copies all four sizing settings
                    // together, so auto sizing and its range stay consistent with each other.
                    if (x.fontSize < 4f || x.fontSizeMax < 4f)
                    {
                        x.enableAutoSizing = good.enableAutoSizing;
                        x.fontSizeMin = good.fontSizeMin;
                        x.fontSizeMax = good.fontSizeMax;
                        x.fontSize = good.fontSize;
                        Add(forced, "font size");
                    }
                    var r = x.rectTransform.rect;
                    // A rect narrower or lower than 4 units is stretched to fill its parent:
                    // anchors span 0,0 to 1,1 with zero offsets.
                    if (r.width < 4f || r.height < 4f)
                    {
                        x.rectTransform.anchorMin = Vector2.zero;
                        x.rectTransform.anchorMax = Vector2.one;
                        x.rectTransform.offsetMin = x.rectTransform.offsetMax = Vector2.zero;
                        Add(forced, "text rect size");
                    }
                    if (x.overflowMode != good.overflowMode) { x.overflowMode = good.overflowMode; Add(forced, "overflow mode"); }
                    if (x.maskable != good.maskable) { x.maskable = good.maskable; Add(forced, "maskable"); }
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
            var rect = t.rectTransform.rect;
            return string.Format(
                "'{0}' colour {1} alpha {2:0.##} font {3} material {4} size {5:0.#} (auto {6} {7:0}-{8:0}) enabled {9} active {10} rect {11:0}x{12:0} renderer alpha {13:0.##} cull {14} maskable {15} overflow {16} verts {17} chars",
                t.text, t.color, t.alpha,
                t.font != null ? t.font.name : "none",
                t.fontSharedMaterial != null ? t.fontSharedMaterial.name : "none",
                t.fontSize, t.enableAutoSizing, t.fontSizeMin, t.fontSizeMax,
                t.enabled, t.gameObject.activeInHierarchy,
                rect.width, rect.height, t.canvasRenderer.GetAlpha(), t.canvasRenderer.cull, t.maskable,
                t.overflowMode, t.textInfo != null ? t.textInfo.characterCount : -1);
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
                var cg = a.GetComponent<CanvasGroup>();
                if (cg != null) b.Add(string.Format("group alpha {0:0.##}", cg.alpha));
                if (a.GetComponent<RectMask2D>() != null) b.Add("rect mask");
                if (a.GetComponent<Mask>() != null) b.Add("mask");
                var c = a.GetComponent<Canvas>();
                if (c != null) b.Add(string.Format("canvas order {0}", c.sortingOrder));
                var rt = a.GetComponent<RectTransform>();
                if (rt != null) b.Add(string.Format("{0:0}x{1:0} scale {2:0.##}", rt.rect.width, rt.rect.height, a.localScale.x));
                bits.Add(a.name + "[" + string.Join(" ", b) + "]");
                if (a.name.EndsWith("Panel")) break;
            }
            return string.Join(" < ", bits);
        }
    }
}
