/*
 * Once a second while in the menu, finds the column holding the city editor toggle and shortens
 * this mod's rows in it to 80% of their height. It then takes the total off the column and its
 * parent panel. Each column is shortened once, keyed by its native pointer in done. A failure pauses
 * the check for a minute.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SoDCityDensity;

/// <summary>
/// Shortens the rows this mod adds to the Generate City column, and the
/// column and its panel by the same amount, so the menu fits smaller
/// screens.
/// </summary>
internal static class ScreenFit
{
	/// <summary>
	/// What stays of each row: 80%.
	/// </summary>
	private const float Keep = 0.8f;

	private static float next;

	internal static void Poll ()
	{
		if (Time.unscaledTime < next) return;
		next = Time.unscaledTime + 1f;
		try
		{
			var session = SessionData.Instance;
			// Does nothing once a game has started or while the city is being edited.
			if (session != null && (session.startedGame || session.isCityEdit)) return;
			Transform? column = null;
			foreach (var toggle in Object.FindObjectsOfType<ToggleController>())
			{
				if ((toggle?.gameObject.name) == "CityEditorToggle"
					&& toggle!.gameObject.activeInHierarchy)
				{
					column = toggle.transform.parent;
					break;
				}
			}
			// done.Add is false for a column already handled, so the shrink is never applied twice
			// to the same column; one whose rows are not laid out yet is let go again below.
			if (column == null || !done.Add (column.Pointer)) return;
			// Each of our rows is shortened by 20%, found by name inside
			// the column; the total is taken off the column and panel.
			var shortened = 0f;
			var which = new List<string>();
			var waiting = false;
			foreach (var name in Ours)
			{
				var rect = column.Find (name)?.GetComponent<RectTransform>();
				if (rect == null || !rect.gameObject.activeSelf) continue;
				// The unshortened height: a LayoutElement's preferredHeight,
				// else the row's own height
				var layout = rect.GetComponent<LayoutElement>()
					?? rect.gameObject.AddComponent<LayoutElement>();
				var already = layout.preferredHeight > 0
					? layout.preferredHeight : rect.rect.height;
				if (already <= 1) { waiting = true; continue; } // not laid out yet
				// Example: a 60-unit row becomes 48, adding 12 to the total.
				var wanted = Mathf.Round (already * Keep);
				layout.preferredHeight = wanted;
				layout.minHeight = wanted;
				rect.sizeDelta = new Vector2 (rect.sizeDelta.x,
					rect.sizeDelta.y - (already - wanted));
				shortened += already - wanted;
				which.Add ($"{name} {already:0}->{wanted:0}");
			}
			if (shortened <= 0)
			{
				// A row not laid out yet is tried again on a later poll.
				if (waiting) done.Remove (column.Pointer);
				Plugin.Find ($"[FIT] Generate City: none of our rows found to shorten");
				return;
			}
			// The column and its panel lose the same height, where their
			// height is not stretched by their anchors.
			var rect_transform = column.GetComponent<RectTransform>();
			var panel = column.parent != null
				? column.parent.GetComponent<RectTransform>() : null;
			// Only a column or panel whose vertical anchors coincide has its height in sizeDelta,
			// so anchor-stretched ones are left alone.
			if (rect_transform != null && Mathf.Approximately (
				rect_transform.anchorMin.y, rect_transform.anchorMax.y))
			{
				rect_transform.sizeDelta -= new Vector2 (0, shortened);
			}
			if (panel != null && Mathf.Approximately (
				panel.anchorMin.y, panel.anchorMax.y))
			{
				panel.sizeDelta -= new Vector2 (0, shortened);
			}
			Plugin.Find ($"[FIT] Generate City: our rows shortened by {shortened:0} in all ({string.Join (", ", which)}); column and panel {shortened:0} shorter, nothing moved");
		}
		catch (System.Exception e)
		{
			next = Time.unscaledTime + 60;
			Plugin.Find ($"[FIT] shorten failed: {e.GetType().Name} {e.Message}");
		}
	}

	/// <summary>
	/// Every row of the panel's own column this mod puts there.
	/// </summary>
	private static readonly string[] Ours = {
		"PresetsRow", "CitySizeInfo", "TargetPeopleRow", "EnableCreatorRow",
		"MoreCityOptionsToggle"
	};

	private static readonly HashSet<nint> done = new();
}
