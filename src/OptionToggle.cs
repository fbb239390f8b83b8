/*
 * Harmony patches forward every toggle change and the main menu's start to CityOptions. They apply
 * the water settings before a save loads, a new game starts or a city generates, and again after
 * finalizing. OptionsPage keeps one Open control per screen, built from a copied toggle row
 * (Build) or button row (BuildButton); both hide our rows, grow the column and try to move the
 * rows into a left panel through MakeLeft. Toggle then shows or hides that panel, or, with no
 * panel, steps through column pages of up to PerPage rows, hiding the game's rows meanwhile. The
 * SetOn and SetOff prefixes send our Open row's clicks to Toggle instead of the game.
 */
using BepInEx.Unity.IL2CPP.Utils;
using HarmonyLib;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SoDCityDensity;

// Reports every toggle change to the city options.
[HarmonyPatch(typeof(ToggleController), nameof(ToggleController.OnValueChange))]
internal static class OptionToggle
{
    private static void Postfix(ToggleController __instance)
    {
        // Any exception from CityOptions.Changed is swallowed, so it never escapes into the game's
        // own value-change handling.
        try { CityOptions.Changed(__instance); } catch {}
    }
}

// Adds our option rows once the main menu has started.
[HarmonyPatch(typeof(MainMenuController), nameof(MainMenuController.Start))]
internal static class OptionRows
{
    private static void Postfix(MainMenuController __instance)
    {
        // As a postfix this runs after the game's Start has returned.
        CityOptions.Attach(__instance);
    }
}

// The water settings are applied whenever a city is loaded, started or generated.
[HarmonyPatch(typeof(CityConstructor), nameof(CityConstructor.LoadSaveGame))]
internal static class WaterOnSave
{
    /// <summary>
    /// As a prefix this runs before the game starts reading the save.
    /// </summary>
    private static void Prefix() { CityOptions.ApplyWater("saved game loading"); }
}

[HarmonyPatch(typeof(CityConstructor), nameof(CityConstructor.LoadCityStartNewGame))]
internal static class WaterOnNewGame
{
    private static void Prefix()
    {
        // Water is applied before the count is reported and cleared; the count covers alleys
        // intercepted since GenerateNewCity's prefix last zeroed it, so three intercepted
        // SetAsAlley calls log "3 alleys …" and a count of zero logs nothing.
        CityOptions.ApplyWater("new game starting");

        // how many alleys were turned while this city was made
        if (NoAlleys.turned > 0) { Plugin.Find($"{NoAlleys.turned} alleys were made backstreets in this city"); }
        NoAlleys.turned = 0;
    }
}

[HarmonyPatch(typeof(CityConstructor), nameof(CityConstructor.GenerateNewCity))]
internal static class WaterOnGenerate
{
    private static void Prefix()
    {
        // Zeroed before generating so alleys turned in an earlier city are not counted for this
        // one.
        NoAlleys.turned = 0;
        CityOptions.ApplyWater("new city generating");
    }
}

[HarmonyPatch(typeof(CityConstructor), nameof(CityConstructor.FinalizePostSave))]
internal static class WaterAfterFinalize
{
    private static void Postfix()
    {
        // Runs after FinalizePostSave returns, applying water once more before
        // EchelonSwitch.Restore(true) is called.
        CityOptions.ApplyWater("city finished loading");

        EchelonSwitch.Restore(true);
    }
}

// ===== OPTION PAGE =====

// One button that opens a panel holding all of our option rows, instead of adding every row to the
// column the game lays out itself.
internal sealed class OptionsPage
{
    private readonly string screen;
    /// <summary>
    /// The copied toggle row in Build mode, null in BuildButton mode; Is() compares against it.
    /// </summary>
    private ToggleController pageRow;
    /// <summary>
    /// The left panel holding our rows; null when MakeLeft could not make one, which switches the
    /// page to column paging.
    /// </summary>
    private RectTransform left;
    private Tabs tabs;
    /// <summary>
    /// The Open row itself; Built and Showing are derived from it.
    /// </summary>
    private GameObject pageGo;
    /// <summary>
    /// Selected again after the panel closes or a page changes, so controller focus lands on a
    /// visible object.
    /// </summary>
    private Selectable pageSelect;
    private Transform column;
    private TextMeshProUGUI buttonText;

