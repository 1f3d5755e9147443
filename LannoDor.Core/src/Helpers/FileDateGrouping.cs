using System;
using System.Collections.Generic;
using System.Linq;

namespace LannoDor.Core.Helpers;

/// <summary>
/// Sorts a flat list of files into date-grouped sections for the file-picker — "Pending Uploads" first when any
/// have no upload timestamp yet, then one section per uploaded-on day, newest first,
/// titled "Today" / "Yesterday" / a formatted date. Dates are compared in local time. Pure (no UI deps) so each UI
/// stack's file-picker page can reuse it.
/// </summary>
public static class FileDateGrouping {
	/// <summary>
	/// Groups the flat list of files into titled sections. The caller passes an accessor for each item's upload timestamp,
	/// so any file item type can be grouped.
	/// </summary>
	/// <typeparam name="T">File item type.</typeparam>
	/// <param name="files">Flat list of files to group.</param>
	/// <param name="uploadedOn">Accessor for the file's upload timestamp.</param>
	/// <param name="today">Today's date to base "Today", "Yesterday" from.</param>
	/// <param name="localize">Localisation function.</param>
	/// <param name="formatDate">Date-to-string formatting function for the section titles.</param>
	/// <returns>The grouped files, with title and files under the title.</returns>
	public static IReadOnlyList<(string Title, IReadOnlyList<T> Items)> Group<T>(IEnumerable<T>? files, Func<T, DateTimeOffset?> uploadedOn, DateTime today, Func<string, string> localize, Func<DateTime, string> formatDate) {
		// Materialised once because the items are walked twice, once for pending and once for
		// dated.
		List<T> list = files?.ToList() ?? [];
		List<(string Title, IReadOnlyList<T> Items)> sections = [];

		// Pending files keep their input order and are not sorted.
		var pending = list.Where(f => uploadedOn(f) is null).ToList();

		if (pending.Any()) {
			sections.Add((localize("selectfile_pendinguploads"), pending));
		}

		// Sorting by full timestamp before grouping puts the newest day first and the newest file
		// first within each day, since GroupBy keeps first-appearance order. Day keys use local
		// time, so a day can differ from the UTC date.
		IEnumerable<IGrouping<DateTime, T>> grouped = list
			.Where(f => uploadedOn(f) is not null)
			.OrderByDescending(f => uploadedOn(f)!.Value)
			.GroupBy(f => uploadedOn(f)!.Value.LocalDateTime.Date);

		foreach (var group in grouped) {
			sections.Add((DayTitle(group.Key, today.Date, localize, formatDate), group.ToList()));
		}

		return sections;
	}

	private static string DayTitle(DateTime day, DateTime today, Func<string, string> localize, Func<DateTime, string> formatDate) {
		// Both values are midnight dates here, so equality is a plain calendar-day match.
		if (day == today) {
			return localize("file_today");
		}

		if (day == today.AddDays(-1)) {
			return localize("file_yesterday");
		}

		return formatDate(day);
	}
}
