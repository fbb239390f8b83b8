/*
 * Keeps per-city, per-tile building overrides (a design style name and a re-roll number), loaded
 * lazily from a pipe-separated text file and rewritten whole on every change. Three Harmony
 * patches consult them through For(). The style prefix swaps in the named preset when the address
 * type allows it. The address and room prefixes add an offset to the id that the game reads, and
 * their finalizers take it off again after the game's call. A change of city name drops the cached
 * table and the log counters, so the next lookup rereads the file; Track and OnCitySaved carry
 * entries across a rename on saving.
 */
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
// Building interiors. The player can give one building its own design style and/or
// a re-roll number. The choices are kept per city and tile in a text file in the
// config folder; buildings set to Auto with no re-roll are left to the game.

namespace SoDCityDensity
{
    internal static class Interiors
    {
        // city -> tile -> settings
        private static Dictionary<string, Dictionary<(int, int), Entry>> all;
        /// <summary>
        /// City name seen by the last For() call; a different name there resets the cache and the
        /// counters below.
        /// </summary>
        private static string lastCity = "";
        /// <summary>
        /// Count the style swaps, the kept game styles and the id shifts since the city last
        /// changed; they only thin out log lines.
        /// </summary>
        private static int applied, kept, shifted;
        /// <summary>
        /// Set when the file could not be read into the cache, so Save leaves the file as it is.
        /// </summary>
        private static bool unread;

        /// <summary>
        /// An entry with Style "Auto" and Salt 0 changes nothing, and Save leaves it out of the
        /// file.
        /// </summary>
        internal sealed class Entry
        {
            public string Style = "Auto";
            public int Salt;
        }

        private static string FilePath =>
            System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "alnotra.sod.citydensity.buildings.txt");

        /// <summary>
        /// Gives the trimmed city name with each '|' as '/', as the file stores it, or "" when
        /// there is no CityData instance, the name is blank, or reading it throws; Get answers
        /// null for "".
        /// </summary>
        internal static string City()
        {
            try
            {
                var n = CityData.Instance?.cityName;
                return string.IsNullOrWhiteSpace(n) ? "" : n.Trim().Replace("|", "/");
            }
            catch { return ""; }
        }

        // The city name the entries were made under, until the first save renames it.
        private static string sessionCity = "";

        /// <summary>
        /// Reads the file once per cache. Each line is city|x|y|style|salt: blank and '#' lines,
        /// lines with fewer than five fields and lines with non-integer coordinates are skipped. An
        /// unreadable salt becomes 0, an empty style becomes Auto, and a repeated city and tile
        /// keeps the last line. Example: "Town|3|4||2" gives Town (3,4) Auto with salt 2.
        /// </summary>
        private static Dictionary<string, Dictionary<(int, int), Entry>> All()
        {
            if (all != null) return all;
            // The table is assigned before reading, so a read error keeps the lines parsed so far
            // and does not retry until the cache is dropped; Save then does not write.
            all = new Dictionary<string, Dictionary<(int, int), Entry>>(
                System.StringComparer.OrdinalIgnoreCase);
            unread = false;
            try
            {
                string path = FilePath;
                if (System.IO.File.Exists(path))
                    foreach (var raw in System.IO.File.ReadAllLines(path))
                    {
                        var line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        var p = line.Split('|');
                        if (p.Length < 5 || !int.TryParse(p[1], out int x) ||
                            !int.TryParse(p[2], out int y)) continue;
                        int.TryParse(p[4], out int salt);
                        if (!all.TryGetValue(p[0], out var city))
                            all[p[0]] = city = new Dictionary<(int, int), Entry>();
                        city[(x, y)] = new Entry
                        {
                            Style = p[3].Length > 0 ? p[3] : "Auto",
                            Salt = salt
                        };
                    }
            }
            catch (System.Exception e)
            {
                unread = true;
                Plugin.Find("Building interiors file could not be read: " +
                            e.GetType().Name + " " + e.Message);
            }
            return all;
        }

