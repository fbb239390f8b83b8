/*
 * Sets how many citizens a new city gets and reports how that turned out. Just before the game
 * populates a city, OnPopulate turns the chosen level or the exact people count into a factor. It
 * applies that factor to the game's own multiplier, which is remembered across runs so it is never
 * scaled twice. It then lifts the result to reach a minimum count and, when more people are wanted
 * than the homes hold, adds bed places to existing homes. After a city finishes loading, Census
 * logs people, homes, jobs and how full the homes are.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SoDCityDensity;

internal static class Population
{
    /// <summary>
    /// Order matters for LevelFor, which returns the first match. "Custom" never parses as a
    /// number.
    /// </summary>
    internal static readonly string[] Levels = { "10%", "25%", "50%", "75%", "100%", "125%", "150%", "200%", "300%", "Custom" };
    /// <summary>
    /// original holds the game's multiplier from before the last change, and lastSet holds the
    /// value written then. -1 means no change is in force.
    /// </summary>
    private static float original = -1f, lastSet = -1f;

    // Exact population mode: the multiplier that brings the estimate at 100%
    // to the people wanted.
    internal static float TargetFactor()
    {
        int est = Picker.Estimate(Tiles(), 1f);
        // Example: 600 people wanted on a map estimated at 400 gives 1.5. The floor is 0.05, and
        // an estimate of 0 gives 1.
        return est > 0 ? Math.Max((float)Plugin.TargetPeople.Value / est, 0.05f) : 1f;
    }

    // Inside-tile count from a menu box when the picker shows one,
    // else the live city, else the default 5x5 map.
    internal static int Tiles()
    {
        // MenuSize runs before HasMenu is checked, and any exception falls through to the live
        // city.
        try { var m = Picker.MenuSize(); if (Picker.HasMenu) return m.Item1 * m.Item2; }
        catch { }
        var rc = RestartSafeController.Instance;
        // cityX and cityY include the border ring, so 7x7 gives 25. The result is never less than
        // 1.
        return rc != null ? Math.Max(1, (rc.cityX - 2) * (rc.cityY - 2)) : 25;
    }

    // The first level whose estimate gives exactly this many people.
    internal static string LevelFor(int people)
    {
        int tiles = Tiles();
        foreach (string name in Levels)
            if (float.TryParse(name.TrimEnd('%'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v)
                && Picker.Estimate(tiles, v / 100f) == people) return name;
        return "Custom";
    }

    // 1.0 unless an edit was made. Exact population mode overrides the level.
    internal static float Factor()
    {
        if (Plugin.TargetPeople.Value > 0) return TargetFactor();
        // "150%" gives 1.5. Values are held to 0.05..3, and an unparsable level such as "Custom"
        // gives 1.
        return float.TryParse(Plugin.PopulationLevel.Value.TrimEnd('%'),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture,
            out float p) ? Math.Clamp(p / 100f, 0.05f, 3f) : 1f;
    }

    // Extra bedrooms for a new city: copies existing bedrooms into homes
    // until there are households plus a margin of beds.
    private static int Crowd(CityData cd, int beds, int households)
    {
        // The margin is a twentieth of the households, at least 3. Example: 294 households on 200
        // beds want 294 + 14 - 200 = 108 extra.
        int extra = households + Math.Max(3, households / 20) - beds;
        if (extra <= 0 || cd.residenceDirectory == null) return 0;
        var homes = new List<ResidenceController>();
        foreach (ResidenceController r in cd.residenceDirectory)
            if (r?.bedrooms != null && r.bedrooms.Count > 0) homes.Add(r);
        if (homes.Count == 0) return 0;
        int added = 0;
        // added and i rise together, so the loop runs exactly extra times.
        for (int i = 0; added < extra && i < extra * 4; added++, i++)
        {
            var r = homes[i % homes.Count];		// round robin
            // Each round adds one of the home's existing bedroom entries again: the first on the
            // first pass over all homes, the second on the next, wrapping by the home's current
            // count.
            r.bedrooms.Add(r.bedrooms[(i / homes.Count) % r.bedrooms.Count]);
        }
        return added;
    }

    internal static void OnPopulate()
    {
        try
        {
            CityData cd = CityData.Instance;
            bool editor = false;
            try { editor = GameObject.FindObjectOfType<CityEditorController>() != null; } catch { }
            Plugin.Find("[EDITORPOP] citizens are being made now, city editor " + (editor ? "open" : "not open")
                + ", city " + cd?.cityName + ", setting " + Plugin.PopulationLevel.Value
                + (Plugin.TargetPeople.Value > 0 ? $", Exact people {Plugin.TargetPeople.Value}" : ""));
            if (cd == null || PlannerCheck.PlannedCity()) return;
            float target = Factor();
            float vanilla = cd.populationMultiplier;
            // Never the level's own number: that would scale a multiplier that only
            // exists because of the level. A NEW city has its own, unknown vanilla value.
            float orig = lastSet >= 0f && Math.Abs(vanilla - lastSet) < 0.0001f ? original : vanilla;
            original = orig;
            // At 100% the original is written back and lastSet is cleared, so the next run treats
            // the multiplier as the game's.
            if (Math.Abs(target - 1f) < 0.001f) { cd.populationMultiplier = orig; lastSet = -1f; Plugin.Find($"Population 100%: the game's multiplier {orig:0.###} is kept"); return; }
            float mult = orig * target;
            int beds = 0;
            if (cd.residenceDirectory != null)
                foreach (ResidenceController r in cd.residenceDirectory) if (r != null) beds += Math.Max(1, r.bedrooms?.Count ?? 0);
            int minP = Math.Max(0, Plugin.MinPeople.Value);
            string crowdNote = "";
            // Expected people are round(beds × mult) − 6. When that falls below MinPeople, (minP +
            // 6.5) / beds puts beds × mult half a person above minP + 6, so the count lands at
            // about minP.
            if (beds > 0 && (int)Math.Round(beds * mult) - 6 < minP) { mult = (minP + 6.5f) / beds; crowdNote = $", raised to reach the minimum of {minP} people"; }
            int expected = beds > 0 ? (int)Math.Round(beds * mult) - 6 : 0;
            // An expected count above beds − 6 means more people than bed places.
            if (beds > 0 && expected > beds - 6)
            {
                // a setting above 100% wants more citizens than the houses have
                int added = Crowd(cd, beds, expected);
                if (added > 0)
                {
                    int totalBeds = beds + added;
                    // Example: 200 beds at 1.5 expect 294. With 108 beds added, mult becomes 300 /
                    // 308, so the expected count stays 294 on the larger bed total.
                    mult = (expected + 6f) / totalBeds; // keep the intended size exactly
                    crowdNote += $", {added} bed places added to existing homes (crowded flats, {totalBeds} in all)";
                    beds = totalBeds;
                }
            }
            cd.populationMultiplier = mult;
            lastSet = cd.populationMultiplier;
            Plugin.Find($"Population {Plugin.PopulationLevel.Value}: multiplier {orig:0.###} -> {mult:0.###}, {beds} bed places, expected about {(beds > 0 ? (int)Math.Round(beds * mult) - 6 : 0)} people{crowdNote}");
        }
        catch (Exception e) { Plugin.Find("Population could not be set: " + e.GetType().Name + " " + e.Message); }
    }

    // Counts people, homes and jobs of the finished city.
    internal static void Census(string when)
    {
        try
        {
            CityData cd = CityData.Instance;
            if (cd == null || cd.citizenDirectory == null) return;
            int n = cd.citizenDirectory.Count;
            int homeless = cd.homelessDirectory?.Count ?? 0, jobless = 0, homed = 0, dangling = 0, peakCrowd = 0, big = 0;
            foreach (Citizen c in cd.citizenDirectory)
            {
                if (c == null) continue;
                if (c.job == null || c.job.employer == null) jobless++;
                NewAddress addr = c.home;
                if (addr == null) continue;
                homed++;
                // A citizen whose home does not list them among its inhabitants counts as
                // dangling.
                if (addr.inhabitants == null || !addr.inhabitants.Contains(c)) dangling++;
            }
            if (cd.residenceDirectory != null)
                foreach (ResidenceController r in cd.residenceDirectory)
                    {
                        int q = r?.address?.inhabitants?.Count ?? 0;
                        if (q > peakCrowd) peakCrowd = q;
                        if (q > 4) big++;
                    }
            // People per tile uses the inside tiles, which is citySize less the border ring on
            // each axis.
            Vector2 size = cd.citySize; int insideTiles = Math.Max(0, (int)size.x - 2) * Math.Max(0, (int)size.y - 2);
            int residences = cd.residenceDirectory?.Count ?? 0, jobs = cd.jobsDirectory?.Count ?? 0,
                filled = 0;
            if (cd.jobsDirectory != null)
                foreach (Occupation o in cd.jobsDirectory) if (o != null && o.employee != null) filled++;
            int compCount = cd.companyDirectory?.Count ?? 0;
            Plugin.Find($"census {when}: {n} people ({(insideTiles > 0 ? (float)n / insideTiles : 0f):0.0} per tile), "
                + $"{homeless} homeless, {jobless} without a job, "
                + $"{residences} homes, {jobs} jobs ({filled} filled, {jobs - filled} empty) at {compCount} companies, population setting {Plugin.PopulationLevel.Value}, "
                + $"multiplier {cd.populationMultiplier:0.###}");
            Plugin.Find($"residents {when}: {homed} people have a home, {dangling} of them missing from their home's resident list, "
                + $"fullest home {peakCrowd} people, {big} homes with more than 4");
        }
        catch (Exception e) { Plugin.Find("census failed: " + e.GetType().Name + " " + e.Message); }
    }
}

[HarmonyPatch(typeof(CitizenCreator), nameof(CitizenCreator.Populate))]
internal static class PopulationPatch
{
    /// <summary>
    /// Low priority makes this prefix run after Populate prefixes that have a higher Harmony
    /// priority.
    /// </summary>
    [HarmonyPriority(Priority.Low)]
    private static void Prefix() => Population.OnPopulate();
}

[HarmonyPatch(typeof(CityConstructor), nameof(CityConstructor.FinalizePostSave))]
internal static class PopulationCensus
{
    /// <summary>
    /// Logs the census after FinalizePostSave returns.
    /// </summary>
    private static void Postfix() => Population.Census("after loading");
}
