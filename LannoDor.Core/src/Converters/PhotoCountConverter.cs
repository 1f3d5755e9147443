/*
 * Builds a photo-count label by taking the plural text for "x_photo" that matches the count and
 * inserting the count into it. Non-int values count as zero, and converting back is not supported.
 */
using System;
using System.Globalization;
using MvvmCross;
using MvvmCross.Converters;
using LannoDor.Core.Services;

namespace LannoDor.Core.Converters
{
	public class PhotoCountConverter : IMvxValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var count = (value as int?).GetValueOrDefault(0);

			var pluralBinder = Mvx.IoCProvider.Resolve<IMvxPluralLanguageBinder>();
			var translation = pluralBinder.GetPluralText("x_photo", count);

			return string.Format(translation, count);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
