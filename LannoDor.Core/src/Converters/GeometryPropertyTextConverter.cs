/*
 * Builds a one-line label for a geometry property in the form "Title: Value", with a four-space
 * indent when HasIndent is set. Any other input gives an empty string.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;
using LannoDor.Client.Entities.SmartPath;

namespace LannoDor.Core.Converters
{
	public class GeometryPropertyTextConverter : IMvxValueConverter
	{
		public object Convert(object value, Type targetType, object parameter,
			CultureInfo culture)
		{
			if (!(value is GeometryProperty item))
			{
				return string.Empty;
			}

			var indent = item.HasIndent ? "    " : string.Empty;

			// Rows keyed SegmentWarning show only the title and leave out the value.
			if (item.Key == "SegmentWarning")
			{
				return indent + item.Title;
			}
			else
			{
				return indent + item.Title + ": " + item.Value;
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter,
			CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
