/*
 * Returns the configurable IsVisible or IsHidden value depending on whether a status action
 * matches the action named by the parameter. None, and anything that is not an IssueStatusAction,
 * give IsHidden.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;
using LannoDor.Core.ViewModels.IssueTracking;

namespace LannoDor.Core.Converters
{
	public class IssueStatusActionToVisibleConverter : MvxValueConverter
	{
		public object IsVisible { get; set; }

		public object IsHidden { get; set; }


		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value is IssueStatusAction status && status != LannoDor.Core.ViewModels.IssueTracking.IssueStatusAction.None)
			{
				var parameterValue = IssueStatusAction.None;
				Enum.TryParse(parameter?.ToString(), true, out parameterValue);
				// A missing or unparsable parameter leaves the enum's zero value, and HasFlag with
				// zero is always true, so the result is then IsVisible.
				return status == parameterValue || status.HasFlag(parameterValue)
					? IsVisible
					: IsHidden;
			}
			else
			{
				return IsHidden;
			}
		}
	}
}
