/*
 * A relative-time converter that compares in local time. For dates over an hour old or in the
 * future, it falls back to a full date plus time.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;
using MvvmCross.Localization;
using MvvmCross.Plugin.ResxLocalization;

namespace LannoDor.Core.Converters
{
    public class CommentsRelativeTimeConverter : BaseRelativeTimeConverter
    {
        protected override bool CompareToUtc => false;

        protected override string GetDefaultFormat(DateTimeOffset date)
        {
            // French gets day-first order and a 24-hour clock; other languages get month-first
            // order and a 12-hour clock. The date part uses the app language, while the time part
            // uses the device culture.
            return TextSource.CurrentLanguage.ToString() == "fr"
                ? date.ToString("ddd d MMM yyyy", TextSource.CurrentLanguage)
                  + " - "
                  + date.ToString("HH:mm", CultureInfo.CurrentCulture)
                : date.ToString("ddd, MMM d, yyyy", TextSource.CurrentLanguage)
                  + " - "
                  + date.ToString("h:mm tt", CultureInfo.CurrentCulture);
        }
    }
}
