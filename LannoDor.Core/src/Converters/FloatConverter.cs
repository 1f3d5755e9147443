/*
 * Binds a nullable float through a pluggable conversion. The default constructor passes the value
 * through unchanged, while the second constructor takes caller-supplied delegates for one or both
 * directions.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;

namespace LannoDor.Core.Converters
{
    /// <inheritdoc />
    public class FloatConverter : MvxValueConverter<float?>
    {
        private readonly Func<float?, object> _conversion;
        private readonly Func<object, float?> _inverseConversion;

        /// <inheritdoc />
        public FloatConverter()
        {
            // _inverseConversion stays null here, so converting back uses a plain cast.
            _conversion = x => x;
        }

        /// <inheritdoc />
        public FloatConverter(Func<float?, object> conversion, Func<object, float?> inverseConversion = null)
        {
            _conversion = conversion;
            _inverseConversion = inverseConversion;
        }

        /// <inheritdoc />
        protected override object Convert(float? value, Type targetType, object parameter, CultureInfo culture)
        {
            // With the custom constructor, the delegate decides the output type; for example, it
            // could format the float as a string.
            return _conversion.Invoke(value);
        }

        /// <inheritdoc />
        protected override float? TypedConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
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

            // Without an inverse delegate, only a boxed float survives. A string such as "1.5", or
            // a boxed double, gives null.
            return value as float?;
        }
    }
}
