/*
 * Reports whether a value has content, optionally inverted. Positive integers, non-empty strings
 * and sequences with a non-null element count, and so does any other non-null value. Converting
 * back is not supported.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MvvmCross.Converters;

namespace LannoDor.Core.Converters
{
	public class NullOrEmptyToBooleanConverter : MvxValueConverter
	{
		public bool Inverted { get; set; }

		public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
		{
			var returnValue = GetHasContent(value);

			if (Inverted)
			{
				return !returnValue;
			}
			else
			{
				return returnValue;
			}
		}

		private bool GetHasContent(object value)
		{
			switch (value)
			{
				case int intValue:
					// Zero and negative ints count as empty. Other numeric types, such as a boxed
					// long 0, fall to the null check and count as content.
					return intValue > 0;
				case string strValue:
					return !string.IsNullOrEmpty(strValue);
				case IEnumerable enumerable:
					// OfType skips null elements, so a list holding only nulls counts as empty.
					// Any stops at the first match.
					return enumerable.OfType<object>().Any();
			}

			return value != null;
		}

		public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotSupportedException();
		}
	}
}
