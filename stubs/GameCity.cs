// Stand-in for a city the game has built, and the assets it loads: one call lays out the game's
// managers, a small city (a ring of boundary tiles round the playable tiles, a block per row, a
// district, a street along every tile side) and the presets a city is made from. There is no
// generator: whoever drives the game's order places each building with Place.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Builds a whole test city on one root GameObject. Build adds every manager component there and
/// sets their static Instance fields, then runs MakePresets before MakeTiles, which takes its
/// district from presets[0]. MakeTiles lays out (width+2) by (height+2) city tiles, each with four
/// outside tiles whose streets are shared by name through Street, so neighbouring tiles get the
/// same StreetController for their common side. Place needs Build first: it adds the building to
/// the directory, calls Setup, gives it the street on its low-y side, and makes floors from minus
/// the first basement layout's count up to one below the sum of the floor layouts, each with one
/// address that Occupy fills with homes or jobs. Destroy removes the root and every asset that
/// Asset recorded, and nulls the manager Instance fields it lists.
/// </summary>
public sealed class CityWorld
{
    public GameObject root;
    public CityConstructor constructor;
    public CityData data;
    public CityControls controls;
    public CityBuildings buildings;
    public CityBoundaryAndTiles tiles;
    public CityBlocks blocks;
    public AssetLoader assets;
    public Toolbox toolbox;
    public readonly List<BuildingPreset> presets = new();
    public readonly List<AddressPreset> addressPresets = new();
    public CompanyStructurePreset structure;
    public readonly Dictionary<string, StreetController> streets = new();
    int nextId = 1;

    /// <summary>A city of width x height playable tiles with the ring round them.</summary>
    public static CityWorld Build(int width, int height, string seed = "stand-in", string cityName = "Stand-in City")
    {
        var w = new CityWorld { root = new GameObject("City") };
        var go = w.root;
        w.constructor = go.AddComponent<CityConstructor>();
        w.data = CityData.Instance = go.AddComponent<CityData>();
        w.controls = CityControls.Instance = go.AddComponent<CityControls>();
        w.buildings = CityBuildings.Instance = go.AddComponent<CityBuildings>();
        w.tiles = go.AddComponent<CityBoundaryAndTiles>();
        w.blocks = go.AddComponent<CityBlocks>();
        w.assets = go.AddComponent<AssetLoader>();
        w.toolbox = Toolbox.Instance = go.AddComponent<Toolbox>();
        CitizenCreator.Instance = go.AddComponent<CitizenCreator>();
        PathFinder.Instance = go.AddComponent<PathFinder>();
        GenerationController.Instance = go.AddComponent<GenerationController>();
        MaterialsController.Instance = go.AddComponent<MaterialsController>();
        SideJobController.Instance = go.AddComponent<SideJobController>();
        Game.Instance = go.AddComponent<Game>();
        SessionData.Instance = go.AddComponent<SessionData>();
        w.data.seed = seed;
        w.data.cityName = cityName;
        w.data.citySize = new Vector2(width + 2, height + 2);
        // The next city's settings, the menu's where one is open, say this city.
        var next = RestartSafeController.Instance ?? go.AddComponent<RestartSafeController>();
        (next.seed, next.cityName, next.cityX, next.cityY) = (seed, cityName, width + 2, height + 2);
        foreach (var (n, s) in new[] { ("Small", 5), ("Medium", 7), ("Large", 9) })
            w.controls.citySizes.Add(new CityControls.CitySize { name = n, v2 = new Vector2(s, s) });
        var water = new GameObject("BasementWater");
        water.transform.SetParent(go.transform, false);
        w.controls.basementWaterTransform = water.transform;
        w.MakePresets();
        w.MakeTiles(width, height);
        return w;
    }

    readonly List<ScriptableObject> made = new();
    T Asset<T>(string name) where T : ScriptableObject, new() { var a = new T { name = name }; made.Add(a); return a; }

