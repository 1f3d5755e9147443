/*
 * Formats a nullable date-time offset through DateConverter with the same arguments, or returns
 * NullText when no value is present.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;

namespace LannoDor.Core.Converters
{
	public class NullableDateConverter : MvxValueConverter<DateTimeOffset?>
	{
		private readonly DateConverter _dateConverter = new DateConverter();

		public string NullText { get; set; }

		protected override object Convert(DateTimeOffset? value, Type targetType, object parameter, CultureInfo culture)
		{
			return value.HasValue
				? _dateConverter.Convert(value, targetType, parameter, culture)
				: NullText;
		}
	}
}
