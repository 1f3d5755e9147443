/*
 * Upper-cases a bound string and shows an empty string when the value is null or not a string.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;

namespace LannoDor.Core.Converters
{
	public class StringUpperCaseConverter : MvxValueConverter
	{
		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var inputString = value as string;
			// ToUpper with no culture argument uses the current culture's casing rules.
			return inputString?.ToUpper() ?? string.Empty;
		}
	}
}