    void MakePresets()
    {
        var district = Asset<DistrictPreset>("Downtown");
        BuildingPreset P(string name, int min = 0, BuildingPreset.Density dMin = 0, BuildingPreset.Density dMax = BuildingPreset.Density.veryHigh, int floors = 3)
        {
            var p = Asset<BuildingPreset>(name);
            p.minimum = min; p.densityMinimum = dMin; p.densityMaximum = dMax;
            p.allowedInDistricts.Add(district);
            p.floorLayouts.Add(new BuildingPreset.InteriorFloorSetting { floorsWithThisSetting = 1 });
            p.floorLayouts.Add(new BuildingPreset.InteriorFloorSetting { floorsWithThisSetting = floors - 1 });
            p.basementLayouts.Add(new BuildingPreset.InteriorFloorSetting { floorsWithThisSetting = 2 });
            presets.Add(p);
            return p;
        }
        P("Boundary").boundary = true;
        P("BoundaryCorner").boundaryCorner = true;
        P("CityHall", 1); P("Hotel", 1); P("Diner", 1);
        P("Park", floors: 1); P("ShoppingPlaza", floors: 1); P("Townhouse"); P("MixedIndustrial");
        P("Apartments", 0, BuildingPreset.Density.high);
        var tower = P("Tower", 0, BuildingPreset.Density.veryHigh, floors: 20);
        tower.buildingFeaturesEchelonFloors = true; tower.echelonFloorStart = 12;
        foreach (var p in presets) assets.allBuildingPresets.Add(p);

        var company = Asset<CompanyPreset>("Shop");
        company.maximumNumber = 3;
        foreach (var (n, lo, hi) in new[] { ("Apartment", 0, 20), ("Shop", 0, 1), ("PowerRoom", -2, -1), ("Basement", -2, -1) })
        {
            var a = Asset<AddressPreset>(n);
            a.presetName = n; a.minMaxFloors = new Vector2(lo, hi); a.maxInstances = 10;
            if (n == "Shop") a.company = company;
            addressPresets.Add(a);
            toolbox.allAddressPresets.Add(a);
        }
        structure = Asset<CompanyStructurePreset>("ShopStructure");
        var level = structure.companyStructure;
        for (int depth = 0; depth < 4; depth++)
        {
            var sub = new CompanyStructurePreset.OccupationSettings { positionsMinimum = 1, positionsMaximum = 2 };
            level.subordinates.Add(sub);
            level = sub;
        }
        foreach (var n in new[] { "Modern", "Classic" })
        {
            var s = Asset<DesignStylePreset>(n);
            foreach (var a in addressPresets) s.compatibleAddressTypes.Add(a);
            toolbox.allDesignStyles.Add(s);
        }
        foreach (var n in new[] { "Red", "Blue" }) Asset<ColourSchemePreset>(n);
        foreach (var (n, t) in new[] { ("Tiles", MaterialGroupPreset.MaterialType.Floor), ("Plaster", MaterialGroupPreset.MaterialType.Ceiling), ("Brick", MaterialGroupPreset.MaterialType.Wall) })
        {
            var m = Asset<MaterialGroupPreset>(n);
            m.materialType = t;
            toolbox.allMaterialGroups.Add(m);
        }
        foreach (var (n, street) in new[] { ("Shanty", true), ("BurningBarrel", true), ("Bench", true), ("Sofa", false) })
        {
            var f = Asset<FurnitureCluster>(n);
            f.allowOnStreets = street;
            toolbox.allFurnitureClusters.Add(f);
        }
    }

    void MakeTiles(int width, int height)
    {
        var district = root.AddComponent<DistrictController>();
        district.preset = presets[0].allowedInDistricts[0];
        for (int y = 0; y < height + 2; y++)
        {
            var block = new GameObject("Block " + y).AddComponent<BlockController>();
            block.transform.SetParent(root.transform, false);
            blocks.blocksDirectory.Add(block);
            for (int x = 0; x < width + 2; x++)
            {
                var t = new GameObject($"CityTile {x},{y}").AddComponent<CityTile>();
                t.transform.SetParent(root.transform, false);
                t.cityCoord = new Vector2Int(x, y);
                t.density = (BuildingPreset.Density)((x + y) % 4);
                t.landValue = (BuildingPreset.LandValue)((2 * x + y) % 5);
                t.district = district;
                tiles.cityTiles.Add(t.cityCoord, t);
                block.cityTiles.Add(t);
                // A city tile is 3x3 global tiles; the street on each side lies two tiles from its middle.
                foreach (var (dx, dy, street) in new[] { (0, -1, "Street " + y), (-1, 0, "Avenue " + x), (0, 1, "Street " + (y + 1)), (1, 0, "Avenue " + (x + 1)) })
                    t.outsideTiles.Add(new NewTile { cityTile = t, streetController = Street(street), globalTileCoord = new Vector3Int(3 * x + 1 + 2 * dx, 3 * y + 1 + 2 * dy, 0) });
            }
        }
    }

