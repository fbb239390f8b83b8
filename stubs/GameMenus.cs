// Stand-in for the game's menu screens as its scenes lay them out: the new city panel, the Select
// City screen and the Load Game entries, each built by one call with just the objects, names and
// fields the plug-in looks up. Rows are wired with persistent listeners as the game's prefabs are,
// so a copy of a row acts on its own parts. Sizes are fixed; nothing lays them out again.
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static partial class Menus
{
    const float RowW = 600, RowH = 60, Gap = 4;

    /// <summary>
    /// The main menu on its canvas, with the event system that keeps the selection, the settings for
    /// the next city (5x5, 7x7 with the ring) and, where the game has none yet, its toolbox and size
    /// table with the basement water. Every screen below goes under it.
    /// </summary>
    public static MainMenuController MainMenu()
    {
        var canvas = Rect("MenuCanvas", null, 1920, 1080);
        canvas.gameObject.AddComponent<Canvas>();
        Part<UnityEngine.EventSystems.EventSystem>(canvas);
        var menu = Rect("MainMenu", canvas, 1920, 1080).gameObject.AddComponent<MainMenuController>();
        var settings = Part<RestartSafeController>(canvas);
        settings.cityX = settings.cityY = 7;
        if (Toolbox.Instance == null) Toolbox.Instance = Part<Toolbox>(canvas);
        if (CityControls.Instance == null)
        {
            CityControls.Instance = Part<CityControls>(canvas);
            foreach (var side in new[] { 3, 5, 7, 9 })
                CityControls.Instance.citySizes.Add(new CityControls.CitySize { name = side + "x" + side, v2 = new Vector2(side + 2, side + 2) });
            var water = new GameObject("BasementWater");
            water.transform.SetParent(CityControls.Instance.transform, false);
            CityControls.Instance.basementWaterTransform = water.transform;
        }
        return menu;
    }

    /// <summary>
    /// The new city panel "NewCity" with its option column "Options": the city name and seed
    /// boxes, the size list "CitySizeDropdown" (the menu's citySizeDropdown, one option per game
    /// size) and the "CityEditorToggle" switch row. A menu is made when none is given.
    /// </summary>
    public static MainMenuController NewCityPanel(MainMenuController menu = null)
    {
        menu ??= MainMenu();
        var panel = Rect("NewCity", menu.transform, RowW + 40, 5 * (RowH + Gap) + 40);
        var column = Rect("Options", panel, RowW, 4 * (RowH + Gap));
        column.gameObject.AddComponent<VerticalLayoutGroup>().spacing = Gap;
        InputRow("CityNameInput", column, "City Name", 0);
        InputRow("SeedInput", column, "Seed", 1);
        var sizes = new Il2CppSystem.Collections.Generic.List<string>();
        foreach (var s in CityControls.Instance.citySizes) sizes.Add(s.name);
        menu.citySizeDropdown = ListRow("CitySizeDropdown", column, "City Size", sizes, 2);
        SwitchRow("CityEditorToggle", column, "Enable City Editor", 3);
        return menu;
    }

    /// <summary>
    /// The Select City screen "SelectCity": its city list (the menu's selectCityDropdown, whose
    /// TMP_Dropdown is "CityDropdown") and the details text with the City Size and Population lines.
    /// </summary>
    public static MainMenuController SelectCityScreen(MainMenuController menu, params string[] cities)
    {
        var screen = Rect("SelectCity", menu.transform, RowW + 40, 3 * (RowH + Gap) + 40);
        var names = new Il2CppSystem.Collections.Generic.List<string>();
        foreach (var c in cities) names.Add(c);
        menu.selectCityDropdown = ListRow("SelectCityRow", screen, "City", names, 0, "CityDropdown");
        Text("CityDetails", screen, "City Size: 5x5 (7x7)\nPopulation: 0", RowW, 2 * RowH, 0, -2 * RowH);
        return menu;
    }

    /// <summary>
    /// The Load Game screen "LoadGame": one "SaveEntry" per save (a SaveGameEntryController with
    /// its file, whose button calls SelectNewSave) and the two texts of the selected save.
    /// </summary>
    public static SaveGameEntryController[] LoadGameEntries(MainMenuController menu, params FileInfo[] saves)
    {
        var screen = Rect("LoadGame", menu.transform, RowW + 40, (saves.Length + 2) * (RowH + Gap));
        var list = Rect("SaveEntries", screen, RowW, saves.Length * (RowH + Gap));
        list.gameObject.AddComponent<VerticalLayoutGroup>().spacing = Gap;
        var entries = new SaveGameEntryController[saves.Length];
        for (int i = 0; i < saves.Length; i++)
        {
            var b = Button("SaveEntry", list, Path.GetFileNameWithoutExtension(saves[i].Name), 0, RowW);
            ((RectTransform)b.transform).anchoredPosition = new Vector2(0, -RowH / 2 - i * (RowH + Gap));
            var sec = entries[i] = b.gameObject.AddComponent<SaveGameEntryController>();
            sec.info = saves[i];
            b.button.onClick.AddListener(() => menu.SelectNewSave(sec));
        }
        float below = -saves.Length * (RowH + Gap) - RowH / 2;
        menu.selectedSaveText1 = Text("SelectedSaveText1", screen, "No save selected", RowW, RowH, 0, below);
        menu.selectedSaveText2 = Text("SelectedSaveText2", screen, "", RowW, RowH, 0, below - RowH - Gap);
        return entries;
    }

    static T Part<T>(Transform parent) where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }

    static RectTransform Rect(string name, Transform parent, float w, float h, float x = 0, float y = 0)
    {
        var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        rt.SetParent(parent, false);
        rt.sizeDelta = new Vector2(w, h);
        rt.anchoredPosition = new Vector2(x, y);
        return rt;
    }

    static TextMeshProUGUI Text(string name, Transform parent, string text, float w, float h, float x = 0, float y = 0)
    {
        var t = Rect(name, parent, w, h, x, y).gameObject.AddComponent<TextMeshProUGUI>();
        t.text = text;
        t.fontSize = 24;
        return t;
    }

    /// <summary>
    /// A row in a column: a box of one row's height at the index'th slot, with its title
    /// "LabelText" across the row under the row's controls.
    /// </summary>
    static RectTransform Row(string name, Transform column, string title, int index)
    {
        var row = Rect(name, column, RowW, RowH, 0, -RowH / 2 - index * (RowH + Gap));
        row.gameObject.AddComponent<LayoutElement>().preferredHeight = RowH;
        Text("LabelText", row, title, RowW - 20, RowH - 10).gameObject.AddComponent<MenuAutoTextController>();
        return row;
    }

    static ButtonController Button(string name, Transform parent, string text, float x, float w)
    {
        var rt = Rect(name, parent, w, RowH - 10, x);
        rt.gameObject.AddComponent<Image>();
        var b = rt.gameObject.AddComponent<ButtonController>();
        b.button = rt.gameObject.AddComponent<Button>();
        Text("Text", rt, text, w, RowH - 10);
        return b;
    }

    /// <summary>An On/Off row: its buttons call the row's SetOn and SetOff.</summary>
    static ToggleController SwitchRow(string name, Transform column, string title, int index)
    {
        var row = Row(name, column, title, index);
        var toggle = row.gameObject.AddComponent<ToggleController>();
        toggle.onButton = Button("OnButton", row, "On", 65, 140);
        toggle.offButton = Button("OffButton", row, "Off", 215, 140);
        toggle.onButton.button.onClick.AddPersistentListener(toggle, nameof(ToggleController.SetOn));
        toggle.offButton.button.onClick.AddPersistentListener(toggle, nameof(ToggleController.SetOff));
        return toggle;
    }

    /// <summary>
    /// A list row: the dropdown with its caption and list template (a ScrollRect over the item
    /// content), the previous and next buttons under "Buttons". A change of the dropdown calls the
    /// row's OnValueChange, the arrows its OnPreviousButton and OnNextButton.
    /// </summary>
    static DropdownController ListRow(string name, Transform column, string title,
                                      Il2CppSystem.Collections.Generic.List<string> options, int index, string dropdownName = "Dropdown")
    {
        var row = Row(name, column, title, index);
        var dc = row.gameObject.AddComponent<DropdownController>();
        var dd = dc.dropdown = Rect(dropdownName, row, 220, RowH - 10, 130).gameObject.AddComponent<TMP_Dropdown>();
        dd.captionText = Text("Label", dd.transform, "", 200, RowH - 10);
        var template = dd.template = Rect("Template", dd.transform, 220, 300, 0, -175);
        var scroll = template.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = Rect("Viewport", template, 220, 300);
        scroll.content = Rect("Content", scroll.viewport, 220, 300);
        template.gameObject.SetActive(false);
        dd.AddOptions(options);
        dd.onValueChanged.AddPersistentListener(dc, nameof(DropdownController.OnValueChange));
        dc.buttonsRect = Rect("Buttons", row, 320, RowH - 10, 130);
        dc.prevButton = Button("PrevButton", dc.buttonsRect, "<", -140, 40);
        dc.nextButton = Button("NextButton", dc.buttonsRect, ">", 140, 40);
        dc.prevButton.button.onClick.AddPersistentListener(dc, nameof(DropdownController.OnPreviousButton));
        dc.nextButton.button.onClick.AddPersistentListener(dc, nameof(DropdownController.OnNextButton));
        return dc;
    }

    /// <summary>A text box row: a TMP_InputField with its text child.</summary>
    static TMP_InputField InputRow(string name, Transform column, string title, int index)
    {
        var row = Row(name, column, title, index);
        var input = Rect("InputField", row, 320, RowH - 10, 130).gameObject.AddComponent<TMP_InputField>();
        input.textComponent = Text("Text", input.transform, "", 300, RowH - 10);
        return input;
    }
}
