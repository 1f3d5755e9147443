/*
 * Builds a history entry's subtitle from the acting user's full name, then "today" or a short
 * date, then "@" and a short time. Dates and times use the resx provider's current language.
 */
using System;
using System.Globalization;
using Extensions;
using MvvmCross;
using MvvmCross.Converters;
using MvvmCross.Localization;
using MvvmCross.Plugin.ResxLocalization;
using LannoDor.Core.ViewModels.IssueTracking;

namespace LannoDor.Core.Converters;

public class IssueHistorySubtitleConverter : MvxValueConverter<IssueHistoryModel>
{
	private readonly MvxResxTextProvider _mvxTextProvider;

	public IssueHistorySubtitleConverter()
	{
		_mvxTextProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>() as MvxResxTextProvider;
	}

	protected override object Convert(IssueHistoryModel value, Type targetType, object parameter, CultureInfo culture)
	{
		// The stored offset is moved to device local time before the comparison, so "today"
		// follows the local calendar.
		var date = value.Date.LocalDateTime;
		var dateTxt = date.Date == DateTime.Today ? _mvxTextProvider.GetText("today") : date.ToString("d", _mvxTextProvider.CurrentLanguage.DateTimeFormat);
		return $"{value.ByUser.FullName} {dateTxt} @ {date.ToString("t", _mvxTextProvider.CurrentLanguage)}";
	}
}
