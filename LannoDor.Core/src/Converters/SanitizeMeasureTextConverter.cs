/*
 * One-way converter that passes non-empty text through Ratios.ReplaceIndicesToNumbers, so
 * measurement text is displayed with numbers in place of indices.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;
using LannoDor.Core.ViewModels.Editor;

namespace LannoDor.Core.Converters
{
    public class SanitizeMeasureTextConverter : IMvxValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Anything that is not a string, such as null or a number, falls through to an empty
            // string, as does an empty string.
            if (value is string text && !string.IsNullOrEmpty(text))
            {
                return Ratios.ReplaceIndicesToNumbers(text);
            }

            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Conversion is one-way only; binding values back from the view throws.
            throw new NotImplementedException();
        }
    }
}
