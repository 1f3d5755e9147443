/*
 * Builds the localized "uploaded" header for a file date. A null value gives an empty string. A
 * date equal to today's local date fills one format text with the localized word for today. Any
 * other date fills a second format text with the long date pattern.
 */
using System;
using System.Globalization;
using MvvmCross;
using MvvmCross.Converters;
using MvvmCross.Localization;
using MvvmCross.Plugin.ResxLocalization;

namespace LannoDor.Core.Converters
{
	public class IssueFileDateHeaderConverter : MvxValueConverter<DateTime?>
	{
		private readonly Lazy<IMvxLanguageBinder> _languageBinder;

		public IssueFileDateHeaderConverter()
		{
			_languageBinder = new Lazy<IMvxLanguageBinder>(() => Mvx.IoCProvider.Resolve<IMvxLanguageBinder>());
		}

		protected override object Convert(DateTime? value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null)
			{
				return string.Empty;
			}

			var result = string.Empty;
			// Only the calendar dates are compared, so an upload at any time today counts as
			// today.
			if (value.Value.Date == DateTime.Now.Date)
			{
				result = _languageBinder.Value.GetText("selectfile_uploaded");

				return string.Format(result, _languageBinder.Value.GetText("today"));
			}
			else
			{
				result = _languageBinder.Value.GetText("selectfile_uploadedon");
				var provider = Mvx.IoCProvider.Resolve<IMvxTextProvider>();
				// If the text provider is not the resx provider, the culture is null and ToString
				// falls back to the current thread culture.
				var currentLanguage = (provider as MvxResxTextProvider)?.CurrentLanguage;
				return string.Format(result, value.Value.ToString("D", currentLanguage));
			}
		}
	}
}