    private OptionsPage(string screen)
    {
        this.screen = screen;
    }

    // Closes a panel whose screen is no longer showing.
    internal static void AutoClose()
    {
        foreach (OptionsPage p in new OptionsPage[] { Menu, Editor })
        {
            // Showing is null once the Open row is destroyed or inactive in the hierarchy, so an
            // open panel whose screen was left gets closed.
            if (p.open && p.Showing == null) { p.CloseLeft(); Plugin.Find($"{p.screen}: options panel closed (screen left)"); }
        }
    }

    // A left panel left up when its screen goes back is closed rather than left to spill over the next one.
    internal void CloseLeft()
    {
        // WasCollected guards against a panel whose Unity object is already gone; open is cleared
        // before SetText so the label shows closedText.
        if (left != null && !left.WasCollected && open)
        {
            open = false;
            left.gameObject.SetActive(false);
            SetText();
        }
    }

    /// <summary>
    /// Our rows in order; row i belongs to page i / PerPage + 1.
    /// </summary>
    private readonly System.Collections.Generic.List<GameObject> ours = new();
    /// <summary>
    /// The column's own rows hidden while page two is up, re-shown and cleared when it closes.
    /// </summary>
    private readonly System.Collections.Generic.List<GameObject> hidden = new();
    private string summary = "";
    /// <summary>
    /// Time of the last accepted Toggle; -1 means none, which disables the debounce for the next
    /// call.
    /// </summary>
    private float lastToggle = -1f;

    // The Open button's label while the panel is closed.
    private string closedText = "Open";

    internal bool IsOpen => open;   // whether our panel is currently shown over this column

    internal bool Built => pageGo != null && !pageGo.WasCollected;
    /// <summary>
    /// The root transform is what Pad searches for selectables while this page is on screen.
    /// </summary>
    internal Transform Showing => pageGo != null && !pageGo.WasCollected && pageGo.activeInHierarchy ? pageGo.transform.root : null;

    /// <summary>
    /// Ceiling division, at least one: 23 rows give (23 + 10) / 11 = 3 pages, and 0 rows give 1.
    /// </summary>
    private int Pages => Math.Max(1, (ours.Count + PerPage - 1) / PerPage);

    internal void Build(Transform col, GameObject template, int index, float columnHeightBefore,
                        System.Collections.Generic.List<GameObject> rows)
    {
        column = col;
        // Build may run again on a rebuilt menu, so all per-build state is reset first.
        open = false;            // the rows of a rebuilt menu start hidden
        hidden.Clear();
        ours.Clear();
        ours.AddRange(rows);

        // Cloned from the prefab's row and slotted into the column at the given index.
        GameObject row = RowLayout.Clone(template, col, "MoreCityOptionsToggle", "More City Options");
        ToggleController t = row.GetComponent<ToggleController>();
        t.playerPrefsID = "";
        // Set without notify, so OnValueChange does not fire for the fresh clone.
        t.SetIsOnWithoutNotify(false);
        // Only the on button stays visible, and it carries the Open label.
        if (t.offButton != null) t.offButton.gameObject.SetActive(false);
        if (t.onButton != null) buttonText = RowLayout.ButtonText(t.onButton.gameObject, closedText);
        // The index is clamped to the last child: index 20 in an 8-child column becomes 7.
        row.transform.SetSiblingIndex(Math.Min(index, col.childCount - 1));
        RowLayout.FitLabel(row);

        pageRow = t;
        pageGo = row;
        pageSelect = t.onButton?.button;
        // Rows stay hidden until the panel or a page opens.
        foreach (GameObject o in ours) o.SetActive(false);
        SetText();

        // The column is grown by what this row and its pages add, measured from the prefab's row.
        float rowHeight = template.GetComponent<RectTransform>().rect.height; // the prefab's, not the clone's: a clone's live rect is 0
        LayoutElement le = template.GetComponent<LayoutElement>();
        // A positive preferred height overrides the rect height; the spacing falls back to 0
        // without a VerticalLayoutGroup.
        if (le != null && le.preferredHeight > 0) rowHeight = le.preferredHeight;
        float spacing = col.GetComponent<VerticalLayoutGroup>()?.spacing ?? 0;

        // Page one is the Open row.
        float page1 = columnHeightBefore + rowHeight + spacing;

        // Page two holds the Open row and up to one page of our rows.
        float page2 = (1 + Math.Min(ours.Count, PerPage)) * (rowHeight + spacing);

        // With a left panel our rows live there, so the column only needs page one.
        if (t.onButton != null && MakeLeft(col, template, t.onButton.gameObject, rowHeight)) page2 = 0;

        // The column grows to the taller page; in the example above max(544, 528) = 544, a growth
        // of 44 px.
        float needed = Math.Max(page1, page2);
        Layout.GrowPx(col, needed - columnHeightBefore, $"{screen}, more options row");

        Plugin.Find($"More City Options page ({screen}): {ours.Count} rows on {Pages} page(s), tallest {page2:0} px, page one {page1:0} px");
    }

