/*
 * Tests whether a bound enum value has the name given as the binding parameter, with IsInverted
 * flipping the result.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;

namespace LannoDor.Core.Converters
{
    public class EnumToBoolConverter : MvxValueConverter
    {
        public bool IsInverted { get; set; }

        public EnumToBoolConverter()
        {
        }

        public EnumToBoolConverter(bool isInverted)
        {
            IsInverted = isInverted;
        }

        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null || parameter == null)
            {
                return false;
            }

            // The name match ignores case: for example, Status.Open with parameter "open" gives
            // true, or false if IsInverted is set. A null value or parameter returns false even
            // when inverted.
            var currentState = Enum.GetName(value.GetType(), value);
            var requestedState = parameter as string;
            return IsInverted ? !currentState.Equals(requestedState, StringComparison.OrdinalIgnoreCase) : currentState.Equals(requestedState, StringComparison.OrdinalIgnoreCase);
        }
    }
}
