/*
 * Turns a DateTimeOffset into a localized relative-time phrase such as "x minutes ago". Dates more
 * than an hour old, or dates in the future, go to the subclass's GetDefaultFormat instead.
 * CompareToUtc in the subclass decides whether both clocks are read in UTC or in local time.
 */
using System;
using System.Globalization;
using Extensions;
using MvvmCross;
using MvvmCross.Converters;
using MvvmCross.Localization;
using MvvmCross.Plugin.ResxLocalization;

namespace LannoDor.Core.Converters
{
    public abstract class BaseRelativeTimeConverter : IMvxValueConverter
    {
        /// <summary>
        /// The thresholds are in seconds so they compare directly against TimeSpan.TotalSeconds.
        /// </summary>
        private const int SECOND = 1;
        private const int MINUTE = 60 * SECOND;
        private const int HOUR = 60 * MINUTE;

        /// <summary>
        /// This is resolved from the IoC container when each converter is built, so the text
        /// provider must be registered first. Subclasses also read CurrentLanguage from it.
        /// </summary>
        protected readonly MvxResxTextProvider TextSource = Mvx.IoCProvider.Resolve<IMvxTextProvider>() as MvxResxTextProvider;

        protected abstract bool CompareToUtc { get; }

        protected abstract string GetDefaultFormat(DateTimeOffset date);

        public object Convert(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            if (!(value is DateTimeOffset date))
            {
                // For a value that is not a date, the binding parameter is used as fallback text,
                // or an empty string if there is none.
                return parameter as string ?? string.Empty;
            }

            var dateTime = CompareToUtc ? DateTime.UtcNow : DateTime.Now;
            var targetTime = CompareToUtc ? date.UtcDateTime : date.LocalDateTime;

            var ts = new TimeSpan(dateTime.Ticks - targetTime.Ticks);

            // A target time later than now gives a negative span, so future dates skip the "ago"
            // phrases.
            if (ts < TimeSpan.Zero)
            {
                return this.GetDefaultFormat(targetTime);
            }

            var delta = Math.Abs(ts.TotalSeconds);
            if (delta < 1 * MINUTE)
            {
                // Here ts.Seconds is 0 to 59, and 0 and 1 both get the singular text. For example,
                // 42 seconds fills x_seconds_ago with 42.
                return ts.Seconds == 0 || ts.Seconds == 1
                    ? TextSource.GetText("one_second_ago")
                    : string.Format(TextSource.GetText("x_seconds_ago"), ts.Seconds);
            }
            else if (delta < 2 * MINUTE)
            {
                return TextSource.GetText("a_minute_ago");
            }
            else if (delta < 60 * MINUTE)
            {
                // Only spans from 120 to 3599 seconds reach this line. For example, 5 minutes 40
                // seconds gives ts.Minutes = 5.
                return string.Format(TextSource.GetText("x_minutes_ago"), ts.Minutes);
            }
            return GetDefaultFormat(targetTime);
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }
}
