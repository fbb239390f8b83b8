// Jobs 2 to 12: a new city's tiles and buildings, driven through the game's own calls on a small
// stand-in city (City.Generate), checking the tiles, buildings, Results lines and finds lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using SoDCityDensity;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using static Tests.PickCity;

namespace Tests;

/// <summary>
/// Imported with using static, so both test classes call these helpers by bare name.
/// </summary>
static class PickCity
{
    /// <summary>Builds a city, runs body on it with the log mark, and tears it down.</summary>
    public static void With(int width, int height, Action<CityWorld, int> body, string name = "Stand-in City")
    {
        Engine.RunFrame();   // objects another test left to Destroy go first
        var w = CityWorld.Build(width, height, cityName: name);
        // The mark is the log's length at this point, so Loaded.Since(mark) covers only what this
        // city wrote. The finally block destroys the city even when an assertion throws.
        try { body(w, Loaded.Log().Length); }
        finally { w.Destroy(); }
    }

    /// <summary>
    /// Density and land value are stored as ints keyed by tile coordinate, ready for
    /// before-and-after comparisons.
    /// </summary>
    public static Dictionary<Vector2Int, (int d, int l)> Values(CityWorld w) =>
        w.tiles.cityTiles.Values.ToDictionary(t => t.cityCoord, t => ((int)t.density, (int)t.landValue));

    /// <summary>
    /// Reads the private static field "all" of SoDCityDensity.Locks by reflection, because the
    /// tests have no other way to reach it.
    /// </summary>
    public static readonly FieldInfo LocksCache = typeof(Plugin).Assembly.GetType("SoDCityDensity.Locks")
        .GetField("all", BindingFlags.NonPublic | BindingFlags.Static);

    /// <summary>Writes the locks file and drops the plug-in's cache so the next lookup reads it.</summary>
    public static void WithLocks(string[] lines, Action body)
    {
        var path = Path.Combine(Paths.ConfigPath, "alnotra.sod.citydensity.locks.txt");
        File.WriteAllLines(path, lines);
        // Clearing the cache both before and after the body keeps one test's lines from leaking
        // into the next.
        LocksCache.SetValue(null, null);
        try { body(); }
        finally { File.Delete(path); LocksCache.SetValue(null, null); }
    }

    /// <summary>
    /// Tests write this file before building a city and delete it in a finally block.
    /// </summary>
    public static readonly string Buildings = Path.Combine(Paths.ConfigPath, "alnotra.sod.citydensity.buildings.txt");

    /// <summary>The game's interiors stage: every address picks its style, a room rolls its materials.</summary>
    public static NewRoom Interiors(NewBuilding b)
    {
        foreach (var f in b.floors.Values) foreach (var a in f.addresses) a.UpdateDesignStyle();
        var room = new GameObject("Room").AddComponent<NewRoom>();
        room.transform.SetParent(b.transform, false);
        // Room id 7 is the base that the tests add the re-roll shift to when checking
        // materialRoll.
        room.building = b; room.roomID = 7;
        room.UpdateColourSchemeAndMaterials();
        return room;
    }
}

public class CityTilesTests
{
    public CityTilesTests() => Loaded.Ensure();

    [Fact]
    public void DensityPassShiftsTilesAndBlockAverages()
    {
        // Density moves up one step and land value down one step.
        using var s = new Settings().Set(Plugin.Shift, 1).Set(Plugin.LandShift, -1);
        With(5, 5, (w, mark) =>
        {
            var before = Values(w);
            City.Generate(w);
            int changed = 0;
            foreach (var t in w.tiles.cityTiles.Values)
            {
                var (d, l) = before[t.cityCoord];
                // Density caps at 3 and land floors at 0, so a tile at (3,0) stays put and is not
                // counted as changed.
                Assert.Equal(Math.Min(d + 1, 3), (int)t.density);
                Assert.Equal(Math.Max(l - 1, 0), (int)t.landValue);
                if (d < 3 || l > 0) changed++;
            }
            foreach (var b in w.blocks.blocksDirectory)
                Assert.Equal(b.cityTiles.Average(t => (float)(int)t.density), b.averageDensity, 3);
            var log = Loaded.Since(mark);
            Assert.Contains($"option Density pass: {changed} of 49 tiles changed", log);
            // The count covers all 49 tiles, ring included, even though the city is 5x5.
            Assert.Contains("new city 5x5 (25 tiles): " + changed + " of 49 tiles changed", log);
        });
    }

