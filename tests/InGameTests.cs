// Jobs 23 to 28: a started game (or the City Editor) on the stand-in city, driven from the game's
// calls (the elevator panel's OnEnable, the out-of-world check, a laser screen's Setup, loading a
// save) and from engine frames for Watcher and BasementView.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using SoDCityDensity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace CustomBuildings
{
    /// <summary>The pier rescue of another plug-in, as that plug-in has it: found by name only.</summary>
    public class PierBuilder
    {
        public static int Rescues;
        [MethodImpl(MethodImplOptions.NoInlining)] public static void BackOnThePier() => Rescues++;
    }
}

namespace Tests
{
    using CustomBuildings;

    public class InGameTests : IDisposable
    {
        readonly CityWorld w;
        readonly GameInside inside;
        readonly SessionData session;
        readonly int logFrom;

        public InGameTests()
        {
            Loaded.Ensure();
            w = CityWorld.Build(5, 5);
            inside = GameInside.Lay(w);
            session = SessionData.Instance;
            logFrom = Loaded.Log().Length;
        }

        /// <summary>Back to the menu first, so the polls drop what they hold of this game, then away with it.</summary>
        public void Dispose()
        {
            session.startedGame = session.isCityEdit = session.isFloorEdit = false;
            Engine.RunFor(2.1f);
            inside.Destroy();
            w.Destroy();
        }

        string Log() => Loaded.Log()[logFrom..];

        /// <summary>A building of Apartments with this many basement floors (floors -basements..2).</summary>
        NewBuilding Deep(int basements, int x = 1)
        {
            var p = w.Preset("Apartments");
            p.basementLayouts[0].floorsWithThisSetting = basements;
            return w.Place(w.Tile(x, 1), p);
        }

        static string[] Names(Transform t, bool activeOnly = false) =>
            Enumerable.Range(0, t.childCount).Select(t.GetChild).Where(c => !activeOnly || c.gameObject.activeSelf).Select(c => c.name).ToArray();

        // ---------------- 23. Elevator basement buttons ----------------

        [Fact]
        public void ElevatorPanelGetsButtonsBelowB2ThatPressTheirOwnFloor()
        {
            inside.Enter(Deep(5), -5, -30f);
            inside.elevator.OnEnable();
            var strip = inside.elevator.transform.Find("Buttons");
            Assert.Equal(new[] { "CD_B5", "CD_B4", "CD_B3", "B2", "B1", "G", "1", "2", "3" }, Names(strip));
            var b4 = strip.Find("CD_B4");
            Assert.Equal("B4", b4.GetComponentInChildren<TextMeshProUGUI>(true).text);
            Assert.False(b4.GetComponent<MenuAutoTextController>().enabled);
            b4.GetComponent<Button>().onClick.Invoke();
            Assert.Equal(-4, inside.elevator.pressedFloor);
            strip.Find("CD_B3").GetComponent<Button>().onClick.Invoke();
            Assert.Equal(-3, inside.elevator.pressedFloor);
            Assert.Contains("elevator panel: 3 basement buttons below B2 (3 new), floors -5,-4,-3", Log());
        }

