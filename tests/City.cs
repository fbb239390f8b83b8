// Drives the stand-in game through a new city in the game's order, on a CityWorld.
using System;
using System.Linq;
using UnityEngine;

namespace Tests;

public static class City
{
    /// <summary>
    /// GenerateNewCity; load state 5 and the preset read that starts the pick; Setup for every tile
    /// (ring tiles get boundary pieces, the rest the picked or the next preset in turn); streets and
    /// interiors (what the caller's interiors step does); the path map; the people; FinalizePostSave;
    /// then a few seconds of frames for the Watcher's polls.
    /// </summary>
    public static CityWorld Generate(int width, int height, Func<CityWorld, CityTile, BuildingPreset> pick = null, string seed = "stand-in")
    {
        var w = CityWorld.Build(width, height, seed);
        Generate(w, pick);
        return w;
    }

    /// <summary>buildTime: seconds of frames after the last Setup, as the game spends building the rest.</summary>
    public static void Generate(CityWorld w, Func<CityWorld, CityTile, BuildingPreset> pick = null, Action<CityWorld> interiors = null, float buildTime = 0f)
    {
        pick ??= InTurn;
        var cc = w.constructor;
        cc.GenerateNewCity();
        cc.loadState = CityConstructor.LoadState.pickBuildings;
        Engine.RunFrame();
        w.assets.GetAllBuildingPresets();
        foreach (var tile in w.tiles.cityTiles.Values.ToList()) w.Place(tile, pick(w, tile));
        if (buildTime > 0) Engine.RunFor(buildTime);
        cc.loadState = CityConstructor.LoadState.generateInteriors;
        interiors?.Invoke(w);
        cc.loadState = CityConstructor.LoadState.generatePathfinding;
        PathFinder.Instance.CompilePathFindingMap();
        cc.loadState = CityConstructor.LoadState.generateCitizens;
        CitizenCreator.Instance.Populate();
        cc.loadState = CityConstructor.LoadState.finalizePostSave;
        cc.FinalizePostSave();
        cc.loadState = CityConstructor.LoadState.done;
        cc.generateNew = false;
        Engine.RunFor(3.5f);
    }

    /// <summary>Boundary pieces on the ring; the playable tiles take the other presets in turn.</summary>
    public static BuildingPreset InTurn(CityWorld w, CityTile t)
    {
        if (w.Edge(t))
        {
            bool corner = (t.cityCoord.x == 0 || t.cityCoord.x == w.data.citySize.x - 1) && (t.cityCoord.y == 0 || t.cityCoord.y == w.data.citySize.y - 1);
            return w.Preset(corner ? "BoundaryCorner" : "Boundary");
        }
        var inner = w.presets.Where(p => !p.boundary && !p.boundaryCorner).ToList();
        return inner[(t.cityCoord.x - 1 + (t.cityCoord.y - 1) * ((int)w.data.citySize.x - 2)) % inner.Count];
    }
}