    [Fact]
    public void HeightGradientAndRichCentreGradeTilesFromTheCentre()
    {
        using var s = new Settings().Set(Plugin.HeightGradient, true).Set(Plugin.RichCentre, true);
        With(5, 5, (w, mark) =>
        {
            City.Generate(w);
            // The centre tile gets density 3 and land 4. The corner 0,0 gets 0 for both.
            Assert.Equal((3, 4), ((int)w.Tile(3, 3).density, (int)w.Tile(3, 3).landValue));
            Assert.Equal((0, 0), ((int)w.Tile(0, 0).density, (int)w.Tile(0, 0).landValue));
            Assert.Equal("Tower", w.Tile(3, 3).building.preset.name);   // the tallest type at the centre
            var log = Loaded.Since(mark);
            Assert.Contains("Layout shape: Height Gradient Rich Centre set", log);
            // Both results working: the centre above the edge.
            Assert.Contains("option Height Gradient: floors per building centre", log);
            Assert.Contains("option Rich Centre: land value centre", log);
        });
    }

    [Fact]
    public void CentreLandmarksPickFromTheMiddleAndPutTheOrderBack()
    {
        using var s = new Settings().Set(Plugin.LandmarkMode, "Centre");
        With(5, 5, (w, mark) =>
        {
            var order = new List<Vector2Int>();
            City.Generate(w, (c, t) => { order.Add(t.cityCoord); return City.InTurn(c, t); });
            Assert.Equal(new Vector2Int(3, 3), order[0]);
            // The pick starts at the centre, but afterwards the tile dictionary begins at 0,0
            // again.
            Assert.Equal(new Vector2Int(0, 0), w.tiles.cityTiles.Keys.First());   // the game's order is back
            // CityHall and Hotel (CentreFirst) stand on the inner tiles next to the middle.
            foreach (var n in new[] { "CityHall", "Hotel" })
                Assert.Contains(w.buildings.buildingDirectory.ToArray(), b => b.preset.name == n
                    && Vector2.Distance(new Vector2(b.cityTile.cityCoord.x, b.cityTile.cityCoord.y), new Vector2(3, 3)) <= 1.5f);
            var log = Loaded.Since(mark);
            Assert.Contains("Landmarks Centre: 49 tiles in a new order (centre 3,3, first (3, 3), old first (0, 0))", log);
            Assert.Contains("Landmarks: tile order put back", log);
            Assert.Contains("option Landmarks Centre: must-haves at average", log);
        });
    }

    [Fact]
    public void SwapsMakeTheCentralPlazaAndVaryNeighbours()
    {
        using var s = new Settings().Set(Plugin.CentralPlaza, true).Set(Plugin.VariedNeighbours, true);
        With(5, 5, (w, mark) =>
        {
            // The game picks townhouses everywhere inside the ring.
            City.Generate(w, (c, t) => c.Edge(t) ? City.InTurn(c, t) : c.Preset("Townhouse"));
            Assert.Equal("Park", w.Tile(3, 3).building.preset.name);
            // Checks each inner tile against its right and upper neighbours, across x and y from 1
            // to 5.
            for (int x = 1; x <= 5; x++)
                for (int y = 1; y <= 5; y++)
                {
                    if (x < 5) Assert.NotEqual(w.Tile(x, y).building.preset, w.Tile(x + 1, y).building.preset);
                    if (y < 5) Assert.NotEqual(w.Tile(x, y).building.preset, w.Tile(x, y + 1).building.preset);
                }
            var log = Loaded.Since(mark);
            Assert.Contains("option Central Plaza: Park on 3,3", log);
            Assert.Contains("option Varied Neighbours: 12 same-type neighbours swapped, 0 same-type pairs left", log);
            // With no density options set, the Density pass is the one reported as having no
            // effect.
            Assert.Contains("options check (building pick): 2 working, 1 no effect (Density pass)", log);
        });
    }

