/*
 * Runs a one-time map audit through repeated calls to Poll, which throttles itself and waits for a
 * started game plus a settling delay before calling Dump once. Dump scans every building in the
 * scene and collects problem strings for each one. It then passes a summary line and the detail
 * lines to Plugin.Find. The static fields carry the throttle time, the deadline and the finished
 * flag between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SoDCityDensity
{
    // Once per started game, a while after loading, checks every building for gaps in its
    // floor numbers, floors without a node map, floors without inside spots and floors with
    // several inside spots that have no room or sit in an empty room. Writes
    //   "[MAPFLOORS] <N> of <M> buildings have floors or rooms missing on the map"
    // and one line per building that is affected.
    internal static class MapFloors
    {
        /// <summary>
        /// True once the audit has run or failed; cleared only while no game is started, so each
        /// new session is audited once.
        /// </summary>
        private static bool done;
        /// <summary>
        /// Earliest unscaled time the body may run again, limiting it to once every 2 seconds.
        /// </summary>
        private static float next;
        /// <summary>
        /// Audit deadline, negative until a started game has been seen.
        /// </summary>
        private static float startAt = -1f;

        /// <summary>
        /// Runs the audit on the first throttled poll at least 10 seconds after the first poll that
        /// saw a started game.
        /// </summary>
        internal static void Poll()
        {
            if (Time.unscaledTime < next) return;
            next = Time.unscaledTime + 2f;
            try
            {
                var session = SessionData.Instance;
                if (session == null || !session.startedGame)
                {
                    done = false;
                    startAt = -1f;
                    return;
                }
                if (done) return;
                if (startAt < 0f)
                {
                    // give the city a while to finish loading
                    startAt = Time.unscaledTime + 10f;
                    return;
                }
                if (Time.unscaledTime < startAt) return;
                done = true;
                Dump();
            }
            catch (Exception e)
            {
                // Marking done on failure stops the same exception from being logged every 2
                // seconds for the rest of the session.
                done = true;
                Plugin.Find("[MAPFLOORS] check failed: " + e.GetType().Name + " " + e.Message);
            }
        }

        private static void Dump()
        {
            var buildings = UnityEngine.Object.FindObjectsOfType<NewBuilding>();
            int buildingCount = 0;
            int affected = 0;
            var details = new List<string>();
            foreach (var b in buildings)
            {
                if (b == null || b.floors == null) continue;
                // Counted before the boundary skip, so boundary pieces are included in the total M
                // but can never be affected.
                buildingCount++;
                string pn = b.preset != null ? b.preset.name : "?";
                if (b.preset != null && (b.preset.boundary || b.preset.boundaryCorner)) continue; // boundary pieces are skipped
                string coords = b.cityTile != null ? (b.cityTile.cityCoord.x + "," + b.cityTile.cityCoord.y) : "?";

                var floorNums = new List<int>();
                foreach (var kvp in b.floors) floorNums.Add(kvp.Key);
                floorNums.Sort();
                var problems = new List<string>();
                if (floorNums.Count > 0)
                {
                    // Walks strictly between the lowest and highest floor keys: for floors -1, 0,
                    // 2 and 5 it checks 0 to 4 and reports 1, 3 and 4 missing.
                    for (int n = floorNums[0] + 1; n < floorNums[floorNums.Count - 1]; n++)
                        if (floorNums.IndexOf(n) < 0) problems.Add("floor " + n + " missing");
                }

                foreach (int num in floorNums)
                {
                    var fl = b.floors[num];
                    if (fl == null || fl.nodeMap == null)
                    {
                        problems.Add("floor " + num + " has no node map");
                        continue;
                    }
                    int total = 0, noRoom = 0, emptyRoom = 0;
                    var empties = new Dictionary<string, int>();
                    foreach (var kvp in fl.nodeMap)
                    {
                        var n = kvp.Value;
                        // Outside nodes are ignored, so total counts only inside spots.
                        if (n == null || n.isOutside) continue;
                        total++;
                        var room = n.room;
                        if (room == null) { noRoom++; continue; }
                        // Only null rooms that are not the base null room count as empty; real
                        // rooms and the base null room are passed over.
                        if (!room.isNullRoom || room.isBaseNullRoom) continue;
                        emptyRoom++;
                        string rtn = room.preset != null ? room.preset.name : (room.roomType != null ? room.roomType.name : ("room " + room.roomID));
                        // Tallies empty-room spots by preset name, falling back to room type name
                        // and then to room ID.
                        empties[rtn] = empties.TryGetValue(rtn, out int c) ? c + 1 : 1;
                    }
                    if (total == 0) { problems.Add("floor " + num + " (" + fl.floorName + ") has no inside spots"); continue; }
                    // Floors with fewer than 4 roomless plus empty-room spots are not reported;
                    // for example, 2 roomless and 1 empty makes 3, which is skipped.
                    if (noRoom + emptyRoom < 4) continue;
                    problems.Add("floor " + num + " (" + fl.floorName + "): " + noRoom + " spots with no room, " + emptyRoom + " in empty rooms of " + total
                        + (empties.Count > 0 ? " [" + string.Join(", ", empties.Select(kv => kv.Key + " " + kv.Value)) + "]" : "")
                        + ", " + (fl.addresses?.Count ?? 0) + " addresses");
                }

                if (problems.Count == 0) continue;
                affected++;
                details.Add("[MAPFLOORS] " + pn + " '" + b.name + "' on tile " + coords + ": " + string.Join("; ", problems));
            }
            // The summary is written before the detail lines even though it is built after them.
            Plugin.Find("[MAPFLOORS] " + affected + " of " + buildingCount + " buildings have floors or rooms missing on the map");
            foreach (string d in details) Plugin.Find(d);
        }
    }
}
