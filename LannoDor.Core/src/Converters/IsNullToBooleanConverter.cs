/*
 * Reports whether the bound value is null; the parameter "!" flips this to report whether it is
 * non-null.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;

namespace LannoDor.Core.Converters
{
    public class IsNullToBooleanConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ((parameter as string) == "!") ? (value != null) : (value == null);
        }
    }
}
