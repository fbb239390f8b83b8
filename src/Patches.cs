/*
 * Harmony postfixes on the main menu and city editor turn city info files into size and population
 * text on screen, and CityCost turns tile and population counts into memory, file, build-time and
 * lag estimates with a warning level. CityFiles finds info files by scanning the two Cities
 * folders once and caching each base name's newest file until Reset clears the cache; the dropdown
 * patches call Reset before looking up so a newly saved city is found. CitySizeLabel supplies the
 * shared pieces: the localized label, the regex that swaps the value after it, and the size and
 * population parsers. Each patch catches its own exceptions and logs only its first few outcomes.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace SoDCityDensity;

/// <summary>
/// After the editor selects a tile, that tile is passed on to BuildingLook.OnSelect.
/// </summary>
[HarmonyPatch(typeof(CityEditorBuildingEdit), nameof(CityEditorBuildingEdit.SelectBuilding))]
internal static class BuildingLookSelect
{
    private static void Postfix(CityTile newTile) => BuildingLook.OnSelect(newTile);
}

/// <summary>
/// Clearing the editor selection is passed on as a null tile.
/// </summary>
[HarmonyPatch(typeof(CityEditorBuildingEdit), nameof(CityEditorBuildingEdit.ResetSelection))]
internal static class BuildingLookReset
{
    private static void Postfix() => BuildingLook.OnSelect(null);
}

[HarmonyPatch(typeof(NewBuilding), nameof(NewBuilding.GenerateSaveData))]
internal static class BuildingLookSaved
{
    /// <summary>
    /// Runs after each building writes its save record; any exception is dropped so the save itself
    /// goes on.
    /// </summary>
    private static void Postfix(NewBuilding __instance, CitySaveData.BuildingCitySave __result)
    {
        try { BuildingLook.ReportSaved(__instance, __result); } catch { }
    }
}

/// <summary>
/// After the editor selects a tile, that tile is passed on to TileEdit.OnSelect.
/// </summary>
[HarmonyPatch(typeof(CityEditorBuildingEdit), nameof(CityEditorBuildingEdit.SelectBuilding))]
internal static class TileEditSelect
{
    private static void Postfix(CityTile newTile) => TileEdit.OnSelect(newTile);
}

/// <summary>
/// Clearing the editor selection is passed on as a null tile.
/// </summary>
[HarmonyPatch(typeof(CityEditorBuildingEdit), nameof(CityEditorBuildingEdit.ResetSelection))]
internal static class TileEditReset
{
    private static void Postfix() => TileEdit.OnSelect(null);
}

[HarmonyPatch(typeof(CityTile), nameof(CityTile.GenerateSaveData))]
internal static class TileEditSaved
{
    /// <summary>
    /// Runs after each tile writes its save record; any exception is dropped so the save itself
    /// goes on.
    /// </summary>
    private static void Postfix(CityTile __instance, CitySaveData.CityTileCitySave __result)
    {
        try { TileEdit.ReportSaved(__instance, __result); } catch { }
    }
}

internal static class CityCost
{
    /// <summary>
    /// Ordered from no warning to the worst; Of picks exactly one per estimate.
    /// </summary>
    internal enum Level { Fine, Stutter, Risk }

    /// <summary>
    /// One estimate: People is the full count, Base the part charged at full rate, MemGb and FileGb
    /// in gigabytes, BuildMin in minutes, LagSec in seconds, and Installed is physical memory in GB
    /// or 0 when unknown.
    /// </summary>
    internal readonly struct Result
    {
        internal readonly int People, Base, Tiles;
        internal readonly double MemGb, FileGb, BuildMin, LagSec, Installed;
        internal readonly Level Level;
        internal readonly string Why;

        internal Result(int people, int @base, int tiles, double mem, double file, double build, double lag, double installed, Level level, string why)
        {
            People = people; Base = @base; Tiles = tiles;
            MemGb = mem; FileGb = file; BuildMin = build; LagSec = lag; Installed = installed;
            Level = level; Why = why;
        }
    }

    /// <summary>
    /// Memory is a fixed base plus a per-citizen cost, and citizens above the base count cost the
    /// lower MbPerExtra rate; file size follows the same split in megabytes.
    /// </summary>
    private const double BaseGb = 3.1;
    private const double MbPerCitizen = 3.4;
    private const double MbPerExtra = 1.25;
    private const double FileMbPerCitizen = 0.30;
    private const double FileMbPerExtra = 0.06;
    /// <summary>
    /// Build time is linear in tiles; lag grows with population to the power LagPower, scaled so
    /// 709 people give LagSecAt709 seconds, then is cut by the two factors when the faster-loading
    /// plugin and its sampling option are on.
    /// </summary>
    private const double SecPerTile = 5.5;
    private const double LagSecAt709 = 14.0;
    private const double LagPower = 2.1;
    private const double LagFasterLoading = 0.65;
    private const double LagSampling = 0.20;
    /// <summary>
    /// Above FineShare of installed memory a city stutters; above CrashShare of it, or with a file
    /// above FileRiskGb, it is a risk.
    /// </summary>
    private const double FineShare = 0.85;
    private const double CrashShare = 1.50;
    private const double FileRiskGb = 1.0;

    internal const double DowntownPerStep = 0.10;
    internal const double DensityPerStep = 0.10;

    /// <summary>
    /// Negative means not read yet and 0 means the read failed, so the system query and its log
    /// line run only once.
    /// </summary>
    private static double installedGb = -1;

    internal static double InstalledGb()
    {
        if (installedGb >= 0) return installedGb;
        try
        {
            // The Windows call needs dwLength set to the struct size before it will fill the
            // struct.
            MemStatus m = new MemStatus();
            m.dwLength = (uint)Marshal.SizeOf<MemStatus>();
            // ullTotalPhys is in bytes, so 17,179,869,184 bytes gives 16.0 GB.
            installedGb = GlobalMemoryStatusEx(ref m) ? m.ullTotalPhys / (1024.0 * 1024 * 1024) : 0;
        }
        catch { installedGb = 0; }
        Plugin.Find("installed memory: " + (installedGb > 0 ? installedGb.ToString("0.0") + " GB" : "could not be read, size warnings use memory checks off"));
        return installedGb;
    }

    /// <summary>
    /// Reports whether the plugin with this id is loaded and, if so, whether its config sets
    /// SampleSideJobCandidates to true; any failure leaves the flag false.
    /// </summary>
    private static (bool active, bool sampled) FasterLoading()
    {
        bool active = false, sampled = false;
        try { active = IL2CPPChainloader.Instance.Plugins.ContainsKey("alnotra.sod.loadfix"); } catch { }
        // Without the plugin its config is never read, so sampled can only be true when active is.
        if (!active) return (false, false);
        try
        {
            string cfg = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "alnotra.sod.loadfix.cfg");
            if (System.IO.File.Exists(cfg))
                foreach (string l in System.IO.File.ReadLines(cfg))
                {
                    string s = l.Trim();
                    // The first line starting with the key decides; the text after '=' must be
                    // true ignoring case, so 'SampleSideJobCandidates = True' counts.
                    if (s.StartsWith("SampleSideJobCandidates", StringComparison.Ordinal))
                    {
                        int i = s.IndexOf('=');
                        sampled = i > 0 && s.Substring(i + 1).Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
                        break;
                    }
                }
        }
        catch { }
        return (true, sampled);
    }

    /// <summary>
    /// Example: 2000 people with base 1500 on 400 tiles give memory 3.1 + (1500*3.4 +
    /// 500*1.25)/1024 ≈ 8.69 GB, file (450 + 30)/1024 ≈ 0.47 GB and build 400*5.5/60 ≈ 36.7 min.
    /// </summary>
    internal static Result Of(int tiles, int people, int basePeople)
    {
        // When people is below basePeople, everyone is charged the full rate and extra is 0.
        int at100 = Math.Min(people, basePeople);
        int extra = Math.Max(0, people - at100);
        double mem = BaseGb + (at100 * MbPerCitizen + extra * MbPerExtra) / 1024.0;
        double file = (at100 * FileMbPerCitizen + extra * FileMbPerExtra) / 1024.0;
        double build = tiles * SecPerTile / 60.0;
        // Checked on every call, so the other plugin's config file is read again each time.
        var (fast, sampled) = FasterLoading();
        // Zero or negative people give 0 lag. For 1418 people, twice 709, lag is 14 * 2^2.1 ≈ 60
        // s; with the plugin it is 0.65 of that, ≈ 39 s, and with sampling also 0.20 of that, ≈
        // 7.8 s.
        double lag = people <= 0 ? 0
            : LagSecAt709 * Math.Pow(people / 709.0, LagPower) * (fast ? LagFasterLoading : 1.0) * (fast && sampled ? LagSampling : 1.0);
        double ram = InstalledGb();

        // The checks run in order and the first match wins, so a large file is a risk even when
        // memory is fine; with ram 0 only the file check applies. With 16 GB installed, over 24 GB
        // is a risk and over 13.6 GB a stutter.
        Level lvl = Level.Fine;
        string why = "";
        if (file > FileRiskGb) { lvl = Level.Risk; why = string.Format("city file about {0:0.0} GB, too big to load back safely", file); }
        else if (ram > 0 && mem > ram * CrashShare) { lvl = Level.Risk; why = string.Format("needs about {0:0} GB of {1:0} GB memory", mem, ram); }
        else if (ram > 0 && mem > ram * FineShare) { lvl = Level.Stutter; why = string.Format("needs about {0:0} GB of {1:0} GB memory", mem, ram); }

        return new Result(people, at100, tiles, mem, file, build, lag, ram, lvl, why);
    }

    /// <summary>
    /// Under 90 s shows seconds, under 90 min shows minutes, otherwise hours with one decimal; 100
    /// s gives '2 min'.
    /// </summary>
    private static string Time(double sec)
    {
        if (sec < 90) return string.Format("{0:0} s", sec);
        if (sec < 90 * 60) return string.Format("{0:0} min", sec / 60);
        return string.Format("{0:0.#} h", sec / 3600);
    }

    /// <summary>
    /// Two lines of TextMeshPro rich text: a colored verdict, red for risk, yellow for stutter,
    /// green for fine with the memory size when known, then smaller stats. BuildMin goes back to
    /// seconds so Time picks the unit, and files under 1 GB show in MB.
    /// </summary>
    internal static string Lines(Result r)
    {
        string top = r.Level == Level.Risk ? "<color=#E8675A>Will not reload or may crash: " + r.Why + "</color>"
            : r.Level == Level.Stutter ? "<color=#E8C15A>Will stutter (memory runs out, the game swaps to disk): " + r.Why + "</color>"
            : "<color=#7FD07F>Fine on this PC" + (r.Installed > 0 ? string.Format(" ({0:0} GB)", r.Installed) : "") + "</color>";
        string stats = string.Format("<size=80%>{0:0.#} GB memory, {1} file, {2} to build, {3} lag after arrival</size>",
            r.MemGb, r.FileGb < 1 ? string.Format("{0:0} MB", r.FileGb * 1024) : string.Format("{0:0.0} GB", r.FileGb),
            Time(r.BuildMin * 60), Time(r.LagSec));
        return top + "\n" + stats;
    }

    /// <summary>
    /// The same figures as plain text for the log; unknown memory shows as '?', and the reason is
    /// added in brackets only when there is one.
    /// </summary>
    internal static string LogLine(Result r) => string.Format(
        "size check: {0} tiles, about {1} people ({2} at 100%), {3:0.0} GB memory of {4} GB, {5:0.00} GB file, {6:0} min to build, {7} lag: {8}{9}",
        r.Tiles, r.People, r.Base, r.MemGb, r.Installed > 0 ? r.Installed.ToString("0.0") : "?", r.FileGb, r.BuildMin, Time(r.LagSec),
        r.Level, r.Why.Length > 0 ? " (" + r.Why + ")" : "");

    /// <summary>
    /// If this call throws, the catch in InstalledGb records 0.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemStatus m);

    /// <summary>
    /// Field order and types must match the Windows MEMORYSTATUSEX layout, because the call fills
    /// the struct in place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemStatus
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }
}

internal static class CityFiles
{
    /// <summary>
    /// Null means not scanned yet; keys compare ignoring case.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, string> byName;

    /// <summary>
    /// Returns the newest file's path for the trimmed name, or null for a blank or unknown name;
    /// the first call after Reset rescans.
    /// </summary>
    internal static string InfoFor(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        if (byName == null) Scan();
        return byName.TryGetValue(name.Trim(), out string p) ? p : null;
    }

    internal static void Reset() => byName = null;

    private static void Scan()
    {
        byName = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var newest = new System.Collections.Generic.Dictionary<string, System.DateTime>(StringComparer.OrdinalIgnoreCase);
        // The save folder is scanned before the game's folder, and a file in the second wins only
        // when it was written strictly later.
        string[] dirs =
        {
            System.IO.Path.Combine(Application.persistentDataPath, "Cities"),
            System.IO.Path.Combine(Application.streamingAssetsPath, "Cities")
        };
        foreach (string dir in dirs)
        {
            try
            {
                if (!System.IO.Directory.Exists(dir)) continue;
                foreach (System.IO.FileInfo fi in new System.IO.DirectoryInfo(dir).GetFiles("*.txt"))
                {
                    string nm = fi.Name;
                    int cut = -1;
                    // The base name is everything before the first '.' that is followed by a
                    // digit, so 'Harbor.40.1.txt' gives 'Harbor'; names with no such dot, or that
                    // start with one, are skipped.
                    for (int k = 0; k + 1 < nm.Length; k++)
                        if (nm[k] == '.' && char.IsDigit(nm[k + 1])) { cut = k; break; }
                    if (cut <= 0) continue;
                    string baseName = nm.Substring(0, cut);
                    // Among files with the same base name, only the most recently written one is
                    // kept.
                    if (newest.TryGetValue(baseName, out var t) && fi.LastWriteTimeUtc <= t) continue;
                    newest[baseName] = fi.LastWriteTimeUtc;
                    byName[baseName] = fi.FullName;
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Short text for list entries: dimensions without the bracketed full size, plus population
    /// when found, such as '8x8, 1200 people'; null when the file or its size is missing.
    /// </summary>
    internal static string Short(string name)
    {
        string path = InfoFor(name);
        if (path == null) return null;
        string size = CitySizeLabel.SizeOf(path);
        if (size == null) return null;
        string dims = size.Split(' ')[0];
        string pop = CitySizeLabel.PopOf(path);
        return pop != null ? dims + ", " + pop + " people" : dims;
    }
}

/// <summary>
/// After a new city is picked, finds the Select City dropdown and rewrites the City Size text under
/// the controller to that city's size.
/// </summary>
[HarmonyPatch(typeof(MainMenuController), nameof(MainMenuController.OnNewCitySelected))]
internal static class SelectedCitySize
{
    /// <summary>
    /// Shared by both methods: Postfix logs while it is below 5 and RewriteFrom while it is below
    /// 8.
    /// </summary>
    private static int logged;

    private static void Postfix(MainMenuController __instance)
    {
        try
        {
            // Clears the cache so a city saved since the last scan is found.
            CityFiles.Reset();
            TMP_Dropdown dd = null;
            // The dropdown needs 'Dropdown' in its own name and 'SelectCity' on its path; inactive
            // ones are skipped.
            foreach (var c in __instance.GetComponentsInChildren<TMP_Dropdown>(false))
                if (c != null && c.gameObject.name.IndexOf("Dropdown", StringComparison.Ordinal) >= 0 &&
                    PathOf(c.transform).Contains("SelectCity")) { dd = c; break; }
            // Stops on an out-of-range selection, such as value -1 or an empty options list.
            if (dd == null || dd.options == null || dd.value < 0 || dd.value >= dd.options.Count) return;
            string name = dd.options[dd.value].text;
            string info = CityFiles.InfoFor(name);
            if (info == null) { if (logged++ < 5) Plugin.Find("Select City: no info file found for " + name); return; }
            string size = CitySizeLabel.SizeOf(info);
            if (size == null) return;
            string label = CitySizeLabel.Label();
            var re = CitySizeLabel.LabelRe(label);
            int changed = 0;
            // Inactive objects are searched too, so hidden panels get the new value as well.
            foreach (var t in __instance.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                string p = t?.text;
                if (string.IsNullOrEmpty(p) || p.IndexOf(label, StringComparison.Ordinal) < 0) continue;
                // Only the first match per text is replaced; group 1 keeps the colon and any tags,
                // so 'City Size: <b>old</b>' becomes 'City Size: <b>8x8 (10x10)</b>'.
                string n = re.Replace(p, m => label + m.Groups[1].Value + size, 1);
                // Unchanged text is neither written back nor counted.
                if (n == p) continue;
                t.text = n;
                changed++;
            }
            if (logged++ < 5) Plugin.Find(string.Format("Select City (picked): {0} shown as {1} ({2} text changed)", name, size, changed));
        }
        catch (Exception e) { if (logged++ < 5) Plugin.Find("Select City (picked) size could not be shown: " + e.GetType().Name + " " + e.Message); }
    }

    /// <summary>
    /// The same rewrite, run when the dropdown value changes; it returns without logging when there
    /// is no info file or readable size.
    /// </summary>
    internal static void RewriteFrom(TMP_Dropdown dd)
    {
        try
        {
            if (dd == null || dd.options == null || dd.value < 0 || dd.value >= dd.options.Count) return;
            string name = dd.options[dd.value].text;
            string info = CityFiles.InfoFor(name);
            string size = info == null ? null : CitySizeLabel.SizeOf(info);
            if (size == null) return;
            string label = CitySizeLabel.Label();
            var re = CitySizeLabel.LabelRe(label);
            Transform root = dd.transform;
            // Searches from the dropdown's fourth ancestor, or the topmost one if there are fewer,
            // not from the menu controller.
            for (int i = 0; i < 4 && root.parent != null; i++) root = root.parent;
            int changed = 0;
            foreach (var t in root.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                string p = t?.text;
                if (string.IsNullOrEmpty(p) || p.IndexOf(label, StringComparison.Ordinal) < 0) continue;
                string n = re.Replace(p, m => label + m.Groups[1].Value + size, 1);
                if (n == p) continue;
                t.text = n;
                changed++;
            }
            if (logged++ < 8) Plugin.Find(string.Format("Select City (dropdown): {0} shown as {1} ({2} text changed)", name, size, changed));
        }
        catch (Exception e) { if (logged++ < 8) Plugin.Find("Select City (dropdown) failed: " + e.Message); }
    }

    /// <summary>
    /// Joins names from the root down, such as 'Canvas/SelectCity/Dropdown', which tells the Select
    /// City dropdown apart from others.
    /// </summary>
    internal static string PathOf(Transform t)
    {
        var parts = new System.Collections.Generic.List<string>();
        for (Transform u = t; u != null; u = u.parent) parts.Add(u.name);
        parts.Reverse();
        return string.Join("/", parts);
    }
}

/// <summary>
/// Runs after any TMP dropdown opens, but only one under a 'SelectCity' path is handled: size and
/// population are added to each list item.
/// </summary>
[HarmonyPatch(typeof(TMP_Dropdown), nameof(TMP_Dropdown.Show))]
internal static class CityListEntries
{
    private static int logged;
    /// <summary>
    /// Instance ids of dropdowns that already have the value-changed listener.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<int> hooked = new System.Collections.Generic.HashSet<int>();

    private static void Postfix(TMP_Dropdown __instance)
    {
        try
        {
            if (__instance == null || !SelectedCitySize.PathOf(__instance.transform).Contains("SelectCity")) return;
            CityFiles.Reset();
            var dd = __instance;
            // Add returns false for a known id, so reopening a dropdown never adds a second
            // listener.
            if (hooked.Add(dd.GetInstanceID()))
                dd.onValueChanged.AddListener((UnityAction<int>)new Action<int>((_) => SelectedCitySize.RewriteFrom(dd)));
            // The size line is also rewritten at once for the current value.
            SelectedCitySize.RewriteFrom(dd);
            int n = 0;
            foreach (var t in __instance.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                if (t == null || t.transform.parent == null) continue;
                // List items are the texts whose parent name starts with 'Item ', as TMP_Dropdown
                // names its item clones.
                if (!t.transform.parent.name.StartsWith("Item ", StringComparison.Ordinal)) continue;
                string label = t.text ?? "";
                // Text that already has a size tag was filled on an earlier opening and is
                // skipped, so details are not added twice.
                if (label.Contains("<size=")) continue;
                string extra = CityFiles.Short(label);
                if (extra == null) continue;
                // Adds the details after the city name at 75% size and partly transparent.
                t.text = label + " <size=75%><alpha=#AA>" + extra + "</size>";
                n++;
            }
            if (logged++ < 3) Plugin.Find(string.Format("Select City list: {0} entries got size and people", n));
        }
        catch (Exception e) { if (logged++ < 3) Plugin.Find("Select City list could not be filled: " + e.GetType().Name + " " + e.Message); }
    }
}

/// <summary>On New City's Select City, show the chosen city's map size in the City Size line (label in the UI language).</summary>
[HarmonyPatch(typeof(MainMenuController), nameof(MainMenuController.LoadCityInfo))]
internal static class CitySizeLabel
{
    /// <summary>
    /// These pull the x, y and population numbers out of JSON text without parsing it; x and y may
    /// have decimals.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex X = new System.Text.RegularExpressions.Regex("\"x\"\\s*:\\s*([0-9.]+)");
    private static readonly System.Text.RegularExpressions.Regex Y = new System.Text.RegularExpressions.Regex("\"y\"\\s*:\\s*([0-9.]+)");
    private static readonly System.Text.RegularExpressions.Regex Pop = new System.Text.RegularExpressions.Regex("\"population\"\\s*:\\s*([0-9]+)");
    private static int logged;

    /// <summary>
    /// Localized 'City Size' text from the interface table, with English when the lookup gives
    /// nothing.
    /// </summary>
    internal static string Label()
    {
        string s = Strings.Get("ui.interface", "City Size");
        return string.IsNullOrEmpty(s) ? "City Size" : s;
    }

    /// <summary>
    /// Built on each call from the escaped label so regex characters in a translation match
    /// literally; group 2 is the old value, up to a line break or a tag.
    /// </summary>
    internal static System.Text.RegularExpressions.Regex LabelRe(string label) =>
        new System.Text.RegularExpressions.Regex(System.Text.RegularExpressions.Regex.Escape(label) + "(\\s*:\\s*(?:<[^>]+>\\s*)*)([^\\n<]+)");

    /// <summary>
    /// Reads the whole file and looks for x and y only within 120 characters after the first
    /// citySize key, so numbers from other objects are not taken. Values are rounded, both must be
    /// at least 3, and 2 is taken from each: x 10 and y 12 give '8x10 (10x12)'. Read errors go to
    /// the caller's catch.
    /// </summary>
    internal static string SizeOf(string txt)
    {
        if (!System.IO.File.Exists(txt)) return null;
        string s = System.IO.File.ReadAllText(txt);
        int i = s.IndexOf("\"citySize\"", StringComparison.Ordinal);
        if (i < 0) return null;
        string win = s.Substring(i, Math.Min(120, s.Length - i));
        var mx = X.Match(win);
        var my = Y.Match(win);
        if (!mx.Success || !my.Success) return null;
        int x = (int)Math.Round(double.Parse(mx.Groups[1].Value, CultureInfo.InvariantCulture));
        int y = (int)Math.Round(double.Parse(my.Groups[1].Value, CultureInfo.InvariantCulture));
        if (x < 3 || y < 3) return null;
        return string.Format("{0}x{1} ({2}x{3})", x - 2, y - 2, x, y);
    }

    /// <summary>
    /// The first population number anywhere in the file, as text, or null when it is missing or the
    /// file cannot be read.
    /// </summary>
    internal static string PopOf(string txt)
    {
        try
        {
            if (!System.IO.File.Exists(txt)) return null;
            var m = Pop.Match(System.IO.File.ReadAllText(txt));
            return m.Success ? m.Groups[1].Value : null;
        }
        catch { return null; }
    }

    private static void Postfix(MainMenuController __instance, System.IO.FileInfo fileInfo)
    {
        try
        {
            if (fileInfo == null) return;
            string path = fileInfo.FullName;
            // The size comes from the .txt file of the same name, whatever the chosen file's
            // extension.
            string size = SizeOf(System.IO.Path.ChangeExtension(path, ".txt"));
            if (size == null) return;

            string label = Label();
            var re = LabelRe(label);
            int changed = 0;
            foreach (var t in __instance.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                string p = t?.text;
                if (string.IsNullOrEmpty(p) || p.IndexOf(label, StringComparison.Ordinal) < 0) continue;
                string n = re.Replace(p, m => label + m.Groups[1].Value + size, 1);
                if (n == p) continue;
                t.text = n;
                changed++;
            }
            if (logged++ < 5) Plugin.Find(string.Format("Select City: {0} shown as {1} ({2} text changed)", System.IO.Path.GetFileNameWithoutExtension(path), size, changed));
        }
        catch (Exception e) { if (logged++ < 5) Plugin.Find("Select City size could not be shown: " + e.GetType().Name + " " + e.Message); }
    }
}

/// <summary>On Load Game, show the size and population of the saved city. Which city: cityShare in the save, else the town named in the save name.</summary>
[HarmonyPatch(typeof(MainMenuController), nameof(MainMenuController.SelectNewSave))]
internal static class SaveSizeLabel
{
    private static readonly System.Text.RegularExpressions.Regex Share = new System.Text.RegularExpressions.Regex("\"cityShare\"\\s*:\\s*\"([^\"]+)\"");
    /// <summary>
    /// NameCity takes the last part in brackets at the end of the name, after a comma if there is
    /// one, so 'Save (Day 3, Harbor)' gives 'Harbor'.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex NameCity = new System.Text.RegularExpressions.Regex(@"\((?:[^(),]*,\s*)?([^(),]+)\)\s*$");
    private static int logged;

    /// <summary>
    /// Decompresses the save as Brotli and returns only its first 4096 bytes as UTF-8; null when
    /// the file is not Brotli data or cannot be read.
    /// </summary>
    private static string Unpacked(string path)
    {
        try
        {
            // ReadWrite sharing lets the file be read while the game still holds it open.
            using var f = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
            using var b = new System.IO.Compression.BrotliStream(f, System.IO.Compression.CompressionMode.Decompress);
            var buf = new byte[4096];
            // Read may return fewer bytes than asked, so it loops until the buffer is full or the
            // stream ends.
            int got = 0, r;
            while (got < buf.Length && (r = b.Read(buf, got, buf.Length - got)) > 0) got += r;
            return got > 0 ? System.Text.Encoding.UTF8.GetString(buf, 0, got) : null;
        }
        catch { return null; }
    }

    private static void Postfix(MainMenuController __instance, SaveGameEntryController sec)
    {
        try
        {
            var info = sec?.info;
            if (info == null || !info.Exists) return;
            string head;
            // The first 2048 raw bytes are searched first, which covers an uncompressed save; only
            // if cityShare is not there is the file decompressed.
            using (var f = new System.IO.FileStream(info.FullName, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
            {
                var buf = new byte[2048];
                int r = f.Read(buf, 0, buf.Length);
                head = System.Text.Encoding.UTF8.GetString(buf, 0, r);
            }
            var m = Share.Match(head);
            if (!m.Success)
            {
                string whole = Unpacked(info.FullName);
                if (whole != null) m = Share.Match(whole);
            }
            string txt = null;
            string city = null;
            if (m.Success)
            {
                city = m.Groups[1].Value;
                // Walks up from the save's folder to the first parent that has a Cities folder;
                // finding none, or a city name with invalid file characters, ends with no text
                // change.
                string root = System.IO.Path.GetDirectoryName(info.FullName);
                while (root != null && !System.IO.Directory.Exists(System.IO.Path.Combine(root, "Cities"))) root = System.IO.Path.GetDirectoryName(root);
                if (root == null || city.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0) return;
                txt = System.IO.Path.Combine(root, "Cities", city + ".txt");
                // If '<city>.txt' is missing, the part before the first dot is looked up among the
                // scanned newest files instead.
                if (!System.IO.File.Exists(txt)) txt = CityFiles.InfoFor(city.Split('.')[0]);
            }
            else
            {
                var nm = NameCity.Match(System.IO.Path.GetFileNameWithoutExtension(info.Name));
                if (nm.Success)
                {
                    city = nm.Groups[1].Value.Trim();
                    txt = CityFiles.InfoFor(city);
                }
            }
            if (txt == null) { if (logged++ < 5) Plugin.Find("Load Game: " + info.Name + " has no readable city, no size shown"); return; }
            string size = CitySizeLabel.SizeOf(txt);
            if (size == null) { if (logged++ < 5) Plugin.Find("Load Game: " + info.Name + ": city file " + city + " not found, no size shown"); return; }
            string pop = CitySizeLabel.PopOf(txt);
            // Localized Population label, with English when the lookup gives nothing.
            string popLabel = Strings.Get("ui.interface", "Population");
            if (string.IsNullOrEmpty(popLabel)) popLabel = "Population";

            string label = CitySizeLabel.Label();
            var re = CitySizeLabel.LabelRe(label);
            string how = "";
            // The size replaces the City Size line in the first of the two save texts that has
            // one; when neither has it, a line is added to the second text.
            TextMeshProUGUI a = __instance.selectedSaveText1, b = __instance.selectedSaveText2;
            foreach (var t in new[] { a, b })
            {
                string p = t?.text;
                if (string.IsNullOrEmpty(p) || p.IndexOf(label, StringComparison.Ordinal) < 0) continue;
                t.text = re.Replace(p, x => label + x.Groups[1].Value + size, 1);
                how = "replaced";
                break;
            }
            if (how == "" && b != null)
            {
                b.text = (b.text ?? "").TrimEnd() + "\n" + label + ": " + size;
                how = "added";
            }
            if (pop != null)
            {
                // Population goes with the size: into the second text if the line was added there,
                // otherwise into the text that holds the label; it is skipped when that text
                // already shows the population label.
                TextMeshProUGUI target = how == "added" ? b : (a != null && a.text?.IndexOf(label, StringComparison.Ordinal) >= 0 ? a : b);
                if (target != null && (target.text ?? "").IndexOf(popLabel, StringComparison.Ordinal) < 0)
                {
                    target.text = (target.text ?? "").TrimEnd() + "\n" + popLabel + ": " + pop;
                    how += ", population added";
                }
            }
            if (logged++ < 5) Plugin.Find("Load Game: " + info.Name + " city " + city + " shown as " + size + ", " + (pop ?? "?") + " people (" + (how == "" ? "no text" : how) + ")");
        }
        catch (Exception e) { if (logged++ < 5) Plugin.Find("Load Game size could not be shown: " + e.GetType().Name + " " + e.Message); }
    }
}
