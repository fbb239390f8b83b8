// Stand-in for the game's menus and screen controllers: the main menu, its option rows (toggles,
// dropdowns, buttons), the city editor panel, the save list entries, the elevator panel and the
// string table. Only the members the plug-in uses; methods it patches are plain and not inlined,
// and methods it calls do the least their name promises. The screens are laid out in GameMenus.cs
// and GameEditor.cs, the elevator panel in GameInside.cs.
using System;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class MainMenuController : MonoBehaviour
{
    public enum Component { PauseMenu, Regimes, NewCity, CitySettings }

    /// <summary>The screen that is showing.</summary>
    public class MenuComponent : Il2CppSystem.Object
    {
        public Component component;
    }

    public MenuComponent currentComponent;
    public DropdownController citySizeDropdown;
    public DropdownController selectCityDropdown;
    public TextMeshProUGUI selectedSaveText1;
    public TextMeshProUGUI selectedSaveText2;

    static readonly string[] namePrefixes = { "North", "South", "East", "West", "Old", "New", "Port", "Fair" };
    static readonly string[] nameSuffixes = { "haven", "field", "ford", "gate", "bridge", "wick", "mouth", "stead" };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    /// <summary>Shows the screen: the new city panel and Load City's screen, where laid out, show for their own and hide for the other's.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMenuComponent(Component newComponent)
    {
        currentComponent = new MenuComponent { component = newComponent };
        if (newComponent != Component.NewCity && newComponent != Component.CitySettings) return;
        transform.Find("NewCity")?.gameObject.SetActive(newComponent == Component.NewCity);
        transform.Find("SelectCity")?.gameObject.SetActive(newComponent == Component.CitySettings);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadCityInfo(System.IO.FileInfo fileInfo) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewCitySelected() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectNewSave(SaveGameEntryController sec) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnChangeCityGenerationOption() { }

    /// <summary>Parses the code and takes its size and seed into the next city's settings.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PasteShareCode(string shareCode)
    {
        var settings = RestartSafeController.Instance;
        if (settings == null || Toolbox.Instance == null) return;
        if (!Toolbox.Instance.ParseShareCode(shareCode, out var cityName, out var citySizeX, out var citySizeY, out var seed)) return;
        settings.cityName = cityName;
        settings.cityX = citySizeX;
        settings.cityY = citySizeY;
        settings.seed = seed;
    }

    public void RandomCityName()
    {
        var settings = RestartSafeController.Instance;
        if (settings == null) return;
        settings.cityName = namePrefixes[UnityEngine.Random.Range(0, namePrefixes.Length)]
                          + nameSuffixes[UnityEngine.Random.Range(0, nameSuffixes.Length)];
    }
}

public class ButtonController : MonoBehaviour
{
    public Button button;
    public bool interactable = true;
    public bool useAutomaticText = true;

    public void SetInteractable(bool val)
    {
        interactable = val;
        if (button != null) button.interactable = val;
    }

    /// <summary>Gives the button automatic navigation again, dropping any explicit links.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshAutomaticNavigation(bool up, bool down, bool left, bool right, bool includeInactive)
    {
        if (button != null) button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
    }
}

/// <summary>An On/Off row: two buttons and the value they set.</summary>
public class ToggleController : MonoBehaviour
{
    public ButtonController onButton;
    public ButtonController offButton;
    public bool isOn;
    public string playerPrefsID = "";

    public void SetIsOnWithoutNotify(bool val) => isOn = val;

    public void ButtonsVisualUpdate() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnValueChange() => ButtonsVisualUpdate();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOn() { isOn = true; OnValueChange(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOff() { isOn = false; OnValueChange(); }
}

/// <summary>A list row: a dropdown with previous and next buttons. The picked option is the dropdown's value.</summary>
public class DropdownController : MonoBehaviour
{
    public TMP_Dropdown dropdown;
    public ButtonController prevButton;
    public ButtonController nextButton;
    public RectTransform buttonsRect;
    public string playerPrefsID = "";

    public void AddOptions(Il2CppSystem.Collections.Generic.List<string> newOptions, bool useDictionary, Il2CppSystem.Object dictionaryTable = null)
    {
        if (dropdown != null && newOptions != null) dropdown.AddOptions(newOptions);
    }

    /// <summary>Picks the option with exactly this text, without notifying; unknown text changes nothing.</summary>
    public void SelectFromStaticOption(string option)
    {
        if (dropdown == null) return;
        for (int i = 0; i < dropdown.options.Count; i++)
        {
            if (dropdown.options[i].text != option) continue;
            dropdown.SetValueWithoutNotify(i);
            dropdown.RefreshShownValue();
            return;
        }
    }

    public string GetCurrentSelectedStaticOption()
    {
        if (dropdown == null || dropdown.value < 0 || dropdown.value >= dropdown.options.Count) return null;
        return dropdown.options[dropdown.value].text;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnValueChange() { }

    /// <summary>The control mode changed: the row shows its arrows again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnControlModeChange()
    {
        foreach (var part in new Component[] { prevButton, nextButton, buttonsRect })
            if (part != null) part.gameObject.SetActive(true);
    }

    /// <summary>Steps the dropdown's value (clamped at the ends), which notifies its listeners.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNextButton() => Step(1);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPreviousButton() => Step(-1);

    void Step(int by)
    {
        if (dropdown == null || dropdown.options.Count == 0) return;
        dropdown.value = Math.Clamp(dropdown.value + by, 0, dropdown.options.Count - 1);
    }
}

/// <summary>The city editor's side panel.</summary>
public class PrototypeDebugPanel : MonoBehaviour
{
    public DropdownController citySizeDropdownController;
    public ButtonController generateBuildingsButton;
    public ButtonController tileEditModeButton;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnChangeCityGenerationOption() { }

    /// <summary>Generations asked for on an empty map; the host's part carries them out.</summary>
    public int generations;

    /// <summary>A map with buildings is cleared first (its buildings go); on an empty map a generation is counted.</summary>
    public void OnGenerateBuildingsButton()
    {
        var cb = CityBuildings.Instance;
        if (cb == null || cb.buildingDirectory.Count == 0) { generations++; return; }
        foreach (var b in cb.buildingDirectory)
        {
            if (b.cityTile != null) b.cityTile.building = null;
            Destroy(b.gameObject);
        }
        cb.buildingDirectory.Clear();
    }
}

public class SaveGameEntryController : MonoBehaviour
{
    public System.IO.FileInfo info;
}

public class JuiceController : MonoBehaviour
{
    public bool pulsateActive;
    public bool pulsateOnStart;
}

public class MenuAutoTextController : MonoBehaviour { }

/// <summary>The settings for the next city, kept across scene loads.</summary>
public class RestartSafeController : MonoBehaviour
{
    static RestartSafeController instance;
    /// <summary>The first live one, kept once found.</summary>
    public static RestartSafeController Instance => instance != null ? instance : instance = FindObjectOfType<RestartSafeController>();

    public int cityX;
    public int cityY;
    public string cityName = "";
    public string seed = "";
}

public class ElevatorControlsController : MonoBehaviour
{
    public Il2CppSystem.Collections.Generic.List<RectTransform> buttons = new();
    /// <summary>The floor the lift was last sent to.</summary>
    public int pressedFloor;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable() { }

    public void PressNumberButton(int floor) => pressedFloor = floor;
}

public class CityEditorBuildingEdit : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SelectBuilding(CityTile newTile) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetSelection() { }
}

public class CityEditorInputController : MonoBehaviour
{
    public Transform cameraPivot;
}

/// <summary>The localised string table: a text set for (table, key), else the key itself.</summary>
public static class Strings
{
    public static readonly System.Collections.Generic.Dictionary<(string table, string key), string> texts = new();

    public static string Get(string table, string key) => texts.TryGetValue((table, key), out var text) ? text : key;
}
