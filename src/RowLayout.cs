/*
 * Copies finished menu rows and buttons under a parent, sets their titles and button words, and
 * keeps those words on one line. Clone and CloneButton feed two shared lists: pending holds rows
 * to measure once they are shown, and wanted holds button texts to put back if they are blanked.
 * Poll is meant to be called repeatedly. Each call runs Guard at most every half second, then
 * walks pending, waiting one frame after a row appears before Finish fits its title against the
 * row's controls and logs their boxes. Span, Slot and VerticalSpan place controls by anchor
 * fractions of their row.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SoDCityDensity;

/// <summary>
/// Places cloned rows and buttons, fits their labels and logs where the
/// controls ended up.
/// </summary>
internal static class RowLayout
{
	/// <summary>
	/// Copies a finished row, places it, renames it, turns off its
	/// automatic text, sets its title and watches it for measuring.
	/// </summary>
	internal static GameObject Clone(GameObject template, Transform parent, string name, string? title = null)
	{
		// With worldPositionStays false the copy keeps the template's local layout values under
		// the new parent, not its world position.
		var row = Object.Instantiate(template, parent, false);
		row.name = name;
		// Done before the title is written, so the copied text scripts are already off when the
		// new title goes in.
		DisableAutoText(row);
		var label = row.transform.Find ("LabelText")?.GetComponent<TextMeshProUGUI>();
		// A null title keeps the template's words, while an empty title hides the label. Watch
		// still receives the label either way.
		if (title != null && label != null)
		{
			label.text = title;
			label.gameObject.SetActive (title.Length > 0);
		}
		row.SetActive(true);
		// Queued with its label so Poll can fit the title once the row is shown and has a size.
		Watch(row, label);
		return row;
	}

	/// <summary>
	/// Turns off the game's scripts that write text into a copied control.
	/// </summary>
	private static void DisableAutoText (GameObject go)
	{
		foreach (var script in go.GetComponentsInChildren<MenuAutoTextController>(true))
		{
			script.enabled = false;
		}
	}

	/// <summary>
	/// Sets the text of a cloned button and records it, so a later blank
	/// write over it can be put back. Returns null when the button has no
	/// text.
	/// </summary>
	internal static TextMeshProUGUI? ButtonText(GameObject button, string text)
	{
		DisableAutoText (button);
		var text_owner = button.GetComponent<ButtonController>();
		// Turned off as well. A button without this component skips the step.
		if (text_owner != null) text_owner.useAutomaticText = false;
		// The first text found in the button, inactive children included, is taken as its label.
		var label = button.GetComponentInChildren<TextMeshProUGUI>(true);
		if (label != null)
		{
			label.text = text;
			FitText(label);
			// Drops entries whose labels are gone and any earlier entry for this same label, so
			// each native label is recorded once and the newest text wins. Comparing Pointer
			// matches the underlying object, not the managed wrapper.
			wanted.RemoveAll(w => w.label == null || w.label.WasCollected
				|| w.label.Pointer == label!.Pointer);
			// The path is kept only for Guard's one-time log line.
			wanted.Add((label, text, Path(button.transform)));
		}
		return label;
	}

	/// <summary>
	/// A finished button, copied, placed, relabelled and shown.
	/// </summary>
	internal static GameObject CloneButton(GameObject template, Transform parent,
		string name, string text)
	{
		var button = Object.Instantiate(template, parent, false);
		button.name = name;
		// Reset to one so the copy is drawn at its own size, whatever scale the template had.
		button.transform.localScale = Vector3.one;
		// The returned label is not needed here, and a button without text is still shown.
		ButtonText(button, text);
		button.SetActive(true);
		return button;
	}

	/// <summary>
	/// Copies a RectTransform's anchors, pivot, size and position.
	/// </summary>
	internal static void CopyRect (RectTransform from, RectTransform to)
	{
		to.anchorMin = from.anchorMin;
		to.anchorMax = from.anchorMax;
		to.pivot = from.pivot;
		to.sizeDelta = from.sizeDelta;
		to.anchoredPosition = from.anchoredPosition;
	}

	/// <summary>
	/// Stretches a control across part of its row, given as fractions of
	/// the row's width and height.
	/// </summary>
	internal static void Span (RectTransform rect, float left, float right,
		float bottom = 0.08f, float top = 0.92f)
	{
		rect.anchorMin = new Vector2 (left, bottom);
		rect.anchorMax = new Vector2 (right, top);
		rect.pivot = new Vector2 (0.5f, 0.5f);
		// With the anchors giving the span, zero offsets put the edges exactly on the fractions.
		// Example: Span(r, 0.1, 0.5) covers 10% to 50% of the width and 8% to 92% of the height.
		rect.offsetMin = rect.offsetMax = Vector2.zero;
	}

	/// <summary>
	/// The vertical span a template button takes inside its template row,
	/// as fractions of the row's height. Falls back to (0.08, 0.92) when
	/// the button is not inside the row or the span cannot be measured.
	/// </summary>
	internal static (float bottom, float top) VerticalSpan (
		GameObject templateRow, GameObject templateButton)
	{
		var row = templateRow.GetComponent<RectTransform>();
		var button = templateButton.GetComponent<RectTransform>();
		// The Pointer check rejects a button that is the row itself, which IsChildOf would accept.
		// A zero height would divide by zero below.
		if (row == null || button == null || row.rect.height <= 0
			|| row.Pointer == button.Pointer
			|| !button.IsChildOf (row))
		{
			return (0.08f, 0.92f);
		}
		var bounds = Bounds (row, button);
		// Example: a row whose rect starts at yMin -20 with height 40, and a button from -15 to
		// 15, gives bottom 0.125 and top 0.875.
		var bottom = Mathf.Clamp01 ((bounds.yMin - row.rect.yMin) / row.rect.height);
		var top = Mathf.Clamp01 ((bounds.yMax - row.rect.yMin) / row.rect.height);
		// A span clamped flat, such as a button lying wholly above or below the row, falls back to
		// the default.
		return top > bottom ? (bottom, top) : (0.08f, 0.92f);
	}

	/// <summary>
	/// The index'th slot of a grid of columns x rows inside a finished
	/// row, in reading order. Slots get a small horizontal gap, a
	/// fraction of the row's width.
	/// </summary>
	internal static void Slot (RectTransform rect, int index, int columns, int rows = 1)
	{
		var width = 1f / columns;
		var height = 1f / rows;
		var left = (index % columns) * width;
		// Integer division gives the grid row. Example: index 4 with 3 columns and 2 rows gives
		// width 1/3 and column 1, so left is 0.333, and row 1, so top is 0.5.
		var top = 1f - (index / columns) * height;
		// The gap is 0.006 of the row's width, or less with 17 or more columns, where a tenth of a
		// column is smaller. Grids of several rows also lose 0.025 at the top and bottom of each
		// cell.
		var pad = System.Math.Min (0.006f, width * 0.1f);
		Span (rect, left + pad, left + width - pad,
			top - height + (rows > 1 ? 0.025f : 0f),
			top - (rows > 1 ? 0.025f : 0f));
	}

	/// <summary>
	/// Rows to measure, each with its label and the frame it may be measured at. The value is -1
	/// while the row waits to be seen shown.
	/// </summary>
	private static readonly List<(GameObject row, TextMeshProUGUI? label, int frame)> pending = new();
	/// <summary>
	/// Button labels, with the text this mod set and their path for the log. Guard restores or
	/// updates these.
	/// </summary>
	private static readonly List<(TextMeshProUGUI label, string text, string where)> wanted = new();
	/// <summary>
	/// Paths Guard has already logged, so each path's restore is reported only once.
	/// </summary>
	private static readonly HashSet<string> told = new();

	/// <summary>
	/// Queues a row to be fitted and measured once it is shown. A row
	/// already queued is not added again.
	/// </summary>
	internal static void Watch (GameObject row, TextMeshProUGUI? label = null)
	{
		// Matches by native Pointer and skips entries whose rows were destroyed.
		if (pending.Exists (item => item.row != null && !item.row.WasCollected
			&& item.row.Pointer == row.Pointer))
		{
			return;
		}
		pending.Add ((row, label, -1));
	}

	/// <summary>
	/// A control's path up to its enclosing toggle, row or panel, for the
	/// log.
	/// </summary>
	private static string Path (Transform transform)
	{
		var path = transform.name;
		// Stops at the first ancestor named with Toggle, Row or Panel, or once the path reaches
		// 120 characters. Example: a button named Go inside PresetsRow gives PresetsRow/Go.
		for (var parent = transform.parent
			; parent != null && path.Length < 120; parent = parent.parent)
		{
			path = parent.name + "/" + path;
			if (parent.name.EndsWith ("Toggle") || parent.name.EndsWith ("Row")
				|| parent.name.EndsWith ("Panel")) break;
		}
		return path;
	}

	private static float nextGuard;

	/// <summary>
	/// Twice a second, puts back recorded button texts that were blanked,
	/// and follows texts that were replaced by real words.
	/// </summary>
	private static void Guard ()
	{
		// Unscaled time keeps the check running while the game's time scale is slowed or zero.
		if (Time.unscaledTime < nextGuard) return;
		nextGuard = Time.unscaledTime + 0.5f;
		// Walks backwards so RemoveAt does not skip the following entry.
		for (var i = wanted.Count - 1; i >= 0; i--)
		{
			var (label, text, where) = wanted[i];
			if (label == null || label.WasCollected) wanted.RemoveAt (i);
			else if (label.text == text) continue;
			else
			{
				// A null text counts as blank.
				var now = label.text ?? "";
				if (now.Trim().Length > 0)
				{
					// Somebody new wrote real text: keep it, follow it
					wanted[i] = (label, now, where);
				}
				else
				{
					label.text = text;
					// told.Add is true only the first time for a path, so later restores on that
					// path happen without a log line.
					if (told.Add (where)) Plugin.Find($"[ROWS] button text was blank on {where}: put back '{text}' (active {label.gameObject.activeInHierarchy}, size {label.fontSize:0}, colour alpha {label.color.a:0.##})");
				}
			}
		}
	}

	/// <summary>
	/// Checks every watched row: a row that becomes shown is fitted and
	/// measured one frame later; a hidden row waits until it is shown
	/// again.
	/// </summary>
	internal static void Poll ()
	{
		Guard ();
		// Backwards, so removed entries do not shift the ones still to visit.
		for (var index = pending.Count - 1; index >= 0; index--)
		{
			var (row, label, frame) = pending[index];
			if (row == null || row.WasCollected)
			{
				pending.RemoveAt (index);
				continue;
			}
			// A row hidden before its measuring frame is reset to -1, so it waits a fresh frame
			// after it is next shown.
			if (!row.activeInHierarchy)
			{
				// Closed: hold off until the next open
				if (frame >= 0) pending[index] = (row, label, -1);
			}
			else if (frame < 0)
			{
				// Just shown: wait one frame for the layout
				pending[index] = (row, label, Time.frameCount + 1);
			}
			else if (Time.frameCount >= frame)
			{
				try
				{
					// Done once the row has a size; otherwise tried again
					if (Finish (row, label)) pending.RemoveAt (index);
				}
				catch (System.Exception e)
				{
					// A failed measurement drops the row and does not stop
					// the other rows being measured
					pending.RemoveAt (index);
					Plugin.Find ($"[ROWS] {row.name} could not be measured: {e.GetType().Name} {e.Message}");
				}
			}
		}
	}

	/// <summary>
	/// Fits the row's label and logs where its controls are, in the row's
	/// own coordinates. Returns false while the row has no size yet.
	/// </summary>
	private static bool Finish (GameObject row, TextMeshProUGUI? label)
	{
		var row_rect = row.GetComponent<RectTransform>();
		if (row_rect == null) return true; // nothing to measure
		if (row_rect.rect.width <= 0 || row_rect.rect.height <= 0)
		{
			return false; // not laid out this tick
		}
		var items = Controls (row);
		// A hidden title is neither fitted nor logged, but the row's controls still are.
		if (label != null && label.gameObject.activeInHierarchy)
		{
			FitLabel (label, items);
		}
		var lines = new List<string>();
		if (label != null && label.gameObject.activeInHierarchy)
		{
			lines.Add (Describe (row_rect, label.GetComponent<RectTransform>(), label));
		}
		foreach (var (rect, text) in items) if (rect != null)
		{
			lines.Add (Describe (row_rect, rect, text));
		}
		// One log line per row, with its size followed by each control's box and words.
		Plugin.Find ($"[ROWS] {row.name} {row_rect.rect.width:0.#}x{row_rect.rect.height:0.#} local: {string.Join (" | ", lines)}");
		return true;
	}

	/// <summary>
	/// The shown controls of a row with their texts: its buttons, its
	/// dropdown and its input field.
	/// </summary>
	private static List<(RectTransform? rect, TextMeshProUGUI? text)> Controls (GameObject row)
	{
		bool Shown (Transform child)
		{
			// Checks activeSelf from the child up to, but not including, the row, so the row's own
			// active state is ignored here.
			for (var walk = child; walk != null && walk.Pointer != row.transform.Pointer;
				walk = walk.parent) if (!walk.gameObject.activeSelf) return false;
			return true;
		}

		var shown = new List<(RectTransform?, TextMeshProUGUI?)>();
		// Inactive buttons are searched too, then filtered by Shown.
		foreach (var button in row.GetComponentsInChildren<Button>(true)) if (Shown (button.transform))
		{
			shown.Add ((button.GetComponent<RectTransform>(),
				button.GetComponentInChildren<TextMeshProUGUI>(true)));
		}
		// Only a DropdownController on the row object itself is used, not one on a child.
		var dropdown = row.GetComponent<DropdownController>()?.dropdown;
		if (dropdown != null && Shown (dropdown.transform))
		{
			shown.Add ((dropdown.GetComponent<RectTransform>(),
				dropdown.captionText?.TryCast<TextMeshProUGUI>()));
		}
		var input = row.GetComponentInChildren<TMP_InputField>(true);
		if (input != null && Shown (input.transform))
		{
			shown.Add ((input.GetComponent<RectTransform>(),
				input.textComponent?.TryCast<TextMeshProUGUI>()));
		}
		return shown;
	}

	/// <summary>
	/// Ends a row's shown title just left of the first control that
	/// overlaps it.
	/// </summary>
	internal static void FitLabel (GameObject row)
	{
		// This public form tests the title's activeSelf, so it also works while the row itself is
		// hidden.
		var label = row.transform.Find ("LabelText")?.GetComponent<TextMeshProUGUI>();
		if (label != null && label.gameObject.activeSelf)
		{
			FitLabel (label, Controls (row));
		}
	}

	private static void FitLabel (TextMeshProUGUI label,
		List<(RectTransform? rect, TextMeshProUGUI? text)> controls)
	{
		var rect = label.GetComponent<RectTransform>();
		var row_rect = rect.parent?.GetComponent<RectTransform>();
		if (row_rect != null && row_rect.rect.width > 0)
		{
			// The title's box and every control's box are taken in the row's own space, so nesting
			// and scale between them do not matter.
			var titleBox = Bounds (row_rect, rect);
			var edge = titleBox.xMax;
			foreach (var (other, _) in controls)
			{
				if (other == null) continue;
				var controlBox = Bounds (row_rect, other);
				// A control counts when it has width, extends right of the title's left edge and
				// overlaps it vertically. The title then ends 6 units left of that control.
				if (controlBox.width > 0
					&& controlBox.xMax > titleBox.xMin && controlBox.yMin < titleBox.yMax && controlBox.yMax > titleBox.yMin)
				{
					edge = System.Math.Min (edge, controlBox.xMin - 6f);
				}
			}
			// Never further left than the title's own left edge.
			edge = System.Math.Max (titleBox.xMin, edge);
			// Only changed when the end moves in by more than 0.01, so a title already clear of
			// every control keeps its anchors.
			if (edge < titleBox.xMax - 0.01f)
			{
				// Example: a row with xMin -200 and width 400, and an edge at 40, gives stretch
				// 0.6. offsetMax.x becomes 240 - 0.6*400 = 0, so the edge lands at 40. If the left
				// anchor is already past that fraction, the right anchor stays with it and a
				// negative offset pulls the edge back.
				var stretch = (edge - row_rect.rect.xMin) / row_rect.rect.width;
				rect.anchorMax = new Vector2 (System.Math.Max (rect.anchorMin.x, stretch), rect.anchorMax.y);
				rect.offsetMax = new Vector2 (edge - row_rect.rect.xMin - rect.anchorMax.x * row_rect.rect.width, rect.offsetMax.y);
			}
		}
		// Runs even when the row has no size yet, so the words are still set up.
		FitText (label);
	}

	/// <summary>
	/// Smallest size the words shrink to.
	/// </summary>
	private const float MinTextSize = 10f;

	/// <summary>
	/// Words on one line, shrinking only when they do not fit.
	/// </summary>
	private static void FitText (TextMeshProUGUI text)
	{
		// Wrapping and overflow are set after UiText.Fit, so the words stay on one line and may
		// run past the box rather than being cut.
		UiText.Fit (text, MinTextSize);
		text.enableWordWrapping = false;
		text.overflowMode = TextOverflowModes.Overflow;
	}

	/// <summary>
	/// One control's place in the row's own coordinates, for the
	/// measurement line, with its words.
	/// </summary>
	private static string Describe (RectTransform row, RectTransform item, TextMeshProUGUI? text)
	{
		var box = Bounds (row, item);
		// Line breaks become spaces so each row stays on one log line.
		return $"{item.name} ({box.xMin:0.#},{box.yMin:0.#} {box.width:0.#}x{box.height:0.#}) '{(text?.text ?? "").Replace ('\r', ' ').Replace ('\n', ' ')}'";
	}

	/// <summary>
	/// An item's bounding box in the row's local coordinates, taking any
	/// scaling between them into account.
	/// </summary>
	private static Rect Bounds (RectTransform row, RectTransform item)
	{
		var size = item.rect;
		// Maps the item's local points through world space into the row's local space.
		var from_item = row.worldToLocalMatrix * item.localToWorldMatrix;
		Vector3 a = from_item.MultiplyPoint3x4 (new Vector3 (size.xMin, size.yMin)),
			b = from_item.MultiplyPoint3x4 (new Vector3 (size.xMax, size.yMin)),
			c = from_item.MultiplyPoint3x4 (new Vector3 (size.xMin, size.yMax)),
			d = from_item.MultiplyPoint3x4 (new Vector3 (size.xMax, size.yMax));
		// Taking the minimum and maximum over all four corners keeps the box correct when a
		// rotation or negative scale swaps corners.
		return Rect.MinMaxRect (
			System.Math.Min (System.Math.Min (a.x, b.x), System.Math.Min (c.x, d.x)),
			System.Math.Min (System.Math.Min (a.y, b.y), System.Math.Min (c.y, d.y)),
			System.Math.Max (System.Math.Max (a.x, b.x), System.Math.Max (c.x, d.x)),
			System.Math.Max (System.Math.Max (a.y, b.y), System.Math.Max (c.y, d.y)));
	}
}
