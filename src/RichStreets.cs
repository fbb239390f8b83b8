/*
 * Keeps the chosen street junk furniture off streets with high land value. At the start of each
 * city build, the configured junk names are matched against the furniture groups allowed on
 * streets, and the land value threshold is turned into an index. While the city is built, a
 * postfix on the game's placement search drops the chosen spot when a junk group is about to go on
 * a high-value street tile, and counts each refusal. After the final post-save step, the count is
 * reported to Results as a late option. Static fields carry this state and are reset at each
 * build.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;

// Keeps the chosen street junk furniture off rich streets.
namespace SoDCityDensity
{
    internal static class RichStreets
    {
        /// <summary>
        /// Groups are stored by their native Pointer, not the wrapper object, so matching goes by
        /// the underlying object.
        /// </summary>
        private static readonly HashSet<nint> grit = new HashSet<nint>();
        private static bool armed;
        /// <summary>
        /// An index into the land value scale, from 0 to 4.
        /// </summary>
        private static int minLand;
        internal static int refused;

        internal static void OnGenerate()
        {
            // Reset before the try block, so a skipped or failed start leaves nothing refused.
            armed = false;
            grit.Clear();
            refused = 0;
            try
            {
                if (!Plugin.CleanRichStreets.Value || PlannerCheck.PlannedCity()) return;
                // Each name is trimmed and empty entries are dropped, so "a, b, " matches "a" and
                // "b".
                var names = Plugin.GritNames.Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                var found = new List<string>();
                var all = Toolbox.Instance.allFurnitureClusters;
                for (var i = 0; i < all.Count; i++)
                {
                    var c = all[i];
                    // Only groups allowed on streets can match, and the break adds each group once
                    // even if several names match it.
                    if (c == null || !c.allowOnStreets) continue;
                    foreach (var n in names)
                        if (c.name.IndexOf(n.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            grit.Add(c.Pointer);
                            found.Add(c.name);
                            break;
                        }
                }
                var scale = new[] { "veryLow", "low", "medium", "high", "veryHigh" };
                // For example, "high" gives 3. An unrecognised value gives -1, which is clamped to
                // 0, so every land value then counts as high enough.
                minLand = Math.Max(0, Array.IndexOf(scale, Plugin.GritFreeFrom.Value));
                // Armed only when at least one group matched, so an empty match turns Refuse off
                // completely.
                armed = grit.Count > 0;
                Plugin.Find($"Clean Rich Streets: {grit.Count} street junk groups kept off tiles with land value " +
                    $"{Plugin.GritFreeFrom.Value} or higher ({string.Join(", ", found)})");
            }
            catch (Exception e) { Plugin.Find("Clean Rich Streets could not start: " + e.GetType().Name + " " + e.Message); }
        }

        internal static bool Refuse(NewRoom room, FurnitureCluster cluster, FurnitureClusterLocation result)
        {
            // The cheap checks run first, so placements that are not junk return before the room
            // or tile is read.
            if (!armed || cluster == null || !grit.Contains(cluster.Pointer)) return false;
            if (room?.gameLocation?.thisAsStreet == null) return false;
            var t = result.anchorNode?.tile?.cityTile;
            // The tile's land value, taken as an integer, must be at least minLand; with minLand
            // 3, tiles at 3 and 4 are refused.
            if (t == null || (int)t.landValue < minLand) return false;
            // the count may be raised from more than one thread,
            // so it is kept with an atomic add
            System.Threading.Interlocked.Increment(ref refused);
            return true;
        }

        internal static void Report()
        {
            // Counts as an effect only if the option matched groups and refused at least one
            // piece.
            if (Plugin.CleanRichStreets.Value)
                Results.Add("Clean Rich Streets", armed && refused > 0,
                    !armed ? "no street furniture group matched '" + Plugin.GritNames.Value + "' (or a City Planner city)"
                    : refused > 0 ? $"{refused} street junk pieces left out on rich streets"
                    : "no junk piece was about to go on a street with land value " + Plugin.GritFreeFrom.Value + " or higher",
                    isLate: true);
            // Disarming after the report means placements outside a city build are never refused.
            armed = false;
        }
    }

    // Sets up the junk groups at the start of each city build.
    [HarmonyPatch(typeof(CityConstructor), "GenerateNewCity")]
    internal static class RichStreetsOnGenerate
    {
        /// <summary>
        /// Runs as a prefix, so the groups are set up before generation places any furniture.
        /// </summary>
        private static void Prefix() => RichStreets.OnGenerate();
    }

    [HarmonyPatch(typeof(GenerationController), "GetBestFurnitureClusterLocation")]
    internal static class RichStreetsPlace
    {
        private static void Postfix(NewRoom room, FurnitureCluster cluster, ref FurnitureClusterLocation __result)
        {
            // Setting the result to null replaces the game's chosen location with none. If
            // anything throws, the game's choice is left as it was.
            try { if (__result != null && RichStreets.Refuse(room, cluster, __result)) __result = null; }
            catch { }
        }
    }

    [HarmonyPatch(typeof(CityConstructor), "FinalizePostSave")]
    internal static class RichStreetsReport
    {
        private static void Postfix()
        {
            // A failure here only loses the log line and never stops the save from finishing.
            try { RichStreets.Report(); } catch { }
        }
    }
}
