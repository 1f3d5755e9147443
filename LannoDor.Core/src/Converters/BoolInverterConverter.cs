/*
 * Negates a truthiness test, and ConvertBack applies the same negation as Convert, so the mapping
 * is its own inverse.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;

namespace LannoDor.Core.Converters
{
    public class BoolInverterConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !IsATrueValue(value, parameter, true);
        }

        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !IsATrueValue(value, parameter, true);
        }

        /// <summary>
        /// Truthiness rules: a bool is used as is, an int must be above zero (or above the
        /// parameter parsed as an int), a double must be above zero, and a string must not be
        /// blank. Null is false. Other types return defaultValue, which both callers pass as true,
        /// so those types end up false after negation.
        /// </summary>
        protected virtual bool IsATrueValue(object value, object parameter, bool defaultValue)
        {
            if (value == null)
            {
                return false;
            }

            if (value is bool)
            {
                return (bool)value;
            }

            if (value is int)
            {
                if (parameter == null)
                {
                    return (int)value > 0;
                }

                // For example, value 3 with parameter "5" is not true, so Convert returns true.
                return (int)value > int.Parse(parameter.ToString());
            }

            if (value is double)
            {
                return (double)value > 0;
            }

            if (value is string)
            {
                return !string.IsNullOrWhiteSpace(value as string);
            }

            return defaultValue;
        }
    }
}
