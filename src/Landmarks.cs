/*
 * Prepares city generation by rewriting the city's tile values, tile dictionary order and building
 * type limits, then puts them back afterwards. Before first grades each tile's density and land
 * value by distance from the centre, then reorders the tile dictionary, then raises limits for
 * city halls and shifts echelon floors. Every change is recorded in a static list (oldOrder,
 * raised, echelons, rooms, firms) so that After and Restore can write the recorded values back.
 * After runs once per Before and only restores order, while Restore with "city saved" also undoes
 * the echelon and Homeless changes. All steps catch their own exceptions, so one failing step does
 * not stop the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SoDCityDensity
{
    // Tile order, tile values and extra city halls for city generation.
    internal static class Landmarks
    {
        // The game's own tile order, saved so After can put it back.
        private static List<KeyValuePair<Vector2Int, CityTile>> oldOrder;

        // -------- before generation ----------------------------------------
        internal static void Before(CityBoundaryAndTiles bt, int w, int h)
        {
            // Shape runs before Reorder, so tile values are graded by coordinates and do not
            // depend on the order chosen next; w * h is the tile count used for the hall and type
            // limits below.
            Shape(bt);
            Reorder(bt);
            Swaps.Arm(bt);
            AllTypes.Raise(Swaps.Pool, w * h);
            if (Removed.ExtraHalls) RaiseHalls(w * h);
            ShiftEchelons();
            Homeless.Apply();
        }

        // Moves every echelon building type's first echelon floor by the setting; the
        // original values are put back when the city is saved (Restore).
        private static void ShiftEchelons()
        {
            // A negative setting lowers the first echelon floor and a positive one raises it,
            // within the limits applied below.
            int add = Plugin.EchelonStart.Value;
            if (add == 0) return;
            // Put back anything an earlier go left, so a second Generate does not stack.
            try
            {
                // Writes back the starts recorded by an earlier call before recording new ones, so
                // start always holds the game's value; each write is guarded so one failed preset
                // does not stop the rest.
                foreach (var kv in echelons)
                {
                    var p = kv.Item1; int o = kv.Item2;
                    try { p.echelonFloorStart = o; } catch { }
                }
                echelons.Clear();
                List<string> moved = new List<string>();
                foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<BuildingPreset>()))
                {
                    var b = o.TryCast<BuildingPreset>();
                    if (b == null || !b.buildingFeaturesEchelonFloors) continue;
                    int total = 0;
                    if (b.floorLayouts != null)
                        foreach (var fl in b.floorLayouts)
                            if (fl != null) total += fl.floorsWithThisSetting;
                    int start = b.echelonFloorStart;
                    // The start never goes below floor 1 and is capped at total - 1 when the
                    // preset has more than one floor. For example, start 3 with add -5 gives
                    // Max(1, -2) = 1, and start 5 with add 4 and 8 floors gives Min(9, 7) = 7.
                    int nw = Math.Max(1, start + add);
                    if (total > 1) nw = Math.Min(nw, total - 1);    // never to the top floor
                    // Unchanged presets are not recorded, so Restore touches only presets this
                    // method actually moved.
                    if (nw == start) continue;
                    echelons.Add(new ValueTuple<BuildingPreset, int>(b, start));
                    b.echelonFloorStart = nw;
                    moved.Add(b.name + " " + start + " -> " + nw);
                }
                Results.Add("Echelon Start", moved.Count > 0,
                    moved.Count > 0 ? string.Join(", ", moved) : "no building type with Echelon floors could be moved",
                    false);
            }
            catch (Exception e) { Plugin.Find("Echelon Start failed, the game's floors are kept: " + e.GetType().Name + " " + e.Message); }
        }

        // Sets every tile's density and land value as a function of its distance from the
        // centre of the city's tile extent: the middle is dense and rich, the edges are low.
        private static void Shape(CityBoundaryAndTiles bt)
        {
            // Either setting alone is enough; with both off, no tile is read or written.
            bool dens = Plugin.HeightGradient.Value;
            bool rich = Plugin.RichCentre.Value;
            if (!dens && !rich) return;
            try
            {
                var ts = new List<CityTile>();
                foreach (var kv in bt.cityTiles)
                    if (kv.Value != null) ts.Add(kv.Value);
                // With fewer than two tiles the distances carry no gradient, so the game's values
                // are kept.
                if (ts.Count < 2) return;
                float x0 = ts.Min(t => t.cityCoord.x), x1 = ts.Max(t => t.cityCoord.x);
                float y0 = ts.Min(t => t.cityCoord.y), y1 = ts.Max(t => t.cityCoord.y);
                // The centre is the midpoint of the coordinate bounding box, not the mean of the
                // tiles as in Reorder and Where.
                float cx = (x0 + x1) / 2f, cy = (y0 + y1) / 2f;
                // Starting at 0.001 keeps the division in f away from zero when every tile sits on
                // the centre.
                float max = 0.001f;
                foreach (var t in ts) max = Math.Max(max, Vector2.Distance(new Vector2(t.cityCoord.x, t.cityCoord.y), new Vector2(cx, cy)));
                int changed = 0;
                foreach (var t in ts)
                {
                    // f falls linearly from 1 at the centre to 0 at the tile farthest from it.
                    float f = 1f - Vector2.Distance(new Vector2(t.cityCoord.x, t.cityCoord.y), new Vector2(cx, cy)) / max;   // 1 centre, 0 far edge
                    if (dens)
                    {
                        // Density takes the four steps 0 to 3. A tile at half the largest distance
                        // has f = 0.5, and RoundToInt(1.5) rounds to the even value 2.
                        int d = Mathf.Clamp(Mathf.RoundToInt(f * 3f), 0, 3);
                        // Both the setter and the field are written, and a changed density and a
                        // changed land value each count once, so one tile can add 2 to changed.
                        if ((int)t.density != d) { t.SetDensity((BuildingPreset.Density)d); t.density = (BuildingPreset.Density)d; changed++; }
                    }
                    if (rich)
                    {
                        // Land value takes the five steps 0 to 4, so the same half-way tile gives
                        // RoundToInt(2.0) = 2, the centre gets 4 and the farthest tile 0.
                        int l = Mathf.Clamp(Mathf.RoundToInt(f * 4f), 0, 4);
                        if ((int)t.landValue != l) { t.SetLandVlaue((BuildingPreset.LandValue)l); t.landValue = (BuildingPreset.LandValue)l; changed++; }
                    }
                }
                // Keep the block directory's tile averages in step.
                var blocks = UnityEngine.Object.FindObjectOfType<CityBlocks>();
                // The blocks recompute their averages from the tile values written above, which is
                // why this runs after the tile loop.
                if (blocks != null && blocks.blocksDirectory != null)
                    foreach (var b in blocks.blocksDirectory) { if (b == null) continue; b.UpdateAverageDensity(); b.UpdateAverageLandValue(); }
                Plugin.Find(string.Format("Layout shape: {0}{1}set {2} tile values by distance from the centre",
                    dens ? "Height Gradient " : "", rich ? "Rich Centre " : "", changed));
            }
            catch (Exception e) { Plugin.Find("Layout shape failed, the game's values are kept: " + e.GetType().Name + " " + e.Message); }
        }

        /// <summary>
        /// A fixed multiply-by-31 string hash, so the same seed string always gives the same Random
        /// order; the int arithmetic wraps in the default unchecked context.
        /// </summary>
        private static int SeedHash(string s) { int h = 17; foreach (char ch in s) h = h * 31 + ch; return h; }
        // The seed for the Random order: the layout seed setting joined to the city's own
        // seed, or the city's seed alone when the setting is blank.
        internal static string Seed()
        {
            // A null setting is treated like a blank one.
            string over = Plugin.LayoutSeed.Value?.Trim() ?? "";
            string citySeed = CityData.Instance != null ? (CityData.Instance.seed ?? "") : "";
            // For example, a setting of "abc" and a city seed of "xyz" give "abc|xyz".
            return over.Length == 0 ? citySeed : over + "|" + citySeed;
        }

        /// <summary>
        /// Rebuilds bt.cityTiles in the order chosen by LandmarkMode, keeping each key with its
        /// tile and recording the game's order in oldOrder for After. Any unrecognised mode value
        /// falls through to the Centre ordering.
        /// </summary>
        private static void Reorder(CityBoundaryAndTiles bt)
        {
            string mode = Plugin.LandmarkMode.Value;
            if (mode == "Game") return;
            try
            {
                var dict = bt.cityTiles;
                var entries = new List<KeyValuePair<Vector2Int, CityTile>>();
                // The entries are copied into a plain list first, because the dictionary is
                // cleared before it is refilled.
                foreach (var kv in dict) entries.Add(new KeyValuePair<Vector2Int, CityTile>(kv.Key, kv.Value));
                if (entries.Count < 2) return;

                // This is the mean of the tile keys, so an uneven city pulls the centre toward
                // where most tiles are.
                float cx = 0, cy = 0;
                foreach (var kv in entries) { cx += kv.Key.x; cy += kv.Key.y; }
                cx /= entries.Count; cy /= entries.Count;
                // Squared distance is enough for comparisons and avoids a square root.
                float d2(Vector2Int a, float x, float y) { return (a.x - x) * (a.x - x) + (a.y - y) * (a.y - y); }

                List<KeyValuePair<Vector2Int, CityTile>> ordered;
                string extra = "";
                if (mode == "Random")
                {
                    string seed = Seed();
                    var rng = new System.Random(SeedHash(seed));
                    // Each tile gets one random key and is then sorted by it; OrderBy is stable,
                    // so two equal keys keep the game's relative order.
                    ordered = entries.Select(kv => new { kv, r = rng.Next() }).OrderBy(t => t.r).Select(t => t.kv).ToList();
                    extra = ", seed '" + seed + "'";
                }
                else if (mode == "Spread")
                {
                    // Farthest point sampling over the tiles inside the bounding box's edge: each
                    // next tile maximises the distance to every tile already placed.
                    int x0 = entries.Min(kv => kv.Key.x), x1 = entries.Max(kv => kv.Key.x);
                    int y0 = entries.Min(kv => kv.Key.y), y1 = entries.Max(kv => kv.Key.y);
                    bool Edge(Vector2Int c) { return c.x == x0 || c.x == x1 || c.y == y0 || c.y == y1; }
                    // The tiles on the bounding box's edge are appended after the ordered inner ones.
                    var inner = entries.Where(kv => !Edge(kv.Key)).ToList();
                    var edgeTiles = entries.Where(kv => Edge(kv.Key)).ToList();
                    // minD[k] holds the squared distance from inner tile k to the nearest tile
                    // placed so far.
                    var minD = new float[inner.Count]; for (int k = 0; k < minD.Length; k++) minD[k] = float.MaxValue;
                    // Start at the inner tile nearest the mean of all tiles.
                    int start = 0; float bd = float.MaxValue;
                    // On a 5x5 grid with coordinates 0 to 4, the inner tiles are the 3x3 block 1
                    // to 3, the mean is 2,2, and tile 2,2 starts the order.
                    for (int k = 0; k < inner.Count; k++) { float d = d2(inner[k].Key, cx, cy); if (d < bd) { bd = d; start = k; } }
                    var placed = new bool[inner.Count];
                    int cur = start;
                    ordered = new List<KeyValuePair<Vector2Int, CityTile>>();
                    for (int step = 0; step < inner.Count; step++)
                    {
                        placed[cur] = true; ordered.Add(inner[cur]);
                        int next = -1; float best = -1;
                        for (int k = 0; k < inner.Count; k++)
                        {
                            if (placed[k]) continue;
                            // Only the just-placed tile can lower minD, so each step costs one
                            // pass over the inner tiles and the whole ordering is quadratic in
                            // their count.
                            float dd = Vector2Int.Distance(inner[k].Key, inner[cur].Key); dd *= dd;
                            if (dd < minD[k]) minD[k] = dd;
                            // The strict comparison picks the first tile in the game's order on
                            // ties; after 2,2 on the 5x5 grid, the first inner corner found is
                            // chosen next.
                            if (minD[k] > best) { best = minD[k]; next = k; }
                        }
                        // next stays -1 only when every inner tile has been placed.
                        if (next < 0) break;
                        cur = next;
                    }
                    ordered.AddRange(edgeTiles);   // the edge tiles, last
                }
                else  // Centre
                {
                    // Sorts by squared distance from the mean, with ties kept in the game's order
                    // by the index. On a 3x3 grid with mean 1,1, the middle comes first, then the
                    // four side tiles in game order, then the corners.
                    ordered = entries
                        .Select((kv, i) => new { kv, i, d = d2(kv.Key, cx, cy) })
                        .OrderBy(t => t.d).ThenBy(t => t.i)
                        .Select(t => t.kv).ToList();
                }

                // This is recorded only after the new order has been built, so a failure while
                // building leaves oldOrder null and After does nothing.
                oldOrder = entries;     // keep the game's own order, to put back in After
                // Clearing and re-adding is what makes the dictionary enumerate the tiles in the
                // new order.
                dict.Clear();
                foreach (var kv in ordered) dict.Add(kv.Key, kv.Value);

                Plugin.Find(string.Format("Landmarks {0}: {1} tiles in a new order (centre {2:0.#},{3:0.#}, first {4}, old first {5}{6})",
                    mode, ordered.Count, cx, cy, ordered[0].Key, entries[0].Key, extra));
            }
            catch (Exception e)
            {
                // After a failure, After does not try to restore.
                oldOrder = null;
                Plugin.Find("Landmarks " + mode + " failed, the game's order is kept: " + e.GetType().Name + " " + e.Message);
            }
        }

        // -------- afterwards --------------------------------------------------
        // Puts the game's own tile order back, if the tile count is still the same.
        internal static void After(CityBoundaryAndTiles bt)
        {
            // oldOrder is set only by a Reorder that got past its ordering, so with mode "Game" or
            // after a failed Reorder this returns at once.
            if (oldOrder == null || bt == null) return;
            try
            {
                var dict = bt.cityTiles;
                // A different count means tiles were added or removed during generation, and
                // writing back the saved list would drop or duplicate tiles, so the order is left
                // alone.
                if (dict.Count == oldOrder.Count)
                {
                    dict.Clear();
                    foreach (var kv in oldOrder) dict.Add(kv.Key, kv.Value);
                    Plugin.Find("Landmarks: tile order put back");
                }
                else Plugin.Find(string.Format("Centre Landmarks: tile count changed ({0} -> {1}), order left as it is", oldOrder.Count, dict.Count));
            }
            catch (Exception e) { Plugin.Find("Centre Landmarks: order could not be put back: " + e.GetType().Name + " " + e.Message); }
            // Cleared in every case, so a second After call without a new Before does nothing.
            oldOrder = null;
        }

        // -------- extra landmarks --------------------------------------------
        // "Extra City Halls" raises every city hall building type's minimum and limit to
        // about one per CityHallTiles tiles. The original values are put back by Restore.
        private static readonly List<ValueTuple<BuildingPreset, int, int>> raised = new List<ValueTuple<BuildingPreset, int, int>>();
        /// <summary>
        /// Each preset paired with its echelonFloorStart from before ShiftEchelons moved it; only a
        /// "city saved" Restore or the next ShiftEchelons empties it.
        /// </summary>
        private static readonly List<ValueTuple<BuildingPreset, int>> echelons = new List<ValueTuple<BuildingPreset, int>>();

        // The four tile order modes.
        internal static readonly string[] Modes = { "Game", "Centre", "Spread", "Random" };
        /// <summary>
        /// rooms and firms hold the maxInstances and maximumNumber values RaiseOffices replaced,
        /// and Restore writes them back on every call.
        /// </summary>
        private static readonly List<ValueTuple<AddressPreset, int>> rooms = new List<ValueTuple<AddressPreset, int>>();
        private static readonly List<ValueTuple<CompanyPreset, int>> firms = new List<ValueTuple<CompanyPreset, int>>();

        /// <summary>
        /// Spaces are removed and the match ignores case, so names containing "City Hall" or
        /// "cityhall" both count.
        /// </summary>
        private static bool IsHall(BuildingPreset b) { return b.name != null && b.name.Replace(" ", "").IndexOf("CityHall", StringComparison.OrdinalIgnoreCase) >= 0; }

        // One hall per CityHallTiles tiles (at least 4).
        private static void RaiseHalls(int tiles)
        {
            try
            {
                // Writing back earlier raises first means the values recorded below are always the
                // game's, even across repeated generations.
                Restore("before a new pick");    // put any earlier raise right
                // The setting is clamped to at least 4 tiles per hall, and want is at least 1. For
                // example, 400 tiles at one per 100 gives want 4.
                int per = Math.Max(4, Plugin.CityHallTiles.Value);
                int want = Math.Max(1, tiles / per);
                // Only non-boundary hall types are counted; their number decides whether want is
                // split between types.
                int existing = 0;
                foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<BuildingPreset>()))
                {
                    var b = o.TryCast<BuildingPreset>();
                    if (b != null && !b.boundary && !b.boundaryCorner && IsHall(b)) existing++;
                }
                // With several city hall types loaded, the wanted count is split between them.
                RaiseOffices(Math.Max(existing, want * Math.Max(1, existing)) + 1);
                // The wanted total is split between the types and rounded up; for example, 2 types
                // and want 5 gives (5 + 1) / 2 = 3 each.
                if (existing > 1 && want > existing) want = (want + existing - 1) / existing;
                else if (existing > 1)
                {
                    // Reached when several types are loaded and want is no more than their count,
                    // so the building limits stay as they are.
                    Plugin.Find(string.Format("Extra City Halls: {0} city hall types are loaded, so the game already places {1}; {2} tiles asks for {3}, nothing to add", existing, existing, tiles, want));
                    return;
                }
                // With want 1, or a split that comes to 1, the limits stay as they are.
                if (want <= 1)
                {
                    Plugin.Find(string.Format("Extra City Halls: {0} tiles, one city hall per {1} tiles, so the game's single hall is kept", tiles, per));
                    return;
                }
                foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<BuildingPreset>()))
                {
                    var b = o.TryCast<BuildingPreset>();
                    if (b == null || b.boundary || b.boundaryCorner || !IsHall(b)) continue;
                    // The original minimum and limit are recorded before they are changed, so
                    // Restore can write back the exact values.
                    raised.Add(new ValueTuple<BuildingPreset, int, int>(b, b.minimum, b.hardLimit));
                    // Max only ever raises a value: a preset whose minimum or limit is already
                    // above want keeps it.
                    b.minimum = Math.Max(b.minimum, want);
                    b.hardLimit = Math.Max(b.hardLimit, want);
                    Plugin.Find(string.Format("Extra City Halls: {0} minimum {1} -> {2}, limit {3} -> {4} ({5} tiles, one per {6})",
                        b.name, raised[raised.Count - 1].Item2, b.minimum, raised[raised.Count - 1].Item3, b.hardLimit, tiles, per));
                }
                if (raised.Count == 0) Plugin.Find("Extra City Halls: no city hall building type found, nothing changed");
            }
            catch (Exception e) { Restore("error"); Plugin.Find("Extra City Halls failed, the game's values are kept: " + e.GetType().Name + " " + e.Message); }
        }

        // Every address preset that belongs to a city hall (limited to a city hall building,
        // or with a company named as one), and its company, get a limit of the wanted number
        // of halls. The originals go back in Restore, like the building limits.
        private static void RaiseOffices(int halls)
        {
            try
            {
                int offices = 0, companies = 0;
                // A preset counts as a city hall office if any building it is limited to is a hall
                // type, or if its company's name contains "CityHall" in any case.
                foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<AddressPreset>()))
                {
                    var p = o.TryCast<AddressPreset>();
                    if (p == null) continue;
                    bool own = false;
                    if (p.limitToBuildings != null)
                        foreach (var b in p.limitToBuildings)
                            if (b != null && IsHall(b)) { own = true; break; }
                    if (!own && p.company != null && p.company.name.IndexOf("CityHall", StringComparison.OrdinalIgnoreCase) >= 0) own = true;
                    if (!own) continue;
                    // Only a positive limit below halls is changed; a limit of zero or less, or
                    // one already high enough, is left as it is and not recorded.
                    if (p.maxInstances > 0 && p.maxInstances < halls)
                    {
                        rooms.Add(new ValueTuple<AddressPreset, int>(p, p.maxInstances));
                        p.maxInstances = halls;
                        offices++;
                    }
                    var co = p.company;
                    // Several office presets can share a company, so the company's native Pointer
                    // is checked against the list to record its original maximum once.
                    if (co != null && co.maximumNumber > 0 && co.maximumNumber < halls && !firms.Exists(f => f.Item1.Pointer == co.Pointer))
                    {
                        firms.Add(new ValueTuple<CompanyPreset, int>(co, co.maximumNumber));
                        co.maximumNumber = halls;
                        companies++;
                    }
                }
                Plugin.Find(string.Format("Extra City Halls: {0} city hall office types and {1} city hall companies now allow {2} per city, so every hall gets staff and items", offices, companies, halls));
            }
            catch (Exception e) { Plugin.Find("Extra City Halls offices failed, the game's values are kept: " + e.GetType().Name + " " + e.Message); }
        }

        /// <summary>
        /// why both appears in the log line and selects the work done: only "city saved" also
        /// undoes the Homeless and Echelon Start changes. The office, company and hall limits are
        /// written back on every call, and the AllTypes ones on every call but RaiseHalls' own.
        /// </summary>
        internal static void Restore(string why)
        {
            // Homeless changes are put back only when the city is saved.
            if (why == "city saved") Homeless.Restore();
            // Echelon Start changes likewise.
            if (why == "city saved")
            {
                // The same write-back as at the top of ShiftEchelons, guarded per preset.
                foreach (var kv in echelons)
                {
                    var p = kv.Item1; int o = kv.Item2;
                    try { p.echelonFloorStart = o; } catch { }
                }
                echelons.Clear();
            }
            // Each write is guarded on its own, so one preset that fails keeps the rest from being
            // skipped.
            foreach (var kv in rooms)
                try { kv.Item1.maxInstances = kv.Item2; } catch { }
            foreach (var kv in firms)
                try { kv.Item1.maximumNumber = kv.Item2; } catch { }
            rooms.Clear();
            firms.Clear();
            // RaiseHalls runs right after AllTypes.Raise, whose raise stays for the pick.
            if (why != "before a new pick" && why != "error") AllTypes.Restore();
            // The hall message is logged only when limits were actually raised, so calls with
            // nothing to undo stay quiet apart from the work above.
            if (raised.Count == 0) return;
            foreach (var kv in raised)
                try { kv.Item1.minimum = kv.Item2; kv.Item1.hardLimit = kv.Item3; } catch { }
            Plugin.Find(string.Format("Extra City Halls: {0} city hall type(s) back to the game's values ({1})", raised.Count, why));
            raised.Clear();
        }

        // Each must-have building, its tile, and how far it is from the mean of the
        // buildings' tiles.
        internal static string Where(System.Collections.Generic.List<NewBuilding> dir)
        {
            try
            {
                // The centre is the mean of the tiles of every building with a tile, including
                // those filtered out below.
                var pts = new List<UnityEngine.Vector2Int>();
                foreach (var nb in dir)
                    if (nb != null && nb.cityTile != null) pts.Add(nb.cityTile.cityCoord);
                if (pts.Count == 0) return "";
                float cx = (float)pts.Average(t => t.x), cy = (float)pts.Average(t => t.y);
                var parts = new List<string>();
                foreach (var nb in dir)
                {
                    if (nb == null || nb.preset == null || nb.cityTile == null) continue;
                    // Only building types with a minimum of at least one, no boundaries.
                    if (nb.preset.boundary || nb.preset.boundaryCorner || nb.preset.minimum < 1) continue;
                    var c = nb.cityTile.cityCoord;
                    // Straight-line distance in tiles; for example, with a centre of 10,10, a
                    // building at 13,14 shows 5.0.
                    parts.Add(string.Format("{0} {1},{2} ({3:0.0})", nb.preset.name, c.x, c.y,
                        UnityEngine.Mathf.Sqrt((c.x - cx) * (c.x - cx) + (c.y - cy) * (c.y - cy))));
                }
                return string.Format("must-have buildings, tile and distance from the centre {0:0.#},{1:0.#}: {2}", cx, cy, string.Join(", ", parts));
            }
            catch (Exception e) { return "positions failed: " + e.GetType().Name; }
        }
    }
}
