/*
 * Converts whole degrees to radians for binding, and converts back to degrees rounded to a whole
 * number.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;

namespace LannoDor.Core.Converters
{
    public class DegreesToRadiantConverter : MvxValueConverter
    {
        public override object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Non-int input counts as 0; for example, 90 gives about 1.5708.
            return ((value as int?) ?? 0) * Math.PI / 180;
        }

        public override object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed float is read, and anything else counts as 0. For example, 1.5708f
            // gives 90.
            var radiantValue = (value as float?) ?? 0;
            var degreesValue = radiantValue * 180 / Math.PI;
            return (int)System.Math.Round(degreesValue, 0);
        }
    }
}
