// Jobs 13 to 22: people and services of a new city, each driven through the game's own calls on a
// stand-in city, and the rules under them.
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using SoDCityDensity;
using UnityEngine;
using Xunit;

namespace Tests;

public class CityServicesTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so Loaded.Ensure runs before every one of them.
    /// </summary>
    public CityServicesTests() => Loaded.Ensure();

    /// <summary>Generates a city, hands it to check, and tears it down.</summary>
    internal static void InCity(int side, Action<CityWorld> check, Action<CityWorld> interiors = null, Action<CityWorld> before = null)
    {
        // side gives a square city. before runs on it ahead of City.Generate, so it can change
        // data the generation reads, as the census test's multiplier of 2.5 does.
        var w = CityWorld.Build(side, side);
        // The finally destroys the city even when an assertion in check throws, so a failed check
        // still tears the city down.
        try { before?.Invoke(w); City.Generate(w, interiors: interiors); check(w); }
        finally { w.Destroy(); }
    }

    [Fact]
    public void PopulationAbove100PercentAddsBedPlacesAndKeepsTheWantedPeople()
    {
        using var _ = new Settings().Set(Plugin.PopulationLevel, "150%");
        // The log length before the city is made; Loaded.Since(mark) then gives only the lines
        // written from here on, and the same pattern recurs in the tests below.
        int mark = Loaded.Log().Length;
        // 30 flats of 2 bed places: 1.5 x 60 = 90 people, 84 by the plug-in's count, which wants
        // 84 + 4 - 60 = 28 more bed places, and 90 / 88 keeps 90 people on them.
        InCity(2, w =>
        {
            Assert.Equal(88, w.data.residenceDirectory.ToArray().Sum(r => r.bedrooms.Count));
            // 90 wanted people over the 88 bed places gives 1.0227, the 1.023 in the log line,
            // compared to 4 places.
            Assert.Equal(90f / 88, w.data.populationMultiplier, 4);
            Assert.Equal(90, w.data.citizenDirectory.Count);
            Assert.Contains("Population 150%: multiplier 1 -> 1.023, 88 bed places, expected about 84 people, 28 bed places added", Loaded.Since(mark));
        });
    }

    [Fact]
    public void CensusCountsPeopleHomesAndJobsOfTheFinishedCity()
    {
        // Within the census line, 22 without a job is the 150 people less the 128 filled jobs, and
        // 37.5 per tile is 150 over the 4 tiles of a side-2 city.
        int mark = Loaded.Log().Length;
        // At 100% the game's own multiplier stays: 2.5 x 60 bed places = 150 people, 90 of them
        // homeless; 16 companies of 8 positions employ 128.
        InCity(2, w => Assert.Contains("census after loading: 150 people (37.5 per tile), 90 homeless, 22 without a job, "
            + "30 homes, 128 jobs (128 filled, 0 empty) at 16 companies, population setting 100%, multiplier 2.5\n", Loaded.Since(mark).Replace("\r", "")),
            before: w => w.data.populationMultiplier = 2.5f);
        // Read after InCity has returned. 60 housed is the 30 homes times 2 bed places, which is
        // also the fullest home, and the other 90 of the 150 are the homeless of the census line.
        Assert.Contains("residents after loading: 60 people have a home, 0 of them missing from their home's resident list, fullest home 2 people, 0 homes with more than 4", Loaded.Since(mark));
    }

    [Fact]
    public void MoreJobsScalesStaffPositionsWhileTheCityIsMadeAndPutsThemBack()
    {
        // The memory warning setting is 0 here, and the last assertion expects the warning line.
        using var _ = new Settings().Set(Plugin.PopulationLevel, "200%").Set(Plugin.MemoryWarnGb, 0f);
        int mark = Loaded.Log().Length;
        InCity(2, w =>
        {
            // 16 companies, each with 4 roles of 2 -> 4 positions.
            Assert.Equal(16 * 16, w.data.jobsDirectory.Count);
            // By the time check runs, the roles are back at the game's minimum 1 and maximum 2,
            // while the 256 jobs made from the doubled roles remain in the city.
            Assert.All(Roles(w), r => Assert.Equal((1, 2), (r.positionsMinimum, r.positionsMaximum)));
            var log = Loaded.Since(mark);
            Assert.Contains("More Jobs x2: 4 staff roles in 1 company types scaled (highest positions 8 -> 16 in all)", log);
            Assert.Contains("More Jobs: 4 staff roles back to the game's numbers, city saved", log);
            Assert.Contains("WARNING: the game already uses", log);
        });
    }

    internal static CompanyStructurePreset.OccupationSettings[] Roles(CityWorld w)
    {
        var roles = new System.Collections.Generic.List<CompanyStructurePreset.OccupationSettings>();
        // Walks down the structure by each level's first subordinate, collecting that subordinate,
        // and stops at a level with none. The root itself is left out, and only one chain is
        // followed.
        for (var s = w.structure.companyStructure; s.subordinates.Count > 0; s = s.subordinates[0]) roles.Add(s.subordinates[0]);
        return roles.ToArray();
    }

    // ---- faster job check ----

    [BepInPlugin("alnotra.sod.loadfix", "Loading Fix", "1.0.0")]
    sealed class LoadFix : BasePlugin { public override void Load() { } }

    /// <summary>
    /// The job check decides once a session whether to hook; this starts a new session: the decision,
    /// the parity checks and the detour are undone.
    /// </summary>
    internal static void NewJobCheckSession()
    {
        // Finds JobCheck's private static fields by name; each name below must match a field, or F
        // returns null and the calls on it throw.
        FieldInfo F(string n) => typeof(JobCheck).GetField(n, BindingFlags.NonPublic | BindingFlags.Static);
        (F("detour").GetValue(null) as IDisposable)?.Dispose();
        // The detour is disposed before the field is cleared, so the hook is taken off and not
        // only forgotten.
        F("detour").SetValue(null, null);
        foreach (var n in new[] { "decided", "hooked", "standDown", "failed" }) F(n).SetValue(null, false);
        // These two are set from a boxed int, so they must stay int fields; FieldInfo.SetValue
        // throws on a type that does not match.
        foreach (var n in new[] { "verified", "shown" }) F(n).SetValue(null, 0);
    }

    /// <summary>The city's people asked about over and over, at least 1000 questions a pass.</summary>
    internal static (SideJobController sj, int asked, int people) Candidates(CityWorld w)
    {
        var sj = SideJobController.Instance;
        var people = w.data.citizenDirectory.ToArray();
        // Adds every person (integer 1000 / people) + 1 times, so there are at least 1000
        // questions. With 60 people, 17 rounds give 1020, of which 1020 - 60 = 960 are repeats.
        for (int r = 0; r <= 1000 / people.Length; r++) foreach (var c in people) sj.candidates.Add(c);
        return (sj, sj.candidates.Count, people.Length);
    }

    /// <summary>One job creation pass; returns how many answers the game worked out itself.</summary>
    internal static int Pass(SideJobController sj)
    {
        // computed is a static count of answers the game worked out; the difference across the
        // call is this pass's share.
        int before = SideJobController.computed;
        // Run on the main thread, as the shortcut answers only there; the thread test below shows
        // a pass on another thread working out every question.
        Loaded.OnMainThread(sj.JobCreationCheck);
        return SideJobController.computed - before;
    }

    [Fact]
    public void FasterJobCheckAnswersRepeatsFromMemoryAfterThreeCheckedPasses()
    {
        int mark = Loaded.Log().Length;
        InCity(2, w =>
        {
            NewJobCheckSession();
            try
            {
                var (sj, asked, people) = Candidates(w);
                // Each of the three parity passes still works out all asked questions, so
                // remembered answers can be compared with the game's.
                for (int i = 0; i < 3; i++) Assert.Equal(asked, Pass(sj));
                int passed = sj.lastPassed;
                // From the fourth pass only each person's first question is worked out, and the
                // asked - people repeats come from memory. lastPassed must equal that of the third
                // pass.
                Assert.Equal(people, Pass(sj));
                Assert.Equal(passed, sj.lastPassed);
                var log = Loaded.Since(mark);
                Assert.Contains("faster job check: on", log);
                Assert.Contains($"(parity check 3 of 3: 0 different of {asked - people} repeats, all matched, shortcut on from the next pass)", log);
            }
            finally { NewJobCheckSession(); }
        });
    }

    [Theory, InlineData(true), InlineData(false)]
    public void FasterJobCheckStandsDownWhenTheLoadingFixRemembersRepeats(bool remember)
    {
        var fix = new LoadFix();
        // Config.Bind returns the entry Fixes/RememberRepeatChecks with default true; the test
        // then sets it to the case's value.
        fix.Config.Bind("Fixes", "RememberRepeatChecks", true).Value = remember;
        var plugins = IL2CPPChainloader.Instance.Plugins;
        plugins["alnotra.sod.loadfix"] = new PluginInfo(fix.GetType().GetCustomAttribute<BepInPlugin>(), fix);
        InCity(2, w =>
        {
            NewJobCheckSession();
            try
            {
                var (sj, asked, people) = Candidates(w);
                for (int i = 0; i < 3; i++) Pass(sj);
                // With remember on, the job check stands down and the fourth pass works out all
                // asked questions. With it off, the shortcut holds and only one question per
                // person is worked out.
                Assert.Equal(remember ? asked : people, Pass(sj));
            }
            finally { NewJobCheckSession(); plugins.Remove("alnotra.sod.loadfix"); }
        });
    }

    // ---- basements ----

    [Fact]
    public void ExtraBasementsDeepenTheCityAndPutThePlansBack()
    {
        using var _ = new Settings().Set(Plugin.BasementExtra, "+2");
        int mark = Loaded.Log().Length;
        InCity(2, w =>
        {
            // Each building's lowest floor is -4, the game's -2 deepened by the +2 setting. Yet
            // the preset and PowerRoom plans checked next hold the game's values again.
            Assert.All(w.buildings.buildingDirectory, b => Assert.Equal(-4, b.floors.Keys.Min()));
            Assert.All(w.presets, p => Assert.Equal(2, p.basementLayouts[0].floorsWithThisSetting));
            Assert.Equal(new Vector2(-2, -1), w.addressPresets.First(a => a.presetName == "PowerRoom").minMaxFloors);
            var log = Loaded.Since(mark);
            Assert.Contains("Extra Basements +2: 11 building types get 2 more basement floors; deeper floors allowed for PowerRoom", log);
            Assert.Contains("Extra Basements: game basement plans back (11 building types, 1 address types), city saved", log);
        });
    }

    [Fact]
    public void BasementWaterFollowsTheCitysExtraDepth()
    {
        using var _ = new Settings().Set(Plugin.BasementExtra, "+2");
        // Two extra floors: lowest floor -2 -> -4, water 2 x 5.5 m below the game's level of -10.
        InCity(2, w =>
        {
            Assert.Equal(-4, w.controls.lowestFloor);
            Assert.Equal(-21f, w.controls.basementWaterLevel);
            Assert.Equal(-11f, w.controls.basementWaterTransform.localPosition.y);
            Assert.True(w.controls.basementWaterTransform.gameObject.activeSelf);
            // Flooded Basements off and on again: the water comes back at the city's level.
            using var m = new OptionsMenu();
            var flooded = m.Row("FloodedBasementsToggle");
            OptionsMenu.Press(flooded.Find("ToggleStrip/Pick1"));
            OptionsMenu.Press(flooded.Find("ToggleStrip/Pick0"));
            // Read after the option is turned back on: the level must be the city's -21 again, not
            // the game's -10, and the water must be shown.
            Assert.Equal((-21f, true), (w.controls.basementWaterLevel, w.controls.basementWaterTransform.gameObject.activeSelf));
        });
    }

    // ---- streets, materials, furniture, addresses ----

    [Fact]
    public void AlleysOffMakesTheGamesAlleysBackstreets()
    {
        var alleys = new[] { "Avenue 1", "Street 2", "Avenue 3" };
        int mark = Loaded.Log().Length;
        using (new Settings().Set(Plugin.Alleys, false))
            InCity(2, w =>
            {
                // The three streets were made alleys in the interiors step; when check runs, they
                // must be backstreets and no longer alleys.
                Assert.All(alleys, n => Assert.True(w.streets[n].isBackstreet && !w.streets[n].isAlley));
                w.constructor.LoadCityStartNewGame();
                Assert.Contains("3 alleys were made backstreets in this city", Loaded.Since(mark));
            }, interiors: w => { foreach (var n in alleys) w.streets[n].SetAsAlley(); });
        // Alleys on: the game's own alley.
        InCity(2, w => Assert.True(w.streets["Avenue 1"].isAlley), interiors: w => w.streets["Avenue 1"].SetAsAlley());
    }

    [Theory]
    [InlineData("Spotless", 0f), InlineData("Clean", 0.2f), InlineData("Normal", 0.4f), InlineData("Grimy", 0.65f), InlineData("Filthy", 0.9f)]
    public void CleanlinessSetsTheGrimeOfANewCitysSurfaces(string level, float grime)
    {
        using var _ = new Settings().Set(Plugin.CleanLevel, level);
        int mark = Loaded.Log().Length;
        // Set in the interiors step from a key made with false as its third argument, and checked
        // after generation to still be 0 at every level.
        MaterialKey keyless = null;
        InCity(2, w =>
        {
            // The game's grime is 0.4 on each building's lobby floor, ceiling and walls; a key made
            // without grime is left alone.
            Assert.All(w.buildings.buildingDirectory, b => Assert.All(new[] { b.floorMatKey, b.ceilingMatKey, b.defaultWallKey }, k => Assert.Equal(grime, k.grubiness, 4)));
            Assert.Equal(0f, keyless.grubiness);
            // Normal is the game's own 0.4, so no surface changes and the line must be missing
            // from the log.
            Assert.Equal(level != "Normal", Loaded.Since(mark).Contains($"Cleanliness {level}: 48 surfaces changed in the last city"));
            // Once the city is made, keys keep the game's grime.
            Assert.Equal(0.4f, MaterialsController.Instance.GenerateMaterialKey(w.toolbox.allMaterialGroups[0], null, true, 0.4f).grubiness);
        }, interiors: w => keyless = MaterialsController.Instance.GenerateMaterialKey(w.toolbox.allMaterialGroups[1], null, false));
    }

    [Fact]
    public void CleanRichStreetsRefusesJunkOnRichStreetTiles()
    {
        using var _ = new Settings().Set(Plugin.CleanRichStreets, true);
        int mark = Loaded.Log().Length;
        int rich = 0;
        InCity(4, w =>
        {
            var log = Loaded.Since(mark);
            Assert.Contains("Clean Rich Streets: 2 street junk groups kept off tiles with land value high or higher (Shanty, BurningBarrel)", log);
            // Every rich tile refused both junk groups once in the interiors step, so 2 * rich
            // pieces were left out.
            Assert.Contains($"option Clean Rich Streets: {2 * rich} street junk pieces left out on rich streets", log);
        }, interiors: w =>
        {
            var gen = GenerationController.Instance;
            var all = w.toolbox.allFurnitureClusters;
            foreach (var t in w.tiles.cityTiles.Values.Where(t => !w.Edge(t)))
            {
                var street = t.outsideTiles[0].streetController;
                // A bare street room with one outside node on the tile's first outside tile,
                // giving GetBestFurnitureClusterLocation a street place to answer for.
                var room = new GameObject("street").AddComponent<NewRoom>();
                room.transform.SetParent(w.root.transform, false);
                room.gameLocation = street;
                room.nodes.Add(new NewNode { tile = t.outsideTiles[0], room = room, gameLocation = street, isOutside = true });
                bool isRich = t.landValue >= BuildingPreset.LandValue.high;
                if (isRich) rich++;
                // Shanty and BurningBarrel are junk, Bench is not.
                foreach (var c in all.ToArray().Where(c => c.allowOnStreets))
                    Assert.Equal(isRich && c.name != "Bench", gen.GetBestFurnitureClusterLocation(room, c) == null);
            }
            // At least one rich tile is needed, or the refusals and the count of 2 * rich would
            // only be checked against zero.
            Assert.InRange(rich, 1, 15);
        });
    }

    [Fact]
    public void WealthByAreaTakesAnAddresssWealthFromItsTile()
    {
        using var _ = new Settings().Set(Plugin.AreaWealth, true);
        float[] floor = { 0.04f, 0.18f, 0.33f, 0.48f, 0.64f };
        int mark = Loaded.Log().Length, addresses = 0;
        InCity(4, w =>
        {
            Assert.Contains($"option Wealth by Area: {addresses} homes and businesses took their wealth from their area", Loaded.Since(mark));
            // Once the city is made, the game's value stays.
            var a = w.buildings.buildingDirectory[0].floors[0].addresses[0];
            a.CalculateLandValue();
            // After generation the game's value is back: the land value level over 4, so level 2
            // gives 0.5.
            Assert.Equal((int)a.building.cityTile.landValue / 4f, a.normalizedLandValue);
        }, interiors: w =>
        {
            foreach (var a in w.buildings.buildingDirectory.ToArray().SelectMany(b => b.floors.Values.ToArray().SelectMany(f => f.addresses.ToArray())))
            {
                a.CalculateLandValue();
                // The level indexes floor, so land value levels must run from 0 to 4.
                int level = (int)a.building.cityTile.landValue;
                // floor[level] plus up to 0.22 by level: level 2 gives 0.33 + 0.5 x 0.22 = 0.44,
                // and level 4 gives 0.64 + 0.22 = 0.86.
                Assert.Equal(floor[level] + level / 4f * 0.22f, a.normalizedLandValue, 4);
                addresses++;
            }
        });
    }

    // ---- the rules under them ----

    [Fact]
    public void PopulationScalesTheGamesMultiplierOnceAndLiftsItToTheMinimum()
    {
        // MinPeople 0 keeps the first populations from being lifted to a minimum.
        using var _ = new Settings().Set(Plugin.PopulationLevel, "50%").Set(Plugin.MinPeople, 0);
        InCity(2, w =>
        {
            var cc = CitizenCreator.Instance;
            Assert.Equal(0.5f, w.data.populationMultiplier);
            // Populating again finds the plug-in's own value and scales the game's 1, not 0.5.
            cc.Populate();
            Assert.Equal(0.5f, w.data.populationMultiplier);
            Plugin.PopulationLevel.Value = "100%";
            cc.Populate();
            Assert.Equal(1f, w.data.populationMultiplier);
            // 10% of 60 bed places makes nobody by the plug-in's count; a minimum of 40 wants 46.5 / 60.
            Plugin.PopulationLevel.Value = "10%";
            Plugin.MinPeople.Value = 40;
            int mark = Loaded.Log().Length;
            cc.Populate();
            // 46.5 / 60 = 0.775, the multiplier in the log line.
            Assert.Equal(46.5f / 60, w.data.populationMultiplier, 4);
            Assert.Contains("multiplier 1 -> 0.775, 60 bed places, expected about 40 people, raised to reach the minimum of 40 people", Loaded.Since(mark));
        });
    }

    [Fact]
    public void MoreJobsScalesOnlyAboveFullPopulationAndPutsBackOnTheNextCity()
    {
        var w = CityWorld.Build(2, 2);
        try
        {
            var roles = Roles(w);
            (int, int)[] Now() => roles.Select(r => (r.positionsMinimum, r.positionsMaximum)).ToArray();
            var game = Now();
            // With More Jobs off, even 200% leaves the roles as the game's.
            using (new Settings().Set(Plugin.PopulationLevel, "200%").Set(Plugin.MoreJobs, false)) w.constructor.GenerateNewCity();
            Assert.Equal(game, Now());
            w.constructor.GenerateNewCity();
            Assert.Equal(game, Now());
            using (new Settings().Set(Plugin.PopulationLevel, "150%")) w.constructor.GenerateNewCity();
            // 150% of the game's (1, 2): the maximum becomes 3, and the minimum's 1.5 comes out as
            // 2.
            Assert.All(Now(), r => Assert.Equal((2, 3), r));
            // The city was never saved: the next one starts from the game's numbers.
            int mark = Loaded.Log().Length;
            w.constructor.GenerateNewCity();
            Assert.Equal(game, Now());
            Assert.Contains("More Jobs: 4 staff roles back to the game's numbers, a new city started", Loaded.Since(mark));
        }
        finally { w.Destroy(); }
    }

    [Fact]
    public void JobCheckLeavesOtherThreadsToTheGameAndAParityDifferenceTurnsItOff()
    {
        int mark = Loaded.Log().Length;
        InCity(2, w =>
        {
            NewJobCheckSession();
            try
            {
                var (sj, asked, people) = Candidates(w);
                for (int i = 0; i < 3; i++) Pass(sj);
                int offMain = 0;
                var t = new Thread(() => { int before = SideJobController.computed; sj.JobCreationCheck(); offMain = SideJobController.computed - before; });
                // Join waits for the thread, so offMain is written before it is read. The
                // off-thread pass works out every question even after three parity passes.
                t.Start(); t.Join();
                Assert.Equal(asked, offMain);
                // Back on the main thread, the shortcut still holds: one question per person.
                Assert.Equal(people, Pass(sj));
                // Answers that move within a pass: the first checked pass sees it, and the game
                // answers everything from then on.
                NewJobCheckSession();
                // drift 1 makes the game's answers move within a pass.
                sj.drift = 1;
                Assert.Equal(asked, Pass(sj));
                sj.drift = 0;
                // The shortcut stays off with drift back at 0, so each pass works out every
                // question.
                for (int i = 0; i < 3; i++) Assert.Equal(asked, Pass(sj));
                var log = Loaded.Since(mark);
                Assert.Contains("[JOBTIME] parity difference: rules", log);
                Assert.Matches(@"parity check 1 of 3: [1-9]\d* different of \d+ repeats, shortcut OFF for this session", log);
                // A difference in a pass too small to count as a check turns it off as well.
                NewJobCheckSession();
                var full = sj.candidates;
                sj.candidates = new();
                // Each person twice gives one repeat per person, a pass below the size of a
                // counted check.
                foreach (var c in w.data.citizenDirectory) { sj.candidates.Add(c); sj.candidates.Add(c); }
                sj.drift = 1;
                Pass(sj);
                (sj.candidates, sj.drift) = (full, 0);
                for (int i = 0; i < 3; i++) Pass(sj);
                // Had the small pass not turned the shortcut off, this fourth pass would work out
                // only one question per person.
                Assert.Equal(asked, Pass(sj));
            }
            finally { NewJobCheckSession(); }
        });
    }

    [Fact]
    public void ExtraBasementsPutThePlansBackAfterAnError()
    {
        using var _ = new Settings().Set(Plugin.BasementExtra, "+2");
        var w = CityWorld.Build(2, 2);
        int mark = Loaded.Log().Length;
        try
        {
            // No toolbox for the address types: the building plans already deepened go back.
            Toolbox.Instance = null;
            w.constructor.GenerateNewCity();
            // The plans are back at the game's 2 floors, and the log counts 0 address types
            // because the run stopped before them.
            Assert.All(w.presets, p => Assert.Equal(2, p.basementLayouts[0].floorsWithThisSetting));
            var log = Loaded.Since(mark);
            Assert.Contains("Extra Basements: game basement plans back (11 building types, 0 address types), error", log);
            Assert.Contains("Extra Basements could not start: NullReferenceException", log);
        }
        finally { w.Destroy(); }
    }

    [Fact]
    public void FloodedOffHidesTheBasementWaterUntilItIsBackOn()
    {
        var w = CityWorld.Build(2, 2);
        var water = w.controls.basementWaterTransform.gameObject;
        try
        {
            using (new Settings().Set(Plugin.Flooded, false)) w.constructor.LoadSaveGame();
            // Flooded off sets the level to -9999 and deactivates the water object; after the
            // using, the next load gives the game's -10 and shows the water again.
            Assert.Equal((-9999f, false), (w.controls.basementWaterLevel, water.activeSelf));
            w.constructor.LoadSaveGame();
            Assert.Equal((-10f, true), (w.controls.basementWaterLevel, water.activeSelf));
        }
        finally { w.Destroy(); }
    }
}
