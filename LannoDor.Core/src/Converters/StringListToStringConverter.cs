/*
 * Joins a List<string> into one display string, using the converter parameter as the separator, or
 * a comma followed by a space when no parameter is given.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MvvmCross.Converters;

namespace LannoDor.Core.Converters
{
	public class StringListToStringConverter : MvxValueConverter
	{
		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			// Only a List<string> matches; other sequences such as a string array, and null,
			// produce an empty string.
			var stringlist = value as List<string>;
			var text = string.Empty;
			var separator = ", ";

			if (parameter != null)
			{
				// Any parameter is turned into text, so a numeric parameter of 0 joins with the
				// character 0.
				separator = parameter.ToString();
			}

			if (stringlist != null)
			{
				text = string.Join(separator, stringlist);
			}

			return text;
		}
	}
}
