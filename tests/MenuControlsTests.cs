/*
 * Drives the new city menu through OptionsMenu, with Engine frames and Input key presses, to check
 * the plug-in's controls: the flooded basements switch under the Load City list and its links, the
 * pause menu guard, moving a hidden selection, linking opened lists, and the fitting of titles and
 * rows. Each test opens its own menu, and disposing it puts every setting back. Time is advanced
 * with Engine.RunFor because the plug-in acts on later checks rather than at once.
 */
using System.Linq;
using SoDCityDensity;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace Tests;

/// <summary>Jobs 32 to 35: the Load City row, the pause menu guard, the controller helpers and row fitting.</summary>
public class MenuControlsTests
{
    public MenuControlsTests() => Loaded.Ensure();

    /// <summary>The plug-in's rows in the new city column that row fitting cuts.</summary>
    static readonly string[] OurRows = { "PresetsRow", "CitySizeInfo", "TargetPeopleRow", "MoreCityOptionsToggle" };

    [Fact]
    public void TheLoadCitySwitchWritesFloodedAndIsLinkedForTheControllerWhenShown()
    {
        // Two city names build the Load City screen with its list, and the plug-in adds its
        // flooded basements row under that list when the menu starts.
        using var m = new OptionsMenu(new[] { "Harbor", "Docks" });
        var list = m.Menu.selectCityDropdown;
        var screen = list.transform.parent;
        var row = screen.Find("FloodedBasementsLoadToggle").GetComponent<ToggleController>();
        Assert.Equal(list.transform.GetSiblingIndex() + 1, row.transform.GetSiblingIndex());
        m.Menu.SetMenuComponent(MainMenuController.Component.NewCity);
        Engine.RunFor(0.3f);
        m.Menu.SetMenuComponent(MainMenuController.Component.CitySettings);
        Assert.False(m.Column.parent.gameObject.activeSelf);
        Engine.RunFor(0.3f);
        Button on = row.onButton.button, off = row.offButton.button;
        Assert.Same(on, list.dropdown.navigation.selectOnDown);
        Assert.Same(on, list.nextButton.button.navigation.selectOnDown);
        // Explicit mode keeps Unity's automatic navigation from replacing these links: up goes
        // back to the list's next button, left to nothing and right to the Off button.
        Assert.Equal((Navigation.Mode.Explicit, list.nextButton.button, null, off),
            (on.navigation.mode, on.navigation.selectOnUp, on.navigation.selectOnLeft, on.navigation.selectOnRight));
        // The game's own refresh drops the links; they are put back after it.
        row.onButton.RefreshAutomaticNavigation(true, true, true, true, false);
        Assert.Same(list.nextButton.button, on.navigation.selectOnUp);

        // Off writes the setting, saves it to the config file and at once hides the city's
        // basement water.
        OptionsMenu.Press(off.transform);
        Assert.False(Plugin.Flooded.Value);
        Assert.True(OptionsMenu.Saved("FloodedBasements = false"));
        Assert.False(CityControls.Instance.basementWaterTransform.gameObject.activeSelf);
    }

    [Fact]
    public void LeavingThePauseMenuWithThePageOpenClosesThePageInstead()
    {
        using var m = new OptionsMenu();
        m.Menu.SetMenuComponent(MainMenuController.Component.PauseMenu);
        OptionsMenu.Press(m.Open);
        Assert.True(m.Page.gameObject.activeSelf);
        // Asking for CitySettings while the page is open only closes the page: the menu stays on
        // the pause menu with its column shown, and the button word goes back to Open.
        m.Menu.SetMenuComponent(MainMenuController.Component.CitySettings);
        Assert.False(m.Page.gameObject.activeSelf);
        Assert.Equal((MainMenuController.Component.PauseMenu, true), (m.Menu.currentComponent.component, m.Column.parent.gameObject.activeSelf));
        Assert.Equal("Open", OptionsMenu.Text(m.Open));
        m.Menu.SetMenuComponent(MainMenuController.Component.CitySettings);
        Assert.Equal((MainMenuController.Component.CitySettings, false), (m.Menu.currentComponent.component, m.Column.parent.gameObject.activeSelf));
    }