    // The same as Build, but with a copy of a button row for Open instead of a toggle row.
    internal void BuildButton(Transform col, ButtonController sourceButton, GameObject rowTemplate, int index,
                              float columnHeightBefore, System.Collections.Generic.List<GameObject> rows)
    {
        column = col;
        open = false;
        hidden.Clear();
        ours.Clear();
        ours.AddRange(rows);

        // A copy of the button's own row keeps only the button itself; the other buttons in it go.
        Transform src = sourceButton.transform.parent;
        GameObject row;
        ButtonController obtn = null;
        // Pointer compares the native objects; when the button has its own parent row that row is
        // copied, otherwise the button alone is copied.
        if (src != null && src.Pointer != col.Pointer)
        {
            row = RowLayout.Clone(src.gameObject, col, "MoreCityOptionsButtonRow", null);
            foreach (ButtonController b in row.GetComponentsInChildren<ButtonController>(true))
            {
                // The first button with the source button's name is kept; each other one is
                // deactivated at once because Destroy only takes effect at the end of the frame.
                if (obtn == null && b.gameObject.name == sourceButton.gameObject.name) obtn = b;
                else { b.gameObject.SetActive(false); UnityEngine.Object.Destroy(b.gameObject); }
            }
        }
        else
        {
            row = RowLayout.Clone(sourceButton.gameObject, col, "MoreCityOptionsButtonRow", null);
            obtn = row.GetComponent<ButtonController>();
        }
        // The exception goes to the caller; nothing after this point has run.
        if (obtn == null) throw new Exception("no button in the copied row");
        obtn.gameObject.name = "MoreCityOptionsButton";
        obtn.gameObject.SetActive(true);

        // Without a layout group on the row, the button is stretched across the row by hand.
        HorizontalOrVerticalLayoutGroup hvlg = row.GetComponent<HorizontalOrVerticalLayoutGroup>();
        if (hvlg == null)
        {
            RectTransform brt = obtn.GetComponent<RectTransform>();
            if (brt != null && obtn.transform.parent != null &&
                obtn.transform.parent.Pointer == row.transform.Pointer)
            {
                // Anchors are stretched horizontally with a 6 px inset on each side; the vertical
                // anchors and offsets are kept.
                brt.anchorMin = new Vector2(0, brt.anchorMin.y);
                brt.anchorMax = new Vector2(1, brt.anchorMax.y);
                brt.offsetMin = new Vector2(6, brt.offsetMin.y);
                brt.offsetMax = new Vector2(-6, brt.offsetMax.y);
            }
        }

        LayoutElement btEle = obtn.GetComponent<LayoutElement>();
        if (btEle != null) btEle.flexibleWidth = 1;

        // The copy is shown steady and clickable: no pulsing, full alpha, raycasts on.
        foreach (JuiceController jc in row.GetComponentsInChildren<JuiceController>(true))
        {
            try { jc.pulsateActive = false; jc.pulsateOnStart = false; jc.enabled = false; } catch {}
        }
        foreach (CanvasGroup cg in row.GetComponentsInChildren<CanvasGroup>(true))
        {
            cg.alpha = 1;
            cg.interactable = true;
            cg.blocksRaycasts = true;
        }
        row.transform.localScale = Vector3.one;
        obtn.transform.localScale = Vector3.one;

        closedText = "More City Options";
        buttonText = RowLayout.ButtonText(obtn.gameObject, closedText);

        if (obtn.button != null)
        {
            // A fresh event replaces the copied listeners, so a click only runs Toggle.
            obtn.button.onClick = new Button.ButtonClickedEvent();
            obtn.button.onClick.AddListener((Action)(() => Toggle()));
            obtn.button.interactable = true;
        }
        row.transform.SetSiblingIndex(Math.Min(index, col.childCount - 1));

        // With pageRow null, Of() never matches this page, and the SetOn and SetOff prefixes leave
        // it alone.
        pageRow = null;          // driven by our button, not a toggle
        pageGo = row;
        pageSelect = obtn.button;
        foreach (GameObject o in ours) o.SetActive(false);
        SetText();

        // The column is grown by what the button row and its pages add.
        float rowHeight = rowTemplate.GetComponent<RectTransform>().rect.height;
        LayoutElement le = rowTemplate.GetComponent<LayoutElement>();
        if (le != null && le.preferredHeight > 0) rowHeight = le.preferredHeight;
        // The button row's own height, overridden by its preferred height when positive.
        float btnHeight = row.GetComponent<RectTransform>().rect.height;
        LayoutElement bLe = row.GetComponent<LayoutElement>();
        if (bLe != null && bLe.preferredHeight > 0) btnHeight = bLe.preferredHeight;
        float spacing = col.GetComponent<VerticalLayoutGroup>()?.spacing ?? 0;

        // Page one is the Open row.
        float page1 = columnHeightBefore + btnHeight + spacing;

        // Page two holds the Open row and up to one page of our rows.
        float page2 = btnHeight + spacing + Math.Min(ours.Count, PerPage) * (rowHeight + spacing);

        // With a left panel our rows live there, so the column only needs page one.
        if (MakeLeft(col, rowTemplate, sourceButton.gameObject, rowHeight))
        {
            closedText = "More City Options";
            page2 = 0;
        }

        float needed = Math.Max(page1, page2);
        Layout.GrowPx(col, needed - columnHeightBefore, $"{screen}, more options button");

        RectTransform btnRect = obtn.GetComponent<RectTransform>();
        Plugin.Find($"More City Options page ({screen}): button '{obtn.gameObject.name}' active {obtn.gameObject.activeInHierarchy}, size {(btnRect != null ? btnRect.rect.size.ToString() : "?")}, row size {row.GetComponent<RectTransform>().rect.size}");
        Plugin.Find($"More City Options page ({screen}): button row copied from '{(src != null ? src.name : "?")}', {ours.Count} rows on page two ({page2:0} px), page one {page1:0} px");
    }

