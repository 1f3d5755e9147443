/*
 * Returns the first non-empty line of a text, accepting both CRLF and LF endings. For example,
 * "\n\nTitle\r\nBody" gives "Title", and null or empty input gives an empty string.
 */
using System;
using System.Globalization;
using System.Linq;
using MvvmCross.Converters;

namespace LannoDor.Core.Converters
{
    public class FirstLineConverter : MvxValueConverter<string>
    {
        protected override object Convert(string value, Type targetType, object parameter, CultureInfo culture)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            return value.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        }
    }
}
