/*
 * Collects each option's outcome as the patches report it. Results found during the building pick
 * go in one list, results that only show after the city is saved go in a second list, and a detail
 * map keeps the latest text for each option. Begin clears all of this for a new city, and Add logs
 * each result as it arrives. CitySaved sets a time; Poll is called repeatedly, and once that time
 * has passed it runs a single audit of every option's setting against the stored details and then
 * logs one total for both lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SoDCityDensity
{
    // Keeps score for the options: each patch reports whether its option
    // had a visible effect, and after a city has been saved an options check
    // line in the log says which options worked and which did nothing.
    internal static class Results
    {
        /// <summary>
        /// Each entry is an option name and whether it had an effect; isLate entries go to late
        /// instead of here.
        /// </summary>
        private static readonly List<(string, bool)> pick = new List<(string, bool)>();
        private static readonly List<(string, bool)> late = new List<(string, bool)>();
        /// <summary>
        /// Keyed by the trimmed name and ignoring case. A second Add for the same name overwrites
        /// the text here, while both lists keep every entry, so the summaries count it twice.
        /// </summary>
        private static readonly Dictionary<string, string> details =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A value of -1 means no check is pending; any other value is the unscaled time after
        /// which Poll audits.
        /// </summary>
        private static float finalAt = -1f;

        internal static void Begin()
        {
            // Empties all three collections so the counts for a new city start from zero.
            pick.Clear();
            late.Clear();
            details.Clear();
        }

        // Called from each patch as soon as it knows its answer. Every
        // result is printed right away and also kept for the summaries;
        // the detail says what was found.
        internal static void Add(string name, bool effect, string detail, bool isLate = false)
        {
            (isLate ? late : pick).Add((name, effect));
            // The "working" prefix is what Audit tests with StartsWith to tell working results
            // from ones with no effect.
            details[name.Trim()] = (effect ? "working: " : "no visible effect: ") + detail;
            Plugin.Find("option " + name + ": " + (effect ? "" : "NO EFFECT, ") + detail);
        }

        // Nothing in the building layout happens unless its option is on, so
        // when it is off the absence of a result is reported explicitly.
        internal static void PickSummary()
        {
            if (pick.Count == 0)
                Plugin.Find("options check (building pick): no layout option is on");
            else
            {
                // For example, three entries of which two are true log "2 working, 1 no effect"
                // followed by the failing name in brackets.
                int worked = pick.Count(p => p.Item2);
                Plugin.Find($"options check (building pick): {worked} working, " +
                    $"{pick.Count - worked} no effect" +
                    (pick.Count - worked > 0
                        ? " (" + string.Join(", ", pick.Where(p => !p.Item2).Select(p => p.Item1)) + ")"
                        : ""));
            }
        }

        // Called when a city has been saved; the come-back-later options
        // are measured a second later, once they have had a frame to act.
        internal static void CitySaved() => finalAt = UnityEngine.Time.unscaledTime + 1f;

        internal static void Poll()
        {
            // Unscaled time lets the check still fire while game time is paused or slowed. With
            // nothing pending, each call returns at once.
            if (finalAt < 0f || UnityEngine.Time.unscaledTime < finalAt) return;
            // Cleared before the audit, so an audit that throws still runs only once and not on
            // every later call.
            finalAt = -1f;
            try { Audit(); }
            catch (Exception e) { Plugin.Find("[OPTAUDIT] failed: " + e.Message); }
            // Audit lines are already logged by this point, so an empty total only skips the
            // closing line.
            var all = pick.Concat(late).ToList();
            if (all.Count == 0) return;
            int ok = all.Count(p => p.Item2);
            Plugin.Find($"options check: {ok} working, {all.Count - ok} no effect" +
                (all.Count - ok > 0
                    ? " (" + string.Join(", ", all.Where(p => !p.Item2).Select(p => p.Item1)) + ")"
                    : ""));
        }

        private static string OnOff(bool b) => b ? "on" : "off";

        // One line per option naming its setting and the result its patch
        // reported. Options that are not in use are reported as off, options
        // without a result as not measured, and one line totals them.
        private static void Audit()
        {
            // Each row holds the shown name, the shown value, whether the option is active, and
            // the detail key to look up. Some rows share a key: Echelon Floors and Echelon Start,
            // the three plaza swap rows, and the two shift rows, so they all show one stored
            // result. Population is always active.
            var rows = new[]
            {
                ("Flooded Basements", OnOff(Plugin.Flooded.Value), Plugin.Flooded.Value, "Flooded Basements"),
                ("Alley Dead Ends", OnOff(Plugin.Alleys.Value), Plugin.Alleys.Value, "Alley Dead Ends"),
                ("Echelon Floors", OnOff(Plugin.Echelons.Value), Plugin.Echelons.Value, "Echelon Start"),
                ("Echelon Start", "" + Plugin.EchelonStart.Value, Plugin.Echelons.Value, "Echelon Start"),
                ("Cleanliness", Plugin.CleanLevel.Value, Plugin.CleanLevel.Value != "Normal", "Cleanliness"),
                ("Clean Rich Streets", OnOff(Plugin.CleanRichStreets.Value), Plugin.CleanRichStreets.Value, "Clean Rich Streets"),
                ("Wealth by Area", OnOff(Plugin.AreaWealth.Value), Plugin.AreaWealth.Value, "Wealth by Area"),
                ("Landmarks", Plugin.LandmarkMode.Value, Plugin.LandmarkMode.Value != "Game", "Landmarks"),
                ("Random Buildings", OnOff(Plugin.RandomBuildings.Value), Plugin.RandomBuildings.Value, "Random Buildings"),
                ("Height Gradient", OnOff(Plugin.HeightGradient.Value), Plugin.HeightGradient.Value, "Height Gradient"),
                ("Rich Centre", OnOff(Plugin.RichCentre.Value), Plugin.RichCentre.Value, "Rich Centre"),
                ("Central Plaza", OnOff(Plugin.CentralPlaza.Value), Plugin.CentralPlaza.Value, "Central Plaza"),
                ("Spread Same Type", OnOff(Plugin.SpreadSame.Value), Plugin.SpreadSame.Value, "Spread same type"),
                ("Spread Same Type (eateries)", OnOff(Plugin.SpreadSame.Value), Plugin.SpreadSame.Value, "Eatery spread"),
                ("At least one of each", OnOff(Plugin.AllTypes.Value), Plugin.AllTypes.Value, "At least one of each"),
                ("Extra Parks to Plazas", OnOff(Plugin.PlazaSwap.Value), Plugin.PlazaSwap.Value, "Plaza swap"),
                ("Also Mixed Industrial", OnOff(Plugin.PlazaSwapIndustry.Value),
                    Plugin.PlazaSwap.Value && Plugin.PlazaSwapIndustry.Value, "Plaza swap"),
                ("Also Townhouses", OnOff(Plugin.PlazaSwapTownhouse.Value),
                    Plugin.PlazaSwap.Value && Plugin.PlazaSwapTownhouse.Value, "Plaza swap"),
                ("Varied Neighbours", OnOff(Plugin.VariedNeighbours.Value), Plugin.VariedNeighbours.Value, "Varied Neighbours"),
                ("Entrances Face Centre", OnOff(Plugin.FaceCentre.Value), Plugin.FaceCentre.Value, "Entrances Face Centre"),
                ("Homeless", Plugin.Homeless.Value, Plugin.Homeless.Value != "Game", "Homeless"),
                ("Population", Plugin.PopulationLevel.Value +
                    (Plugin.TargetPeople.Value > 0 ? $" (Exact people {Plugin.TargetPeople.Value})" : ""), true, "Population"),
                ("Extra Basements", Plugin.BasementExtra.Value, Plugin.BasementExtra.Value != "Normal", "Extra Basements"),
                ("Density Shift", "" + Plugin.Shift.Value, Plugin.Shift.Value != 0, "Density pass"),
                ("Land Value Shift", "" + Plugin.LandShift.Value, Plugin.LandShift.Value != 0, "Density pass"),
            };
            // Every row raises exactly one of these four counters.
            int working = 0, noEffect = 0, notMeasured = 0, off = 0;
            foreach (var (name, value, active, key) in rows)
            {
                string note;
                // An inactive row is counted as off even when a result was stored under its key.
                if (!active) { note = "off, nothing to measure"; off++; }
                else if (details.TryGetValue(key, out var d))
                {
                    note = d;
                    if (d.StartsWith("working")) working++; else noEffect++;
                }
                else if (details.FirstOrDefault(kv => kv.Key.StartsWith(key, StringComparison.OrdinalIgnoreCase)).Key is string sk)
                {
                    // Fallback when there is no exact key: the first stored name that begins with
                    // the key is used. For example, the key "Plaza swap" would match a longer
                    // stored name that starts with those words.
                    note = details[sk];
                    if (note.StartsWith("working")) working++; else noEffect++;
                }
                else { note = "not measured (no result line; see its own log lines)"; notMeasured++; }
                Plugin.Find($"[OPTAUDIT] {name} = {value}: {note}");
            }
            Plugin.Find($"[OPTAUDIT] summary: {working} working, {noEffect} no visible effect, " +
                $"{notMeasured} not measured, {off} off");
        }
    }
}
