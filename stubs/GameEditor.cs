// Stand-in for the game's City Editor as its scene lays it out, built by one call with just the
// objects, names and fields the plug-in looks up: the side panel (PrototypeDebugPanel) with its
// option column (City Name, the size list, the Generate Buildings and Clear Map buttons) and its
// edit box (the Tile Edit row and the Finalise/Back row under it), the building edit panel, the
// editor's input controller with its camera pivot, and the "CityEditor" volume with its fog.
// Opening shows the panel, so the engine calls its OnEnable; Close takes it all away again.
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

public sealed class Editor
{
    public MainMenuController menu;
    public PrototypeDebugPanel panel;
    public CityEditorBuildingEdit buildingEdit;
    public CityEditorInputController input;
    public Fog fog;
    GameObject scene;

    /// <summary>
    /// The editor on the given city, its panel under a main menu of its own, the camera pivot far
    /// off the map; the session is a city edit.
    /// </summary>
    public static Editor Open(CityWorld city)
    {
        var e = new Editor { menu = Menus.MainMenu() };
        e.scene = new GameObject("CityEditor");
        e.scene.AddComponent<CityEditorController>();
        e.input = e.scene.AddComponent<CityEditorInputController>();
        e.input.cameraPivot = new GameObject("CameraPivot").transform;
        e.input.cameraPivot.SetParent(e.scene.transform, false);
        e.input.cameraPivot.position = new Vector3(900, 120, -700);
        var profile = new VolumeProfile { name = "CityEditorProfile" };
        e.fog = new Fog { name = "Fog" };
        e.fog.enableVolumetricFog.Override(true);
        profile.components.Add(e.fog);
        e.scene.AddComponent<Volume>().sharedProfile = profile;
        e.panel = Menus.CityEditorPanel(e.menu, city);
        e.buildingEdit = e.panel.GetComponentInChildren<CityEditorBuildingEdit>(true);
        if (SessionData.Instance != null) SessionData.Instance.isCityEdit = true;
        e.panel.OnEnable();
        return e;
    }

    /// <summary>Leaves the editor: the session is no longer a city edit and the editor's objects go.</summary>
    public void Close()
    {
        if (SessionData.Instance != null) SessionData.Instance.isCityEdit = false;
        Object.DestroyImmediate(scene.GetComponent<Volume>().sharedProfile);
        Object.DestroyImmediate(fog);
        Object.DestroyImmediate(scene);
        Object.DestroyImmediate(menu.transform.root.gameObject);
    }
}

public static partial class Menus
{
    /// <summary>
    /// The editor's side panel "CityEditorPanel": the column "Options" with the "CityName" row
    /// (its button shows the city's name), the size list "CitySizeDropdown" and the "MapButtons"
    /// row (Generate Buildings, Clear Map); the box "EditModes" without a layout group, holding
    /// the "TileEdit" row (Tile Edit, Building Edit) and the "Finish" row (Finalise, Back) below
    /// it; and the building edit panel. Generate Buildings calls the panel's OnGenerateBuildingsButton.
    /// </summary>
    public static PrototypeDebugPanel CityEditorPanel(MainMenuController menu, CityWorld city)
    {
        var rt = Rect("CityEditorPanel", menu.transform, RowW + 40, 6 * (RowH + Gap) + 40);
        var panel = rt.gameObject.AddComponent<PrototypeDebugPanel>();
        var column = Rect("Options", rt, RowW, 3 * (RowH + Gap), 0, 2 * RowH);
        column.gameObject.AddComponent<VerticalLayoutGroup>().spacing = Gap;
        Button("CityNameButton", Row("CityName", column, "City Name", 0), city.data.cityName, 130, 320);
        var sizes = new Il2CppSystem.Collections.Generic.List<string>();
        foreach (var s in CityControls.Instance.citySizes) sizes.Add(s.name);
        panel.citySizeDropdownController = ListRow("CitySizeDropdown", column, "City Size", sizes, 1);
        var map = Row("MapButtons", column, "Buildings", 2);
        panel.generateBuildingsButton = Button("GenerateBuildingsButton", map, "Generate Buildings", 55, 150);
        panel.generateBuildingsButton.button.onClick.AddPersistentListener(panel, nameof(PrototypeDebugPanel.OnGenerateBuildingsButton));
        Button("ClearMapButton", map, "Clear Map", 215, 150);
        var box = Rect("EditModes", rt, RowW, 2 * (RowH + Gap), 0, -2 * RowH);
        var edit = Row("TileEdit", box, "Tile Edit", 0);
        panel.tileEditModeButton = Button("TileEditModeButton", edit, "Tile Edit", 55, 150);
        Button("BuildingEditModeButton", edit, "Building Edit", 215, 150);
        var finish = Row("Finish", box, "", 1);
        Button("FinaliseButton", finish, "Finalise", 55, 150);
        Button("BackButton", finish, "Back", 215, 150);
        Part<CityEditorBuildingEdit>(rt);
        return panel;
    }
}
