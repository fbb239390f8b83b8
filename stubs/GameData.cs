// Stand-in for the game's city data and controllers: the city constructor and its load states, the
// city tile map, buildings, addresses, rooms, streets, citizens, jobs and the presets they are made
// from. Only the members the plug-in uses; methods the plug-in patches are plain NoInlining methods
// with the game's parameter names, and methods it calls do the least their name promises. Whoever
// builds the stand-in world creates the objects and sets the static Instance fields.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using UnityEngine;
using Gen = Il2CppSystem.Collections.Generic;

// ---------------- city construction ----------------

public class CityConstructor : MonoBehaviour
{
    // Index 5 is the building pick; 19 and above means the city is finished.
    public enum LoadState
    {
        idle, loadAssets, generateBoundary, generateDistricts, generateBlocks, pickBuildings, setupBuildings,
        generateStreets, generateInteriors, generatePathfinding, generateCitizens, generateCompanies,
        waitForPreFinalized, preFinalize, saveCity, loadSaveData, finalizePostSave, spawnPlayer, startGame, done
    }
    public bool generateNew;
    public LoadState loadState;

    // The next city's seed and size (with the ring) become the city's own.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateNewCity()
    {
        generateNew = true;
        var next = RestartSafeController.Instance;
        if (next == null || CityData.Instance == null) return;
        CityData.Instance.seed = next.seed;
        CityData.Instance.citySize = new Vector2(next.cityX, next.cityY);
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void LoadSaveGame() { generateNew = false; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void LoadCityStartNewGame() { generateNew = false; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void FinalizePostSave() { }
}

public class CityEditorController : MonoBehaviour { }

public class AssetLoader : MonoBehaviour
{
    public Gen.List<BuildingPreset> allBuildingPresets = new();

    [MethodImpl(MethodImplOptions.NoInlining)] public Gen.List<BuildingPreset> GetAllBuildingPresets() => allBuildingPresets;
}

public class CitizenCreator : MonoBehaviour
{
    public static CitizenCreator Instance;
    // Stand-in: round(bed places x populationMultiplier) citizens; the first fill the bed places home
    // by home, the rest are homeless; each takes the next job nobody holds.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Populate()
    {
        var cd = CityData.Instance;
        if (cd == null) return;
        var beds = new Gen.List<ResidenceController>();
        foreach (var r in cd.residenceDirectory) foreach (var _ in r.bedrooms) beds.Add(r);
        int n = (int)Math.Round(beds.Count * cd.populationMultiplier), j = 0;
        for (int i = 0; i < n; i++)
        {
            var c = new Citizen();
            cd.citizenDirectory.Add(c);
            if (i < beds.Count) { c.home = beds[i].address; c.home.inhabitants.Add(c); }
            else cd.homelessDirectory.Add(c);
            while (j < cd.jobsDirectory.Count && cd.jobsDirectory[j].employee != null) j++;
            if (j < cd.jobsDirectory.Count) { c.job = cd.jobsDirectory[j]; c.job.employee = c; }
        }
    }
}

public class PathFinder : MonoBehaviour
{
    public static PathFinder Instance;
    [MethodImpl(MethodImplOptions.NoInlining)] public void CompilePathFindingMap() { }
}

public class GenerationController : MonoBehaviour
{
    public static GenerationController Instance;
    // Stand-in choice: the first node of the room, or null when it has none.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public FurnitureClusterLocation GetBestFurnitureClusterLocation(NewRoom room, FurnitureCluster cluster)
    {
        if (room == null || cluster == null || room.nodes.Count == 0) return null;
        return new FurnitureClusterLocation { cluster = cluster, anchorNode = room.nodes[0] };
    }
}

public class MaterialsController : MonoBehaviour
{
    public static MaterialsController Instance;
    // Grubiness is the given value (0..1) when useGrubiness is set, else 0.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public MaterialKey GenerateMaterialKey(MaterialGroupPreset material, ColourSchemePreset colourScheme, bool useGrubiness, float grubiness = 0f)
        => new MaterialKey { baseMaterial = material, colourScheme = colourScheme, grubiness = useGrubiness ? Mathf.Clamp01(grubiness) : 0f };
}

public class SideJobController : MonoBehaviour
{
    public static SideJobController Instance;
    public Gen.List<Citizen> candidates = new();
    public Il2CppSystem.Object rules = new();
    public int lastPassed;
    // Answers MotivePass has worked out itself; drift moves each score by that count times drift, so
    // with drift set the same question gets another answer later in a pass.
    public static int computed;
    public int drift;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate byte MotivePassFn(nint self, nint rulesRef, nint cit, nint scoreRef, nint methodInfo);
    // A native method-info cell whose first word is the code pointer of MotivePass. The pointer is an
    // unmanaged entry point, not a delegate thunk: the runtime would hand a thunk's own delegate back
    // from GetDelegateForFunctionPointer, and a detour's "original" of another delegate type would fail.
    static readonly IntPtr NativeMethodInfoPtr_MotivePass_Private_Boolean_Object_Citizen_byref_Int32_0 = MakeMethodInfo();

    static unsafe IntPtr MakeMethodInfo()
    {
        var cell = Marshal.AllocHGlobal(IntPtr.Size * 2);
        delegate* unmanaged[Cdecl]<nint, nint, nint, nint, nint, byte> code = &MotivePass;
        Marshal.WriteIntPtr(cell, 0, (IntPtr)code);
        Marshal.WriteIntPtr(cell, IntPtr.Size, IntPtr.Zero);
        return cell;
    }

    // Stand-in score: from the rules and citizen pointers (and the drift); passes when it is even.
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
    static byte MotivePass(nint self, nint rulesRef, nint cit, nint scoreRef, nint methodInfo)
    {
        long rules = rulesRef != 0 ? (long)Marshal.ReadIntPtr(rulesRef) : 0;
        long drift = (long)(Instance != null ? Instance.drift : 0) * computed++;
        int score = (int)(((rules >> 4) * 31 + ((long)cit >> 4) * 17 + drift) % 100);
        if (scoreRef != 0) Marshal.WriteInt32(scoreRef, score);
        return (byte)(score % 2 == 0 ? 1 : 0);
    }

    // Asks MotivePass once per candidate through the code pointer, so a registered detour runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void JobCreationCheck()
    {
        var fn = BepInEx.Unity.IL2CPP.Hook.INativeDetour.Resolve<MotivePassFn>(
            Marshal.ReadIntPtr(NativeMethodInfoPtr_MotivePass_Private_Boolean_Object_Citizen_byref_Int32_0));
        var cells = Marshal.AllocHGlobal(IntPtr.Size + 4);
        try
        {
            lastPassed = 0;
            foreach (var c in candidates)
            {
                Marshal.WriteIntPtr(cells, rules.Pointer);
                Marshal.WriteInt32(cells, IntPtr.Size, 0);
                if (fn(Pointer, cells, c.Pointer, cells + IntPtr.Size, NativeMethodInfoPtr_MotivePass_Private_Boolean_Object_Citizen_byref_Int32_0) != 0) lastPassed++;
            }
        }
        finally { Marshal.FreeHGlobal(cells); }
    }
}

// ---------------- city map ----------------

public class CityData : MonoBehaviour
{
    public static CityData Instance;
    public string cityName = "", seed = "";
    public Vector2 citySize;
    public float populationMultiplier = 1f;
    public Gen.List<ResidenceController> residenceDirectory = new();
    public Gen.List<Citizen> citizenDirectory = new();
    public Gen.List<Citizen> homelessDirectory = new();
    public Gen.List<Occupation> jobsDirectory = new();
    public Gen.List<Company> companyDirectory = new();
}

public class CityControls : MonoBehaviour
{
    public static CityControls Instance;
    // The game's own water level and lowest floor, the same in every city.
    public float homelessMultiplier = 1f, basementWaterLevel = -10f;
    public int lowestFloor = -2;
    public Transform basementWaterTransform;
    public MeshRenderer seaRenderer;
    public Material seaMaterial;
    public Gen.List<CitySize> citySizes = new();

    // One of the game's own city sizes; v2 includes the outer ring.
    public class CitySize : Il2CppSystem.Object { public string name = ""; public Vector2 v2; }
}

public class Game : MonoBehaviour
{
    public static Game Instance;
    public bool allowEchelons = true;
}

public class SessionData : MonoBehaviour
{
    public static SessionData Instance;
    public bool startedGame, isCityEdit, isFloorEdit;
    public UnityEngine.Rendering.HighDefinition.Fog volFog;
}

public class Toolbox : MonoBehaviour
{
    public static Toolbox Instance;
    public Gen.List<AddressPreset> allAddressPresets = new();
    public Gen.List<FurnitureCluster> allFurnitureClusters = new();
    public Gen.List<MaterialGroupPreset> allMaterialGroups = new();
    public Gen.List<DesignStylePreset> allDesignStyles = new();

    // Stand-in share code: "name.WxH.seed" (sides include the outer ring).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ParseShareCode(string code, out string cityName, out int citySizeX, out int citySizeY, out string seed)
    {
        cityName = seed = ""; citySizeX = citySizeY = 0;
        var parts = (code ?? "").Split('.', 3);
        if (parts.Length < 3) return false;
        var size = parts[1].Split('x');
        if (size.Length != 2 || !int.TryParse(size[0], out citySizeX) || !int.TryParse(size[1], out citySizeY)) return false;
        cityName = parts[0]; seed = parts[2];
        return true;
    }
}

public class CityBoundaryAndTiles : MonoBehaviour
{
    public Gen.Dictionary<Vector2Int, CityTile> cityTiles = new();
}

public class CityBuildings : MonoBehaviour
{
    public static CityBuildings Instance;
    public Gen.List<NewBuilding> buildingDirectory = new();
}

public class CityBlocks : MonoBehaviour
{
    public Gen.List<BlockController> blocksDirectory = new();
}

public class BlockController : MonoBehaviour
{
    public Gen.List<CityTile> cityTiles = new();
    public float averageDensity, averageLandValue;

    public void UpdateAverageDensity() => averageDensity = Average(t => (int)t.density);
    public void UpdateAverageLandValue() => averageLandValue = Average(t => (int)t.landValue);

    float Average(Func<CityTile, int> value)
    {
        float sum = 0; int n = 0;
        foreach (var t in cityTiles) if (t != null) { sum += value(t); n++; }
        return n == 0 ? 0f : sum / n;
    }
}

public class DistrictController : MonoBehaviour { public DistrictPreset preset; }

public class CityTile : MonoBehaviour
{
    public Vector2Int cityCoord;
    public BuildingPreset.Density density;
    public BuildingPreset.LandValue landValue;
    public DistrictController district;
    public NewBuilding building;
    public Gen.List<NewTile> outsideTiles = new();

    public void SetDensity(BuildingPreset.Density newDensity) => density = newDensity;
    public void SetLandVlaue(BuildingPreset.LandValue newLandValue) => landValue = newLandValue;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public CitySaveData.CityTileCitySave GenerateSaveData() =>
        new() { density = density, landValue = landValue };
}

public class NewTile : Il2CppSystem.Object
{
    public Vector3Int globalTileCoord;
    public CityTile cityTile;
    public StreetController streetController;
}

public class NewNode : Il2CppSystem.Object
{
    public NewTile tile;
    public NewRoom room;
    public NewBuilding building;
    public NewGameLocation gameLocation;
    public bool isOutside;
}

// ---------------- buildings, floors, rooms, locations ----------------

public class NewBuilding : MonoBehaviour
{
    // Entrance side; the int values 0..3 are the tile offsets (0,-1), (-1,0), (0,1), (1,0).
    public enum Direction { minusY, minusX, plusY, plusX }
    public int buildingID;
    public string seed = "";
    public BuildingPreset preset;
    public CityTile cityTile;
    public Vector3Int globalTileCoords;
    public Direction facing;
    public StreetController street;
    public DesignStylePreset designStyle;
    public ColourSchemePreset colourScheme;
    public MaterialGroupPreset extWallMaterial, defaultWallMaterial, floorMaterial, ceilingMaterial;
    public MaterialKey floorMatKey, ceilingMatKey, defaultWallKey;
    public Gen.Dictionary<int, NewFloor> floors = new();
    public Gen.Dictionary<int, Stairwell> stairwells = new();
    public int modelBuilds;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(CityTile newGroundmap, BuildingPreset newpreset, bool setupExistingBuilding)
    {
        cityTile = newGroundmap;
        preset = newpreset;
        if (newGroundmap != null) newGroundmap.building = this;
        UpdateColourSchemeAndMaterials();
    }

    public void SetFacing(Direction newFacing, bool updateStreet) => facing = newFacing;
    public void SetupModel() => modelBuilds++;

    // The lobby's grime as the game makes it, the same in every building.
    const float LobbyGrime = 0.4f;

    // Stand-in look: the seed picks the colour scheme, the outside wall and the lobby's wall, floor
    // and ceiling from the loaded presets; the lobby's keys are made of those with the game's grime.
    public void UpdateColourSchemeAndMaterials()
    {
        int hash = 0;
        foreach (char c in seed) hash = hash * 31 + c;
        var roll = new System.Random(hash);
        T Pick<T>(System.Collections.Generic.IList<T> from) where T : class => from.Count > 0 ? from[roll.Next(from.Count)] : null;
        MaterialGroupPreset Of(MaterialGroupPreset.MaterialType type)
        {
            var list = new System.Collections.Generic.List<MaterialGroupPreset>();
            foreach (var m in Toolbox.Instance.allMaterialGroups) if (m.materialType == type) list.Add(m);
            return Pick(list);
        }
        colourScheme = Pick<ColourSchemePreset>((ColourSchemePreset[])Resources.FindObjectsOfTypeAll<ColourSchemePreset>());
        extWallMaterial = Of(MaterialGroupPreset.MaterialType.Wall);
        defaultWallMaterial = Of(MaterialGroupPreset.MaterialType.Wall);
        floorMaterial = Of(MaterialGroupPreset.MaterialType.Floor);
        ceilingMaterial = Of(MaterialGroupPreset.MaterialType.Ceiling);
        var mc = MaterialsController.Instance;
        floorMatKey = mc.GenerateMaterialKey(floorMaterial, colourScheme, true, LobbyGrime);
        ceilingMatKey = mc.GenerateMaterialKey(ceilingMaterial, colourScheme, true, LobbyGrime);
        defaultWallKey = mc.GenerateMaterialKey(defaultWallMaterial, colourScheme, true, LobbyGrime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public CitySaveData.BuildingCitySave GenerateSaveData() => new()
    {
        designStyle = designStyle?.name, colourScheme = colourScheme?.name, extWallMaterial = extWallMaterial?.name,
    };

    public class Stairwell : Il2CppSystem.Object { public Gen.Dictionary<int, NewFloor> elevatorFloors = new(); }
}

public class NewFloor : MonoBehaviour
{
    public int floor;
    public string floorName = "";
    public bool isEchelons;
    public Gen.Dictionary<Vector3Int, NewNode> nodeMap = new();
    public Gen.List<NewAddress> addresses = new();
}

public class NewGameLocation : MonoBehaviour
{
    public NewBuilding building;
    public NewFloor floor;
    public NewAddress thisAsAddress;
    public StreetController thisAsStreet;
    public DesignStylePreset designStyle;

    [MethodImpl(MethodImplOptions.NoInlining)] public void SetDesignStyle(DesignStylePreset newStyle) => designStyle = newStyle;
}

public class NewAddress : NewGameLocation
{
    public int id;
    public AddressPreset preset;
    public AddressPreset addressPreset;
    public float normalizedLandValue;
    public Gen.List<Citizen> inhabitants = new();

    // Stand-in land value: the tile's level scaled to 0..1.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CalculateLandValue() => normalizedLandValue = building?.cityTile != null ? (int)building.cityTile.landValue / 4f : 0f;

    // Applies one of the design styles that list this address type, picked by the address id.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateDesignStyle()
    {
        if (Toolbox.Instance == null) return;
        var fit = new System.Collections.Generic.List<DesignStylePreset>();
        foreach (var s in Toolbox.Instance.allDesignStyles)
            if (s != null && s.compatibleAddressTypes.Contains(preset ?? addressPreset)) fit.Add(s);
        if (fit.Count > 0) SetDesignStyle(fit[(int)((uint)id % (uint)fit.Count)]);
    }
}

public class StreetController : NewGameLocation
{
    public bool isAlley, isBackstreet;
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetAsAlley() => isAlley = true;
    public void SetAsBackstreet() => isBackstreet = true;
}

public class NewRoom : MonoBehaviour
{
    public int roomID;
    public bool isNullRoom, isBaseNullRoom;
    public NewFloor floor;
    public NewBuilding building;
    public NewGameLocation gameLocation;
    public RoomPreset preset;
    public RoomTypePreset roomType;
    public Gen.List<NewNode> nodes = new();
    public int materialRoll;

    // The materials are rolled from the room id; the id rolled from is kept.
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateColourSchemeAndMaterials() => materialRoll = roomID;
}

public class FurnitureClusterLocation : Il2CppSystem.Object
{
    public FurnitureCluster cluster;
    public NewNode anchorNode;
}

public class Interactable : Il2CppSystem.Object { public NewNode node; }

public class InteractableController : MonoBehaviour { public Interactable interactable; }

public class EchelonsLaserScreenController : MonoBehaviour
{
    public InteractableController controller;
    [MethodImpl(MethodImplOptions.NoInlining)] public void Setup(InteractableController newController) => controller = newController;
}

public class Player : MonoBehaviour
{
    public static Player Instance;
    public NewBuilding currentBuilding;
    public NewRoom currentRoom;
}

// ---------------- people and work ----------------

public class Citizen : Il2CppSystem.Object
{
    public NewAddress home;
    public Occupation job;
}

public class Occupation : Il2CppSystem.Object
{
    public Company employer;
    public Citizen employee;
}

public class Company : Il2CppSystem.Object { }

public class ResidenceController : Il2CppSystem.Object
{
    public NewAddress address;
    public Gen.List<FurnitureClusterLocation> bedrooms = new();
}

// ---------------- presets ----------------

public class BuildingPreset : ScriptableObject
{
    public enum Density { low, medium, high, veryHigh }
    public enum LandValue { veryLow, low, medium, high, veryHigh }

    public class InteriorFloorSetting : Il2CppSystem.Object { public int floorsWithThisSetting = 1; }

    public bool boundary, boundaryCorner, disable, allowedInAllDistricts = true, buildingFeaturesEchelonFloors;
    public int minimum, hardLimit, featureImportance, echelonFloorStart;
    public float desiredRatio;
    public Density densityMinimum, densityMaximum = Density.veryHigh;
    public LandValue landValueMinimum, landValueMaximum = LandValue.veryHigh;
    public Gen.List<DistrictPreset> allowedInDistricts = new();
    public Gen.List<InteriorFloorSetting> floorLayouts = new();
    public Gen.List<InteriorFloorSetting> basementLayouts = new();
}

public class DistrictPreset : ScriptableObject { }

public class AddressPreset : ScriptableObject
{
    public string presetName = "";
    public CompanyPreset company;
    public int maxInstances;
    public float minimumLandValue, maximumLandValue = 1f;
    public Vector2 minMaxFloors;
    public Gen.List<BuildingPreset> limitToBuildings = new();
}

public class CompanyPreset : ScriptableObject { public int maximumNumber; }

public class CompanyStructurePreset : ScriptableObject
{
    public class OccupationSettings : Il2CppSystem.Object
    {
        public int positionsMinimum = 1, positionsMaximum = 1;
        public Gen.List<OccupationSettings> subordinates = new();
    }
    public OccupationSettings companyStructure = new();
}

public class DesignStylePreset : ScriptableObject { public Gen.List<AddressPreset> compatibleAddressTypes = new(); }

public class ColourSchemePreset : ScriptableObject { }

public class MaterialGroupPreset : ScriptableObject
{
    public enum MaterialType { Floor, Ceiling, Wall }
    public MaterialType materialType;
}

public class MaterialKey : Il2CppSystem.Object
{
    public MaterialGroupPreset baseMaterial;
    public ColourSchemePreset colourScheme;
    public float grubiness;
}

public class FurnitureCluster : ScriptableObject { public bool allowOnStreets; }

public class RoomPreset : ScriptableObject { }

public class RoomTypePreset : ScriptableObject { }

// ---------------- saves ----------------

public class CitySaveData : Il2CppSystem.Object
{
    public class BuildingCitySave : Il2CppSystem.Object
    {
        public string designStyle, colourScheme, extWallMaterial;
    }

    public class CityTileCitySave : Il2CppSystem.Object
    {
        public BuildingPreset.Density density;
        public BuildingPreset.LandValue landValue;
    }
}

namespace UnityStandardAssets.Characters.FirstPerson
{
    public class FirstPersonController : MonoBehaviour
    {
        // Out of the world when below the lowest height the game allows, -50.
        [MethodImpl(MethodImplOptions.NoInlining)] public bool PlayerOutOfWorldCheck() => transform.position.y < -50f;
    }
}
