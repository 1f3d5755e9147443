using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using LannoDor.Core.Interfaces;

namespace LannoDor.Core.Helpers;

/// <summary>
/// Pure selection logic for the dropdown picker page (<c>DropdownListSelectionPage</c>). Kept separate from the page so the
/// rules — at most one selection from a single-selection list, a filtered view whose "select all" toggle covers only what's
/// shown, and the resulting selection being whatever got ticked — can be unit-tested without MAUI.
/// </summary>
public static class DropdownSelection {
	/// <summary>
	/// Makes <paramref name="next"/> the single selected item, clearing <paramref name="previous"/> — right even when they're
	/// the same instance, re-picking the item already chosen must leave it chosen, not bounce it off and back on. Returns
	/// whichever item should end up selected (null when <paramref name="next"/> is null, i.e. "Select None").
	/// </summary>
	public static IDropdownItem? Select(IDropdownItem? previous, IDropdownItem? next) {
		// Sameness is by reference, not equality, so two equal but distinct items are still
		// swapped. A null previous means nothing was chosen yet.
		if (previous != null && !ReferenceEquals(previous, next)) {
			previous.Selected = false;
		}

		// Set unconditionally, so re-picking the already-chosen item leaves it selected.
		if (next != null) {
			next.Selected = true;
		}

		return next;
	}

	/// <summary>
	/// Filters <paramref name="items"/> down to ones whose display name contains <paramref name="searchText"/> (case-insensitive,
	/// trimmed). An empty/whitespace search returns everything.
	/// </summary>
	public static IReadOnlyList<IDropdownItem> Filter(IEnumerable<IDropdownItem>? items, string? searchText, Func<IDropdownItem, string?> displayName) {
		// A null display name counts as empty, so such items appear with no search but drop out
		// under any non-empty one. Matching uses the current culture.
		var filter = searchText?.Trim() ?? string.Empty;

		return items?
			.Where(i => filter.Length == 0 || (displayName(i) ?? string.Empty).Contains(filter, StringComparison.CurrentCultureIgnoreCase))
			.ToList() ?? [];
	}

	/// <summary>
	/// True when every item in <paramref name="visible"/> is selected — and there's at least one visible item, so an empty
	/// filter match never shows the "deselect all" state.
	/// </summary>
	public static bool AreAllSelected(IReadOnlyCollection<IDropdownItem>? visible)
		=> visible is { Count: > 0 } && visible.All(i => i.Selected);

	/// <summary>
	/// Toggles <paramref name="item"/>'s selection. Multi-selection only — single-selection lists use <see cref="Select"/> instead.
	/// </summary>
	public static void Toggle(IDropdownItem? item) {
		if (item != null) {
			item.Selected = !item.Selected;
		}
	}

	/// <summary>
	/// Toggles every item in <paramref name="visible"/> — "Select All" if any aren't already selected, otherwise "Select
	/// None" (deselects every visible item).
	/// </summary>
	public static void ToggleAll(IReadOnlyCollection<IDropdownItem>? visible) {
		// A mixed state selects all. Example: with 2 of 3 ticked, all 3 end up ticked, and a
		// second call clears all 3.
		var select = !AreAllSelected(visible);

		// A null list leaves nothing to change.
		foreach (var item in visible ?? []) {
			item.Selected = select;
		}
	}

	/// <summary>Snapshot of <paramref name="items"/>' currently-selected members — what "Save" hands back through <c>DropdownLists</c>.</summary>
	public static ObservableCollection<IDropdownItem> SelectedOf(IEnumerable<IDropdownItem>? items)
		=> new(items?.Where(i => i.Selected) ?? Enumerable.Empty<IDropdownItem>());

	/// <summary>
	/// The selected items that have a non-null, non-empty name — the only ones worth summarising. Null items are skipped too.
	/// </summary>
	public static IReadOnlyList<IDropdownItem> Named(IEnumerable<IDropdownItem>? selected)
		=> selected?.Where(i => !string.IsNullOrEmpty(i?.Name)).ToList() ?? [];

	/// <summary>
	/// Comma-separated, display-formatted summary of <paramref name="selected"/> (empty-named ones skipped, per <see cref="Named"/>)
	/// for the page's "selected labels" line. Null when there's nothing to show, so the caller can fall back to
	/// "select all" / "select one".
	/// </summary>
	public static string? Summary(IEnumerable<IDropdownItem>? selected, Func<IDropdownItem, string> displayName) {
		var named = Named(selected);
		// Example: names "A", "" and "B" give "A, B". If every name is empty the result is null,
		// never an empty string. displayName sees only named items.
		return named.Count > 0 ? string.Join(", ", named.Select(displayName)) : null;
	}
}
