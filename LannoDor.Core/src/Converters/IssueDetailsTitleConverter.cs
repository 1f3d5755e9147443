/*
 * Turns an issue number into the localized title for the issue details view. A positive number
 * picks a title with the number filled in, and zero or a negative number picks the plain title.
 */
using System;
using System.Globalization;
using MvvmCross;
using MvvmCross.Converters;
using MvvmCross.Localization;

namespace LannoDor.Core.Converters
{
	public class IssueDetailsTitleConverter : MvxValueConverter<int>
	{
		private readonly Lazy<IMvxLanguageBinder> _languageBinder;

		public IssueDetailsTitleConverter()
		{
			// The language binder is resolved on first use, not during construction.
			_languageBinder = new Lazy<IMvxLanguageBinder>(() => Mvx.IoCProvider.Resolve<IMvxLanguageBinder>());
		}

		protected override object Convert(int value, Type targetType, object parameter, CultureInfo culture)
		{
			return value > 0
				? _languageBinder.Value.GetText("issues_details_title_id", value)
				: _languageBinder.Value.GetText("issues_details_title");
		}
	}
}
