/*
 * Maps a daily report group to an icon resource string. Only Weather and Comments have their own
 * icons.
 */
using System;
using System.Globalization;
using MvvmCross.Converters;
using LannoDor.Core.Enums.DailyReport;

namespace LannoDor.Core.Converters
{
    public class DailyReportGroupToIconConverter : MvxValueConverter<DailyReportGroup>
    {
        protected override object Convert(DailyReportGroup value, Type targetType, object parameter, CultureInfo culture)
        {
            switch (value)
            {
                case DailyReportGroup.Weather:
                    return "res:icon_weather";
                case DailyReportGroup.Comments:
                    return "res:icon_comments";
            }

            // Any other group value, including undefined enum values, falls back to the generic
            // filled circle.
            return "res:circle.fill";
        }
    }
}
