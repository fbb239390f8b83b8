/*
 * Adds two buttons to the city editor's building row, plus an optional left panel, that change the
 * highlighted tile and its building. Build copies an existing menu row once, wires both buttons
 * and the panel to the shared click handler, and links keyboard and gamepad focus into the menu.
 * Show is the single refresh point: it stores the tile that later presses act on, rewrites every
 * label from Value and re-links focus. Press sends each mode index to a tile step, an interiors
 * record, a lobby-material or grime change, or an exterior change followed by a model rebuild.
 * Poll re-runs Show while the panel is open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SoDCityDensity
{
    // The city editor has a 'Building Look' pick-row: it chooses what the next button does to
    // the highlighted building - re-roll its outside look, or step its style / colour scheme /
    // exterior wall. Copy of the row, so the menu's own geometry fits.
    internal static class BuildingLook
    {
        /// <summary>
        /// Also serves as the built-once flag: Build returns early while this row is still alive.
        /// </summary>
        static GameObject row;
        static ButtonController modeBtn, actBtn;
        static TextMeshProUGUI modeText, actText;
        /// <summary>
        /// A mode's position in this array is also its number in Value and Press, and its panel row
        /// index. Entries 0 and 1 act on the tile, and the rest act on its building.
        /// </summary>
        static readonly string[] Modes = { "Land Value", "Density", "Random Look", "Style", "Colours", "Wall", "Interiors", "Re-roll Interiors", "Lobby Walls", "Lobby Floor", "Lobby Ceiling", "Cleanliness" };
        static readonly string[] Grime = { "Clean", "Mostly Clean", "Dirty", "Very Dirty", "Filthy" };
        /// <summary>
        /// Index into Modes for the row's pick button. Pick wraps it with modulo, so it stays in
        /// range.
        /// </summary>
        static int mode;
        /// <summary>
        /// Times of the last press, in unscaled seconds, for the 0.25 s debounce in Press and Pick.
        /// The value -1 means no press has happened yet.
        /// </summary>
        static float lastPress = -1f, lastMode = -1f;
        static List<MaterialGroupPreset> floors, ceilings;

        // The row uses a real onClick listener, and the editor remembers the last tile it showed.
        static CityTile shown;
        /// <summary>
        /// Filled lazily by Lists and sorted by name, so Next steps through them in a fixed order.
        /// </summary>
        static List<DesignStylePreset> styles;
        static List<ColourSchemePreset> colours;
        static List<MaterialGroupPreset> walls;
        // The panel's rows
        static RectTransform panelRt;
        /// <summary>
        /// Has one entry per mode, in Modes order. It holds null where a copied row had fewer than
        /// two buttons, so the indices stay aligned with the modes.
        /// </summary>
        static readonly List<TextMeshProUGUI> panelTexts = new List<TextMeshProUGUI>();
        /// <summary>
        /// lastPanel debounces TogglePanel. nextRefresh is the unscaled time before which Poll does
        /// nothing.
        /// </summary>
        static float lastPanel = -1f, nextRefresh;
        // Sentinels passed as 'what'
        const int RandomAll = 100, LockTile = 101;
        static TextMeshProUGUI lockText;

        /// <summary>
        /// Checks both the managed reference and whether the wrapped native object has been
        /// collected.
        /// </summary>
        static bool Alive(UnityEngine.Object o) => o != null && !o.WasCollected;

        internal static void Build(PrototypeDebugPanel panel, Transform src, Transform box, GameObject after)
        {
            try
            {
                // Runs only once while the row exists, and does nothing when the option is off.
                if (!Plugin.EditorBuildingLook.Value || Alive(row)) return;
                var r = TileEdit.CopyRow(src, box, after, "BuildingLookRow", out var bA, out var bB);
                if (r == null) return;
                // The codes -1 and -2 choose what the click listener in Setup does. -1 is the pick
                // or panel-toggle button, and -2 is the act button, which presses the current
                // mode.
                modeBtn = Setup(bA, "BuildingLookPickButton", -1, out modeText);
                actBtn = Setup(bB, "BuildingLookChangeButton", -2, out actText);
                row = r;
                MakePanel(box, r);
                // The container is enlarged by the new row's height so the rows below it are not
                // overlapped.
                TileEdit.Grow(box, panel.transform, TileEdit.RowHeight(r, box));
                // The buttons of the row the copy was placed after become the 'up' targets in
                // Link.
                Link(after.GetComponentsInChildren<ButtonController>(true));
                // Show(null) fills the labels with the prompts for choosing a tile.
                Show(null);
                Plugin.Find("City Editor building look row added at " + TileEdit.Where(r));
                // Diagnostics only: this logs the world-space bottom edge of buttons named like
                // finalise or back, next to the screen height. An exception here is swallowed so
                // the row stays added.
                try
                {
                    var found = new StringBuilder();
                    foreach (var g in panel.GetComponentsInChildren<ButtonController>(true))
                    {
                        string n = g.name ?? "";
                        if (n.IndexOf("Finali", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("Back", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            var corners = new Il2CppStructArray<Vector3>(4);
                            g.GetComponent<RectTransform>().GetWorldCorners(corners);
                            found.Append(string.Format("{0} bottom y {1:0} (screen height {2}); ", n, corners[0].y, Screen.height));
                        }
                    }
                    Plugin.Find("City Editor bottom buttons: " + (found.Length > 0 ? found.ToString() : "none found"));
                }
                catch { }
            }
            catch (Exception ex) { Plugin.Find("City Editor building look row could not be added: " + ex.GetType().Name + " " + ex.Message); }
        }

        /// <summary>
        /// Makes a copied button independent. It is renamed, activated, rescaled, and given a label
        /// and a fresh click handler chosen by 'what'.
        /// </summary>
        static ButtonController Setup(ButtonController b, string name, int what, out TextMeshProUGUI text, string title = "")
        {
            b.gameObject.name = name;
            b.gameObject.SetActive(true);
            b.transform.localScale = Vector3.one;
            text = RowLayout.ButtonText(b.gameObject, title);
            if (b.button != null)
            {
                // The copied button brings its source's listeners with it. Replacing the event
                // drops them, so a click does only what is added here.
                b.button.onClick = new Button.ButtonClickedEvent();
                // Negative codes toggle the panel whenever the panel exists. Without a panel, -1
                // cycles the mode and -2 presses the current mode. A code of 0 or more presses
                // that mode or sentinel directly.
                b.button.onClick.AddListener(new Action(delegate { if (what <= -1 && Alive(panelRt)) TogglePanel(); else if (what == -1) Pick(); else Press(what >= 0 ? what : mode); }));
                b.button.interactable = true;
                try { b.SetInteractable(true); } catch { }
            }
            return b;
        }

        // Our two buttons are linked below the first two buttons of the row above them.
        static void Link(ButtonController[] top)
        {
            try
            {
                // Needs at least two buttons above the new row and both of its own buttons.
                // Otherwise the navigation is left unchanged.
                if (top.Length < 2 || modeBtn?.button == null || actBtn?.button == null) return;
                var firstUpper = top[0].button;
                var secondUpper = top[1].button;
                var pick = modeBtn.button;
                var act = actBtn.button;
                if (firstUpper == null || secondUpper == null) return;
                var navA = firstUpper.navigation;
                var navB = secondUpper.navigation;
                if (navA.mode != Navigation.Mode.Explicit)
                {
                    // If the menu never wired those, don't detach them
                    pick.navigation = new Navigation { mode = Navigation.Mode.Automatic };
                    act.navigation = new Navigation { mode = Navigation.Mode.Automatic };
                    return;
                }
                // The pick button goes up to the first upper button and right to the act button.
                // The act button goes up to the second upper button and left to pick. Both take
                // over the down targets the upper buttons had.
                pick.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = firstUpper, selectOnDown = navA.selectOnDown, selectOnRight = act };
                act.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = secondUpper, selectOnDown = navB.selectOnDown ?? navA.selectOnDown, selectOnLeft = pick };
                // Navigation is a struct, so each changed copy has to be written back to its
                // Selectable.
                navA.selectOnDown = pick;
                firstUpper.navigation = navA;
                navB.selectOnDown = act;
                secondUpper.navigation = navB;
            }
            catch (Exception ex) { Plugin.Find("City Editor building look links: " + ex.GetType().Name + " " + ex.Message); }
        }

        // The menu appends rows and places them top-down, reusing each row's own anchors to
        // find its place. So after its rows are placed: find the Selectable that sits right
        // below ours, and put our two buttons above it.
        static void LinkDown()
        {
            try
            {
                // Show calls this on every refresh, so it runs again after the menu places its
                // rows. Any error is ignored.
                if (!Alive(row) || modeBtn?.button == null || actBtn?.button == null) return;
                var box = row.transform.parent;
                float rowY = row.GetComponent<RectTransform>().position.y;
                Selectable below = null;
                // Keeps the highest Selectable that lies below the row. Unity world y grows
                // upward, so this is the nearest control underneath.
                float belowY = float.MinValue;
                foreach (var s in box.GetComponentsInChildren<Selectable>(false))
                {
                    if (s == null || !s.isActiveAndEnabled || !s.interactable || s.transform.IsChildOf(row.transform)) continue;
                    float y = s.transform.position.y;
                    if (y >= rowY - 1f) continue;     // at or above ours (ours may not be placed yet)
                    if (y > belowY) { belowY = y; below = s; }
                }
                var pick = modeBtn.button;
                var act = actBtn.button;
                var nP = pick.navigation;
                var nA = act.navigation;
                if (nP.mode != Navigation.Mode.Explicit) return;
                // When nothing lies below, the down links set up in Link are kept.
                nP.selectOnDown = below ?? nP.selectOnDown;
                nA.selectOnDown = below ?? nA.selectOnDown;
                pick.navigation = nP;
                act.navigation = nA;
                // The control below gets its up link pointed at the pick button only if it already
                // uses explicit navigation.
                if (below != null && below.navigation.mode == Navigation.Mode.Explicit)
                {
                    var nB = below.navigation;
                    nB.selectOnUp = pick;
                    below.navigation = nB;
                }
            }
            catch { }
        }

        // A left-edge panel holding an exact copy of the look row plus one row per option, so
        // the room is found by picking an option and seeing it applied. Copying the row
        // keeps Unity's anchors, spacing and button focus direction.
        static void MakePanel(Transform box, GameObject src)
        {
            // If anything fails, panelRt is set to null. The row buttons then fall back to plain
            // pick and act.
            try
            {
                var size = src.GetComponent<RectTransform>().rect;
                // A size that cannot be measured falls back to 560 wide or 60 high. There is room
                // for one row per mode, plus the random row and the lock row.
                panelRt = LeftPanel.Make(box, "BuildingLookLeftPanel", size.width > 50 ? size.width : 560f, size.height > 10 ? size.height : 60f, Modes.Length + 2);
                if (panelRt == null) return;
                panelTexts.Clear();
                var reRow = RowLayout.Clone(src, panelRt, "BuildingLookRandomRow");
                reRow.transform.localScale = Vector3.one;
                LeftPanel.Fit(reRow);
                UiText.FitAll(reRow);
                Help.Add(reRow, "Rolls a new random outside look, colours and wall for this building.");
                var ub = reRow.GetComponentsInChildren<ButtonController>(true);
                // In the random row, both buttons send RandomAll. The first is labelled 'Random
                // Outside' and the second 'Roll all'.
                for (int j = 0; j < ub.Length && j < 2; j++)
                    Setup(ub[j], "BuildingLookRandom" + j, RandomAll, out _, j == 0 ? "Random Outside" : "Roll all");
                var lockRow = RowLayout.Clone(src, panelRt, "BuildingLookLockRow");
                lockRow.transform.localScale = Vector3.one;
                LeftPanel.Fit(lockRow);
                UiText.FitAll(lockRow);
                Help.Add(lockRow, "Keeps this building and its outside look when you press Randomize Buildings or generate the city again.");
                var lb = lockRow.GetComponentsInChildren<ButtonController>(true);
                for (int j = 0; j < lb.Length && j < 2; j++)
                {
                    // Both lock buttons send LockTile. Only the second label is kept, and Show
                    // rewrites it with the lock state.
                    Setup(lb[j], "BuildingLookLock" + j, LockTile, out var lt, j == 0 ? "Lock tile" : "Off");
                    if (j == 1) lockText = lt;
                }
                for (int i = 0; i < Modes.Length; i++)
                {
                    var nr = RowLayout.Clone(src, panelRt, "BuildingLookPanelRow" + i);
                    nr.transform.localScale = Vector3.one;
                    LeftPanel.Fit(nr);
                    UiText.FitAll(nr);
                    Help.Add(nr, Help.LookTexts[i]);
                    var bs = nr.GetComponentsInChildren<ButtonController>(true);
                    // The null keeps the list indices aligned with Modes even when a row is
                    // skipped.
                    if (bs.Length < 2) { panelTexts.Add(null); continue; }
                    // The code 1000 is only a placeholder. The handler set by Setup is replaced at
                    // once by one that presses mode i.
                    Setup(bs[0], "BuildingLookName" + i, 1000, out _, Modes[i]);
                    if (bs[0].button != null)
                    {
                        bs[0].button.onClick = new Button.ButtonClickedEvent();
                        // Copies the loop variable so each row's delegate keeps its own mode
                        // index.
                        int k = i;
                        bs[0].button.onClick.AddListener(new Action(delegate { Press(k); }));
                    }
                    // The value button passes i, so pressing it also applies mode i.
                    Setup(bs[1], "BuildingLookValue" + i, i, out var tx);
                    panelTexts.Add(tx);
                }
                // The panel is tied to the pick button, and ClosePanel is its close action.
                if (modeBtn != null) Help.Panel(panelRt, modeBtn.gameObject, ClosePanel);
            }
            catch (Exception ex) { Plugin.Find("Edit Looks panel could not be made: " + ex.GetType().Name + " " + ex.Message); panelRt = null; }
        }

        static void TogglePanel()
        {
            float now = Time.unscaledTime;
            // Uses unscaled time, so the debounce still works while the game's time scale is zero.
            if (lastPanel >= 0 && now - lastPanel < 0.25f) return;
            lastPanel = now;
            bool want = !panelRt.gameObject.activeSelf;
            // Closes the other left panel before opening this one, so only one left panel is shown
            // at a time.
            if (want) OptionsPage.Editor.CloseLeft();
            panelRt.gameObject.SetActive(want);
            // Moves focus into the panel, with the pick button as a reference, so controller input
            // can reach the rows.
            if (want) LeftPanel.Focus(panelRt, modeBtn?.button);
            Show(shown);
            Plugin.Find("Edit Looks panel " + (want ? "open" : "closed"));
        }

        internal static void ClosePanel()
        {
            if (Alive(panelRt) && panelRt.gameObject.activeSelf) { panelRt.gameObject.SetActive(false); Show(shown); }
        }

        static void Pick()
        {
            float now = Time.unscaledTime;
            if (lastMode >= 0 && now - lastMode < 0.25f) return;
            lastMode = now;
            // With 12 modes, mode 11 wraps back to 0.
            mode = (mode + 1) % Modes.Length;
            Show(shown);
        }

        static string Short(UnityEngine.Object o, int max = 30) => o == null ? "-" : Cut(o.name ?? "-", max);
        /// <summary>
        /// Trims to max characters and ends with a dot. For example, "Concrete Grey" with max 5
        /// becomes "Conc.".
        /// </summary>
        static string Cut(string n, int max) => n.Length <= max ? n : n.Substring(0, max - 1) + ".";

        // What a mode would set next on this tile
        static string Value(CityTile tile, int m)
        {
            var b = tile != null && !tile.WasCollected ? tile.building : null;
            // Modes 0 and 1 only need a live tile, while the other modes need its building as
            // well. Otherwise a prompt is returned that depends on which of the two the mode
            // needs.
            if (!(b != null && !b.WasCollected) && !(tile != null && !tile.WasCollected && m < 2)) return m < 2 ? "Select a tile" : "Select a building";
            var city = Interiors.City();
            // e may be null when no interiors record exists for this coordinate. Modes 6 and 7
            // then show Auto or the roll prompt.
            var e = Interiors.Get(city, tile.cityCoord.x, tile.cityCoord.y);
            switch (m)
            {
                // The tile values are clamped into the name tables: 0 to 4 for land value and 0 to
                // 3 for density.
                case 0: return TileEdit.LNames[Math.Clamp((int)tile.landValue, 0, 4)];
                case 1: return TileEdit.DNames[Math.Clamp((int)tile.density, 0, 3)];
                case 2: return "Roll new look";
                case 3: return Short(b.designStyle);
                case 4: return Short(b.colourScheme);
                case 5: return Short(b.extWallMaterial);
                case 6: return Cut(e?.Style ?? "Auto", 30);
                case 7: return e != null && e.Salt != 0 ? "Rolled #" + e.Salt + ", shows in play" : "Roll (shows in play)";
                case 8: return Short(b.defaultWallMaterial);
                case 9: return Short(b.floorMaterial);
                case 10: return Short(b.ceilingMaterial);
                default: return Grime[GrimeIndex(b)];
            }
        }

        // Keep the row up to date with the highlighted building (the menu wipes edited rows)
        internal static void Show(CityTile tile)
        {
            shown = tile;
            // While the panel exists, the row's left button only opens the panel. It shows 'Edit
            // Looks' instead of the mode name, and the act button shows Open or Close.
            if (Alive(modeText)) modeText.text = Alive(panelRt) ? "Edit Looks" : "Edit: " + Modes[mode];
            var val = Value(tile, mode);
            if (Alive(actText)) actText.text = Alive(panelRt) ? (panelRt.gameObject.activeSelf ? "Close" : "Open") : val;
            if (Alive(panelRt))
                for (int i = 0; i < panelTexts.Count; i++)
                    if (panelTexts[i] != null && Alive(panelTexts[i])) panelTexts[i].text = Value(tile, i);
            // The lock label is set even when no tile is shown; it then reads 'Off'.
            if (lockText != null && Alive(lockText)) lockText.text = tile != null && !tile.WasCollected && Locks.IsLocked(tile) ? "Locked (press to unlock)" : "Off";
            if (modeBtn != null && Alive(modeBtn) && modeBtn.button != null) modeBtn.button.interactable = true;
            if (actBtn != null && Alive(actBtn) && actBtn.button != null) actBtn.button.interactable = true;
            // They must also be ticked on ButtonController - the focus system skips objects
            // it does not consider interactable, so a styled-but-unticked button is skipped
            foreach (var bb in new[] { modeBtn, actBtn })
            {
                if (bb != null && Alive(bb))
                    try { if (!bb.interactable) bb.SetInteractable(true); } catch { }
            }
            // Focus is re-linked on every refresh, because the menu may have moved rows since the
            // last one.
            LinkDown();
        }

        internal static void OnSelect(CityTile tile)
        {
            try { if (Alive(row)) Show(tile); } catch { }
        }

        static string Look(NewBuilding b)
            => "style " + Short(b.designStyle, 40) + ", colours " + Short(b.colourScheme, 40) + ", wall " + Short(b.extWallMaterial, 40) + ", seed " + b.seed;

        // Which grime step a building is at, taken from its floor material's grubiness.
        static int GrimeIndex(NewBuilding b)
        {
            // Grubiness from 0 to 1 is mapped to steps 0 to 4. For example, 0.6 times 4 is 2.4,
            // which rounds to 2, "Dirty". A missing key or an error counts as Clean.
            try { var k = b.floorMatKey; return k == null ? 0 : Math.Clamp((int)Math.Round(k.grubiness * 4f), 0, 4); }
            catch { return 0; }
        }

        // Preset lists, taken from Toolbox
        static List<MaterialGroupPreset> OfType(MaterialGroupPreset.MaterialType type)
        {
            var l = new List<MaterialGroupPreset>();
            try { foreach (var m in Toolbox.Instance.allMaterialGroups) if (m != null && m.materialType == type) l.Add(m); } catch { }
            // Sorted by name so that Next cycles through the list in a steady order.
            return l.OrderBy(m => m.name).ToList();
        }

        /// <summary>
        /// Each list is built only while it is null or empty, so a failed or empty read is tried
        /// again on the next press.
        /// </summary>
        static void Lists()
        {
            // Lobby walls and exterior walls both use the same Wall list, walls.
            if (floors == null || floors.Count == 0) floors = OfType(MaterialGroupPreset.MaterialType.Floor);
            if (ceilings == null || ceilings.Count == 0) ceilings = OfType(MaterialGroupPreset.MaterialType.Ceiling);
            if (styles == null || styles.Count == 0)
            {
                styles = new List<DesignStylePreset>();
                try { foreach (var s in Toolbox.Instance.allDesignStyles) if (s != null) styles.Add(s); } catch { }
                styles = styles.OrderBy(s => s.name).ToList();
            }
            if (walls == null || walls.Count == 0)
            {
                walls = new List<MaterialGroupPreset>();
                try { foreach (var m in Toolbox.Instance.allMaterialGroups) if (m != null && m.materialType == MaterialGroupPreset.MaterialType.Wall) walls.Add(m); } catch { }
                walls = walls.OrderBy(m => m.name).ToList();
            }
            if (colours == null || colours.Count == 0)
            {
                colours = new List<ColourSchemePreset>();
                try { foreach (var c in Resources.FindObjectsOfTypeAll<ColourSchemePreset>()) if (c != null) colours.Add(c); } catch { }
                // The same preset can come back more than once; the picker only wants each
                // scheme once
                colours = colours.GroupBy(c => c.name).Select(g => g.First()).OrderBy(c => c.name).ToList();
            }
        }

        /// <summary>
        /// Picks a random entry, trying up to six times for one whose native pointer differs from
        /// cur. A list with one entry returns that entry, and an empty list returns null.
        /// </summary>
        static T Any<T>(List<T> list, T cur) where T : UnityEngine.Object
        {
            if (list == null || list.Count == 0) return null;
            if (list.Count == 1) return list[0];
            // After six draws that all equal cur, one more unchecked draw is returned, which may
            // be cur.
            for (int tries = 0; tries < 6; tries++)
            {
                var n = list[UnityEngine.Random.Range(0, list.Count)];
                if (cur == null || n.Pointer != cur.Pointer) return n;
            }
            return list[UnityEngine.Random.Range(0, list.Count)];
        }

        /// <summary>
        /// Re-seeds the building and picks random colours and a random wall. It repeats up to six
        /// times until the look summary differs, then rebuilds the model once.
        /// </summary>
        static void RollAll(CityTile t)
        {
            var b = t.building;
            if (b == null || b.WasCollected) return;
            Lists();
            string old = Look(b);
            // Roll again until the look actually changed, up to six times
            for (int tries = 0; tries < 6; tries++)
            {
                // Random.Range with ints excludes the upper bound, so the seed is from 1 to
                // 99999998.
                b.seed = UnityEngine.Random.Range(1, 99999999).ToString();
                b.UpdateColourSchemeAndMaterials();
                var cp = Any(colours, b.colourScheme);
                if (cp != null) b.colourScheme = cp;
                var w = Any(walls, b.extWallMaterial);
                if (w != null) b.extWallMaterial = w;
                if (Look(b) != old) break;
            }
            // The model is rebuilt only after the loop, so the changed look is drawn once.
            b.SetupModel();
            Plugin.Find(string.Format("City Editor: building {0} at {1},{2} random look: {3} -> {4}", b.buildingID, t.cityCoord.x, t.cityCoord.y, old, Look(b)));
            Show(t);
        }

        /// <summary>
        /// Returns the entry after cur, matched by pointer or by name, and wraps from the last
        /// entry to the first. When cur is null or not found, i stays -1 and the first entry is
        /// returned. An empty list gives null.
        /// </summary>
        static T Next<T>(List<T> list, T cur) where T : UnityEngine.Object
        {
            if (list.Count == 0) return null;
            int i = -1;
            if (cur != null) for (int n = 0; n < list.Count; n++) if (list[n].Pointer == cur.Pointer || list[n].name == cur.name) { i = n; break; }
            return list[(i + 1) % list.Count];
        }

        // The panel's values are those it showed when it was clicked; a new match or another
        // building changes them without anything pressing a row. So while it is open they are
        // re-read at a modest rate.
        internal static void Poll()
        {
            // At most two refreshes per second, and only while the panel is visible and a live
            // tile is shown.
            if (Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + 0.5f;
            try
            {
                if (Alive(panelRt) && panelRt.gameObject.activeInHierarchy && shown != null && !shown.WasCollected)
                    Show(shown);
            }
            catch { }
        }

        /// <summary>
        /// Applies one mode, or the RandomAll or LockTile sentinel, to the tile last passed to
        /// Show. All buttons share one 0.25 s debounce, and errors are logged instead of thrown.
        /// </summary>
        static void Press(int what)
        {
            try
            {
                float now = Time.unscaledTime;
                if (lastPress >= 0 && now - lastPress < 0.25f) return;
                lastPress = now;
                var tile = shown;
                if (tile == null || tile.WasCollected) return;

                // The sentinels are checked before the range tests, because 100 and 101 would
                // otherwise match the branches below.
                if (what == RandomAll) { RollAll(tile); return; }
                if (what == LockTile) { Locks.Toggle(tile); Show(tile); return; }

                // Land value and density are steps on the tile itself
                if (what < 2) { TileEdit.StepTile(tile, what == 0); Show(tile); return; }
                // From here on, what is the mode minus two. 0 is random look, 1 style, 2 colours,
                // 3 wall, 4 interiors style, 5 interiors roll, 6 to 8 lobby walls, floor and
                // ceiling, and 9 cleanliness.
                what -= 2;
                var b = tile.building;
                if (b == null || b.WasCollected) return;
                Lists();

                // Lobby decor changes set fields on the building but do not rebuild its model. The
                // log notes that they show when the city is played.
                if (what >= 6)
                {
                    var d = "walls " + Short(b.defaultWallMaterial, 40) + ", floor " + Short(b.floorMaterial, 40) + ", ceiling " + Short(b.ceilingMaterial, 40) + ", " + Grime[GrimeIndex(b)];
                    switch (what)
                    {
                        case 6: { var m = Next(walls, b.defaultWallMaterial); if (m != null) b.defaultWallMaterial = m; break; }
                        case 7: { var m = Next(floors, b.floorMaterial); if (m != null) b.floorMaterial = m; break; }
                        case 8: { var m = Next(ceilings, b.ceilingMaterial); if (m != null) b.ceilingMaterial = m; break; }
                        // The next of the five grime levels, set on the floor, ceiling and wall keys
                        default:
                            // Steps to the next grime level and wraps. For example, from step 4 it
                            // goes to (4+1)%5 = 0, which is 0.0, Clean. From step 1 it goes to 2/4
                            // = 0.5.
                            float nextGrime = (GrimeIndex(b) + 1) % Grime.Length / (Grime.Length - 1f);
                            foreach (var mk in new[] { b.floorMatKey, b.ceilingMatKey, b.defaultWallKey })
                                if (mk != null) mk.grubiness = nextGrime;
                            break;
                    }
                    Plugin.Find(string.Format("City Editor: building {0} at {1},{2} lobby decor {3} -> walls {4}, floor {5}, ceiling {6}, {7} (shows when the city is played)",
                        b.buildingID, tile.cityCoord.x, tile.cityCoord.y, d, Short(b.defaultWallMaterial, 40), Short(b.floorMaterial, 40), Short(b.ceilingMaterial, 40), Grime[GrimeIndex(b)]));
                    Show(tile);
                    return;
                }
                if (what >= 4)
                {
                    // Interiors are recorded for the city and applied when it is played
                    Interiors.Track(Interiors.City());
                    // The edit is stored per city coordinate in the interiors record, not on the
                    // building. Changed records it.
                    var e = Interiors.Edit(tile.cityCoord.x, tile.cityCoord.y);
                    string old = $"{e.Style}/{e.Salt}";
                    if (what == 4)
                    {
                        var names = new List<string> { "Auto" };
                        names.AddRange(styles.Select(s => s.name));
                        // The cycle runs Auto, then the sorted style names, then back to Auto. A
                        // style that is not in the list gives index -1, which moves it to Auto.
                        int i = names.IndexOf(e.Style);
                        e.Style = names[(i + 1) % names.Count];
                    }
                    else e.Salt = UnityEngine.Random.Range(1, 99999);
                    // Covers both branches. The other one draws a new salt from 1 to 99998.
                    Interiors.Changed();
                    Plugin.Find(string.Format("City Editor: building {0} at {1},{2} in '{3}' interiors {4} -> {5}/{6} (applied when the city is played)",
                        b.buildingID, tile.cityCoord.x, tile.cityCoord.y, Interiors.City(), old, e.Style, e.Salt));
                    Show(tile);
                    return;
                }
                string before = Look(b);
                switch (what)
                {
                    // Re-rolls the seed and lets the building derive its colour scheme and
                    // materials again. SetupModel below then redraws it.
                    case 0: b.seed = UnityEngine.Random.Range(1, 99999999).ToString(); b.UpdateColourSchemeAndMaterials(); break;
                    case 1: { var s = Next(styles, b.designStyle); if (s != null) b.designStyle = s; break; }
                    case 2: { var c = Next(colours, b.colourScheme); if (c != null) b.colourScheme = c; break; }
                    case 3: { var m = Next(walls, b.extWallMaterial); if (m != null) b.extWallMaterial = m; break; }
                }
                // The model's child count is logged before and after SetupModel, which shows
                // whether the rebuild replaced anything.
                int oldChildren = b.transform.childCount;
                b.SetupModel();
                Plugin.Find(string.Format("City Editor: building {0} at {1},{2} {3}: {4} -> {5}; model children {6} -> {7} (lists: {8} styles, {9} colours, {10} walls)",
                    b.buildingID, tile.cityCoord.x, tile.cityCoord.y, what == 0 ? "re-rolled" : "changed", before, Look(b), oldChildren, b.transform.childCount, styles.Count, colours.Count, walls.Count));
                Show(tile);
            }
            catch (Exception ex) { Plugin.Find("Building look could not be changed: " + ex.GetType().Name + " " + ex.Message); }
        }

        // What the game then wrote for that building, so its save record can be checked not
        // to have destroyed the look that was in the city file.
        internal static void ReportSaved(NewBuilding b, CitySaveData.BuildingCitySave data)
        {
            // Called for every saved building, whether or not it is the shown one.
            Interiors.OnCitySaved();
            var t = shown;
            // Logs only when the saved building is the one on the shown tile, matched by native
            // pointer.
            if (t == null || t.WasCollected || data == null || t.building == null || t.building.Pointer != b.Pointer) return;
            Plugin.Find(string.Format("City Editor: building {0} saved with style {1}, colours {2}, wall {3}",
                b.buildingID, data.designStyle, data.colourScheme, data.extWallMaterial));
        }
    }
}