    [Fact]
    public void LockedTileKeepsItsBuildingAndLook()
    {
        WithLocks(new[] { "Stand-in City|2|2|Tower|lockseed|Blue|Brick" }, () => With(5, 5, (w, mark) =>
        {
            City.Generate(w);
            var b = w.Tile(2, 2).building;
            // The null-conditional reads give a mismatch rather than an exception if the look was
            // not applied.
            Assert.Equal(("Tower", "lockseed", "Blue", "Brick"), (b.preset.name, b.seed, b.colourScheme?.name, b.extWallMaterial?.name));
            Assert.Contains("option Lock tile: 1 locked tiles kept their building, 1 got their saved look, 0 skipped", Loaded.Since(mark));
        }));
    }

    [Fact]
    public void EchelonsOffAndEchelonStartHoldDuringThePickOnly()
    {
        using var s = new Settings().Set(Plugin.Echelons, false).Set(Plugin.EchelonStart, -4);
        With(5, 5, (w, mark) =>
        {
            var tower = w.Preset("Tower");
            bool? allowed = null; int start = 0;
            // The callback samples both values while the pick runs.
            City.Generate(w, (c, t) => { allowed = Game.Instance.allowEchelons; start = tower.echelonFloorStart; return City.InTurn(c, t); });
            // Echelons are off during the pick, and the start is 12-4=8.
            Assert.Equal((false, 8), (allowed, start));
            var built = w.Tile(4, 2).building;
            Assert.Equal("Tower", built.preset.name);
            Assert.DoesNotContain(built.floors.Values, f => f.isEchelons);
            // After Generate, the game's own setting and the Tower's start of 12 are back.
            Assert.Equal((true, 12), (Game.Instance.allowEchelons, tower.echelonFloorStart));
            var log = Loaded.Since(mark);
            Assert.Contains("option Echelon Start: Tower 12 -> 8", log);
            Assert.Contains("Echelon Floors: the game's own setting is back (on)", log);
        });
    }

    [Fact]
    public void HomelessScalesTheMultiplierUntilSave()
    {
        using var s = new Settings().Set(Plugin.Homeless, "Triple");
        With(5, 5, (w, mark) =>
        {
            float during = 0;
            // During the pick the multiplier is tripled, and after Generate the controls read 1
            // again.
            City.Generate(w, (c, t) => { during = CityControls.Instance.homelessMultiplier; return City.InTurn(c, t); });
            Assert.Equal(3f, during);
            Assert.Equal(1f, w.controls.homelessMultiplier);
            Assert.Contains("option Homeless: homeless per tile 1 -> 3 (Triple)", Loaded.Since(mark));
        });
    }

    /// <summary>
    /// Unit steps for facing values 0 to 3. Index 0 is (0,-1), which the tests pair with minusY,
    /// and index 2 is (0,1), paired with plusY.
    /// </summary>
    static readonly int[] Dx = { 0, -1, 0, 1 }, Dy = { -1, 0, 1, 0 };

    [Fact]
    public void EntrancesTurnToTheStreetNearestTheCentre()
    {
        using var s = new Settings().Set(Plugin.FaceCentre, true);
        With(5, 5, (w, mark) =>
        {
            City.Generate(w);
            int turned = 0;
            foreach (var b in w.buildings.buildingDirectory)
            {
                var c = b.cityTile.cityCoord;
                // Ring tiles and the centre are skipped. The centre keeps minusY, as the check
                // after the loop shows.
                if (w.Edge(b.cityTile) || c == new Vector2Int(3, 3)) continue;
                // The score is the dot product of a facing step with the vector to the centre. At
                // 3,1, index 2 scores 1*(3-1)=2, the highest, so the building faces plusY.
                float Score(int k) => Dx[k] * (3 - c.x) + Dy[k] * (3 - c.y);
                Assert.Equal(Enumerable.Range(0, 4).Max(Score), Score((int)b.facing));
                if (b.facing != NewBuilding.Direction.minusY) turned++;
            }
            Assert.Equal(NewBuilding.Direction.minusY, w.Tile(3, 3).building.facing);
            var south = w.Tile(3, 1).building;
            Assert.Equal((NewBuilding.Direction.plusY, "Street 2"), (south.facing, south.street.name));
            var log = Loaded.Since(mark);
            Assert.Contains("[ENTRANCES] Diner 3,1 turned minusY -> plusY (faces the centre), street Street 1 -> Street 2", log);
            // 24 is the 25 inner buildings less the centre one.
            Assert.Contains($"[ENTRANCES] after the pathfinding map: 24 buildings checked, {turned} turned towards the centre", log);
            Assert.Contains($"option Entrances Face Centre: {turned} entrances turned to the centre", log);
        });
    }

