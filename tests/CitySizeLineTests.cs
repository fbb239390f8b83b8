/*
 * Runs the Select City and Load Game screens against city info and save files written into a fresh
 * per-test folder, then checks the size and population text the menu shows. The constructor points
 * the engine's persistent and streaming paths at that folder before it builds the menu with the
 * cities Harbor and Bay. Dispose puts the saved paths back and deletes the folder. Info files are
 * JSON under a Cities subfolder of either path. The expected text shows each stored size less 2 on
 * both axes, with the stored size in brackets: 12x14 appears as "10x12 (12x14)".
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests;

/// <summary>Job 36: the size and population lines on the Select City and Load Game screens.</summary>
public sealed class CitySizeLineTests : IDisposable
{
    /// <summary>
    /// xUnit builds one instance per test, so each test gets its own GUID-named folder.
    /// </summary>
    readonly string dir = Path.Combine(Loaded.Root, "files-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Read when the field initializers run, before the constructor changes the paths, so Dispose
    /// can restore the real values for later tests.
    /// </summary>
    readonly string persistent = Application.persistentDataPath, streaming = Application.streamingAssetsPath;
    readonly MainMenuController menu;

    public CitySizeLineTests()
    {
        Loaded.Ensure();
        // Both paths are set before SelectCityScreen builds the menu, so the menu looks for files
        // in the empty test folder.
        Application.persistentDataPath = Path.Combine(dir, "persistent");
        Application.streamingAssetsPath = Path.Combine(dir, "streaming");
        menu = Menus.SelectCityScreen(Menus.MainMenu(), "Harbor", "Bay");
    }

    public void Dispose()
    {
        MenuSession.Close(menu);
        Application.persistentDataPath = persistent;
        Application.streamingAssetsPath = streaming;
        // The recursive delete also removes the Cities and Save subfolders the tests created.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    /// <summary>A city info file as the game writes it: the size with the outer ring, and the population.</summary>
    static string Info(string folder, string file, int x, int y, int people)
    {
        // The first dot-separated part of the file name becomes cityName, so "Harbor.40.1.txt" is
        // written with cityName "Harbor".
        var path = Path.Combine(folder, "Cities", file);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Doubled braces are literal JSON braces. For (12, 14, 1234) this writes citySize
        // {"x":12.0,"y":14.0,"z":0.0} and population 1234.
        File.WriteAllText(path, $"{{\"cityName\":\"{file.Split('.')[0]}\",\"citySize\":{{\"x\":{x}.0,\"y\":{y}.0,\"z\":0.0}},\"population\":{people}}}");
        return path;
    }

    /// <summary>
    /// Read again on each access, so every assertion sees the label's current text.
    /// </summary>
    string Details => menu.transform.Find("SelectCity/CityDetails").GetComponent<TextMeshProUGUI>().text;

    [Fact]
    public void SizeAndPopulationShowForACityInfoFileAndForPlainAndBrotliSaves()
    {
        // Harbor's file goes in the persistent folder and Bay's in the streaming folder, so the
        // menu has to read from both.
        Info(Application.persistentDataPath, "Harbor.40.1.txt", 12, 14, 1234);
        Info(Application.streamingAssetsPath, "Bay.40.1.txt", 8, 6, 300);

        // No .cit file is written. The expected text still takes the size from Harbor's info file
        // and shows a population of 0.
        menu.LoadCityInfo(new FileInfo(Path.Combine(Application.persistentDataPath, "Cities", "Harbor.40.1.cit")));
        Assert.Equal("City Size: 10x12 (12x14)\nPopulation: 0", Details);

        // The opened list gets size and people on each entry; a pick rewrites the size line.
        var dropdown = menu.selectCityDropdown.dropdown;
        dropdown.Show();
        // Only labels whose parent is named "Item ..." are kept, which leaves out the dropdown's
        // caption label.
        var items = dropdown.GetComponentsInChildren<TextMeshProUGUI>(false).Where(t => t.transform.parent.name.StartsWith("Item ")).ToArray();
        Assert.Equal(new[] { "Harbor <size=75%><alpha=#AA>10x12, 1234 people</size>", "Bay <size=75%><alpha=#AA>6x4, 300 people</size>" },
                     items.Select(t => t.text));
        // Switching an item's Toggle on picks Bay the way a click would, so the details follow
        // without any direct call.
        items[1].GetComponentInParent<UnityEngine.UI.Toggle>().isOn = true;
        Assert.StartsWith("City Size: 6x4 (8x6)", Details);
        // SetValueWithoutNotify returns to Harbor without firing the change event, so
        // OnNewCitySelected is called by hand to refresh the text.
        dropdown.SetValueWithoutNotify(0);
        menu.OnNewCitySelected();
        Assert.StartsWith("City Size: 10x12 (12x14)", Details);

        // The save lists 50 citizens, but both save checks expect 1234, the population in Harbor's
        // info file.
        var json = Encoding.UTF8.GetBytes("{\"saveVersion\":\"40.1\",\"cityShare\":\"Harbor.12x14.abc\",\"citizens\":[" + string.Concat(Enumerable.Repeat("{\"id\":1},", 50)) + "]}");
        var saves = Path.Combine(Application.persistentDataPath, "Save");
        Directory.CreateDirectory(saves);
        File.WriteAllBytes(Path.Combine(saves, "Morning.sod"), json);
        // The same bytes are saved once plain (.sod) and once Brotli-compressed (.sodb). Disposing
        // the stream flushes the compressed data before the menu reads it.
        using (var f = File.Create(Path.Combine(saves, "Evening.sodb")))
        using (var b = new BrotliStream(f, CompressionLevel.Optimal)) b.Write(json);
        var entries = Menus.LoadGameEntries(menu, new FileInfo(Path.Combine(saves, "Morning.sod")), new FileInfo(Path.Combine(saves, "Evening.sodb")));
        foreach (var entry in entries)
        {
            // Both labels are preset before each click. Afterwards the first must still hold the
            // file name, and the second must have the size and population lines added after the
            // playtime.
            menu.selectedSaveText1.text = entry.info.Name;
            menu.selectedSaveText2.text = "Playtime 2 h";
            MenuSession.Click(entry.GetComponent<ButtonController>());
            Assert.Equal((entry.info.Name, "Playtime 2 h\nCity Size: 10x12 (12x14)\nPopulation: 1234"),
                         (menu.selectedSaveText1.text, menu.selectedSaveText2.text));
        }
    }

    [Fact]
    public void TheNewestInfoFileOfACityWinsWhicheverFolderItIsIn()
    {
        var old = Info(Application.persistentDataPath, "Harbor.40.1.txt", 12, 14, 1234);
        var young = Info(Application.streamingAssetsPath, "Harbor.41.0.txt", 8, 8, 500);
        var now = DateTime.UtcNow;
        File.SetLastWriteTimeUtc(old, now.AddHours(-1));
        File.SetLastWriteTimeUtc(young, now);
        menu.OnNewCitySelected();
        Assert.StartsWith("City Size: 6x6 (8x8)", Details);
        File.SetLastWriteTimeUtc(old, now.AddHours(1));
        menu.OnNewCitySelected();
        Assert.StartsWith("City Size: 10x12 (12x14)", Details);
        // A tie goes to the save folder, read first.
        File.SetLastWriteTimeUtc(young, now.AddHours(1));
        Info(Application.persistentDataPath, "Harbor.40.1.txt", 5, 5, 10);
        File.SetLastWriteTimeUtc(old, now.AddHours(1));
        menu.OnNewCitySelected();
        Assert.StartsWith("City Size: 3x3 (5x5)", Details);
    }
}
