/*
 * Holds shared constant values in nested static classes: a password pattern, signed day offsets,
 * localization key prefixes, date formats, URL schemes and fixed names.
 */
namespace LannoDor.Core
{
	public static class CoreConstants
	{
		public static class Compare
		{
			/// <summary>
			/// Needs an uppercase letter, a lowercase letter, a digit and a non-word character,
			/// with 8 to 128 characters in all; an underscore counts as a word character.
			/// </summary>
			public const string PasswordRegex =
				@"^(?=.*?[A-Z])(?=.*?[a-z])(?=.*?[0-9])(?=.*\W).{8,128}$";
		}

		public static class NumberOfDays
		{
			/// <summary>
			/// Positive values count forward and negative values count back, so Last7Days is -7
			/// days.
			/// </summary>
			public const int Tomorrow = 1;
			public const int Next3Days = 3;
			public const int Next7Days = 7;
			public const int Next14Days = 14;
			public const int Yesterday = -1;
			public const int Last3Days = -3;
			public const int Last7Days = -7;
			public const int Last14Days = -14;
		}

		public static class LocalizeKeyPrefix
		{
			public const string WorkflowStatus = "workflow_status_";
			public const string WorkflowPriority = "workflow_priority_";
		}

		public static class DateFormats
		{
			public const string FullMonthName = "MMMM";
			/// <summary>
			/// Unlike FullMonthName and HistoryDateFormat, these two values are words, not date
			/// patterns.
			/// </summary>
			public const string Abbreviated = "abbreviatedDateFormat";
			public const string DocRevisionFormat = "docRevisionFormat";
			public const string HistoryDateFormat = "yyyy-MM-dd'T'HH:mm:ss.ffffffzzz";
		}

		public const string HttpScheme = "http://";
		public const string HttpsScheme = "https://";

		public const string AuthCookieName = ".AspNetCore.Identity.Application";

		public const string ProjectId = nameof(ProjectId);
		public const string OriginalDocumentName = "original";

		public const string OfflineSurveyDismissCountKey = "OfflineSurveyDismissCount";
	}
}
