// The stand-in game's new city menu opened for a test, with every plug-in setting and the plug-in's
// start flag put back and the menu's canvas destroyed when the test ends.
using System;
using System.Collections.Generic;
using System.Reflection;
using SoDCityDensity;

namespace Tests;

internal sealed class MenuSession : IDisposable
{
    static readonly FieldInfo StartApplied = typeof(Picker).GetField("startApplied", BindingFlags.NonPublic | BindingFlags.Static);
    readonly Settings settings = Settings.All();
    readonly object applied = StartApplied.GetValue(null);
    readonly List<MainMenuController> menus = new();

    /// <summary>The new city menu, started as the game starts it; fresh makes it the run's first opening.</summary>
    internal MainMenuController Open(bool fresh = false)
    {
        if (fresh) StartApplied.SetValue(null, false);
        var menu = Menus.NewCityPanel();
        menus.Add(menu);
        menu.Start();
        return menu;
    }

    internal static DropdownController Row(MainMenuController menu, string name) =>
        menu.citySizeDropdown.transform.parent.Find(name).GetComponent<DropdownController>();

    internal static void Click(ButtonController b) => b.button.onClick.Invoke();

    /// <summary>Destroys a menu's canvas and forgets the game singletons that went with it.</summary>
    internal static void Close(MainMenuController menu)
    {
        if (menu != null) UnityEngine.Object.DestroyImmediate(menu.transform.root.gameObject);
        if (CityControls.Instance == null) CityControls.Instance = null;
        if (Toolbox.Instance == null) Toolbox.Instance = null;
    }

    public void Dispose()
    {
        menus.ForEach(Close);
        settings.Dispose();
        StartApplied.SetValue(null, applied);
    }
}