    [Fact]
    public void SizeTagGoesIntoTheSeedAndComesBackFromTheShareCode()
    {
        With(5, 5, (w, mark) =>
        {
            var ui = RestartSafeController.Instance;
            ui.cityX = 22; ui.cityY = 12; ui.seed = "abc";
            w.constructor.GenerateNewCity();
            // citySize keeps the full 22x12, while the seed gains "-20x10".
            Assert.Equal(new Vector2(22, 12), w.data.citySize);
            Assert.True(w.toolbox.ParseShareCode("Town.7x7." + w.data.seed, out _, out int x, out int y, out var seed));
            // The code's middle part says 7x7, so 22x12 can only have come from the seed's tag.
            Assert.Equal((22, 12, "abc-20x10"), (x, y, seed));
            var log = Loaded.Since(mark);
            Assert.Contains("share code size tag: seed 'abc' -> 'abc-20x10'", log);
            Assert.Contains("share code: size 20x10 read from the seed", log);
        });
    }

    [Fact]
    public void TallyAndOptionAuditFollowTheSavedCity()
    {
        using var s = new Settings().Set(Plugin.LandmarkMode, "Centre").Set(Plugin.Homeless, "Double");
        With(5, 5, (w, mark) =>
        {
            // The pick is given 2.5 seconds of building time and then 2 more seconds, so the tally
            // and audit lines are in the log before it is read.
            City.Generate(w, buildTime: 2.5f);
            Engine.RunFor(2f);
            // Boundary pieces are left out, and types are ordered by count, largest first, then by
            // name, matching the log's list.
            var counts = w.buildings.buildingDirectory.ToArray().Where(b => !b.preset.boundary && !b.preset.boundaryCorner)
                .GroupBy(b => b.preset.name).OrderByDescending(g => g.Count()).ThenBy(g => g.Key).Select(g => g.Key + " " + g.Count());
            var log = Loaded.Since(mark);
            Assert.Contains($"buildings in 5x5: 25 ({string.Join(", ", counts)})", log);
            Assert.Contains("must-have buildings, tile and distance from the centre 3,3: ", log);
            Assert.Contains("[OPTAUDIT] Landmarks = Centre: working: must-haves at average", log);
            Assert.Contains("[OPTAUDIT] Homeless = Double: working: homeless per tile 1 -> 2 (Double)", log);
            // Exactly one summary line, so the audit ran once for this city.
            Assert.Single(log.Split('\n'), l => l.Contains("[OPTAUDIT] summary"));
        });
    }

    [Fact]
    public void InteriorsOverridesSwapTheStyleAndShiftTheRolls()
    {
        // Tile 2,2 is forced to Classic, and tile 3,2 keeps Auto with re-roll 1.
        File.WriteAllLines(Buildings, new[] { "Interiors Town|2|2|Classic|0", "Interiors Town|3|2|Auto|1" });
        try
        {
            With(5, 5, (w, mark) =>
            {
                City.Generate(w);
                var styled = w.Tile(2, 2).building;
                Interiors(styled);
                Assert.All(styled.floors.Values, f => Assert.Equal("Classic", f.addresses[0].designStyle.name));
                var rolled = w.Tile(3, 2).building;
                var room = Interiors(rolled);
                // Salt 1 shifts every id by 107919 for the game's call, and takes it off after.
                Assert.All(rolled.floors.Values, f => Assert.Equal((f.addresses[0].id + 107919) % 2 == 0 ? "Modern" : "Classic", f.addresses[0].designStyle.name));
                // The first address id equals the building id times 100 again, so the shift was
                // taken back off.
                Assert.Equal(rolled.buildingID * 100, rolled.floors[0].addresses[0].id);
                // The roll carries the shift, but the room id itself stays 7.
                Assert.Equal((7 + 107919, 7), (room.materialRoll, room.roomID));
                var log = Loaded.Since(mark);
                Assert.Contains("given Classic (1 so far)", log);
                Assert.Contains($"Building interiors: building {rolled.buildingID} re-roll 1", log);
            }, "Interiors Town");
        }
        finally { File.Delete(Buildings); }
    }
}