        [Fact]
        public void ElevatorButtonsFollowTheBuildingAndTheSetting()
        {
            var strip = inside.elevator.transform.Find("Buttons");
            string[] Shown() => Names(strip, true).Where(n => n.StartsWith("CD_B")).OrderBy(n => n).ToArray();
            var deep4 = Deep(4, 1);
            var deep5 = Deep(5, 2);
            var shallow = Deep(2, 3);
            // Off: nothing is added.
            inside.Enter(deep5, -1, 0f);
            using (new Settings().Set(Plugin.ElevatorBasementButtons, false)) inside.elevator.OnEnable();
            Assert.DoesNotContain(Names(strip), n => n.StartsWith("CD_B"));
            // A building no deeper than B2 needs none.
            inside.Enter(shallow, 0, 0f);
            inside.elevator.OnEnable();
            Assert.DoesNotContain(Names(strip), n => n.StartsWith("CD_B"));
            // Opened again, the same buttons are shown, not copied again; a deeper building adds one.
            inside.Enter(deep4, 0, 0f);
            inside.elevator.OnEnable();
            inside.elevator.OnEnable();
            Assert.Equal(new[] { "CD_B3", "CD_B4" }, Shown());
            inside.Enter(deep5, 0, 0f);
            inside.elevator.OnEnable();
            Assert.Equal(new[] { "CD_B3", "CD_B4", "CD_B5" }, Shown());
            Assert.Equal(3, Names(strip).Count(n => n.StartsWith("CD_B")));
            Assert.Contains("3 basement buttons below B2 (1 new)", Log());
            // Back in a shallower building, or none, the buttons it does not reach are hidden.
            inside.Enter(deep4, 0, 0f);
            inside.elevator.OnEnable();
            Assert.Equal(new[] { "CD_B3", "CD_B4" }, Shown());
            inside.player.currentBuilding = null;
            inside.elevator.OnEnable();
            Assert.Empty(Shown());
            // Without a B2 button there is nothing to copy.
            inside.player.currentBuilding = deep5;
            var b2 = inside.elevator.buttons[0];
            inside.elevator.buttons.RemoveAt(0);
            inside.elevator.OnEnable();
            inside.elevator.buttons.Insert(0, b2);
            Assert.Empty(Shown());
        }

        // ---------------- 24. Deep basements rescue ----------------

        [Fact]
        public void DeepBasementRoomKeepsThePlayerAndSkipsThePierRescue()
        {
            w.constructor.LoadSaveGame();
            var deep = Deep(5);
            PierBuilder.Rescues = 0;
            inside.Enter(deep, -4, -80f);
            Assert.False(inside.walker.PlayerOutOfWorldCheck());
            PierBuilder.BackOnThePier();
            Assert.Equal(0, PierBuilder.Rescues);
            inside.Enter(deep, 1, -80f);
            Assert.True(inside.walker.PlayerOutOfWorldCheck());
            PierBuilder.BackOnThePier();
            Assert.Equal(1, PierBuilder.Rescues);
            Assert.Contains("pier rescue of the custom buildings mod found", Loaded.Log());
        }

        /// <summary>
        /// The out-of-world check waits only in a basement room between the game's -50 and
        /// DeepBasementLimit (-250 in these tests); the pier rescue waits in any basement room.
        /// </summary>
        [Theory]
        [InlineData(-80f, 0, true, true, true)]
        [InlineData(-80f, null, true, true, true)]
        [InlineData(-260f, -4, true, true, false)]
        [InlineData(-30f, -1, true, false, false)]
        [InlineData(-80f, -4, false, true, true)]
        public void RescuesWaitOnlyInBasementRooms(float height, int? floor, bool deepBasements, bool outOfWorld, bool pierRescue)
        {
            w.constructor.LoadSaveGame();
            var deep = Deep(5);
            inside.Enter(deep, floor ?? 0, height);
            if (floor == null) inside.player.currentRoom = null;
            PierBuilder.Rescues = 0;
            using (new Settings().Set(Plugin.DeepBasements, deepBasements))
            {
                Assert.Equal(outOfWorld, inside.walker.PlayerOutOfWorldCheck());
                PierBuilder.BackOnThePier();
            }
            Assert.Equal(pierRescue ? 1 : 0, PierBuilder.Rescues);
        }

        // ---------------- 25. Hide the sea in basements ----------------

        [Fact]
        public void SeaIsNotDrawnWhileThePlayerIsInABasementBelowIt()
        {
            var deep = Deep(4);
            var dock = new GameObject("Dock");
            dock.transform.SetParent(deep.transform, false);
            var part = dock.AddComponent<MeshRenderer>();
            part.size = new Vector3(60, 2, 60);
            session.startedGame = true;
            inside.Enter(deep, -3, -15f);
            Engine.RunFor(0.6f);
            Assert.False(inside.sea.enabled);
            Assert.False(inside.seaFar.enabled);
            // Parts of a building and the basement water stay.
            Assert.True(part.enabled);
            Assert.True(inside.basementWater.enabled);
            inside.Enter(deep, 1, 8f);
            Engine.RunFor(0.6f);
            Assert.True(inside.sea.enabled);
            Assert.True(inside.seaFar.enabled);
            Assert.Contains("sea not drawn (2 parts) while in 'B3 Hallway' floor -3", Log());
            Assert.Contains("sea drawn again", Log());
        }

