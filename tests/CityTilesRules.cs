// The rules jobs 2 to 12 rest on: density limits and repeats, small and big cities, the locks and
// interiors files, the size tag in a seed, and the pick's changes put back at save.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SoDCityDensity;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using static Tests.PickCity;

namespace Tests;

/// <summary>
/// Each test builds a city with PickCity.With and compares tile values, buildings or the log lines
/// written after the mark it receives.
/// </summary>
public class CityTilesRules
{
    public CityTilesRules() => Loaded.Ensure();

    /// <summary>The game reading the presets again for the same city, on a later frame.</summary>
    static void PickAgain(CityWorld w)
    {
        // Setting generateNew and the pickBuildings state, then running one frame, puts the
        // constructor back at the building pick before the presets are fetched a second time.
        w.constructor.generateNew = true;
        w.constructor.loadState = CityConstructor.LoadState.pickBuildings;
        Engine.RunFrame();
        w.assets.GetAllBuildingPresets();
    }

    static void Done(CityWorld w)
    {
        // Lets 2.5 seconds of frames run in the done state before With destroys the city.
        w.constructor.loadState = CityConstructor.LoadState.done;
        w.constructor.generateNew = false;
        Engine.RunFor(2.5f);
    }

    [Fact]
    public void ReversedLimitsAreSwappedAndASecondPickDoesNotShiftAgain()
    {
        // Both pairs of limits are given the wrong way round. The assertion expects density held
        // to 1..2 after the shift of 1, and land value held to 1..3.
        using var s = new Settings().Set(Plugin.Shift, 1).Set(Plugin.MinDensity, "high").Set(Plugin.MaxDensity, "low")
            .Set(Plugin.MinLand, "high").Set(Plugin.MaxLand, "low");
        With(5, 5, (w, mark) =>
        {
            var before = Values(w);
            City.Generate(w);
            var after = Values(w);
            foreach (var (c, (d, l)) in before)
                Assert.Equal((Math.Clamp(d + 1, 1, 2), Math.Clamp(l, 1, 3)), after[c]);
            PickAgain(w);
            // A second pick must leave every value as it was, which shows the shift is applied
            // only once per city.
            Assert.Equal(after, Values(w));
            Assert.Contains("option Density pass: already applied to this city earlier, kept", Loaded.Since(mark));
            Done(w);
        });
    }

    [Theory]
    [InlineData(3)]   // 9 tiles: small, land evened to medium, density at least medium
    [InlineData(6)]   // 36 tiles: big, high-value tiles one step denser
    public void SmallCitiesEvenTheLandAndBigCitiesBoostHighValueTiles(int side)
    {
        With(side, side, (w, mark) =>
        {
            var before = Values(w);
            City.Generate(w);
            foreach (var (c, (d, l)) in before)
                Assert.Equal(side == 3 ? (Math.Max(d, 1), 2) : (Math.Min(d + (l >= 3 ? 1 : 0), 3), l), Values(w)[c]);
            Assert.Contains($"new city {side}x{side} ({side * side} tiles, {(side == 3 ? "small" : "big")})", Loaded.Since(mark));
        });
    }

    [Fact]
    public void LocksFileLinesAreReadForThisCityOnly()
    {
        // Fields are city|x|y|type|seed|colour|wall material. Lines that are short, non-numeric or
        // for another city are dropped without a log line. The last three lines each produce a
        // skip line.
        WithLocks(new[]
        {
            "Stand-in City|1|1|Hotel|s1|Red|Brick",
            "Stand-in City|1|1|Tower|s2|Red|Brick|more",   // the later line wins; extra fields ignored
            "Stand-in City|3|3|Tower|s3",                  // too short
            "Stand-in City|x|3|Tower|s4|Red|Brick",        // not a coordinate
            "Other City|3|3|Tower|s5|Red|Brick",
            "Stand-in City|0|0|Tower|s6|Red|Brick",        // the ring
            "Stand-in City|2|1|Mansion|s7|Red|Brick",      // no such type
            "Stand-in City|9|9|Tower|s8|Red|Brick",        // outside the city
        }, () => With(5, 5, (w, mark) =>
        {
            City.Generate(w);
            var b = w.Tile(1, 1).building;
            // Only the later line for tile 1,1 applies, so the tile gets seed s2 rather than s1.
            Assert.Equal(("Tower", "s2", "Red"), (b.preset.name, b.seed, b.colourScheme.name));
            var park = w.Tile(3, 3).building;
            // The short line for 3,3 has no effect, so the tile keeps the Park and the seed made
            // from its building id.
            Assert.Equal(("Park", "b" + park.buildingID), (park.preset.name, park.seed));
            // The ring corner keeps its boundary piece even though a Tower was locked there.
            Assert.Equal("BoundaryCorner", w.Tile(0, 0).building.preset.name);
            var log = Loaded.Since(mark);
            Assert.Contains("Lock tile skipped at 0,0: that tile is on the city edge this time", log);
            Assert.Contains("Lock tile skipped at 2,1: building type Mansion is not loaded", log);
            Assert.Contains("Lock tile skipped at 9,9: no building was placed there this time", log);
            // The three skips counted are tiles 0,0, 2,1 and 9,9. Tile 1,1 is the one tile both
            // kept and given its look.
            Assert.Contains("option Lock tile: 1 locked tiles kept their building, 1 got their saved look, 3 skipped", log);
        }));
    }

