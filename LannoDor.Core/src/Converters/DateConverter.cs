/*
 * Formats a DateTimeOffset in the app's current language, with the pattern chosen by the binding
 * parameter. There are two named presets; any other parameter is used as a custom format string.
 */
using System;
using System.Globalization;
using MvvmCross;
using MvvmCross.Converters;
using MvvmCross.Localization;
using MvvmCross.Plugin.ResxLocalization;

namespace LannoDor.Core.Converters
{
    public class DateConverter : MvxValueConverter<DateTimeOffset>
    {
        /// <summary>
        /// This is resolved once at construction, so the IoC registration must exist before the
        /// converter is created.
        /// </summary>
        private readonly MvxResxTextProvider _textProvider = Mvx.IoCProvider.Resolve<IMvxTextProvider>() as MvxResxTextProvider;

        protected override object Convert(DateTimeOffset value, Type targetType, object parameter, CultureInfo culture)
        {
            var isFrenchCulture = _textProvider.CurrentLanguage.ToString() == "fr";

            // docRevisionFormat adds the time to the date. French uses "ddd d MMM yyyy - HH:mm";
            // other languages get month-first order with a 12-hour clock.
            if (parameter is string && ((string)parameter).Equals("docRevisionFormat"))
            {
                return value.ToString(isFrenchCulture ? "ddd d MMM yyyy - HH:mm" : "ddd, MMM d, yyyy - h:mm tt", _textProvider.CurrentLanguage) ?? "";
            }
            else if (parameter is string && ((string)parameter).Equals("abbreviatedDateFormat"))
            {
                return FormatAbbreviated(value, _textProvider.CurrentLanguage);
            }
            // Any other parameter is passed directly as the format pattern, using the language's
            // DateTimeFormat.
            return value.ToString(parameter.ToString(), _textProvider.CurrentLanguage.DateTimeFormat);
        }
        
        /// <summary>
        /// This is public so other code can produce the same abbreviated date. The culture name
        /// must equal "fr" exactly, so a name like "fr-CA" takes the non-French pattern.
        /// </summary>
        public static string FormatAbbreviated(DateTimeOffset value, CultureInfo language)
        {
            return value.ToString(language.ToString() == "fr" ? "ddd d MMM yyyy" : "ddd, MMM d, yyyy", language);
        }
    }
}
