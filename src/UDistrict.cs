/*
 * Reshapes a newly generated city's district tiles before its buildings are chosen. A prefix on
 * city generation clears the shared state. DensityPass.Run then reads every tile and shifts
 * density and land value by the settings, adds a boost on big cities or evens out small ones,
 * clamps both to the configured limits and refreshes block averages once. Run also arms Watcher
 * with the city and its size so that buildings are tallied later, and it logs histograms from
 * before and after. LastTiles links the two patches: clearing it lets the next pass run, and
 * setting it blocks a second shift on the same tiles.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace SoDCityDensity;

[HarmonyPatch(typeof(CityConstructor), nameof(CityConstructor.GenerateNewCity))]
internal static class NewCityPatch
{
    /// <summary>
    /// Clears the tally state and LastTiles before every new generation, so the first density pass
    /// on the new city never takes its tiles for ones already shifted.
    /// </summary>
    private static void Prefix()
    {
        Watcher.Reset();
        DensityPass.LastTiles = IntPtr.Zero; // a new city: run again
    }
}

// Runs before the buildings are picked and changes only the city's tiles.
// Values already shifted on the same tiles are not shifted again.
internal static class DensityPass
{
    /// <summary>
    /// Native pointer of the CityBoundaryAndTiles last shifted. Zero means none, so the next pass
    /// runs.
    /// </summary>
    internal static nint LastTiles;

    /// <summary>
    /// Any exception from Run is logged here instead of escaping into the game's call.
    /// </summary>
    internal static void Prefix(CityBuildings __instance)
    {
        try { Run(__instance); }
        catch (Exception e) { Plugin.Find("density pass failed, the game's values are kept: " + e.GetType().Name + " " + e.Message); }
    }

    /// <summary>
    /// A setting name's position is the number used for the limits: density runs from low = 0 to
    /// veryHigh = 3, and land value from veryLow = 0 to veryHigh = 4. Histogram labels follow the
    /// same order.
    /// </summary>
    private static readonly string[] DNames = { "low", "medium", "high", "veryHigh" };
    private static readonly string[] LNames = { "veryLow", "low", "medium", "high", "veryHigh" };

    /// <summary>
    /// An unknown name falls back to the given end of the range, e.g. MaxDensity "huge" gives 3,
    /// which leaves that limit open.
    /// </summary>
    private static int Idx(string s, string[] names, int fallback)
    {
        int i = Array.IndexOf(names, s);
        return i >= 0 ? i : fallback;
    }

    private static void Run(CityBuildings cb)
    {
        Stopwatch clock = Stopwatch.StartNew();
        CityConstructor cc = GameObject.FindObjectOfType<CityConstructor>();
        if (cc == null || !cc.generateNew) return; // a loaded city: the saved values stand
        if (PlannerCheck.PlannedCity())
        {
            Plugin.Find("City Planner city: its planned districts keep their density and land value, density pass skipped");
            return;
        }
        CityBoundaryAndTiles bat = GameObject.FindObjectOfType<CityBoundaryAndTiles>();
        if (bat == null || bat.cityTiles == null) { Plugin.Find("no city tiles found, nothing changed"); return; }
        // The tiles are copied into a list so that both histograms and the shift loop walk the
        // same set. Null entries are dropped.
        var all = new List<CityTile>();
        var it = bat.cityTiles.GetEnumerator();
        while (it.MoveNext())
        {
            CityTile t = it.Current.Value;
            if (t != null) all.Add(t);
        }
        Vector2 sz = CityData.Instance != null ? CityData.Instance.citySize : Vector2.zero;
        // citySize counts the border ring, so a 7x7 city has 5x5 = 25 inside tiles. With no
        // CityData the size is 0 and the total is 0, which counts as small whenever SmallCityTiles
        // is 0 or more.
        int width = Math.Max(0, (int)sz.x - 2), height = Math.Max(0, (int)sz.y - 2);
        int total = width * height;
        bool big = total >= Plugin.BigCityTiles.Value;
        bool small = total <= Plugin.SmallCityTiles.Value;
        Landmarks.Before(bat, width, height);

        // The before histogram and Watcher.Arm come ahead of the settings checks, so a city is
        // logged and tallied even when the pass is off or already applied.
        string before = Histogram(all);
        Watcher.Arm(cc, cb, width, height);

        if (!Plugin.DensityOn.Value)
        {
            Plugin.Find($"new city {width}x{height} ({total} tiles), density pass off. {before}");
            return;
        }
        if (bat.Pointer == LastTiles)
        {
            Plugin.Find($"buildings picked again on the same {width}x{height} city: density shifts already applied, kept");
            Results.Add("Density pass", true, "already applied to this city earlier, kept");
            return;
        }
        // Recorded before any tile changes, so an exception inside the loop still blocks a second
        // shift on these tiles.
        LastTiles = bat.Pointer;
        int lo = Idx(Plugin.MinDensity.Value, DNames, 0), hi = Idx(Plugin.MaxDensity.Value, DNames, 3);
        int llo = Idx(Plugin.MinLand.Value, LNames, 0), lhi = Idx(Plugin.MaxLand.Value, LNames, 4);
        // Reversed limits are swapped rather than rejected: a min of high and a max of low become
        // the range low..high.
        if (lo > hi) { (lo, hi) = (hi, lo); }
        if (llo > lhi) { (llo, lhi) = (lhi, llo); }
        int changed = 0;
        foreach (var t in all)
        {
            // Order matters. The small-city rule first sets land to medium, then the shifts apply,
            // then the boost tests the shifted land value, and clamping comes last. Example:
            // medium density (1) and high land (3) with Shift +1, LandShift 0 and a big city with
            // DowntownBoost 1 give d 3 and l 3, which the default limits keep.
            int d = (int)t.density, l = (int)t.landValue;
            int d0 = d, l0 = l;
            if (small && Plugin.SmallCityEven.Value) { l = 2; d = Math.Max(d, 1); } // medium, at least medium density
            l += Plugin.LandShift.Value; d += Plugin.Shift.Value;
            if (big && l >= 3) d += Plugin.DowntownBoost.Value;                     // high-value tiles get the boost
            d = Math.Clamp(d, lo, hi); l = Math.Clamp(l, llo, lhi);
            // Only the properties that moved are written, and a tile counts once even if both
            // moved.
            if (d != d0 || l != l0)
            {
                if (l != l0) t.SetLandVlaue((BuildingPreset.LandValue)l);
                if (d != d0) t.SetDensity((BuildingPreset.Density)d);
                changed++;
            }
        }
        if (changed > 0)
        {
            // Averages change only now: refresh them once instead of per tile.
            CityBlocks cbk = GameObject.FindObjectOfType<CityBlocks>();
            if (cbk != null && cbk.blocksDirectory != null)
                foreach (BlockController bc in cbk.blocksDirectory)
                    if (bc != null) { bc.UpdateAverageDensity(); bc.UpdateAverageLandValue(); }
        }
        clock.Stop();
        // noop only picks the log wording for zero changes. It is true when no setting could move
        // any tile for this city size.
        bool noop = Plugin.Shift.Value == 0 && Plugin.LandShift.Value == 0
            && lo == 0 && hi == 3 && llo == 0 && lhi == 4
            && (!small || !Plugin.SmallCityEven.Value)
            && (!big || Plugin.DowntownBoost.Value <= 0);
        Results.Add("Density pass", changed > 0,
            changed > 0 ? $"{changed} of {all.Count} tiles changed"
            : noop ? $"0 of {all.Count} tiles changed: every Density setting is at its default (shifts Normal, full limits, no small or big city rule for this size), so there is nothing to change"
            : $"0 of {all.Count} tiles changed: every tile was already inside the Density limits");
        Plugin.Find($"new city {width}x{height} ({total} tiles{(big ? ", big" : small ? ", small" : "")}): {changed} of {all.Count} tiles changed in {clock.Elapsed.TotalMilliseconds:0.0} ms. "
            + $"Before: {before}. After: {Histogram(all)}");
        if (Plugin.LogPresets.Value) LogPresets();
    }

    /// <summary>
    /// Values outside 0..3 or 0..4 are left out of the counts instead of throwing.
    /// </summary>
    internal static string Histogram(List<CityTile> all)
    {
        var den = new int[4]; var lv = new int[5];
        foreach (var t in all)
        {
            int d = (int)t.density, l = (int)t.landValue;
            if (d >= 0 && d < 4) den[d]++;
            if (l >= 0 && l < 5) lv[l]++;
        }
        return $"density low/med/high/vhigh {den[0]}/{den[1]}/{den[2]}/{den[3]}, land vlow/low/med/high/vhigh {lv[0]}/{lv[1]}/{lv[2]}/{lv[3]}/{lv[4]}";
    }

    // The value ranges on the game's building types, once per city.
    private static void LogPresets()
    {
        var sb = new System.Text.StringBuilder("building types (name: density range, land value range, min, importance, limit, ratio, districts):");
        var list = new List<BuildingPreset>();
        // FindObjectsOfTypeAll returns loaded presets whether or not they are placed. Boundary and
        // corner pieces are skipped, and the rest are sorted by name.
        foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<BuildingPreset>()))
        {
            BuildingPreset p = o.TryCast<BuildingPreset>();
            if (p != null && !p.boundary && !p.boundaryCorner) list.Add(p);
        }
        foreach (var p in System.Linq.Enumerable.OrderBy(list, x => x.name))
            sb.Append($"\n  {p.name}: d {p.densityMinimum}-{p.densityMaximum}, lv {p.landValueMinimum}-{p.landValueMaximum}, min {p.minimum}, imp {p.featureImportance}, limit {p.hardLimit}, ratio {p.desiredRatio:0.###}, {(p.allowedInAllDistricts ? "all" : (p.allowedInDistricts?.Count ?? 0) + " districts")}");
        Plugin.Find(sb.ToString());
    }
}