    [Fact]
    public void InteriorsFileLinesAreReadByCityAndTile()
    {
        // Fields are city|x|y|style|re-roll. Comment lines and blank lines sit alongside the data.
        File.WriteAllLines(Buildings, new[]
        {
            "# comment", "",
            "Rules Town|1|1|Classic",        // too short
            "Rules Town|x|1|Classic|0",      // not a coordinate
            "rules town|2|2||1",             // city name in any case; no style is Auto
            "Rules Town|3|2|Classic|oops",   // an unreadable re-roll is 0
            "Rules Town|3|3|Classic|0",
            "Rules Town|3|3|Auto|0",         // the later line wins
        });
        try
        {
            // The city is named to match the file's lines, including the lowercase line.
            With(5, 5, (w, mark) =>
            {
                City.Generate(w);
                // The stand-in game picks Modern for an even address id and Classic for an odd one.
                void Styles(int x, int y, string style, int shift)
                {
                    var room = Interiors(w.Tile(x, y).building);
                    // Interiors gives every room id 7, so the material roll is 7 plus the tile's
                    // re-roll shift.
                    Assert.Equal(7 + shift, room.materialRoll);
                    foreach (var f in w.Tile(x, y).building.floors.Values)
                        Assert.Equal(style ?? ((f.addresses[0].id + shift) % 2 == 0 ? "Modern" : "Classic"), f.addresses[0].designStyle.name);
                }
                // Tile 1,1 has only the short line, so it has no override and no shift.
                Styles(1, 1, null, 0);
                // An empty style counts as Auto, and re-roll 1 shifts ids and rolls by 107919.
                Styles(2, 2, null, 107919);
                // The unreadable re-roll counts as 0, but Classic still applies.
                Styles(3, 2, "Classic", 0);
                // The later Auto line replaces Classic, so parity decides the style again.
                Styles(3, 3, null, 0);
            }, "Rules Town");
        }
        finally { File.Delete(Buildings); }
    }

    [Theory]
    [InlineData("abc-20x10x", 7, 7)]   // not at the end
    [InlineData("abc-1x10", 7, 7)]      // a side below 2
    public void SizeTagIsReadBackFromTheSeed(string seed, int x, int y)
    {
        // A bare Toolbox on a new GameObject is enough to call ParseShareCode. The finally block
        // destroys it again.
        var tb = new GameObject("Toolbox").AddComponent<Toolbox>();
        try
        {
            // Both seeds carry a tag that must not be read, so the 7x7 from the code's middle part
            // is expected back.
            Assert.True(tb.ParseShareCode("Town.7x7." + seed, out _, out int sx, out int sy, out _));
            Assert.Equal((x, y), (sx, sy));
        }
        finally { Object.DestroyImmediate(tb.gameObject); }
    }

    [Theory]
    [InlineData(22, 12, "abc-9x9", "abc-20x10")]   // an old tag is replaced, never stacked
    [InlineData(7, 7, "abc-20x10", "abc")]         // the game's own size has no tag
    public void SizeTagIsReplacedOnGenerate(int cityX, int cityY, string seed, string tagged)
    {
        With(5, 5, (w, mark) =>
        {
            var ui = RestartSafeController.Instance;
            // These values must be set before GenerateNewCity, which writes the seed into w.data.
            ui.cityX = cityX; ui.cityY = cityY; ui.seed = seed;
            w.constructor.GenerateNewCity();
            // For 22x12 the tag is both sides less 2, giving "-20x10". Since 7x7 has no tag, the
            // old one is removed.
            Assert.Equal(tagged, w.data.seed);
        });
    }