        private static void Save()
        {
            try
            {
                var lines = new List<string>
                {
                    "# City Density: per-building interiors. " +
                    "city|tile x|tile y|style or Auto|re-roll number"
                };
                // Writes only entries that change something. A '|' in a city name becomes '/' so
                // the line still splits into five fields.
                foreach (var city in All())
                    foreach (var b in city.Value)
                        if (b.Value.Style != "Auto" || b.Value.Salt != 0)
                            lines.Add(city.Key.Replace("|", "/") + "|" + b.Key.Item1 + "|" +
                                      b.Key.Item2 + "|" + b.Value.Style + "|" + b.Value.Salt);
                // Replaces the whole file each time, but never one whose entries were not read.
                if (unread)
                {
                    Plugin.Find("Building interiors file could not be written: it could not be read");
                    return;
                }
                System.IO.File.WriteAllLines(FilePath, lines);
            }
            catch (System.Exception e)
            {
                Plugin.Find("Building interiors file could not be written: " +
                            e.GetType().Name + " " + e.Message);
            }
        }

        /// <summary>
        /// Only looks up and never creates; an empty city always gives null.
        /// </summary>
        internal static Entry Get(string city, int x, int y)
        {
            if (city.Length == 0) return null;
            return All().TryGetValue(city, out var c) && c.TryGetValue((x, y), out var e) ? e : null;
        }

        // The entry for a tile of the current city, made if it is not there yet.
        internal static Entry Edit(int x, int y)
        {
            string city = City();
            // Indexing 'all' directly is valid here because All() has just made sure it is set.
            if (!All().TryGetValue(city, out var c)) all[city] = c = new Dictionary<(int, int), Entry>();
            if (!c.TryGetValue((x, y), out var e)) c[(x, y)] = e = new Entry();
            return e;
        }

        /// <summary>
        /// Called after an entry from Edit has been changed; it saves every city, not just the
        /// edited one.
        /// </summary>
        internal static void Changed() => Save();

        // Remembers the first city name seen in this session.
        internal static void Track(string city)
        {
            // Only the first non-empty name sticks; later calls change nothing until OnCitySaved
            // moves it on.
            if (sessionCity.Length == 0) sessionCity = city;
        }

        // A city renamed on saving takes its entries along.
        internal static void OnCitySaved()
        {
            try
            {
                string after = City();
                // Nothing happens when either name is missing or the name is unchanged ignoring
                // case.
                if (sessionCity.Length == 0 || after.Length == 0 ||
                    string.Equals(after, sessionCity,
                                  System.StringComparison.OrdinalIgnoreCase)) return;
                if (All().TryGetValue(sessionCity, out var c))
                {
                    all.Remove(sessionCity);
                    // Any entries already stored under the new name are replaced by the moved
                    // ones.
                    all[after] = c;
                    Save();
                    Plugin.Find($"Building interiors: {c.Count} entries moved from " +
                                $"'{sessionCity}' to '{after}'");
                }
                // Updated even when there were no entries to move, so a later rename starts from
                // the latest name.
                sessionCity = after;
            }
            catch { }
        }

        private static Entry For(NewBuilding b)
        {
            // Gives null when the building is missing, the setting is off, or the building has no
            // city tile.
            if (b == null || !Plugin.EditorBuildingLook.Value) return null;
            var ct = b.cityTile;
            if (ct == null) return null;
            string city = City();
            if (city != lastCity)
            {
                lastCity = city;
                applied = kept = shifted = 0;
                all = null;
            }
            return Get(city, ct.cityCoord.x, ct.cityCoord.y);
        }

        private static DesignStylePreset Style(string name)
        {
            try
            {
                // Exact name match over every design style. It gives null when none matches or the
                // toolbox throws, and the game's choice then stands.
                foreach (var s in Toolbox.Instance.allDesignStyles)
                    if (s != null && s.name == name) return s;
            }
            catch { }
            return null;
        }

        // A style only makes sense where its plan fits the address: flats rooms in
        // a flats address, office rooms in an office one. Anything else would sit
        // empty, so the game keeps its own choice.
        private static bool Fits(DesignStylePreset s, NewAddress ad)
        {
            try
            {
                var list = s.compatibleAddressTypes;
                // A style with no address list, or an address without a preset, counts as fitting.
                // Presets are compared by native pointer, that is by the underlying game object,
                // and an exception also counts as fitting.
                if (ad == null || ad.preset == null || list == null || list.Count == 0)
                    return true;
                foreach (var c in list)
                    if (c != null && c.Pointer == ad.preset.Pointer) return true;
                return false;
            }
            catch { return true; }
        }

