// Stand-in for the inside of a started game, laid out on a CityWorld with one call: the player (with
// the first-person controller and the camera), the elevator panel with the game's floor buttons, the
// sea and the basement water surface, the skyline ships, and the rendering volume with its fog.
// Nothing moves on its own: whoever drives the game puts the player in a room with Enter.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;
using UnityStandardAssets.Characters.FirstPerson;

public sealed class GameInside
{
    public Player player;
    public FirstPersonController walker;
    public ElevatorControlsController elevator;
    /// <summary>The sea (top at height 0.1), a far part of it in a copy of its material, and the basement water surface.</summary>
    public MeshRenderer sea, seaFar, basementWater;
    public GameObject ships;
    public Transform cargoShip;
    public Volume volume;
    public Fog fog;
    readonly List<Object> made = new();

    public static GameInside Lay(CityWorld city)
    {
        var g = new GameInside();
        var p = g.Root("Player");
        g.player = Player.Instance = p.AddComponent<Player>();
        g.walker = p.AddComponent<FirstPersonController>();
        var cam = new GameObject("Main Camera");
        cam.transform.SetParent(p.transform, false);
        cam.AddComponent<Camera>();
        cam.AddComponent<HDAdditionalCameraData>();

        // The panel's buttons, bottom floor first; each presses its own floor.
        var panel = new GameObject("ElevatorPanel", typeof(RectTransform));
        g.made.Add(panel);
        g.elevator = panel.AddComponent<ElevatorControlsController>();
        var strip = new GameObject("Buttons", typeof(RectTransform));
        strip.transform.SetParent(panel.transform, false);
        foreach (var (label, floor) in new[] { ("B2", -2), ("B1", -1), ("G", 0), ("1", 1), ("2", 2), ("3", 3) })
        {
            var b = new GameObject(label, typeof(RectTransform));
            b.transform.SetParent(strip.transform, false);
            var ctl = g.elevator;
            b.AddComponent<Button>().onClick.AddListener(() => ctl.PressNumberButton(floor));
            b.AddComponent<MenuAutoTextController>();
            var text = new GameObject("Text", typeof(RectTransform));
            text.transform.SetParent(b.transform, false);
            text.AddComponent<TextMeshProUGUI>().text = label;
            g.elevator.buttons.Add((RectTransform)b.transform);
        }

        var map = g.Root("Map");
        var controls = city.controls;
        controls.seaMaterial = g.Made(new Material { name = "Ocean" });
        g.sea = Part(map.transform, "Sea", new Vector3(3000, 0.2f, 3000), controls.seaMaterial);
        controls.seaRenderer = g.sea;
        g.seaFar = Part(map.transform, "SeaFar", new Vector3(9000, 0.2f, 9000), g.Made(new Material { name = "Ocean (Instance)" }));
        g.basementWater = Part(controls.basementWaterTransform, "WaterSurface", new Vector3(400, 0.2f, 400), g.Made(new Material { name = "Water" }));
        g.basementWater.transform.localPosition = new Vector3(0, -2, 0);
        var skyline = new GameObject("Skyline");
        skyline.transform.SetParent(map.transform, false);
        g.ships = new GameObject("Ships1");
        g.ships.transform.SetParent(skyline.transform, false);
        g.cargoShip = new GameObject("Cargo Ship").transform;
        g.cargoShip.SetParent(g.ships.transform, false);
        g.cargoShip.localPosition = new Vector3(90, 0, 120);

        // One global volume; the session's fog is the fog of its profile.
        var v = g.Root("Sky and Fog");
        g.volume = v.AddComponent<Volume>();
        var profile = g.Made(new VolumeProfile { name = "CitySky" });
        g.fog = g.Made(new Fog { name = "Fog" });
        profile.components.Add(g.fog);
        profile.components.Add(g.Made(new Exposure { name = "Exposure" }));
        profile.components.Add(g.Made(new VisualEnvironment { name = "VisualEnvironment" }));
        profile.components.Add(g.Made(new Tonemapping { name = "Tonemapping" }));
        profile.components.Add(g.Made(new ColorAdjustments { name = "ColorAdjustments" }));
        g.volume.sharedProfile = profile;
        SessionData.Instance.volFog = g.fog;
        return g;
    }

    GameObject Root(string name) => Made(new GameObject(name));
    T Made<T>(T o) where T : Object { made.Add(o); return o; }

    static MeshRenderer Part(Transform parent, string name, Vector3 size, Material material)
    {
        var o = new GameObject(name);
        o.transform.SetParent(parent, false);
        var r = o.AddComponent<MeshRenderer>();
        r.size = size; r.sharedMaterial = material;
        return r;
    }

    /// <summary>
    /// The building's inside, made once: on every floor a hallway room holding the floor's nine
    /// inside spots (the building's 3x3 tiles), and a lift serving every floor.
    /// </summary>
    public void Interior(NewBuilding building)
    {
        if (building.stairwells.Count > 0) return;
        var lift = new NewBuilding.Stairwell();
        foreach (var kv in building.floors)
        {
            var f = kv.Value;
            lift.elevatorFloors.Add(kv.Key, f);
            var room = new GameObject(f.floorName + " Hallway").AddComponent<NewRoom>();
            room.transform.SetParent(f.transform, false);
            room.floor = f; room.building = building; room.gameLocation = f.addresses[0];
            room.roomID = building.buildingID * 100 + kv.Key;
            var c = building.globalTileCoords;
            for (int i = 0; i < 9; i++)
            {
                var at = new Vector3Int(c.x - 1 + i % 3, c.y - 1 + i / 3, kv.Key);
                var node = new NewNode { building = building, gameLocation = room.gameLocation, room = room };
                f.nodeMap.Add(at, node);
                room.nodes.Add(node);
            }
        }
        building.stairwells.Add(0, lift);
    }

    /// <summary>The player in the hallway of that floor of the building, at that height.</summary>
    public NewRoom Enter(NewBuilding building, int floor, float height)
    {
        Interior(building);
        var room = building.floors[floor].GetComponentInChildren<NewRoom>(true);
        player.currentBuilding = building;
        player.currentRoom = room;
        var at = building.transform.position;
        player.transform.position = new Vector3(at.x, height, at.z);
        return room;
    }

    /// <summary>An Echelon laser screen in the hallway of that floor, with the interactable it is set up with.</summary>
    public EchelonsLaserScreenController LaserScreen(NewBuilding building, int floor)
    {
        Interior(building);
        var room = building.floors[floor].GetComponentInChildren<NewRoom>(true);
        var o = new GameObject("EchelonsLaserScreen");
        o.transform.SetParent(room.transform, false);
        o.AddComponent<InteractableController>().interactable = new Interactable { node = room.nodes[0] };
        return o.AddComponent<EchelonsLaserScreenController>();
    }

    /// <summary>Takes it all away (the city's own parts go with CityWorld.Destroy).</summary>
    public void Destroy()
    {
        foreach (var o in made) Object.DestroyImmediate(o);
        Player.Instance = null;
        if (SessionData.Instance != null) SessionData.Instance.volFog = null;
    }
}