    [Fact]
    public void AHiddenSelectionMovesToAShownControlAndAnOpenedListIsLinkedEntryByEntry()
    {
        using var m = new OptionsMenu();
        OptionsMenu.Press(m.Open);
        var es = EventSystem.current;
        // E changes tab, which hides the row holding the selected pick.
        var pick = m.Row("RandomBuildingsToggle/ToggleStrip/Pick0").gameObject;
        es.SetSelectedGameObject(pick);
        Input.Press(KeyCode.E); Engine.RunFrame(); Input.Release(KeyCode.E);
        Assert.False(pick.activeInHierarchy);
        // Within 0.3 s of frames, the selection has left the hidden pick for a control that is
        // still active in the hierarchy.
        Engine.RunFor(0.3f);
        Assert.NotSame(pick, es.currentSelectedGameObject);
        Assert.True(es.currentSelectedGameObject.activeInHierarchy);

        var width = MenuSession.Row(m.Menu, "CityWidthDropdown").dropdown;
        width.Show();
        var items = width.GetComponentsInChildren<Toggle>(false).ToArray();
        Assert.Equal(19, items.Length);
        // Each entry links explicitly to its neighbours. The first has no up link and the last no
        // down link, so the pad goes no further at either end.
        Assert.Equal((Navigation.Mode.Explicit, null, items[1]), (items[0].navigation.mode, items[0].navigation.selectOnUp, items[0].navigation.selectOnDown));
        Assert.Equal((items[17], null), (items[18].navigation.selectOnUp, items[18].navigation.selectOnDown));
    }

    [Fact]
    public void TitlesEndBeforeTheirControlsBlankButtonWordsComeBackAndOurRowsAreCutTo80Percent()
    {
        using var m = new OptionsMenu();
        var column = (RectTransform)m.Column;
        float height = column.sizeDelta.y;
        var title = (RectTransform)m.Column.Find("MoreCityOptionsToggle/LabelText");
        // The title's right edge lies 6 units short of the Open button's left edge, checked to 3
        // decimal places.
        Assert.Equal(((RectTransform)m.Open).offsetMin.x - 6, title.offsetMax.x, 3);

        var words = m.Open.GetComponentInChildren<TMPro.TextMeshProUGUI>();
        // A blanked button word is put back to Open by a later check within 1.2 s.
        words.text = "";
        Engine.RunFor(1.2f);
        Assert.Equal("Open", words.text);
        Assert.Contains("[ROWS] MoreCityOptionsToggle 600x", Loaded.Log());
        foreach (var row in OurRows)
            Assert.Equal(48, m.Column.Find(row).GetComponent<LayoutElement>().preferredHeight);
        // Four rows each losing 12 (from 60 to 48) take 48 off the column's height.
        Assert.Equal(height - 48, column.sizeDelta.y);
        // Stretched rows too: the Exact people title ends 6 short of its buttons, a left panel title before them.
        static float Edge(Transform t, bool right) => t.position.x + (right ? ((RectTransform)t).rect.xMax : ((RectTransform)t).rect.xMin);
        Assert.Equal(Edge(m.Column.Find("TargetPeopleRow/Buttons/Act0"), false) - 6, Edge(m.Column.Find("TargetPeopleRow/LabelText"), true), 3);
        Assert.True(Edge(m.Page.Find("RandomBuildingsToggle/LabelText"), true) < Edge(m.Page.Find("RandomBuildingsToggle/ToggleStrip/Pick0"), false));
    }
    [Fact]
    public void TheLoadRowGoesBetweenTheListAndWhatWasBelowItAndIsLeftAloneWhileHidden()
    {
        Button below = null;
        // before runs ahead of Start, so this LoadButton already sits below the list, linked up to
        // it, when the plug-in adds its row.
        using var m = new OptionsMenu(new[] { "Harbor" }, menu =>
        {
            var go = new GameObject("LoadButton", typeof(RectTransform));
            go.transform.SetParent(menu.selectCityDropdown.transform.parent, false);
            ((RectTransform)go.transform).anchoredPosition = new Vector2(130, -400);
            below = go.AddComponent<Button>();
            below.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = menu.selectCityDropdown.dropdown };
        });
        var screen = m.Menu.selectCityDropdown.transform.parent;
        var on = screen.Find("FloodedBasementsLoadToggle").GetComponent<ToggleController>().onButton;
        m.Menu.SetMenuComponent(MainMenuController.Component.CitySettings);
        // The row is put between the two: the button now goes up to On, and On goes down to the
        // button.
        Assert.Same(on.button, below.navigation.selectOnUp);
        Assert.Same(below, on.button.navigation.selectOnDown);

