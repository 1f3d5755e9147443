/*
 * Binds a nullable int through a pluggable conversion. The default passes the value through
 * unchanged, and the second constructor takes caller-supplied delegates for one or both
 * directions.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;

namespace LannoDor.Core.Converters
{
    /// <inheritdoc />
    public class IntConverter : MvxValueConverter<int?>
    {
        private readonly Func<int?, object> _conversion;
        private readonly Func<object, int?> _inverseConversion;

        /// <inheritdoc />
        public IntConverter()
        {
            // _inverseConversion stays null here, so converting back falls back to
            // Convert.ToInt32.
            _conversion = x => x;
        }

        /// <inheritdoc />
        public IntConverter(Func<int?, object> conversion, Func<object, int?> inverseConversion = null)
        {
            _conversion = conversion;
            _inverseConversion = inverseConversion;
        }

        /// <inheritdoc />
        protected override object Convert(int? value, Type targetType, object parameter, CultureInfo culture)
        {
            // With the custom constructor, the delegate decides the output type and text shown.
            return _conversion.Invoke(value);
        }

        /// <inheritdoc />
        protected override int? TypedConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value, or one whose text is empty, becomes null before any delegate runs.
            if (value == null || string.IsNullOrEmpty(value.ToString()))
            {
                return null;
            }

            if (_inverseConversion != null)
            {
                return _inverseConversion.Invoke(value);
            }

            // Unlike the bool and float converters, this fallback parses as well as casts. For
            // example, the string "42" becomes 42, while "abc" throws FormatException.
            return System.Convert.ToInt32(value);
        }
    }
}
