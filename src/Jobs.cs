/*
 * A prefix on city generation first undoes any earlier scaling. It then multiplies the minimum and
 * maximum staff positions in every loaded company structure preset, four subordinate levels deep,
 * by the population factor, and keeps the original pair per native pointer. Restore writes the
 * originals back on the next generation, after an error and before the game's FinalizePostSave.
 * The same prefix also logs the latest price quote and warns when the process already uses more
 * memory than the set limit.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace SoDCityDensity
{
    // More jobs: on a grown city the company staff positions are scaled by the
    // population factor. The counts are set only while the city is being built and
    // put back when a new city starts and when the city is saved.

    [HarmonyPatch(typeof(CityConstructor), nameof(CityConstructor.GenerateNewCity))]
    internal static class JobsOnGenerate
    {
        private static void Prefix()
        {
            Jobs.OnGenerate();
            try
            {
                // The price of the build about to start, for the log.
                var quote = Picker.Last;
                if (quote.HasValue) Plugin.Find("new city starts, " + CityCost.LogLine(quote.Value));
            }
            catch { }
            try
            {
                // Warn when the process already holds a lot of memory before the build.
                double gb = System.Diagnostics.Process.GetCurrentProcess().WorkingSet64 /
                            1.073741824e9;
                if (gb > Plugin.MemoryWarnGb.Value)
                    Plugin.Find($"WARNING: the game already uses {gb:0.0} GB before this new city " +
                                "is built. If it crashes or stalls, restart the game first and " + 
                                "generate it straight after the restart.");
            }
            catch { }
        }
    }

    internal static class Jobs
    {
        // Each scaled setting and its value before scaling.
        private static readonly Dictionary<IntPtr, (int, int)> saved =
            new Dictionary<IntPtr, (int, int)>();
        private static readonly List<CompanyStructurePreset.OccupationSettings> changed =
            new List<CompanyStructurePreset.OccupationSettings>();

        // The preset assets are shared by every new city in the process, so the
        // previous scaling is taken back first.
        internal static void OnGenerate()
        {
            Restore("a new city started");
            try
            {
                // Nothing is scaled when the setting is off or PlannedCity() is true.
                if (!Plugin.MoreJobs.Value || PlannerCheck.PlannedCity()) return;
                float f = Population.Factor();
                // A factor of 1.001 or less counts as no growth.
                if (f <= 1.001f) return;
                int presets = 0, roles = 0, before = 0, after = 0;
                // Walks every loaded CompanyStructurePreset, including ones not in the scene;
                // levels below the fourth are not scaled.
                foreach (var u in UnityEngine.Resources.FindObjectsOfTypeAll(Il2CppType.Of<CompanyStructurePreset>()))
                {
                    var cfg = u.TryCast<CompanyStructurePreset>()?.companyStructure;
                    if (cfg == null) continue;
                    presets++;
                    if (cfg.subordinates == null) continue;
                    foreach (var c1 in cfg.subordinates)
                    {
                        if (c1 == null) continue;
                        Scale(c1, f, ref roles, ref before, ref after);
                        if (c1.subordinates == null) continue;
                        foreach (var c2 in c1.subordinates)
                        {
                            if (c2 == null) continue;
                            Scale(c2, f, ref roles, ref before, ref after);
                            if (c2.subordinates == null) continue;
                            foreach (var c3 in c2.subordinates)
                            {
                                if (c3 == null) continue;
                                Scale(c3, f, ref roles, ref before, ref after);
                                if (c3.subordinates == null) continue;
                                foreach (var oc in c3.subordinates)
                                {
                                    if (oc == null) continue;
                                    Scale(oc, f, ref roles, ref before, ref after);
                                }
                            }
                        }
                    }
                }
                Plugin.Find($"More Jobs x{f:0.##}: {roles} staff roles in {presets} company types " +
                            $"scaled (highest positions {before} -> {after} in all)");
            }
            catch (Exception e)
            {
                // If any of it failed, put it all back.
                Restore("error");
                Plugin.Find("More Jobs could not start: " + e.GetType().Name + " " + e.Message);
            }
        }

        private static void Scale(CompanyStructurePreset.OccupationSettings s, float f,
            ref int roles, ref int before, ref int after)
        {
            if (saved.ContainsKey(s.Pointer)) return; // the same asset seen twice in one pass
            saved[s.Pointer] = (s.positionsMinimum, s.positionsMaximum);
            changed.Add(s);
            before += s.positionsMaximum;
            // Math.Round rounds halves to even, and Max keeps both values from dropping. Example:
            // min 1, max 5, f 1.5 gives min 2 and max round(7.5) = 8, so 'before' grows by 5 and
            // 'after' by 8.
            s.positionsMinimum = Math.Max(s.positionsMinimum, (int)Math.Round(s.positionsMinimum * f));
            s.positionsMaximum = Math.Max(s.positionsMinimum, (int)Math.Round(s.positionsMaximum * f));
            after += s.positionsMaximum;
            roles++;
        }

        internal static void Restore(string why)
        {
            // Nothing was scaled, so nothing is logged or touched.
            if (changed.Count == 0) return;
            try
            {
                foreach (var s in changed)
                    if (s != null && saved.TryGetValue(s.Pointer, out var v))
                    {
                        s.positionsMinimum = v.Item1;
                        s.positionsMaximum = v.Item2;
                    }
                Plugin.Find($"More Jobs: {changed.Count} staff roles back to the game's numbers, {why}");
            }
            catch { }
            // Cleared even when writing back threw, so a failed restore is not tried again.
            changed.Clear();
            saved.Clear();
        }
    }

    [HarmonyPatch(typeof(CityConstructor), nameof(CityConstructor.FinalizePostSave))]
    internal static class JobsRestore
    {
        /// <summary>
        /// Puts the original numbers back before the game's FinalizePostSave runs.
        /// </summary>
        private static void Prefix() => Jobs.Restore("city saved");
    }
}
