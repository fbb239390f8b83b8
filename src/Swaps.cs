/*
 * Rewrites the building type the game picks for each tile of its generated city, then logs how
 * each enabled option turned out. Arm reads the tile grid and the building types once per layout
 * and sets the active flag. The game then calls Choose with each pick, where the type passes the
 * switches in a fixed order, and Placed with each building it sets up, which fills placed and
 * pushes lastSetup forward. Every rule in Choose reads placed as it grows, so it sees only tiles
 * set up earlier. Poll calls Finish about two seconds after the last Placed, or Disarm calls it at
 * teardown; Finish writes the reports and empties placed and tiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using UnityEngine;

namespace SoDCityDensity;

internal static class Swaps
{
    // --- the building pick ---
    // Each tile's building starts as the game's own pick and then passes
    // the enabled switches in turn: the random roll or the height ladder,
    // the centre's landmarks, the central plaza or the night-life street,
    // varied neighbours, the plaza swap, the spread of repeats and
    // eateries, one of each type, the parks and a single city hall.
    // Once the pick has gone quiet the option results are written.

    // the building chosen on each tile, remembered
    static readonly Dictionary<Vector2Int, BuildingPreset> placed = new Dictionary<Vector2Int, BuildingPreset>();
    /// <summary>
    /// Every tile of the layout by coordinate, filled by Arm with the non-null entries only;
    /// EaterySpread uses it for the free-tile count and Report for the centre and edge comparison.
    /// </summary>
    static readonly Dictionary<Vector2Int, CityTile> tiles = new Dictionary<Vector2Int, CityTile>();
    /// <summary>
    /// True from a successful Arm until Finish; while it is false, Choose and Placed return at once
    /// and the game's picks stand unchanged.
    /// </summary>
    static bool active;
    /// <summary>
    /// Every building type that is not a boundary piece and not disabled, sorted by name, so lists
    /// filtered from it keep a fixed order for the hash-indexed picks.
    /// </summary>
    static List<BuildingPreset> pool = new List<BuildingPreset>();
    /// <summary>
    /// The tiles kept for the Centre First types; a type from that list is only ever put here.
    /// </summary>
    static List<Vector2Int> inner = new List<Vector2Int>();
    /// <summary>
    /// Hash of the seed characters, mixed into every position hash, so the same coordinate gives
    /// different picks under a different seed.
    /// </summary>
    static int salt;
    static readonly List<string> nightNamesUsed = new List<string>();
    static readonly List<string> centreUsed = new List<string>();
    /// <summary>
    /// Unscaled time of arming or of the latest Placed call; -1 means no report is pending.
    /// </summary>
    static float lastSetup = -1f;
    /// <summary>
    /// The playable tile nearest the middle of the grid, with ties going to the lower x and then
    /// the lower y.
    /// </summary>
    static Vector2Int plazaTile;
    /// <summary>
    /// The y row turned into the night-life street, the floor of the grid's middle row.
    /// </summary>
    static int nightRow;
    /// <summary>
    /// Bounding rectangle of the tile coordinates; tiles on its outer rows and columns are the ring
    /// that Edge excludes from every switch.
    /// </summary>
    static int x0, x1, y0, y1;
    /// <summary>
    /// Per-city counters for the report; Arm sets them back to zero, apart from heightDone, which
    /// is reset only once the layout has passed the size check.
    /// </summary>
    static int plazaDone = 0;
    static int nightDone;
    static int variedDone;
    static int randomDone;
    static int randomChanged;
    static int centreDone;
    /// <summary>
    /// Middle of the grid, which may fall halfway between tiles: x from 0 to 9 gives cx 4.5.
    /// </summary>
    static float cx;
    static float cy;
    static int heightDone;
    /// <summary>
    /// Distance of the farthest playable tile from the middle; the height ladder divides by it.
    /// </summary>
    static float maxPlay = 1f;
    static int oneOrder;
    static int oneSwapped;
    static int spreadDone;
    static int plazaOther;
    /// <summary>
    /// Chebyshev distance below which two eateries count as too close: at 3, eateries at x 0 and x
    /// 3 on the same row are far enough apart, at x 0 and x 2 they are not.
    /// </summary>
    const int EateryGap = 3;
    // read-only view of the building pool for other switches
    internal static List<BuildingPreset> Pool
    {
        get { return pool; }
    }

    // Called after the city layout is built and before buildings are
    // placed. Reads the layout and the building list, then waits: the
    // game's own building pick still runs after this returns and the
    // choices are made then.
    internal static void Arm(CityBoundaryAndTiles bt)
    {
        // Off first, so a failure anywhere below leaves Choose doing nothing and the game's picks
        // stand.
        active = false;
        // Everything from the previous city is dropped, so each report covers one building pick
        // only.
        placed.Clear();
        tiles.Clear();
        nightNamesUsed.Clear();
        centreUsed.Clear();
        centreDone = 0;
        randomChanged = 0;
        randomDone = 0;
        variedDone = 0;
        nightDone = 0;
        plazaDone = 0;
        lastSetup = -1f;
        oneSwapped = 0;
        oneOrder = 0;
        eateryKept = 0;
        eateryMoved = 0;
        spreadDone = 0;
        plazaOther = 0;
        plazaSwapped = 0;
        gameAsked.Clear();
        // Called before the layout is read, so it runs even when the grid turns out too small to
        // arm.
        Locks.Begin();
        try
        {
            // coords takes every key, tiles only the keys whose tile object is not null.
            List<Vector2Int> coords = new List<Vector2Int>();
            Il2CppSystem.Collections.Generic.Dictionary<Vector2Int, CityTile>.Enumerator e = bt.cityTiles.GetEnumerator();
            while (e.MoveNext())
            {
                Il2CppSystem.Collections.Generic.KeyValuePair<Vector2Int, CityTile> kv = e.Current;
                coords.Add(kv.Key);
                if (kv.Value != null) tiles[kv.Key] = kv.Value;
            }
            // Fewer than nine tiles: active stays false and the game picks alone. A grid with no
            // inner tile makes playable empty, and First below then throws into the catch, which
            // logs it.
            if (coords.Count < 9) return;

            // Bounds from the keys themselves, so a hole inside the grid does not move the ring.
            x0 = coords.Min(delegate (Vector2Int c) { return c.x; });
            x1 = coords.Max(delegate (Vector2Int c) { return c.x; });
            y0 = coords.Min(delegate (Vector2Int c) { return c.y; });
            y1 = coords.Max(delegate (Vector2Int c) { return c.y; });
            // Example: x from 0 to 8 gives cx 4, so the tiles at x 4 are the middle column.
            cx = (x0 + x1) / 2f;
            cy = (y0 + y1) / 2f;

            // Every playable tile, nearest the middle first.
            List<Vector2Int> playable = coords.Where(delegate (Vector2Int c) { return !Edge(c); })
                .OrderBy(delegate (Vector2Int c) { return (c.x - cx) * (c.x - cx) + (c.y - cy) * (c.y - cy); })
                .ThenBy(delegate (Vector2Int c) { return c.x; })
                .ThenBy(delegate (Vector2Int c) { return c.y; })
                .ToList();
            plazaTile = playable.First();
            // The fallback of 1 keeps the later division in the height ladder away from zero.
            maxPlay = playable.Count > 0 ? playable.Max(delegate (Vector2Int k) { return Mathf.Sqrt((k.x - cx) * (k.x - cx) + (k.y - cy) * (k.y - cy)); }) : 1f;
            heightDone = 0;
            floors.Clear();

            // The inner tiles for the protected buildings: the tiles
            // nearest the middle, one per name in Centre First and two
            // to spare, the plaza tile left out.
            int protecteds = Plugin.CentreFirst.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Length;
            // Example: a Centre First value of "A,B,C" gives 3 names and so the 5 nearest tiles.
            // The plaza tile is skipped only while the central plaza is on, because otherwise it
            // can hold a landmark.
            inner = playable.Where(delegate (Vector2Int c) { return !Plugin.CentralPlaza.Value || c != plazaTile; })
                .Take(protecteds + 2).ToList();
            // Example: y from 0 to 9 gives cy 4.5, so the street runs along y 4.
            nightRow = Mathf.FloorToInt(cy);

            pool = new List<BuildingPreset>();
            // Resources.FindObjectsOfTypeAll returns every loaded object of the type, not only
            // those in the scene; TryCast gives null for anything that is not a BuildingPreset.
            foreach (UnityEngine.Object o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<BuildingPreset>()))
            {
                BuildingPreset b = o.TryCast<BuildingPreset>();
                if (b != null && !b.boundary && !b.boundaryCorner && !b.disable) pool.Add(b);
            }
            // Sorting by name fixes the order of every list built from the pool, so the same seed,
            // coordinate and list always give the same type.
            pool = pool.OrderBy(delegate (BuildingPreset b) { return b.name; }).ToList();
            salt = 0;
            // A rolling hash over the seed characters: each character is added after multiplying
            // the running value by 31.
            foreach (char c in Landmarks.Seed()) salt = salt * 31 + c;
            active = true;
            // Setting lastSetup here lets Poll finish even if no building is ever placed; Finish
            // then takes its empty-placed branch.
            lastSetup = Time.unscaledTime;
            Plugin.Find("Swaps armed: landmarks " + Plugin.LandmarkMode.Value
                + ", random " + (Plugin.RandomBuildings.Value ? "on" : "off")
                + ", plaza " + (Plugin.CentralPlaza.Value ? plazaTile.ToString() : "off")
                + ", night-life " + (Removed.Nightlife ? "row y=" + nightRow : "off")
                + ", varied neighbours " + (Plugin.VariedNeighbours.Value ? "on" : "off")
                + ", " + pool.Count + " building types");
        }
        catch (Exception e)
        {
            // A failed arm never leaves half-read state active.
            active = false;
            Plugin.Find("Swaps could not be armed, the game's choices are kept: " + e.GetType().Name + " " + e.Message);
        }
    }

    // Called once per frame. The building pick runs again when the whole
    // city is rebuilt, so the report is written only after a couple of
    // seconds with no new choices.
    internal static void Poll()
    {
        // Nothing is pending when the switches are off or no setup time has been set.
        if (!active || lastSetup < 0f) return;
        // Example: a building placed at 10.0 s holds the report until 12.0 s, and another placed
        // at 11.5 s moves it to 13.5 s.
        if (Time.unscaledTime - lastSetup < 2f) return;
        Finish();
    }

    // Called when the city is taken down: a report still pending is
    // written now.
    internal static void Disarm()
    {
        // Finish clears active, so a report already written is not written again.
        if (active) Finish();
    }

    static void Finish()
    {
        // Cleared before anything else, so Choose and Placed stop at once and Poll does not call
        // Finish a second time.
        active = false;
        try
        {
            // A failure here is swallowed, so the report still follows.
            Landmarks.Restore("buildings picked");
        }
        catch { }
        if (placed.Count == 0)
        {
            // the ring passed before the game picked buildings:
            // no building pick to report on.
            try { LandmarksAfterPick.Postfix(); } catch { }
            // This branch writes no option results and returns before placed and tiles are
            // cleared.
            PickStart.Picking = false;
            Plugin.Find("building list was read but no building was set up: not a building pick, no option results written");
            return;
        }
        // Each part of the report sits in its own try, so one failing part does not stop the ones
        // after it.
        try { Report(); }
        catch (Exception e) { Plugin.Find("option results could not be written: " + e.GetType().Name + " " + e.Message); }
        try { Locks.Report(); }
        catch { }
        try { AllTypes.Report(pool, placed.Values); }
        catch { }
        try
        {
            if (Plugin.SpreadSame.Value)
            {
                // how close the chosen eateries stand to each other, and
                // each eatery type against the game's minimum and limit
                List<KeyValuePair<Vector2Int, BuildingPreset>> eats = placed.Where(delegate (KeyValuePair<Vector2Int, BuildingPreset> kv)
                    { return !Edge(kv.Key) && IsEatery(kv.Value); }).ToList();
                int eatLeft = 0;
                // Each pair is counted once, because k always runs past i. Example: eateries at
                // (2,2) and (4,3) are 2 apart and count as a pair.
                for (int i = 0; i < eats.Count; i++) for (int k = i + 1; k < eats.Count; k++)
                        if (Math.Max(Math.Abs(eats[i].Key.x - eats[k].Key.x), Math.Abs(eats[i].Key.y - eats[k].Key.y)) < EateryGap) eatLeft++;
                Plugin.Find("[EATERY] chosen tiles: " + string.Join(", ", eats.Select(delegate (KeyValuePair<Vector2Int, BuildingPreset> kv)
                    { return kv.Value.name + " " + kv.Key.x + "," + kv.Key.y; })) + "; " + eateryMoved + " moved, " + eateryKept + " kept, " + eatLeft + " pairs still closer than " + EateryGap);
                // Types below their minimum, counted by name; several presets sharing a name are
                // grouped into one entry.
                List<string> eatShort = pool.Where(delegate (BuildingPreset b) { return IsEatery(b) && ByName(b.name) < b.minimum; })
                    .GroupBy(delegate (BuildingPreset b) { return b.name; }).Select(delegate (IGrouping<string, BuildingPreset> g)
                    { return g.Key + " " + ByName(g.Key) + "/" + g.First().minimum; }).ToList();
                if (eatShort.Count > 0) Plugin.Find("[EATERY] required eateries short: " + string.Join(", ", eatShort));
                // One line per eatery name. The minimum and the hard limit are the largest found
                // among the presets sharing that name.
                foreach (IGrouping<string, BuildingPreset> g in pool.Where(IsEatery).GroupBy(delegate (BuildingPreset b) { return b.name; }))
                {
                    BuildingPreset b = g.First();
                    int placedN = ByName(b.name);
                    int req = g.Max(delegate (BuildingPreset x) { return x.minimum; });
                    int hard = g.Max(delegate (BuildingPreset x) { return x.hardLimit; });
                    int asked;
                    // A name the game never asked for leaves asked at 0.
                    gameAsked.TryGetValue(b.name, out asked);
                    // Example: 3 placed against a minimum of 1 reads "1 from the minimum, 2 from
                    // the game's demand pick"; 1 placed against a minimum of 2 reads "all 1 are
                    // the game's required minimum".
                    string verdict = placedN == 0 ? "none placed"
                        : placedN <= req ? "all " + placedN + " are the game's required minimum"
                        : Math.Min(placedN, req) + " from the minimum, " + (placedN - req) + " from the game's demand pick";
                    Plugin.Find("[EATERY] type " + b.name + ": " + placedN + " placed, game minimum " + req
                        + ", game limit " + (hard > 0 ? hard.ToString() : "none") + ", game's pick asked for it " + asked
                        + " times; " + verdict);
                }
                // The result passes when at least one eatery was moved, or when no close pair is
                // left.
                Results.Add("Eatery spread", eateryMoved > 0 || eatLeft == 0, eats.Count + " eateries, " + eateryMoved + " moved apart, " + eatLeft + " pairs closer than " + EateryGap + " tiles");
            }
        }
        catch (Exception e) { Plugin.Find("[EATERY] report failed: " + e.Message); }
        try
        {
            // buildings of the same type standing next to each other,
            // after the whole pass, each pair listed once
            List<string> cl = new List<string>();
            foreach (KeyValuePair<Vector2Int, BuildingPreset> kv in placed)
            {
                // Ring tiles and boundary pieces are never counted as clusters.
                if (Edge(kv.Key) || kv.Value.boundary || kv.Value.boundaryCorner) continue;
                foreach (Vector2Int n in Around(kv.Key))
                {
                    // Only neighbours that come later in (x, y) order are kept, so each pair is
                    // listed once. For (3,3), the neighbours (4,2) and (3,4) are checked; (3,2)
                    // and (2,4) are skipped.
                    if (n.x <= kv.Key.x && (n.x != kv.Key.x || n.y <= kv.Key.y)) continue;
                    BuildingPreset other;
                    // the bindings do not offer reference equality: compare pointers
                    if (placed.TryGetValue(n, out other) && other.Pointer == kv.Value.Pointer && !Edge(n)) cl.Add(kv.Value.name + " " + kv.Key.x + "," + kv.Key.y + "+" + n.x + "," + n.y);
                }
            }
            Plugin.Find("clusters: " + cl.Count + " touching pairs of the same type"
                + (cl.Count > 0 ? ": " + string.Join("; ", cl) : ""));
            if (Plugin.SpreadSame.Value)
            {
                Results.Add("Spread same type", spreadDone > 0, spreadDone + " repeats moved away from their kind, " + cl.Count + " touching pairs left");
            }
        }
        catch { }
        // Parks are counted here by IsPark name rules, the same ones the parks rule uses in
        // Choose.
        if (Plugin.PlazaSwap.Value)
        {
            // the parks and shopping plazas in the finished city,
            // against the parks required
            IEnumerable<string> parkHave = placed.Values.Where(delegate (BuildingPreset b) { return IsPark(b); })
                .GroupBy(delegate (BuildingPreset b) { return b.name; })
                .Select(delegate (IGrouping<string, BuildingPreset> g) { return g.Key + " x" + g.Count(); });
            Plugin.Find("[PARKS] final: " + string.Join(", ", parkHave) + " (" + ParksPlaced() + " parks, " + ParksRequired() + " required), plazas " + placed.Values.Count(delegate (BuildingPreset b) { return b.name.IndexOf("ShoppingPlaza", StringComparison.OrdinalIgnoreCase) >= 0; }));
        }
        // The detail tells apart a plaza type that is not in the pool from a pick where no repeat
        // qualified.
        if (Plugin.PlazaSwap.Value)
            Results.Add("Plaza swap", plazaSwapped > 0,
                plazaSwapped > 0 ? plazaSwapped + " repeats became shopping plazas, " + plazaOther + " extra parks became other buildings (plaza limit full)"
                : ShopPlaza() == null ? "the shopping plaza building type is not loaded" : "no repeats to swap");
        // write the option results
        Results.PickSummary();
        // Emptied so the next Arm starts clean and Disarm has nothing to report.
        placed.Clear();
        tiles.Clear();
    }

    /// <summary>
    /// Compares against the bounds only, so a tile missing from the grid does not make its
    /// neighbours count as edge tiles.
    /// </summary>
    static bool Edge(Vector2Int c)
    {
        return c.x == x0 || c.x == x1 || c.y == y0 || c.y == y1;
    }

    // distance of a tile from the middle of the city
    static float Dist(Vector2Int c)
    {
        // Euclidean distance to the half-tile middle (cx, cy), the same measure used to order the
        // playable tiles.
        return Mathf.Sqrt((c.x - cx) * (c.x - cx) + (c.y - cy) * (c.y - cy));
    }

    // ---- marking by name ----
    // does the type's name hold any of the comma-separated names,
    // spaces ignored
    static bool Named(BuildingPreset b, string names)
    {
        // Case-insensitive substring match after removing spaces on both sides: " night club "
        // matches a type named NightClubLarge. Empty entries are dropped, so an empty list matches
        // nothing.
        return names.Split(new[] { ',' }).Select(delegate (string n) { return n.Trim(); })
            .Where(delegate (string n) { return n.Length > 0; })
            .Any(delegate (string n) { return b.name.Replace(" ", "").IndexOf(n.Replace(" ", ""), StringComparison.OrdinalIgnoreCase) >= 0; });
    }

    static bool MustHave(BuildingPreset b)
    {
        // A type with a minimum of one or more; the switches never trade such a type for an
        // optional one.
        return b.minimum >= 1;
    }

    // a must-have building that has not reached its minimum
    static bool Missing(BuildingPreset b)
    {
        // Counts by pointer, so only copies of this exact preset count towards its minimum, not
        // other presets with the same name.
        return b.minimum >= 1 && Count(b) < b.minimum;
    }

    // city halls
    static bool IsHall(BuildingPreset b)
    {
        return b.name.Replace(" ", "").IndexOf("CityHall", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    static bool Protected(BuildingPreset b)
    {
        // Every city hall is protected, whatever the Centre First list says.
        return IsHall(b) || Named(b, Plugin.CentreFirst.Value);
    }

    // how tall a building type is: the floors of each of its layouts,
    // at least one each, summed and remembered per type
    static readonly Dictionary<IntPtr, int> floors = new Dictionary<IntPtr, int>();
    /// <summary>
    /// Cached by pointer for the whole session; Arm clears the cache for each new city. A type with
    /// no layouts, or one whose layouts cannot be read, is stored as 0. Example: layouts of 0, 3
    /// and 1 floors give 1 + 3 + 1 = 5.
    /// </summary>
    static int Floors(BuildingPreset b)
    {
        int n;
        if (floors.TryGetValue(b.Pointer, out n)) return n;
        n = 0;
        try
        {
            if (b.floorLayouts != null)
            {
                Il2CppSystem.Collections.Generic.List<BuildingPreset.InteriorFloorSetting>.Enumerator e = b.floorLayouts.GetEnumerator();
                while (e.MoveNext())
                {
                    BuildingPreset.InteriorFloorSetting f = e.Current;
                    if (f == null) continue;
                    n += Math.Max(1, f.floorsWithThisSetting);
                }
            }
        }
        catch { }
        floors[b.Pointer] = n;
        return n;
    }

    // how many chosen tiles already carry a building type
    static int Count(BuildingPreset b)
    {
        // A linear scan over placed, so the count covers only tiles set up so far.
        int n = 0;
        foreach (KeyValuePair<Vector2Int, BuildingPreset> pick in placed)
            // the bindings do not offer reference equality
            if (pick.Value.Pointer == b.Pointer) n++;
        return n;
    }

    // may this type stand on this kind of tile: the tile's own district,
    // or any district when the type asks for it, and no hard limit used up
    static bool Allowed(BuildingPreset b, CityTile t)
    {
        // The hard limit is checked first, so it binds even types allowed in every district; a
        // limit of 0 or less means no limit.
        if (b.hardLimit > 0 && Count(b) >= b.hardLimit) return false;
        if (b.allowedInAllDistricts) return true;
        // districts are compared by pointer
        DistrictPreset district = (t.district != null ? t.district.preset : null);
        // A tile with no district takes only types allowed in all districts.
        if (district == null || b.allowedInDistricts == null) return false;
        Il2CppSystem.Collections.Generic.List<DistrictPreset>.Enumerator le = b.allowedInDistricts.GetEnumerator();
        while (le.MoveNext())
        {
            DistrictPreset d = le.Current;
            if (d != null && d.Pointer == district.Pointer) return true;
        }
        return false;
    }

    static bool InRange(BuildingPreset b, CityTile t)
    {
        // Both ranges are inclusive at each end.
        return b.densityMinimum <= t.density && t.density <= b.densityMaximum
            && b.landValueMinimum <= t.landValue && t.landValue <= b.landValueMaximum;
    }

    // a building chosen by a salted position hash over the list,
    // restricted to those whose density and land value ranges fit the
    // tile whenever any fit
    static BuildingPreset Pick(List<BuildingPreset> c, CityTile t)
    {
        // An empty list gives null, which every caller reads as "keep the current pick".
        if (c.Count == 0) return null;
        List<BuildingPreset> ok = c.Where(delegate (BuildingPreset b) { return InRange(b, t); }).ToList();
        // When no type fits the tile's density and land value, the whole list is used, so a
        // non-empty list always yields a type.
        List<BuildingPreset> use = ok.Count > 0 ? ok : c;
        // The same tile, seed and list always give the same index, so a rebuild repeats its
        // choices.
        int h = (t.cityCoord.x * 73856093) ^ (t.cityCoord.y * 19349663) ^ (salt * 83492791);
        // The mask clears the sign bit before the modulo, so the index is never negative: h = -5
        // becomes 2147483643, and 2147483643 % 4 = 3.
        return use[(h & int.MaxValue) % use.Count];
    }

    static IEnumerable<Vector2Int> SideNeighbours(Vector2Int c)
    {
        yield return new Vector2Int(c.x + 1, c.y);
        yield return new Vector2Int(c.x - 1, c.y);
        yield return new Vector2Int(c.x, c.y + 1);
        yield return new Vector2Int(c.x, c.y - 1);
    }

    // Called with the building type the game picked for a tile, before
    // it is placed. Rewrites preset to the different type to place.
    internal static void Choose(CityTile tile, ref BuildingPreset preset)
    {
        // Ring pieces, including those the game picks for inner tiles, pass untouched.
        if (!active || tile == null || preset == null || preset.boundary || preset.boundaryCorner) return;
        Vector2Int c = tile.cityCoord;
        if (Edge(c)) return;

        // Kept to tell whether the random roll changed the game's choice.
        BuildingPreset original = preset;

        // one choice per tile, shared by every switch: the game's own
        // pick stays unless an enabled switch changes it
        if (IsEatery(preset))
        {
            int a;
            gameAsked.TryGetValue(preset.name, out a);
            gameAsked[preset.name] = a + 1;
        }
        // On the plaza tile only the plaza step and OneHall can act.
        bool onPlaza = Plugin.CentralPlaza.Value && c == plazaTile;
        bool keep = Plugin.LandmarkMode.Value == "Centre" && Protected(preset);
        // the random roll and the height ladder: a type the city still
        // needs is only swapped for another needed type, and protected
        // buildings stay when the landmarks go to the centre
        if ((Plugin.RandomBuildings.Value || Plugin.HeightGradient.Value) && !keep && !onPlaza)
        {
            // The roll keeps the need status of the game's pick: if the game picked a type still
            // below its minimum, only types still below theirs are candidates, and likewise for
            // types that have met theirs.
            bool need = Missing(preset);
            List<BuildingPreset> rollCandidates = pool.Where(delegate (BuildingPreset b) { return (Missing(b) == need) && Allowed(b, tile)
                && !(Plugin.LandmarkMode.Value == "Centre" && Protected(b)); }).ToList();
            if (rollCandidates.Count > 0)
            {
                // The extra constant makes this hash differ from the one in Pick, so the roll and
                // later picks on the same tile do not share an index.
                int h = (c.x * 73856093) ^ (c.y * 19349663) ^ (salt * 83492791) ^ 0x5bd1e995;
                if (Plugin.HeightGradient.Value)
                {
                    // taller buildings towards the centre, fewer floors
                    // towards the edge: the type whose floors come
                    // nearest the aim for this distance, one of the
                    // three nearest when Random Buildings is on
                    int lo = rollCandidates.Min(Floors);
                    int hi = rollCandidates.Max(Floors);
                    // Max(0.5, maxPlay) keeps the division finite when every playable tile sits at
                    // the middle.
                    float d = 1f - Mathf.Clamp01(Dist(c) / Math.Max(0.5f, maxPlay));
                    float aim = lo + d * (hi - lo);
                    List<BuildingPreset> near = rollCandidates
                        .OrderBy(delegate (BuildingPreset b) { return Math.Abs(Floors(b) - aim); })
                        .ThenBy(delegate (BuildingPreset b) { return b.name; })
                        .Take(Plugin.RandomBuildings.Value ? 3 : 1).ToList();
                    preset = near[(h & int.MaxValue) % near.Count];
                    heightDone++;
                }
                else preset = rollCandidates[(h & int.MaxValue) % rollCandidates.Count];
                // A tile counts as rolled only under Random Buildings; the height ladder counts
                // its own tiles in heightDone.
                if (Plugin.RandomBuildings.Value)
                {
                    randomDone++;
                    if (preset.Pointer != original.Pointer) randomChanged++;
                }
            }
        }
        // Runs after the roll, so an inner tile can be taken over whatever the roll chose, unless
        // that choice is already a Centre First type.
        if (!onPlaza && Plugin.LandmarkMode.Value == "Centre"
            && inner.Contains(c) && !Named(preset, Plugin.CentreFirst.Value))
        {
            // a Centre First type not placed yet takes an inner tile,
            // each type once; none found: the tile keeps its pick
            BuildingPreset protectedB = pool.FirstOrDefault(delegate (BuildingPreset b) { return Named(b, Plugin.CentreFirst.Value) && Count(b) == 0 && Allowed(b, tile); });
            if (protectedB != null) { preset = protectedB; centreDone++; centreUsed.Add(protectedB.name + " " + c.x + "," + c.y); }
        }

        if (onPlaza)
        {
            // The plaza tile takes a plaza-named type picked by position hash; if none is allowed,
            // the earlier choice stays.
            BuildingPreset pz = Pick(pool.Where(delegate (BuildingPreset b)
            { return Named(b, Plugin.PlazaNames.Value) && Allowed(b, tile); }).ToList(), tile);
            if (pz != null) { preset = pz; plazaDone++; }
        }
        else if (Removed.Nightlife && c.y == nightRow && !Protected(preset)
            && !Named(preset, Plugin.NightNames.Value))
        {
            // a night-life type allowed here; an eatery only below its
            // hard limit and not right next to another eatery. None
            // allowed: the game's pick stays
            BuildingPreset night = Pick(pool.Where(delegate (BuildingPreset b)
            { return Named(b, Plugin.NightNames.Value) && Allowed(b, tile)
                && (!IsEatery(b) || ((b.hardLimit <= 0 || ByName(b.name) < b.hardLimit)
                    && NearestEatery(c) >= EateryGap)); }).ToList(), tile);
            if (night != null) { preset = night; nightDone++; nightNamesUsed.Add(night.name); }
        }
        // must-have types stay: neighbours are only varied between
        // optional types
        if (Plugin.VariedNeighbours.Value && !MustHave(preset) && !onPlaza)
        {
            // Only neighbours already set up can be compared; tiles placed later are checked when
            // their own turn comes.
            List<BuildingPreset> near = SideNeighbours(c).Where(placed.ContainsKey).Select(delegate (Vector2Int n) { return placed[n]; }).ToList();
            BuildingPreset cur = preset;
            if (near.Any(delegate (BuildingPreset n) { return n.Pointer == cur.Pointer; }))
            {
                // The replacement is optional, not plaza-named, allowed here and unlike every
                // orthogonal neighbour.
                BuildingPreset alt = Pick(pool.Where(delegate (BuildingPreset b)
                { return !MustHave(b) && !Named(b, Plugin.PlazaNames.Value) && Allowed(b, tile) && !near.Any(delegate (BuildingPreset n) { return n.Pointer == b.Pointer; }); }).ToList(), tile);
                if (alt != null) { preset = alt; variedDone++; }
            }
        }
        if (!onPlaza) PlazaSwapStep(tile, ref preset);
        // Count above zero limits this to repeats. A type still short of its minimum is never
        // moved away.
        if (Plugin.SpreadSame.Value && !onPlaza && Count(preset) > 0 && !Missing(preset))
        {
            // a repeat standing next to its own kind becomes a type none
            // of the eight neighbours has. A type the city still needs
            // is never turned away for this.
            BuildingPreset cur = preset;
            List<BuildingPreset> near = Around(c).Where(placed.ContainsKey).Select(delegate (Vector2Int n) { return placed[n]; }).ToList();
            if (near.Any(delegate (BuildingPreset n) { return n.Pointer == cur.Pointer; }))
            {
                // The replacement differs from the current type and from all eight neighbours, is
                // not short of its own minimum, and is not plaza-named.
                BuildingPreset alt = Pick(pool.Where(delegate (BuildingPreset b)
                    { return !Missing(b) && b.Pointer != cur.Pointer && Allowed(b, tile)
                        && !near.Any(delegate (BuildingPreset n) { return n.Pointer == b.Pointer; }) && !Named(b, Plugin.PlazaNames.Value); }).ToList(), tile);
                if (alt != null) { preset = alt; spreadDone++; }
            }
        }
        if (Plugin.SpreadSame.Value && !onPlaza)
            EaterySpread(tile, ref preset);
        // one copy of each type before any repeat, before the parks
        if (Plugin.AllTypes.Value && !AllTypes.Small && !onPlaza) OneEachFirst(tile, ref preset);
        if (!onPlaza) ParkLast(tile, ref preset);
        // Runs for every tile, the plaza tile included, so a second city hall never stands.
        OneHall(tile, ref preset);
    }

    // a second city hall: once one stands, this tile takes another type
    // instead, a type still short of its required count first
    static void OneHall(CityTile tile, ref BuildingPreset preset)
    {
        // Only a city hall is replaced, and never on a locked tile.
        if (!IsHall(preset) || Locks.IsLocked(tile)) return;
        // city halls already placed
        int have = 0;
        foreach (BuildingPreset b in placed.Values) if (IsHall(b)) have++;
        // The first city hall always stays.
        if (have < 1) return;
        // The types allowed here other than halls, read from the pool through the Pool property.
        List<BuildingPreset> allowed = Swaps.Pool.Where(delegate (BuildingPreset b) { return !IsHall(b) && !b.boundary && !b.boundaryCorner && Allowed(b, tile); }).ToList();
        List<BuildingPreset> need = allowed.Where(delegate (BuildingPreset b) { return ByName(b.name) < AllTypes.Required(b); }).ToList();
        // Types placed fewer times than AllTypes.Required gives come first; when there are none,
        // any allowed type is used.
        BuildingPreset alt = Pick(need.Count > 0 ? need : allowed, tile);
        if (alt == null) return;
        Plugin.Find("[HALLS] " + tile.cityCoord.x + "," + tile.cityCoord.y + ": second " + preset.name + " -> " + alt.name);
        preset = alt;
    }

    // ---- the parks rule: once the required parks stand, an extra park
    // goes to the shopping plaza, or to another type when that is full ----

    // the parks: 'Park', the CustomPark types and the ParkBuilding types
    static bool IsPark(BuildingPreset b)
    {
        // Exact "Park" plus two substrings; the report in Finish counts parks the same way.
        return b.name == "Park" || b.name.IndexOf("CustomPark", StringComparison.OrdinalIgnoreCase) >= 0
            || b.name.IndexOf("ParkBuilding", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    static int ParksPlaced()
    {
        int n = 0;
        foreach (BuildingPreset b in placed.Values) if (IsPark(b)) n++;
        return n;
    }

    // every park type's own minimum, summed, at least one
    static int ParksRequired()
    {
        // Each park name counts once, at the largest minimum among its presets. Example: Park with
        // a minimum of 2 and CustomParkA with 0 gives 2; if every minimum is 0 the result is 1.
        return Math.Max(1, pool.Where(IsPark).GroupBy(delegate (BuildingPreset b) { return b.name; })
            .Sum(delegate (IGrouping<string, BuildingPreset> g) { return g.Max(delegate (BuildingPreset b) { return b.minimum; }); }));
    }

    static void ParkLast(CityTile tile, ref BuildingPreset preset)
    {
        // Runs after PlazaSwapStep, so it also catches parks that the swap step left in place.
        if (!Plugin.PlazaSwap.Value || !IsPark(preset) || Locks.IsLocked(tile)) return;
        int have = ParksPlaced();
        int need = ParksRequired();
        // Until the required number of parks stands, every park picked stays.
        if (have < need) return;
        Vector2Int c = tile.cityCoord;
        BuildingPreset plaza = ShopPlaza();
        // With no hard limit on the plaza type, 10 plazas are allowed.
        int lim = plaza == null ? 0 : (plaza.hardLimit > 0 ? plaza.hardLimit : 10);
        // The shopping plaza while it has room; otherwise an optional type that is neither a park
        // nor the plaza.
        BuildingPreset alt = plaza != null && Count(plaza) < lim
            ? plaza
            : Pick(pool.Where(delegate (BuildingPreset b) { return !MustHave(b) && !IsPark(b)
                && (plaza == null || b.Pointer != plaza.Pointer) && Allowed(b, tile); }).ToList(), tile);
        if (alt == null) { Plugin.Find("[PARKS] " + c.x + "," + c.y + ": extra " + preset.name + " stays, nothing else allowed here (" + have + " parks, " + need + " required)"); return; }
        if (alt == plaza) plazaSwapped++; else plazaOther++;
        Plugin.Find("[PARKS] " + c.x + "," + c.y + ": " + have + " parks already (" + need + " required, both park types counted): " + preset.name + " -> " + alt.name);
        preset = alt;
    }

    // how often the game's own pick asked for each eatery type
    static readonly Dictionary<string, int> gameAsked = new Dictionary<string, int>();
    // chosen tiles carrying a type of this name
    static int ByName(string n)
    {
        // Counts by name, so presets that share a name count as one type, unlike Count, which goes
        // by pointer.
        int c = 0;
        foreach (BuildingPreset b in placed.Values) if (b.name == n) c++;
        return c;
    }
    // one copy of each type before any repeat: a repeat that has its
    // required count takes a type with none yet, required types first
    static void OneEachFirst(CityTile tile, ref BuildingPreset preset)
    {
        Vector2Int c = tile.cityCoord;
        // a locked tile is left as it is
        if (Locks.IsLocked(tile)) return;
        BuildingPreset same = preset;
        // Only a type already placed at least once, and at least as often as AllTypes.Required
        // asks. Example: required 1 and 1 placed swaps; required 2 and 1 placed stays.
        if (ByName(same.name) > 0 && ByName(same.name) >= AllTypes.Required(same))
        {
            // Candidates have no copy by name yet; those with a required count of at least one are
            // preferred.
            List<BuildingPreset> later = pool.Where(delegate (BuildingPreset b) { return !b.boundary && !b.boundaryCorner && ByName(b.name) == 0 && Allowed(b, tile); }).ToList();
            List<BuildingPreset> laterRequired = later.Where(delegate (BuildingPreset b) { return AllTypes.Required(b) >= 1; }).ToList();
            BuildingPreset alt = Pick(laterRequired.Count > 0 ? laterRequired : later, tile);
            if (alt != null) { oneSwapped++; Plugin.Find("[ONEEACH] " + c.x + "," + c.y + ": " + same.name + " already has " + ByName(same.name) + ", " + alt.name + " (none yet) here instead"); preset = alt; }
        }
        // Logs the first appearance of each type in placement order, whether it came from the game
        // or from a swap.
        if (ByName(preset.name) == 0) { oneOrder++; Plugin.Find("[ONEEACH] #" + oneOrder + " " + preset.name + " first copy at " + c.x + "," + c.y); }
    }

    // a building whose name holds one of the food words counts as an eatery
    static readonly string[] EateryWords = { "diner", "eatery", "cafe", "restaurant", "burger", "noodle",
        "pizza", "fastfood", "chinese", "bistro", "grill" };
    static bool IsEatery(BuildingPreset b)
    {
        // Lower-cased substring test: "CafeCorner" contains "cafe" and counts as an eatery.
        string n = b.name.ToLowerInvariant();
        foreach (string w in EateryWords) if (n.Contains(w)) return true;
        return false;
    }
    // the nearest chosen eatery to a tile: Chebyshev distance
    static int NearestEatery(Vector2Int c)
    {
        // Starts at 99, so with no eatery placed the result always clears the gap; eateries on the
        // ring are ignored.
        int near = 99;
        foreach (KeyValuePair<Vector2Int, BuildingPreset> k in placed)
        {
            if (!IsEatery(k.Value) || Edge(k.Key)) continue;
            near = Math.Min(near, Math.Max(Math.Abs(k.Key.x - c.x), Math.Abs(k.Key.y - c.y)));
        }
        return near;
    }

    // an eatery closer than the gap to another eatery: this tile takes
    // another type instead, or keeps the eatery when nothing else fits
    static int eateryMoved, eateryKept;
    static void EaterySpread(CityTile tile, ref BuildingPreset preset)
    {
        if (!IsEatery(preset)) return;
        Vector2Int c = tile.cityCoord;
        int near = NearestEatery(c);
        // Far enough from every placed eatery: the eatery stays.
        if (near >= EateryGap) return;
        BuildingPreset ask = preset;
        // A copy that is still required may only move while enough free tiles are left for all
        // required copies.
        if (Missing(ask))
        {
            // a required copy only leaves this tile while the free tiles
            // can still take every required copy, with eight to spare
            int free = tiles.Keys.Count(delegate (Vector2Int k) { return !Edge(k) && !placed.ContainsKey(k); }) - 1;
            // Sums, over each short type, its minimum minus the copies placed so far.
            int need = pool.Where(Missing).Sum(delegate (BuildingPreset b) { return b.minimum - Count(b); });
            if (free < need + 8) { eateryKept++; Plugin.Find("[EATERY] kept " + ask.name + " at " + c.x + "," + c.y + ": " + near + " from another eatery, but only " + free + " tiles left for " + need + " required copies"); return; }
        }
        // A non-eatery type the city still needs comes first.
        List<BuildingPreset> candidates = pool.Where(delegate (BuildingPreset b)
            { return !IsEatery(b) && Missing(b) && Allowed(b, tile); }).ToList();
        // nothing the city still needs allowed here: an optional type
        if (candidates.Count == 0) candidates = pool.Where(delegate (BuildingPreset b) { return !IsEatery(b) && !MustHave(b) && !Named(b, Plugin.PlazaNames.Value) && Allowed(b, tile); }).ToList();
        BuildingPreset alt = Pick(candidates, tile);
        if (alt == null) { eateryKept++; Plugin.Find("[EATERY] kept " + ask.name + " at " + c.x + "," + c.y + ": " + near + " from another eatery, nothing else allowed on this tile"); return; }
        preset = alt; eateryMoved++;
        Plugin.Find("[EATERY] " + ask.name + " at " + c.x + "," + c.y
            + " was " + near + " from another eatery: " + alt.name + " here instead");
    }

    // the eight tiles around a tile
    static IEnumerable<Vector2Int> Around(Vector2Int c)
    {
        // The full 3 by 3 block minus the centre; the coordinates may fall outside the grid, and
        // callers filter them against placed.
        for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
                if (dx != 0 || dy != 0) yield return new Vector2Int(c.x + dx, c.y + dy);
    }

    // the shopping plaza the parks rule swaps towards: the first
    // building type whose name reads as a shopping plaza
    static BuildingPreset ShopPlaza()
    {
        // The first match in name order, because the pool is sorted by name.
        return pool.FirstOrDefault(delegate (BuildingPreset b) { return b.name.IndexOf("ShoppingPlaza", StringComparison.OrdinalIgnoreCase) >= 0; });
    }

    internal static bool PlazaLoaded()
    {
        // True when either lookup finds a plaza type; any exception answers false.
        try { return ShopPlaza() != null || PlazaType.Loaded(); }
        catch { return false; }
    }

    // a type that may become a shopping plaza: 'Park' and the
    // CustomPark types, and mixed industry and townhouses when their
    // switches are on. Other parks stay where the game put them.
    static bool Swappable(BuildingPreset b)
    {
        string n = b.name;
        if (n == "Park" || n.IndexOf("CustomPark", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        if (n.IndexOf("Park", StringComparison.Ordinal) == 0 && n.Length <= 4) return true;
        // Mixed industry and townhouses qualify only while their own switches are on.
        if (Plugin.PlazaSwapIndustry.Value && n.IndexOf("MixedIndustrial", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        if (Plugin.PlazaSwapTownhouse.Value && n.IndexOf("Townhouse", StringComparison.OrdinalIgnoreCase) >= 0) return true;
        return false;
    }

    // a repeat of a swappable type that has reached its minimum becomes
    // the shopping plaza while the plaza is under its limit
    static int plazaSwapped;
    static void PlazaSwapStep(CityTile tile, ref BuildingPreset preset)
    {
        // Only a repeat: the type must already stand at least max(1, minimum) times by name.
        // Example: a Park with a minimum of 2 swaps once 2 parks are placed, and with 1 placed it
        // stays.
        if (!Plugin.PlazaSwap.Value || !Swappable(preset) || ByName(preset.name) < Math.Max(1, preset.minimum)) return;
        BuildingPreset pz = ShopPlaza();
        if (pz == null) return;
        // With no hard limit on the plaza type, the cap is 10.
        int lim = pz.hardLimit > 0 ? pz.hardLimit : 10;
        bool park = IsPark(preset);
        // parks may fill the plaza limit, other types stop two short
        if (Count(pz) >= lim - (park ? 0 : 2))
        {
            // plaza limit reached: extra parks become other buildings;
            // non-park repeats stop here
            if (!park) return;
            // An optional type that is neither a park nor the plaza, allowed on this tile.
            BuildingPreset alt = Pick(pool.Where(delegate (BuildingPreset b) { return !MustHave(b) && !IsPark(b)
                && b.Pointer != pz.Pointer && Allowed(b, tile); }).ToList(), tile);
            if (alt == null) { Plugin.Find("plaza swap: no other type allowed at " + tile.cityCoord.x + "," + tile.cityCoord.y + ", extra " + preset.name + " stays"); return; }
            plazaOther++;
            Plugin.Find("[PARKS] " + tile.cityCoord.x + "," + tile.cityCoord.y + ": plaza limit " + lim + " full, extra " + preset.name + " -> " + alt.name);
            preset = alt; return;
        }
        plazaSwapped++;
        // says which building it came from, and how many it had
        Plugin.Find("[PARKS] " + tile.cityCoord.x + "," + tile.cityCoord.y + ": " + preset.name + " already has " + ByName(preset.name) + " (minimum " + preset.minimum + ") -> " + pz.name);
        preset = pz;
    }


    // Every building the pick sets up, per tile.
    internal static void Placed(CityTile tile, BuildingPreset preset)
    {
        // Inactive or null input is ignored.
        if (!active || tile == null || preset == null) return;
        // Keyed by tile, so a rebuild overwrites the earlier building on the same tile instead of
        // adding another.
        placed[tile.cityCoord] = preset;
        // each new building pushes the report back
        lastSetup = Time.unscaledTime;
    }

    // mean floor count of the buildings standing in a set of tiles
    static float AvgFloors(IEnumerable<Vector2Int> cs)
    {
        // Only tiles that have a building count; an empty set gives 0.
        List<int> fl = cs.Where(placed.ContainsKey).Select(delegate (Vector2Int c) { return Floors(placed[c]); }).ToList();
        return fl.Count > 0 ? (float)fl.Average() : 0f;
    }

    static void Report()
    {
        // Ring pieces are reported separately from buildings on playable tiles.
        int playable = placed.Where(delegate (KeyValuePair<Vector2Int, BuildingPreset> kv) { return !Edge(kv.Key); }).Count();
        Plugin.Find("building pick done: " + playable + " buildings on playable tiles, " + (placed.Count - playable) + " ring pieces");

        // the must-have buildings, outward
        List<KeyValuePair<Vector2Int, BuildingPreset>> landmarks = placed
            .Where(delegate (KeyValuePair<Vector2Int, BuildingPreset> kv) { return !Edge(kv.Key) && MustHave(kv.Value); })
            .OrderBy(delegate (KeyValuePair<Vector2Int, BuildingPreset> kv) { return Dist(kv.Key); }).ToList();
        string where = string.Join(", ", landmarks.Select(delegate (KeyValuePair<Vector2Int, BuildingPreset> kv)
        { return kv.Value.name + " " + kv.Key.x + "," + kv.Key.y + " (" + Dist(kv.Key).ToString("0.0") + ")"; }));
        // The farthest placed playable tile, or 1 when none is placed; Report uses half of it to
        // split middle from edge.
        float maxD = placed.Keys.Where(delegate (Vector2Int k) { return !Edge(k); }).Select(Dist).DefaultIfEmpty(1f).Max();

        string mode = Plugin.LandmarkMode.Value;
        // The Game mode writes no landmark result.
        if (mode != "Game")
        {
            float avg = landmarks.Count > 0 ? landmarks.Average(delegate (KeyValuePair<Vector2Int, BuildingPreset> kv) { return Dist(kv.Key); }) : 0f;
            // for the centre's landmark set: the protected buildings
            // beat the city's average distance from the middle
            List<KeyValuePair<Vector2Int, BuildingPreset>> prot = placed
                .Where(delegate (KeyValuePair<Vector2Int, BuildingPreset> kv) { return !Edge(kv.Key) && Protected(kv.Value); }).ToList();
            // Average distance over every placed playable tile; the protected types must sit
            // nearer than this for Centre to pass.
            float playableAvg = placed.Keys.Where(delegate (Vector2Int k) { return !Edge(k); }).Select(Dist).DefaultIfEmpty(0).Average();
            // 99 when no protected type is placed, so the Centre check fails.
            float protAvg = prot.Count > 0 ? prot.Average(delegate (KeyValuePair<Vector2Int, BuildingPreset> kv) { return Dist(kv.Key); }) : 99f;
            bool ok = landmarks.Count > 0 && (mode != "Centre" || protAvg < playableAvg);
            if (mode == "Centre") Plugin.Find("Landmarks Centre check: " + Plugin.CentreFirst.Value + " types average "
                + protAvg.ToString("0.0") + " tiles from the centre, playable tiles average " + playableAvg.ToString("0.0"));
            Results.Add("Landmarks " + mode, ok, landmarks.Count == 0 ? "no must-have building was placed"
                : "must-haves at average " + avg.ToString("0.0") + " tiles from the centre (city reaches "
                    + maxD.ToString("0.0") + ")" + (centreDone > 0 ? ", inner ring: " + string.Join(", ", centreUsed) : "")
                    + ": " + where);
        }

        if (Plugin.CentralPlaza.Value)
        {
            BuildingPreset pz;
            // Leaves pz null when the plaza tile received no building.
            placed.TryGetValue(plazaTile, out pz);
            bool okPz = pz != null && Named(pz, Plugin.PlazaNames.Value);
            Results.Add("Central Plaza", okPz, okPz
                ? pz.name + " on " + plazaTile.x + "," + plazaTile.y
                : "tile " + plazaTile.x + "," + plazaTile.y + " has " + (pz != null ? pz.name : "nothing")
                    + ": no type named like '" + Plugin.PlazaNames.Value + "' was allowed there");
        }
        if (Removed.Nightlife)
        {
            // Counts night-life types on the row whoever put them there, the game or the swap.
            int inRow = placed.Where(delegate (KeyValuePair<Vector2Int, BuildingPreset> kv) { return kv.Key.y == nightRow && !Edge(kv.Key) && Named(kv.Value, Plugin.NightNames.Value); }).Count();
            Results.Add("Night-life Street", nightDone > 0, nightDone > 0
                ? "row y=" + nightRow + ": " + nightDone + " buildings swapped to " + string.Join(", ", nightNamesUsed.Distinct()) + "; " + inRow + " night-life buildings on the row now"
                : "row y=" + nightRow + ": no tile could take a type named like '" + Plugin.NightNames.Value + "' (" + string.Join(", ",
                    pool.Where(delegate (BuildingPreset b) { return Named(b, Plugin.NightNames.Value); })
                        .Select(delegate (BuildingPreset b) { return b.name + " " + Count(b) + "/" + b.hardLimit; })) + ": placed/limit); " + inRow + " already there");
        }
        if (Plugin.VariedNeighbours.Value)
        {
            // Each pair is counted once, because only the right and upper neighbours are checked.
            // Must-have tiles are skipped as the first tile of a pair, but not as the neighbour.
            int doubled = 0;
            foreach (KeyValuePair<Vector2Int, BuildingPreset> kv in placed)
            {
                if (Edge(kv.Key) || MustHave(kv.Value)) continue;
                foreach (Vector2Int n in new[] { new Vector2Int(kv.Key.x + 1, kv.Key.y), new Vector2Int(kv.Key.x, kv.Key.y + 1) })
                {
                    BuildingPreset other;
                    if (!Edge(n) && placed.TryGetValue(n, out other) && other.Pointer == kv.Value.Pointer) doubled++;
                }
            }
            Results.Add("Varied Neighbours", variedDone > 0, variedDone > 0
                ? variedDone + " same-type neighbours swapped, " + doubled + " same-type pairs left"
                : "no same-type buildings stood side by side, nothing to swap (" + doubled + " pairs left)");
        }
        if (Plugin.RandomBuildings.Value) Results.Add("Random Buildings", randomChanged > 0,
            randomChanged > 0 ? randomChanged + " of " + randomDone + " tiles got a different type than the game's pick"
            : randomDone + " tiles rolled, every roll matched the game's own pick");
        if (Plugin.HeightGradient.Value || Plugin.RichCentre.Value)
        {
            // who is at the centre against who is at the edge, from
            // the finished city: status as results, numbers as notes
            List<KeyValuePair<Vector2Int, CityTile>> playableTiles = tiles.Where(delegate (KeyValuePair<Vector2Int, CityTile> kv) { return !Edge(kv.Key); }).ToList();
            // Split at half of maxD: with maxD 6, tiles within 3 of the middle are the centre and
            // the rest are the edge.
            List<KeyValuePair<Vector2Int, CityTile>> middle = playableTiles.Where(delegate (KeyValuePair<Vector2Int, CityTile> kv) { return Dist(kv.Key) <= maxD / 2f; }).ToList();
            List<KeyValuePair<Vector2Int, CityTile>> edge = playableTiles.Where(delegate (KeyValuePair<Vector2Int, CityTile> kv) { return Dist(kv.Key) > maxD / 2f; }).ToList();
            if (middle.Count > 0 && edge.Count > 0)
            {
                if (Plugin.HeightGradient.Value)
                {
                    // higher means more floors: the city reads
                    // tallest at the centre and low at the edge
                    float dCentre = (float)middle.Average(delegate (KeyValuePair<Vector2Int, CityTile> kv) { return (int)kv.Value.density; });
                    float dEdge = (float)edge.Average(delegate (KeyValuePair<Vector2Int, CityTile> kv) { return (int)kv.Value.density; });
                    float fCentre = AvgFloors(middle.Select(delegate (KeyValuePair<Vector2Int, CityTile> kv) { return kv.Key; }));
                    float fEdge = AvgFloors(edge.Select(delegate (KeyValuePair<Vector2Int, CityTile> kv) { return kv.Key; }));
                    Results.Add("Height Gradient", fCentre > fEdge, "floors per building centre " + fCentre.ToString("0.0")
                        + " vs edge " + fEdge.ToString("0.0") + " (" + heightDone + " tiles picked by height), density centre "
                        + dCentre.ToString("0.0") + " vs edge " + dEdge.ToString("0.0"));
                }
                if (Plugin.RichCentre.Value)
                {
                    float centre = (float)middle.Average(delegate (KeyValuePair<Vector2Int, CityTile> kv) { return (int)kv.Value.landValue; });
                    float edgeValue = (float)edge.Average(delegate (KeyValuePair<Vector2Int, CityTile> kv) { return (int)kv.Value.landValue; });
                    Results.Add("Rich Centre", centre > edgeValue, "land value centre "
                        + centre.ToString("0.0") + " vs edge " + edgeValue.ToString("0.0") + " (0 very low to 4 very high)");
                }
            }
            // notes stay for what had nothing to compare
            else Plugin.Find("option Height Gradient / Rich Centre: city too small to compare centre and edge");
        }
        if (Removed.ExtraHalls)
        {
            // one city hall per CityHallTiles playable tiles (at least
            // 4 tiles each), and at least one city hall
            int halls = placed.Where(delegate (KeyValuePair<Vector2Int, BuildingPreset> kv) { return IsHall(kv.Value); }).Count();
            int hallTypes = pool.Where(IsHall).Count();
            int play = tiles.Keys.Where(delegate (Vector2Int k) { return !Edge(k); }).Count();
            // One hall per CityHallTiles playable tiles, with that setting never below 4. Example:
            // 40 tiles at 10 asks for 4; a setting of 2 is read as 4, which asks for 10.
            int asked = Math.Max(1, play / Math.Max(4, Plugin.CityHallTiles.Value));
            string note = hallTypes > 1 ? " (" + hallTypes + " city hall building types are loaded, so the game places " + hallTypes + " on its own)" : "";
            // Passes only when more than one hall was asked for and more halls stand than there
            // are hall types loaded.
            Results.Add("Extra City Halls", asked > 1 && halls > hallTypes,
                asked <= 1 ? halls + " city hall(s): " + play + " playable tiles at one per " + Plugin.CityHallTiles.Value + " tiles asks for no extra one" + note
                : halls > hallTypes ? halls + " city halls placed (asked for " + asked + ")" + note
                : halls + " city hall(s) placed, asked for " + asked + ": the game did not place more" + note);
        }
    }
}
