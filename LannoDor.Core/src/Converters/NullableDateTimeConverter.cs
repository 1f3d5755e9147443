/*
 * Formats a nullable DateTime using the binding parameter as the format string and the resx
 * provider's current language date format. A missing value gives null.
 */
using System;
using System.Globalization;
using MvvmCross;
using MvvmCross.Converters;
using MvvmCross.Localization;
using MvvmCross.Plugin.ResxLocalization;

namespace LannoDor.Core.Converters
{
	public class NullableDateTimeConverter : MvxValueConverter<DateTime?>
	{
		/// <summary>
		/// The provider is resolved when the instance is created, so the container must hold it by
		/// then.
		/// </summary>
		private readonly MvxResxTextProvider _textProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>() as MvxResxTextProvider;

		protected override object Convert(DateTime? value, Type targetType, object parameter, CultureInfo culture)
		{
			return value.HasValue
				? value.GetValueOrDefault().ToString(parameter.ToString(), _textProvider.CurrentLanguage.DateTimeFormat)
				: null;
		}
	}
}
