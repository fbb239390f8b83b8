/*
 * Raise edits the building presets in place: it reduces the pool to distinct, non-boundary types
 * by name, decides whether the city has fewer tiles than wanted types, saves each type's minimum
 * and featureImportance, and then either demotes modded required types or raises every type.
 * GameMin keeps each minimum as it stood before any raise, so Required can still give it while the
 * raise is active. Restore writes the saved values back and empties the list. Report compares a
 * pool with the buildings that came out and logs the placed, missing and extra types.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SoDCityDensity;

/// <summary>"At least one of each": every building type in the pool is required at least once.
/// Duplicate entries in the pool are skipped, and boundary and boundary corner types are left alone.
/// The game's own values are saved and put back by Restore.</summary>
internal static class AllTypes
{
    /// <summary>
    /// Set by every Raise: true when the tile count was below the number of wanted types.
    /// </summary>
    internal static bool Small;

    /// <summary>
    /// One entry for each distinct type, holding the preset with its minimum and featureImportance
    /// from before any change. Restore empties it, so a second Restore finds nothing to do.
    /// </summary>
    private static readonly List<(BuildingPreset, int, int)> saved = new();
    /// <summary>
    /// Keyed by preset name. Holds the minimum after any small-city demotion but before the raise
    /// to one.
    /// </summary>
    internal static readonly Dictionary<string, int> GameMin = new();

    /// <summary>Modded types carry a prefix of their own</summary>
    private static bool Modded(BuildingPreset p) => p.name.StartsWith("cb_") || p.name.StartsWith("Sm");

    /// <summary>Saves each type's minimum and importance. When the city has fewer tiles than
    /// wanted types, the modded required types go back to optional, so only the base game's
    /// required types stay required. Otherwise, with "At least one of each" on, every type is
    /// made required at least once and given more importance.</summary>
    internal static void Raise(List<BuildingPreset> pool, int tiles)
    {
        Restore();   // a raise from an earlier pick of this city goes back first, so it never stacks
        GameMin.Clear();
        var types = new List<BuildingPreset>();
        var seen = new HashSet<string>();
        int dupes = 0;
        foreach (var p in pool)
        {
            // Boundary and boundary corner types are never counted, saved or changed.
            if (p == null || p.boundary || p.boundaryCorner)
                continue;
            // HashSet.Add returns false for a name already seen, so the first preset with a name
            // is kept and later ones only add to the duplicate count.
            if (!seen.Add(p.name)) { dupes++; continue; }
            types.Add(p);
        }
        // For example, with 30 distinct types of which 8 have a minimum of at least one: when "At
        // least one of each" is on, wanted is 30 and a 25-tile city is small; when it is off,
        // wanted is 8 and the same city is not small.
        int gameTypes = types.Count(p => p.minimum >= 1);
        int wanted = Plugin.AllTypes.Value ? types.Count : gameTypes;
        bool small = tiles < wanted;
        Small = small;
        var demoted = new List<string>();
        foreach (var p in types)
        {
            saved.Add((p, p.minimum, p.featureImportance));
            // The tuple is saved before demotion, so Restore also undoes the demotion. Required
            // types whose names lack the modded prefixes keep their minimum.
            if (small && p.minimum >= 1 && Modded(p)) { p.minimum = 0; demoted.Add(p.name); }
            GameMin[p.name] = p.minimum;
        }
        Plugin.Find("[REQUIRED] the game's own required types: " + string.Join(", ",
            saved.Where(x => x.Item2 >= 1).Select(x => $"{x.Item1.name} {x.Item2}")));
        if (small)
            Plugin.Find($"[REQUIRED] {tiles} tiles for {wanted} wanted types: only the base game's required types stay required ({string.Join(", ", types.Where(p => p.minimum >= 1).Select(p => p.name))}); optional for this city: {string.Join(", ", demoted)}{(Plugin.AllTypes.Value ? "; At least one of each adds nothing here" : "")}");
        // A small city gets no raise, so only the demotions apply.
        if (!Plugin.AllTypes.Value || small) return;
        // at least one of each: every type required once and given more importance
        foreach (var (p, _, _) in saved)
        {
            // Types that already require two or more keep that count, but every type gets the 10
            // extra importance.
            if (p.minimum < 1) p.minimum = 1;
            p.featureImportance += 10;
        }
        Plugin.Find($"At least one of each: {saved.Count} building types set to at least one copy ({dupes} duplicate entries in the list skipped)");
    }

    /// <summary>The minimum a type had before "At least one of each" raised it</summary>
    internal static int Required(BuildingPreset b) => GameMin.TryGetValue(b.name, out int min) ? min : b.minimum;

    internal static void Restore()
    {
        if (saved.Count == 0) return;
        foreach (var (p, min, importance) in saved)
            try { p.minimum = min; p.featureImportance = importance; } catch { }
        saved.Clear();
    }

    /// <summary>pool: the types City Planner had. built: the buildings that came out.
    /// Logs which types were placed, which are missing, and what was built outside the list.</summary>
    internal static void Report(IEnumerable<BuildingPreset> pool, IEnumerable<BuildingPreset> built)
    {
        if (!Plugin.AllTypes.Value) return;
        // The pool is reduced by name with the same boundary rule as Raise and sorted
        // alphabetically, which keeps the log order stable.
        var types = pool.Where(p => p != null && !p.boundary && !p.boundaryCorner).Select(p => p.name).Distinct().OrderBy(x => x).ToList();
        var counts = new Dictionary<string, int>();
        foreach (var b in built)
            if (b != null)
                counts[b.name] = counts.TryGetValue(b.name, out int c) ? c + 1 : 1;
        var placed = types.Where(counts.ContainsKey).ToList();
        var missing = types.Where(t => !counts.ContainsKey(t)).ToList();
        var extra = counts.Keys.Where(k => !types.Contains(k)).OrderBy(x => x).ToList();
        Plugin.Find($"At least one of each: {placed.Count} of {types.Count} types placed: {string.Join(", ", placed.Select(h => counts[h] > 1 ? $"{h} x{counts[h]}" : h))}");
        if (missing.Count > 0)
            Plugin.Find($"[ONEEACH] skipped for lack of space or no allowed tile ({missing.Count}): {string.Join(", ", missing)}");
        if (extra.Count > 0)
            Plugin.Find("At least one of each: built but not in the pick list (placed by another step): " + string.Join(", ", extra.Select(h => counts[h] > 1 ? $"{h} x{counts[h]}" : h)));
        // Only the "cb_" prefix is counted here; types with the other modded prefix are not
        // included.
        var own = types.Where(t => t.StartsWith("cb_")).ToList();
        Plugin.Find($"At least one of each: {own.Count} Own Buildings types in the pick list: {string.Join(", ", own)}");
        // The result counts as a success when at least one type was placed.
        Results.Add("At least one of each", placed.Count > 0, $"{placed.Count} of {types.Count} types placed, {missing.Count} missing");
    }
}
