/*
 * Keeps per-city tile locks and applies them while a city is generated. Locks load lazily from a
 * pipe-separated text file into a cache that is never reread, and every lock or unlock rewrites
 * the whole file. A build run calls Begin, then Force where each tile's preset is picked, then
 * Look once each building exists, and finally Report. Force, Look and Report share the counters
 * and the set of visited tiles, so Begin must run before each build for the report to cover only
 * that build.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace SoDCityDensity
{
    // Lock building tiles. Pressing the lock button on a tile keeps its building from then on.
    //
    // What is saved is the preset name, the seed, and the colour scheme and exterior wall
    // material names. When the city is built again, the locked preset is put in place of the
    // tile's own pick, and once the building is up the saved seed and materials are set back.
    internal static class Locks
    {
        /// <summary>
        /// Every field defaults to an empty string, so the lookups can test Length without null
        /// checks, and an empty name never matches an object.
        /// </summary>
        internal sealed class Entry
        {
            public string Type = "";
            public string Seed = "";
            public string Colours = "";
            public string Wall = "";
        }

        /// <summary>
        /// Maps each city name to its locked tiles, keyed by city coordinates. It stays null until
        /// All first loads it.
        /// </summary>
        private static Dictionary<string, Dictionary<(int, int), Entry>> all;
        /// <summary>
        /// Set when the file could not be read into all, so Save leaves the file as it is.
        /// </summary>
        private static bool unread;
        /// <summary>
        /// Cache of found Unity objects, keyed by type name plus object name.
        /// </summary>
        private static readonly Dictionary<string, UnityEngine.Object> byName = new Dictionary<string, UnityEngine.Object>();

        private static int forced, looked, skipped;
        /// <summary>
        /// Coordinates of locked tiles that Force reached during the current build. Report uses it
        /// to find locks that were never reached.
        /// </summary>
        private static readonly HashSet<(int, int)> seen = new HashSet<(int, int)>();

        // ---------------- storage ----------------

        private static string FilePath
        {
            get { return Path.Combine(BepInEx.Paths.ConfigPath, "alnotra.sod.citydensity.locks.txt"); }
        }

        private static Dictionary<string, Dictionary<(int, int), Entry>> All()
        {
            // The file is read only once per session. After that, the in-memory dictionary is the
            // only source, and Save does not write over a file that could not be read.
            if (all != null) return all;
            all = new Dictionary<string, Dictionary<(int, int), Entry>>();
            unread = false;
            try
            {
                if (File.Exists(FilePath))
                {
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        string[] p = line.Split('|');
                        // Each line is city|x|y|type|seed|colours|wall. Shorter lines are dropped
                        // and any fields past the seventh are ignored.
                        if (p.Length < 7) continue;
                        if (!int.TryParse(p[1], out int x) || !int.TryParse(p[2], out int y)) continue;
                        if (!all.TryGetValue(p[0], out Dictionary<(int, int), Entry> city))
                            all[p[0]] = city = new Dictionary<(int, int), Entry>();
                        // If a city and tile repeat in the file, the later line wins.
                        city[(x, y)] = new Entry { Type = p[3], Seed = p[4], Colours = p[5], Wall = p[6] };
                    }
                }
            }
            catch (Exception e) { unread = true; Plugin.Find("tile locks could not be read: " + e.Message); }
            return all;
        }

        private static void Save()
        {
            try
            {
                var lines = new List<string>();
                foreach (KeyValuePair<string, Dictionary<(int, int), Entry>> c in All())
                    foreach (KeyValuePair<(int, int), Entry> t in c.Value)
                        lines.Add(c.Key.Replace("|", "/") + "|" + t.Key.Item1 + "|" + t.Key.Item2 + "|" +
                                  t.Value.Type + "|" + t.Value.Seed + "|" + t.Value.Colours + "|" + t.Value.Wall);
                if (unread)
                {
                    Plugin.Find("tile locks could not be saved: the file could not be read");
                    return;
                }
                File.WriteAllLines(FilePath, lines);
            }
            catch (Exception e) { Plugin.Find("tile locks could not be saved: " + e.Message); }
        }

        private static Dictionary<(int, int), Entry> City()
        {
            string c = Interiors.City();
            // Returns null when the city has no name yet or has no locks. Callers treat null as
            // nothing locked.
            return c.Length > 0 && All().TryGetValue(c, out Dictionary<(int, int), Entry> tiles) ? tiles : null;
        }

        internal static bool IsLocked(CityTile t)
        {
            if (t == null) return false;
            Dictionary<(int, int), Entry> tiles = City();
            return tiles != null && tiles.ContainsKey((t.cityCoord.x, t.cityCoord.y));
        }

        // The lock button. Pressing it again removes the lock.
        internal static void Toggle(CityTile t)
        {
            string city = Interiors.City();
            if (city.Length == 0)
            {
                Plugin.Find("Lock tile: the city has no name yet");
                return;
            }
            (int, int) key = (t.cityCoord.x, t.cityCoord.y);
            // All() is called first so that the all field is set before a new city entry is
            // written into it.
            if (!All().TryGetValue(city, out Dictionary<(int, int), Entry> tiles))
                all[city] = tiles = new Dictionary<(int, int), Entry>();

            // The removal comes before the building check, so a locked tile can be unlocked even
            // when it has no building.
            if (tiles.Remove(key))
            {
                Save();
                Plugin.Find("Lock tile: " + city + " " + key.Item1 + "," + key.Item2 + " unlocked");
                return;
            }
            NewBuilding b = t.building;
            if (b == null || b.WasCollected || b.preset == null)
            {
                Plugin.Find("Lock tile: no building on this tile");
                return;
            }
            tiles[key] = new Entry
            {
                Type = b.preset.name,
                Seed = b.seed ?? "",
                Colours = b.colourScheme != null ? b.colourScheme.name : "",
                Wall = b.extWallMaterial != null ? b.extWallMaterial.name : ""
            };
            Save();
            Plugin.Find("Lock tile: " + city + " " + key.Item1 + "," + key.Item2 +
                        " locked as " + b.preset.name + " (seed " + b.seed + ")");
        }

        // ---------------- lookups ----------------

        private static T Find<T>(string name) where T : UnityEngine.Object
        {
            if (name.Length == 0) return null;
            string key = typeof(T).Name + "|" + name;
            // A cached object that has since been collected is ignored and looked up again.
            if (byName.TryGetValue(key, out UnityEngine.Object o) && o != null && !o.WasCollected)
                return o.TryCast<T>();
            // Scans every loaded object of the type and caches the first one whose name matches.
            // If nothing matches, nothing is cached, so the next call scans again.
            foreach (UnityEngine.Object x in Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<T>()))
                if (x != null && x.name == name) { byName[key] = x; return x.TryCast<T>(); }
            return null;
        }

        internal static void Begin()
        {
            // Clears the counts and visited tiles left over from the previous build.
            skipped = looked = forced = 0;
            seen.Clear();
        }

        // Swap the preset being placed for the locked one. Called where a tile's building is
        // picked. Only claims the tile when the type really is the one saved.
        internal static bool Force(CityTile tile, ref BuildingPreset preset)
        {
            Dictionary<(int, int), Entry> tiles = City();
            if (tiles == null || !tiles.TryGetValue((tile.cityCoord.x, tile.cityCoord.y), out Entry e))
                return false;

            // The tile is marked as reached before any skip, so Report will not log it a second
            // time as unplaced.
            seen.Add((tile.cityCoord.x, tile.cityCoord.y));

            // If the pick already has the saved type, the tile counts as forced and no lookup is
            // done.
            if (preset != null && preset.name == e.Type) { forced++; return true; }
            BuildingPreset forcedPreset = Find<BuildingPreset>(e.Type);
            // The loaded check runs before the boundary check. A missing type is therefore
            // reported even on an edge tile.
            if (forcedPreset == null)
            {
                skipped++;
                Plugin.Find("Lock tile skipped at " + tile.cityCoord.x + "," + tile.cityCoord.y +
                            ": building type " + e.Type + " is not loaded");
                return false;
            }
            // A pick that came out as a boundary or boundary corner stops the lock here.
            if (preset != null && (preset.boundary || preset.boundaryCorner))
            {
                skipped++;
                Plugin.Find("Lock tile skipped at " + tile.cityCoord.x + "," + tile.cityCoord.y +
                            ": that tile is on the city edge this time");
                return false;
            }
            preset = forcedPreset;
            forced++;
            return true;
        }

        // After the building is up: drop back the seed and the materials that were saved.
        internal static void Look(CityTile tile)
        {
            Dictionary<(int, int), Entry> tiles = City();
            if (tiles == null || !tiles.TryGetValue((tile.cityCoord.x, tile.cityCoord.y), out Entry e))
                return;
            NewBuilding b = tile.building;
            // This runs only when the finished building has the locked type, so tiles that Force
            // skipped keep their generated look.
            if (b == null || b.WasCollected || b.preset == null || b.preset.name != e.Type) return;
            try
            {
                // An empty saved seed keeps the new seed. A colour scheme or wall material that is
                // empty or not found also keeps the generated value.
                if (e.Seed.Length > 0) b.seed = e.Seed;
                ColourSchemePreset cs = Find<ColourSchemePreset>(e.Colours);
                if (cs != null) b.colourScheme = cs;
                MaterialGroupPreset w = Find<MaterialGroupPreset>(e.Wall);
                if (w != null) b.extWallMaterial = w;
                looked++;
            }
            catch (Exception ex)
            {
                // A failure is logged only for this tile and does not stop the build. The look
                // count is not raised for it.
                Plugin.Find("Lock tile look at " + tile.cityCoord.x + "," + tile.cityCoord.y + " failed: " + ex.Message);
            }
        }

        internal static void Report()
        {
            Dictionary<(int, int), Entry> tiles = City();
            // Cities with no locks add no result line.
            if (tiles == null || tiles.Count == 0) return;
            foreach (KeyValuePair<(int, int), Entry> t in tiles)
                if (!seen.Contains(t.Key))
                {
                    skipped++;
                    Plugin.Find("Lock tile skipped at " + t.Key.Item1 + "," + t.Key.Item2 +
                                ": no building was placed there this time (street, edge, or outside the city size)");
                }
            // The result counts as successful only when at least one tile was forced.
            Results.Add("Lock tile", forced > 0,
                forced.ToString() + " locked tiles kept their building, " + looked + " got their saved look, " +
                skipped + " skipped", false);
            // Clears the visited set but keeps the counts, which stay until the next Begin.
            seen.Clear();
        }
    }
}