    private bool MakeLeft(Transform col, GameObject rowTemplate, GameObject buttonTpl, float rowH)
    {
        // The template's width is used when over 50 px, otherwise 560.
        float w = rowTemplate.GetComponent<RectTransform>().rect.width;
        left = LeftPanel.Make(col, "CityOptionsLeftPanel", w > 50 ? w : 560, rowH, ours.Count);
        // Without a panel our rows stay in the column, and the caller keeps its page-two height.
        if (left == null) return false;
        foreach (GameObject row in ours)
        {
            // Reparented without keeping world position, then shown and fitted to the panel.
            row.transform.SetParent(left, false);
            row.transform.localScale = Vector3.one;
            row.SetActive(true);
            LeftPanel.Fit(row);
            UiText.FitAll(row);
            ToggleController tg = row.GetComponent<ToggleController>();
            if (tg != null) ButtonStrip.MakeToggle(tg, buttonTpl);
            Help.Add(row, null, Help.Width);
        }
        // lastToggle is reset so the 0.25 s debounce in Toggle cannot swallow this close.
        Help.Panel(left, buttonTpl, () => { if (open) { lastToggle = -1f; Toggle(); } });
        tabs = Tabs.Setup(left, ours, buttonTpl, rowTemplate, screen);

        // Lists what the left panel ended up holding.
        try
        {
            // Only logs the panel's children; a failure here is ignored and MakeLeft still returns
            // true.
            int n = 0;
            System.Collections.Generic.List<string> names = new();
            for (int i = 0; i < left.childCount; i++)
            {
                Transform c = left.GetChild(i);
                n++;
                names.Add(c.name + (c.gameObject.activeSelf ? "" : " (hidden)"));
            }
            Plugin.Find($"[ROWS] left panel ({screen}): {ours.Count} rows planned, {n} children built: {string.Join(", ", names)}");
        }
        catch {}

        // Dropdowns whose choices fit get a strip of buttons, one per choice.
        foreach (GameObject row in ours)
        {
            DropdownController dc = row.GetComponent<DropdownController>();
            if (dc == null) continue;
            string[] o = CityOptions.OptionsOf(dc);
            // Strips are made only when Fits accepts the choices; the getter falls back to the
            // choices read here whenever OptionsOf later returns null.
            if (o == null || !ButtonStrip.Fits(o, 24)) continue;
            ButtonStrip.Make(dc, buttonTpl, () => CityOptions.OptionsOf(dc) ?? o, () => CityOptions.CurrentOf(dc), 0f);
        }
        return true;
    }