        internal static void OnSetStyle(NewGameLocation loc, ref DesignStylePreset newStyle)
        {
            var e = For(loc.building);
            if (e == null || e.Style == "Auto") return;
            var style = Style(e.Style);
            if (style == null) return;
            if (Fits(style, loc.thisAsAddress))
            {
                // The ref parameter is replaced before the game's SetDesignStyle uses it.
                if (newStyle == null || newStyle.Pointer != style.Pointer) newStyle = style;
                // Logs the first swap and every 25th after it: applied 0 logs as "1 so far", and
                // applied 25 logs as "26 so far".
                if (applied++ % 25 == 0)
                    Plugin.Find($"Building interiors: '{loc.name}' in building {loc.building.buildingID} " +
                                $"given {style.name} ({applied} so far)");
            }
            else if (kept++ % 25 == 0)
                Plugin.Find($"Building interiors: '{loc.name}' keeps the game's style, " +
                            $"{style.name} does not allow that address type ({kept} so far)");
        }

        // A fresh roll for a building: shifting the id for the duration of the
        // game's call sends it down a different plan.
        internal static int Shift(NewBuilding b)
        {
            var e = For(b);
            // Returns 0 when there is no entry or no re-roll number; the prefixes treat 0 as
            // nothing to undo.
            if (e == null || e.Salt == 0) return 0;
            if (shifted++ % 50 == 0)
                Plugin.Find($"Building interiors: building {b.buildingID} re-roll {e.Salt} " +
                            $"({shifted} rolls shifted so far)");
            // The uint cast makes a negative product non-negative, and the modulo keeps it below
            // 800000, so the result lies in 100000..899999 and is never 0. Salt 1 gives 107919 and
            // salt 2 gives 115838.
            return 100000 + (int)((uint)(e.Salt * 7919) % 800000u);
        }
    }

    [HarmonyPatch(typeof(NewGameLocation), nameof(NewGameLocation.SetDesignStyle))]
    internal static class InteriorsSetStyle
    {
        /// <summary>
        /// Exceptions are logged here so none reach the game's method.
        /// </summary>
        private static void Prefix(NewGameLocation __instance, ref DesignStylePreset newStyle)
        {
            try
            {
                if (__instance != null) Interiors.OnSetStyle(__instance, ref newStyle);
            }
            catch (System.Exception e)
            {
                Plugin.Find("Building interiors style: " + e.GetType().Name + " " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(NewAddress), nameof(NewAddress.UpdateDesignStyle))]
    internal static class InteriorsAddressRoll
    {
        /// <summary>
        /// __state hands the added offset to the finalizer. Harmony runs the finalizer after the
        /// game's call even when that call throws, so the id is put back either way.
        /// </summary>
        private static void Prefix(NewAddress __instance, out int __state)
        {
            __state = 0;
            try
            {
                int shift = Interiors.Shift(__instance?.building);
                // __instance is non-null here: a null instance gives Shift(null), which returns 0.
                if (shift != 0) { __instance.id += shift; __state = shift; }
            }
            catch { }
        }

        private static void Finalizer(NewAddress __instance, int __state)
        {
            try { if (__state != 0) __instance.id -= __state; } catch { }
        }
    }

    [HarmonyPatch(typeof(NewRoom), nameof(NewRoom.UpdateColourSchemeAndMaterials))]
    internal static class InteriorsRoomRoll
    {
        /// <summary>
        /// Same shift as for addresses, applied to roomID around the game's colour and material
        /// update.
        /// </summary>
        private static void Prefix(NewRoom __instance, out int __state)
        {
            __state = 0;
            try
            {
                int shift = Interiors.Shift(__instance?.building);
                if (shift != 0) { __instance.roomID += shift; __state = shift; }
            }
            catch { }
        }

        private static void Finalizer(NewRoom __instance, int __state)
        {
            try { if (__state != 0) __instance.roomID -= __state; } catch { }
        }
    }
}