        // With the screen hidden, the game's refresh sets Automatic mode, and the links are not
        // put back afterwards.
        screen.gameObject.SetActive(false);
        on.RefreshAutomaticNavigation(true, true, true, true, false);
        Assert.Equal(Navigation.Mode.Automatic, on.button.navigation.mode);
    }

    [Fact]
    public void ArrowsStayHiddenOnButtonRowsPadButtonsPickAControlAndGameListsKeepTheirLinks()
    {
        using var m = new OptionsMenu(new[] { "Harbor", "Docks" });
        var marks = m.Row("LandmarksDropdown").GetComponent<DropdownController>();
        marks.OnControlModeChange();
        Assert.False(marks.prevButton.gameObject.activeSelf || marks.nextButton.gameObject.activeSelf || marks.buttonsRect.gameObject.activeSelf);
        var width = MenuSession.Row(m.Menu, "CityWidthDropdown");
        width.buttonsRect.gameObject.SetActive(false);
        width.OnControlModeChange();
        Assert.True(width.buttonsRect.gameObject.activeSelf);

        // With nothing selected, a pad button picks a control on the page's screen.
        OptionsMenu.Press(m.Open);
        var es = EventSystem.current;
        // The selection is cleared and stays empty through 0.3 s of frames, so the JoystickButton3
        // press below is what picks a control.
        es.SetSelectedGameObject(null);
        Engine.RunFor(0.3f);
        Assert.Null(es.currentSelectedGameObject);
        Input.Press(KeyCode.JoystickButton3);
        Engine.RunFor(0.3f);
        Input.Release(KeyCode.JoystickButton3);
        Assert.NotNull(es.currentSelectedGameObject);

        var game = m.Menu.selectCityDropdown.dropdown;
        game.Show();
        var items = game.GetComponentsInChildren<Toggle>(false);
        // The two entries are the two city names. The game's city list keeps Automatic navigation,
        // unlike the width list, which is linked entry by entry.
        Assert.Equal(2, items.Length);
        Assert.All(items, t => Assert.Equal(Navigation.Mode.Automatic, t.navigation.mode));
    }

    [Fact]
    public void RowsAreMeasuredOnceShownNewWordsAreKeptAndRowsAreCutOnceAndNotInAStartedGame()
    {
        var session = SessionData.Instance;
        // A new SessionData with startedGame true makes the plug-in see a game in progress; the
        // old one is kept for the finally block.
        SessionData.Instance = new GameObject("Session").AddComponent<SessionData>();
        SessionData.Instance.startedGame = true;
        try
        {
            using var m = new OptionsMenu();
            var presets = m.Column.Find("PresetsRow").GetComponent<LayoutElement>();
            // Log text before this mark was written by earlier tests and is left out of the
            // checks.
            int from = Loaded.Log().Length;
            Engine.RunFor(1.2f);
            Assert.Equal(60, presets.preferredHeight);
            Assert.DoesNotContain("[ROWS] LandmarksDropdown ", Loaded.Log()[from..]);

            SessionData.Instance.startedGame = false;
            // Rows not laid out yet on the first poll are cut on a later one.
            var ours = OurRows.Select(n => (RectTransform)m.Column.Find(n)).Select(r => (row: r, size: r.sizeDelta)).ToArray();
            // Each row is made to look not laid out, with preferred height -1 and zero height,
            // through the first checks, and is then given back its 60 and its size.
            foreach (var (row, size) in ours) (row.GetComponent<LayoutElement>().preferredHeight, row.sizeDelta) = (-1, new Vector2(size.x, 0));
            Engine.RunFor(1.2f);
            foreach (var (row, size) in ours) (row.GetComponent<LayoutElement>().preferredHeight, row.sizeDelta) = (60, size);
            OptionsMenu.Press(m.Open);
            Engine.RunFor(2.4f);
            Assert.Contains("[ROWS] LandmarksDropdown ", Loaded.Log()[from..]);
            Assert.Equal(48, presets.preferredHeight);

            var words = m.Open.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            // A word set on the button, Go, is kept, and a later blank one is replaced with Go
            // rather than with Open.
            words.text = "Go";
            Engine.RunFor(0.6f);
            words.text = " ";
            Engine.RunFor(0.6f);
            Assert.Equal("Go", words.text);
        }
        finally
        {
            Object.DestroyImmediate(SessionData.Instance.gameObject);
            SessionData.Instance = session;
        }
    }
}
