/*
 * Treats the bound string as a resource key and returns its localized text from the resx provider,
 * which is resolved once when the converter is created.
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
	public class DynamicLocalizedStringConverter : MvxValueConverter<string>
	{
		private readonly MvxResxTextProvider _mvxTextProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>() as MvxResxTextProvider;

		protected override object Convert(string value, Type targetType, object parameter, CultureInfo culture)
		{
			return _mvxTextProvider.GetText(value);
		}
	}
}
