/*
 * OnGenerate runs before GenerateNewCity. It first undoes any earlier changes, then adds Setting
 * floors to the first basement layout of each eligible BuildingPreset and widens minMaxFloors for
 * some AddressPresets. The original values are kept in plan and floors, keyed by IL2CPP pointer.
 * Restore runs before FinalizePostSave and after any error, writes those values back and clears
 * all state. CityExtra measures how far below its own plan the built city reaches. Shift moves
 * CityControls' lowest floor and basement water by that amount, keeping its own base values so
 * repeated calls replace rather than add. BasementView checks twice a second and turns off the sea
 * renderers while the player is in a basement below sea height.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace SoDCityDensity;

/// <summary>
/// Extra Basements: each step adds that many floors to the basement layout of every building type
/// that has one (the mod's own types and ShantyTown excepted), and lets some address types go down
/// to the deeper floors. Everything is put back when a new city starts or the city is saved.
/// </summary>
[HarmonyPatch(typeof(CityConstructor), nameof(CityConstructor.GenerateNewCity))]
internal static class BasementDepthOnGenerate
{
    private static void Prefix() => BasementDepth.OnGenerate();
}

[HarmonyPatch(typeof(CityConstructor), nameof(CityConstructor.FinalizePostSave))]
internal static class BasementDepthRestore
{
    private static void Prefix() => BasementDepth.Restore("city saved");
}

internal static class BasementDepth
{
    /// <summary>
    /// A level's index is the number of floors it adds, and index 0 adds none.
    /// </summary>
    internal static readonly string[] Levels = { "Normal", "+1", "+2", "+3", "+4", "+5", "+6", "+7", "+8" };

    /// <summary>address types allowed onto the deeper floors</summary>
    private static readonly string[] Deeper = { "WeaponsDealer", "BlackmarketSyncClinic", "GamblingDen", "BlackmarketTrader", "Apartment", "Slum" };

    /// <summary>
    /// Original floorsWithThisSetting of each raised BuildingPreset, by pointer.
    /// </summary>
    private static readonly Dictionary<nint, int> plan = new();
    /// <summary>
    /// Original minMaxFloors of each changed AddressPreset, by pointer.
    /// </summary>
    private static readonly Dictionary<nint, Vector2> floors = new();
    private static readonly List<BuildingPreset> raisedB = new();
    private static readonly List<AddressPreset> raisedA = new();
    /// <summary>
    /// Set only after OnGenerate completes both passes.
    /// </summary>
    private static bool raised;

    /// <summary>
    /// A value not in Levels gives IndexOf −1, which Math.Max turns into 0, the same as Normal.
    /// </summary>
    internal static int Setting => Math.Max(0, Array.IndexOf(Levels, Plugin.BasementExtra.Value));

    // the mod's own buildings and ShantyTown keep the game's plan untouched
    private static bool Custom(BuildingPreset p) => p.name.StartsWith("cb_", StringComparison.OrdinalIgnoreCase) || p.name == "ShantyTown";

    /// <summary>the game's own basement floors: the remembered number while raised, otherwise the layout's</summary>
    internal static int OwnPlan(BuildingPreset p)
    {
        // While raised, the layout already includes the added floors, so the remembered value has
        // to take precedence.
        if (plan.TryGetValue(p.Pointer, out int own)) return own;
        return p.basementLayouts != null && p.basementLayouts.Count > 0 ? p.basementLayouts[0].floorsWithThisSetting : 0;
    }

    internal static void OnGenerate()
    {
        try
        {
            // Restoring first means a second city never adds floors on top of the first city's
            // raise, and plan never records an already raised value.
            Restore("a new city started");
            int add = Setting;
            if (add == 0) return;   // Normal: nothing to change
            if (PlannerCheck.PlannedCity()) { Plugin.Find("Extra Basements: City Planner city, left as planned"); return; }
            int raisedBuildings = 0;
            foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<BuildingPreset>()))
            {
                var p = o.TryCast<BuildingPreset>();
                if (p == null || Custom(p) || p.basementLayouts == null || p.basementLayouts.Count == 0) continue;
                var b = p.basementLayouts[0];
                // Layouts with no basement floors are left without one.
                if (b == null || b.floorsWithThisSetting <= 0) continue;
                // The original is stored before the add, so Restore and OwnPlan both see the
                // game's number.
                plan[p.Pointer] = b.floorsWithThisSetting;
                b.floorsWithThisSetting += add;
                raisedB.Add(p);
                raisedBuildings++;
            }
            // Example: with 3 added floors and Flooded on, limit is −4. An allowed address type
            // with minMaxFloors (−2, y) becomes (−4, y).
            int limit = -add - (Plugin.Flooded.Value ? 1 : 0);
            var names = new List<string>();
            foreach (var a in Toolbox.Instance.allAddressPresets)
            {
                if (a == null) continue;
                var mm = a.minMaxFloors;
                // the power room may go on any floor
                if (a.presetName == "PowerRoom") { floors[a.Pointer] = mm; a.minMaxFloors = new Vector2(-999, 999); }
                // abandoned bathrooms may go on any floor from -2 down
                else if (a.presetName == "BuildingBathroomsAbandoned") { floors[a.Pointer] = mm; a.minMaxFloors = new Vector2(-999, -2); }
                else if (!Plugin.DeepHomes.Value || Array.IndexOf(Deeper, a.presetName) < 0 || mm.x >= 0 || limit >= mm.x) continue;
                else { floors[a.Pointer] = mm; a.minMaxFloors = new Vector2(limit, mm.y); }
                // PowerRoom and BuildingBathroomsAbandoned are changed whenever floors are added.
                // Other types are only changed when DeepHomes is on, they are listed in Deeper,
                // their lowest floor is already below zero and is not as deep as limit.
                raisedA.Add(a);
                names.Add(a.presetName);
            }
            raised = true;
            Plugin.Find($"Extra Basements {Levels[add]}: {raisedBuildings} building types get {add} more basement floors; deeper floors allowed for {string.Join(", ", names)}");
        }
        catch (Exception e)
        {
            // Undoes whatever was changed before the exception, so a half-raised state is not left
            // behind.
            Restore("error");
            Plugin.Find("Extra Basements could not start: " + e.GetType().Name + " " + e.Message);
        }
    }

    internal static void Restore(string why)
    {
        // With nothing changed, it returns without logging.
        if (!raised && raisedB.Count == 0 && raisedA.Count == 0) return;
        try
        {
            foreach (var p in raisedB)
                if (p != null && plan.TryGetValue(p.Pointer, out int b) && p.basementLayouts != null && p.basementLayouts.Count > 0)
                    p.basementLayouts[0].floorsWithThisSetting = b;
            foreach (var a in raisedA)
                if (a != null && floors.TryGetValue(a.Pointer, out var mm)) a.minMaxFloors = mm;
            Plugin.Find($"Extra Basements: game basement plans back ({raisedB.Count} building types, {raisedA.Count} address types), {why}");
        }
        catch { }
        // Clearing happens even if restoring threw, so pointers never carry over into the next
        // city.
        raisedB.Clear(); raisedA.Clear(); plan.Clear(); floors.Clear(); raised = false;
    }

    /// <summary>how many floors deeper than its own basement plan the deepest generated building
    /// goes, read from the city's buildings, at most 20</summary>
    internal static int CityExtra()
    {
        try
        {
            var cb = UnityEngine.Object.FindObjectOfType<CityBuildings>();
            if (cb?.buildingDirectory == null) return 0;
            int extra = 0;
            foreach (var b in cb.buildingDirectory)
            {
                if (b?.preset == null || b.floors == null || Custom(b.preset)) continue;
                int own = OwnPlan(b.preset);
                // Buildings whose type has no basement of its own are ignored.
                if (own <= 0) continue;
                int low = 0;
                foreach (var f in b.floors.Keys)
                    if (f < low) low = f;
                // Floor keys are floor numbers, and basements are negative. Example: own plan 2
                // and lowest floor −5 gives −(−5) − 2 = 3 extra floors.
                extra = Math.Max(extra, -low - own);
            }
            // Capped at 20. Any exception gives 0.
            return Math.Min(extra, 20);
        }
        catch { return 0; }
    }

    /// <summary>moves the city's lowest floor and the basement water down by the extra floors,
    /// 5.5 units a floor; returns the offset</summary>
    internal static float Shift(CityControls cc, int extra)
    {
        var t = cc.basementWaterTransform;
        // The base is taken on the first call and again whenever lowestFloor differs from the
        // value this method last set. Shift(cc, 3) followed by Shift(cc, 2) therefore ends at base
        // − 2, not base − 5.
        if (!haveSet || cc.lowestFloor != setLowest) baseLowest = cc.lowestFloor;
        cc.lowestFloor = baseLowest - extra;
        setLowest = cc.lowestFloor;
        if (t != null)
        {
            var p = t.localPosition;
            // The water's base height follows the same rule, with a 0.01 tolerance for float
            // drift.
            if (!haveSet || Math.Abs(p.y - setY) > 0.01f) baseY = p.y;
            // Example: 3 extra floors lower the water by 16.5 units and return −16.5.
            setY = baseY - 5.5f * extra;
            t.localPosition = new Vector3(p.x, setY, p.z);
        }
        haveSet = true;
        // The extra floors last applied by Shift.
        Current = extra;
        return -5.5f * extra;
    }

    /// <summary>
    /// False until the first Shift, which forces the base values to be read.
    /// </summary>
    private static bool haveSet;
    private static float setY, baseY;
    private static int setLowest, baseLowest;

    internal static int Current;
}

/// <summary>Hides the sea while the player is in a basement below sea level.</summary>
public class BasementView : MonoBehaviour
{
    private float next;
    private CityControls cc;
    private bool hidden;
    private int errors;
    private List<Renderer> parts;

    /// <summary>
    /// Il2CppInterop uses this constructor to wrap the native object of an injected component.
    /// </summary>
    public BasementView(IntPtr ptr) : base(ptr) { }

    private void Update()
    {
        // Uses unscaled time, so the check keeps running every half second even while the game's
        // time scale is changed.
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + 0.5f;
        try
        {
            if (!Plugin.HideSeaInBasements.Value) { Show(); return; }
            var s = SessionData.Instance;
            // Before a game starts, the cached CityControls and renderer list are dropped, so they
            // are looked up again in the next game.
            if (s == null || !s.startedGame) { hidden = false; cc = null; parts = null; return; }
            if (cc == null) cc = FindObjectOfType<CityControls>();
            var sea = cc != null ? cc.seaRenderer : null;
            var p = Player.Instance;
            if (sea == null || p == null) return;
            // in a basement and below the top of the sea surface plus a margin
            bool inBasement = DeepBasements.InBasement(out string where) && p.transform.position.y < sea.bounds.max.y + 3f;
            if (inBasement && !hidden)
            {
                // found once, on the first hide
                if (parts == null) Collect(sea, p.transform.position);
                // The list from the first hide is reused for every later hide.
                foreach (var part in parts) if (part != null) part.enabled = false;
                hidden = true;
                Plugin.Find($"sea not drawn ({parts.Count} parts) while in {where}");
            }
            else if (!inBasement && hidden)
            {
                Show();
            }
        }
        catch (Exception e)
        {
            // Only the first five errors are logged, and after each error the next check waits 5
            // seconds.
            if (errors++ < 5) Plugin.Find("sea check failed: " + e.GetType().Name + " " + e.Message);
            next = Time.unscaledTime + 5f;
        }
    }

    /// <summary>The sea renderer and every renderer of the sea's material or large and near sea
    /// height, except those under the basement water and those that belong to a building or room.
    /// What is hidden and what is kept is logged.</summary>
    private void Collect(MeshRenderer sea, Vector3 at)
    {
        parts = new List<Renderer> { sea };
        var seaMat = cc != null ? cc.seaMaterial : null;
        float seaY = sea.bounds.max.y;
        var water = cc != null ? cc.basementWaterTransform : null;
        var hiddenLog = new List<string> { $"sea surface top {seaY:0.#}, player at {at.x:0},{at.y:0.#},{at.z:0}" };
        var kept = new List<string>();
        foreach (var r in FindObjectsOfType<Renderer>())
        {
            // The sea renderer is already first in the list.
            if (r == null || r.Pointer == sea.Pointer) continue;
            var mat = r.sharedMaterial;
            string mn = mat != null ? mat.name : "";
            var b = r.bounds;
            // Matches the same material or any material whose name starts with the sea material's
            // name.
            bool ofSeaMat = seaMat != null && mat != null && (mat.Pointer == seaMat.Pointer || mn.StartsWith(seaMat.name));
            bool ofBasementWater = water != null && r.transform.IsChildOf(water);
            // Renderers under the basement water transform are never collected.
            if (!ofBasementWater)
            {
                // Flat means under 3 units tall, over 30 wide and centred within 8 units of the
                // sea top. Crossing means spanning the sea top ±3 units and over 30 wide.
                bool seaFlat = b.size.y < 3f && Mathf.Max(b.size.x, b.size.z) > 30f && Mathf.Abs(b.center.y - seaY) < 8f;
                bool crossesSea = b.min.y < seaY + 3f && b.max.y > seaY - 3f && Mathf.Max(b.size.x, b.size.z) > 30f;
                if (ofSeaMat || ofBasementWater || seaFlat || crossesSea)
                {
                    // parts of a building or room stay drawn; up to 15 are logged
                    if (!ofSeaMat && !ofBasementWater && (r.GetComponentInParent<NewBuilding>() != null || r.GetComponentInParent<NewRoom>() != null))
                    {
                        if (kept.Count < 15) kept.Add($"{r.name} ({mn}, y {b.min.y:0.#} to {b.max.y:0.#}, size {b.size.x:0}x{b.size.z:0})");
                        continue;
                    }
                    parts.Add(r);
                    string why = ofSeaMat ? "sea material" : ofBasementWater ? "basement water" : seaFlat ? "flat and wide near sea level" : "large, crosses sea height";
                    var par = r.transform.parent;
                    // The path shows up to two parent names, for the log only.
                    string path = par != null ? (par.parent != null ? par.parent.name + "/" : "") + par.name + "/" : "";
                    // The log is capped at 40 hidden parts, but every matching renderer is still
                    // hidden.
                    if (hiddenLog.Count < 40)
                        hiddenLog.Add($"{path}{r.name} [{why}] ({mn}, y {b.min.y:0.#} to {b.max.y:0.#}, size {b.size.x:0}x{b.size.z:0}, centre {b.center.x:0},{b.center.z:0}, {(r.enabled && r.gameObject.activeInHierarchy ? "drawn" : "off")})");
                }
            }
        }
        Plugin.Find($"sea parts hidden in basements ({parts.Count}): " + string.Join("; ", hiddenLog));
        Plugin.Find("large parts at sea height kept because they belong to a building: " + (kept.Count == 0 ? "none" : string.Join("; ", kept)));
        LogVolumes();
    }

    /// <summary>
    /// Logs the rendering volumes in the scene (up to 20 names) when the sea is first hidden.
    /// </summary>
    private static void LogVolumes()
    {
        try
        {
            // The HDRP Volume class is looked up by assembly, namespace and name through IL2CPP,
            // then turned into a type for FindObjectsOfType.
            var volume = Il2CppInterop.Runtime.IL2CPP.GetIl2CppClass(
                "Unity.RenderPipelines.Core.Runtime.dll", "UnityEngine.Rendering", "Volume");
            var all = FindObjectsOfType(Il2CppInterop.Runtime.Il2CppType.TypeFromPointer(volume));
            var names = new List<string>();
            foreach (var v in all)
                if (v != null && names.Count < 20) names.Add(v.name);
            Plugin.Find($"rendering volumes in the scene ({all.Length}): " + (names.Count == 0 ? "none" : string.Join(", ", names)));
        }
        catch (Exception ex) { Plugin.Find("rendering volumes could not be listed: " + ex.GetType().Name); }
    }

    private void Show()
    {
        // Returns at once when nothing is hidden, so calls made on every check while the setting
        // is off do not log.
        if (!hidden) return;
        hidden = false;
        // The list is kept, so the next hide turns off the same renderers without collecting
        // again.
        if (parts != null) foreach (var part in parts) if (part != null) part.enabled = true;
        Plugin.Find("sea drawn again");
    }
}
