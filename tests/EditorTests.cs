/*
 * These tests drive the plug-in's City Editor through its UI objects. Each test builds a 4x4 city
 * and opens the editor on it, clicks buttons found by object name or sets dropdown values, then
 * checks the city, the plug-in settings, the locks and buildings files and the log. The
 * constructor takes the settings and builds the city. Dispose closes the editor, destroys the
 * city, disposes the settings, clears the plug-in's static caches by reflection and deletes both
 * files, so no test sees another test's locks, looks or cached lists. Every Click first advances
 * engine time, so consecutive clicks are never dropped as repeats.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using SoDCityDensity;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>
/// Jobs 37 to 41: the City Editor's size picker and option page, tile Land/Density row, Building
/// Look row and panel, random name button, and editor air and camera. Each test opens the editor
/// on a new 4x4 city; every setting, the locks and buildings files and the plug-in's caches of
/// them are put back afterwards.
/// </summary>
public sealed class EditorTests : IDisposable
{
    /// <summary>
    /// Both files sit in the BepInEx config folder; tests read them only through Lines, which drops
    /// lines starting with '#'.
    /// </summary>
    static readonly string LocksFile = Path.Combine(Paths.ConfigPath, "alnotra.sod.citydensity.locks.txt");
    static readonly string BuildingsFile = Path.Combine(Paths.ConfigPath, "alnotra.sod.citydensity.buildings.txt");
    readonly Settings settings;
    readonly CityWorld w;
    /// <summary>
    /// Stays null until Open runs, hence the null-conditional Close in Dispose.
    /// </summary>
    Editor e;

    public EditorTests()
    {
        Loaded.Ensure();
        settings = Settings.All();
        w = City.Generate(4, 4);
    }

    public void Dispose()
    {
        // Closing first lets the editor shut down while the city it works on still exists.
        e?.Close();
        w.Destroy();
        settings.Dispose();
        // Clearing the caches as well as deleting the files keeps the next test from using
        // contents this test left in memory.
        Forget();
        File.Delete(LocksFile);
        File.Delete(BuildingsFile);
    }

    /// <summary>Drops what the plug-in keeps of the locks and buildings files and the editor's preset lists, as a new session would.</summary>
    static void Forget()
    {
        // Looks up a non-public static field by name; if the plug-in renames it, GetField returns
        // null and the call throws, so a rename only shows when the tests run.
        void Set(Type t, string field, object v) => t.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, v);
        Set(typeof(Locks), "all", null);
        Set(typeof(Interiors), "all", null);
        Set(typeof(Interiors), "sessionCity", "");
        foreach (var list in new[] { "styles", "colours", "walls", "floors", "ceilings" }) Set(typeof(BuildingLook), list, null);
    }

    void Open() => e = Editor.Open(w);

    /// <summary>An object of the editor's canvas (its panel and the plug-in's left panels) by name.</summary>
    T Find<T>(string name) where T : Component =>
        e.menu.transform.root.GetComponentsInChildren<T>(true).Single(c => c.name == name);

    /// <summary>A click, a moment after the last one, so no debounce swallows it.</summary>
    void Click(string button)
    {
        // One frame of 0.6 s before every press keeps consecutive clicks at least that far apart
        // in engine time.
        Engine.RunFrame(0.6f);
        Find<ButtonController>(button).button.onClick.Invoke();
    }

    string Text(string button) => Find<ButtonController>(button).GetComponentInChildren<TextMeshProUGUI>(true).text;

    /// <summary>
    /// Gives "" when the file is missing, so an absent file and one with only comment lines read
    /// the same; single-line files compare directly.
    /// </summary>
    static string Lines(string file) => File.Exists(file) ? string.Join("\n", File.ReadAllLines(file).Where(l => !l.StartsWith("#"))) : "";

    [Fact]
    public void EditorPanelGetsTheSizePickerOptionListsAndRandomizeBuildings()
    {
        Open();
        Assert.False(e.panel.citySizeDropdownController.gameObject.activeSelf);
        // Index 8 of the width list must give 12 tiles per side, as the next assertion requires.
        Find<DropdownController>("CityWidthDropdown").dropdown.value = 8;
        Assert.Equal(12, RestartSafeController.Instance.cityX);
        // Switches are On/Off lists here; lists write their own settings.
        var alleys = Find<DropdownController>("AlleysToggleEditor");
        Assert.Equal(new[] { "On", "Off" }, alleys.dropdown.options.ToArray().Select(o => o.text));
        alleys.dropdown.value = 1;
        Find<DropdownController>("LandmarksDropdownEditor").dropdown.value = 3;
        Find<DropdownController>("DensityShiftDropdownEditor").dropdown.value = 5;
        // Index 1 of the On/Off list turns alleys off, index 3 of the landmarks list is "Random",
        // and index 5 of the shift list is a shift of 2.
        Assert.Equal((false, "Random", 2), (Plugin.Alleys.Value, Plugin.LandmarkMode.Value, Plugin.Shift.Value));

        Click("MoreCityOptionsButton");
        Assert.True(Find<RectTransform>("CityOptionsLeftPanel").gameObject.activeSelf);

        // Randomize Buildings: a new layout seed, the map cleared, and a generation once it is empty.
        Click("RandomizeBuildingsButton");
        // Six digits with no leading zero.
        Assert.Matches("^[1-9][0-9]{5}$", Plugin.LayoutSeed.Value);
        // Right after the click the map is already cleared and no generation has run yet.
        Assert.Equal((0, 0), (w.buildings.buildingDirectory.Count, e.panel.generations));
        // Once the empty map has been seen, 0.6 s is enough for exactly one generation.
        Engine.RunFor(0.6f);
        Assert.Equal(1, e.panel.generations);
    }

    [Fact]
    public void TileRowStepsTheSelectedTileAndTheSaveLineReportsIt()
    {
        // Both tile-row tests switch the Building Look setting off before the editor opens.
        Plugin.EditorBuildingLook.Value = false;
        Open();
        var tile = w.Tile(2, 2);
        tile.SetLandVlaue(BuildingPreset.LandValue.low);
        tile.SetDensity(BuildingPreset.Density.high);
        e.buildingEdit.SelectBuilding(tile);
        Assert.Equal(("Land: Low", "Density: High"), (Text("TileLandValueButton"), Text("TileDensityButton")));
        // Each click moves one step: low becomes medium and high becomes veryHigh.
        Click("TileLandValueButton");
        Click("TileDensityButton");
        Assert.Equal((BuildingPreset.LandValue.medium, BuildingPreset.Density.veryHigh), (tile.landValue, tile.density));
        Assert.Equal(("Land: Medium", "Density: Very High"), (Text("TileLandValueButton"), Text("TileDensityButton")));
        // Saving a tile's data writes a log line with the values it holds now.
        tile.GenerateSaveData();
        Assert.Contains("City Editor: tile 2,2 saved with land value medium, density veryHigh", Loaded.Log());
    }

    [Fact]
    public void BuildingLookModesChangeTheTileOrBuildingAndLocksAndInteriorsReachTheNextGeneration()
    {
        Open();
        var tile = w.Tile(2, 2);
        var b = tile.building;
        // Kept so the net effect of every mode can be checked at the end.
        var (land, density, seed, colours) = (tile.landValue, tile.density, b.seed, b.colourScheme);
        e.buildingEdit.SelectBuilding(tile);
        Click("BuildingLookPickButton");
        // While the look panel is open, its change button offers to close it.
        Assert.Equal("Close", Text("BuildingLookChangeButton"));
        Click("BuildingLookValue0");
        Click("BuildingLookValue1");
        // Random Look: a new seed, and the colours the building works out from it (a seed may give
        // the same ones, so a few tries).
        for (int i = 0; i < 8 && b.colourScheme == colours; i++) Click("BuildingLookValue2");
        Assert.NotEqual(colours, b.colourScheme);
        (colours, var models) = (b.colourScheme, b.modelBuilds);
        // Clicks modes 3 to 11 once each, in order.
        for (int mode = 3; mode < 12; mode++) Click("BuildingLookValue" + mode);
        // Land has five values and density four, and each was stepped once by Value0 and Value1;
        // for example a density of 3 becomes (3 + 1) % 4 = 0.
        Assert.Equal(((int)land + 1) % 5, (int)tile.landValue);
        Assert.Equal(((int)density + 1) % 4, (int)tile.density);
        Assert.NotEqual(seed, b.seed);
        // Over modes 3 to 11 the building's models are rebuilt three times.
        Assert.Equal(models + 3, b.modelBuilds);
        Assert.Equal(("Classic", "Brick"), (b.designStyle.name, b.extWallMaterial.name));
        Assert.NotEqual(colours, b.colourScheme);
        Assert.Equal(("Brick", "Tiles", "Plaster"), (b.defaultWallMaterial.name, b.floorMaterial.name, b.ceilingMaterial.name));
        // Cleanliness: one step on from the game's grime (0.4, Dirty) on all three lobby keys.
        Assert.All(new[] { b.floorMatKey, b.ceilingMatKey, b.defaultWallKey }, k => Assert.Equal(0.75f, k.grubiness));
        Assert.Equal("Very Dirty", Text("BuildingLookValue11"));
        // Buildings file line: city name, tile x, tile y, chosen style, then a positive number.
        Assert.Matches(@"^Stand-in City\|2\|2\|Classic\|[1-9][0-9]*$", Lines(BuildingsFile));

        Click("BuildingLookRandom0");
        Click("BuildingLookLock1");
        Assert.Equal("Locked (press to unlock)", Text("BuildingLookLock1"));
        // Lock line: city name, tile x, tile y, preset, seed, colour scheme and exterior wall.
        var locked = $"Stand-in City|2|2|{b.preset.name}|{b.seed}|{b.colourScheme.name}|{b.extWallMaterial.name}";
        Assert.Equal(locked, Lines(LocksFile));
        b.GenerateSaveData();
        Assert.Contains($"City Editor: building {b.buildingID} saved with style Classic, colours {b.colourScheme.name}, wall {b.extWallMaterial.name}", Loaded.Log());

        // The next generation, from the files alone, puts the locked building and its look back and
        // gives its addresses the chosen style.
        Forget();
        e.panel.OnGenerateBuildingsButton();
        // The chooser deliberately gives this tile a preset other than the locked one, so a match
        // below can only come from the lock.
        City.Generate(w, (c, t) => t == tile ? c.Preset(b.preset.name == "Park" ? "Diner" : "Park") : City.InTurn(c, t));
        var again = tile.building;
        Assert.Equal(locked, $"Stand-in City|2|2|{again.preset.name}|{again.seed}|{again.colourScheme.name}|{again.extWallMaterial.name}");
        foreach (var other in new[] { again, w.Tile(1, 1).building })
            foreach (var f in other.floors.Values) f.addresses[0].UpdateDesignStyle();
        Assert.Equal("Classic", again.floors[0].addresses[0].designStyle.name);
        // A building with no buildings-file line keeps the style it would have had otherwise.
        Assert.Equal("Modern", w.Tile(1, 1).building.floors[0].addresses[0].designStyle.name);
        Assert.Contains($"Building interiors: building {again.buildingID} re-roll", Loaded.Log());
    }

    [Fact]
    public void RandomNameButtonRenamesTheCity()
    {
        Open();
        Click("CityNameRandom");
        var name = w.data.cityName;
        Assert.NotEqual("Stand-in City", name);
        Assert.Equal((name, name), (RestartSafeController.Instance.cityName, Text("CityNameButton")));
        // The random button keeps its own label after renaming.
        Assert.Equal("Random", Text("CityNameRandom"));
    }

    [Fact]
    public void EditorFogGoesOffUntilTheEditorClosesAndTheCameraPivotMovesOverTheCity()
    {
        Open();
        // 3.2 s gives the editor's clear-air and camera steps time to run.
        Engine.RunFor(3.2f);
        Assert.Equal((true, false), (e.fog.enableVolumetricFog.overrideState, e.fog.enableVolumetricFog.value));
        // Buildings stand 30 units apart on tiles 0..5: the centre is 75,75.
        Assert.Equal(new Vector3(75, 120, 75), e.input.cameraPivot.position);
        // Clearing this flag is how a closed editor shows; within 1.1 s the fog is switched back
        // on.
        SessionData.Instance.isCityEdit = false;
        Engine.RunFor(1.1f);
        Assert.True(e.fog.enableVolumetricFog.value);
    }

    // ---------------- the rules under them ----------------

    [Fact]
    public void AnEditAfterTheInteriorsAndLocksFilesCouldNotBeReadLeavesTheFilesAsTheyAre()
    {
        // Dropping the caches makes the plug-in go to the files, which are held open without
        // sharing so every read during Open and Pick fails.
        Forget();
        File.WriteAllLines(BuildingsFile, new[] { "Other Town|1|1|Classic|0" });
        File.WriteAllLines(LocksFile, new[] { "Other Town|1|1|Park|7|Warm|Brick" });
        using (new FileStream(BuildingsFile, FileMode.Open, FileAccess.Read, FileShare.None))
        using (new FileStream(LocksFile, FileMode.Open, FileAccess.Read, FileShare.None))
        {
            Open();
            e.buildingEdit.SelectBuilding(w.Tile(2, 2));
            Click("BuildingLookPickButton");
        }
        // The locks on the files are released before these edits, so any write would succeed; the
        // files must still stay as they were.
        Click("BuildingLookValue6");
        Click("BuildingLookLock1");
        Assert.Equal(("Other Town|1|1|Classic|0", "Other Town|1|1|Park|7|Warm|Brick"), (Lines(BuildingsFile), Lines(LocksFile)));
    }

    [Fact]
    public void ReopeningTheEditorAddsNoRowsTwiceSetsThemFromTheSettingsAndAnOptionChangeKeepsTheSize()
    {
        Open();
        Find<DropdownController>("CityWidthDropdown").dropdown.value = 8;
        Plugin.Alleys.Value = false;
        // A second OnEnable stands for the editor opening again on the same panel.
        e.panel.OnEnable();
        // Find takes a single match, so each of these was added once.
        Assert.Equal("Off", Find<DropdownController>("AlleysToggleEditor").GetCurrentSelectedStaticOption());
        Assert.NotNull(Find<ButtonController>("CityNameRandom"));
        Assert.NotNull(Find<RectTransform>("BuildingLookRow"));
        var settings = RestartSafeController.Instance;
        settings.cityX = 7;
        // Setting the width to 7 by hand is undone: the option change resets it to the width
        // picked in the dropdown, 12.
        e.panel.OnChangeCityGenerationOption();
        Assert.Equal(12, settings.cityX);
    }

    [Fact]
    public void RandomizeGeneratesAtOnceOnAnEmptyMapAndGivesUpWaitingAfterTenLooks()
    {
        Open();
        // With the map already empty, Randomize does not wait and generates straight away.
        e.panel.OnGenerateBuildingsButton();
        Click("RandomizeBuildingsButton");
        Assert.Equal(1, e.panel.generations);
        City.Generate(w);
        // A building the game has not cleared yet keeps the wait going, a look every half second or so.
        Click("RandomizeBuildingsButton");
        // A building placed after the click keeps the map from ever emptying.
        w.Place(w.Tile(1, 1), w.Preset("Park"));
        // About ten looks at half-second intervals fit into 5 s, and the building is still listed.
        Engine.RunFor(5f);
        Assert.Single(w.buildings.buildingDirectory);
        // The eleventh look presses Generate Buildings anyway, which here clears the one left.
        Engine.RunFor(2f);
        Assert.Empty(w.buildings.buildingDirectory);
        Assert.Contains("Randomize Buildings: generating again (1 buildings still listed)", Loaded.Log());
    }

    [Fact]
    public void TileRowWrapsSwallowsADoubleClickReportsOnlyTheShownTileAndWaitsForASelection()
    {
        Plugin.EditorBuildingLook.Value = false;
        Open();
        var land = Find<ButtonController>("TileLandValueButton");
        Assert.Equal(("Land: -", false), (Text("TileLandValueButton"), land.interactable));
        var tile = w.Tile(3, 2);
        // Both values start at their top step, so one click of each wraps round: land to veryLow
        // and density to low.
        tile.SetLandVlaue(BuildingPreset.LandValue.veryHigh);
        tile.SetDensity(BuildingPreset.Density.veryHigh);
        e.buildingEdit.SelectBuilding(tile);
        int mark = Loaded.Log().Length;
        Click("TileLandValueButton");
        // Invoked at once, with no time in between, this second press is swallowed; land moves
        // only one step.
        land.button.onClick.Invoke();
        Click("TileDensityButton");
        Assert.Equal((BuildingPreset.LandValue.veryLow, BuildingPreset.Density.low), (tile.landValue, tile.density));
        // Saving another tile must not write a report, only the tile shown in the row does.
        w.Tile(1, 1).GenerateSaveData();
        Assert.DoesNotContain("saved with", Loaded.Log()[mark..]);
        e.buildingEdit.ResetSelection();
        // Invoking onClick skips the button's interactable flag, so it is the plug-in that must
        // ignore this press.
        Click("TileLandValueButton");
        Assert.Equal((BuildingPreset.LandValue.veryLow, "Land: -", false), (tile.landValue, Text("TileLandValueButton"), land.interactable));
    }

    [Fact]
    public void BuildingModesAskForABuildingAndLockTileTogglesAndNeedsOne()
    {
        Open();
        e.panel.OnGenerateBuildingsButton();
        // After the frame the map has been cleared, so the selected tile has no building.
        Engine.RunFrame();
        var tile = w.Tile(2, 2);
        e.buildingEdit.SelectBuilding(tile);
        // The land button still shows the tile's value by name, while the building modes ask for a
        // building.
        Assert.Equal(("Select a building", TileEdit.LNames[(int)tile.landValue]), (Text("BuildingLookValue3"), Text("BuildingLookValue0")));
        Click("BuildingLookLock1");
        Assert.Contains("Lock tile: no building on this tile", Loaded.Log());
        w.Place(tile, w.Preset("Park"));
        Click("BuildingLookLock1");
        // The first press on a tile with a building writes its lock and the second press removes
        // it.
        Assert.StartsWith("Stand-in City|2|2|Park|", Lines(LocksFile));
        Click("BuildingLookLock1");
        Assert.Equal(("", "Off"), (Lines(LocksFile), Text("BuildingLookLock1")));
    }

    [Fact]
    public void WithClearAirOffTheFogStaysAndAPivotOverTheCityIsNotMoved()
    {
        // With clear air off, the editor should leave the fog and the camera pivot alone.
        Plugin.EditorClearAir.Value = false;
        Open();
        e.input.cameraPivot.position = new Vector3(160, 90, -20);
        Engine.RunFor(3.2f);
        Assert.True(e.fog.enableVolumetricFog.value);
        Assert.Equal(new Vector3(160, 90, -20), e.input.cameraPivot.position);
        // The log reports where the pivot was found and that it lies inside the city.
        Assert.Contains("camera pivot 160,90,-20, inside the city", Loaded.Log());
    }
}
