/*
 * Shows a size given in kilobytes as text via FileSizeHelper, and shows its calculating
 * placeholder while the value is still null.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;
using LannoDor.Core.Helpers;

namespace LannoDor.Core.Converters
{
	public class DiskSpaceKbsToStringConverter : MvxValueConverter<long?, string>
	{
		protected override string Convert(long? value, Type targetType, object parameter, CultureInfo culture)
		{
			if (value == null)
			{
				return FileSizeHelper.CalculatingText;
			}

			return FileSizeHelper.SizeSuffixFromKb(value.Value);
		}
	}
}
