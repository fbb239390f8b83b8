/*
 * Loads the plugin in two stages. First it binds every setting to the BepInEx config file, with
 * its default and its allowed values. Then it checks which companion plugins are loaded and
 * applies each group of game patches through TryPatch, so a group that throws is only recorded in
 * Failed while the rest still load. Three settings (SizePicker, SizeInShareCode and
 * ShowSwitchRows) are read only once here, to decide whether their patch groups are applied at
 * all, so changing them takes effect on the next start. The static config fields are internal so
 * other code in the assembly can read them, and all binding happens before any patch is applied.
 * Find is the shared log sink: with the diagnostic log on it writes to the console and to a
 * timestamped file, otherwise it passes on only problem messages.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Il2CppInterop.Runtime.Injection;

namespace SoDCityDensity;

/// <summary>
/// The two soft dependencies make BepInEx load those plugins first when they are installed, without
/// requiring them, so the plugin list that Load checks already contains them.
/// </summary>
[BepInPlugin(Guid, "City Size: Density, Population and More", Ver)]
[BepInDependency("DensityMod", BepInDependency.DependencyFlags.SoftDependency)]
[BepInDependency("alnotra.sod.essentialshops", BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BasePlugin
{
    /// <summary>
    /// Used both as the plugin id in the attribute and as the Harmony instance id, so every patch
    /// applied in Load is grouped under it.
    /// </summary>
    internal const string Guid = "alnotra.sod.citydensity";
    internal const string Ver = "1.0.0";
    /// <summary>
    /// Set first thing in Load. Find and TryPatch both log through it, so they depend on Load
    /// having started.
    /// </summary>
    internal static ManualLogSource L = null!;
    /// <summary>
    /// Full path of the finds log under the BepInEx root folder, set in Load. Find appends to it
    /// only while the diagnostic log is on.
    /// </summary>
    static string finds = "";
    internal static ConfigEntry<bool> SizeBox = null!;
    internal static ConfigEntry<bool> ShowHelp = null!;
    internal static ConfigEntry<int>  EchelonStart = null!;
    /// <summary>
    /// 0 turns this off and the Population percentage is used instead.
    /// </summary>
    internal static ConfigEntry<int>  TargetPeople = null!;
    internal static ConfigEntry<bool> AllTypes = null!;
    internal static ConfigEntry<bool> SpreadSame = null!;
    internal static ConfigEntry<bool> EditorClearAir = null!;
    internal static ConfigEntry<string> Preset = null!;
    internal static ConfigEntry<string> MyPreset = null!;
    internal static ConfigEntry<string> Homeless = null!;
    internal static ConfigEntry<int> MaxSide = null!, MaxWidth = null!, MaxHeight = null!, StartSide = null!;
    internal static ConfigEntry<bool> RememberSize = null!, MoreJobs = null!, FasterJobCheck = null!, EditorTileRows = null!, EditorBuildingLook = null!;
    internal static ConfigEntry<float> MemoryWarnGb = null!, ListScroll = null!;
    internal static ConfigEntry<string> LastSize = null!;
    internal static ConfigEntry<bool> DensityOn = null!;
    /// <summary>
    /// The density and land value limits are stored as level names, not numbers, and each is held
    /// to its list of names when it is bound.
    /// </summary>
    internal static ConfigEntry<string> MinDensity = null!, MaxDensity = null!, MinLand = null!, MaxLand = null!;
    internal static ConfigEntry<int> Shift = null!, LandShift = null!;
    internal static ConfigEntry<int> BigCityTiles = null!, DowntownBoost = null!, SmallCityTiles = null!;
    internal static ConfigEntry<bool> SmallCityEven = null!, LogPresets = null!, Echelons = null!, SizeInCode = null!, ExtraCityHalls = null!, HeightGradient = null!,
        RichCentre = null!, CentralPlaza = null!, NightlifeStreet = null!, PlazaSwap = null!, PlazaSwapIndustry = null!, PlazaSwapTownhouse = null!,
        VariedNeighbours = null!, FaceCentre = null!, RandomBuildings = null!;
    internal static ConfigEntry<string> PlazaNames = null!, NightNames = null!, CentreFirst = null!, LandmarkMode = null!, LayoutSeed = null!;
    internal static ConfigEntry<int> CityHallTiles = null!;
    internal static ConfigEntry<int> MinPeople = null!;
    internal static ConfigEntry<string> BasementExtra = null!;
    internal static ConfigEntry<bool> DeepHomes = null!;
    internal static ConfigEntry<string> CleanLevel = null!, GritNames = null!, GritFreeFrom = null!, PopulationLevel = null!;
    internal static ConfigEntry<bool> CleanRichStreets = null!, AreaWealth = null!;
    internal static ConfigEntry<bool> DiagnosticLog = null!;
    /// <summary>
    /// Filled once in Load from the loaded plugin list, and all three stay false if that lookup
    /// throws. Only OtherDensityModPresent changes what Load does: it decides whether the size
    /// picker groups are applied.
    /// </summary>
    internal static bool OtherDensityModPresent, ShopsPresent, ControlRoomPresent;
    internal static ConfigEntry<bool> Flooded = null!;
    internal static ConfigEntry<bool> Alleys = null!;
    internal static ConfigEntry<bool> SwitchRows = null!;
    internal static ConfigEntry<bool> DeepBasements = null!;
    internal static ConfigEntry<float> DeepLimit = null!;
    internal static ConfigEntry<bool> HideSeaInBasements = null!;
    internal static ConfigEntry<bool> ElevatorBasementButtons = null!;
    /// <summary>
    /// The same Harmony instance that Load patches with. It is published partway through Load,
    /// before the pier hook and switch row groups, so other code in the assembly can reach it.
    /// </summary>
    internal static Harmony H = null!;
    /// <summary>
    /// Names of the patch groups whose PatchAll threw, in the order they were tried. Load reports
    /// their count and names once every group has been tried.
    /// </summary>
    internal static readonly List<string> Failed = new();
    const bool DevLog = false;

    public override void Load()
    {
        // Assigned before anything else because Find and TryPatch, used further down, log through
        // L.
        L = Log;
        finds = System.IO.Path.Combine(Paths.BepInExRootPath, "SoDCityDensity-finds.log");
        // Read only once, right before the size groups are applied, so switching it takes effect
        // on the next start. When the other density mod is present, the value stays as set but the
        // size groups are skipped anyway.
        SizeBox = Config.Bind("Size", "SizePicker", true,
            "Replaces the size list in the new city menu with two lists, Width and Height, that work with a controller "
          + "(A opens a list, the D-pad picks). Each entry shows the playable side first and the side with the outer "
          + "ring in parentheses. The smallest side is 2: a side of 1 gets no tiles and generation stalls. "
          + "Turned off on its own when the other density mod (DensityMod) is installed, since it has its own size box.");
        // MaxWidth and MaxHeight override MaxSide per axis. At their default of 0 both fall back
        // to MaxSide, so a 20 by 20 limit applies unless one of them is set.
        MaxWidth = Config.Bind("Size", "MaxWidth", 0,
            "Largest Width the lists and the - and + buttons offer. 0 = use MaxSide. Any number works; cities above 16 per side are experimental.");
        MaxHeight = Config.Bind("Size", "MaxHeight", 0,
            "Largest Height the lists and the - and + buttons offer. 0 = use MaxSide. Any number works; cities above 16 per side are experimental.");
        MaxSide = Config.Bind("Size", "MaxSide", 20,
            "Largest width or height the lists offer. Big cities need a lot of memory: a 10x10 city used about 11 GB while loading, so sides above 10 are untested.");
        ListScroll = Config.Bind("Size", "ListScrollSpeed", 40f,
            "How far the size and option lists move per mouse wheel or trackpad step.");
        EditorTileRows = Config.Bind("Editor", "TileLandValueAndDensity", true,
            "City Editor: Tile Land Value and Tile Density lists in the building panel, for the selected tile.");
        EditorBuildingLook = Config.Bind("Editor", "BuildingLook", true,
            "City Editor: Re-roll Look, Style, Colours, Wall, Interiors, Re-roll Interiors, Lobby Walls, Lobby Floor, Lobby Ceiling and Cleanliness for the selected building, under the Land/Density row. Interiors choices are kept in alnotra.sod.citydensity.buildings.txt next to this file.");
        MoreJobs = Config.Bind("City", "MoreJobsWithPopulation", true,
            "Above 100% Population, companies in new cities get more staff positions in step with the people, so about as many work as in a normal city.");
        FasterJobCheck = Config.Bind("City", "FasterJobCheck", true,
            "Big cities: right after you arrive, the side job check answers its repeated questions from memory, so the game settles sooner. Who gets which job does not change. Stands down when Faster Loading already does this.");
        MemoryWarnGb = Config.Bind("Size", "MemoryWarningGB", 5f,
            "A warning is logged when a new city is started while the game already uses more memory than this (restart first).");
        RememberSize = Config.Bind("Size", "RememberLastSize", true,
            "The new city screen opens at the Width and Height picked last time (StartSize is used until a size has been picked).");
        LastSize = Config.Bind("Size", "LastSize", "", "The last Width x Height picked on the new city screen (written by the mod).");
        StartSide = Config.Bind("Size", "StartSize", 2,
            "Width and height the new city screen starts with every time it opens (2 = 2x2, the smallest city). 0 keeps the last size picked. The City Editor always keeps its own size.");
        DensityOn = Config.Bind("Density", "Enabled", true,
            "Shapes the density and land value of a new city right before its buildings are chosen. Off = the game's own values are kept (the size picker still works).");
        // AcceptableValueList holds the entry to these four names, so code that reads the value
        // only has to handle them. The names run from lowest to highest.
        MinDensity = Config.Bind("Density", "MinDensity", "low", new ConfigDescription(
            "Lowest density any tile may have. Density decides how tall and crowded the buildings on a tile are.",
            new AcceptableValueList<string>("low", "medium", "high", "veryHigh")));
        MaxDensity = Config.Bind("Density", "MaxDensity", "veryHigh", new ConfigDescription(
            "Highest density any tile may have.", new AcceptableValueList<string>("low", "medium", "high", "veryHigh")));
        MinLand = Config.Bind("Density", "MinLandValue", "veryLow", new ConfigDescription(
            "Lowest land value any tile may have. Land value decides how rich or poor an area is.",
            new AcceptableValueList<string>("veryLow", "low", "medium", "high", "veryHigh")));
        MaxLand = Config.Bind("Density", "MaxLandValue", "veryHigh", new ConfigDescription(
            "Highest land value any tile may have.", new AcceptableValueList<string>("veryLow", "low", "medium", "high", "veryHigh")));
        // Four density names allow at most three steps, hence the range -3 to 3: a shift of +3
        // lifts low to veryHigh, and -3 takes veryHigh down to low.
        Shift = Config.Bind("Density", "DensityShift", 0, new ConfigDescription(
            "Moves the density of every tile up (more apartment towers) or down (lower, quieter buildings) by this many steps, before the limits above.",
            new AcceptableValueRange<int>(-3, 3)));
        // Five land value names allow four steps, hence -4 to 4: a shift of -4 takes veryHigh down
        // to veryLow.
        LandShift = Config.Bind("Density", "LandValueShift", 0, new ConfigDescription(
            "Moves the land value of every tile up (richer) or down (poorer) by this many steps, before the limits above.",
            new AcceptableValueRange<int>(-4, 4)));
        // Going by these two descriptions, with the defaults a 4x4 city of 16 playable tiles is
        // neither big (36 or more) nor small (9 or fewer).
        BigCityTiles = Config.Bind("Mix", "BigCityTiles", 36,
            "A city with at least this many playable tiles counts as big (6x6 = 36).");
        DowntownBoost = Config.Bind("Mix", "BigCityDowntownBoost", 1, new ConfigDescription(
            "In big cities, tiles with high or very high land value get this many extra density steps, so the centre fills with apartment towers and more people live there. 0 = off.",
            new AcceptableValueRange<int>(0, 3)));
        SmallCityTiles = Config.Bind("Mix", "SmallCityTiles", 9,
            "A city with this many playable tiles or fewer counts as small (3x3 = 9).");
        SmallCityEven = Config.Bind("Mix", "SmallCityEvenLand", true,
            "In small cities every tile gets medium land value and at least medium density, so the few plots go to ordinary homes and shops instead of a mansion next to a slum. The limits and shifts under Density still apply afterwards.");
        Flooded = Config.Bind("City", "FloodedBasements", true,
            "On = the game's flooded lowest basements. Off = no water there. The water is not stored in the city, so this applies to every city loaded while it is off, new or saved. Also on the new city screen as an On/Off row.");
        Alleys = Config.Bind("City", "Alleys", true,
            "On = the game makes some narrow streets into alleys. Off = those become backstreets instead (same street layout, backstreet look). Only affects cities generated while it is off. Also on the new city screen as an On/Off row.");
        SizeInCode = Config.Bind("Size", "SizeInShareCode", true,
            "On = a new city with a size the game does not have gets its size added to the end of its seed (for example -3x20), so its share code brings the size along. Off = seeds are left as typed (share codes of such cities then give the game's smallest size).");
        // The allowed values come from Cleanliness.Levels, so the names the config accepts always
        // match that array. Population, ExtraBasements and Landmarks below work the same way with
        // their own arrays.
        CleanLevel = Config.Bind("City", "Cleanliness", "Normal", new ConfigDescription(
            "How grimy walls, floors and ceilings are in new cities. Normal = as the game makes them. Spotless and Clean take grime away, Grimy and Filthy add to it. Only cities generated afterwards change.",
            new AcceptableValueList<string>(Cleanliness.Levels)));
        CleanRichStreets = Config.Bind("City", "CleanRichStreets", false,
            "On = new cities get no shacks, burning barrels, street junk or litter piles on the streets of rich areas (land value GritFreeFrom or higher). Off = as the game places them.");
        GritFreeFrom = Config.Bind("City", "GritFreeFrom", "high", new ConfigDescription(
            "Lowest land value that counts as a rich area for Clean Rich Streets.",
            new AcceptableValueList<string>("veryLow", "low", "medium", "high", "veryHigh")));
        GritNames = Config.Bind("City", "GritNames", "Shanty,BurningBarrel,StreetJunk,StaticLitter",
            "Street furniture groups kept out of rich areas, by part of their name, comma separated.");
        AreaWealth = Config.Bind("City", "WealthByArea", false,
            "On = homes and businesses in new cities take their wealth from their area's land value (a rich block is rich from the ground floor up), instead of mostly from how high up they are. Furniture, finishes and residents follow it. Off = as the game does it.");
        PopulationLevel = Config.Bind("City", "Population", "100%", new ConfigDescription(
            "How many people new cities get, compared with the game (100%). Above 100% homes fill up and more people are homeless or without a job; above 100% homes get extra bed places (crowded flats) so everyone can be housed; big cities at 200% or 300% take much longer to build.",
            new AcceptableValueList<string>(Population.Levels)));
        DeepHomes = Config.Bind("City", "DeepBasementHomesAndShops", false,
            "Off = the extra basement floors hold only what the game puts in deep basements; flats, slums and dealers stay on the game's own basement floors. On = they may move down too (two test cities with this on stalled while the game created the citizens).");
        BasementExtra = Config.Bind("City", "ExtraBasements", "Normal", new ConfigDescription(
            "Extra basement floors for every building in new cities (+8 takes a two-basement building down to B10). Saved cities keep their own depth; Flooded Basements water moves to the deepest floor.",
            new AcceptableValueList<string>(BasementDepth.Levels)));
        // With the default of 10, even a tiny city at a low Population percentage keeps ten
        // people, and 0 removes that floor, per the description.
        MinPeople = Config.Bind("City", "MinimumPeople", 10,
            "A low Population setting never goes below this many people, so a small city still has someone to murder, someone to do it, and staff. 0 = no minimum (a 2x2 city at 10% would get nobody).");
        Echelons = Config.Bind("City", "EchelonFloors", true,
            "On = the tallest towers get their Echelon floors as in the game (luxury floors behind a laser screen). Off = new cities build those floors as ordinary floors. Only cities generated afterwards change.");
        LandmarkMode = Config.Bind("City", "Landmarks", "Game", new ConfigDescription(
            "Where the buildings every city must have (city hall, hotel, diner and the other must-have types) go in new cities. Game = as the game does it (mostly at the edge). Centre = near the centre. Spread = spread over the whole city. Random = anywhere, from LayoutSeed.",
            new AcceptableValueList<string>(Landmarks.Modes)));
        CentreFirst = Config.Bind("City", "CentreFirst", "CityHall,Hotel",
            "Landmarks Centre: building types (by part of their name, comma separated) that get the tiles nearest the centre first, after the plaza.");
        LayoutSeed = Config.Bind("City", "LayoutSeed", "",
            "Seed for Landmarks Random. Empty = the city's own seed, so the same share code gives the same layout.");
        HeightGradient = Config.Bind("City", "HeightGradient", false,
            "On = new cities are tall in the centre and low at the edge (tile density by distance from the centre). The Density settings still apply on top.");
        RichCentre = Config.Bind("City", "RichCentre", false,
            "On = new cities are rich in the centre and poor at the edge (tile land value by distance from the centre). The Density settings still apply on top.");
        CentralPlaza = Config.Bind("City", "CentralPlaza", false,
            "On = the tile nearest the centre of a new city gets a park (a building type named like PlazaNames).");
        PlazaNames = Config.Bind("City", "PlazaNames", "Park",
            "Central Plaza: building types whose name contains one of these, comma separated.");
        TargetPeople = Config.Bind("City", "TargetPeople", 0,
            "New cities: aim for about this many citizens instead of a Population percentage (0 = off, use Population). The percentage it needs is worked out from the size and shown next to it.");
        AllTypes = Config.Bind("City", "AtLeastOneOfEach", false,
            "On = a new city gets at least one of every building type where the size allows (for test cities). Types that do not fit are listed in the finds log.");
        SpreadSame = Config.Bind("City", "SpreadSameType", false,
            "On = a second building of the same type avoids the tiles right next to (and diagonal to) one of its kind when another type fits there. Clusters found are listed in the finds log.");
        EditorClearAir = Config.Bind("City", "EditorClearAir", true,
            "On = the haze in the City Editor is pushed far back (the fog stays on, it only starts much further away). Put back when the editor closes.");
        PlazaSwap = Config.Bind("City", "PlazaSwap", false,
            "On = in a new city, every Park and Park + Amenities after the first of its type becomes a Shopping Plaza, up to the plaza limit (the plazas the game placed count too). Needs the shopping plaza building type to be loaded.");
        PlazaSwapIndustry = Config.Bind("City", "PlazaSwapIndustry", false,
            "With PlazaSwap on: Mixed Industrial after the first also becomes a plaza. Fewer jobs.");
        PlazaSwapTownhouse = Config.Bind("City", "PlazaSwapTownhouse", false,
            "With PlazaSwap on: Townhouse after the first also becomes a plaza. Fewer homes.");
        NightlifeStreet = Config.Bind("City", "NightlifeStreet", false,
            "On = the middle row of tiles in a new city gets bars and clubs where they are allowed (building types named like NightNames). Must-have buildings stay.");
        NightNames = Config.Bind("City", "NightNames", "Bar,Club,Jazz,Lounge,Diner",
            "Night-life Street: building types whose name contains one of these, comma separated.");
        VariedNeighbours = Config.Bind("City", "VariedNeighbours", false,
            "On = two buildings of the same type do not stand side by side in new cities (the second becomes another allowed type). Must-have buildings stay.");
        RandomBuildings = Config.Bind("City", "RandomBuildings", false,
            "On = every tile of a new city (or a map made in the City Editor) gets a random building type allowed in its district, from LayoutSeed or the city's seed. The must-have buildings are still placed. With Landmarks = Random they go anywhere too.");
        FaceCentre = Config.Bind("City", "EntrancesFaceCentre", false,
            "On = building entrances in new cities face the city centre where a street runs along that side; elsewhere the game's choice (the busiest street) is kept.");
        ExtraCityHalls = Config.Bind("City", "ExtraCityHalls", false,
            "On = big new cities get more than one city hall, one per CityHallTiles playable tiles. Cases are handed in at the first one; the others are full city halls with their own staff. Off = one city hall, as in the game.");
        // The range keeps the tile count per city hall between 4 and 400. At 25, a 10x10 city of
        // 100 tiles gets four halls, as the description states.
        CityHallTiles = Config.Bind("City", "CityHallTiles", 25, new ConfigDescription(
            "Extra City Halls: one city hall per this many playable tiles (25 = a 5x5 city has one, a 10x10 city four).",
            new AcceptableValueRange<int>(4, 400)));
        // This is a bool field, and there is also a patch class with the same name. Inside Plugin,
        // the bare name in an expression means this field.
        DeepBasements = Config.Bind("City", "DeepBasements", true,
            "The game moves the player away (or knocks them out) when they are below a height of -50, as if they had fallen out of the world. Buildings with many basement floors reach that depth. On = while the player is inside a basement room, that rescue waits until DeepBasementLimit.");
        // The default of -300 lies 250 units below the game's -50 rescue height named in
        // DeepBasements, so inside a basement room the rescue waits that much longer.
        DeepLimit = Config.Bind("City", "DeepBasementLimit", -300f,
            "Lowest height a player in a basement room may reach before the game's own rescue runs.");
        HideSeaInBasements = Config.Bind("City", "HideSeaInBasements", true,
            "The sea surface reaches under the city and shows through the walls of basements below sea level. On = it is not drawn while the player is in such a basement.");
        ElevatorBasementButtons = Config.Bind("City", "ElevatorBasementButtons", true,
            "The elevator panel only has buttons down to B2. On = buildings with deeper basements get buttons B3, B4 and so on for every floor their elevator serves.");
        EchelonStart = Config.Bind("City", "EchelonStartShift", 0, new ConfigDescription(
            "New cities: Echelon floors start this many floors higher (+) or lower (-) than each building type's own start floor (0 = the game's).",
            new AcceptableValueRange<int>(-4, 4)));
        Homeless = Config.Bind("City", "Homeless", "Game", new ConfigDescription(
            "New cities: homeless people compared with the game (None, Half, Game, Double, Triple).",
            new AcceptableValueList<string>(SoDCityDensity.Homeless.Levels)));
        Preset = Config.Bind("City", "Preset", "Vanilla", "Last preset picked on the Generate City screen (Vanilla, Sparse, Dense Core, Towers, Harbour, My preset).");
        // Stored as one string of eight semicolon-separated fields in the fixed order listed,
        // rather than as separate entries.
        MyPreset = Config.Bind("City", "MyPreset", "", "Saved by pressing My preset twice: width;height;density;land;population;height gradient;rich centre;landmarks.");
        ShowHelp = Config.Bind("City", "ShowHelpText", true,
            "Shows a short line beside each city option saying what it does (the Help button on the options panel turns it on and off).");
        SwitchRows = Config.Bind("City", "ShowSwitchRows", true,
            "Shows Flooded Basements and Alleys as On/Off rows on the new city screen.");
        DiagnosticLog = Config.Bind("Debug", "DiagnosticLog", false,
            "On = writes the detailed test log (SoDCityDensity-finds.log next to this file) and runs the measuring checks (map floors, haze, button text). Only needed when reporting a problem.");
        LogPresets = Config.Bind("Debug", "LogBuildingTypes", false,
            "Writes every building type with its density range, land value range and limits to the finds log once per new city. Research data for the building mix.");

        // The chainloader lookup is guarded, so a failure leaves all three flags false and Load
        // goes on. The size picker is then applied as if the other density mod were absent.
        try
        {
            // The keys of this dictionary are plugin GUIDs, and the soft dependencies on the class
            // make sure those plugins, when installed, are already in it.
            var plugins = IL2CPPChainloader.Instance.Plugins;
            OtherDensityModPresent = plugins.ContainsKey("DensityMod");
            ShopsPresent = plugins.ContainsKey("alnotra.sod.essentialshops");
            // Any id containing "controlroom", compared without regard to letter case, sets the
            // flag. In this file it is used only in the load summary.
            ControlRoomPresent = System.Linq.Enumerable.Any(plugins.Keys,
                k => k.IndexOf("controlroom", System.StringComparison.OrdinalIgnoreCase) >= 0);
        }
        catch { }
        // A single Harmony instance under the plugin id applies every group, in the order below.
        // Each group goes through TryPatch, so one that throws does not stop the ones after it.
        var h = new Harmony(Guid);
        // These groups are applied whatever their settings say. The size, share code and switch
        // row groups are the only ones skipped entirely when their setting is off at start.
        TryPatch(h, typeof(PickStart), "density pass and layout options (building pick)");
        TryPatch(h, typeof(SwapsSetup), "layout options (building swaps)");
        TryPatch(h, typeof(FacingPatch), "entrances face centre");
        TryPatch(h, typeof(PadArrows), "controller arrows on button rows");
        TryPatch(h, typeof(LandmarksRestore), "layout options (put back)");
        TryPatch(h, typeof(NewCityPatch), "new city");
        // DensityMod adds its own size box, so two size boxes would stack. The density pass and every other city option still work next to it.
        if (SizeBox.Value && !OtherDensityModPresent)
        {
            TryPatch(h, typeof(SizeMenu), "size picker");
            TryPatch(h, typeof(SizeEditor), "size picker in the city editor");
            TryPatch(h, typeof(SizePick), "size picker lists");
            TryPatch(h, typeof(SizeWrapNext), "size picker wrap next");
            TryPatch(h, typeof(SizeWrapPrev), "size picker wrap previous");
            TryPatch(h, typeof(SizeMenuKeep), "size picker keep");
            TryPatch(h, typeof(SizeEditorKeep), "size picker keep in the city editor");
            TryPatch(h, typeof(SizeMenuPaste), "size picker share code");
        }
        // The option rows' list picks pass through the same dropdown hook.
        else if (SwitchRows.Value)
            TryPatch(h, typeof(SizePick), "switch rows lists");
        TryPatch(h, typeof(NoAlleys), "alley switch");
        TryPatch(h, typeof(WaterOnSave), "basement water (saved games)");
        TryPatch(h, typeof(WaterOnNewGame), "basement water (new games)");
        TryPatch(h, typeof(WaterOnGenerate), "basement water (new cities)");
        TryPatch(h, typeof(WaterAfterFinalize), "basement water (after loading)");
        // typeof only looks for types, so this resolves to the DeepBasements patch class, not the
        // config field of the same name.
        TryPatch(h, typeof(DeepBasements), "deep basements");
        TryPatch(h, typeof(EchelonOnGenerate), "Echelon floors switch");
        TryPatch(h, typeof(EchelonLaserScreen), "Echelon laser screens");
        // Both share code groups are applied or skipped together, depending on SizeInShareCode at
        // start.
        if (SizeInCode.Value)
        {
            TryPatch(h, typeof(SizeTagOnGenerate), "size in share codes");
            TryPatch(h, typeof(SizeTagOnParse), "size from share codes");
        }
        TryPatch(h, typeof(OpenListLinks), "open list controller links");
        TryPatch(h, typeof(CleanlinessOnGenerate), "cleanliness (new city)");
        TryPatch(h, typeof(CleanlinessKey), "cleanliness");
        TryPatch(h, typeof(CleanlinessReport), "cleanliness report");
        TryPatch(h, typeof(RichStreetsOnGenerate), "clean rich streets (new city)");
        TryPatch(h, typeof(RichStreetsPlace), "clean rich streets");
        TryPatch(h, typeof(RichStreetsReport), "clean rich streets report");
        TryPatch(h, typeof(AreaWealthPatch), "wealth by area");
        TryPatch(h, typeof(AreaWealthReport), "wealth by area report");
        TryPatch(h, typeof(PopulationPatch), "population");
        TryPatch(h, typeof(BasementDepthOnGenerate), "extra basements");
        TryPatch(h, typeof(JobsOnGenerate), "more jobs");
        TryPatch(h, typeof(JobsRestore), "more jobs (put back)");
        // JobCheck.Init runs before its patch group is applied and is called whatever
        // FasterJobCheck is set to. It sits outside TryPatch, so an exception from it is not
        // recorded in Failed and ends Load there.
        JobCheck.Init();
        TryPatch(h, typeof(JobCheckPatch), "faster job check");
        TryPatch(h, typeof(CitySizeLabel), "Select City size line");
        TryPatch(h, typeof(SaveSizeLabel), "Load Game size line");
        TryPatch(h, typeof(SelectedCitySize), "Select City size line (picked)");
        TryPatch(h, typeof(CityListEntries), "Select City list sizes");
        TryPatch(h, typeof(TileEditSelect), "City Editor tile rows");
        TryPatch(h, typeof(TileEditReset), "City Editor tile rows (clear)");
        TryPatch(h, typeof(TileEditSaved), "City Editor tile rows (save check)");
        TryPatch(h, typeof(BuildingLookSelect), "City Editor building look");
        TryPatch(h, typeof(BuildingLookReset), "City Editor building look (clear)");
        TryPatch(h, typeof(BuildingLookSaved), "City Editor building look (save check)");
        
        TryPatch(h, typeof(InteriorsSetStyle), "building interiors (style)");
        TryPatch(h, typeof(InteriorsAddressRoll), "building interiors (re-roll styles)");
        TryPatch(h, typeof(InteriorsRoomRoll), "building interiors (re-roll rooms)");
        TryPatch(h, typeof(BasementDepthRestore), "extra basements (put back)");
        TryPatch(h, typeof(PopulationCensus), "census");
        // Published here, after the editor, interiors and census groups. The remaining groups are
        // still applied through the same h.
        H = h;
        TryPatch(h, typeof(PierHookOnGenerate), "pier rescue hook (new cities)");
        TryPatch(h, typeof(PierHookOnLoad), "pier rescue hook (saved games)");
        TryPatch(h, typeof(PierHookOnNewGame), "pier rescue hook (new games)");
        // ShowSwitchRows decides at start whether the row and page groups are applied. A second
        // check further down adds the load row links group for the same setting, after the
        // elevator and menu groups.
        if (SwitchRows.Value)
        {
            TryPatch(h, typeof(OptionRows), "switch rows");
            TryPatch(h, typeof(OptionToggle), "switch rows toggle");
            TryPatch(h, typeof(PageButtonOn), "more options page button");
            TryPatch(h, typeof(PageButtonOff), "more options page button (off)");
        }
        TryPatch(h, typeof(ElevatorButtons), "elevator basement buttons");
        TryPatch(h, typeof(MenuScreenOpened), "menu screen opened");
        if (SwitchRows.Value)
        {
            TryPatch(h, typeof(KeepLoadRowLinks), "load city row controller links");
        }
        // The components are added after every patch group has been tried, whether or not any
        // failed.
        AddComponent<Watcher>();
        AddComponent<BasementView>();
        // With the diagnostic log off, Find forwards only text that contains lowercase "failed" or
        // "could not". This warning and the summary below match neither, so they appear only in
        // the test log, while each failure has already been printed as an error by TryPatch.
        if (Failed.Count > 0)
            Find("WARNING: " + Failed.Count + " part(s) did not load and do nothing: " + string.Join(", ", Failed));
        // Example: with SizePicker on and the other density mod installed, the summary prints the
        // size picker as off with its reason, matching the condition used to skip the size groups.
        Find(Ver + " loaded" + (Failed.Count > 0 ? " WITH " + Failed.Count + " FAILED PATCHES" : "")
            + ". Size picker " + (SizeBox.Value ? (OtherDensityModPresent ? "off (DensityMod has its own size box)" : "on") : "off")
            + ", density pass " + (DensityOn.Value ? "on" : "off") + ", flooded basements " + (Flooded.Value ? "on" : "off") + ", alleys " + (Alleys.Value ? "on" : "off") + ", Echelon floors " + (Echelons.Value ? "on" : "off")
            + ". Other mods: DensityMod " + (OtherDensityModPresent ? "yes" : "no") + ", Essential Shops " + (ShopsPresent ? "yes" : "no") + ", Control Room Fix " + (ControlRoomPresent ? "yes" : "no"));
    }

    /// <summary>
    /// With DiagnosticLog on, each message goes to the console with a [DENSITY] prefix and is
    /// appended to the finds file with a local timestamp. Otherwise only messages that report a
    /// problem are passed on, as warnings.
    /// </summary>
    internal static void Find(string s)
    {
        // A null DiagnosticLog means the settings are not bound yet, so messages from that early
        // point are logged in full rather than dropped.
        if (DiagnosticLog == null || DiagnosticLog.Value)
        {
            L.LogInfo("[DENSITY] " + s);
            // Each message is appended as one line, with the file opened and closed on every call.
            // Any I/O error is swallowed, so logging never throws into the caller.
            try { System.IO.File.AppendAllText(finds,
                System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + s + System.Environment.NewLine); }
            catch { }
            return;
        }
        // Test log off: only problem reports reach the BepInEx console.
        if (s.Contains("failed") || s.Contains("could not"))
            L.LogWarning(s);
    }

    /// <summary>
    /// Applies the Harmony patches declared in one class and turns an exception into a recorded
    /// failure, so each group loads or fails on its own. The what argument is the readable name
    /// used in Failed and in both log lines.
    /// </summary>
    static void TryPatch(Harmony h, System.Type t, string what)
    {
        // PatchAll(Type) applies only the patch attributes of the class it is given, which is why
        // each group is passed separately.
        try { h.PatchAll(t); }
        catch (System.Exception e)
        {
            // A failure is logged twice: always as an error on the console, and through Find into
            // the test log when that log is on.
            Failed.Add(what);
            L.LogError($"[DENSITY] PATCH FAILED: {what}: {e.GetType().Name} {e.Message}");
            Find("PATCH FAILED, this part does nothing: " + what + ": " + e.GetType().Name + " " + e.Message);
        }
    }
}