    public StreetController Street(string name)
    {
        if (streets.TryGetValue(name, out var s)) return s;
        s = new GameObject(name).AddComponent<StreetController>();
        s.transform.SetParent(root.transform, false);
        s.thisAsStreet = s;
        return streets[name] = s;
    }

    public BuildingPreset Preset(string name) => presets.First(p => p.name == name);
    public CityTile Tile(int x, int y) => tiles.cityTiles[new Vector2Int(x, y)];
    public bool Edge(CityTile t) => t.cityCoord.x == 0 || t.cityCoord.y == 0 || t.cityCoord.x == data.citySize.x - 1 || t.cityCoord.y == data.citySize.y - 1;

    /// <summary>
    /// The game's placing of one building: the object, Setup with the picked preset, then floors
    /// from the preset Setup kept (basements negative), an address on each floor with its homes or jobs.
    /// </summary>
    public NewBuilding Place(CityTile tile, BuildingPreset preset)
    {
        var b = new GameObject(preset.name).AddComponent<NewBuilding>();
        b.transform.SetParent(root.transform, false);
        b.buildingID = nextId++;
        b.seed = "b" + b.buildingID;
        var c = tile.cityCoord;
        b.globalTileCoords = new Vector3Int(3 * c.x + 1, 3 * c.y + 1, 0);
        b.transform.position = new Vector3(30 * c.x, 0, 30 * c.y);  // over its tile, 30 units a side
        buildings.buildingDirectory.Add(b);
        b.Setup(tile, preset, false);
        b.street = tile.outsideTiles[0].streetController;
        int basements = b.preset.basementLayouts.Count > 0 ? b.preset.basementLayouts[0].floorsWithThisSetting : 0;
        int above = b.preset.floorLayouts.Sum(f => f.floorsWithThisSetting);
        for (int f = -basements; f < above; f++)
        {
            var floor = new GameObject(f < 0 ? "B" + -f : "Floor " + f).AddComponent<NewFloor>();
            floor.transform.SetParent(b.transform, false);
            floor.floor = f; floor.floorName = floor.name;
            floor.isEchelons = Game.Instance.allowEchelons && b.preset.buildingFeaturesEchelonFloors && f >= b.preset.echelonFloorStart;
            b.floors.Add(f, floor);
            var a = floor.gameObject.AddComponent<NewAddress>();
            a.building = b; a.floor = floor; a.thisAsAddress = a; a.id = b.buildingID * 100 + f;
            a.preset = a.addressPreset = addressPresets[f < 0 ? 3 : f == 0 ? 1 : 0];
            floor.addresses.Add(a);
            Occupy(a);
        }
        return b;
    }

    /// <summary>
    /// What an address holds: a flat is a home with two bed places; a company's address gets the
    /// company and, for every role of the staff structure, its highest number of positions as jobs.
    /// </summary>
    void Occupy(NewAddress a)
    {
        if (a.addressPreset.presetName == "Apartment")
        {
            var home = new ResidenceController { address = a };
            for (int i = 0; i < 2; i++) home.bedrooms.Add(new FurnitureClusterLocation());
            data.residenceDirectory.Add(home);
        }
        if (a.addressPreset.company == null) return;
        var company = new Company();
        data.companyDirectory.Add(company);
        void Staff(CompanyStructurePreset.OccupationSettings s)
        {
            foreach (var sub in s.subordinates)
            {
                for (int i = 0; i < sub.positionsMaximum; i++) data.jobsDirectory.Add(new Occupation { employer = company });
                Staff(sub);
            }
        }
        Staff(structure.companyStructure);
    }

    /// <summary>Takes the whole city away and clears the game's managers.</summary>
    public void Destroy()
    {
        Object.DestroyImmediate(root);
        foreach (var o in made) Object.DestroyImmediate(o);
        CityData.Instance = null; CityControls.Instance = null; CityBuildings.Instance = null;
        Toolbox.Instance = null; CitizenCreator.Instance = null; PathFinder.Instance = null;
        GenerationController.Instance = null; MaterialsController.Instance = null; SideJobController.Instance = null;
        Game.Instance = null; SessionData.Instance = null;
    }
}