        [Fact]
        public void SeaStaysDrawnAboveItsSurfaceOutsideAGameAndWithTheSettingOff()
        {
            var deep = Deep(4);
            // A basement room whose floor is above the sea's top.
            session.startedGame = true;
            inside.Enter(deep, -1, 4f);
            Engine.RunFor(0.6f);
            Assert.True(inside.sea.enabled);
            // No game started.
            session.startedGame = false;
            inside.Enter(deep, -3, -15f);
            Engine.RunFor(0.6f);
            Assert.True(inside.sea.enabled);
            // Hidden, then the setting goes off.
            session.startedGame = true;
            Engine.RunFor(0.6f);
            Assert.False(inside.sea.enabled);
            using (new Settings().Set(Plugin.HideSeaInBasements, false)) Engine.RunFor(0.6f);
            Assert.True(inside.sea.enabled);
        }

        // ---------------- 26. Laser screens ----------------

        [Fact]
        public void LaserScreenOnAnOrdinaryTowerTopIsRemoved()
        {
            var tower = w.Place(w.Tile(1, 1), w.Preset("Tower"));
            // Floor 14 is past the tower's Echelon start (12) but was built as an ordinary floor.
            tower.floors[14].isEchelons = false;
            var screen = inside.LaserScreen(tower, 14);
            screen.Setup(screen.GetComponent<InteractableController>());
            Engine.RunFrame();
            Assert.True(screen == null);
        }

        [Theory]
        [InlineData("Tower", 15, false, false)]
        [InlineData("Tower", 5, false, false)]
        [InlineData("Tower", 14, true, false)]
        [InlineData("Apartments", 2, false, false)]
        [InlineData("Tower", 14, false, true)]
        public void LaserScreenStaysOnEchelonFloorsBelowTheStartInFloorEditAndUnplaced(string preset, int floor, bool floorEdit, bool unplaced)
        {
            var b = w.Place(w.Tile(1, 1), w.Preset(preset));
            if (b.floors.ContainsKey(14)) b.floors[14].isEchelons = false;
            session.isFloorEdit = floorEdit;
            var screen = inside.LaserScreen(b, floor);
            var ctl = screen.GetComponent<InteractableController>();
            if (unplaced) ctl.interactable = null;
            screen.Setup(ctl);
            Engine.RunFrame();
            Assert.True(screen != null);
            Assert.Same(ctl, screen.controller);
        }

        // ---------------- 27. Skyline ship ----------------

        [Fact]
        public void CargoShipIsMovedOutPastTheCityCorners()
        {
            // 5x5 tiles: corners 150 m from the centre, the ship 150 m out at (90, 120).
            session.startedGame = true;
            Engine.RunFor(2.1f);
            var p = inside.cargoShip.localPosition;
            Assert.Equal(175.3f, new Vector2(p.x, p.z).magnitude, 1);
            Assert.Equal(0.75f, p.x / p.z, 3);
            Assert.True(inside.ships.activeSelf);
            Assert.Contains("[SHIP] city 5x5, corners 150 m, ship circle 150 m: moved out to 175 m", Log());
        }

        [Theory]
        [InlineData(5, 300f, 300f, true, "left alone")]
        [InlineData(18, 90f, 120f, false, "hidden (wider than 17 tiles)")]
        public void CargoShipFarEnoughIsLeftAndAWideCityHidesTheShips(int side, float x, float z, bool shown, string what)
        {
            w.data.citySize = new Vector2(side + 2, side + 2);
            inside.cargoShip.localPosition = new Vector3(x, 0, z);
            session.startedGame = true;
            Engine.RunFor(2.1f);
            Assert.Equal(new Vector3(x, 0, z), inside.cargoShip.localPosition);
            Assert.Equal(shown, inside.ships.activeSelf);
            Assert.Contains($"[SHIP] city {side}x{side}", Log());
            Assert.Contains(what, Log());
        }

        // ---------------- 28. Diagnostics ----------------

