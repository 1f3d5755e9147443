using LannoDor.Client.Entities.Shared;
using LannoDor.Core.Enums.DailyReport;

namespace LannoDor.Core.Helpers;

/// <summary>
/// Pure colour/status lookups for daily-report pins, split out of ProjectDailyReportMapPage (App.UI) so the rules are
/// unit-testable without pulling the MAUI UI assembly in. Deliberately agnostic about the rendering stack:
/// each helper returns a resource key ("success", "red-light", etc.) and the caller resolves that key against its own
/// resource dictionary.
/// </summary>
public static class DailyReportVisuals {
	/// <summary>
	/// Completed and Approved share one key. Any status not listed falls back to gray-300.
	/// </summary>
	public static string StatusColorName(ReportStatus status) => status switch {
		ReportStatus.InProgress => "info-500",
		ReportStatus.InReview => "warning",
		ReportStatus.Completed or ReportStatus.Approved => "success",
		ReportStatus.None or ReportStatus.Unassigned => "red",
		_ => "gray-300"
	};

	/// <summary>
	/// isBackground picks the light variant. Every badge other than the two new-comment states gets
	/// gray-200 for both foreground and background.
	/// </summary>
	public static string CommentBadgeColorName(ProjectCommentBadge badge, bool isBackground) => badge switch {
		ProjectCommentBadge.HasNewComment => isBackground ? "success-light" : "success",
		ProjectCommentBadge.HasNewPrivateComment => isBackground ? "red-light" : "red",
		_ => "gray-200"
	};
}
