/*
 * Drives the new-city menu through MenuSession and checks the Width and Height lists that replace
 * the game's single size list. Each test sets the Plugin config entries (MaxSide, MaxWidth,
 * MaxHeight, RememberSize, LastSize, StartSide) before opening the menu. It then picks entries on
 * the rows and reads the result back from RestartSafeController.Instance and the info label. A
 * side s sits at list index s - 2 and gives a city dimension of s + 2, so the lists start at side
 * 2.
 */
using System.Linq;
using System.Reflection;
using SoDCityDensity;
using Xunit;
using static Tests.MenuSession;

namespace Tests;

/// <summary>Job 29: the Width and Height size picker on the new city menu.</summary>
public class SizePickerTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so Loaded.Ensure() runs before every test body.
    /// </summary>
    public SizePickerTests() => Loaded.Ensure();

    /// <summary>
    /// Reads the CitySizeInfo label by path under the same parent column that holds the game's size
    /// dropdown.
    /// </summary>
    static string Info(MainMenuController menu) =>
        menu.citySizeDropdown.transform.parent.Find("CitySizeInfo/LabelText").GetComponent<TMPro.TextMeshProUGUI>().text;

    [Fact]
    public void WidthAndHeightListsReplaceTheSizeListAndAPickSetsTheCitySize()
    {
        using var session = new MenuSession();
        Plugin.MaxSide.Value = 20; Plugin.MaxWidth.Value = 0; Plugin.MaxHeight.Value = 0;
        Plugin.RememberSize.Value = true;
        var menu = session.Open();
        var column = menu.citySizeDropdown.transform.parent;
        var names = Enumerable.Range(0, column.childCount).Select(i => column.GetChild(i).name).ToList();
        var at = names.IndexOf("CityWidthDropdown");
        // Taking three names from the width row's index checks that the rows are adjacent and in
        // this order, without fixing where they sit in the column.
        Assert.Equal(new[] { "CityWidthDropdown", "CityHeightDropdown", "CitySizeInfo" }, names.Skip(at).Take(3));
        Assert.False(menu.citySizeDropdown.gameObject.activeSelf);
        var w = Row(menu, "CityWidthDropdown");
        var h = Row(menu, "CityHeightDropdown");
        // With MaxSide 20 and no per-axis caps, sides 2 through 20 give 19 entries, each labelled
        // with the side and then the city size in brackets.
        Assert.Equal(19, w.dropdown.options.Count);
        Assert.Equal("2 (4)", w.dropdown.options[0].text);
        Assert.Equal("20 (22) Experimental", h.dropdown.options[18].text);

        // A pick in either list goes through the row's OnValueChange.
        w.dropdown.value = 6;
        // Index 6 is side 8 and index 9 is side 11. The city therefore becomes 10x13, LastSize
        // stores the bare sides, and the label gives 8 × 11 = 88 tiles.
        h.dropdown.value = 9;
        var settings = RestartSafeController.Instance;
        Assert.Equal((10, 13), (settings.cityX, settings.cityY));
        Assert.Equal("8x11", Plugin.LastSize.Value);
        Assert.StartsWith("Size 8x11 (10x13) = 88 tiles", Info(menu));
    }

    [Fact]
    public void TheArrowsWrapOnlyAtTheEndsOfTheSizeLists()
    {
        using var session = new MenuSession();
        Plugin.MaxSide.Value = 20; Plugin.MaxWidth.Value = 0; Plugin.MaxHeight.Value = 0;
        var menu = session.Open();
        var w = Row(menu, "CityWidthDropdown");
        var settings = RestartSafeController.Instance;
        // Index 18 is the last entry (side 20, city 22). Next wraps to index 0 (city 4) and prev
        // wraps back from 0. A prev away from an end just steps down one.
        w.dropdown.value = 18;
        Click(w.nextButton);
        Assert.Equal((0, 4), (w.dropdown.value, settings.cityX));
        Click(w.prevButton);
        Assert.Equal((18, 22), (w.dropdown.value, settings.cityX));
        Click(w.prevButton);
        Assert.Equal((17, 21), (w.dropdown.value, settings.cityX));
        // The game's own list keeps its ends.
        var game = menu.citySizeDropdown;
        game.dropdown.value = game.dropdown.options.Count - 1;
        Click(game.nextButton);
        Assert.Equal(game.dropdown.options.Count - 1, game.dropdown.value);
    }

    /// <summary>
    /// The remembered 40x40 is above every cap here, so each axis lands on its cap: the per-axis
    /// value when it is nonzero, otherwise MaxSide. Both lists are expected to have the same
    /// length, 29 when width is capped at 30 and 11 in the other cases.
    /// </summary>
    [Theory]
    [InlineData(12, 0, 0, 11, 12, 12)]
    [InlineData(12, 30, 0, 29, 30, 12)]
    [InlineData(12, 0, 8, 11, 12, 8)]
    public void MaxWidthAndMaxHeightOverrideMaxSidePerAxis(int side, int maxW, int maxH, int options, int w, int h)
    {
        using var session = new MenuSession();
        Plugin.MaxSide.Value = side; Plugin.MaxWidth.Value = maxW; Plugin.MaxHeight.Value = maxH;
        Plugin.RememberSize.Value = true; Plugin.LastSize.Value = "40x40";
        var menu = session.Open(fresh: true);
        Assert.Equal(options, Row(menu, "CityWidthDropdown").dropdown.options.Count);
        Assert.Equal(options, Row(menu, "CityHeightDropdown").dropdown.options.Count);
        Assert.Equal((w + 2, h + 2), (RestartSafeController.Instance.cityX, RestartSafeController.Instance.cityY));
    }

    /// <summary>
    /// A malformed remembered size such as "7 by 9", or RememberSize off, falls back to StartSide
    /// 4. With StartSide 0 the city stays 5x5. Only the fresh opening applies these rules.
    /// </summary>
    [Theory]
    [InlineData(true, "7x9", 4, 7, 9)]
    [InlineData(true, "7 by 9", 4, 4, 4)]
    [InlineData(false, "7x9", 4, 4, 4)]
    [InlineData(false, "", 0, 5, 5)]
    public void TheFirstOpeningTakesTheRememberedOrStartSizeLaterOnesTheGames(bool remember, string last, int start, int w, int h)
    {
        using var session = new MenuSession();
        Plugin.MaxSide.Value = 20; Plugin.MaxWidth.Value = 0; Plugin.MaxHeight.Value = 0;
        Plugin.RememberSize.Value = remember; Plugin.LastSize.Value = last; Plugin.StartSide.Value = start;
        var menu = session.Open(fresh: true);
        Assert.Equal((w + 2, h + 2), (RestartSafeController.Instance.cityX, RestartSafeController.Instance.cityY));
        Close(menu);
        // The game's next city is 5x5 (7x7) when the menu opens again.
        session.Open();
        Assert.Equal((7, 7), (RestartSafeController.Instance.cityX, RestartSafeController.Instance.cityY));
    }

    [Fact]
    public void ThePickedSizeOutlastsAnOptionChangeAndFollowsAPastedShareCode()
    {
        using var session = new MenuSession();
        Plugin.MaxSide.Value = 20; Plugin.MaxWidth.Value = 0; Plugin.MaxHeight.Value = 16;
        var menu = session.Open();
        var w = Row(menu, "CityWidthDropdown");
        var h = Row(menu, "CityHeightDropdown");
        w.dropdown.value = 6;
        h.dropdown.value = 7;
        var settings = RestartSafeController.Instance;
        // The game's option change writes its own list's size back.
        settings.cityX = settings.cityY = 7;
        // The picked 8x9 (city 10x11) has to come back after the game's 7x7 write.
        menu.OnChangeCityGenerationOption();
        Assert.Equal((10, 11), (settings.cityX, settings.cityY));

        // The share code carries city dimensions, so 14x16 shows as sides 12 and 14 in the lists,
        // and the last part becomes the seed.
        menu.PasteShareCode("Harbor.14x16.abc");
        Assert.Equal(("12 (14)", "14 (16)"), (w.GetCurrentSelectedStaticOption(), h.GetCurrentSelectedStaticOption()));
        Assert.Equal((14, 16, "abc"), (settings.cityX, settings.cityY, settings.seed));
        // A code over the caps is held to them.
        menu.PasteShareCode("Harbor.42x30.abc");
        // Width 42 is held to MaxSide 20 (city 22) and height 30 to MaxHeight 16 (city 18).
        Assert.Equal((22, 18), (settings.cityX, settings.cityY));
    }

    [Theory]
    [InlineData(2, "<color=#7FD07F>Fine on this PC (4 GB)</color>")]
    [InlineData(3, "<color=#E8C15A>Will stutter (memory runs out, the game swaps to disk): needs about 4 GB of 4 GB memory</color>")]
    [InlineData(6, "<color=#E8675A>Will not reload or may crash: needs about 7 GB of 4 GB memory</color>")]
    [InlineData(14, "<color=#E8675A>Will not reload or may crash: city file about 1.7 GB, too big to load back safely</color>")]
    public void TheInfoRowGivesTheCostVerdictForTheSize(int side, string verdict)
    {
        // The private static installedGb is pinned to 4.0 by reflection so the memory verdicts
        // don't depend on the machine. The finally block restores it because the static field
        // outlives this test.
        var installed = typeof(CityCost).GetField("installedGb", BindingFlags.NonPublic | BindingFlags.Static);
        var was = installed.GetValue(null);
        using var session = new MenuSession();
        try
        {
            installed.SetValue(null, 4.0);
            Plugin.MaxSide.Value = 20; Plugin.MaxWidth.Value = 0; Plugin.MaxHeight.Value = 0;
            var menu = session.Open();
            // Index side - 2 on both rows makes a square city of that side.
            Row(menu, "CityWidthDropdown").dropdown.value = side - 2;
            Row(menu, "CityHeightDropdown").dropdown.value = side - 2;
            // The newlines on both sides check the verdict as one whole line of the label.
            Assert.Contains("\n" + verdict + "\n", Info(menu));
        }
        finally { installed.SetValue(null, was); }
    }
}
