/*
 * Configures BaseRelativeTimeConverter to compare against UTC. Its fallback format prints the
 * date's short date pattern in the text source's current language.
 */
using System;
using MvvmCross;
using MvvmCross.Converters;
using MvvmCross.Localization;
using MvvmCross.Plugin.ResxLocalization;

namespace LannoDor.Core.Converters
{
    public class RelativeTimeConverter : BaseRelativeTimeConverter
    {
        protected override bool CompareToUtc => true;

        protected override string GetDefaultFormat(DateTimeOffset date)
        {
            return date.DateTime.ToString("d", TextSource.CurrentLanguage);
        }
    }
}
