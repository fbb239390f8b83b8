/*
 * Gives tests the new city menu with the plug-in's rows, and checks those rows against the
 * plug-in's settings. OptionsMenu builds the menu (with a Load City screen when cities are given),
 * lets a test change it before Start, and on Dispose destroys it and restores every setting
 * through MenuSession. Press runs one 0.3 s frame before clicking, since the buttons ignore quick
 * repeats. CreatorPlugin is a second plug-in registered with the chainloader, so the creator rows
 * have a setting to write. The tests cover switch and list writes, the page and its tabs, presets,
 * exact people, and when rows are added.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using SoDCityDensity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests;

/// <summary>
/// The new city menu started with its option rows (and a Load City screen when cities are given);
/// every plug-in setting is put back and the menu destroyed when the test ends.
/// </summary>
internal sealed class OptionsMenu : IDisposable
{
    /// <summary>
    /// A field initializer runs before the constructor body, so the settings and start flag
    /// recorded are those from before this menu's Start.
    /// </summary>
    readonly MenuSession session = new();
    internal readonly MainMenuController Menu;

    /// <summary>
    /// before runs after the screens are built and before Start, so a test can add or remove
    /// objects the plug-in looks for.
    /// </summary>
    internal OptionsMenu(string[] cities = null, Action<MainMenuController> before = null)
    {
        Menu = Menus.NewCityPanel();
        if (cities != null) Menus.SelectCityScreen(Menu, cities);
        before?.Invoke(Menu);
        Menu.Start();
    }

    /// <summary>Every plug-in setting's value, to see that nothing changed.</summary>
    internal static string Values() => string.Join(";", Plugin.DiagnosticLog.ConfigFile.Select(kv => kv.Value.BoxedValue));

    internal Transform Column => Menu.citySizeDropdown.transform.parent;
    /// <summary>
    /// Page is found by name at the canvas root and is null when the plug-in did not add it.
    /// </summary>
    internal Transform Page => Menu.transform.root.Find("CityOptionsLeftPanel");
    internal Transform Open => Column.Find("MoreCityOptionsToggle/OnButton");
    internal Transform Row(string name) => Column.Find(name) ?? Page.Find(name);

    /// <summary>A click a moment after the last one (the buttons ignore quick repeats).</summary>
    internal static void Press(Transform button) { Engine.RunFrame(0.3f); button.GetComponent<Button>().onClick.Invoke(); }
    internal static string Text(Transform t) => t.GetComponentInChildren<TextMeshProUGUI>(true).text;
    /// <summary>
    /// A line matches only when whole, as the config file writes it, such as Alleys = false.
    /// </summary>
    internal static bool Saved(string line) => File.ReadAllLines(Loaded.ConfigPath).Contains(line);

    public void Dispose()
    {
        MenuSession.Close(Menu);
        session.Dispose();
    }
}

/// <summary>The character creator plug-in with its [Flow] SkipCharacterCreator setting.</summary>
[BepInPlugin("alnotra.kestrel47", "Kestrel", "1.0")]
internal sealed class CreatorPlugin : BasePlugin
{
    internal readonly ConfigEntry<bool> Skip;
    /// <summary>
    /// The setting is bound in the constructor, so it exists as soon as the plug-in is registered,
    /// even though Load does nothing.
    /// </summary>
    public CreatorPlugin() { Skip = Config.Bind("Flow", "SkipCharacterCreator", false, "Skip the character creator."); }
    public override void Load() { }
}

/// <summary>Jobs 30 and 31: the option rows, the options page and the main screen rows.</summary>
public class OptionRowsTests
{
    public OptionRowsTests() => Loaded.Ensure();

    static ToggleController Switch(OptionsMenu m, string name) => m.Row(name).GetComponent<ToggleController>();

    [Fact]
    public void ASwitchClickAndAListPickWriteTheirSettingsAndTheOpenedPageShowsTheSettings()
    {
        using var m = new OptionsMenu();
        var alleys = Switch(m, "AlleysToggle");
        Assert.True(alleys.isOn);
        // Pick1 on a switch strip is the off choice.
        OptionsMenu.Press(alleys.transform.Find("ToggleStrip/Pick1"));
        Assert.False(Plugin.Alleys.Value);
        Assert.True(OptionsMenu.Saved("Alleys = false"));

        var clean = m.Row("CleanlinessDropdown").GetComponent<DropdownController>();
        // Setting the list's value writes the setting as a pick does; the index is the level's
        // place in Cleanliness.Levels.
        clean.dropdown.value = Array.IndexOf(Cleanliness.Levels, "Grimy");
        Assert.Equal("Grimy", Plugin.CleanLevel.Value);
        Assert.True(OptionsMenu.Saved("Cleanliness = Grimy"));

        // Settings changed elsewhere: the button strips light them within half a second, the
        // rows take them when the page opens.
        Plugin.Echelons.Value = false;
        Plugin.LandShift.Value = 2;
        Engine.RunFor(0.6f);
        // LandShift 2 is shown by Pick6 in bold and underline.
        Assert.Equal(FontStyles.Bold | FontStyles.Underline, m.Row("LandValueShiftDropdown/ButtonStrip/Pick6").GetComponentInChildren<TextMeshProUGUI>(true).fontStyle);
        OptionsMenu.Press(m.Open);
        Assert.False(Switch(m, "EchelonFloorsToggle").isOn);
        Assert.Equal("+2", m.Row("LandValueShiftDropdown").GetComponent<DropdownController>().GetCurrentSelectedStaticOption());
    }

    [Fact]
    public void ThePageOpensAndClosesSwitchesTabsResetsATabAndShowsHelp()
    {
        using var m = new OptionsMenu();
        var page = m.Page;
        // The page starts closed; once opened it shows its first tab, where Landmarks is and
        // Alleys is not.
        Assert.False(page.gameObject.activeSelf);
        OptionsMenu.Press(m.Open);
        Assert.True(page.gameObject.activeSelf);
        Assert.Equal("Close City Options", OptionsMenu.Text(m.Open));
        Assert.True(m.Row("LandmarksDropdown").gameObject.activeSelf);
        Assert.False(m.Row("AlleysToggle").gameObject.activeSelf);

        // E steps to the People tab, Q back.
        Input.Press(KeyCode.E); Engine.RunFrame(); Input.Release(KeyCode.E);
        Assert.True(m.Row("AlleysToggle").gameObject.activeSelf);
        Assert.False(m.Row("LandmarksDropdown").gameObject.activeSelf);

        OptionsMenu.Press(m.Row("AlleysToggle/ToggleStrip/Pick1"));
        OptionsMenu.Press(m.Row("HomelessDropdown/ButtonStrip/Pick4"));
        // Off on Alleys and Pick4, Triple, on Homeless make two changes from Vanilla.
        Assert.Equal((false, "Triple"), (Plugin.Alleys.Value, Plugin.Homeless.Value));
        // The footer count is updated on a later check, so 0.6 s pass before it is read.
        Engine.RunFor(0.6f);
        var footer = page.Find("TabFooter/Changed").GetComponent<TextMeshProUGUI>();
        Assert.Equal("Changed from Vanilla: 2", footer.text);
        OptionsMenu.Press(page.Find("TabFooter/ResetTab"));
        // Reset tab puts both settings back, Alleys on and Homeless Game, and the switch and the
        // footer follow.
        Assert.Equal((true, "Game"), (Plugin.Alleys.Value, Plugin.Homeless.Value));
        Assert.True(Switch(m, "AlleysToggle").isOn);
        Assert.Equal("Everything here is Vanilla", footer.text);

        Input.Press(KeyCode.Q); Engine.RunFrame(); Input.Release(KeyCode.Q);
        Assert.True(m.Row("LandmarksDropdown").gameObject.activeSelf);

        // Help hides and shows the notes beside the rows.
        var note = m.Row("LandmarksDropdown/HelpText").gameObject;
        // With Help on, the first press turns ShowHelp and the notes off, and the second press
        // shows the notes again.
        Plugin.ShowHelp.Value = true;
        OptionsMenu.Press(page.Find("HelpButton"));
        Assert.False(Plugin.ShowHelp.Value);
        Assert.False(note.activeSelf);
        Assert.Equal("Help: Off", OptionsMenu.Text(page.Find("HelpButton")));
        OptionsMenu.Press(page.Find("HelpButton"));
        Assert.True(note.activeSelf);

        OptionsMenu.Press(m.Open);
        Assert.False(page.gameObject.activeSelf);
        Assert.Equal("Open", OptionsMenu.Text(m.Open));
    }

    [Fact]
    public void PresetsSetTheSizeAndTheirSettingsMyPresetKeepsThemAndExactPeopleStepsFromTheNormalEstimate()
    {
        using var m = new OptionsMenu();
        var presets = m.Row("PresetsRow/Buttons");
        OptionsMenu.Press(presets.Find("Act2"));   // Dense Core
        // Dense Core sets the city to 12x12 and five settings together.
        Assert.Equal((12, 12), (RestartSafeController.Instance.cityX, RestartSafeController.Instance.cityY));
        Assert.Equal((1, "125%", true, true, "Centre"), (Plugin.Shift.Value, Plugin.PopulationLevel.Value,
            Plugin.HeightGradient.Value, Plugin.RichCentre.Value, Plugin.LandmarkMode.Value));
        Assert.Equal("Open: Density +1, Landmarks Centre, Height Gradient +1 more", OptionsMenu.Text(m.Open));

        OptionsMenu.Press(presets.Find("Act5"));   // My preset, nothing saved yet: saves
        // The saved string holds the preset's values joined with semicolons.
        Assert.Equal("10;10;1;0;125%;True;True;Centre", Plugin.MyPreset.Value);
        OptionsMenu.Press(presets.Find("Act0"));   // Vanilla keeps the size
        Assert.Equal((0, "100%", "Game", 12), (Plugin.Shift.Value, Plugin.PopulationLevel.Value, Plugin.LandmarkMode.Value, RestartSafeController.Instance.cityX));
        OptionsMenu.Press(m.Row("CityWidthDropdown/StepButtons/Step0"));
        // Step0 steps the width down by one, from 12 to 11.
        Assert.Equal(11, RestartSafeController.Instance.cityX);
        OptionsMenu.Press(presets.Find("Act5"));   // restores
        // My preset brings back shift 1, 125%, Centre and width 12, and Preset reads My preset.
        Assert.Equal((1, "125%", "Centre", 12, "My preset"), (Plugin.Shift.Value, Plugin.PopulationLevel.Value,
            Plugin.LandmarkMode.Value, RestartSafeController.Instance.cityX, Plugin.Preset.Value));

        // Each step is taken from the estimate at normal population, not from the last target.
        int normal = Picker.Estimate(100, 1f);
        var people = m.Row("TargetPeopleRow");
        OptionsMenu.Press(people.Find("Buttons/Act3"));
        OptionsMenu.Press(people.Find("Buttons/Act3"));
        // Had the second press added to the first, the target would be normal + 200.
        Assert.Equal(normal + 100, Plugin.TargetPeople.Value);
        Assert.StartsWith($"Exact people {normal + 100:#,0} (about ", OptionsMenu.Text(people.Find("LabelText")));
        OptionsMenu.Press(people.Find("Buttons/Act0"));
        Assert.Equal(0, Plugin.TargetPeople.Value);

        // Fit to safe works out the safe size from this PC's memory, so it is never 0x0.
        int mark = Loaded.Log().Length;
        OptionsMenu.Press(m.Row("CitySizeInfo/StepButtons/Step0"));
        // The mark keeps only this press's lines, and the safe size must begin with a digit from 1
        // to 9.
        Assert.Matches(@"Fit to safe: 10x10 .*\(safe up to [1-9]\d*x", Loaded.Since(mark));
    }
    [Fact]
    public void OnlyOurRowsWriteSettingsAndAListWritesOnlyANewPick()
    {
        using var m = new OptionsMenu();
        var before = OptionsMenu.Values();
        // The game's own CityEditorToggle changes its state but no plug-in setting, as the joined
        // values show.
        var game = m.Column.Find("CityEditorToggle").GetComponent<ToggleController>();
        OptionsMenu.Press(game.onButton.transform);
        Assert.True(game.isOn);
        Assert.Equal(before, OptionsMenu.Values());

        // Step lists store numbers: "+2" is 2 and "Normal" 0; the same pick again writes nothing.
        var shift = m.Row("DensityShiftDropdown");
        // The list's value is the place of +2 in CityOptions.Steps3; Pick3 on the strip gives
        // Normal, stored as 0.
        shift.GetComponent<DropdownController>().dropdown.value = Array.IndexOf(CityOptions.Steps3, "+2");
        Assert.Equal(2, Plugin.Shift.Value);
        OptionsMenu.Press(shift.Find("ButtonStrip/Pick3"));
        Assert.Equal(0, Plugin.Shift.Value);
        // Splitting on a line gives one more piece than the line occurs, so an equal count shows
        // the repeat pick logged nothing.
        int logged = Loaded.Log().Split("Density Shift Normal (new cities)").Length;
        OptionsMenu.Press(shift.Find("ButtonStrip/Pick3"));
        Assert.Equal(logged, Loaded.Log().Split("Density Shift Normal (new cities)").Length);

        // A population level clears the exact people target; Custom keeps the level.
        Plugin.TargetPeople.Value = 3000;
        var population = m.Row("PopulationDropdown/ButtonStrip");
        // Pick6 sets 150%, and because it is a level it clears the 3000 target to 0.
        OptionsMenu.Press(population.Find("Pick6"));
        Assert.Equal(("150%", 0), (Plugin.PopulationLevel.Value, Plugin.TargetPeople.Value));
        // Pick9 is Custom and leaves the level at 150%.
        OptionsMenu.Press(population.Find("Pick9"));
        Assert.Equal("150%", Plugin.PopulationLevel.Value);
    }

    [Fact]
    public void TheRowsAreAddedOnceAndNotAtAllWithoutTheGamesSwitchRow()
    {
        using (var m = new OptionsMenu())
        {
            // A second Start adds no children to the column or the page.
            var counts = (m.Column.childCount, m.Page.childCount);
            m.Menu.Start();
            Assert.Equal(counts, (m.Column.childCount, m.Page.childCount));
        }
        // Without the game's CityEditorToggle, neither the Open row nor the page is added, and the
        // log says why.
        using var bare = new OptionsMenu(before: menu =>
            UnityEngine.Object.DestroyImmediate(menu.citySizeDropdown.transform.parent.Find("CityEditorToggle").gameObject));
        Assert.Null(bare.Column.Find("MoreCityOptionsToggle"));
        Assert.Null(bare.Page);
        Assert.Contains("switch rows: the game's toggle row was not found", Loaded.Log());
    }

    [Fact]
    public void TheCreatorRowsWriteTheCreatorPlugInsSettingBothWays()
    {
        // CreatorSkip keeps what it found, and whether it has looked, in these static fields. They
        // are saved, cleared so it looks afresh for this plug-in, and put back in finally.
        var found = new[] { "entry", "looked" }.Select(n => typeof(CreatorSkip).GetField(n, BindingFlags.NonPublic | BindingFlags.Static)).ToArray();
        var was = found.Select(f => f.GetValue(null)).ToArray();
        var meta = typeof(CreatorPlugin).GetCustomAttribute<BepInPlugin>();
        var creator = new CreatorPlugin();
        // The plug-in is registered with the chainloader, as the loader would do, before the menu
        // starts.
        IL2CPPChainloader.Instance.Plugins[meta.GUID] = new PluginInfo(meta, creator);
        found[0].SetValue(null, null); found[1].SetValue(null, false);
        try
        {
            using var m = new OptionsMenu();
            var enable = m.Column.Find("EnableCreatorRow");
            // The enable row goes right after the game's editor switch.
            Assert.Equal(m.Column.Find("CityEditorToggle").GetSiblingIndex() + 1, enable.GetSiblingIndex());
            // Enable shows the Skip setting inverted, so Skip false reads as on.
            Assert.True(enable.GetComponent<ToggleController>().isOn);
            var skip = Switch(m, "SkipCreatorToggle");
            // Off on enable sets Skip true and turns the skip switch on.
            OptionsMenu.Press(enable.Find("OffButton"));
            Assert.True(creator.Skip.Value);
            Assert.Equal((false, true), (enable.GetComponent<ToggleController>().isOn, skip.isOn));
            // Pick1, the skip switch's off choice, sets Skip false and turns enable back on.
            OptionsMenu.Press(skip.transform.Find("ToggleStrip/Pick1"));
            Assert.False(creator.Skip.Value);
            Assert.True(enable.GetComponent<ToggleController>().isOn);
        }
        finally
        {
            // The registration and CreatorSkip's fields are put back even if a check fails.
            IL2CPPChainloader.Instance.Plugins.Remove(meta.GUID);
            for (int i = 0; i < found.Length; i++) found[i].SetValue(null, was[i]);
        }
    }

    [Fact]
    public void AQuickSecondPressCountsOnceAndThePageClosesByItsCloseButtonOrWhenItsScreenGoes()
    {
        using var m = new OptionsMenu();
        OptionsMenu.Press(m.Open);
        // This second click comes with no time passed, so it is ignored and the page stays open.
        m.Open.GetComponent<Button>().onClick.Invoke();
        Assert.True(m.Page.gameObject.activeSelf);
        OptionsMenu.Press(m.Page.Find("ClosePanelButton"));
        Assert.False(m.Page.gameObject.activeSelf);
        OptionsMenu.Press(m.Open);
        // Hiding the column's screen closes the page on the next frame and sets the word back to
        // Open.
        m.Column.parent.gameObject.SetActive(false);
        Engine.RunFrame();
        Assert.False(m.Page.gameObject.activeSelf);
        Assert.Equal("Open", OptionsMenu.Text(m.Open));
    }

    [Fact]
    public void ExactPeopleKeepsAMinimumAndAShortSavedPresetChangesNoSetting()
    {
        using var m = new OptionsMenu();
        MenuSession.Row(m.Menu, "CityWidthDropdown").dropdown.value = 0;
        MenuSession.Row(m.Menu, "CityHeightDropdown").dropdown.value = 0;
        OptionsMenu.Press(m.Row("TargetPeopleRow/Buttons/Act1"));   // -500 on 2x2
        // The step down is held at a floor of 100.
        Assert.Equal(100, Plugin.TargetPeople.Value);

        Plugin.MyPreset.Value = "8;8;2";
        Plugin.Preset.Value = "Vanilla";
        Plugin.Shift.Value = -1;
        // A saved string of three values changes no setting or size: Shift stays -1 and the width
        // stays 4, though Preset now reads My preset.
        OptionsMenu.Press(m.Row("PresetsRow/Buttons/Act5"));
        Assert.Equal(("8;8;2", "My preset", -1, 4), (Plugin.MyPreset.Value, Plugin.Preset.Value, Plugin.Shift.Value, RestartSafeController.Instance.cityX));
    }
}
