/*
 * Replaces the English account-state markers in a user's full name with their localized texts.
 * Non-string or empty values give an empty string, and other names pass through unchanged.
 */
using System;
using System.Globalization;
using Extensions;
using MvvmCross;
using MvvmCross.Converters;
using MvvmCross.Localization;
using MvvmCross.Plugin.ResxLocalization;

namespace LannoDor.Core.Converters
{
	public class LocalizedFullNameConverter : MvxValueConverter
	{
		private readonly MvxResxTextProvider _mvxTextProvider;

		public LocalizedFullNameConverter()
		{
			_mvxTextProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>() as MvxResxTextProvider;
		}

		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var stringValue = value as string;
			if (string.IsNullOrEmpty(stringValue))
			{
				return string.Empty;
			}
			else if (stringValue.Contains("(Deleted Account)"))
			{
				// Only one marker is handled per name: a name holding the deleted marker is never
				// checked for the removed one. Every occurrence of the matched marker is replaced.
				var translationDeleted = _mvxTextProvider.GetText("deleted_account");
				var translatedName = stringValue.Replace("(Deleted Account)", translationDeleted);
				return translatedName;
			}
			else if (stringValue.Contains("(Removed Account)"))
			{
				var translationRemoved = _mvxTextProvider.GetText("removed_account");
				var translatedName = stringValue.Replace("(Removed Account)", translationRemoved);
				return translatedName;
			}
			else
				return stringValue;
		}
	}
}
