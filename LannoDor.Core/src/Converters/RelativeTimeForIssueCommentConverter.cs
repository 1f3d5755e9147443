/*
 * Adjusts BaseRelativeTimeConverter for issue comments by turning off comparison against UTC and
 * formatting the fallback text as a time of day.
 */
using System;

namespace LannoDor.Core.Converters
{
    public class RelativeTimeForIssueCommentConverter : BaseRelativeTimeConverter
    {
        protected override bool CompareToUtc => false;

        protected override string GetDefaultFormat(DateTimeOffset date)
        {
            // The t pattern is the short time format of TextSource.CurrentLanguage, so the date
            // part is dropped.
            return date.ToString("t", TextSource.CurrentLanguage);
        }
    }
}
