using System;
using System.Collections.Generic;
using System.Linq;

namespace LannoDor.Core.Helpers;

/// <summary>
/// Pagination maths behind ProjectCalendarPage's infinite (month-paged) scroll. The page owns a sliding window of
/// months; as the user scrolls, we extend it before or after the prepared range when they approach the edge, and read the
/// month at the viewport's top back from the day rows. Kept framework-agnostic (plain doubles/dates) so it stays unit-testable
/// and the page only supplies the measurements.
/// </summary>
public static class CalendarPaging {
	/// <summary>Distance from each end of the currently prepared range at which the next month page is loaded.</summary>
	public const double TopThreshold = 200;

	/// <summary>
	/// Bottom-end counterpart of TopThreshold: the next page loads once the viewport's bottom edge
	/// is within this distance of the content end.
	/// </summary>
	public const double BottomThreshold = 350;

	/// <summary>
	/// Computes the page increment induced by a scroll event.
	/// </summary>
	/// <param name="offsetY">The current vertical scroll offset of the content.</param>
	/// <param name="viewportHeight">The height of the visible viewport.</param>
	/// <param name="contentHeight">The total height of the scrollable content.</param>
	/// <param name="isLoadingPreviousPage">True if previous pages are still being prepended to the content.</param>
	/// <returns>-1 if we are close to the top and should load the previous page, 1 if we are close to the bottom and should load the next page, or 0 otherwise (including when we would load the previous page but still are appending pages at the top).</returns>
	public static int GetPageIncrement(double offsetY, double viewportHeight, double contentHeight, bool isLoadingPreviousPage) {
		bool nearTop = offsetY <= TopThreshold;
		// Example: viewport 800, content 3000; any offset of 1850 or more counts as near the
		// bottom, since 800 + 1850 = 2650 = 3000 - 350.
		bool nearBottom = viewportHeight + offsetY >= contentHeight - BottomThreshold;

		// A pending prepend suppresses only the top trigger; a bottom trigger on its own still
		// returns 1.
		if ((nearTop && !isLoadingPreviousPage) || nearBottom) {
			return nearTop ? -1 : 1;
		}

		return 0;
	}

	/// <summary>
	/// Calculates calendar offset for keeping the calendar stationary while previous month pages are loaded.
	/// </summary>
	/// <param name="previousContentHeight">Calendar content height before prepending.</param>
	/// <param name="newContentHeight">Calendar content height after prepending.</param>
	/// <returns>Offset after prepending days.</returns>
	public static double GetOffsetAfterPrepend(double previousContentHeight, double newContentHeight) {
		// Example: height 2000 grows to 3200 gives an offset of 1400. The prepended 1200 keeps the
		// same day in view, and TopThreshold stands in for the old offset, which was at most that
		// when the load triggered.
		return newContentHeight - previousContentHeight + TopThreshold;
	}

	/// <summary>
	/// The month the viewport's top day falls in — the mode of the visible days' months (ties → earliest); null while nothing
	/// is laid out yet (a measurement pass before the first render).
	/// </summary>
	/// <param name="visibleDays">Days currently within the viewport.</param>
	/// <returns>DateTimeOffset.</returns>
	public static DateTimeOffset? GetFocusedMonth(IEnumerable<DateTimeOffset> visibleDays)
		=> visibleDays?
			.OrderBy(d => d)
			.GroupBy(d => d.Month)
			.OrderByDescending(m => m.Count())
			.FirstOrDefault()?.First();

	/// <summary>
	/// Returns whether a particular day belongs to the focused month.
	/// </summary>
	/// <param name="day">Day to compare against the focused month.</param>
	/// <param name="focusedMonth">Currently focused month.</param>
	/// <returns>True, when the day belongs to the focused month.</returns>
	public static bool IsInFocusedMonth(DateTimeOffset day, DateTimeOffset? focusedMonth)
		=> focusedMonth.HasValue && day.Month == focusedMonth.Value.Month;
}