    // The menu stays where the game put it.
    private void MoveMenu(bool open)
    {
        try
        {
            if (this == Menu)
            {
                if (column == null) { }
            }
        }
        catch (Exception e) { Plugin.Find("menu could not be moved: " + e.GetType().Name + " " + e.Message); }
    }

    // What our options are set to, shown on the Open button while the panel is closed.
    internal void SetSummary(string s)
    {
        // Nothing changes for an unchanged summary or with no left panel, so in column-page mode
        // the label keeps its last closed text.
        if (s == summary || left == null) return;
        summary = s;
        // An empty summary gives "Open"; "Dense" gives "Open: Dense".
        closedText = s.Length == 0 ? "Open" : "Open: " + s;
        if (buttonText != null) UiText.Fit(buttonText, 10);
        SetText();
    }

    private void SetText()
    {
        // Closed shows closedText; open with a panel shows "Close City Options"; column pages show
        // "Next" until the last page, then "Back".
        if (buttonText != null)
            buttonText.text = !open ? closedText
                : left != null ? "Close City Options" : (page < Pages ? "Next" : "Back");
    }

    private bool open = false;
    /// <summary>
    /// Compares native pointers rather than wrapper references.
    /// </summary>
    private bool Is(ToggleController t) => pageRow != null && t.Pointer == pageRow.Pointer;

    private const int PerPage = 11;

    // One page per screen.
    internal static OptionsPage Menu = new("new city menu");

    internal static OptionsPage Editor = new("city editor");

    /// <summary>
    /// Null for every toggle that is not an Open row; the SetOn and SetOff prefixes let those
    /// through.
    /// </summary>
    internal static OptionsPage Of(ToggleController t) => Menu.Is(t) ? Menu : (Editor.Is(t) ? Editor : null);

    // Which page is showing: 0 = the column's own rows, 1 and up = pages of our rows.
    private int page;

    internal void Toggle()
    {
        // SetOn and SetOff can both run for the same choice, and toggling twice cancels itself out.
        float now = UnityEngine.Time.unscaledTime;
        // Example: SetOn at 10.00 s is accepted, SetOff at 10.10 s is ignored, and the next call
        // is accepted from 10.25 s.
        if (lastToggle >= 0 && now - lastToggle < 0.25f) return;
        lastToggle = now;

        if (left != null && !left.WasCollected)
        {
            open = !open;
            if (open)
            {
                // Tabs decide which rows show; without tabs, every row that still exists is shown.
                if (tabs != null) tabs.Reshow(); else foreach (GameObject o in ours) { if (o != null && !o.WasCollected) o.SetActive(true); }
                CityOptions.Sync(screen + ", left panel opened");
                BuildingLook.ClosePanel();
            }

            MoveMenu(open);
            left.gameObject.SetActive(open);
            // Focus goes into the panel on open and back to the Open button on close.
            if (open) LeftPanel.Focus(left, pageSelect);
            else
            {
                EventSystem es = EventSystem.current;
                if (es != null && pageSelect != null) es.SetSelectedGameObject(pageSelect.gameObject);
            }
            SetText();
            Plugin.Find($"More City Options ({screen}): left panel " + (open ? "open" : "closed"));
        }
        else if (open && page < Pages) ShowPage(page + 1);
        else Show(!open, "button");
    }

