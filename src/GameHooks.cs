/*
 * Hooks game code through Harmony postfixes and a polled probe, each reporting through
 * Plugin.Find. When the elevator panel is enabled, ElevatorButtons copies the B2 button for every
 * deeper floor that the player's current building reaches, and wires each copy to its own floor.
 * After the pathfinding map is compiled while a new city is generated, FacingPatch calls
 * Facing.Pass. That pass turns each building to the side with a street beside it that points most
 * nearly at the city centre, and Report later sums up its counters and rearms it for the next
 * city. HazeProbe.Poll has to be called again and again, and dumps fog, camera and volume state
 * once in the editor and once in play, each after a delay.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Injection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SoDCityDensity;

// Adds buttons for the basement floors below B2 to the elevator panel when it is enabled.
// Each one is a copy of the B2 button, kept in the panel under the name 'CD_B<n>' and
// reused the next time the panel is shown.
[HarmonyLib.HarmonyPatch(typeof(ElevatorControlsController), nameof(ElevatorControlsController.OnEnable))]
static class ElevatorButtons
{
    /// <summary>
    /// Runs after the panel's own OnEnable, so the game's buttons already exist; any failure is
    /// caught and logged, so the panel still opens.
    /// </summary>
    static void Postfix(ElevatorControlsController __instance)
    {
        try
        {
            // Does nothing when the setting is off or the panel has no button list; without a
            // button named B2 there is nothing to copy either.
            if (!Plugin.ElevatorBasementButtons.Value || __instance.buttons == null)
            {
                return;
            }
            // the B2 button is the prototype for the new ones
            UnityEngine.RectTransform proto = null;
            foreach (UnityEngine.RectTransform b in __instance.buttons)
            {
                if (b != null && b.name == "B2")
                {
                    proto = b;
                    break;
                }
            }
            if (proto == null)
            {
                return;
            }
            // the floors below B2 reached by the stairwells of the player's current building
            var wanted = new SortedSet<int>();
            // Floors come only from the building the player is in right now; with no player or no
            // building the set stays empty, and the loop below then hides every added button.
            NewBuilding tower = Player.Instance != null ? Player.Instance.currentBuilding : null;
            if (tower?.stairwells != null)
            {
                foreach (var pair in tower.stairwells)
                {
                    if (pair.Value?.elevatorFloors == null)
                    {
                        continue;
                    }
                    foreach (var f in pair.Value.elevatorFloors)
                    {
                        // Floor keys are negative below ground, so a key of -4 is taken here and
                        // later named CD_B4; the SortedSet drops keys repeated across stairwells
                        // and yields them deepest first, e.g. -5, -4, -3.
                        if (f.Key < -2)
                        {
                            wanted.Add(f.Key);
                        }
                    }
                }
            }
            // Added buttons are children of B2's parent, so Find and the name prefix below only
            // ever see buttons in this panel.
            UnityEngine.Transform panel = proto.parent;
            int made = 0;
            int shown = 0;
            // hide the buttons added earlier; only the ones this building needs are shown again
            for (int i = 0; i < panel.childCount; i++)
            {
                UnityEngine.Transform c = panel.GetChild(i);
                // Runs before the wanted floors are shown, so a button made for a deeper building
                // stays hidden in a shallower one.
                if (c.name.StartsWith("CD_B"))
                {
                    c.gameObject.SetActive(false);
                }
            }
            foreach (int floor in wanted)
            {
                string name = "CD_B" + (-floor);
                // A button made on an earlier OnEnable of this panel is reused rather than copied
                // again, so opening the panel many times does not stack duplicates.
                UnityEngine.Transform existing = panel.Find(name);
                UnityEngine.GameObject b;
                if (existing == null)
                {
                    // a copy of the B2 button sits in the same place and behaves the same
                    b = UnityEngine.Object.Instantiate(proto.gameObject, panel, false);
                    b.name = name;
                    // The listener captures the loop's floor, a fresh one on each pass, so each
                    // button presses its own floor; the CD_B4 button calls PressNumberButton(-4).
                    // replace the copied click handlers with one that presses this floor
                    foreach (UnityEngine.UI.Button ub in b.GetComponentsInChildren<UnityEngine.UI.Button>(true))
                    {
                        // A fresh event keeps none of the handlers copied from B2, so only the
                        // listener added next runs on click.
                        ub.onClick = new UnityEngine.UI.Button.ButtonClickedEvent();
                        ub.onClick.AddListener((System.Action)(() =>
                        {
                            try { __instance.PressNumberButton(floor); }
                            catch (Exception e) { Plugin.Find("elevator button failed: " + e.Message); }
                        }));
                    }
                    // stop the auto text from resetting the label, then label the button
                    foreach (MenuAutoTextController amt in b.GetComponentsInChildren<MenuAutoTextController>(true))
                    {
                        amt.enabled = false;
                    }
                    // Only the first text component found, inactive ones included, gets the label;
                    // a copy without one keeps the text it was copied with.
                    TMPro.TextMeshProUGUI tx = b.GetComponentInChildren<TMPro.TextMeshProUGUI>(true);
                    if (tx != null)
                    {
                        tx.text = "B" + -floor;
                    }
                    made++;
                }
                else
                {
                    b = existing.gameObject;
                }
                // New and reused buttons are both activated here, which undoes the hiding above
                // for the floors this building has.
                b.SetActive(true);
                // Moves the button into the child slot that B2 holds at this moment, so it always
                // ends up directly next to B2 in the panel's child order.
                b.transform.SetSiblingIndex(proto.GetSiblingIndex());
                shown++;
            }
            // Logs only when at least one deep floor is shown; made counts the copies created on
            // this call and shown counts every active one, e.g. a reused B3 plus a new B4 gives 2
            // (1 new), floors -4,-3.
            if (shown > 0)
            {
                Plugin.Find(string.Format("elevator panel: {0} basement buttons below B2 ({1} new), floors {2}", shown, made, string.Join(",", wanted)));
            }
        }
        catch (Exception e)
        {
            Plugin.Find("elevator buttons could not be added: " + e.GetType().Name + " " + e.Message);
        }
    }
}

// Turns building entrances towards the middle of the city. The pass runs once per
// generated city, after the pathfinding map has been compiled.
[HarmonyLib.HarmonyPatch(typeof(PathFinder), nameof(PathFinder.CompilePathFindingMap))]
static class FacingPatch
{
    /// <summary>
    /// Runs on every compile of the pathfinding map; Pass itself decides whether this call is the
    /// one for a newly generated city.
    /// </summary>
    static void Postfix() { Facing.Pass("after the pathfinding map"); }
}

static class Facing
{
    /// <summary>
    /// Counters for the current city, cleared by Reset; logged caps the per-building lines that
    /// Line writes.
    /// </summary>
    static int turned, kept, reverted, logged;
    static int early;
    /// <summary>
    /// The CityConstructor is found once and then reused, so Generating does not search the scene
    /// on every call.
    /// </summary>
    static CityConstructor cached;
    /// <summary>
    /// Set once a pass has run, so later compiles of the map in the same city leave the entrances
    /// alone; cleared by NewCity and Report.
    /// </summary>
    static bool donePass;
    internal static void Reset() { turned = kept = reverted = logged = early = 0; }
    /// <summary>
    /// Unlike Reset, this also rearms the pass, which suits the start of a new city.
    /// </summary>
    internal static void NewCity() { Reset(); donePass = false; }

    // true while a new city is being generated
    static bool Generating()
    {
        // WasCollected catches a wrapper whose native object was collected, so a stale constructor
        // is searched for again.
        if (cached == null || cached.WasCollected)
        {
            cached = UnityEngine.Object.FindObjectOfType<CityConstructor>();
        }
        // With no CityConstructor in the scene this returns false, and Pass then does nothing.
        return cached != null && cached.generateNew;
    }

    // The street beside a building in the direction (dx,dy). Only outside tiles ahead of the
    // building's tile in that direction count, and only within the cone where the distance
    // along the direction is at least the distance to the side. Of the nearest such tiles,
    // the street owning the most of them wins; count returns how many that was.
    static StreetController StreetBeside(NewBuilding b, int dx, int dy, out int count)
    {
        count = 0;
        // Only the outside tiles of the building's own city tile are searched, so a street counts
        // only if it lies on them.
        var set = b.cityTile.outsideTiles;
        if (set == null)
        {
            return null;
        }
        UnityEngine.Vector3Int c = b.globalTileCoords;
        int best = int.MaxValue;
        var candidates = new List<(StreetController s, int d)>();
        foreach (NewTile t in set)
        {
            if (t == null || t.streetController == null)
            {
                continue;
            }
            int x = t.globalTileCoord.x - c.x;                    // tiles from the building's tile
            int y = t.globalTileCoord.y - c.y;
            // For direction (1,0), a tile at offset (2,1) has along 2 and side 1 and is kept,
            // while one at (1,2) has along 1, below side 2, and is dropped; for (0,-1) along is
            // -y, so tiles with a smaller y count as ahead.
            int along = dx != 0 ? x * dx : y * dy;
            int side = dx != 0 ? System.Math.Abs(y) : System.Math.Abs(x);
            if (along <= 0 || along < side)                       // behind the building, or further to the side than ahead
            {
                continue;
            }
            // Every candidate is kept with its distance, because the nearest distance, best, is
            // known only after the loop.
            candidates.Add((t.streetController, along));
            if (along < best)
            {
                best = along;
            }
        }
        if (candidates.Count == 0)
        {
            return null;
        }
        StreetController mine = null;
        int most = 0;
        // Only candidates at the smallest along distance are counted, grouped by native pointer so
        // that tiles of one street count together; on a tie the group met first in the tile set
        // wins, because a later group must beat most strictly.
        foreach (System.Linq.IGrouping<IntPtr, (StreetController s, int d)> g in candidates.Where(p => p.d == best).GroupBy(p => p.s.Pointer))
        {
            int n = g.Count();
            if (n > most)
            {
                most = n;
                mine = g.First().s;
            }
        }
        // count holds the number of nearest tiles of the winning street, or 0 together with a null
        // street when no tile fits.
        count = most;
        return mine;
    }
    static void Line(string s)
    {
        // Lines are counted across the whole pass since the last Reset; the pass summary goes to
        // Plugin.Find directly and is never capped.
        if (logged < 60)            // a city has hundreds of buildings; do not spam the log file
        {
            logged++;
            Plugin.Find(s);
        }
    }
    internal static void Pass(string when)
    {
        // Returns at once when the setting is off, when the pass has already run, or when no new
        // city is being generated.
        if (!Plugin.FaceCentre.Value || donePass || !Generating())
        {
            return;
        }
        try
        {
            CityData city = CityData.Instance;
            CityBuildings cb = UnityEngine.Object.FindObjectOfType<CityBuildings>();
            if (city == null || cb?.buildingDirectory == null)
            {
                return;
            }
            // Set only once the city data and the building directory exist, so a call that finds
            // either missing leaves the pass for a later compile.
            donePass = true;
            // The centre is in tile coordinates: a city 5 tiles wide gives 2, the middle tile,
            // while one 4 tiles wide gives 1.5, between tiles, so no building there matches the
            // centre check below.
            float cx = (city.citySize.x - 1) / 2f;
            float cy = (city.citySize.y - 1) / 2f;
            int skipped = 0;
            int considered = 0;
            // the four facing directions, in the order of NewBuilding.Direction
            int[] fdx = { 0, -1, 0, 1 };
            int[] fdy = { -1, 0, 1, 0 };
            foreach (NewBuilding b in cb.buildingDirectory)
            {
                // Boundary presets and buildings with no city tile are skipped and not counted at
                // all.
                if (b == null || b.preset == null || b.preset.boundary || b.preset.boundaryCorner || b.cityTile == null)
                {
                    continue;
                }
                UnityEngine.Vector2Int cc = b.cityTile.cityCoord;
                float x = cx - cc.x;
                float y = cy - cc.y;
                if (UnityEngine.Mathf.Abs(x) < 0.01f && UnityEngine.Mathf.Abs(y) < 0.01f)
                {
                    kept++;           // on the centre tile there is no direction towards the centre
                    continue;
                }
                considered++;
                var order = new List<int>(4) { 0, 1, 2, 3 };
                // Sorts the four directions by how far each points toward the centre, largest dot
                // product first. For a centre of (2,2) and a building at (0,1), x is 2 and y is 1,
                // so the scores are 2 for (1,0), 1 for (0,1), -1 for (0,-1) and -2 for (-1,0),
                // giving the order 3, 2, 0, 1. List.Sort is not stable, so equal scores, as on a
                // diagonal, may come in either order.
                order.Sort((a, z) => (fdx[z] * x + fdy[z] * y).CompareTo(fdx[a] * x + fdy[a] * y));
                int pick = -1;
                StreetController street = null;
                // Takes the first direction in that order with a street beside it, so a building
                // with no street on its centre side may end up facing away from the centre.
                foreach (int p in order)
                {
                    street = StreetBeside(b, fdx[p], fdy[p], out _);
                    if (street != null)
                    {
                        pick = p;
                        break;
                    }
                }
                NewBuilding.Direction was = b.facing;
                StreetController oldStreet = b.street;
                if (pick < 0)
                {
                    // Counted as skipped (and in early, for Report) and as kept, so the kept
                    // total in the summary includes these buildings.
                    skipped++; early++;
                    kept++;
                    Line($"[ENTRANCES] {b.preset.name} {cc.x},{cc.y} kept {was}: no street beside it on any side");
                    continue;
                }
                // A building that already faces the picked side is left untouched, and its street
                // stays unchanged too.
                if ((int)was == pick)
                {
                    kept++;
                    continue;
                }
                try
                {
                    // The street is assigned after SetFacing, and the facing is then read back, so
                    // a call that left it unchanged is treated as a failure and undone below.
                    b.SetFacing((NewBuilding.Direction)pick, true);
                    b.street = street;
                    if ((int)b.facing != pick)
                    {
                        throw new Exception("facing did not change");
                    }
                    turned++;
                    Line($"[ENTRANCES] {b.preset.name} {cc.x},{cc.y} turned {was} -> {b.facing} ({(pick == order[0] ? "faces the centre" : "nearest street side to the centre")}), street {oldStreet?.name ?? "none"} -> {street.name}");
                }
                catch (Exception e)
                {
                    // Restores the old facing and street; any failure while restoring is
                    // swallowed, so the loop goes on with the next building.
                    try { b.SetFacing(was, true); b.street = oldStreet; } catch { }
                    reverted++;
                    Line($"[ENTRANCES] {b.preset.name} {cc.x},{cc.y} REVERTED to {was}: {e.Message}");
                }
            }
            Plugin.Find(string.Format(
                "[ENTRANCES] {0}: {1} buildings checked, {2} turned towards the centre, {3} kept (already right, or centre tile), {4} with no street on any side, {5} reverted",
                when, considered, turned, kept, skipped, reverted));
        }
        catch (Exception e)
        {
            Plugin.Find("[ENTRANCES] pass failed: " + e.GetType().Name + " " + e.Message);
        }
    }
    /// <summary>
    /// Hands the counters to Results.Add, with success meaning at least one entrance turned, then
    /// clears them and rearms the pass for the next city.
    /// </summary>
    internal static void Report()
    {
        if (Plugin.FaceCentre.Value)
        {
            Results.Add(
                "Entrances Face Centre",
                turned > 0,
                turned > 0
                    ? $"{turned} entrances turned to the centre, {kept} kept, {reverted} reverted"
                    : turned + kept == 0
                        ? "the game did not work out any entrance while this city was made"
                        : early == kept
                            ? $"{kept} buildings checked while their buildings were picked, before the streets were linked to the tiles (no street known on any side yet), so nothing could be turned safely"
                            : $"{kept} buildings checked, none had a street on its centre side (or already faced it); {early} had no street data yet",
                true);
        }
        Reset();
        donePass = false;
    }
}

// Logs the fog, camera and volume settings once in the editor and once in play mode,
// so the haze over the city can be diagnosed.
static class HazeProbe
{
    /// <summary>
    /// These flags are only ever set, never cleared, so each dump happens at most once per run.
    /// </summary>
    static bool editorDone = false, playDone = false;
    static float next = 0; static float editorAt = -1f, playAt = -1f;     // delayed dump: lighting presets arrive a few seconds after the editor opens

    // checks once a second whether a dump is due
    internal static void Poll()
    {
        // unscaledTime keeps running while the game is paused or time-scaled, so neither these
        // checks nor the delays below stall.
        if (UnityEngine.Time.unscaledTime < next)
        {
            return;
        }
        next = UnityEngine.Time.unscaledTime + 1.0f;
        try
        {
            SessionData sd = SessionData.Instance;
            bool editing = sd != null && sd.isCityEdit;
            bool playing = sd != null && sd.startedGame && !editing;
            // The first due tick in the editor only arms the timer, and a later tick at or after
            // that time dumps; if editing is first seen at 100.3 s, the dump comes at the first
            // check from 108.3 s on.
            if (editing && !editorDone)
            {
                if (editorAt < 0) { editorAt = UnityEngine.Time.unscaledTime + 8f; }   // lighting presets arrive a few seconds after the editor opens
                else if (UnityEngine.Time.unscaledTime >= editorAt) { editorDone = true; Dump("editor"); }
            }
            // Leaving edit mode before the dump disarms the timer, so the full delay starts again
            // when editing resumes.
            if (!editing) { editorAt = -1f; }
            if (playing && !playDone)
            {
                // Play works the same way as the editor, with a 15 second delay.
                if (playAt < 0) { playAt = UnityEngine.Time.unscaledTime + 15f; }
                else if (UnityEngine.Time.unscaledTime >= playAt) { playDone = true; Dump("play"); }
            }
            if (!playing) { playAt = -1f; }
        }
        catch (Exception e) { editorDone = playDone = true; Plugin.Find("[HAZE] measure failed: " + e.GetType().Name + " " + e.Message); }
    }
    /// <summary>
    /// Each message is prefixed with the tag and the phase, "editor" or "play".
    /// </summary>
    static void L(string where, string s) => Plugin.Find("[HAZE] " + where + " | " + s);
    static void Dump(string w)
    {
        // The global RenderSettings fog and ambient values are logged first, before any camera or
        // volume.
        L(w, string.Format("RenderSettings fog {0}, mode {1}, colour {2}, density {3}, start {4}, end {5}, ambient {6} {7}",
            UnityEngine.RenderSettings.fog, UnityEngine.RenderSettings.fogMode, UnityEngine.RenderSettings.fogColor,
            UnityEngine.RenderSettings.fogDensity, UnityEngine.RenderSettings.fogStartDistance,
            UnityEngine.RenderSettings.fogEndDistance, UnityEngine.RenderSettings.ambientMode,
            UnityEngine.RenderSettings.ambientLight));
        // cameras, then volumes
        foreach (UnityEngine.Camera c in UnityEngine.Camera.allCameras)
        {
            if (c == null) { continue; }
            string hd = "";
            // A camera whose HD data cannot be read is still logged, only without the HD part.
            try
            {
                UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData d = c.GetComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalCameraData>();
                if (d != null)
                {
                    hd = string.Format(", HD clear {0}, bg {1}, volume layers {2}, anchor {3}",
                        d.clearColorMode, d.backgroundColorHDR, d.volumeLayerMask.value,
                        d.volumeAnchorOverride != null ? d.volumeAnchorOverride.name : "camera");
                }
            }
            catch { }
            L(w, string.Format("camera '{0}' on {1}, clear {2}, bg {3}, near {4}, far {5}, depth {6}, mask {7}, pos {8}{9}",
                c.name, c.enabled, c.clearFlags, c.backgroundColor, c.nearClipPlane, c.farClipPlane, c.depth,
                c.cullingMask, c.transform.position, hd));
        }
        foreach (UnityEngine.Rendering.Volume v in UnityEngine.Object.FindObjectsOfType<UnityEngine.Rendering.Volume>())
        {
            if (v == null) { continue; }
            // Reading profile when no instance exists would create one, so the shared profile is
            // read instead.
            var vp = v.HasInstantiatedProfile() ? v.profile : v.sharedProfile;
            L(w, string.Format("volume '{0}' on {1}, global {2}, weight {3}, priority {4}, layer {5}, profile '{6}'",
                v.name, v.enabled && v.gameObject.activeInHierarchy, v.isGlobal, v.weight, v.priority,
                v.gameObject.layer, vp != null ? vp.name : "none"));
            // A volume without a profile still gets its own line, but has no components to list.
            if (vp == null) { continue; }
            foreach (UnityEngine.Rendering.VolumeComponent vc in vp.components)
            {
                if (vc == null) { continue; }
                string extra = "";
                // Each component is tried against the listed HDRP types; other types are logged
                // with only their type name and active flag.
                var fog = vc.TryCast<UnityEngine.Rendering.HighDefinition.Fog>();
                if (fog != null)
                {
                    extra = ": enabled " + Ov(fog.enabled.overrideState, fog.enabled.value)
                        + ", mean free path " + Ov(fog.meanFreePath.overrideState, fog.meanFreePath.value)
                        + ", base height " + Ov(fog.baseHeight.overrideState, fog.baseHeight.value)
                        + ", max height " + Ov(fog.maximumHeight.overrideState, fog.maximumHeight.value)
                        + ", max distance " + Ov(fog.maxFogDistance.overrideState, fog.maxFogDistance.value)
                        + ", tint " + Ov(fog.tint.overrideState, fog.tint.value)
                        + ", colour mode " + Ov(fog.colorMode.overrideState, fog.colorMode.value)
                        + ", colour " + Ov(fog.color.overrideState, fog.color.value)
                        + ", albedo " + Ov(fog.albedo.overrideState, fog.albedo.value)
                        + ", volumetric " + Ov(fog.enableVolumetricFog.overrideState, fog.enableVolumetricFog.value)
                        + ", depth extent " + Ov(fog.depthExtent.overrideState, fog.depthExtent.value);
                }
                var ex = vc.TryCast<UnityEngine.Rendering.HighDefinition.Exposure>();
                if (ex != null)
                {
                    // The exposure limits are printed as bare values, without the override mark
                    // that Ov adds.
                    extra = string.Format(": mode {0}, fixed {1}, compensation {2}, limit {3}..{4}",
                        Ov(ex.mode.overrideState, ex.mode.value), Ov(ex.fixedExposure.overrideState, ex.fixedExposure.value),
                        Ov(ex.compensation.overrideState, ex.compensation.value), ex.limitMin.value, ex.limitMax.value);
                }
                var ve = vc.TryCast<UnityEngine.Rendering.HighDefinition.VisualEnvironment>();
                if (ve != null)
                {
                    extra = string.Format(": sky {0}, ambient mode {1}",
                        ve.skyType.value, ve.skyAmbientMode.value);
                }
                var tm = vc.TryCast<UnityEngine.Rendering.HighDefinition.Tonemapping>();
                if (tm != null)
                {
                    extra = ": mode " + Ov(tm.mode.overrideState, tm.mode.value);
                }
                var ca = vc.TryCast<UnityEngine.Rendering.HighDefinition.ColorAdjustments>();
                if (ca != null)
                {
                    extra = string.Format(": post exposure {0}, contrast {1}, saturation {2}, filter {3}",
                        Ov(ca.postExposure.overrideState, ca.postExposure.value),
                        ca.contrast.value, ca.saturation.value, ca.colorFilter.value);
                }
                // One line per component, under the name of the profile it belongs to.
                L(w, string.Format("   '{0}' {1} active {2}{3}", vp.name,
                    vc.GetIl2CppType().Name, vc.active, extra));
            }
        }
        // what the session object thinks
        try
        {
            SessionData sd = SessionData.Instance;
            UnityEngine.Rendering.HighDefinition.Fog sf = sd != null ? sd.volFog : null;
            L(w, "session fog object " + (sf != null ? sf.name : "none"));
        }
        catch (Exception e) { L(w, "session fog object unreadable: " + e.Message); }
    }
    /// <summary>
    /// Puts a value in parentheses when its override flag is off, so a density of 0.5 that is not
    /// overridden reads (0.5), and reads 0.5 when it is overridden.
    /// </summary>
    static string Ov<T>(bool overrideState, T value) => overrideState ? $"{value}" : $"({value})";
}
