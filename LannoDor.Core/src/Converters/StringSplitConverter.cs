using System;
using System.Globalization;
using MvvmCross.Converters;

namespace LannoDor.Core.Converters
{
	/// <summary>
	/// Custom converter split strings when assigning them using <see cref="MvxBind"/>.
	/// ConverterParameter is used as a split parameter.
	/// </summary>
	public class StringSplitConverter : MvxValueConverter
	{
		/// <summary>
		/// A null or non-string value gives an empty array, so bound lists show no items rather
		/// than failing.
		/// </summary>
		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var inputString = value as string;
			if (inputString == null)
				return new string[] { };

			// Empty pieces are dropped, so "a,,b" split on "," gives two items rather than three.
			return inputString.Split(new[] { parameter as string }, StringSplitOptions.RemoveEmptyEntries);
		}
	}
}