    private void ShowPage(int p)
    {
        try
        {
            if (column == null) return;
            page = p;
            for (int i = 0; i < ours.Count; i++)
            {
                // Only rows whose page number equals p are active; on page 2 that is rows 11 to
                // 21.
                if (ours[i] != null) ours[i].SetActive(i / PerPage == p - 1);
            }
            SetText();
            LayoutRebuilder.ForceRebuildLayoutImmediate(column.GetComponent<RectTransform>());
            EventSystem es = EventSystem.current;
            if (es != null && pageSelect != null) es.SetSelectedGameObject(pageSelect.gameObject);
            Plugin.Find($"More City Options ({screen}): our page {p} of {Pages}");
        }
        catch (Exception e) { Plugin.Find("More City Options page could not be switched: " + e.GetType().Name + " " + e.Message); }
    }

    internal void Show(bool two, string why)
    {
        try
        {
            // Nothing happens before Build or BuildButton has set the column and the Open row.
            if (column == null || pageGo == null) return;

            // With a panel, only a close request while open has any effect.
            if (left != null && !left.WasCollected)
            {
                // With a left panel there are no pages in the column; only closing applies.
                if (open && !two) { open = false; left.gameObject.SetActive(false); MoveMenu(false); SetText(); }
                return;
            }

            // A request for the state already showing changes nothing.
            if (two == open) return;

            if (two)
            {
                CityOptions.Sync(screen + ", page two opened");
                hidden.Clear();
                // Every active child except the Open row and our rows is hidden; children already
                // inactive are left out, so closing does not show them.
                for (int i = 0; i < column.childCount; i++)
                {
                    GameObject o = column.GetChild(i).gameObject;
                    if (o.activeSelf && o.Pointer != pageGo.Pointer
                        && !ours.Exists(x => x.Pointer == o.Pointer))
                        hidden.Add(o);
                }
                foreach (GameObject o in hidden) o.SetActive(false);
                page = 1;
                // Page one shows rows 0 to 10.
                for (int i = 0; i < ours.Count; i++)
                    if (ours[i] != null) ours[i].SetActive(i < PerPage);
            }
            else
            {
                foreach (GameObject o in ours) if (o != null) o.SetActive(false);
                foreach (GameObject o in hidden) if (o != null) o.SetActive(true);
                hidden.Clear();
                page = 0;
            }
            open = two;
            SetText();

            // Resized now rather than waiting for the next layout pass.
            LayoutRebuilder.ForceRebuildLayoutImmediate(column.GetComponent<RectTransform>());

            EventSystem es = EventSystem.current;
            if (es != null && pageSelect != null) es.SetSelectedGameObject(pageSelect.gameObject);
            Plugin.Find("More City Options (" + screen + "): page " + (two ? "two" : "one") + " (" + why + ")");
        }
        catch (Exception e) { Plugin.Find("More City Options page could not be switched: " + e.GetType().Name + " " + e.Message); }
    }
}

// Our own row's SetOn toggles our page instead of reaching the game's handler.
[HarmonyPatch(typeof(ToggleController), nameof(ToggleController.SetOn))]
internal static class PageButtonOn
{
    private static bool Prefix(ToggleController __instance)
    {
        try
        {
            OptionsPage op = OptionsPage.Of(__instance);
            // Toggles other than our Open rows reach the game's handler unchanged; returning false
            // skips the game's SetOn for ours.
            if (op == null) return true;
            op.Toggle();
            return false;
        }
        catch { return true; }
    }
}

[HarmonyPatch(typeof(ToggleController), nameof(ToggleController.SetOff))]
internal static class PageButtonOff
{
    private static bool Prefix(ToggleController __instance)
    {
        // Never let our OWN row through to the game's handler.
        try { return OptionsPage.Of(__instance) == null; }
        catch { return true; }
    }
}