        [Fact]
        public void DiagnosticChecksWriteTheirLinesToTheFindsLog()
        {
            // The haze dumps are once a run; this test wants its own.
            var probe = typeof(Plugin).Assembly.GetType("SoDCityDensity.HazeProbe");
            foreach (var f in new[] { "editorDone", "playDone" })
                probe.GetField(f, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, false);
            // Two buildings with their insides; one has lost floor 1 and the rooms of floor 0.
            var gap = w.Place(w.Tile(1, 1), w.Preset("Apartments"));
            inside.Interior(gap);
            gap.floors.Remove(1);
            foreach (var n in gap.floors[0].nodeMap.Values) n.room = null;
            inside.Interior(w.Place(w.Tile(2, 1), w.Preset("Diner")));

            // The new city menu with the option panel: a switch label that does not show.
            var panel = new GameObject("CityOptionsLeftPanel", typeof(RectTransform));
            TextMeshProUGUI Label(string row)
            {
                var r = new GameObject(row, typeof(RectTransform));
                r.transform.SetParent(panel.transform, false);
                var pick = new GameObject("Pick0", typeof(RectTransform));
                pick.transform.SetParent(r.transform, false);
                var t = new GameObject("Text", typeof(RectTransform));
                t.transform.SetParent(pick.transform, false);
                return t.AddComponent<TextMeshProUGUI>();
            }
            Label("LandmarksDropdown").text = "Game";
            var hidden = Label("AlleysToggle");
            hidden.text = "On";
            hidden.color = new Color(1, 1, 1, 0);
            Engine.RunFor(1.1f);
            UnityEngine.Object.DestroyImmediate(panel);
            Assert.Equal(1f, hidden.color.a);
            Assert.Contains("[TEXTCHECK] switch texts set like Landmarks on 1 buttons: colour alpha", Log());

            // A started game: the map audit and the play haze dump.
            session.startedGame = true;
            Engine.RunFor(18f);
            var log = Log();
            Assert.Contains("[MAPFLOORS] 1 of 2 buildings have floors or rooms missing on the map", log);
            Assert.Contains("[MAPFLOORS] Apartments 'Apartments' on tile 1,1: floor 1 missing; floor 0 (Floor 0): 9 spots with no room, 0 in empty rooms of 9, 1 addresses", log);
            Assert.Contains("[HAZE] play | RenderSettings fog", log);
            Assert.Contains("[HAZE] play | camera 'Main Camera' on True", log);
            Assert.Contains("[HAZE] play | volume 'Sky and Fog' on True, global True, weight 1", log);
            Assert.Contains("[HAZE] play |    'CitySky' Fog active True: enabled (False)", log);
            Assert.Contains("[HAZE] play | session fog object Fog", log);

            // The City Editor: the editor dump and the brightness test, which puts everything back.
            session.startedGame = false;
            session.isCityEdit = true;
            Engine.RunFor(24f);
            log = Log();
            Assert.Contains("[HAZE] editor | volume 'Sky and Fog'", log);
            Assert.Contains("[HAZE] TEST baseline: brightness", log);
            foreach (var step in new[] { "volume 'Sky and Fog' weight 0", "'CitySky' fog volumetric off", "'CitySky' fog albedo grey (play value)", "'CitySky' Tonemapping off", "'CitySky' ColorAdjustments off" })
                Assert.Contains("[HAZE] TEST " + step + ": brightness", log);
            Assert.Contains("[HAZE] TEST done, everything put back", log);
            Assert.Equal(1f, inside.volume.weight);
            Assert.False(inside.fog.albedo.overrideState);
            Assert.All(inside.volume.sharedProfile.components, c => Assert.True(c.active));
        }

        [Fact]
        public void BrightnessTestLeftMidwayPutsTheStepBack()
        {
            session.isCityEdit = true;
            for (int i = 0; i < 300 && inside.volume.weight > 0f; i++) Engine.RunFrame(0.1f);
            Assert.Equal(0f, inside.volume.weight);
            session.isCityEdit = false;
            Engine.RunFor(0.7f);
            Assert.Equal(1f, inside.volume.weight);
        }
    }
}