    [Fact]
    public void ARepeatedPickNeverStacksAndSavePutsEveryValueBack()
    {
        using var s = new Settings().Set(Plugin.EchelonStart, -4).Set(Plugin.Homeless, "Double").Set(Plugin.AllTypes, true);
        With(5, 5, (w, mark) =>
        {
            var tower = w.Preset("Tower"); var park = w.Preset("Park");
            w.constructor.GenerateNewCity();
            PickAgain(w);
            PickAgain(w);
            // During the pick: Tower's echelon start is 12-4=8, homeless is doubled, and AllTypes
            // gives Park minimum 1 and importance 10. Two repeat picks leave the same values as
            // one.
            Assert.Equal((8, 2f, 1, 10), (tower.echelonFloorStart, w.controls.homelessMultiplier, park.minimum, park.featureImportance));
            w.constructor.FinalizePostSave();
            // FinalizePostSave restores the base values 12, 1, 0 and 0.
            Assert.Equal((12, 1f, 0, 0), (tower.echelonFloorStart, w.controls.homelessMultiplier, park.minimum, park.featureImportance));
            Done(w);
        });
    }

    [Fact]
    public void SmallCitiesDemoteModdedRequiredTypesForThePick()
    {
        using var s = new Settings().Set(Plugin.AllTypes, true);
        // The preset is made outside the city with minimum 1. The finally block destroys it even
        // if an assertion fails.
        var modded = new BuildingPreset { name = "cb_Corner", minimum = 1 };
        try
        {
            With(3, 3, (w, mark) =>
            {
                int during = -1;
                // The callback reads the minimum while the pick is running, then lets City.InTurn
                // choose the tile as usual.
                City.Generate(w, (c, t) => { during = modded.minimum; return City.InTurn(c, t); });
                Assert.Equal((0, 1), (during, modded.minimum));
                // Nine tiles for ten wanted types triggers the demotion. The modded type's minimum
                // is 0 during the pick and back to 1 after.
                Assert.Contains("[REQUIRED] 9 tiles for 10 wanted types: only the base game's required types stay required (CityHall, Diner, Hotel); optional for this city: cb_Corner", Loaded.Since(mark));
            });
        }
        finally { Object.DestroyImmediate(modded); }
    }

    [Fact]
    public void BuildingsWithNoStreetAreCountedInTheEntrancesReport()
    {
        using var s = new Settings().Set(Plugin.FaceCentre, true);
        With(4, 4, (w, mark) =>
        {
            // Clearing every outside tile's street link before Generate leaves each building with
            // no street to face.
            foreach (var t in w.tiles.cityTiles.Values) foreach (var o in t.outsideTiles) o.streetController = null;
            City.Generate(w);
            // 16 is every tile of the 4x4 city.
            Assert.Contains("option Entrances Face Centre: NO EFFECT, 16 buildings checked while their buildings were picked, before the streets were linked", Loaded.Since(mark));
        });
    }

    [Theory]
    [InlineData("Spread")]
    [InlineData("Random")]
    public void LandmarkOrdersSpreadOutOrFollowTheSeed(string mode)
    {
        using var s = new Settings().Set(Plugin.LandmarkMode, mode).Set(Plugin.LayoutSeed, "abc");
        var orders = new List<List<Vector2Int>>();
        // Two separate cities are built with the same settings, and their pick orders must match.
        for (int i = 0; i < 2; i++)
            With(5, 5, (w, mark) =>
            {
                var order = new List<Vector2Int>();
                City.Generate(w, (c, t) => { order.Add(t.cityCoord); return City.InTurn(c, t); });
                orders.Add(order);
                // 49 tiles is the 5x5 city plus its ring, 7x7 in all.
                if (mode == "Random") Assert.Matches(@"Landmarks Random: 49 tiles in a new order \(.*, seed 'abc\|stand-in'\)", Loaded.Since(mark));
            });
        Assert.Equal(orders[0], orders[1]);
        if (mode == "Spread")
        {
            // Spread starts at the centre 3,3 and then 1,1. The last 24 tiles are all on the ring,
            // where x or y is 0 or 6.
            Assert.Equal(new[] { new Vector2Int(3, 3), new Vector2Int(1, 1) }, orders[0].Take(2));
            Assert.All(orders[0].Skip(25), c => Assert.True(c.x == 0 || c.y == 0 || c.x == 6 || c.y == 6));
        }
        else Assert.NotEqual(orders[0].OrderBy(c => c.y).ThenBy(c => c.x), orders[0]);
    }
}
