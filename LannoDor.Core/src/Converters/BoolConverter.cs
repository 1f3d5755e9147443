/*
 * Binds a nullable bool through a pluggable conversion. By default the value passes through
 * unchanged; the second constructor lets a caller supply both directions.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;

namespace LannoDor.Core.Converters
{
    public class BoolConverter : MvxValueConverter<bool?>
    {
        private readonly Func<bool?, object> _conversion;
        private readonly Func<object, bool?> _inverseConversion;

        public BoolConverter()
        {
            // The default constructor leaves _inverseConversion null, so TypedConvertBack falls
            // back to a plain bool? cast.
            _conversion = x => x;
        }

        public BoolConverter(Func<bool?, object> conversion, Func<object, bool?> inverseConversion = null)
        {
            _conversion = conversion;
            _inverseConversion = inverseConversion;
        }

        protected override object Convert(bool? value, Type targetType, object parameter, CultureInfo culture)
        {
            return _conversion.Invoke(value);
        }

        protected override bool? TypedConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value, or one whose text is empty, becomes null before the inverse delegate
            // runs, so the delegate never sees those inputs.
            if (value == null || string.IsNullOrEmpty(value.ToString()))
            {
                return null;
            }

            if (_inverseConversion != null)
            {
                return _inverseConversion.Invoke(value);
            }

            // Anything that isn't a boxed bool, such as the string "true", gives null here.
            return value as bool?;
        }
    }

}
