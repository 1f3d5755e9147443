/*
 * Converts between double and float by round-tripping through the value's string form, which is
 * parsed with the current culture's number rules.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;

namespace LannoDor.Core.Converters
{
	public class DoubleToFloatConverter : IMvxValueConverter
	{
		public object Convert(object value, Type targetType, object parameter,
			CultureInfo culture)
		{
			return float.Parse(value.ToString());
		}

		public object ConvertBack(object value, Type targetType, object parameter,
			CultureInfo culture)
		{
			return double.Parse(value.ToString());
		}
	}
}
