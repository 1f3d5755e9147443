/*
 * Maps an issue history entry to a localized one-line title. Convert switches on the event kind to
 * choose which values fill the text. Most cases end in FormatEvent, which looks up the key
 * "history_" plus the event name and passes its arguments as format values. Several events have a
 * separate text for a cleared value. Due dates are shifted into the project's timezone, and costs
 * go through the currency text. Schedule impacts are turned into days by
 * ParseScheduleImpactDescription.
 */
using System;
using System.Globalization;
using Extensions;
using MvvmCross;
using MvvmCross.Converters;
using MvvmCross.Plugin.ResxLocalization;
using LannoDor.Client.Converters;
using LannoDor.Client.Entities.IssueTracking;
using LannoDor.Core.Extensions;

namespace LannoDor.Core.Converters
{
	public class IssueHistoryTitleConverter : MvxValueConverter<ViewModels.IssueTracking.IssueHistoryModel>
	{
		private readonly MvxResxTextProvider _mvxTextProvider;

		public IssueHistoryTitleConverter()
		{
			_mvxTextProvider = Mvx.IoCProvider.Resolve<MvvmCross.Localization.IMvxTextProvider>() as MvxResxTextProvider;
		}

		protected override object Convert(ViewModels.IssueTracking.IssueHistoryModel value, Type targetType, object parameter, CultureInfo culture)
		{
			switch (value.Event)
			{
				case IssueHistoryEvent.Location:
				case IssueHistoryEvent.SubIssueAdded:
				case IssueHistoryEvent.ForumAdded:
				case IssueHistoryEvent.SubIssueClosed:
					return FormatEvent(value.Event, value.NewValue.ToString());
				case IssueHistoryEvent.SubIssueReopened:
					// Reopening carries the sub-issue in the old value, so that side is shown.
					return FormatEvent(value.Event, value.OldValue.ToString());
				case IssueHistoryEvent.Drawing:
					// A null or empty new value means the drawing was cleared, and that case has
					// its own text with no argument.
					return string.IsNullOrEmpty(value.NewValue?.ToString())
						? _mvxTextProvider.GetText("history_issue_location_removed")
						: FormatEvent(value.Event, value.NewValue.ToString());
				case IssueHistoryEvent.AreaId:
					return string.IsNullOrEmpty(value.NewValue?.ToString())
						? _mvxTextProvider.GetText("history_issue_unlisted")
						: FormatEvent(value.Event, value.NewValue.ToString());
				case IssueHistoryEvent.DueDate:
					// The new value is parsed as a date-time offset string and moved to the
					// project's timezone. It is then shown in the current language's full date,
					// short time pattern. A null value gives an empty argument.
					var dueDate = value.NewValue != null
						? DateTimeOffset.Parse(value.NewValue.ToString()).ToTimezone(value.Project.Timezone).ToString("f", _mvxTextProvider.CurrentLanguage)
						: string.Empty;
					return FormatEvent(value.Event, dueDate);
				case IssueHistoryEvent.ClosedCost:
					// The cost is parsed with the invariant culture, so a stored "1234.50" reads
					// the same on any device. A value that does not parse gives an empty argument,
					// and a parsed amount is passed to the currency_symbol text.
					var cost = decimal.TryParse(value.NewValue?.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal result)
						? _mvxTextProvider.GetText("", "", "currency_symbol", result)
						: string.Empty;
					return FormatEvent(value.Event, cost);
				case IssueHistoryEvent.ScheduleImpact:
					var scheduleImpact = ParseScheduleImpactDescription(value.NewValue?.ToString());
					return FormatEvent(value.Event, scheduleImpact);
				case IssueHistoryEvent.AssignedTo:
					return string.IsNullOrEmpty(value.NewValue?.ToString())
						? _mvxTextProvider.GetText("history_issue_unassigned")
						: FormatEvent(value.Event, value.NewValue.ToString());
				case IssueHistoryEvent.AssignedToList:
					// The new value holds a serialized array of user names, and null gives an
					// empty array. For example, one name is titled like a single assignment. Three
					// names pass the count "3" to the list text.
					var users = value.NewValue?.ToString().Deserialize<string[]>() ?? [];
					if (users.Length == 0) 
					{
						return _mvxTextProvider.GetText("history_issue_unassigned");
					}
					else if (users.Length == 1) 
					{
						return FormatEvent(IssueHistoryEvent.AssignedTo, users[0]);
					} 
					else 
					{
						return FormatEvent(value.Event, users.Length.ToString());
					}
				case IssueHistoryEvent.Status:
					// The status is localized through the key "IssueStatus_" plus the raw status
					// value, then placed in the status text.
					var status = _mvxTextProvider.GetText($"IssueStatus_{value.NewValue.ToString()}");
					return FormatEvent(value.Event, status);
				case IssueHistoryEvent.Created:
				case IssueHistoryEvent.LongLat:
				case IssueHistoryEvent.Rev:
				case IssueHistoryEvent.Level:
				case IssueHistoryEvent.Permission:
				case IssueHistoryEvent.Linked:
				case IssueHistoryEvent.Unlinked:
				case IssueHistoryEvent.OutlookEmailId:
				case IssueHistoryEvent.WorkflowStep:
				case IssueHistoryEvent.DefaultStatus:
				case IssueHistoryEvent.Reminder:
				case IssueHistoryEvent.AddToWorkingFile:
				case IssueHistoryEvent.ToBeClosedCost:
					// For these events the title only names the user who made the change.
					return FormatEvent(value.Event, value.ByUser.FullName);
				case IssueHistoryEvent.DrawingXY:
					// The old and new positions are passed in that order as the first and second
					// format values.
					return FormatEvent(value.Event, value.OldValue.ToString(), value.NewValue.ToString());
				case IssueHistoryEvent.CustomRelationShip:
					// A cleared relationship uses a removal text that is given only the custom
					// field's title.
					return string.IsNullOrEmpty(value.NewValue?.ToString())
						? _mvxTextProvider.GetText("history_issue_custom_relation_removed", value.CustomField?.Title)
						: FormatEvent(value.Event, value.CustomField?.Title, value.NewValue.ToString());
				default:
					// Any other event looks up its key with no arguments.
					return _mvxTextProvider.GetText($"history_{value.Event}");
			}
		}

		/// <summary>
		/// The key comes from the enum name, so the Status event gives "history_Status".
		/// </summary>
		private string FormatEvent(IssueHistoryEvent @event, params string[] @params)
		{
			return _mvxTextProvider.GetText($"history_{@event}", @params);
		}

		private string ParseScheduleImpactDescription(string historyValue)
		{
			// The stored value is read as an ISO 8601 duration and run through
			// TimespanToDaysConverter with the current culture. That converter's result is turned
			// into the string argument.
			var timespan = LannoDor.Client.Converters.Iso8601TimeSpanConverter.FromJson(historyValue);
			var timespanConv = new TimespanToDaysConverter();
			return timespanConv.Convert(timespan, typeof(string), null, CultureInfo.CurrentCulture)
				.ToString();
		}
	}
}
